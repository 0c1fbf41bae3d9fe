/*
 * Defines the shapes that host JSON replies are read into: attendance records and settings,
 * monthly overtime totals with per-day details, host folder browsing, PC bindings, online devices,
 * and one bundle of all the shared lists. Where the host's JSON key differs from the C# name, a
 * JsonPropertyName attribute maps it. For example, "details" fills Days and "validDays" fills
 * TotalDays. List properties without an initializer stay null when a reply leaves them out.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services;

public class AttendanceQueryResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// Null if the reply has no records key, so check it along with Ok before iterating.
    /// </summary>
    public List<AttendanceRecordItem> Records { get; set; }
}

public class OvertimeStatsResponse
{
    public bool Ok { get; set; }
    public string Account { get; set; } = "";
    public string Month { get; set; } = "";
    /// <summary>
    /// Reads the JSON key "overtimeStart". AttendanceSettingsResponse has a property with the same
    /// name but no attribute, so the two replies expect different keys.
    /// </summary>
    [JsonPropertyName("overtimeStart")]
    public string OvertimeStartTime { get; set; } = "";
    public bool CountWeekendOvertime { get; set; }
    [JsonPropertyName("details")]
    public List<OvertimeDayItem> Days { get; set; }
    /// <summary>
    /// The host's "validDays" count lands here and is kept as sent.
    /// </summary>
    [JsonPropertyName("validDays")]
    public int TotalDays { get; set; }
    /// <summary>
    /// TotalMinutes and TotalHours are both taken from the reply, and neither is computed from the
    /// other here.
    /// </summary>
    public int TotalMinutes { get; set; }
    public double TotalHours { get; set; }
}

public class OvertimeDayItem
{
    public string Date { get; set; } = "";
    /// <summary>
    /// Filled from the key "workEnd".
    /// </summary>
    [JsonPropertyName("workEnd")]
    public string EndTime { get; set; } = "";
    [JsonPropertyName("isWeekend")]
    public bool Weekend { get; set; }
    public int Minutes { get; set; }
    public double Hours { get; set; }
}

public class HostBrowseResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string CurrentPath { get; set; } = "";
    public bool Exists { get; set; }
    /// <summary>
    /// The only nullable property in these types, so a missing or JSON null parent reads as null.
    /// </summary>
    public string? Parent { get; set; }
    /// <summary>
    /// Starts as an empty list, so a reply without directories gives an empty list rather than
    /// null.
    /// </summary>
    public List<string> Directories { get; set; } = new();
}

public class RemoteDataAll
{
    /// <summary>
    /// A plain container with no JSON attributes, and each list stays null until assigned.
    /// </summary>
    public List<FileItem> Files { get; set; }
    public List<PersonItem> People { get; set; }
    public List<DepartmentItem> Departments { get; set; }
    public List<PositionItem> Positions { get; set; }
    public List<VoucherItem> Vouchers { get; set; }
    public List<MeetingItem> Meetings { get; set; }
    public List<ProjectItem> Projects { get; set; }

    public List<Conversation> Conversations { get; set; }
    public List<ChatMessage> ChatMessages { get; set; }
    public List<GroupConversation> GroupChats { get; set; }
}

public class BindListResponse
{
    public bool Ok { get; set; }
    [JsonPropertyName("bindings")]
    public List<PcBindingDto> Items { get; set; }
}

public class OnlineDevicesResponse
{
    public bool Ok { get; set; }
    [JsonPropertyName("devices")]
    public List<OnlineDeviceDto> Items { get; set; }
}

public class PcBindingDto
{
    public string Id { get; set; } = "";
    public string PhoneAccount { get; set; } = "";
    public string PcId { get; set; } = "";
    public string PcName { get; set; } = "";
    /// <summary>
    /// Holds all MACs in one string rather than a list.
    /// </summary>
    public string Macs { get; set; } = "";
    public string BindToken { get; set; } = "";
    public string PhoneDevice { get; set; } = "";
    public bool Online { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// These timestamps stay as unparsed strings, unlike OnlineDeviceDto.LastSeen.
    /// </summary>
    public string PreparedAt { get; set; } = "";
    public string BoundAt { get; set; } = "";
    public string LastSeenAt { get; set; } = "";
}

/// <summary>考勤记录（与主机 attendances.json 字段一致）。</summary>
public class AttendanceRecordItem
{
    public string Id { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string Time { get; set; } = "";
    public string Type { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Address { get; set; } = "";
    public string Remark { get; set; } = "";
}

/// <summary>在线设备（主机最近一次心跳）。</summary>
public class OnlineDeviceDto
{
    public string Device { get; set; } = "";
    public string User { get; set; } = "";
    public string Version { get; set; } = "";
    public string Ip { get; set; } = "";
    /// <summary>
    /// Read as a DateTime, so a value the System.Text.Json DateTime converter cannot parse makes
    /// deserialization throw.
    /// </summary>
    public DateTime LastSeen { get; set; }
}

/// <summary>主机考勤设置（GET/POST /api/attendance/settings 的回复，时刻为 "HH:mm"）。</summary>
public class AttendanceSettingsResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// Kept as "HH:mm" strings, and nothing here parses them.
    /// </summary>
    public string WorkStartTime { get; set; } = "";
    public string WorkEndTime { get; set; } = "";
    public string OvertimeStartTime { get; set; } = "";
    public bool CountWeekendOvertime { get; set; }
}
