/*
 * Screen capturer contract: AcquireFrame takes a timeout and returns a CapturedFrame.
 */
using System;

namespace LanCollab.Desktop.Services.ScreenCapture
{
public interface IScreenCapturer : IDisposable
{
    int Width { get; }
    int Height { get; }
    bool IsReady { get; }

    void Initialize();
    CapturedFrame AcquireFrame(int timeoutMs);
}

}
