/*
 * Converts captured BGRA frames to NV12 for the encoder, optionally resizing them first, and turns
 * decoded NV12 back into BGRA for display. Luma has one byte per pixel and chroma one interleaved
 * U,V pair per 2×2 block, in BT.601 limited range (black Y 16, white Y 235, neutral chroma 128).
 * Every conversion returns a new buffer, and all but ScaleBgra split rows over Parallel.For, each
 * worker writing only its own output rows. ScaleBgraToNv12 builds its luma and chroma sample spans
 * from the same integer tables.
 */
using System.Threading.Tasks;

namespace LanCollab.Desktop.Services.ScreenCapture;

/// <summary>
/// BGRA ↔ NV12（BT.601 limited-range）转换与 BGRA 缩放。
/// CPU 安全网：当编码器不支持 ARGB32 输入时，由本层把 BGRA 帧转为 NV12 再送编码器。
/// </summary>
public static class ColorConvert
{
    /// <summary>
    /// Source rows are stride bytes apart, which may exceed width×4; the output is packed:
    /// width×height luma bytes, then height/2 rows of width bytes holding U,V pairs.
    /// </summary>
    public static byte[] BgraToNv12(byte[] bgra, int width, int height, int stride)
    {
        var nv12 = new byte[width * height * 3 / 2];
        int yPlane = 0;
        int uvOffset = width * height;

        // Y 平面（BT.601 full→limited：Y = 16 + (66R + 129G + 25B + 128)>>8）
        Parallel.For(0, height, y =>
        {
            int srcRow = y * stride;
            int dstRow = yPlane + y * width;
            for (int x = 0; x < width; x++)
            {
                int s = srcRow + x * 4;
                byte b = bgra[s], g = bgra[s + 1], r = bgra[s + 2];
                // Addition binds tighter than >>, so this is (sum + 128) >> 8, a rounded divide by
                // 256: white gives 56228 >> 8 = 219, plus 16 = 235, and black gives 16.
                int y8 = (66 * r + 129 * g + 25 * b + 128 >> 8) + 16;
                nv12[dstRow + x] = (byte)Clamp(y8);
            }
        });

        // UV 平面（2×2 降采样 + BT.601：U/V = ((-38R-74G+112B+128)>>8)+128, ((112R-94G-18B+128)>>8)+128）
        int height2 = height >> 1;
        // Chroma has height >> 1 rows, so with an odd height the last source row feeds luma only.
        Parallel.For(0, height2, y2 =>
        {
            int y0 = y2 << 1;
            for (int x = 0; x < width; x += 2)
            {
                // 2×2 块平均
                int sumB = 0, sumG = 0, sumR = 0;
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        // Keeps the block's second column inside the row when x is the last
                        // column.
                        int yy = Math.Min(y0 + dy, height - 1);
                        int xx = Math.Min(x + dx, width - 1);
                        int s = yy * stride + xx * 4;
                        sumB += bgra[s];
                        sumG += bgra[s + 1];
                        sumR += bgra[s + 2];
                    }
                sumB >>= 2; sumG >>= 2; sumR >>= 2;
                int u = (-38 * sumR - 74 * sumG + 112 * sumB + 128 >> 8) + 128;
                int v = (112 * sumR - 94 * sumG - 18 * sumB + 128 >> 8) + 128;
                // Chroma row k starts k×width bytes into its plane; x is even, so U lands on an
                // even offset and V right after it. Width 4, block x = 2, row 0: U at uvOffset+2,
                // V at uvOffset+3.
                int i = uvOffset + (y0 >> 1) * width + x;
                nv12[i] = (byte)Clamp(u);
                nv12[i + 1] = (byte)Clamp(v);
            }
        });

