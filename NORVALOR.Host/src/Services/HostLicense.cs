/*
 * Keeps this host's license state in step with a remote site. Login stores the plan and host token
 * the site returns, and verification refreshes the plan, grace days and expiry. Start turns on the
 * online gate and creates a single timer that re-verifies 15 seconds after start and every 15
 * minutes after that. It also verifies once right away when a token exists, and opens a long-lived
 * line stream whose revoke lines trigger an extra verify. Changes to ActivationStore.State are
 * made under SyncLock and followed by Save, and then StateChanged and Log tell listeners.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NORVALOR.Shared;

namespace NORVALOR.Host.Services
{
    /// <summary>
    /// 官网账号登录 + 主机许可校验。
    /// </summary>
    public static class HostLicense
    {
        /// <summary>
        /// Guards creation of the timer, the single-stream check on _streamCts, and each
        /// change-and-save of ActivationStore.State.
        /// </summary>
        private static readonly object SyncLock = new object();
        private static Timer? _timer;
        /// <summary>
        /// A non-null value marks a stream loop as started, so EnsureStream won't start a second
        /// one; Logout cancels it and resets it to null.
        /// </summary>
        private static CancellationTokenSource? _streamCts;

        public static string SiteBase => SiteCenter.NormalizeBase(ConfigService.Current.SiteBaseUrl);
        public static HostLicenseStatus Status => ActivationStore.Status;
        public static event Action? StateChanged;
        public static event Action<string>? Log;
        public static event Action? LicenseRevoked;   // 有主机许可 → （周期校验 / 实时订阅）无主机许可

        public static void Start()
        {
            // 强制开启官网联动校验
            ActivationStore.EnableOnlineGate();
            lock (SyncLock)
            {
                // The null check means repeated Start calls keep one timer, and the callback
                // swallows exceptions so a failed verify can't escape on the timer thread.
                if (_timer == null)
                    _timer = new Timer(
                        _ => { try { RunVerify(); } catch { } },
                        null,
                        TimeSpan.FromSeconds(15),
                        TimeSpan.FromMinutes(15));
            }
            var state = ActivationStore.State;
            // An immediate verify needs both the gate and a stored token; otherwise only the
            // status hint is logged. The task is not awaited.
            if (state.EnableLicenseGate && !string.IsNullOrEmpty(state.HostToken))
                _ = VerifyNowAsync();
            else
                Trace(ActivationStore.StatusHint);
            EnsureStream();
        }

        public static void Trace(string msg) => Log?.Invoke(msg);

        public static void RaiseChanged() => StateChanged?.Invoke();

        private static void RunVerify()
        {
            // Blocks the timer thread until the verify finishes; its result string is discarded.
            try { _ = VerifyNowAsync().GetAwaiter().GetResult(); } catch { }
        }

        /// <summary>登录：官网账号校验 + 绑定 HostToken，许可状态以官网返回为准。</summary>
        public static async Task<string> LoginAsync(string account, string password)
        {
            // A null account becomes empty and surrounding spaces are trimmed; the password is
            // passed as given.
            var acc = (account ?? "").Trim();
            if (acc.Length == 0 || string.IsNullOrEmpty(password))
                return "请输入官网账号与密码";

            var env = await Task.Run(() => SiteClient.HostLogin(
                SiteBase, acc, password, ActivationStore.GetMachineId(), Environment.MachineName));
            // A null envelope is treated as "site unreachable"; a non-Ok envelope shows the server
            // message, or the error code when the message is blank.
            if (env == null)
                return "无法连接官网授权中心，请检查网络或「官网基址」";
            if (!env.Ok)
                return string.IsNullOrWhiteSpace(env.Message) ? $"登录失败（错误码 {env.Code}）" : env.Message;

            var data = env.DataAs<SiteHostLoginData>();
            var plan = data?.Plan ?? "";
            var token = data?.HostToken;
            // 公司名同步官网权威值，仅变化时落盘
            if (!string.IsNullOrWhiteSpace(data?.Company))
            {
                var cfg = ConfigService.Current;
                // Writes the config only when the company name differs, so repeated logins under
                // the same company cause no save.
                if (cfg.CompanyName != data!.Company)
                {
                    cfg.CompanyName = data.Company;
                    ConfigService.Save(cfg);
                }
            }

            lock (SyncLock)
            {
                var state = ActivationStore.State;
                state.Account = acc;
                // An empty company from the server keeps the locally stored one.
                state.Company = string.IsNullOrEmpty(data?.Company) ? state.Company : data!.Company;
                state.Plan = plan;
                state.PurchasedHost = data?.PurchasedHost ?? false;
                // A grace value of zero or less leaves the stored GraceDays unchanged.
                if (data != null && data.GraceDays > 0) state.GraceDays = data.GraceDays;
                state.HostExpiresAt = data?.ExpireAt ?? "";
                state.HostToken = string.IsNullOrEmpty(token) ? "" : token!;
                // 立刻当作「已验证」，后续 VerifyNowAsync 会再校验
                state.LastVerifyUtc = (plan == "paid" && state.HostToken.Length > 0)
                    ? LicenseClock.NowUtc()
                    : "";
                ActivationStore.Save();
            }
            if (!string.IsNullOrEmpty(token)) EnsureStream();
            Trace(ActivationStore.StatusHint);
            RaiseChanged();
            // When data is null, plan is empty and falls to the default message, as does any
            // unlisted plan.
            return plan switch
            {
                "paid" => "登录成功，主机许可已开通，业务功能已放行",
                "unpaid" => "登录成功，但该官网账号尚未购买主机许可，业务功能保持锁定",
                "blocked" => "登录成功，但该官网账号已被封禁，业务功能保持锁定",
                _ => "登录结果异常，请稍后重试",
            };
        }

        /// <summary>异步强制校验。</summary>
        public static async Task<string?> VerifyNowAsync()
        {
            var st = ActivationStore.State;
            // Returns null, not a status string, when the gate is off or there is no token, so no
            // request is sent.
            if (!st.EnableLicenseGate || string.IsNullOrEmpty(st.HostToken)) return null;
            // Captured before the network call, so revocation is judged against the status held
            // before this verify.
            var wasLicensed = ActivationStore.Status == HostLicenseStatus.Licensed;

            var env = await Task.Run(() => SiteClient.HostVerify(SiteBase, st.HostToken, ActivationStore.GetMachineId()));
            if (env == null)
            {
                // 官网不可达 → 沿用离线宽限；宽限外（已超出宽限）关卡维持锁定
                var hint = ActivationStore.Status;
                // No state is stored on this path. Any status other than Licensed returns
                // "offline-expired", even though only OfflineExpired gets the locked message.
                if (hint == HostLicenseStatus.OfflineExpired)
                    Trace("官网验证失败（网络不可达）且已超出离线宽限，业务功能锁定");
                else
                    Trace("官网验证失败（网络不可达），离线宽限内继续运行");
                return hint == HostLicenseStatus.Licensed ? "ok" : "offline-expired";
            }

            if (env.Ok)
            {
                var data = env.DataAs<SiteHostVerifyData>();
                // Status is null when data is missing; the mapping below treats null, like any
                // status other than "locked" or "unpaid", as "paid".
                var status = data?.Status;
                lock (SyncLock)
                {
                    var state = ActivationStore.State;
                    state.LastVerifyUtc = LicenseClock.NowUtc();
                    if (data != null && data.GraceDays > 0) state.GraceDays = data.GraceDays;
                    // A missing data block clears the stored expiry.
                    state.HostExpiresAt = data?.ExpireAt ?? "";
                    // 服务端是 plan 的权威来源：每次刷新状态时把本地 plan 同步为服务端判定，
                    // 否则「登录时已判定 paid」会一直遮盖后续官网 unpaid 撤销，关卡不会锁死。
                    state.Plan = status switch
                    {
                        "locked" => "blocked",
                        "unpaid" => "unpaid",
                        _ => "paid",
                    };
                    // LicenseRevoked runs inside SyncLock here, and only on a Licensed-to-blocked
                    // or Licensed-to-unpaid change.
                    ActivationStore.Save();
                    // 状态刚变为「未开通许可」时通知
                    if (wasLicensed && state.Plan is "blocked" or "unpaid")
                        LicenseRevoked?.Invoke();
                }
                RaiseChanged();
                string msg = status switch
                {
                    "locked" => "官网账号状态异常（locked），请到官网确认",
                    "unpaid" => "主机许可已到期/取消，业务功能锁定，请到官网续费",
                    _ => "官网授权验证通过",
                };
                Trace(msg);
                // Returns "ok" only for "ok" or null. An unrecognized status is stored as paid and
                // logged as passing, but the caller gets that message text instead of "ok".
                return status == "ok" || status == null ? "ok" : msg;
            }

            // A 401 means the site rejected the token, so the token and the last verify time are
            // wiped.
            if (env.Code == 401)
            {
                // HostToken 失效：清掉本地 token，关卡维持锁定 → 业务功能锁定
                lock (SyncLock)
                {
                    var state = ActivationStore.State;
                    state.HostToken = "";
                    state.LastVerifyUtc = "";
                    ActivationStore.Save();
                }
                RaiseChanged();
                Trace("官网授权会话已失效，请重新登录");
                // Unlike the Ok branch, the revoke event fires outside the lock.
                if (wasLicensed)
                    LicenseRevoked?.Invoke();
                return "session-expired";
            }

            Trace($"官网验证失败（错误码 {env.Code}）：{env.Message}");
            // Other server errors only log and change no stored state.
            return "server-error";
        }

        /// <summary>退出官网登录（账号级）：清掉本地账号数据与 HostToken，许可状态需重新登录获取。</summary>
        public static void Logout()
        {
            // Cancelling makes StreamLoop return through its OperationCanceledException handlers.
            _streamCts?.Cancel();
            _streamCts = null;
            lock (SyncLock)
            {
                var state = ActivationStore.State;
                state.Account = "";
                state.Company = "";
                state.Plan = "";
                state.PurchasedHost = false;
                state.HostToken = "";
                state.LastVerifyUtc = "";
                // Grace days return to 30 so the next login starts from that value unless the
                // server sends a positive one.
                state.GraceDays = 30;
                ActivationStore.Save();
            }
            Trace("已退出官网授权");
            RaiseChanged();
        }

        // 实时订阅：连官网 SSE（/api/license/stream），收到 revoke 事件立即重新校验。
        // 启动或登录后调用；重复调用不会起多个流。
        private static void EnsureStream()
        {
            lock (SyncLock)
            {
                var st = ActivationStore.State;
                // A stream needs both an account and a token; without either, nothing starts.
                if (string.IsNullOrWhiteSpace(st.Account) || string.IsNullOrWhiteSpace(st.HostToken)) return;
                if (_streamCts != null) return;
                _streamCts = new CancellationTokenSource();
            }
            _ = StreamLoop();
        }

        private static async Task StreamLoop()
        {
            // The loop keeps its own reference, so Logout setting the field to null doesn't affect
            // it; only Cancel stops it.
            var cts = _streamCts!;
            var st = ActivationStore.State;
            // The URL is built once from the state at loop start, so later token changes are not
            // picked up by this loop.
            var url = $"{SiteBase}/api/license/stream?account={Uri.EscapeDataString(st.Account)}&hostToken={Uri.EscapeDataString(st.HostToken)}&machineId={Uri.EscapeDataString(ActivationStore.GetMachineId())}";
            // An infinite timeout keeps the open stream from being cut; cancellation is the only
            // way to stop a pending read or request.
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    // A non-success status waits 5 seconds and retries the request.
                    if (!resp.IsSuccessStatusCode) { await Task.Delay(5000, cts.Token); continue; }
                    using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
                    using var reader = new StreamReader(stream);
                    string? line;
                    // A null line means the server closed the stream; the loop then backs off and
                    // reconnects.
                    while (!cts.IsCancellationRequested && (line = await reader.ReadLineAsync()) != null)
                    {
                        // Each revoke line starts its own unawaited verify, so two revoke lines in
                        // a row give two concurrent verifies.
                        if (line.StartsWith("event: revoke")) { _ = VerifyNowAsync(); }
                    }
                }
                catch (OperationCanceledException) { return; }
                catch { /* 网络断开后退避重连 */ }
                // This 5-second backoff runs after every disconnect, including a clean end of
                // stream.
                try { await Task.Delay(5000, cts.Token); } catch (OperationCanceledException) { return; }
            }
        }

    }
}
