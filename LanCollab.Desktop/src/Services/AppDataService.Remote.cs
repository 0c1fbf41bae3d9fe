/*
 * Switches the client's data store to host-backed mode. Outgoing writes from the partial hooks are
 * queued in call order on a background chain, and each one is sent through NorvalorApiClient.
 * Incoming data arrives either as one full snapshot (ApplyRemoteData), or as per-table pushes that
 * HandleRemotePush routes to ReplaceFromRemote. The meetings table can also be merged by id.
 * IsApplyingRemote is set around every remote-driven change so the same change is not echoed back
 * to the host.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Text.Json;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 用户端远程模式（只编译进用户端）：数据以主机为准。
/// 写：各 Save* / 单条操作经 NorvalorApiClient 交给主机（后台按顺序发送，不阻塞界面）；
/// 读：登录后 GET /api/data/all 整体应用，之后由 DataSyncClient 的 type:"table" 推送逐表替换。
/// </summary>
public partial class AppDataService
{
    /// <summary>某张表被主机推送替换后触发（小写表名，如 "meetings"、"contacts"）。</summary>
    public event Action<string>? RemoteTableChanged;

    /// <summary>推送中新出现的聊天消息（跨设备提醒）。</summary>
    public event Action<ChatMessage>? NewRemoteMessage;

    /// <summary>本机改动了会议列表（供其它会议视图刷新）。</summary>
    public event EventHandler? MeetingsChanged;

    public void RaiseMeetingsChanged() => MeetingsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Case-insensitive matching lets the host's property names bind even when they differ in case
    /// from the model properties.
    /// </summary>
    private static readonly JsonSerializerOptions RemoteJson = new() { PropertyNameCaseInsensitive = true };

    // 发往主机的写操作排成一条链，保持调用顺序（例如先发消息、再发会话表）。
    private readonly object _remoteQueueLock = new();
    /// <summary>
    /// Each queued send is chained onto this task, so sends run one after another in the order they
    /// were enqueued.
    /// </summary>
    private Task _remoteQueue = Task.CompletedTask;
    private bool _remotePushHooked;

    private void EnqueueRemote(Action send)
    {
        lock (_remoteQueueLock)
            _remoteQueue = _remoteQueue.ContinueWith(_ =>
            {
                // ContinueWith runs whether the previous send faulted or not, and each send's
                // exception is caught here. One failed send therefore does not stop the ones
                // queued after it.
                try { send(); } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            }, TaskScheduler.Default);
    }

    partial void PushRemoteTable(string table, IList items)
    {
        if (IsApplyingRemote) return;
        // 在调用线程（界面线程）上取快照，后台只做序列化与发送。
        var rows = items.Cast<object>().ToList();
        EnqueueRemote(() => NorvalorApiClient.Instance.PostDataTable(table, rows));
    }

    partial void PushRemoteOp(string op, object payload)
    {
        if (IsApplyingRemote) return;
        var api = NorvalorApiClient.Instance;
        switch (op)
        {
            // The payload is cast inside the queued action, so the cast runs on the background
            // chain. Ops not listed here are ignored.
            case "chat": EnqueueRemote(() => api.PostChatMessage((ChatMessage)payload)); break;
            case "chat-delete": EnqueueRemote(() => api.PostChatMessageDelete((string)payload)); break;
            case "chat-clear": EnqueueRemote(() => api.PostChatMessageClear((string)payload)); break;
            case "project": EnqueueRemote(() => api.PostProject((ProjectItem)payload)); break;
            case "project-delete": EnqueueRemote(() => api.PostProjectDelete((string)payload)); break;
        }
    }

    /// <summary>应用 GET /api/data/all 的结果：缺席（null）的表保持不变，不回推主机。</summary>
    public void ApplyRemoteData(RemoteDataAll remote)
    {
        if (remote == null) return;
        // The flag is set in try/finally, so it is cleared even if a Fill throws.
        IsApplyingRemote = true;
        try
        {
            if (remote.Files != null) Fill(Files, remote.Files);
            if (remote.People != null) Fill(People, remote.People);
            if (remote.Departments != null) Fill(Departments, remote.Departments);
            if (remote.Positions != null) Fill(Positions, remote.Positions);
            if (remote.Vouchers != null) Fill(Vouchers, remote.Vouchers);
            if (remote.Meetings != null) Fill(Meetings, remote.Meetings);
            if (remote.Projects != null) Fill(Projects, remote.Projects);
            if (remote.Conversations != null) Fill(Conversations, remote.Conversations);
            if (remote.ChatMessages != null) Fill(ChatMessages, remote.ChatMessages);
            if (remote.GroupChats != null) Fill(GroupChats, remote.GroupChats);
        }
        finally { IsApplyingRemote = false; }
    }

    /// <summary>订阅 DataSyncClient 的 type:"table" 推送（重复登录只订阅一次）。</summary>
    public void InitRemotePush()
    {
        if (_remotePushHooked) return;
        _remotePushHooked = true;
        // Handlers attach once per instance; later calls return at the guard above.
        DataSyncClient.Instance.MessageReceived += OnSyncMessage;
    }

    private void OnSyncMessage(string type, string table, string? data)
    {
        if (type != "table" || string.IsNullOrEmpty(table)) return;
        // Message ids are captured before the table is replaced, so that afterwards new messages
        // can be found by difference. Other tables skip this step.
        var known = table == "chatmessages" ? ChatMessages.Select(m => m.Id).ToHashSet() : null;
        HandleRemotePush(table, data);
        RemoteTableChanged?.Invoke(table);
        if (known == null) return;
        // Only ids that were absent before the push raise the event. For example, going from
        // {m1,m2} to {m1,m2,m3} reports only m3, and only if it concerns the current user.
        foreach (var m in ChatMessages.Where(m => !known.Contains(m.Id) && ConcernsCurrentUser(m.ConversationId)).ToList())
            NewRemoteMessage?.Invoke(m);
    }

    /// <summary>
    /// 主机推送全部会话的消息；只有与当前登录账号有关的会话才算新消息提醒：
    /// 与本人的私聊、本人所在的群、文件传输助手、系统消息。
    /// </summary>
    private bool ConcernsCurrentUser(string? conversationId)
    {
        // Comparisons are trimmed and case-insensitive against the logged-in account, and an empty
        // string is used when nobody is logged in.
        var me = AuthService.Instance.CurrentUser?.Account ?? "";
        var id = conversationId ?? "";
        bool Me(string? a) => string.Equals(a?.Trim(), me, StringComparison.OrdinalIgnoreCase);
        if (DirectConversationIds.TrySplit(id, out var a, out var b)) return Me(a) || Me(b);
        var group = GroupChats.FirstOrDefault(g => g.Id == id);
        // For a known group, the user counts if they are the creator or appear in the
        // comma-separated MemberIds list.
        if (group != null) return Me(group.CreatorId) || (group.MemberIds ?? "").Split(',').Any(Me);
        // Any other id counts only if it is one of the fixed shared ids, or the user's own system_
        // id.
        return id == "transfer" || id == "system" || id == "system_" + me;
    }

    /// <summary>
    /// 用主机推送的整表替换本地集合；dataJson 为 null 时向主机重新拉取该表。
    /// 本地不持有的表（attendance、pcbindings 等）忽略。
    /// </summary>
    public void HandleRemotePush(string table, string? dataJson)
    {
        switch (table)
        {
            case "files": ReplaceFromRemote(Files, table, dataJson); break;
            case "people": ReplaceFromRemote(People, table, dataJson); break;
            case "departments": ReplaceFromRemote(Departments, table, dataJson); break;
            case "positions": ReplaceFromRemote(Positions, table, dataJson); break;
            case "vouchers": ReplaceFromRemote(Vouchers, table, dataJson); break;
            case "meetings": ReplaceFromRemote(Meetings, table, dataJson); break;
            case "projects": ReplaceFromRemote(Projects, table, dataJson); break;
            case "conversations": ReplaceFromRemote(Conversations, table, dataJson); break;
            case "chatmessages": ReplaceFromRemote(ChatMessages, table, dataJson); break;
            case "groupchats": ReplaceFromRemote(GroupChats, table, dataJson); break;
            case "contacts": ReplaceFromRemote(Contacts, table, dataJson); break;
        }
    }

    private void ReplaceFromRemote<T>(ObservableCollection<T> target, string table, string? dataJson)
    {
        // Without inline data, the table is fetched synchronously from the host on the calling
        // thread.
        var rows = dataJson == null
            ? NorvalorApiClient.Instance.GetDataTable<T>(table)
            : JsonSerializer.Deserialize<List<T>>(dataJson, RemoteJson);
        // If the host returned nothing or the JSON was "null", the local collection keeps its
        // current rows.
        if (rows == null) return;
        IsApplyingRemote = true;
        try { Fill(target, rows); }
        finally { IsApplyingRemote = false; }
    }

    /// <summary>向主机拉取会议表并按 Id 合并（增、删、改），有变化时返回 true。</summary>
    public bool MergeMeetingsFromRemote()
    {
        if (!UseRemoteStore) return false;
        var remote = NorvalorApiClient.Instance.GetDataTable<MeetingItem>("meetings");
        if (remote == null) return false;
        var changed = false;
        IsApplyingRemote = true;
        try
        {
            // Local meetings whose ids the host no longer has are removed first, so the insert
            // indices below are based on the remaining rows.
            var ids = remote.Select(r => r.Id).ToHashSet();
            foreach (var gone in Meetings.Where(m => !ids.Contains(m.Id)).ToList())
            {
                Meetings.Remove(gone);
                changed = true;
            }
            for (var i = 0; i < remote.Count; i++)
            {
                var r = remote[i];
                var local = Meetings.FirstOrDefault(m => m.Id == r.Id);
                if (local == null)
                {
                    // New meetings are inserted at their remote index, clamped to the current
                    // count. For example, an empty local list and remote [A,B] yield A at 0, then
                    // B at 1.
                    Meetings.Insert(Math.Min(i, Meetings.Count), r);
                    changed = true;
                }
                else if (JsonSerializer.Serialize(local) != JsonSerializer.Serialize(r))
                {
                    // A meeting is replaced only when its serialized JSON differs. Unchanged local
                    // instances stay in place for views bound to them.
                    Meetings[Meetings.IndexOf(local)] = r;
                    changed = true;
                }
            }
        }
        finally { IsApplyingRemote = false; }
        return changed;
    }
}
