/*
 * Corrects equirectangular panorama images stored as separate float channel arrays in row-major
 * order, where a pixel's index is y*width+x. Seam mitigation runs two passes: the horizontal pass
 * blends edge columns into temporary arrays, and the vertical pass blends edge rows from those
 * arrays back into the caller's arrays. Brightness correction computes luminance, smooths it with
 * BlurLowFrequency, and scales each pixel by a gain based on the mean luminance. BlurLowFrequency
 * either blurs directly or box-downsamples into a pyramid, blurs the smallest level, then
 * bilinearly upsamples it level by level. Every parallel loop checks the cancellation token once
 * per row.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BraroLio.Core;

/// <summary>
/// 全景(ERP)相机图像校正:
///
/// 1. <see cref="MitigateOverlapWrapSeam"/> —— 在左右/上下边缘带内,与相隔半幅的像素做平滑混合,
///    消除环绕接缝。
///
/// 2. <see cref="CorrectLocalBrightness"/> —— 按低频亮度与全图平均亮度之比补偿局部亮度:
///    k=clamp(meanLum/max(lf,0.04),0.35,2.5),y=x*lerp(1,k,strength)。
/// </summary>
internal static class CameraCorrection
{
    /// <summary>索引越界时按环绕取模或钳制到边界。</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int WrapOrClampIndex(int index, int length, bool wrap)
    {
        // Casting to uint turns any negative index into a huge value, so this one comparison tests
        // 0 <= index < length.
        if ((uint)index < (uint)length)
        {
            return index;
        }

        if (!wrap)
        {
            if (index >= 0)
            {
                return length - 1;
            }

            return 0;
        }

        // C# % keeps the dividend's sign, so negative remainders are shifted up by length: index
        // -3, length 10 gives mod -3 and returns 7, while index 23 returns 3. When wrapping,
        // length must be positive.
        int mod = index % length;
        if (mod >= 0)
        {
            return mod;
        }

        return mod + length;
    }

    /// <summary>平滑阶跃(smoothstep)。</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float SmoothStep(float edge0, float edge1, float value)
    {
        // This is the cubic 3t²-2t³ on t clamped to [0,1]. Every call in this file passes edges 0
        // and 1, so the divisor is never zero.
        float t = Math.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    /// <summary>线性插值(lerp)。</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Lerp(float from, float to, float t)
    {
        // t is not clamped, so t outside [0,1] extrapolates past the endpoints.
        return from + ((to - from) * t);
    }

    /// <summary>
    /// 缺陷 1:边缘带内与相隔半幅的像素平滑混合,消除环绕接缝。
    /// </summary>
    public static void MitigateOverlapWrapSeam(float[] r, float[] g, float[] b, float[] alpha, int width, int height, float strength, CancellationToken ct)
    {
        if (width < 4 || height < 4)
        {
            return;
        }

        // The band width is round(width*strength/2), kept within [1, width/2-1]. For example,
        // width 2048 and strength 0.05 give 51.2, so marginX is 51.
        int marginX = Math.Clamp((int)MathF.Round((width * strength) * 0.5f), 1, Math.Max(1, (width / 2) - 1));
        int marginY = Math.Clamp((int)MathF.Round((height * strength) * 0.5f), 1, Math.Max(1, (height / 2) - 1));

        // The horizontal result goes into separate buffers so that the vertical pass reads partner
        // rows that no other thread has already overwritten.
        int px = width * height;
        float[] tmpR = new float[px];
        float[] tmpG = new float[px];
        float[] tmpB = new float[px];
        float[] tmpA = new float[px];
        int halfW = width / 2;

        // 水平:左右边缘带内与同一行相隔半幅宽度的像素混合。
        Parallel.For(0, height, p =>
        {
            ct.ThrowIfCancellationRequested();
            int srcRow = p * width;
            for (int q = 0; q < width; q++)
            {
                int srcCol = srcRow + q;
                // 水平距离到左右边界的最小值,决定横向权重 mergeX。
                int dx = Math.Min(q, width - 1 - q);
                if (dx >= marginX)
                {
                    // Pixels outside the band are copied unchanged, so the temporary buffers hold
                    // a complete image for the vertical pass.
                    tmpR[srcCol] = r[srcCol];
                    tmpG[srcCol] = g[srcCol];
                    tmpB[srcCol] = b[srcCol];
                    tmpA[srcCol] = alpha[srcCol];
                    continue;
                }

                // The partner column is half a width away and wraps around. With width 8, column 1
                // pairs with column 5.
                int shifted = srcRow + ((q + halfW) % width);
                // mergeX is the weight of the pixel's own value, so it rises toward 1 deeper
                // inside the image. With marginX 4, dx 0 gives smoothstep(0.125) ≈ 0.043, which is
                // mostly the partner value, and dx 3 gives smoothstep(0.875) ≈ 0.957.
                float mergeX = SmoothStep(0.0f, 1.0f, (dx + 0.5f) / marginX);
                tmpR[srcCol] = Lerp(r[shifted], r[srcCol], mergeX);
                tmpG[srcCol] = Lerp(g[shifted], g[srcCol], mergeX);
                tmpB[srcCol] = Lerp(b[shifted], b[srcCol], mergeX);
                tmpA[srcCol] = Lerp(alpha[shifted], alpha[srcCol], mergeX);
            }
        });

        int halfH = height / 2;
        // 垂直:上下边缘带内与同列相隔半幅高度的行混合。
        Parallel.For(0, height, p =>
        {
            ct.ThrowIfCancellationRequested();
            int rowBase = p * width;
            int dy = Math.Min(p, height - 1 - p);
            // Rows outside the vertical band take the horizontal result unchanged. Each iteration
            // writes only its own row.
            if (dy >= marginY)
            {
                Array.Copy(tmpR, rowBase, r, rowBase, width);
                Array.Copy(tmpG, rowBase, g, rowBase, width);
                Array.Copy(tmpB, rowBase, b, rowBase, width);
                Array.Copy(tmpA, rowBase, alpha, rowBase, width);
                return;
            }

            // The partner row is half a height away and wraps around, and one weight applies to
            // the whole row.
            int shiftedRow = ((p + halfH) % height) * width;
            float mergeY = SmoothStep(0.0f, 1.0f, (dy + 0.5f) / marginY);
            for (int q = 0; q < width; q++)
            {
                int cur = rowBase + q;
                int alt = shiftedRow + q;
                r[cur] = Lerp(tmpR[alt], tmpR[cur], mergeY);
                g[cur] = Lerp(tmpG[alt], tmpG[cur], mergeY);
                b[cur] = Lerp(tmpB[alt], tmpB[cur], mergeY);
                alpha[cur] = Lerp(tmpA[alt], tmpA[cur], mergeY);
            }
        });
    }

    /// <summary>
    /// 缺陷 2:按低频亮度与全图平均亮度之比进行局部亮度补偿,
    /// 三个通道乘以同一比率,色调不偏移。
    /// </summary>
    public static void CorrectLocalBrightness(float[] r, float[] g, float[] b, int width, int height, float strength, bool wrap, CancellationToken ct)
    {
        // strength is not clamped above 1, so values above 1 push the gain past k.
        if (strength <= 0.001f || width < 4 || height < 4)
        {
            return;
        }

        int pixels = width * height;
        float[] lum = new float[pixels];
        double lumSum = 0d;
        for (int p = 0; p < pixels; p++)
        {
            // These are Rec. 709 luminance weights. The sum is accumulated in double to limit
            // rounding error across millions of pixels.
            float l = (0.2126f * r[p]) + (0.7152f * g[p]) + (0.0722f * b[p]);
            lum[p] = l;
            lumSum += l;
        }

        float meanLum = (float)(lumSum / Math.Max(1, pixels));
        // Near-black images are left unchanged, since their ratios against meanLum would be
        // meaningless.
        if (meanLum <= 1e-4f)
        {
            return;
        }

        // The blur sigma is 8% of the shorter side, kept within [8,128]. A 2048×1024 image gets
        // 81.92.
        float fPathRadius = Math.Clamp(Math.Min(width, height) * 0.08f, 8.0f, 128.0f);
        float[] lowFreq = BlurLowFrequency(lum, width, height, fPathRadius, wrap, ct);

        Parallel.For(0, height, p =>
        {
            ct.ThrowIfCancellationRequested();
            int rowBase = p * width;
            for (int q = 0; q < width; q++)
            {
                int idx = rowBase + q;
                // The 0.04 floor and the clamp on k limit gain in dark regions. With meanLum 0.5
                // and lf 0.1, k would be 5 but is clamped to 2.5. Strength 0.5 then gives a
                // multiplier of 1.75, and results are clamped to [0,1].
                float lf = MathF.Max(lowFreq[idx], 0.04f);
                float k = Math.Clamp(meanLum / lf, 0.35f, 2.5f);
                float blended = Lerp(1.0f, k, strength);
                r[idx] = Math.Clamp(r[idx] * blended, 0f, 1f);
                g[idx] = Math.Clamp(g[idx] * blended, 0f, 1f);
                b[idx] = Math.Clamp(b[idx] * blended, 0f, 1f);
            }
        });
    }

    /// <summary>先逐级缩小,再 gauss 模糊,最后逐级双线性放大的多级模糊。</summary>
    public static float[] BlurLowFrequency(float[] src, int width, int height, float sigma, bool wrap, CancellationToken ct)
    {
        if (sigma <= 0.05f || width <= 1 || height <= 1)
        {
            // Even with no blur, a new array is returned, so callers never receive src itself.
            float[] plain = new float[src.Length];
            Array.Copy(src, plain, src.Length);
            return plain;
        }

        // Small sigmas, or images too small to downsample, are blurred directly at full size.
        if (sigma <= 4.5f || width < 8 || height < 8)
        {
            return GaussianBlur(src, width, height, sigma, wrap, ct);
        }

        // Level 0 references src without copying it, and only its dimensions are read during
        // upsampling. For sigma 81.92 on 2048×1024, halving gives levels ending at 64×32 with
        // radius 2.56.
        List<(float[] Data, int W, int H)> pyramid = new() { (src, width, height) };
        float[] current = src;
        int W = width;
        int H = height;
        float radius = sigma;
        while (radius > 4.5f && W >= 8 && H >= 8)
        {
            ct.ThrowIfCancellationRequested();
            int nextW = Math.Max(2, W / 2);
            int nextH = Math.Max(2, H / 2);
            current = DownsampleBox(current, W, H, nextW, nextH, ct);
            W = nextW;
            H = nextH;
            radius *= 0.5f;
            pyramid.Add((current, W, H));
        }

        float[] smoothed = GaussianBlur(current, W, H, radius, wrap, ct);
        // Upsampling walks the recorded sizes back in reverse. This restores floor-halved odd
        // sizes exactly and ends at width×height.
        for (int level = pyramid.Count - 2; level >= 0; level--)
        {
            ct.ThrowIfCancellationRequested();
            (_, int dstW, int dstH) = pyramid[level];
            smoothed = ResampleBilinear(smoothed, W, H, dstW, dstH, wrap, ct);
            W = dstW;
            H = dstH;
        }

        return smoothed;
    }

    /// <summary>可分离 gauss 模糊,可选环绕边界。</summary>
    private static float[] GaussianBlur(float[] src, int width, int height, float sigma, bool wrap, CancellationToken ct)
    {
        // The taps cover ceil(2.5σ), limited to [1,16]. Sigma 2.56 gives 7 taps on each side.
        int radius = Math.Clamp((int)MathF.Ceiling(sigma * 2.5f), 1, 16);
        float[] kernel = BuildGaussianKernel(sigma, radius);
        int pixels = width * height;
        float[] temp = new float[pixels];
        float[] output = new float[pixels];

        // The blur is separable. The horizontal pass writes temp, and the vertical pass reads temp
        // and writes output.
        Parallel.For(0, height, yIdx =>
        {
            ct.ThrowIfCancellationRequested();
            int rowBase = yIdx * width;
            for (int x = 0; x < width; x++)
            {
                float sum = src[rowBase + x] * kernel[0];
                for (int i = 1; i <= radius; i++)
                {
                    // With wrap, neighbours past an edge come from the opposite edge. Without it,
                    // the edge pixel is repeated. The vertical pass uses the same flag.
                    int left = WrapOrClampIndex(x - i, width, wrap);
                    int right = WrapOrClampIndex(x + i, width, wrap);
                    sum += (src[rowBase + left] + src[rowBase + right]) * kernel[i];
                }

                temp[rowBase + x] = sum;
            }
        });

        Parallel.For(0, height, y =>
        {
            ct.ThrowIfCancellationRequested();
            int rowBase = y * width;
            for (int x = 0; x < width; x++)
            {
                float sum = temp[rowBase + x] * kernel[0];
                for (int i = 1; i <= radius; i++)
                {
                    int up = WrapOrClampIndex(y - i, height, wrap);
                    int down = WrapOrClampIndex(y + i, height, wrap);
                    sum += (temp[(up * width) + x] + temp[(down * width) + x]) * kernel[i];
                }

                output[rowBase + x] = sum;
            }
        });

        return output;
    }

    /// <summary>
    /// Only the centre and one side are stored, as exp(-i²/2σ²). They are normalized so that centre
    /// + 2·sides = 1, which keeps mean brightness. For σ=1 and radius 3, the raw weights 1, 0.6065,
    /// 0.1353 and 0.0111 total 2.5058.
    /// </summary>
    private static float[] BuildGaussianKernel(float sigma, int radius)
    {
        float[] kernel = new float[radius + 1];
        float twoSigmaSq = 2.0f * sigma * sigma;
        kernel[0] = 1.0f;
        float total = 1.0f;
        for (int i = 1; i <= radius; i++)
        {
            float weight = MathF.Exp(-(i * i) / twoSigmaSq);
            kernel[i] = weight;
            total += 2.0f * weight;
        }

        float norm = 1.0f / total;
        for (int i = 0; i <= radius; i++)
        {
            kernel[i] *= norm;
        }

        return kernel;
    }

    /// <summary>
    /// Each destination pixel averages a source rectangle from floor(i·scale) to
    /// ceil((i+1)·scale)-1, and neighbouring rectangles can overlap. For source width 9 and
    /// destination width 4, the scale is 2.25: column 0 averages columns 0–2 and column 1 averages
    /// 2–4. Clamping the end to at least the start keeps count at least 1.
    /// </summary>
    private static float[] DownsampleBox(float[] src, int srcW, int srcH, int dstW, int dstH, CancellationToken ct)
    {
        float[] d = new float[dstW * dstH];
        float scaleX = (float)srcW / dstW;
        float scaleY = (float)srcH / dstH;
        Parallel.For(0, dstH, yi =>
        {
            ct.ThrowIfCancellationRequested();
            int yStart = Math.Clamp((int)MathF.Floor(yi * scaleY), 0, srcH - 1);
            int yEnd = Math.Clamp((int)MathF.Ceiling((yi + 1) * scaleY) - 1, yStart, srcH - 1);
            int dRow = yi * dstW;
            for (int xi = 0; xi < dstW; xi++)
            {
                int xStart = Math.Clamp((int)MathF.Floor(xi * scaleX), 0, srcW - 1);
                int xEnd = Math.Clamp((int)MathF.Ceiling((xi + 1) * scaleX) - 1, xStart, srcW - 1);

                float sum = 0.0f;
                int count = 0;
                for (int yy = yStart; yy <= yEnd; yy++)
                {
                    int sRow = yy * srcW;
                    for (int xx = xStart; xx <= xEnd; xx++)
                    {
                        sum += src[sRow + xx];
                        count++;
                    }
                }

                d[dRow + xi] = count > 0 ? sum / count : 0f;
            }
        });

        return d;
    }

    /// <summary>
    /// Pixel centres are aligned with fy = (i+0.5)·scale - 0.5. Upsampling 64 to 128 rows, row 0
    /// gives fy -0.25, so yy0 is -1 and ty is 0.75. With wrap this mixes 0.25 of row 63 with 0.75
    /// of row 0; without wrap both samples come from row 0.
    /// </summary>
    private static float[] ResampleBilinear(
        float[] src,
        int srcW,
        int srcH,
        int dstW,
        int dstH,
        bool wrap,
        CancellationToken ct)
    {
        float[] d = new float[dstW * dstH];
        float scaleX = (float)srcW / dstW;
        float scaleY = (float)srcH / dstH;
        Parallel.For(0, dstH, yi =>
        {
            ct.ThrowIfCancellationRequested();
            float fy = ((yi + 0.5f) * scaleY) - 0.5f;
            int yy0 = (int)MathF.Floor(fy);
            float ty = fy - yy0;
            int yy0c = WrapOrClampIndex(yy0, srcH, wrap);
            int yy1c = WrapOrClampIndex(yy0 + 1, srcH, wrap);
            int row0 = yy0c * srcW;
            int row1 = yy1c * srcW;
            int dRow = yi * dstW;

            for (int xi = 0; xi < dstW; xi++)
            {
                float fx = ((xi + 0.5f) * scaleX) - 0.5f;
                int xx0 = (int)MathF.Floor(fx);
                float tx = fx - xx0;
                int xx0c = WrapOrClampIndex(xx0, srcW, wrap);
                int xx1c = WrapOrClampIndex(xx0 + 1, srcW, wrap);

                float top = Lerp(src[row0 + xx0c], src[row0 + xx1c], tx);
                float bottom = Lerp(src[row1 + xx0c], src[row1 + xx1c], tx);
                d[dRow + xi] = Lerp(top, bottom, ty);
            }
        });

        return d;
    }
}
