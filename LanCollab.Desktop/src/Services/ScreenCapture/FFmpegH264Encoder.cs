/*
 * Encodes raw NV12 frames to H.264 through native FFmpeg calls and returns AVCC-framed output. A
 * static, lock-guarded probe tries each candidate encoder with a small test configuration and
 * caches the first one that opens. Initialize opens that encoder at the instance's size, rate and
 * bitrate and allocates one reusable frame and packet. Encode copies the caller's planes into the
 * frame, stamps an increasing pts, drains every ready packet, converts the Annex B output to AVCC
 * and marks key frames. A requested key frame is produced by releasing and reopening the encoder
 * before the next Encode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static LanCollab.Desktop.Services.ScreenCapture.FFmpegH264Decoder;

namespace LanCollab.Desktop.Services.ScreenCapture
{
    /// <summary>
    /// FFmpeg H.264 编码器（与 FFmpegH264Decoder 共用 exe 目录下的同一套 FFmpeg 运行库）。
    /// 按 h264_nvenc → h264_qsv → h264_amf → libx264 的顺序选第一个能打开的编码器。
    /// 输入 NV12（Width × Height × 3/2），输出 AVCC（4 字节大端长度头）帧，关键帧附带 SPS/PPS。
    /// </summary>
    public sealed class FFmpegH264Encoder : IH264Encoder
    {
        /// <summary>调试日志代理（由主程序初始化时赋值）。</summary>
        public static Action<string>? Log;

        /// <summary>依次尝试的编码器：三种显卡硬件编码器，最后是 CPU 软件编码。</summary>
        private static readonly string[] Candidates = { "h264_nvenc", "h264_qsv", "h264_amf", "libx264" };

        /// <summary>
        /// Passed as the search flag for encoder-private options, so av_opt_set also searches the
        /// codec's child option object; the common options pass 0.
        /// </summary>
        private const int AV_OPT_SEARCH_CHILDREN = 1;

        // 其余常量与结构体偏移用 FFmpegH264Decoder 的（同一套运行库，x86_64）。
        private const int FRAME_PTS = 136;

        /// <summary>
        /// AVCC_WIDTH, FRAME_DATA, the AVERROR values and the context alloc/free functions used
        /// below come from the statically imported decoder class.
        /// </summary>
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr avcodec_find_encoder_by_name(string name);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int avcodec_send_frame(IntPtr avctx, IntPtr frame);
        [DllImport("avcodec-63.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int avcodec_receive_packet(IntPtr avctx, IntPtr pkt);

        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int av_frame_get_buffer(IntPtr frame, int align);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int av_frame_make_writable(IntPtr frame);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int av_opt_set(IntPtr obj, string name, string val, int searchFlags);
        [DllImport("avutil-61.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int av_opt_set_int(IntPtr obj, string name, long val, int searchFlags);

        // ---------------- 探测 ----------------

        private static string? _selectedCodec;
        /// <summary>
        /// Serializes probing so concurrent callers do not open test encoders at the same time, and
        /// all of them see the same cached result.
        /// </summary>
        private static readonly object _probeLock = new();

        /// <summary>实际选用的编码器名（h264_nvenc / h264_qsv / h264_amf / libx264）；运行库不可用时为空。结果缓存。</summary>
        public static string DetectSelectedCodec()
        {
            lock (_probeLock)
            {
                if (_selectedCodec != null) return _selectedCodec;
                // Set to empty before probing so that a failed probe, including a thrown load
                // error, is cached as well and is not retried.
                _selectedCodec = "";
                try
                {
                    FFmpegH264Decoder.EnsureLibsLoaded();
                    foreach (var name in Candidates)
                    {
                        // Candidate order decides preference: the first encoder that opens wins,
                        // and the software encoder is tried last.
                        if (ProbeOpen(name) == 0) { _selectedCodec = name; break; }
                    }
                }
                catch (Exception ex) { Log?.Invoke("[FFmpegEnc] 探测失败: " + ex.Message); }
                return _selectedCodec;
            }
        }

        /// <summary>选中的是否为显卡硬件编码器。</summary>
        public static bool HasHardwareEncoder() => DetectSelectedCodec() is "h264_nvenc" or "h264_qsv" or "h264_amf";

        /// <summary>逐个编码器的探测结果（未编入 / 打开失败 / 可用），供环境检测日志。</summary>
        public static string DiagnoseEncoders()
        {
            var sb = new StringBuilder();
            try
            {
                FFmpegH264Decoder.EnsureLibsLoaded();
                foreach (var name in Candidates)
                {
                    var rc = ProbeOpen(name);
                    sb.AppendLine(rc switch
                    {
                        0 => $"{name}: 可用",
                        int.MinValue => $"{name}: 运行库未编入",
                        _ => $"{name}: 打开失败 rc={rc}",
                    });
                }
                // Returns the cached choice if one exists; otherwise DetectSelectedCodec runs the
                // same probes again.
                sb.AppendLine("选用: " + (string.IsNullOrEmpty(DetectSelectedCodec()) ? "无" : DetectSelectedCodec()));
            }
            catch (Exception ex) { sb.AppendLine("FFmpeg 运行库不可用: " + ex.Message); }
            return sb.ToString();
        }

        /// <summary>以 640×360 试开编码器：0 为成功，int.MinValue 为运行库里没有该编码器，其它为 avcodec_open2 的错误码。</summary>
        private static int ProbeOpen(string name)
        {
            var codec = avcodec_find_encoder_by_name(name);
            // int.MinValue marks an encoder missing from the runtime, kept distinct from any open
            // error code.
            if (codec == IntPtr.Zero) return int.MinValue;
            var ctx = avcodec_alloc_context3(codec);
            if (ctx == IntPtr.Zero) return -1;
            try
            {
                Configure(ctx, name, 640, 360, 30, 2_000_000);
                // Non-negative open results collapse to 0, so callers only need to compare with 0.
                // The finally block frees the context whether or not open succeeded, so probing
                // leaves nothing allocated.
                return Math.Min(0, avcodec_open2(ctx, codec, IntPtr.Zero));
            }
            finally { avcodec_free_context(ref ctx); }
        }

        /// <summary>设置尺寸、像素格式、时间基、码率与低延迟选项（私有选项不存在时忽略）。</summary>
        private static void Configure(IntPtr ctx, string name, int width, int height, int fps, int bitrate)
        {
            // Size and pixel format are written directly into the context struct at the shared
            // offsets, while the other settings go through the option API.
            Marshal.WriteInt32(ctx + AVCC_WIDTH, width);
            Marshal.WriteInt32(ctx + AVCC_HEIGHT, height);
            Marshal.WriteInt32(ctx + AVCC_PIX_FMT, AV_PIX_FMT_NV12);
            av_opt_set(ctx, "time_base", $"1/{fps}", 0);
            av_opt_set_int(ctx, "b", bitrate, 0);
            // g is twice the frame rate, so at 30 fps there are at most 60 frames between key
            // frames. bf 0 turns off B-frames, so packets come out in input order.
            av_opt_set_int(ctx, "g", fps * 2, 0);
            av_opt_set_int(ctx, "bf", 0, 0);
            // Encoder-private low-latency options. Return codes are ignored, so an option that a
            // particular encoder lacks does not stop configuration.
            switch (name)
            {
                case "h264_nvenc":
                    av_opt_set(ctx, "preset", "p1", AV_OPT_SEARCH_CHILDREN);
                    av_opt_set(ctx, "tune", "ull", AV_OPT_SEARCH_CHILDREN);
                    av_opt_set_int(ctx, "zerolatency", 1, AV_OPT_SEARCH_CHILDREN);
                    break;
                case "h264_qsv":
                    av_opt_set(ctx, "preset", "veryfast", AV_OPT_SEARCH_CHILDREN);
                    av_opt_set_int(ctx, "async_depth", 1, AV_OPT_SEARCH_CHILDREN);
                    break;
                case "h264_amf":
                    av_opt_set(ctx, "usage", "ultralowlatency", AV_OPT_SEARCH_CHILDREN);
                    break;
                // Covers libx264 and any name not listed above.
                default:
                    av_opt_set(ctx, "preset", "ultrafast", AV_OPT_SEARCH_CHILDREN);
                    av_opt_set(ctx, "tune", "zerolatency", AV_OPT_SEARCH_CHILDREN);
                    break;
            }
        }

        // ---------------- 实例 ----------------

        private readonly int _bitrate;
        private IntPtr _codecCtx;
        private IntPtr _frame;
        private IntPtr _packet;
        private long _pts;
        /// <summary>
        /// Set by ForceKeyFrame and consumed by the next Encode, which reopens the encoder.
        /// </summary>
        private bool _forceKeyPending;
        private string _codecName = "";

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        public bool IsHardware { get; private set; }
        public string Description { get; private set; } = "FFmpeg H264";
        public string LastError { get; private set; } = "";

        /// <summary>
        /// The default is 14,000,000 bit/s; probing uses 2,000,000 at 640×360.
        /// </summary>
        public FFmpegH264Encoder(int width, int height, int fps, int bitrate = 14_000_000)
        {
            Width = width; Height = height; Fps = fps; _bitrate = bitrate;
        }

        public void Initialize()
        {
            // An instance that is already open returns at once, so Restart must call Release first
            // for a reopen to happen.
            if (_codecCtx != IntPtr.Zero) return;
            // Uses the cached probe result, so if the probe found nothing, every instance throws
            // here.
            _codecName = DetectSelectedCodec();
            if (string.IsNullOrEmpty(_codecName))
                throw new NotSupportedException("[FFmpegEnc] 没有可用的 H.264 编码器");
            var codec = avcodec_find_encoder_by_name(_codecName);
            _codecCtx = avcodec_alloc_context3(codec);
            if (_codecCtx == IntPtr.Zero) throw new NotSupportedException("[FFmpegEnc] avcodec_alloc_context3 失败");
            Configure(_codecCtx, _codecName, Width, Height, Fps, _bitrate);
            var rc = avcodec_open2(_codecCtx, codec, IntPtr.Zero);
            if (rc < 0)
            {
                // The failed context is freed so that a later Initialize starts over instead of
                // returning early on a stale pointer.
                avcodec_free_context(ref _codecCtx);
                throw new NotSupportedException($"[FFmpegEnc] avcodec_open2({_codecName}) 失败 rc={rc}");
            }

            _frame = av_frame_alloc();
            _packet = av_packet_alloc();
            if (_frame == IntPtr.Zero || _packet == IntPtr.Zero)
                throw new NotSupportedException("[FFmpegEnc] av_frame/packet 分配失败");
            // Width, height and format must be set before av_frame_get_buffer, which allocates the
            // planes and fills the data pointers and line sizes from them; align 0 leaves
            // alignment to FFmpeg.
            Marshal.WriteInt32(_frame + FRAME_WIDTH, Width);
            Marshal.WriteInt32(_frame + FRAME_HEIGHT, Height);
            Marshal.WriteInt32(_frame + FRAME_FORMAT, AV_PIX_FMT_NV12);
            if (av_frame_get_buffer(_frame, 0) < 0)
                throw new NotSupportedException("[FFmpegEnc] av_frame_get_buffer 失败");

            // Decided from the selected codec's name: the three GPU encoders count as hardware.
            IsHardware = HasHardwareEncoder();
            Description = $"FFmpeg {_codecName}" + (IsHardware ? "（硬件编码）" : "（软件编码）");
            Log?.Invoke($"[FFmpegEnc] 就绪 {Width}x{Height}@{Fps} {Description} 码率={_bitrate}");
        }

        /// <summary>编码一帧 NV12；编码器尚无输出时返回 null（LastError 说明失败原因）。</summary>
        public EncodedFrame Encode(byte[] nv12)
        {
            // Input shorter than one full NV12 picture is rejected. For 1920×1080 that is
            // 1920*1080*3/2 = 3,110,400 bytes. Longer arrays pass, and the extra bytes are
            // ignored.
            if (nv12 == null || nv12.Length < Width * Height * 3 / 2) return null;
            try
            {
                // 强制关键帧：重开编码器，重开后的第一帧必为 IDR（不依赖 AVFrame 中随版本变动的字段偏移）。
                if (_forceKeyPending)
                {
                    _forceKeyPending = false;
                    Restart();
                }
                // Covers an instance that was never initialized or has been released.
                if (_codecCtx == IntPtr.Zero) return null;
                // The encoder may still reference the previous frame's buffers, and make_writable
                // gives a buffer that can be overwritten without disturbing them.
                if (av_frame_make_writable(_frame) < 0) { LastError = "av_frame_make_writable 失败"; return null; }
                // Y plane: Height rows starting at offset 0. The interleaved UV plane starts after
                // Width*Height bytes and has Height/2 rows. Its line size is read 4 bytes past
                // plane 0's because the line sizes are an int array.
                CopyPlane(nv12, 0, Marshal.ReadIntPtr(_frame + FRAME_DATA), Marshal.ReadInt32(_frame + FRAME_LINESIZE), Height);
                CopyPlane(nv12, Width * Height, Marshal.ReadIntPtr(_frame + FRAME_DATA + IntPtr.Size), Marshal.ReadInt32(_frame + FRAME_LINESIZE + 4), Height / 2);
                // pts counts frames in time_base units of 1/fps, and Restart does not reset it.
                Marshal.WriteInt64(_frame + FRAME_PTS, _pts++);

                var rc = avcodec_send_frame(_codecCtx, _frame);
                // EAGAIN on send means the encoder wants its output drained first. It is tolerated
                // and draining follows, but this frame is not sent again.
                if (rc < 0 && rc != AVERROR_EAGAIN) { LastError = $"avcodec_send_frame rc={rc}"; return null; }

                using var annexB = new MemoryStream();
                bool key = false;
                while (true)
                {
                    var r = avcodec_receive_packet(_codecCtx, _packet);
                    // EAGAIN means there is no more output for now, and the loop ends with
                    // whatever was collected.
                    if (r == AVERROR_EAGAIN || r == AVERROR_EOF) break;
                    // A receive error stops draining. Packets already collected are still
                    // returned, and that successful return then clears LastError.
                    if (r < 0) { LastError = $"avcodec_receive_packet rc={r}"; break; }
                    var size = Marshal.ReadInt32(_packet + PKT_SIZE);
                    var buf = new byte[size];
                    Marshal.Copy(Marshal.ReadIntPtr(_packet + PKT_DATA), buf, 0, size);
                    annexB.Write(buf, 0, size);
                    key |= (Marshal.ReadInt32(_packet + PKT_FLAGS) & AV_PKT_FLAG_KEY) != 0;
                    // Unreferencing frees the packet's data so the same packet struct can be
                    // reused on the next receive.
                    av_packet_unref(_packet);
                }
                // With encoder buffering, having no packet yet is normal; null here means there is
                // nothing to send.
                if (annexB.Length == 0) return null;

                var avcc = H264Converter.AnnexBToAvcc(annexB.ToArray());
                if (avcc.Length == 0) return null;
                // The frame counts as a key frame if either the packet flags or an inspection of
                // the AVCC data says so, and only key frames carry the extracted sequence header.
                key |= H264HardwareEncoder.IsH264KeyFrameAvcc(avcc);
                LastError = "";
                return new EncodedFrame(avcc, key, key ? H264HardwareEncoder.ExtractSequenceHeader(avcc) : null);
            }
            catch (Exception ex)
            {
                // A failure in any step, including a Restart that throws, ends up here as
                // LastError with a null result.
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>按 FFmpeg 的行跨度逐行拷贝一个平面（NV12 的 UV 平面与 Y 平面同宽）。</summary>
        private void CopyPlane(byte[] src, int srcOffset, IntPtr dst, int dstStride, int rows)
        {
            // Copies Width bytes per row because FFmpeg's line size can exceed Width due to
            // padding. If Width is 1366 and the line size is 1376, for example, each destination
            // row keeps 10 untouched padding bytes.
            for (int y = 0; y < rows; y++)
                Marshal.Copy(src, srcOffset + y * Width, dst + y * dstStride, Width);
        }

        /// <summary>
        /// Only sets a flag; the reopen happens inside the next Encode call.
        /// </summary>
        public void ForceKeyFrame() => _forceKeyPending = true;

        /// <summary>释放后按相同参数重新打开编码器。</summary>
        public void Restart()
        {
            // Release must come first because Initialize returns early while a context exists; the
            // pts counter carries over.
            Release();
            Initialize();
        }

        private void Release()
        {
            // Each pointer is checked before it is freed, so Release and Dispose can run more than
            // once or on a partly initialized encoder.
            if (_packet != IntPtr.Zero) av_packet_free(ref _packet);
            if (_frame != IntPtr.Zero) av_frame_free(ref _frame);
            if (_codecCtx != IntPtr.Zero) avcodec_free_context(ref _codecCtx);
        }

        public void Dispose() => Release();
    }
}
