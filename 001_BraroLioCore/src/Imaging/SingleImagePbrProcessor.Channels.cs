/*
 * Turns one source image into every PBR map. The image is split into 0..1 float planes, optionally
 * flattened and seam-blended in place, and reduced to a luminance plane. That plane then feeds the
 * height, normal, AO, roughness and metallic steps defined in the other parts of this class. Each
 * step reads arrays produced by earlier ones, so the stage order is fixed: normals and AO need the
 * finished height, roughness needs the normal slope, and luminance must be taken after the
 * in-place RGB edits.
 */
namespace BraroLio.Core.Imaging;

/// <summary>
/// 单图生成全套 PBR 数据（高度、法线、AO、粗糙度、金属度）的入口。
/// </summary>
public static partial class SingleImagePbrProcessor
{
    /// <summary>
    /// 从一张源图推断出全套 PBR 数据：先拆出 0..1 的浮点通道并可选地压平光照、做无缝处理，
    /// 再依次求高度、法线、AO、粗糙度和金属度。
    /// </summary>
    public static SingleImagePbrMapSet Generate(ImageBuffer source, SingleImagePbrOptions? options = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ct.ThrowIfCancellationRequested();

        // Options pass through Normalized() before any use, and a null argument falls back to a
        // fresh default instance.
        SingleImagePbrOptions opt = (options ?? new SingleImagePbrOptions()).Normalized();
        int w = source.Width;
        int h = source.Height;
        int count = source.PixelCount;
        bool hasAlpha = source.HasMeaningfulAlpha();

        // 阶段 1：把源图拆成 0..1 的浮点平面，所有中间计算都用它，避免叠加量化误差。
        var srcR = new float[count];
        var srcG = new float[count];
        var srcB = new float[count];
        var srcA = new float[count];
        source.ExtractChannelNormalized(0, srcR);
        source.ExtractChannelNormalized(1, srcG);
        source.ExtractChannelNormalized(2, srcB);
        if (hasAlpha) source.ExtractChannelNormalized(3, srcA);
        else Array.Fill(srcA, 1f);        // 源图没有有效透明度时，按不透明处理

        ct.ThrowIfCancellationRequested();

        // 阶段 2：整图光照压平（柔化阴影与高光）。
        if (opt.LightFlattenStrength > 0.001f)
        {
            // Edits srcR/srcG/srcB in place before the seam step; alpha is not passed here, only
            // to the seam step below.
            CameraCorrection.CorrectLocalBrightness(srcR, srcG, srcB, w, h, opt.LightFlattenStrength, opt.MakeSeamless, ct);
        }

        // 阶段 3：需要无缝时，对 RGB 与 Alpha 做边缘融合。
        if (opt.MakeSeamless)
        {
            CameraCorrection.MitigateOverlapWrapSeam(srcR, srcG, srcB, srcA, w, h, opt.SeamlessBlendWidth, ct);
        }

        // 阶段 4：基于处理后的 RGB 推导一张亮度图，后续高度、粗糙度、金属度都基于它。
        var lum = new float[count];
        double lumSum = 0;
        for (int i = 0; i < count; i++)
        {
            // BT.709 luma weights; they sum to 1, so a pure white pixel (1,1,1) gives L = 1.
            float L = 0.2126f * srcR[i] + 0.7152f * srcG[i] + 0.0722f * srcB[i];
            lum[i] = L;
            lumSum += L;
        }
        // Max(1, count) keeps a zero-pixel image from dividing by zero; meanLum is then 0.
        float meanLum = (float)(lumSum / Math.Max(1, count));

        // 阶段 5：轻度平滑的亮度，去掉单像素噪点。
        float[] smoothLum = CameraCorrection.BlurLowFrequency(lum, w, h, 1f, opt.MakeSeamless, ct);

        // 阶段 6：多尺度合成高度并归一到 0..1。
        float[] height = InferHeight(lum, smoothLum, meanLum, w, h, opt, ct);

        // 阶段 7：高度图 → 切线空间法线图与坡度。
        var (nx, ny, nz, slope) = InferNormal(height, w, h, opt, ct);

        // 阶段 8：从高度算 AO。
        float[] ao = InferAmbientOcclusion(height, w, h, opt, ct);

        // 阶段 9：结合亮度细节与坡度得出粗糙度。
        float[] roughness = InferRoughness(lum, smoothLum, slope, w, h, opt, ct);

        // 阶段 10：按所选模式生成金属度。
        float[] metallic = InferMetallic(lum, opt, ct);

        return new SingleImagePbrMapSet(
            width: w,
            height: h,
            hasAlpha: hasAlpha,
            isSeamless: opt.MakeSeamless,
            defaultNormalConvention: opt.NormalConvention,
            baseR: srcR,
            baseG: srcG,
            baseB: srcB,
            alpha: srcA,
            height16: height,
            normalX: nx,
            normalYOpenGL: ny,
            normalZ: nz,
            ao: ao,
            roughness: roughness,
            metallic: metallic);
    }
}
