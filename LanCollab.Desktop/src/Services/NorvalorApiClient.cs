/*
 * Sends HTTP calls to a host server and decides whether they go to the LAN host or to an optional
 * cloud URL. The calls cover login, data tables, chat, accounts, device binding, shared-disk
 * settings, attendance and remote power commands. Routing lives in the Files client's Host, Port
 * and FullBase, and BaseUrl builds every request URL from them, so changing FullBase redirects all
 * later calls. SetServer records the primary address and starts a 3-second heartbeat that moves
 * FullBase to the cloud when health fails and back when the primary answers again. Most endpoint
 * methods come as blocking/async pairs that catch errors and return null, false or an (Ok, Error)
 * tuple.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared;

using HostClient = NORVALOR.Shared.Services.HostClient;

namespace LanCollab.Desktop.Services
{
    /// <summary>主机 / 云端 HTTP 接口客户端：封装共享层 HostClient，负责路由切换、健康心跳与各业务接口调用。</summary>
    public class NorvalorApiClient
    {
        public const int DefaultPort = 8080;

        /// <summary>
        /// Process-wide instance. Route, token and timer state belong to the instance, but the two
        /// HttpClient fields are static, so the auth header set on _dataHttp is shared by anything
        /// that uses that client.
        /// </summary>
        public static NorvalorApiClient Instance { get; } = new NorvalorApiClient();

        // ================== 共享层底层客户端 ==================

        /// <summary>共享层通用文件/资源客户端。</summary>
        public HostClient Files { get; } = new HostClient();

        /// <summary>登录成功后保存的会话 token（服务端校验）。</summary>
        public string AuthToken { get; private set; } = "";

        /// <summary>签名链接验签密钥，由登录响应下发。</summary>
        public string ShareSigSecret { get; private set; } = "";

        /// <summary>
        /// Stores the session token and pushes it to both HTTP paths. A blank token clears the
        /// stored token and the header. A blank shareSigSecret leaves the previous secret unchanged
        /// instead of clearing it.
        /// </summary>
        public void SetAuthToken(string token, string shareSigSecret = null)
        {
            // Normalises the token to "" rather than null, so the Length checks below never need a
            // null test.
            AuthToken = string.IsNullOrWhiteSpace(token) ? "" : token.Trim();
            if (!string.IsNullOrWhiteSpace(shareSigSecret))
                ShareSigSecret = shareSigSecret.Trim();

            // 同步到静态 _dataHttp 的默认请求头（数据接口用静态 _dataHttp，不是 Files 的实例头）
            try
            {
                // Removing first is needed because adding a header name that already exists
                // appends a second value rather than replacing it; it also clears the header when
                // the new token is empty.
                _dataHttp.DefaultRequestHeaders.Remove("X-Auth-Token");
                if (AuthToken.Length > 0)
                    _dataHttp.DefaultRequestHeaders.Add("X-Auth-Token", AuthToken);
            }
            catch { }

            // 同步到共享层 Files 客户端
            try
            {
                // The shared client is given null rather than "" when there is no token.
                Files.SetAuthToken(AuthToken.Length > 0 ? AuthToken : null);
            }
            catch { }
        }

        // ================== 连接健康 / 自动重连 ==================

        private System.Threading.Timer _healthTimer;

        /// <summary>
        /// Reads the shared client's reachability flag; BeatOnceAsync samples it before and after
        /// each beat to decide whether to raise HealthChanged.
        /// </summary>
        public bool IsHealthy => Files.IsReachable;

        /// <summary>
        /// Raised from the heartbeat, which runs on a thread-pool timer callback, so handlers that
        /// touch UI must marshal to their own thread.
        /// </summary>
        public event Action HealthChanged;

        // ================== 局域网优先 / 云端兜底 的路由 ==================

        private readonly object _routeLock = new object();

        /// <summary>
        /// SetServer 设置的原始地址（比如 192.168.1.23:8080）。
        /// 不会随 Files.FullBase 变化，兜底态下用它探测原主机是否恢复。
        /// </summary>
        public string PrimaryAddress { get; private set; } = "";

        /// <summary>原始地址本身就是云端 URL（直连云端，不算兜底）。</summary>
        public bool IsPrimaryCloudUrl
        {
            // True only when PrimaryAddress is itself a full URL that equals the cloud URL after
            // trimming the trailing slash, ignoring case. In that state the client is simply
            // connected to the cloud, and no fallback switching applies.
            get
            {
                // Read once, because every read of CloudServerUrl goes back to the settings
                // service.
                var cloud = CloudServerUrl;
                if (cloud == null) return false;
                // An IP:port primary gives null here, so the property is false for every non-URL
                // primary.
                var primary = DetectFullBase(PrimaryAddress);
                return primary != null && string.Equals(primary.TrimEnd('/'), cloud, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>云端 URL（可选）。配置后：主机不可达 → 自动切到云端继续服务。</summary>
        public string CloudServerUrl
        {
            // Re-read from settings on every access, so a changed cloud address takes effect on
            // the next heartbeat without restarting anything.
            get
            {
                // Blank or whitespace means no cloud is configured, and callers test for that by
                // comparing against null.
                var u = SettingsService.Instance.CloudServerAddress;
                // Trailing slashes are trimmed so that equality checks against FullBase, which is
                // also stored trimmed, line up.
                return string.IsNullOrWhiteSpace(u) ? null : u.Trim().TrimEnd('/');
            }
        }

        /// <summary>主机上报的公网地址（由 /api/cloudinfo 返回）。</summary>
        public string HostPublicUrl { get; private set; } = "";

        /// <summary>当前是否运行在"兜底态"（原主机不可达、正在用云端）。</summary>
        public bool IsCloudFallback =>
            !IsPrimaryCloudUrl &&
            CloudServerUrl != null &&
            Files.FullBase != null &&
            string.Equals(Files.FullBase.TrimEnd('/'), CloudServerUrl, StringComparison.OrdinalIgnoreCase);

        /// <summary>地址本身是完整 URL（http:// 或 https://）→ 返回去掉末尾斜杠的它；否则返回 null。</summary>
        public static string DetectFullBase(string address)
        {
            // A null address is treated as empty, and an empty or IP:port address falls through to
            // null.
            var trimmed = (address ?? "").Trim();
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return trimmed.TrimEnd('/');
            // A null FullBase makes BaseUrl build the URL from Host and Port instead.
            return null; // IP:端口 形式
        }

        /// <summary>设置主机地址并重新开始健康心跳</summary>
        public void SetServer(string address)
        {
            // The same lock guards every write to FullBase in SwitchDataToCloudNow and the
            // heartbeat, so a beat cannot observe or overwrite a half-applied address change.
            lock (_routeLock)
            {
                // The raw address is kept apart from FullBase so the heartbeat can probe the
                // original host while FullBase points at the cloud.
                PrimaryAddress = (address ?? "").Trim();
                Files.Host     = ExtractHost(address);
                Files.Port     = ExtractPort(address);
                Files.FullBase = DetectFullBase(address);
            }
            // Runs outside the lock; it stops any previous timer, fires one beat at once and then
            // one every 3 seconds.
            StartHealthCheck();
        }

        // ================== 数据层"主机断连立刻抢连云端" ==================

        /// <summary>
        /// 数据接口调用失败时立刻切到云端（不等下一次心跳）。
        /// 切换后在后台重新拉一轮数据；未配置云端或已在云端时直接返回。
        /// </summary>
        public void SwitchDataToCloudNow()
        {
            // Returns early when no cloud is configured, so callers may invoke this on every data
            // failure without checking first.
            var cloud = CloudServerUrl;
            // CloudServerUrl already maps blank to null, so this test is really the null case.
            if (string.IsNullOrWhiteSpace(cloud)) return;
            // Taken so this switch does not race the heartbeat's own switch or switch-back.
            lock (_routeLock)
            {
                // The same comparison as IsCloudFallback, but without the IsPrimaryCloudUrl test:
                // if FullBase already equals the cloud, nothing is done and no extra sync is
                // started.
                var cloudTrim = cloud.TrimEnd('/');
                if (Files.FullBase == null ||
                    !string.Equals(Files.FullBase.TrimEnd('/'), cloudTrim, StringComparison.OrdinalIgnoreCase))
                {
                    // From here on, every BaseUrl-based call goes to the cloud until a heartbeat
                    // sees the primary answer and switches back.
                    Files.FullBase = cloudTrim;
                    // 数据表切到云端 → 立刻拉一轮（后台，不阻塞调用方）
                    _ = Task.Run(() => DataSyncClient.Instance.Start(BaseHttpUrl));
                }
            }
        }

        // ================== 云端服务器自识别 ==================

        /// <summary>
        /// 查询主机 /api/cloudinfo：返回云端是否已连接、云端 URL 与主机公网地址（有则记录到 HostPublicUrl）。
        /// </summary>
        public async Task<(bool Connected, string CloudUrl, string PublicHostUrl)> FetchCloudInfoAsync(string hostBase)
        {
            // Returns (false, null, null) on any failure: non-2xx, unparsable JSON, a missing or
            // false "Ok", or a network error.
            try
            {
                var url = DetectFullBase(hostBase);
                var endpoint = url != null ? url + "/api/cloudinfo" : "http://" + hostBase + "/api/cloudinfo";
                // Uses the static _http client with its 10-second timeout; SetAuthToken only adds
                // the token header to _dataHttp.
                using var resp = await _http.GetAsync(endpoint);
                if (!resp.IsSuccessStatusCode) return (false, null, null);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Property names here are matched exactly by JsonDocument, unlike the
                // case-insensitive options used for typed deserialisation. A non-boolean "Ok"
                // throws and ends in the catch below.
                if (!root.TryGetProperty("Ok", out var ok) || !ok.GetBoolean()) return (false, null, null);
                var connected = root.TryGetProperty("CloudConnected", out var cc) && cc.GetBoolean();
                var cloud = root.TryGetProperty("CloudServer", out var cu) ? cu.GetString() : null;
                var publicUrl = root.TryGetProperty("PublicHostUrl", out var pu) ? pu.GetString() : null;
                // Only a non-blank public URL overwrites HostPublicUrl, so a reply that omits it
                // keeps the last known value.
                if (!string.IsNullOrWhiteSpace(publicUrl)) HostPublicUrl = publicUrl.Trim().TrimEnd('/');
                // Connected is reported only when the host says it is connected and also supplies
                // a non-blank cloud URL; the raw cloud and public values are returned either way.
                return (connected && !string.IsNullOrWhiteSpace(cloud), cloud, publicUrl);
            }
            catch { }
            return (false, null, null);
        }

        /// <summary>
        /// Safe to call when no timer exists; stopping before disposal means the timer schedules no
        /// further callbacks.
        /// </summary>
        public void StopHealthCheck()
        {
            // Infinite due time and period stop further callbacks from being scheduled.
            _healthTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _healthTimer?.Dispose();
            // Cleared so a later StartHealthCheck or StopHealthCheck sees no timer.
            _healthTimer = null;
        }

        /// <summary>
        /// Private; it is only reached through SetServer, so the heartbeat always follows an
        /// address change.
        /// </summary>
        private void StartHealthCheck()
        {
            // Stops the old timer so that repeated SetServer calls never leave two heartbeats
            // running.
            StopHealthCheck();
            // An immediate beat on the thread pool, so health and route state update without
            // waiting 3 seconds.
            _ = Task.Run(BeatOnceAsync);
            // The async lambda is fire-and-forget from the timer's point of view; BeatOnceAsync
            // catches its own failures in phases B and C.
            _healthTimer = new Timer(async _ => await BeatOnceAsync(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// 心跳核心（3 秒一跳）：
        /// 1) 兜底态下 → 探测原主机地址，恢复了就自动切回；
        /// 2) 常规健康上报；局域网直连时回写共享配置并检查远程关机指令；
        /// 3) 主机不可达 + 配置了云端 → 探测云端，可达则切到云端。
        /// </summary>
        private async Task BeatOnceAsync()
        {
            // Snapshots taken before any probe, so the comparisons at the end report only changes
            // made during this beat.
            bool prev = Files.IsReachable;
            // Computed before phase A, so a switch back to the LAN in this beat is seen as a
            // change at the end.
            bool prevCloud = IsCloudFallback;
            var device = Environment.MachineName;
            // The account reported with health comes from the logged-in user first, then saved
            // settings, then "".
            var user = AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.Account ?? "";

            try
            {
                // ---- 阶段 A：兜底态下，探测原主机恢复没恢复 ----
                if (IsCloudFallback && !string.IsNullOrWhiteSpace(PrimaryAddress))
                {
                    // A short 2.5-second probe of /api/health on the original address, using a
                    // separate client so the route is not touched unless it answers.
                    bool primaryBack = await ProbeEndpointAsync(PrimaryAddress, 2500);
                    if (primaryBack)
                    {
                        lock (_routeLock)
                        {
                            // Checked again inside the lock because SwitchDataToCloudNow or an
                            // overlapping beat may have changed the route between the probe and
                            // taking the lock.
                            if (IsCloudFallback) // 双重确认
                            {
                                // For an IP:port primary this sets FullBase back to null, and
                                // BaseUrl then rebuilds the URL from the Host and Port that
                                // SetServer stored.
                                Files.FullBase = DetectFullBase(PrimaryAddress);

                                // Starts a background data pull from the restored host so local
                                // data is refilled after the switch.
                                _ = Task.Run(() => DataSyncClient.Instance.Start(BaseHttpUrl));
                            }
                        }
                    }
                }

                // ---- 阶段 B：常规 /api/health，发到当前 FullBase ----
                var health = await Files.HealthAsync(device, user, "0.2.0");

                // ---- 阶段 C：局域网直连 → 服务端推送的共享配置回写 settings，并检查远程关机指令 ----
                if (!IsCloudFallback)
                {
                    // Only on a LAN route, so paths reported by the cloud never overwrite local
                    // share settings.
                    SyncShareConfig(health.ShareRoots, health.ChatStorePath, health.ApprovalStorePath, health.OtherDataPath, health.DiskConfigs);
                    // Power commands are only polled over the LAN route, once per successful beat.
                    await CheckPowerCommandAsync();
                }
            }
            catch
            {
                // 主机不可达 → 探测云端，可达则切过去
                var cloud = CloudServerUrl;
                // Switches only when the primary is not itself the cloud, a cloud is configured,
                // the route is not already on the cloud, and a 2.5-second probe of the cloud
                // succeeds.
                if (!IsPrimaryCloudUrl && cloud != null && !IsCloudFallback
                    && await ProbeEndpointAsync(cloud, 2500))
                {
                    lock (_routeLock)
                    {
                        if (!IsCloudFallback)
                        {
                            // The cloud URL from settings, already trimmed, so IsCloudFallback
                            // becomes true right away.
                            Files.FullBase = cloud;
                            _ = Task.Run(() => DataSyncClient.Instance.Start(BaseHttpUrl));
                        }
                    }
                    try
                    {
                        // A health call against the new route so the reachability flag reflects
                        // the cloud before the checks at the end; a failure here is ignored.
                        await Files.HealthAsync(device, user, "0.2.0");
                    }
                    catch { }
                }
            }

            // 结果判定
            if (prevCloud != IsCloudFallback)
            {
                // Sends one user-facing message: one text when the route has moved to the cloud,
                // and another when it has moved back to the LAN.
                RouteChanged?.Invoke(IsCloudFallback
                    ? "主机离线或网络中断，已自动切换到云端服务（主机恢复后自动切回）"
                    : "主机已恢复在线，已自动切回局域网直连");
            }
            // Fires only on a flip of reachability, not on every beat, so handlers see transitions
            // rather than a 3-second stream.
            if (prev != Files.IsReachable) HealthChanged?.Invoke();
        }

        // ---- 探测工具 ----

        private static async Task<bool> ProbeEndpointAsync(string address, int timeoutMs = 3000)
        {
            // Returns false instead of throwing, whether the cause is an empty address, a timeout,
            // a DNS or connection failure, or a non-2xx status.
            try
            {
                var baseUrl = (address ?? "").Trim().TrimEnd('/');
                if (baseUrl.Length == 0) return false;
                if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    baseUrl = "http://" + baseUrl;

                // A fresh client per probe, so the short timeout applies only here and no auth
                // header or shared connection state is involved.
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                using var resp = await http.GetAsync(baseUrl + "/api/health");
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Carries a human-readable message describing the direction of a route switch.
        /// </summary>
        public event Action<string> RouteChanged;

        /// <summary>
        /// Raised after SyncShareConfig saved changed share settings and asked the file share
        /// service to refresh.
        /// </summary>
        public event Action SharedDisksChanged;

        /// <summary>
        /// Last values applied from the host. Keeping them lets an unchanged beat skip the save,
        /// refresh and event every 3 seconds. They start null, so the first sync with data always
        /// applies.
        /// </summary>
        private List<string> _lastSyncedShareRoots;
        /// <summary>
        /// Disk configs are compared through their JSON text, because the host returns a new list
        /// object on each beat.
        /// </summary>
        private string _lastSyncedDiskConfigsJson;
        private string _lastChatStorePath;
        private string _lastApprovalStorePath;
        private string _lastOtherDataPath;

        /// <summary>
        /// Applies share settings sent by the host to local settings, and saves only when at least
        /// one value differs from what was last applied.
        /// </summary>
        private void SyncShareConfig(List<string> roots, string chatStorePath, string approvalStorePath, string otherDataPath, List<SharedDiskConfig> diskConfigs = null)
        {
            try
            {
                // Example: ["D:\\Share", "d:\\share", " "] becomes ["D:\\Share"]: the blank is
                // dropped, each path is made full, and duplicates are removed ignoring case,
                // keeping the first.
                var normalized = roots?
                    .Where(r => !string.IsNullOrWhiteSpace(r))
                    .Select(SafeFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();

                // An empty or missing root list ends the whole sync, so store paths and disk
                // configs in that reply are not applied either.
                if (normalized.Count == 0) return;

                bool changed = false;
                // An order-sensitive comparison, so the same roots in a different order count as a
                // change.
                if (_lastSyncedShareRoots == null || !_lastSyncedShareRoots.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    _lastSyncedShareRoots = normalized;
                    SettingsService.Instance.SharedDisks = normalized;
                    changed = true;
                }

                var settings = SettingsService.Instance;

                // Blank values are ignored and never clear a setting, and the comparison here is
                // case-sensitive, unlike the roots.
                if (!string.IsNullOrWhiteSpace(chatStorePath) && chatStorePath != _lastChatStorePath)
                {
                    _lastChatStorePath = chatStorePath;
                    settings.ChatStorePath = chatStorePath;
                    changed = true;
                }
                if (!string.IsNullOrWhiteSpace(approvalStorePath) && approvalStorePath != _lastApprovalStorePath)
                {
                    _lastApprovalStorePath = approvalStorePath;
                    settings.ApprovalStorePath = approvalStorePath;
                    changed = true;
                }
                if (!string.IsNullOrWhiteSpace(otherDataPath) && otherDataPath != _lastOtherDataPath)
                {
                    _lastOtherDataPath = otherDataPath;
                    settings.OtherDataPath = otherDataPath;
                    changed = true;
                }
                if (diskConfigs != null)
                {
                    // Serialised with the shared options, so null members are left out of the
                    // comparison text.
                    var diskJson = System.Text.Json.JsonSerializer.Serialize(diskConfigs, _remoteJsonOpts);
                    if (diskJson != _lastSyncedDiskConfigsJson)
                    {
                        _lastSyncedDiskConfigsJson = diskJson;
                        settings.DiskConfigs = diskConfigs;
                        changed = true;
                    }
                }
                // One save, one refresh and one event per beat, however many fields changed.
                if (changed)
                {
                    settings.Save();
                    FileShareService.Instance.RefreshRemoteSharedDisks();
                    SharedDisksChanged?.Invoke();
                }
            }
            catch { }
        }

        /// <summary>手动触发一次配置同步（如员工端启动时）</summary>
        public async void SyncNow()
        {
            // async void: the caller cannot await completion, so all failures are swallowed here.
            try
            {
                // Null device, user and version are passed, so this call only fetches the config
                // and reports no client identity.
                var health = await Files.HealthAsync(null, null, null);
                SyncShareConfig(health.ShareRoots, health.ChatStorePath, health.ApprovalStorePath, health.OtherDataPath, health.DiskConfigs);
            }
            catch { }
        }

        /// <summary>
        /// Path.GetFullPath throws on invalid characters or malformed paths; the raw string is kept
        /// in that case so one bad root does not drop the rest.
        /// </summary>
        private static string SafeFullPath(string p)
        {
            try { return Path.GetFullPath(p); }
            catch { return p; }
        }

        /// <summary>手工地址标准化：去首尾空白，全角冒号转半角，去掉全角空格与所有空格</summary>
        public static string NormalizeAddress(string address)
        {
            var s = (address ?? "").Trim().Replace('：', ':').Replace('\u3000', ' ').Replace(" ", "");
            return s;
        }

        /// <summary>从 "192.168.1.23:8080" 或 "http://192.168.1.23:8080" 提取 IP</summary>
        public static string ExtractHost(string address)
        {
            // Normalises first, so full-width colons and stray spaces do not break the colon
            // search below.
            var s = NormalizeAddress(address);
            // An empty address maps to the loopback host.
            if (s.Length == 0) return "127.0.0.1";
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(7);
            else if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(8);
            var slash = s.IndexOf('/');
            if (slash >= 0) s = s.Substring(0, slash);
            // A bracketed IPv6 literal: "[fe80::1]:8080" gives "fe80::1".
            if (s.StartsWith("["))
            {
                var idx = s.IndexOf(']');
                if (idx > 0) return s.Substring(1, idx - 1);
            }
            var colon = s.LastIndexOf(':');
            // Only a single colon is treated as a port separator. An unbracketed IPv6 text such as
            // "fe80::1" has several colons and is returned whole.
            if (colon > 0 && s.IndexOf(':') == colon) return s.Substring(0, colon);
            return s;
        }

        /// <summary>提取端口，解析不出有效端口时返回默认端口 8080。</summary>
        public static int ExtractPort(string address)
        {
            // Unlike ExtractHost there is no empty check; an empty string finds no colon and falls
            // through to DefaultPort.
            var s = NormalizeAddress(address);
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(7);
            else if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(8);
            var slash = s.IndexOf('/');
            if (slash >= 0) s = s.Substring(0, slash);
            if (s.StartsWith("["))
            {
                var idx = s.IndexOf(']');
                // Reads digits after "]:", e.g. "[::1]:9000" gives 9000, while "[::1]" with no
                // port gives 8080.
                if (idx > 0 && idx + 1 < s.Length && s[idx + 1] == ':')
                    return int.TryParse(s.Substring(idx + 2), out var p) ? p : DefaultPort;
                return DefaultPort;
            }
            var colon = s.LastIndexOf(':');
            if (colon > 0 && s.IndexOf(':') == colon && int.TryParse(s.Substring(colon + 1), out var port)) return port;
            return DefaultPort;
        }

        /// <summary>
        /// Points the route at the given address and posts the credentials. It does not change
        /// PrimaryAddress or start the heartbeat; SetServer does both. It never throws and reports
        /// every failure through Ok=false and Error.
        /// </summary>
        public async Task<RemoteAuthResponse> LoginAsync(string address, string account, string password)
        {
            // 把登录指向 address（可以是 IP:端口 或 http://域名:端口 或 http://IP:端口）
            Files.Host     = ExtractHost(address);
            // Set before building the URL, since BaseUrl reads these fields.
            Files.Port     = ExtractPort(address);
            Files.FullBase = DetectFullBase(address);
            // With a full URL as address this uses it directly; otherwise it is rebuilt from Host
            // and Port.
            var url = BaseUrl + "/api/auth/login";
            // Default serialiser options, so the property names stay "Account" and "Password" as
            // written.
            var payload = JsonSerializer.Serialize(new { Account = account, Password = password });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            try
            {
                // Goes through _http, which carries no token header; the token only exists after
                // this call succeeds.
                using var resp = await _http.PostAsync(url, content);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return new RemoteAuthResponse { Ok = false, Error = $"HTTP {(int)resp.StatusCode}: {Truncate(body)}" };
                // Case-insensitive options, so "ok" or "Ok" in the reply both bind.
                var result = JsonSerializer.Deserialize<RemoteAuthResponse>(body, _remoteJsonOpts);
                if (result == null) return new RemoteAuthResponse { Ok = false, Error = "服务器返回无法解析" };
                // 登录成功后立刻保存会话 token（后续全部受保护接口都会带上）
                if (result.Ok) SetAuthToken(result.Token, result.ShareSigSecret);
                // A failed login reply with Ok=false is returned as the server sent it, without
                // touching the stored token.
                return result;
            }
            catch (HttpRequestException hre)
            {
                // Connection-level failures such as refused or unresolved hosts, with the URL that
                // was tried in the message.
                return new RemoteAuthResponse { Ok = false, Error = $"无法连接主机 {BaseUrl}，请确认主机端已启动或云端服务在线：{hre.Message}" };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 10-second timeout as a TaskCanceledException.
                return new RemoteAuthResponse { Ok = false, Error = $"连接主机 {BaseUrl} 超时" };
            }
            catch (Exception ex)
            {
                return new RemoteAuthResponse { Ok = false, Error = "登录失败：" + ex.Message };
            }
        }

        /// <summary>
        /// Keeps error messages short: a 250-character body becomes its first 200 characters plus
        /// "…", and null or empty becomes "".
        /// </summary>
        private static string Truncate(string s, int max = 200) => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max] + "…");

        private string BaseUrl => Files.FullBase ?? $"http://{ExtractHost(Files.Host)}:{ExtractPort($"{Files.Host}:{Files.Port}")}";
        /// <summary>
        /// Public view of the current route, passed to the data sync client when the route
        /// switches.
        /// </summary>
        public string BaseHttpUrl => BaseUrl;

        /// <summary>远端：把主机 SQLite 全量数据拉回客户端内存（HTTP API 直走 _dataHttp，而非 Files）。</summary>
        public RemoteDataAll GetDataAll()
        {
            // Blocks the calling thread on the async call, so it belongs off the UI thread. Any
            // failure, including a non-2xx status, gives null.
            try
            {
                // Uses _dataHttp, which carries the auth header and a 120-second timeout, suited
                // to a large full-data reply.
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/data/all").GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<RemoteDataAll>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>GetDataAll 的异步版本。</summary>
        public async Task<RemoteDataAll> GetDataAllAsync()
        {
            try
            {
                // The same request as GetDataAll without blocking; null means no data and does not
                // say why.
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/data/all");
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<RemoteDataAll>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Success means only a 2xx status; the body is not read. Null members of the payload are
        /// left out by the shared options.
        /// </summary>
        public Task<bool> PostDataTableAsync(string table, object payload)
            => PostJsonAsync(BaseUrl + "/api/data/" + table, JsonSerializer.Serialize(payload, _remoteJsonOpts));

        /// <summary>
        /// Blocking form of PostDataTableAsync with the same success rule.
        /// </summary>
        public bool PostDataTable(string table, object payload)
            => PostJson(BaseUrl + "/api/data/" + table, JsonSerializer.Serialize(payload, _remoteJsonOpts));

        /// <summary>把登录用户名一起带上，服务器端用它做审计显示</summary>
        public (bool ok, string? error) ApproveVoucher(string id, string state)
            => PostJsonAuth(BaseUrl + "/api/voucher/approve", new { Id = id, State = state, Auditor = AuthService.Instance.CurrentUser?.Name ?? "" });

        /// <summary>
        /// Uses the shared options, so unset project fields are left out rather than sent as null.
        /// </summary>
        public bool PostProject(ProjectItem project)
            => PostJson(BaseUrl + "/api/project", JsonSerializer.Serialize(project, _remoteJsonOpts));

        /// <summary>
        /// Only a 2xx status counts as success; the reply body is not inspected.
        /// </summary>
        public bool PostProjectDelete(string id)
            => PostJson(BaseUrl + "/api/project/delete", JsonSerializer.Serialize(new { Id = id }));

        /// <summary>
        /// Serialised with the shared options, so null fields of the message are not sent.
        /// </summary>
        public bool PostChatMessage(ChatMessage m)
            => PostJson(BaseUrl + "/api/chat/message", JsonSerializer.Serialize(m, _remoteJsonOpts));

        /// <summary>
        /// Identifies the message by Id only.
        /// </summary>
        public bool PostChatMessageDelete(string id)
            => PostJson(BaseUrl + "/api/chat/message/delete", JsonSerializer.Serialize(new { Id = id }));

        /// <summary>
        /// Clears by conversation; only the status code decides the result.
        /// </summary>
        public bool PostChatMessageClear(string conversationId)
            => PostJson(BaseUrl + "/api/chat/message/clear", JsonSerializer.Serialize(new { ConversationId = conversationId }));

        /// <summary>通知主机该会话已读。</summary>
        public (bool Ok, string? Error) MarkConversationRead(string conversationId)
            => PostJsonAuth(BaseUrl + "/api/conv/read", new { ConversationId = conversationId });

        /// <summary>注册账户（需操作员账户密码）</summary>
        public (bool Ok, string? Error) RegisterAccount(string operatorAccount, string operatorPassword, string account, string password, string name, string role)
            => PostAuth("register", new { OperatorAccount = operatorAccount, OperatorPassword = operatorPassword, Account = account, Password = password, Name = name, Role = role });

        /// <summary>
        /// Sent to the "update" action; the operator credentials travel in the body with the
        /// change.
        /// </summary>
        public (bool Ok, string? Error) UpdateAccountRemote(string operatorAccount, string operatorPassword, string account, string newAccount, string newPassword, string role)
            => PostAuth("update", new { OperatorAccount = operatorAccount, OperatorPassword = operatorPassword, Account = account, NewAccount = newAccount, NewPassword = newPassword, Role = role });

        /// <summary>
        /// Sent to the "delete" action with the operator credentials.
        /// </summary>
        public (bool Ok, string? Error) DeleteAccountRemote(string operatorAccount, string operatorPassword, string account)
            => PostAuth("delete", new { OperatorAccount = operatorAccount, OperatorPassword = operatorPassword, Account = account });

        /// <summary>修改本人密码（校验旧密码）</summary>
        public (bool Ok, string? Error) ChangePasswordRemote(string account, string oldPassword, string newPassword)
            => PostAuth("change-password", new { Account = account, OldPassword = oldPassword, NewPassword = newPassword });

        /// <summary>
        /// Blocking POST for callers that only need a status; exceptions become false.
        /// </summary>
        private bool PostJson(string url, string json)
        {
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = _dataHttp.PostAsync(url, content).GetAwaiter().GetResult();
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // ================= 账户管理 =================

        private (bool Ok, string? Error) PostAuth(string action, object payload)
            => PostJsonAuth(BaseUrl + "/api/auth/" + action, payload);

        /// <summary>
        /// Default serialiser options, so null payload members are sent as explicit nulls. A 2xx
        /// reply still fails unless its JSON parses with Ok=true; the server's Error is used, or a
        /// generic text when it is missing.
        /// </summary>
        private (bool Ok, string? Error) PostJsonAuth(string url, object payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = _dataHttp.PostAsync(url, content).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(body)}");
                var r = JsonSerializer.Deserialize<RemoteAuthResponse>(body, _remoteJsonOpts);
                return r?.Ok == true ? (true, null) : (false, r?.Error ?? "操作失败");
            }
            catch (Exception ex) { return (false, "无法连接主机：" + ex.Message); }
        }

        // ================= 设备绑定 =================

        /// <summary>预绑定申请：把本机信息登记到主机，失败时由 Error 说明原因</summary>
        public (bool Ok, string? Error) BindPrepare(string pcId, string pcName, string macs, string bindToken, string account)
            => PostJsonBind(BaseUrl + "/api/bind/prepare", new { PcId = pcId, PcName = pcName, Macs = macs, BindToken = bindToken, Account = account });

        // ================= 异步方法（UI 线程优先使用，防止阻塞）=================

        public Task<(bool Ok, string? Error)> BindPrepareAsync(string pcId, string pcName, string macs, string bindToken, string account)
            => PostJsonBindAsync(BaseUrl + "/api/bind/prepare", new { PcId = pcId, PcName = pcName, Macs = macs, BindToken = bindToken, Account = account });

        // ================= 同步方法（出 UI，阻塞式）=================

        /// <summary>查账户的绑定设备列表</summary>
        public BindListResponse? GetBindings(string? account)
        {
            // Returns null on any failure, so callers cannot tell an empty list from an
            // unreachable host.
            try
            {
                var url = BaseUrl + "/api/bind/list";
                // A blank account sends no query at all, unlike GetBindingsAsync, which always
                // sends the parameter.
                if (!string.IsNullOrWhiteSpace(account)) url += "?account=" + Uri.EscapeDataString(account);
                using var resp = _dataHttp.GetAsync(url).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<BindListResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>解绑指定设备</summary>
        public (bool Ok, string? Error) BindUnbind(string? account, string pcId)
            => PostJsonBind(BaseUrl + "/api/bind/unbind", new { Account = account, PcId = pcId });

        /// <summary>
        /// 每轮心跳时查主机有没有指令给自己。
        /// shutdown（远程关机）→ 确认 + 延迟 15 秒执行系统关机命令。
        /// </summary>
        private async Task CheckPowerCommandAsync()
        {
            // Errors are swallowed, so a failed poll just waits for the next heartbeat.
            try
            {
                var pcName = Environment.MachineName;
                // The machine name is what the host uses to address commands to this PC.
                if (string.IsNullOrWhiteSpace(pcName)) return;

                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/power/command?pcName=" + Uri.EscapeDataString(pcName));
                var json = await resp.Content.ReadAsStringAsync();
                // The body is read before the status check, but ignored on a non-2xx reply.
                if (!resp.IsSuccessStatusCode) return;

                using var doc = JsonDocument.Parse(json);
                // Lower-case "ok" and "command" are matched exactly here, unlike the "Ok" used by
                // the cloudinfo reply.
                if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return;
                // A missing command becomes "", so only "shutdown" in any letter case goes on.
                if (!string.Equals(doc.RootElement.TryGetProperty("command", out var cmd) ? cmd.GetString() : "", "shutdown", StringComparison.OrdinalIgnoreCase)) return;

                // 向主机确认已收到
                _ = AckPowerCommandAsync(pcName);

                // 延迟 15 秒后执行系统关机
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(15));
                        // Runs the Windows shutdown command with no further delay after the
                        // 15-second wait, without a shell or visible window.
                        Process.Start(new ProcessStartInfo("shutdown", "/s /t 0 /c \"NORVALOR 远程关机\"") { UseShellExecute = false, CreateNoWindow = true });
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The acknowledgement is fire-and-forget; the reply is disposed unread and errors are
        /// ignored.
        /// </summary>
        private async Task AckPowerCommandAsync(string pcName)
        {
            try
            {
                using var content = new StringContent(
                    JsonSerializer.Serialize(new { PcName = pcName, Ack = true }),
                    Encoding.UTF8, "application/json");
                // Uses the current BaseUrl, so the ack goes to the route that is active when it is
                // sent.
                using var ackResp = await _dataHttp.PostAsync(BaseUrl + "/api/power/command/ack", content);
            }
            catch { }
        }

        /// <summary>查主机当前在线的设备列表。拿不到返回 null。</summary>
        public List<OnlineDeviceDto>? GetOnlineDevices()
        {
            // Unwraps the reply's Items list; a reply without items also gives null.
            try
            {
                // Blocks the caller for up to the 120-second client timeout.
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/devices/online").GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                var result = JsonSerializer.Deserialize<OnlineDevicesResponse>(body, _remoteJsonOpts);
                // Returns the wrapped list directly, or null when the reply or its Items is
                // missing.
                return result?.Items;
            }
            catch { return null; }
        }

        /// <summary>异步版（CancellationTokenSource 3秒超时，避免主机在线但响应慢时长时间等待）。</summary>
        public async Task<List<OnlineDeviceDto>?> GetOnlineDevicesAsync()
        {
            try
            {
                // The 3-second token cuts the wait short, well before _dataHttp's 120-second
                // timeout; the cancellation is caught and gives null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/devices/online", cts.Token);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                var result = JsonSerializer.Deserialize<OnlineDevicesResponse>(body, _remoteJsonOpts);
                return result?.Items;
            }
            catch { return null; }
        }

        /// <summary>底层 POST（通用），把 bind 相关接口（prepare/unbind）统一走这条链。</summary>
        private (bool Ok, string? Error) PostJsonBind(string url, object payload)
        {
            // Shared by both bind actions. A 2xx reply succeeds only when its JSON has a true
            // lower-case "ok"; otherwise the "error" text, or a generic one, is returned.
            try
            {
                // Shared options here, unlike PostJsonAuth, so null fields such as an unset
                // Account are left out.
                var json = JsonSerializer.Serialize(payload, _remoteJsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = _dataHttp.PostAsync(url, content).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(body)}");
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean())
                    return (true, null);
                var err = doc.RootElement.TryGetProperty("error", out var errProp) ? errProp.GetString() : null;
                // A blank server error becomes a generic failure text so callers always get a
                // message.
                return (false, string.IsNullOrWhiteSpace(err) ? "操作失败" : err);
            }
            catch (Exception ex) { return (false, "无法连接主机：" + ex.Message); }
        }

        // ================= 共享配置（主机下发给客户端自动更新）=================

        public RemoteShareSettingsResponse? GetShareConfig()
        {
            // Blocking fetch of share settings; null for any failure.
            try
            {
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/config/share").GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<RemoteShareSettingsResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// A null DiskConfigs is replaced with an empty list so the server always receives an
        /// array.
        /// </summary>
        public (bool Ok, string? Error) SaveShareConfig(string operatorAccount, string operatorPassword, RemoteShareSettingsPayload payload)
            => PostJsonAuth(BaseUrl + "/api/config/share", new
            {
                OperatorAccount = operatorAccount,
                OperatorPassword = operatorPassword,
                SharedDisks = payload.SharedDisks,
                DiskConfigs = payload.DiskConfigs ?? new List<SharedDiskConfig>(),
                ChatStorePath = payload.ChatStorePath,
                ApprovalStorePath = payload.ApprovalStorePath,
                OtherDataPath = payload.OtherDataPath,
            });

        /// <summary>测试到指定地址主机的连通性（GET /api/health，4 秒超时），返回耗时。</summary>
        public (bool Ok, int ElapsedMs, string? Error) TestConnection(string address)
        {
            // Host and port are parsed only for the fallback URL; a full-URL address is used
            // directly.
            var host = ExtractHost(address);
            var port = ExtractPort(address);
            // Started before the request so the elapsed time includes connecting.
            var sw = Stopwatch.StartNew();
            try
            {
                // A separate 4-second client, so testing an address never changes the current
                // route or uses the auth header.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                var testBase = DetectFullBase(address) ?? $"http://{host}:{port}";
                using var resp = http.GetAsync(testBase + "/api/health").GetAwaiter().GetResult();
                sw.Stop();
                // Elapsed milliseconds are returned on success and on failure, so a slow refusal
                // can be told apart from a timeout.
                return resp.IsSuccessStatusCode ? (true, (int)sw.ElapsedMilliseconds, null) : (false, (int)sw.ElapsedMilliseconds, $"HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex) { sw.Stop(); return (false, (int)sw.ElapsedMilliseconds, ex.Message); }
        }

        /// <summary>让主机检测某个路径是否可用</summary>
        public (bool Ok, bool PathOk, string? Error) TestHostPath(string path)
        {
            // Ok reports that the request succeeded; PathOk reports the host's verdict on the
            // path.
            try
            {
                // Default options, so a null path is sent as an explicit null.
                var payload = JsonSerializer.Serialize(new { Path = path }); using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = _dataHttp.PostAsync(BaseUrl + "/api/config/test-path", content).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return (false, false, $"HTTP {(int)resp.StatusCode}");
                var r = JsonSerializer.Deserialize<RemoteShareSettingsResponse>(body, _remoteJsonOpts);
                // Reuses the share-settings reply type to read the Ok, PathOk and Error fields.
                return (r?.Ok == true, r?.PathOk == true, r?.Error);
            }
            catch (Exception ex) { return (false, false, ex.Message); }
        }

        // ================= 考勤 =================

        public AttendanceQueryResponse? GetAttendanceRecords()
        {
            // Blocking fetch of all attendance records; null on any failure.
            try
            {
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/attendance").GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<AttendanceQueryResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>查主机的考勤设置（上班/下班/算加班时刻、周末是否算加班等）</summary>
        public AttendanceSettingsResponse? GetAttendanceSettings()
        {
            // Blocking fetch; null means the settings could not be read.
            try
            {
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/attendance/settings").GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<AttendanceSettingsResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>把新考勤设置推送给主机：上班/下班/加班起算时刻 + 周末是否算加班。</summary>
        public bool PushAttendanceSettings(string workStartTime, string workEndTime, string overtimeStartTime, bool countWeekendOvertime)
        {
            // Time values are sent exactly as given; this client does no format check.
            try
            {
                var url = BaseUrl + "/api/attendance/settings";
                var payload = JsonSerializer.Serialize(new
                {
                    WorkStartTime = workStartTime,
                    WorkEndTime = workEndTime,
                    OvertimeStartTime = overtimeStartTime,
                    CountWeekendOvertime = countWeekendOvertime,
                });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = _dataHttp.PostAsync(url, content).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return false;
                using var doc = JsonDocument.Parse(body);
                // Success needs both a 2xx status and a true lower-case "ok" in the body.
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch { return false; }
        }

        /// <summary>查某员工（或当前登录员工）本月加班统计</summary>
        public OvertimeStatsResponse? GetOvertimeStats(string account, string month)
        {
            // Both filters are optional, and the host decides what to return when they are left
            // out.
            try
            {
                var url = BaseUrl + "/api/attendance/overtime";
                var qs = new List<string>();
                if (!string.IsNullOrWhiteSpace(account)) qs.Add("account=" + Uri.EscapeDataString(account));
                if (!string.IsNullOrWhiteSpace(month)) qs.Add("month=" + Uri.EscapeDataString(month));
                // Example: account "staff01" with a blank month gives
                // "/api/attendance/overtime?account=staff01".
                if (qs.Count > 0) url += "?" + string.Join("&", qs);
                using var resp = _dataHttp.GetAsync(url).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<OvertimeStatsResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// The table name goes into the path unescaped, and the reply is read as a JSON array of T.
        /// </summary>
        public List<T>? GetDataTable<T>(string table)
        {
            try
            {
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/data/" + table).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<List<T>>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>按 id 取聊天图片的 Base64 内容</summary>
        public string? GetChatImageBase64(string id)
        {
            // The id is put into the path as given.
            try
            {
                using var resp = _dataHttp.GetAsync(BaseUrl + "/api/chat/image/" + id).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(body);
                // Returns text only when "ok" is true and "imageBase64" is a JSON string; any
                // other shape gives null.
                if (doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean() &&
                    doc.RootElement.TryGetProperty("imageBase64", out var b64Prop) && b64Prop.ValueKind == JsonValueKind.String)
                    return b64Prop.GetString();
                return null;
            }
            catch { return null; }
        }

        /// <summary>浏览主机上的目录</summary>
        public HostBrowseResponse? BrowseHostPath(string path)
        {
            // A blank path sends no query, leaving the starting point to the host.
            try
            {
                var url = BaseUrl + "/api/browse";
                // The path is trimmed and escaped, e.g. "C:\\Data" becomes "C%3A%5CData".
                if (!string.IsNullOrWhiteSpace(path)) url += "?path=" + Uri.EscapeDataString(path.Trim());
                using var resp = _dataHttp.GetAsync(url).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<HostBrowseResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        // ============================================================
        // 异步方法
        // ============================================================

        private async Task<bool> PostJsonAsync(string url, string json)
        {
            // Async counterpart of PostJson, with the same rule that only a 2xx status counts.
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _dataHttp.PostAsync(url, content);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Async counterpart of PostJsonAuth: default serialisation, and a true Ok parsed from the
        /// reply.
        /// </summary>
        private async Task<(bool Ok, string? Error)> PostJsonAuthAsync(string url, object payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _dataHttp.PostAsync(url, content);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(body)}");
                var r = JsonSerializer.Deserialize<RemoteAuthResponse>(body, _remoteJsonOpts);
                return r?.Ok == true ? (true, null) : (false, r?.Error ?? "操作失败");
            }
            catch (Exception ex) { return (false, "无法连接主机：" + ex.Message); }
        }

        /// <summary>
        /// Async counterpart of PostJsonBind, with the same lower-case "ok" and "error" handling.
        /// </summary>
        private async Task<(bool Ok, string? Error)> PostJsonBindAsync(string url, object payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload, _remoteJsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await _dataHttp.PostAsync(url, content);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(body)}");
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean())
                    return (true, null);
                var err = doc.RootElement.TryGetProperty("error", out var errProp) ? errProp.GetString() : null;
                return (false, string.IsNullOrWhiteSpace(err) ? "操作失败" : err);
            }
            catch (Exception ex) { return (false, "无法连接主机：" + ex.Message); }
        }

        /// <summary>
        /// Non-blocking form of GetShareConfig.
        /// </summary>
        public async Task<RemoteShareSettingsResponse?> GetShareConfigAsync()
        {
            try
            {
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/config/share");
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<RemoteShareSettingsResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same payload shape as SaveShareConfig, with a null DiskConfigs sent as an empty list.
        /// </summary>
        public Task<(bool Ok, string? Error)> SaveShareConfigAsync(string operatorAccount, string operatorPassword, RemoteShareSettingsPayload payload)
            => PostJsonAuthAsync(BaseUrl + "/api/config/share", new
            {
                OperatorAccount = operatorAccount,
                OperatorPassword = operatorPassword,
                SharedDisks = payload.SharedDisks,
                DiskConfigs = payload.DiskConfigs ?? new List<SharedDiskConfig>(),
                ChatStorePath = payload.ChatStorePath,
                ApprovalStorePath = payload.ApprovalStorePath,
                OtherDataPath = payload.OtherDataPath,
            });

        /// <summary>
        /// Same 4-second probe as TestConnection, awaited instead of blocking.
        /// </summary>
        public async Task<(bool Ok, int ElapsedMs, string? Error)> TestConnectionAsync(string address)
        {
            var host = ExtractHost(address);
            var port = ExtractPort(address);
            var sw = Stopwatch.StartNew();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                var testBase = DetectFullBase(address) ?? $"http://{host}:{port}";
                using var resp = await http.GetAsync(testBase + "/api/health");
                sw.Stop();
                return resp.IsSuccessStatusCode ? (true, (int)sw.ElapsedMilliseconds, null) : (false, (int)sw.ElapsedMilliseconds, $"HTTP {(int)resp.StatusCode}");
            }
            catch (Exception ex) { sw.Stop(); return (false, (int)sw.ElapsedMilliseconds, ex.Message); }
        }

        /// <summary>
        /// Non-blocking form of TestHostPath with the same result meaning.
        /// </summary>
        public async Task<(bool Ok, bool PathOk, string? Error)> TestHostPathAsync(string path)
        {
            try
            {
                var payload = JsonSerializer.Serialize(new { Path = path }); using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = await _dataHttp.PostAsync(BaseUrl + "/api/config/test-path", content);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return (false, false, $"HTTP {(int)resp.StatusCode}");
                var r = JsonSerializer.Deserialize<RemoteShareSettingsResponse>(body, _remoteJsonOpts);
                return (r?.Ok == true, r?.PathOk == true, r?.Error);
            }
            catch (Exception ex) { return (false, false, ex.Message); }
        }

        /// <summary>
        /// Non-blocking form of GetAttendanceRecords.
        /// </summary>
        public async Task<AttendanceQueryResponse?> GetAttendanceRecordsAsync()
        {
            try
            {
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/attendance");
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<AttendanceQueryResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Non-blocking form of GetAttendanceSettings.
        /// </summary>
        public async Task<AttendanceSettingsResponse?> GetAttendanceSettingsAsync()
        {
            try
            {
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/attendance/settings");
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<AttendanceSettingsResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same payload and success rule as PushAttendanceSettings.
        /// </summary>
        public async Task<bool> PushAttendanceSettingsAsync(string workStartTime, string workEndTime, string overtimeStartTime, bool countWeekendOvertime)
        {
            try
            {
                var url = BaseUrl + "/api/attendance/settings";
                var payload = JsonSerializer.Serialize(new
                {
                    WorkStartTime = workStartTime,
                    WorkEndTime = workEndTime,
                    OvertimeStartTime = overtimeStartTime,
                    CountWeekendOvertime = countWeekendOvertime,
                });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resp = await _dataHttp.PostAsync(url, content);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return false;
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the same optional query string as GetOvertimeStats.
        /// </summary>
        public async Task<OvertimeStatsResponse?> GetOvertimeStatsAsync(string account, string month)
        {
            try
            {
                var url = BaseUrl + "/api/attendance/overtime";
                var qs = new List<string>();
                if (!string.IsNullOrWhiteSpace(account)) qs.Add("account=" + Uri.EscapeDataString(account));
                if (!string.IsNullOrWhiteSpace(month)) qs.Add("month=" + Uri.EscapeDataString(month));
                if (qs.Count > 0) url += "?" + string.Join("&", qs);
                using var resp = await _dataHttp.GetAsync(url);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<OvertimeStatsResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Non-blocking form of GetDataTable.
        /// </summary>
        public async Task<List<T>?> GetDataTableAsync<T>(string table)
        {
            try
            {
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/data/" + table);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<List<T>>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same "ok" and "imageBase64" checks as the blocking version.
        /// </summary>
        public async Task<string?> GetChatImageBase64Async(string id)
        {
            try
            {
                using var resp = await _dataHttp.GetAsync(BaseUrl + "/api/chat/image/" + id);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean() &&
                    doc.RootElement.TryGetProperty("imageBase64", out var b64Prop) && b64Prop.ValueKind == JsonValueKind.String)
                    return b64Prop.GetString();
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same trimming and escaping of the path as BrowseHostPath.
        /// </summary>
        public async Task<HostBrowseResponse?> BrowseHostPathAsync(string path)
        {
            try
            {
                var url = BaseUrl + "/api/browse";
                if (!string.IsNullOrWhiteSpace(path)) url += "?path=" + Uri.EscapeDataString(path.Trim());
                using var resp = await _dataHttp.GetAsync(url);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<HostBrowseResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Always appends the account parameter, sending "account=" when it is null.
        /// </summary>
        public async Task<BindListResponse?> GetBindingsAsync(string account)
        {
            try
            {
                var url = BaseUrl + "/api/bind/list?account=" + Uri.EscapeDataString(account ?? "");
                using var resp = await _dataHttp.GetAsync(url);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                return JsonSerializer.Deserialize<BindListResponse>(body, _remoteJsonOpts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Non-blocking form of BindUnbind, posted through the bind helper.
        /// </summary>
        public Task<(bool Ok, string? Error)> BindUnbindAsync(string account, string pcId)
            => PostJsonBindAsync(BaseUrl + "/api/bind/unbind", new { Account = account, PcId = pcId });

        // ================== 静态 HTTP 客户端（共用）==================
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Carries every data and account call and the X-Auth-Token header. The 8-second connect
        /// timeout fails a dead host early, while the 120-second overall timeout leaves room for
        /// large replies.
        /// </summary>
        private static readonly HttpClient _dataHttp = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,              // 局域网/LAN 直连，忽略系统代理（否则本地代理软件可能导致请求卡住）
            Proxy = null,                  // 显式去掉系统代理
            ConnectTimeout = TimeSpan.FromSeconds(8)
        })
        {
            // The overall per-request limit covers sending, waiting for headers and reading the
            // body.
            Timeout = TimeSpan.FromSeconds(120)
        };

        /// <summary>
        /// Case-insensitive reading binds server names in any case. Null members are left out when
        /// writing, which affects every payload serialised with these options.
        /// </summary>
        private static readonly JsonSerializerOptions _remoteJsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
