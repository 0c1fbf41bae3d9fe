/*
 * Lists the host license states. The last three members share underlying values with Licensed,
 * SessionExpired and GraceExpired, so comparisons and switches treat each pair as one value.
 */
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
}
