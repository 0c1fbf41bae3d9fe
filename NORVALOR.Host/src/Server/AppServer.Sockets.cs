/*
 * Holds the server's WebSocket traffic and the helpers that feed it. Sync clients connect with a
 * known token and are kept in _syncClients. BroadcastSyncAsync pushes table snapshots to them,
 * built by SyncJsonForTable, which blanks password hashes and leaves out full images. Whiteboard
 * sockets join a room named in the query string, and each valid text message is relayed to the
 * other members of that room. Meeting signals go either to every socket in a roster or to one
 * device in it. Sends on any socket pass through a per-socket gate, and the shared client
 * collections are read and changed under _lock.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using NORVALOR.Shared;
using System.Text.Json;
using System.Runtime.InteropServices;
namespace NORVALOR.Host.Server;
public partial class AppServer
{
    // ChatMessages 合并（保留本地系统会话中的消息）
    private static bool MergeChatMessages(string json)
    {
        // The incoming list becomes the whole table. Local messages from system conversations are
        // added back only when their Id is absent. Example: the server sends A,B and the local
        // system messages are B,C; the result is A,B(server copy),C.
        var target = AppDataService.Instance;
        // A JSON literal null gives an empty list, which leaves only the local system messages.
        // Malformed JSON throws out of this method before the table is touched.
        var data = JsonSerializer.Deserialize<List<ChatMessage>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new List<ChatMessage>();
        // ToList takes a snapshot, because the live collection is cleared a few lines below.
        foreach (var sm in target.ChatMessages.Where(m => AppDataService.IsSystemConversationId(m.ConversationId)).ToList())
        {
            // 按 ID 去重，服务端没有的才追加
            if (!data.Any(x => x.Id == sm.Id))
                data.Add(sm);
        }
        // The collection is cleared and refilled in place rather than replaced, so code holding
        // this ObservableCollection keeps seeing the same instance.
        target.ChatMessages.Clear();
        foreach (var m in data) target.ChatMessages.Add(m);
        SaveTable(target.ChatMessages);
        return true;
    }

    /// <summary>
    /// Full replacement of the project table with no merge. RecalculateStats runs on each item
    /// before it is added, so derived figures match the received data rather than whatever came
    /// over the wire.
    /// </summary>
    private static bool ReplaceProjects(AppDataService app, string json)
    {
        var data = JsonSerializer.Deserialize<List<ProjectItem>>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new List<ProjectItem>();

        app.Projects.Clear();
        foreach (var p in data)
        {
            p.RecalculateStats();
            app.Projects.Add(p);
        }

        SaveTable(app.Projects);
        return true;
    }

    /// <summary>
    /// The persistence call is chosen by reference identity with the AppDataService collections,
    /// not by element type. A collection that is none of these is silently not saved.
    /// </summary>
    private static void SaveTable<T>(System.Collections.ObjectModel.ObservableCollection<T> target)
    {
        var app = AppDataService.Instance;
        if (ReferenceEquals(target, app.Files)) app.SaveFiles();
        else if (ReferenceEquals(target, app.People)) app.SavePeople();
        else if (ReferenceEquals(target, app.Departments)) app.SaveDepartments();
        else if (ReferenceEquals(target, app.Positions)) app.SavePositions();
        else if (ReferenceEquals(target, app.Vouchers)) app.SaveVouchers();
        else if (ReferenceEquals(target, app.Meetings)) app.SaveMeetings();
        else if (ReferenceEquals(target, app.Conversations)) app.SaveConversations();
        else if (ReferenceEquals(target, app.ChatMessages)) app.SaveChatMessages();
        else if (ReferenceEquals(target, app.GroupChats)) app.SaveGroupChats();
        else if (ReferenceEquals(target, app.Projects)) app.SaveProjects();
        else if (ReferenceEquals(target, app.Contacts)) app.SaveContacts();
    }

    // ============ 数据同步 WebSocket（替代轮询） ============

    private static string SyncJson(string type, string table = "", object? data = null)
        => JsonSerializer.Serialize(new { type, table, data });

    /// <summary>
    /// 广播用的 People 副本：清空 PasswordHash/Salt，不把密码哈希发给客户端。
    /// </summary>
    private static List<PersonItem> PeopleSyncView()
    {
        // Each person is copied through a JSON round trip before the hash and salt are blanked, so
        // the copies sent to clients are separate objects from the stored entries.
        var src = AppDataService.Instance.People;
        var list = new List<PersonItem>(src.Count);
        foreach (var p in src)
        {
            PersonItem copy;
            try
            {
                var json = JsonSerializer.Serialize(p);
                copy = JsonSerializer.Deserialize<PersonItem>(json) ?? p;
            }
            catch { copy = p; }

            copy.PasswordHash = "";
            copy.Salt = "";
            list.Add(copy);
        }
        return list;
    }
    /// <summary>广播前去掉原图载荷，只发缩略图。</summary>
    private static List<ChatMessage> ChatBroadcastView()
    {
        // Missing thumbnails are created on the fly and written onto the live message, so later
        // broadcasts reuse them. A projection is then built for sending.
        var app = AppDataService.Instance;
        var list = new List<ChatMessage>(app.ChatMessages.Count);
        foreach (var m in app.ChatMessages)
        {
            // Only messages that have a full image and no thumbnail yet qualify. Off Windows the
            // encoder returns "", so such messages are tried again on every broadcast.
            if (string.IsNullOrEmpty(m.ImageThumbBase64) && !string.IsNullOrEmpty(m.ImageBase64))
            {
                var thumb = EncodeThumbBase64(m.ImageBase64);
                if (!string.IsNullOrEmpty(thumb))
                {
                    m.ImageThumbBase64 = thumb;
                    var mid = m.Id;
                    // Persisting the thumbnail runs in the background and is not awaited. The id
                    // is copied into a local that the closure captures.
                    _ = System.Threading.Tasks.Task.Run(() => app.UpdateChatMessageThumb(mid, thumb));
                }
            }
            // A new object is sent, so leaving ImageBase64 out does not strip the image from the
            // stored message.
            list.Add(new ChatMessage
            {
                Id = m.Id,
                ConversationId = m.ConversationId,
                Sender = m.Sender,
                Avatar = m.Avatar,
                Text = m.Text,
                Time = m.Time,
                IsMine = m.IsMine,
                AvatarColor = m.AvatarColor,
                AvatarText = m.AvatarText,
                ImageThumbBase64 = m.ImageThumbBase64,
                FileName = m.FileName,
                FileSize = m.FileSize,
                VoiceBase64 = m.VoiceBase64,
                VoiceDuration = m.VoiceDuration,
                IsRecalled = m.IsRecalled,
                QuoteSender = m.QuoteSender,
                QuoteText = m.QuoteText,
                QuoteIsImage = m.QuoteIsImage,
                QuoteIsFile = m.QuoteIsFile,
                QuoteFileName = m.QuoteFileName,
                // ImageBase64 故意不广播
            });
        }
        return list;
    }

    private static string EncodeThumbBase64(string? imageBase64)
    {
        // Null or empty input yields "" without touching WPF.
        if (string.IsNullOrEmpty(imageBase64)) return "";
        // 缩略图用 WPF 编码；Linux 服务端没有 WPF，不生成缩略图。
        return OperatingSystem.IsWindows() ? EncodeThumbBase64Wpf(imageBase64) : "";
    }

    /// <summary>
    /// NoInlining keeps the WPF types inside their own method, so they are resolved only when it is
    /// actually called, which the IsWindows check limits to Windows.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string EncodeThumbBase64Wpf(string imageBase64)
    {
        try
        {
            var bytes = Convert.FromBase64String(imageBase64);
            using var ms = new MemoryStream(bytes);
            var src = new System.Windows.Media.Imaging.BitmapImage();
            src.BeginInit();
            // OnLoad decodes the pixels during EndInit, so the stream can be disposed when the
            // method returns.
            src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            src.StreamSource = ms;
            src.EndInit();
            // Freezing makes the bitmap immutable, so it can be used on the current thread
            // regardless of which thread created it.
            src.Freeze();
            var sizeDim = Math.Max(src.PixelWidth, src.PixelHeight);
            // The longest side is capped at 480 px and never enlarged. For 1920×1080, scale =
            // 480/1920 = 0.25, giving 480×270. For 300×200 the max with 480 makes scale 1.
            var scale = 480d / Math.Max(sizeDim, 480);
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(src, new System.Windows.Media.ScaleTransform(scale, scale));
            scaled.Freeze();
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 78 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
            using var outMs = new MemoryStream();
            encoder.Save(outMs);
            return Convert.ToBase64String(outMs.ToArray());
        }
        catch
        {
            // Bad base64 or an undecodable image yields "", and the caller then sends the message
            // without a thumbnail.
            return "";
        }
    }

    /// <summary>
    /// Builds the "table" message for one table name. An unknown name, or a null collection through
    /// ?., still produces a message with data null.
    /// </summary>
    private static string SyncJsonForTable(string table)
    {
        var app = AppDataService.Instance;
        object? data = null;
        // The snapshot is taken under the same OnUi as every table write, so a concurrent save
        // cannot change a table while it is copied.
        OnUi(() => data = table switch
        {
            "meetings" => app.Meetings?.ToList(),
            "files" => app.Files?.ToList(),
            "people" => PeopleSyncView(),  // 不含密码哈希
            "departments" => app.Departments?.ToList(),
            "positions" => app.Positions?.ToList(),
            "vouchers" => app.Vouchers?.ToList(),
            "projects" => app.Projects?.ToList(),
            "conversations" => app.Conversations?.ToList(),
            "chatmessages" => ChatBroadcastView(),  // 客户端不收 ImageBase64
            "groupchats" => app.GroupChats?.ToList(),
            "contacts" => app.Contacts?.ToList(),
            "pcbindings" => LastInstance?.GetBindings() ?? new List<PcBindingItem>(),
            _ => null,
        });
        return SyncJson("table", table, data);  // type 固定 "table"，表名放 table
    }

    /// <summary>配置变更：通知所有同步客户端。type 固定 "config-changed"。</summary>
    public void NotifyConfigChanged()
        => _ = BroadcastSyncAsync(SyncJson("config-changed", "share"));

    /// <summary>
    /// ConditionalWeakTable ties each semaphore to its socket's lifetime, so no explicit cleanup is
    /// needed when a socket is dropped.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WebSocket, SemaphoreSlim> _wsSendGates = new();

    /// <summary>同一 WebSocket 上的发送逐个进行。</summary>
    private static async Task SendTextSerializedAsync(WebSocket ws, byte[] bytes, CancellationToken ct)
    {
        // One gate per socket keeps sends from the sync, whiteboard and meeting paths from
        // overlapping, since a WebSocket accepts only one send in progress at a time.
        var gate = _wsSendGates.GetValue(ws, _ => new SemaphoreSlim(1, 1));
        // If ct cancels the wait, the exception is thrown before the try, so Release is not called
        // for a gate that was never taken.
        await gate.WaitAsync(ct);
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
        finally { gate.Release(); }
    }

    private async Task BroadcastSyncAsync(string json)
    {
        List<WebSocket> targets;
        lock (_lock)
        {
            // The client list is copied under the lock so the sends below run without holding it.
            targets = _syncClients.ToList();
        }

        if (targets.Count == 0)
        {
            SyncLog($"BROADCAST table json {json.Length}b targets=0 (no ws clients connected)");
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(json);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // All clients are sent to in parallel. A slow socket costs at most its own 10 s timeout,
        // not the whole broadcast.
        await Task.WhenAll(targets.Select(async t =>
        {
            try
            {
                if (t.State != WebSocketState.Open) return;
                // The timeout covers both waiting for the socket's gate and the send itself.
                using var sendCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await SendTextSerializedAsync(t, bytes, sendCts.Token);
            }
            catch
            {
                // Any send failure, including the timeout, drops the client from the broadcast
                // list.
                lock (_lock) _syncClients.Remove(t);
                // A socket still open would keep answering pings, so its client would never
                // reconnect; aborting it ends HandleSyncWs and the client connects again.
                try { t.Abort(); } catch { }
                SyncLog("BROADCAST removed dead ws target");
            }
        }));
        sw.Stop();
        SyncLog($"BROADCAST table json {json.Length}b targets={targets.Count} send={sw.ElapsedMilliseconds}ms");
    }

    /// <summary>同步诊断日志（帮助确认变更是否在服务器与客户端间真正流动）。</summary>
    private static void SyncLog(string msg)
    {
        try
        {
            var dir = LogsDir();
            Directory.CreateDirectory(dir);
            // One log file per day. Any IO error is swallowed, so logging never breaks a sync.
            File.AppendAllText(Path.Combine(dir, $"sync-{DateTime.Now:yyyy-MM-dd}.txt"), $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
        }
        catch { }
    }

    private async Task HandleSyncWs(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        // Tokens are loaded before the lookup so a first connection is not rejected against an
        // empty AuthTokens.
        EnsureAuthTokensLoaded();
        var token = ctx.Request.Query["token"].ToString();
        if (string.IsNullOrWhiteSpace(token) || !AuthTokens.ContainsKey(token))
        {
            ctx.Response.StatusCode = 401;
            SyncLog($"WS reject (missing/invalid token) {ctx.Connection.RemoteIpAddress}");
            return;
        }
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // Accepting happens only after both checks, so rejected requests get a plain HTTP 400 or
        // 401.
        var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        try
        {
            lock (_lock) _syncClients.Add(ws);
            // The count is read outside the lock, so it is a best-effort figure for the log.
            Log?.Invoke($"数据同步客户端接入  {ip}（当前 {_syncClients.Count}）");
            SyncLog($"WS connect {ip} (count={_syncClients.Count})");
            // 保持连接；客户端 ping 时回 pong
            var buf = new byte[4096];
            while (ws.State == WebSocketState.Open)
            {
                var seg = new ArraySegment<byte>(buf);
                var r = await ws.ReceiveAsync(seg, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                    break;
                }
                if (r.MessageType == WebSocketMessageType.Text && r.Count > 0)
                {
                    try
                    {
                        var text = Encoding.UTF8.GetString(buf, 0, r.Count);
                        // No JSON parsing is done: any text containing "ping" in quotes, in any
                        // case, gets a pong.
                        if (text.IndexOf("\"ping\"", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var pong = Encoding.UTF8.GetBytes("{\"type\":\"pong\"}");
                            await SendTextSerializedAsync(ws, pong, CancellationToken.None);
                        }
                    }
                    catch { }
                }
            }
        }
        catch (WebSocketException) { }
        catch (Exception ex) { Log?.Invoke("同步连接异常: " + ex.Message); }
        finally
        {
            // The finally runs on every exit, including an abort from BroadcastSyncAsync, so the
            // socket never stays in the broadcast list.
            lock (_lock) _syncClients.Remove(ws);
            Log?.Invoke($"数据同步客户端断开  {ip}（当前 {_syncClients.Count}）");
            SyncLog($"WS disconnect {ip} (count={_syncClients.Count})");
            ws.Dispose();
        }
    }

    // ============ 白板 WebSocket ============
    private async Task HandleWhiteboardWs(HttpContext ctx)
    {
        // Whiteboard relay: each authenticated socket joins the room from ?room= and forwards what
        // it receives to the other members.
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        if (!IsAuthedRequest(ctx))
        {
            ctx.Response.StatusCode = 401;
            return;
        }

        var room = ctx.Request.Query["room"].ToString();
        // No room or an empty room value puts the client in "default".
        if (string.IsNullOrEmpty(room)) room = "default";
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var ws = await ctx.WebSockets.AcceptWebSocketAsync();

        try
        {
            lock (_lock)
            {
                // A room's set is created on its first join.
                if (!_rooms.TryGetValue(room, out var set))
                {
                    set = new HashSet<WebSocket>();
                    _rooms[room] = set;
                }
                set.Add(ws);
                _clientIps[ws] = ip;
            }

            Log?.Invoke($"白板房间 [{room}] 加入  {ip}（当前 {RoomCount(room)} 人）");

            // Frames are collected into ms until EndOfMessage, so messages larger than the 512 KB
            // buffer are relayed whole.
            var buffer = new byte[512 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    var seg = new ArraySegment<byte>(buffer);
                    result = await ws.ReceiveAsync(seg, CancellationToken.None);
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    }
                    catch { }
                    break;
                }

                // Binary messages are read and dropped.
                if (result.MessageType != WebSocketMessageType.Text) continue;

                var json = Encoding.UTF8.GetString(ms.ToArray());
                var msg = WsMessage.FromJson(json);
                // WsMessage.FromJson serves only as a validity check: the original json string is
                // relayed unchanged.
                if (msg == null) continue;

                // The sender is excluded, so it does not receive its own message back.
                await BroadcastAsync(room, json, ws);
            }
        }
        catch (WebSocketException) { }
        catch (Exception ex) { Log?.Invoke("白板异常: " + ex.Message); }
        finally
        {
            lock (_lock)
            {
                if (_rooms.TryGetValue(room, out var set))
                {
                    set.Remove(ws);
                    // Empty rooms are removed so _rooms holds only rooms that still have members.
                    if (set.Count == 0) _rooms.Remove(room);
                }
                _clientIps.Remove(ws);
            }
            Log?.Invoke($"白板房间 [{room}] 离开（剩余 {RoomCount(room)} 人）");
            ws.Dispose();
        }
    }

    /// <summary>
    /// Sends happen one after another with no timeout, so a stalled member delays the members after
    /// it. Failed sends are ignored, and the socket stays in the room.
    /// </summary>
    private async Task BroadcastAsync(string room, string json, WebSocket? except = null)
    {
        List<WebSocket> targets;
        lock (_lock)
        {
            if (!_rooms.TryGetValue(room, out var set))
                return;
            targets = set.Where(x => x != except).ToList();
        }

        if (targets.Count == 0) return;

        var bytes = Encoding.UTF8.GetBytes(json);
        foreach (var t in targets)
        {
            try
            {
                if (t.State == WebSocketState.Open)
                    await SendTextSerializedAsync(t, bytes, CancellationToken.None);
            }
            catch { }
        }
    }

    private int RoomCount(string room)
    {
        lock (_lock) return _rooms.TryGetValue(room, out var s) ? s.Count : 0;
    }

    // ============ 会议 WebSocket ============
    private async Task MeetingRelaySignalAsync(string meetingId, string fromDeviceId, string json)
    {
        // The envelope is rebuilt with the server-supplied from and meetingId. data is passed on
        // raw only when it is a JSON object; otherwise it becomes {}.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "to" becomes "", which then goes to the direct-send lookup.
            var to = root.TryGetProperty("to", out var toEl) ? toEl.GetString() ?? "" : "";
            var data = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object
                ? dataEl.GetRawText() : "{}";

            // 广播或指定目标
            var outJson = "{\"type\":\"signal\",\"from\":" + Json(fromDeviceId) +
                          ",\"to\":" + Json(to) +
                          ",\"meetingId\":" + Json(meetingId) +
                          ",\"data\":" + data + "}";

            // "*" or the meeting id itself means everyone in the roster, the sender included,
            // because except is null.
            if (to == "*" || to == meetingId)
            {
                // 广播给房间内所有设备
                await MeetingBroadcastAsync(meetingId, outJson, null);
            }
            else
            {
                // 定点发送
                WebSocket? target = null;
                // The roster is keyed by device id. An unknown target or meeting drops the signal
                // silently.
                lock (_lock)
                {
                    if (_meetingRosters.TryGetValue(meetingId, out var roster) &&
                        roster.TryGetValue(to, out var peerSocket))
                    {
                        target = peerSocket;
                    }
                }
                if (target != null)
                    await SendMeetingRaw(target, outJson);
            }
        }
        catch (Exception ex) { Log?.Invoke("会议信令转发失败: " + ex.Message); }
    }

    /// <summary>
    /// Serializes with Json and sends through the socket's gate. Closed sockets and send errors are
    /// ignored.
    /// </summary>
    private async Task SendMeetingMsg(WebSocket ws, object obj)
    {
        try
        {
            if (ws.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(Json(obj));
            await SendTextSerializedAsync(ws, bytes, CancellationToken.None);
        }
        catch { }
    }

    private async Task SendMeetingRaw(WebSocket ws, string json)
    {
        try
        {
            if (ws.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(json);
            await SendTextSerializedAsync(ws, bytes, CancellationToken.None);
        }
        catch { }
    }

    /// <summary>
    /// The object overload serializes once and then uses the string overload.
    /// </summary>
    private async Task MeetingBroadcastAsync(string meetingId, object obj, WebSocket? except)
    {
        var json = Json(obj);
        await MeetingBroadcastAsync(meetingId, json, except);
    }

    private async Task MeetingBroadcastAsync(string meetingId, string json, WebSocket? except)
    {
        List<WebSocket> targets;
        lock (_lock)
        {
            if (!_meetingRosters.TryGetValue(meetingId, out var roster))
                return;
            // Sockets are copied under the lock. Sends run after it is released, in sequence and
            // without a timeout.
            targets = roster.Values.Where(x => x != except).ToList();
        }

        if (targets.Count == 0) return;

        var bytes = Encoding.UTF8.GetBytes(json);
        foreach (var t in targets)
        {
            try
            {
                if (t.State == WebSocketState.Open)
                    await SendTextSerializedAsync(t, bytes, CancellationToken.None);
            }
            catch { }
        }
    }
    public List<string> GetConnectedClients()
    {
        // Distinct collapses several sockets from the same IP address into one entry.
        lock (_lock) return _clientIps.Values.Distinct().ToList();
    }
    public List<DeviceHeartbeat> GetOnlineDevices()
    {
        // _devices is its own lock, separate from _lock. Stale entries are pruned before reading,
        // and the result is ordered newest LastSeen first.
        lock (_devices)
        {
            RemoveStaleDevicesLocked();
            return _devices.Values.OrderByDescending(d => d.LastSeen).ToList();
        }
    }

}
