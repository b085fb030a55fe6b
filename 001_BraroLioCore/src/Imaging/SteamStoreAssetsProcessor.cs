/*
 * Turns one key-art image (plus an optional vertical source and an optional transparent logo) into
 * a set of fixed-size Steam store and library images written under one package folder. BuildPlan
 * chooses the output root and a path and format for each selected slot. GenerateAsync then runs
 * the work off the calling thread: it loads and normalises the sources to 8-bit once, renders each
 * planned slot through RenderTarget, and saves it. RenderPreview uses the same RenderTarget path
 * at a small size and draws safe-zone guides on top. The static spec table drives slot order,
 * sizes, folders, file stems and any forced format. The only instance state is the injected
 * ImageService.
 */
using System.Text.Json;
using BraroLio.Core.Services;

namespace BraroLio.Core.Imaging;

/// <summary>A 类工具：游戏主视觉图 → Steam 商店/游戏库说明资料包（含远景背景等）。</summary>
public sealed class SteamStoreAssetsProcessor
{
    public const string ToolId = "steam-store-assets";

    /// <summary>
    /// Slot catalogue in output order: BuildPlan walks this array, not the caller's selection, so
    /// files are always planned in this order. The only format-typed argument (null or a format)
    /// becomes the spec's forced format: it pins Library Hero and Library Logo to PNG and App Icon
    /// to JPG. Every other slot follows the user's capsule format choice.
    /// </summary>
    public static readonly IReadOnlyList<SteamAssetSpec> AllSpecs = new SteamAssetSpec[]
    {
        new(SteamAssetSlot.HeaderCapsule, "商店头图 (Header)", "头图 920×430", "Store", "header_capsule_920x430",
            920, 430, false, SteamAssetGroup.Store, true, null, true, true, false,
            "商店页资产 → 顶部头图 (Header Capsule)", "商店详情页右上角封面、推荐列表与每日特惠位。", "尽量放游戏主角与清晰游戏标题，避免把关键文字贴到边缘。"),
        new(SteamAssetSlot.MainCapsule, "主宣传图 (Main)", "主图 1232×706", "Store", "main_capsule_1232x706",
            1232, 706, false, SteamAssetGroup.Store, true, null, true, true, false,
            "商店页资产 → 主胶囊 (Main Capsule)", "Steam 首页大轮播图、焦点推荐位与愿望单通知邮件。", "严禁出现评分、获奖勋章、折扣价或「立即添加愿望单」等营销字样。"),
        new(SteamAssetSlot.SmallCapsule, "搜索列表小图 (Small)", "小图 462×174", "Store", "small_capsule_462x174",
            462, 174, false, SteamAssetGroup.Store, true, null, true, true, false,
            "商店页资产 → 小胶囊 (Small Capsule)", "搜索下拉列表、热销榜与新品榜条目。", "Steam 会自动把它缩到 120×45 极小条，注意检查标题字号是否够大。"),
        new(SteamAssetSlot.VerticalCapsule, "商店竖图 (Vertical)", "竖图 748×896", "Store", "vertical_capsule_748x896",
            748, 896, false, SteamAssetGroup.Store, true, null, true, true, true,
            "商店页资产 → 垂直胶囊 (Vertical Capsule)", "季节特卖会场、首页分类推荐与竖版专题展位。", "如果横图裁成竖图切掉了主角两边，可在第 1 步补充竖版原图，或改用模糊背景留全图。"),
        new(SteamAssetSlot.LibraryCapsule, "游戏库封面 (Library Capsule)", "库封面 600×900", "Library", "library_capsule_600x900",
            600, 900, false, SteamAssetGroup.Library, true, null, true, true, true,
            "游戏库资产 → 库封面 (Library Capsule)", "玩家 Steam 客户端游戏库书架上的竖版封面图（2:3 盒装比例）。", "Steam 游戏库最重要的一张竖图；务必让标题与主体都在中间安全区内。"),
        new(SteamAssetSlot.LibraryHero, "游戏库顶部背景 (Library Hero)", "库背景 3840×1240", "Library", "library_hero_3840x1240",
            3840, 1240, false, SteamAssetGroup.Library, true, ImageFileFormat.Png, true, false, false,
            "游戏库资产 → 库背景大图 (Library Hero · PNG)", "玩家点进游戏库详情页时顶部超宽横幅背景（官方要求 PNG 格式）。", "官方建议纯场景画面、不要自带标题文字；左下角会被透明 Logo 遮挡，左右边缘在窄屏会被裁掉。"),
        new(SteamAssetSlot.LibraryHeader, "最近游玩横幅 (Library Header)", "库横幅 920×430", "Library", "library_header_920x430",
            920, 430, false, SteamAssetGroup.Library, true, null, true, true, false,
            "游戏库资产 → 库顶部图 (Library Header)", "客户端首页「最近玩过」大横幅与动态分享卡片。", "若不单独上传会自动借用商店头图；单独导出方便以后针对客户端做微调。"),
        new(SteamAssetSlot.LibraryLogo, "游戏库透明标题 (Library Logo)", "库 Logo ≤1280×720", "Library", "library_logo_1280x720",
            1280, 720, true, SteamAssetGroup.Library, false, ImageFileFormat.Png, false, false, false,
            "游戏库资产 → 透明标题 (Library Logo · PNG)", "自动叠放在 3840×1240 库背景上的透明底游戏标题。", "必须使用透明背景 PNG，自动裁剪周边多余透明留白并等比贴合 1280×720 上限。"),
        new(SteamAssetSlot.AppIcon, "社区小图标 (App Icon)", "社区图标 184×184", "Community", "app_icon_184x184",
            184, 184, false, SteamAssetGroup.Community, true, ImageFileFormat.Jpg, true, false, false,
            "基本/社区资产 → 应用图标 (App Icon · JPG)", "Steam 社区中心头像、好友动态、客户端列表方形图标（官方要求 JPG）。", "尺寸较小，建议聚焦角色头像或简洁标识，不要放密集小字。"),
        new(SteamAssetSlot.PageBackground, "商店页背景 (Page Background)", "商店背景 1438×810", "Store", "page_background_1438x810",
            1438, 810, false, SteamAssetGroup.Store, true, null, true, false, false,
            "商店页资产 → 页面背景 (Page Background)", "商店详情页正文两侧的氛围背景图。", "已默认适度压暗 35%，避免太亮抢走商店简介和截图的注意力；不要带文字。"),
        new(SteamAssetSlot.BundleHeader, "捆绑包头图 (Bundle Header)", "捆绑包 707×232", "Community", "bundle_header_707x232",
            707, 232, false, SteamAssetGroup.Community, false, null, true, true, false,
            "捆绑包设置 → 顶部横幅 (Bundle Header)", "只有卖多个游戏/原声带合集（Bundle）页面时才需要上传。", "平时只卖单款游戏可以不勾选。")
    };

