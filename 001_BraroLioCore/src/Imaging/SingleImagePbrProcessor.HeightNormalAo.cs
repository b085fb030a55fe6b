/*
 * Turns the height plane into a tangent-space normal plane plus a slope plane, and separately into
 * an ambient-occlusion plane. Both loops handle one row per Parallel.For iteration. They fetch
 * neighbours through CameraCorrection.WrapOrClampIndex with the seamless flag. The slope returned
 * by InferNormal is what the roughness step consumes.
 */
using System.Buffers;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 「法线 / 环境光遮蔽（AO）」相关的推断实现：
/// <list type="bullet">
/// <item><description>Sobel / Scharr 梯度核求切线空间法线，并按分辨率补偿法线强度；</description></item>
/// <item><description>沿 8 个方向分多步搜索最大遮挡角，求出凹处暗、凸处亮的 AO。</description></item>
/// </list>
/// </summary>
public static partial class SingleImagePbrProcessor
{
    private static (float[] nx, float[] ny, float[] nz, float[] slopeMag) InferNormal(float[] sourceH, int width, int height, SingleImagePbrOptions opt, CancellationToken ct)
    {
        // 可选先平滑高度，减少噪点带来的法线抖动；无缝模式下按环绕采样。
        float[] h = opt.NormalSmoothRadius > 0.05f
            ? CameraCorrection.BlurLowFrequency(sourceH, width, height, opt.NormalSmoothRadius, opt.MakeSeamless, ct)
            : sourceH;

        int count = width * height;
        var nx = new float[count];
        var ny = new float[count];
        var nz = new float[count];
        var slope = new float[count];

        // 分辨率补偿：最短边超过 512 时按比例放大强度，使不同尺寸图片的法线观感一致。
        float resolutionCompensation = Math.Max(1f, MathF.Min(width, height) / 512f);
        float strengthScale = opt.NormalStrength * 8f * resolutionCompensation;
        bool wrap = opt.MakeSeamless;

        // Scharr 核权重为 3 / 10 / 3，Sobel 为 1 / 2 / 1。
        bool scharr = opt.NormalKernel == PbrNormalKernel.Scharr;
        float sideW = scharr ? 3f : 1f;
        float centerW = scharr ? 10f : 2f;
        // The divisor is twice the kernel column sum (Scharr 3+10+3 = 16, Sobel 1+2+1 = 4), so a
        // height ramp rising 1 per pixel yields a gradient of exactly 1 with either kernel.
        float normFactor = scharr ? 1f / (4f * 8f) : 1f / 8f;

        Parallel.For(0, height, y =>
        {
            ct.ThrowIfCancellationRequested();
            int ym1 = CameraCorrection.WrapOrClampIndex(y - 1, height, wrap) * width;
            int y0 = y * width;
            int yp1 = CameraCorrection.WrapOrClampIndex(y + 1, height, wrap) * width;

            for (int x = 0; x < width; x++)
            {
                int xm1 = CameraCorrection.WrapOrClampIndex(x - 1, width, wrap);
                int xp1 = CameraCorrection.WrapOrClampIndex(x + 1, width, wrap);

                float h00 = h[ym1 + xm1];
                float h10 = h[ym1 + x];
                float h20 = h[ym1 + xp1];
                float h01 = h[y0 + xm1];
                float h21 = h[y0 + xp1];
                float h02 = h[yp1 + xm1];
                float h12 = h[yp1 + x];
                float h22 = h[yp1 + xp1];

                // gx compares the right column with the left; gy compares the row below (y+1) with
                // the row above (y-1).
                float gx = ((h20 - h00) * sideW + (h21 - h01) * centerW + (h22 - h02) * sideW) * normFactor;
                float gy = ((h02 - h00) * sideW + (h12 - h10) * centerW + (h22 - h20) * sideW) * normFactor;

                // The x tilt opposes the gradient while y keeps its sign; with nz fixed at 1 the
                // length is at least 1, so the division below cannot hit zero.
                float nxx = -gx * strengthScale;
                float nyy = gy * strengthScale;
                float nzz = 1f;
                float len = MathF.Sqrt(nxx * nxx + nyy * nyy + nzz * nzz);
                float invLen = 1f / len;
                int idx = y0 + x;
                nx[idx] = nxx * invLen;
                ny[idx] = nyy * invLen;
                nz[idx] = nzz * invLen;
                // Slope uses the raw gradient rather than the strength-scaled one, but still
                // carries the resolution factor.
                slope[idx] = MathF.Sqrt(gx * gx + gy * gy) * resolutionCompensation;
            }
        });

        return (nx, ny, nz, slope);
    }

