/*
 * Derives roughness, metallic and height planes from the luminance data built in Generate, each as
 * a new array of width*height values. Roughness and height blur through
 * CameraCorrection.BlurLowFrequency with the seamless flag. Their per-pixel loops run one row per
 * Parallel.For iteration and check cancellation at the start of each row. The two tables at the
 * top are read by the AO code.
 */
using System.Buffers;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 从一张普通贴图推断出的高度、粗糙度与金属度：
/// <list type="bullet">
/// <item><description><b>Height</b>：低频基底、中频与细节三层按权重合成，再按动态范围归一到 0..1。</description></item>
/// <item><description><b>Roughness</b>：把亮度细节与法线坡度组合成能量，平滑后围绕均值映射到 0.02..1。</description></item>
/// <item><description><b>Metallic</b>：统一数值，或按亮度阈值平滑过渡。</description></item>
/// </list>
/// </summary>
public static partial class SingleImagePbrProcessor
{
    /// <summary>
    /// Eight unit-length directions 45° apart, so a step distance along any of them is measured in
    /// pixels; the diagonal components are 1/√2.
    /// </summary>
    private static readonly (float dx, float dy)[] AoDirections =
    {
        (1f, 0f), (0.70710677f, 0.70710677f), (0f, 1f), (-0.70710677f, 0.70710677f),
        (-1f, 0f), (-0.70710677f, -0.70710677f), (0f, -1f), (0.70710677f, -0.70710677f)
    };

    /// <summary>
    /// Fractions of the AO search radius sampled along each direction, ending at the full radius.
    /// </summary>
    private static readonly float[] AoStepFractions = { 0.16f, 0.34f, 0.56f, 0.78f, 1.0f };

    /// <summary>
    /// Combines local luminance detail and normal slope into an energy map, blurs it with sigma
    /// 1.4, and shifts RoughnessBase by each pixel's deviation from the mean energy. Example with
    /// base 0.5, detail weight 1 and contrast 1: a pixel 0.1 above the mean gives 0.1*1.6 = 0.16,
    /// so r = 0.66. The 0.02 floor keeps roughness above zero.
    /// </summary>
    private static float[] InferRoughness(float[] lum, float[] smoothLum, float[] slopeMag, int width, int height, SingleImagePbrOptions opt, CancellationToken ct)
    {
        // 亮度与平滑亮度之差反映局部细节，再叠加坡度，得到表面「起伏能量」。
        var energy = new float[width * height];
        for (int i = 0; i < energy.Length; i++)
            energy[i] = MathF.Abs(lum[i] - smoothLum[i]) * 3.5f + slopeMag[i] * 1.2f;
        float[] smoothEnergy = CameraCorrection.BlurLowFrequency(energy, width, height, 1.4f, opt.MakeSeamless, ct);

        // 以能量均值为中心，按细节权重偏移基础粗糙度。
        double meanEnergy = 0;
        for (int i = 0; i < smoothEnergy.Length; i++) meanEnergy += smoothEnergy[i];
        float meanSmooth = (float)(meanEnergy / Math.Max(1, smoothEnergy.Length));

        var roughness = new float[width * height];
        Parallel.For(0, height, y =>
        {
            ct.ThrowIfCancellationRequested();
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                int idx = row + x;
                float detail = (smoothEnergy[idx] - meanSmooth) * opt.RoughnessDetailWeight * 1.6f;
                float r = opt.RoughnessBase + detail;
                r = (r - 0.5f) * opt.RoughnessContrast + 0.5f;
                if (opt.InvertRoughness) r = 1f - r;
                roughness[idx] = Math.Clamp(r, 0.02f, 1f);
            }
        });