    /// <summary>
    /// Built once from AllSpecs; ToDictionary throws during type initialisation if two specs share
    /// a slot, so each slot may appear only once in the table.
    /// </summary>
    private static readonly Dictionary<SteamAssetSlot, SteamAssetSpec> SpecBySlot = AllSpecs.ToDictionary(a => a.Slot);

    private readonly ImageService _images;

    public SteamStoreAssetsProcessor(ImageService images)
    {
        _images = images;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a slot value that has no entry in AllSpecs.
    /// </summary>
    public static SteamAssetSpec GetSpec(SteamAssetSlot slot) => SpecBySlot[slot];

    /// <summary>分析主视觉图横竖方向、分辨率与透明通道，给出对 Steam 素材裁切的提示。</summary>
    public SteamSourceInspection InspectSource(string sourceImagePath)
    {
        // Metadata supplies the real pixel size. The warnings below rely on it rather than on the
        // preview, which is loaded with a size argument of 256 and only used for transparency and
        // colour checks.
        var meta = _images.Inspect(sourceImagePath);
        var preview = _images.LoadPreview(sourceImagePath, 256);
        return InspectSourceBuffer(meta, preview);
    }

    /// <summary>基于已解码的预览位图做 Steam 素材方向/分辨率/透明度提示。</summary>
    public static SteamSourceInspection InspectSourceBuffer(ImageMetadata meta, ImageBuffer previewBuffer)
    {
        // A square image counts as not landscape, so 1024×1024 also gets the orientation warning.
        var landscape = meta.Width > meta.Height;
        var hasTransparentCorners = previewBuffer.HasTransparencyInCorners();
        var avg = previewBuffer.GetAverageColorIgnoringTransparency();

        var warnings = new List<string>();
        if (!landscape)
        {
            warnings.Add($"主视觉图目前不是横图（{meta.Width}×{meta.Height}），裁成宽横幅（920×430、3840×1240）时上下会切掉较多；建议用 16:9 横版高清图，或切换到「模糊背景留全图」。");
        }
        // Resolution warnings are exclusive: below 1232×706 on either side gives the
        // low-resolution text. Otherwise a width under 2560 gives the informational text. For
        // example, 1920×1080 gets the second message, while 3000×1700 gets neither.
        if (meta.Width < 1232 || meta.Height < 706)
        {
            warnings.Add($"当前分辨率偏低（{meta.Width}×{meta.Height}），生成主宣传图（1232×706）和库背景（3840×1240）时会放大变糊，建议用 1920×1080 或更大原图。");
        }
        else if (meta.Width < 2560)
        {
            warnings.Add("商店胶囊和库封面都会非常清晰；3840×1240 游戏库背景会按比例放大（Steam 客户端会对背景做柔和遮罩，一般可直接上架）。");
        }
        if (hasTransparentCorners)
        {
            warnings.Add("主视觉图带有透明背景：除「库透明标题」保留透明外，其余商店/库图都会用所选底色垫底，满足 Steam 不透明规定。");
        }

        return new SteamSourceInspection(meta, landscape, hasTransparentCorners, avg, warnings);
    }

    /// <summary>渲染某一张素材（与 <see cref="GenerateAsync"/> 使用同一套逻辑），供「上传向导」预览/导出单张成品图。</summary>
    public ImageBuffer RenderPreview(ImageBuffer sourceImage, ImageBuffer? verticalSourceImage, ImageBuffer? logoImage,
        SteamAssetSlot slot, SteamStoreAssetsOptions options, bool showSafeZoneGuide = true)
    {
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(options);

        var spec = GetSpec(slot);
        // Each buffer is reduced to 8-bit before rendering because the rendering helpers read and
        // write 4 bytes per pixel through GetBytes8.
        var src = sourceImage.Is16Bit ? sourceImage.To8Bit() : sourceImage;
        var vert = verticalSourceImage is null ? null : verticalSourceImage.Is16Bit ? verticalSourceImage.To8Bit() : verticalSourceImage;
        var logo = logoImage is null ? null : logoImage.Is16Bit ? logoImage.To8Bit() : logoImage;

        // The preview keeps the slot's aspect ratio with its longest side at 560. For a 920×430
        // slot the scale is 560/920 ≈ 0.609, giving 560×262. For the logo slot, the aspect comes
        // from the trimmed logo, or from the main image when no logo is given.
        var (pw, ph) = FitAspectWithinMaxSide(spec, logo ?? src, 560);
        var output = RenderTarget(src, vert, logo, spec, options, pw, ph);
        if (showSafeZoneGuide)
        {
            // The guide is painted into the returned buffer itself, so a preview rendered with the
            // guide must not be saved as a final asset.
            DrawSafeZoneGuide(output, spec);
        }
        return output;
    }

    public SteamAssetGenerationPlan BuildPlan(string sourceImagePath, SteamStoreAssetsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(sourceImagePath))
        {
            throw new ArgumentException("请先选择游戏主视觉图。", nameof(sourceImagePath));
        }

        var fullSource = Path.GetFullPath(sourceImagePath);
        // With no output directory set, the package folder goes next to the source image. If the
        // source path has no directory part, the current working directory is used.
        var parent = string.IsNullOrWhiteSpace(options.OutputDirectory)
            ? Path.GetDirectoryName(fullSource) ?? Environment.CurrentDirectory
            : Path.GetFullPath(options.OutputDirectory!);
        var folderBase = TextureIoUtilities.ToSafePathSegment(options.PackagePrefix, Path.GetFileNameWithoutExtension(fullSource), "GameName") + "_SteamAssets";
        // The folder name is the sanitised prefix or source name plus "_SteamAssets". The last
        // argument asks for a fresh unique folder only in CreateUniqueSubfolder mode; the other
        // conflict modes reuse the same folder.
        var targetRoot = TextureIoUtilities.BuildAvailableDirectory(parent, folderBase, options.ConflictMode == SteamExistingConflictMode.CreateUniqueSubfolder);

        // The vertical source only counts when the path is non-empty and the file exists at
        // planning time; a missing file silently falls back to the main image.
        var hasVertical = !string.IsNullOrWhiteSpace(options.VerticalSourceImagePath) && File.Exists(options.VerticalSourceImagePath);
        // A null selection becomes empty, which produces a plan with no files; GenerateAsync
        // rejects that plan.
        var selected = (options.SelectedSlots ?? Array.Empty<SteamAssetSlot>()).Distinct().ToHashSet();

        var planned = new List<SteamPlannedAsset>();
        foreach (var spec in AllSpecs)
        {
            if (!selected.Contains(spec.Slot))
            {
                continue;
            }

            // Example: a store capsule with CapsuleFormat Jpg gets a .jpg path, while Library Hero
            // stays .png whatever the choice.
            var effectiveFormat = ResolveEffectiveFormat(spec, options.CapsuleFormat);
            var extension = ImageFormatHelper.GetDefaultExtension(effectiveFormat);
            var relativePath = Path.Combine(spec.FolderName, spec.FileStem + extension);
            var fullPath = Path.Combine(targetRoot, relativePath);
            planned.Add(new SteamPlannedAsset(
                spec,
                relativePath,
                fullPath,
                effectiveFormat,
                UsesVerticalSource: spec.PrefersVerticalSource && hasVertical,
                AlreadyExists: File.Exists(fullPath)));
        }

        // The count of files already on disk lets the caller warn before overwriting. It is a
        // snapshot taken at planning time and is not rechecked during generation.
        var existing = planned.Count(p => p.AlreadyExists);
        return new SteamAssetGenerationPlan(targetRoot, planned, existing);
    }

