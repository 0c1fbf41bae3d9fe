/*
 * Describes one whiteboard shape, text or image as a flat set of position, size, rotation and
 * style fields. It is serialized whole for broadcast and for snapshots.
 */
namespace LanCollab.Desktop.Models;

/// <summary>
/// 白板元素（形状 / 文本 / 图片）；序列化后随 element_add / element_update 广播并存入快照。
/// Image 的 Content 为 PNG 的 Base64，text 的 Content 为文字。
/// </summary>
public class WhiteboardElement
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    /// <summary>
    /// The non-zero defaults (Scale 1, StrokeThickness 2, FontSize 24, Align left, HasStroke true)
    /// remain when JSON omits those fields, so a sparse element still draws with a visible outline.
    /// </summary>
    public double Scale { get; set; } = 1;
    public string Content { get; set; } = "";
    public string Color { get; set; } = "";
    public string StrokeColor { get; set; } = "";
    public string FillColor { get; set; } = "";
    public bool HasFill { get; set; }
    public bool HasStroke { get; set; } = true;
    public double StrokeThickness { get; set; } = 2;
    public double FontSize { get; set; } = 24;
    public bool Bold { get; set; }
    public string FontFamily { get; set; } = "";
    public string Align { get; set; } = "left";
    public double CornerRadius { get; set; }
}
