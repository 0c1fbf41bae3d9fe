/*
 * Runs one meeting window: host start and end, join and leave, the member list, chat, whiteboard
 * sync and screen sharing. Most LAN events and all relay signals funnel into Handle. Handle drops
 * other meetings and anything after close, records the sender as a peer, and acts by message type.
 * Outgoing messages go through SendToOthers, which picks relay or LAN for each device. Sharing
 * runs a background thread that captures, converts, encodes and sends frames to LAN peers. Viewers
 * decode incoming frames into a bitmap, or play an RTSP address with LibVLC. A share_state
 * announcing a new sharer stops any other share.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Services.ScreenCapture;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 会议室：主持人开始 / 结束会议并邀请参会人，成员加入；屏幕共享（成员申请、主持人同意）、会议聊天、会议白板。
/// 会议内报文发给本会议的对端：已在 /ws/meeting 花名册里的设备经 MeetingSignalRelay 中转（ShareSignalData，Type 为报文种类），
/// 其余局域网设备走 LanNetworkService 点对点报文。屏幕帧（H.264）只走局域网。
/// </summary>
public partial class MeetingRoomWindow : Window
{
    /// <summary>
    /// 15 fps gives ShareLoop a frame interval of 1000 / 15 = 66 ms; the same rate is passed to
    /// encoders and decoders.
    /// </summary>
    private const int ShareFps = 15;
    /// <summary>
    /// Wider captures are scaled down to this width, keeping the aspect ratio.
    /// </summary>
    private const int MaxShareWidth = 1920;
    private const int ShareBitrate = 4_000_000;

    private readonly MeetingItem _meeting;
    private readonly bool _isHost;
    private readonly LanNetworkService _lan = LanNetworkService.Instance;
    private readonly MeetingSignalRelay _relay = MeetingSignalRelay.Instance;
    /// <summary>本会议的对端：设备 Id → 显示名（局域网 join/here 报文与 /ws/meeting 花名册）。</summary>
    private readonly Dictionary<string, string> _peers = new();
    /// <summary>/ws/meeting 花名册中的设备 Id：发给它们的报文走中转。</summary>
    private readonly HashSet<string> _roster = new();
    /// <summary>
    /// _members and _chat are bound to the member and chat lists, so changing them updates the
    /// window.
    /// </summary>
    private readonly ObservableCollection<string> _members = new();
    private readonly ObservableCollection<string> _chat = new();
    /// <summary>
    /// Set during teardown so that relay callbacks still queued on the dispatcher, and a late
    /// share-failure callback, do nothing.
    /// </summary>
    private bool _closed;

    // 共享（发送端）
    private Thread? _shareThread;
    /// <summary>
    /// Read by the share thread and written on the UI thread, hence volatile. Clearing it ends
    /// ShareLoop.
    /// </summary>
    private volatile bool _sharing;
    /// <summary>
    /// Set when a viewer joins; the share thread clears it and forces the next frame to be a key
    /// frame.
    /// </summary>
    private volatile bool _keyFrameRequested;
    /// <summary>
    /// Lets a member accept a share_result only after asking, and only once.
    /// </summary>
    private bool _shareRequested;

    // 观看（接收端）
    private IH264VideoDecoder? _decoder;
    /// <summary>
    /// Holds the sender Id and frame size the current decoder was built for. An empty key makes the
    /// next frame build a new decoder.
    /// </summary>
    private string _decoderKey = "";
    private WriteableBitmap? _screen;
    private string _presenterId = "";
    private LibVLCSharp.Shared.MediaPlayer? _vlcPlayer;

    public string MeetingId => _meeting.Id;

    private static string SelfName => AuthService.Instance.CurrentUser?.Name ?? SettingsService.Instance.DisplayName;
    private static string SelfAccount => AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.Account;

    public MeetingRoomWindow(MeetingItem meeting, bool isHost)
    {
        InitializeComponent();
        _meeting = meeting;
        _isHost = isHost;
        Title = "会议室 - " + meeting.Title;
        TitleText.Text = meeting.Title;
        InfoText.Text = $"主持人：{meeting.Host}　时间：{meeting.Time}　会议号：{meeting.Id}";
        EndBtn.Visibility = isHost ? Visibility.Visible : Visibility.Collapsed;
        ShareBtn.Content = isHost ? "共享屏幕" : "申请共享";
        MembersList.ItemsSource = _members;
        ChatList.ItemsSource = _chat;
        RefreshMembers();

        // Handlers are attached before the host starts the meeting, the relay connects and join
        // goes out, so replies that arrive right after are already handled.
        _lan.MeetingAccepted += OnLanAccepted;
        _lan.MeetingRejected += OnLanRejected;
        _lan.MeetingEnded += OnLanEnded;
        _lan.MeetingChatReceived += OnLanChat;
        _lan.ShareRequestReceived += OnLanShareRequest;
        _lan.ShareResultReceived += OnLanShareResult;
        _lan.ShareStateReceived += OnLanShareState;
        _lan.ShareSignalReceived += OnLanSignal;
        _lan.WhiteboardReceived += OnLanWhiteboard;
        _lan.ScreenFrameReceived += OnLanFrame;
        _relay.SignalReceived += OnRelaySignal;
        _relay.RosterReceived += OnRelayRoster;
        _relay.PeerJoined += OnRelayPeerJoined;
        _relay.PeerLeft += OnRelayPeerLeft;
        Board.Broadcast += OnBoardBroadcast;
        Board.ExitRequested += () => ShowBoard(false);

        if (isHost) StartMeeting();
        // The relay connects with the meeting Id; its roster and peer events then fill _roster.
        _relay.Connect(meeting.Id);
        // 向局域网宣告加入：已开会议室的对端回 here，主持人补发白板快照，共享者补发关键帧
        SendToOthers("join", null, allOnline: true);
        ClientDiagnostics.Log("info", $"[会议] 进入会议室: {meeting.Title} (host={(isHost ? "是" : "否")})");
    }

    // ---------------- 开始 / 结束 ----------------

    /// <summary>主持人开会：状态改为进行中并保存，向在线的参会人发邀请。</summary>
    private void StartMeeting()
    {
        // Saving and raising MeetingsChanged lets other views see the meeting as in progress.
        _meeting.State = "进行中";
        AppDataService.Instance.SaveMeetings();
        AppDataService.Instance.RaiseMeetingsChanged();
        var invite = new MeetingInviteData
        {
            MeetingId = _meeting.Id, Title = _meeting.Title, Host = _meeting.Host, HostAccount = _meeting.HostAccount,
            Time = _meeting.Time, Agenda = _meeting.Agenda
        };
        // Participants 是以“、”连接的姓名，按设备名做子串匹配（同 MeetingView）
        foreach (var d in OnlineDevices().Where(d => !string.IsNullOrEmpty(d.Name) && _meeting.Participants.Contains(d.Name)))
            _lan.SendMeetingInvite(d, invite);
    }

    private void End_Click(object sender, RoutedEventArgs e)
    {
        // Ending needs confirmation. meeting_end then goes to every online device, not just known
        // peers, before the meeting is saved as ended.
        if (AppMessageBox.Show(this, "确定结束会议“" + _meeting.Title + "”吗？", "结束会议",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SendToOthers("meeting_end", null, d => _lan.SendMeetingEnd(d, MeetingId), allOnline: true);
        _meeting.State = "已结束";
        AppDataService.Instance.SaveMeetings();
        AppDataService.Instance.RaiseMeetingsChanged();
        ClientDiagnostics.Log("info", "[会议] 结束会议: " + _meeting.Title);
        Close();
    }

    private void Leave_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closed(object? sender, EventArgs e)
    {
        // StopShare and the leave message run before the relay disconnects, so roster peers still
        // receive them through the relay.
        StopShare();
        SendToOthers("leave", null);
        // From here on, Handle and the share-failure callback ignore anything still queued.
        _closed = true;
        _lan.MeetingAccepted -= OnLanAccepted;
        _lan.MeetingRejected -= OnLanRejected;
        _lan.MeetingEnded -= OnLanEnded;
        _lan.MeetingChatReceived -= OnLanChat;
        _lan.ShareRequestReceived -= OnLanShareRequest;
        _lan.ShareResultReceived -= OnLanShareResult;
        _lan.ShareStateReceived -= OnLanShareState;
        _lan.ShareSignalReceived -= OnLanSignal;
        _lan.WhiteboardReceived -= OnLanWhiteboard;
        _lan.ScreenFrameReceived -= OnLanFrame;
        _relay.SignalReceived -= OnRelaySignal;
        _relay.RosterReceived -= OnRelayRoster;
        _relay.PeerJoined -= OnRelayPeerJoined;
        _relay.PeerLeft -= OnRelayPeerLeft;
        _relay.Disconnect();
        // Viewing resources are released after unsubscribing, so no new frame can rebuild the
        // decoder.
        StopViewing();
        _vlcPlayer?.Dispose();
        _vlcPlayer = null;
        // MeetingView 按打开的会议室窗口判断“已在会议中”：窗口关闭后再让它刷新加入按钮
        Dispatcher.InvokeAsync(AppDataService.Instance.RaiseMeetingsChanged);
    }

    // ---------------- 发送 ----------------

    private LanDevice[] OnlineDevices()
    {
        // 设备表由网络线程改写；共享线程读到一半被改时本轮跳过
        try { return _lan.Devices.Where(d => d.IsOnline).ToArray(); }
        catch (InvalidOperationException) { return []; }
    }

    /// <summary>
    /// 发给本会议的对端（toId 指定时只发给它；allOnline 时发给所有在线局域网设备）。
    /// 花名册里的设备经中转收到 ShareSignalData，其余设备收到 lanSend 发出的报文（未给时为 share_signal）。
    /// </summary>
    private void SendToOthers(string type, object? data, Action<LanDevice>? lanSend = null, string? toId = null, bool allOnline = false)
    {
        // One signal object serves every target. The payload is serialized with its runtime type,
        // and a null payload becomes an empty string.
        var sig = new ShareSignalData
        {
            MeetingId = MeetingId, Type = type, Sender = SelfName, SenderAccount = SelfAccount,
            Payload = data == null ? "" : JsonSerializer.Serialize(data, data.GetType())
        };
        lanSend ??= d => _lan.SendShareSignal(d, sig);
        // Roster devices always get the relay signal, online or not, and never the LAN send. With
        // toId set, only that device is sent to.
        foreach (var id in _roster.Where(id => toId == null || id == toId).ToList())
            _relay.SendSignal(id, sig);
        foreach (var d in OnlineDevices())
        {
            if (_roster.Contains(d.Id)) continue;
            // Other online LAN devices get the LAN send: with toId, only that device; otherwise
            // all of them when allOnline, else only known peers. With roster {A}, peers {B} and
            // online {A, B, C}, chat reaches A by relay and B by LAN; allOnline adds C.
            if (toId != null ? d.Id == toId : allOnline || _peers.ContainsKey(d.Id)) lanSend(d);
        }
    }

    // ---------------- 接收 ----------------

    private void OnLanAccepted(LanDevice d, MeetingInviteData invite)
    {
        if (invite.MeetingId == MeetingId) AddSystemLine($"{d.Name} 接受了会议邀请");
    }

    private void OnLanRejected(LanDevice d, MeetingInviteData invite)
    {
        if (invite.MeetingId == MeetingId) AddSystemLine($"{d.Name} 拒绝了会议邀请");
    }

    private void OnLanEnded(LanDevice d, string meetingId) => Handle(d.Id, d.Name, "meeting_end", meetingId, null);
    private void OnLanChat(LanDevice d, MeetingChatData c) => Handle(d.Id, d.Name, "meeting_chat", c.MeetingId, c);
    private void OnLanShareRequest(LanDevice d, ShareRequestData r) => Handle(d.Id, d.Name, "share_request", r.MeetingId, r);
    private void OnLanShareResult(LanDevice d, ShareResultData r) => Handle(d.Id, d.Name, "share_result", r.MeetingId, r);
    private void OnLanShareState(LanDevice d, ShareStateData s) => Handle(d.Id, d.Name, "share_state", s.MeetingId, s);
    private void OnLanWhiteboard(LanDevice d, WhiteboardData w) => Handle(d.Id, d.Name, "whiteboard", w.MeetingId, w);
    private void OnLanSignal(LanDevice d, ShareSignalData s) => OnSignal(d.Id, s);

    // 中转的事件来自后台线程
    private void OnRelaySignal(string from, ShareSignalData s) => Dispatcher.InvokeAsync(() => OnSignal(from, s));

    /// <summary>
    /// Each roster Id is marked for relay routing and added with a fallback name. It is then sent
    /// here so that device learns this member's name.
    /// </summary>
    private void OnRelayRoster(List<string> ids) => Dispatcher.InvokeAsync(() =>
    {
        // 花名册只有设备 Id：向每个对端报上自己的名字
        foreach (var id in ids) { _roster.Add(id); AddPeer(id, ""); SendToOthers("here", null, toId: id); }
    });

    private void OnRelayPeerJoined(string id) => Dispatcher.InvokeAsync(() =>
    {
        // Adding to the roster first makes the here reply from Handle go through the relay.
        _roster.Add(id);
        Handle(id, "", "join", MeetingId, null);
    });

    private void OnRelayPeerLeft(string id) => Dispatcher.InvokeAsync(() =>
    {
        // Removed from the roster before Handle, so later sends to that Id no longer use the
        // relay.
        _roster.Remove(id);
        Handle(id, "", "leave", MeetingId, null);
    });

    /// <summary>通用信令：Payload 按 Type 还原成对应的报文负载。</summary>
    private void OnSignal(string fromId, ShareSignalData s)
    {
        try
        {
            // Types without a payload, such as join, here, leave and meeting_end, map to null and
            // reach Handle with only the sender's name.
            object? data = s.Type switch
            {
                "meeting_chat" => JsonSerializer.Deserialize<MeetingChatData>(s.Payload),
                "share_request" => JsonSerializer.Deserialize<ShareRequestData>(s.Payload),
                "share_result" => JsonSerializer.Deserialize<ShareResultData>(s.Payload),
                "share_state" => JsonSerializer.Deserialize<ShareStateData>(s.Payload),
                "whiteboard" => JsonSerializer.Deserialize<WhiteboardData>(s.Payload),
                _ => null
            };
            Handle(fromId, s.Sender, s.Type, s.MeetingId, data);
        }
        catch (JsonException ex) { ClientDiagnostics.Swallow(ex, "[会议] 信令解析失败"); }
    }

    private void Handle(string fromId, string fromName, string type, string meetingId, object? data)
    {
        // Messages for another meeting, and anything arriving after close, are dropped.
        if (_closed || meetingId != MeetingId) return;
        // Every message except leave registers or renames its sender. That is all a here message
        // does, since no case handles it.
        if (type != "leave") AddPeer(fromId, fromName);
        switch (type)
        {
            case "join":
                // here goes back to the joiner only. The host also sends a whiteboard snapshot,
                // and a sharer asks for a key frame, since a new viewer cannot decode until one
                // arrives.
                SendToOthers("here", null, toId: fromId);
                if (_isHost) Board.RequestBroadcastSnapshot();
                if (_sharing) _keyFrameRequested = true;
                break;
            case "leave":
                RemovePeer(fromId);
                break;
            case "meeting_end":
                // The host ignores meeting_end; a member stops sharing, is told, and closes the
                // window.
                if (_isHost) break;
                StopShare();
                AppMessageBox.Show(this, "主持人已结束会议。", "会议结束", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                break;
            // Each payload case also needs the right payload type; a null or mismatched payload
            // matches no case and is ignored.
            case "meeting_chat" when data is MeetingChatData c:
                AddChatLine(c);
                break;
            case "share_request" when data is ShareRequestData r:
                OnShareRequest(fromId, r);
                break;
            case "share_result" when data is ShareResultData r:
                // A result that arrives without a pending request is ignored. The flag clears
                // before acting, so repeated results are ignored too.
                if (!_shareRequested) break;
                _shareRequested = false;
                if (r.Approved) StartShare();
                else AddSystemLine("主持人未同意你的共享申请" + (string.IsNullOrEmpty(r.Reason) ? "" : "：" + r.Reason));
                break;
            case "share_state" when data is ShareStateData s:
                OnShareState(fromId, s);
                break;
            case "whiteboard" when data is WhiteboardData w:
                Board.ApplyRemoteAction(w.Action, w.Payload, w.X, w.Y);
                break;
        }
    }

    // ---------------- 参会人员 ----------------

    private void AddPeer(string id, string name)
    {
        if (string.IsNullOrEmpty(id)) return;
        // Names fall back in order: the name already known, then the online device's name, then
        // "设备 " plus the first six Id characters, so Id a1b2c3d4 gives 设备 a1b2c3.
        if (string.IsNullOrEmpty(name))
            name = _peers.GetValueOrDefault(id) ?? OnlineDevices().FirstOrDefault(d => d.Id == id)?.Name ?? "设备 " + id[..Math.Min(6, id.Length)];
        // An unchanged name returns early, avoiding a rebuild of the member list.
        if (_peers.TryGetValue(id, out var old) && old == name) return;
        // Writes are locked because the share thread copies the keys under the same lock.
        lock (_peers) _peers[id] = name;
        RefreshMembers();
    }

    private void RemovePeer(string id)
    {
        lock (_peers) { if (!_peers.Remove(id)) return; }
        RefreshMembers();
        // If the departing peer was presenting, its picture is cleared.
        if (id == _presenterId) StopViewing();
    }

    private void RefreshMembers()
    {
        _members.Clear();
        // The own entry always comes first, marked as self and, for the host, as host.
        _members.Add(SelfName + (_isHost ? "（主持人）" : "") + "（我）");
        foreach (var name in _peers.Values) _members.Add(name);
    }

    // ---------------- 会议聊天 ----------------

    private void SendChat_Click(object sender, RoutedEventArgs e)
    {
        var text = ChatInput.Text.Trim();
        if (text.Length == 0) return;
        var chat = new MeetingChatData
        {
            MeetingId = MeetingId, Sender = SelfName, SenderAccount = SelfAccount, Text = text,
            Time = DateTime.Now.ToString("HH:mm:ss")
        };
        // The chat is also shown locally, using the same data the others receive.
        SendToOthers("meeting_chat", chat, d => _lan.SendMeetingChat(d, chat));
        AddChatLine(chat);
        ChatInput.Clear();
    }

    private void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SendChat_Click(sender, e);
    }

    private void AddChatLine(MeetingChatData c) => AddLine($"[{c.Time}] {c.Sender}：{c.Text}");

    private void AddSystemLine(string text) => AddLine($"[{DateTime.Now:HH:mm:ss}] {text}");

    private void AddLine(string line)
    {
        _chat.Add(line);
        ChatList.ScrollIntoView(line);
    }

    // ---------------- 白板 ----------------

    private void OnBoardBroadcast(string action, string payload, double x, double y)
    {
        var wb = new WhiteboardData { MeetingId = MeetingId, Sender = SelfName, Action = action, Payload = payload, X = x, Y = y };
        // Board actions are forwarded with their coordinates; receivers replay them through
        // ApplyRemoteAction in Handle.
        SendToOthers("whiteboard", wb, d => _lan.SendWhiteboard(d, wb));
    }

    private void Board_Click(object sender, RoutedEventArgs e) => ShowBoard(Board.Visibility != Visibility.Visible);

    private void ShowBoard(bool on)
    {
        // Showing the board collapses the screen area, and the reverse; the button text flips to
        // match.
        Board.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ScreenArea.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        BoardBtn.Content = on ? "返回画面" : "白板";
    }

    // ---------------- 屏幕共享：申请与同意 ----------------

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        // One button does three things: it stops a running share, starts one at once for the host,
        // or sends a member's request and waits for share_result.
        if (_sharing) { StopShare(); return; }
        if (_isHost) { StartShare(); return; }
        _shareRequested = true;
        var req = new ShareRequestData
        {
            MeetingId = MeetingId, Sender = SelfName, SenderAccount = SelfAccount,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        // 申请发给全部对端，只有主持人的会议室会处理
        SendToOthers("share_request", req, d => _lan.SendShareRequest(d, req));
        AddSystemLine("已向主持人申请共享屏幕，等待同意…");
    }

    private void OnShareRequest(string fromId, ShareRequestData req)
    {
        // Only the host answers; members' windows drop requests.
        if (!_isHost) return;
        var ok = AppMessageBox.Show(this, $"{req.Sender} 申请共享屏幕，是否同意？", "共享申请",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        // 同一时间只有一人共享
        if (ok) StopShare();
        // The result goes back only to the requester, who starts sharing on approval. Its
        // share_state then stops everyone else's share.
        var result = new ShareResultData { Approved = ok, MeetingId = MeetingId, Sender = SelfName, Reason = ok ? "" : "主持人拒绝" };
        SendToOthers("share_result", result, d => _lan.SendShareResult(d, result), toId: fromId);
        AddSystemLine(ok ? $"已同意 {req.Sender} 共享屏幕" : $"已拒绝 {req.Sender} 的共享申请");
    }

    // ---------------- 屏幕共享：发送端 ----------------

    private void StartShare()
    {
        if (_sharing) return;
        // A sharer does not view, and frames are ignored while _sharing, so the current picture is
        // released first.
        StopViewing();
        _sharing = true;
        // Clearing the flag before the thread starts drops key-frame requests made before this
        // share.
        _keyFrameRequested = false;
        ShareBtn.Content = "停止共享";
        StatusText.Text = "你正在共享屏幕";
        var state = new ShareStateData { MeetingId = MeetingId, Sender = SelfName, SenderAccount = SelfAccount, Sharing = true };
        SendToOthers("share_state", state, d => _lan.SendShareState(d, state));
        AddSystemLine("你开始共享屏幕");
        _shareThread = new Thread(ShareLoop) { IsBackground = true, Name = "MeetingShare" };
        _shareThread.Start();
    }

    private void StopShare()
    {
        if (!_sharing) return;
        _sharing = false;
        // Waits up to two seconds for the loop to see the cleared flag and dispose the capturer
        // and encoder.
        _shareThread?.Join(2000);
        _shareThread = null;
        ShareBtn.Content = _isHost ? "共享屏幕" : "申请共享";
        StatusText.Text = "暂无共享画面";
        var state = new ShareStateData { MeetingId = MeetingId, Sender = SelfName, SenderAccount = SelfAccount, Sharing = false };
        SendToOthers("share_state", state, d => _lan.SendShareState(d, state));
        AddSystemLine("你已停止共享屏幕");
    }

    /// <summary>抓屏（DXGI）→ BGRA 转 NV12 → H.264 编码 → 二进制屏幕帧发给局域网对端。</summary>
    private void ShareLoop()
    {
        IScreenCapturer? capturer = null;
        IH264Encoder? encoder = null;
        try
        {
            capturer = new DxgiScreenCapturer();
            capturer.Initialize();
            // NV12 要求宽高为偶数；超宽屏按比例缩到 MaxShareWidth
            int w = capturer.Width & ~1, h = capturer.Height & ~1;
            // Height scales with width and is made even: 3440x1440 becomes width 1920 and height
            // 1440 * 1920 / 3440 = 803, made even to 802.
            if (w > MaxShareWidth) { h = h * MaxShareWidth / w & ~1; w = MaxShareWidth; }
            encoder = CreateEncoder(w, h);
            long seq = 0;
            byte[]? last = null;
            var interval = 1000 / ShareFps;
            while (_sharing)
            {
                var started = Environment.TickCount64;
                byte[]? nv12 = null;
                using (var frame = capturer.AcquireFrame(interval))
                {
                    // Frames already at the target size are converted directly; others are scaled
                    // while converting.
                    if (frame != null)
                        nv12 = frame.Width == w && frame.Height == h
                            ? ColorConvert.BgraToNv12(frame.Bgra, w, h, frame.Stride)
                            : ColorConvert.ScaleBgraToNv12(frame.Bgra, frame.Width, frame.Height, frame.Stride, w, h);
                }
                // 画面静止时没有新帧；有新观众要关键帧时重编上一帧
                if (nv12 == null && _keyFrameRequested) nv12 = last;
                // With no new frame and no key-frame request, this turn skips encoding and
                // sending.
                if (nv12 == null) continue;
                last = nv12;
                if (_keyFrameRequested) { _keyFrameRequested = false; encoder.ForceKeyFrame(); }
                var encoded = encoder.Encode(nv12);
                if (encoded != null && encoded.Data.Length > 0)
                {
                    // Seq counts only frames that produced encoded data, starting at 0.
                    var meta = new ScreenFrameData
                    {
                        MeetingId = MeetingId, Sender = SelfName, Codec = "h264", Width = w, Height = h,
                        IsKeyFrame = encoded.IsKeyFrame, Seq = seq++
                    };
                    string[] ids;
                    // Ids are copied under the lock because the UI thread changes _peers. Frames
                    // go only to online LAN devices among them, never through the relay.
                    lock (_peers) ids = _peers.Keys.ToArray();
                    foreach (var d in OnlineDevices().Where(d => ids.Contains(d.Id)))
                        _lan.SendScreenFrameBinary(d, meta, encoded.Data);
                }
                // Sleeps for the rest of the interval: 20 ms of work leaves 46 ms, and an overrun
                // frame is followed at once.
                var wait = interval - (int)(Environment.TickCount64 - started);
                if (wait > 0) Thread.Sleep(wait);
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[会议] 屏幕共享失败: " + ex.Message);
            // UI updates are posted to the dispatcher and skipped if the window closed in the
            // meantime.
            Dispatcher.InvokeAsync(() =>
            {
                if (_closed) return;
                AddSystemLine("屏幕共享失败：" + ex.Message);
                StopShare();
            });
        }
        finally
        {
            encoder?.Dispose();
            capturer?.Dispose();
        }
    }

    /// <summary>
    /// FFmpeg 有显卡编码器，或系统没有硬件 MFT 时先用 FFmpeg（libx264 软编），否则先用 Media Foundation；
    /// 先选的初始化失败时换另一个（同环境检测的选择）。
    /// </summary>
    private static IH264Encoder CreateEncoder(int w, int h)
    {
        var makers = new List<Func<IH264Encoder>>
        {
            () => new FFmpegH264Encoder(w, h, ShareFps, ShareBitrate),
            () => new H264HardwareEncoder(w, h, ShareFps, ShareBitrate)
        };
        // The default order is FFmpeg, then Media Foundation. It flips only when FFmpeg has no
        // hardware encoder but Media Foundation does.
        if (!FFmpegH264Encoder.HasHardwareEncoder() && H264HardwareEncoder.HasHardwareEncoder()) makers.Reverse();
        var errors = new List<string>();
        foreach (var make in makers)
        {
            IH264Encoder? enc = null;
            try
            {
                enc = make();
                enc.Initialize();
                ClientDiagnostics.Log("info", $"[会议] 编码器: {enc.Description} {w}x{h}@{ShareFps}");
                return enc;
            }
            catch (Exception ex) { enc?.Dispose(); errors.Add(ex.Message); }
        }
        // Reached when every candidate has failed. The message lists each error, and ShareLoop's
        // catch reports it.
        throw new NotSupportedException("没有可用的 H.264 编码器（" + string.Join("；", errors) + "）");
    }

    // ---------------- 屏幕共享：观看端 ----------------

    private void OnShareState(string fromId, ShareStateData s)
    {
        // A new sharer ends this member's own share and current viewing, then becomes the
        // presenter; an RTSP address switches to LibVLC playback.
        if (s.Sharing)
        {
            // 别人开始共享时自己停止
            StopShare();
            StopViewing();
            _presenterId = fromId;
            AddSystemLine($"{s.Sender} 开始共享屏幕");
            StatusText.Text = $"{s.Sender} 正在共享屏幕，等待画面…";
            if (!string.IsNullOrEmpty(s.RtspUrl)) PlayRtsp(s.RtspUrl);
        }
        else if (fromId == _presenterId)
        {
            // Stop notices count only when they come from the current presenter.
            AddSystemLine($"{s.Sender} 停止了共享屏幕");
            StopViewing();
        }
    }

    private void OnLanFrame(LanDevice d, ScreenFrameData f)
    {
        // Frames are dropped after close, while sharing, for another meeting, with another codec,
        // or without data.
        if (_closed || _sharing || f.MeetingId != MeetingId || f.Codec != "h264" || f.Data == null) return;
        // 换了共享者或分辨率时重建解码器
        var key = $"{d.Id}/{f.Width}x{f.Height}";
        // A switch from dev1/1920x1080 to dev1/1280x720 rebuilds the decoder and makes that sender
        // the presenter.
        if (key != _decoderKey)
        {
            _decoder?.Dispose();
            _decoder = CreateDecoder(f.Width, f.Height);
            _decoderKey = key;
            _presenterId = d.Id;
            // With no decoder the text stays visible, since frames then decode to nothing.
            if (_decoder == null) StatusText.Text = "本机没有可用的 H.264 解码器，无法显示共享画面";
        }
        var frames = _decoder?.Decode(f.Data);
        if (frames == null || frames.Count == 0) return;
        // When one packet yields several frames, only the newest is drawn.
        var bgra = frames[^1];
        // A buffer shorter than width × height × 4 BGRA bytes is skipped.
        if (bgra.Length < f.Width * f.Height * 4) return;
        if (_screen == null || _screen.PixelWidth != f.Width || _screen.PixelHeight != f.Height)
        {
            _screen = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
            ScreenImage.Source = _screen;
        }
        // The stride is width × 4 bytes; the status text is hidden once a picture shows.
        _screen.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), bgra, f.Width * 4, 0);
        StatusText.Visibility = Visibility.Collapsed;
    }

    /// <summary>先用 FFmpeg（D3D11VA 硬解或 CPU 软解），不可用时用 Media Foundation 解码器。</summary>
    private static IH264VideoDecoder? CreateDecoder(int w, int h)
    {
        // Candidates are tried in order; a failed one is disposed and logged, and null means none
        // worked.
        foreach (var make in new Func<IH264VideoDecoder>[] { () => new FFmpegH264Decoder(w, h, ShareFps), () => new H264HardwareDecoder(w, h, ShareFps) })
        {
            IH264VideoDecoder? dec = null;
            try
            {
                dec = make();
                dec.Initialize();
                ClientDiagnostics.Log("info", $"[会议] 解码器: {dec.DecoderName} {w}x{h}");
                return dec;
            }
            catch (Exception ex)
            {
                dec?.Dispose();
                ClientDiagnostics.Log("warn", "[会议] 解码器不可用: " + ex.Message);
            }
        }
        return null;
    }

    /// <summary>共享状态带 RTSP 地址时用 LibVLC 播放（画面画在 WinForms 面板上）。</summary>
    private void PlayRtsp(string url)
    {
        try
        {
            VlcHost.Visibility = Visibility.Visible;
            // One player is created on first use and reused; video is drawn into the WinForms
            // panel's window handle.
            _vlcPlayer ??= new LibVLCSharp.Shared.MediaPlayer(VlcShareEngine.LibVlc) { Hwnd = VlcPanel.Handle };
            using var media = new LibVLCSharp.Shared.Media(VlcShareEngine.LibVlc, new Uri(url));
            _vlcPlayer.Play(media);
            StatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[会议] RTSP 播放失败: " + ex.Message);
            AddSystemLine("无法播放共享画面：" + ex.Message);
        }
    }

    private void StopViewing()
    {
        _decoder?.Dispose();
        _decoder = null;
        // Clearing the key and the presenter makes the next frame build a new decoder.
        _decoderKey = "";
        _presenterId = "";
        _screen = null;
        ScreenImage.Source = null;
        _vlcPlayer?.Stop();
        VlcHost.Visibility = Visibility.Collapsed;
        // The status text is reset only when not sharing, so a sharer keeps its sharing notice.
        if (!_sharing) StatusText.Text = "暂无共享画面";
        StatusText.Visibility = Visibility.Visible;
    }
}
