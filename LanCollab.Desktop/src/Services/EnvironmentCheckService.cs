/*
 * Collects a one-shot snapshot of the machine's sharing capability and turns it into advice. Check
 * fills an EnvironmentCheckResult in a fixed order: CPU, RAM and OS from the registry and runtime,
 * then the GPU via DXGI adapter enumeration or a Direct3D 11 device, then Media Foundation video
 * decoder MFTs, then FFmpeg and system encoder probes. BuildRecommendation runs last because it
 * reads every field filled before it. The local probes catch their own exceptions and return
 * placeholder values, and the Log event is the service's only instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Services.ScreenCapture;
using Microsoft.Win32;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace LanCollab.Desktop.Services;

/// <summary>
/// Populated only by EnvironmentCheckService.Check; the decode flags are derived from Decoders, and
/// Recommendation is computed from all other fields.
/// </summary>
public class EnvironmentCheckResult
{
    public string CpuName { get; set; } = "";
    public int LogicalProcessors { get; set; }
    public double TotalRamGB { get; set; }
    public string OsVersion { get; set; } = "";
    public bool Is64Bit { get; set; }
    public string GpuName { get; set; } = "";
    /// <summary>
    /// True only on the Direct3D device path when the device name contains "Basic Render"; it stays
    /// false whenever DXGI finds a preferred adapter.
    /// </summary>
    public bool IsWarp { get; set; }
    /// <summary>
    /// Also set true when a preferred DXGI adapter is found, even though no device is created on
    /// that path.
    /// </summary>
    public bool D3D11Available { get; set; }
    public bool CanHardwareDecode { get; set; }
    public bool CanSoftwareDecode { get; set; }
    /// <summary>
    /// Hardware entries are appended first, then software entries, in the order Media Foundation
    /// returns them.
    /// </summary>
    public List<DecoderInfo> Decoders { get; set; } = new();
    public string FFmpegStatus { get; set; } = "";

    /// <summary>FFmpeg 实际选用的 H.264 编码器名（例如 h264_nvenc / h264_qsv / h264_amf / libx264），为空表示诊断失败。</summary>
    public string FfmpegSelectedCodec { get; set; }

    /// <summary>是否检测到系统级硬件 H.264 编码器（FFmpeg 硬件编码器 或 系统 MFT）。</summary>
    public bool HwEncoderAvailable { get; set; }

    /// <summary>
    /// Holds one of three fixed sentences chosen in Check from HwEncoderAvailable and
    /// FfmpegSelectedCodec.
    /// </summary>
    public string EncoderDiag { get; set; } = "";
    public Recommendation Recommendation { get; set; } = new();
}

/// <summary>
/// One decoder MFT as read by ReadDecoderInfo; D3D11Aware is always true for hardware entries.
/// </summary>
public class DecoderInfo
{
    public string Name { get; set; } = "";
    public bool IsHardware { get; set; }
    public bool D3D11Aware { get; set; }
}

public class Recommendation
{
    /// <summary>
    /// BuildRecommendation only ever assigns "ok" or "warning"; "info" remains only on an instance
    /// it never fills.
    /// </summary>
    public string Level { get; set; } = "info"; // ok/warning/info
    public string Summary { get; set; } = "";
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Resolution { get; set; } = "";
    public int FrameRate { get; set; }
    public string DriverVersion { get; set; } = "";
    /// <summary>
    /// Stays empty unless ApplyDriverInfo matches the GPU name, and is also empty for one of its
    /// matched cases.
    /// </summary>
    public string DriverDownloadUrl { get; set; } = "";
    public string DriverFileName { get; set; } = "";
    public string DriverTip { get; set; } = "";
    /// <summary>
    /// Empty string when BuildLagNotice finds no reason.
    /// </summary>
    public string LagNotice { get; set; } = "";
}

public class EnvironmentCheckService
{
    // Media Foundation 属性与 MFT 类别 GUID
    private static readonly Guid MF_SA_D3D11_AWARE = new("2DD1AD34-8164-40F5-8311-7C1B6E4F9F08");
    private static readonly Guid MF_ATTRIBUTE_FRIENDLY_NAME = new("314288BF-F702-4FED-B7A9-6F8CB0A32F2E");
    private static readonly Guid MFT_ENUM_HARDWARE_VENDOR_ID = new("3AECB0CC-035B-4BCC-8185-2B8D551EF3AF");
    private static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new("D6C02D4B-6833-45B4-971A-05A4B04BAB91");
    /// <summary>
    /// Bit flags OR'd into MFTEnumEx: the first pass asks for hardware MFTs, the second for sync
    /// and async MFTs without the hardware bit, both sorted and filtered.
    /// </summary>
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    private const uint MFT_ENUM_FLAG_ASYNCMFT = 0x00000002;
    private const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;

    /// <summary>
    /// Raised only when decoder enumeration throws; every other diagnostic goes to
    /// ClientDiagnostics.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>
    /// Runs synchronously and returns a fresh result each call; the steps are ordered because later
    /// ones read fields set by earlier ones.
    /// </summary>
    public EnvironmentCheckResult Check()
    {
        var result = new EnvironmentCheckResult();

        result.CpuName = GetCpuName();
        result.LogicalProcessors = Environment.ProcessorCount;
        result.TotalRamGB = GetTotalRamGB();
        result.OsVersion = GetOsName();
        result.Is64Bit = Environment.Is64BitOperatingSystem;

        var gpuInfo = GetGpuInfo();
        result.GpuName = gpuInfo.name;
        result.IsWarp = gpuInfo.isWarp;
        result.D3D11Available = gpuInfo.d3d11Ok;

        // The two flags are passed along, but ReadDecoderInfo classifies decoders only by which
        // enumeration pass found them.
        result.Decoders = EnumerateDecoders(result.D3D11Available, result.IsWarp);
        // 硬件解码必须是 GPU 硬件解码器且具备 D3D11-aware 能力
        result.CanHardwareDecode = result.Decoders.Any(d => d.IsHardware && d.D3D11Aware);
        // True as soon as any software MFT is listed, including one given the default name because
        // it had none.
        result.CanSoftwareDecode = result.Decoders.Any(d => !d.IsHardware);

        // 诊断 FFmpeg 运行库，确认真实可用的 H.264 编解码能力
        var ffDiag = FFmpegH264Decoder.DiagnoseEnvironment();
        ClientDiagnostics.Log("INFO", $"[环境检测] FFmpeg 运行库诊断:\n{ffDiag}");
        // Detects failure by searching the diagnostic text for either marker; any occurrence of
        // either selects the error status.
        bool ffLoadFailed = ffDiag.Contains("加载失败") || ffDiag.Contains("文件缺失");
        result.FFmpegStatus = ffLoadFailed ? "运行库异常（详见日志/主机端运行日志）" : "已就绪（FFmpeg 4 个运行库 + VC++ 运行库正常）";

        // FFmpeg 透视/诊断：实际选用的 H.264 编码器 + 是否有硬件编码器 + 详细探测
        result.FfmpegSelectedCodec = FFmpegH264Encoder.DetectSelectedCodec();
        // Either source counts, so a system MFT encoder makes this true even when FFmpeg picked a
        // software codec.
        result.HwEncoderAvailable = FFmpegH264Encoder.HasHardwareEncoder() || H264HardwareEncoder.HasHardwareEncoder();
        ClientDiagnostics.Log("INFO", $"[环境检测] 编码器诊断:\nFFmpeg 编码器探测:\n{FFmpegH264Encoder.DiagnoseEncoders()}\n系统 MFT 硬件编码器:\n{H264HardwareEncoder.DiagnoseEncoders()}");
        // Example: true with codec "h264_qsv" gives the FFmpeg sentence; true with "libx264" gives
        // the system MFT sentence; false gives the CPU sentence whatever the codec.
        result.EncoderDiag = result.HwEncoderAvailable
            ? (result.FfmpegSelectedCodec is "h264_nvenc" or "h264_qsv" or "h264_amf"
                ? $"共享将使用 FFmpeg {result.FfmpegSelectedCodec}（硬件编码）"
                : "共享将使用系统 MFT 硬件编码器")
            : "未检测到硬件编码器，共享将使用 CPU 软件编码";

        // Must stay last: it reads GPU, decoder, encoder, CPU and RAM fields set above.
        result.Recommendation = BuildRecommendation(result);

        return result;
    }

    /// <summary>
    /// Reads the first processor entry under the hardware description key and trims it; a missing
    /// key, blank value or exception yields the placeholder.
    /// </summary>
    private static string GetCpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            var name = key?.GetValue("ProcessorNameString")?.ToString();
            return string.IsNullOrWhiteSpace(name) ? "未知 CPU" : name.Trim();
        }
        catch
        {
            return "未知 CPU";
        }
    }

    /// <summary>
    /// Converts the GC's TotalAvailableMemoryBytes to GiB, e.g. 17179869184 bytes gives 16.0. A
    /// failure returns 0, which BuildLagNotice then reports as low memory.
    /// </summary>
    private static double GetTotalRamGB()
    {
        try
        {
            var mem = GC.GetGCMemoryInfo();
            return mem.TotalAvailableMemoryBytes / 1024.0 / 1024.0 / 1024.0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Tries DisplayVersion, then ReleaseId, then the numeric OS version, falling through whenever
    /// a registry value is missing, and appends the bitness label.
    /// </summary>
    private static string GetOsName()
    {
        try
        {
            var ver = Environment.OSVersion.Version;
            var display = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null)
                          ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", null)
                          ?? ver.ToString();
            var bit = Environment.Is64BitOperatingSystem ? "64" : "32";
            return $"Windows {display} ({bit}位)";
        }
        catch
        {
            return $"Windows {Environment.OSVersion.Version}";
        }
    }

    /// <summary>
    /// Returns the adapter name, a WARP flag and whether Direct3D 11 is usable; the device is only
    /// a probe and is always released.
    /// </summary>
    private static (string name, bool isWarp, bool d3d11Ok) GetGpuInfo()
    {
        ID3D11Device? device = null;
        try
        {
            // A preferred adapter short-circuits with d3d11Ok true and isWarp false, without
            // creating a device.
            var prefer = GetPreferredAdapterName();
            if (!string.IsNullOrWhiteSpace(prefer))
            {
                return (prefer, false, true);
            }

            // A null adapter means the default adapter; BGRA and video support are requested, so a
            // GPU lacking either makes creation fail and reports no GPU.
            var result = D3D11.D3D11CreateDevice(
                null,
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                null,
                out device);

            if (result.Failure || device == null)
            {
                return ("未找到可用 GPU", false, false);
            }

            var name = H264HardwareDecoder.GetDeviceName(device);
            // WARP is recognised only by this case-insensitive substring in the device name.
            var isWarp = name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase);
            return (name, isWarp, true);
        }
        catch (Exception ex)
        {
            return ($"检测失败: {ex.Message}", false, false);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the probe device never
            // outlives this call.
            device?.Dispose();
        }
    }

    /// <summary>
    /// Scans at most 8 adapters, skipping software ones. The first adapter whose vendor ID is in
    /// the primary set returns immediately; otherwise the first fallback-vendor adapter is kept.
    /// Example: fallback-vendor adapter at index 0 and primary-vendor adapter at index 1 returns
    /// index 1. Null means neither was found or DXGI failed.
    /// </summary>
    private static string? GetPreferredAdapterName()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // 优先级：NVIDIA/AMD 显卡 > Intel 显卡，跳过软件适配器。
            string? fallback = null;

            for (uint i = 0; i < 8; i++)
            {
                var r = factory.EnumAdapters1(i, out var adapter);
                // The first failed enumeration is treated as the end of the list.
                if (r.Failure || adapter == null)
                    break;

                using (adapter)
                {
                    var desc = adapter.Description1;
                    if (desc.Flags.HasFlag(AdapterFlags.Software))
                        continue;

                    var name = desc.Description ?? "";
                    // PCI 供应商 ID：NVIDIA=0x10DE(4318), AMD=0x1002(4098)/0x1022(4130)
                    if (desc.VendorId == 4318 || desc.VendorId == 4098 || desc.VendorId == 4130)
                        return name;

                    // Intel（0x8086=32902）作为备选
                    if (fallback == null && desc.VendorId == 32902)
                        fallback = name;
                }
            }

            return fallback;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Media Foundation must start before MFTEnumEx; if startup fails the list is empty, so both
    /// decode flags in Check become false.
    /// </summary>
    private List<DecoderInfo> EnumerateDecoders(bool d3d11Available, bool isWarp)
    {
        var decoders = new List<DecoderInfo>();

        try
        {
            var startup = MediaFactory.MFStartup(false);
            if (startup.Failure)
            {
                // 静默处理，底层环境可能不支持
                return decoders;
            }
        }
        catch
        {
            return decoders;
        }

        // One try covers both passes, so an exception in the software pass keeps the hardware
        // entries already added.
        try
        {
            // 枚举硬件 H.264 解码器
            using var hwCollection = MediaFactory.MFTEnumEx(
                MFT_CATEGORY_VIDEO_DECODER,
                MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER,
                null,
                null);

            foreach (var activate in hwCollection)
            {
                // Each activation object is disposed after its attributes are read.
                using var act = activate;
                var info = ReadDecoderInfo(act, isHardware: true);
                if (info != null) decoders.Add(info);
            }

            // 枚举软件解码器
            using var swCollection = MediaFactory.MFTEnumEx(
                MFT_CATEGORY_VIDEO_DECODER,
                MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_ASYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,
                null,
                null);

            foreach (var activate in swCollection)
            {
                using var act = activate;
                var info = ReadDecoderInfo(act, isHardware: false);
                if (info != null) decoders.Add(info);
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke($"枚举解码器失败: {ex.Message}");
        }

        return decoders;
    }

    /// <summary>
    /// Each attribute read is guarded separately, so a missing attribute leaves an empty string or
    /// zero instead of aborting.
    /// </summary>
    private static DecoderInfo? ReadDecoderInfo(IMFActivate activate, bool isHardware)
    {
        string name;
        try
        {
            name = activate.GetString(MF_ATTRIBUTE_FRIENDLY_NAME) ?? "";
        }
        catch
        {
            name = "";
        }

        string vendorId = "";
        try
        {
            vendorId = activate.GetString(MFT_ENUM_HARDWARE_VENDOR_ID) ?? "";
        }
        catch
        {
            // 某些版本可能不支持该属性
        }

        uint d3d11Flag = 0;
        try
        {
            d3d11Flag = activate.GetUInt32(MF_SA_D3D11_AWARE);
        }
        catch
        {
        }

        // Hardware entries are always counted as D3D11-aware; software ones only when the
        // attribute is nonzero.
        bool hasD3D11 = isHardware || d3d11Flag != 0;

        if (isHardware)
        {
            // 硬件解码器视为 D3D11-aware，名称缺失时按供应商 ID 命名
            if (string.IsNullOrWhiteSpace(name))
            {
                // Matches three known vendor tokens by case-insensitive substring; any other
                // nonempty vendor ID is used verbatim, and a nameless entry with no vendor ID
                // returns null and is dropped.
                if (vendorId.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0)
                    name = "Intel 硬件解码器";
                else if (vendorId.IndexOf("VEN_10DE", StringComparison.OrdinalIgnoreCase) >= 0)
                    name = "NVIDIA 硬件解码器";
                else if (vendorId.IndexOf("VEN_1002", StringComparison.OrdinalIgnoreCase) >= 0)
                    name = "AMD 硬件解码器";
                else if (!string.IsNullOrWhiteSpace(vendorId))
                    name = $"{vendorId} 硬件解码器";
                else
                    return null;
            }
        }
        else
        {
            // Software entries are never dropped; a missing name gets a fixed label.
            if (string.IsNullOrWhiteSpace(name))
                name = "Microsoft 软件解码器";
        }

        return new DecoderInfo
        {
            Name = name,
            IsHardware = isHardware,
            D3D11Aware = hasD3D11
        };
    }

    /// <summary>
    /// Checks run in order and the first failing one returns: no Direct3D 11, then WARP, then no
    /// hardware decoder; only a machine passing all three reaches the 1080p at 30 fps branch.
    /// </summary>
    private static Recommendation BuildRecommendation(EnvironmentCheckResult env)
    {
        var rec = new Recommendation();

        if (!env.D3D11Available)
        {
            rec.Level = "warning";
            rec.Summary = "未检测到可用 GPU，建议检查显卡驱动。";
            rec.Encoder = "软件编码（兼容模式）";
            rec.Decoder = "软件解码";
            rec.Resolution = "1280x720";
            rec.FrameRate = 15;
            ApplyDriverInfo(rec, env.GpuName);
            rec.DriverTip = "系统未识别到独立/集成显卡，建议安装对应显卡驱动。";
            rec.LagNotice = BuildLagNotice(env);
            return rec;
        }

        if (env.IsWarp)
        {
            rec.Level = "warning";
            rec.Summary = "当前使用 WARP 软件渲染，无法启用 GPU 硬解。";
            rec.Encoder = "软件编码";
            rec.Decoder = "软件解码";
            rec.Resolution = "1280x720";
            rec.FrameRate = 15;
            ApplyDriverInfo(rec, env.GpuName);
            rec.DriverTip = "检测到 Microsoft Basic Render Driver，说明未安装 Intel/AMD/NVIDIA 显卡驱动。";
            rec.LagNotice = BuildLagNotice(env);
            return rec;
        }

        if (!env.CanHardwareDecode)
        {
            rec.Level = "warning";
            rec.Summary = $"GPU 为 {env.GpuName}，但未发现可用的 D3D11 硬件解码器。";
            rec.Encoder = "优先软件编码";
            rec.Decoder = "软件解码";
            // Example: 8 logical processors gives 1920x1080 at 15 fps; 2 gives 1280x720 at 10 fps.
            rec.Resolution = env.LogicalProcessors >= 4 ? "1920x1080" : "1280x720";
            rec.FrameRate = env.LogicalProcessors >= 4 ? 15 : 10;
            ApplyDriverInfo(rec, env.GpuName);
            rec.DriverTip = "显卡驱动可能未正确安装或未启用视频加速，建议更新官方驱动。";
            rec.LagNotice = BuildLagNotice(env);
            return rec;
        }

        bool hwEncoder = env.HwEncoderAvailable;
        var codec = env.FfmpegSelectedCodec;
        bool ffGpu = codec is "h264_nvenc" or "h264_qsv" or "h264_amf";

        // Level depends only on encoder availability, since hardware decoding is already
        // established here.
        rec.Level = hwEncoder ? "ok" : "warning";
        rec.Summary = hwEncoder
            ? (ffGpu
                ? $"GPU 为 {env.GpuName}，支持 H.264 硬件编解码（FFmpeg {codec} 可用），推荐硬件编码。"
                : $"GPU 为 {env.GpuName}，支持 H.264 硬件编解码（系统 MFT 硬件编码器可用），推荐硬件编码。")
            : $"GPU 为 {env.GpuName}，可正常硬件解码，但 FFmpeg（NVENC/QSV）与系统均未检测到 H.264 硬件编码器，编码将使用 CPU 软件编码（1080P@30fps 仅占 i7 约 10% CPU，体验流畅）。";
        // An FFmpeg GPU codec name takes priority over the system MFT label.
        rec.Encoder = ffGpu
            ? $"硬件编码可用（FFmpeg {codec}）"
            : hwEncoder
                ? "硬件编码可用（系统 MFT）"
                : "软件编码（未检测到硬件编码器）";
        rec.Decoder = "硬件解码";
        rec.Resolution = "1920x1080";
        rec.FrameRate = 30;

        // DriverTip is assigned after this call, so the tip set inside ApplyDriverInfo is
        // replaced; its version, URL and file name remain.
        ApplyDriverInfo(rec, env.GpuName);
        rec.DriverTip = hwEncoder
            ? "当前驱动已支持硬件编解码，如无异常无需更新。"
            : "显卡可正常硬解，但 FFmpeg（NVENC/QSV/AMF）与系统 MFT 均未注册 H.264 硬件编码器（常见于 Windows 自动安装的基础驱动或驱动组件缺失）。请按下方推荐的下载按钮获取官方驱动（Intel 装 IDSA、NVIDIA 装 GeForce Experience），更新驱动并重启后即可启用硬件编码；不安装也完全可用（软件编码性能充足）。";
        rec.LagNotice = BuildLagNotice(env);

        return rec;
    }

    /// <summary>
    /// Collects up to three reasons and joins them with an enumeration comma; example: WARP, 2
    /// logical processors and 8 GB give two reasons, while a healthy GPU, 8 processors and 16 GB
    /// give an empty string.
    /// </summary>
    private static string BuildLagNotice(EnvironmentCheckResult env)
    {
        var reasons = new List<string>();
        // The two GPU reasons are exclusive; the decode reason is added only when Direct3D 11
        // works without WARP.
        if (!env.D3D11Available || env.IsWarp)
            reasons.Add("未启用 GPU 硬件加速");
        else if (!env.CanHardwareDecode)
            reasons.Add("未启用 GPU 硬件解码");

        if (env.LogicalProcessors < 4)
            reasons.Add("CPU 核心数偏少");

        // A RAM reading of 0 from a failed probe also adds this reason.
        if (env.TotalRamGB < 4)
            reasons.Add("内存偏小");

        if (reasons.Count == 0)
            return "";

        var joined = string.Join("、", reasons);
        return $"当前电脑{joined}，使用会议共享时画面可能出现卡顿或掉帧。建议降低共享分辨率为 720p，或更新显卡驱动、升级硬件后再试。";
    }

    /// <summary>
    /// Matches the lower-cased GPU name by substring against three vendor groups in a fixed order;
    /// the first match wins, and no match leaves the driver fields empty.
    /// </summary>
    private static void ApplyDriverInfo(Recommendation rec, string gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName))
            return;

        var lower = gpuName.ToLowerInvariant();

        // Intel：官方通用驱动助手，能自动识别本机核显型号
        if (lower.Contains("intel"))
        {
            rec.DriverVersion = "Intel 核显通用 DCH 驱动";
            rec.DriverDownloadUrl = "https://dsadata.intel.com/installer?filename=Intel-Driver-and-Support-Assistant-Installer.exe";
            rec.DriverFileName = "Intel-Driver-and-Support-Assistant-Installer.exe";
            rec.DriverTip = "检测到 Intel 显卡。软件将下载官方 Intel Driver & Support Assistant，运行后会自动识别本机并安装最合适的驱动。";
            return;
        }

        // NVIDIA：官方一键下载 GeForce Experience 安装包
        if (lower.Contains("nvidia") || lower.Contains("geforce") || lower.Contains("quadro"))
        {
            rec.DriverVersion = "NVIDIA GeForce 最新驱动";
            rec.DriverDownloadUrl = "https://us.download.nvidia.com/GFE/GFEClient/3.28.0.417/GeForce_Experience_v3.28.0.417.exe";
            rec.DriverFileName = "GeForce_Experience_v3.28.0.417.exe";
            rec.DriverTip = "检测到 NVIDIA 显卡。软件将下载 GeForce Experience，安装后自动获取推荐驱动。";
            return;
        }

        // AMD：官网自动检测工具（不能直接下载安装包，改用官网入口）
        if (lower.Contains("amd") || lower.Contains("radeon"))
        {
            rec.DriverVersion = "AMD Radeon 最新驱动";
            rec.DriverDownloadUrl = "https://www.amd.com/zh-hans/support/kb/faq/gpu-75";
            rec.DriverFileName = "";
            rec.DriverTip = "检测到 AMD 显卡。AMD 驱动助手需要跳转到官网获取，请根据页面提示下载 Auto-Detect Tool。";
        }
    }
}