    /// <summary>
    /// For every pixel, walks the eight directions at five distances and keeps, per direction, the
    /// highest normalized rise above the centre height. It then averages the eight maxima and turns
    /// the result into a visibility raised to AoContrast.
    /// </summary>
    private static float[] InferAmbientOcclusion(float[] heightMap, int width, int height, SingleImagePbrOptions opt, CancellationToken ct)
    {
        int count = width * height;
        float[] ao = new float[count];
        // Zero strength, or an image narrower or shorter than 2 px, returns all ones, meaning no
        // occlusion.
        if (opt.AoStrength <= 0.001f || width < 2 || height < 2)
        {
            Array.Fill(ao, 1f);
            return ao;
        }

        // 搜索半径（像素）按最短边与 AoRadius 缩放，并限制在 3..72 之间以控制耗时。
        float radiusPx = Math.Clamp(MathF.Round(Math.Min(width, height) * opt.AoRadius * 1.5f), 3f, 72f);
        bool wrap = opt.MakeSeamless;
        float strength = opt.AoStrength;
        float contrast = opt.AoContrast;

        Parallel.For(0, height, y =>
        {
            ct.ThrowIfCancellationRequested();
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                int idx = row + x;
                float center = heightMap[idx];
                float accumulatedOcclusion = 0f;
                for (int di = 0; di < AoDirections.Length; di++)
                {
                    (float dx, float dy) = AoDirections[di];
                    float maxOccludingAngle = 0f;
                    for (int si = 0; si < AoStepFractions.Length; si++)
                    {
                        float stepDist = Math.Max(1f, radiusPx * AoStepFractions[si]);
                        int sx = CameraCorrection.WrapOrClampIndex((int)MathF.Round(x + dx * stepDist), width, wrap);
                        int sy = CameraCorrection.WrapOrClampIndex((int)MathF.Round(y + dy * stepDist), height, wrap);
                        float sample = heightMap[sy * width + sx];
                        float verticalRise = sample - center;
                        // Lower or equal samples cannot occlude, so only rising neighbours count
                        // toward the direction's maximum.
                        if (verticalRise <= 0f) continue;
                        float weightedRise = verticalRise * 2.8f;
                        float radiusAngle = stepDist / radiusPx * 1.25f;
                        // This is rise over hypotenuse, the sine of the elevation angle, so it
                        // stays below 1. Distance scales to 1.25 at the full radius, so a nearby
                        // rise gives a larger value than the same rise far away.
                        float angleNorm = weightedRise / MathF.Sqrt(radiusAngle * radiusAngle + weightedRise * weightedRise);
                        if (angleNorm > maxOccludingAngle) maxOccludingAngle = angleNorm;
                    }
                    accumulatedOcclusion += maxOccludingAngle;
                }
                float mean = accumulatedOcclusion / AoDirections.Length;
                // Example: a mean of 0.2 with strength 1 gives 1 - 0.29 = 0.71 before the contrast
                // power.
                float visibility = Math.Clamp(1f - mean * strength * 1.45f, 0f, 1f);
                ao[idx] = Math.Clamp(MathF.Pow(visibility, contrast), 0f, 1f);
            }
        });

        return ao;
    }
}