        return roughness;
    }

    /// <summary>
    /// Builds the metallic plane from luminance; a mode not listed in the switch leaves the array
    /// all zeros.
    /// </summary>
    private static float[] InferMetallic(float[] lum, SingleImagePbrOptions opt, CancellationToken ct)
    {
        var o = new float[lum.Length];
        switch (opt.MetallicMode)
        {
            case PbrMetallicMode.Uniform:
                Array.Fill(o, Math.Clamp(opt.MetallicUniformValue, 0f, 1f));
                break;
            case PbrMetallicMode.LuminanceMask:
                // 亮度高于阈值的区域视为金属，阈值两侧按柔和度平滑过渡。
                float lo = opt.MetallicThreshold - opt.MetallicSoftness;
                float hi = opt.MetallicThreshold + opt.MetallicSoftness;
                // A zero softness would make lo equal hi, so the band is widened to ±0.01 around
                // the threshold. With threshold 0.6 and softness 0.1, the ramp runs from 0.5 to
                // 0.7.
                if (MathF.Abs(hi - lo) < 1e-4f) { lo = opt.MetallicThreshold - 0.01f; hi = opt.MetallicThreshold + 0.01f; }
                for (int i = 0; i < o.Length; i++)
                {
                    // Cancellation is checked once every 4096 pixels, when the low 12 bits of i
                    // are zero.
                    if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                    o[i] = CameraCorrection.SmoothStep(lo, hi, lum[i]);
                }
                break;
        }
        return o;
    }

    // 高度：低频基底、中频与细节三层按权重合成，再按动态范围归一到 0..1。
    private static float[] InferHeight(float[] lum, float[] smoothLum, float meanLum, int width, int height, SingleImagePbrOptions opt, CancellationToken ct)
    {
        int count = width * height;
        // 两个平滑尺度按最短边缩放，并限制在合理范围内。
        float sigmaLow = Math.Clamp(Math.Min(width, height) * 0.008f, 1.5f, 12f);
        float sigmaMid = Math.Clamp(Math.Min(width, height) * 0.045f, 4f, 64f);

        // The array named mid is blurred with the smaller sigma and low with the larger, so low
        // holds the broadest shapes and mid - low the band between the two scales.
        float[] mid = CameraCorrection.BlurLowFrequency(lum, width, height, sigmaLow, opt.MakeSeamless, ct);
        float[] low = CameraCorrection.BlurLowFrequency(lum, width, height, sigmaMid, opt.MakeSeamless, ct);

        // 三层成分按权重合成原始高度；权重全为 0 时保持全 0。
        var rawBuf = new float[count];
        float wBase = opt.HeightBaseWeight;
        float wMid = opt.HeightMidDetailWeight;
        float wFine = opt.HeightFineDetailWeight;
        // If the weights sum to at most 1e-4, rawBuf stays all zero. The range test below then
        // sees max equal to min, and every pixel becomes 0.5 before contrast and bias.
        if (wBase + wMid + wFine > 1e-4f)
        {
            Parallel.For(0, height, y =>
            {
                ct.ThrowIfCancellationRequested();
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    int i = row + x;
                    float baseComp = (low[i] - meanLum) * 1.35f;                              // 低频基底
                    float midComp  = (mid[i] - low[i]) * 1.85f;                               // 中频起伏
                    float fineDiv  = (lum[i] - mid[i] + 0.5f * (lum[i] - smoothLum[i])) * 2.15f; // 细节
                    rawBuf[i] = baseComp * wBase + midComp * wMid + fineDiv * wFine;
                }
            });
        }

        float minRaw = float.MaxValue, maxRaw = float.MinValue;
        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            float v = rawBuf[i];
            if (v < minRaw) minRaw = v;
            if (v > maxRaw) maxRaw = v;
            sum += v;
        }
        float meanRaw = (float)(sum / Math.Max(1, count));
        // 以均值到最远端的距离作为半幅，并设下限，避免平坦图被过度放大。
        float earthHalfRange = MathF.Max(MathF.Max(maxRaw - meanRaw, meanRaw - minRaw), 0.3f);
        float invSpan = 0.5f / earthHalfRange;

        var o = new float[count];
        Parallel.For(0, height, y =>
        {
            ct.ThrowIfCancellationRequested();
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                int i = row + x;
                float n = maxRaw - minRaw < 1e-5f ? 0.5f : 0.5f + (rawBuf[i] - meanRaw) * invSpan;
                if (opt.InvertHeight) n = 1f - n;
                float contrasted = (n - 0.5f) * opt.HeightContrast + 0.5f + opt.HeightBias;
                o[i] = Math.Clamp(contrasted, 0f, 1f);
            }
        });

        return o;
    }
}
