namespace NORVALOR.Host.Services
{
    /// <summary>
    /// 主机授权状态（ActivationStore.Status）。Authorized / Expired / OfflineExpired 是授权页与
    /// HostLicense 对同一状态的叫法。
    /// </summary>
    public enum HostLicenseStatus
    {
        NotConfigured,
        Licensed,
        Unpaid,
        Blocked,
        SessionExpired,
        GraceExpired,
        Authorized = Licensed,
        Expired = SessionExpired,
        OfflineExpired = GraceExpired
    }

    /// <summary>hostdb.json 中的主机账号（旧版明文密码，启动时迁移到 AuthService）。</summary>
    public class AccountEntry
    {
        public string Name { get; set; } = "";
        public string Account { get; set; } = "";
        public string Password { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
