/*
 * Defines the payload shapes that peers exchange. NetPacket is the envelope, and its Data string
 * carries one of the other classes serialized as JSON, so a receiver reads Type first and then
 * deserializes Data into the matching class. The only attribute here keeps raw screen-frame bytes
 * out of JSON, because binary frames carry those bytes outside the metadata. Every string defaults
 * to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace LanCollab.Desktop.Models;

/// <summary>
/// 局域网点对点报文：UDP 广播（hello/bye）与 TCP 长度前缀帧共用；Data 为负载的 JSON（hello 时为 TCP 端口号）。
/// </summary>
public class NetPacket
{
    /// <summary>
    /// Type decides which payload class Data holds. The empty default matches no kind until the
    /// sender sets it.
    /// </summary>
    public string Type { get; set; } = "";
    public string FromId { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromAccount { get; set; } = "";
    /// <summary>发送方 TCP 监听端口，便于对方回连。</summary>
    public int FromPort { get; set; }
    public string ToId { get; set; } = "";
    /// <summary>
    /// Data is a string, not an object, so a nested payload is serialized twice: once into this
    /// string, and again with the envelope around it.
    /// </summary>
    public string Data { get; set; } = "";
}

/// <summary>会议邀请 / 接受 / 拒绝 / 结束 / 开始推流的负载。</summary>
public class MeetingInviteData
{
    public string MeetingId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Host { get; set; } = "";
    public string HostAccount { get; set; } = "";
    public string Time { get; set; } = "";
    public string Agenda { get; set; } = "";
}

/// <summary>会议内聊天消息。</summary>
public class MeetingChatData
{
    public string MeetingId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string SenderAccount { get; set; } = "";
    public string Text { get; set; } = "";
    public string Time { get; set; } = "";
}

/// <summary>投屏状态：谁在共享屏幕（Sharing=false 表示停止）。</summary>
public class ShareStateData
{
    public string MeetingId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string SenderAccount { get; set; } = "";
    public bool Sharing { get; set; }
    public string RtspUrl { get; set; } = "";
}

/// <summary>会议信令负载（局域网直连或经 /ws/meeting 中转）；Type 区分信令种类，Payload 为其内容。</summary>
public class ShareSignalData
{
    public string MeetingId { get; set; } = "";
    public string Type { get; set; } = "";
    public string Sender { get; set; } = "";
    public string SenderAccount { get; set; } = "";
    public string Payload { get; set; } = "";
}

/// <summary>
/// 屏幕帧元数据。JSON 报文走 Base64Jpeg；二进制帧（[magic][元数据长度][元数据][字节]）的字节由接收方填入 Data，不进 JSON。
/// </summary>
public class ScreenFrameData
{
    public string MeetingId { get; set; } = "";
    public string Sender { get; set; } = "";
    /// <summary>"h264" 或 "jpeg"。</summary>
    public string Codec { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsKeyFrame { get; set; }
    public long Seq { get; set; }
    public string Base64Jpeg { get; set; } = "";
    /// <summary>
    /// With JsonIgnore, serializing never emits the frame bytes. Deserializing the metadata leaves
    /// Data null until the receiver assigns the bytes that followed it in the binary frame.
    /// </summary>
    [JsonIgnore]
    public byte[]? Data { get; set; }
}

/// <summary>白板动作：Action 为 stroke/clear/element_add 等，Payload 为其内容，X/Y 为相对坐标。</summary>
public class WhiteboardData
{
    public string MeetingId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Action { get; set; } = "";
    public string Payload { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
}
