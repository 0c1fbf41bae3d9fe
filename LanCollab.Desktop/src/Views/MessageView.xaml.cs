/*
 * Builds a colleague-messaging view: a conversation list on one side and a chat pane for the
 * selected conversation on the other. Rebuild assembles the list from several sources: the
 * file-transfer entry, the system conversations, groups the user belongs to, and one direct entry
 * per distinct colleague account. Entry fills in each row's summary. Data and device events are
 * funnelled through ScheduleRebuild onto a 200 ms one-shot timer. When the host client is not
 * healthy, sent messages are pushed to the other members peer-to-peer or through the mailbox
 * service. Incoming LAN and mailbox messages pass through StoreIncoming, which dedupes them,
 * stores them and counts them as unread. Subscriptions exist only between OnLoaded and OnUnloaded.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>会话列表中的一项（文件传输助手 / 系统消息 / 群聊 / 同事私聊）。</summary>
public class ConversationEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AvatarText { get; set; } = "";
    public string AvatarColor { get; set; } = "#2F6BFF";
    public string LastMsg { get; set; } = "";
    public string Time { get; set; } = "";
    /// <summary>
    /// Kept as an int for display; the stored conversation keeps the count as a string, which Entry
    /// parses, with anything non-numeric read as 0.
    /// </summary>
    public int Unread { get; set; }
    public bool IsOnline { get; set; }
    /// <summary>会话成员账号（私聊为双方，群聊为群成员；用于主机离线时直接投递）。</summary>
    public List<string> Members { get; set; } = new();
    public bool HasUnread => Unread > 0;
    /// <summary>今天的只显示时分，更早的显示月日。</summary>
    public string TimeText => DateTime.TryParse(Time, out var t)
        ? (t.Date == DateTime.Today ? t.ToString("HH:mm") : t.ToString("MM-dd")) : "";
}

/// <summary>
/// 我的同事（消息）：左侧会话列表，右侧用 TransferChatView 显示并发送当前会话的消息。
/// 消息经 AppDataService 写入主机；主机不可达时，私聊 / 群聊消息经局域网点对点或共享信箱直接投递给对方。
/// </summary>
public partial class MessageView : UserControl
{
    /// <summary>
    /// Fixed id of the file-transfer entry: Rebuild always sorts it first, and OnMessageSent never
    /// delivers it to other devices.
    /// </summary>
    private const string TransferId = "transfer";
    private readonly AppDataService _db = AppDataService.Instance;
    /// <summary>
    /// Each ScheduleRebuild restarts this timer, so a burst of changes inside 200 ms ends in a
    /// single Rebuild.
    /// </summary>
    private readonly DispatcherTimer _rebuildTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Mailbox polling runs every 5 seconds, but only while the view is loaded.
    /// </summary>
    private readonly DispatcherTimer _mailboxTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private List<ConversationEntry> _entries = new();
    /// <summary>
    /// Id shown in the chat pane, or empty before any selection; CountUnread skips messages for
    /// this id.
    /// </summary>
    private string _currentId = "";
    /// <summary>
    /// Set while ItemsSource and SelectedItem are reassigned, so ConvList_SelectionChanged ignores
    /// those programmatic selection changes.
    /// </summary>
    private bool _rebuilding;

    public MessageView()
    {
        InitializeComponent();
        // Stopping inside the tick makes the timer fire once per burst rather than repeating.
        _rebuildTimer.Tick += (_, _) => { _rebuildTimer.Stop(); Rebuild(); };
        _mailboxTimer.Tick += (_, _) => ChatMailboxService.Instance.Poll(MyAccount);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private static string MyAccount => AuthService.Instance.CurrentUser?.Account ?? "";
    private static string MyName => AuthService.Instance.CurrentUser?.Name ?? "";

    /// <summary>
    /// Accounts and names are compared case-insensitively, so "Bob" and "bob" match.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _db.Conversations.CollectionChanged += OnDataChanged;
        _db.ChatMessages.CollectionChanged += OnDataChanged;
        _db.GroupChats.CollectionChanged += OnDataChanged;
        _db.People.CollectionChanged += OnDataChanged;
        _db.RemoteTableChanged += OnRemoteTableChanged;
        _db.NewRemoteMessage += OnNewRemoteMessage;
        LanNetworkService.Instance.DeviceOnline += OnDeviceChanged;
        LanNetworkService.Instance.DeviceOffline += OnDeviceChanged;
        LanNetworkService.Instance.ChatReceived += OnLanChatReceived;
        ChatMailboxService.Instance.MailboxMessageReceived += StoreIncoming;
        // An immediate poll means mailbox messages show up without waiting for the first 5-second
        // tick.
        ChatMailboxService.Instance.Poll(MyAccount);
        _mailboxTimer.Start();
        Rebuild();
    }

    /// <summary>
    /// Removes every handler added in OnLoaded; otherwise the shared service instances would keep
    /// calling into a view that is no longer shown.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _db.Conversations.CollectionChanged -= OnDataChanged;
        _db.ChatMessages.CollectionChanged -= OnDataChanged;
        _db.GroupChats.CollectionChanged -= OnDataChanged;
        _db.People.CollectionChanged -= OnDataChanged;
        _db.RemoteTableChanged -= OnRemoteTableChanged;
        _db.NewRemoteMessage -= OnNewRemoteMessage;
        LanNetworkService.Instance.DeviceOnline -= OnDeviceChanged;
        LanNetworkService.Instance.DeviceOffline -= OnDeviceChanged;
        LanNetworkService.Instance.ChatReceived -= OnLanChatReceived;
        ChatMailboxService.Instance.MailboxMessageReceived -= StoreIncoming;
        _mailboxTimer.Stop();
        _rebuildTimer.Stop();
    }

    // 各数据源可能在后台线程变化：统一切回 UI 线程并合并为一次重建
    private void ScheduleRebuild() => Dispatcher.BeginInvoke(new Action(() => { _rebuildTimer.Stop(); _rebuildTimer.Start(); }));
    private void OnDataChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScheduleRebuild();
    private void OnRemoteTableChanged(string table) => ScheduleRebuild();
    private void OnDeviceChanged(LanDevice d) => ScheduleRebuild();

    /// <summary>别的设备经主机发来的新消息：不在当前会话时记一条未读。</summary>
    private void OnNewRemoteMessage(ChatMessage msg) => Dispatcher.BeginInvoke(new Action(() => CountUnread(msg)));

    /// <summary>
    /// Skips messages for the open conversation and those sent under the current user's name.
    /// Otherwise it upserts the summary and bumps the string counter: "3" becomes "4", and empty or
    /// non-numeric becomes "1".
    /// </summary>
    private void CountUnread(ChatMessage msg)
    {
        if (msg.ConversationId == _currentId || Same(msg.Sender, MyName)) return;
        _db.UpsertConversation(msg);
        var conv = _db.Conversations.FirstOrDefault(c => c.Id == msg.ConversationId);
        if (conv != null) conv.Unread = ((int.TryParse(conv.Unread, out var n) ? n : 0) + 1).ToString();
        ScheduleRebuild();
    }

    // ================= 会话列表 =================

    private void Rebuild()
    {
        var me = MyAccount;
        var list = new List<ConversationEntry> { Entry(TransferId, "文件传输助手", "传", "#0AC2A8", new List<string> { me }) };
        // Matches the shared "system" id and the per-user "system_<account>" id; GroupBy keeps
        // only the first row per id, so duplicate summaries give one entry.
        foreach (var c in _db.Conversations.Where(c => c.Id == "system" || c.Id == "system_" + me).GroupBy(c => c.Id).Select(g => g.First()))
            list.Add(Entry(c.Id, "系统消息", "系", "#FF9F0A", new List<string>()));
        foreach (var g in _db.GroupChats)
        {
            // MemberIds is comma-separated; for example, "alice, bob,," splits to alice and bob.
            var members = (g.MemberIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // A group's creator sees it even if they are missing from the member list.
            if (members.Any(m => Same(m, me)) || Same(g.CreatorId, me))
                list.Add(Entry(g.Id, g.Name, g.AvatarText, g.AvatarColor, members));
        }
        var online = LanNetworkService.Instance.Devices.Where(d => d.IsOnline).Select(d => d.Account).ToList();
        // Yields one entry per account, compared case-insensitively, leaving out blank accounts
        // and the current user; the first matching person row wins.
        foreach (var p in _db.People.Where(p => !string.IsNullOrWhiteSpace(p.Account) && !Same(p.Account, me)).GroupBy(p => p.Account.ToLowerInvariant()).Select(g => g.First()))
        {
            var id = DirectConversationIds.Make(me, p.Account);
            // An empty id from DirectConversationIds.Make skips that person entirely.
            if (id.Length == 0) continue;
            var entry = Entry(id, p.Name, p.AvatarText, p.AvatarColor, new List<string> { me, p.Account });
            // A colleague counts as online if their person record says so or any online LAN device
            // reports the same account.
            entry.IsOnline = p.IsOnline || online.Any(a => Same(a, p.Account));
            list.Add(entry);
        }

        var kw = FilterBox.Text.Trim();
        // Order is the transfer entry first, then Time descending by ordinal string compare, then
        // Name. Ordinal order matches time order only for a fixed-width format like "yyyy-MM-dd
        // HH:mm:ss", and entries with an empty Time sort after dated ones.
        _entries = list
            .Where(x => kw.Length == 0 || x.Name.Contains(kw, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Id == TransferId)
            .ThenByDescending(x => x.Time, StringComparer.Ordinal)
            .ThenBy(x => x.Name)
            .ToList();

        _rebuilding = true;
        ConvList.ItemsSource = _entries;
        // Null when the current conversation is filtered out; the selection clears, but the chat
        // pane keeps showing it.
        var current = _entries.FirstOrDefault(x => x.Id == _currentId);
        ConvList.SelectedItem = current;
        _rebuilding = false;
        // 正在看的会话又有新的未读（如系统通知）：直接记为已读
        if (current?.HasUnread == true) MarkRead(current);
    }

    /// <summary>
    /// Takes the last message, time and unread count from the stored summary with the same id; a
    /// blank color falls back to the default blue.
    /// </summary>
    private ConversationEntry Entry(string id, string name, string avatarText, string color, List<string> members)
    {
        var conv = _db.Conversations.FirstOrDefault(c => c.Id == id);
        var entry = new ConversationEntry
        {
            Id = id,
            Name = name,
            AvatarText = avatarText,
            AvatarColor = string.IsNullOrWhiteSpace(color) ? "#2F6BFF" : color,
            Members = members,
            LastMsg = conv?.LastMsg ?? "",
            Time = conv?.Time ?? "",
            Unread = int.TryParse(conv?.Unread, out var n) ? n : 0
        };
        if (conv == null)
        {
            // 还没有会话摘要（新会话或主机未下发）：取最后一条消息
            var last = _db.ChatMessages.Where(m => m.ConversationId == id).OrderBy(m => m.Time, StringComparer.Ordinal).LastOrDefault();
            if (last != null) { entry.LastMsg = AppDataService.SummaryOf(last); entry.Time = last.Time; }
        }
        return entry;
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => Rebuild();

    private void ConvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic updates during Rebuild, a cleared selection, and re-selecting the
        // already open conversation.
        if (_rebuilding || ConvList.SelectedItem is not ConversationEntry entry || entry.Id == _currentId) return;
        _currentId = entry.Id;
        // Creates a fresh chat pane on every selection; the handler captures this entry, so
        // delivery uses its member list as it was at selection time.
        var chat = new TransferChatView { ConversationId = entry.Id, Title = entry.Name };
        chat.MessageSent += msg => OnMessageSent(msg, entry);
        ChatHost.Content = chat;
        EmptyTip.Visibility = Visibility.Collapsed;
        MarkRead(entry);
    }

    /// <summary>已读：本机清零并通知主机（/api/conv/read）。</summary>
    private void MarkRead(ConversationEntry entry)
    {
        var conv = _db.Conversations.FirstOrDefault(c => c.Id == entry.Id);
        // Returns early when there is no stored summary or it is already unread-free, so the host
        // is not asked again.
        if (conv == null || conv.Unread is "" or "0") return;
        conv.Unread = "0";
        entry.Unread = 0;
        var id = entry.Id;
        // Runs on the thread pool without awaiting, so the UI never waits on the host call.
        _ = Task.Run(() => NorvalorApiClient.Instance.MarkConversationRead(id));
        // The rebuild this schedules finds the count at zero, so Rebuild and MarkRead do not call
        // each other endlessly.
        ScheduleRebuild();
    }

    // ================= 发送与接收 =================

    private void OnMessageSent(ChatMessage msg, ConversationEntry entry)
    {
        _db.UpsertConversation(msg);
        // 主机可达时消息已由主机分发给所有端；不可达时直接投递给会话里的其他成员：
        // 对方在局域网在线走点对点，否则放进对方的共享信箱
        if (NorvalorApiClient.Instance.IsHealthy || entry.Id == TransferId) return;
        // TargetConversationId travels with the message so receivers file group messages under the
        // group id instead of a direct-pair id.
        var data = new ChatData
        {
            Text = msg.Text, Time = msg.Time, Sender = msg.Sender, SenderAccount = MyAccount,
            ImageBase64 = msg.ImageBase64, ImageThumbBase64 = msg.ImageThumbBase64,
            FileName = msg.FileName, FileRelPath = msg.FileRelPath, TargetConversationId = msg.ConversationId
        };
        // For each other member, an online LAN device with that account gets it directly, and
        // otherwise the mailbox queues it for that account.
        foreach (var account in entry.Members.Where(a => !Same(a, MyAccount)))
        {
            var device = LanNetworkService.Instance.Devices.FirstOrDefault(d => d.IsOnline && Same(d.Account, account));
            if (device != null) LanNetworkService.Instance.SendChat(device, data);
            else ChatMailboxService.Instance.Enqueue(data, account);
        }
    }

    private void OnLanChatReceived(LanDevice device, ChatData data)
    {
        // Missing sender fields are filled from the device the message arrived from.
        if (string.IsNullOrEmpty(data.SenderAccount)) data.SenderAccount = device.Account;
        if (string.IsNullOrEmpty(data.Sender)) data.Sender = device.Name;
        StoreIncoming(data);
    }

    /// <summary>局域网 / 信箱收到的消息放进本机消息列表（发送方已写主机或主机离线，本机不再回写主机）。</summary>
    private void StoreIncoming(ChatData data)
    {
        // A message without a target conversation is treated as direct, keyed by the pair of the
        // current and sending accounts.
        var convId = !string.IsNullOrEmpty(data.TargetConversationId)
            ? data.TargetConversationId
            : DirectConversationIds.Make(MyAccount, data.SenderAccount);
        if (convId.Length == 0) return;
        // 同一条消息可能经主机推送与局域网各到一次
        if (_db.ChatMessages.Any(m => m.ConversationId == convId && m.Time == data.Time && m.Sender == data.Sender && m.Text == data.Text))
            return;
        // A missing time becomes the local receive time, and the avatar is the sender's first
        // character, or "?" when there is no sender.
        var msg = new ChatMessage
        {
            ConversationId = convId,
            Sender = data.Sender,
            Text = data.Text,
            Time = string.IsNullOrEmpty(data.Time) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : data.Time,
            ImageBase64 = data.ImageBase64,
            ImageThumbBase64 = data.ImageThumbBase64,
            FileName = data.FileName,
            FileRelPath = data.FileRelPath,
            AvatarText = string.IsNullOrEmpty(data.Sender) ? "?" : data.Sender.Substring(0, 1)
        };
        _db.ChatMessages.Add(msg);
        _db.UpsertConversation(msg);
        // The Add above also raises CollectionChanged, so the list is rebuilt once the debounce
        // timer fires.
        CountUnread(msg);
    }

    // ================= 群聊与记录 =================

    private void NewGroup_Click(object sender, RoutedEventArgs e)
    {
        // Asks for a name and then members; cancelling either dialog abandons the group.
        var owner = Window.GetWindow(this);
        var nameDlg = new InputDialog("群聊名称", "发起群聊") { Owner = owner };
        if (nameDlg.ShowDialog() != true) return;
        var picker = new PersonPickerDialog(new[] { MyAccount }) { Owner = owner, Title = "选择群成员" };
        if (picker.ShowDialog() != true) return;
        // The user's own account is appended and duplicates removed case-insensitively, so a count
        // below 2 means no one else was picked.
        var members = picker.SelectedAccounts.Append(MyAccount)
            .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (members.Count < 2)
        {
            AppMessageBox.Show(owner, "请至少选择一位群成员。", "发起群聊", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var group = new GroupConversation
        {
            Name = nameDlg.Value,
            MemberIds = string.Join(",", members),
            CreatorId = MyAccount,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        _db.GroupChats.Add(group);
        _db.SaveGroupChats();
        Rebuild();
        // Selecting the new entry raises SelectionChanged, which opens the group; if the filter
        // hides it, nothing is selected.
        ConvList.SelectedItem = _entries.FirstOrDefault(x => x.Id == group.Id);
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (ConvList.SelectedItem is not ConversationEntry entry) return;
        var owner = Window.GetWindow(this);
        if (AppMessageBox.Show(owner, $"确定清空与「{entry.Name}」的全部聊天记录吗？所有端同步清除。", "清空聊天记录",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Runs only after the user answers Yes.
        _db.DeleteChatMessagesByConversation(entry.Id);
    }
}
