/*
 * Keeps one WebSocket per meeting to a relay server, using the host and port from
 * NorvalorApiClient. Incoming JSON frames become events, and outgoing signals are wrapped in a
 * routing envelope. Connect starts a background loop that builds the URL, connects, and reads
 * frames until the socket closes or fails, then waits 3 seconds and tries again. The loop
 * publishes its open socket through _ws, which SendSignal reads without waiting, so signals sent
 * while no socket is open are dropped. Disconnect cancels the loop's token and aborts the socket,
 * and a later Connect starts a fresh loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// 局域网视频会议信令中转客户端:连 ws{s}://host:port/ws/meeting?token=&deviceId=&meetingId=,
    /// 用同一个 socket 收发会议信令与花名册;断线后每 3s 重连,直到 Disconnect。
    /// </summary>
    public sealed class MeetingSignalRelay
    {
        /// <summary>
        /// Shared single instance, so every caller in the process uses the same connection and the
        /// same events.
        /// </summary>
        public static MeetingSignalRelay Instance { get; } = new();

        /// <summary>
        /// A null naming policy keeps ShareSignalData property names exactly as declared, both when
        /// writing outgoing data and when reading incoming data, so both ends must use the same
        /// casing.
        /// </summary>
        private static readonly JsonSerializerOptions SignalJson = new() { PropertyNamingPolicy = null };

        /// <summary>
        /// Set by the background loop after each successful connect and cleared by Disconnect.
        /// Readers copy it to a local first because it can change between the check and the call.
        /// </summary>
        private ClientWebSocket _ws;
        /// <summary>
        /// Non-null while a loop is running. Connect treats it as the running flag, and Disconnect
        /// clears it so the next Connect can start again.
        /// </summary>
        private CancellationTokenSource _cts;
        private volatile bool _disposed;
        /// <summary>
        /// Used both in the connect URL and in every outgoing envelope.
        /// </summary>
        private string _meetingId = "";
        private readonly object _sendLock = new();

        /// <summary>是否已与 signal-relay 建立连接。</summary>
        public bool IsConnected => _ws?.State == WebSocketState.Open;

        /// <summary>收到别人发给本端的会议信令负载(data)。参数:发送方 deviceId, data。</summary>
        public event Action<string, ShareSignalData> SignalReceived;

        /// <summary>收到会议花名册(服务端转发)。</summary>
        public event Action<List<string>> RosterReceived;

        /// <summary>有人加入会议(服务端广播):peerId = 对方 deviceId。</summary>
        public event Action<string> PeerJoined;

        /// <summary>有人离开会议:peerId = 对方 deviceId。</summary>
        public event Action<string> PeerLeft;

        /// <summary>加入会议时建立 WS,直到 Disconnect 或消息通道被取消。多次调用只会建立一条连接。</summary>
        public void Connect(string meetingId)
        {
            if (_disposed) return;
            // The id is stored before the running check. A second Connect with another id while a
            // loop runs changes the id used by later sends and by the next reconnect, but not the
            // socket already open.
            _meetingId = meetingId ?? "";
            if (string.IsNullOrEmpty(_meetingId)) return;
            if (_cts != null) return; // 已在运行,忽略
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The token is captured here, so the loop keeps watching this run's source even after
            // Disconnect sets _cts to null.
            _ = Task.Run(() => RunLoopAsync(token));
        }

        /// <summary>断开连接并取消通道(退出会议时调用,不再重连)。</summary>
        public void Disconnect()
        {
            // Cancelling stops both a pending ReceiveAsync and a pending 3-second delay, so the
            // loop exits instead of reconnecting.
            try { _cts?.Cancel(); } catch { }
            // Abort drops the socket at once, without a close handshake.
            try { _ws?.Abort(); } catch { }
            _cts = null;
            _ws = null;
        }

        /// <summary>把会议信令负载包装成 { type:"signal", to, meetingId, data } 发出(服务端转发,对方收到 { type:"signal", from, data })。</summary>
        public void SendSignal(string peerId, ShareSignalData msg)
        {
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) return;
            try
            {
                var dataJson = JsonSerializer.Serialize(msg, SignalJson);
                // peerId and the meeting id go through JsonString so quotes and backslashes are
                // escaped, while dataJson is already a JSON object and is inserted raw. Example:
                // peer "a" and meeting "m1" give
                // {"type":"signal","to":"a","meetingId":"m1","data":{...}}.
                string outer = "{\"type\":\"signal\",\"to\":" + JsonString(peerId) + ",\"meetingId\":" + JsonString(_meetingId) + ",\"data\":" + dataJson + "}";
                byte[] bytes = Encoding.UTF8.GetBytes(outer);
                // This blocks the calling thread until the send completes. ClientWebSocket allows
                // only one send at a time, so concurrent callers take turns under _sendLock.
                lock (_sendLock)
                {
                    // The whole message goes out as one text frame. CancellationToken.None means
                    // Disconnect does not cancel a send in progress, and errors from an aborted
                    // socket land in the catch below.
                    ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None)
                      .GetAwaiter().GetResult();
                }
            }
            catch
            {
                // 发送失败由状态/重连处理
            }
        }

        /// <summary>
        /// Serializing a string yields a quoted, escaped JSON literal, and null becomes "".
        /// </summary>
        private static string JsonString(string s) => JsonSerializer.Serialize(s ?? "");

        // ---------------- 后台循环/重连 ----------------

        private async Task RunLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && !_disposed)
            {
                try
                {
                    // These values are read again on every attempt, so a changed host, port or
                    // token takes effect at the next reconnect.
                    string host = NorvalorApiClient.Instance?.Files?.Host;
                    int port = NorvalorApiClient.Instance?.Files?.Port ?? 0;
                    string auth = NorvalorApiClient.Instance?.AuthToken ?? "";
                    string deviceId = LanNetworkService.Instance.DeviceId;

                    // Until a host, a positive port and a device id are all available, the loop
                    // only waits 3 seconds and checks again.
                    if (string.IsNullOrEmpty(host) || port <= 0 || string.IsNullOrEmpty(deviceId))
                    {
                        await Task.Delay(3000, token);
                        continue;
                    }

                    // wss is used when the stored host text starts with "https", and ws otherwise.
                    string scheme = host.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
                    string url = $"{scheme}://{host}:{port}/ws/meeting"
                               + $"?token={Uri.EscapeDataString(auth)}&deviceId={Uri.EscapeDataString(deviceId)}&meetingId={Uri.EscapeDataString(_meetingId)}";

                    // The socket is disposed when this iteration ends, whether the receive loop
                    // returned or threw. _ws still points at it until the next connect or
                    // Disconnect.
                    using var ws = new ClientWebSocket();
                    // Protocol-level pings are sent every 15 seconds while the connection is idle.
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    await ws.ConnectAsync(new Uri(url), token);
                    // Published only after ConnectAsync succeeds, so SendSignal never sees a
                    // socket that is still connecting.
                    _ws = ws;
                    await ReceiveLoopAsync(ws, token);
                }
                catch (OperationCanceledException) { break; }
                catch { /* ignore */ }

                if (token.IsCancellationRequested) break;
                // A cancel during the wait also ends the loop.
                try { await Task.Delay(3000, token); } catch { break; }
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
        {
            // The 256 KiB buffer is reused for every read. Messages larger than it are assembled
            // chunk by chunk in the MemoryStream.
            var buffer = new byte[256 * 1024];
            // Any receive error or cancellation ends this method quietly, and RunLoopAsync then
            // decides whether to retry.
            try
            {
                while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    // A new stream for each message keeps the fragments of one message apart from
                    // the next.
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        ms.Write(buffer, 0, res.Count);
                    } while (!res.EndOfMessage);

                    // On a close frame the client answers with its own close and returns, which
                    // leads RunLoopAsync into its 3-second wait and a reconnect.
                    if (res.MessageType == WebSocketMessageType.Close)
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", token); } catch { }
                        return;
                    }
                    // Binary frames are read in full and then discarded.
                    if (res.MessageType != WebSocketMessageType.Text) continue;

                    // Event handlers run on this receive thread, not the UI thread, and the next
                    // message is not read until they return.
                    HandleMessage(Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>处理从 signal-relay 收到的消息:{type:'signal',from,data} / {type:'roster',peerIds:[...]} / {type:'peer-join',id} / {type:'peer-leave',id}。</summary>
        private void HandleMessage(string json)
        {
            try
            {
                // Malformed JSON or an unexpected element kind throws and is swallowed below, so
                // one bad frame never stops the receive loop. A missing or unknown type raises no
                // event.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string type = root.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
                switch (type)
                {
                    case "signal":
                    {
                        // A missing from gives an empty sender id, but the signal is still raised.
                        string from = root.TryGetProperty("from", out var f) ? (f.GetString() ?? "") : "";
                        var data = root.TryGetProperty("data", out var d) ? d : default;
                        // The default JsonElement has the Undefined kind, so a missing or
                        // non-object data drops the message.
                        if (data.ValueKind != JsonValueKind.Object) break;
                        // The element is turned back into raw text and then read into
                        // ShareSignalData with the same naming policy used when sending.
                        var payload = JsonSerializer.Deserialize<ShareSignalData>(data.GetRawText(), SignalJson);
                        if (payload != null) SignalReceived?.Invoke(from, payload);
                        break;
                    }
                    case "roster":
                    {
                        if (root.TryGetProperty("peerIds", out var peers) && peers.ValueKind == JsonValueKind.Array)
                        {
                            var list = new List<string>();
                            // Non-string entries are skipped. An empty array still raises
                            // RosterReceived with an empty list.
                            foreach (var p in peers.EnumerateArray())
                                if (p.ValueKind == JsonValueKind.String) list.Add(p.GetString() ?? "");
                            RosterReceived?.Invoke(list);
                        }
                        break;
                    }
                    case "peer-join":
                    {
                        // peer-join and peer-leave need a string id, otherwise nothing is raised.
                        if (root.TryGetProperty("id", out var d) && d.ValueKind == JsonValueKind.String)
                            PeerJoined?.Invoke(d.GetString() ?? "");
                        break;
                    }
                    case "peer-leave":
                    {
                        if (root.TryGetProperty("id", out var d) && d.ValueKind == JsonValueKind.String)
                            PeerLeft?.Invoke(d.GetString() ?? "");
                        break;
                    }
                }
            }
            catch { }
        }
    }
}
