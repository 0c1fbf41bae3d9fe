/*
 * H.264 encoder contract turning NV12 byte frames into EncodedFrame results, with key-frame
 * forcing, restart and error text.
 */
using System;

namespace LanCollab.Desktop.Services.ScreenCapture
{
public interface IH264Encoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    int Fps { get; }
    bool IsHardware { get; }
    string Description { get; }
    string LastError { get; }

    void Initialize();
    EncodedFrame Encode(byte[] nv12);
    void ForceKeyFrame();
    void Restart();
}

}
