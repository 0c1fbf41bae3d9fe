/*
 * Plain settable holder for the device binding details. Every text property starts as "" rather
 * than null, and GraceDays defaults to 30. Dates and times are kept as strings, and nothing here
 * parses them.
 */
namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// PC 客户端设备绑定的本地状态。
    /// </summary>
    public class PcLicenseState
    {
        public string Code { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Account { get; set; } = "";
        public string Company { get; set; } = "";
        public string BoundAt { get; set; } = "";
        public string LastVerifyUtc { get; set; } = "";

        public int GraceDays { get; set; } = 30;
        public string SiteBase { get; set; } = "";

        public string HostAddress { get; set; } = "";
        public string HostExpiresAt { get; set; } = "";

        public string Reason { get; set; } = "";
    }
}
