/*
 * Plans and runs a batch of texture resizes and format conversions. BuildPlan walks the sources
 * once, choosing a target format and shrunk size for each, deciding skips, reserving output paths
 * and estimating output bytes. ExecuteAsync rebuilds that plan and feeds each item's decisions to
 * ImageService.RunBatchAsync through callbacks looked up by source path. RenderPreview repeats the
 * same format and size choices against a preview buffer, measuring the encoded size exactly when
 * that is affordable and otherwise extrapolating from the preview. The private estimators give
 * heuristic byte counts, which can be blended with calibrated bytes-per-pixel figures.
 */
namespace BraroLio.Core.Imaging;

/// <summary>
/// 批量贴图优化：缩放与格式转换。
/// </summary>
public static class TextureBatchProcessor
{
    /// <summary>
    /// Produces one TextureItemPlan per source, in input order, plus batch counters and totals. The
    /// optional calibration map only affects the byte estimates of items that are not skipped.
    /// </summary>
    public static TextureBatchPlan BuildPlan(
        IReadOnlyList<TextureSourceInfo> sources,
        TextureBatchOptions options,
        IReadOnlyDictionary<ImageFileFormat, double>? calibratedBytesPerPixel = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);

        // A common parent folder is only computed when new files go to an output directory with
        // the folder structure preserved. In every other case it stays null, so the output path
        // helper receives no root.
        var commonRoot = options.OutputMode == ToolOutputMode.SaveAsNewFile
            && !string.IsNullOrWhiteSpace(options.OutputDirectory)
            && options.PreserveFolderStructure
            ? TextureConversionSupport.GetCommonParentDirectory(sources.Select(static s => s.FilePath))
            : null;

        // This set is shared across the whole loop and handed to each ResolveOutputPath call, so
        // the helper can see the outputs already chosen by earlier items.
        var reservedOutputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<TextureItemPlan>(sources.Count);
        var backupPaths = new List<string>();
        // Case-insensitive de-duplication, so a file listed twice yields a single backup entry.
        var seenBackup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var processible = 0;
        var skippedCount = 0;
        var resizeCount = 0;
        var convertCount = 0;
        var alphaDropCount = 0;
        long totalActual = 0;
        long totalPlanned = 0;

        foreach (var source in sources)
        {
            var meta = source.Metadata;
            // When the metadata format is Unknown, the format is guessed from the file extension
            // instead.
            var sourceFormat = meta.Format == ImageFileFormat.Unknown
                ? ImageFormatHelper.FromExtension(source.FilePath)
                : meta.Format;

            // Overwrite mode forces KeepOriginal, so the file written back keeps its own format
            // whatever TargetFormat says.
            var outputPolicy = options.OutputMode == ToolOutputMode.OverwriteOriginalWithBackup
                ? TextureTargetFormat.KeepOriginal
                : options.TargetFormat;

            var targetFormat = ResolveOutputFormat(sourceFormat, outputPolicy);
            var shrink = PowerOfTwoHelper.CalculateShrinkDimensions(
                meta.Width, meta.Height, options.MaxEdge, options.SnapToPowerOfTwo, options.KeepAspectRatio);

            var willResize = shrink.Width != meta.Width || shrink.Height != meta.Height;
            var willConvert = targetFormat != sourceFormat;
            // Alpha is lost only when the source has alpha and the resolved target format cannot
            // store it.
            var willAlphaDrop = meta.HasAlpha && !ImageFormatHelper.SupportsAlpha(targetFormat);
            // Depth is lost for sources above 8 bits per channel when 16-bit preservation is off
            // or the target cannot write 16-bit.
            var willDepthDrop = meta.BitsPerChannel > 8 &&
                (!options.Preserve16Bit || !ImageFormatHelper.Supports16BitOutput(targetFormat));

            // Skipping needs SkipUnchanged plus no resize, conversion or depth loss, and a non-JPG
            // target, so a JPG kept as JPG is still re-encoded. Alpha loss on its own does not
            // block a skip.
            var skip = options.SkipUnchanged &&
                !willResize &&
                !willConvert &&
                !willDepthDrop &&
                targetFormat != ImageFileFormat.Jpg;

            var skipReason = skip ? "尺寸与格式均无变化" : null;
            // A skipped item keeps its own path as output and reserves nothing in the shared set.
            var outputPath = skip
                ? source.FilePath
                : ResolveOutputPath(source.FilePath, options, targetFormat, commonRoot, reservedOutputs);

            // A skipped item's planned size equals its current size, so it leaves the saving
            // between the two totals unchanged.
            var plannedBytes = skip
                ? meta.FileSizeBytes
                : EstimateOutputBytes(meta, sourceFormat, targetFormat, shrink.Width, shrink.Height, options, calibratedBytesPerPixel);

            if (skip)
            {
                skippedCount++;
            }
            else
            {
                processible++;
                if (willResize)
                {
                    resizeCount++;
                }

                if (willConvert)
                {
                    convertCount++;
                }

                if (willAlphaDrop)
                {
                    alphaDropCount++;
                }

                // Backups are listed only for processed items in overwrite mode whose output file
                // already exists, each path once.
                if (options.OutputMode == ToolOutputMode.OverwriteOriginalWithBackup &&
                    File.Exists(outputPath) &&
                    seenBackup.Add(outputPath))
                {
                    backupPaths.Add(outputPath);
                }
            }

            // Both totals include skipped items, so they compare the whole batch before and after.
            totalActual += meta.FileSizeBytes;
            totalPlanned += plannedBytes;

            items.Add(new TextureItemPlan(
                source.FilePath,
                outputPath,
                sourceFormat,
                targetFormat,
                meta.Width,
                meta.Height,
                shrink.Width,
                shrink.Height,
                meta.FileSizeBytes,
                plannedBytes,
                willResize,
                willConvert,
                willAlphaDrop,
                willDepthDrop,
                skip,
                skipReason));
        }

