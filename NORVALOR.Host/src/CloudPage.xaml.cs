/*
 * Runs the host's cloud-deployment page. It shows whether the host is linked to a cloud service
 * and lets the user reconnect or disconnect. It also collects SSH, firewall-API and tunnel
 * settings and starts a one-click deploy. Reload fills the form from ConfigService.Current, and
 * Deploy_Click validates the input, builds a CloudDeployOptions, keeps it in _lastDeploy and
 * passes it to CloudDeployService.StartDeploy with a log callback and a finish callback. Both
 * callbacks go through Dispatcher before they touch controls. On success the page saves the cloud
 * URL and sync key, starts CloudSyncService if the owner's server is running and, when the tunnel
 * was chosen, starts and probes it in the background.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NORVALOR.Host.Services;
using NORVALOR.Shared.Controls;

namespace NORVALOR.Host
{
    /// <summary>
    /// 「云端部署」功能页。
    /// - 展示云端连接状态，可随时「连接 / 断开」云端服务；
    /// - 引导输入服务器公网 IP 与 SSH 用户名/密码，一键部署云端服务；
    /// - 部署成功后自动连接云端并开启数据同步。
    /// </summary>
    public partial class CloudPage : UserControl
    {
        /// <summary>
        /// Owning window, used for logging, the cloud status indicator and access to its Server,
        /// whose IsRunning decides whether sync starts.
        /// </summary>
        private readonly MainWindow _owner;
        /// <summary>
        /// Options of the most recent deploy. PostDeployFinished reads SyncKey and EnableFrp from
        /// it, so it has to be assigned before StartDeploy is called.
        /// </summary>
        private CloudDeployOptions _lastDeploy;
        /// <summary>
        /// Filled by Reload from DatabaseService. Deploy_Click checks that the file exists when
        /// upload is ticked and then passes the path into the deploy options.
        /// </summary>
        private string _localDbPath = "";

        public CloudPage(MainWindow owner)
        {
            InitializeComponent();
            _owner = owner;
            // Reload writes to named controls, so it can only run after InitializeComponent has
            // created them.
            Reload();
        }

        /// <summary>重新加载配置并刷新界面。</summary>
        public void Reload()
        {
            var cfg = ConfigService.Current;
            SetCloudConnected(cfg.CloudConnected, cfg.CloudServer);

            DHostBox.Text = cfg.CloudSshHost;
            // A stored port of 0 or less is treated as unset and shown as the standard SSH port
            // 22.
            DSshPortBox.Text = (cfg.CloudSshPort > 0 ? cfg.CloudSshPort : 22).ToString();
            DSshUserBox.Text = cfg.CloudSshUser;
            // The SSH password is never restored, and Deploy_Click rejects an empty one, so it
            // must be typed again before every deploy.
            DSshPwdBox.Password = "";
            _localDbPath = LanCollab.Desktop.Services.DatabaseService.Instance.DbPath;

            // Maps the saved provider string to a combo index; an empty or unknown value gives 0,
            // no automatic allow. Deploy_Click maps the index back the other way.
            CFwProviderCb.SelectedIndex = cfg.CloudFwProvider switch { "tencent" => 1, "aliyun" => 2, _ => 0 };
            CFwIdBox.Text = cfg.CloudFwSecretId;
            CFwRegionBox.Text = cfg.CloudFwRegion;
            CFwInstBox.Text = cfg.CloudFwInstanceId;
            CFwKeyBox.Password = cfg.CloudFwSecretKey;
            // The save box starts ticked only if a key was saved before; Deploy_Click uses this
            // box to decide whether to keep the key.
            CFwSaveCheck.IsChecked = !string.IsNullOrEmpty(cfg.CloudFwSecretKey);

            var dir = CloudDeployService.DefaultBundleDir();
            // The bundle counts as present only if the directory exists and contains a file named
            // NORVALOR.Cloud. Deploy_Click repeats the same test before starting.
            bool bundleOk = !string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)
                && System.IO.File.Exists(System.IO.Path.Combine(dir, "NORVALOR.Cloud"));
            // The path is shown in both cases, so when the bundle is missing the user can see
            // where it was looked for.
            BundleText.Text = bundleOk ? "部署包：" + dir : "⚠ 未找到云端服务发布包：" + dir + "\n（请先在 desktop\\NORVALOR.Cloud 执行 dotnet publish 生成 linux-x64 后再部署）";
            BundleText.Foreground = new System.Windows.Media.SolidColorBrush(
                bundleOk ? System.Windows.Media.Color.FromRgb(0xA0, 0xAE, 0xC0) : System.Windows.Media.Color.FromRgb(0xE2, 0x5C, 0x5C));

            UpdateHostPublicText();
        }

        /// <summary>
        /// Reads PublicHostUrl from config; an empty value means the tunnel was never set up.
        /// SetupFrpAfterDeploy writes this value and then calls here again to refresh the text.
        /// </summary>
        private void UpdateHostPublicText()
        {
            var url = ConfigService.Current.PublicHostUrl;
            HostPublicText.Text = string.IsNullOrEmpty(url)
                ? "当前状态：未配置（部署时勾选「主机公网穿透」将自动生成并下发给手机端/电脑端）"
                : "当前主机公网地址（已下发给手机端/电脑端）：" + url;
            HostPublicText.Foreground = new System.Windows.Media.SolidColorBrush(
                string.IsNullOrEmpty(url)
                    ? System.Windows.Media.Color.FromRgb(0xA0, 0xAE, 0xC0)
                    : System.Windows.Media.Color.FromRgb(0x2D, 0x7D, 0xF0));
        }

        /// <summary>更新「云端连接状态」区域的显示。</summary>
        private void SetCloudConnected(bool connected, string url)
        {
            CloudStateDot.Fill = new System.Windows.Media.SolidColorBrush(connected
                ? System.Windows.Media.Color.FromRgb(0x2E, 0xCC, 0x71)
                : System.Windows.Media.Color.FromRgb(0xA0, 0xAE, 0xC0));
            CloudStateText.Text = connected ? "已连接云端" : "尚未连接云端";
            CloudStateText.Foreground = new System.Windows.Media.SolidColorBrush(connected
                ? System.Windows.Media.Color.FromRgb(0x26, 0x64, 0x56)
                : System.Windows.Media.Color.FromRgb(0x4A, 0x55, 0x68));

            var cfg = ConfigService.Current;
            // A null url falls back to the saved CloudServer. This value also decides below
            // whether the button can offer a reconnect.
            var displayUrl = (url ?? cfg.CloudServer).Trim();
            if (connected && !string.IsNullOrEmpty(url))
            {
                CloudUrlText.Text = url;
                CloudUrlText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4A, 0x55, 0x68));
            }
            else if (!string.IsNullOrEmpty(displayUrl))
            {
                CloudUrlText.Text = displayUrl + (connected ? "" : "（已断开，点击右侧「连接」可重连）");
                CloudUrlText.Foreground = new System.Windows.Media.SolidColorBrush(connected
                    ? System.Windows.Media.Color.FromRgb(0x4A, 0x55, 0x68)
                    : System.Windows.Media.Color.FromRgb(0xA0, 0xAE, 0xC0));
            }
            else
            {
                CloudUrlText.Text = "（点击「开始部署」完成后自动连接）";
                CloudUrlText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA0, 0xAE, 0xC0));
            }

            // 已连接时「断开」按钮用于下线云端；
            // 已断开但保存过云端地址时可点「连接」重连。
            if (connected)
            {
                DisconnectBtn.Content = "断开";
                DisconnectBtn.IsEnabled = true;
            }
            else if (!string.IsNullOrEmpty(displayUrl))
            {
                DisconnectBtn.Content = "连接";
                DisconnectBtn.IsEnabled = true;
            }
            else
            {
                // With no URL known there is nothing to reconnect to, so the button keeps the 断开
                // label but is disabled.
                DisconnectBtn.Content = "断开";
                DisconnectBtn.IsEnabled = false;
            }
        }

        /// <summary>「连接 / 断开」按钮。</summary>
        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            var cfg = ConfigService.Current;
            // One button does both jobs; the saved CloudConnected flag, not the button label,
            // decides which.
            if (cfg.CloudConnected)
            {
                // Sync is stopped before the flag is cleared and saved, so no sync keeps running
                // while the page reports it is disconnected.
                CloudSyncService.Stop();
                cfg.CloudConnected = false;
                ConfigService.Save(cfg);
                SetCloudConnected(false, cfg.CloudServer);
                _owner.UpdateCloudStatus(false);
                _owner.Log("云端连接已断开");
                return;
            }

            // 未连接时该按钮用于重连已保存的云端
            TryConnectCloud();
        }

        /// <summary>已保存云端地址时，尝试重连。</summary>
        private void TryConnectCloud()
        {
            var cfg = ConfigService.Current;
            var rawUrl = cfg.CloudServer;
            // A blank or whitespace-only address counts as none saved.
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                AppMessageBox.Show("没有已保存的云端地址，请先执行「开始部署」完成首次部署。",
                    "无法连接", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var url = NormalizeBaseUrl(rawUrl);
            // The button stays disabled during the probe so a second click cannot start a parallel
            // probe. SetCloudConnected enables it again when the result arrives.
            DisconnectBtn.IsEnabled = false;
            DisconnectBtn.Content = "连接中…";
            CloudStateText.Text = "正在连接云端…";
            CloudStateText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2D, 0x7D, 0xF0));

            // The health check blocks with GetResult, so it runs on the thread pool to keep the
            // page responsive.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                string? err = null;
                var ok = false;
                try
                {
                    // An 8-second timeout; a timeout or network failure ends in the catch, and its
                    // message becomes err.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                    var r = http.GetAsync(url + "/api/health").GetAwaiter().GetResult();
                    ok = r.IsSuccessStatusCode;
                    // A non-success reply is reported as code and name, e.g. "503
                    // ServiceUnavailable".
                    if (!ok) err = (int)r.StatusCode + " " + r.StatusCode;
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }

                // The outcome is applied on the UI thread because it updates controls and the
                // owner window.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ok)
                    {
                        // CloudConnected is set and saved only on success; after a failure the
                        // config is left as it was.
                        cfg.CloudConnected = true;
                        ConfigService.Save(cfg);
                        SetCloudConnected(true, rawUrl);
                        _owner.UpdateCloudStatus(true);
                        _owner.Log("云端连接已恢复  " + rawUrl);
                        // Sync needs the local HTTP server. If it is not running, only a note is
                        // logged.
                        if (_owner.Server.IsRunning)
                            CloudSyncService.Start(_owner.Server, _owner.Log);
                        else
                            _owner.Log("HTTP 服务未运行，数据同步将在服务启动后自动开启");
                    }
                    else
                    {
                        // rawUrl is passed so the address stays visible with the reconnect hint
                        // and the button returns to 连接.
                        SetCloudConnected(false, rawUrl);
                        var win = Window.GetWindow(this);
                        AppMessageBox.Show(win,
                            $"无法连接到云端：\n{url}/api/health\n\n错误：{err ?? "状态码异常"}\n\n请确认云端服务仍在运行，或点击「开始部署」重新部署。",
                            "连接失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }));
            });
        }

        private static string NormalizeBaseUrl(string? url)
        {
            var s = (url ?? "").Trim().TrimEnd('/');
            if (s.Length == 0) return "";
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "https://" + s;
            return s;
        }

        /// <summary>部署按钮忙碌状态切换。</summary>
        private void SetDeployBusy(bool busy)
        {
            DeployBtn.IsEnabled = !busy;
            DeployBtn.Content = busy ? "部署中…" : "开始部署";
            DeployDot.Fill = new System.Windows.Media.SolidColorBrush(busy
                ? System.Windows.Media.Color.FromRgb(0xED, 0x89, 0x36)
                : System.Windows.Media.Color.FromRgb(0xA0, 0xAE, 0xC0));
            // When not busy, the text still reports 部署中… if CloudDeployService says a deploy is
            // running.
            DeployStatusText.Text = busy ? "正在部署，请勿关闭本页…" : (CloudDeployService.Running ? "部署中…" : "未开始部署");
        }

        /// <summary>向部署日志框写入一行（追加换行自动滚动到底部）。</summary>
        private void AppendDeployLog(string line)
        {
            DeployLogBox.AppendText(line + Environment.NewLine);
            DeployLogBox.ScrollToEnd();
        }

        /// <summary>
        /// Can be called from any thread; the append is queued on the Dispatcher.
        /// </summary>
        private void PostDeployLog(string line)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AppendDeployLog(line);
                // Once the text passes 60,000 characters the whole box is emptied, including the
                // line just added.
                if (DeployLogBox.Text.Length > 60_000)
                    DeployLogBox.Clear();
            }));
        }

        private void Deploy_Click(object sender, RoutedEventArgs e)
        {
            // A click is ignored while a deploy is already running.
            if (CloudDeployService.Running) return;

            var host = DHostBox.Text.Trim().TrimEnd('/');
            var user = DSshUserBox.Text.Trim();
            // The password is taken exactly as typed, without trimming.
            var pass = DSshPwdBox.Password;

            if (host.Length == 0) { AppMessageBox.Show("请输入云端服务器地址（IP 或域名）。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (user.Length == 0) { AppMessageBox.Show("请输入 SSH 登录账号。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (pass.Length == 0) { AppMessageBox.Show("请输入 SSH 登录密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The port must parse as a number between 1 and 65535.
            if (!int.TryParse(DSshPortBox.Text.Trim(), out var port) || port <= 0 || port > 65535)
            { AppMessageBox.Show("SSH 端口不正确。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Repeats the bundle test from Reload, because the bundle may have been added or
            // removed since the page loaded.
            var bundleDir = CloudDeployService.DefaultBundleDir();
            if (string.IsNullOrEmpty(bundleDir) || !System.IO.Directory.Exists(bundleDir)
                || !System.IO.File.Exists(System.IO.Path.Combine(bundleDir, "NORVALOR.Cloud")))
            {
                AppMessageBox.Show("未找到云端服务发布包（linux-x64）。\n请先在 desktop\\NORVALOR.Cloud 执行 dotnet publish 生成后再部署。",
                    "无法部署", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // IsChecked is a nullable bool; comparing with true treats the unset state as
            // unchecked.
            var uploadDb = DUploadDbCheck.IsChecked == true;
            if (uploadDb && !System.IO.File.Exists(_localDbPath))
            {
                AppMessageBox.Show("未找到本机业务数据库：\n" + _localDbPath + "\n\n请先启动主机端服务生成数据后再部署；\n如云端已有数据可取消勾选「上传本机业务数据」。", "无法部署", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 云平台自动放行（可选）
            var fwProvider = CFwProviderCb.SelectedIndex switch { 1 => "tencent", 2 => "aliyun", _ => "" };
            var fwId = CFwIdBox.Text.Trim();
            var fwKey = CFwKeyBox.Password;
            var fwRegion = CFwRegionBox.Text.Trim();
            var fwInst = CFwInstBox.Text.Trim();
            // Only the key ID and secret are required here; region and instance ID may be left
            // empty.
            if (fwProvider.Length > 0 && (fwId.Length == 0 || fwKey.Length == 0))
            {
                AppMessageBox.Show("已选择云平台自动放行，请完整填写 API 密钥 ID 与 Key；\n若不确定可先选「不自动放行」，部署结束会提示手动放行方法。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 主机公网穿透（可选）
            var enableFrp = FrpEnableCheck.IsChecked == true;
            // These defaults are still passed into the options when the tunnel is off.
            int frpServerPort = 7000, frpRemotePort = 18080;
            string? frpBin = null;
            if (enableFrp)
            {
                // TryParse sets the port to 0 on failure, but that path always shows an error and
                // returns.
                if (!int.TryParse(FrpServerPortBox.Text.Trim(), out frpServerPort) || frpServerPort < 1 || frpServerPort > 65535)
                { AppMessageBox.Show("FRP 服务端口不正确（1-65535）。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (!int.TryParse(FrpRemotePortBox.Text.Trim(), out frpRemotePort) || frpRemotePort < 1 || frpRemotePort > 65535)
                { AppMessageBox.Show("公网转发端口不正确（1-65535）。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // The tunnel server port and the public forward port must differ. Equal values are
                // rejected.
                if (frpServerPort == frpRemotePort)
                { AppMessageBox.Show("FRP 服务端口与公网转发端口不能相同。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // The server binary must sit in an frp folder next to the running executable.
                frpBin = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frp", "frps-linux-amd64");
                if (!System.IO.File.Exists(frpBin))
                {
                    AppMessageBox.Show("未找到 FRP 服务器二进制：\n" + frpBin + "\n\n请确认随发布包已包含 frp\\frps-linux-amd64 后再启用。", "无法部署", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The local tunnel client must also be found before any deploy with the tunnel is
                // started.
                if (FrpTunnelService.FindFrpcExe() == null)
                {
                    AppMessageBox.Show("未找到本机 FRP 客户端 frpc.exe（发布包 frp\\frpc.exe）。", "无法部署", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The page enters the busy state and clears the log before the first line is written.
            SetDeployBusy(true);
            DeployLogBox.Clear();
            AppendDeployLog($"[{DateTime.Now:HH:mm:ss}] 开始一键部署 → {host}:{port}（账号 {user}）");
            if (uploadDb) AppendDeployLog("将上传本机业务数据库作为云端初始数据（lancollab.db）。");
            if (fwProvider.Length > 0) AppendDeployLog("已启用云平台自动放行（" + fwProvider + "）——部署完成前将自动检测并放行公网端口。");
            if (enableFrp) AppendDeployLog($"已启用主机公网穿透：frps 端口 {frpServerPort} / 公网转发端口 {frpRemotePort}（部署完成后本机自动拨出并验证）。");

            // HostHttpPort falls back to 8080 when the configured port is 0 or less. FrpToken is a
            // new Guid in "N" format (32 hex digits) for each tunnel deploy and empty otherwise.
            var dep = new CloudDeployOptions
            {
                Host = host,
                SshPort = port,
                SshUser = user,
                SshPassword = pass,
                UploadDb = uploadDb,
                LocalBundleDir = bundleDir,
                LocalDbPath = _localDbPath,
                // 云平台自动放行
                FirewallProvider = fwProvider,
                FirewallSecretId = fwId,
                FirewallSecretKey = fwKey,
                FirewallRegion = fwRegion,
                FirewallInstanceId = fwInst,
                // 主机公网穿透
                EnableFrp = enableFrp,
                FrpServerBinary = frpBin ?? "",
                FrpServerPort = frpServerPort,
                FrpRemotePort = frpRemotePort,
                HostHttpPort = ConfigService.Current.Port > 0 ? ConfigService.Current.Port : 8080,
                FrpToken = enableFrp ? Guid.NewGuid().ToString("N")[..32] : ""
            };
            // Saved here, before StartDeploy, so the finish callback can read SyncKey and
            // EnableFrp from it.
            _lastDeploy = dep;

            // 持久化云平台密钥（可选）
            var cfgPersist = ConfigService.Current;
            cfgPersist.CloudFwProvider = fwProvider;
            cfgPersist.CloudFwSecretId = fwId;
            cfgPersist.CloudFwRegion = fwRegion;
            cfgPersist.CloudFwInstanceId = fwInst;
            // The secret key is stored only when the save box is ticked; otherwise an earlier
            // saved key is overwritten with "".
            cfgPersist.CloudFwSecretKey = CFwSaveCheck.IsChecked == true ? fwKey : "";
            ConfigService.Save(cfgPersist);

            // host, port and user are captured in the finish callback so the page can save them
            // after a successful deploy.
            CloudDeployService.StartDeploy(dep,
                line => PostDeployLog(line),
                (ok, msg, url) => PostDeployFinished(ok, msg, url, host, port, user));
        }

        /// <summary>
        /// Called from the deploy service when it finishes. The work is queued on the Dispatcher
        /// because it updates controls and config.
        /// </summary>
        private void PostDeployFinished(bool ok, string msg, string url, string host, int port, string user)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Busy is cleared first in both outcomes, so the button becomes usable again even
                // after a failure.
                SetDeployBusy(false);
                if (ok)
                {
                    var cfg = ConfigService.Current;
                    // Saving the URL, connected flag and SSH target lets Reload and
                    // TryConnectCloud reuse them later.
                    cfg.CloudServer = url;
                    cfg.CloudConnected = true;                      // 部署成功后直接连接云端
                    cfg.CloudSshHost = host;
                    cfg.CloudSshPort = port;
                    cfg.CloudSshUser = user;
                    // The sync key comes from the stored options; it becomes "" if _lastDeploy is
                    // null.
                    cfg.CloudSyncKey = _lastDeploy?.SyncKey ?? "";
                    ConfigService.Save(cfg);
                    SetCloudConnected(true, url);
                    _owner.UpdateCloudStatus(true);
                    _owner.Log("一键部署成功：云端已上线  " + url);

                    // 数据接入：云端已部署并连接 → 启动数据同步
                    if (_owner.Server.IsRunning)
                        CloudSyncService.Start(_owner.Server, _owner.Log);
                    else
                        _owner.Log("HTTP 服务未运行，数据同步将在服务启动后自动开启");

                    AppendDeployLog($"\n[{DateTime.Now:HH:mm:ss}] ✅ {msg}，云端地址：{url}");
                    // The tunnel choice is read from _lastDeploy, not from the checkbox, which may
                    // have changed since the deploy started.
                    var frpOn = _lastDeploy?.EnableFrp == true;
                    AppMessageBox.Show(Window.GetWindow(this),
                        "云端服务部署上线成功！\n\n云端地址：" + url + "\n\n本机已自动接通该云端并开启数据同步。\n手机端/电脑端连接本机后会自动获得此云端地址。\n\n" +
                        (frpOn
                            ? "已启用主机公网穿透：本机正在后台拨出 FRP 隧道并验证公网通道，请关注部署日志。通过后手机/电脑端在数据网络下即可直连本机浏览、下载共享文件。"
                            : "如需手机/电脑端在数据网络下直连本机访问共享文件，请勾选「主机公网穿透」后重新部署。"),
                        "部署成功", MessageBoxButton.OK, MessageBoxImage.Information);

                    // 主机公网穿透：启动 frpc 拨出隧道并验证
                    if (frpOn && _lastDeploy is { } dep)
                        SetupFrpAfterDeploy(dep);
                }
                else
                {
                    // A failed deploy leaves the saved config and connection state unchanged.
                    AppendDeployLog($"\n[{DateTime.Now:HH:mm:ss}] ❌ {msg}");
                    AppMessageBox.Show(Window.GetWindow(this), "云端部署失败：\n\n" + msg + "\n\n详细过程见上方部署日志。",
                        "部署失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }

        /// <summary>部署成功后：启动 frpc 拨出 FRP 隧道、写入主机公网地址并验证。</summary>
        private void SetupFrpAfterDeploy(CloudDeployOptions dep)
        {
            var cfg = ConfigService.Current;
            string publicUrl = $"http://{dep.Host}:{dep.FrpRemotePort}";
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                string frpErr = "";
                try
                {
                    // If Start throws, PublicHostUrl is not saved, the probe is skipped and the
                    // error is shown in a warning box.
                    FrpTunnelService.Start(cfg.DataRoot,
                        dep.Host,
                        dep.FrpServerPort,
                        dep.FrpRemotePort,
                        dep.HostHttpPort,
                        dep.FrpToken,
                        line => PostDeployLog(line));

                    // The address is saved only after Start has returned without an exception.
                    cfg.PublicHostUrl = publicUrl;
                    ConfigService.Save(cfg);
                    PostDeployLog($"✅ 主机公网穿透地址已配置：{publicUrl}（已写入配置，手机端/电脑端将自动获得）");
                }
                catch (Exception ex)
                {
                    frpErr = ex.Message;
                    PostDeployLog("❌ " + ex.Message);
                }

                // 公网通道验证：本机主动探测公网地址（frpc 拨出后穿透生效）
                if (frpErr.Length == 0)
                {
                    // Probing blocks for up to 15 attempts, which is acceptable only because this
                    // code runs on the thread pool.
                    var probeOk = ProbeHostPublic(publicUrl, 15);
                    PostDeployLog(probeOk
                        ? "✅ 公网通道验证通过：数据网络下的手机/电脑端可直连本机读取共享文件。"
                        : $"⚠ 公网通道暂未验证通过：请确认云平台已放行 TCP {dep.FrpServerPort}/{dep.FrpRemotePort}（防火墙规则生效通常需数十秒），且本机 HTTP 服务正在运行；frpc 已注册开机自启，稍后会自动重连。");
                }

                // Refreshes the public-address text on the UI thread whether or not the tunnel
                // started.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateHostPublicText();
                    if (frpErr.Length > 0)
                        AppMessageBox.Show(Window.GetWindow(this), frpErr, "主机公网穿透未启动",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
            });
        }

        /// <summary>本机主动探测公网 URL 是否可达（重试若干次）。</summary>
        private static bool ProbeHostPublic(string publicUrl, int attempts = 15)
        {
            // One client is reused for every attempt, with a 5-second timeout each. Any exception
            // or non-success reply counts as a failed attempt and is followed by a 3-second pause.
            // With 15 attempts the worst case is about 15 × (5 + 3) = 120 seconds.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    using var r = http.GetAsync(publicUrl + "/api/health").GetAwaiter().GetResult();
                    if (r.IsSuccessStatusCode) return true;
                }
                catch { }
                System.Threading.Thread.Sleep(3000);
            }
            // Returned only after every attempt has failed; the first success returns true at
            // once.
            return false;
        }
    }
}
