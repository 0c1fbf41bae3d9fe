/*
 * Main window of the host program, which also runs the host's background services. The constructor
 * loads the shared config, the local database and the activation state. It then starts the LAN
 * account and presence services, builds the pages and, if licensed, may start the AppServer.
 * ToggleServer is the one path that starts or stops the server, and it refuses to start without a
 * license, a valid share root and a valid port. Run time is kept as _baseTotalSeconds plus the
 * time since _sessionStart, and SaveUptime folds it into ConfigService.Current. License events and
 * server callbacks may arrive off the UI thread, so they go through Dispatcher, and closing the
 * window only hides it to the tray unless ExitApplication ran first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NORVALOR.Host.Server;
using NORVALOR.Host.Services;
using NORVALOR.Shared.Controls;
using TextInputWindow = LanCollab.Desktop.Views.TextInputWindow;

namespace NORVALOR.Host;

public partial class MainWindow
{
    private readonly AppServer _server;
    /// <summary>
    /// Ticks once a second to refresh the uptime and client-count cards; ToggleServer starts it and
    /// the stop and revoke paths stop it.
    /// </summary>
    private readonly DispatcherTimer _uptimeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DashboardView _dashboard;
    private readonly SettingsPage _settings;
    private readonly CloudPage _cloud;
    private readonly ActivationPage _activation;
    private readonly LogView _log;
    /// <summary>
    /// UTC start of the unsaved part of the current run, or null while stopped; SaveUptime moves it
    /// forward by each saved amount so seconds are never counted twice.
    /// </summary>
    private DateTime? _sessionStart;
    /// <summary>
    /// Seconds already saved to TotalRunSeconds; the total shown is this plus the time elapsed
    /// since _sessionStart.
    /// </summary>
    private long _baseTotalSeconds;
    private bool _userStoppedService;                 // 用户手动停止了服务，授权收回时不再自动拉起
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private bool _reallyExit;                         // true 才真退出；否则关窗隐藏到托盘常驻
    /// <summary>
    /// Makes the "still running" balloon appear only on the first hide in each process run.
    /// </summary>
    private bool _trayBalloonShown;
    /// <summary>
    /// Holds formatted lines logged before _log exists; locked because Log can be called from
    /// non-UI threads.
    /// </summary>
    private readonly List<string> _pendingLogs = new();

    public MainWindow()
    {
        InitializeComponent();

        // 首先加载配置，稍后其他页面读取共享磁盘时需要
        ConfigService.Current = ConfigService.Load();
        // Config must be in ConfigService.Current before HostDb, the server and the pages are
        // built, because they read it.
        var cfg = ConfigService.Current;

        // 初始化主机端本地持久库
        HostDb.Init(cfg.DataRoot);

        // 加载本地激活状态，并启动激活失效定时检查
        ActivationStore.Load();
        HostLicense.Start();

        // 订阅授权许可消息：经 BeginInvoke 切回 UI 线程后追加到日志窗口
        HostLicense.Log += msg => Dispatcher.BeginInvoke(() => Log(msg));
        // 订阅吊销回调：服务停止 + 报警 + 弹窗
        HostLicense.LicenseRevoked += OnHostLicenseRevoked;

        // 启动协同 P2P 服务和 LAN 账号认证服务（复用 NORVALOR.Shared）
        StartLanCollabServices();

        // 初始化服务器并其他页面（依赖 ConfigService.Current 的读取）
        _server = new AppServer();
        // Server messages may already arrive here while _log is still null; Log buffers them in
        // _pendingLogs.
        _server.Log += Log;
        _server.ShareConfigChanged += OnShareConfigChanged;

        _dashboard = new DashboardView();
        _settings = new SettingsPage(this);
        _cloud = new CloudPage(this);
        _activation = new ActivationPage();
        _log = new LogView();
        _log.ExportRequested += Log_ExportRequested;
        _log.UploadRequested += Log_UploadRequested;

        // 冲刷构造期缓冲的启动日志
        lock (_pendingLogs)
        {
            // Replays the buffered startup lines in order; after this, Log writes straight to the
            // view.
            foreach (var line in _pendingLogs) _log.Append(line);
            _pendingLogs.Clear();
        }

        _dashboard.ToggleClicked += Dashboard_ToggleClicked;
        _uptimeTimer.Tick += UptimeTimer_Tick;
        Closing += Window_Closing;

        // Start the total-uptime display from the persisted counter.
        _baseTotalSeconds = cfg.TotalRunSeconds;
        _dashboard.SetPortText(cfg.Port);
        // A null latency map means no latency is known yet for any client.
        _dashboard.RefreshConnectedClients(_server.GetOnlineDevices(), null);
        HostNameText.Text = "主机名：" + Environment.MachineName;
        PageHost.Content = _dashboard;
        UpdateStatusCards();

        if (!ActivationStore.BusinessOpen)
            Log("提示：" + ActivationStore.StatusHint);

        // 开机自启：仅在已授权状态下自动启动服务；授权失效则不启动（不会拖累开机启动）。
        if ((cfg.AutoStart || cfg.AutoLaunch))
        {
            // The same license gate as in ToggleServer, checked here first so an unlicensed
            // auto-start only logs and shows no dialog.
            if (ActivationStore.BusinessOpen)
                ToggleServer();
            else
                Log("服务未自动启动：" + ActivationStore.StatusHint);
        }

        // 授权状态变更（未授权 → 授权）自动拉起服务
        HostLicense.StateChanged += OnLicenseStateChanged;

        // 应用开机自启动设置（写/删 HKCU Run）；托盘常驻依赖此机制
        if (cfg.AutoLaunch) ApplyAutoLaunch(true);

        // 初始化系统托盘图标：关窗时隐藏到托盘常驻运行
        InitTrayIcon();
    }

    // ---------------------------------------------------------------- 系统托盘常驻

    private void InitTrayIcon()
    {
        // If tray setup throws, _trayIcon stays null and the failure is only logged; later tray
        // calls use ?. so they do nothing.
        try
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Visible = true,
                Text = "企点协同（主机端）",
                Icon = ExtractHostIcon(),
            };
            _trayIcon.DoubleClick += (_, _) => ShowFromTray();

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("打开主面板", null, (_, _) => ShowFromTray());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("退出主机端", null, (_, _) => ExitApplication());
            _trayIcon.ContextMenuStrip = menu;
            Log("主机端已在系统托盘常驻：关闭面板后仍在后台运行，右下角托盘菜单可退出");
        }
        catch (Exception ex)
        {
            Log("托盘图标初始化失败：" + ex.Message);
        }
    }

    /// <summary>从当前进程 exe 提取图标（托盘图标 / 启动图标共用），失败则用 WinForms 默认应用图标</summary>
    private static System.Drawing.Icon ExtractHostIcon()
    {
        try
        {
            // MainModule can be null, so a missing path falls through to the default icon.
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath))
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon != null) return icon;
            }
        }
        catch { /* 走默认图标兜底 */ }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>从托盘打开主窗口，激活并提到前台（处理最小化/隐藏两种情形）</summary>
    public void ShowFromTray()
    {
        // Show covers the hidden case and the WindowState reset covers minimized. Briefly setting
        // Topmost and then clearing it pushes the window in front of other applications.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>关闭面板 → 隐藏到托盘，服务继续在后台运行</summary>
    private void HideToTray()
    {
        // Hide keeps the process and all services alive, and the tray icon is the only way back to
        // the window.
        Hide();
        if (!_trayBalloonShown)
        {
            _trayBalloonShown = true;
            _trayIcon?.ShowBalloonTip(3000, "企点协同",
                "主机端仍在后台运行，双击托盘图标可打开面板", System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    /// <summary>托盘菜单「退出主机端」：真正关闭软件（共享/认证/P2P 服务一并停止）</summary>
    private void ExitApplication()
    {
        // Must be set before Shutdown, because Shutdown raises Window_Closing, which would
        // otherwise cancel the close and hide to tray.
        _reallyExit = true;
        // Window_Closing calls SaveUptime again, but _sessionStart has already been advanced here,
        // so that second call adds at most a fraction of a second.
        SaveUptime();
        StopLanCollabServices();
        _trayIcon?.Dispose();
        _trayIcon = null;
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>按配置「开机自动启动主机端程序」开关写/删 HKCU Run，让主机程序开机自启并常驻托盘</summary>
    public void ApplyAutoLaunch(bool enabled)
    {
        try
        {
            // Opened writable under the current user; if the Run key is missing, nothing is
            // written and nothing is logged.
            using var rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (rk == null) return;
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;
            if (enabled)
            {
                // The path is quoted so an install folder containing spaces still launches.
                rk.SetValue("NORVALOR.Host", "\"" + exePath + "\"");
                Log("已开启「开机自动启动主机端程序」");
            }
            else
            {
                // throwOnMissingValue false makes turning the option off harmless when no entry
                // exists.
                rk.DeleteValue("NORVALOR.Host", throwOnMissingValue: false);
                Log("已关闭「开机自动启动主机端程序」");
            }
        }
        catch (Exception ex) { Log("设置开机自启动失败：" + ex.Message); }
    }

    public void Log(string line)
    {
        // The timestamp is taken at call time, so lines buffered during startup keep their real
        // times.
        var formatted = $"[{DateTime.Now:HH:mm:ss}] {line}";
        if (_log == null)
        {
            // 启动特早期日志缓冲，等 UI 建成后再冲刷
            lock (_pendingLogs) _pendingLogs.Add(formatted);
            return;
        }
        // BeginInvoke lets any thread log without blocking on the UI thread.
        Dispatcher.BeginInvoke(() => _log.Append(formatted));
    }

    // ------------------------------------------------------------------ 一键收集诊断包

    private void Log_ExportRequested()
    {
        // A null or empty path means the export failed; the details were logged by the server.
        var path = _server.ExportDiagnosticPackage();
        if (string.IsNullOrEmpty(path))
        {
            AppMessageBox.Show("诊断包导出失败，请查看运行日志中的错误信息。", "导出诊断包",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (AppMessageBox.Show($"诊断包已导出：\n{path}\n\n是否打开所在文件夹？", "导出诊断包",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            // /select opens Explorer on the containing folder with the package highlighted.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
    }

    /// <summary>
    /// async void because it is an event handler; the package is exported before the description is
    /// asked for, so cancelling leaves the exported file on disk.
    /// </summary>
    private async void Log_UploadRequested()
    {
        var path = _server.ExportDiagnosticPackage();
        if (string.IsNullOrEmpty(path))
        {
            AppMessageBox.Show("诊断包导出失败，请查看运行日志中的错误信息。", "上传诊断日志",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var input = new TextInputWindow("上传诊断日志", "请描述遇到的问题与复现步骤，便于我们收到后还原场景：", "");
        if (input.ShowDialog() != true) return;
        // The current online device count is sent with the package and the description.
        var (ok, msg) = await DiagUploader.UploadAsync(path, input.ResultText, _server.GetOnlineDevices().Count);
        AppMessageBox.Show(msg, ok ? "上传成功" : "上传失败",
            MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the pages are assigned, so
        // nothing is switched then.
        if (PageHost == null) return;
        // The settings page is reloaded each time it is shown, so it reflects config changed
        // elsewhere.
        if (NavDashboard.IsChecked == true) PageHost.Content = _dashboard;
        else if (NavSettings.IsChecked == true) { _settings.Reload(); PageHost.Content = _settings; }
        else if (NavCloud.IsChecked == true) PageHost.Content = _cloud;
        else if (NavActivation.IsChecked == true) PageHost.Content = _activation;
        else if (NavLogs.IsChecked == true) PageHost.Content = _log;
    }

    private void Dashboard_ToggleClicked(object sender, RoutedEventArgs e) => ToggleServer();

    /// <summary>
    /// Chooses start or stop from _server.IsRunning; start and stop each put the dashboard button
    /// in a busy state while awaiting the server on the thread pool.
    /// </summary>
    public async void ToggleServer()
    {
        if (_server.IsRunning)
        {
            _dashboard.SetStartBusy("正在停止…");
            await Task.Run(() => _server.StopAsync());
            SaveUptime();
            _sessionStart = null;
            _uptimeTimer.Stop();
            CloudSyncService.Stop();
            Log("服务已停止");
            UpdateStatusCards();
            // Marks a manual stop so OnLicenseStateChanged won't restart the service behind the
            // user's back.
            _userStoppedService = true;
        }
        else
        {
            // 门禁：未授权禁止启动主机服务
            if (!ActivationStore.BusinessOpen)
            {
                AppMessageBox.Show("主机未授权，无法启动服务。\n\n请到左侧「官网授权」用已购买主机许可的官网账号登录授权，授权成功后可正常启动服务。",
                    "主机未授权", MessageBoxButton.OK, MessageBoxImage.Warning);
                Log("服务启动被拒绝：主机未授权（" + ActivationStore.StatusHint + "）");
                return;
            }
            // 优先按「系统设置 → 共享磁盘」的本地配置（SettingsService.SharedDisks）
            // 同步到 host_config.json.ShareRoots，彻底按设置修改状态生效，不再受旧 host_config.json 残留影响。
            var local = LanCollab.Desktop.Services.SettingsService.Instance;
            // Overwrites the config roots only when the local list is non-empty and differs by
            // order or content, ignoring case; an empty local list leaves host_config.json
            // untouched.
            if (local.SharedDisks.Count > 0 && !local.SharedDisks.SequenceEqual(
                    ConfigService.Current.ShareRoots, StringComparer.OrdinalIgnoreCase))
            {
                ConfigService.Current.ShareRoots = new List<string>(local.SharedDisks);
                ConfigService.Save(ConfigService.Current);
                Log("共享磁盘已按本地设置同步到 host_config.json");
            }

            var roots = ConfigService.Current.ShareRoots;
            // At least one root must be non-blank and exist on disk; for example ["",
            // "X:\missing"] is rejected, while one good root among bad ones passes.
            if (roots.Count == 0 || roots.All(r => string.IsNullOrWhiteSpace(r) || !Directory.Exists(r)))
            {
                AppMessageBox.Show("请先至少添加一个有效的共享目录（系统设置 → 共享磁盘）。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The port comes from the dashboard text box; for example "0", "70000" or "abc" all
            // fail here.
            if (!int.TryParse(_dashboard.PortText, out var port) || port is < 1 or > 65535)
            {
                AppMessageBox.Show("端口无效，请输入 1-65535 的数字。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var cfg = ConfigService.Current;
            // The validated port is saved before starting, so a failed start still keeps the new
            // port.
            cfg.Port = port;
            ConfigService.Save(cfg);

            _dashboard.SetStartBusy("正在启动…");
            // Attendance and bindings are loaded from DataRoot on every start, before Start runs.
            _server.LoadAttendance(cfg.DataRoot); // 恢复考勤数据
            _server.LoadBindings(cfg.DataRoot);  // 恢复报表中心个人绑定
            try { await Task.Run(() => _server.Start(roots, port)); }
            catch (Exception ex) { Log("服务启动失败：" + ex.Message); UpdateStatusCards(); return; }
            // Re-read because SaveUptime may have raised TotalRunSeconds during an earlier stop.
            _baseTotalSeconds = cfg.TotalRunSeconds;
            _sessionStart = DateTime.UtcNow;
            _uptimeTimer.Start();
            // An immediate tick shows 00:00:00 at once instead of after the first one-second
            // interval.
            UptimeTimer_Tick(null, EventArgs.Empty);
            Log($"服务启动，端口 {port}，共享磁盘 {roots.Count} 个");

            // 云端 / 域名护持：配置了公网域名且勾选「云端连接」时，启动后自动上线域名并开始云同步
            if (cfg.CloudConnected && !string.IsNullOrWhiteSpace(cfg.CloudServer))
                CloudSyncService.Start(_server, Log);

            UpdateStatusCards();
        }
    }

    /// <summary>
    /// Handles license state changes by marshalling to the UI thread; it only starts the service
    /// when licensed, an auto-start option is on, the server is stopped and the user did not stop
    /// it by hand.
    /// </summary>
    private void OnLicenseStateChanged()
    {
        // 仅在「未授权 → 已授权」切换时自动启动；已运行或不该启动则跳过
        Dispatcher.BeginInvoke(() =>
        {
            if (ActivationStore.BusinessOpen &&
                (ConfigService.Current.AutoStart || ConfigService.Current.AutoLaunch))
            {
                if (!_server.IsRunning && !_userStoppedService) ToggleServer();
            }
        });
    }

    /// <summary>服务端判定 license 被吊销：立即停止服务并提示用户。</summary>
    private void OnHostLicenseRevoked()
    {
        // The same stop steps as ToggleServer, except that _userStoppedService stays false, so
        // regaining the license can auto-start the service again.
        Dispatcher.BeginInvoke(async () =>
        {
            Log("⚠ 官网授权已被吊销，立即停用主机 HTTP 服务");
            if (_server.IsRunning)
            {
                try
                {
                    await Task.Run(() => _server.StopAsync());
                    SaveUptime();
                    _sessionStart = null;
                    _uptimeTimer.Stop();
                    CloudSyncService.Stop();
                    Log("服务已因授权吊销而停止");
                }
                catch (Exception ex) { Log("停止服务失败：" + ex.Message); }
            }
            UpdateStatusCards();
            // The warning is shown even when the server was not running.
            AppMessageBox.Show("官网授权已被吊销，主机服务已立即停止。恢复授权后请重新启动服务。", "授权吊销", MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    /// <summary>
    /// Recomputes every dashboard card and the status dot from _server and ConfigService.Current.
    /// </summary>
    private void UpdateStatusCards()
    {
        var cfg = ConfigService.Current;
        var running = _server.IsRunning;

        // 启停大按钮：运行中显示「停止服务」，未运行显示「启动服务」
        _dashboard.SetRunningUi(running, "运行中");
        // While running, the card shows the port the server actually bound; otherwise it shows the
        // configured port.
        _dashboard.SetPortCard(running ? _server.Port : cfg.Port);
        _dashboard.SetCloudCard(cfg.CloudConnected);
        // 延迟：有在线客户端时异步测速；否则延迟显示 --
        UpdateLatency();

        _dashboard.SetClients(running ? _server.OnlineCount : 0);
        _dashboard.SetSessionUptime(running && _sessionStart.HasValue
            ? FormatDuration(DateTime.UtcNow - _sessionStart.Value) : "00:00:00");
        // The total is the saved seconds plus the current unsaved session, or just the saved
        // seconds while stopped.
        _dashboard.SetTotalUptime(FormatDuration(TimeSpan.FromSeconds(_baseTotalSeconds
            + (running && _sessionStart.HasValue ? (DateTime.UtcNow - _sessionStart.Value).TotalSeconds : 0))));

        StatusText.Text = running ? "服务运行中" : "服务未启动";
        // Green while running, red while stopped.
        StatusDot.Fill = new System.Windows.Media.SolidColorBrush(running
            ? System.Windows.Media.Color.FromRgb(46, 204, 113)
            : System.Windows.Media.Color.FromRgb(226, 92, 92));
    }

    /// <summary>异步 ping 在线客户端，更新平均延迟卡片；无在线客户端则清空为 --</summary>
    private void UpdateLatency()
    {
        var devices = _server.GetOnlineDevices();
        if (devices.Count == 0)
        {
            _dashboard.SetLatencyCard("--");
            _dashboard.RefreshConnectedClients(devices, null);
            return;
        }

        // Runs as a fire-and-forget background task. Devices are pinged one after another with a
        // 2000 ms timeout, so three unreachable devices can take about 6 s before the cards
        // update.
        _ = Task.Run(() =>
        {
            var latencyMap = new Dictionary<string, string>();
            long totalMs = 0;
            var okCount = 0;
            foreach (var d in devices)
            {
                try
                {
                    using var ping = new System.Net.NetworkInformation.Ping();
                    // Results are keyed by IP, so two devices sharing an IP keep the later result.
                    var reply = ping.Send(d.Ip, 2000);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        latencyMap[d.Ip] = $"{reply.RoundtripTime} ms";
                        totalMs += reply.RoundtripTime;
                        okCount++;
                    }
                    else
                    {
                        latencyMap[d.Ip] = "超时";
                    }
                }
                catch
                {
                    latencyMap[d.Ip] = "--";
                }
            }
            // The average counts only successful replies and truncates; for example 10 ms and 21
            // ms give 31/2 = 15.5, shown as "15 ms".
            var avg = okCount > 0 ? $"{(int)((double)totalMs / okCount)} ms" : "--";
            // Invoke blocks the pool thread until the UI has applied both results.
            Dispatcher.Invoke(() =>
            {
                _dashboard.SetLatencyCard(avg);
                _dashboard.RefreshConnectedClients(devices, latencyMap);
            });
        });
    }
    private void UptimeTimer_Tick(object? sender, EventArgs e)
    {
        // Runs only while a session is active; _sessionStart is null once stopped.
        if (!_sessionStart.HasValue) return;
        var session = DateTime.UtcNow - _sessionStart.Value;
        _dashboard.SetSessionUptime(FormatDuration(session));
        _dashboard.SetTotalUptime(FormatDuration(TimeSpan.FromSeconds(_baseTotalSeconds + session.TotalSeconds)));
        _dashboard.SetClients(_server.OnlineCount);
    }

    /// <summary>
    /// Saves only whole seconds and advances _sessionStart by the same amount, so the fraction
    /// carries into the next save. For example, after 90.7 s it saves 90 and leaves 0.7 s pending.
    /// </summary>
    private void SaveUptime()
    {
        if (!_sessionStart.HasValue) return;
        var seconds = (long)(DateTime.UtcNow - _sessionStart.Value).TotalSeconds;
        // Nothing is written for sub-second sessions, which keeps repeated calls on exit cheap.
        if (seconds <= 0) return;
        var cfg = ConfigService.Current;
        cfg.TotalRunSeconds += seconds;
        ConfigService.Save(cfg);
        _baseTotalSeconds = cfg.TotalRunSeconds;
        _sessionStart = _sessionStart.Value.AddSeconds(seconds);
    }

    /// <summary>
    /// Adds a day count when the span reaches 24 h; for example 1 day 2 h 3 min 4 s gives "1 天
    /// 02:03:04", and 59 s gives "00:00:59".
    /// </summary>
    private static string FormatDuration(TimeSpan ts) =>
        ts.TotalDays >= 1
            ? $"{(int)ts.TotalDays} 天 {ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";

    /// <summary>关窗：真正退出时保存运行时长并停止服务；否则取消关闭并隐藏到托盘</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // A real exit saves uptime and stops cloud sync and the LAN services, then lets the close
        // go ahead; AppServer itself is not stopped here.
        if (_reallyExit)
        {
            SaveUptime();
            CloudSyncService.Stop();
            StopLanCollabServices();
            return;
        }
        // Cancelling the close keeps the window object and the services alive for ShowFromTray.
        e.Cancel = true;
        HideToTray();
    }

    /// <summary>启动协同服务 —— 复用 NORVALOR.Shared（与 Client/Server 端保持一致）</summary>
    private void StartLanCollabServices()
    {
        try
        {
            // SkipSeedData is set before Initialize so the data it controls is in place when
            // Initialize runs.
            LanCollab.Desktop.Services.AppDataService.Instance.SkipSeedData = true;
            LanCollab.Desktop.Services.AppDataService.Instance.Initialize();
            LanCollab.Desktop.Services.SettingsService.Instance.Load();
            // A firewall error is logged on its own, so the LAN services still start.
            try { LanCollab.Desktop.Services.FirewallService.EnsureRule(); }
            catch (Exception fex) { Log("防火墙规则检查异常: " + fex.Message); }

            // 主机端必须共享至少一个目录，否则客户端「文件系统」会访问网络路径失败
            EnsureDefaultShareRoots();

            // 账号认证服务（LAN）—— 供 Client/Server 端登录校验
            const int AuthPort = 8123;
            // Returns null while licensed, otherwise the current status hint, so the account
            // service can use it when the host is not licensed.
            LanCollab.Desktop.Services.AccountServerService.LockedHint = () => ActivationStore.BusinessOpen ? null : ActivationStore.StatusHint;
            LanCollab.Desktop.Services.AccountServerService.Instance.Start(AuthPort);
            Log($"协同账号认证服务已启动，端口 {AuthPort}");

            // P2P 在线状态服务（LAN 广播）
            var nodeName = string.IsNullOrWhiteSpace(LanCollab.Desktop.Services.SettingsService.Instance.DisplayName)
                ? Environment.MachineName
                : LanCollab.Desktop.Services.SettingsService.Instance.DisplayName;
            // Announces this node as "host" under the display name, or the machine name when that
            // is blank.
            LanCollab.Desktop.Services.LanNetworkService.Instance.Start(nodeName, "host");
            Log("协同 P2P 服务已启动（19550）");

            // 检测当前已配置的账号数 —— 方便排查「连不上账号服务器 / 账号不存在」
            var users = LanCollab.Desktop.Services.AuthService.Instance.GetAllUsers();
            // Counts users whose Role equals "管理员" exactly, alongside the total.
            Log(users.Count > 0
                ? $"已检测到 {users.Count} 个账号（管理员：{users.Count(u => u.Role == "管理员")}）"
                : "提示：尚未创建管理员账号，请前往「系统设置 → 管理员账号」创建后客户端才能登录");
        }
        catch (Exception ex)
        {
            // Logs the full exception, stack trace included, unlike most other handlers here,
            // which log only Message.
            Log("协同服务启动失败：" + ex);
        }
    }

    /// <summary>
    /// 确保默认共享目录存在且已加入共享列表。
    /// 若共享列表为空则自动将「我的文档\NORVALOR_Share」加入并保存，防止主机端启动后客户端无法访问任何网络路径。
    /// </summary>
    private void EnsureDefaultShareRoots()
    {
        try
        {
            var settings = LanCollab.Desktop.Services.SettingsService.Instance;

            // 若已有共享目录，无需处理（只做数量通知）
            if (settings.SharedDisks.Count > 0)
            {
                Log($"已恢复上次共享配置（{settings.SharedDisks.Count} 个共享目录）");
                return;
            }

            // 首次启动兜底：加入「我的文档\NORVALOR_Share」
            var defaultPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "NORVALOR_Share");

            // A failed creation is ignored, and the path is still added and saved as the only
            // share.
            try { System.IO.Directory.CreateDirectory(defaultPath); } catch { /* 无权限时后续报错 */ }

            settings.SharedDisks = new List<string> { defaultPath };
            settings.Save();
            Log($"首次启动，已创建默认共享目录：{defaultPath}");
        }
        catch (Exception ex)
        {
            Log("初始化默认共享目录失败：" + ex.Message);
        }
    }

    /// <summary>停止协同服务，避免端口占用 —— 复用 NORVALOR.Shared</summary>
    private void StopLanCollabServices()
    {
        // Each stop is wrapped on its own, so a failure in the first still lets the second run.
        try { LanCollab.Desktop.Services.AccountServerService.Instance.Stop(); } catch { }
        try { LanCollab.Desktop.Services.LanNetworkService.Instance.Stop(); } catch { }
    }

    /// <summary>供设置页读取当前共享根目录</summary>
    public string ShareRoot => _server.ShareRoot;

    /// <summary>暴露给底层服务（健康监控推完成通知）</summary>
    public AppServer Server => _server;

    /// <summary>云端页/其它页触发「设置与 UI 已变更需要热生效」</summary>
    public void ApplySettings()
    {
        var cfg = ConfigService.Current;
        // Re-runs HostDb.Init with the current DataRoot, which may have changed.
        Host.Services.HostDb.Init(cfg.DataRoot);
        _dashboard.SetPortText(cfg.Port);

        // 服务运行中时把共享磁盘热更新到服务端
        if (_server.IsRunning)
        {
            // Share roots are hot-applied only to a running server; a stopped server reads them on
            // the next ToggleServer.
            _server.UpdateShareRoots(cfg.ShareRoots);
            Log($"共享磁盘已更新  {cfg.ShareRoots.Count} 个");
        }

        // Settings are reloaded before the cards are refreshed, so both show the same config.
        _settings.Reload();
        UpdateStatusCards();
    }

    /// <summary>
    /// 服务端共享配置变更回调：若当前显示的是设置页，则刷新设置页。
    /// </summary>
    private void OnShareConfigChanged()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Only reloads if the settings page is the one currently shown; otherwise Nav_Checked
            // reloads it when it is opened.
            if (PageHost.Content == _settings) _settings.Reload();
        });
    }

    /// <summary>
    /// 由 SettingsPage 在「保存并立即同步」与「保存设置」后调用 ⇒ 立即把当前 host_config.json
    /// 里的共享磁盘热同步到 server，并向所有在线客户端广播 type:"config"，实现无感更新。
    /// </summary>
    public void NotifyConfigSynced()
    {
        try
        {
            if (_server.IsRunning)
            {
                // Roots are applied before the broadcast, so clients that react to the
                // notification see the new shares.
                _server.UpdateShareRoots(ConfigService.Current.ShareRoots);
                _server.NotifyConfigChanged();
                Log($"共享磁盘配置已广播（{ConfigService.Current.ShareRoots.Count} 个）");
            }
            else
            {
                Log("未启动服务，配置已保存，启动后用户端登录将自动同步");
            }
        }
        catch (Exception ex) { Log("广播同步通知异常：" + ex.Message); }
    }

    /// <summary>供云端服务器在连接结果变化时回调</summary>
    public void UpdateCloudStatus(bool connected)
    {
        var cfg = ConfigService.Current;
        cfg.CloudConnected = connected;
        // The flag is persisted at once, so the next start's cloud-sync check uses it.
        ConfigService.Save(cfg);
        _dashboard.SetCloudCard(connected);
        _cloud.Reload();   // 同步云端页外显与当前实际连接状态
        UpdateStatusCards();
    }
}
