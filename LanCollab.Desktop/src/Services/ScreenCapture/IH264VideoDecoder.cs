/*
 * H.264 decoder contract: Decode takes one byte buffer and returns a list of byte arrays, so a
 * call can yield several outputs.
 */
using System;
using System.Collections.Generic;

namespace LanCollab.Desktop.Services.ScreenCapture
{
public interface IH264VideoDecoder : IDisposable
{
    int Width { get; }
    int Height { get; }
    int Fps { get; }
    bool IsHardware { get; }
    string DecoderName { get; }
    string DeviceName { get; }
    string HardwareFallbackReason { get; }
    bool IsInitialized { get; }
    /// <summary>
    /// Timing values here are settable, not read-only.
    /// </summary>
    long LastProcessInputMs { get; set; }
    long LastProcessOutputMs { get; set; }
    long LastReadBackMs { get; set; }
    long LastConvertMs { get; set; }

    void Initialize();
    List<byte[]> Decode(byte[] data);
}

}