        return nv12;
    }

    /// <summary>
    /// BGRA 帧缩放（面积平均）。
    /// </summary>
    public static byte[] ScaleBgra(byte[] bgra, int srcWidth, int srcHeight, int srcStride,
                                   int dstWidth, int dstHeight)
    {
        var dst = new byte[dstWidth * dstHeight * 4];
        for (int dy = 0; dy < dstHeight; dy++)
        {
            int sy0 = dy * srcHeight / dstHeight;
            // Each output pixel averages the source span [sy0, sy1) × [sx0, sx1), at least one
            // pixel each way, which keeps cnt above zero. Shrinking 5 columns to 2 gives spans 0–1
            // and 2–4; enlarging 2 to 5 gives 0,0,0,1,1, so upscaling repeats source pixels.
            int sy1 = Math.Max(sy0 + 1, (dy + 1) * srcHeight / dstHeight);
            int dRow = dy * dstWidth * 4;
            for (int dx = 0; dx < dstWidth; dx++)
            {
                int sx0 = dx * srcWidth / dstWidth;
                int sx1 = Math.Max(sx0 + 1, (dx + 1) * srcWidth / dstWidth);
                int sumB = 0, sumG = 0, sumR = 0, sumA = 0, cnt = 0;
                for (int sy = sy0; sy < sy1; sy++)
                {
                    int sRow = sy * srcStride;
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        int s = sRow + sx * 4;
                        sumB += bgra[s]; sumG += bgra[s + 1]; sumR += bgra[s + 2]; sumA += bgra[s + 3];
                        cnt++;
                    }
                }
                sumB /= cnt; sumG /= cnt; sumR /= cnt; sumA /= cnt;
                int di = dRow + dx * 4;
                dst[di] = (byte)sumB; dst[di + 1] = (byte)sumG; dst[di + 2] = (byte)sumR; dst[di + 3] = (byte)sumA;
            }
        }
        return dst;
    }

    /// <summary>
    /// BGRA 帧缩放 + BT.601 Limited 转换 NV12（面积平均，UV 按 2×2 输出块降采样）。
    /// 与 <see cref="ScaleBgra"/> 的整数索引计算一致，保证缩放/UV 下采样采样点对齐。
    /// </summary>
    public static byte[] ScaleBgraToNv12(byte[] bgra, int srcWidth, int srcHeight, int srcStride,
                                         int dstWidth, int dstHeight)
    {
        var nv12 = new byte[dstWidth * dstHeight * 3 / 2];
        int uvOffset = dstWidth * dstHeight;

        // 预置 x 方向的采样区间，避免热循环逐格重算。
        int uvW = dstWidth >> 1, uvH = dstHeight >> 1;
        // These tables use the same formulas as ScaleBgra, so each luma value averages exactly the
        // span ScaleBgra would average for that pixel.
        var sxStart = new int[dstWidth]; var sxEnd = new int[dstWidth];
        for (int x = 0; x < dstWidth; x++)
        {
            sxStart[x] = x * srcWidth / dstWidth;
            sxEnd[x] = Math.Max(sxStart[x] + 1, (x + 1) * srcWidth / dstWidth);
        }

        // ---------- Y（源区域面积平均 → Y = 16 + (66R + 129G + 25B + 128)>>8）----------
        var syStart = new int[dstHeight]; var syEnd = new int[dstHeight];
        for (int y = 0; y < dstHeight; y++)
        {
            syStart[y] = y * srcHeight / dstHeight; syEnd[y] = Math.Max(syStart[y] + 1, (y + 1) * srcHeight / dstHeight);
        }

        Parallel.For(0, dstHeight, dy =>
        {
            int syy0 = syStart[dy], syy1 = syEnd[dy];
            int rowBase = dy * dstWidth;
            for (int dx = 0; dx < dstWidth; dx++)
            {
                int sxx0 = sxStart[dx], sxx1 = sxEnd[dx];
                int sumB = 0, sumG = 0, sumR = 0, cnt = 0;
                for (int sy = syy0; sy < syy1; sy++)
                {
                    int sRow = sy * srcStride;
                    for (int sx = sxx0; sx < sxx1; sx++)
                    {
                        int s = sRow + sx * 4;
                        sumB += bgra[s]; sumG += bgra[s + 1]; sumR += bgra[s + 2]; cnt++;
                    }
                }
                sumB /= cnt; sumG /= cnt; sumR /= cnt;
                nv12[rowBase + dx] = (byte)Clamp((66 * sumR + 129 * sumG + 25 * sumB + 128 >> 8) + 16);
            }
        });

        // ---------- UV（每个 UV 格对应输出 Y 的 2×2 块，取源区域平均 → BT.601 limited）---

        var uvSyStart = new int[uvH]; var uvSyEnd = new int[uvH];
        for (int y = 0; y < uvH; y++)
        {
            int yy = y << 1;
            // A chroma row spans the source rows of output rows 2y and 2y+1, capped at srcHeight;
            // scaling 8 source rows to 4 gives chroma rows over source rows 0–3 and 4–7.
            uvSyStart[y] = syStart[yy]; uvSyEnd[y] = Math.Max(uvSyStart[y] + 1, Math.Min(srcHeight, (yy + 2) * srcHeight / dstHeight));
        }

        var uvSxStart = new int[uvW]; var uvSxEnd = new int[uvW];
        for (int x = 0; x < uvW; x++)
        {
            int xx = x << 1;
            // Same for columns: chroma column x covers the source span of output columns 2x and
            // 2x+1.
            uvSxStart[x] = sxStart[xx]; uvSxEnd[x] = Math.Max(uvSxStart[x] + 1, Math.Min(srcWidth, (xx + 2) * srcWidth / dstWidth));
        }

        Parallel.For(0, uvH, uy =>
        {
            int syy0 = uvSyStart[uy], syy1 = uvSyEnd[uy];
            int rowBase = uy * dstWidth;
            for (int ux = 0; ux < uvW; ux++)
            {
                int sxx0 = uvSxStart[ux], sxx1 = uvSxEnd[ux];
                int sumB = 0, sumG = 0, sumR = 0, cnt = 0;
                for (int sy = syy0; sy < syy1; sy++)
                {
                    int sRow = sy * srcStride;
                    for (int sx = sxx0; sx < sxx1; sx++)
                    {
                        int s = sRow + sx * 4;
                        sumB += bgra[s]; sumG += bgra[s + 1]; sumR += bgra[s + 2]; cnt++;
                    }
                }
                sumB /= cnt; sumG /= cnt; sumR /= cnt;
                int u = (-38 * sumR - 74 * sumG + 112 * sumB + 128 >> 8) + 128;
                int v = (112 * sumR - 94 * sumG - 18 * sumB + 128 >> 8) + 128;
                // Each chroma row is dstWidth bytes, and ux << 1 puts the U,V pair at an even
                // offset.
                int i = uvOffset + rowBase + (ux << 1);
                nv12[i] = (byte)Clamp(u); nv12[i + 1] = (byte)Clamp(v);
            }
        });

        return nv12;
    }

    /// <summary>
    /// NV12 → BGRA（WPF 渲染）。与 <see cref="BgraToNv12"/> 对称。
    /// </summary>
    public static byte[] Nv12ToBgra(byte[] nv12, int width, int height)
    {
        var bgra = new byte[width * height * 4];
        int uvOffset = width * height;
        int strideW = width;

        // 调用方保证宽高均为偶数；数据不足时返回全零缓冲。
        int minLen = uvOffset + (height / 2) * strideW;
        // minLen is the luma plane plus height/2 chroma rows; shorter input returns the untouched
        // buffer, so every byte, alpha included, is 0.
        if (nv12.Length < minLen)
            return bgra;

        Parallel.For(0, height, y =>
        {
            int d = y * strideW * 4;
            int uvR = uvOffset + (y >> 1) * strideW;
            for (int x = 0; x < strideW; x++)
            {
                // Subtracting 16 and 128 recentres the samples; Y 235 with neutral chroma gives
                // (298×219 + 128) >> 8 = 255 in every channel, so white round-trips.
                int yv = nv12[y * strideW + x] - 16;
                // Clearing bit 0 makes pixels x and x+1 share one U,V pair; x = 5 reads the pair
                // at offset 4.
                int uvI = uvR + (x & ~1);
                int uv = nv12[uvI] - 128, vv = nv12[uvI + 1] - 128;
                int r = 298 * yv + 409 * vv + 128 >> 8;
                int g = 298 * yv - 100 * uv - 208 * vv + 128 >> 8;
                int b = 298 * yv + 516 * uv + 128 >> 8;
                int o = d + x * 4;
                bgra[o] = (byte)Clamp(b);
                bgra[o + 1] = (byte)Clamp(g);
                bgra[o + 2] = (byte)Clamp(r);
                bgra[o + 3] = 255;
            }
        });

        return bgra;
    }

    /// <summary>
    /// Saturates to 0–255 before the byte cast, which would otherwise wrap out-of-range results.
    /// </summary>
    private static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
}
