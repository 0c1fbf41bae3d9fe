/*
 * Main shell window: a left navigation bar whose buttons map to page tags, a content host that
 * receives a view per tag, and a debounced global search popup over share links, the shared
 * folder, people, projects and conversations. It also controls the app's lifetime. Closing hides
 * the window to the tray unless an exit flag has been set, and new messages trigger a sound, a
 * balloon, a flashing nav icon and a flashing title. License state toggles a lock overlay. Share
 * links that arrive before login are queued, and OnLoginCompleted drains that queue after it loads
 * the user, applies role visibility and starts the sync and LAN services. Service events for
 * health, route changes and sync status are marshalled onto the dispatcher before they touch any
 * controls.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanCollab.Desktop.Views;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Button currently marked as selected. Its Tag holds "Selected" while it is current, so its
    /// real page tag must be read from _navTags.
    /// </summary>
    private Button? _currentNavButton;
    /// <summary>
    /// Each nav button's original Tag string, captured once in the constructor before SelectNav
    /// starts overwriting Tag values. Buttons without a string Tag never appear here and cannot be
    /// reached by tag.
    /// </summary>
    private readonly Dictionary<Button, string> _navTags = new();
    /// <summary>
    /// Bound as the search list's ItemsSource. DoSearch clears and refills it, so it only ever
    /// shows results for the latest keyword.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<SearchItem> _searchResults = new();
    /// <summary>
    /// One-shot 250 ms timer that is restarted on every keystroke, so a search runs only after
    /// typing pauses. Its Elapsed event fires off the UI thread, which is why the handler goes
    /// through the dispatcher.
    /// </summary>
    private readonly System.Timers.Timer _searchDebounce;
    /// <summary>
    /// Reused by ShowPage's default branch so the file-share page keeps its state across
    /// navigation. It is also the view that the share-link handlers ask to locate a relative path.
    /// </summary>
    private LanCollab.Desktop.Views.FileShareView? _currentFileShareView;
    private readonly TrayIconService _tray;
    /// <summary>
    /// While false, OnClosing cancels the close and hides to the tray. It is set by RequestExit,
    /// AllowExit and the session-ending handler.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Makes the tray hint balloon appear only the first time the window is hidden during this
    /// window's lifetime.
    /// </summary>
    private bool _trayHintShown;
    /// <summary>
    /// Registered as a dependency property so XAML can bind or style against it. It defaults to
    /// false.
    /// </summary>
    public static readonly System.Windows.DependencyProperty IsNavExpandedProperty =
        System.Windows.DependencyProperty.Register(nameof(IsNavExpanded), typeof(bool), typeof(MainWindow),
            new System.Windows.PropertyMetadata(false));

    public bool IsNavExpanded
    {
        get => (bool)GetValue(IsNavExpandedProperty);
        set => SetValue(IsNavExpandedProperty, value);
    }

    public MainWindow()
    {
        InitializeComponent();
        WindowDragHelper.Attach(this);
        // The tray is created before any handlers that use it: OnClosing, route-change balloons
        // and NotifyNewMessage all call _tray.
        _tray = new TrayIconService();
        _tray.RestoreRequested += () => RestoreFromTray();
        _tray.ExitRequested += () => RequestExit();
        // During Windows logoff or shutdown the close must not be turned into a hide, so the exit
        // flag is set before the session ends.
        Application.Current.SessionEnding += (_, _) => _allowExit = true;
        SearchResultList.ItemsSource = _searchResults;
        // Runs before login as well. With no current user the header falls back to the machine
        // name. OnLoginCompleted calls this again later.
        LoadCurrentUserInfo();
        // HealthChanged may be raised on a worker thread. Invoke blocks that thread until the
        // status controls have been updated on the UI thread.
        NorvalorApiClient.Instance.HealthChanged += () =>
            Dispatcher.Invoke(() => UpdateNetStatus());
        // The route message is logged right away on the raising thread. The balloon and status
        // refresh are queued to the UI thread, and any exception is swallowed so it does not
        // propagate back into the API client.
        NorvalorApiClient.Instance.RouteChanged += msg =>
        {
            try
            {
                LanCollab.Desktop.Services.ClientDiagnostics.Log("INFO", "[网络路由] " + msg);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _tray.ShowBalloon("网络通道切换", msg, 4000);
                    UpdateNetStatus();
                }));
            }
            catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }
        };
        // Paints the connection status once, before any health event has arrived.
        UpdateNetStatus();

        ClientSyncService.Instance.SyncStatusChanged += (ok, msg) =>
            Dispatcher.BeginInvoke(new Action(() => UpdateSyncStatus(ok, msg)));

        // With AutoReset false, each Start produces exactly one Elapsed. Stop followed by Start
        // therefore pushes the search back by a full 250 ms.
        _searchDebounce = new System.Timers.Timer(250) { AutoReset = false };
        _searchDebounce.Elapsed += (_, _) => Dispatcher.BeginInvoke(new Action(() => DoSearch(SearchBox.Text)));

        // 消息闪烁：标题栏
        _titleFlashTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Alternates between the two titles every second until the window is activated.
        _titleFlashTimer.Tick += (_, _) =>
        {
            _titleFlashOn = !_titleFlashOn;
            Title = _titleFlashOn ? "企点协同（新消息）" : "企点协同";
        };
        // 消息闪烁：导航栏图标
        _navFlashTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(0.6)
        };
        // Alternates the icon's opacity between 0.2 and 1.0 every 0.6 s. The null check covers the
        // named element being absent.
        _navFlashTimer.Tick += (_, _) =>
        {
            if (NavMessageIconHost == null) return;
            _navFlashOn = !_navFlashOn;
            NavMessageIconHost.Opacity = _navFlashOn ? 0.2 : 1.0;
        };
        // 窗口获得焦点时停止标题闪烁
        Activated += (_, _) =>
        {
            // Any activation ends both flashes and restores the plain title, whether or not a
            // message was actually read.
            _titleFlashTimer.Stop();
            Title = "企点协同";
            StopNavFlash();
        };

        // Tags must be captured first, because ApplyRolePermissions and SelectNav below both look
        // buttons up in _navTags.
        foreach (var child in NavButtons.Children)
        {
            if (child is Button btn && btn.Tag is string tag)
                _navTags[btn] = tag;
        }

        // Visibility has to be applied before choosing the start page so the loops below can skip
        // buttons hidden by role.
        ApplyRolePermissions();

        // The start page is FileShare if its button is visible, otherwise Dashboard. If neither is
        // visible, SelectNav is not called here.
        var navSelected = false;
        foreach (var child in NavButtons.Children)
        {
            if (child is Button btn && btn.Visibility == Visibility.Visible && _navTags.TryGetValue(btn, out var tag) && tag == "FileShare")
            {
                SelectNav(btn);
                navSelected = true;
                break;
            }
        }
        // 若文件共享不可见，则选控制台
        if (!navSelected)
        {
            foreach (var child in NavButtons.Children)
            {
                if (child is Button btn && btn.Visibility == Visibility.Visible && _navTags.TryGetValue(btn, out var tag) && tag == "Dashboard")
                {
                    SelectNav(btn);
                    break;
                }
            }
        }

        // LicenseInvalid may be raised from any thread, so the gate is re-evaluated on the
        // dispatcher.
        LanCollab.Desktop.Services.PcLicenseService.Instance.LicenseInvalid += _ =>
        {
            Dispatcher.BeginInvoke(ApplyLicenseGate);
        };
        // Evaluates the license lock once at startup.
        ApplyLicenseGate();
    }

    public void RestoreFromTray()
    {
        // Show undoes the Hide performed in OnClosing. A minimized window is restored to Normal
        // before it is activated.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void RequestExit()
    {
        // The flag must be set before Close, otherwise OnClosing cancels the close and only hides
        // the window.
        _allowExit = true;
        Close();
    }

    public void AllowExit() => _allowExit = true;

    /// <summary>
    /// Closing without the exit flag only hides the window, so timers, tray and services keep
    /// running. OnClosed is reached only after RequestExit, AllowExit or session end.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowExit)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray.ShowBalloon("企点协同仍在运行", "已最小化到系统托盘。点击托盘图标可恢复窗口，右键托盘图标可退出程序。", 2000);
            }
            return;
        }
        base.OnClosing(e);
    }

    private void NavIcon_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn) SelectNav(btn);
    }

    public void Navigate(string tag)
    {
        // If no button has this tag, FirstOrDefault returns a default pair whose Key is null. The
        // page is then shown directly, with no nav button highlighted.
        var btn = _navTags.FirstOrDefault(kv => kv.Value == tag).Key;
        if (btn != null) SelectNav(btn);
        else ShowPage(tag);
    }

    private void SelectNav(Button btn)
    {
        // Restores the previous button's real tag from _navTags before the new button takes the
        // "Selected" marker, so only one button carries it at a time.
        if (_currentNavButton != null && _navTags.ContainsKey(_currentNavButton))
            _currentNavButton.Tag = _navTags[_currentNavButton];
        _currentNavButton = btn;
        btn.Tag = "Selected";
        var tag = _navTags.TryGetValue(btn, out var t) ? t : "";
        // Opening the message page clears the nav-icon flash.
        if (tag == "Message") StopNavFlash();
        ShowPage(tag);
    }

    // 导航栏消息图标闪烁
    private readonly System.Windows.Threading.DispatcherTimer? _navFlashTimer;
    private bool _navFlashOn;
    private readonly System.Windows.Threading.DispatcherTimer? _titleFlashTimer;
    private bool _titleFlashOn;

    private void StartNavFlash()
    {
        // Queued on the dispatcher, and the current page is checked when the work runs. If the
        // message page was opened in the meantime, no flash starts.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (NavMessageIconHost == null) return;
            // 当前页面已是消息界面则不闪烁
            if (ContentHost?.Content is LanCollab.Desktop.Views.MessageView) return;
            _navFlashOn = true;
            NavMessageIconHost.Opacity = 0.2;
            _navFlashTimer?.Start();
        }));
    }

    private void StopNavFlash()
    {
        // Opacity is reset explicitly because the timer may have stopped while the icon was
        // dimmed.
        _navFlashTimer?.Stop();
        if (NavMessageIconHost != null) NavMessageIconHost.Opacity = 1.0;
    }

    public bool IsCurrentPageMessageView() => ContentHost?.Content is LanCollab.Desktop.Views.MessageView;

    public void NotifyNewMessage(string sender, string preview)
    {
        // The sound is played on the caller's thread. The notification entry is added through the
        // dispatcher, and its last argument is the page tag used when it is clicked.
        LanCollab.Desktop.Services.NotificationSoundService.Play();
        // 控制台的通知列表，点击跳到消息页
        Dispatcher.BeginInvoke(new Action(() => NotificationService.Instance.Add(sender, preview, "\uE8BD", "Message")));

        // 托盘气泡（窗口最小化后仍可见）
        try { _tray.ShowBalloon(sender, preview, 3000); }
        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }

        // 导航栏图标闪烁（不在消息页面时）
        if (ContentHost?.Content is not LanCollab.Desktop.Views.MessageView)
            StartNavFlash();

        // 窗口不在前台时标题栏闪烁
        if (!IsActive && ContentHost?.Content is not LanCollab.Desktop.Views.MessageView)
        {
            // Whether the window is active is checked again when the queued work runs, so a window
            // activated in between does not start flashing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsActive) return;
                _titleFlashOn = true;
                Title = "企点协同（新消息）";
                _titleFlashTimer?.Start();
            }));
        }
    }

    private void ShowPage(string tag)
    {
        // 非管理员且无对应权限时，回退到控制台
        var currentPerms = LanCollab.Desktop.Services.PermissionService.Current;
        // Same rule as ApplyRolePermissions. A non-admin without any of the three configuration
        // rights is sent to Dashboard instead of Settings, and without CanManagePeople is sent to
        // Dashboard instead of People. Page titles then follow the substituted tag.
        if (!IsAdmin && tag == "Settings"
            && !currentPerms.CanManageSharedDisks
            && !currentPerms.CanChangeHostSettings
            && !currentPerms.CanManageGlobalSettings)
            tag = "Dashboard";
        if (!IsAdmin && tag == "People" && !currentPerms.CanManagePeople)
            tag = "Dashboard";

        // Every tag except the default branch builds a fresh view, so those pages lose their state
        // on each visit. Any unrecognised tag lands in the default branch and shows the file-share
        // view.
        UserControl view = tag switch
        {
            "People"       => new PeopleView(),
            "Customers"    => new CustomerView(),
            "Project"      => new ProjectView(),
            "SharedDevices" => new SharedDevicesView(),
            "HR"           => new HRView(),
            "Meeting"      => new MeetingView(),
            "Message"      => new MessageView(),
            "Settings"     => new SettingsView(),
            "Dashboard"    => new DashboardView(),
            "Phone"        => new BindPhoneView(),
            _              => _currentFileShareView ?? new FileShareView()
        };
        // The view is cached only when the tag is exactly "FileShare". Another unknown tag can
        // show a new file-share view without caching it.
        if (tag == "FileShare" && view is LanCollab.Desktop.Views.FileShareView fsv)
            _currentFileShareView = fsv;
        // The Phone page clears the "Selected" marker from the highlighted button, so no button
        // looks selected even though _currentNavButton still refers to it.
        if (tag == "Phone" && _currentNavButton != null && _navTags.ContainsKey(_currentNavButton))
            _currentNavButton.Tag = _navTags[_currentNavButton];

        ContentHost.Content = view;
        PageTitle.Text = tag switch
        {
            "People" => "人员管理", "Customers" => "客户信息", "Project" => "项目管理",
            "SharedDevices" => "共享设备",
            "HR" => "行政人事", "Meeting" => "智能会议", "Message" => "我的同事",
            "Settings" => "系统设置", "Dashboard" => "控制台", "Phone" => "我的手机", _ => "文件共享"
        };
        PageSubtitle.Text = tag switch
        {
            "People"   => "管理局域网内成员与权限",
            "Customers" => "客户/外部人员联系方式，与手机端同步",
            "Project"  => "项目进度与任务协作",
            "SharedDevices" => "管理局域网内已添加的打印机、主机等设备",
            "HR"       => "凭证审核与考勤管理",
            "Meeting"  => "智能会议与屏幕共享",
            "Message"  => "局域网在线同事与即时沟通",
            "Settings" => "系统与网络设置",
            "Dashboard" => "统一管理项目、设备与远程协同",
            "Phone"     => "手机扫码绑定本电脑，支持文件互传与远程关机",
            _          => "文件共享与同步"
        };
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the 250 ms countdown from zero on every change.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter skips the debounce: it cancels any pending timer, searches synchronously and
            // opens the first result if there is one.
            _searchDebounce.Stop();
            DoSearch(SearchBox.Text);
            if (_searchResults.Count > 0) OpenSearchItem(_searchResults[0]);
        }
        else if (e.Key == Key.Escape)
            SearchPopup.IsOpen = false;
    }

    private void DoSearch(string? keyword)
    {
        // Results are cleared first, so an empty or whitespace keyword closes the popup with an
        // empty list.
        _searchResults.Clear();
        var kw = keyword?.Trim() ?? "";
        if (kw.Length < 1) { SearchPopup.IsOpen = false; return; }

        // 粘贴了分享链接 → 优先解析并直接定位文件
        if (LanCollab.Desktop.Services.FileShareService.TryParseShareUrl(kw, out var shareRel))
        {
            // Keeps only the part after the last slash. For example, "docs/a/report.pdf" gives
            // "report.pdf", and a path with no slash is used whole.
            var fileName = shareRel.Contains('/') ? shareRel.Substring(shareRel.LastIndexOf('/') + 1) : shareRel;
            _searchResults.Add(new SearchItem
            {
                Icon = "\uE71D", // Link icon
                Title = fileName,
                Subtitle = "🔗 分享链接 · 打开文件位置",
                TargetTag = "ShareLink",
                Payload = shareRel
            });
            // A parsed share link is the only result; the local searches below are skipped.
            SearchPopup.IsOpen = true;
            return;
        }

        // 粘贴了短链码
        if (LanCollab.Desktop.Services.FileShareService.TryParseShortShareCode(kw, out var shortCode))
        {
            // A short share code likewise returns a single result. Its payload is resolved through
            // the server only when the item is opened.
            _searchResults.Add(new SearchItem
            {
                Icon = "\uE71D",
                Title = "分享链接（短链）",
                Subtitle = "🔗 解析短链并打开文件位置",
                TargetTag = "ShareCode",
                Payload = shortCode
            });
            SearchPopup.IsOpen = true;
            return;
        }

        try
        {
            // Only the top level of the shared root is searched, with at most 8 files and 5
            // folders. File-system errors are swallowed so the people, project and conversation
            // searches below still run.
            var root = LanCollab.Desktop.Services.FileShareService.Instance.SharedRoot;
            if (Directory.Exists(root))
            {
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly).Where(
                    p => Path.GetFileName(p).Contains(kw, StringComparison.OrdinalIgnoreCase)).Take(8))
                    _searchResults.Add(new SearchItem
                        { Icon = "\uE8A5", Title = Path.GetFileName(f), Subtitle = $"文件 · {LanCollab.Desktop.Services.FileShareService.FormatSize(new FileInfo(f).Length)}", TargetTag = "FileShare" });
                foreach (var d in Directory.EnumerateDirectories(root).Where(
                    p => Path.GetFileName(p).Contains(kw, StringComparison.OrdinalIgnoreCase)).Take(5))
                    _searchResults.Add(new SearchItem
                        { Icon = "\uE8B7", Title = Path.GetFileName(d), Subtitle = "文件夹 · 共享目录", TargetTag = "FileShare" });
            }
        }
        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }

        // People match on name or account, case-insensitively. Projects and conversations match on
        // name only. Each category is capped at 5, so a full result list holds at most 28 items.
        foreach (var p in AppDataService.Instance.People.Where(p => p.Name.Contains(kw, StringComparison.OrdinalIgnoreCase) || p.Account.Contains(kw, StringComparison.OrdinalIgnoreCase)).Take(5))
            _searchResults.Add(new SearchItem { Icon = "\uE77B", Title = p.Name, Subtitle = "成员 · " + p.Department, TargetTag = "People" });
        foreach (var pr in AppDataService.Instance.Projects.Where(pr => pr.Name.Contains(kw, StringComparison.OrdinalIgnoreCase)).Take(5))
            _searchResults.Add(new SearchItem { Icon = "\uE9D2", Title = pr.Name, Subtitle = $"项目 · 进度 {pr.Progress}%", TargetTag = "Project" });
        foreach (var c in AppDataService.Instance.Conversations.Where(c => c.Name.Contains(kw, StringComparison.OrdinalIgnoreCase)).Take(5))
            _searchResults.Add(new SearchItem { Icon = "\uE8BD", Title = c.Name, Subtitle = "会话 · " + c.LastMsg, TargetTag = "Message" });

        // The popup stays closed when nothing matched.
        SearchPopup.IsOpen = _searchResults.Count > 0;
    }

    private void SearchResultList_Click(object sender, MouseButtonEventArgs e)
    {
        if (SearchResultList.SelectedItem is SearchItem item) OpenSearchItem(item);
    }

    private void OpenSearchItem(SearchItem item)
    {
        // Clearing the text raises TextChanged, which restarts the debounce. The delayed DoSearch
        // then sees an empty keyword and keeps the popup closed.
        SearchPopup.IsOpen = false;
        SearchBox.Text = "";
        // 搜索结果中的分享链接 → 跳转并定位文件
        if (item.TargetTag == "ShareLink" && item.Payload is string rel)
        {
            // Navigation to FileShare normally sets _currentFileShareView through ShowPage. The
            // null check inside the queued work covers it still being unset.
            Navigate("FileShare");
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (_currentFileShareView == null)
                {
                    _currentFileShareView = new LanCollab.Desktop.Views.FileShareView();
                    ContentHost.Content = _currentFileShareView;
                }
                await _currentFileShareView.LocateByRelativePathAsync(rel);
            }));
            return;
        }
        if (item.TargetTag == "ShareCode" && item.Payload is string code)
        {
            // Short codes need a server lookup, so resolving and locating run asynchronously on
            // the dispatcher.
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                await LocateShareCodeByCodeAsync(code);
            }));
            return;
        }
        // File and folder results carry the tag "FileShare", so they only open the file-share
        // page, not the specific item.
        Navigate(item.TargetTag);
    }

    /// <summary>
    /// 外部（单实例协议转发）传入的分享链接处理。code 已由调用方从 norvalor:// 链接中解析出来。
    /// 未登录时排队等登录完成后处理。
    /// </summary>
    public void HandleShareCode(string code)
    {
        // Blank codes are ignored. Without a logged-in user the code waits in _pendingShareCodes
        // for OnLoginCompleted.
        if (string.IsNullOrWhiteSpace(code)) return;
        if (LanCollab.Desktop.Services.AuthService.Instance.CurrentUser == null)
        {
            _pendingShareCodes.Enqueue(code);
            return;
        }
        // BeginInvoke lets external callers on other threads hand work to the UI thread.
        Dispatcher.BeginInvoke(new Func<Task>(async () => await LocateShareCodeByCodeAsync(code)));
    }

    /// <summary>外部传入的「相对路径分享链接」处理。</summary>
    public void HandleShareRelPath(string? rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return;
        if (LanCollab.Desktop.Services.AuthService.Instance.CurrentUser == null)
        {
            // The "rel:" prefix marks path entries in the same queue as raw codes.
            // OnLoginCompleted strips its 4 characters back off.
            _pendingShareCodes.Enqueue("rel:" + rel);
            return;
        }
        Dispatcher.BeginInvoke(new Func<Task>(async () => await OpenFileShareAndLocateAsync(rel)));
    }

    /// <summary>
    /// 短链 code → 解析为相对路径 → 导航文件管理并定位。
    /// </summary>
    private async Task LocateShareCodeByCodeAsync(string code)
    {
        try
        {
            // The window is brought forward first so the message box below has a visible owner.
            ShowAndActivateWindow();
            var rec = await NorvalorApiClient.Instance.Files.ResolveShareAsync(code);
            // A null record means the server could not resolve the code. The user gets an
            // informational box and nothing is navigated.
            if (rec == null)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show(this,
                    "无法定位该分享链接：\n\n① 链接已过期，或分享的文件已被删除/移动\n② 链接由另一台主机（或云端）生成，当前客户端连接的不是那台设备\n\n请在浏览器中直接打开该链接下载，或让分享者重新分享。",
                    "打开分享链接", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A resolved code continues through the same path-based locating used for direct
            // relative-path links.
            await OpenFileShareAndLocateAsync(rec.Path);
        }
        catch (Exception ex)
        {
            LanCollab.Desktop.Services.ClientDiagnostics.Log("error", "[分享短链定位] " + ex.Message);
            NORVALOR.Shared.Controls.AppMessageBox.Show(this,
                "定位失败：" + ex.Message, "打开分享链接", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task OpenFileShareAndLocateAsync(string rel)
    {
        try
        {
            ShowAndActivateWindow();
            // Navigate is synchronous, so the cached view normally exists by the next line. The
            // fallback creates it and places it directly in the content host.
            Navigate("FileShare");
            if (_currentFileShareView == null)
            {
                _currentFileShareView = new LanCollab.Desktop.Views.FileShareView();
                ContentHost.Content = _currentFileShareView;
            }
            await _currentFileShareView.LocateByRelativePathAsync(rel);
        }
        catch (Exception ex)
        {
            LanCollab.Desktop.Services.ClientDiagnostics.Log("error", "[分享定位] " + ex.Message);
            NORVALOR.Shared.Controls.AppMessageBox.Show(this,
                "定位失败：" + ex.Message, "打开分享链接", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ShowAndActivateWindow()
    {
        try
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Setting Topmost on and then off lifts the window above others without leaving it
            // pinned on top.
            Topmost = true; Topmost = false;
        }
        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }
    }

    /// <summary>
    /// Entries are raw short codes or "rel:" plus a relative path, handled in arrival order after
    /// login.
    /// </summary>
    private readonly System.Collections.Generic.Queue<string> _pendingShareCodes = new();

    private void LoadCurrentUserInfo()
    {
        // Without a user the name falls back to the machine name and the account to an empty
        // string.
        var user = AuthService.Instance.CurrentUser;
        var name = user?.Name ?? Environment.MachineName;
        var account = user?.Account ?? "";
        // Looks for a person matching the account or the name, first in the app's people list and
        // then in the demo data.
        var match = AppDataService.Instance.People.FirstOrDefault(p =>
                        string.Equals(p.Account, account, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? Models.DemoData.People.FirstOrDefault(p =>
                        string.Equals(p.Account, account, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        // Uses the person's AvatarText when the match has an Avatar, otherwise the first character
        // of the name, otherwise "U". For example, an unmatched user "Alice" shows "A".
        var avatarText = !string.IsNullOrEmpty(match?.Avatar)
            ? match.AvatarText
            : (!string.IsNullOrEmpty(name) ? name.Substring(0, Math.Min(1, name.Length)) : "U");
        // 优先用「标准头像」下载缓存（手机/电脑统一来源），否则回退旧版按账号缓存
        System.Windows.Media.ImageSource? imgSrc = null;
        // The avatar service cache is tried first. Any exception there falls through to the
        // per-account file path.
        try { imgSrc = LanCollab.Desktop.Services.AvatarService.Instance.GetLocalImage(match); } catch { }
        if (imgSrc == null)
        {
            var avatarPath = LanCollab.Desktop.Services.SettingsService.Instance.GetAvatarPath(account);
            if (System.IO.File.Exists(avatarPath))
            {
                try
                {
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole file during EndInit so the file is not held open.
                    // Freeze makes the image immutable and usable from other threads.
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(avatarPath);
                    bi.EndInit();
                    bi.Freeze();
                    imgSrc = bi;
                }
                catch { imgSrc = null; }
            }
        }
        if (imgSrc != null)
        {
            NavUserAvatarImage.Source = imgSrc;
            NavUserAvatarImage.Visibility = Visibility.Visible;
            NavUserAvatarText.Visibility = Visibility.Collapsed;
        }
        else
        {
            NavUserAvatarImage.Source = null;
            NavUserAvatarImage.Visibility = Visibility.Collapsed;
            NavUserAvatarText.Visibility = Visibility.Visible;
            NavUserAvatarText.Text = avatarText;
            // 有云端头像但本地无缓存 → 后台预取
            if (match?.HasImageAvatar == true)
                _ = PrefetchMyAvatarAsync(match);
        }
        NavUserNameText.Text = name;
        NavUserDeptText.Text = match?.Department ?? "未分配部门";
        NavUserPositionText.Text = match?.Position ?? "成员";
    }

    private async Task PrefetchMyAvatarAsync(LanCollab.Desktop.Models.PersonItem p)
    {
        // On a successful download the header is rebuilt on the UI thread so the new cached image
        // is picked up.
        if (await LanCollab.Desktop.Services.AvatarService.Instance.DownloadAsync(p))
            Dispatcher.Invoke(LoadCurrentUserInfo);
    }

    // ---------- 角色与权限（优先与主机同步的 PermissionService） ----------

    private bool IsAdmin => LanCollab.Desktop.Services.PermissionService.IsAdmin;

    /// <summary>根据角色权限收起/显示一级菜单。</summary>
    private void ApplyRolePermissions()
    {
        // People is shown to admins or holders of CanManagePeople, and Settings to admins or
        // holders of any configuration right. Every other tagged button is made visible, so
        // rerunning this after a role change re-shows them.
        var p = LanCollab.Desktop.Services.PermissionService.Current;

        foreach (var child in NavButtons.Children)
        {
            if (child is not Button btn || !_navTags.TryGetValue(btn, out var tag)) continue;
            switch (tag)
            {
                case "People":
                    btn.Visibility = IsAdmin || p.CanManagePeople ? Visibility.Visible : Visibility.Collapsed;
                    break;
                // 管理员或拥有任一配置权限时显示「设置」入口
                case "Settings":
                    btn.Visibility = IsAdmin || p.CanManageSharedDisks || p.CanChangeHostSettings || p.CanManageGlobalSettings
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    break;
                default:
                    btn.Visibility = Visibility.Visible;
                    break;
            }
        }
    }

    private void UpdateSyncStatus(bool ok, string message)
    {
        // The badge is shown on the first status report. The full message goes into the tooltip in
        // both outcomes.
        SyncStatusBadge.Visibility = Visibility.Visible;
        if (ok)
        {
            SyncDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22C55E")!);
            SyncStatusText.Text = "数据已同步";
            SyncStatusBadge.ToolTip = message;
        }
        else
        {
            SyncDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")!);
            SyncStatusText.Text = "同步失败";
            SyncStatusBadge.ToolTip = message;
        }
    }

    /// <summary>打开环境诊断窗口。</summary>
    private void EnvironmentCheckButton_Click(object sender, RoutedEventArgs e)
    {
        // Modal dialog with this window as owner.
        var win = new Views.EnvironmentCheckWindow { Owner = this };
        win.ShowDialog();
    }

    private void UserProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (UserProfileButton.ContextMenu != null)
        {
            // A left click opens the context menu above the profile button, rather than waiting
            // for a right click.
            UserProfileButton.ContextMenu.PlacementTarget = UserProfileButton;
            UserProfileButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            UserProfileButton.ContextMenu.IsOpen = true;
        }
    }

    private async void ChangeAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择头像",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif",
            Multiselect = false
        };
        if (dlg.ShowDialog() != true) return;

        var user = AuthService.Instance.CurrentUser;
        var account = user?.Account ?? "";
        // Saving needs a logged-in account. Unlike LoadCurrentUserInfo, the person is then matched
        // by account only, not by name.
        if (string.IsNullOrWhiteSpace(account))
        {
            NORVALOR.Shared.Controls.AppMessageBox.Show("当前未登录账号，无法保存头像。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var person = AppDataService.Instance.People.FirstOrDefault(p =>
            string.Equals(p.Account, account, StringComparison.OrdinalIgnoreCase));
        if (person == null)
        {
            NORVALOR.Shared.Controls.AppMessageBox.Show("人员表中未找到当前账号，无法更新头像。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The avatar service uploads the chosen file for this person. The header is reloaded
            // afterwards whether the upload succeeded or not.
            var (ok, err, _) = await LanCollab.Desktop.Services.AvatarService.Instance.UploadAsync(person, dlg.FileName);
            if (!ok)
                NORVALOR.Shared.Controls.AppMessageBox.Show("头像同步失败：" + err, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
            {
                LanCollab.Desktop.Services.ClientDiagnostics.Log("info", "[主界面] 头像已更新: " + account);
                NORVALOR.Shared.Controls.AppMessageBox.Show("头像已更新，将自动同步到手机端与其他电脑。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            LoadCurrentUserInfo();
        }
        catch (Exception ex)
        {
            LanCollab.Desktop.Services.ClientDiagnostics.Log("error", "[主界面] 头像更新失败: " + ex.Message);
            NORVALOR.Shared.Controls.AppMessageBox.Show("头像更新失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>登录完成后由 App 调用：刷新用户信息、权限、协同服务。</summary>
    public void OnLoginCompleted()
    {
        // Order matters: user info, then role visibility, then services, log uploader and license
        // gate. Pending share links are handled last, once the user and permissions are in place.
        LoadCurrentUserInfo();
        ApplyRolePermissions();
        StartCollaborationServices();
        LanCollab.Desktop.Services.LogAutoUploader.Start();
        ApplyLicenseGate();

        // 登录前积压的分享链接，登录完成后依次打开
        while (_pendingShareCodes.Count > 0)
        {
            // Each pending item is queued separately on the dispatcher, so they run after this
            // method returns and in queue order.
            var pending = _pendingShareCodes.Dequeue();
            if (pending.StartsWith("rel:", StringComparison.Ordinal))
            {
                var rel = pending.Substring(4);
                Dispatcher.BeginInvoke(new Func<Task>(async () => await OpenFileShareAndLocateAsync(rel)));
            }
            else
            {
                Dispatcher.BeginInvoke(new Func<Task>(async () => await LocateShareCodeByCodeAsync(pending)));
            }
        }
    }

    /// <summary>
    /// 客户端仅以局域网服务端地址为基准：只连接已保存的服务端地址，不参与发现。
    /// </summary>
    private async void StartCollaborationServices()
    {
        // The current user is read once. With no user, nothing is started.
        var user = AuthService.Instance.CurrentUser;
        if (user == null) return;

        var settings = SettingsService.Instance;
        var saved = settings.ServerAddress;
        // 数据同步的服务端是主机上的 AccountServerService（8123 端口）
        ClientSyncService.Instance.Start(NorvalorApiClient.ExtractHost(saved) + ":" + AccountServerService.DefaultPort,
            user.Account, user.Password, user.Role);

        // 主机服务端为唯一基准：先拉取主机端的全量数据（持久化在主机上），再订阅变更，
        // 这样账号/人员/设备等卡片永远以主机为准，不受客户端本机修改影响
        try
        {
            // The host's full data set is pulled before subscribing to pushes. A null result
            // leaves the local data unchanged.
            var remote = await NorvalorApiClient.Instance.GetDataAllAsync();
            if (remote != null)
                AppDataService.Instance.ApplyRemoteData(remote);
        }
        catch (Exception ex) { LogError($"拉取主机端数据失败：{ex}"); }

        // 订阅主机端数据推送（用户/人员等数据）
        try
        {
            // Push subscription uses the API client's base HTTP address. A failure is only written
            // to the log file.
            DataSyncClient.Instance.Start(NorvalorApiClient.Instance.BaseHttpUrl);
            AppDataService.Instance.InitRemotePush();
        }
        catch (Exception ex) { LogError($"订阅主机端数据推送失败：{ex}"); }

        // 拉取主机端共享盘/路径配置，写入本地 SettingsService
        try
        {
            var cfg = await NorvalorApiClient.Instance.GetShareConfigAsync();
            if (cfg?.Ok == true)
            {
                var s = SettingsService.Instance;
                // The host's list replaces the local one. Blank entries are skipped, and
                // case-insensitive duplicates keep the first, so "D:\Share" and "d:\share" yield
                // one entry.
                s.SharedDisks.Clear();
                foreach (var d in cfg.SharedDisks)
                    if (!string.IsNullOrWhiteSpace(d) && !s.SharedDisks.Contains(d, StringComparer.OrdinalIgnoreCase))
                        s.SharedDisks.Add(d);
                // Path settings are only overwritten when the host supplies a non-blank value.
                // Save then persists the combined settings.
                if (!string.IsNullOrWhiteSpace(cfg.ChatStorePath)) s.ChatStorePath = cfg.ChatStorePath;
                if (!string.IsNullOrWhiteSpace(cfg.ApprovalStorePath)) s.ApprovalStorePath = cfg.ApprovalStorePath;
                if (!string.IsNullOrWhiteSpace(cfg.OtherDataPath)) s.OtherDataPath = cfg.OtherDataPath;
                s.Save();
            }
        }
        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }

        // 局域网服务（仅当未运行时启动）
        try
        {
            // The LAN service starts only if it is not already running. The saved display name is
            // preferred, with the account's name as fallback.
            if (!LanNetworkService.Instance.IsRunning)
                LanNetworkService.Instance.Start(string.IsNullOrWhiteSpace(settings.DisplayName) ? user.Name : settings.DisplayName, user.Account);
        }
        catch (Exception ex) { LogError($"启动局域网协同服务失败：{ex}"); }
    }

    /// <summary>启动失败等信息写入日志，避免静默失败后难以诊断（吞掉 IO 异常）。</summary>
    private static void LogError(string message)
    {
        try
        {
            // Appends to one file per day, app-yyyy-MM-dd.txt, under the app data "logs" folder.
            // CreateDirectory does nothing if the folder already exists.
            var logDir = Path.Combine(SettingsService.Instance.AppDataFolder, "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, $"app-{DateTime.Now:yyyy-MM-dd}.txt"),
                $"[{DateTime.Now:HH:mm:ss}] [ERR] {message}{Environment.NewLine}");
        }
        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than Yes leaves the session untouched.
        if (NORVALOR.Shared.Controls.AppMessageBox.Show("确定要退出登录吗？", "退出登录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Services are stopped and the file token cleared before the user is removed. The log
        // upload is started and then the uploader is stopped.
        ClientSyncService.Instance.Stop();
        LanNetworkService.Instance.Stop();
        DataSyncClient.Instance.Stop();
        NorvalorApiClient.Instance.Files.SetAuthToken(null);
        LanCollab.Desktop.Services.LogAutoUploader.UploadAllAsync();   // 退出前尽量把本机日志发回主机
        LanCollab.Desktop.Services.LogAutoUploader.Stop();
        AuthService.Instance.CurrentUser = null;
        Hide();
        var login = new LoginWindow();
        // A successful login refreshes the header and role visibility. If the current page's
        // button is now hidden, it moves to Dashboard, then services restart and the window
        // reappears.
        if (login.ShowDialog() == true)
        {
            LoadCurrentUserInfo();
            ApplyRolePermissions();
            if (_currentNavButton != null && _currentNavButton.Visibility != Visibility.Visible)
                Navigate("Dashboard");
            StartCollaborationServices();
            Show();
        }
        else
        {
            // Cancelling login sets the exit flag first so the shutdown is not turned into a
            // hide-to-tray by OnClosing.
            AllowExit();
            System.Windows.Application.Current.Shutdown();
        }
    }

    private void UpdateNetStatus()
    {
        var c = NorvalorApiClient.Instance;
        if (c.IsHealthy)
        {
            NetDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
            // A healthy connection shows either the cloud label or the host and port the file
            // client is using.
            NetStatusText.Text = c.IsCloudFallback ? "已连接 · 云端" : $"已连接 · {c.Files.Host}:{c.Files.Port}";
        }
        else
        {
            NetDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 72, 77));
            NetStatusText.Text = "未连接";
        }
    }

    /// <summary>显示对话框遮罩。</summary>
    public void ShowOverlay()
    {
        // The null check lets this run before the named overlay exists.
        if (DialogOverlay != null) DialogOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>隐藏对话框遮罩。</summary>
    public void HideOverlay()
    {
        if (DialogOverlay != null) DialogOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>根据授权状态显示或隐藏锁定遮罩。</summary>
    public void ApplyLicenseGate()
    {
        var lic = LanCollab.Desktop.Services.PcLicenseService.Instance;
        // Without the lock overlay element there is nothing to toggle, so the license state is not
        // read further.
        if (LockedOverlay == null) return;
        if (lic.Locked)
        {
            if (LockedReasonText != null) LockedReasonText.Text = lic.StatusText;
            LockedOverlay.Visibility = Visibility.Visible;
            // When locked, the reason text is refreshed and the window is activated only if it is
            // already visible, so a hidden tray window stays hidden.
            if (IsVisible) Activate();
        }
        else
        {
            LockedOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void LockedOverlay_Activate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The license service's shared DialogOpen flag stops a second license dialog from
            // opening. It is reset in the finally block even if the dialog throws.
            if (LanCollab.Desktop.Services.PcLicenseService.Instance.DialogOpen) return;
            LanCollab.Desktop.Services.PcLicenseService.Instance.DialogOpen = true;
            try
            {
                var win = new Views.SettingsWindow("License") { Owner = this };
                win.ShowDialog();
                // The gate is re-evaluated once the dialog closes, so a successful activation
                // removes the overlay immediately.
                ApplyLicenseGate();
            }
            finally { LanCollab.Desktop.Services.PcLicenseService.Instance.DialogOpen = false; }
        }
        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Runs only after a real close. It disposes the debounce timer and tray icon and stops
        // health checks, sync and the LAN service.
        _searchDebounce?.Dispose();
        _tray?.Dispose();
        NorvalorApiClient.Instance.StopHealthCheck();
        ClientSyncService.Instance.Stop();
        LanNetworkService.Instance.Stop();
        base.OnClosed(e);
    }

    // —— 搜索 ——
    public class SearchItem { public string Icon { get; set; } = ""; public string Title { get; set; } = ""; public string Subtitle { get; set; } = ""; public string TargetTag { get; set; } = ""; public object? Payload { get; set; } }
}
