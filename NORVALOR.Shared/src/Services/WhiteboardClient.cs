/*
 * Keeps a single WebSocket to a whiteboard endpoint. ConnectAsync replaces any earlier socket,
 * starts a background receive loop and sends a hello message, while SendAsync stamps the room and
 * sender onto each outgoing JSON message. The receive loop turns each complete text message into
 * an OnMessage event. Host, Port, Room and AuthToken are read when ConnectAsync builds the URI, so
 * they must be set before it is called.
 */
namespace NORVALOR.Shared.Services;

using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 白板实时通信客户端：负责加入房间、上下行同步。
/// </summary>
public class WhiteboardClient
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8080;
    public string Room { get; set; } = "default";
    /// <summary>登录后获得的 token，主机据此接受白板连接。</summary>
    public string? AuthToken { get; set; }
    /// <summary>
    /// The machine name and process id are joined with a dash, for example machine PC1 running as
    /// process 4321 gives "PC1-4321".
    /// </summary>
    public string DeviceId { get; set; } = $"{Environment.MachineName}-{Environment.ProcessId}";

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;

    public bool IsConnected => _ws?.State == WebSocketState.Open;

    public event Action<WsMessage>? OnMessage;
    public event Action? OnConnected;
    public event Action<string>? OnError;

    public async Task ConnectAsync()
    {
        // Tears down any existing socket first, so calling ConnectAsync again reconnects instead
        // of leaving two receive loops running.
        await DisconnectAsync();
        _cts = new CancellationTokenSource();
        _ws = new ClientWebSocket();
        // The room name and token are escaped so spaces or ampersands cannot split the query string.
        var uri = new Uri($"ws://{Host}:{Port}/ws/whiteboard?room={Uri.EscapeDataString(Room)}&token={Uri.EscapeDataString(AuthToken ?? "")}");
        await _ws.ConnectAsync(uri, CancellationToken.None);
        OnConnected?.Invoke();
        // The loop is started without being awaited and is handed this socket instance, so it
        // keeps reading that socket even after _ws is later replaced or set to null.
        _ = ReceiveLoopAsync(_ws, _cts.Token);
        await SendAsync(new WsMessage { Type = "hello", Room = Room });
    }

    public async Task SendAsync(WsMessage msg)
    {
        // Room and From are written onto the caller's message before the open check, so the
        // message is changed even when it ends up being silently dropped.
        msg.Room = Room;
        msg.From = DeviceId;
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(msg.ToJson());
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
    }

    public async Task DisconnectAsync()
    {
        try
        {
            _cts?.Cancel();
            var ws = _ws;
            if (ws != null)
            {
                if (ws.State == WebSocketState.Open)
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                ws.Dispose();
            }
        }
        catch { }
        _ws = null;
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // A single 1 MiB buffer (1 << 20 bytes) is reused for every read, and fragments are copied
        // into a fresh MemoryStream until EndOfMessage arrives.
        var buffer = new byte[1 << 20];
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new System.IO.MemoryStream();
                var seg = new ArraySegment<byte>(buffer);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(seg, ct);
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // A close frame ends the loop, binary messages are skipped, and text that FromJson
                // cannot turn into a message raises no event.
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType != WebSocketMessageType.Text) continue;
                var msg = WsMessage.FromJson(Encoding.UTF8.GetString(ms.ToArray()));
                if (msg != null) OnMessage?.Invoke(msg);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        catch (Exception ex) { OnError?.Invoke(ex.Message); }
    }
}