    /// <summary>按计划生成并保存。</summary>
    public async Task<SteamAssetGenerationResult> GenerateAsync(
        string sourceImagePath,
        SteamStoreAssetsOptions options,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The plan is rebuilt here, so a plan a caller built earlier is not reused; the folder and
        // existing-file checks reflect the file system at this moment.
        var plan = BuildPlan(sourceImagePath, options);
        if (plan.Files.Count == 0)
        {
            throw new InvalidOperationException("请至少勾选一种要生成的 Steam 商店或游戏库尺寸。");
        }

        // All decoding, resizing and saving run on a thread-pool thread. The token passed to
        // Task.Run only prevents the start; once work has begun, cancellation is observed between
        // files inside ProcessAsync.
        return await Task.Run(() => ProcessAsync(sourceImagePath, options, plan, progress, ct), ct);
    }

    private SteamAssetGenerationResult ProcessAsync(
        string sourcePath,
        SteamStoreAssetsOptions options,
        SteamAssetGenerationPlan plan,
        IProgress<ImageBatchProgress>? progress,
        CancellationToken ct)
    {
        // Holds the native image limits scope for the whole batch; the using declaration releases
        // it when the method returns or throws.
        using var _ = NativeImageLimits.Scope();

        ct.ThrowIfCancellationRequested();

        // This repeats the planning-time existence checks. If a file disappeared after planning,
        // the slot falls back to the main image or renders without a logo.
        var needVertical = !string.IsNullOrWhiteSpace(options.VerticalSourceImagePath) && File.Exists(options.VerticalSourceImagePath);
        var needLogo = !string.IsNullOrWhiteSpace(options.LogoImagePath) && File.Exists(options.LogoImagePath);

        var sourceMeta = _images.Inspect(sourcePath);
        var verticalMeta = needVertical ? _images.Inspect(options.VerticalSourceImagePath!) : null;
        var logoMeta = needLogo ? _images.Inspect(options.LogoImagePath!) : null;
        // Only metadata has been read so far. The peak-memory estimate is checked before any full
        // decode, so an oversized set of inputs fails here rather than partway through loading.
        ImageMemoryGuard.EnsureWithinBudget(
            ImageMemoryGuard.EstimateSteamStoreAssetsPeakBytes(sourceMeta, verticalMeta, logoMeta),
            "Steam 商店图生成",
            Path.GetFileName(sourcePath));

        var sourceBuffer = _images.Load(sourcePath);
        var source8 = sourceBuffer.Is16Bit ? sourceBuffer.To8Bit() : sourceBuffer;

        ImageBuffer? vertical8 = null;
        if (needVertical)
        {
            var v = _images.Load(options.VerticalSourceImagePath!);
            vertical8 = v.Is16Bit ? v.To8Bit() : v;
        }

        ImageBuffer? logo8 = null;
        if (needLogo)
        {
            var l = _images.Load(options.LogoImagePath!);
            var l8 = l.Is16Bit ? l.To8Bit() : l;
            // The logo is trimmed once at load, so both the logo slot and the overlays work from
            // the tightest opaque bounds.
            logo8 = TrimTransparentBorder(l8);
        }

        ToolBackupService.ToolBackupSession? backup = null;
        if (options.ConflictMode == SteamExistingConflictMode.OverwriteWithBackup)
        {
            // A backup session is opened only in OverwriteWithBackup mode; SaveRendered copies
            // existing files into it before replacing them.
            backup = ToolBackupService.BeginSession(ToolId, "Steam 商店图");
        }

        var items = new List<SteamGeneratedAssetItem>(plan.Files.Count);
        // Keeps the reported total at least 1. Here the plan always has at least one file, because
        // GenerateAsync rejected empty plans.
        var total = Math.Max(1, plan.Files.Count);
        var completed = 0;
        var canceled = false;
        ToolBackupBatch? backupResult = null;

        try
        {
            foreach (var file in plan.Files)
            {
                // Cancellation is checked only between files. Files already saved stay on disk and
                // in the result, and the result is flagged as canceled instead of throwing.
                if (ct.IsCancellationRequested)
                {
                    canceled = true;
                    break;
                }

                // Progress is reported as each file starts, so the count includes the file
                // currently being rendered.
                completed++;
                progress?.Report(new ImageBatchProgress(completed, total, file.RelativePath));

                try
                {
                    if (file.Spec.Slot == SteamAssetSlot.LibraryLogo)
                    {
                        // The logo slot bypasses RenderTarget so it keeps its alpha and its own
                        // size. The trimmed logo, or else the untrimmed main image, is scaled to
                        // fit within 1280×720. A 2000×500 logo becomes 1280×320; a 400×200 one is
                        // enlarged to 1280×640.
                        var logoSrc = logo8 ?? source8;
                        var (w, h) = FitWithinMaxSide(logoSrc.Width, logoSrc.Height, file.Spec.Width, file.Spec.Height);
                        var rendered = _images.Resize(logoSrc, w, h, ImageResampleFilter.HighQuality);
                        rendered.HasAlpha = true;
                        var summary = $"{w}×{h} 透明 PNG";
                        var size = SaveRendered(rendered, file.FullPath, file.EffectiveFormat, options, backup);
                        items.Add(new SteamGeneratedAssetItem(file.Spec.Slot, file.Spec.DisplayName, file.RelativePath, file.FullPath, summary, size, BatchItemStatus.Succeeded));
                    }
                    else
                    {
                        // Every other slot is rendered at the exact spec size and returned opaque,
                        // which is why the summary reports either JPG or non-transparent PNG.
                        var rendered = RenderTarget(source8, vertical8, logo8, file.Spec, options, file.Spec.Width, file.Spec.Height);
                        var size = SaveRendered(rendered, file.FullPath, file.EffectiveFormat, options, backup);
                        var formatLabel = file.EffectiveFormat == ImageFileFormat.Jpg ? "JPG" : "24位无透明 PNG";
                        var summary = $"{file.Spec.Width}×{file.Spec.Height} {formatLabel}";
                        items.Add(new SteamGeneratedAssetItem(file.Spec.Slot, file.Spec.DisplayName, file.RelativePath, file.FullPath, summary, size, BatchItemStatus.Succeeded));
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one slot is recorded with size 0 and the exception message, and
                    // the loop moves on to the remaining slots.
                    items.Add(new SteamGeneratedAssetItem(file.Spec.Slot, file.Spec.DisplayName, file.RelativePath, file.FullPath, file.Spec.DimensionsText, 0, BatchItemStatus.Failed, ex.Message));
                }
            }
        }
        finally
        {
            // Commit runs in finally, so files backed up before a cancellation, or before an
            // exception that escapes the loop, are still recorded in the backup.
            backupResult = backup?.Commit();
        }

        return new SteamAssetGenerationResult(plan.TargetRootFolder, items, backupResult, canceled);
    }

    private long SaveRendered(ImageBuffer image, string fullPath, ImageFileFormat format, SteamStoreAssetsOptions options, ToolBackupService.ToolBackupSession? backupSession)
    {
        if (options.ConflictMode == SteamExistingConflictMode.OverwriteWithBackup)
        {
            // The existing file is backed up before Save replaces it. In other conflict modes the
            // file is simply overwritten.
            backupSession?.BackupIfExists(fullPath);
        }

        var saveOptions = new ImageSaveOptions
        {
            Format = format,
            JpgQuality = Math.Clamp(options.JpgQuality, 70, 100),
            Preserve16Bit = false,
            AlphaBackgroundR = options.BackgroundColor.R,
            AlphaBackgroundG = options.BackgroundColor.G,
            AlphaBackgroundB = options.BackgroundColor.B
        };
        _images.Save(image, fullPath, saveOptions);
        // The size is read back from disk after saving, so it reflects the encoded file, not the
        // buffer.
        return new FileInfo(fullPath).Length;
    }

    private ImageBuffer RenderTarget(
        ImageBuffer source,
        ImageBuffer? vertical8,
        ImageBuffer? logo8,
        SteamAssetSpec spec,
        SteamStoreAssetsOptions options,
        int targetW,
        int targetH)
    {
        // Same logo handling as the batch path, but it trims again because preview callers pass
        // logos that were never trimmed.
        if (spec.Slot == SteamAssetSlot.LibraryLogo)
        {
            var trimmed = TrimTransparentBorder(logo8 ?? source);
            var (lw, lh) = FitWithinMaxSide(trimmed.Width, trimmed.Height, targetW, targetH);
            var result = _images.Resize(trimmed, lw, lh, ImageResampleFilter.HighQuality);
            result.HasAlpha = true;
            return result;
        }

        // The vertical source is used only by slots that prefer it. Landscape slots always use the
        // main image even when a vertical image is loaded.
        var chosen = spec.PrefersVerticalSource && vertical8 is not null ? vertical8 : source;
        // Focus values are clamped to -1..1: -1 keeps the left or top edge of the crop, 0 centres
        // it, and 1 keeps the right or bottom edge.
        var focusX = Math.Clamp(options.FocusX, -1, 1);
        var focusY = Math.Clamp(options.FocusY, -1, 1);

        var output = options.CropMode == SteamCropMode.BlurBackdropFit
            ? BuildBlurBackdropFit(chosen, targetW, targetH, focusX, focusY, options.BackdropDarkenPercent, options.BackgroundColor)
            : SmartCropFill(chosen, targetW, targetH, focusX, focusY, options.BackgroundColor);

        // Only the page-background slot gets this extra darkening. It is applied after cropping or
        // backdrop building, so in blur mode the backdrop can end up darkened twice.
        if (spec.Slot == SteamAssetSlot.PageBackground && options.PageBackgroundDarkenPercent > 0)
        {
            DarkenBackground(output, options.PageBackgroundDarkenPercent);
        }

        // The overlay requires the option to be on, the slot to allow it and a logo to be present.
        // The logo is trimmed again here because preview logos arrive untrimmed.
        if (options.OverlayLogoOnCapsules && spec.AllowsLogoOverlay && logo8 is not null)
        {
            var logo = TrimTransparentBorder(logo8);
            OverlayLogo(output, logo, options.LogoScalePercent, options.LogoPosition);
        }

        // Marks the result opaque. Both crop modes already wrote alpha 255, and this flag keeps
        // the saver from writing an alpha channel.
        output.HasAlpha = false;
        return output;
    }

    /// <summary>模糊背景留全图：裁切小图做模糊（可压暗）后放大垫底，再把完整原图按比例居中贴上。</summary>
    private ImageBuffer BuildBlurBackdropFit(ImageBuffer source, int targetW, int targetH, double focusX, double focusY, int backdropDarkenPercent, RgbColor backgroundColor)
    {
        // 背景层在长边不超过 220px 的小图上模糊，再双线性放大到目标尺寸（背景无需 Lanczos）。
        var backScale = Math.Min(1.0, 220.0 / Math.Max(targetW, targetH));
        // The backdrop is worked at most 220 px on its longer side and at least 16 px per side.
        // For 3840×1240 the scale is 220/3840, giving 220×71 and a blur radius of 71/14 = 5. For
        // 184×184 the scale caps at 1, giving 184×184 and a radius of 13.
        var backW = Math.Max(16, (int)Math.Round(targetW * backScale));
        var backH = Math.Max(16, (int)Math.Round(targetH * backScale));
        // The backdrop is a normal fill crop of the same source, already flattened onto the
        // background colour, so the blur below never sees transparency.
        var back = SmartCropFill(source, backW, backH, focusX, focusY, backgroundColor);
        var blurRadius = Math.Clamp(Math.Min(backW, backH) / 14, 3, 18);
        BoxBlurBgra(back, blurRadius);
        if (backdropDarkenPercent > 0)
        {
            DarkenBackground(back, backdropDarkenPercent);
        }

        var frame = _images.Resize(back, targetW, targetH, ImageResampleFilter.Bilinear);

        // The foreground fits inside the target without cropping. A 1920×1080 source into
        // 3840×1240 scales by min(2, 1.148), giving 2204×1240 placed at x offset 818, with blurred
        // bars filling both sides.
        var fitScale = Math.Min(targetW / (double)source.Width, targetH / (double)source.Height);
        var fitW = Math.Clamp((int)Math.Round(source.Width * fitScale), 1, targetW);
        var fitH = Math.Clamp((int)Math.Round(source.Height * fitScale), 1, targetH);
        var foreground = _images.Resize(source, fitW, fitH, ImageResampleFilter.HighQuality);

        // 按画幅比把完整原图贴在中央。
        var frameBytes = frame.GetBytes8();
        var fgBytes = foreground.GetReadOnlyBytes8();
        var offsetX = (targetW - fitW) / 2;
        var offsetY = (targetH - fitH) / 2;
        for (var y = 0; y < fitH; y++)
        {
            var ty = y + offsetY;
            for (var x = 0; x < fitW; x++)
            {
                var tx = x + offsetX;
                var fi = (y * fitW + x) * 4;
                var di = (ty * targetW + tx) * 4;
                // Opaque foregrounds are treated as alpha 1 throughout. With alpha, values of
                // 254–255 are copied straight, 0–1 leave the backdrop untouched, and anything
                // between is blended over the blurred backdrop.
                var sourceAlpha = foreground.HasAlpha ? fgBytes[fi + 3] / 255.0 : 1.0;
                // Alpha 极高时图片不透明，直接写入。
                if (sourceAlpha >= 0.996)
                {
                    frameBytes[di] = fgBytes[fi];
                    frameBytes[di + 1] = fgBytes[fi + 1];
                    frameBytes[di + 2] = fgBytes[fi + 2];
                    frameBytes[di + 3] = 255;
                }
                else if (sourceAlpha > 0.004)
                {
                    var inv = 1.0 - sourceAlpha;
                    frameBytes[di] = (byte)Math.Clamp((int)Math.Round(frameBytes[di] * inv + fgBytes[fi] * sourceAlpha), 0, 255);
                    frameBytes[di + 1] = (byte)Math.Clamp((int)Math.Round(frameBytes[di + 1] * inv + fgBytes[fi + 1] * sourceAlpha), 0, 255);
                    frameBytes[di + 2] = (byte)Math.Clamp((int)Math.Round(frameBytes[di + 2] * inv + fgBytes[fi + 2] * sourceAlpha), 0, 255);
                    frameBytes[di + 3] = 255;
                }
            }
        }

        frame.HasAlpha = false;
        return frame;
    }

    /// <summary>按目标比例缩放并从重要性中心裁切，避免整图压扁。</summary>
    private ImageBuffer SmartCropFill(ImageBuffer source, int targetW, int targetH, double focusX, double focusY, RgbColor backgroundColor)
    {
        var sourceWidth = source.Width;
        var sourceHeight = source.Height;
        var sourceAspect = sourceWidth / (double)sourceHeight;
        var targetAspect = targetW / (double)targetH;

        var cropX = 0;
        var cropY = 0;
        var cropW = sourceWidth;
        var cropH = sourceHeight;

        if (sourceAspect > targetAspect)
        {
            // The source is wider than the target, so full height is kept and the width is cut.
            // For 1920×1080 into 748×896, cropW = round(1080×748/896) = 902 and maxX = 1018; focus
            // 0 gives cropX = 509.
            cropW = Math.Clamp((int)Math.Round(sourceHeight * targetAspect), 1, sourceWidth);
            var maxX = sourceWidth - cropW;
            cropX = Math.Clamp((int)Math.Round(((focusX + 1) * 0.5) * maxX), 0, maxX);
        }
        else if (sourceAspect < targetAspect)
        {
            // The source is taller than the target, so full width is kept and the height is cut.
            // For 1920×1080 into 920×430, cropH = 897 and maxY = 183; focus 0 gives round(91.5) =
            // 92, -1 gives 0 and 1 gives 183.
            cropH = Math.Clamp((int)Math.Round(sourceWidth / targetAspect), 1, sourceHeight);
            var maxY = sourceHeight - cropH;
            cropY = Math.Clamp((int)Math.Round(((focusY + 1) * 0.5) * maxY), 0, maxY);
        }

        var cropped = CropFromSource(source, cropX, cropY, cropW, cropH);
        var resized = _images.Resize(cropped, targetW, targetH, ImageResampleFilter.HighQuality);
        // Flattening after the resize gives every fill-crop result opaque pixels over the chosen
        // background colour.
        return FlattenAlpha(resized, backgroundColor);
    }

    private void OverlayLogo(ImageBuffer target, ImageBuffer logo, int scalePercent, SteamLogoOverlayPosition position)
    {
        // The scale percent is clamped to 25–75 of the target width, and height is capped at 48%
        // of the target. At 50% on 920×430, a 1000×400 logo fits in 460×206, giving 460×184.
        // Centre places it at y 123; otherwise its bottom sits at round(430×0.88) = 378, so y =
        // 194.
        var overlayScale = Math.Clamp(scalePercent, 25, 75) / 100.0;
        var maxW = Math.Max(8, (int)Math.Round(target.Width * overlayScale));
        var maxH = Math.Max(8, (int)Math.Round(target.Height * 0.48));
        var fitScale = Math.Min(maxW / (double)logo.Width, maxH / (double)logo.Height);
        var lw = Math.Max(4, (int)Math.Round(logo.Width * fitScale));
        var lh = Math.Max(4, (int)Math.Round(logo.Height * fitScale));
        var resizedLogo = _images.Resize(logo, lw, lh, ImageResampleFilter.HighQuality);

        var targetBytes = target.GetBytes8();
        var logoBytes = resizedLogo.GetReadOnlyBytes8();
        var x0 = (target.Width - lw) / 2;
        var y0 = position == SteamLogoOverlayPosition.Center
            ? (target.Height - lh) / 2
            : Math.Clamp((int)Math.Round(target.Height * 0.88) - lh, 0, target.Height - lh);

        for (var y = 0; y < lh; y++)
        {
            var ty = y0 + y;
            // The unsigned casts reject negative and too-large coordinates in one comparison, so
            // logo pixels outside the target are skipped.
            if ((uint)ty >= (uint)target.Height)
            {
                continue;
            }

            for (var x = 0; x < lw; x++)
            {
                var tx = x0 + x;
                if ((uint)tx >= (uint)target.Width)
                {
                    continue;
                }

                var li = (y * lw + x) * 4;
                // The blend reads the logo's fourth byte as alpha, so fully transparent logo
                // pixels leave the target as it is. Blended pixels are forced to alpha 255 to keep
                // the capsule opaque.
                var a = logoBytes[li + 3];
                if (a == 0)
                {
                    continue;
                }

                var ti = (ty * target.Width + tx) * 4;
                var alpha = a / 255.0;
                var inv = 1.0 - alpha;

                targetBytes[ti] = (byte)Math.Clamp((int)Math.Round(targetBytes[ti] * inv + logoBytes[li] * alpha), 0, 255);
                targetBytes[ti + 1] = (byte)Math.Clamp((int)Math.Round(targetBytes[ti + 1] * inv + logoBytes[li + 1] * alpha), 0, 255);
                targetBytes[ti + 2] = (byte)Math.Clamp((int)Math.Round(targetBytes[ti + 2] * inv + logoBytes[li + 2] * alpha), 0, 255);
                targetBytes[ti + 3] = 255;
            }
        }
    }

    private static ImageBuffer CropFromSource(ImageBuffer source, int x, int y, int width, int height)
    {
        // A full-frame crop returns a clone, not the source itself, so callers may modify the
        // result without touching the shared source buffer.
        if (x == 0 && y == 0 && width == source.Width && height == source.Height)
        {
            return source.Clone();
        }

        var output = ImageBuffer.Create8Bit(width, height, source.HasAlpha, null);
        var src = source.GetReadOnlyBytes8();
        var dst = output.GetBytes8();
        var rowBytes = width * 4;
        var srcStride = source.Width * 4;

        for (var row = 0; row < height; row++)
        {
            // Copies whole rows of width×4 bytes. The caller must keep x+width and y+height within
            // the source, which SmartCropFill and TrimTransparentBorder do through their clamps.
            var sourceOffset = (y + row) * srcStride + x * 4;
            var destOffset = row * rowBytes;
            src.Slice(sourceOffset, rowBytes).CopyTo(dst.Slice(destOffset, rowBytes));
        }

        return output;
    }

    private static ImageBuffer FlattenAlpha(ImageBuffer source, RgbColor background)
    {
        var output = ImageBuffer.Create8Bit(source.Width, source.Height, hasAlpha: false);
        var src = source.GetReadOnlyBytes8();
        var dst = output.GetBytes8();

        // Without alpha, the bytes are copied and the fourth byte is forced to 255, so a
        // meaningless alpha byte cannot leak into later blends.
        if (!source.HasAlpha)
        {
            src.CopyTo(dst);
            for (var i = 3; i < dst.Length; i += 4)
            {
                dst[i] = 255;
            }

            return output;
        }

        for (var i = 0; i < src.Length; i += 4)
        {
            var alpha = src[i + 3];
            if (alpha == 255)
            {
                dst[i] = src[i];
                dst[i + 1] = src[i + 1];
                dst[i + 2] = src[i + 2];
            }
            else if (alpha == 0)
            {
                dst[i] = background.R;
                dst[i + 1] = background.G;
                dst[i + 2] = background.B;
            }
            else
            {
                // Integer blend with rounding. Source 200 at alpha 128 over background 0 gives
                // (25600 + 127) / 255 = 100.
                var inv = 255 - alpha;
                dst[i] = (byte)((src[i] * alpha + background.R * inv + 127) / 255);
                dst[i + 1] = (byte)((src[i + 1] * alpha + background.G * inv + 127) / 255);
                dst[i + 2] = (byte)((src[i + 2] * alpha + background.B * inv + 127) / 255);
            }

            dst[i + 3] = 255;
        }

        return output;
    }

    private static ImageBuffer TrimTransparentBorder(ImageBuffer source)
    {
        if (!source.HasAlpha)
        {
            return source;
        }

        var bytes = source.GetReadOnlyBytes8();
        var left = source.Width;
        var top = source.Height;
        var right = -1;
        var bottom = -1;

        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                // Pixels with alpha 6 or below count as empty, so faint halo or noise pixels do
                // not widen the trimmed bounds.
                if (bytes[(y * source.Width + x) * 4 + 3] <= 6)
                {
                    continue;
                }

                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }

        // If no pixel passes the threshold, the bounds never moved and the image is returned
        // untrimmed, so a fully transparent logo keeps its original size.
        if (right < left || bottom < top)
        {
            return source;
        }

        // A 2-pixel margin is kept around the opaque content, clamped to the image edges, so soft
        // antialiased edges are not cut off.
        left = Math.Max(0, left - 2);
        top = Math.Max(0, top - 2);
        right = Math.Min(source.Width - 1, right + 2);
        bottom = Math.Min(source.Height - 1, bottom + 2);

        return CropFromSource(source, left, top, right - left + 1, bottom - top + 1);
    }

