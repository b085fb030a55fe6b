/*
 * Plans and runs a batch that flips channel 1 of normal-map textures, and builds before/after
 * previews of that flip. BuildPlan works out each file's formats, output path and 16-bit or JPG
 * handling, and ExecuteAsync runs BuildPlan once and looks its items up by source path while
 * ImageService runs the batch. RenderPreview applies the same flip and the same save options to
 * one decoded image, and can swap both images for shaded renders from RenderLitBumpPreview.
 * InspectLooksLikeNormalMap samples pixel colours to warn when an image does not look like a
 * tangent-space normal map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraroLio.Core.Imaging
{
    /// <summary>
    /// Per-file plan: WillDowngrade16Bit is only true when Is16BitSource is true, and
    /// IsLossyJpgTarget is true exactly when TargetFormat is Jpg.
    /// </summary>
    public sealed record NormalItemPlan(
        string SourcePath,
        string OutputPath,
        ImageFileFormat SourceFormat,
        ImageFileFormat TargetFormat,
        bool Is16BitSource,
        bool WillDowngrade16Bit,
        bool IsLossyJpgTarget);

    /// <summary>
    /// Batch summary: TotalCount is the source count and so equals Items.Count, and
    /// FilesToOverwrite holds each existing output path once.
    /// </summary>
    public sealed record NormalFlipPlan(
        IReadOnlyList<NormalItemPlan> Items,
        int TotalCount,
        int SixteenBitPreservedCount,
        int Downgrade16BitCount,
        int LossyJpgCount,
        IReadOnlyList<string> FilesToOverwrite);

    /// <summary>
    /// When the lit preview is not requested, OriginalPreviewImage is the caller's own preview
    /// buffer and not a copy.
    /// </summary>
    public sealed record NormalPreviewResult(
        ImageBuffer OriginalPreviewImage,
        ImageBuffer FlippedPreviewImage,
        ImageFileFormat TargetFormat,
        bool LooksLikeNormalMap,
        string? HealthHint);

    /// <summary>
    /// Stateless helpers: all batch state lives in the locals of BuildPlan and ExecuteAsync.
    /// </summary>
    public static class NormalMapProcessor
    {
        public static NormalFlipPlan BuildPlan(
            IReadOnlyList<TextureSourceInfo> sources,
            NormalFlipOptions options)
        {
            ArgumentNullException.ThrowIfNull(sources);
            ArgumentNullException.ThrowIfNull(options);

            // The common parent directory is only needed when new files go to a chosen output
            // folder with the source tree kept below it; in every other mode null is passed on.
            var outputCommonRoot = options.OutputMode == ToolOutputMode.SaveAsNewFile &&
                                   !string.IsNullOrWhiteSpace(options.OutputDirectory) &&
                                   options.PreserveFolderStructure
                ? TextureConversionSupport.GetCommonParentDirectory(sources.Select(static x => x.FilePath))
                : null;
            // One set is shared by every GetOutputPath call in this batch and compared
            // case-insensitively, matching file-system path rules.
            var reservedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<NormalItemPlan>(sources.Count);
            var filesToOverwrite = new List<string>();
            var overwriteSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sixteenBitPreservedCount = 0;
            var downgrade16BitCount = 0;
            var lossyJpgCount = 0;

            foreach (var source in sources)
            {
                var metadata = source.Metadata;
                // Metadata with an Unknown format falls back to the file extension, so the target
                // format can still be resolved.
                var sourceFormat = metadata.Format == ImageFileFormat.Unknown
                    ? ImageFormatHelper.FromExtension(source.FilePath)
                    : metadata.Format;
                var targetFormat = TextureConversionSupport.ResolveOutputFormat(sourceFormat, options.TargetFormat);
                var is16BitSource = metadata.BitsPerChannel > 8;
                // A source above 8 bits per channel is downgraded if 16-bit output is turned off
                // or the target format cannot store it, e.g. a 16-bit source with Preserve16Bit
                // false counts in downgrade16BitCount whatever the target.
                var willDowngrade16Bit = is16BitSource &&
                                         (!options.Preserve16Bit || !ImageFormatHelper.Supports16BitOutput(targetFormat));
                if (is16BitSource)
                {
                    if (willDowngrade16Bit)
                    {
                        downgrade16BitCount++;
                    }
                    else
                    {
                        sixteenBitPreservedCount++;
                    }
                }

                var isLossyJpgTarget = targetFormat == ImageFileFormat.Jpg;
                if (isLossyJpgTarget)
                {
                    lossyJpgCount++;
                }

                // "_gl" is passed next to the user's suffix; outputCommonRoot and the shared
                // reserved set make each path depend on the files planned before it, so list order
                // matters.
                var outputPath = TextureConversionSupport.GetOutputPath(
                    source.FilePath,
                    options.OutputMode,
                    options.OutputDirectory,
                    options.FileNameSuffix,
                    "_gl",
                    options.PreserveFolderStructure,
                    targetFormat,
                    outputCommonRoot,
                    reservedOutputPaths);

                // Only overwrite mode reports files that already exist, and overwriteSeen stops
                // two sources that resolve to the same output from listing it twice.
                if (options.OutputMode == ToolOutputMode.OverwriteOriginalWithBackup &&
                    File.Exists(outputPath) &&
                    overwriteSeen.Add(outputPath))
                {
                    filesToOverwrite.Add(outputPath);
                }

                items.Add(new NormalItemPlan(
                    source.FilePath,
                    outputPath,
                    sourceFormat,
                    targetFormat,
                    is16BitSource,
                    willDowngrade16Bit,
                    isLossyJpgTarget));
            }

            return new NormalFlipPlan(
                items,
                sources.Count,
                sixteenBitPreservedCount,
                downgrade16BitCount,
                lossyJpgCount,
                filesToOverwrite);
        }

        public static ImageSaveOptions BuildSaveOptions(NormalFlipOptions options, ImageFileFormat targetFormat)
        {
            // Quality 95 and a background of all-zero components are fixed here; only RLE and
            // 16-bit preservation come from the user's options.
            return new ImageSaveOptions
            {
                Format = targetFormat,
                JpgQuality = 95,
                TgaUseRle = options.TgaUseRle,
                Preserve16Bit = options.Preserve16Bit,
                AlphaBackgroundR = 0,
                AlphaBackgroundG = 0,
                AlphaBackgroundB = 0
            };
        }

        public static (bool LooksLikeNormalMap, string? HealthHint) InspectLooksLikeNormalMap(ImageBuffer image)
        {
            ArgumentNullException.ThrowIfNull(image);

            // The steps give a grid of about 48 samples per axis: a 1024 x 1024 image uses step
            // 21, sampling x = 0, 21, …, 1008, so 49 x 49 = 2401 pixels; images under 48 pixels
            // wide use step 1 and sample every column.
            var stepX = Math.Max(1, image.Width / 48);
            var stepY = Math.Max(1, image.Height / 48);
            var sampleCount = 0;
            var bluePositiveCount = 0;
            var grayPatternCount = 0;
            var blueSum = 0d;
            for (var y = 0; y < image.Height; y += stepY)
            {
                for (var x = 0; x < image.Width; x += stepX)
                {
                    var (r, g, b, _) = image.GetPixelNormalized(x, y);
                    sampleCount++;
                    blueSum += b;
                    if (b > 0.50f)
                    {
                        bluePositiveCount++;
                    }

                    if (Math.Abs(r - g) < 0.04f && Math.Abs(g - b) < 0.04f)
                    {
                        grayPatternCount++;
                    }
                }
            }

            // A zero width or height takes no samples and is treated as a normal map, so no
            // warning is shown.
            if (sampleCount == 0)
            {
                return (true, null);
            }

            var avgBlue = blueSum / sampleCount;
            var bluePositiveRatio = bluePositiveCount / (double)sampleCount;
            var grayRatio = grayPatternCount / (double)sampleCount;
            // The gray test runs first: when over 85% of samples have near-equal channels and
            // average blue is under 0.85, the image is flagged as grayscale; a nearly white image
            // passes this test because its blue average is high.
            if (grayRatio > 0.85d && avgBlue < 0.85d)
            {
                return (false, "这张图看起来偏灰度（像是高度图或粗糙度贴图），不太像切线空间法线贴图；如果确认只需要翻转绿通道，仍可直接保存。");
            }

            // Otherwise the image is flagged when average blue or the share of samples with blue
            // above 0.5 is under 0.55, since tangent-space normals mostly point out of the
            // surface.
            if (avgBlue < 0.55d || bluePositiveRatio < 0.55d)
            {
                return (false, "这张图的蓝色分量偏低，看起来不像常见的切线空间法线贴图；如果确认只需要翻转绿通道，仍可直接保存。");
            }

            return (true, null);
        }

        /// <summary>
        /// 把法线贴图简单渲染成一张"有光照感"的灰度预览，方便对比翻绿通道前后的视觉差。
        /// 用固定方向光 + 漫反射 + 微弱高光（Blinn-Phong），属于纯视觉丰富，
        /// 不影响真正导出来的法线数据。
        /// </summary>
        public static ImageBuffer RenderLitBumpPreview(ImageBuffer normalImage)
        {
            ArgumentNullException.ThrowIfNull(normalImage);

            // 固定光照方向 (-0.25, 0.78, 0.57)，先归一化。
            var lightLength = MathF.Sqrt(0.9958f);
            var lightDirX = -0.25f / lightLength;
            var lightDirY = 0.78f / lightLength;
            var lightDirZ = 0.57f / lightLength;

            // 半程向量预先用视线 (0,0,1) 估算，避免每个像素都重新归一化半程向量。
            const float viewDirZ = 1f;
            // Light and view are both fixed, so the Blinn-Phong half vector is the same for every
            // pixel and is normalised once here.
            var halfX = lightDirX + 0f;
            var halfY = lightDirY + 0f;
            var halfZ = lightDirZ + viewDirZ;
            var halfMagnitude = MathF.Sqrt(halfX * halfX + halfY * halfY + halfZ * halfZ);
            var halfInvX = halfX / halfMagnitude;
            var halfInvY = halfY / halfMagnitude;
            var halfInvZ = halfZ / halfMagnitude;

            var width = normalImage.Width;
            var height = normalImage.Height;
            // The preview is always 8-bit, whatever the source bit depth; alpha is copied through
            // unchanged.
            var output = ImageBuffer.Create8Bit(width, height, normalImage.HasAlpha);

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var (rn, gn, bn, alpha) = normalImage.GetPixelNormalized(x, y);
                    // 法线分量从 [0,1] 还原到 [-1,1]。
                    var nx = rn * 2f - 1f;
                    var ny = gn * 2f - 1f;
                    var nz = bn * 2f - 1f;
                    var len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Near-zero vectors, such as a mid-gray (0.5, 0.5, 0.5) pixel, would divide by
                    // almost zero, so they are treated as the flat normal (0, 0, 1).
                    if (len > 1e-4f)
                    {
                        var invLen = 1f / len;
                        nx *= invLen;
                        ny *= invLen;
                        nz *= invLen;
                    }
                    else
                    {
                        nx = 0f;
                        ny = 0f;
                        nz = 1f;
                    }

                    var diffuse = MathF.Max(0f, nx * lightDirX + ny * lightDirY + nz * lightDirZ);
                    var specTerm = MathF.Max(0f, nx * halfInvX + ny * halfInvY + nz * halfInvZ);
                    var specular = MathF.Pow(specTerm, 24f) * 0.16f;
                    // For a flat normal (0.5, 0.5, 1.0) → (0, 0, 1): diffuse ≈ 0.571 and specular
                    // ≈ 0.886^24 × 0.16 ≈ 0.009, so gray ≈ 0.18 + 0.457 + 0.009 ≈ 0.646; the
                    // light's Y part is its largest, so flipping channel 1 changes which slopes
                    // face it.
                    var gray = Math.Clamp(0.18f + 0.80f * diffuse + specular, 0f, 1f);
                    output.SetPixelNormalized(x, y, gray, gray, gray, alpha);
                }
            }

            return output;
        }

        public static NormalPreviewResult RenderPreview(
            ImageService imageService,
            ImageBuffer previewBase,
            TextureSourceInfo source,
            NormalFlipOptions options,
            bool litBumpPreview = false,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(imageService);
            ArgumentNullException.ThrowIfNull(previewBase);
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(options);
            ct.ThrowIfCancellationRequested();

            var sourceFormat = source.Metadata.Format == ImageFileFormat.Unknown
                ? ImageFormatHelper.FromExtension(source.FilePath)
                : source.Metadata.Format;
            var targetFormat = TextureConversionSupport.ResolveOutputFormat(sourceFormat, options.TargetFormat);
            // Inspection runs on the unflipped image, so the hint describes the input and not the
            // result.
            var (looksLikeNormalMap, healthHint) = InspectLooksLikeNormalMap(previewBase);
            // The flip works on a clone, because previewBase is returned as the original preview
            // and must stay unchanged.
            var flipped = previewBase.Clone();
            flipped.FlipChannel(1);
            ct.ThrowIfCancellationRequested();

            // JPG targets are encoded and decoded again with the batch's save options, so the
            // preview shows the same quality-95 compression the saved file will have.
            if (targetFormat == ImageFileFormat.Jpg)
            {
                var previewSaveOptions = BuildSaveOptions(options, targetFormat);
                var encoded = imageService.EncodeToMemory(flipped, previewSaveOptions);
                flipped = imageService.DecodeFromMemory(encoded, targetFormat);
            }

            // Cancellation is checked between the costly stages, so a stopped preview skips any
            // rendering still left to do.
            ct.ThrowIfCancellationRequested();
            ImageBuffer originalPreview;
            ImageBuffer flippedPreview;
            if (litBumpPreview)
            {
                originalPreview = RenderLitBumpPreview(previewBase);
                ct.ThrowIfCancellationRequested();
                flippedPreview = RenderLitBumpPreview(flipped);
            }
            else
            {
                originalPreview = previewBase;
                flippedPreview = flipped;
            }
            return new NormalPreviewResult(
                originalPreview,
                flippedPreview,
                targetFormat,
                looksLikeNormalMap,
                healthHint);
        }

        public static Task<ImageBatchResult> ExecuteAsync(
            ImageService imageService,
            IReadOnlyList<TextureSourceInfo> sources,
            NormalFlipOptions options,
            IProgress<ImageBatchProgress>? progress = null,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(imageService);
            ArgumentNullException.ThrowIfNull(sources);
            ArgumentNullException.ThrowIfNull(options);

            // The plan is built again here from the same inputs, so output paths match the ones a
            // caller got from BuildPlan.
            var plan = BuildPlan(sources, options);
            var planBySource = new Dictionary<string, NormalItemPlan>(plan.Items.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var item in plan.Items)
            {
                // TryAdd keeps the first item for a source path that repeats, ignoring case, so
                // duplicate sources share one plan item and output path.
                planBySource.TryAdd(item.SourcePath, item);
            }
            var metaBySource = new Dictionary<string, ImageMetadata>(sources.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
            {
                metaBySource.TryAdd(source.FilePath, source.Metadata);
            }

            // The batch is driven by the source list in its original order, and every path in it
            // has an entry in both dictionaries.
            var itemPaths = sources.Select(static x => x.FilePath).ToList();

            return imageService.RunBatchAsync(
                itemPaths,
                "normal-flip",
                "法线贴图翻转",
                options.OutputMode,
                sourcePath => planBySource[sourcePath].OutputPath,
                (image, sourcePath) =>
                {
                    // The decoded image is flipped in place and handed back as the result; the
                    // target format comes from the plan, while the other save settings come from
                    // the options.
                    var item = planBySource[sourcePath];
                    image.FlipChannel(1);
                    var saveOptions = BuildSaveOptions(options, item.TargetFormat);
                    return (image, saveOptions, null);
                },
                progress,
                ct,
                null,
                sourcePath =>
                {
                    // Metadata known from the sources is reused; Inspect is only called for a path
                    // missing from that map, before the estimated peak memory of the flip is
                    // checked against the budget.
                    var perSourceMetadata = metaBySource.TryGetValue(sourcePath, out var meta) ? meta : imageService.Inspect(sourcePath);
                    ImageMemoryGuard.EnsureWithinBudget(ImageMemoryGuard.EstimateNormalFlipPeakBytes(perSourceMetadata), "法线贴图翻转", Path.GetFileName(sourcePath));
                });
        }
    }
}
