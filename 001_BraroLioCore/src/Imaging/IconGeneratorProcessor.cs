/*
 * Turns one source image into Windows .ico, Android launcher and iOS AppIcon outputs, and also
 * renders previews and checks the source before use. BuildPlan picks the output folder and lists
 * every relative path. GenerateAsync passes that plan to GenerateCore, which finds each output by
 * rebuilding the same relative paths, so the path-building code in both places must stay in step.
 * Foreground, legacy, store, iOS and .ico images are drawn by RenderAndroidCore over an optional
 * background from RenderAndroidBackgroundBuffer, and shaped images are then cut by
 * ApplyAndroidVariantMask. Each file write turns a failure into a Failed item, and an optional
 * backup session is committed when generation ends.
 */
using System.Text.Json;
using BraroLio.Core;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 从一张源图生成跨平台应用图标：Windows .ico、安卓自适应图标（含前景/背景图与传统图标）
/// 以及 iOS Asset Catalog 套件。
/// </summary>
public sealed class IconGeneratorProcessor
{
    /// <summary>
    /// Passed to ToolBackupService.BeginSession when a run uses the OverwriteWithBackup mode.
    /// </summary>
    public const string ToolId = "icon-generator";

    // Android 自适应图标背景/前景资源的设计尺寸系数：
    // 资源边长统一取 108dp，传统图标取 48dp，按密度缩放。
    private static readonly (string Folder, int AdaptiveSize, int LegacySize)[] AndroidDensities =
    [
        ("mdpi", 108, 48),
        ("hdpi", 162, 72),
        ("xhdpi", 216, 96),
        ("xxhdpi", 324, 144),
        ("xxxhdpi", 432, 192)
    ];

    // 标准 iOS AppIcon 套件所需的唯一文件名与其对应的像素边长
    private static readonly (string FileName, int Pixels, string IdiomName, string Size, string Scale)[] IosIconSlots =
    [
        ("Icon-20@2x.png", 40, "iphone", "20x20", "2x"),
        ("Icon-20@3x.png", 60, "iphone", "20x20", "3x"),
        ("Icon-29@2x.png", 58, "iphone", "29x29", "2x"),
        ("Icon-29@3x.png", 87, "iphone", "29x29", "3x"),
        ("Icon-40@2x.png", 80, "iphone", "40x40", "2x"),
        ("Icon-40@3x.png", 120, "iphone", "40x40", "3x"),
        ("Icon-60@2x.png", 120, "iphone", "60x60", "2x"),
        ("Icon-60@3x.png", 180, "iphone", "60x60", "3x"),
        ("Icon-20.png", 20, "ipad", "20x20", "1x"),
        ("Icon-20@2x.png", 40, "ipad", "20x20", "2x"),
        ("Icon-29.png", 29, "ipad", "29x29", "1x"),
        ("Icon-29@2x.png", 58, "ipad", "29x29", "2x"),
        ("Icon-40.png", 40, "ipad", "40x40", "1x"),
        ("Icon-40@2x.png", 80, "ipad", "40x40", "2x"),
        ("Icon-76.png", 76, "ipad", "76x76", "1x"),
        ("Icon-76@2x.png", 152, "ipad", "76x76", "2x"),
        ("Icon-83.5@2x.png", 167, "ipad", "83.5x83.5", "2x"),
        ("Icon-1024.png", 1024, "ios-marketing", "1024x1024", "1x")
    ];

    /// <summary>
    /// Written unchanged to both ic_launcher.xml and ic_launcher_round.xml. It points at the
    /// ic_launcher_foreground and ic_launcher_background mipmaps written for every density, so
    /// those file names must match the ones used in BuildPlan.
    /// </summary>
    private const string AdaptiveLauncherXml = """
<?xml version="1.0" encoding="utf-8"?>
<adaptive-icon xmlns:android="http://schemas.android.com/apk/res/android">
    <background android:drawable="@mipmap/ic_launcher_background" />
    <foreground android:drawable="@mipmap/ic_launcher_foreground" />
</adaptive-icon>
""";

    /// <summary>
    /// Used for every metadata read, decode, resize and PNG save; the static pixel helpers below do
    /// not use it.
    /// </summary>
    private readonly ImageService _images;

    public IconGeneratorProcessor(ImageService images)
    {
        _images = images;
    }

    // ---------------------------------------------------------------- 源检测

    /// <summary>检测源图标的可用性并给出提示（方图、尺寸、透明度、背景色）。</summary>
    public IconSourceInspection InspectSource(string sourceImagePath)
    {
        // Takes metadata and a preview requested at 256 rather than the full image. The size hints
        // use the metadata's width and height, while transparency and the background tone come
        // from the preview pixels.
        var meta = _images.Inspect(sourceImagePath);
        var preview = _images.LoadPreview(sourceImagePath, 256);
        return InspectSourceBuffer(meta, preview);
    }

    /// <summary>基于已加载的预览缓冲区生成检测结果。</summary>
    public static IconSourceInspection InspectSourceBuffer(ImageMetadata meta, ImageBuffer previewBuffer)
    {
        // Square means exactly equal width and height; a difference of one pixel already adds the
        // letterbox hint.
        bool square = meta.Width == meta.Height;
        bool hasAlpha = HasTransparency(previewBuffer);
        var bg = SampleSuggestedBackgroundColor(previewBuffer);

        var hints = new List<string>();
        // The shorter side selects at most one resolution hint. For 800×600 it is 600, which falls
        // in the below-1024 band, so the list holds two hints before the transparency check. At
        // 1024 or above no resolution hint is added.
        int shortSide = Math.Min(meta.Width, meta.Height);
        if (!square)
            hints.Add($"原图不是正方形（{meta.Width}×{meta.Height}），生成时会自动等比居中留白，不会拉变形。");
        if (shortSide < 256)
            hints.Add($"当前分辨率偏低（{meta.Width}×{meta.Height}），生成 256 / 512 / 1024 大图标时会放大，建议换 ≥ 1024×1024 的原图。");
        else if (shortSide < 512)
            hints.Add("做桌面 .ico（256）够用；生成安卓 512 商店图或 iOS 1024 图会适当放大，有高清原图建议优先用 1024×1024。");
        else if (shortSide < 1024)
            hints.Add("桌面与安卓尺寸都很清晰；生成 iOS 1024 商店图会轻微放大。");
        // The transparency hint does not depend on the size hints, so a small, opaque, non-square
        // source collects three hints.
        if (!hasAlpha)
            hints.Add("原图没有透明背景：做安卓自适应前景时如果缩放调大，可能会遮住背景；保持 62% 左右或用透明底 PNG 效果更好。");

        return new IconSourceInspection(meta, square, hasAlpha, bg, hints);
    }

