/*
 * Periodically sends new text from local log files to the server in chunks, remembering how far
 * each file has already been sent. Start arms a timer (first tick after 5 s, then every 60 s) and
 * also runs one pass right away. Each pass goes through UploadAllAsync, which loads the per-file
 * offset map from a JSON state file, uploads every *.txt found in the two log folders, drops
 * entries for files that are gone and saves the map back. UploadFileAsync reads byte ranges cut at
 * UTF-8 character boundaries through ReadRangeUtf8 and checks the size the server reports against
 * its own position. Exceptions are swallowed, so a failed pass leaves the stored offsets to be
 * retried on a later tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanCollab.Desktop.Services;

/// <summary>客户端日志自动上传：增量读取 logs\*.txt，经已登录的服务端 HTTP 上传到服务端备份。</summary>
public static class LogAutoUploader
{
    /// <summary>
    /// The 8-second timeout applies to each chunk request, so a stalled server cannot block a pass
    /// indefinitely.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly object _lock = new();
    private static Timer? _timer;
    /// <summary>
    /// This is 1 while a pass is running; it is set and cleared only through Interlocked in
    /// UploadAllAsync.
    /// </summary>
    private static int _busy;
    private const int ChunkSize = 512 * 1024;      // 单次最大 512KB
    private const long MaxFileSize = 20L * 1024 * 1024; // 单文件最大 20MB（超过则从尾部开始）
    private static string? _statePath;

    public static string DeviceName => Environment.MachineName;

    public static void Start()
    {
        lock (_lock)
        {
            if (_timer != null) return;
            // The callback discards the task; if a tick fires during a slow pass, the _busy guard
            // drops it rather than running two passes at once.
            _timer = new Timer(_ => _ = UploadAllAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60));
        }
        _ = UploadAllAsync();
    }

    public static void Stop()
    {
        lock (_lock) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>程序退出时补传一次。</summary>
    public static void FlushOnExit()
    {
        // If a pass is already running, UploadAllAsync returns at once, so this completes
        // immediately instead of waiting for that pass.
        try { UploadAllAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
    }

    public static async Task UploadAllAsync()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var baseUrl = NorvalorApiClient.Instance?.BaseHttpUrl;
            // Without a base URL nothing is sent and the state file is not rewritten.
            if (string.IsNullOrWhiteSpace(baseUrl)) return;

            var state = LoadState();
            var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in EnumerateLogFiles())
            {
                current.Add(file);
                try { await UploadFileAsync(baseUrl, file, state); } catch { }
            }
            // Offsets for files no longer found in either folder are removed, so renamed or
            // deleted logs do not accumulate in the state file.
            var stale = new List<string>();
            foreach (var key in state.Keys)
                if (!current.Contains(key)) stale.Add(key);
            foreach (var key in stale) state.Remove(key);
            SaveState(state);
        }
        catch
        {
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private static IEnumerable<string> EnumerateLogFiles()
    {
        // The set collapses the two folders into one entry when both paths are identical strings,
        // so the same files are not uploaded twice.
        var dirs = new HashSet<string>();
        try { dirs.Add(Path.Combine(SettingsService.Instance.AppDataFolder, "logs")); } catch { }
        try { dirs.Add(Path.Combine(AppContext.BaseDirectory, "logs")); } catch { }
        foreach (var d in dirs)
        {
            if (!Directory.Exists(d)) continue;
            foreach (var f in Directory.EnumerateFiles(d, "*.txt"))
                yield return f;
        }
    }

    private static async Task UploadFileAsync(string baseUrl, string file, Dictionary<string, long> state)
    {
        var fi = new FileInfo(file);
        if (!fi.Exists || fi.Length <= 0) return;

        long offset = state.TryGetValue(file, out var o) ? o : 0;
        if (offset < 0) offset = 0;
        // If a file is longer than 20 MB, only its last 20 MB are sent; for example, a 25 MB file
        // with no saved offset starts at 5 MB.
        if (fi.Length < offset) offset = 0; // 文件被清空/轮替：重新从头上传
        var start = Math.Max(0L, fi.Length - MaxFileSize);
        if (offset < start) offset = start;

        long pos = offset;
        while (pos < fi.Length)
        {
            // Each request carries at most 512 KB; ReadRangeUtf8 may shrink len further to end on
            // a whole character.
            int len = (int)Math.Min(ChunkSize, fi.Length - pos);
            var content = ReadRangeUtf8(file, pos, ref len);
            if (content == null || len <= 0) break;

            var dto = new LogUploadDto
            {
                Device = DeviceName,
                User = SettingsService.Instance.Account ?? "",
                Filename = Path.GetFileName(file),
                Offset = pos,
                Content = content
            };
            var json = JsonSerializer.Serialize(dto);
            using var httpContent = new StringContent(json, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/logupload") { Content = httpContent };
            req.Headers.TryAddWithoutValidation("X-Auth-Token", NorvalorApiClient.Instance.AuthToken);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) break;
            var body = await resp.Content.ReadAsStringAsync();
            long newLen = ParseServerLength(body);
            // The server's reported size must equal what it held plus this chunk; for example, pos
            // 1000 and len 500 expects 1500. A mismatch resets the saved offset to 0 and skips the
            // rest of the file.
            if (newLen >= 0 && newLen != pos + len)
            {
                state[file] = 0; // 服务端文件被清空：客户端下次重新同步
                return;
            }
            pos += len;
            // A short chunk means the end of the file was reached during this pass.
            if (len < ChunkSize) break; // 已追平文件末尾
        }
        // If the server returns an error, the loop stops and the position reached so far is saved,
        // so the next pass resumes after the last accepted chunk.
        state[file] = pos;
    }

    private class LogUploadDto
    {
        public string? Device { get; set; }
        public string? User { get; set; }
        public string? Filename { get; set; }
        public long Offset { get; set; }
        public string? Content { get; set; }
    }

    /// <summary>从指定偏移读取 count 个字节并按 UTF-8（回退到完整字符边界）解码。</summary>
    private static string? ReadRangeUtf8(string file, long offset, ref int count)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length <= offset) { count = 0; return ""; }
            fs.Seek(offset, SeekOrigin.Begin);
            var buf = new byte[count];
            int read = fs.Read(buf, 0, count);
            if (read > 0)
            {
                int n = read;
                while (n > 0 && (buf[n - 1] & 0xC0) == 0x80) n--; // 去除续字节
                if (n > 0)
                {
                    byte lead = buf[n - 1];
                    // For example, a buffer ending in E4 B8 has lead E4, so seqLen is 3. Only 2 of
                    // its bytes are present, so both are dropped and sent with the next chunk.
                    int seqLen = lead < 0x80 ? 1 : lead >= 0xF0 ? 4 : lead >= 0xE0 ? 3 : 2;
                    if (seqLen > 1 && read - (n - 1) < seqLen) read = n - 1; // 去掉被截断的尾部字符
                }
            }
            count = read;
            return Encoding.UTF8.GetString(buf, 0, read);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns -1 when the body is not JSON or has no integer "size", which makes the caller skip
    /// its consistency check.
    /// </summary>
    private static long ParseServerLength(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("size", out var el) && el.TryGetInt64(out var v)) return v;
        }
        catch { }
        return -1;
    }

    private static Dictionary<string, long> LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(StatePath)) ?? new();
        }
        catch { }
        return new Dictionary<string, long>();
    }

    private static void SaveState(Dictionary<string, long> state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch { }
    }

    /// <summary>
    /// The path is resolved once on first use and reused for the life of the process.
    /// </summary>
    private static string StatePath => _statePath ??= Path.Combine(SettingsService.Instance.AppDataFolder, "log-upload-state.json");
}
