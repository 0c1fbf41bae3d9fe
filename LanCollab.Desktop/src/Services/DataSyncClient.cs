/*
 * Keeps one background WebSocket connection to a host's sync endpoint, reconnecting 5 seconds
 * after each drop, and raises events on the WPF UI thread when notifications arrive. Start turns
 * the base URL into a ws/wss URL, adds the login token, stops any earlier loop and launches
 * RunLoopAsync. RunLoopAsync connects, fires Connected and hands the socket to ReceiveLoopAsync,
 * which reassembles frames, reads type/table/data from each JSON message and dispatches it. A
 * watchdog task beside the receive loop shares _lastActivity and _nextHeartbeat with it, sending
 * pings when idle and aborting after 90 seconds of silence. Each step is logged to a dated local
 * file and also posted to /api/datasynclog on the base URL.
 */
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 数据同步 WebSocket 客户端。
/// 使用 ClientWebSocket 握手。
/// 连 host 的 ws://host:端口/ws/sync?token=...，收服务端“脏通知”后在 UI 线程触发 MessageReceived。
/// </summary>
public sealed class DataSyncClient : IDisposable
{
    /// <summary>
    /// The constructor is private, so this is the only instance; Upload reads its _baseUrl.
    /// </summary>
    public static DataSyncClient Instance { get; } = new();

    /// <summary>
    /// Replaced by a new socket on every connect attempt and cleared in RunLoopAsync's finally
    /// block.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// Owned by Start and Stop; only its token is handed to the running loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    // 诊断日志 HTTP 发送独立的短超时客户端：不卡死
    private static readonly HttpClient _logHttp = new HttpClient { Timeout = System.TimeSpan.FromSeconds(3) };

