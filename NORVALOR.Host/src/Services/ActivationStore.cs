/*
 * Keeps the host's licence state in a JSON file beside the executable and turns it into a single
 * status that gates business features. Load replaces the in-memory State from disk. Status checks
 * the account, plan, session token and time since the last online verification in a fixed order.
 * BusinessOpen and StatusHint both derive from Status on every read. While EnableLicenseGate is
 * false, Status reports Licensed. GetMachineId separately derives a hash from the machine name and
 * active network adapters.
 */
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace NORVALOR.Host.Services
{
    /// <summary>
    /// Host 授权状态门控（接入官网订阅，而非离线激活码）。本类只读缓存授权状态。
    /// 业务是否可用由 <see cref="BusinessOpen"/>（= 在线验证通过）决定；
    /// 距上次验证超过宽限期则关闭业务。
    /// </summary>
    public static class ActivationStore
    {
        static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host_activation.json");

        /// <summary>
        /// Replaced as a whole by Load; EnableOnlineGate changes this instance in place and then
        /// persists it with Save.
        /// </summary>
        public static ActivationState State { get; private set; } = new();

        public class ActivationState
        {
            /// <summary>兼容旧版离线激活码字段；新版不再使用离线码。</summary>
            public bool Activated { get; set; }
            /// <summary>旧版离线激活码字段；新版不再使用。</summary>
            public string ActivationKey { get; set; } = "";
            public string BoundMachine { get; set; } = "";
            /// <summary>未启用过一次官网在线验证前为 false（授权功能不生效，兼容直接升级旧版）。</summary>
            public bool EnableLicenseGate { get; set; }

            // ---- 官网订阅授权 ----
            public string Account { get; set; } = "";
            public string Company { get; set; } = "";
            public bool PurchasedHost { get; set; }
            public string Plan { get; set; } = "";
            public string HostToken { get; set; } = "";
            public string LastVerifyUtc { get; set; } = "";
            /// <summary>
            /// Status treats zero or negative values as 30.
            /// </summary>
            public int GraceDays { get; set; } = 30;
            public string HostExpiresAt { get; set; } = "";
        }

        /// <summary>启用授权门控并保存。在此之前业务开放，便于直接升级旧版。</summary>
        public static void EnableOnlineGate()
        {
            // Writes the file only on the first change, so repeated calls cause no further disk
            // writes.
            if (!State.EnableLicenseGate)
            {
                State.EnableLicenseGate = true;
                Save();
            }
        }

        public static HostLicenseStatus Status
        {
            get
            {
                var s = State;
                // 还没启用过一次官网在线验证时直接放行（兼容直接升级旧版）。
                if (!s.EnableLicenseGate)
                    return HostLicenseStatus.Licensed;
                // The checks run in priority order and the first match wins. A blocked account
                // therefore reports Blocked even when its token and verification time are present.
                if (string.IsNullOrWhiteSpace(s.Account))
                    return HostLicenseStatus.NotConfigured;
                if (s.Plan == "unpaid")
                    return HostLicenseStatus.Unpaid;
                if (s.Plan == "blocked")
                    return HostLicenseStatus.Blocked;
                // Any plan other than the three known values is treated as not configured.
                if (s.Plan != "paid")
                    return HostLicenseStatus.NotConfigured;
                if (string.IsNullOrWhiteSpace(s.HostToken))
                    return HostLicenseStatus.SessionExpired;
                if (string.IsNullOrWhiteSpace(s.LastVerifyUtc))
                    return HostLicenseStatus.GraceExpired;
                var grace = s.GraceDays > 0 ? s.GraceDays : 30;
                var elapsedHours = NORVALOR.Shared.LicenseClock.HoursSinceUtc(s.LastVerifyUtc);
                // The limit is grace days times 24 hours; GraceDays 0 falls back to 30 and allows
                // 720 hours. The negated comparison sends any value that does not compare as at
                // most the limit, NaN included, to GraceExpired.
                if (!(elapsedHours <= grace * 24d))
                    return HostLicenseStatus.GraceExpired;
                return HostLicenseStatus.Licensed;
            }
        }

        /// <summary>授权通过（启用校验未到期）才可进入业务。</summary>
        public static bool BusinessOpen => Status == HostLicenseStatus.Licensed;

        /// <summary>
        /// Evaluates Status again on each read, so the hint follows the current state and clock.
        /// </summary>
        public static string StatusHint
            => Status switch
            {
                HostLicenseStatus.Licensed => "已授权（官网在线验证通过）",
                HostLicenseStatus.NotConfigured => "尚未用官网账号登录授权，业务功能锁定；请前往「官网授权」页登录",
                HostLicenseStatus.Unpaid => "官网账号未购买主机许可，业务功能锁定；请前往官网购买",
                HostLicenseStatus.Blocked => "官网账号已被封禁，业务功能锁定；请联系客服",
                HostLicenseStatus.SessionExpired => "官网授权会话已失效，请重新登录",
                HostLicenseStatus.GraceExpired => "离线宽限期已到，请联网完成官网验证",
                _ => "未授权",
            };

        public static void Load()
        {
            try
            {
                // A missing file leaves the current State untouched. An unreadable or invalid file
                // resets it to a fresh default state.
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    State = JsonSerializer.Deserialize<ActivationState>(json) ?? new ActivationState();
                }
            }
            catch { State = new(); }
        }

        public static void Save()
        {
            // Write failures are swallowed, so an unsaved change exists only in memory until a
            // later Save succeeds.
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true })); }
            catch { }
        }

        public static string GetMachineId()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up and not loopback contribute, so the identifier can
                    // change when an adapter is enabled, disabled or added.
                    if (nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var mac = nic.GetPhysicalAddress();
                        sb.Append(mac.ToString());
                    }
                }
                var raw = $"{Environment.MachineName}|{sb}";
                // The MD5 digest is 16 bytes, giving a 32-character lowercase hex identifier. Any
                // exception returns the fixed fallback text instead.
                var hash = MD5.HashData(Encoding.UTF8.GetBytes(raw));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            catch { return "unknown-machine"; }
        }
    }
}