    /// <summary>从源图采样一个建议的背景底色。</summary>
    public static RgbColor SampleSuggestedBackgroundColor(ImageBuffer source)
        => TextureIoUtilities.GetBackgroundTone(source);

    // ---------------------------------------------------------------- 预览

    /// <summary>渲染指定平台与形状的预览图。</summary>
    public ImageBuffer RenderPreview(
        ImageBuffer sourceImage,
        ImageBuffer? androidBackgroundImage,
        IconGeneratorOptions options,
        IconPreviewMode mode,
        bool showSafeZoneGuide = true)
    {
        // The Android background image may be null; every background then falls back to
        // options.BackgroundColor. All preview modes render a fixed 288-pixel square.
        ArgumentNullException.ThrowIfNull(sourceImage);
        ArgumentNullException.ThrowIfNull(options);

        // 源图如为 16 位通道则先降为 8 位以便显示与合成。
        var src8 = sourceImage.Is16Bit ? sourceImage.To8Bit() : sourceImage;
        // The background is also reduced to 8-bit because the renderers read pixels through 8-bit
        // byte spans, four bytes per pixel.
        ImageBuffer? bg = androidBackgroundImage is null ? null
            : (androidBackgroundImage.Is16Bit ? androidBackgroundImage.To8Bit() : androidBackgroundImage);

        // A bool argument selects the safe-zone overload and an AndroidVariant argument selects
        // the masked overload. Unknown modes fall back to the safe-zone view. The iOS and Windows
        // previews ignore the Android background image.
        return mode switch
        {
            IconPreviewMode.AndroidSafeZone => RenderAndroidForPreview(src8, bg, options, 288, showSafeZoneGuide),
            IconPreviewMode.AndroidCircle => RenderAndroidForPreview(src8, bg, options, 288, AndroidVariant.Circle),
            IconPreviewMode.AndroidRoundedSquare => RenderAndroidForPreview(src8, bg, options, 288, AndroidVariant.RoundedSquare),
            IconPreviewMode.AndroidSquircle => RenderAndroidForPreview(src8, bg, options, 288, AndroidVariant.Squircle),
            IconPreviewMode.AndroidTeardrop => RenderAndroidForPreview(src8, bg, options, 288, AndroidVariant.Teardrop),
            IconPreviewMode.IosRounded => RenderIosForPreview(src8, options, 288),
            IconPreviewMode.WindowsDesktop => RenderWindowsForPreview(src8, options, 288),
            _ => RenderAndroidForPreview(src8, bg, options, 288, showSafeZoneGuide)
        };
    }

    // ---------------------------------------------------------------- 计划与执行

    /// <summary>基于当前参数生成不写入磁盘的输出计划（目标目录、文件清单与冲突数）。</summary>
    public IconGenerationPlan BuildPlan(string sourceImagePath, IconGeneratorOptions options)
    {
        // Only computes paths and existence flags and creates nothing on disk. GenerateAsync
        // builds its own plan when it starts, so the flags reflect the disk at that moment.
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(sourceImagePath))
            throw new ArgumentException("请先选择源图标文件。", nameof(sourceImagePath));

        string sourceFull = Path.GetFullPath(sourceImagePath);
        // Output goes to the configured directory if one is set, else to the source file's folder,
        // else to the current directory when the source path has no directory part.
        string root = !string.IsNullOrWhiteSpace(options.OutputDirectory)
            ? Path.GetFullPath(options.OutputDirectory)
            : (Path.GetDirectoryName(sourceFull) ?? Environment.CurrentDirectory);

        // The name comes from options.IconName, else from the source file name without extension,
        // with AppIcon passed as a further fallback. Example: source art/logo.png with no name
        // gives the folder logo_Icons next to it.
        string iconName = SanitizeFileName(options.IconName, Path.GetFileNameWithoutExtension(sourceFull));
        string baseFolder = iconName + "_Icons";
        string safeFolder = Path.Combine(root, baseFolder);

        // Only CreateUniqueSubfolder redirects, and only when the base folder holds entries. Other
        // modes write into the base folder even when it is not empty.
        if (options.ConflictMode == IconExistingConflictMode.CreateUniqueSubfolder && Directory.Exists(safeFolder) &&
            Directory.EnumerateFileSystemEntries(safeFolder).Any())
        {
            // 输出目录已存在且非空时，改用带序号的新目录。
            for (int i = 2; i < 10_000; i++)
            {
                // Candidates are logo_Icons_2, logo_Icons_3 and so on, and the first one that is
                // missing or empty is used. If every candidate up to _9999 is occupied, safeFolder
                // stays the base folder.
                var probe = Path.Combine(root, $"{baseFolder}_{i}");
                if (!Directory.Exists(probe) || !Directory.EnumerateFileSystemEntries(probe).Any())
                {
                    safeFolder = probe;
                    break;
                }
            }
        }

        var files = new List<IconPlannedFile>();
        if (options.GenerateWindowsIco)
        {
            // RenderAndWriteWindowsIco filters the sizes again the same way, so this description
            // matches the frames that are encoded.
            var sizes = FilterIcoSizes(options.WindowsIcoSizes);
            string winPath = Path.Combine("Windows", iconName + ".ico");
            string fullPath = Path.Combine(safeFolder, winPath);
            files.Add(new IconPlannedFile(
                "Windows",
                winPath,
                fullPath,
                $"多尺寸图标（" + string.Join("/", sizes) + " px）",
                File.Exists(fullPath)));
        }