        return new TextureBatchPlan(
            items,
            sources.Count,
            processible,
            skippedCount,
            resizeCount,
            convertCount,
            alphaDropCount,
            totalActual,
            totalPlanned,
            backupPaths);
    }

    /// <summary>
    /// KeepOriginal with an Unknown source gives Png. Any policy not listed keeps a Png, Jpg, Tga
    /// or Bmp source as it is and otherwise falls back to Png; for example, a Tga source stays Tga.
    /// </summary>
    public static ImageFileFormat ResolveOutputFormat(
        ImageFileFormat sourceFormat,
        TextureTargetFormat targetFormat)
    {
        return targetFormat switch
        {
            TextureTargetFormat.KeepOriginal => sourceFormat == ImageFileFormat.Unknown
                ? ImageFileFormat.Png
                : sourceFormat,
            TextureTargetFormat.Png => ImageFileFormat.Png,
            TextureTargetFormat.Jpg => ImageFileFormat.Jpg,
            TextureTargetFormat.Tga => ImageFileFormat.Tga,
            TextureTargetFormat.Bmp => ImageFileFormat.Bmp,
            _ => sourceFormat is ImageFileFormat.Png or ImageFileFormat.Jpg or ImageFileFormat.Tga or ImageFileFormat.Bmp
                ? sourceFormat
                : ImageFileFormat.Png
        };
    }

    public static string ResolveOutputPath(
        string sourcePath,
        TextureBatchOptions options,
        ImageFileFormat targetFormat,
        string? commonSourceRoot = null,
        HashSet<string>? reservedOutputs = null)
    {
        // Delegates entirely to the shared helper, passing _opt as the default suffix.
        return TextureConversionSupport.GetOutputPath(
            sourcePath,
            options.OutputMode,
            options.OutputDirectory,
            options.FileNameSuffix,
            defaultSuffix: "_opt",
            options.PreserveFolderStructure,
            targetFormat,
            commonSourceRoot,
            reservedOutputs);
    }

    public static ImageSaveOptions BuildSaveOptions(TextureBatchOptions options, ImageFileFormat targetFormat)
    {
        // A White fill sets all three background channels to 255, and any other fill value gives
        // 0.
        var alpha = options.AlphaFill == TextureAlphaFillColor.White ? (byte)255 : (byte)0;
        return new ImageSaveOptions
        {
            Format = targetFormat,
            JpgQuality = Math.Clamp(options.JpgQuality, 1, 100),
            TgaUseRle = options.TgaUseRle,
            Preserve16Bit = options.Preserve16Bit,
            AlphaBackgroundR = alpha,
            AlphaBackgroundG = alpha,
            AlphaBackgroundB = alpha
        };
    }

    /// <summary>
    /// 基于预览缩略图推演目标尺寸处理结果（控制内存峰值）。
    /// </summary>
    public static TexturePreviewResult RenderPreview(
        ImageService imageService,
        ImageBuffer previewBase,
        TextureSourceInfo source,
        TextureBatchOptions options,
        bool measureExactBytesWhenReasonable = true,
        CancellationToken ct = default)
    {
        // Works on a preview buffer instead of the full image to keep peak memory down, reporting
        // the decoded result together with the output size at full target dimensions.
        ArgumentNullException.ThrowIfNull(imageService);
        ArgumentNullException.ThrowIfNull(previewBase);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        ct.ThrowIfCancellationRequested();

        var meta = source.Metadata;
        var sourceFormat = meta.Format == ImageFileFormat.Unknown
            ? ImageFormatHelper.FromExtension(source.FilePath)
            : meta.Format;

        var outputPolicy = options.OutputMode == ToolOutputMode.OverwriteOriginalWithBackup
            ? TextureTargetFormat.KeepOriginal
            : options.TargetFormat;

        var targetFormat = ResolveOutputFormat(sourceFormat, outputPolicy);
        var shrink = PowerOfTwoHelper.CalculateShrinkDimensions(
            meta.Width, meta.Height, options.MaxEdge, options.SnapToPowerOfTwo, options.KeepAspectRatio);

        // The shrink ratio of the full image is applied to the preview. For example, a 4096×4096
        // image shrunk to 1024 gives 0.25, so a 512×512 preview becomes 128×128. The result is
        // kept between 1 and the preview's own size, so the preview is never enlarged.
        var scaleX = (double)shrink.Width / meta.Width;
        var scaleY = (double)shrink.Height / meta.Height;
        var previewW = Math.Max(1, (int)Math.Round(previewBase.Width * scaleX));
        var previewH = Math.Max(1, (int)Math.Round(previewBase.Height * scaleY));
        previewW = Math.Min(previewBase.Width, previewW);
        previewH = Math.Min(previewBase.Height, previewH);

        // When no resize is needed the preview buffer itself is used, without making a copy.
        var working = previewW == previewBase.Width && previewH == previewBase.Height
            ? previewBase
            : imageService.Resize(previewBase, previewW, previewH, options.ResampleFilter);

        ct.ThrowIfCancellationRequested();

        var saveOptions = BuildSaveOptions(options, targetFormat);
        // Encoding and then decoding in the target format makes the returned image show what that
        // encoder keeps, such as JPG loss or dropped alpha.
        var encoded = imageService.EncodeToMemory(working, saveOptions);
        var decoded = imageService.DecodeFromMemory(encoded, targetFormat);

        ct.ThrowIfCancellationRequested();

        long outputBytes;
        var usedPreviewActualBytes = false;
        double? measuredFactor = null;

        // When the preview is already the full image and needs no further resize, the preview's
        // encoded length is the exact output size.
        if (previewBase.Width == meta.Width &&
            previewBase.Height == meta.Height &&
            working.Width == shrink.Width &&
            working.Height == shrink.Height)
        {
            outputBytes = encoded.Length;
            usedPreviewActualBytes = true;
            measuredFactor = (double)outputBytes / Math.Max(1L, (long)shrink.Width * shrink.Height);
        }
        else if (measureExactBytesWhenReasonable &&
            meta.Width <= 4096 &&
            meta.Height <= 4096 &&
            File.Exists(source.FilePath) &&
            ImageMemoryGuard.EstimateTextureExactPreviewPeakBytes(meta, shrink.Width, shrink.Height) <=
                ImageMemoryGuard.GetEffectivePeakLimitBytes(1073741824L))
        {
            // Exact measurement reloads the file and encodes it at the target size. It runs only
            // if allowed, both source sides are 4096 or less, the file exists, and the estimated
            // peak fits the effective limit derived from 1 GiB.
            try
            {
                var exactBase = imageService.Load(source.FilePath);
                ct.ThrowIfCancellationRequested();
                var exactResized = exactBase.Width == shrink.Width && exactBase.Height == shrink.Height
                    ? exactBase
                    : imageService.Resize(exactBase, shrink.Width, shrink.Height, options.ResampleFilter);
                ct.ThrowIfCancellationRequested();
                var exactEncoded = imageService.EncodeToMemory(exactResized, saveOptions);
                outputBytes = exactEncoded.Length;
                usedPreviewActualBytes = true;
                measuredFactor = (double)outputBytes / Math.Max(1L, (long)shrink.Width * shrink.Height);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown here so the general catch below does not swallow it.
                throw;
            }
            catch
            {
                // Any other failure falls back to the uncalibrated heuristic, leaving
                // measuredFactor null and usedPreviewActualBytes false.
                outputBytes = EstimateOutputBytes(meta, sourceFormat, targetFormat, shrink.Width, shrink.Height, options);
            }
        }
        else
        {
            // The preview's encoded bytes per pixel are scaled up to the target pixel count, with
            // a floor of 128. For example, 20,000 bytes at 128×128 (16,384 px) is about 1.22,
            // which gives 1,280,000 bytes at 1024×1024.
            var bytesPerPixel = (double)encoded.LongLength / Math.Max(1L, (long)working.Width * working.Height);
            measuredFactor = bytesPerPixel;
            outputBytes = Math.Max(128L, (long)Math.Round(bytesPerPixel * shrink.Width * shrink.Height));
        }

        return new TexturePreviewResult(
            decoded,
            shrink.Width,
            shrink.Height,
            targetFormat,
            outputBytes,
            usedPreviewActualBytes,
            measuredFactor);
    }

    /// <summary>
    /// Each path passes through the callbacks below in the order RunBatchAsync uses them; every
    /// lookup goes into the maps built here.
    /// </summary>
    public static Task<ImageBatchResult> ExecuteAsync(
        ImageService imageService,
        IReadOnlyList<TextureSourceInfo> sources,
        TextureBatchOptions options,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageService);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);

        // The plan is built without calibration, so its estimates are purely heuristic.
        var plan = BuildPlan(sources, options);
        var planBySource = new Dictionary<string, TextureItemPlan>(plan.Items.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan.Items)
        {
            // TryAdd keeps the first plan for each path, compared without case, so duplicate
            // sources share one plan.
            planBySource.TryAdd(item.SourcePath, item);
        }

        var metaBySource = new Dictionary<string, ImageMetadata>(sources.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            metaBySource.TryAdd(source.FilePath, source.Metadata);
        }

        // The full list, duplicates included, is passed on as the batch input.
        var paths = sources.Select(static s => s.FilePath).ToList();

        return imageService.RunBatchAsync(
            paths,
            toolId: "texture-batch",
            toolDisplayName: "贴图批量处理",
            outputMode: options.OutputMode,
            resolveOutputPath: sourcePath => planBySource[sourcePath].OutputPath,
            processItem: (buffer, sourcePath) =>
            {
                // A skipped item returns a null buffer together with its save options and skip
                // reason.
                var itemPlan = planBySource[sourcePath];
                if (itemPlan.WillSkip)
                {
                    return (null!, BuildSaveOptions(options, itemPlan.TargetFormat), itemPlan.SkipReason);
                }

                // The loaded buffer is resized only when its size differs from the planned target.
                var processed = buffer.Width == itemPlan.TargetWidth && buffer.Height == itemPlan.TargetHeight
                    ? buffer
                    : imageService.Resize(buffer, itemPlan.TargetWidth, itemPlan.TargetHeight, options.ResampleFilter);

                var save = BuildSaveOptions(options, itemPlan.TargetFormat);
                return (processed, save, null);
            },
            progress: progress,
            ct: ct,
            trySkipBeforeLoad: sourcePath =>
            {
                // Skipped items are reported before loading, with a default reason when the plan
                // has none.
                var itemPlan = planBySource[sourcePath];
                return itemPlan.WillSkip ? itemPlan.SkipReason ?? "无需处理" : null;
            },
            preflightBeforeLoad: sourcePath =>
            {
                var itemPlan = planBySource[sourcePath];
                ImageMetadata? meta;
                // Metadata from the source list is preferred; Inspect is used only for a path
                // missing from that map.
                var sourceMeta = metaBySource.TryGetValue(sourcePath, out meta) ? meta! : imageService.Inspect(sourcePath);
                // The estimated peak for this item is checked against the memory budget before
                // loading, tagged with the tool name and file name.
                ImageMemoryGuard.EnsureWithinBudget(
                    ImageMemoryGuard.EstimateTextureBatchPeakBytes(
                        sourceMeta,
                        itemPlan.TargetWidth,
                        itemPlan.TargetHeight,
                        itemPlan.WillResize),
                    "贴图批量处理",
                    Path.GetFileName(sourcePath));
            });
    }

    private static long EstimateOutputBytes(
        ImageMetadata meta,
        ImageFileFormat sourceFormat,
        ImageFileFormat targetFormat,
        int targetW,
        int targetH,
        TextureBatchOptions options,
        IReadOnlyDictionary<ImageFileFormat, double>? calibratedBytesPerPixel = null)
    {
        // Pixel counts are floored at 1 so the ratio never divides by zero.
        var srcPx = Math.Max(1.0, (double)meta.Width * meta.Height);
        var dstPx = Math.Max(1.0, (double)targetW * targetH);
        var ratio = dstPx / srcPx;
        // Four channels are assumed only when alpha survives into the target format.
        var channels = meta.HasAlpha && ImageFormatHelper.SupportsAlpha(targetFormat) ? 4 : 3;
        var depthFactor = meta.BitsPerChannel > 8 && options.Preserve16Bit && ImageFormatHelper.Supports16BitOutput(targetFormat) ? 2 : 1;
        var estimatedRaw = dstPx * channels;

        // BMP is raw size plus 54 header bytes; for example, 1024×1024 RGB gives 3,145,782. TGA
        // adds 44 and scales by 0.78 when RLE is on. Any format not listed is estimated like PNG.
        long estimated = targetFormat switch
        {
            ImageFileFormat.Bmp => (long)Math.Round(estimatedRaw) + 54L,
            ImageFileFormat.Tga => (long)Math.Round((estimatedRaw + 44.0) * (options.TgaUseRle ? 0.78 : 1.0)),
            ImageFileFormat.Jpg => EstimateJpgBytes(meta, sourceFormat, targetFormat, srcPx, dstPx, ratio, options.JpgQuality),
            ImageFileFormat.Png => EstimatePngBytes(meta, sourceFormat, desiredChannels: channels, depthFactor: depthFactor, options.Preserve16Bit, srcPx, dstPx),
            _ => EstimatePngBytes(meta, sourceFormat, desiredChannels: channels, depthFactor: depthFactor, options.Preserve16Bit, srcPx, dstPx)
        };

        // A positive calibrated value is blended 65/35 with the heuristic, with a floor of 256.
        // For example, 1,048,576 px at 1.0 and a heuristic of 2,000,000 give 1,381,574.
        if (calibratedBytesPerPixel is not null &&
            calibratedBytesPerPixel.TryGetValue(targetFormat, out var bpp) &&
            bpp > 0)
        {
            var calibrated = (long)Math.Round(dstPx * bpp);
            return Math.Max(256L, (long)Math.Round(calibrated * 0.65 + estimated * 0.35));
        }

        return estimated;
    }

    private static long EstimateJpgBytes(
        ImageMetadata meta,
        ImageFileFormat sourceFormat,
        ImageFileFormat targetFormat,
        double srcPx,
        double dstPx,
        double ratio,
        int jpgQuality)
    {
        // Quality is clamped to 1–100 before it enters either formula.
        var quality = Math.Clamp(jpgQuality, 1, 100);
        if (sourceFormat == ImageFileFormat.Jpg)
        {
            // For a JPG source, the existing file size is scaled by ratio^0.92 and by
            // (quality/85)^1.15, so quality 85 leaves the size factor at 1.
            var qualityFactor = Math.Pow(quality / 85.0, 1.15);
            return Math.Max(512L, (long)Math.Round(meta.FileSizeBytes * Math.Pow(ratio, 0.92) * qualityFactor));
        }

        // For other sources, the cost per target pixel grows from 0.08 at low quality to 1.33 at
        // quality 100, with a floor of 512 bytes.
        var bytesPerSourcePixel = 0.08 + 1.25 * Math.Pow(quality / 100.0, 2.2);
        return Math.Max(512L, (long)Math.Round(dstPx * bytesPerSourcePixel));
    }

    private static long EstimatePngBytes(
        ImageMetadata meta,
        ImageFileFormat sourceFormat,
        int desiredChannels,
        int depthFactor,
        bool preserve16Bit,
        double srcPx,
        double dstPx)
    {
        if (sourceFormat == ImageFileFormat.Png)
        {
            // For a PNG source, the current file size is scaled by the pixel ratio^0.9, and by a
            // further 0.52 when more than 8 bits per channel are reduced to 8.
            var depthAdjust = meta.BitsPerChannel > 8 && !preserve16Bit ? 0.52 : 1.0;
            return Math.Max(256L, (long)Math.Round(meta.FileSizeBytes * Math.Pow(dstPx / srcPx, 0.9) * depthAdjust));
        }

        // For other sources, raw bytes are multiplied by 0.82 for a JPG source or 0.58 otherwise,
        // with a floor of 256.
        var rawBytes = dstPx * desiredChannels * depthFactor;
        var compressionFactor = sourceFormat == ImageFileFormat.Jpg ? 0.82 : 0.58;
        return Math.Max(256L, (long)Math.Round(rawBytes * compressionFactor));
    }
}
