using System.Collections.Generic;

namespace NORVALOR.Shared
{
    /// <summary>
    /// 服务器健康状态数据传输对象
    /// </summary>
    public record HealthDto(
        string Status,
        string HostName,
        string Version,   // 新增：版本号
        string ShareRoot,
        int Port,
        List<string> ShareRoots,
        string? ChatStorePath = null,      // 新增：聊天数据路径
        string? ApprovalStorePath = null,  // 新增：审批数据路径
        string? OtherDataPath = null,      // 新增：其他数据路径
        List<SharedDiskConfig>? DiskConfigs = null,  // 新增：各个共享目录的磁盘配置（用于显示不同磁盘的空间）
        bool LicenseLocked = false,        // 停服/维护标记（由服务端控制，宽限期截止后为 true，直到授权恢复）
        string? LicenseStatus = null,      // 授权状态码：LicenseActive / LicenseGrace / LicenseExpiredLimited / LicenseTrial
        string? LicenseAccount = null      // 授权账号展示名（同步流程缓存用）
    );
}
