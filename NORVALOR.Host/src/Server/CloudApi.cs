/*
 * Defines plain data shapes for exchanges with the cloud side: PC-to-phone binding (list rows,
 * prepare, register and unbind requests), power commands and their acknowledgements, an outbox of
 * document changes, acknowledgement by id, and account and settings rows for sync. The types hold
 * only auto-properties with defaults and no behavior, so any checking or matching is left to the
 * code that fills or reads them. Non-nullable strings start as empty strings rather than null,
 * while request fields are nullable so an absent value can be told apart from an empty one.
 */
using System.Text.Json;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Host;
using NORVALOR.Shared;

namespace NORVALOR.Host.Server;

public class BindListItemDto
{
    public string Id { get; set; } = "";
    public string PhoneAccount { get; set; } = "";
    public string PcAccount { get; set; } = "";
    public string PcId { get; set; } = "";
    public string PcName { get; set; } = "";
    public string Macs { get; set; } = "";
    public string BindToken { get; set; } = "";
    public string PhoneDevice { get; set; } = "";
    /// <summary>
    /// A new row starts in the "Prepared" status unless set otherwise.
    /// </summary>
    public string Status { get; set; } = "Prepared";
    public string PreparedAt { get; set; } = "";
    public string BoundAt { get; set; } = "";
    public string LastSeenAt { get; set; } = "";
    public bool Online { get; set; }
}

public class BindPrepareRequest
{
    public string? PcId { get; set; }
    public string? PcName { get; set; }
    public string? Macs { get; set; }
    public string? BindToken { get; set; }
    public string? Account { get; set; }
}

public class BindRegisterRequest
{
    public string? Account { get; set; }
    public string? PcId { get; set; }
    public string? BindToken { get; set; }
    public string? PhoneDevice { get; set; }
}

public class BindUnbindRequest
{
    public string? Account { get; set; }
    public string? PcId { get; set; }
}

public class PowerControlRequest
{
    public string? PcId { get; set; }
}

public class PowerAckRequest
{
    public string? PcName { get; set; }
    public bool Ok { get; set; }
}

public class PowerCommandEntry
{
    public string Command { get; set; } = "";
    /// <summary>
    /// Has no default, so an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}

public class CloudOutboxItem
{
    /// <summary>
    /// Seq is a numeric ordering value kept apart from the string Id; CloudAckRequest acknowledges
    /// items by Id, not by Seq.
    /// </summary>
    public long Seq { get; set; }
    public string Id { get; set; } = "";
    public string Action { get; set; } = "";
    public string Table { get; set; } = "";
    /// <summary>
    /// The changed document is carried as JSON text rather than as a typed object.
    /// </summary>
    public string DocJson { get; set; } = "";
    public string Time { get; set; } = "";
}

public class CloudAckRequest
{
    /// <summary>
    /// Nullable, so a request with no list differs from one with an empty list.
    /// </summary>
    public List<string>? Ids { get; set; }
}

public class CloudAccountSyncRow
{
    public string? Account { get; set; }
    public string? Name { get; set; }
    public string? Role { get; set; }
    public string? Salt { get; set; }
    public string? PasswordHash { get; set; }
}

public class CloudSettingsSyncRow
{
    public List<SharedDiskConfig>? DiskConfigs { get; set; }
    /// <summary>
    /// Typed as object so any settings shape can be carried without a fixed class.
    /// </summary>
    public object? AttendanceSettings { get; set; }
}
