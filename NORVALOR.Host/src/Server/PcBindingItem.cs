/*
 * Describes one desktop-client binding made by scan or pairing code: phone and PC identity, the
 * token issued at pre-binding, a status and string timestamps.
 */
using System.Text.Json.Serialization;

namespace NORVALOR.Host.Server;

/// <summary>桌面客户端绑定记录（扫码/配对码流程）</summary>
public class PcBindingItem
{
    public string Id         { get; set; } = "";
    public string PhoneAccount { get; set; } = "";
    public string PcAccount  { get; set; } = "";
    public string PcId       { get; set; } = "";
    public string PcName     { get; set; } = "";
    public string Macs       { get; set; } = "";

    /// <summary>扫码/配对码预绑时生成的凭证</summary>
    public string BindToken  { get; set; } = "";

    public string PhoneDevice { get; set; } = "";
    /// <summary>Prepared | Bound | Offline | Revoked</summary>
    public string Status     { get; set; } = "Prepared";
    /// <summary>
    /// Each timestamp stays empty until its stage is reached.
    /// </summary>
    public string PreparedAt { get; set; } = "";
    public string BoundAt    { get; set; } = "";
    public string LastSeenAt { get; set; } = "";

    /// <summary>是否在线，运行时计算，不序列化</summary>
    [JsonIgnore]
    public bool Online { get; set; }
}
