/*
 * Login window that finds a reachable server endpoint, signs in through it and records the result
 * in settings. On load it scans the LAN, probes each discovered host's /api/health in batches of
 * four, and fills a list the user can pick an address from. Submitting builds up to three
 * candidate endpoints in LAN-first order: the address box, the last used host, then the cloud
 * address. It probes them and logs in through the first that answers. After a successful login it
 * sets the current user, stores the primary and cloud endpoints according to which kind of
 * endpoint answered, syncs shared disk lists, and closes with DialogResult true.
 */
using LanCollab.Desktop.Services;
using NORVALOR.Shared;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanCollab.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        WindowDragHelper.Attach(this);

        // 兼容旧配置：历史版本保存的 8123 端口改为 8080（主机端口）
        var savedServer = SettingsService.Instance.ServerAddress;
        if (savedServer.Contains(":8123", StringComparison.OrdinalIgnoreCase))
        {
            // Replace rewrites every occurrence. Saving at once means later launches already read
            // the migrated address.
            savedServer = savedServer.Replace(":8123", ":8080", StringComparison.OrdinalIgnoreCase);
            SettingsService.Instance.ServerAddress = savedServer;
            SettingsService.Instance.Save();
        }

        ServerAddressBox.Text = savedServer;
        AccountBox.Text = SettingsService.Instance.Account;

        if (string.IsNullOrWhiteSpace(savedServer))
        {
            ShowInfo("请输入主机地址，或点击「扫描主机」自动发现局域网主机");
        }

        // 打开登录页时自动扫描一次（非阻塞）
        Loaded += async (_, _) => await ScanHostsAsync(false);
    }

    private void SettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // 复用通用连接设置弹窗
        new SettingsWindow(null) { Owner = this }.ShowDialog();
        ServerAddressBox.Text = SettingsService.Instance.ServerAddress;
    }

    #region 扫描主机
    private async Task ScanHostsAsync(bool openPopup)
    {
        if (ScanHostsBtn == null) return;
        // The button stays disabled for the whole scan so clicks cannot start overlapping scans;
        // the finally block always re-enables it.
        ScanHostsBtn.IsEnabled = false;
        try
        {
            ScanStatusText.Text = "正在扫描局域网主机...";
            var discovered = await Discovery.ScanAsync(1600);

            var alive = new List<HostOption>();
            // 并发探活：每批 4 台
            foreach (var batch in discovered.Chunk(4))
            {
                // Hosts within a batch are probed concurrently, but batches run one after another,
                // so each batch costs at most about the two-second probe timeout. Dead hosts come
                // back as null.
                var aliveResults = await Task.WhenAll(batch.Select(async h =>
                {
                    var addr = $"{h.Ip}:{h.Port}";
                    return await IsHostAliveAsync(h.Ip, h.Port)
                        ? new HostOption { Display = $"{h.HostName} ({addr})", Address = addr }
                        : null;
                }));
                // Duplicates are detected by exact "ip:port" string, and the first live occurrence
                // is kept.
                foreach (var o in aliveResults)
                    if (o != null && !alive.Any(x => x.Address == o.Address)) alive.Add(o);
            }
            alive.Sort((a, b) => string.Compare(a.Address, b.Address, StringComparison.OrdinalIgnoreCase));

            var current = ServerAddressBox.Text.Trim();
            // The match is an exact string compare against "ip:port", so a typed address with a
            // scheme or different case never matches a scanned host.
            var currentHost = alive.FirstOrDefault(o => o.Address == current);
            List<HostOption> ordered;
            if (currentHost != null)
            {
                // When the typed address is itself a live host, only that host is listed and the
                // other live hosts are dropped.
                ordered = new List<HostOption> { currentHost };
            }
            else if (!string.IsNullOrWhiteSpace(current))
            {
                // A typed address that was not found alive still leads the list, tagged as last
                // used, ahead of every live host.
                ordered = new List<HostOption> { new HostOption { Display = $"上次使用 ({current})", Address = current } };
                ordered.AddRange(alive);
            }
            else
            {
                ordered = alive;
            }

            HostList.ItemsSource = ordered;
            if (ordered.Count == 0)
            {
                ScanStatusText.Text = "未发现可用的主机端，请手动输入地址，或确认主机端已启动";
            }
            else if (ordered.Count == 1)
            {
                ScanStatusText.Text = $"主机端：{ordered[0].Display}";
            }
            else
            {
                ScanStatusText.Text = $"发现 {ordered.Count} 台可用主机端，点击「扫描主机」可选择";
                // The picker only pops open on a manual scan with two or more entries. For
                // example, one dead typed address plus one live host gives a count of 2.
                if (openPopup) HostPickerPopup.IsOpen = true;
            }
        }
        catch (Exception ex)
        {
            ScanStatusText.Text = "扫描失败：" + ex.Message;
        }
        finally
        {
            ScanHostsBtn.IsEnabled = true;
        }
    }

    /// <summary>探测某个主机端口的 /api/health 是否可用。</summary>
    private static async Task<bool> IsHostAliveAsync(string host, int port)
    {
        try
        {
            // A fresh client per probe with a two-second timeout. Timeouts, refused connections
            // and any other exception all count as not alive, and only a 2xx status counts as
            // alive.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var resp = await http.GetAsync($"http://{host}:{port}/api/health");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private async void ScanHostsBtn_Click(object sender, RoutedEventArgs e)
    {
        // ScanHostsAsync catches its own exceptions, so this async void handler does not let them
        // escape.
        await ScanHostsAsync(true);
    }

    private void HostList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HostList.SelectedItem is HostOption opt)
        {
            ServerAddressBox.Text = opt.Address;
            HostPickerPopup.IsOpen = false;
            ShowInfo($"已选择主机 {opt.Address}");
            ServerAddressBox.Focus();
            // Moves the caret to the end so Enter or further typing continues after the chosen
            // address.
            ServerAddressBox.CaretIndex = ServerAddressBox.Text.Length;
        }
    }
    #endregion

    private void PrimaryBtn_Click(object sender, RoutedEventArgs e) => DoSubmit();
    /// <summary>
    /// Enter in the password box or the address box takes the same submit path as the button.
    /// </summary>
    private void PasswordBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) DoSubmit(); }
    private void ServerAddressBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) DoSubmit(); }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        // Errors and info messages share one text block and differ only in brush colour.
        ErrorText.Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
    }

    private void ShowInfo(string message)
    {
        ErrorText.Text = message;
        ErrorText.Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
    }

    private async void DoSubmit()
    {
        // The account is trimmed but the password is used exactly as typed.
        var account = AccountBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("请输入账号和密码");
            return;
        }

        // Disabled to block double submission; finally re-enables it on every exit path, including
        // validation failures after this point.
        PrimaryBtn.IsEnabled = false;
        try
        {
            var candidates = BuildCandidates();
            if (candidates.Count == 0)
            {
                ShowError("请先填写服务地址：\n① 局域网办公：填主机地址，如 192.168.1.100:8080；\n② 远程办公（主机不在线时）：填云端服务地址，如 http://公网IP:8085 或 https://域名/norvalor-api");
                return;
            }

            ShowInfo("正在自动识别可用登录服务（局域网优先）...");
            var reachableKeys = new HashSet<string>();
            // BuildCandidates yields at most three entries, so in practice one batch probes all of
            // them concurrently. The loop stops after the first batch that produces any reachable
            // endpoint.
            foreach (var batch in candidates.Chunk(3))
            {
                var probes = await Task.WhenAll(
                    batch.Select(async c => (c, ok: await IsServerAliveAsync(c.Address))));
                foreach (var p in probes)
                    if (p.ok) reachableKeys.Add(EndpointKey(p.c.Address));
                if (reachableKeys.Count > 0) break;
            }

            // 局域网候选在前面：谁先可达就用谁（局域网优先）
            var chosen = candidates.FirstOrDefault(c => reachableKeys.Contains(EndpointKey(c.Address)));
            if (chosen is null)
            {
                // Every candidate is reported as unreachable together with its source label.
                var desc = string.Join("；", candidates.Select(c => c.Address + "（" + c.Source + "）不可达"));
                ShowError("暂无可用的登录服务：" + desc + "\n请检查网络：内网需与主机同一局域网；远程需能访问云端/公网地址。");
                return;
            }
            var hostAddress = chosen.Address;
            ShowInfo(chosen.IsCloud ? "局域网主机不在线，正在通过云端服务登录：" + hostAddress
                                    : "正在通过 " + chosen.Source + " 登录：" + hostAddress);

            var resp = await NorvalorApiClient.Instance.LoginAsync(hostAddress, account, password);
            if (!resp.Ok)
            {
                ClientDiagnostics.Log("WARN", $"[登录失败] 账号 {account} 端点 {hostAddress} 验证失败：{resp.Error}");
                ShowError("登录验证失败：" + resp.Error +
                          "\n请确认：\n① 账号和密码与主机上创建的登录账号一致；" +
                          "\n② 该账号确实在目标服务器上存在；" +
                          "\n③ 若是局域网主机端点，请确认主机端当前已启动并保持运行。");
                return;
            }
            ClientDiagnostics.Log("INFO", "[登录成功] 账号 " + account + "，端点 " + hostAddress + (chosen.IsCloud ? "（云端服务）" : ""));

            // Each login gets a new random Id. Fields missing from the response fall back to the
            // typed account and a default role.
            AuthService.Instance.CurrentUser = new UserSession
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = resp.Name ?? account,
                Account = resp.Account ?? account,
                Role = resp.Role ?? "成员",
                Password = password
            };
            SettingsService.Instance.DisplayName = resp.Name ?? account;
            SettingsService.Instance.Account = resp.Account ?? account;

            // 端点与数据源分离：
            // - 登录经云端服务器 → 记录云端地址，局域网主机继续作为主端点保留
            // - 登录经局域网主机 → ServerAddress=主机，云端地址从主机同步
            if (chosen.IsCloud)
            {
                SettingsService.Instance.CloudServerAddress = hostAddress;
                // The LAN candidate kept here was not reachable during the probe; it stays the
                // primary endpoint while data goes to the cloud.
                var lan = candidates.FirstOrDefault(c => !c.IsCloud);
                if (lan != null)
                {
                    // 局域网优先：主端点保留局域网主机，云端是备端
                    SettingsService.Instance.ServerAddress = lan.Address;
                    NorvalorApiClient.Instance.SetServer(lan.Address);
                    NorvalorApiClient.Instance.SwitchDataToCloudNow(); // 立即将数据切到云端
                    ClientDiagnostics.Log("INFO", $"已通过云端登录，主端点保留局域网 {lan.Address}（主机恢复后自动切回）");
                }
                else
                {
                    // With no LAN candidate at all, the cloud address becomes the primary endpoint
                    // as well.
                    SettingsService.Instance.ServerAddress = hostAddress;
                    NorvalorApiClient.Instance.SetServer(hostAddress);
                }
            }
            else
            {
                NorvalorApiClient.Instance.SetServer(hostAddress);
                SettingsService.Instance.ServerAddress = hostAddress;
                try
                {
                    // Failures while fetching cloud info are swallowed, so the LAN login still
                    // succeeds without updating the cloud address. The relay address is only
                    // logged, not stored.
                    var (cloudOk, cloudUrl, relayPublic) = await NorvalorApiClient.Instance.FetchCloudInfoAsync(hostAddress);
                    if (cloudOk && !string.IsNullOrWhiteSpace(cloudUrl))
                    {
                        SettingsService.Instance.CloudServerAddress = EnsureScheme(cloudUrl);
                        ClientDiagnostics.Log("INFO", $"已同步主机云端地址：{cloudUrl}");
                    }
                    if (!string.IsNullOrWhiteSpace(relayPublic))
                        ClientDiagnostics.Log("INFO", $"已同步主机公网穿透地址：{relayPublic}");
                }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            }

            // Saved before the disk sync so endpoint and user settings persist even if the disk
            // block throws.
            SettingsService.Instance.Save();

            // The shared disks are replaced only when the response carries a non-empty list; a
            // null or empty list keeps the previously saved disks. Disk configs are replaced and
            // pruned only when present.
            if (resp.SharedDisks != null && resp.SharedDisks.Count > 0)
            {
                SettingsService.Instance.SharedDisks = resp.SharedDisks.ToList();
                if (resp.DiskConfigs != null)
                {
                    SettingsService.Instance.DiskConfigs = resp.DiskConfigs.ToList();
                    SettingsService.Instance.PruneDiskConfigs();
                }
                SettingsService.Instance.Save();
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            try
            {
                // The exception is written to a timestamped file under the app data logs folder. A
                // failure while writing it is swallowed so the error message below still shows.
                var crashDir = System.IO.Path.Combine(SettingsService.Instance.AppDataFolder, "logs");
                System.IO.Directory.CreateDirectory(crashDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(crashDir, $"login-error-{DateTime.Now:yyyyMMdd-HHmmss}.txt"), ex.ToString());
            }
            catch (Exception ex2) { ClientDiagnostics.Swallow(ex2); }
            ShowError("登录过程发生异常：" + ex.Message);
        }
        finally
        {
            PrimaryBtn.IsEnabled = true;
        }
    }

    /// <summary>构建登录候选端点（局域网优先）：地址栏当前值 > 上次使用主机 > 云端服务地址。</summary>
    private List<EndpointCandidate> BuildCandidates()
    {
        var list = new List<EndpointCandidate>();
        var settings = SettingsService.Instance;

        // 候选仅来自地址栏与已保存的设置，不写死固定域名/IP。
        var typed = ServerAddressBox.Text?.Trim() ?? "";
        var cloud = settings.CloudServerAddress?.Trim() ?? "";

        // The typed address counts as the cloud candidate only when its normalized key equals the
        // saved cloud address. Otherwise it is treated as a LAN host.
        if (typed.Length > 0)
        {
            // 地址栏与「云」相同 → 视为云端候选，否则视为局域网主机候选（局域网优先）。
            bool typedIsLan = cloud.Length == 0 || EndpointKey(typed) != EndpointKey(cloud);
            Add(typed, "地址栏", isCloud: !typedIsLan);
        }
        // If this matches the typed address, Add skips it and the entry keeps its address-bar
        // source label.
        Add(settings.ServerAddress, "上次使用主机");
        Add(cloud, "云端服务", isCloud: true);

        return list;

        // Skips blank values, normalizes with EnsureScheme and drops any endpoint whose key is
        // already listed. The first Add for an endpoint wins, so the call order above sets the
        // priority.
        void Add(string? raw, string source, bool isCloud = false)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            var addr = EnsureScheme(raw);
            if (list.Any(c => EndpointKey(c.Address) == EndpointKey(addr))) return;
            list.Add(new EndpointCandidate { Address = addr, Source = source, IsCloud = isCloud });
        }
    }

    private static string EnsureScheme(string address)
    {
        var s = (address ?? "").Trim();
        // When DetectFullBase gives no result, the address is treated as bare host:port and plain
        // http is prefixed.
        return NorvalorApiClient.DetectFullBase(s) ?? ("http://" + s);
    }

    private static string EndpointKey(string address)
        => (EnsureScheme(address)).TrimEnd('/').ToLowerInvariant();

    /// <summary>探测某个端点是否存活（探 /api/health）。</summary>
    private static async Task<bool> IsServerAliveAsync(string address, int timeoutMs = 2500)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // The trailing slash is trimmed first so the health path is appended with exactly one
            // separator.
            var url = EnsureScheme(address).TrimEnd('/') + "/api/health";
            using var resp = await http.GetAsync(url);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Address is already normalized with a scheme. Source is the label shown in status and error
    /// messages. IsCloud selects which settings are written after login.
    /// </summary>
    private sealed class EndpointCandidate
    {
        public string Address { get; set; } = "";
        public string Source { get; set; } = "";
        public bool IsCloud { get; set; }
    }

    /// <summary>
    /// Address is bare "ip:port" without a scheme, and it is copied into the address box when the
    /// entry is chosen.
    /// </summary>
    private sealed class HostOption
    {
        public string Display { get; set; } = "";
        public string Address { get; set; } = "";
    }
}
