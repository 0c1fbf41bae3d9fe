/*
 * An immutable holder for one compressed frame from an encoder: its bytes, a key-frame flag and an
 * optional sequence header, stored as passed without copying.
 */
namespace LanCollab.Desktop.Services.ScreenCapture;

/// <summary>
/// 编码器输出的单帧压缩数据。
/// SequenceHeader 为可选的序列头；未提供时为 null。
/// </summary>
public sealed class EncodedFrame
{
    public byte[] Data { get; }
    public bool IsKeyFrame { get; }
    public byte[]? SequenceHeader { get; }

    public EncodedFrame(byte[] data, bool isKeyFrame, byte[]? sequenceHeader = null)
    {
        Data = data;
        IsKeyFrame = isKeyFrame;
        SequenceHeader = sequenceHeader;
    }
}