        if (options.GenerateAndroid)
        {
            // Four files for each of five densities gives twenty PNGs. The adaptive edge is 108
            // and the legacy edge 48, each multiplied by 1, 1.5, 2, 3 and 4 (xxhdpi: 324 and 144).
            foreach (var density in AndroidDensities)
            {
                string folder = Path.Combine("Android", "res", "mipmap-" + density.Folder);
                AddPlannedFile(files, safeFolder, "Android", Path.Combine(folder, "ic_launcher_foreground.png"), $"自适应前景 {density.AdaptiveSize}×{density.AdaptiveSize}");
                AddPlannedFile(files, safeFolder, "Android", Path.Combine(folder, "ic_launcher_background.png"), $"自适应背景 {density.AdaptiveSize}×{density.AdaptiveSize}");
                AddPlannedFile(files, safeFolder, "Android", Path.Combine(folder, "ic_launcher.png"), $"传统图标 {density.LegacySize}×{density.LegacySize}");
                AddPlannedFile(files, safeFolder, "Android", Path.Combine(folder, "ic_launcher_round.png"), $"圆形兼容图标 {density.LegacySize}×{density.LegacySize}");
            }

            // The two XML files and the 512 store image are planned, and later written, under this
            // one flag.
            if (options.IncludeAndroidStoreAndXml)
            {
                AddPlannedFile(files, safeFolder, "Android", Path.Combine("Android", "res", "mipmap-anydpi-v26", "ic_launcher.xml"), "自适应图标配置 XML");
                AddPlannedFile(files, safeFolder, "Android", Path.Combine("Android", "res", "mipmap-anydpi-v26", "ic_launcher_round.xml"), "圆形自适应图标配置 XML");
                AddPlannedFile(files, safeFolder, "Android", Path.Combine("Android", "play_store_512.png"), "Google Play 商店图 512×512");
            }
        }

