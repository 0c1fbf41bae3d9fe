/*
 * Captures one monitor's desktop image through DXGI Desktop Duplication and hands each frame to
 * callers as a CPU-side BGRA byte array. Initialize takes the first adapter, opens the requested
 * output on it, and creates a D3D11 device and one staging texture sized to the output mode.
 * AcquireFrame then reuses those shared objects on every call. AcquireFrame returns null until
 * Initialize has succeeded, and again after Dispose releases the COM objects and nulls the fields.
 * CapturedFrame only carries the copied bytes and their layout.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanCollab.Desktop.Services.ScreenCapture;

/// <summary>
/// 基于 DXGI Desktop Duplication 抓取屏幕帧。
/// 设计要点：
/// 1. D3D11 设备/输出/staging 只创建一次，循环 AcquireNextFrame → CopyResource → Map读 → ReleaseFrame 是热路径。
/// 2. 返回完整帧的 BGRA 字节，同时给出原始 stride。
/// </summary>
public sealed class DxgiScreenCapturer : IScreenCapturer
{
    private readonly int _outputIndex;
    private IDXGIFactory1? _factory;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _staging;
    private Texture2DDescription _stagingDesc;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsReady => _duplication != null;

    public DxgiScreenCapturer(int outputIndex = 0) { _outputIndex = outputIndex; }

    /// <summary>
    /// Tries adapter indices 0 through 7 and returns the first one that enumerates successfully; if
    /// none does, it throws.
    /// </summary>
    private static IDXGIAdapter1 EnumFirstAdapter(IDXGIFactory1 factory)
    {
        for (uint i = 0; i < 8; i++)
        {
            var r = factory.EnumAdapters1(i, out var a);
            if (r.Success) return a;
            a?.Dispose();
        }
        throw new InvalidOperationException("未找到可用的 DXGI 适配器");
    }

    private static IDXGIOutput EnumOutput(IDXGIAdapter1 adapter, int outputIndex)
    {
        var r = ((IDXGIAdapter)adapter).EnumOutputs((uint)outputIndex, out var o);
        if (r.Failure || o == null) throw new InvalidOperationException($"未找到输出 {outputIndex}");
        return o;
    }

    /// <summary>创建 D3D11 设备、桌面复制与 CPU 可读的 staging 纹理（只调一次；失败时抛出，IsReady 仍为 false）。</summary>
    public void Initialize()
    {
        // A repeated call does nothing once the duplication exists, so the device and staging
        // texture are not rebuilt.
        if (_duplication != null) return;
        _factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        using var adapter = EnumFirstAdapter(_factory);
        using var output = EnumOutput(adapter, _outputIndex);
        using var output1 = output.QueryInterface<IDXGIOutput1>();
        // An explicit adapter requires DriverType.Unknown.
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null, out _device, out _context).CheckError();
        _duplication = output1.DuplicateOutput(_device);
        // Width and Height come from the duplicated output's current mode, and the staging texture
        // uses the same size so CopyResource can copy the whole frame.
        var mode = _duplication.Description.ModeDescription;
        Width = (int)mode.Width;
        Height = (int)mode.Height;
        _stagingDesc = new Texture2DDescription
        {
            Width = mode.Width,
            Height = mode.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
        };
        // Staging usage with read access is what lets Map expose the pixels to the CPU, so each
        // acquired frame texture is copied into it first.
        _staging = _device!.CreateTexture2D(_stagingDesc);
    }

    /// <summary>获取下一帧：返回的 <see cref="CapturedFrame"/> 里 Bgra 是拷贝好的 BGRA 字节图，
    /// Stride 是原始像素行跨度。DXGI frame 在返回前即已归还。返回 null 表示该轮无新帧。
    /// 任何 COM/设备异常都被吞掉（返回 null）。</summary>
    public CapturedFrame? AcquireFrame(int timeoutMs)
    {
        if (_duplication == null || _context == null || _staging == null) return null;
        try
        {
            // On a timeout or any failed result no frame is returned; the finally block still
            // calls ReleaseFrame and passes any error it raises to diagnostics.
            var r = _duplication.AcquireNextFrame((uint)timeoutMs, out var frameInfo, out var resource);
            if (r.Failure || resource == null) return null;
            using (resource)
            using (var tex = resource.QueryInterface<ID3D11Texture2D>())
            {
                _context.CopyResource(_staging, tex);
                var mapped = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                // RowPitch can be larger than Width times 4 because of row padding, so the buffer
                // is sized by pitch. With a pitch of 7680 and a height of 1080 it holds 8,294,400
                // bytes, and Stride tells consumers where each row starts.
                var bytesPerRow = (int)mapped.RowPitch;
                var totalHeight = (int)_stagingDesc.Height;
                // 按 stride 逐行拷贝到一个新的字节数组（每帧分配 1 次）。
                var bytes = new byte[bytesPerRow * totalHeight];
                Marshal.Copy(mapped.DataPointer, bytes, 0, bytes.Length);
                _context.Unmap(_staging, 0);
                // NewFrame is true only when DXGI reports at least one accumulated desktop update
                // for this acquisition.
                return new CapturedFrame(bytes, (int)_stagingDesc.Width, totalHeight, bytesPerRow, frameInfo.AccumulatedFrames != 0);
            }
        }
        catch { return null; }
        finally
        {
            // 必须在 Acquire 之后 Release，否则不会出下一帧：
            try { _duplication?.ReleaseFrame(); } catch (Exception ex) { ClientDiagnostics.Swallow(ex, null); }
        }
    }

    public void Dispose()
    {
        // Releases objects that depend on the device before the device and factory. Nulling the
        // duplication makes IsReady false and makes AcquireFrame return null.
        _duplication?.Dispose(); _duplication = null;
        _staging?.Dispose(); _staging = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
        _factory?.Dispose(); _factory = null;
    }
}

public sealed class CapturedFrame : IDisposable
{
    /// <summary>已拷贝好的逐行像素（BGRA8888）。</summary>
    public byte[] Bgra { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    /// <summary>
    /// Mirrors whether the source reported a desktop update for this frame.
    /// </summary>
    public bool NewFrame { get; }
    public CapturedFrame(byte[] bgra, int width, int height, int stride, bool newFrame)
    {
        Bgra = bgra; Width = width; Height = height; Stride = stride; NewFrame = newFrame;
    }

    // 没有额外非托管资源可释放。
    public void Dispose() { }
}