    private static void BoxBlurBgra(ImageBuffer image, int radius)
    {
        // 盒式模糊重复三遍：先横向写入临时缓冲，再纵向写回原图。
        var width = image.Width;
        var height = image.Height;
        var data = image.GetBytes8();
        var temp = new byte[data.Length];

        // Three box passes together approximate a Gaussian blur. Near the edges the window shrinks
        // and count drops, so border pixels are averaged over fewer samples instead of dark
        // padding. Alpha is set to 255 in both directions.
        for (var pass = 0; pass < 3; pass++)
        {
            for (var y = 0; y < height; y++)
            {
                var rowBase = y * width;
                for (var x = 0; x < width; x++)
                {
                    var sum0 = 0;
                    var sum1 = 0;
                    var sum2 = 0;
                    var count = 0;
                    var from = Math.Max(0, x - radius);
                    var to = Math.Min(width - 1, x + radius);
                    for (var i = from; i <= to; i++)
                    {
                        var p = (rowBase + i) * 4;
                        sum0 += data[p];
                        sum1 += data[p + 1];
                        sum2 += data[p + 2];
                        count++;
                    }

                    var offset = (rowBase + x) * 4;
                    temp[offset] = (byte)(sum0 / count);
                    temp[offset + 1] = (byte)(sum1 / count);
                    temp[offset + 2] = (byte)(sum2 / count);
                    temp[offset + 3] = 255;
                }
            }

            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    var sum0 = 0;
                    var sum1 = 0;
                    var sum2 = 0;
                    var count = 0;
                    var from = Math.Max(0, y - radius);
                    var to = Math.Min(height - 1, y + radius);
                    for (var i = from; i <= to; i++)
                    {
                        var p = (i * width + x) * 4;
                        sum0 += temp[p];
                        sum1 += temp[p + 1];
                        sum2 += temp[p + 2];
                        count++;
                    }

                    var offset = (y * width + x) * 4;
                    data[offset] = (byte)(sum0 / count);
                    data[offset + 1] = (byte)(sum1 / count);
                    data[offset + 2] = (byte)(sum2 / count);
                    data[offset + 3] = 255;
                }
            }
        }
    }

    private static void DarkenBackground(ImageBuffer image, int darkenPercent)
    {
        // Darkening is capped at 85%, so brightness never falls below 15%. At 35% the factor is
        // 0.65, so a channel value of 200 becomes 130. Alpha bytes are left as they are.
        var factor = 1.0 - (Math.Clamp(darkenPercent, 0, 85) / 100.0);
        var data = image.GetBytes8();
        for (var offset = 0; offset < data.Length; offset += 4)
        {
            data[offset] = (byte)Math.Clamp((int)Math.Round(data[offset] * factor), 0, 255);
            data[offset + 1] = (byte)Math.Clamp((int)Math.Round(data[offset + 1] * factor), 0, 255);
            data[offset + 2] = (byte)Math.Clamp((int)Math.Round(data[offset + 2] * factor), 0, 255);
        }
    }

    private static void DrawSafeZoneGuide(ImageBuffer image, SteamAssetSpec spec)
    {
        var w = image.Width;
        var h = image.Height;
        var bytes = image.GetBytes8();

        // The logo slot only gets a frame 2 px inside the preview edge, showing the area its
        // transparent bounds occupy.
        if (spec.Slot == SteamAssetSlot.LibraryLogo)
        {
            DrawBorder(bytes, w, h, 2, 2, w - 3, h - 3, 56, 189, 248, 0.85, imageOnly: false);
            return;
        }

        if (spec.Slot == SteamAssetSlot.LibraryHero)
        {
            // For a 560×181 hero preview, the side margins are 90 px (16% of the width) and are
            // dimmed to 65%. A border marks the area inside those margins and 18 px from top and
            // bottom. A second box from 4–36% of the width and 42–88% of the height marks where
            // the library logo sits over the hero.
            var margin = (int)Math.Round(w * 0.16);
            var right = w - 1 - margin;
            var inMarginY = (int)Math.Round(h * 0.10);
            var bottom = h - 1 - inMarginY;

            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    if (x < margin || x > right)
                    {
                        var p = (y * w + x) * 4;
                        bytes[p] = (byte)(bytes[p] * 0.65);
                        bytes[p + 1] = (byte)(bytes[p + 1] * 0.65);
                        bytes[p + 2] = (byte)(bytes[p + 2] * 0.65);
                    }
                }
            }

            DrawBorder(bytes, w, h, margin, inMarginY, right, bottom, 34, 197, 94, 0.92, imageOnly: false);

            var logoLeft = (int)Math.Round(w * 0.04);
            var logoRight = (int)Math.Round(w * 0.36);
            var logoTop = (int)Math.Round(h * 0.42);
            var logoBottom = (int)Math.Round(h * 0.88);
            DrawBorder(bytes, w, h, logoLeft, logoTop, logoRight, logoBottom, 250, 204, 21, 0.9, imageOnly: false);
            return;
        }

        // Every other slot gets one border inset 7% of the width and 8% of the height, at least 6
        // px each. For a 560-wide preview that is 39 px.
        var margin2 = Math.Max(6, (int)Math.Round(w * 0.07));
        var inMargin2 = Math.Max(6, (int)Math.Round(h * 0.08));
        DrawBorder(bytes, w, h, margin2, inMargin2, w - 1 - margin2, h - 1 - inMargin2, 34, 197, 94, 0.9, imageOnly: false);
    }

    private static void DrawBorder(
        Span<byte> bytes,
        int width,
        int height,
        int left,
        int top,
        int right,
        int bottom,
        byte r,
        byte g,
        byte b,
        double alpha,
        bool imageOnly)
    {
        for (var y = Math.Max(0, top - 1); y <= Math.Min(height - 1, bottom + 1); y++)
        {
            for (var x = Math.Max(0, left - 1); x <= Math.Min(width - 1, right + 1); x++)
            {
                // Each edge is two pixels thick, inward from the given bounds. The outer loop
                // scans one pixel beyond the bounds, but those pixels never match either edge
                // test.
                var onHorizontalEdge = (y == top || y == top + 1 || y == bottom || y == bottom - 1) && x >= left && x <= right;
                var onVerticalEdge = (x == left || x == left + 1 || x == right || x == right - 1) && y >= top && y <= bottom;

                if (!onHorizontalEdge && !onVerticalEdge)
                {
                    continue;
                }

                // (x + y) / 6 alternating parity draws diagonal dashes about 6 pixels long, so the
                // guide stays readable over busy art.
                var dash = (x + y) / 6 % 2 == 0;
                if (!dash)
                {
                    continue;
                }

                var offset = (y * width + x) * 4;
                if (imageOnly && bytes[offset + 3] == 0)
                {
                    continue;
                }

                TextureIoUtilities.BlendPixel(bytes, offset, r, g, b, alpha);
                // Alpha is raised to at least 220 so the guide stays visible on transparent logo
                // previews.
                if (bytes[offset + 3] < 220)
                {
                    bytes[offset + 3] = 220;
                }
            }
        }
    }

    private static (int width, int height) FitWithinMaxSide(int width, int height, int maxWidth, int maxHeight)
    {
        // Scales up or down to the largest size that fits both limits. Max(1, …) avoids dividing
        // by zero, and each result is clamped to 1..max, so rounding can never exceed the slot
        // size.
        var scale = Math.Min(maxWidth / (double)Math.Max(1, width), maxHeight / (double)Math.Max(1, height));
        var w = Math.Clamp((int)Math.Round(width * scale), 1, maxWidth);
        var h = Math.Clamp((int)Math.Round(height * scale), 1, maxHeight);
        return (w, h);
    }

    private static (int width, int height) FitAspectWithinMaxSide(SteamAssetSpec spec, ImageBuffer logo, int maxSide)
    {
        var fitW = spec.Width;
        var fitH = spec.Height;
        if (spec.Slot == SteamAssetSlot.LibraryLogo)
        {
            var trimmed = TrimTransparentBorder(logo);
            (fitW, fitH) = FitWithinMaxSide(trimmed.Width, trimmed.Height, spec.Width, spec.Height);
        }

        // Scales so the longer side equals maxSide, and each side is clamped to 32..maxSide. A
        // 3840×1240 slot at 560 gives 560×181; a very thin shape is padded up to 32 px on its
        // short side.
        var scale = maxSide / (double)Math.Max(fitW, fitH);
        var w = Math.Clamp((int)Math.Round(fitW * scale), 32, maxSide);
        var h = Math.Clamp((int)Math.Round(fitH * scale), 32, maxSide);
        return (w, h);
    }

    /// <summary>根据素材槽位与用户对「胶囊」格式的选择，决定最终落盘后缀与编解码格式。</summary>
    public static ImageFileFormat ResolveEffectiveFormat(SteamAssetSpec spec, SteamCapsuleOutputFormat capsuleFormat)
    {
        // A format pinned in the spec always wins; only slots without one take the user's choice.
        // Any value other than Jpg maps to PNG.
        if (spec.ForcedFormat is { } forced)
        {
            return forced;
        }

        return capsuleFormat == SteamCapsuleOutputFormat.Jpg ? ImageFileFormat.Jpg : ImageFileFormat.Png;
    }
}
