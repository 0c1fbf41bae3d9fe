/*
 * Wraps a Media Foundation H.264 encoder transform that turns raw NV12 frames into length-prefixed
 * (AVCC) H.264 data. It picks a hardware transform bound to a Direct3D 11 device manager when one
 * configures, and otherwise a synchronous software transform. The static probes
 * (HasHardwareEncoder, DiagnoseEncoders) each open and close their own Media Foundation session.
 * An instance must call Initialize before Encode: Initialize enumerates candidates, negotiates
 * input and output media types in two orders, allocates a reusable output buffer and starts
 * streaming. Encode pushes one frame through ProcessInput and ProcessOutput, converts the AnnexB
 * bytes and attaches SPS and PPS to keyframes; Restart and Dispose tear the transform down.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace LanCollab.Desktop.Services.ScreenCapture
{
    /// <summary>
    /// Media Foundation H.264 编码器（Vortice.MediaFoundation）。
    ///
    ///   1) 优先尝试硬件编码器 MFT（绑定 D3D11 设备管理器），不可用则回退软件编码器。
    ///   2) 类型配置先 SetInputType(NV12/IYUV) 再 SetOutputType(H.264)；失败再按先输出后输入的顺序重试。
    ///   3) 遍历 GetOutputAvailableType 直到找到并设置 H.264 子类型。
    ///   4) 配置完成后发送 BEGIN_STREAMING 与 START_OF_STREAM 消息。
    ///   5) 编码输出由 AnnexB 转换为 AVCC，关键帧附带 SPS+PPS。
    /// </summary>
    public sealed class H264HardwareEncoder : IH264Encoder, IDisposable
    {
        // ---------- GUID 定义 ----------
        private static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        private static readonly Guid MF_MT_SUBTYPE    = new Guid("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
        private static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652C33D-D6B2-4012-B834-72030849A37D");
        private static readonly Guid MF_MT_FRAME_RATE = new Guid("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
        private static readonly Guid MF_MT_INTERLACE_MODE = new Guid("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
        private static readonly Guid MF_MT_AVG_BITRATE   = new Guid("20332624-FB0D-4D9E-BD0D-CBF6786C102E");

        /// <summary>
        /// Category passed to every MFTEnumEx call here: the hardware probe, DiagnoseEncoders and
        /// TryCreateAndConfigure.
        /// </summary>
        private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new Guid("F79EAC7D-E545-4387-BDEE-D647D7BDE42A");
        /// <summary>
        /// These subtype identifiers are written into input types and compared against the
        /// MF_MT_SUBTYPE of each type returned by GetOutputAvailableType; only the H.264 entry is
        /// accepted as an output.
        /// </summary>
        private static readonly Guid MFMediaType_Video          = new Guid("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_H264         = new Guid("34363248-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_NV12         = new Guid("3231564E-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_IYUV         = new Guid("56555949-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_YUY2         = new Guid("32595559-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_RGB32        = new Guid("00000016-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_ARGB32       = new Guid("00000015-0000-0010-8000-00AA00389B71");

        // IMFActivate 查询友好名字与 CLSID 的属性键。
        private static readonly Guid MF_ATTRIBUTE_FRIENDLY_NAME       = new Guid("314288BF-F702-4FED-B7A9-6F8CB0A32F2E");
        /// <summary>
        /// The vendor id is read as a string and only serves as a fallback label and Description
        /// when a transform has no friendly name.
        /// </summary>
        private static readonly Guid MFT_ENUM_HARDWARE_VENDOR_ID      = new Guid("3AECB0CC-035B-4BCC-8185-2B8D551EF3AF");
        private static readonly Guid MFT_TRANSFORM_CLSID_Attribute    = new Guid("6821C42B-47A4-4E04-B121-474E315A6C0A");

        /// <summary>
        /// Written through SetCodecProperty with the value 1 by ForceKeyFrame; the matching
        /// per-sample request is the clean-point attribute that Encode sets.
        /// </summary>
        private static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new Guid("398C1B98-8353-475A-9EF2-8F265D260345");

        // ---------- CODECAPI 补充定义 ----------
        private static readonly Guid CODECAPI_AVEncCommonLowLatency = new Guid("9D3ECD55-89E8-490A-970A-0C9548D5A56E");
        /// <summary>
        /// Set once per successful configuration to Fps, so at 30 fps the requested GOP size is 30
        /// frames, which is one keyframe interval per second of frames.
        /// </summary>
        private static readonly Guid CODECAPI_AVEncMPEGGOPSize      = new Guid("95F31B26-95A4-41AA-9303-246A7FC6EEF1");

        // ---------- IMFSample attribute GUID ----------
        private static readonly Guid MFSampleExtension_CleanPoint = new Guid("9CDF01D8-A0F0-43BA-B077-EAA06CBD728A");

        /// <summary>
        /// These flag values are passed unchanged to MFTEnumEx. Initialize tries the hardware flag
        /// first and the synchronous software flag second, while DiagnoseEncoders ORs both so one
        /// listing covers both kinds.
        /// </summary>
        private const uint MFT_ENUM_FLAG_SYNCMFT    = 0x00000001;
        private const uint MFT_ENUM_FLAG_HARDWARE   = 0x00000004;
        /// <summary>
        /// Sent through ProcessMessage with the device manager's native pointer as the parameter,
        /// which is why the value is cast to TMessageType instead of using a named enum member.
        /// </summary>
        private const uint MFT_MESSAGE_SET_D3D_MANAGER                = 0x00000002;
        /// <summary>
        /// Every input and output type built in this class is marked progressive with this value,
        /// both during real configuration and during the fixed-size probes.
        /// </summary>
        private const uint MFVideoInterlace_Progressive               = 0x00000002;

        /// <summary>
        /// Kept as int and cast to uint only when written as MF_MT_AVG_BITRATE on the chosen H.264
        /// output type.
        /// </summary>
        private readonly int _bitrate;
        /// <summary>
        /// The active transform. Null means not yet initialized, a failed candidate, or torn down
        /// by Restart or Dispose; Encode, ForceKeyFrame and SetCodecPropertyRaw all return early
        /// when it is null.
        /// </summary>
        private IMFTransform _encoder;
        /// <summary>
        /// A single memory buffer that every Encode call wraps in a fresh output sample. Its size
        /// is fixed in TryConfigureTypesCore, and Encode resets its CurrentLength before each
        /// ProcessOutput.
        /// </summary>
        private IMFMediaBuffer _outputBuffer;
        private int _outputBufferSize;
        /// <summary>
        /// Counts frames that actually produced output. It is multiplied by _sampleDuration100ns to
        /// stamp SampleTime, and Restart resets it to zero.
        /// </summary>
        private long _frameCount;
        /// <summary>
        /// Frame duration in 100-nanosecond units, computed with integer division; at 30 fps it is
        /// 10,000,000 / 30 = 333,333.
        /// </summary>
        private long _sampleDuration100ns;
        /// <summary>
        /// Set by ForceKeyFrame and consumed by the next Encode, which marks exactly that one input
        /// sample as a clean point.
        /// </summary>
        private bool _forceKeyPending;
        /// <summary>
        /// Created lazily by EnsureD3D11Context and released only in Dispose. Restart keeps it, so
        /// a rebuilt hardware transform is bound to the same device.
        /// </summary>
        private ID3D11Device _d3dDevice;
        private IMFDXGIDeviceManager _d3dManager;

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        /// <summary>
        /// True only after a transform configured successfully under the hardware enumeration flag;
        /// a software fallback leaves it false.
        /// </summary>
        public bool IsHardware { get; private set; }
        public string Description { get; private set; } = "未知编码器";
        /// <summary>
        /// Holds the most recent encode or codec-property failure message; Encode clears it to
        /// empty after each successful frame.
        /// </summary>
        public string LastError { get; private set; } = "";

        /// <summary>诊断回调（可选）。用于探测/选择/降级日志，便于现场用户反馈。
        /// 不注册则不输出日志。</summary>
        public static Action<string> Log;

        #region 硬件支持探测（自动回退）

        /// <summary>
        /// Cached probe result shared by all instances; null means not probed yet. Once a value is
        /// stored, later calls return it without probing again.
        /// </summary>
        private static bool? _hardwareEncoderAvailable;

        public static bool HasHardwareEncoder()
        {
            // A failed MFStartup returns false without storing a value, so a later call probes
            // again; every other failing path caches false.
            if (_hardwareEncoderAvailable != null)
                return _hardwareEncoderAvailable.Value;

            // 硬件编码器 MFT 需要绑定 D3D11 设备管理器才能正常工作，探测时同样创建并绑定。
            ID3D11Device device = null;
            IMFDXGIDeviceManager manager = null;
            try
            {
                // 如果 MFStartup/枚举本身失败，直接返回 false。
                if (MediaFactory.MFStartup().Failure)
                    return false;

                try
                {
                    // A temporary device and manager are created only for this probe and are
                    // disposed in the finally block, whichever way the method exits.
                    if (!TryCreateD3D11Context(out device, out manager))
                    {
                        Log?.Invoke("[H264Encoder] 硬件探测失败：无法创建 D3D11 视频设备上下文（无 GPU/驱动或远程会话），只能用 CPU 软编");
                        _hardwareEncoderAvailable = false;
                        return false;
                    }

                    using (var collection = MediaFactory.MFTEnumEx(
                        MFT_CATEGORY_VIDEO_ENCODER,
                        MFT_ENUM_FLAG_HARDWARE))
                    {
                        // The collection is materialized so the count can be checked and logged
                        // before any activate is touched.
                        var activates = collection.ToList();
                        if (activates.Count == 0)
                        {
                            Log?.Invoke("[H264Encoder] 硬件探测：枚举到 0 个硬件视频编码器 MFT（驱动未注册 NVENC/QSV/AMF），只能用 CPU 软编");
                            _hardwareEncoderAvailable = false;
                            return false;
                        }

                        Log?.Invoke($"[H264Encoder] 硬件探测：枚举到 {activates.Count} 个硬件视频编码器 MFT");

                        foreach (var activate in activates)
                        {
                            // Each activate is disposed when this block is left, including by
                            // continue or by the early return on a match.
                            using (activate)
                            {
                                string friendly = "";
                                // A missing or unreadable friendly name leaves an empty string,
                                // which only affects the log text.
                                try { friendly = activate.GetString(MF_ATTRIBUTE_FRIENDLY_NAME) ?? ""; } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                                try
                                {
                                    using (var mft = activate.ActivateObject<IMFTransform>())
                                    {
                                        mft.GetStreamCount(out int inCount, out int outCount);
                                        // Transforms exposing no input or no output stream cannot
                                        // be configured with stream index 0, so they are skipped.
                                        if (inCount < 1 || outCount < 1)
                                            continue;

                                        try
                                        {
                                            // Binding the device manager before type negotiation
                                            // matches how TryCreateAndConfigure prepares hardware
                                            // transforms; if binding throws, the error is
                                            // swallowed and SupportsH264Output alone decides the
                                            // result.
                                            if (manager != null)
                                            {
                                                mft.ProcessMessage(
                                                    (TMessageType)MFT_MESSAGE_SET_D3D_MANAGER,
                                                    new UIntPtr((ulong)manager.NativePointer));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ClientDiagnostics.Swallow(ex);
                                        }

                                        // The first transform that accepts an H.264 output wins,
                                        // and the remaining activates are never activated.
                                        if (SupportsH264Output(mft))
                                        {
                                            Log?.Invoke("[H264Encoder] 硬件探测：命中 [" + friendly + "] 支持 H.264 输出");
                                            _hardwareEncoderAvailable = true;
                                            return true;
                                        }
                                        Log?.Invoke("[H264Encoder] 硬件探测：[" + friendly + "] 激活成功但不支持 H.264 输出");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log?.Invoke("[H264Encoder] 硬件探测：[" + friendly + "] 激活失败 " + ex.Message);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early returns, so the
                    // probe never leaves its device, manager or session open.
                    manager?.Dispose();
                    device?.Dispose();
                    MediaFactory.MFShutdown();
                }
            }
            catch (Exception ex)
            {
                ClientDiagnostics.Swallow(ex);
            }

            // Reached when no candidate reports H.264 output or when an exception escapes the
            // probe.
            _hardwareEncoderAvailable = false;
            return false;
        }

        #endregion

        /// <summary>
        /// The constructor does no Media Foundation work. Fps is clamped to at least 1 so the
        /// sample duration division cannot divide by zero: fps 0 becomes 1 and each frame lasts
        /// 10,000,000 units. The bitrate defaults to 14,000,000.
        /// </summary>
        public H264HardwareEncoder(int width, int height, int fps, int bitrate = 14_000_000)
        {
            Width = width;
            Height = height;
            Fps = Math.Max(1, fps);
            _bitrate = bitrate;
        }

        /// <summary>诊断：枚举所有视频编码器 MFT（含非硬件），返回包含名字/厂商/CLSID/激活状态/输出类型的文本。</summary>
        public static string DiagnoseEncoders()
        {
            try
            {
                // Like the hardware probe, this diagnostic starts its own session and shuts it
                // down in the finally block.
                if (MediaFactory.MFStartup().Failure)
                    return "MFStartup 失败";
                try
                {
                    var sb = new StringBuilder();
                    // ORing both flags makes the listing include hardware transforms as well as
                    // synchronous software ones.
                    uint flags = MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SYNCMFT;
                    using (var collection = MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, flags))
                    {
                        sb.AppendLine($"枚举到 {collection.Count()} 个 MFT:");
                        foreach (var activate in collection)
                        {
                            using (activate)
                            {
                                try
                                {
                                    string friendly = "";
                                    string vendor = "";
                                    string clsid = "";
                                    try { friendly = activate.GetString(MF_ATTRIBUTE_FRIENDLY_NAME) ?? ""; } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                                    try { vendor   = activate.GetString(MFT_ENUM_HARDWARE_VENDOR_ID) ?? ""; } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                                    try { clsid    = activate.GetGUID(MFT_TRANSFORM_CLSID_Attribute).ToString(); } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }

                                    string act = "";
                                    string ins = "";
                                    string h264 = "";
                                    IMFTransform mft = null;
                                    try
                                    {
                                        // Act records how far each transform got: OK after
                                        // activation, NoStreams when a stream count is zero, or
                                        // ERR with the exception message.
                                        mft = activate.ActivateObject<IMFTransform>();
                                        act = "OK";
                                        mft.GetStreamCount(out int inCount, out int outCount);
                                        if (inCount < 1 || outCount < 1)
                                        {
                                            act = "NoStreams";
                                        }
                                        else
                                        {
                                            // The probe sets media types on this throwaway
                                            // transform, which is disposed right after in the
                                            // finally block, so nothing leaks into a real encoder.
                                            h264 = SupportsH264OutputDetailed(mft, out ins) ? "YES" : "NO";
                                        }
                                    }
                                    catch (Exception ex) { act = "ERR:" + ex.Message; }
                                    finally
                                    {
                                        mft?.Dispose();
                                    }
                                    // One line per transform. Fields whose attribute read failed
                                    // stay empty instead of aborting the listing.
                                    sb.AppendLine($"  Name=[{friendly}] Vendor=[{vendor}] CLSID=[{clsid}] Act=[{act}] Inputs=[{ins}] H264=[{h264}]");
                                }
                                catch (Exception ex)
                                {
                                    sb.AppendLine($"  enumerate error: {ex.Message}");
                                }
                            }
                        }
                        return sb.ToString();
                    }
                }
                finally
                {
                    MediaFactory.MFShutdown();
                }
            }
            catch (Exception ex) { return "枚举异常: " + ex.Message; }
        }

        /// <summary>初始化编码器，完全重建Media Foundation管道。</summary>
        public void Initialize()
        {
            // Initialize starts its own session, tries the hardware path only when the cached
            // probe says one exists, then the software path. It throws if neither configures.
            if (MediaFactory.MFStartup().Failure)
                throw new InvalidOperationException("MFStartup 失败");

            // 优先使用硬件编码器（带降级回退）
            if (HasHardwareEncoder() &&
                TryCreateAndConfigure(MFT_ENUM_FLAG_HARDWARE))
                return;

            if (TryCreateAndConfigure(MFT_ENUM_FLAG_SYNCMFT))
                return;

            // Balances the MFStartup above when no encoder could be configured, before reporting
            // failure to the caller.
            MediaFactory.MFShutdown();
            throw new NotSupportedException("未找到可用的 H.264 编码器");
        }

        /// <summary>
        /// 延迟创建 D3D11 设备 + IMFDXGIDeviceManager 并缓存。供硬件编码器 MFT 使用。
        /// 返回 false 表示当前环境无法给硬件编码器准备 D3D11 上下文（此时回退软件编码器）。
        /// </summary>
        private bool EnsureD3D11Context()
        {
            // Both objects must be present before the cached pair is reused; otherwise a fresh
            // pair is created.
            if (_d3dDevice != null && _d3dManager != null) return true;
            if (!TryCreateD3D11Context(out var device, out var manager))
                return false;
            _d3dDevice = device;
            _d3dManager = manager;
            Log?.Invoke("[H264Encoder] 已创建 D3D11 设备上下文（供硬件编码器 MFT 绑定）");
            return true;
        }

        /// <summary>
        /// On a false return both out parameters are null and anything partly created has been
        /// disposed. On true the caller owns both objects and must dispose them.
        /// </summary>
        private static bool TryCreateD3D11Context(out ID3D11Device device, out IMFDXGIDeviceManager manager)
        {
            device = null;
            manager = null;
            try
            {
                // Creates a device on the default adapter with the hardware driver, requesting
                // video support, which the device manager needs for encoder binding, and BGRA
                // support.
                var hr = D3D11.D3D11CreateDevice(
                    null,
                    DriverType.Hardware,
                    DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport,
                    null,
                    out device);
                if (hr.Failure || device == null)
                {
                    Log?.Invoke($"[H264Encoder] D3D11CreateDevice 失败 HRESULT=0x{hr.Code:X8}");
                    return false;
                }

                try
                {
                    var mgr = MediaFactory.MFCreateDXGIDeviceManager();
                    manager = mgr;
                    // ResetDevice attaches the device to the manager. If that fails, the manager
                    // and device are both released so no half-built pair is returned.
                    var hr2 = manager.ResetDevice(device);
                    if (hr2.Failure)
                    {
                        Log?.Invoke($"[H264Encoder] IMFDXGIDeviceManager.ResetDevice 失败 HRESULT=0x{hr2.Code:X8}");
                        manager.Dispose();
                        manager = null;
                        device.Dispose();
                        device = null;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log?.Invoke("[H264Encoder] 创建/绑定 DXGI 设备管理器失败: " + ex.Message);
                    manager?.Dispose(); manager = null;
                    device?.Dispose(); device = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log?.Invoke("[H264Encoder] 创建 D3D11 设备上下文失败: " + ex.Message);
                manager?.Dispose(); manager = null;
                device?.Dispose(); device = null;
                return false;
            }
        }

        /// <summary>
        /// Enumerates transforms for the given flags and keeps the first one whose full type
        /// negotiation succeeds as _encoder. It returns false when every candidate fails or
        /// enumeration throws.
        /// </summary>
        private bool TryCreateAndConfigure(uint flags)
        {
            try
            {
                // 硬件 MFT 需要先绑定 D3D11 设备管理器（MFT_MESSAGE_SET_D3D_MANAGER），
                // 设备上下文延迟到真正尝试硬件编码器时才创建。
                if ((flags & MFT_ENUM_FLAG_HARDWARE) != 0)
                {
                    // The device context is needed only for hardware candidates; software
                    // enumeration never creates one.
                    if (!EnsureD3D11Context())
                    {
                        Log?.Invoke("[H264Encoder] 无法创建 D3D11 设备上下文，硬件编码器不可用，回退软件编码");
                        return false;
                    }
                }

                using (var collection = MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, flags))
                {
                    Log?.Invoke($"[H264Encoder] TryCreateAndConfigure(flags=0x{flags:X}) 枚举到 {collection.Count()} 个 MFT");
                    foreach (var activate in collection)
                    {
                        using (activate)
                        {
                            // 读取友好名字（用于诊断 log）
                            string friendly = "";
                            string vendor = "";
                            try { friendly = activate.GetString(MF_ATTRIBUTE_FRIENDLY_NAME) ?? ""; } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                            try { vendor = activate.GetString(MFT_ENUM_HARDWARE_VENDOR_ID) ?? ""; } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                            // The label prefers the friendly name, then the vendor id, then a
                            // fixed placeholder, and appears only in log lines.
                            string label = !string.IsNullOrEmpty(friendly) ? friendly : (!string.IsNullOrEmpty(vendor) ? vendor : "(无名)");

                            IMFTransform transform = null;
                            try
                            {
                                transform = activate.ActivateObject<IMFTransform>();

                                transform.GetStreamCount(out int inCount, out int outCount);
                                if (inCount < 1 || outCount < 1)
                                {
                                    Log?.Invoke($"[H264Encoder]   跳过 [{label}] 无输入/输出流");
                                    transform.Dispose();
                                    transform = null;
                                    continue;
                                }

                                // 硬件路径先绑定设备管理器；若绑定失败也继续后续配置，由类型配置失败时自然回退。
                                if ((flags & MFT_ENUM_FLAG_HARDWARE) != 0 && _d3dManager != null)
                                {
                                    try
                                    {
                                        transform.ProcessMessage(
                                            (TMessageType)MFT_MESSAGE_SET_D3D_MANAGER,
                                            new UIntPtr((ulong)_d3dManager.NativePointer));
                                        Log?.Invoke($"[H264Encoder]   已绑定 D3D11 设备管理器 -> [{label}]");
                                    }
                                    catch (Exception ex)
                                    {
                                        Log?.Invoke($"[H264Encoder]   绑定 D3D11 设备管理器失败 [{label}]: {ex.Message}");
                                    }
                                }

                                // Assigned before TryConfigureTypes because that method and its
                                // helpers work on the _encoder field, not on a parameter.
                                _encoder = transform;
                                if (TryConfigureTypes())
                                {
                                    // IsHardware and Description are set only for the winning
                                    // candidate, so a failed candidate leaves the previous values
                                    // untouched.
                                    IsHardware = (flags & MFT_ENUM_FLAG_HARDWARE) != 0;
                                    Description = friendly;
                                    if (string.IsNullOrEmpty(Description))
                                    {
                                        Description = !string.IsNullOrEmpty(vendor)
                                            ? vendor
                                            : (IsHardware ? "硬件编码器" : "软件编码器");
                                    }
                                    Log?.Invoke($"[H264Encoder]   ✅ 选中 [{label}] 完整配置成功 ({(IsHardware ? "硬件" : "软件")} 编码器)");
                                    return true;
                                }
                                else
                                {
                                    Log?.Invoke($"[H264Encoder]   候选 [{label}] 完整类型配置失败，尝试下一个");
                                    // The failed transform is disposed and the field cleared, so
                                    // the next candidate starts clean and a failed run leaves
                                    // _encoder null.
                                    transform.Dispose();
                                    _encoder = null;
                                    transform = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An activation or configuration exception is logged per candidate
                                // and does not stop the loop from trying the next activate.
                                Log?.Invoke($"[H264Encoder]   激活失败 [{label}]: {ex.Message}");
                                try { transform?.Dispose(); } catch (Exception disposeEx) { ClientDiagnostics.Swallow(disposeEx); }
                                _encoder = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[H264Encoder] MFTEnumEx 失败: {ex.Message}");
            }
            return false;
        }

        /// <summary>先 SetInputType 再 SetOutputType；失败则按先输出后输入的顺序重试。</summary>
        private bool TryConfigureTypes()
        {
            // Tries input-then-output first. Only if that fails does it retry output-then-input on
            // the same transform, which may already hold an input type from the first attempt.
            if (_encoder == null) return false;
            // 优先：先输入后输出
            if (TryConfigureTypesCore(inputFirst: true))
                return true;
            Log?.Invoke("[H264Encoder] 先输入后输出 配置失败，尝试 先输出后输入 顺序");
            // 回退：先输出后输入
            return TryConfigureTypesCore(inputFirst: false);
        }

        /// <summary>
        /// Negotiates one input and one H.264 output type in the requested order. On success it
        /// sizes the output buffer, sets the frame timing, requests a keyframe, sets low latency
        /// and GOP size, and starts streaming.
        /// </summary>
        private bool TryConfigureTypesCore(bool inputFirst)
        {
            if (_encoder == null) return false;
            try
            {
                IMFMediaType outputType = null;
                try
                {
                    // In output-first order, failing to set an H.264 output type ends the attempt
                    // before any input type is touched.
                    if (!inputFirst)
                    {
                        // 先输出后输入：先搜索并设置 H.264 输出类型
                        outputType = SetH264OutputTypeFromAvailable();
                        if (outputType == null)
                        {
                            Log?.Invoke("[H264Encoder]   先输出后输入: 未找到可设置的 H.264 输出类型");
                            return false;
                        }
                    }

                    // 输入类型：优先 NV12，失败再尝试 IYUV。
                    using (var inputType = MediaFactory.MFCreateMediaType())
                    {
                // The input describes Width by Height frames at Fps/1, which is the geometry
                // Encode expects its NV12 byte arrays to carry.
                inputType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                inputType.Set(MF_MT_SUBTYPE, MFVideoFormat_NV12);
                inputType.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize((uint)Width, (uint)Height));
                inputType.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(Fps, 1));
                inputType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                        bool setOk = false;
                        try
                        {
                            _encoder.SetInputType(0, inputType);
                            setOk = true;
                        }
                        catch (Exception ex)
                        {
                            // The IYUV retry reuses the same media type object and only overwrites
                            // its subtype, so size, rate and interlace settings carry over.
                            Log?.Invoke($"[H264Encoder]   SetInputType NV12 失败({ex.HResult:X8})，尝试 IYUV");
                            try
                            {
                                inputType.Set(MF_MT_SUBTYPE, MFVideoFormat_IYUV);
                                _encoder.SetInputType(0, inputType);
                                setOk = true;
                            }
                            catch (Exception ex2)
                            {
                                Log?.Invoke($"[H264Encoder]   SetInputType IYUV 也失败({ex2.HResult:X8})");
                            }
                        }

                        // Neither subtype was accepted, so this ordering fails; TryConfigureTypes
                        // may still try the other order.
                        if (!setOk)
                        {
                            Log?.Invoke("[H264Encoder]   ❌ 无法设置任何输入类型");
                            return false;
                        }
                    }

                    if (inputFirst)
                    {
                        // 先输入后输出：输入后再设置 H.264 输出类型
                        outputType = SetH264OutputTypeFromAvailable();
                        if (outputType == null)
                        {
                            Log?.Invoke("[H264Encoder]   先输入后输出: 未找到可设置的 H.264 输出类型");
                            return false;
                        }
                    }
                }
                finally
                {
                    // The local reference to the output type is released on every path through the
                    // block, including the early returns.
                    outputType?.Dispose();
                }

                // 读取输出流信息，确定 H.264 输出缓冲区大小
                var info = _encoder.GetOutputStreamInfo(0);
                // The buffer is at least one uncompressed NV12 frame in size, or larger if the
                // transform asks for more. For 1920x1080 the floor is 1920 * 1080 * 3 / 2 =
                // 3,110,400 bytes.
                _outputBufferSize = Math.Max(info.Size, Width * Height * 3 / 2);
                _outputBuffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);

                // Example: Fps 60 gives 10,000,000 / 60 = 166,666 units per frame.
                _sampleDuration100ns = 10_000_000L / Fps;
                // Makes the first encoded frame a keyframe; it both sets the codec property and
                // arms _forceKeyPending for the first sample.
                ForceKeyFrame();
                SetCodecPropertyBool(CODECAPI_AVEncCommonLowLatency, true); // 低延迟模式（BOOL）
                SetCodecProperty(CODECAPI_AVEncMPEGGOPSize, (uint)Fps);
                // 依次发送 BEGIN_STREAMING → START_OF_STREAM，通知 MFT 开始处理。
                try
                {
                    // The streaming messages follow all type and property setup. A failure here is
                    // swallowed and configuration still reports success.
                    _encoder.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
                    _encoder.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
                }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                return true;
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[H264Encoder]   类型配置异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 枚举并设置 H.264 输出类型（index=0,1,... 直到找到 H.264 为止）。
        /// 设置成功时返回该 IMFMediaType（调用方 Dispose），失败返回 null。
        /// </summary>
        private IMFMediaType SetH264OutputTypeFromAvailable()
        {
            if (_encoder == null) return null;
            // At most 64 indexes are checked. The loop also stops at the first index that throws
            // or returns null, which ends the available-type list.
            for (int idx = 0; idx < 64; idx++)
            {
                IMFMediaType candidate = null;
                try
                {
                    candidate = _encoder.GetOutputAvailableType(0, idx);
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"[H264Encoder]   GetOutputAvailableType[{idx}] 失败({ex.HResult:X8})");
                    break;
                }
                if (candidate == null) break;

                // Only H.264 candidates are filled in with this encoder's size, rate, bitrate and
                // interlace mode before being offered to SetOutputType.
                if (GetGuid(candidate, MF_MT_SUBTYPE) == MFVideoFormat_H264)
                {
                    try
                    {
                        candidate.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize((uint)Width, (uint)Height));
                        candidate.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(Fps, 1));
                        candidate.Set(MF_MT_AVG_BITRATE, (uint)_bitrate);
                        candidate.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);

                        // On success the candidate is returned undisposed, so the caller owns it;
                        // TryConfigureTypesCore releases it in its finally block.
                        _encoder.SetOutputType(0, candidate);
                        return candidate;
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"[H264Encoder]   SetOutputType H264 失败({ex.HResult:X8}): {ex.Message}");
                        // 继续枚举下一个候选项
                    }
                }

                // Non-H.264 candidates, and H.264 ones that SetOutputType rejected, are released
                // here before the next index is tried.
                candidate.Dispose();
            }
            return null;
        }

        /// <summary>请求强制IDR关键帧（下一帧为 IDR）。</summary>
        public void ForceKeyFrame()
        {
            // Without a configured transform there is nothing to signal, so the request is dropped
            // instead of being left pending.
            if (_encoder == null) return;
            _forceKeyPending = true;
            // A keyframe is requested in two ways: through the codec API property now, and through
            // the clean-point attribute on the next input sample via _forceKeyPending.
            SetCodecProperty(CODECAPI_AVEncVideoForceKeyFrame, 1); // VT_UI4，非零即下一帧为关键帧
        }

        /// <summary>重建编码器（编码失败后自恢复）。下一帧将重新产生 IDR 首帧，使接收端重置解码管线。</summary>
        public void Restart()
        {
            // Restart releases the buffer and transform but keeps the Direct3D context, then
            // reruns Initialize. A failure is recorded in LastError instead of being thrown,
            // leaving _encoder null so Encode returns null until a later Restart succeeds.
            try
            {
                _outputBuffer?.Dispose();
                _outputBuffer = null;
                _encoder?.Dispose();
                _encoder = null;
                _frameCount = 0;
                _forceKeyPending = false;
                Initialize();
                Log?.Invoke("[H264Encoder] 已重建编码器（" + Description + "），新流首帧为 IDR");
            }
            catch (Exception ex)
            {
                LastError = "Restart 失败: " + ex.Message;
                Log?.Invoke("[H264Encoder] Restart 失败: " + ex.Message);
            }
        }

        // ICodecAPI::SetValue HRESULT signature: HRESULT SetValue(
        //   [In] const GUID* Api, [In] PROPVARIANT* Value)
        private void SetCodecProperty(Guid guid, uint value)
        {
            // 先走 ICodecApi::SetValue；QueryInterface 失败或异常时才回退到 IMFAttributes。
            SetCodecPropertyRaw(guid, (ushort)VarEnum.VT_UI4, value);
        }

        /// <summary>
        /// VT_BOOL expects VARIANT_TRUE, which is -1. Writing uint.MaxValue into the shared union
        /// makes the 16-bit boolVal read as 0xFFFF, that is -1, while false writes 0.
        /// </summary>
        private void SetCodecPropertyBool(Guid guid, bool value)
        {
            // 布尔值按 VT_BOOL 写入（VARIANT_TRUE = -1）。
            SetCodecPropertyRaw(guid, (ushort)VarEnum.VT_BOOL, value ? uint.MaxValue : 0u);
        }

        /// <summary>
        /// Sets one codec property through ICodecAPI when the transform exposes it. Only when
        /// QueryInterface fails or an exception is thrown does it fall back to writing the raw
        /// value as a UINT32 attribute.
        /// </summary>
        private void SetCodecPropertyRaw(Guid guid, ushort vt, uint unionVal)
        {
            if (_encoder == null) return;
            try
            {
                // 优先走 ICodecApi::SetValue
                var codecApiIid = new Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA"); // IID_ICodecAPI
                // A successful QueryInterface adds a reference to the returned pointer; the
                // finally block below releases it even if SetValue throws.
                var hrQ = Marshal.QueryInterface(_encoder.NativePointer, in codecApiIid, out IntPtr codecApiPtr);
                if (hrQ == 0 && codecApiPtr != IntPtr.Zero)
                {
                    try
                    {
                        // The runtime wrapper gets its own reference, which ReleaseComObject drops
                        // separately from the raw pointer release.
                        var codecApi = (ICodecApi)Marshal.GetObjectForIUnknown(codecApiPtr);
                        var propVariant = new PropVariant
                        {
                            vt = vt,
                            uintVal = unionVal,
                        };
                        int hr = codecApi.SetValue(ref guid, ref propVariant);
                        // A failing SetValue is only logged and recorded, because the return that
                        // follows skips the attribute fallback.
                        if (hr != 0)
                        {
                            LastError = $"SetCodecProperty({guid}, vt={vt}) HRESULT=0x{hr:X8}";
                            Log?.Invoke($"[H264Encoder] SetCodecProperty({guid}, vt={vt}) 失败 HRESULT=0x{hr:X8}");
                        }
                        else
                        {
                            Log?.Invoke($"[H264Encoder] SetCodecProperty({guid}, vt={vt}) OK");
                        }
                        Marshal.ReleaseComObject(codecApi);
                        return;
                    }
                    finally
                    {
                        Marshal.Release(codecApiPtr);
                    }
                }
                else
                {
                    LastError = $"QueryInterface(ICodecAPI) HRESULT=0x{hrQ:X8}";
                    Log?.Invoke($"[H264Encoder] QueryInterface(ICodecAPI) 失败 HRESULT=0x{hrQ:X8}，回退 IMFAttributes");
                }
            }
            catch (Exception ex)
            {
                LastError = "SetCodecProperty 异常: " + ex.Message;
                Log?.Invoke("[H264Encoder] SetCodecProperty 异常: " + ex.Message);
            }

            // ICodecApi 路不通时的兜底：IMFAttributes::SetUINT32
            try
            {
                // The fallback writes unionVal as a 32-bit attribute whatever vt was, so a true
                // boolean is stored as 0xFFFFFFFF.
                using var attrs = _encoder.QueryInterface<IMFAttributes>();
                attrs.Set(guid, unionVal);
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// Feeds one frame and asks for one output. It returns null when not configured, on empty
        /// input, or when any step fails or produces no bytes, setting LastError for the failing
        /// Media Foundation steps.
        /// </summary>
        public EncodedFrame Encode(byte[] nv12)
        {
            if (_encoder == null || _outputBuffer == null || nv12 == null || nv12.Length == 0)
                return null;

            try
            {
                // 1. 创建 input sample + buffer
                using (var inputSample = MediaFactory.MFCreateSample())
                using (var inputBuffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length))
                {
                    // The managed frame is copied into a new Media Foundation buffer each call.
                    // CurrentLength tells the transform how many bytes are valid.
                    inputBuffer.Lock(out IntPtr ptr, out _, out _);
                    Marshal.Copy(nv12, 0, ptr, nv12.Length);
                    inputBuffer.CurrentLength = nv12.Length;
                    inputBuffer.Unlock();

                    inputSample.AddBuffer(inputBuffer);
                    // Example: at 30 fps the fourth output frame, _frameCount 3, gets SampleTime 3
                    // * 333,333 = 999,999.
                    inputSample.SampleTime = _frameCount * _sampleDuration100ns;
                    inputSample.SampleDuration = _sampleDuration100ns;

                    // The flag is cleared before the attribute is set, so one request marks at
                    // most one sample even if setting the attribute fails.
                    if (_forceKeyPending)
                    {
                        _forceKeyPending = false;
                        try
                        {
                            using var sampleAttrs = inputSample.QueryInterface<IMFAttributes>();
                            sampleAttrs.Set(MFSampleExtension_CleanPoint, 1u);
                        }
                        catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                    }

                    try
                    {
                        // A rejected input returns null without advancing _frameCount, so the next
                        // frame reuses the same timestamp.
                        _encoder.ProcessInput(0, inputSample, 0);
                    }
                    catch (Exception ex)
                    {
                        LastError = "ProcessInput 失败: " + ex.Message;
                        return null;
                    }
                }

                // 2. ProcessOutput：这里必须提供非空输出 buffer。
                _outputBuffer.CurrentLength = 0;
                using (var outSample = MediaFactory.MFCreateSample())
                {
                    outSample.AddBuffer(_outputBuffer);
                    var outputData = new OutputDataBuffer
                    {
                        StreamID = 0,
                        Sample   = outSample,
                    };
                    // Exactly one output buffer is supplied and the status is ignored. Any failing
                    // result, or an exception, returns null without advancing _frameCount.
                    var hr = _encoder.ProcessOutput(
                        ProcessOutputFlags.None,
                        1,
                        ref outputData,
                        out ProcessOutputStatus _);

                    if (hr.Failure || outputData.Sample is null)
                    {
                        LastError = $"ProcessOutput 失败 HRESULT=0x{hr.Code:X8}";
                        return null;
                    }

                    // Only the first buffer of the returned sample is read, which is the shared
                    // _outputBuffer added above.
                    var outBuffer = outputData.Sample.GetBufferByIndex(0);
                    int outLen    = outBuffer.CurrentLength;
                    if (outLen <= 0)
                    {
                        LastError = "ProcessOutput 输出长度为 0";
                        return null;
                    }

                    outBuffer.Lock(out IntPtr outPtr, out _, out _);
                    var annexb = new byte[outLen];
                    Marshal.Copy(outPtr, annexb, 0, outLen);
                    outBuffer.Unlock();

                    // The frame counter advances only after output bytes were actually copied out.
                    _frameCount++;

                    // 编码器输出为 AnnexB，转换为 AVCC（4 字节大端长度头）。
                    var avcc = AnnexBToAvcc(annexb);
                    if (avcc == null || avcc.Length == 0)
                        return null;

                    // The keyframe flag comes from scanning for an IDR NAL unit in the converted
                    // data, not from any output-sample attribute.
                    bool isKeyframe = IsH264KeyFrameAvcc(avcc);
                    byte[] sequenceHeader = null;
                    if (isKeyframe)
                    {
                        // 关键帧附带 SPS(NAL 7) + PPS(NAL 8)，便于接收端初始化解码器。
                        sequenceHeader = ExtractSequenceHeader(avcc);
                    }
                    LastError = "";
                    // The AVCC payload always goes back to the caller; sequenceHeader stays null
                    // for non-key frames or when no SPS or PPS was found.
                    return new EncodedFrame(avcc, isKeyframe, sequenceHeader);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 探测时依次尝试的输入子类型（按优先级排列）。
        /// </summary>
        private static readonly Guid[] _candidateInputSubtypes = new Guid[]
        {
            MFVideoFormat_NV12,   // 主链路
            MFVideoFormat_IYUV,
            MFVideoFormat_YUY2,
            MFVideoFormat_RGB32,
            MFVideoFormat_ARGB32,
        };

        /// <summary>探测这个 MFT 能否输出 H.264。</summary>
        private static bool SupportsH264Output(IMFTransform transform)
        {
            // The probe uses a fixed 640x480 at 30 fps geometry and tries each candidate input
            // subtype in priority order, accepting the transform as soon as an H.264 output type
            // becomes available.
            foreach (var inputSubType in _candidateInputSubtypes)
            {
                try
                {
                    using (var inputType = MediaFactory.MFCreateMediaType())
                    {
                        inputType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                        inputType.Set(MF_MT_SUBTYPE, inputSubType);
                        inputType.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize(640, 480));
                        inputType.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(30, 1));
                        inputType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                        transform.SetInputType(0, inputType);
                    }
                    // Availability is checked, not set, in this first pass; a SetInputType
                    // exception moves on to the next subtype.
                    if (HasH264OutputType(transform))
                        return true;
                }
                catch (Exception ex)
                {
                    ClientDiagnostics.Swallow(ex);
                }
            }
            // 先输入后输出全部失败，再试先输出后输入：
            if (TrySetH264OutputType(transform, 640, 480, 30, 1_000_000))
            {
                // 依次尝试每种输入格式，直到输入类型配置成功
                foreach (var inputSubType in _candidateInputSubtypes)
                {
                    // The output side already holds H.264 here, so the first input subtype the
                    // transform accepts makes the probe succeed.
                    try
                    {
                        using (var inputType = MediaFactory.MFCreateMediaType())
                        {
                            inputType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                            inputType.Set(MF_MT_SUBTYPE, inputSubType);
                            inputType.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize(640, 480));
                            inputType.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(30, 1));
                            inputType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                            transform.SetInputType(0, inputType);
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        ClientDiagnostics.Swallow(ex);
                        continue;
                    }
                }
                // 输出类型设置成功但输入类型配置全部失败 — 罕见，直接视为不支持
            }
            // False when neither order yields an H.264 output with a matching input.
            return false;
        }

        /// <summary>
        /// 详细版本：返回测试中各格式的结果，写入 out；供 DiagnoseEncoders() 调用。
        /// </summary>
        private static bool SupportsH264OutputDetailed(IMFTransform transform, out string testedInputs)
        {
            // Runs the same two-pass probe as SupportsH264Output but records a token per subtype:
            // OK->H264, OK,NoH264 or an 8-digit hex HRESULT in the first pass, B:OK or B: with an
            // HRESULT in the output-first pass.
            var sb = new StringBuilder();
            // 先试：输入 → 输出 H.264
            foreach (var inputSubType in _candidateInputSubtypes)
            {
                try
                {
                    using (var inputType = MediaFactory.MFCreateMediaType())
                    {
                        inputType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                        inputType.Set(MF_MT_SUBTYPE, inputSubType);
                        inputType.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize(640, 480));
                        inputType.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(30, 1));
                        inputType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                        transform.SetInputType(0, inputType);
                    }
                    // The key is just the first eight characters of the GUID's default string
                    // form, enough to tell the candidate subtypes apart in the report.
                    string shortGuid = inputSubType.ToString().Substring(0, 8);
                    if (HasH264OutputType(transform))
                    {
                        sb.Append(shortGuid).Append("=OK->H264 ");
                        testedInputs = sb.ToString();
                        return true;
                    }
                    sb.Append(shortGuid).Append("=OK,NoH264 ");
                }
                catch (Exception ex)
                {
                    string shortGuid = inputSubType.ToString().Substring(0, 8);
                    sb.Append(shortGuid).Append("=").Append(ex.HResult.ToString("X8")).Append(" ");
                    continue;
                }
            }
            // 再试先输出后输入
            if (TrySetH264OutputType(transform, 640, 480, 30, 1_000_000))
            {
                foreach (var inputSubType in _candidateInputSubtypes)
                {
                    try
                    {
                        using (var inputType = MediaFactory.MFCreateMediaType())
                        {
                            inputType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                            inputType.Set(MF_MT_SUBTYPE, inputSubType);
                            inputType.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize(640, 480));
                            inputType.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(30, 1));
                            inputType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                            transform.SetInputType(0, inputType);
                        }
                        string shortGuid = inputSubType.ToString().Substring(0, 8);
                        sb.Append(shortGuid).Append("=B:OK ");
                        testedInputs = sb.ToString();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        string shortGuid = inputSubType.ToString().Substring(0, 8);
                        sb.Append(shortGuid).Append("=B:").Append(ex.HResult.ToString("X8")).Append(" ");
                        continue;
                    }
                }
            }
            else
            {
                // Marks in the report that the output-first pass could not even set an H.264
                // output type.
                sb.Append("输出H264=NO ");
            }
            testedInputs = sb.ToString();
            return false;
        }

        /// <summary>检查输出类型列表中是否包含 H.264 子类型（用于硬件支持探测）。</summary>
        private static bool HasH264OutputType(IMFTransform transform)
        {
            // Each available type is disposed right after its subtype is read. The scan stops at
            // 64 indexes, at the first exception or at a null type.
            for (int idx = 0; idx < 64; idx++)
            {
                IMFMediaType t = null;
                try
                {
                    t = transform.GetOutputAvailableType(0, idx);
                }
                catch
                {
                    break;
                }
                if (t == null) break;
                var subType = GetGuid(t, MF_MT_SUBTYPE);
                t.Dispose();
                if (subType == MFVideoFormat_H264)
                    return true;
            }
            return false;
        }

        /// <summary>找到输出类型列表中的 H.264 项并设置，返回是否成功。</summary>
        private static bool TrySetH264OutputType(IMFTransform transform, int width, int height, int fps, uint bitrate)
        {
            // Static twin of SetH264OutputTypeFromAvailable for probes. It disposes every
            // candidate, including the one it set, and reports only success or failure.
            for (int idx = 0; idx < 64; idx++)
            {
                IMFMediaType candidate = null;
                try
                {
                    candidate = transform.GetOutputAvailableType(0, idx);
                }
                catch
                {
                    break;
                }
                if (candidate == null) break;

                if (GetGuid(candidate, MF_MT_SUBTYPE) == MFVideoFormat_H264)
                {
                    try
                    {
                        candidate.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize((uint)width, (uint)height));
                        candidate.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(fps, 1));
                        candidate.Set(MF_MT_AVG_BITRATE, bitrate);
                        candidate.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                        transform.SetOutputType(0, candidate);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        ClientDiagnostics.Swallow(ex);
                        // 继续枚举
                    }
                }
                candidate.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Returns Guid.Empty when the key is missing or unreadable, so such a type never matches
        /// the H.264 subtype.
        /// </summary>
        private static Guid GetGuid(IMFMediaType type, Guid key)
        {
            try
            {
                return type.GetGUID(key);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Releases the buffer and transform before the device manager and device the transform may
        /// be bound to, then ends this instance's Media Foundation session.
        /// </summary>
        public void Dispose()
        {
            _outputBuffer?.Dispose();
            _outputBuffer = null;
            _encoder?.Dispose();
            _encoder = null;
            // 同时释放硬件编码器使用的设备上下文，避免 device/manager 泄漏。
            _d3dManager?.Dispose(); _d3dManager = null;
            _d3dDevice?.Dispose(); _d3dDevice = null;
            try { MediaFactory.MFShutdown(); } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// AnnexB 字节流（NAL 单元以 00 00 01 或 00 00 00 01 分隔）转换为 AVCC 格式（4 字节大端长度头 + NAL 数据）。
        /// </summary>
        private static byte[] AnnexBToAvcc(byte[] data)
        {
            // Any exception, such as a malformed stream, returns null, which Encode treats as a
            // dropped frame.
            try
            {
                using var ms = new MemoryStream(data.Length + 64);
                int i = 0;
                // At least three bytes must remain for the shortest start code; bytes before the
                // first start code are skipped one by one.
                while (i + 3 <= data.Length)
                {
                    if (data[i] == 0 && data[i + 1] == 0 && (data[i + 2] == 1 || (i + 3 < data.Length && data[i + 2] == 0 && data[i + 3] == 1)))
                    {
                        // Example: for 00 00 00 01 67 AA 00 00 01 68 BB, the start code at index 0
                        // is 4 bytes long, and the next one is found at index 6, so the first NAL
                        // is 2 bytes, written as 00 00 00 02 67 AA.
                        int startLen = data[i + 2] == 1 ? 3 : 4;
                        int nalStart = i + startLen;
                        int nalEnd = data.Length;
                        // The NAL runs until the next 3- or 4-byte start code or the end of the
                        // data. With a 4-byte start code the match begins at its first zero, so
                        // that zero is not counted in the preceding NAL.
                        for (int j = nalStart; j < data.Length; j++)
                        {
                            if (j + 2 < data.Length && data[j] == 0 && data[j + 1] == 0 &&
                                (data[j + 2] == 1 || (j + 3 < data.Length && data[j + 2] == 0 && data[j + 3] == 1)))
                            {
                                nalEnd = j;
                                break;
                            }
                        }
                        // In the example, scanning continues from index 6 with a 3-byte start
                        // code, so the NAL starts at 9, ends at 11, and is written as 00 00 00 02
                        // 68 BB.
                        int nalLen = nalEnd - nalStart;
                        if (nalLen > 0)
                        {
                            // The length prefix is written big-endian, most significant byte
                            // first.
                            ms.WriteByte((byte)(nalLen >> 24));
                            ms.WriteByte((byte)(nalLen >> 16));
                            ms.WriteByte((byte)(nalLen >> 8));
                            ms.WriteByte((byte)nalLen);
                            ms.Write(data, nalStart, nalLen);
                        }
                        // Jumping straight to nalEnd lands on the next start code, so the outer
                        // loop never rescans NAL payload bytes.
                        i = nalEnd;
                    }
                    else i++;
                }
                // Null when no start code was found, so callers can tell empty output from a real
                // frame.
                return ms.Length > 0 ? ms.ToArray() : null;
            }
            catch { return null; }
        }

        internal static bool IsH264KeyFrameAvcc(byte[] frame)
        {
            int pos = 0;
            // pos + 5 ensures a 4-byte length plus at least the NAL header byte remain to be read.
            while (pos + 5 <= frame.Length)
            {
                // Reads the big-endian length. A value with the high bit set becomes negative and
                // stops the scan at the len <= 0 check below.
                int len = (frame[pos] << 24) | (frame[pos + 1] << 16) | (frame[pos + 2] << 8) | frame[pos + 3];
                pos += 4;
                if (len <= 0 || pos + len > frame.Length) break;
                // The NAL type is the low five bits of the header; for example 0x65 & 0x1F = 5,
                // which the check treats as IDR. The scan stops at the first match.
                if ((frame[pos] & 0x1F) == 0x05) return true; // IDR NAL
                pos += len;
            }
            return false;
        }

        /// <summary>
        /// 提取 AVCC 格式帧中的 SPS(NAL 7) + PPS(NAL 8)，返回保留 4 字节长度头的 NAL 序列。
        /// </summary>
        internal static byte[] ExtractSequenceHeader(byte[] frame)
        {
            try
            {
                using var ms = new MemoryStream(256);
                int pos = 0;
                // Walks the length-prefixed NAL units in order and stops at the first zero length
                // or the first unit that would run past the end of the frame.
                while (pos + 4 <= frame.Length)
                {
                    int nalLen = (frame[pos] << 24) | (frame[pos + 1] << 16) | (frame[pos + 2] << 8) | frame[pos + 3];
                    if (nalLen <= 0 || pos + 4 + nalLen > frame.Length) break;

                    int nalType = frame[pos + 4] & 0x1F;
                    // Matching units are copied together with their 4-byte length prefix and in
                    // their original order, so the result is itself valid AVCC.
                    if (nalType == 7 || nalType == 8) // SPS 或 PPS
                        ms.Write(frame, pos, 4 + nalLen);

                    pos += 4 + nalLen;
                }
                // Null when the frame holds no SPS or PPS, which Encode passes on as a missing
                // sequence header.
                return ms.Length > 0 ? ms.ToArray() : null;
            }
            catch { return null; }
        }

        #region COM Struct Helpers

        /// <summary>
        /// Explicit layout puts the variant type at offset 0 and overlays the value fields at
        /// offset 8. SetCodecPropertyRaw fills only vt and uintVal, which is why the boolean case
        /// relies on the overlap with boolVal.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PropVariant
        {
            [FieldOffset(0)] public ushort vt;
            [FieldOffset(2)] public ushort wReserved1;
            [FieldOffset(4)] public ushort wReserved2;
            [FieldOffset(6)] public ushort wReserved3;
            [FieldOffset(8)] public long llVal;
            [FieldOffset(8)] public uint uintVal;
            [FieldOffset(8)] public short boolVal;
            [FieldOffset(8)] public int decVal_sign;
            [FieldOffset(12)] public int decVal_hi;
            [FieldOffset(16)] public int decVal_lo;
            [FieldOffset(20)] public int decVal_mid;
        }

        /// <summary>
        /// With an IUnknown-based COM interface the method order must follow the native vtable, so
        /// entries cannot be reordered even though only SetValue is called. PreserveSig returns raw
        /// HRESULTs for the caller to check instead of throwing.
        /// </summary>
        [ComImport]
        [Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICodecApi
        {
            [PreserveSig] int IsSupported(ref Guid api);
            [PreserveSig] int IsModifiable(ref Guid api);
            [PreserveSig] int GetParameterRange(ref Guid api, out PropVariant valueMin, out PropVariant valueMax, out PropVariant steppingDelta);
            [PreserveSig] int GetParameterValues(ref Guid api, out IntPtr values, out int valuesCount);
            [PreserveSig] int GetDefaultValue(ref Guid api, out PropVariant value);
            [PreserveSig] int GetValue(ref Guid api, out PropVariant value);
            [PreserveSig] int SetValue(ref Guid api, ref PropVariant value);
        }

        #endregion
    }
}
