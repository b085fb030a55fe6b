/*
 * Drives a three-step wizard that turns one source image into Windows .ico, Android and iOS icon
 * sets. Step 1 loads and inspects the image and caches a 512-pixel preview buffer. In step 2 the
 * property-change hooks feed OnConfigChanged, RefreshPlanSummary and SchedulePreviewRenderAsync,
 * and each of these reads the current settings through BuildOptions. Step 3 runs the processor's
 * generation through the base wizard and turns its result into result rows. Two cancellation
 * sources make a newer load or preview cancel the older one, and _suppressUpdates lets a new image
 * apply several defaults without a preview render for each.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using BraroLio.App.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>应用图标生成工具，采用向导式分步体验。</summary>
public sealed partial class IconGeneratorViewModel : ToolStepViewModelBase, INavigationAware
{
    /// <summary>
    /// Description and pattern pairs are separated by bars; only the last pair also accepts .tif,
    /// .tiff and .ico.
    /// </summary>
    private const string ImageDialogFilter =
        "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp|PNG 图片 (*.png)|*.png|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|TGA 贴图 (*.tga)|*.tga|BMP 位图 (*.bmp)|*.bmp|所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico";

    protected override string UsageFeatureId => "tool.icon_generator";

    private readonly ImageService _images;
    /// <summary>
    /// Built from the same ImageService in the constructor; the plan, the preview and the
    /// generation all go through this one instance.
    /// </summary>
    private readonly IconGeneratorProcessor _processor;
    private readonly AppSettingsService _settings;

    /// <summary>
    /// Each new load or preview cancels the previous token and installs its own. Only the operation
    /// that still owns the token clears it, checked with ReferenceEquals, so a stale task finishing
    /// late cannot clear a newer one.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _previewCts;

    /// <summary>
    /// Preview rendering reads these cached paths and 512-pixel buffers instead of reloading from
    /// disk. The background pair stays null while no background image is chosen.
    /// </summary>
    private string? _cachedSourcePath;
    private ImageBuffer? _cachedSourcePreviewBuffer;
    private string? _cachedBgPath;
    private ImageBuffer? _cachedBgPreviewBuffer;

    /// <summary>
    /// Set only while LoadSourceImageAsync applies its defaults. It is honoured only by
    /// OnConfigChanged and by the preview step in OnBackgroundColorHexChanged.
    /// </summary>
    private bool _suppressUpdates;
    /// <summary>
    /// Comes from the inspection of the source image; the "suggested" preset resolves to it.
    /// </summary>
    private RgbColor _suggestedColor = new(255, 255, 255);
    /// <summary>
    /// Holds the last hex value that parsed. Invalid text leaves it unchanged, so BuildOptions
    /// keeps using the last good colour.
    /// </summary>
    private RgbColor _activeBgColor = new(255, 255, 255);
    
    /// <summary>引导卡片折叠/展开状态。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGuideCollapsed))]
    private bool _isGuideExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceImage))]
    [NotifyPropertyChangedFor(nameof(ShowNoSourceState))]
    private string? _sourceImagePath;

    [ObservableProperty] private BitmapSource? _sourceThumbnailBitmap;
    [ObservableProperty] private string _sourceFileName = string.Empty;
    [ObservableProperty] private string _sourceDirectoryHint = string.Empty;
    [ObservableProperty] private string _sourceMetaSummary = string.Empty;
    [ObservableProperty] private bool _isSquareSource = true;
    [ObservableProperty] private bool _hasTransparentBackground;
    [ObservableProperty] private string _inspectStatusText = string.Empty;
    [ObservableProperty] private bool _isInspecting;
    public ObservableCollection<string> QualityNotices { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAndroidBackgroundImage))]
    private string? _androidBackgroundImagePath;

    [ObservableProperty] private string _androidBackgroundFileName = string.Empty;
    [ObservableProperty] private bool _generateWindowsIco = true;
    [ObservableProperty] private bool _windowsKeepAlpha = true;
    [ObservableProperty] private bool _generateAndroid = true;
    [ObservableProperty] private int _androidForegroundScalePercent = 62;
    [ObservableProperty] private bool _includeAndroidStoreAndXml = true;
    [ObservableProperty] private bool _generateIos = true;
    [ObservableProperty] private int _iosForegroundScalePercent = 100;
    [ObservableProperty] private string _backgroundColorHex = "#FFFFFF";
    [ObservableProperty] private Brush _backgroundSwatchBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
    [ObservableProperty] private bool _hasInvalidHex;
    [ObservableProperty] private string _iconName = "AppIcon";
    [ObservableProperty] private string _outputDirectory = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCreateUniqueMode))]
    [NotifyPropertyChangedFor(nameof(IsOverwriteBackupMode))]
    private IconExistingConflictMode _conflictMode = IconExistingConflictMode.CreateUniqueSubfolder;
    /// <summary>
    /// The constructor calls RefreshPlanSummary, which replaces this starting text straight away.
    /// </summary>
    [ObservableProperty] private string _plannedSummaryText = "至少勾选一个要生成的平台。";
    [ObservableProperty] private string _plannedOutputFolderText = string.Empty;
    [ObservableProperty] private string _conflictHintText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAndroidSafeZonePreview))]
    [NotifyPropertyChangedFor(nameof(IsAndroidCirclePreview))]
    [NotifyPropertyChangedFor(nameof(IsAndroidRoundedPreview))]
    [NotifyPropertyChangedFor(nameof(IsAndroidSquirclePreview))]
    [NotifyPropertyChangedFor(nameof(IsAndroidTeardropPreview))]
    [NotifyPropertyChangedFor(nameof(IsIosPreview))]
    [NotifyPropertyChangedFor(nameof(IsWindowsPreview))]
    [NotifyPropertyChangedFor(nameof(ShowSafeZoneSwitch))]
    private IconPreviewMode _previewMode = IconPreviewMode.AndroidSafeZone;

    [ObservableProperty] private bool _showSafeZoneGuide = true;
    [ObservableProperty] private BitmapSource? _previewBitmap;
    [ObservableProperty] private string _previewCaption = string.Empty;
    [ObservableProperty] private string _previewModeExplanation = string.Empty;
    [ObservableProperty] private bool _isRenderingPreview;

    /// <summary>
    /// The guide starts expanded unless the user dismissed it earlier. The caption and plan texts
    /// are computed here so the bound texts are filled before any change fires.
    /// </summary>
    public IconGeneratorViewModel(IDialogService dialogs, ImageService images, AppSettingsService settings)
        : base(dialogs)
    {
        _images = images;
        _processor = new IconGeneratorProcessor(images);
        _settings = settings;
        _isGuideExpanded = !settings.Current.IconGeneratorGuideDismissed;
        UpdatePreviewHeaderAndCaption();
        RefreshPlanSummary();
    }

    public override string Step1Title => "选图标原图";
    public override string Step1Subtitle => "拖入 1 张高清图标（建议 1024×1024 正方形）";
    public override string Step2Title => "调安全区与预览";
    public override string Step2Subtitle => "看安卓切圆、苹果去透明与桌面效果";
    public override string Step3Title => "生成与结果";
    public override string Step3Subtitle => "查看生成的文件与进引擎用法";
    public override string Step1NextButtonText => "下一步：调安全区与预览";
    public override string Step2ExecuteButtonText => "开始生成图标";
    public override string ResetButtonText => "再做一套";

    public bool IsGuideCollapsed => !IsGuideExpanded;

    public bool HasSourceImage => !string.IsNullOrWhiteSpace(SourceImagePath);
    public bool ShowNoSourceState => !HasSourceImage;
    /// <summary>
    /// Not raised automatically, so navigation and step entry raise it by hand.
    /// </summary>
    public bool CanEditSource => IsStep1 && !IsBusy;
    public bool HasQualityNotices => QualityNotices.Count > 0;
    public bool HasAndroidBackgroundImage => !string.IsNullOrWhiteSpace(AndroidBackgroundImagePath);
    public string AndroidForegroundScaleText => $"{AndroidForegroundScalePercent}%";
    public string IosForegroundScaleText => $"{IosForegroundScalePercent}%";

    /// <summary>
    /// These radio-button adapters act only on true. A button being unchecked therefore never
    /// changes the mode, and the getters are refreshed through NotifyPropertyChangedFor on the
    /// backing enum.
    /// </summary>
    public bool IsCreateUniqueMode
    {
        get => ConflictMode == IconExistingConflictMode.CreateUniqueSubfolder;
        set { if (value) ConflictMode = IconExistingConflictMode.CreateUniqueSubfolder; }
    }

    public bool IsOverwriteBackupMode
    {
        get => ConflictMode == IconExistingConflictMode.OverwriteWithBackup;
        set { if (value) ConflictMode = IconExistingConflictMode.OverwriteWithBackup; }
    }

    public bool IsAndroidSafeZonePreview
    {
        get => PreviewMode == IconPreviewMode.AndroidSafeZone;
        set { if (value) PreviewMode = IconPreviewMode.AndroidSafeZone; }
    }

    public bool IsAndroidCirclePreview
    {
        get => PreviewMode == IconPreviewMode.AndroidCircle;
        set { if (value) PreviewMode = IconPreviewMode.AndroidCircle; }
    }

    public bool IsAndroidRoundedPreview
    {
        get => PreviewMode == IconPreviewMode.AndroidRoundedSquare;
        set { if (value) PreviewMode = IconPreviewMode.AndroidRoundedSquare; }
    }

    public bool IsAndroidSquirclePreview
    {
        get => PreviewMode == IconPreviewMode.AndroidSquircle;
        set { if (value) PreviewMode = IconPreviewMode.AndroidSquircle; }
    }

    public bool IsAndroidTeardropPreview
    {
        get => PreviewMode == IconPreviewMode.AndroidTeardrop;
        set { if (value) PreviewMode = IconPreviewMode.AndroidTeardrop; }
    }

    public bool IsIosPreview
    {
        get => PreviewMode == IconPreviewMode.IosRounded;
        set { if (value) PreviewMode = IconPreviewMode.IosRounded; }
    }

    public bool IsWindowsPreview
    {
        get => PreviewMode == IconPreviewMode.WindowsDesktop;
        set { if (value) PreviewMode = IconPreviewMode.WindowsDesktop; }
    }

    /// <summary>
    /// Matches OnShowSafeZoneGuideChanged, which re-renders only in the safe-zone mode.
    /// </summary>
    public bool ShowSafeZoneSwitch => PreviewMode == IconPreviewMode.AndroidSafeZone;

    public Task OnNavigatedToAsync()
    {
        OnPropertyChanged(nameof(CanEditSource));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Leaving the page cancels any load or preview in flight. Their own finally blocks release the
    /// tokens and busy flags.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _loadCts?.Cancel();
        _previewCts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Entering the configure step refreshes the summary and renders at once, skipping the 70 ms
    /// debounce.
    /// </summary>
    protected override async Task OnEnteredStepAsync(ToolWizardStep step)
    {
        OnPropertyChanged(nameof(CanEditSource));

        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            RefreshPlanSummary();
            await SchedulePreviewRenderAsync(immediate: true);
        }
    }

    /// <summary>
    /// Checks in order: at least one platform, a source file that still exists, then for
    /// overwrite-with-backup a confirmation listing every conflicting path. Any false result stops
    /// the run.
    /// </summary>
    protected override async Task<bool> CanStartExecutionAsync()
    {
        if (!GenerateWindowsIco && !GenerateAndroid && !GenerateIos)
        {
            await DialogService.ShowNoticeAsync("还没有选平台", "请至少勾选 Windows、Android 或 iOS 中的一个平台。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        if (string.IsNullOrWhiteSpace(SourceImagePath) || !File.Exists(SourceImagePath))
        {
            await DialogService.ShowNoticeAsync("找不到源图", "请返回第 1 步重新选择图标原图。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        // The plan is rebuilt here so the conflict list reflects the disk as it is at start time,
        // not when the summary was last refreshed.
        var plan = _processor.BuildPlan(SourceImagePath, BuildOptions());
        if (ConflictMode == IconExistingConflictMode.OverwriteWithBackup && plan.ExistingConflictCount > 0)
        {
            var conflictPaths = plan.Files.Where(f => f.AlreadyExists).Select(f => f.FullPath).ToList();
            if (!await ConfirmOverwriteBackupSpaceAsync(conflictPaths, "旧图标文件"))
            {
                return false;
            }
        }

        return true;
    }

    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        // The null-forgiving operator relies on CanStartExecutionAsync having already checked the
        // path.
        var sourcePath = SourceImagePath!;
        var options = BuildOptions();
        // Progress<T> posts to the synchronization context captured when it is created here, so
        // ReportProgress runs on the UI thread.
        var progress = new Progress<ImageBatchProgress>(p => ReportProgress(p.Completed, p.Total, p.CurrentFileName));

        var result = await _processor.GenerateAsync(sourcePath, options, progress, ct);
        // Each row shows platform and relative path. The detail is the spec on success, otherwise
        // the item message or a generic failure text, and a size appears only when the byte count
        // is positive.
        var resultItems = result.Items.Select(i => new ToolResultItem(
            $"[{i.Platform}] {i.RelativePath}",
            i.Status == BatchItemStatus.Succeeded ? i.SpecDescription : (i.Message ?? "生成失败"),
            i.Status,
            i.OutputBytes > 0 ? ByteSize.Format(i.OutputBytes) : null,
            i.FullPath));

        // The completion line appears only when nothing failed and the run was not cancelled.
        var completion = result.FailedCount == 0 && !result.WasCancelled
            ? $"已全部生成到 {result.TargetRootFolder}，总计 {BraroLio.Core.Cleanup.ByteSize.Format(result.TotalOutputBytes)}。"
            : null;

        // Headline priority: cancelled first, then all succeeded, then a partial count such as 10
        // generated and 2 failed.
        ApplyCustomResult(
            resultItems,
            result.SucceededCount,
            result.SkippedCount,
            result.FailedCount,
            result.WasCancelled,
            result.BackupBatch,
            result.TargetRootFolder,
            result.WasCancelled
                ? "已停止生成"
                : result.FailedCount == 0
                    ? $"已生成全部 {result.SucceededCount} 个图标文件"
                    : $"已生成 {result.SucceededCount} 个，另有 {result.FailedCount} 个失败",
            completion);
    }

    /// <summary>
    /// Clears the source, its caches, the notices and the background image. Platform toggles,
    /// scales, icon name, output folder and colour keep their values for the next set.
    /// </summary>
    protected override Task OnResetAsync()
    {
        _loadCts?.Cancel();
        _previewCts?.Cancel();
        SourceImagePath = null;
        _cachedSourcePath = null;
        _cachedSourcePreviewBuffer = null;
        SourceThumbnailBitmap = null;
        SourceFileName = string.Empty;
        SourceDirectoryHint = string.Empty;
        SourceMetaSummary = string.Empty;
        QualityNotices.Clear();
        // HasQualityNotices is computed, so clearing the collection must be announced by hand.
        OnPropertyChanged(nameof(HasQualityNotices));
        InspectStatusText = string.Empty;
        PreviewBitmap = null;
        CanAdvanceFromStep1 = false;
        ClearAndroidBackgroundImage();
        FooterHint = "拖入或选择 1 张高清图标即可开始。";
        return Task.CompletedTask;
    }

    /// <summary>
    /// The stored flag is the inverse of expanded and is saved at once, so the choice survives a
    /// restart.
    /// </summary>
    [RelayCommand]
    private void ToggleGuide()
    {
        IsGuideExpanded = !IsGuideExpanded;
        _settings.Current.IconGeneratorGuideDismissed = !IsGuideExpanded;
        _settings.Save();
    }

    [RelayCommand]
    private async Task PickSourceImageAsync()
    {
        var files = Dialogs.PickFiles(
            "选择应用图标原图",
            ImageDialogFilter);
        // Only the first picked file is used.
        if (files.Count > 0)
        {
            await LoadSourceImageAsync(files[0]);
        }
    }

    /// <summary>
    /// Collects image files from the dropped paths on a worker thread under its own load token,
    /// then loads only the first match.
    /// </summary>
    [RelayCommand]
    private async Task DropFilesAsync(string[]? paths)
    {
        if (paths is null || paths.Length == 0)
        {
            return;
        }

        using var cts = new CancellationTokenSource();
        _loadCts?.Cancel();
        _loadCts = cts;
        var ct = cts.Token;

        List<string> collected;
        try
        {
            collected = await Task.Run(() => ImageService.CollectImageFiles(paths, false, ct, null, 1), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Released only if no newer load has replaced this token.
            if (ReferenceEquals(_loadCts, cts))
            {
                _loadCts = null;
            }
        }

        if (collected.Count > 0)
        {
            await LoadSourceImageAsync(collected[0]);
        }
    }

    /// <summary>
    /// Loads the background preview before storing anything. A failed read therefore keeps the
    /// earlier background and shows the error as a notice.
    /// </summary>
    [RelayCommand]
    private async Task PickAndroidBackgroundImageAsync()
    {
        var files = Dialogs.PickFiles(
            "选择安卓自适应图标背景图",
            ImageDialogFilter);
        if (files.Count == 0)
        {
            return;
        }

        // A full path keeps the cache key and the option path identical.
        var full = Path.GetFullPath(files[0]);
        if (!File.Exists(full))
        {
            return;
        }

        try
        {
            var previewBuffer = await _images.LoadPreviewAsync(full, 512);
            _cachedBgPath = full;
            _cachedBgPreviewBuffer = previewBuffer;
            AndroidBackgroundImagePath = full;
            AndroidBackgroundFileName = Path.GetFileName(full);
            if (IsStep2)
            {
                await SchedulePreviewRenderAsync(immediate: true);
            }
        }
        catch (Exception ex)
        {
            await DialogService.ShowNoticeAsync("背景图读取失败", ex.Message, "知道了", InfoBarSeverity.Informational);
        }
    }

    [RelayCommand]
    private void ClearAndroidBackgroundImage()
    {
        AndroidBackgroundImagePath = null;
        AndroidBackgroundFileName = string.Empty;
        _cachedBgPath = null;
        _cachedBgPreviewBuffer = null;
        if (IsStep2)
        {
            // Fire-and-forget; the render handles its own cancellation.
            _ = SchedulePreviewRenderAsync(immediate: true);
        }
    }

    [RelayCommand]
    private void ResetAndroidSafeScale()
    {
        // Restores the same 62 percent that the field starts with.
        AndroidForegroundScalePercent = 62;
    }

    [RelayCommand]
    private void SetPresetBackgroundColor(string? hex)
    {
        // "suggested" matches in any letter case. Any other value goes straight to
        // BackgroundColorHex, and its change hook flags text that fails to parse.
        if (string.Equals(hex, "suggested", StringComparison.OrdinalIgnoreCase))
        {
            BackgroundColorHex = _suggestedColor.ToHex();
        }
        else
        {
            BackgroundColorHex = hex!;
        }
    }

    [RelayCommand]
    private void BrowseOutputDirectory()
    {
        // Only the first chosen folder is used.
        var folders = Dialogs.PickFolders("选择图标导出文件夹");
        if (folders.Count > 0)
        {
            OutputDirectory = folders[0];
        }
    }

    /// <summary>
    /// Does nothing while defaults are being applied. Otherwise it updates the step-2 gate, the
    /// caption and the plan, and queues a debounced preview only when the caller says the change is
    /// visible in the current mode. For example, WindowsKeepAlpha toggled in an Android mode does
    /// not re-render.
    /// </summary>
    private void OnConfigChanged(bool renderPreview = false)
    {
        if (_suppressUpdates)
        {
            return;
        }

        CanAdvanceFromStep2 = GenerateWindowsIco || GenerateAndroid || GenerateIos;
        UpdatePreviewHeaderAndCaption();
        RefreshPlanSummary();
        if (renderPreview && IsStep2)
        {
            _ = SchedulePreviewRenderAsync(immediate: false);
        }
    }

    /// <summary>
    /// Inspects metadata first and then loads the 512-pixel preview, both under a fresh load token.
    /// All view state is assigned only after both awaits and a final cancellation check, so a
    /// superseded load never overwrites a newer image.
    /// </summary>
    private async Task LoadSourceImageAsync(string path)
    {
        var full = Path.GetFullPath(path);
        // A missing file returns silently and leaves the current source in place.
        if (!File.Exists(full))
        {
            return;
        }

        using var cts = new CancellationTokenSource();
        _loadCts?.Cancel();
        _loadCts = cts;
        var ct = cts.Token;
        IsInspecting = true;
        InspectStatusText = "正在读取图标尺寸与透明度…";
        CanAdvanceFromStep1 = false;

        try
        {
            var meta = await _images.InspectAsync(full, ct);
            var previewBuffer = await _images.LoadPreviewAsync(full, 512, ct);
            // The preview load may finish after a newer load has started; this check drops its
            // result.
            ct.ThrowIfCancellationRequested();

            var inspection = IconGeneratorProcessor.InspectSourceBuffer(meta, previewBuffer);
            SourceImagePath = full;
            _cachedSourcePath = full;
            _cachedSourcePreviewBuffer = previewBuffer;
            SourceFileName = Path.GetFileName(full);
            SourceDirectoryHint = Path.GetDirectoryName(full) ?? string.Empty;
            SourceThumbnailBitmap = previewBuffer.ToBitmapSource();
            SourceMetaSummary = $"{meta.Width} × {meta.Height} 像素 · {ImageFormatHelper.GetDisplayName(meta.Format)} · {(inspection.HasUsableTransparency ? "含透明通道" : "无透明背景")} · {ByteSize.Format(meta.FileSizeBytes)}";
            IsSquareSource = inspection.IsSquare;
            HasTransparentBackground = inspection.HasUsableTransparency;

            QualityNotices.Clear();
            foreach (var note in inspection.Notices)
            {
                QualityNotices.Add(note);
            }
            OnPropertyChanged(nameof(HasQualityNotices));

            _suggestedColor = inspection.SuggestedBackgroundColor;

            // BackgroundColorHex still updates the colour, swatch and caption here but skips the
            // preview. The IconName and OutputDirectory hooks do not check the flag, so each of
            // them still refreshes the plan.
            _suppressUpdates = true;
            try
            {
                var nameWithoutExt = Path.GetFileNameWithoutExtension(full);
                // Example: "logo.png" gives IconName "logo"; a name that is only whitespace falls
                // back to "AppIcon".
                IconName = string.IsNullOrWhiteSpace(nameWithoutExt) ? "AppIcon" : nameWithoutExt;
                OutputDirectory = SourceDirectoryHint;
                BackgroundColorHex = _suggestedColor.ToHex();
            }
            finally
            {
                _suppressUpdates = false;
            }

            InspectStatusText = inspection.Notices.Count == 0
                ? "源图清晰且为正方形，可以直接进入下一步调安全区。"
                : "已读取原图，留意上方尺寸与透明提示；可以直接进入下一步。";
            CanAdvanceFromStep1 = true;
            FooterHint = "源图已就绪，点击下一步可以预览各平台裁切效果。";
            // A single refresh after all defaults are set covers the changes the flag held back.
            RefreshPlanSummary();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Clearing the path and cache blocks step 1 and makes any preview draw nothing.
            SourceImagePath = null;
            _cachedSourcePath = null;
            _cachedSourcePreviewBuffer = null;
            SourceThumbnailBitmap = null;
            InspectStatusText = "无法读取此图片：" + ex.Message;
            CanAdvanceFromStep1 = false;
        }
        finally
        {
            // Only the owning load clears IsInspecting, so an older load that ends late cannot
            // hide the spinner of a newer one.
            if (ReferenceEquals(_loadCts, cts))
            {
                _loadCts = null;
                IsInspecting = false;
            }
        }
    }

    /// <summary>
    /// Without a cached source it clears the preview and returns. Otherwise it cancels any pending
    /// render and, when not immediate, waits 70 ms. A slider dragged quickly cancels each pending
    /// delay in turn, so only the last value renders.
    /// </summary>
    private async Task SchedulePreviewRenderAsync(bool immediate)
    {
        if (string.IsNullOrWhiteSpace(_cachedSourcePath) || _cachedSourcePreviewBuffer is null)
        {
            PreviewBitmap = null;
            return;
        }

        using var cts = new CancellationTokenSource();
        _previewCts?.Cancel();
        _previewCts = cts;
        var ct = cts.Token;
        IsRenderingPreview = true;

        try
        {
            if (!immediate)
            {
                await Task.Delay(70, ct);
            }

            // Settings are copied on the UI thread before Task.Run, so the worker never reads
            // view-model properties.
            var src = _cachedSourcePreviewBuffer;
            var bg = _cachedBgPreviewBuffer;
            var options = BuildOptions();
            var mode = PreviewMode;
            var showGuide = ShowSafeZoneGuide;

            var composed = await Task.Run(() => _processor.RenderPreview(src, bg, options, mode, showGuide), ct);
            // Discards a render that finished after a newer one had already been requested.
            ct.ThrowIfCancellationRequested();
            PreviewBitmap = composed.ToBitmapSource();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (ReferenceEquals(_previewCts, cts))
            {
                _previewCts = null;
                IsRenderingPreview = false;
            }
        }
    }

    /// <summary>
    /// With no platform chosen it blocks step 2, and with no source it shows a placeholder.
    /// Otherwise it asks the processor for a plan and lists only platforms with a nonzero file
    /// count. For example, 1 Windows file and 11 iOS files give a total of 12 with two parts joined
    /// by " + ".
    /// </summary>
    private void RefreshPlanSummary()
    {
        if (!GenerateWindowsIco && !GenerateAndroid && !GenerateIos)
        {
            PlannedSummaryText = "请至少勾选一个平台。";
            PlannedOutputFolderText = string.Empty;
            ConflictHintText = string.Empty;
            CanAdvanceFromStep2 = false;
            return;
        }

        CanAdvanceFromStep2 = true;

        if (string.IsNullOrWhiteSpace(SourceImagePath))
        {
            PlannedSummaryText = "选图后将在此处列出详细文件数。";
            PlannedOutputFolderText = string.Empty;
            ConflictHintText = string.Empty;
            return;
        }

        var plan = _processor.BuildPlan(SourceImagePath, BuildOptions());
        var parts = new List<string>();
        if (plan.WindowsFileCount > 0)
        {
            parts.Add($"桌面 {plan.WindowsFileCount} 个 .ico");
        }

        if (plan.AndroidFileCount > 0)
        {
            parts.Add($"安卓 {plan.AndroidFileCount} 个");
        }

        if (plan.IosFileCount > 0)
        {
            parts.Add($"苹果 {plan.IosFileCount} 个");
        }

        PlannedSummaryText = $"共生成 {plan.Files.Count} 个文件（{string.Join(" + ", parts)}）";
        PlannedOutputFolderText = "保存目录：" + plan.TargetRootFolder;
        // The backup hint appears only when overwrite mode is on and the plan found existing
        // files.
        ConflictHintText = ConflictMode == IconExistingConflictMode.OverwriteWithBackup && plan.ExistingConflictCount > 0
            ? $"发现 {plan.ExistingConflictCount} 个同名旧文件，生成前会自动备份并支持一键还原。"
            : string.Empty;
    }

    /// <summary>
    /// Captions embed the current scale, hex text and alpha choice, which is why the scale, colour
    /// and alpha hooks run this again. An unknown mode yields empty texts.
    /// </summary>
    private void UpdatePreviewHeaderAndCaption()
    {
        (string caption, string explanation) = PreviewMode switch
        {
            IconPreviewMode.AndroidSafeZone => (
                $"安卓自适应完整画布（绿色虚线圆为 61% 安全区 · 当前前景 {AndroidForegroundScalePercent}%）",
                "绿圈以内的内容在任何安卓手机形状裁切下都不会被切掉；外圈灰框是常见桌面显示边界。"),
            IconPreviewMode.AndroidCircle => (
                $"安卓圆形图标实际效果（前景 {AndroidForegroundScalePercent}%）",
                "原生 Pixel / 类原生安卓桌面常见圆形遮罩效果。"),
            IconPreviewMode.AndroidRoundedSquare => (
                $"安卓圆角矩形实际效果（前景 {AndroidForegroundScalePercent}%）",
                "小米、华为、OPPO 等多数国产安卓机默认圆角矩形效果。"),
            IconPreviewMode.AndroidSquircle => (
                $"安卓超椭圆（Squircle）实际效果（前景 {AndroidForegroundScalePercent}%）",
                "三星 One UI 等使用的平滑方圆过渡效果。"),
            IconPreviewMode.AndroidTeardrop => (
                $"安卓水滴形实际效果（前景 {AndroidForegroundScalePercent}%）",
                "部分厂商主题或启动器使用的水滴裁切，右下角最易切到文字/边角。"),
            IconPreviewMode.IosRounded => (
                $"苹果 iOS 主屏幕图标效果（前景 {IosForegroundScalePercent}% · 底色 {BackgroundColorHex} · 无透明）",
                "已自动用底色填充透明区域并移除透明通道，避免 App Store 审核报错 ITMS-90717。"),
            IconPreviewMode.WindowsDesktop => (
                $"Windows 桌面多尺寸 .ico 效果（16 ~ 256 px 共 7 个尺寸 · {(WindowsKeepAlpha ? "保留透明" : "纯色实底")}）",
                "打包进 Windows 桌面程序、Unity / UE 可执行文件的多分辨率图标。"),
            _ => (string.Empty, string.Empty)
        };

        PreviewCaption = caption;
        PreviewModeExplanation = explanation;
    }

    /// <summary>
    /// Uses an image background whenever a background path is set, and otherwise a solid colour.
    /// The colour comes from _activeBgColor rather than the hex text. A blank output folder becomes
    /// null and a blank name becomes "AppIcon".
    /// </summary>
    private IconGeneratorOptions BuildOptions() => new()
    {
        GenerateWindowsIco = GenerateWindowsIco,
        WindowsKeepAlpha = WindowsKeepAlpha,
        GenerateAndroid = GenerateAndroid,
        AndroidForegroundScalePercent = AndroidForegroundScalePercent,
        AndroidBackgroundMode = HasAndroidBackgroundImage ? IconBackgroundMode.ImageFile : IconBackgroundMode.SolidColor,
        AndroidBackgroundImagePath = AndroidBackgroundImagePath,
        IncludeAndroidStoreAndXml = IncludeAndroidStoreAndXml,
        GenerateIos = GenerateIos,
        IosForegroundScalePercent = IosForegroundScalePercent,
        BackgroundColor = _activeBgColor,
        OutputDirectory = string.IsNullOrWhiteSpace(OutputDirectory) ? null : OutputDirectory,
        IconName = string.IsNullOrWhiteSpace(IconName) ? "AppIcon" : IconName,
        ConflictMode = ConflictMode
    };

    /// <summary>
    /// Platform toggles only refresh the gate and the plan. Option hooks request a preview only
    /// when the current preview mode shows that option.
    /// </summary>
    partial void OnGenerateWindowsIcoChanged(bool value) => OnConfigChanged();
    partial void OnWindowsKeepAlphaChanged(bool value) => OnConfigChanged(PreviewMode == IconPreviewMode.WindowsDesktop);
    partial void OnGenerateAndroidChanged(bool value) => OnConfigChanged();
    partial void OnAndroidForegroundScalePercentChanged(int value)
    {
        OnPropertyChanged(nameof(AndroidForegroundScaleText));
        // Any of the five Android preview modes shows the foreground scale, so each of them
        // re-renders.
        OnConfigChanged(PreviewMode is IconPreviewMode.AndroidSafeZone or IconPreviewMode.AndroidCircle or IconPreviewMode.AndroidRoundedSquare or IconPreviewMode.AndroidSquircle or IconPreviewMode.AndroidTeardrop);
    }

    partial void OnIncludeAndroidStoreAndXmlChanged(bool value) => OnConfigChanged();
    partial void OnGenerateIosChanged(bool value) => OnConfigChanged();
    partial void OnIosForegroundScalePercentChanged(int value)
    {
        OnPropertyChanged(nameof(IosForegroundScaleText));
        OnConfigChanged(PreviewMode == IconPreviewMode.IosRounded);
    }

    /// <summary>
    /// A valid hex updates the active colour, swatch and caption, and queues a debounced preview on
    /// step 2 unless defaults are being applied. Invalid text only raises the error flag and keeps
    /// the previous colour.
    /// </summary>
    partial void OnBackgroundColorHexChanged(string value)
    {
        if (RgbColor.TryParseHex(value, out var color))
        {
            HasInvalidHex = false;
            _activeBgColor = color;
            BackgroundSwatchBrush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
            UpdatePreviewHeaderAndCaption();
            if (!_suppressUpdates && IsStep2)
            {
                _ = SchedulePreviewRenderAsync(immediate: false);
            }
        }
        else
        {
            HasInvalidHex = true;
        }
    }

    /// <summary>
    /// These call RefreshPlanSummary directly, bypassing OnConfigChanged and its suppression check.
    /// </summary>
    partial void OnIconNameChanged(string value) => RefreshPlanSummary();
    partial void OnOutputDirectoryChanged(string value) => RefreshPlanSummary();
    partial void OnConflictModeChanged(IconExistingConflictMode value) => RefreshPlanSummary();
    /// <summary>
    /// A mode switch renders at once, without the debounce.
    /// </summary>
    partial void OnPreviewModeChanged(IconPreviewMode value)
    {
        UpdatePreviewHeaderAndCaption();
        if (IsStep2)
        {
            _ = SchedulePreviewRenderAsync(immediate: true);
        }
    }

    /// <summary>
    /// The guide overlay exists only in the safe-zone mode, so toggling it elsewhere does not
    /// re-render.
    /// </summary>
    partial void OnShowSafeZoneGuideChanged(bool value)
    {
        if (IsStep2 && PreviewMode == IconPreviewMode.AndroidSafeZone)
        {
            _ = SchedulePreviewRenderAsync(immediate: true);
        }
    }
}
