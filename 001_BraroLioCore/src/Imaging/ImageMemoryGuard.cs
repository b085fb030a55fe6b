namespace BraroLio.Core.Imaging;

/// <summary>
/// 图片工具的内存预算：在解码整图之前，按文件头信息估算一次处理的峰值内存，超出上限就拒绝，
/// 避免大图把进程内存撑爆。估算只计大块缓冲（像素缓冲与浮点平面），不计小对象。
/// </summary>
public static class ImageMemoryGuard
{
    /// <summary>调用方没有给上限时使用的峰值上限：2 GiB。</summary>
    public const long DefaultPeakLimitBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// 实际使用的上限：limitBytes（非正数时取默认值）与本进程可用内存中的较小者。
    /// </summary>
    public static long GetEffectivePeakLimitBytes(long limitBytes = DefaultPeakLimitBytes)
    {
        long limit = limitBytes > 0 ? limitBytes : DefaultPeakLimitBytes;
        long available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return available > 0 ? Math.Min(limit, available) : limit;
    }

    public static void EnsureWithinBudget(long estimatedPeakBytes, string operationName, string? detail = null, long? limitBytes = null)
    {
        long limit = GetEffectivePeakLimitBytes(limitBytes ?? DefaultPeakLimitBytes);
        if (estimatedPeakBytes <= limit) return;
        string subject = string.IsNullOrEmpty(detail) ? operationName : $"{operationName}（{detail}）";
        throw new InvalidOperationException(
            $"{subject}预计需要约 {ToMiB(estimatedPeakBytes)} MB 内存，超过当前允许的 {ToMiB(limit)} MB。请先缩小图片尺寸或分批处理。");
    }

    public static long EstimateNormalFlipPeakBytes(ImageMetadata source)
        // 解码缓冲 + 编码时的一份拷贝。
        => 2 * BufferBytes(source);

    public static long EstimateTextureBatchPeakBytes(ImageMetadata source, int targetWidth, int targetHeight, bool willResize)
        => 2 * BufferBytes(source) + (willResize ? BufferBytes(targetWidth, targetHeight, source.BitsPerChannel > 8) : 0);

    public static long EstimateTextureExactPreviewPeakBytes(ImageMetadata source, int targetWidth, int targetHeight)
        // 整图 + 缩放结果 + 编码输出。
        => BufferBytes(source) + 2 * BufferBytes(targetWidth, targetHeight, source.BitsPerChannel > 8);

    public static long EstimatePbrConvertPeakBytes(ImageMetadata source, bool sixteenBitOutput)
        // 源缓冲 + 目标缓冲 + 源与目标各 4 个浮点平面。
        => BufferBytes(source) + BufferBytes(source.Width, source.Height, sixteenBitOutput) + 8 * FloatPlaneBytes(source.Width, source.Height);

    public static long EstimatePbrSplitPeakBytes(ImageMetadata source, bool sixteenBitOutput)
        => BufferBytes(source) + BufferBytes(source.Width, source.Height, sixteenBitOutput) + FloatPlaneBytes(source.Width, source.Height);

    public static long EstimatePbrPackPeakBytes(int targetWidth, int targetHeight, bool sixteenBitOutput, IReadOnlyList<ImageMetadata> sources)
    {
        // 每张源图解码后缩放到目标尺寸；输出缓冲 + 一个浮点通道暂存。
        long total = BufferBytes(targetWidth, targetHeight, sixteenBitOutput) + FloatPlaneBytes(targetWidth, targetHeight);
        foreach (var source in sources)
            total += BufferBytes(source) + BufferBytes(targetWidth, targetHeight, source.BitsPerChannel > 8);
        return total;
    }

    public static long EstimateSingleImagePbrPeakBytes(ImageMetadata source)
        // 源缓冲 + 约 16 个浮点平面（RGBA、亮度、高度、法线 XYZ、AO、粗糙度、金属度与平滑中间结果）+ 一张输出缓冲。
        => BufferBytes(source) + 16 * FloatPlaneBytes(source.Width, source.Height) + BufferBytes(source.Width, source.Height, source.BitsPerChannel > 8);

    public static long EstimateIconGeneratorPeakBytes(ImageMetadata source, ImageMetadata? androidBackground)
    {
        // 源与其 8 位拷贝；最大输出 1024×1024 的前景、背景、合成与遮罩缓冲。
        long total = 2 * BufferBytes(source) + 4 * BufferBytes(1024, 1024, false);
        if (androidBackground is not null) total += 2 * BufferBytes(androidBackground);
        return total;
    }

    public static long EstimateSteamStoreAssetsPeakBytes(ImageMetadata source, ImageMetadata? verticalSource, ImageMetadata? logo)
    {
        // 每张源图及其 8 位拷贝；最大成品 3840×1240 的缩放、背景与合成缓冲。
        long total = 2 * BufferBytes(source) + 3 * BufferBytes(3840, 1240, false);
        if (verticalSource is not null) total += 2 * BufferBytes(verticalSource);
        if (logo is not null) total += 2 * BufferBytes(logo);
        return total;
    }

    private static long BufferBytes(ImageMetadata meta) => BufferBytes(meta.Width, meta.Height, meta.BitsPerChannel > 8);

    /// <summary>ImageBuffer 总是 4 通道：8 位每像素 4 字节，16 位 8 字节。</summary>
    private static long BufferBytes(int width, int height, bool sixteenBit) => (long)width * height * (sixteenBit ? 8 : 4);

    private static long FloatPlaneBytes(int width, int height) => (long)width * height * sizeof(float);

    private static long ToMiB(long bytes) => (bytes + 1024 * 1024 - 1) / (1024 * 1024);
}
