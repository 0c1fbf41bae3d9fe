/*
 * Decodes H.264 delivered as length-prefixed AVCC packets into top-down BGRA byte arrays, using
 * FFmpeg through P/Invoke with raw struct offsets. The static part loads the four FFmpeg DLLs from
 * the application directory once per process, installs a single avutil log bridge and can report
 * library readiness as text. An instance does no native work until Initialize opens a decoder,
 * optionally attaching a D3D11VA device when no adapter from the listed vendor IDs is found.
 * Decode then gates on a sync point, converts to Annex B, sends the packet, drains frames, reads
 * hardware surfaces back, converts them with swscale and may rebuild itself once as a software
 * decoder; Dispose releases the native objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;


namespace LanCollab.Desktop.Services.ScreenCapture
{
    /// <summary>
    /// FFmpeg H.264 解码器（D3D11VA 硬解 + swscale 转 BGRA）。
    /// 输入：AVCC 长度前缀 H.264 NAL（来自 WmfScreenCapturer.GetSpsPpsAvcc 或 IMFSample）。
    /// 输出：BGRA 帧字节流（宽 × 高 × 4，TopDown）。
    /// </summary>
    public sealed class FFmpegH264Decoder : IDisposable, IH264VideoDecoder
    {
        /// <summary>调试日志代理（由主程序初始化时赋值）。</summary>
        public static Action<string>? Log;

        /// <summary>
        /// 覆盖 FFmpeg 日志级别（AV_LOG_*）。
        /// 默认 AV_LOG_ERROR（16）——FFmpeg H.264 解码在 DEBUG 级别（48）下每帧输出大量日志。
        /// 排查时可设为 48 以额外打印 level≤48 的行。
        /// </summary>
        public static int LogLevel { get; set; } = AV_LOG_ERROR;
        /// <summary>
        /// Guards the one-time load in EnsureLibsLoaded together with a second check of _libsLoaded
        /// inside the lock, so concurrent first callers load the DLLs only once.
        /// </summary>
        private static readonly object _libsLock = new();

        /// <summary>
        /// avutil 日志回调：将 FFmpeg 日志行转发到 Log（仅 level ≤ LogLevel 的行）。
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AvLogCallback(IntPtr avcl, int level, IntPtr fmt, IntPtr vl);
        /// <summary>
        /// Kept in a static field so the garbage collector cannot collect the delegate while native
        /// avutil still holds its function pointer.
        /// </summary>
        private static AvLogCallback? _avLogCb;
        /// <summary>
        /// 0 until the first Initialize swaps it to 1 with Interlocked.Exchange; only that caller
        /// registers the callback, however many decoders are created.
        /// </summary>
        private static int _avLogInstalled;

        // ---- FFmpeg 枚举/常量 ----
        private const int AV_CODEC_ID_H264 = 27;
        private const int AV_PIX_FMT_YUV420P = 0;
        internal const int AV_PIX_FMT_NV12 = 23;
        /// <summary>
        /// Destination format for every sws_getContext call in ConvertToBgra.
        /// </summary>
        private const int AV_PIX_FMT_BGRA = 28;
        /// <summary>AV_PIX_FMT_D3D11VA_VLD —— 旧式 D3D11VA 硬解表面格式。</summary>
        private const int AV_PIX_FMT_D3D11VA_VLD = 116;
        /// <summary>AV_PIX_FMT_D3D11 —— 新式 D3D11 硬解表面格式。</summary>
        private const int AV_PIX_FMT_D3D11 = 171;
        /// <summary>
        /// Device type passed to av_hwdevice_ctx_create in TryEnableD3D11Va.
        /// </summary>
        private const int AV_HWDEVICE_TYPE_D3D11VA = 7;
        /// <summary>
        /// Written into the flags of every packet that Decode sends.
        /// </summary>
        internal const int AV_PKT_FLAG_KEY = 1;
        /// <summary>
        /// This code and AVERROR_EOF end the drain loop in Decode quietly; any other negative
        /// receive result is logged.
        /// </summary>
        internal const int AVERROR_EAGAIN = -11; // AVERROR(EAGAIN) = -EAGAIN
        internal const int AVERROR_EOF = -541478725;
        private const int AV_LOG_ERROR = 16;
        private const int AV_LOG_DEBUG = 48;
        /// <summary>SWS_FAST_BILINEAR（FFmpeg 枚举值 1）—— NV12→BGRA 转换最快的算法。</summary>
        private const int SWS_FAST_BILINEAR = 1;

        // ---- AVCodecContext 字段偏移（x86_64）----
        internal const int AVCC_WIDTH = 112;
        internal const int AVCC_HEIGHT = 116;
        internal const int AVCC_PIX_FMT = 136;
        /// <summary>
        /// Pointer fields of the codec context: Initialize reads the frames pointer after
        /// avcodec_open2 to see whether hardware decoding was set up, and DisableHw,
        /// TryRebuildAsSoftware and Dispose clear these pointers before releasing the references
        /// themselves.
        /// </summary>
        private const int AVCC_HW_FRAMES_CTX = 552;
        private const int AVCC_HW_DEVICE_CTX = 560;
        /// <summary>
        /// Written only on software paths; the hardware path leaves the context's own thread
        /// setting alone.
        /// </summary>
        private const int AVCC_THREAD_COUNT = 656;

        // ---- AVPacket 字段偏移 ----
        internal const int PKT_DATA = 24;
        /// <summary>
        /// Decode reads the data pointer at PKT_DATA after av_new_packet and copies the Annex B
        /// bytes into that buffer.
        /// </summary>
        internal const int PKT_SIZE = 32;
        private const int PKT_PTS = 8;
        internal const int PKT_FLAGS = 40;

        // ---- AVFrame 字段偏移 ----
        internal const int FRAME_DATA = 0;
        /// <summary>
        /// FRAME_DATA and FRAME_LINESIZE each start a four-entry array: ConvertToBgra reads the
        /// data entries as pointer-sized values and the linesize entries as 4-byte ints.
        /// </summary>
        internal const int FRAME_LINESIZE = 64;
        internal const int FRAME_WIDTH = 104;
        internal const int FRAME_HEIGHT = 108;
        internal const int FRAME_FORMAT = 116;

        // ---- 静态库加载 ----
        private static bool _libsLoaded;
        /// <summary>
        /// Loaded in this order by EnsureLibsLoaded and checked in the same order by
        /// DiagnoseEnvironment, with avutil first because the other libraries depend on it.
        /// </summary>
        private static readonly string[] FFmpegDlls =
        {
            "avutil-61.dll", "swresample-7.dll", "swscale-10.dll", "avcodec-63.dll"
        };

        /// <summary>
        /// SetLastError lets EnsureLibsLoaded and DiagnoseEnvironment read the Win32 error code
        /// through Marshal.GetLastWin32Error after a failed load.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// The entry points are bound by bare module name, and the names match the entries of
        /// FFmpegDlls.
        /// </summary>
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr avcodec_find_decoder(int id);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr avcodec_alloc_context3(IntPtr codec);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void avcodec_free_context(ref IntPtr avctx);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int avcodec_open2(IntPtr avctx, IntPtr codec, IntPtr options);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int avcodec_send_packet(IntPtr avctx, IntPtr pkt);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int avcodec_receive_frame(IntPtr avctx, IntPtr frame);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void avcodec_flush_buffers(IntPtr avctx);

        /// <summary>
        /// One packet is allocated in Initialize and reused for every Decode call.
        /// </summary>
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr av_packet_alloc();
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void av_packet_free(ref IntPtr pkt);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int av_new_packet(IntPtr pkt, int size);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void av_packet_unref(IntPtr pkt);

        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr av_frame_alloc();
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void av_frame_free(ref IntPtr frame);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void av_frame_unref(IntPtr frame);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr av_buffer_ref(IntPtr buf);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void av_buffer_unref(ref IntPtr buf);

        /// <summary>
        /// Called with a null device argument, so FFmpeg creates its own default D3D11 device.
        /// </summary>
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int av_hwdevice_ctx_create(out IntPtr deviceCtx, int type, IntPtr device, IntPtr opts, int flags);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr av_hwframe_ctx_alloc(IntPtr deviceCtx);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int av_hwframe_ctx_init(IntPtr framesRef);
        /// <summary>
        /// Copies a decoded hardware surface into a system-memory frame; Decode times each call and
        /// feeds the result to the readback probe.
        /// </summary>
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int av_hwframe_transfer_data(IntPtr dst, IntPtr src, int flags);

        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void av_log_set_level(int level);

        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void av_log_set_callback(AvLogCallback cb);

        /// <summary>
        /// Expands the printf-style format and va_list that FFmpeg passes to the callback into a
        /// finished text line.
        /// </summary>
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void av_log_format_line(IntPtr avcl, int level, IntPtr fmt, IntPtr vl, IntPtr line, int line_size, IntPtr print_prefix);

        /// <summary>
        /// avutil 日志回调实现：按 LogLevel 过滤，用 av_log_format_line 格式化到 2048B 缓冲后转发到 Log。
        /// 截断的 SEI 报错行（"SEI type ... truncated"）会被过滤。
        /// </summary>
        private static void AvLogCallbackImpl(IntPtr avcl, int level, IntPtr fmt, IntPtr vl)
        {
            // Returns before any allocation when there is no format string or the level is more
            // verbose than LogLevel, because FFmpeg may call this for every log line.
            if (fmt == IntPtr.Zero) return;
            if (level > LogLevel) return;
            try
            {
                // Output longer than 2048 bytes is cut by av_log_format_line to fit this buffer.
                var buf = Marshal.AllocHGlobal(2048);
                var printPrefix = Marshal.AllocHGlobal(4);
                try
                {
                    // The prefix flag is a 4-byte int that av_log_format_line reads and may
                    // update, so it lives in native memory and starts at 0 on each call.
                    Marshal.WriteInt32(printPrefix, 0);
                    av_log_format_line(avcl, level, fmt, vl, buf, 2048, printPrefix);
                    // Decoded as UTF-8 up to the first null byte written by av_log_format_line.
                    var raw = Marshal.PtrToStringUTF8(buf);
                    if (!string.IsNullOrEmpty(raw))
                    {
                        // FFmpeg lines usually end with a line break; trailing CR and LF are
                        // stripped before the SEI filter and the forward to Log.
                        var trimmed = raw!.TrimEnd('\r', '\n');
                        // 过滤 SEI 截断报错，避免刷屏
                        if (trimmed.Contains("SEI type") && trimmed.Contains("truncated")) return;
                        Log?.Invoke("[FFmpeg] " + trimmed);
                    }
                }
                finally { Marshal.FreeHGlobal(buf); Marshal.FreeHGlobal(printPrefix); }
            }
            catch (Exception ex)
            {
                // 日志回调吞异常（不能让异常传播到 FFmpeg 内部）
                ClientDiagnostics.Swallow(ex);
            }
        }

        [DllImport("swscale-10.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sws_getContext(int srcW, int srcH, int srcFormat, int dstW, int dstH, int dstFormat, int flags, IntPtr srcFilter, IntPtr dstFilter, IntPtr param);
        [DllImport("swscale-10.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sws_scale(IntPtr c, IntPtr[] srcSlice, int[] srcStride, int srcSliceY, int srcSliceH, IntPtr[] dst, int[] dstStride);
        [DllImport("swscale-10.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sws_freeContext(IntPtr c);

        /// <summary>
        /// Loads each DLL by absolute path under AppContext.BaseDirectory. On the first failure it
        /// throws DllNotFoundException with the name, Win32 code and path, and _libsLoaded stays
        /// false, so the next call tries all four again.
        /// </summary>
        internal static void EnsureLibsLoaded()
        {
            if (_libsLoaded) return;
            lock (_libsLock)
            {
                if (_libsLoaded) return;
                var dir = AppContext.BaseDirectory;
                foreach (var name in FFmpegDlls)
                {
                    var path = Path.Combine(dir, name);
                    var h = LoadLibrary(path);
                    if (h == IntPtr.Zero)
                    {
                        int err = Marshal.GetLastWin32Error();
                        // Codes 126 and 127 get an explanatory suffix; any other code gets none.
                        var reason = err switch
                        {
                            126 => "。err=126=缺少依赖项（通常为系统 UCRT 运行库缺失/被精简），" +
                                    "请确认 exe 同目录已内置 ucrtbase.dll 与 api-ms-win-crt-*.dll（app-local UCRT），" +
                                    "或安装 Microsoft Visual C++ 2015-2022 Redistributable (x64)",
                            127 => "（DLL 文件缺失）",
                            _ => ""
                        };
                        throw new DllNotFoundException($"[FFmpegDec] 加载 {name} 失败 (Win32 err={err}, 路径: {path}){reason}");
                    }
                }
                // Set only after all four loads succeed.
                _libsLoaded = true;
            }
        }

        /// <summary>
        /// 启动诊断：返回 FFmpeg/UCRT 依赖是否就绪的文本，供 ClientService 启动日志使用。
        /// </summary>
        public static string DiagnoseEnvironment()
        {
            // Builds one line per DLL, then a summary of local and system UCRT files; the outer
            // catch appends the message, so the method always returns text. A file is checked for
            // existence before LoadLibrary, which separates a missing file from one that exists
            // but fails to load, and a successful load here leaves the module loaded in the
            // process.
            var sb = new StringBuilder();
            var dir = AppContext.BaseDirectory;
            try
            {
                foreach (var name in FFmpegDlls)
                {
                    var path = Path.Combine(dir, name);
                    if (!File.Exists(path))
                    {
                        sb.AppendLine($"FFmpeg {name}: 文件缺失（{path}）");
                        continue;
                    }
                    var h = LoadLibrary(path);
                    if (h != IntPtr.Zero)
                    {
                        sb.AppendLine($"FFmpeg {name}: 加载成功");
                    }
                    else
                    {
                        int err = Marshal.GetLastWin32Error();
                        var reason = err switch
                        {
                            126 => "（缺依赖，通常为 UCRT）",
                            127 => "（找不到模块）",
                            _ => ""
                        };
                        sb.AppendLine($"FFmpeg {name}: 加载失败 err={err}{reason}");
                    }
                }

                int cnt = 0;
                // Counts the api-ms-win-crt files in the application directory; an enumeration
                // error is swallowed and leaves whatever count was reached.
                try { foreach (var _ in Directory.GetFiles(dir, "api-ms-win-crt-*.dll", SearchOption.TopDirectoryOnly)) cnt++; } catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                var ucrt = Path.Combine(dir, "ucrtbase.dll");
                // The system copy lives in Environment.SystemDirectory; its presence is reported
                // next to the bundled one.
                var sysUcrt = Path.Combine(Environment.SystemDirectory, "ucrtbase.dll");
                sb.AppendLine($"应用目录 UCRT: ucrtbase={(File.Exists(ucrt) ? "已内置" : "未内置")}, api-ms-win-crt={cnt} 个");
                sb.AppendLine($"系统 UCRT: {(File.Exists(sysUcrt) ? "存在（正常机器无需内置）" : "缺失（建议内置 app-local UCRT）")}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"诊断异常: {ex.Message}");
            }
            return sb.ToString();
        }

        // ---- 实例 ----
        private readonly int _width;
        /// <summary>
        /// Width, height and fps are stored as given and exposed through the properties; decoding
        /// and conversion use the size read from each decoded frame instead.
        /// </summary>
        private readonly int _height;
        private readonly int _fps;
        /// <summary>
        /// Kept after Initialize so TryRebuildAsSoftware can allocate a new context for the same
        /// decoder.
        /// </summary>
        private IntPtr _codec;
        /// <summary>
        /// Non-zero once Initialize has allocated a context; IsInitialized and Decode both test it,
        /// and TryRebuildAsSoftware replaces it.
        /// </summary>
        private IntPtr _codecCtx;
        private IntPtr _packet;
        /// <summary>
        /// _frame receives decoder output, and _swFrame is the system-memory target of hardware
        /// readback; both are reused across calls.
        /// </summary>
        private IntPtr _frame;
        private IntPtr _swFrame;
        /// <summary>
        /// The cached swscale context is rebuilt whenever the frame width, height or source format
        /// differs from the three values recorded next to it.
        /// </summary>
        private IntPtr _swsCtx;
        private int _swsW;
        private int _swsH;
        private int _swsSrcFmt;
        /// <summary>
        /// _hwDeviceCtx is the reference returned by av_hwdevice_ctx_create; _hwDeviceRef is a
        /// second reference written into the codec context. Each is released separately.
        /// </summary>
        private IntPtr _hwDeviceCtx;
        private IntPtr _hwDeviceRef;
        /// <summary>解码器当前是否真正以 D3D11VA 硬解（初始化完成且首帧为硬解表面）。</summary>
        private bool _hwActive;
        /// <summary>累计硬解模式回读耗时（毫秒），用于运行时判断性能。</summary>
        private long _readbackMsAccum;
        /// <summary>累计硬解模式回读帧数。</summary>
        private int _readbackFrames;
        /// <summary>运行时检测到 D3D11VA 回读过慢后，已降级为 CPU 软解。</summary>
        private bool _hwSlowFallback;
        /// <summary>探针帧数：超过此数且平均回读偏高才降级。</summary>
        private const int ReadbackProbeFrames = 20;
        /// <summary>平均回读耗时门限（ms/帧）——超出则判定 D3D11VA 拷贝开销过大。</summary>
        private const long ReadbackProbeThresholdMs = 20;
        /// <summary>已挂载 D3D11VA 设备但尚未通过首帧判定硬解是否生效（FFmpeg 不会向 open2 报错）。</summary>
        private bool _hwPending;
        /// <summary>
        /// Increasing counter written as the packet pts, starting at 0 for the first packet sent.
        /// </summary>
        private long _pts;
        /// <summary>
        /// False until a packet with an IDR, SPS or PPS NAL arrives or SyncWaitLimit packets were
        /// dropped; it is reset after a failed send and after a rebuild as software.
        /// </summary>
        private bool _gotSync;
        private int _syncWaitFrames;
        /// <summary>同步帧到达前的等待上限；超限则放行后续帧。</summary>
        private const int SyncWaitLimit = 120;
        private long _frameCount;
        private bool _disposed;
        /// <summary>
        /// Ensures the first packet after each sync is logged once.
        /// </summary>
        private bool _syncNalLogged;
        public int Width => _width;
        public int Height => _height;
        public int Fps => _fps;
        /// <summary>
        /// Set during Initialize and updated when the first frame or the readback probe shows which
        /// path is really in use.
        /// </summary>
        public bool IsHardware { get; private set; }
        public string DeviceName => "FFmpeg";
        public string DecoderName { get; private set; } = "FFmpeg H264";
        public bool IsInitialized => _codecCtx != IntPtr.Zero;
        public string HardwareFallbackReason { get; private set; } = "";
        /// <summary>
        /// Millisecond timings from Environment.TickCount64 for the most recent Decode call: input
        /// preparation, send plus drain, total readback and total BGRA conversion.
        /// </summary>
        public long LastProcessInputMs { get; set; }
        public long LastProcessOutputMs { get; set; }
        public long LastReadBackMs { get; set; }
        public long LastConvertMs { get; set; }

        /// <summary>
        /// Only stores the parameters; Initialize must run before Decode, which returns null while
        /// no codec context exists.
        /// </summary>
        public FFmpegH264Decoder(int width, int height, int fps)
        {
            _width = width; _height = height; _fps = fps;
        }

        public void Initialize()
        {
            // A second call on an initialized decoder does nothing.
            if (_codecCtx != IntPtr.Zero) return;
            EnsureLibsLoaded();
            // 注入 avutil 日志回调（仅一次）
            if (Interlocked.Exchange(ref _avLogInstalled, 1) == 0)
            {
                _avLogCb = AvLogCallbackImpl;
                av_log_set_callback(_avLogCb);
            }
            av_log_set_level(LogLevel);

            _codec = avcodec_find_decoder(AV_CODEC_ID_H264);
            if (_codec == IntPtr.Zero)
                throw new NotSupportedException("[FFmpegDec] avcodec_find_decoder(H264) 返回 NULL");

            _codecCtx = avcodec_alloc_context3(_codec);
            if (_codecCtx == IntPtr.Zero)
                throw new NotSupportedException("[FFmpegDec] avcodec_alloc_context3 失败");

            // 检测到独立显卡时使用 CPU 软解（检测结果缓存）；否则尝试 D3D11VA 硬解。
            bool hwTried = false;
            // The GPU probe runs once per process; its cached result decides whether to try
            // D3D11VA here.
            if (ShouldUseD3D11Va())
            {
                hwTried = TryEnableD3D11Va();
            }
            else
            {
                // 有独显 → 跳过 D3D11VA（回读到系统内存慢）
                HardwareFallbackReason = "检测到独立显卡，D3D11VA 回读慢已禁用";
                Log?.Invoke($"[FFmpegDec] {HardwareFallbackReason}，使用 CPU 软解（线程={GetSoftThreadCount()}）");
            }

            if (hwTried)
            {
                // First attempt opens the context with the D3D11VA device already written into
                // hw_device_ctx.
                var rc = avcodec_open2(_codecCtx, _codec, IntPtr.Zero);
                if (rc >= 0)
                {
                    // hwaccel 初始化失败时 FFmpeg 可能静默退回软解并仍返回 0，需主动探测。
                    var framesCtx = Marshal.ReadIntPtr(_codecCtx + AVCC_HW_FRAMES_CTX);
                    if (framesCtx != IntPtr.Zero)
                    {
                        _hwActive = true;
                        IsHardware = true;
                        DecoderName = "FFmpeg H264 (D3D11VA)";
                    }
                    else
                    {
                        // 挂上了设备但尚未知道硬解是否真正生效；
                        // 等首帧返回 D3D11 表面格式(116/171)再升级为「硬解」。
                        _hwPending = true;
                        IsHardware = false;
                        DecoderName = "FFmpeg H264";
                        Log?.Invoke("[FFmpegDec] D3D11VA 设备已挂载，等待首帧判定硬解是否生效");
                    }
                }
                else
                {
                    // The hardware attempt failed: device references are removed from the context,
                    // the software thread count is set and the same context is opened again; a
                    // second failure throws.
                    var hwReason = $"avcodec_open2(hw)={rc}";
                    DisableHw();
                    Marshal.WriteInt32(_codecCtx + AVCC_THREAD_COUNT, GetSoftThreadCount());
                    var rc2 = avcodec_open2(_codecCtx, _codec, IntPtr.Zero);
                    if (rc2 < 0)
                        throw new NotSupportedException($"[FFmpegDec] avcodec_open2 失败 rc={rc2} ({hwReason})");
                    IsHardware = false;
                    DecoderName = "FFmpeg H264 (软件)";
                    if (string.IsNullOrEmpty(HardwareFallbackReason))
                        HardwareFallbackReason = hwReason;
                }
            }
            else
            {
                // Software path when D3D11VA was skipped or could not be set up; the fallback
                // reason already recorded is kept and shown if opening fails.
                Marshal.WriteInt32(_codecCtx + AVCC_THREAD_COUNT, GetSoftThreadCount());
                var rc2 = avcodec_open2(_codecCtx, _codec, IntPtr.Zero);
                if (rc2 < 0)
                    throw new NotSupportedException($"[FFmpegDec] avcodec_open2 失败 rc={rc2} ({HardwareFallbackReason})");
                IsHardware = false;
                DecoderName = "FFmpeg H264 (软件)";
                if (string.IsNullOrEmpty(HardwareFallbackReason))
                    HardwareFallbackReason = "D3D11VA 不可用";
            }

            // Allocated only after the decoder opened; any null allocation throws.
            _packet = av_packet_alloc();
            _frame = av_frame_alloc();
            _swFrame = av_frame_alloc();
            if (_packet == IntPtr.Zero || _frame == IntPtr.Zero || _swFrame == IntPtr.Zero)
                throw new NotSupportedException("[FFmpegDec] av_frame/packet 分配失败");

            // The thread count is logged as 0 when hardware decoding is already confirmed, because
            // only the software paths set it.
            Log?.Invoke($"[FFmpegDec] 就绪 {_width}x{_height} [{DecoderName}] 线程={(_hwActive ? 0 : GetSoftThreadCount())} 回退原因={HardwareFallbackReason}");
        }

        /// <summary>软解时的解码线程数：按 CPU 核数取值，限定在 2–8 之间。</summary>
        private static int GetSoftThreadCount()
        {
            try
            {
                // Processor count clamped to 2–8: a 1-core machine gets 2, 4 cores get 4 and 16
                // cores get 8; if the count cannot be read, 2 is used.
                return Math.Min(Math.Max(2, Environment.ProcessorCount), 8);
            }
            catch { return 2; }
        }

        /// <summary>
        /// 是否应启用 D3D11VA 硬解：检测到独立显卡（NVIDIA/AMD 厂商，排除软件渲染适配器）时使用 CPU 软解，
        /// 因为独立显卡上 D3D11VA 回读解码帧到系统内存很慢。仅在没有独立显卡时才走 D3D11VA。
        /// 检测结果缓存。
        /// </summary>
        private static int _discreteGpuDetected = -1;

        /// <summary>
        /// _discreteGpuDetected is -1 until the first call, then 1 when an adapter matched and 0
        /// otherwise; it is static, so all instances share one result.
        /// </summary>
        private static bool ShouldUseD3D11Va()
        {
            if (_discreteGpuDetected < 0)
                _discreteGpuDetected = DetectDiscreteGpu() ? 1 : 0;
            return _discreteGpuDetected == 0;
        }

        /// <summary>DXGI 枚举适配器：任一非软件渲染适配器的厂商为 NVIDIA/AMD 即返回 true。</summary>
        private static bool DetectDiscreteGpu()
        {
            // Enumerates at most 8 adapters and stops at the first failed or null result. Software
            // adapters are skipped, and the first adapter whose vendor ID equals one of the three
            // constants returns true. Any exception returns false, so D3D11VA is then attempted.
            try
            {
                using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<Vortice.DXGI.IDXGIFactory1>();
                for (uint i = 0; i < 8; i++)
                {
                    var hr = factory.EnumAdapters1(i, out var adapter);
                    if (hr.Failure || adapter == null)
                        break;
                    using (adapter)
                    {
                        var desc = adapter.Description1;
                        if (desc.Flags.HasFlag(Vortice.DXGI.AdapterFlags.Software))
                            continue;
                        const uint AMD = 0x1002;
                        const uint NVIDIA = 0x10DE;
                        const uint AMDAlt = 0x1022;
                        if (desc.VendorId == NVIDIA || desc.VendorId == AMD || desc.VendorId == AMDAlt)
                            return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a device reference is stored in the codec context. Each failure
        /// writes HardwareFallbackReason, which Initialize keeps and reports, and releases whatever
        /// was created.
        /// </summary>
        private bool TryEnableD3D11Va()
        {
            try
            {
                var res = av_hwdevice_ctx_create(out var devCtx, AV_HWDEVICE_TYPE_D3D11VA, IntPtr.Zero, IntPtr.Zero, 0);
                if (res < 0 || devCtx == IntPtr.Zero)
                {
                    HardwareFallbackReason = $"D3D11VA 设备创建失败 rc={res}";
                    return false;
                }
                _hwDeviceCtx = devCtx;

                // 解码器持有设备上下文的一份引用（写入 hw_device_ctx），
                // 同时保存该引用，供 DisableHw 时置空与释放。
                var devRef = av_buffer_ref(devCtx);
                if (devRef == IntPtr.Zero)
                {
                    HardwareFallbackReason = "av_buffer_ref(device) 失败";
                    DisableHw();
                    return false;
                }

                _hwDeviceRef = devRef;
                // Must be written before avcodec_open2 so the decoder sees the device when it
                // opens.
                Marshal.WriteIntPtr(_codecCtx + AVCC_HW_DEVICE_CTX, devRef);
                return true;
            }
            catch (Exception ex)
            {
                HardwareFallbackReason = "D3D11VA 初始化异常: " + ex.Message;
                DisableHw();
                return false;
            }
        }

        /// <summary>
        /// Clears hw_frames_ctx and hw_device_ctx in the context before releasing the references,
        /// so the context is not left pointing at released buffers. It then unrefs both held
        /// references and marks the decoder as not hardware.
        /// </summary>
        private void DisableHw()
        {
            if (_codecCtx != IntPtr.Zero)
            {
                if (Marshal.ReadIntPtr(_codecCtx + AVCC_HW_FRAMES_CTX) != IntPtr.Zero)
                    Marshal.WriteIntPtr(_codecCtx + AVCC_HW_FRAMES_CTX, IntPtr.Zero);
                if (_hwDeviceRef != IntPtr.Zero)
                    Marshal.WriteIntPtr(_codecCtx + AVCC_HW_DEVICE_CTX, IntPtr.Zero);
            }
            if (_hwDeviceRef != IntPtr.Zero)
            {
                av_buffer_unref(ref _hwDeviceRef);
                _hwDeviceRef = IntPtr.Zero;
            }
            if (_hwDeviceCtx != IntPtr.Zero)
            {
                av_buffer_unref(ref _hwDeviceCtx);
                _hwDeviceCtx = IntPtr.Zero;
            }
            _hwActive = false;
            IsHardware = false;
        }

        /// <summary>
        /// 释放当前（硬解）解码器上下文与设备引用，重新创建纯 CPU 软解器。
        /// 用于「运行时检测到 D3D11 回读过慢」的降级场景——等待下一个关键帧恢复画面。
        /// </summary>
        private bool TryRebuildAsSoftware()
        {
            // Called by Decode once the readback probe trips. It clears the hardware pointers,
            // frees the old context, releases both device references, then allocates and opens a
            // new software context from _codec. It returns false when allocation, opening or any
            // step throws; after a failed allocation _codecCtx is zero, and Decode then returns
            // null for every call.
            try
            {
                // 置空 avctx 中的 HW 帧/设备指针后释放 avctx，设备引用由下方单独释放。
                if (_codecCtx != IntPtr.Zero)
                {
                    if (Marshal.ReadIntPtr(_codecCtx + AVCC_HW_FRAMES_CTX) != IntPtr.Zero)
                        Marshal.WriteIntPtr(_codecCtx + AVCC_HW_FRAMES_CTX, IntPtr.Zero);
                    if (Marshal.ReadIntPtr(_codecCtx + AVCC_HW_DEVICE_CTX) != IntPtr.Zero)
                        Marshal.WriteIntPtr(_codecCtx + AVCC_HW_DEVICE_CTX, IntPtr.Zero);
                    avcodec_free_context(ref _codecCtx);
                }
                if (_hwDeviceRef != IntPtr.Zero)
                {
                    av_buffer_unref(ref _hwDeviceRef);
                    _hwDeviceRef = IntPtr.Zero;
                }
                if (_hwDeviceCtx != IntPtr.Zero)
                {
                    av_buffer_unref(ref _hwDeviceCtx);
                    _hwDeviceCtx = IntPtr.Zero;
                }

                // 重新创建 CPU 软解上下文 —— 仅设置 thread_count，不挂任何 hwaccel。
                _codecCtx = avcodec_alloc_context3(_codec);
                if (_codecCtx == IntPtr.Zero)
                {
                    Log?.Invoke("[FFmpegDec] 重建软解失败：avcodec_alloc_context3 返回 NULL");
                    return false;
                }
                Marshal.WriteInt32(_codecCtx + AVCC_THREAD_COUNT, GetSoftThreadCount());
                var rc = avcodec_open2(_codecCtx, _codec, IntPtr.Zero);
                if (rc < 0)
                {
                    Log?.Invoke($"[FFmpegDec] 重建软解失败 rc={rc}");
                    return false;
                }
                _hwActive = false;
                _hwPending = false;
                IsHardware = false;
                DecoderName = "FFmpeg H264 (软件)";
                HardwareFallbackReason = "D3D11VA 回读过慢，运行时降级 CPU 软解";
                // 强制等待新的同步点
                _gotSync = false;
                _syncWaitFrames = 0;
                _syncNalLogged = false;
                // Readback totals restart from zero after the rebuild.
                _readbackMsAccum = 0;
                _readbackFrames = 0;
                Log?.Invoke("[FFmpegDec] 已重建为 CPU 软解，等待下个关键帧恢复画面");
                return true;
            }
            catch (Exception ex)
            {
                Log?.Invoke("[FFmpegDec] 重建软解异常: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 提交 AVCC H.264 包（长度前缀 NAL 格式）。
        /// SPS/PPS 由同步点（关键帧）中的 NAL 提供，无需额外设置 extradata。
        /// </summary>
        public List<byte[]>? Decode(byte[] data)
        {
            // Returns null after Dispose, before Initialize and when nothing was produced;
            // otherwise it returns one BGRA array per decoded frame, and one packet may yield
            // several frames.
            if (_disposed || _codecCtx == IntPtr.Zero) return null;
            // Inputs shorter than 8 bytes are dropped without counting toward the sync wait.
            if (data == null || data.Length < 8) return null;

            // 等待首个同步点（IDR/SPS/PPS）；若迟迟未到，达到上限后放行后续帧。
            if (!_gotSync)
            {
                // Without a sync point each packet is dropped and counted. With SyncWaitLimit 120,
                // packets 1 to 119 are dropped, and the 120th sets _gotSync and is decoded.
                if (HasSyncPoint(data))
                {
                    _gotSync = true;
                }
                else
                {
                    _syncWaitFrames++;
                    if (_syncWaitFrames >= SyncWaitLimit)
                    {
                        _gotSync = true; // 不再因等待而丢帧，让 FFmpeg 自己尝试出画
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            try
            {
                var inputStart = Environment.TickCount64;
                // AVCC（[4字节大端长度][NAL]）→ Annex B（[起始码][NAL]）
                var annexB = H264Converter.AvccToAnnexB(data);
                if (annexB == null || annexB.Length == 0) return null;
                annexB = H264Converter.RemoveEmptyNals(annexB);
                // The check is repeated because removing empty NALs can shrink the buffer below 8
                // bytes.
                if (annexB.Length < 8) return null;
                // 仅当包内含切片（IDR/P）时才送入解码器；纯 SEI/SPS/PPS 包不单独送入。
                if (!HasSliceNal(annexB)) return null;

                // Releases the previous call's packet buffer before av_new_packet allocates a new
                // one of the exact payload size.
                av_packet_unref(_packet);
                if (av_new_packet(_packet, annexB.Length) < 0)
                {
                    Log?.Invoke("[FFmpegDec] av_new_packet 失败");
                    return null;
                }
                Marshal.Copy(annexB, 0, Marshal.ReadIntPtr(_packet + PKT_DATA), annexB.Length);
                Marshal.WriteInt64(_packet + PKT_PTS, _pts++);
                // Every packet sent carries the key flag, whatever NAL types it contains.
                Marshal.WriteInt32(_packet + PKT_FLAGS, AV_PKT_FLAG_KEY);
                LastProcessInputMs = Environment.TickCount64 - inputStart;

                var frames = new List<byte[]>(1);
                long readBackMs = 0, convertMs = 0;
                var sendStart = Environment.TickCount64;
                // After each sync the first packet sent is logged once with its NAL types and at
                // most the first 64 bytes in hex.
                if (_gotSync && !_syncNalLogged)
                {
                    _syncNalLogged = true;
                    var types = NalTypes(annexB);
                    var head = annexB.Length <= 64 ? BitConverter.ToString(annexB)
                        : BitConverter.ToString(annexB, 0, 64);
                    Log?.Invoke($"[FFmpegDec] 同步后首包 nals=[{types}] len={annexB.Length} hex={head}");
                }
                // AVERROR_EAGAIN is not treated as a failure; the drain loop below still runs.
                int sendRc = avcodec_send_packet(_codecCtx, _packet);
                if (sendRc < 0 && sendRc != AVERROR_EAGAIN)
                {
                    Log?.Invoke($"[FFmpegDec] avcodec_send_packet rc={sendRc}，重置解码器 nals=[{NalTypes(annexB)}] len={annexB.Length}");
                    // 送包失败时 flush 解码器，并重新等待下一个同步点
                    avcodec_flush_buffers(_codecCtx);
                    _gotSync = false;
                    _syncWaitFrames = 0;
                    LastProcessOutputMs = Environment.TickCount64 - sendStart;
                    return null;
                }

                // Drains every frame available after this send. Each pass first unrefs _frame to
                // release the previous frame's buffers.
                while (true)
                {
                    av_frame_unref(_frame);
                    var ret = avcodec_receive_frame(_codecCtx, _frame);
                    if (ret == AVERROR_EAGAIN || ret == AVERROR_EOF) break;
                    if (ret < 0)
                    {
                        Log?.Invoke($"[FFmpegDec] avcodec_receive_frame rc={ret}");
                        break;
                    }

                    int fw = Marshal.ReadInt32(_frame + FRAME_WIDTH);
                    int fh = Marshal.ReadInt32(_frame + FRAME_HEIGHT);
                    int fmt = Marshal.ReadInt32(_frame + FRAME_FORMAT);
                    // Frames reporting a zero or negative size are skipped without conversion.
                    if (fw <= 0 || fh <= 0) continue;

                    // 首帧判定：hwaccel 初始化失败不会反映到 avcodec_open2 返回值，
                    // 因此等首帧拿到表面格式后才能确认硬解是否真正生效。
                    if (_hwPending)
                    {
                        // Formats 116 and 171 are D3D11 surfaces and confirm hardware decoding.
                        // Any other first-frame format means FFmpeg fell back to software, which
                        // avcodec_open2 did not report.
                        if (fmt == AV_PIX_FMT_D3D11VA_VLD || fmt == AV_PIX_FMT_D3D11)
                        {
                            _hwPending = false;
                            _hwActive = true;
                            IsHardware = true;
                            DecoderName = "FFmpeg H264 (D3D11VA)";
                            Log?.Invoke($"[FFmpegDec] 首帧格式={fmt}（D3D11VA），硬解生效");
                        }
                        else
                        {
                            // 首帧已是软件像素格式 -> hwaccel 未生效、已退回软解
                            _hwPending = false;
                            IsHardware = false;
                            DecoderName = "FFmpeg H264 (软件)";
                            if (string.IsNullOrEmpty(HardwareFallbackReason))
                                HardwareFallbackReason = "解码器未启用 D3D11VA 硬解（hwaccel 初始化失败）";
                            Log?.Invoke($"[FFmpegDec] 首帧格式={fmt}（软件），D3D11VA 硬解未生效");
                        }
                    }

                    IntPtr src = _frame;
                    // 硬解表面 -> 系统内存
                    if (fmt == AV_PIX_FMT_D3D11VA_VLD || fmt == AV_PIX_FMT_D3D11)
                    {
                        var t0 = Environment.TickCount64;
                        // _swFrame is unreffed so the transfer writes into a fresh frame.
                        av_frame_unref(_swFrame);
                        int tr = av_hwframe_transfer_data(_swFrame, _frame, 0);
                        if (tr < 0)
                        {
                            Log?.Invoke($"[FFmpegDec] av_hwframe_transfer_data 失败 rc={tr}");
                            // A failed transfer stops draining for this call; frames already
                            // converted are still returned.
                            break;
                        }
                        readBackMs += Environment.TickCount64 - t0;
                        if (_hwActive)
                        {
                            // Only frames read back while hardware decoding is confirmed count
                            // toward the probe.
                            _readbackFrames++;
                        }
                        src = _swFrame;
                        // After readback the system-memory frame has its own format, so the real
                        // source format is read from _swFrame for swscale.
                        fmt = Marshal.ReadInt32(_swFrame + FRAME_FORMAT);
                    }

                    var t1 = Environment.TickCount64;
                    var bgra = ConvertToBgra(src, fmt, fw, fh);
                    convertMs += Environment.TickCount64 - t1;
                    if (bgra != null)
                    {
                        frames.Add(bgra);
                        _frameCount++;
                    }
                }
                LastProcessOutputMs = Environment.TickCount64 - sendStart;
                LastReadBackMs = readBackMs;
                // Readback time joins the probe total only when hardware decoding is confirmed,
                // matching how _readbackFrames is counted.
                if (_hwActive)
                    _readbackMsAccum += readBackMs;
                LastConvertMs = convertMs;

                // 运行时性能探针：D3D11VA 平均回读过慢则降级为 CPU 软解。
                // 仅在探针样本足够之后判定，且只降级一次。
                if (_hwActive && !_hwSlowFallback && _readbackFrames >= ReadbackProbeFrames)
                {
                    long avgReadback = _readbackMsAccum / _readbackFrames;
                    if (avgReadback > ReadbackProbeThresholdMs)
                    {
                        _hwSlowFallback = true;
                        Log?.Invoke($"[FFmpegDec] D3D11VA 回读过慢：平均 {avgReadback}ms/帧（探针 {_readbackFrames} 帧），运行时降级 CPU 软解");
                        TryRebuildAsSoftware();
                    }
                }

                return frames.Count > 0 ? frames : null;
            }
            catch (Exception ex)
            {
                // Any exception during conversion, send or drain is logged and yields null for
                // this packet.
                Log?.Invoke("[FFmpegDec] Decode 异常: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 判定 Annex B 字节流是否包含至少一个可解码切片（IDR=5 / P=1）。
        /// </summary>
        private static bool HasSliceNal(byte[] annexB)
        {
            // The NAL type is the low 5 bits of the first NAL byte; types 1 (non-IDR slice) and 5
            // (IDR slice) count as slices.
            foreach (var nal in H264Converter.SplitAnnexB(annexB))
            {
                if (nal.Length == 0) continue;
                int t = nal[0] & 0x1f;
                if (t == 1 || t == 5) return true; // IDR / P Slice
            }
            return false;
        }

        /// <summary>列出 Annex B 数据包内 NAL 的类型（逗号分隔，最多 64 个），用于日志。</summary>
        private static string NalTypes(byte[] annexB)
        {
            // Scans for 00 00 01. A four-byte code 00 00 00 01 matches one byte later, so 00 00 00
            // 01 67 gives i=1, p=4 and type 0x67 & 0x1f = 7. Scanning resumes at the header byte
            // and stops after 64 entries.
            var sb = new StringBuilder();
            int len = annexB.Length;
            int i = 0;
            int count = 0;
            while (i + 3 <= len && count < 64)
            {
                if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
                {
                    int p = i + 3;
                    if (p < len && annexB[p] == 0 && p + 1 < len && annexB[p + 1] == 1) p++;
                    if (p >= len) break;
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(annexB[p] & 0x1f);
                    count++;
                    i = p;
                }
                else i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts only the pixel format, since source and destination sizes are equal. When
        /// sws_getContext fails, null is returned and the cache fields keep their old values, so
        /// the next call retries.
        /// </summary>
        private byte[]? ConvertToBgra(IntPtr frame, int fmt, int w, int h)
        {
            if (w <= 0 || h <= 0) return null;
            if (_swsCtx == IntPtr.Zero || _swsW != w || _swsH != h || _swsSrcFmt != fmt)
            {
                if (_swsCtx != IntPtr.Zero) { sws_freeContext(_swsCtx); _swsCtx = IntPtr.Zero; }
                // SWS_FAST_BILINEAR —— 最快的转换算法。
                _swsCtx = sws_getContext(w, h, fmt, w, h, AV_PIX_FMT_BGRA, SWS_FAST_BILINEAR, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (_swsCtx == IntPtr.Zero) { Log?.Invoke($"[FFmpegDec] sws_getContext 失败 fmt={fmt}"); return null; }
                _swsW = w; _swsH = h; _swsSrcFmt = fmt;
            }

            var srcData = new IntPtr[4];
            // The frame's four plane pointers and four line sizes go to sws_scale; unused entries
            // are passed as read.
            for (int i = 0; i < 4; i++) srcData[i] = Marshal.ReadIntPtr(frame + FRAME_DATA + i * IntPtr.Size);
            var srcStride = new int[4];
            for (int i = 0; i < 4; i++) srcStride[i] = Marshal.ReadInt32(frame + FRAME_LINESIZE + i * 4);

            // The output is tightly packed: 1920x1080 gives a stride of 7680 bytes and 8,294,400
            // bytes in total.
            int dstStride = w * 4;
            var bgra = new byte[dstStride * h];
            // The array is pinned only for the sws_scale call, so native code can write straight
            // into managed memory.
            var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                var dstData = new[] { pin.AddrOfPinnedObject() };
                var dstLineSize = new[] { dstStride };
                sws_scale(_swsCtx, srcData, srcStride, 0, h, dstData, dstLineSize);
            }
            finally { pin.Free(); }
            return bgra;
        }

        /// <summary>
        /// Walks big-endian 4-byte length prefixes: 00 00 00 0A 67 … gives a length of 10 and type
        /// 7 (SPS), so it returns true. A length with the top bit set is negative after the shift,
        /// and that or a length past the buffer end stops the walk. IDR (5), SPS (7) and PPS (8)
        /// count; exceptions are swallowed and give false.
        /// </summary>
        private static bool HasSyncPoint(byte[] avcc)
        {
            if (avcc == null || avcc.Length < 4) return false;
            try
            {
                int off = 0;
                while (off + 4 <= avcc.Length)
                {
                    int nalLen = ((avcc[off] << 24) | (avcc[off + 1] << 16) | (avcc[off + 2] << 8) | avcc[off + 3]);
                    off += 4;
                    if (nalLen <= 0 || off + nalLen > avcc.Length) break;
                    byte type = (byte)(avcc[off] & 0x1F);
                    off += nalLen;
                    if (type == 5 /*IDR*/ || type == 7 /*SPS*/ || type == 8 /*PPS*/) return true;
                }
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            return false;
        }

        public void Dispose()
        {
            // A second Dispose does nothing; once _disposed is set, Decode returns null.
            if (_disposed) return;
            _disposed = true;
            // 先释放 SwsContext 与帧/包，再释放解码器上下文
            if (_swsCtx != IntPtr.Zero) { sws_freeContext(_swsCtx); _swsCtx = IntPtr.Zero; }
            if (_packet != IntPtr.Zero) av_packet_free(ref _packet);
            if (_frame != IntPtr.Zero) av_frame_free(ref _frame);
            if (_swFrame != IntPtr.Zero) av_frame_free(ref _swFrame);
            // hw_device_ctx is cleared before avcodec_free_context, so freeing the context does
            // not drop the reference that is unreffed right after it.
            if (_codecCtx != IntPtr.Zero)
            {
                // 设备引用由下方单独释放，先从解码器上下文中摘除
                if (_hwDeviceRef != IntPtr.Zero)
                    Marshal.WriteIntPtr(_codecCtx + AVCC_HW_DEVICE_CTX, IntPtr.Zero);
                avcodec_free_context(ref _codecCtx);
                // 释放 TryEnableD3D11Va 挂载时添加的设备引用
                if (_hwDeviceRef != IntPtr.Zero)
                {
                    av_buffer_unref(ref _hwDeviceRef);
                    _hwDeviceRef = IntPtr.Zero;
                }
            }
            // The reference from av_hwdevice_ctx_create is released last, after the context and
            // its copy are gone.
            if (_hwDeviceCtx != IntPtr.Zero)
            {
                av_buffer_unref(ref _hwDeviceCtx);
                _hwDeviceCtx = IntPtr.Zero;
            }
            // Reports how many BGRA frames this instance produced across all Decode calls.
            Log?.Invoke($"[FFmpegDec] 已释放，累计解码帧={_frameCount}");
        }
    }
}
