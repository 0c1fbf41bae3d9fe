/*
 * Decodes H.264 frames with a synchronous Media Foundation video decoder transform and returns
 * each decoded picture as BGRA bytes; IsHardware is always false. Initialize must run first: it
 * starts Media Foundation, picks the first enumerated transform that accepts H.264, and negotiates
 * an NV12 output type while recording its row stride. Decode then takes AVCC length-prefixed data,
 * drops input until a sync NAL arrives, rewrites it as Annex B, and feeds one sample in. It drains
 * up to 16 outputs, repacks each NV12 picture to a tight Width-by-Height layout, and converts it
 * to BGRA. Dispose releases the transform and shuts Media Foundation down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace LanCollab.Desktop.Services.ScreenCapture
{
    public sealed class H264HardwareDecoder : IDisposable, IH264VideoDecoder
    {
        // ---- MFT 软件解码器 GUID ----
        private static readonly Guid MF_MT_MAJOR_TYPE = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        private static readonly Guid MF_MT_SUBTYPE = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
        private static readonly Guid MF_MT_FRAME_SIZE = new("1652C33D-D6B2-4012-B834-72030849A37D");
        private static readonly Guid MF_MT_FRAME_RATE = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
        private static readonly Guid MF_MT_INTERLACE_MODE = new("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");

        /// <summary>
        /// Passed to MFTEnumEx so that only synchronous transforms are enumerated; Decode relies on
        /// the plain ProcessInput/ProcessOutput call pattern these use.
        /// </summary>
        private const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
        private static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new("D6C02D4B-6833-45B4-971A-05A4B04BAB91");
        private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFVideoFormat_H264_ES = new("3F40F4F0-5622-4FF8-B6D8-A17A584DEE5E");
        private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
        private static readonly Guid MF_LOW_LATENCY = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
        private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
        private static readonly Guid MF_ATTRIBUTE_FRIENDLY_NAME = new("314288BF-F702-4FED-B7A9-6F8CB0A32F2E");

        private const uint MFVideoInterlace_Progressive = 2;
        /// <summary>
        /// HRESULT codes compared against hr.Code in Decode's output loop to tell "drained" apart
        /// from "output format changed".
        /// </summary>
        private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
        private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

        // ---- 软件解码器 MFT ----
        private IMFTransform? _decoder;

        /// <summary>
        /// Counts decoded pictures, not input packets; it sets the timestamp of the next input
        /// sample and picks which pictures get the layout log.
        /// </summary>
        private long _frameCount;
        /// <summary>
        /// Length of one frame in 100 ns units, set by Initialize; e.g. Fps 30 gives 10,000,000 /
        /// 30 = 333,333.
        /// </summary>
        private long _sampleDuration100ns;

        /// <summary>
        /// Static, so one sink receives log lines from every decoder instance.
        /// </summary>
        public static Action<string>? Log;
        public string DeviceName => "";
        public string DecoderName { get; private set; } = "";

        /// <summary>
        /// Millisecond timings overwritten by each Decode call that reaches the decoder; calls that
        /// return early leave the previous values in place.
        /// </summary>
        public long LastProcessInputMs { get; set; }
        public long LastProcessOutputMs { get; set; }
        public long LastReadBackMs { get; set; }
        public long LastConvertMs { get; set; }

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        public bool IsHardware => false;
        public string HardwareFallbackReason => "";

        public bool IsInitialized => _decoder != null;
        /// <summary>
        /// ProcessMessage start notifications go out once per instance, on the first Decode call
        /// that passes the argument checks.
        /// </summary>
        private bool _messagesSent;
        private bool _gotSync;
        /// <summary>
        /// Counts Decode calls rejected while waiting for a sync point; after SyncWaitLimit of them
        /// (90) the gate opens even without IDR/SPS/PPS.
        /// </summary>
        private int _syncWaitFrames;
        private const int SyncWaitLimit = 90;

        /// <summary>
        /// Fps is clamped to at least 1 so the frame-duration division in Initialize cannot divide
        /// by zero; width and height are stored as given.
        /// </summary>
        public H264HardwareDecoder(int width, int height, int fps)
        {
            Width = width;
            Height = height;
            Fps = Math.Max(1, fps);
        }

        /// <summary>
        /// Order matters: MFStartup must succeed before any transform is enumerated, and
        /// ConfigureDecoder needs _decoder from TryCreateDecoder. IsInitialized already reports
        /// true once a transform is chosen, even if type negotiation then throws.
        /// </summary>
        public void Initialize()
        {
            if (MediaFactory.MFStartup(false).Failure)
            {
                throw new InvalidOperationException("MFStartup 失败");
            }

            Log?.Invoke($"[H264Decoder] 机器: {GetCpuName()}, 逻辑核心={Environment.ProcessorCount}, RAM={GetTotalRamGB():0.#}GB");
            if (!TryCreateDecoder(MFT_ENUM_FLAG_SYNCMFT))
            {
                MediaFactory.MFShutdown();
                throw new NotSupportedException("未找到可用的 H.264 软件解码器");
            }

            if (!ConfigureDecoder())
                throw new NotSupportedException("H.264 解码器类型协商失败");

            _sampleDuration100ns = 10_000_000L / Fps;
            // The output buffer is at least 4 MiB or one NV12 picture, whichever is larger;
            // 1920x1080 needs 3,110,400 bytes, so 4,194,304 is used.
            _outputBufferSize = Math.Max(1024 * 1024 * 4, Width * Height * 3 / 2);
            Log?.Invoke("[H264Decoder] 使用软件解码: " + DecoderName);
        }
        private int _outputBufferSize;
        private int _outputStride;

        /// <summary>
        /// Returns the BGRA pictures the decoder released for this packet, or null when input is
        /// empty, still waiting for sync, unparsable, yields no picture, or any step throws.
        /// </summary>
        public List<byte[]>? Decode(byte[] data)
        {
            if (_decoder == null || data == null || data.Length == 0) return null;

            try
            {
                // 发送解码器 begin streaming + start of stream 消息 (只需一次)
                if (!_messagesSent)
                {
                    _decoder.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
                    _decoder.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
                    _messagesSent = true;
                }
                // 跳过同步点 (IDR/SPS/PPS) 之前的帧，等待过久则直接放行
                if (!_gotSync)
                {
                    if (!HasSyncPoint(data))
                    {
                        if (++_syncWaitFrames >= SyncWaitLimit) _gotSync = true;
                        else return null;
                    }
                    else _gotSync = true;
                }

                // An empty result means the first length prefix was already invalid, so nothing is
                // sent to the decoder.
                var annexB = AvccToAnnexB(data);
                if (annexB.Length == 0) return null;

                // ---- ProcessInput ----
                var inputStart = Stopwatch.GetTimestamp();
                // The sample and buffer are disposed right after ProcessInput, so the decoder must
                // have taken its own reference or copied the data by then.
                using (var sample = MediaFactory.MFCreateSample())
                {
                    using (var mbuf = MediaFactory.MFCreateMemoryBuffer(annexB.Length))
                    {
                        mbuf.Lock(out nint ptr, out _, out _);
                        Marshal.Copy(annexB, 0, ptr, annexB.Length);
                        mbuf.CurrentLength = annexB.Length;
                        mbuf.Unlock();
                        sample.AddBuffer(mbuf);
                        // Timestamps come from decoded output count, e.g. after 3 decoded pictures
                        // at 30 fps the next input is stamped 999,999.
                        sample.SampleTime = _frameCount * _sampleDuration100ns;
                        sample.SampleDuration = _sampleDuration100ns;
                        _decoder.ProcessInput(0, sample, 0);
                    }
                }
                LastProcessInputMs = (long)Stopwatch.GetElapsedTime(inputStart).TotalMilliseconds;

                // ---- ProcessOutput (NV12 → BGRA) ----
                var outputStart = Stopwatch.GetTimestamp();
                long readBackMs = 0, convertMs = 0;
                var results = new List<byte[]>();
                // At most 16 ProcessOutput attempts per call; each allocates a fresh sample and
                // buffer for the decoder to fill, and a stream change also uses up one attempt.
                for (int spin = 0; spin < 16; spin++)
                {
                    using (var outSample = MediaFactory.MFCreateSample())
                    {
                        using (var outBuf = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize))
                        {
                            outSample.AddBuffer(outBuf);
                            var buffer = new OutputDataBuffer { StreamID = 0, Sample = outSample };
                            var hr = _decoder.ProcessOutput(ProcessOutputFlags.None, 1, ref buffer, out _);

                            if (hr.Success && buffer.Sample != null)
                            {
                                using var decodedBuffer = buffer.Sample!.GetBufferByIndex(0);
                                var outLen = decodedBuffer.CurrentLength;
                                if (outLen > 0)
                                {
                                    var readBackStart = Stopwatch.GetTimestamp();

                                    // 合并 NV12 行: 解码器 stride 可能比显示宽度大，
                                    // 直接 Copy 全缓冲会把带填充区的右侧列错位复制，导致原画横线/竖线。
                                    decodedBuffer.Lock(out var outPtr, out _, out var outCap);
                                    var nv12 = AllocNv12Buffer();
                                    // A stride of zero or less falls back to Width, i.e. rows are
                                    // assumed tightly packed.
                                    var srcStride = _outputStride > 0 ? _outputStride : Width;
                                    var copyCap = Math.Min(outLen, outCap);
                                    var minContigSize = Width * Height * 3 / 2;
                                    // Rounds Height up to a multiple of 16, e.g. 1080 becomes
                                    // 1088; the UV plane is taken to start after that many
                                    // stride-wide rows.
                                    var mfhAligned = (Height + 15) / 16 * 16;
                                    // && binds tighter than ||, so the plain copy is used when
                                    // rows are not padded and the data fits one tight picture, or
                                    // when there is no destination; e.g. 1280x720 with stride 1280
                                    // and 1,382,400 bytes takes this path.
                                    if (srcStride <= Width && copyCap <= minContigSize || nv12.Length == 0 || outLen <= 0)
                                    {
                                        var fastCopy = Math.Min(outLen, nv12.Length);
                                        Marshal.Copy(outPtr, nv12, 0, fastCopy);
                                        FillNv12Padding(nv12, fastCopy);
                                    }
                                    else
                                    {
                                        // Y 平面: 按逻辑宽度逐行
                                        var ySrcBytes = Math.Min(srcStride * Height, copyCap);
                                        for (int y = 0; y < Height && y * srcStride < ySrcBytes; y++)
                                        {
                                            Marshal.Copy(IntPtr.Add(outPtr, y * srcStride), nv12, y * Width,
                                                Math.Min(Width, ySrcBytes - y * srcStride));
                                        }

                                        // UV 平面: 按规范布局 Y 占 stride*MFHAlignedHeight，UV 从 stride*MFHAlignedHeight 开始。
                                        var uvBase = srcStride * mfhAligned;
                                        var uvSrcBytes = Math.Max(0,
                                            Math.Min(srcStride * Height / 2, copyCap - uvBase));
                                        var uvDstOff = Width * Height;
                                        // Height/2 interleaved UV rows of Width bytes each follow
                                        // the Y plane in the destination, so the result is a
                                        // standard packed NV12 picture.
                                        for (int y = 0; y < Height / 2 && y * srcStride < uvSrcBytes; y++)
                                        {
                                            Marshal.Copy(IntPtr.Add(outPtr, uvBase + y * srcStride), nv12,
                                                uvDstOff + y * Width, Math.Min(Width, uvSrcBytes - y * srcStride));
                                        }
                                        // 仅清空本帧未写到的尾部；UV 顶行(i*Width)保留，否则会把正常 UV 覆盖成中性灰。
                                        FillNv12Padding(nv12, uvDstOff + Math.Max(0, uvSrcBytes));
                                    }

                                    // Every 60th picture logs the first 8 Y bytes and the first 8
                                    // UV bytes, so a wrong plane offset shows up as unexpected
                                    // values at the UV position.
                                    if (_frameCount % 60 == 0 && nv12.Length > 0)
                                    {
                                        var y0 = string.Join(",", System.Linq.Enumerable.Range(0, 8).Select(x => nv12[x].ToString("X2")));
                                        var uv0 = string.Join(",", System.Linq.Enumerable.Range(Width * Height, 8).Select(x => nv12[x].ToString("X2")));
                                        Log?.Invoke($"[H264Decoder] 软解布局诊断: len={outLen} stride={srcStride} 顶行Y={y0} uv@{Width * Height}={uv0}");
                                    }
                                    // The lock is held only while copying; the converter works on
                                    // the managed nv12 copy.
                                    decodedBuffer.Unlock();
                                    readBackMs += (long)Stopwatch.GetElapsedTime(readBackStart).TotalMilliseconds;

                                    // ---- NV12 → BGRA ----
                                    var convertStart = Stopwatch.GetTimestamp();
                                    // Each successful picture is handed with Width and Height to
                                    // ColorConvert.Nv12ToBgra and the result is appended in decode
                                    // order.
                                    results.Add(ColorConvert.Nv12ToBgra(nv12, Width, Height));
                                    convertMs += (long)Stopwatch.GetElapsedTime(convertStart).TotalMilliseconds;
                                    _frameCount++;
                                }
                            }
                            else if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
                            {
                                break;
                            }
                            else if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
                            {
                                HandleStreamChange();
                                continue;
                            }
                            else
                            {
                                // Any other failure, or a success without a sample, stops draining
                                // for this call.
                                break;
                            }
                        }
                    }
                }
                LastProcessOutputMs = (long)Stopwatch.GetElapsedTime(outputStart).TotalMilliseconds;
                LastReadBackMs = readBackMs;
                LastConvertMs = convertMs;
                return results.Count > 0 ? results : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Sets an H.264 input type with the configured size, frame rate and progressive scan, then
        /// scans up to 64 offered output types for NV12 and selects it. Returns false when none is
        /// NV12 or any step throws.
        /// </summary>
        private bool ConfigureDecoder()
        {
            try
            {
                using var inputType = MediaFactory.MFCreateMediaType();
                inputType.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                inputType.Set(MF_MT_SUBTYPE, MFVideoFormat_H264);
                inputType.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize((uint)Width, (uint)Height));
                inputType.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(Fps, 1u));
                inputType.Set(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
                _decoder!.SetInputType(0, inputType, 0);

                IMFMediaType? outputType = null;
                for (var i = 0; i < 64; i++)
                {
                    IMFMediaType? candidate;
                    try { candidate = _decoder.GetOutputAvailableType(0, i); }
                    catch { break; }
                    // A null type or an exception from GetOutputAvailableType ends the scan, which
                    // covers the end of the offered list.
                    if (candidate == null) break;

                    if (GetGuid(candidate, MF_MT_SUBTYPE) == MFVideoFormat_NV12)
                    {
                        outputType = candidate;
                        break;
                    }
                    // Non-matching candidates are released here; the NV12 one is kept until after
                    // SetOutputType and the stride read.
                    candidate.Dispose();
                }

                if (outputType == null) return false;

                _decoder.SetOutputType(0, outputType, 0);

                // 读取实际的 output stride (软件解码器常用 MFHAlignedHeight 对齐)
                try
                {
                    using var current = _decoder.GetOutputCurrentType(0);
                    // The stride is read as an unsigned value and cast to int; a result of zero or
                    // below falls back to Width, as does a missing attribute.
                    var stride = current.GetUInt32(MF_MT_DEFAULT_STRIDE);
                    _outputStride = (int)stride;
                    if (_outputStride <= 0) _outputStride = Width;
                }
                catch { _outputStride = Width; }

                outputType.Dispose();

                // Low latency asks the transform to release pictures as soon as possible; failure
                // to set it is logged and ignored.
                try { _decoder.Attributes?.Set(MF_LOW_LATENCY, 1u); }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks up to 16 output types, sets the first one offered regardless of its subtype, and
        /// releases every type it fetched; exceptions are swallowed.
        /// </summary>
        private void HandleStreamChange()
        {
            try
            {
                for (var i = 0; i < 16; i++)
                {
                    IMFMediaType? mt;
                    try { mt = _decoder?.GetOutputAvailableType(0, i); }
                    catch { break; }
                    if (mt == null) break;
                    if (i == 0) _decoder?.SetOutputType(0, mt, 0);
                    mt.Dispose();
                }

                // 流重配后保持已获得的同步状态，已送入的关键帧继续有效
                _syncWaitFrames = 0;
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// Turns 4-byte big-endian length prefixes into 00 00 00 01 start codes, e.g. 00 00 00 02
        /// 65 88 becomes 00 00 00 01 65 88. Parsing stops at the first zero, negative or
        /// overrunning length, and any bytes after it are dropped.
        /// </summary>
        private static byte[] AvccToAnnexB(byte[] data)
        {
            using var ms = new System.IO.MemoryStream(data.Length + 64);
            var offset = 0;
            while (offset + 4 <= data.Length)
            {
                var nalLen = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
                if (nalLen <= 0 || offset + 4 + nalLen > data.Length) break;
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(1);
                ms.Write(data, offset + 4, nalLen);
                offset += 4 + nalLen;
            }
            return ms.ToArray();
        }

        // H264 NAL type (low 5 bits of first byte): 5=IDR, 7=SPS, 8=PPS
        private static bool HasSyncPoint(byte[] avcc)
        {
            var offset = 0;
            while (offset + 4 <= avcc.Length)
            {
                var nalLen = (avcc[offset] << 24) | (avcc[offset + 1] << 16) | (avcc[offset + 2] << 8) | avcc[offset + 3];
                if (nalLen <= 0 || offset + 4 + nalLen > avcc.Length) break;
                var nalType = avcc[offset + 4] & 0x1F;
                if (nalType == 5 || nalType == 7 || nalType == 8) return true; // IDR or SPS or PPS
                offset += 4 + nalLen;
            }
            return false;
        }

        /// <summary>
        /// Enumerates decoder transforms with the given flags and keeps the first one that has at
        /// least one input and one output stream and offers an H.264 input subtype. Returns false
        /// if none qualifies or enumeration throws.
        /// </summary>
        private bool TryCreateDecoder(uint flags)
        {
            try
            {
                using var activates = MediaFactory.MFTEnumEx(MFT_CATEGORY_VIDEO_DECODER, flags, null, null);

                foreach (var activate in activates)
                {
                    using (activate)
                    {
                        try
                        {
                            var t = activate.ActivateObject<IMFTransform>();
                            int inputStreams = 0, outputStreams = 0;
                            t.GetStreamCount(out inputStreams, out outputStreams);
                            if (inputStreams < 1 || outputStreams < 1) { t.Dispose(); continue; }
                            if (!SupportsH264Input(t)) { t.Dispose(); continue; }
                            try { DecoderName = activate.GetString(MF_ATTRIBUTE_FRIENDLY_NAME) ?? ""; }
                            catch { DecoderName = ""; }
                            Log?.Invoke("[H264Decoder] 候选软件解码器: " + DecoderName);
                            // Any previously chosen transform is released before it is replaced.
                            _decoder?.Dispose();
                            _decoder = t;
                            return true;
                        }
                        catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                    }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the first processor's name from the registry for the startup log, with a fixed
        /// fallback text if it is absent or unreadable.
        /// </summary>
        private static string GetCpuName()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                var name = key?.GetValue("ProcessorNameString")?.ToString();
                return string.IsNullOrEmpty(name) ? "未知 CPU" : name;
            }
            catch { return "未知 CPU"; }
        }

        /// <summary>
        /// Reports the memory the GC considers available, in GiB, for the startup log; 0 if the
        /// call throws.
        /// </summary>
        private static double GetTotalRamGB()
        {
            try
            {
                var gcInfo = GC.GetGCMemoryInfo();
                return gcInfo.TotalAvailableMemoryBytes / 1024d / 1024d / 1024d;
            }
            catch { return 0d; }
        }

        /// <summary>
        /// Returns the DXGI adapter description of a Direct3D 11 device, or an empty string on any
        /// failure.
        /// </summary>
        public static string GetDeviceName(Vortice.Direct3D11.ID3D11Device device)
        {
            try
            {
                using var dxgi = device.QueryInterface<IDXGIDevice>();
                using var adapter = dxgi.GetAdapter();
                return adapter.Description.Description ?? "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// A new tight NV12 array each picture, e.g. 1920x1080 gives 3,110,400 bytes; empty when
        /// either dimension is zero or negative.
        /// </summary>
        private byte[] AllocNv12Buffer()
        {
            var w = Width;
            var h = Height;
            if (w <= 0 || h <= 0) return Array.Empty<byte>();
            return new byte[w * h * 3 / 2];
        }

        /// <summary>
        /// ySize is two thirds of the array, i.e. Width*Height for a tight picture (3,110,400 / 3 *
        /// 2 = 2,073,600). Filling starts at the larger of copied and ySize with 0x80, so only
        /// chroma bytes past the written data are set.
        /// </summary>
        private static void FillNv12Padding(byte[] nv12, int copied)
        {
            if (nv12.Length == 0) return;
            var ySize = nv12.Length / 3 * 2;
            for (var i = Math.Max(copied, ySize); i < nv12.Length; i++) nv12[i] = 0x80;
        }

        /// <summary>
        /// Only the first 8 offered input types are checked; either H.264 subtype counts as a
        /// match.
        /// </summary>
        private static bool SupportsH264Input(IMFTransform transform)
        {
            for (var i = 0; i < 8; i++)
            {
                IMFMediaType? mt;
                try { mt = transform.GetInputAvailableType(0, i); }
                catch { break; }
                if (mt == null) break;
                var sub = GetGuid(mt, MF_MT_SUBTYPE);
                mt.Dispose();
                if (sub == MFVideoFormat_H264 || sub == MFVideoFormat_H264_ES) return true;
            }
            return false;
        }

        /// <summary>
        /// Guid.Empty on failure never equals the H.264 or NV12 subtypes, so an unreadable type is
        /// simply skipped.
        /// </summary>
        private static Guid GetGuid(IMFMediaType type, Guid key)
        {
            try { return type.GetGUID(key); } catch { return Guid.Empty; }
        }

        /// <summary>
        /// Pairs with the MFStartup in Initialize; shutdown errors are logged and ignored.
        /// </summary>
        public void Dispose()
        {
            _decoder?.Dispose();
            _decoder = null;
            try { MediaFactory.MFShutdown(); }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }
    }
}
