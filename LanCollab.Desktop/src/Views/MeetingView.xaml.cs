/*
 * Shows the shared meeting list with a keyword search and a state filter, lets the user create,
 * join or cancel meetings, and answers LAN meeting invites. Local edits, remote "meetings" table
 * notifications and LAN accept messages all end in RefreshList. RefreshList rebuilds a filtered
 * copy of AppDataService.Instance.Meetings, sorted newest CreatedAt first, then restores the
 * selection and the button states. The 30-second fallback timer calls RefreshList only when a
 * remote merge reports changes. SelectedMeeting is the shared state that the buttons, the host
 * check and the refresh all read. Network handlers move onto the UI thread with
 * Dispatcher.BeginInvoke before touching the collection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class MeetingView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for SelectedMeeting. RefreshList replaces it with the first visible item once
    /// the current one drops out of the filtered list.
    /// </summary>
    private MeetingItem? _selectedMeeting;
    /// <summary>
    /// Polls the remote meeting data. It is created here, started on Loaded and stopped on
    /// Unloaded.
    /// </summary>
    private readonly DispatcherTimer _fallbackSyncTimer;

    public MeetingView()
    {
        InitializeComponent();
        // Bindings in the XAML resolve against the view itself, so Meetings and SelectedMeeting
        // are the binding sources.
        DataContext = this;
        // The button is shown to admins or users with CanCreateMeetings. Create_Click repeats the
        // same check before opening the dialog.
        CreateBtn.Visibility = (PermissionService.IsAdmin || PermissionService.Current.CanCreateMeetings)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Fills the list at construction, before the event subscriptions below and before Loaded.
        RefreshList();

        LanNetworkService.Instance.MeetingInviteReceived += OnMeetingInvite;
        LanNetworkService.Instance.MeetingAccepted += OnMeetingAccepted;
        AppDataService.Instance.RemoteTableChanged += OnRemoteTableChanged;
        AppDataService.Instance.MeetingsChanged += OnLocalMeetingsChanged;

        _fallbackSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _fallbackSyncTimer.Tick += FallbackSyncTimer_Tick;
        // Each handler is removed before it is added, so it stays subscribed exactly once. This
        // holds on the first load, when the constructor has already subscribed, and on a reload
        // after Unloaded.
        Loaded += (_, _) =>
        {
            _fallbackSyncTimer.Start();
            AppDataService.Instance.MeetingsChanged -= OnLocalMeetingsChanged;
            AppDataService.Instance.MeetingsChanged += OnLocalMeetingsChanged;
            LanNetworkService.Instance.MeetingInviteReceived -= OnMeetingInvite;
            LanNetworkService.Instance.MeetingInviteReceived += OnMeetingInvite;
            LanNetworkService.Instance.MeetingAccepted -= OnMeetingAccepted;
            LanNetworkService.Instance.MeetingAccepted += OnMeetingAccepted;
        };
        // Stopping the timer and dropping MeetingsChanged on unload stops the shared singletons
        // from refreshing this view after it leaves. Loaded starts the timer and subscribes again.
        Unloaded += (_, _) =>
        {
            _fallbackSyncTimer.Stop();
            AppDataService.Instance.MeetingsChanged -= OnLocalMeetingsChanged;
        };
    }

    /// <summary>
    /// Only the exact, case-sensitive table name "meetings" causes a rebuild; every other table
    /// name is ignored.
    /// </summary>
    private void OnRemoteTableChanged(string table)
    {
        if (table == "meetings")
        {
            RefreshList();
        }
    }

    private void OnLocalMeetingsChanged(object? sender, EventArgs e) => RefreshList();

    /// <summary>
    /// If the merge reports changes, the list is rebuilt. Otherwise only the items' display state
    /// is re-raised. A thrown exception is logged rather than leaving the tick, and the timer keeps
    /// running.
    /// </summary>
    private void FallbackSyncTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            if (AppDataService.Instance.MergeMeetingsFromRemote())
            {
                RefreshList();
            }
            else
            {
                RefreshDelayedStates();
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[会议] 远端会议同步失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Walks the full shared collection, not just the filtered copy, then also notifies the
    /// selected item.
    /// </summary>
    private void RefreshDelayedStates()
    {
        foreach (var meeting in Meetings)
        {
            meeting.NotifyDisplayState();
        }

        SelectedMeeting?.NotifyDisplayState();
    }

    /// <summary>
    /// Returns the singleton's collection itself, so inserts through this property change shared
    /// data. The ListBox shows a separate copy, which is why callers run RefreshList after
    /// inserting.
    /// </summary>
    public ObservableCollection<MeetingItem> Meetings => AppDataService.Instance.Meetings;

    public MeetingItem? SelectedMeeting
    {
        get => _selectedMeeting;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set
        {
            _selectedMeeting = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedMeeting)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// On Yes, builds a local item in state "即将开始" with only the host as participant. The accept is
    /// sent and a non-host room window opens. On No, only a reject is sent back to the inviting
    /// device.
    /// </summary>
    private void OnMeetingInvite(LanDevice device, MeetingInviteData invite)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
                    var answer = AppMessageBox.Show(Window.GetWindow(this),
                        $"{device.Name} 邀请你加入会议：\n\n【{invite.Title}】\n主持人：{invite.Host}\n时间：{invite.Time}\n议程：{invite.Agenda}\n\n是否加入？",
                        "会议邀请", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (answer == MessageBoxResult.Yes)
                    {
                        var meeting = new MeetingItem
                        {
                            Id = invite.MeetingId,
                            Title = invite.Title,
                            Host = invite.Host,
                            HostAccount = invite.HostAccount,
                            Time = invite.Time,
                            State = "即将开始",
                            Participants = invite.Host,
                            Agenda = invite.Agenda
                        };
                        // Matching on Id means accepting the same invite twice does not add a
                        // second entry. Saving happens only when an item was actually inserted.
                        if (Meetings.All(m => m.Id != meeting.Id))
                        {
                            Meetings.Insert(0, meeting);
                            AppDataService.Instance.SaveMeetings();
                        }
                        LanNetworkService.Instance.SendMeetingAccept(device, invite);
                        var win = new MeetingRoomWindow(meeting, isHost: false) { Owner = Window.GetWindow(this) };
                        win.Show();
                        RefreshList();
                    }
                    else
                    {
                        LanNetworkService.Instance.SendMeetingReject(device, invite);
                    }
                }));
    }

    /// <summary>
    /// Handles another device accepting this user's invite. Meetings with an unknown Id are
    /// ignored. Otherwise the device name is appended with " / ": for example, "Lee" plus device
    /// "Wang" becomes "Lee / Wang".
    /// </summary>
    private void OnMeetingAccepted(LanDevice device, MeetingInviteData invite)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
                    var meeting = Meetings.FirstOrDefault(m => m.Id == invite.MeetingId);
                    if (meeting == null) return;
                    // The check is a substring test, so device "Le" is not appended to "Lee".
                    // Empty device names are skipped.
                    if (!string.IsNullOrEmpty(device.Name) && !meeting.Participants.Contains(device.Name))
                    {
                        meeting.Participants = meeting.Participants + " / " + device.Name;
                    }
                    // Saves and refreshes even when Participants did not change.
                    AppDataService.Instance.SaveMeetings();
                    RefreshList();
                }));
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Current.CanCreateMeetings && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“新建会议”权限，请联系管理员授权。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new MeetingDialog { Owner = Window.GetWindow(this) };
        // Only a confirmed dialog adds the meeting. It goes at index 0 of the shared collection,
        // and the creator opens its room as host.
        if (dlg.ShowDialog() == true)
        {
            Meetings.Insert(0, dlg.Result);
            AppDataService.Instance.SaveMeetings();
            ClientDiagnostics.Log("info", $"[会议] 创建会议: {dlg.Result.Title} / {dlg.Result.Time} / {dlg.Result.Agenda}");
            RefreshList();
            SelectedMeeting = dlg.Result;

            var win = new MeetingRoomWindow(dlg.Result, isHost: true) { Owner = Window.GetWindow(this) };
            win.Show();
        }
    }

    /// <summary>
    /// Checks run in order: a selection exists, no room window for this MeetingId is already open,
    /// and the state is "即将开始" or "进行中". With no Application.Current, the meeting counts as not
    /// open.
    /// </summary>
    private void Join_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedMeeting == null) return;

        var alreadyOpen = Application.Current?.Windows.OfType<MeetingRoomWindow>()
            .Any(w => w.MeetingId == SelectedMeeting.Id) ?? false;
        if (alreadyOpen)
        {
            AppMessageBox.Show(Window.GetWindow(this), "已在会议中。", "加入会议",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SelectedMeeting.State is not ("即将开始" or "进行中"))
        {
            // "已结束" and "已取消" get their own messages; any other state gets the generic text.
            var msg = SelectedMeeting.State switch
            {
                "已结束" => "该会议已结束，无法加入。",
                "已取消" => "该会议已取消，无法加入。",
                _ => "该会议当前不可加入。"
            };
            AppMessageBox.Show(Window.GetWindow(this), msg, "加入会议",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AppDataService.Instance.SaveMeetings();
        ClientDiagnostics.Log("info", $"[会议] 加入会议: {SelectedMeeting.Title} (host={(IsMeetingHost() ? "是" : "否")})");
        var isHost = IsMeetingHost();
        var win = new MeetingRoomWindow(SelectedMeeting, isHost: isHost) { Owner = Window.GetWindow(this) };
        win.Show();
        RefreshList();
    }

    /// <summary>
    /// Returns true if the current account matches HostAccount, case-insensitively; a blank account
    /// never matches. It also returns true if a non-blank Host equals either the user's name or the
    /// settings display name. Example: no logged-in account, Host "Lee", DisplayName "lee" gives
    /// true through the display-name comparison.
    /// </summary>
    private bool IsMeetingHost()
    {
        if (SelectedMeeting == null) return false;
        var account = AuthService.Instance.CurrentUser?.Account ?? "";
        // Without a current user, selfName falls back to the settings display name.
        var selfName = AuthService.Instance.CurrentUser?.Name ?? SettingsService.Instance.DisplayName;
        return (!string.IsNullOrWhiteSpace(account) && account.Equals(SelectedMeeting.HostAccount, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(SelectedMeeting.Host)
                    && (selfName.Equals(SelectedMeeting.Host, StringComparison.OrdinalIgnoreCase)
                        || SettingsService.Instance.DisplayName.Equals(SelectedMeeting.Host, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Checks run in order: host or admin, then not already cancelled or ended, then confirmation.
    /// </summary>
    private void End_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedMeeting == null) return;

        if (!IsMeetingHost() && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "只有会议主持人（或管理员）可以取消会议。", "取消会议",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SelectedMeeting.State is "已取消" or "已结束")
        {
            AppMessageBox.Show(Window.GetWindow(this), "该会议已被取消或已结束，不能重复操作。", "取消会议",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = AppMessageBox.Show(Window.GetWindow(this),
            "确定取消会议“" + SelectedMeeting.Title + "”吗？",
            "取消会议", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The end message goes to every device currently marked online, before the local state
        // changes.
        foreach (var x in LanNetworkService.Instance.Devices.Where(x => x.IsOnline))
        {
            LanNetworkService.Instance.SendMeetingEnd(x, SelectedMeeting.Id);
        }

        SelectedMeeting.State = "已取消";
        AppDataService.Instance.SaveMeetings();
        ClientDiagnostics.Log("info", "[会议] 取消会议: " + SelectedMeeting.Title);
        // Also notifies other MeetingsChanged listeners. While this view is subscribed, that event
        // runs RefreshList as well, so the list rebuilds twice.
        AppDataService.Instance.RaiseMeetingsChanged();
        RefreshList();
    }

    private string _searchKeyword = "";
    /// <summary>
    /// "全部" matches no case in RefreshList's switch, so no state filter is applied.
    /// </summary>
    private string _stateFilter = "全部";

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchKeyword = SearchBox?.Text.Trim() ?? "";
        RefreshList();
    }

    private void StateFilter_Checked(object sender, RoutedEventArgs e)
    {
        // The filter value is the radio button's content text. It filters only when it equals one
        // of the four state strings; any other text shows all states. A missing ListBox means XAML
        // is still loading, and the constructor's RefreshList applies the stored value.
        if (sender is RadioButton rb) _stateFilter = (rb.Content?.ToString()) ?? "全部";
        if (ListBox == null) return;
        RefreshList();
    }

    /// <summary>
    /// An item stays in the list if the keyword is empty or appears case-insensitively in Title or
    /// Host. It must also match the state filter.
    /// </summary>
    private void RefreshList()
    {
        var filtered = new System.Collections.Generic.List<MeetingItem>();
        foreach (var m in Meetings)
        {
            if (!string.IsNullOrEmpty(_searchKeyword) &&
                !m.Title.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase) &&
                !m.Host.Contains(_searchKeyword, StringComparison.OrdinalIgnoreCase))
                continue;

            switch (_stateFilter)
            {
                case "即将开始": if (m.State != "即将开始") continue; break;
                case "进行中": if (m.State != "进行中") continue; break;
                case "已结束": if (m.State != "已结束") continue; break;
                case "已取消": if (m.State != "已取消") continue; break;
            }

            filtered.Add(m);
        }

        // A new collection is built on each call, so the ListBox loses its own selection, and the
        // code below sets it again.
        var source = new ObservableCollection<MeetingItem>(filtered.OrderByDescending(m => m.CreatedAt));
        ListBox.ItemsSource = source;
        EmptyHint.Visibility = source.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Keeps the current selection when it is still visible. Otherwise it picks the first
        // visible item, or null for an empty result, which also shows EmptyHint.
        if (SelectedMeeting != null && source.Contains(SelectedMeeting))
        {
            ListBox.SelectedItem = SelectedMeeting;
        }
        else
        {
            SelectedMeeting = source.FirstOrDefault();
            if (SelectedMeeting != null) ListBox.SelectedItem = SelectedMeeting;
        }

        SelectedMeeting?.NotifyDisplayState();
        UpdateEndButton();
        UpdateJoinButton();
    }

    /// <summary>
    /// Precedence is ended or cancelled, then a room already open, then missing join permission,
    /// then enabled. With no selection, the button keeps whatever it showed last.
    /// </summary>
    private void UpdateJoinButton()
    {
        if (BtnJoinMeeting == null || BtnJoinMeetingText == null) return;
        var m = SelectedMeeting;
        if (m == null) return;

        if (m.State == "已结束" || m.State == "已取消")
        {
            BtnJoinMeetingText.Text = m.State;
            BtnJoinMeeting.IsEnabled = false;
            BtnJoinMeeting.ToolTip = "该会议已结束，无法加入";
            return;
        }

        var alreadyOpen = Application.Current?.Windows.OfType<MeetingRoomWindow>()
            .Any(w => w.MeetingId == m.Id) ?? false;
        if (alreadyOpen)
        {
            BtnJoinMeetingText.Text = "已在会议中";
            BtnJoinMeeting.IsEnabled = false;
            BtnJoinMeeting.ToolTip = "该会议已在会议室中";
            return;
        }

        if (!PermissionService.IsAdmin && !PermissionService.Current.CanJoinMeetings)
        {
            BtnJoinMeetingText.Text = "无加入权限";
            BtnJoinMeeting.IsEnabled = false;
            BtnJoinMeeting.ToolTip = "未获得加入会议的权限，请联系管理员授权";
            return;
        }

        BtnJoinMeetingText.Text = "加入会议";
        BtnJoinMeeting.IsEnabled = true;
        BtnJoinMeeting.ToolTip = "加入会议";
    }

    private void UpdateEndButton()
    {
        if (BtnEndMeeting == null) return;

        // Visible only to the host or an admin, and only while the meeting is neither ended nor
        // cancelled.
        var canCancel = SelectedMeeting != null
            && (IsMeetingHost() || PermissionService.IsAdmin)
            && SelectedMeeting.State != "已结束"
            && SelectedMeeting.State != "已取消";
        BtnEndMeeting.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a MeetingItem, such as the cleared selection after ItemsSource
        // is replaced, leaves SelectedMeeting unchanged.
        if (ListBox.SelectedItem is MeetingItem m)
        {
            SelectedMeeting = m;
        }
        UpdateEndButton();
        UpdateJoinButton();
    }

    /// <summary>
    /// Removes the invite and accept handlers; the Loaded handler adds them again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        LanNetworkService.Instance.MeetingInviteReceived -= OnMeetingInvite;
        LanNetworkService.Instance.MeetingAccepted -= OnMeetingAccepted;
    }
}
