/*
 * Runs the host's meeting signalling over WebSockets, shuts the server down, and defines small
 * update objects that write voucher and conversation changes into the shared AppDataService
 * instance. The signalling handler keeps two maps in step under _lock: per meeting, device ID to
 * socket, and per socket, its meeting and device. With both, a reconnecting device replaces its
 * old socket, and the old handler's cleanup can tell it was replaced. Each update class reads
 * AppDataService.Instance in Apply, changes the in-memory list and calls the matching save method;
 * the voucher updates then post notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.AspNetCore.Http;

namespace NORVALOR.Host.Server;

public partial class AppServer
{
    /// <summary>
    /// Accepts one meeting signalling socket per device, registers it in the meeting roster, relays
    /// its text messages and announces its departure on exit unless a newer connection for the
    /// same device has replaced it. Non-WebSocket requests get
    /// 400, a missing or unknown token 401, and an empty deviceId or meetingId 400, all before the
    /// upgrade.
    /// </summary>
    public async Task MeetingSignalingAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        // The token must be a key of AuthTokens, which are loaded on demand just before the
        // lookup.
        EnsureAuthTokensLoaded();
        var token = ctx.Request.Query["token"].ToString();
        if (string.IsNullOrWhiteSpace(token) || !AuthTokens.ContainsKey(token))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        string? deviceId = ctx.Request.Query["deviceId"].ToString();
        string meetingId = ctx.Request.Query["meetingId"].ToString();
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(meetingId))
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        var ip = ctx.Connection.RemoteIpAddress?.ToString();
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        List<string> snapshot;
        lock (_lock)
        {
            // A meeting's roster is created by its first joiner and is removed in the finally
            // block when its last socket leaves.
            if (!_meetingRosters.TryGetValue(meetingId, out var roster))
            {
                roster = new Dictionary<string, WebSocket>();
                _meetingRosters[meetingId] = roster;
            }
            // The snapshot is taken before the joiner is stored and excludes its own ID, so a
            // reconnecting device sees only the others; with roster {A, B} and B reconnecting, B
            // receives [A].
            snapshot = roster.Keys.Where(k => k != deviceId).ToList();
            // An older socket for the same device is aborted and overwritten; its handler's
            // cleanup then finds the roster pointing at the new socket and sends no peer-leave.
            if (roster.TryGetValue(deviceId, out var old))
            {
                try { old.Abort(); } catch { }
            }
            roster[deviceId] = ws;
            _meetingSockets[ws] = (meetingId, deviceId);
        }
        // The joiner gets its roster before peer-join goes out, and the logged count
        // snapshot.Count + 1 includes the joiner.
        await SendMeetingMsg(ws, new { type = "roster", meetingId, peerIds = snapshot });
        await MeetingBroadcastAsync(meetingId, new { type = "peer-join", meetingId, id = deviceId }, ws);
        Log?.Invoke($"会议信令 [{meetingId}] {deviceId} 接入（共 {snapshot.Count + 1} 人）");
        try
        {
            try
            {
                // A message larger than this 256 KiB buffer arrives over several receives; each
                // chunk is appended to ms until EndOfMessage, so only whole messages are decoded
                // and relayed.
                var buf = new byte[256 * 1024];
                while (ws.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        ms.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                    // A close frame is answered with a normal closure and ends the loop; errors
                    // while answering are ignored because the cleanup below runs either way.
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                        catch { }
                        break;
                    }
                    // Binary frames are read to their end and dropped; only UTF-8 text is relayed.
                    if (r.MessageType != WebSocketMessageType.Text) continue;
                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    await MeetingRelaySignalAsync(meetingId, deviceId, json);
                }
            }
            catch (WebSocketException) { /* 客户端断开 */ }
            catch (Exception ex)
            {
                Log?.Invoke("会议信令异常: " + ex.Message);
            }
        }
        finally
        {
            // Cleanup runs on every exit path, including a disconnect that throws or an abort by a
            // replacing connection.
            string meetingId0, deviceId0;
            bool replaced = false;
            lock (_lock)
            {
                if (_meetingSockets.TryGetValue(ws, out var reg))
                {
                    meetingId0 = reg.MeetingId;
                    deviceId0 = reg.DeviceId;
                    _meetingSockets.Remove(ws);
                    // replaced is true only when the roster still holds this device under a
                    // different socket, meaning a newer connection has taken over.
                    replaced = _meetingRosters.TryGetValue(meetingId0, out var live) && live.TryGetValue(deviceId0, out var liveWs) && liveWs != ws;
                    // The roster entry is removed only while it still points at this socket, so
                    // cleanup never evicts a replacement.
                    if (_meetingRosters.TryGetValue(meetingId0, out var roster)
                        && roster.TryGetValue(deviceId0, out var cur)
                        && cur == ws)
                    {
                        roster.Remove(deviceId0);
                        if (roster.Count == 0) _meetingRosters.Remove(meetingId0);
                    }
                }
                else
                {
                    // Without a registration, the IDs fall back to the query values read at
                    // connect time.
                    meetingId0 = meetingId;
                    deviceId0 = deviceId;
                }
            }
            // The leave broadcast passes null where the join broadcast passed the socket.
            if (!replaced)
                await MeetingBroadcastAsync(meetingId0, new { type = "peer-leave", meetingId = meetingId0, id = deviceId0 }, null);
            Log?.Invoke($"会议信令 [{meetingId0}] {deviceId0} 离开");
        }
    }

    /// <summary>
    /// The IsRunning check makes repeated calls return at once.
    /// </summary>
    public async Task StopAsync()
    {
        if (!IsRunning) return;
        IsRunning = false;
        try { _discovery?.Dispose(); } catch { }
        lock (_lock)
        {
            // Sockets are copied to a list before _rooms is cleared, and each abort failure is
            // swallowed so one bad socket cannot stop the rest.
            foreach (var ws in _rooms.Values.SelectMany(s => s).ToList())
                try { ws.Abort(); } catch { }
            _rooms.Clear();
            _clientIps.Clear();
        }
        try
        {
            if (_app != null)
            {
                try
                {
                    // A graceful stop gets 8 seconds; on timeout the cancellation is caught and
                    // DisposeAsync still finishes the shutdown.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    await _app.StopAsync(cts.Token);
                }
                catch (OperationCanceledException) { /* 仍由 DisposeAsync 收尾 */ }
                catch { }
                await _app.DisposeAsync();
            }
        }
        catch { }
        // _app is reset even when stopping or disposing threw.
        _app = null;
        Log?.Invoke("服务已停止");
    }

    /// <summary>
    /// Inserts a voucher or replaces the one with the same Id, saves, and posts submit notices for
    /// new vouchers.
    /// </summary>
    private sealed class VoucherSaveUpdate
    {
        public VoucherItem voucher;

        internal void Apply()
        {
            var data = AppDataService.Instance;
            var existing = data.Vouchers.FirstOrDefault(x => x.Id == voucher.Id);
            bool isNew = existing == null;
            if (existing == null)
            {
                data.Vouchers.Add(voucher);
            }
            else
            {
                // Replacing at the same index keeps the list order, so the voucher does not move
                // to the end.
                int index = data.Vouchers.IndexOf(existing);
                data.Vouchers.RemoveAt(index);
                data.Vouchers.Insert(index, voucher);
            }
            data.SaveVouchers();
            if (isNew)
                NoticeService.PostSubmitNotices(data, voucher);
        }
    }

    /// <summary>
    /// Applies an approval step to the voucher with matching id; an unknown id changes nothing and
    /// saves nothing.
    /// </summary>
    private sealed class VoucherApprovalUpdate
    {
        public string id;
        public bool hasFull;
        public int level;
        public string state;
        public string auditor;
        public string actual;
        public string history;
        public AppServer outer;

        internal void Apply()
        {
            var data = AppDataService.Instance;
            var item = data.Vouchers.FirstOrDefault(x => x.Id == id);
            if (item == null) return;
            // With full data and level at least 1, state, level and any non-blank auditor, actual
            // auditor and history are written; otherwise only state changes and a non-blank
            // auditor goes to ActualAuditor.
            if (hasFull && level >= 1)
            {
                item.State = state;
                item.AuditLevel = level;
                if (!string.IsNullOrWhiteSpace(auditor)) item.Auditor = auditor;
                if (!string.IsNullOrWhiteSpace(actual)) item.ActualAuditor = actual;
                if (!string.IsNullOrWhiteSpace(history)) item.History = history;
            }
            else
            {
                item.State = state;
                if (!string.IsNullOrWhiteSpace(auditor)) item.ActualAuditor = auditor;
            }
            data.SaveVouchers();
            if (string.Equals(item.State, "待审核", StringComparison.Ordinal) && hasFull && level > 1)
            {
                // A voucher still at the pending state with level above 1 has passed an earlier
                // level: level 3 gives passedLevel 2, and the applicant and the next auditor are
                // told, each only if their account is found.
                int passedLevel = level - 1;
                string title = (item.Title ?? "").Trim();
                string applicantAccount = NoticeService.AccountOfName(data, item.Applicant);
                string auditorAccount = NoticeService.AccountOfName(data, item.Auditor);
                if (!string.IsNullOrWhiteSpace(applicantAccount))
                    NoticeService.PostSystemNotice(data, $"【审批提醒】您的申请《{title}》已通过第 {passedLevel} 级审核，转交 {item.Auditor} 继续审核", applicantAccount);
                if (!string.IsNullOrWhiteSpace(auditorAccount))
                    NoticeService.PostSystemNotice(data, $"【审批提醒】{item.ActualAuditor} 已通过《{title}》第 {passedLevel} 级审核，等待您审核", auditorAccount);
            }
            else
            {
                NoticeService.PostApprovalNotices(data, item, item.State, item.ActualAuditor);
            }
            // Approved vouchers whose Category is Makeup, in any letter case, are also applied to
            // attendance.
            if (string.Equals(item.Category, "Makeup", StringComparison.OrdinalIgnoreCase) && string.Equals(item.State, "已通过", StringComparison.Ordinal))
                outer.ApplyMakeupAttendance(item);
        }
    }

    /// <summary>
    /// Resets a conversation's Unread to the string "0"; the save runs even when no conversation
    /// has that id.
    /// </summary>
    private sealed class ConversationReadUpdate
    {
        public string conversationId;

        internal void Apply()
        {
            var data = AppDataService.Instance;
            var conv = data.Conversations.FirstOrDefault(x => x.Id == conversationId);
            if (conv != null) conv.Unread = "0";
            data.SaveConversations();
        }
    }

    /// <summary>
    /// Adds a conversation whole, or merges it into the existing one with the same Id.
    /// </summary>
    private sealed class ConversationUpsertUpdate
    {
        public Conversation conversation;

        internal void Apply()
        {
            var data = AppDataService.Instance;
            var existing = data.Conversations.FirstOrDefault(x => x.Id == conversation.Id);
            if (existing == null)
            {
                data.Conversations.Add(conversation);
            }
            else
            {
                // Empty incoming fields keep the stored values, so a partial update cannot blank
                // out Name, LastMsg or Time.
                if (!string.IsNullOrEmpty(conversation.Name)) existing.Name = conversation.Name;
                if (!string.IsNullOrEmpty(conversation.LastMsg)) existing.LastMsg = conversation.LastMsg;
                if (!string.IsNullOrEmpty(conversation.Time)) existing.Time = conversation.Time;
                // An existing colour is never overwritten; the incoming one only fills a blank.
                if (string.IsNullOrWhiteSpace(existing.AvatarColor)) existing.AvatarColor = conversation.AvatarColor;
            }
            data.SaveConversations();
        }
    }
}
