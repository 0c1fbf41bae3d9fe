/*
 * Handles H.264 streams in Annex-B form (NAL units behind 00 00 01 or 00 00 00 01) and AVCC form
 * (each NAL behind a 4-byte big-endian length). SplitAnnexB is the shared parser: the type
 * listing, empty-NAL filter, SEI reader and Annex-B to AVCC converter all start from its output,
 * and the start codes this class writes are 4 bytes. BuildSei prepends a user_data_unregistered
 * SEI carrying a marker UUID and a millisecond timestamp, and ParseSeiTimestamp finds it by that
 * UUID, with emulation-prevention escaping added on write and removed on read.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Services.ScreenCapture;

/// <summary>
/// H.264 帧工具：Annex-B 拆分、空 NAL 剥离、SEI 时间戳写入与读取、AVCC 与 Annex-B 互转。
/// </summary>
public static class H264Converter
{
    /// <summary>
    /// Returns NAL payloads without start codes; bytes before the first start code are dropped.
    /// E.g. 00 00 00 01 67 AA 00 00 01 68 BB yields [67 AA] and [68 BB].
    /// </summary>
    public static List<byte[]> SplitAnnexB(byte[] data)
    {
        var result = new List<byte[]>();
        if (data is null || data.Length < 4) return result;

        int len = data.Length;
        var starts = new List<int>();
        int i = 0;
        while (i + 3 <= len)
        {
            // The 4-byte form is tested first so 00 00 00 01 is recorded at its first zero rather
            // than as a 3-byte code one byte later.
            if (i + 4 <= len && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1)
            {
                starts.Add(i);
                i += 4;
            }
            else if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                starts.Add(i);
                i += 3;
            }
            else
            {
                i++;
            }
        }

        for (int k = 0; k < starts.Count; k++)
        {
            int sc = starts[k];
            int scLen = sc + 4 <= len && data[sc] == 0 && data[sc + 1] == 0 && data[sc + 2] == 0 && data[sc + 3] == 1 ? 4 : 3;
            int d0 = sc + scLen;
            int segEnd = k + 1 < starts.Count ? starts[k + 1] : len;
            // Skips segments with no payload, such as two start codes back to back.
            if (segEnd <= d0) continue;
            var nal = new byte[segEnd - d0];
            Buffer.BlockCopy(data, d0, nal, 0, nal.Length);
            result.Add(nal);
        }

        return result;
    }

    /// <summary>
    /// Lists nal_unit_type (low 5 bits of each first byte) for up to max NALs, e.g. "7,8" for the
    /// stream above, or "-" when none is found.
    /// </summary>
    public static string SplitAnnexBNalTypes(byte[] annexB, int max = 64)
    {
        var sb = new StringBuilder();
        int count = 0;
        foreach (var nal in SplitAnnexB(annexB))
        {
            if (nal.Length == 0) continue;
            if (sb.Length > 0) sb.Append(',');
            sb.Append(nal[0] & 0x1F);
            count++;
            if (count >= max) break;
        }
        return sb.Length > 0 ? sb.ToString() : "-";
    }

    // 剥离长度为零或 NAL 类型为 0 的单元（RTP 分包无法表示这类 NAL）。
    // 返回新数组；若无法识别任何 NAL，或剥离后为空，原样返回输入。
    public static byte[] RemoveEmptyNals(byte[] annexB)
    {
        // Inputs shorter than 8 bytes, null included, come back unchanged.
        if (annexB is null || annexB.Length < 8) return annexB!;

        var nals = SplitAnnexB(annexB);
        if (nals.Count == 0) return annexB;

        using var output = new MemoryStream(annexB.Length);
        bool any = false;
        foreach (var nal in nals)
        {
            // nal.Length==0 不写；nal[0]&0x1F==0（unspecified）同样跳过。
            if (nal.Length == 0 || (nal[0] & 0x1F) == 0) continue;
            output.WriteByte(0x00);
            output.WriteByte(0x00);
            output.WriteByte(0x00);
            output.WriteByte(0x01);
            // Each kept NAL is rewritten behind a 4-byte start code, so 3-byte codes in the input
            // become 4-byte ones.
            output.Write(nal);
            any = true;
        }

        return any ? output.ToArray() : annexB;
    }

    /// <summary>
    /// Compared byte for byte by ParseSeiTimestamp to recognise SEIs built by BuildSei.
    /// </summary>
    private static readonly byte[] SeiUuid = Guid.Parse("D2B5F1E0-0000-4000-8000-000000000001").ToByteArray();

    /// <summary>
    /// 向 Annex-B 码流前插入 user_data_unregistered SEI（16B UUID + 8B 时间戳）。
    /// </summary>
    public static byte[] BuildSei(byte[] annexB, long timestampMs)
    {
        // SEI RBSP：UUID(16) + 时间戳(8) + RBSP 结尾位(0x80)。
        var body = new byte[24];
        Buffer.BlockCopy(SeiUuid, 0, body, 0, 16);
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(16, 8), timestampMs);
        var rawRbsp = new byte[body.Length + 1];
        Buffer.BlockCopy(body, 0, rawRbsp, 0, body.Length);
        rawRbsp[body.Length] = 0x80; // rbsp_trailing_bits

        // E.g. payload bytes 00 00 02 become 00 00 03 02; escaping only ever grows the buffer.
        var rbsp = EscapeEmulationPrevention(rawRbsp); // 负载含 00 00 时需 03 转义（00 00 00/01）

        var nal = new byte[3 + rbsp.Length];
        nal[0] = 0x06;   // SEI NAL 类型
        nal[1] = 0x05;   // payload type = 5（user_data_unregistered）
        // The size written is the escaped length, which ParseSeiTimestamp reads back as the byte
        // count to unescape; 25 bytes plus inserted 03 bytes fits in one byte.
        nal[2] = (byte)rbsp.Length; // payload size（≤127，单字节）
        Buffer.BlockCopy(rbsp, 0, nal, 3, rbsp.Length);

        var result = new byte[4 + nal.Length + annexB.Length];
        result[0] = 0; result[1] = 0; result[2] = 0; result[3] = 1;
        Buffer.BlockCopy(nal, 0, result, 4, nal.Length);
        Buffer.BlockCopy(annexB, 0, result, 4 + nal.Length, annexB.Length);
        return result;
    }

    /// <summary>从 Annex-B 码流读取 SEI 时间戳（毫秒），无则返回 null。</summary>
    public static long? ParseSeiTimestamp(byte[] annexB)
    {
        foreach (var nal in SplitAnnexB(annexB))
        {
            // Only type-6 NALs long enough for a header are examined; the first whose payload
            // starts with SeiUuid wins.
            if (nal.Length < 4 || (nal[0] & 0x1F) != 6) continue; // SEI NAL
            int i = 1;
            while (i < nal.Length && nal[i] == 0xFF) i++; // multi-byte type（少用，防越界）
            // 0xFF extension bytes are skipped and the next byte must be 5; the size is read the
            // same way, using only its final byte.
            if (i >= nal.Length || nal[i++] != 5) continue; // payload type = 5
            while (i < nal.Length && nal[i] == 0xFF) i++; // multi-byte size
            if (i >= nal.Length) continue;
            int payloadSize = nal[i++];
            // Rejects payloads too small for UUID plus timestamp or running past the NAL end.
            if (payloadSize < 24 || i + payloadSize > nal.Length) continue;
            var rbsp = UnescapeEmulationPrevention(nal, i, payloadSize);
            if (rbsp.Length >= 24 && rbsp.AsSpan(0, 16).SequenceEqual(SeiUuid))
                return BinaryPrimitives.ReadInt64BigEndian(rbsp.AsSpan(16, 8));
        }
        return null;
    }

    /// <summary>AVCC（4B 长度前缀）→ Annex-B（00 00 00 01 起始码）。</summary>
    public static byte[] AvccToAnnexB(byte[] avcc)
    {
        if (avcc is null || avcc.Length < 4) return Array.Empty<byte>();
        using var output = new MemoryStream(avcc.Length + 16);
        int offset = 0;
        while (offset + 4 <= avcc.Length)
        {
            int length = (avcc[offset] << 24) | (avcc[offset + 1] << 16) | (avcc[offset + 2] << 8) | avcc[offset + 3];
            // A zero, negative (top bit set) or overrunning length stops conversion and returns
            // the NALs done so far. E.g. 00 00 00 02 65 88 becomes 00 00 00 01 65 88.
            if (length <= 0 || offset + 4 + length > avcc.Length) break;
            output.WriteByte(0x00);
            output.WriteByte(0x00);
            output.WriteByte(0x00);
            output.WriteByte(0x01);
            output.Write(avcc, offset + 4, length);
            offset += 4 + length;
        }
        return output.ToArray();
    }

    /// <summary>Annex-B → AVCC（4B 长度前缀）。</summary>
    public static byte[] AnnexBToAvcc(byte[] annexB)
    {
        // Null or start-code-free input returns empty here, before annexB.Length is read.
        var nals = SplitAnnexB(annexB);
        if (nals.Count == 0) return Array.Empty<byte>();
        using var output = new MemoryStream(annexB.Length);
        foreach (var nal in nals)
        {
            if (nal.Length == 0) continue;
            output.WriteByte((byte)((nal.Length >> 24) & 0xFF));
            output.WriteByte((byte)((nal.Length >> 16) & 0xFF));
            output.WriteByte((byte)((nal.Length >> 8) & 0xFF));
            output.WriteByte((byte)(nal.Length & 0xFF));
            output.Write(nal, 0, nal.Length);
        }
        return output.ToArray();
    }

    /// <summary>NAL 负载逃逸：00 00 前缀处插入 03（00 00 00 及 00 00 01 均会转义）。</summary>
    private static byte[] EscapeEmulationPrevention(byte[] data)
    {
        using var output = new MemoryStream(data.Length + 8);
        int zeros = 0;
        foreach (var b in data)
        {
            // After two zeros, any byte 00–03 gets a 03 in front and the zero count restarts, so
            // 00 00 00 00 becomes 00 00 03 00 00.
            if (zeros >= 2 && b <= 0x03)
            {
                output.WriteByte(0x03);
                zeros = 0;
            }
            output.WriteByte(b);
            zeros = b == 0x00 ? zeros + 1 : 0;
        }
        return output.ToArray();
    }

    private static byte[] UnescapeEmulationPrevention(byte[] data, int offset, int length)
    {
        using var output = new MemoryStream(length);
        int zeros = 0;
        for (int i = offset; i < offset + length; i++)
        {
            byte b = data[i];
            // Drops a 03 that follows two zeros, reversing the escape: 00 00 03 00 00 becomes 00
            // 00 00 00.
            if (zeros >= 2 && b == 0x03) // 00 00 03 → 00 00
            {
                zeros = 0;
                continue;
            }
            output.WriteByte(b);
            zeros = b == 0x00 ? zeros + 1 : 0;
        }
        return output.ToArray();
    }
}
