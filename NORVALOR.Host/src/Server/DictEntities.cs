/*
 * Request and response shapes for host endpoints: ID-only lookups, attendance check-in and
 * settings, voucher approval, account register, update, delete and password change, share
 * configuration, path testing and directory browsing.
 */
using System.Collections.Generic;

namespace NORVALOR.Host.Server;

/// <summary>
/// 说明：主机-手机同步相关的数据模型，字段需与手机 UniApp 端的 JSON 对齐。
/// </summary>
public class IdOnlyRequest { public string Id { get; set; } }
public class ConversationIdRequest { public string ConversationId { get; set; } }

/// <summary>考勤记录（含经纬度）</summary>
public class AttendanceRecord
{
    /// <summary>
    /// The string fields default to empty and Type to the on-duty value, so a stored record carries
    /// no nulls for them.
    /// </summary>
    public string Id { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string Time { get; set; } = "";
    public string Type { get; set; } = "上班";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Address { get; set; } = "";
    public string Remark { get; set; } = "";
}

public class AttendanceCheckinRequest
{
    /// <summary>
    /// These fields have no defaults: absent JSON leaves the strings null and the coordinates 0.
    /// </summary>
    public string Account { get; set; }
    public string Name { get; set; }
    public string Time { get; set; }
    public string Type { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Address { get; set; }
    public string Remark { get; set; }
}

public class AttendanceSettingsUpdateRequest
{
    public string WorkStartTime { get; set; }
    public string WorkEndTime { get; set; }
    public string OvertimeStartTime { get; set; }
    /// <summary>
    /// Nullable, so a request that omits it can be told apart from one that sends false.
    /// </summary>
    public bool? CountWeekendOvertime { get; set; }
}

public class VoucherApproveRequest
{
    public string Id { get; set; }
    public string State { get; set; }
    public string Auditor { get; set; }
}

public class AuthRegisterRequest
{
    /// <summary>
    /// Account-management requests carry an operator's account and password beside the target
    /// account.
    /// </summary>
    public string OperatorAccount { get; set; }
    public string OperatorPassword { get; set; }
    public string Account { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string Role { get; set; }
}

public class AuthUpdateRequest
{
    public string OperatorAccount { get; set; }
    public string OperatorPassword { get; set; }
    public string Account { get; set; }
    public string NewAccount { get; set; }
    public string NewPassword { get; set; }
    public string Role { get; set; }
}

public class AuthDeleteRequest
{
    public string OperatorAccount { get; set; }
    public string OperatorPassword { get; set; }
    public string Account { get; set; }
}

public class AuthChangePasswordRequest
{
    public string Account { get; set; }
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}

public class ShareConfigRequest
{
    public string OperatorAccount { get; set; }
    public string OperatorPassword { get; set; }
    public List<string> SharedDisks { get; set; }
    /// <summary>
    /// Per-disk settings travel next to the plain list of shared disk names.
    /// </summary>
    public List<NORVALOR.Shared.SharedDiskConfig> DiskConfigs { get; set; }
    public string ChatStorePath { get; set; }
    public string ApprovalStorePath { get; set; }
    public string OtherDataPath { get; set; }
}

public class PathTestRequest { public string Path { get; set; } }
public class HostBrowseResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    /// <summary>规范化后的当前路径（可能与请求不一致）</summary>
    public string CurrentPath { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a failed browse still returns a list rather than null.
    /// </summary>
    public List<string> Directories { get; set; } = new();
    /// <summary>路径是否存在</summary>
    public bool Exists { get; set; }
    /// <summary>父目录路径；已是磁盘或盘符根时为空</summary>
    public string? Parent { get; set; }
}