        if (options.GenerateIos)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in IosIconSlots)
            {
                if (!seen.Add(slot.FileName)) continue;
                string relative = Path.Combine("iOS", "AppIcon.appiconset", slot.FileName);
                AddPlannedFile(files, safeFolder, "iOS", relative, $"无透明 {slot.Pixels}×{slot.Pixels}");
            }

            AddPlannedFile(files, safeFolder, "iOS", Path.Combine("iOS", "AppIcon.appiconset", "Contents.json"), "Xcode Asset Catalog 清单");
        }

        // Counts planned files that already exist and reports that number in the plan; no logic
        // here depends on it.
        int conflicts = files.Count(f => f.AlreadyExists);
        return new IconGenerationPlan(safeFolder, files, conflicts);
    }

    /// <summary>在线程池异步执行实际生成。</summary>
    public async Task<IconGenerationResult> GenerateAsync(
        string sourceImagePath,
        IconGeneratorOptions options,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Because the method is async, these validation exceptions and any thrown by BuildPlan
        // surface through the returned task.
        ArgumentNullException.ThrowIfNull(options);
        if (!options.GenerateWindowsIco && !options.GenerateAndroid && !options.GenerateIos)
            throw new InvalidOperationException("请至少选择一个要生成的平台（Windows / Android / iOS）。");

        // The plan is built once and handed over, so the folder and file list stay fixed during
        // generation.
        var plan = BuildPlan(sourceImagePath, options);
        // Task.Run cancels the task outright if the token is already signalled. GenerateCore
        // throws on entry if cancelled, but later only checks between files and returns a partial
        // result marked as cancelled.
        return await Task.Run(() => GenerateCore(sourceImagePath, options, plan, progress, ct), ct);
    }

    private IconGenerationResult GenerateCore(
        string sourceImagePath,
        IconGeneratorOptions options,
        IconGenerationPlan plan,
        IProgress<ImageBatchProgress>? progress,
        CancellationToken ct)
    {
        // The scope covers the whole method, including the finally block that commits backups.
        using var _ = ImagingOperationScope.Begin();
        ct.ThrowIfCancellationRequested();

        // 图标生成峰值 = 源 + 可选安卓背景图 + 多个平台图标输出 + 透明度临时缓冲。
        bool useBgImage = options.GenerateAndroid
                          && options.AndroidBackgroundMode == IconBackgroundMode.ImageFile
                          && !string.IsNullOrWhiteSpace(options.AndroidBackgroundImagePath)
                          && File.Exists(options.AndroidBackgroundImagePath);

        // The background image is used only when Android output is on, the mode is ImageFile and
        // the file exists; otherwise backgrounds quietly use the solid colour. The peak memory
        // estimate is built from metadata alone, before either image is fully loaded.
        var srcMeta = _images.Inspect(sourceImagePath);
        ImageMetadata? bgMeta = useBgImage ? _images.Inspect(options.AndroidBackgroundImagePath!) : null;
        ImageMemoryGuard.EnsureWithinBudget(
            ImageMemoryGuard.EstimateIconGeneratorPeakBytes(srcMeta, bgMeta),
            operationName: "应用图标生成",
            detail: Path.GetFileName(sourceImagePath));

        // Both images are reduced to 8-bit once and reused for all platforms and sizes, because
        // every renderer reads 8-bit spans.
        var sourceLoaded = _images.Load(sourceImagePath);
        var source = sourceLoaded.Is16Bit ? sourceLoaded.To8Bit() : sourceLoaded;
        ImageBuffer? androidBackground8 = null;
        if (useBgImage)
        {
            var backgroundLoaded = _images.Load(options.AndroidBackgroundImagePath!);
            androidBackground8 = backgroundLoaded.Is16Bit ? backgroundLoaded.To8Bit() : backgroundLoaded;
        }

        // Without a session each writer skips the backup step.
        ToolBackupService.ToolBackupSession? backupSession = null;
        if (options.ConflictMode == IconExistingConflictMode.OverwriteWithBackup)
            backupSession = ToolBackupService.BeginSession(ToolId, "应用图标生成");

        var generated = new List<IconGeneratedItem>(plan.Files.Count);
        // total is at least 1, so a consumer dividing by it never sees zero. done is incremented
        // and reported before each write, so the message names the file being written.
        int total = Math.Max(1, plan.Files.Count);
        int done = 0;
        bool cancelled = false;
        ToolBackupBatch? backupBatch = null;

        // Wraps all rendering and writing so the backup session is committed even if rendering
        // throws or the run stops early.
        try
        {
        // -------- Windows .ico
        if (options.GenerateWindowsIco)
        {
            // The plan holds exactly one Windows entry whenever GenerateWindowsIco is set, because
            // BuildPlan adds it under the same flag.
            var ico = plan.Files.First(f => f.Platform == "Windows");
            if (ct.IsCancellationRequested) { cancelled = true; }
            else
            {
                done++;
                progress?.Report(new ImageBatchProgress(done, total, ico.RelativePath));
                generated.Add(RenderAndWriteWindowsIco(source, options, ico, backupSession));
            }
        }

        // -------- Android
        if (options.GenerateAndroid && !cancelled)
        {
            // Lookups below rebuild the same Path.Combine strings BuildPlan used. A mismatch
            // throws KeyNotFoundException and aborts the run, rather than failing one file.
            var legacyByPath = plan.Files.Where(f => f.Platform == "Android").ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);

            foreach (var density in AndroidDensities)
            {
                // Cancellation is checked once per density, so a density that has started finishes
                // all four of its files.
                if (ct.IsCancellationRequested) { cancelled = true; break; }

                string folderRelative = Path.Combine("Android", "res", "mipmap-" + density.Folder);

                // 自适应前景
                var fgDest = RenderAndroidCore(source, density.AdaptiveSize, options.AndroidForegroundScalePercent, null, true);
                // The adaptive foreground has no background and keeps transparency. Example: 62%
                // at xhdpi fits the source into round(216 × 0.62) = 134 pixels.
                var fgPath = legacyByPath[Path.Combine(folderRelative, "ic_launcher_foreground.png")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, fgPath.RelativePath));
                generated.Add(WriteAndroidFile(fgDest, fgPath, backupSession));

                // 自适应背景
                var bgLegacy8 = RenderAndroidBackgroundBuffer(density.AdaptiveSize, options.BackgroundColor, androidBackground8);
                // The adaptive background is the solid colour or the image cropped to cover the
                // edge, and it is always opaque.
                var bgPath = legacyByPath[Path.Combine(folderRelative, "ic_launcher_background.png")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, bgPath.RelativePath));
                generated.Add(WriteAndroidFile(bgLegacy8, bgPath, backupSession));

                // 传统 / 圆形兼容
                int legacyForeground = Math.Clamp((int)Math.Round(options.AndroidForegroundScalePercent * 1.5), 45, 95);
                // Legacy icons enlarge the foreground by 1.5 and clamp it to 45–95: 62 becomes 93,
                // 70 becomes 105 and is cut to 95, and 20 becomes 30 and is raised to 45. Drawing
                // over a background makes the square opaque before masking.
                var backgroundInner = RenderAndroidBackgroundBuffer(density.LegacySize, options.BackgroundColor, androidBackground8);
                var legacyFg = RenderAndroidCore(source, density.LegacySize, legacyForeground, backgroundInner, false);
                // One composed square feeds both masks with the smaller 4% feather; pixels outside
                // the rounded square or circle become transparent.
                var legacyRounded = ApplyAndroidVariantMask(legacyFg, AndroidVariant.RoundedSquare, true);
                var legacyCircle = ApplyAndroidVariantMask(legacyFg, AndroidVariant.Circle, true);

                var legacy = legacyByPath[Path.Combine(folderRelative, "ic_launcher.png")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, legacy.RelativePath));
                generated.Add(WriteAndroidFile(legacyRounded, legacy, backupSession));

                var legacyRound = legacyByPath[Path.Combine(folderRelative, "ic_launcher_round.png")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, legacyRound.RelativePath));
                generated.Add(WriteAndroidFile(legacyCircle, legacyRound, backupSession));
            }

            // 自适应图标 XML 与 512 商店图标
            if (!cancelled && options.IncludeAndroidStoreAndXml)
            {
                // Both XML files receive the same AdaptiveLauncherXml text.
                var xml = legacyByPath[Path.Combine("Android", "res", "mipmap-anydpi-v26", "ic_launcher.xml")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, xml.RelativePath));
                generated.Add(WriteXmlFile(AdaptiveLauncherXml, xml, backupSession));

                var xmlRound = legacyByPath[Path.Combine("Android", "res", "mipmap-anydpi-v26", "ic_launcher_round.xml")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, xmlRound.RelativePath));
                generated.Add(WriteXmlFile(AdaptiveLauncherXml, xmlRound, backupSession));

                var store = legacyByPath[Path.Combine("Android", "play_store_512.png")];
                done++;
                progress?.Report(new ImageBatchProgress(done, total, store.RelativePath));
                // The store image uses the same 1.5 factor with a wider 60–100 clamp and no shape
                // mask, so it stays a full opaque square: 62 gives 93 and 70 gives 100.
                int legacyForeground = Math.Clamp((int)Math.Round(options.AndroidForegroundScalePercent * 1.5), 60, 100);
                var backgroundStore = RenderAndroidBackgroundBuffer(512, options.BackgroundColor, androidBackground8);
                var storeFg = RenderAndroidCore(source, 512, legacyForeground, backgroundStore, false);
                generated.Add(WriteAndroidFile(storeFg, store, backupSession));
            }
        }

        // -------- iOS
        if (options.GenerateIos && !cancelled)
        {
            // Plan order is the unique slot images followed by Contents.json, so the manifest is
            // written last.
            var iosFiles = plan.Files.Where(f => f.Platform == "iOS").ToList();
            // Keeps the first slot for each shared name; the duplicates have equal sizes, so which
            // one is kept does not change the output.
            var sizeByFile = IosIconSlots.GroupBy(s => s.FileName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToDictionary(s => Path.Combine("iOS", "AppIcon.appiconset", s.FileName), s => s.Pixels, StringComparer.OrdinalIgnoreCase);

            foreach (var item in iosFiles)
            {
                // Checked once per file, so a cancelled run can leave iOS images without
                // Contents.json.
                if (ct.IsCancellationRequested) { cancelled = true; break; }

                done++;
                progress?.Report(new ImageBatchProgress(done, total, item.RelativePath));

                // Contents.json is the only planned iOS entry with no pixel size, so a failed
                // lookup identifies it.
                if (sizeByFile.TryGetValue(item.RelativePath, out int pixels))
                {
                    // iOS App Store 要求图标不透明，强制使用用户选择的背景色作为底。
                    var backgroundIos = RenderAndroidBackgroundBuffer(pixels, options.BackgroundColor, null);
                    // iOS images use the solid colour only and no mask, giving opaque full-square
                    // PNGs at the iOS foreground percent.
                    var ios = RenderAndroidCore(source, pixels, options.IosForegroundScalePercent, backgroundIos, false);
                    generated.Add(WriteAndroidFile(ios, item, backupSession));
                }
                else
                {
                    // Contents.json
                    string json = BuildIosContentsJson();
                    // The manifest goes through the text writer, which writes UTF-8 without a
                    // byte-order mark.
                    generated.Add(WriteXmlFile(json, item, backupSession));
                }
            }
        }
        }
        finally
        {
            // Runs on every exit path. Its batch reaches the result only on a normal return.
            backupBatch = backupSession?.Commit();
        }

        // Items are in generation order. Failed items carry size 0 and the exception message, and
        // the cancelled flag is set only when a cancellation check stopped the run.
        return new IconGenerationResult(plan.TargetRootFolder, generated, backupBatch, cancelled);
    }

    /// <summary>
    /// Renders one frame per filtered size and encodes all of them into a single .ico. Any
    /// exception, including one from rendering, becomes a Failed item.
    /// </summary>
    private IconGeneratedItem RenderAndWriteWindowsIco(ImageBuffer source, IconGeneratorOptions options, IconPlannedFile file, ToolBackupService.ToolBackupSession? backupSession)
    {
        try
        {
            int[] sizes = FilterIcoSizes(options.WindowsIcoSizes);
            var frames = new List<ImageBuffer>(sizes.Length);
            foreach (int size in sizes)
            {
                // With KeepAlpha each frame is a transparent canvas; otherwise it is drawn over
                // the solid colour and is opaque. At 100% the source is fitted to the full edge by
                // its longer side.
                var background = options.WindowsKeepAlpha
                    ? null
                    : RenderAndroidBackgroundBuffer(size, options.BackgroundColor, null);
                frames.Add(RenderAndroidCore(source, size, 100, background, options.WindowsKeepAlpha));
            }

            // The existing file is backed up first, and parent folders are created because the
            // plan's subfolders may not exist yet.
            BackupSessionExistingFile(file.FullPath, backupSession);
            EnsureParentDirectory(file.FullPath);
            // The temporary file sits next to the target with a random suffix, so the old icon is
            // replaced only after encoding has finished.
            string temp = $"{file.FullPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var temporaryStream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    IcoCodec.Encode(frames, temporaryStream);

                File.Move(temp, file.FullPath, true);
            }
            catch
            {
                // The temporary file is removed before rethrowing, so the outer handler records
                // the original error.
                SafelyDeleteFile(temp);
                throw;
            }

            long size2 = new FileInfo(file.FullPath).Length;
            return new IconGeneratedItem(file.Platform, file.RelativePath, file.FullPath, file.SpecDescription, size2, BatchItemStatus.Succeeded);
        }
        catch (Exception ex)
        {
            return new IconGeneratedItem(file.Platform, file.RelativePath, file.FullPath, file.SpecDescription, 0, BatchItemStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Writes every raster output except the .ico as PNG through the image service, reporting
    /// failures as Failed items like the other writers.
    /// </summary>
    private IconGeneratedItem WriteAndroidFile(ImageBuffer buffer, IconPlannedFile file, ToolBackupService.ToolBackupSession? backupSession)
    {
        try
        {
            BackupSessionExistingFile(file.FullPath, backupSession);
            // Preserve16Bit is off because every buffer passed here is already 8-bit.
            var options = new ImageSaveOptions { Format = ImageFileFormat.Png, Preserve16Bit = false };
            _images.Save(buffer, file.FullPath, options);
            long size = new FileInfo(file.FullPath).Length;
            return new IconGeneratedItem(file.Platform, file.RelativePath, file.FullPath, file.SpecDescription, size, BatchItemStatus.Succeeded);
        }
        catch (Exception ex)
        {
            return new IconGeneratedItem(file.Platform, file.RelativePath, file.FullPath, file.SpecDescription, 0, BatchItemStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Shared text writer for the Android XML and the iOS Contents.json, using the same backup,
    /// temporary-file and move sequence as the .ico writer.
    /// </summary>
    private static IconGeneratedItem WriteXmlFile(string xml, IconPlannedFile file, ToolBackupService.ToolBackupSession? backupSession)
    {
        try
        {
            BackupSessionExistingFile(file.FullPath, backupSession);
            EnsureParentDirectory(file.FullPath);
            string temp = $"{file.FullPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temp, xml, new System.Text.UTF8Encoding(false));
                File.Move(temp, file.FullPath, true);
            }
            catch
            {
                SafelyDeleteFile(temp);
                throw;
            }

            long size = new FileInfo(file.FullPath).Length;
            return new IconGeneratedItem(file.Platform, file.RelativePath, file.FullPath, file.SpecDescription, size, BatchItemStatus.Succeeded);
        }
        catch (Exception ex)
        {
            return new IconGeneratedItem(file.Platform, file.RelativePath, file.FullPath, file.SpecDescription, 0, BatchItemStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Serializes every slot, including the shared-name iPhone and iPad entries, so the manifest
    /// has 18 image records for 15 distinct files.
    /// </summary>
    private static string BuildIosContentsJson()
    {
        // The lower-case anonymous property names become the JSON keys filename, idiom, scale and
        // size.
        var slots = IosIconSlots.Select(s => new { filename = s.FileName, idiom = s.IdiomName, scale = s.Scale, size = s.Size });
        var doc = new { images = slots.ToArray(), info = new { author = "xcode", version = 1 } };
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
    }

    // ---------------------------------------------------------------- 渲染实现

    private ImageBuffer RenderAndroidForPreview(ImageBuffer source, ImageBuffer? androidBg8, IconGeneratorOptions options, int size, bool showSafeZoneGuide)
    {
        // Draws the foreground over the background at the adaptive percent with no mask, then
        // optionally overlays the guide in place.
        var backgroundPreview = RenderAndroidBackgroundBuffer(size, options.BackgroundColor, androidBg8);
        var dest = RenderAndroidCore(source, size, options.AndroidForegroundScalePercent, backgroundPreview, false);
        if (!showSafeZoneGuide) return dest;

        var span = dest.GetBytes8();
        // For 288 pixels: centre 143.5, safe circle radius 288 × 66 / 108 / 2 = 88, and visible
        // square half-width 96.
        double center = (size - 1) * 0.5;
        double contentRadius = size * (66.0 / 108.0) * 0.5; // 66dp 安全区圆
        double inset = size * (72.0 / 108.0) * 0.5; // 72dp 可见区方框
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                double dx = x - center;
                double dy = y - center;
                double rawRadius = Math.Sqrt(dx * dx + dy * dy);
                int p = (y * size + x) * 4;
                // Pixels more than 1.5 px outside the circle have their RGB scaled to 68%; alpha
                // is left as it is.
                if (rawRadius > contentRadius + 1.5)
                {
                    // 安全区外稍暗，提示该区域可能被遮罩裁掉
                    span[p] = (byte)(span[p] * 0.68);
                    span[p + 1] = (byte)(span[p + 1] * 0.68);
                    span[p + 2] = (byte)(span[p + 2] * 0.68);
                }
                // Ring pixels lie within 1.25 px of the circle and then skip the square test, so
                // the ring is drawn where the two cross.
                if (Math.Abs(rawRadius - contentRadius) <= 1.25)
                {
                    double a = Math.Atan2(dy, dx) + Math.PI;
                    // The angle is shifted into 0..2π and split into 36 ten-degree segments; even
                    // segments blend green at 92% and odd ones white at 55%, giving a dashed ring.
                    int seg = (int)Math.Floor(a / (Math.PI / 18.0));
                    if (seg % 2 == 0) BlendPixel(span, p, 34, 197, 94, 0.92);
                    else BlendPixel(span, p, 255, 255, 255, 0.55);
                    continue;
                }

                // A pixel is on the outline when it lies within 0.9 px of x or y = ±inset and
                // inside the other axis's span. The (x + y) / 6 test draws white dashes about six
                // pixels long.
                if (Math.Abs(Math.Abs(dx) - inset) <= 0.9 && Math.Abs(dy) <= inset ||
                    Math.Abs(Math.Abs(dy) - inset) <= 0.9 && Math.Abs(dx) <= inset)
                {
                    if (((x + y) / 6) % 2 == 0) BlendPixel(span, p, 255, 255, 255, 0.65);
                }
            }
        }
        return dest;
    }

    /// <summary>
    /// The background keeps its central two thirds, which zooms it by 1.5, and the foreground
    /// percent is also multiplied by 1.5 without the legacy clamp. The shape is then cut with the
    /// 6% preview feather. Two thirds equals 72/108, the visible-square ratio.
    /// </summary>
    private ImageBuffer RenderAndroidForPreview(ImageBuffer source, ImageBuffer? androidBg8, IconGeneratorOptions options, int size, AndroidVariant variant)
    {
        var background = RenderAndroidBackgroundBuffer(size, options.BackgroundColor, androidBg8);
        var maskedPreview = ApplyImageMask(background, 0.66666666666666663d);
        int foreground = (int)Math.Round(options.AndroidForegroundScalePercent * 1.5);
        var maskAsFg = RenderAndroidCore(source, size, foreground, maskedPreview, false);
        return ApplyAndroidVariantMask(maskAsFg, variant, false);
    }

    /// <summary>
    /// The iOS preview ignores the background image and uses the 4.8-exponent superellipse with the
    /// preview feather.
    /// </summary>
    private ImageBuffer RenderIosForPreview(ImageBuffer source, IconGeneratorOptions options, int size)
    {
        var background = RenderAndroidBackgroundBuffer(size, options.BackgroundColor, null);
        var foreground = RenderAndroidCore(source, size, options.IosForegroundScalePercent, background, false);
        return ApplyAndroidVariantMask(foreground, AndroidVariant.IosSquircle, false);
    }

    /// <summary>
    /// Same composition as one .ico frame, at preview size.
    /// </summary>
    private ImageBuffer RenderWindowsForPreview(ImageBuffer source, IconGeneratorOptions options, int size)
    {
        var background = options.WindowsKeepAlpha ? null : RenderAndroidBackgroundBuffer(size, options.BackgroundColor, null);
        return RenderAndroidCore(source, size, 100, background, options.WindowsKeepAlpha);
    }

    /// <summary>
    /// 将源图缩放并居中放置到指定边长的透明画布或背景画布上。
    /// </summary>
    /// <param name="scalePercent">占目标边长的百分比，如 62 表示占画布 62%。</param>
    /// <param name="background">可选的画布底图。</param>
    /// <param name="keepAlpha">目标是否保留透明度。</param>
    private ImageBuffer RenderAndroidCore(ImageBuffer source, int size, int scalePercent, ImageBuffer? background, bool keepAlpha)
    {
        // The percent is clamped to 10–200. Above 100 the drawn image is larger than the canvas
        // and is cropped evenly by the bounds checks. Example: edge 108 at 62% gives maxInner =
        // round(66.96) = 67.
        int safeScale = Math.Clamp(scalePercent, 10, 200);
        int maxInner = Math.Max(1, (int)Math.Round(size * (safeScale / 100.0)));

        // Fits by the longer side: a 400×200 source in a 67 box scales by 0.1675 to 67×34 (33.5
        // rounds to even), placed at offsets 20 and 37 on a 108 canvas.
        double scale = Math.Min(maxInner / (double)source.Width, maxInner / (double)source.Height);
        int drawW = Math.Max(1, (int)Math.Round(source.Width * scale));
        int drawH = Math.Max(1, (int)Math.Round(source.Height * scale));

        var resized = _images.Resize(source, drawW, drawH, ImageResampleFilter.HighQuality);
        var dest = ImageBuffer.Create8Bit(size, size, keepAlpha);
        var destSpan = dest.GetBytes8();
        // The background's bytes are copied straight over the canvas, so it must have the same
        // edge and four bytes per pixel. On an opaque canvas the copied alpha is forced to 255.
        if (background is not null)
        {
            background.GetReadOnlyBytes8().CopyTo(destSpan);
            if (!keepAlpha)
            {
                for (int i = 3; i < destSpan.Length; i += 4) destSpan[i] = 255;
            }
        }

        var srcSpan = resized.GetReadOnlyBytes8();
        int offsetX = (size - drawW) / 2;
        int offsetY = (size - drawH) / 2;
        for (int y = 0; y < drawH; y++)
        {
            int dy = offsetY + y;
            // The cast to uint turns negative values into huge ones, so one comparison rejects
            // pixels off either edge.
            if ((uint)dy >= (uint)size) continue;
            for (int x = 0; x < drawW; x++)
            {
                int dx = offsetX + x;
                if ((uint)dx >= (uint)size) continue;
                int s = (y * drawW + x) * 4;
                int d = (dy * size + dx) * 4;
                // A resized image without alpha counts as fully opaque.
                byte sa = resized.HasAlpha ? srcSpan[s + 3] : (byte)255;
                // Without a background the pixel is copied, keeping its alpha only when keepAlpha
                // is set. Canvas pixels outside the drawn rectangle are never written.
                if (background is null)
                {
                    destSpan[d] = srcSpan[s];
                    destSpan[d + 1] = srcSpan[s + 1];
                    destSpan[d + 2] = srcSpan[s + 2];
                    destSpan[d + 3] = keepAlpha ? sa : (byte)255;
                    continue;
                }

                // Over a background, opaque pixels replace it, zero-alpha pixels leave it
                // unchanged, and partial ones blend; every written pixel ends opaque.
                if (sa == 255)
                {
                    destSpan[d] = srcSpan[s];
                    destSpan[d + 1] = srcSpan[s + 1];
                    destSpan[d + 2] = srcSpan[s + 2];
                    destSpan[d + 3] = 255;
                }
                else if (sa > 0)
                {
                    // Rounded integer blend: 200 at alpha 128 over 0 gives (25600 + 0 + 127) / 255
                    // = 100.
                    int inv = 255 - sa;
                    destSpan[d] = (byte)((srcSpan[s] * sa + destSpan[d] * inv + 127) / 255);
                    destSpan[d + 1] = (byte)((srcSpan[s + 1] * sa + destSpan[d + 1] * inv + 127) / 255);
                    destSpan[d + 2] = (byte)((srcSpan[s + 2] * sa + destSpan[d + 2] * inv + 127) / 255);
                    destSpan[d + 3] = 255;
                }
            }
        }
        return dest;
    }

    /// <summary>
    /// Returns an opaque square: a solid fill, or the image scaled to cover the square and cropped
    /// at the centre, with any transparency flattened onto the colour.
    /// </summary>
    private ImageBuffer RenderAndroidBackgroundBuffer(int size, RgbColor color, ImageBuffer? backgroundImage8)
    {
        if (backgroundImage8 is null)
        {
            var solid = ImageBuffer.Create8Bit(size, size, false);
            var span = solid.GetBytes8();
            for (int i = 0; i < span.Length; i += 4)
            {
                span[i] = color.R;
                span[i + 1] = color.G;
                span[i + 2] = color.B;
                span[i + 3] = 255;
            }

            return solid;
        }

        // Cover scaling takes the larger factor: a 1920×1080 image at edge 108 scales by 0.1 to
        // 192×108, and the crop starts 42 pixels from the left.
        double factor = Math.Max(size / (double)backgroundImage8.Width, size / (double)backgroundImage8.Height);
        // Keeps each scaled side at least the edge, so rounding can never make the crop read past
        // the scaled image.
        int targetWidth = Math.Max(size, (int)Math.Round(backgroundImage8.Width * factor));
        int targetHeight = Math.Max(size, (int)Math.Round(backgroundImage8.Height * factor));
        var scaled = _images.Resize(backgroundImage8, targetWidth, targetHeight, ImageResampleFilter.HighQuality);

        var output = ImageBuffer.Create8Bit(size, size, false);
        var src = scaled.GetReadOnlyBytes8();
        var dst = output.GetBytes8();
        int offsetX = (targetWidth - size) / 2;
        int offsetY = (targetHeight - size) / 2;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                int s = ((y + offsetY) * targetWidth + (x + offsetX)) * 4;
                int d = (y * size + x) * 4;
                byte a = scaled.HasAlpha ? src[s + 3] : (byte)255;
                if (a == 255)
                {
                    dst[d] = src[s];
                    dst[d + 1] = src[s + 1];
                    dst[d + 2] = src[s + 2];
                }
                else
                {
                    // Partly transparent pixels blend onto the solid colour with the same rounded
                    // formula that RenderAndroidCore uses.
                    int inv = 255 - a;
                    dst[d] = (byte)((src[s] * a + color.R * inv + 127) / 255);
                    dst[d + 1] = (byte)((src[s + 1] * a + color.G * inv + 127) / 255);
                    dst[d + 2] = (byte)((src[s + 2] * a + color.B * inv + 127) / 255);
                }

                dst[d + 3] = 255;
            }
        }

        return output;
    }

    /// <summary>
    /// Keeps the central ratio of the buffer and resizes that crop back to the full size, so a
    /// ratio of 2/3 enlarges the content 1.5 times.
    /// </summary>
    private ImageBuffer ApplyImageMask(ImageBuffer background, double ratio)
    {
        int width = background.Width;
        int height = background.Height;
        // For 288 pixels and 2/3 the crop is 192×192 starting at 48,48, copied row by row at four
        // bytes per pixel.
        int cropW = Math.Max(1, (int)Math.Round(width * ratio));
        int cropH = Math.Max(1, (int)Math.Round(height * ratio));
        int offsetX = (width - cropW) / 2;
        int offsetY = (height - cropH) / 2;

        var cropped = ImageBuffer.Create8Bit(cropW, cropH, background.HasAlpha);
        var src = background.GetReadOnlyBytes8();
        var dst = cropped.GetBytes8();
        for (int y = 0; y < cropH; y++)
            src.Slice(((y + offsetY) * width + offsetX) * 4, cropW * 4).CopyTo(dst.Slice(y * cropW * 4, cropW * 4));

        return _images.Resize(cropped, width, height, ImageResampleFilter.HighQuality);
    }

    /// <summary>
    /// Scales each pixel's alpha by an antialiased coverage and copies colour unchanged; the output
    /// always has alpha. Width is used as the edge, so the input is expected to be square.
    /// </summary>
    private static ImageBuffer ApplyAndroidVariantMask(ImageBuffer source, AndroidVariant variant, bool opaque)
    {
        int size = source.Width;
        var output = ImageBuffer.Create8Bit(size, size, true);
        var src = source.GetReadOnlyBytes8();
        var dst = output.GetBytes8();
        // The shape is inset by a feather margin on every side: 4% for legacy icons, 6% for
        // previews. At 48 pixels the legacy inset is 1.92, leaving a half-extent of 22.08.
        double feather = opaque ? size * 0.04 : size * 0.06;
        double shapeHalf = (size - feather * 2) * 0.5;
        double center = (size - 1) * 0.5;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                double cx = x - center;
                double cy = y - center;
                double distance = MaskSignedDistance(cx, cy, shapeHalf, variant);
                // Linear ramp about 1.2 px wide centred on the edge: distance 0 gives 0.5, −0.6 or
                // less gives 1, and 0.6 or more gives 0.
                double coverage = Math.Clamp(0.5 - distance / 1.2, 0, 1);
                int p = (y * size + x) * 4;
                dst[p] = src[p];
                dst[p + 1] = src[p + 1];
                dst[p + 2] = src[p + 2];
                // Existing alpha is multiplied rather than replaced, so transparent pixels inside
                // the shape stay transparent.
                dst[p + 3] = (byte)Math.Round(src[p + 3] * coverage);
            }
        }

        return output;
    }

    /// <summary>
    /// Approximate signed distance, negative inside, with x and y taken from the centre and y
    /// growing downward. The superellipses scale their normalised value by 0.8 × half instead of
    /// giving a true distance. Teardrop uses a rounded corner (radius 0.16 × half) only in the
    /// lower-right quadrant and a circle elsewhere. An unlisted variant returns 0, giving half
    /// coverage everywhere.
    /// </summary>
    private static double MaskSignedDistance(double x, double y, double half, AndroidVariant variant)
        => variant switch
        {
            AndroidVariant.Circle => Math.Sqrt(x * x + y * y) - half,
            AndroidVariant.RoundedSquare => RoundedRectSdf(x, y, half, half * 0.22),
            AndroidVariant.Squircle => (Math.Pow(Math.Pow(Math.Abs(x) / half, 4.2) + Math.Pow(Math.Abs(y) / half, 4.2), 1.0 / 4.2) - 1) * half * 0.8,
            AndroidVariant.IosSquircle => (Math.Pow(Math.Pow(Math.Abs(x) / half, 4.8) + Math.Pow(Math.Abs(y) / half, 4.8), 1.0 / 4.8) - 1) * half * 0.8,
            AndroidVariant.Teardrop => x > 0 && y > 0
                ? RoundedRectSdf(x, y, half, half * 0.16)
                : Math.Sqrt(x * x + y * y) - half,
            _ => 0
        };

    /// <summary>
    /// Distance to a square of half-extent half with rounded corners. Example with half 10 and
    /// radius 2.2: the point (10, 0) gives qx 2.2 and qy −7.8, so 2.2 + 0 − 2.2 = 0, which lies on
    /// the boundary.
    /// </summary>
    private static double RoundedRectSdf(double x, double y, double half, double cornerRadius)
    {
        double qx = Math.Abs(x) - (half - cornerRadius);
        double qy = Math.Abs(y) - (half - cornerRadius);
        double ox = Math.Max(qx, 0);
        double oy = Math.Max(qy, 0);
        return Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - cornerRadius;
    }

    private static void BlendPixel(Span<byte> span, int index, byte r, byte g, byte b, double alpha)
        => TextureIoUtilities.BlendPixel(span, index, r, g, b, alpha);

    /// <summary>
    /// Judges only the buffer it is given; from InspectSource that is the preview.
    /// </summary>
    private static bool HasTransparency(ImageBuffer source)
        => TextureIoUtilities.HasMeaningfulTransparency(source);

    /// <summary>
    /// Keeps sizes from 1 to 256, removes duplicates and sorts ascending; null, empty or
    /// all-invalid input gives the seven defaults. Example: [256, 0, 32, 32, 300] becomes [32,
    /// 256].
    /// </summary>
    private static int[] FilterIcoSizes(IReadOnlyList<int>? sizes)
    {
        if (sizes is null || sizes.Count == 0) return [16, 24, 32, 48, 64, 128, 256];
        var filtered = sizes.Where(s => s is >= 1 and <= 256).Distinct().OrderBy(s => s).ToArray();
        return filtered.Length == 0 ? [16, 24, 32, 48, 64, 128, 256] : filtered;
    }

    /// <summary>
    /// Records the absolute path and whether a file exists there at planning time.
    /// </summary>
    private static void AddPlannedFile(
        List<IconPlannedFile> items,
        string root,
        string platform,
        string relativePath,
        string spec)
    {
        string full = Path.Combine(root, relativePath);
        items.Add(new IconPlannedFile(platform, relativePath, full, spec, File.Exists(full)));
    }

    /// <summary>
    /// Passes the source name and AppIcon as fallbacks for an empty or unusable name.
    /// </summary>
    private static string SanitizeFileName(string? input, string fallback)
        => TextureIoUtilities.ToSafePathSegment(input, fallback, "AppIcon");

    /// <summary>
    /// Does nothing without a session; otherwise it passes the path to BackupIfExists before the
    /// writer touches the file.
    /// </summary>
    private static void BackupSessionExistingFile(
        string outputPath,
        ToolBackupService.ToolBackupSession? backupSession)
    {
        if (backupSession is null) return;
        backupSession.BackupIfExists(outputPath);
    }

    /// <summary>
    /// Creates the whole parent chain; a path with no directory part is left alone.
    /// </summary>
    private static void EnsureParentDirectory(string path)
    {
        string? parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
    }

    /// <summary>
    /// Only IOException is swallowed; other exceptions from the delete still propagate.
    /// </summary>
    private static void SafelyDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // 清理临时文件不应覆盖原始导出失败原因。
        }
    }

    /// <summary>
    /// Shapes handled by MaskSignedDistance; IosSquircle is used only by the iOS preview.
    /// </summary>
    private enum AndroidVariant
    {
        Circle = 0,
        RoundedSquare = 1,
        Squircle = 2,
        Teardrop = 3,
        IosSquircle = 4
    }
}
