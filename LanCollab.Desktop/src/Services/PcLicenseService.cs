/*
 * Runs activation and licensing for this PC client, backed by a local signed cache.
 * FetchHostScopeAsync reads the owning account, company and site base from a host, and
 * ApplyHostInfo stores them in State. ActivateAsync and VerifyAsync then call the site with that
 * account and write the outcome back to State under lock(this), followed by Save. The file holds
 * the JSON plus a trailing HMAC line whose key is DPAPI-protected per user. Status is computed
 * from the cached fields and the grace period. StartPeriodic drives a timer heartbeat and
 * EnsureStream drives an SSE listener, and both report failing verdicts through LicenseInvalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NORVALOR.Shared;

namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// PC 客户端激活/授权服务。
    /// 授权由官网（SiteCenter.BaseUrl）的授权接口激活与校验，主机只下发授权归属账号、企业名称与官网基址。
    /// 本机 pc_license.json 只做当前设备的激活缓存（激活码、授权时间、校验时间与失效原因），以 HMAC 签名防篡改。
    /// 状态存放于 Path.Combine(MyDocuments, "NORVALOR_Data", "data", ...)，离线宽限按本机 UTC 判定。
    /// </summary>
public class PcLicenseService
{
    /// <summary>
    /// 用「主机地址」读取的授权归属（scope）与所属企业名称：
    /// 调主机匿名接口 /api/cloudinfo，读取其 LicenseAccount/LicenseCompany/SiteBaseUrl。
    /// 主机若尚未登录授权，返回的 LicenseAccount 为空，此时给出明确提示让管理员先在主机侧完成登录。
    /// </summary>
    public sealed record HostScopeResult(
        bool Ok,
        string Scope,
        string Company,
        string SiteBase,
        bool HostLocked,
        string HostExpiresAt,
        string Message);

    /// <summary>
    /// Single shared instance; the private constructor calls Load, so State already reflects the
    /// signed cache on first access.
    /// </summary>
    public static PcLicenseService Instance { get; } = new PcLicenseService();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "NORVALOR_Data", "data", "pc_license.json");

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "NORVALOR_Data", "data", "pc_license.key");

    /// <summary>
    /// Used only for the host's /api/cloudinfo query; the SSE loop creates its own client because
    /// its response never completes within 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public PcLicenseState State { get; private set; } = new PcLicenseState();

    /// <summary>
    /// Raised by RaiseLockIfNeeded with the message to show; the timer heartbeat and revoke
    /// re-checks are its only sources here.
    /// </summary>
    public event Action<string>? LicenseInvalid;

    public bool DialogOpen { get; set; }

    /// <summary>
    /// Save writes this marker and the Base64 signature after the JSON, and SplitSignedContent
    /// splits at its first occurrence.
    /// </summary>
    private const string SignatureMark = "# sig: ";

    private PcLicenseService()
    {
        Load();
    }

    public string SiteBase => SiteCenter.NormalizeBase(State.SiteBase);

    public string MachineId => PcIdentityService.Instance.PcId;

    public string MachineName => PcIdentityService.Instance.PcName;

    private DispatcherTimer? _timer;
    /// <summary>
    /// Kept set while a heartbeat's verify is awaited, so a tick arriving meanwhile returns at once
    /// instead of overlapping.
    /// </summary>
    private volatile bool _verifyBusy;
    private System.Threading.CancellationTokenSource? _streamCts;
    private volatile bool _streamRunning;

    /// <summary>
    /// 授权状态：未激活、已失效、离线宽限内视为已授权、超出离线宽限。
    /// </summary>
    public PcLicenseStatus Status
    {
        get
        {
            // Checks run in order: a missing code or account means None, any stored Reason means
            // Invalid even after a recent verify, no verify time means None, and only then is the
            // grace window applied.
            var s = State;
            if (string.IsNullOrWhiteSpace(s.Code) || string.IsNullOrWhiteSpace(s.Account))
                return PcLicenseStatus.None;
            if (!string.IsNullOrWhiteSpace(s.Reason))
                return PcLicenseStatus.Invalid;

            if (string.IsNullOrWhiteSpace(s.LastVerifyUtc))
                return PcLicenseStatus.None;

            // GraceDays of 0 or less falls back to 30 days, i.e. 720 hours; a last verify 721
            // hours ago yields OfflineExpired.
            var graceHours = (s.GraceDays > 0 ? s.GraceDays : 30) * 24.0;
            return LicenseClock.HoursSinceUtc(s.LastVerifyUtc) <= graceHours
                ? PcLicenseStatus.Licensed
                : PcLicenseStatus.OfflineExpired;
        }
    }

    /// <summary>是否授权锁定。</summary>
    public bool Locked => Status != PcLicenseStatus.Licensed;

    /// <summary>主机到期日展示：空 → 买断永久；无法解析则原样返回；已过期带提示。</summary>
    public static string FormatHostExpireText(string? iso)
    {
        // Blank input reads as a perpetual buyout; unparseable text is returned unchanged.
        if (string.IsNullOrWhiteSpace(iso))
            return "永久有效（买断）";
        if (!DateTime.TryParse(iso, out var dt))
            return iso!;
        // Non-UTC values, Unspecified included, are taken as local time before conversion.
        var utc = dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
        var localText = utc.ToLocalTime().ToString("yyyy-MM-dd");
        var daysLeft = (utc - DateTime.UtcNow).TotalDays;
        if (daysLeft < 0)
            return localText + " 已过期（请到官网续费）";
        // Partial days round up: 2.3 days left shows as 3.
        var left = (int)Math.Max(0, Math.Ceiling(daysLeft));
        return $"{localText} 到期（剩余 {left} 天）";
    }

    /// <summary>状态文案。</summary>
    public string StatusText
    {
        get
        {
            return Status switch
            {
                PcLicenseStatus.Licensed => $"已激活（{State.Code}）",
                PcLicenseStatus.OfflineExpired => "已超出离线宽限，请联网完成官网校验",
                PcLicenseStatus.Invalid => string.IsNullOrWhiteSpace(State.Reason)
                    ? "授权无效，请重新激活" : State.Reason,
                _ => "尚未激活"
            };
        }
    }

    /// <summary>用「主机地址」读取授权归属（scope）与企业信息（自动识别，不让人手填）。</summary>
    public async Task<HostScopeResult> FetchHostScopeAsync(string hostAddress)
    {
        // An empty address returns a failure message without any network call.
        var host = NormalizeHost(hostAddress);
        if (host.Length == 0)
            return new HostScopeResult(false, "", "", "", false, "", "请输入主机地址");
        try
        {
            using var resp = await Http.GetAsync(host + "/api/cloudinfo");
            if (!resp.IsSuccessStatusCode)
                return new HostScopeResult(false, "", "", "", false, "", $"主机 {host} 无法访问（HTTP {(int)resp.StatusCode}）");
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var r = doc.RootElement;
            // A missing Ok property counts as false; a non-boolean value throws and ends in the
            // catch below.
            var ok = r.TryGetProperty("Ok", out var o) && o.GetBoolean();
            var acct = r.TryGetProperty("LicenseAccount", out var a) ? a.GetString() ?? "" : "";
            var company = r.TryGetProperty("LicenseCompany", out var c) ? c.GetString() ?? "" : "";
            var site = r.TryGetProperty("SiteBaseUrl", out var s2) ? s2.GetString() ?? "" : "";
            var locked = r.TryGetProperty("LicenseLocked", out var ll) && ll.GetBoolean();
            var hostExpires = r.TryGetProperty("HostExpiresAt", out var he) ? he.GetString() ?? "" : "";
            // Ok stays true when the account is empty, so callers must check Scope as well as Ok.
            return new HostScopeResult(ok, acct, company, site, locked, hostExpires,
                ok && acct.Length == 0 ? "该主机尚未用官网账号登录授权，无法获取所属企业" : (ok ? "读取成功" : "主机返回异常"));
        }
        catch (Exception ex)
        {
            // Network errors, non-JSON bodies and wrongly typed properties all land here as a
            // failed result.
            return new HostScopeResult(false, "", "", "", false, "", "读取失败：" + ex.Message);
        }
    }

    private static string NormalizeHost(string s)
    {
        s = (s ?? "").Trim().TrimEnd('/');
        if (s.Length == 0) return "";
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "http://" + s;
        return s.TrimEnd('/');
    }
// ===== 授权缓存文件（签名鉴权） =====

    public void Load()
    {
        try
        {
            // Load never throws: a missing file, a signature mismatch or any read or parse error
            // leaves an empty State.
            if (!File.Exists(FilePath))
            {
                State = new PcLicenseState();
                return;
            }

            var raw = File.ReadAllText(FilePath);
            var (payload, sig) = SplitSignedContent(raw);
            // A file with a bad or missing signature is deleted, so the next Save starts from a
            // clean state.
            if (!VerifyPayload(payload, sig))
            {
                try { File.Delete(FilePath); } catch { }
                State = new PcLicenseState();
                return;
            }

            // A JSON literal null deserializes to null and is replaced by an empty state.
            State = JsonSerializer.Deserialize<PcLicenseState>(payload) ?? new PcLicenseState();
        }
        catch
        {
            State = new PcLicenseState();
        }
    }

    public void Save()
    {
        try
        {
            // Failures are swallowed, so State may live only in memory until a later Save
            // succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true });
            var sig = SignPayload(json);
            // The JSON is signed exactly as serialized; SplitSignedContent's TrimEnd drops the
            // newline added here so both sides hash the same text.
            File.WriteAllText(FilePath, json + "\n" + SignatureMark + sig + "\n");
        }
        catch
        {
        }
    }

    // HMAC-SHA256 签名机制（密钥本机随机生成，以 DPAPI 保护存放）

    private static byte[] GetOrCreateKey()
    {
        try
        {
            // The key is reread from disk on every sign or verify call.
            if (File.Exists(KeyPath))
            {
                var masked = File.ReadAllBytes(KeyPath);
                if (masked.Length > 0)
                    return System.Security.Cryptography.ProtectedData.Unprotect(masked, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
        }
        catch { }
        // Reached when the key file is missing, empty or cannot be unprotected; the new key
        // overwrites it, so any file signed with the old key fails verification and is deleted by
        // Load.
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            var masked = System.Security.Cryptography.ProtectedData.Protect(key, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(KeyPath, masked);
        }
        catch { }
        return key;
    }

    private static string SignPayload(string payload)
    {
        try
        {
            using var hmac = new System.Security.Cryptography.HMACSHA256(GetOrCreateKey());
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
            return Convert.ToBase64String(hash);
        }
        catch { return ""; }
    }

    private static bool VerifyPayload(string payload, string signature)
    {
        // An empty signature fails immediately, without touching the key.
        if (string.IsNullOrEmpty(signature)) return false;
        try
        {
            using var hmac = new System.Security.Cryptography.HMACSHA256(GetOrCreateKey());
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
            var actual = Convert.ToBase64String(hash);
            // Both signatures are compared as Base64 text with a constant-time check.
            var a = Encoding.ASCII.GetBytes(actual);
            var b = Encoding.ASCII.GetBytes(signature);
            return a.Length == b.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
        }
        catch { return false; }
    }

    private static (string payload, string sig) SplitSignedContent(string raw)
    {
        var idx = raw.IndexOf(SignatureMark, StringComparison.Ordinal);
        // Without the marker the content has no signature, which VerifyPayload rejects.
        if (idx < 0)
            return (raw.Trim(), "");
        var payload = raw[..idx].TrimEnd();
        var sig = raw[(idx + SignatureMark.Length)..].Trim();
        return (payload, sig);
    }

    // ===== 官网授权：可用码查询 / 激活 / 校验 =====

    /// <summary>取该授权账号下状态为可用的 PC 端授权码，供激活表单下拉（自动匹配）。</summary>
    public async Task<List<string>> FetchAvailableCodesAsync(string account)
    {
        var codes = new List<string>();
        // A blank account or machine id returns an empty list without calling the site.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(MachineId)) return codes;
        var env = await Task.Run(() => SiteClient.ListAvailableCodes(SiteBase, account.Trim(), MachineId));
        if (env == null || !env.Ok) return codes;
        try
        {
            var data = env.DataAs<SiteCodesData>();
            if (data?.List == null) return codes;
            // Only entries whose status is "available" (any case) and whose code is non-blank are
            // kept, trimmed; a parse failure keeps whatever was added so far.
            foreach (var c in data.List)
            {
                if (string.Equals(c.Status, "available", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(c.Code))
                    codes.Add(c.Code.Trim());
            }
        }
        catch { }
        return codes;
    }

    /// <summary>激活：把主机下发的 scope（归属账号）一并带上，由官网校验。</summary>
    public async Task<string> ActivateAsync(string code)
    {
        // Codes are trimmed and upper-cased, so " abc-1 " is sent as "ABC-1".
        var c = (code ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0) return "请输入激活码";
        // State.Account must already be filled by ApplyHostInfo.
        if (string.IsNullOrWhiteSpace(State.Account))
            return "缺少所属企业（scope）：请先填写主机地址并点击「读取企业信息」";
        var env = await Task.Run(() => SiteClient.Activate(SiteBase, c, MachineId, MachineName, State.Account));
        if (env == null) return "无法连接官网授权中心，请检查网络或主机下发的官网基址";
        if (!env.Ok)
        {
            var errMsg = string.IsNullOrWhiteSpace(env.Message) ? $"激活失败（错误码 {env.Code}）" : env.Message;
            // Only a definitive 4xx verdict is stored as Reason, which makes Status Invalid; other
            // failures are just returned.
            if (IsServerVerdict(env.Code))
                lock (this) { State.Reason = errMsg; Save(); }
            return errMsg;
        }
        var d = env.DataAs<SiteActivateData>();
        lock (this)
        {
            // Fields missing from the response fall back to the values sent; LastVerifyUtc is set
            // to now and Reason is cleared, so Status becomes Licensed.
            State.Code = d?.Code ?? c;
            State.MachineId = d?.MachineId ?? MachineId;
            State.MachineName = d?.MachineName ?? MachineName;
            if (!string.IsNullOrEmpty(d?.Account)) State.Account = d.Account;
            State.BoundAt = d?.BoundAt ?? LicenseClock.NowUtc();
            State.LastVerifyUtc = LicenseClock.NowUtc();
            if (d != null && d.GraceDays > 0) State.GraceDays = d.GraceDays;
            if (!string.IsNullOrWhiteSpace(d?.ExpireAt)) State.HostExpiresAt = d.ExpireAt;
            State.Reason = "";
            Save();
        }
        EnsureStream(); // 激活成功立即建立 SSE 吊销提醒信道
        return string.IsNullOrWhiteSpace(env.Message) ? "激活成功" : env.Message;
    }

    /// <summary>在线校验（带 account）。</summary>
    public async Task<string> VerifyAsync()
    {
        // Returns "ok", "offline" when the site is unreachable, or a message; callers treat any
        // other value as a license problem.
        var s = State;
        if (string.IsNullOrWhiteSpace(s.Code) || string.IsNullOrWhiteSpace(s.Account))
            return "尚未激活";
        var env = await Task.Run(() => SiteClient.Verify(SiteBase, s.Code, MachineId, s.Account));
        // Offline leaves LastVerifyUtc untouched, so the grace window keeps running down.
        if (env == null) return "offline";
        if (env.Ok)
        {
            var d = env.DataAs<SiteQuotaVerifyData>();
            lock (this)
            {
                // Success refreshes the verify time and clears a stored Reason, lifting an earlier
                // Invalid.
                State.LastVerifyUtc = LicenseClock.NowUtc();
                if (d != null && d.GraceDays > 0) State.GraceDays = d.GraceDays;
                State.Reason = "";
                Save();
            }
            return "ok";
        }
        var msg = string.IsNullOrWhiteSpace(env.Message) ? $"校验失败（错误码 {env.Code}）" : env.Message;
        if (IsServerVerdict(env.Code))
            lock (this) { State.Reason = msg; Save(); }
        return msg;
    }


    /// <summary>官网直接下的 4xx 授权裁决作 Reason 落盘；
    /// 408 与限流（429）类是临时故障，保留 LastVerifyUtc/Reason 不碰，避免误锁死。</summary>
    private static bool IsServerVerdict(int code)
        => code >= 400 && code < 500 && code != 408 && code != 429;

    /// <summary>接入主机下发信息：scope → 授权归属账号。</summary>
    public void ApplyHostInfo(string hostAddress, string scope, string company, string siteBase, string hostExpiresAt = "")
    {
        lock (this)
        {
            // HostAddress is always overwritten, but blank scope, company, site or expiry keep
            // their stored values.
            State.HostAddress = hostAddress;
            if (!string.IsNullOrWhiteSpace(scope)) State.Account = scope; // scope 即账号
            if (!string.IsNullOrWhiteSpace(company)) State.Company = company;
            if (!string.IsNullOrWhiteSpace(siteBase)) State.SiteBase = siteBase;
            if (!string.IsNullOrWhiteSpace(hostExpiresAt)) State.HostExpiresAt = hostExpiresAt;
            Save();
        }
    }
    // ===== 定时心跳 =====

    public void StartPeriodic()
    {
        // Calling this again is a no-op; the first tick fires after 5 seconds.
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += async (_, _) =>
        {
            if (_verifyBusy) return;
            _verifyBusy = true;
            try
            {
                // 首次 5 秒后校验，之后每 15 分钟一次；未激活跳过
                if (_timerFirstRun)
                {
                    // The interval switches to 15 minutes on the first tick even when nothing is
                    // activated yet.
                    _timerFirstRun = false;
                    _timer.Interval = TimeSpan.FromMinutes(15);
                }
                if (State.Code.Length == 0) return;
                var res = await VerifyAsync();
                // Offline results never lock; the grace period handles them through Status.
                if (res != "ok" && res != "offline")
                    RaiseLockIfNeeded(res); // 非 ok 且非离线视为授权异常
            }
            catch { }
            finally { _verifyBusy = false; }
        };
        _timer.Start();
        EnsureStream(); // 已有激活缓存时立即建立 SSE 吊销提醒信道
    }

    private bool _timerFirstRun = true;

    private void RaiseLockIfNeeded(string msg)
    {
        // A blank or "offline" message is replaced by text describing the current status.
        var detail = Status == PcLicenseStatus.OfflineExpired
            ? "已超出离线宽限，请联网完成官网校验" : StatusText;
        LicenseInvalid?.Invoke(string.IsNullOrWhiteSpace(msg) || msg == "offline" ? detail : msg);
    }

    // ===== SSE 吊销提醒信道（GET /api/license/stream） =====

    /// <summary>建立/确保 SSE 监听（已激活时）。断线/异常时静默降级，绝不影响主流程。</summary>
    public void EnsureStream()
    {
        // lock 与 _streamCts 赋值共用一把锁，避免重复创建
        if (_streamRunning) return;
        // The running flag is set in the same lock as the token source, so two callers cannot both
        // start a loop; nothing starts without an activation code.
        lock (this)
        {
            if (State.Code.Length == 0) return;
            if (_streamCts != null) return; // 启动中/已启动，复用现有 cts
            _streamCts = new System.Threading.CancellationTokenSource();
            _streamRunning = true;
        }
        _ = StreamLoop(); // fire and forget；与主流程解耦
    }

    private async System.Threading.Tasks.Task StreamLoop()
    {
        // The URL is built once from the state at loop start.
        var cts = _streamCts!;
        var url = $"{SiteBase}/api/license/stream?account={Uri.EscapeDataString(State.Account)}&code={Uri.EscapeDataString(State.Code)}&machineId={Uri.EscapeDataString(MachineId)}";
        // Infinite timeout because the event stream is held open indefinitely.
        using var client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        try
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // ResponseHeadersRead returns after the headers so the body can be read line
                    // by line as events arrive.
                    using var resp = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    // A non-success status waits 5 seconds and then reconnects.
                    if (!resp.IsSuccessStatusCode) { await System.Threading.Tasks.Task.Delay(5000, cts.Token); continue; }
                    using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
                    using var reader = new StreamReader(stream);
                    string? line;
                    while (!cts.IsCancellationRequested && (line = await reader.ReadLineAsync()) != null)
                    {
                        // Only "event: revoke" lines matter; each one triggers a re-verify rather
                        // than an immediate lock.
                        if (line.StartsWith("event: revoke"))
                            _ = OnRevokeSignal();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* 断线静默降级（降级为纯心跳），绝不阻塞 */ }

                // After the stream ends or fails, the loop waits 5 seconds before reconnecting;
                // cancellation ends the loop and clears the running flag.
                try { await System.Threading.Tasks.Task.Delay(5000, cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally { _streamRunning = false; }
    }

    /// <summary>收到吊销推送后立即复用官网校验二次判定，再触发锁定。</summary>
    private async System.Threading.Tasks.Task OnRevokeSignal()
    {
        try
        {
            // A revoke locks only when the site confirms it; an offline result does not lock.
            var result = await VerifyAsync();
            if (result != "ok" && result != "offline")
                RaiseLockIfNeeded(result);
        }
        catch { /* 再验失败同样静默，不误锁 */ }
    }
}
}