    private static void Log(string msg)
    {
        var line = $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}";
        // 1) 本机兜底：失败时本地有据可查
        try
        {
            // Resolves to LocalApplicationData\LanCollab\logs, with one file per local date.
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "LanCollab", "logs");
            System.IO.Directory.CreateDirectory(dir);
            File.AppendAllText(System.IO.Path.Combine(dir, $"datasync-{System.DateTime.Now:yyyy-MM-dd}.txt"), line + "\r\n");
        }
        catch { }
        // 2) 远程日志：立刻外发
        Upload(line);
    }

    /// <summary>把一行日志立刻 POST 到 /api/datasynclog。</summary>
    private static void Upload(string line)
    {
        string url;
        try
        {
            var baseUrl = Instance._baseUrl;
            // Until Start has set the base URL, lines go only to the local file.
            if (string.IsNullOrEmpty(baseUrl)) return;
            url = new System.UriBuilder(baseUrl) { Path = "/api/datasynclog" }.Uri.ToString();
            // Fire-and-forget, so Log never waits on the network; separate tasks mean uploaded
            // lines may arrive out of order.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(line, Encoding.UTF8) };
                    req.Headers.TryAddWithoutValidation("X-Auth-Token", NorvalorApiClient.Instance.AuthToken);
                    await _logHttp.SendAsync(req);
                }
                catch { /* 就算发失败也不影响主流程；本机已兜底 */ }
            });
        }
        catch { }
    }
    public bool IsConnected => _ws?.State == WebSocketState.Open;

    /// <summary>收到同步消息后在 UI 线程触发（type、table、data）。</summary>
    public event System.Action<string, string, string>? MessageReceived;
    /// <summary>真正连上 host 时触发。</summary>
    public event System.Action? Connected;

    /// <summary>
    /// _wsUrl carries the real token, _logUrl is the same URL with the token masked for logging,
    /// and _baseUrl is used by Upload.
    /// </summary>
    private string _wsUrl = "";
    private string _logUrl = "";
    private string _baseUrl = "";

    /// <summary>最后一次收到 host 消息的时间（包括 pong 心跳 + 脏通知）。
    /// ReceiveLoop 醒来就更新：连接死时 Windows TCP 保活仍 Open，ReceiveAsync 永挂，
    /// 靠这个时间戳 + 后台线程发应用层心跳检测死连接并强制 Abort。</summary>
    private System.DateTime _lastActivity = System.DateTime.UtcNow;

    /// <summary>下一次发应用层心跳的时间（靠定时线程每 15s 检查一次）。</summary>
    private System.DateTime _nextHeartbeat = System.DateTime.UtcNow;

    /// <summary>心跳间隔 25s。</summary>
    private const int HeartbeatIntervalSeconds = 25;

    private DataSyncClient() { }

    /// <summary>以后台循环连接并收通知。baseUrl 形如 http://host:8080，自动换成 ws://host:8080/ws/sync。</summary>
    public void Start(string baseUrl)
    {
        _baseUrl = baseUrl;
        string path = "/ws/sync";
        System.Uri? basePath;
        if (System.Uri.TryCreate(baseUrl, System.UriKind.Absolute, out basePath) && !string.IsNullOrEmpty(basePath.AbsolutePath) && basePath.AbsolutePath != "/")
            path = basePath.AbsolutePath.TrimEnd('/') + path;
        // https maps to wss and any other scheme to ws; host and port come from baseUrl.
        var ub = new System.UriBuilder(baseUrl)
        {
            Scheme = baseUrl.StartsWith("https", System.StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = path
        };
        // 附带登录 token
        _wsUrl = ub.Uri.ToString();
        _logUrl = _wsUrl;
        string token = "";
        // A failure to read the token is treated as having no token.
        try { token = NorvalorApiClient.Instance.AuthToken ?? ""; } catch { }
        if (token.Length > 0)
        {
            // The token is escaped, so characters such as '+' or '=' survive in the query string.
            _wsUrl = _wsUrl + (_wsUrl.Contains('?') ? "&" : "?") + "token=" + System.Uri.EscapeDataString(token);
            _logUrl = _logUrl + (_logUrl.Contains('?') ? "&" : "?") + "token=***";
        }

        Log("Start: baseUrl=" + baseUrl + " -> " + _logUrl);
        // Cancels the previous loop before a new source is made; the old loop exits through its
        // own token.
        Stop();
        _cts = new CancellationTokenSource();
        var loopToken = _cts.Token;
        // The loop keeps its captured token, so replacing _cts later cannot revive or confuse it.
        _ = Task.Run(() => RunLoopAsync(loopToken));
    }

    public void Stop()
    {
        // Clearing the field before cancelling means a second Stop finds nothing to cancel.
        var old = _cts; _cts = null;
        try { old?.Cancel(); } catch { }
        // Disposing the socket makes a pending receive fail, so the loop wakes and sees the
        // cancelled token.
        try { _ws?.Dispose(); } catch { }
        _ws = null;
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && !_disposed)
        {
            try
            {
                var ws = new ClientWebSocket();
                _ws = ws;
                Log("Connect attempt: " + _logUrl);
                await ws.ConnectAsync(new System.Uri(_wsUrl), token);
                Log("Connected OK: " + _logUrl);
                // Restarts the 90-second silence window for the new connection.
                _lastActivity = System.DateTime.UtcNow;
                // Skips Connected if Stop ran during the handshake.
                if (!token.IsCancellationRequested)
                    OnUi(() => Connected?.Invoke());
                // Returns on close, abort, receive error or cancellation; receive errors are
                // swallowed inside it.
                await ReceiveLoopAsync(ws, token);
                Log($"ReceiveLoop ended (state={ws.State})");
            }
            catch (System.OperationCanceledException)
            {
                Log("Canceled, loop exit");
                break;
            }
            catch (System.Exception ex)
            {
                Log("Connect/loop FAILED: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                try { _ws?.Dispose(); } catch { }
                _ws = null;
            }

            // Otherwise every failure, including a normal server close, leads to a retry.
            if (token.IsCancellationRequested || _disposed) break;
            // 断线重连固定 5s 重试（不做退避），网络恢复后自动续连
            Log("Reconnect in 5s...");
            // Cancellation during the wait throws and leaves the loop at once.
            try { await Task.Delay(5000, token); } catch { break; }
        }
    }

    /// <summary>收消息循环：收到脏通知后丢回 UI 线程触发。
    /// 后台心跳任务：定期发 ping + 检测 90s 无消息则强制 Abort，
    /// 避免认为“已连接”实则死连接。</summary>
    private async System.Threading.Tasks.Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
    {
        // The first ping is due 25 seconds after connecting.
        _nextHeartbeat = System.DateTime.UtcNow.AddSeconds(HeartbeatIntervalSeconds);
        // Linked so Stop also ends the watchdog, while the finally block can end it alone when
        // receiving stops.
        using var bgCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var bgTask = System.Threading.Tasks.Task.Run(async () =>
        {
            while (!bgCts.IsCancellationRequested)
            {
                // Checks run every 15 seconds, so a ping can be up to 15 seconds late and an abort
                // happens between 90 and about 105 seconds of silence.
                try { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(15), bgCts.Token); }
                catch { break; }
                if (System.DateTime.UtcNow >= _nextHeartbeat)
                {
                    await SendHeartbeatAsync(ws);
                    _nextHeartbeat = System.DateTime.UtcNow.AddSeconds(HeartbeatIntervalSeconds);
                }
                // 90s 无任何 host 消息（心跳 pong + 脏通知都没）=> 连接已死
                if ((System.DateTime.UtcNow - _lastActivity) > System.TimeSpan.FromSeconds(90))
                {
                    Log("No data from host for 90s, force reconnect (zombie ws)");
                    // Abort makes the pending ReceiveAsync throw, which ends the receive loop and
                    // triggers a reconnect.
                    try { ws.Abort(); } catch { }
                    break;
                }
            }
        });
        try
        {
            while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                byte[] buffer;
                try
                {
                    (result, buffer) = await ReceiveMessageAsync(ws, token);
                    // Any message counts as activity, and moving the next ping forward means pings
                    // go out only on an idle connection.
                    _lastActivity = System.DateTime.UtcNow;
                    _nextHeartbeat = System.DateTime.UtcNow.AddSeconds(HeartbeatIntervalSeconds);
                    // _lastActivity 已在上行更新 => 收到 host 数据 => 连接仍活
                }
                catch { break; }

                // Answers the server's close so the handshake completes, then leaves to reconnect.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", token); } catch { }
                    break;
                }
                // Binary messages are ignored.
                if (result.MessageType != WebSocketMessageType.Text) continue;

                var text = Encoding.UTF8.GetString(buffer);
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    // Missing fields become ""; a present field that is not a string makes
                    // GetString throw, and the message is skipped.
                    string type = root.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
                    string table = root.TryGetProperty("table", out var tb) ? (tb.GetString() ?? "") : "";
                    // data：host 附带的脏行（JSON 数组），没有则为 null
                    string? data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array
                        ? d.GetRawText() : null;
                    // Messages without a type, such as {"table":"x"}, are dropped silently.
                    if (type.Length > 0)
                    {
                        Log($"RECV type={type} table={table}");
                        // 先取出字符串再 dispatch 到 UI 线程，doc 释放不影响
                        string capturedType = type, capturedTable = table, capturedData = data;
                        OnUi(() =>
                        {
                            MessageReceived?.Invoke(capturedType, capturedTable, capturedData);
                        });
                    }
                }
                catch { /* 单条坏消息跳过 */ }
            }
        }
        finally
        {
            // Waits for the watchdog so it no longer touches this socket once RunLoopAsync
            // disposes it.
            bgCts.Cancel();
            try { await bgTask; } catch { }
        }
    }

    /// <summary>在 WPF 界面线程上执行；不在 Windows 上（没有 WPF）时就地执行。</summary>
    private static void OnUi(System.Action act)
    {
        if (System.OperatingSystem.IsWindows()) OnUiWpf(act);
        else act();
    }

    /// <summary>
    /// NoInlining keeps the WPF Application reference out of OnUi, so it is only resolved when this
    /// method runs on Windows.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void OnUiWpf(System.Action act) => Application.Current?.Dispatcher.InvokeAsync(act);

    /// <summary>读取一条完整消息（可能分多帧）。返回最终帧结果及完整字节。</summary>
    private static async Task<(WebSocketReceiveResult result, byte[] bytes)> ReceiveMessageAsync(ClientWebSocket ws, CancellationToken token)
    {
        // Messages over 16 KB take several reads; each chunk is appended to the stream until
        // EndOfMessage.
        var buffer = new byte[16384];
        using var ms = new System.IO.MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // The result is the last frame's, whose MessageType the caller checks.
        return (result, ms.ToArray());
    }

    /// <summary>向服务端发一条应用层心跳 JSON，服务端回的消息会重置本端 90s 计时器。
    /// 不用 WebSocket 控制帧（ReceiveLoop 收不到控制帧），
    /// 所以发应用层文本消息。</summary>
    private static async System.Threading.Tasks.Task SendHeartbeatAsync(ClientWebSocket ws)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
            // CancellationToken.None means the send is not cut short by Stop; only the watchdog's
            // waits are cancellable.
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken: CancellationToken.None);
        }
        catch { /* 发不出去下一轮 90s 超时会兜底 Abort */ }
    }

    private bool _disposed;
    /// <summary>
    /// The flag is set first, so a running loop does not reconnect after Stop cancels it.
    /// </summary>
    public void Dispose() { _disposed = true; Stop(); }
}
