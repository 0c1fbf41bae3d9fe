/*
 * Runs a line-based JSON sync service over TCP, and also acts as its client. On the host, Start
 * opens a listener and AcceptLoop hands each connection to Serve. Serve reads one request line and
 * passes it to Handle, which checks the lock hint and the credentials, then runs Pull or Push
 * under the shared lock. Push applies a table change to AppDataService through the generic Apply
 * and answers with the table's new version. On the client, RequestSyncPull and RequestSyncPush
 * build a request, and Send opens one connection per call, writes the request and reads a single
 * reply line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 局域网账号/数据同步服务（主机端监听 8123）：TCP 上一行 JSON 请求（RemoteSyncRequest）、
/// 一行 JSON 应答（RemoteSyncResponse）。请求带账号密码，按 AuthService 校验。
/// Action "sync-pull"：按 SyncTables 各表的内容版本号，只回版本与客户端 LastVersions 不同的表（整表 JSON）；
/// Action "sync-push"：Op "replace"（整表）/ "upsert"（按 Id 增改）/ "delete"（Id 列表），写入 AppDataService 并保存。
/// 版本号取整表 JSON 的哈希，主机上任何途径的改动都会体现在下一次拉取中。
/// 用户端通过静态 RequestSyncPull / RequestSyncPush 调用。
/// </summary>
public class AccountServerService
{
    /// <summary>
    /// This is the single instance; the private constructor stops other code from creating
    /// listeners.
    /// </summary>
    public static AccountServerService Instance { get; } = new();

    public const int DefaultPort = 8123;
    public const string ActionPull = "sync-pull";
    public const string ActionPush = "sync-push";

    /// <summary>
    /// One lock guards both the listener field and all table reads and writes in Handle. As a
    /// result, pulls and pushes from different connections never run at the same time.
    /// </summary>
    private readonly object _lock = new();
    private TcpListener? _listener;

    /// <summary>主机授权门控：返回非空（锁定提示）时拒绝拉取与推送，与 HTTP 端的 451 一致。由主机设置。</summary>
    public static Func<string?>? LockedHint { get; set; }

    private AccountServerService() { }

    // ================= 主机端 =================

    public void Start(int port)
    {
        lock (_lock)
        {
            // Calling Start again while listening does nothing. If listener.Start throws (for
            // example, the port is taken), _listener stays null and Start can be retried.
            if (_listener != null) return;
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            // The accept loop runs in the background. Start returns immediately, and the loop ends
            // when Stop closes this listener.
            _ = AcceptLoop(listener);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _listener?.Stop();
            _listener = null;
        }
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }   // Stop() 关闭了监听
            // Each connection is served on the thread pool, so a slow client does not block
            // further accepts.
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // This bounds how long ReadLine waits for the request. A client that connects and
                // sends nothing times out and is dropped by the catch.
                client.ReceiveTimeout = 30_000;
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                // The writer uses UTF-8 without a BOM, so the reply line starts directly with the
                // JSON brace.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                var line = reader.ReadLine();
                // An empty or missing line becomes a null request, and Handle turns that into the
                // "请求无效" error.
                var req = string.IsNullOrEmpty(line) ? null : JsonSerializer.Deserialize<RemoteSyncRequest>(line);
                writer.WriteLine(JsonSerializer.Serialize(Handle(req)));
            }
            catch { /* 连接中断 */ }
        }
    }

    /// <summary>处理一个同步请求（校验账号后拉取或推送）。</summary>
    private RemoteSyncResponse Handle(RemoteSyncRequest? req)
    {
        if (req == null) return new RemoteSyncResponse { Error = "请求无效" };
        // The lock hint is checked before credentials, so a locked host refuses every request,
        // even one with a valid account.
        if (LockedHint?.Invoke() is { } hint) return new RemoteSyncResponse { Error = hint };
        if (!AuthService.Instance.VerifyOnly(req.Account, req.Password))
            return new RemoteSyncResponse { Error = "账号或密码错误" };
        try
        {
            // Pull and Push run under the same lock, so a pull never serializes a table while a
            // push is halfway through changing it.
            lock (_lock)
            {
                if (req.Action == ActionPull) return Pull(req.LastVersions ?? new());
                if (req.Action == ActionPush) return Push(req.Table, req.Op, req.Data);
            }
            return new RemoteSyncResponse { Error = "未知操作：" + req.Action };
        }
        catch (Exception ex)
        {
            // Exceptions from deserialization or saving become an error reply, so the client still
            // receives one response line.
            return new RemoteSyncResponse { Error = ex.Message };
        }
    }

    private static RemoteSyncResponse Pull(Dictionary<string, long> lastVersions)
    {
        var resp = new RemoteSyncResponse { Ok = true };
        foreach (var table in SyncTables.All)
        {
            var json = TableJson(table)!;
            // Each table's version is the first 8 bytes of the SHA-256 of its JSON, read as a
            // long. The high bit is then cleared and the low bit set, so the result is positive,
            // odd and never 0. A client that sends 0 or an old value always gets the table back.
            var version = VersionOf(json);
            resp.Versions[table] = version;
            // Versions always lists every table, but Tables holds only the tables whose hash
            // differs from the client's. For example, if the client sends files=V and the files
            // hash is still V, files is omitted from Tables but still appears in Versions.
            if (!lastVersions.TryGetValue(table, out var seen) || seen != version)
                resp.Tables[table] = json;
        }
        return resp;
    }

    private static RemoteSyncResponse Push(string table, string op, string data)
    {
        var d = AppDataService.Instance;
        var error = table switch
        {
            SyncTables.Files => Apply(d.Files, op, data, f => f.Id, d.SaveFiles),
            SyncTables.People => Apply(d.People, op, data, p => p.Id, d.SavePeople),
            SyncTables.Departments => Apply(d.Departments, op, data, x => x.Id, d.SaveDepartments),
            SyncTables.Positions => Apply(d.Positions, op, data, x => x.Id, d.SavePositions),
            SyncTables.Vouchers => Apply(d.Vouchers, op, data, v => v.Id, d.SaveVouchers),
            SyncTables.Meetings => Apply(d.Meetings, op, data, m => m.Id, d.SaveMeetings),
            SyncTables.Projects => Apply(d.Projects, op, data, p => p.Id, d.SaveProjects),
            _ => "未知数据表：" + table,
        };
        if (error != null) return new RemoteSyncResponse { Error = error };
        // Only a known table reaches this point, because an unknown name already returned an
        // error. That is why TableJson cannot be null here.
        var version = VersionOf(TableJson(table)!);
        return new RemoteSyncResponse { Ok = true, NewVersion = version, Versions = { [table] = version } };
    }

    private static string? Apply<T>(ObservableCollection<T> target, string op, string data, Func<T, string> id, Action save)
    {
        switch (op)
        {
            case "replace":
                // The data is deserialized before Clear, so invalid JSON throws while the table is
                // still intact.
                var all = JsonSerializer.Deserialize<List<T>>(data) ?? new List<T>();
                target.Clear();
                foreach (var item in all) target.Add(item);
                break;
            case "upsert":
                foreach (var item in JsonSerializer.Deserialize<List<T>>(data) ?? new List<T>())
                {
                    // Matching is by the id selector, and only the first match is replaced. If the
                    // incoming list repeats an id, the later item overwrites the earlier one.
                    var existing = target.FirstOrDefault(x => id(x) == id(item));
                    if (existing == null) target.Add(item);
                    else target[target.IndexOf(existing)] = item;
                }
                break;
            case "delete":
                // Ids are put in a set, and matches are copied with ToList before removal so the
                // collection is not modified while Where enumerates it. Ids that do not exist are
                // ignored.
                var ids = new HashSet<string>(JsonSerializer.Deserialize<List<string>>(data) ?? new List<string>());
                foreach (var item in target.Where(x => ids.Contains(id(x))).ToList()) target.Remove(item);
                break;
            default:
                return "未知操作：" + op;
        }
        // Save runs only after a recognized op. An unknown op returns early, and the store is left
        // unsaved and unchanged.
        save();
        return null;
    }

    private static string? TableJson(string table)
    {
        var d = AppDataService.Instance;
        return table switch
        {
            SyncTables.Files => JsonSerializer.Serialize(d.Files),
            SyncTables.People => PeopleJson(d),
            SyncTables.Departments => JsonSerializer.Serialize(d.Departments),
            SyncTables.Positions => JsonSerializer.Serialize(d.Positions),
            SyncTables.Vouchers => JsonSerializer.Serialize(d.Vouchers),
            SyncTables.Meetings => JsonSerializer.Serialize(d.Meetings),
            SyncTables.Projects => JsonSerializer.Serialize(d.Projects),
            _ => null,
        };
    }

    /// <summary>拉取用的 People：不含密码哈希与盐（与 HTTP 端的 PeopleSyncView 一致）。</summary>
    private static string PeopleJson(AppDataService d)
    {
        // Round-tripping through JSON produces separate objects. Clearing the hash and salt on
        // these copies leaves the live People entries untouched.
        var copies = JsonSerializer.Deserialize<List<PersonItem>>(JsonSerializer.Serialize(d.People)) ?? new();
        foreach (var p in copies) { p.PasswordHash = ""; p.Salt = ""; }
        return JsonSerializer.Serialize(copies);
    }

    /// <summary>整表内容的版本号（SHA-256 前 8 字节，正数）。</summary>
    private static long VersionOf(string json)
        => BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(json)), 0) & long.MaxValue | 1;

    // ================= 用户端 =================

    public static RemoteSyncResponse RequestSyncPull(string serverAddress, string account, string password,
        Dictionary<string, long> lastVersions)
        => Send(serverAddress, new RemoteSyncRequest
        {
            Action = ActionPull, Account = account, Password = password, LastVersions = lastVersions
        });

    public static RemoteSyncResponse RequestSyncPush(string serverAddress, string account, string password,
        string table, string op, string data)
        => Send(serverAddress, new RemoteSyncRequest
        {
            Action = ActionPush, Account = account, Password = password, Table = table, Op = op, Data = data
        });

    /// <summary>serverAddress："主机" 或 "主机:端口"（可带 http:// 前缀）；不写端口时用 8123。</summary>
    private static RemoteSyncResponse Send(string serverAddress, RemoteSyncRequest req)
    {
        try
        {
            var s = serverAddress.Trim();
            var uri = new Uri(s.Contains("://") ? s : "tcp://" + s);
            var port = uri.IsDefaultPort || uri.Port <= 0 ? DefaultPort : uri.Port;
            using var client = new TcpClient();
            // The connect is bounded at 5 seconds. After that the call returns a timeout error
            // instead of waiting on the operating system's connect timeout.
            if (!client.ConnectAsync(uri.Host, port).Wait(TimeSpan.FromSeconds(5)))
                return new RemoteSyncResponse { Error = "连接主机账号服务超时" };
            client.ReceiveTimeout = 30_000;
            var stream = client.GetStream();
            using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            using var reader = new StreamReader(stream, Encoding.UTF8);
            writer.WriteLine(JsonSerializer.Serialize(req));
            var line = reader.ReadLine();
            return (string.IsNullOrEmpty(line) ? null : JsonSerializer.Deserialize<RemoteSyncResponse>(line))
                   ?? new RemoteSyncResponse { Error = "主机账号服务无应答" };
        }
        catch (Exception ex)
        {
            // A failed connect surfaces through Wait as an AggregateException, so the inner
            // exception's message is preferred when there is one.
            return new RemoteSyncResponse { Error = ex.InnerException?.Message ?? ex.Message };
        }
    }
}
