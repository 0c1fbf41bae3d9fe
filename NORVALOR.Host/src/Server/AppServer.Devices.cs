/*
 * Holds the server's shared state: socket rooms and per-socket lookups, a case-insensitive table
 * of online devices, process-wide auth token stores, attendance and binding lists with their own
 * locks, and meeting rosters indexed both ways. Heartbeats overwrite one record per device key
 * under lock(_devices), and a separate pass drops records older than the 60-second timeout. Client
 * log lines go to per-tag daily files, and any failure is swallowed. Directory downloads stream a
 * ZIP into the response: each file is deflated with a trailing data descriptor, central directory
 * records are buffered and written last, and ZIP64 fields are used past the classic limits.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using System.Net.WebSockets;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared;

namespace NORVALOR.Host.Server;

public partial class AppServer
{
    private readonly object _lock = new();
    private readonly Dictionary<string, HashSet<WebSocket>> _rooms = new();
    private readonly Dictionary<WebSocket, string> _clientIps = new();
    private readonly HashSet<WebSocket> _syncClients = new();

    // 在线设备表：key = 设备 Id（兼容老格式：ip(account)），value 心跳记录
    private readonly Dictionary<string, DeviceHeartbeat> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A device whose LastSeen is more than 60 seconds old counts as stale; with a heartbeat at
    /// t=0, the record is pruned by the first sweep after t=60s.
    /// </summary>
    private static readonly TimeSpan DeviceOnlineTimeout = TimeSpan.FromSeconds(60);

    // 鉴权 token 及其签发时间
    private static readonly ConcurrentDictionary<string, string> AuthTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// These stores are static, so every AppServer instance in the process shares the same token
    /// and issue-time maps; both use ordinal, case-sensitive keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> AuthTokenIssued = new(StringComparer.Ordinal);
    private static readonly object AuthStoreLock = new();

    // 客户端日志写入锁
    private readonly object _clientLogLock = new();
    // 日志上传文件锁：避免并发上传交叉写乱
    private readonly object _logUploadLock = new();

    public int Port { get; private set; } = 8080;
    public IReadOnlyList<string> ShareRoots { get; private set; } = new List<string>();

    // 打卡记录
    private readonly List<AttendanceRecord> _attendance = new();
    private readonly object _attendanceLock = new();
    private string _attendancePath = "";

    // PC↔手机 绑定
    private readonly List<PcBindingItem> _bindings = new();
    private readonly object _bindingsLock = new();
    /// <summary>
    /// Keys ignore case, matching the device table's comparer.
    /// </summary>
    private readonly Dictionary<string, PowerCommandEntry> _powerCommands = new(StringComparer.OrdinalIgnoreCase);
    private string _bindingsPath = "";

    // 会议成员表：会议 Id → (成员 → 连接)；连接 → (会议 Id, 成员)
    private readonly Dictionary<string, Dictionary<string, WebSocket>> _meetingRosters = new();
    /// <summary>
    /// Reverse index of _meetingRosters, so a closing socket can find its meeting and member
    /// without scanning every roster.
    /// </summary>
    private readonly Dictionary<WebSocket, (string MeetingId, string DeviceId)> _meetingSockets = new();

    public AppServer()
    {
    }

    /// <summary>
    /// Takes no lock itself, so callers must hold the lock that guards _devices
    /// (UpdateDeviceHeartbeat uses lock(_devices)). The key list is materialized with ToList before
    /// removal, because removing while enumerating the dictionary would throw.
    /// </summary>
    private void RemoveStaleDevicesLocked()
    {
        var cutoff = DateTime.Now.Subtract(DeviceOnlineTimeout);
        // 两步走：先列出过期 key，再删除，避免在 foreach 内修改集合
        foreach (var k in _devices.Where(kv => kv.Value.LastSeen < cutoff).Select(kv => kv.Key).ToList())
            _devices.Remove(k);
    }

    private void UpdateDeviceHeartbeat(string ip, string device, string user, string version)
    {
        try
        {
            // With no device id, the key falls back to "ip(user)": an ip X and a user Y give the
            // key "X(Y)", so two accounts on one address stay separate records.
            var key = string.IsNullOrWhiteSpace(device) ? $"{ip}({user})" : device;
            var now = DateTime.Now;
            lock (_devices)
            {
                // A log line is written only for a new key or when the user, version or device
                // changes; a changed IP alone updates silently.
                if (!_devices.TryGetValue(key, out var existing)
                    || existing.User != user || existing.Version != version || existing.Device != device)
                    Log?.Invoke($"设备心跳  {key}（账号 {user}，v{version}，IP {ip}）");
                // The record is replaced, not mutated, so LastSeen always moves to the current
                // heartbeat time.
                _devices[key] = new DeviceHeartbeat
                {
                    Device = device,
                    User = user,
                    Version = version,
                    Ip = ip,
                    LastSeen = now,
                };
            }
        }
        catch
        {
            // 绝不让该辅助函数影响主流程
        }
    }

    /// <summary>
    /// 客户端日志落盘：按 tag + 日期追加写入 logs/clientlog-{tag}-{yyyy-MM-dd}.txt。
    /// </summary>
    private void AppendClientLog(string tag, string user, string level, string message)
    {
        try
        {
            // An empty or blank tag becomes "unknown", and the result is filtered so it can only
            // name a file inside logsDir.
            var safeTag = SanitizeFileName(string.IsNullOrWhiteSpace(tag) ? "unknown" : tag);
            var logsDir = LogsDir();
            Directory.CreateDirectory(logsDir);
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            var file = Path.Combine(logsDir, $"clientlog-{safeTag}-{date}.txt");
            // Embedded newlines in message are written as-is; only the trailing CRLF ends the
            // line.
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{(string.IsNullOrWhiteSpace(user) ? "?" : user)}] [{level}] {message}\r\n";
            // The lock serializes appends so lines from concurrent requests don't interleave
            // within one file.
            lock (_clientLogLock)
            {
                File.AppendAllText(file, line);
            }
        }
        catch { /* 旁路：日志写入失败不能影响接口返回 */ }
    }

    /// <summary>日志目录：设置了 NORVALOR_DATA_ROOT（公网服务端）时在其下 logs，否则程序目录 logs。</summary>
    private static string LogsDir()
    {
        var env = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
        // A blank or unset variable falls back to the application's base directory, giving
        // <base>/logs.
        return Path.Combine(string.IsNullOrWhiteSpace(env) ? AppContext.BaseDirectory : env, "logs");
    }

    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Line breaks become spaces before the length check, so "ab\ncd" with max 3 turns into "ab
        // " and returns "ab …". Null or empty input is returned unchanged.
        s = s.Replace("\r", " ").Replace("\n", " ");
        return s.Length <= max ? s : s[..max] + "…";
    }

    private static string SanitizeFileName(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
            sb.Append(invalid.Contains(ch) ? '_' : ch);
        // The result is capped at 60 characters; longer names are cut, not shortened with an
        // ellipsis.
        return sb.Length > 60 ? sb.ToString(0, 60) : sb.ToString();
    }

    public class LogUploadRequest
    {
        public string? Device { get; set; }
        public string? User { get; set; }
        public string? Filename { get; set; }
        public long Offset { get; set; }
        public string? Content { get; set; }
    }

    internal sealed class ShareLinkEntry
    {
        public string Code { get; set; } = "";
        public string Path { get; set; } = "";
        public string Visibility { get; set; } = "all";
        public long ExpireAt { get; set; }
    }

    /// <summary>短链生成请求：路径、可见范围与有效期（秒）。</summary>
    private sealed class ShareShortenRequest
    {
        public string? Path { get; set; }
        public string? Visibility { get; set; }
        public int ExpireSeconds { get; set; }
    }

    /// <summary>
    /// 流式 ZIP 输出：目录下载不把整个 ZIP 缓冲在内存中，而是边压缩边直接写入响应。
    /// </summary>
    private sealed class StreamingZipResult : IResult
    {
        /// <summary>
        /// General-purpose flags: bit 11 marks names as UTF-8, and bit 3 means CRC and sizes follow
        /// the data in a data descriptor.
        /// </summary>
        private const ushort FLAG_UTF8_DD = 0x0800 | 0x0008;
        private const ushort METHOD_DEFLATE = 8;
        private readonly string _baseDir;
        private readonly string _zipName;

        public StreamingZipResult(string fullPath)
        {
            _baseDir = Path.GetFullPath(fullPath);
            // Trailing separators are trimmed first so "/srv/share/docs/" yields "docs.zip" rather
            // than ".zip".
            _zipName = Path.GetFileName(_baseDir.TrimEnd('\\', '/')) + ".zip";
        }

        public async Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/zip";
            var asciiName = Uri.EscapeDataString(_zipName);
            // The quoted filename is a fixed ASCII fallback, while filename* carries the real
            // percent-encoded UTF-8 name for clients that support it.
            ctx.Response.Headers.ContentDisposition = $"attachment; filename=\"download.zip\"; filename*=UTF-8''{asciiName}";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            await WriteZipAsync(ctx.Response.Body, ctx.RequestAborted);
        }

        /// <summary>手工 ZIP 编码器：每个条目以 DEFLATE + 数据描述符流式写出，结束时追加集中目录。</summary>
        private async Task WriteZipAsync(Stream body, CancellationToken ct)
        {
            List<string> files;
            // If the directory can't be enumerated, the list is empty and the output is a valid
            // archive containing only an end record.
            try { files = Directory.EnumerateFiles(_baseDir, "*", SearchOption.AllDirectories).ToList(); }
            catch { files = new List<string>(); }

            // wire.Count is the running number of bytes sent, used as the offset of each local
            // header and of the central directory.
            var wire = new CountingStream(body);
            int entryCount = 0;
            using var cd = new MemoryStream(); // 仅集中目录记录，内存很小

            foreach (var fullPath in files)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var rel = Path.GetRelativePath(_baseDir, fullPath).Replace('\\', '/');
                    var nameBytes = System.Text.Encoding.UTF8.GetBytes(rel);
                    var dt = File.GetLastWriteTime(fullPath);
                    if (dt.Year < 1980) dt = new DateTime(1980, 1, 1, 0, 0, 0);
                    var dosDate = DosDate(dt);
                    var dosTime = DosTime(dt);
                    // Captured before the local header is written, so it is the offset the central
                    // directory record points to.
                    var entryOffset = wire.Count;

                    // 局部文件头（CRC/大小留空，数据写入后由数据描述符给出）
                    var zip64Local = new FileInfo(fullPath).Length >= 0xFFFFFFFFL;
                    var lf = new byte[30];
                    // Version 45 is needed for ZIP64 entries and 20 otherwise; the CRC and size
                    // fields at 14-25 stay zero because the descriptor supplies them.
                    W32(lf, 0, 0x04034b50); W16(lf, 4, zip64Local ? 45 : 20); W16(lf, 6, FLAG_UTF8_DD);
                    W16(lf, 8, METHOD_DEFLATE); W16(lf, 10, dosTime); W16(lf, 12, dosDate);
                    // ZIP64 entries get a 20-byte extra field: id 1, length 16, and two zeroed
                    // 8-byte sizes.
                    W16(lf, 26, (ushort)nameBytes.Length); W16(lf, 28, zip64Local ? 20 : 0);
                    await wire.WriteAsync(lf, ct);
                    await wire.WriteAsync(nameBytes, ct);
                    if (zip64Local)
                    {
                        var lx = new byte[20];
                        W16(lx, 0, 1); W16(lx, 2, 16);
                        await wire.WriteAsync(lx, ct);
                    }

                    // CRC-32 starts at all ones and is inverted after the last byte.
                    uint crc = 0xFFFFFFFFu;
                    long rawSize = 0;
                    long compSize;
                    using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                        65536, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        // 压缩数据经计数包装器写出，以得到压缩后的大小。
                        // CRC/rawSize 基于原始字节计算；压缩流关闭后捕获压缩后的大小。
                        using (var cnt = new CountingStream(wire))
                        {
                        // The inner counter sees only this entry's deflate output, while wire's
                        // total keeps rising through it. leaveOpen and disposing the DeflateStream
                        // before reading cnt.Count ensure the final compressed block is flushed
                        // and counted.
                        using (var ds = new DeflateStream(cnt, CompressionLevel.Fastest, leaveOpen: true))
                        {
                            var buf = new byte[1024 * 1024];
                            int n;
                            while ((n = await fs.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
                            {
                                for (int i = 0; i < n; i++)
                                    crc = CrcTable[(int)((crc ^ buf[i]) & 0xFF)] ^ (crc >> 8);
                                await ds.WriteAsync(buf.AsMemory(0, n), ct);
                                rawSize += n;
                            }
                        }
                        compSize = cnt.Count;
                        }
                    }
                    crc = (~crc);

                    // The descriptor holds signature, CRC and both sizes, 4 bytes each for normal
                    // entries and 8 bytes each for ZIP64 entries.
                    var dd = new byte[zip64Local ? 24 : 16];
                    // Entries flagged as ZIP64 in the local header carry 8-byte sizes in the
                    // descriptor; the central directory holds the full sizes in any case.
                    W32(dd, 0, 0x08074b50); W32(dd, 4, crc);
                    if (zip64Local) { W64(dd, 8, (ulong)compSize); W64(dd, 16, (ulong)rawSize); }
                    else { W32(dd, 8, (uint)compSize); W32(dd, 12, (uint)rawSize); }
                    await wire.WriteAsync(dd, ct);

                    var bigRaw = rawSize >= 0xFFFFFFFFL;
                    var bigComp = compSize >= 0xFFFFFFFFL;
                    var bigOff = entryOffset >= 0xFFFFFFFFL;
                    // The ZIP64 extra holds only the oversized fields, in the order raw size,
                    // compressed size, offset. E.g. a 5 GiB file compressing to 4.5 GiB at offset
                    // 0 gives bigRaw and bigComp, x64Len 16 and cenExtra 20.
                    var x64Len = (bigRaw ? 8 : 0) + (bigComp ? 8 : 0) + (bigOff ? 8 : 0);
                    var cenExtra = x64Len > 0 ? x64Len + 4 : 0;
                    var cenVer = cenExtra > 0 || zip64Local ? 45 : 20;
                    var cen = new byte[46 + nameBytes.Length + cenExtra];
                    W32(cen, 0, 0x02014b50); W16(cen, 4, cenVer); W16(cen, 6, cenVer); W16(cen, 8, FLAG_UTF8_DD);
                    W16(cen, 10, METHOD_DEFLATE); W16(cen, 12, dosTime); W16(cen, 14, dosDate);
                    // A value of 0xFFFFFFFF in a 32-bit field tells readers to take the real value
                    // from the ZIP64 extra field.
                    W32(cen, 16, crc); W32(cen, 20, bigComp ? 0xFFFFFFFFu : (uint)compSize); W32(cen, 24, bigRaw ? 0xFFFFFFFFu : (uint)rawSize);
                    W16(cen, 28, (ushort)nameBytes.Length); W16(cen, 30, cenExtra);
                    // Sizes and offsets at or above 4 GiB are stored in the ZIP64 extra field.
                    W32(cen, 42, bigOff ? 0xFFFFFFFFu : (uint)entryOffset);
                    nameBytes.CopyTo(cen, 46);
                    if (x64Len > 0)
                    {
                        var p = 46 + nameBytes.Length;
                        W16(cen, p, 1); W16(cen, p + 2, x64Len); p += 4;
                        if (bigRaw) { W64(cen, p, (ulong)rawSize); p += 8; }
                        if (bigComp) { W64(cen, p, (ulong)compSize); p += 8; }
                        if (bigOff) W64(cen, p, (ulong)entryOffset);
                    }
                    // Central directory records are buffered in memory because they can only be
                    // written after all entry data.
                    await cd.WriteAsync(cen, ct);
                    entryCount++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                }
            }

            var cdBytes = cd.ToArray();
            long cdStart = wire.Count;
            if (cdBytes.Length > 0) await wire.WriteAsync(cdBytes, ct);
            // 0xFFFF entries or more, or a directory starting at 4 GiB or beyond, require the
            // ZIP64 end record and locator.
            var bigCount = entryCount >= 0xFFFF;
            var bigCdStart = cdStart >= 0xFFFFFFFFL;
            if (bigCount || bigCdStart)
            {
                var z64Offset = wire.Count;
                // 56 bytes of ZIP64 end record (record size 44 excludes its first 12 bytes)
                // followed by the 20-byte locator, which points back to z64Offset and declares one
                // disk.
                var z = new byte[76];
                W32(z, 0, 0x06064b50); W64(z, 4, 44); W16(z, 12, 45); W16(z, 14, 45);
                W64(z, 24, (ulong)entryCount); W64(z, 32, (ulong)entryCount);
                W64(z, 40, (ulong)cdBytes.Length); W64(z, 48, (ulong)cdStart);
                W32(z, 56, 0x07064b50); W64(z, 64, (ulong)z64Offset); W32(z, 72, 1);
                await wire.WriteAsync(z, ct);
            }
            var eocd = new byte[22];
            // Entry counts are 16-bit; larger counts are carried in the ZIP64 end record.
            W32(eocd, 0, 0x06054b50); W16(eocd, 8, bigCount ? 0xFFFF : entryCount); W16(eocd, 10, bigCount ? 0xFFFF : entryCount);
            // With no entries, the directory offset is written as 0.
            W32(eocd, 12, (uint)cdBytes.Length); W32(eocd, 16, bigCdStart ? 0xFFFFFFFFu : (uint)(cdBytes.Length > 0 ? cdStart : 0));
            await wire.WriteAsync(eocd, ct);
        }

        /// <summary>
        /// Two-second resolution: 14:37:25 gives (14&lt;&lt;11)|(37&lt;&lt;5)|12 = 29868.
        /// </summary>
        private static ushort DosTime(DateTime dt) => (ushort)((dt.Hour << 11) | (dt.Minute << 5) | (dt.Second / 2));
        /// <summary>
        /// The year is stored as an offset from 1980 in the top seven bits, which is why earlier
        /// timestamps are clamped to 1980 above.
        /// </summary>
        private static ushort DosDate(DateTime dt) => (ushort)(((dt.Year - 1980) << 9) | (dt.Month << 5) | dt.Day);
        private static void W16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        private static void W32(byte[] b, int o, uint v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
        private static void W64(byte[] b, int o, ulong v) { W32(b, o, (uint)v); W32(b, o + 4, (uint)(v >> 32)); }

        private static readonly uint[] CrcTable = BuildCrcTable();
        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                // Reflected CRC-32 table using the standard polynomial 0xEDB88320.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        // 统计写入字节数的只写包装流
        private sealed class CountingStream : Stream
        {
            private readonly Stream _inner;
            /// <summary>
            /// A public field, not a property, and counted when the write is issued, before the
            /// inner write completes.
            /// </summary>
            public long Count;
            public CountingStream(Stream inner) { _inner = inner; }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            /// <summary>
            /// Length and Position report the inner stream's values, not the counted bytes.
            /// </summary>
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
            public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
            public override void SetLength(long v) => throw new NotSupportedException();
            /// <summary>
            /// Synchronous writes block on the async path so every write updates Count the same
            /// way.
            /// </summary>
            public override void Write(byte[] b, int o, int c) => WriteAsync(b, o, c).GetAwaiter().GetResult();
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) { Count += count; return _inner.WriteAsync(buffer, offset, count, ct); }
            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) { Count += buffer.Length; return _inner.WriteAsync(buffer, ct); }
        }
    }

    // 会议 JSON 序列化用 DTO（含 createdAt）
    private sealed class MeetingCreatedAtDto
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Host { get; set; }
        public string? HostAccount { get; set; }
        public string? Time { get; set; }
        public string? State { get; set; }
        public string? Participants { get; set; }
        public string? Agenda { get; set; }
        public string? CreatedAt { get; set; }
    }

    private static readonly object MaterialTemplatesLock = new();

    /// <summary>
    /// Keyed by the short code with case-sensitive ordinal matching; static, so all instances share
    /// one store.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ShareLinkEntry> ShareLinkStore
        = new(StringComparer.Ordinal);
    private static readonly object ShareLinkStoreLock = new();
}
