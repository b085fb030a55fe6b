/*
 * Runs a three-step wizard that turns one landscape key-art image into a set of Steam store,
 * library and community images, with an optional vertical source and an optional title logo. Step
 * 1 loads and inspects the source and caches a downscaled preview buffer. Step 2 lets the user
 * pick slots and tune crop, focus, darkening, logo overlay, colour, format and conflict handling,
 * and each change re-renders the current slot on a worker thread. Step 3 passes the same options
 * to the processor to write files and report results. BuildOptions is the only place where view
 * state becomes processor options, so the plan summary, the preview and generation all agree. Two
 * cancellation slots, one for loading and one for rendering, let a newer request cancel an older
 * one.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>一键生成 Steam 商店页与游戏库全套素材图的三步向导。</summary>
public sealed partial class SteamStoreAssetsViewModel : ToolStepViewModelBase, INavigationAware
{
    private readonly ImageService _images;
    private readonly SteamStoreAssetsProcessor _processor;
    private readonly AppSettingsService _settings;
    /// <summary>
    /// Token source of the current file collection or source load; a newer load cancels it through
    /// CancellationSlot.Replace.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Token source of the current preview render, kept apart from loading so a render never
    /// cancels a load.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    /// <summary>
    /// Preview rendering checks these cached fields, not SourceImagePath, to decide whether
    /// anything can be drawn. Both fields are set together only after a load succeeds.
    /// </summary>
    private string?   _cachedSourcePath;
    private ImageBuffer? _cachedSourcePreviewBuffer;
    private ImageBuffer? _cachedVerticalPreviewBuffer;
    private ImageBuffer? _cachedLogoPreviewBuffer;
    /// <summary>
    /// Replaced by the inspection's suggested colour after each successful load; the "suggested"
    /// colour preset reads it back.
    /// </summary>
    private RgbColor _suggestedColor = new(0x12, 0x16, 0x1C);
    /// <summary>
    /// Last colour whose hex text parsed. Invalid text leaves it unchanged, so BuildOptions keeps
    /// using the previous valid colour.
    /// </summary>
    private RgbColor _activeBgColor  = new(0x12, 0x16, 0x1C);
    /// <summary>
    /// While true, slot callbacks and TriggerPreviewUpdate return early, so bulk assignments do not
    /// start one refresh or render per property.
    /// </summary>
    private bool _suppressUpdates;

    public SteamStoreAssetsViewModel(IDialogService dialogs, ImageService images, AppSettingsService settings) : base(dialogs)
    {
        _images = images;
        // The processor is built here around the same image service instead of being injected.
        _processor = new SteamStoreAssetsProcessor(images);
        _settings = settings;
        // The guide starts expanded unless the user has collapsed it before; ToggleGuide persists
        // that choice.
        _isGuideExpanded = !settings.Current.SteamStoreAssetsGuideDismissed;

        // 初始化数据列表
        foreach (var spec in SteamStoreAssetsProcessor.AllSpecs)
        {
            // Each item gets two callbacks, one for selection changes and one for asking to be
            // previewed, so the item never touches view-model state directly.
            var item = new SteamSlotOptionItem(spec, spec.DefaultSelected, OnSlotSelectionChanged, SelectPreviewSlot);
            AllSlotItems.Add(item);

            // The same item instance goes into AllSlotItems and into exactly one group list. A
            // checkbox in a group list therefore changes the selection that GetSelectedSlots
            // reads. Any group other than Store or Library lands in the community list.
            switch (spec.Group)
            {
                case SteamAssetGroup.Store: StoreSlotItems.Add(item); break;
                case SteamAssetGroup.Library:   LibrarySlotItems.Add(item); break;
                default:                        CommunitySlotItems.Add(item); break;
            }
        }

        // Aligns the items' active markers and the caption with the default PreviewSlot. With no
        // source yet, the summary only reports how many slots are selected.
        SyncActivePreviewItem();
        UpdatePreviewHeaderAndCaption();
        RefreshPlanSummary();
    }

    protected override string UsageFeatureId => "tool.steam_store";

    // ======================== 步骤抽象重写 ========================
    public override string Step1Title       => "选主视觉图";
    public override string Step1Subtitle    => "放进 1 张高清横版游戏主视觉图";
    public override string Step2Title       => "裁切与预览";
    public override string Step2Subtitle    => "看商店头图、库封面与安全区";
    public override string Step3Title       => "导出与清单";
    public override string Step3Subtitle    => "查看生成文件与 Steam 上传栏位";

    public override string Step1NextButtonText => "下一步：裁切与预览";
    public override string Step2ExecuteButtonText => "生成 Steam 全套图";
    public override string ResetButtonText => "再做一套";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGuideCollapsed))]
    private bool _isGuideExpanded;

    public bool IsGuideCollapsed => !IsGuideExpanded;

    // ======================== 视图状态 ========================
    public ObservableCollection<SteamSlotOptionItem> AllSlotItems      { get; } = new();
    public ObservableCollection<SteamSlotOptionItem> StoreSlotItems    { get; } = new();
    public ObservableCollection<SteamSlotOptionItem> LibrarySlotItems  { get; } = new();
    public ObservableCollection<SteamSlotOptionItem> CommunitySlotItems { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceImage))]
    [NotifyPropertyChangedFor(nameof(ShowNoSourceState))]
    private string? _sourceImagePath;

    [ObservableProperty] private BitmapSource? _sourceThumbnailBitmap;
    [ObservableProperty] private string _sourceFileName     = string.Empty;
    [ObservableProperty] private string _sourceDirectoryHint = string.Empty;
    [ObservableProperty] private string _sourceMetaSummary  = string.Empty;
    [ObservableProperty] private bool _isInspecting;
    [ObservableProperty] private string _inspectStatusText  = string.Empty;
    public ObservableCollection<string> QualityNotices { get; } = new();

    // 辅助图片（竖版原图 / Logo）状态
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerticalSourceImage))]
    private string? _verticalSourceImagePath;

    [ObservableProperty] private string _verticalSourceFileName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogoImage))]
    private string? _logoImagePath;

    [ObservableProperty] private string _logoFileName = string.Empty;

    // 裁切控件
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCoverCropMode))]
    [NotifyPropertyChangedFor(nameof(IsBlurBackdropMode))]
    private SteamCropMode _cropMode;

    /// <summary>
    /// Signed percentages with 0 meaning centred; BuildOptions divides them by 100, so -30 is sent
    /// as -0.3.
    /// </summary>
    [ObservableProperty] private double _focusXPercent;
    [ObservableProperty] private double _focusYPercent;
    /// <summary>
    /// Debounced slider values; each change updates its text property and schedules a render after
    /// the 70 ms delay in SchedulePreviewRenderAsync.
    /// </summary>
    [ObservableProperty] private int _backdropDarkenPercent = 32;
    [ObservableProperty] private int _pageBackgroundDarkenPercent = 35;
    [ObservableProperty] private bool _overlayLogoOnCapsules;
    [ObservableProperty] private int _logoScalePercent = 52;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLogoBottomPosition))]
    [NotifyPropertyChangedFor(nameof(IsLogoCenterPosition))]
    private SteamLogoOverlayPosition _logoPosition;

    // 背景色
    [ObservableProperty] private string _backgroundColorHex    = "#12161C";
    [ObservableProperty] private Brush _backgroundSwatchBrush  = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x1C));
    [ObservableProperty] private bool _hasInvalidHex;

    // 导出与上传提示状态
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPngCapsuleFormat))]
    [NotifyPropertyChangedFor(nameof(IsJpgCapsuleFormat))]
    private SteamCapsuleOutputFormat _capsuleFormat;

    [ObservableProperty] private string _packagePrefix = "GameName";
    [ObservableProperty] private string _outputDirectory = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCreateUniqueMode))]
    [NotifyPropertyChangedFor(nameof(IsOverwriteBackupMode))]
    private SteamExistingConflictMode _conflictMode;

    [ObservableProperty] private string _plannedSummaryText = "请至少勾选一种要生成的尺寸。";
    [ObservableProperty] private string _plannedOutputFolderText = string.Empty;
    [ObservableProperty] private string _conflictHintText = string.Empty;

    // 预览
    [ObservableProperty] private SteamAssetSlot _previewSlot;
    [ObservableProperty] private bool _showSafeZoneGuide = true;
    [ObservableProperty] private BitmapSource? _previewBitmap;
    [ObservableProperty] private string _previewCaption = string.Empty;
    [ObservableProperty] private string _previewSteamworksHint = string.Empty;
    [ObservableProperty] private string _previewAuditTip = string.Empty;
    [ObservableProperty] private bool _isRenderingPreview;

    // 格式文本映射
    public string FocusXText => FocusXPercent == 0 ? "居中" : FocusXPercent > 0 ? $"偏右 {(int)FocusXPercent}%" : $"偏左 {Math.Abs((int)FocusXPercent)}%";
    public string FocusYText => FocusYPercent == 0 ? "居中" : FocusYPercent > 0 ? $"偏下 {(int)FocusYPercent}%" : $"偏上 {Math.Abs((int)FocusYPercent)}%";
    public string BackdropDarkenText => $"{BackdropDarkenPercent}%";
    public string PageBackgroundDarkenText => $"{PageBackgroundDarkenPercent}%";
    public string LogoScaleText => $"{LogoScalePercent}%";

    /// <summary>
    /// Not raised automatically when IsStep1 or IsBusy change, so navigation and step entry raise
    /// it by hand.
    /// </summary>
    public bool CanEditSource => IsStep1 && !IsBusy;

    public bool HasSourceImage => !string.IsNullOrWhiteSpace(SourceImagePath);
    public bool ShowNoSourceState => !HasSourceImage;
    public bool HasQualityNotices => QualityNotices.Count > 0;
    public bool HasVerticalSourceImage => !string.IsNullOrWhiteSpace(VerticalSourceImagePath);
    public bool HasLogoImage => !string.IsNullOrWhiteSpace(LogoImagePath);

    /// <summary>
    /// Radio-button binding: only a true value is acted on. Unchecking is ignored because checking
    /// the sibling button sets the mode, and both flags are notified from the enum property.
    /// </summary>
    public bool IsCoverCropMode
    {
        get => CropMode == SteamCropMode.CoverCrop;
        set { if (value) CropMode = SteamCropMode.CoverCrop; }
    }

    public bool IsBlurBackdropMode
    {
        get => CropMode == SteamCropMode.BlurBackdropFit;
        set { if (value) CropMode = SteamCropMode.BlurBackdropFit; }
    }

    public bool IsLogoBottomPosition
    {
        get => LogoPosition == SteamLogoOverlayPosition.BottomSafe;
        set { if (value) LogoPosition = SteamLogoOverlayPosition.BottomSafe; }
    }

    public bool IsLogoCenterPosition
    {
        get => LogoPosition == SteamLogoOverlayPosition.Center;
        set { if (value) LogoPosition = SteamLogoOverlayPosition.Center; }
    }

    public bool IsPngCapsuleFormat
    {
        get => CapsuleFormat == SteamCapsuleOutputFormat.Png;
        set { if (value) CapsuleFormat = SteamCapsuleOutputFormat.Png; }
    }

    public bool IsJpgCapsuleFormat
    {
        get => CapsuleFormat == SteamCapsuleOutputFormat.Jpg;
        set { if (value) CapsuleFormat = SteamCapsuleOutputFormat.Jpg; }
    }

    public bool IsCreateUniqueMode
    {
        get => ConflictMode == SteamExistingConflictMode.CreateUniqueSubfolder;
        set { if (value) ConflictMode = SteamExistingConflictMode.CreateUniqueSubfolder; }
    }

    public bool IsOverwriteBackupMode
    {
        get => ConflictMode == SteamExistingConflictMode.OverwriteWithBackup;
        set { if (value) ConflictMode = SteamExistingConflictMode.OverwriteWithBackup; }
    }

    // ======================== INavigationAware ========================
    public Task OnNavigatedToAsync()
    {
        // Re-evaluates editability on return, since step or busy state may have changed while the
        // page was hidden.
        OnPropertyChanged(nameof(CanEditSource));
        return Task.CompletedTask;
    }

    public Task OnNavigatedFromAsync()
    {
        // Leaving the page cancels any pending load or render. Their finally blocks still run and
        // clear their own busy flags.
        _loadCts?.Cancel();
        _previewCts?.Cancel();
        return Task.CompletedTask;
    }

    // ======================== 进入下一阶段钩子 ========================
    protected override async Task OnEnteredStepAsync(ToolWizardStep step)
    {
        OnPropertyChanged(nameof(CanEditSource));
        // Entering step 2 recomputes the plan and renders at once without the debounce delay,
        // because renders requested in other steps were skipped.
        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            RefreshPlanSummary();
            await SchedulePreviewRenderAsync(immediate: true);
        }
    }

    // ======================== 执行前校验 ========================
    protected override async Task<bool> CanStartExecutionAsync()
    {
        // Checks run in order: at least one slot, the source file still on disk (it may have been
        // moved since step 1), then backup confirmation. The first failing check shows a notice
        // and stops the run.
        if (GetSelectedSlots().Count == 0)
        {
            await DialogService.ShowNoticeAsync("还没有选择尺寸", "请至少勾选一种要生成的 Steam 商店或游戏库图片。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        if (string.IsNullOrWhiteSpace(SourceImagePath) || !File.Exists(SourceImagePath))
        {
            await DialogService.ShowNoticeAsync("找不到主视觉图", "请返回第 1 步重新选择游戏主视觉图。", "知道了", InfoBarSeverity.Informational);
            return false;
        }

        // 验证是否会覆盖备份并检查空间
        var plan = _processor.BuildPlan(SourceImagePath!, BuildOptions());
        if (ConflictMode == SteamExistingConflictMode.OverwriteWithBackup && plan.ExistingConflictCount > 0)
        {
            // Only files that already exist are listed, so the confirmation covers exactly the
            // files that would be backed up.
            var overwritePaths = plan.Files.Where(f => f.AlreadyExists).Select(f => f.FullPath).ToList();
            var confirmed = await ConfirmOverwriteBackupSpaceAsync(overwritePaths, "旧 Steam 商店图");
            if (!confirmed) return false;
        }

        return true;
    }

    // ======================== 执行逻辑 ========================
    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        var sourcePath = SourceImagePath!;
        var options = BuildOptions();

        // Progress<T> captures the synchronization context at construction, so ReportProgress runs
        // on the thread that created it rather than the worker.
        var progress = new Progress<ImageBatchProgress>(p =>
        {
            ReportProgress(p.Completed, p.Total, p.CurrentFileName);
        });

        var result = await _processor.GenerateAsync(sourcePath, options, progress, ct);

        // A succeeded row shows the spec description plus its Steamworks section; any other row
        // shows the processor's message, or a fixed failure text when that is null. A size is
        // shown only for positive byte counts.
        var resultItems = result.Items.Select(i => new ToolResultItem(
            i.DisplayName + "  (" + i.RelativePath + ")",
            i.Status == BatchItemStatus.Succeeded ? $"{i.SpecDescription} · {SteamStoreAssetsProcessor.GetSpec(i.Slot).SteamworksSection}" : (i.Message ?? "生成失败"),
            i.Status,
            i.OutputBytes > 0 ? ByteSize.Format(i.OutputBytes) : null,
            i.FullPath));

        // The folder and total-size hint appears only when nothing failed and the run was not
        // stopped.
        var finishHint = result.FailedCount == 0 && !result.WasCancelled
            ? $"已全部导出到 {result.TargetRootFolder}，总大小 {ByteSize.Format(result.TotalOutputBytes)}。"
            : null;

        // The headline is chosen with cancellation first, then full success, then partial success.
        // For example, 9 succeeded and 2 failed gives "已生成 9 张，另有 2 张失败".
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
                    ? $"已生成 {result.SucceededCount} 张 Steam 商店与游戏库图片"
                    : $"已生成 {result.SucceededCount} 张，另有 {result.FailedCount} 张失败",
            finishHint);
    }

    /// <summary>
    /// Pending work is cancelled before state is cleared, so a late load cannot refill the fields.
    /// This method leaves crop, focus, slot selection, colour, prefix and output folder as they
    /// are, so the next set starts from the previous settings.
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
        // HasQualityNotices is computed from the collection and not tied to it, so it is raised by
        // hand after every change.
        OnPropertyChanged(nameof(HasQualityNotices));
        InspectStatusText = string.Empty;

        PreviewBitmap = null;
        CanAdvanceFromStep1 = false;

        // The clear commands are reused as plain methods; ClearLogoImage also switches off the
        // logo overlay.
        ClearVerticalSourceImage();
        ClearLogoImage();

        FooterHint = "拖入或选择 1 张高清游戏主视觉图即可开始。";
        return Task.CompletedTask;
    }

    // ======================== 命令 ========================
    [RelayCommand]
    private void ToggleGuide()
    {
        // The dismissed flag is the inverse of the new expanded state and is saved right away.
        IsGuideExpanded = !IsGuideExpanded;
        _settings.Current.SteamStoreAssetsGuideDismissed = !IsGuideExpanded;
        _settings.Save();
    }

    [RelayCommand]
    private async Task PickSourceImageAsync()
    {
        var picked = Dialogs.PickFiles(
            title: "选择游戏主视觉图",
            filter: "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp" +
                    "|PNG 图片 (*.png)|*.png" +
                    "|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg" +
                    "|TGA 贴图 (*.tga)|*.tga" +
                    "|BMP 位图 (*.bmp)|*.bmp" +
                    "|所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico");

        // Only the first picked file is used, even if the dialog returned several.
        if (picked.Count > 0)
        {
            await LoadSourceImageAsync(picked[0]);
        }
    }

    [RelayCommand]
    private async Task DropFilesAsync(string[]? paths)
    {
        if (paths is null || paths.Length == 0) return;

        // The source is registered in _loadCts, so a later drop or load cancels this collection.
        // The using block disposes it when the method ends.
        using var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _loadCts, cts);
        var ct = cts.Token;

        List<string> files;
        try
        {
            // Stops after one image file and does not scan subfolders, so dropping a folder takes
            // at most one image from its top level.
            files = await Task.Run(() => ImageService.CollectImageFiles(paths, includeSubdirectories: false, ct: ct, maxFiles: 1), ct);
        }
        catch (OperationCanceledException) { return; }
        finally { CancellationSlot.Release(ref _loadCts, cts); }

        if (files.Count > 0)
        {
            // LoadSourceImageAsync registers its own token source, replacing the one released just
            // above.
            await LoadSourceImageAsync(files[0]);
        }
    }

    [RelayCommand]
    private async Task PickVerticalSourceImageAsync()
    {
        var picked = Dialogs.PickFiles(
            title: "选择竖版构图原图（可选）",
            filter: "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp" +
                    "|PNG 图片 (*.png)|*.png" +
                    "|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg" +
                    "|TGA 贴图 (*.tga)|*.tga" +
                    "|BMP 位图 (*.bmp)|*.bmp" +
                    "|所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico");

        if (picked.Count == 0) return;

        // The path is normalised first, and a missing file is ignored without any message.
        var fullPath = Path.GetFullPath(picked[0]);
        if (!File.Exists(fullPath)) return;

        try
        {
            // Uses no cancellation token, so leaving the page does not stop this load. Fields are
            // assigned only after decoding succeeds, so a failure keeps the previous vertical
            // image.
            var buffer = await _images.LoadPreviewAsync(fullPath, 768, CancellationToken.None);
            _cachedVerticalPreviewBuffer = buffer;
            VerticalSourceImagePath = fullPath;
            VerticalSourceFileName = Path.GetFileName(fullPath);

            UpdatePreviewHeaderAndCaption();
            RefreshPlanSummary();
            // Outside step 2 no render is needed, because entering step 2 always renders.
            if (IsStep2)
            {
                await SchedulePreviewRenderAsync(immediate: true);
            }
        }
        catch (Exception ex)
        {
            await DialogService.ShowNoticeAsync("竖版图片读取失败", ex.Message, "知道了", InfoBarSeverity.Informational);
        }
    }

    [RelayCommand]
    private void ClearVerticalSourceImage()
    {
        VerticalSourceImagePath = null;
        VerticalSourceFileName = string.Empty;
        _cachedVerticalPreviewBuffer = null;

        UpdatePreviewHeaderAndCaption();
        RefreshPlanSummary();
        if (IsStep2)
        {
            // The command is synchronous, so the render is started without awaiting it.
            _ = SchedulePreviewRenderAsync(immediate: true);
        }
    }

    [RelayCommand]
    private async Task PickLogoImageAsync()
    {
        var picked = Dialogs.PickFiles(
            title: "选择透明底游戏标题 Logo（可选）",
            filter: "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp" +
                    "|PNG 图片 (*.png)|*.png" +
                    "|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg" +
                    "|TGA 贴图 (*.tga)|*.tga" +
                    "|BMP 位图 (*.bmp)|*.bmp" +
                    "|所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico");

        if (picked.Count == 0) return;

        var fullPath = Path.GetFullPath(picked[0]);
        if (!File.Exists(fullPath)) return;

        try
        {
            // Same pattern as the vertical image: decode first, then commit path and buffer, so a
            // failed read keeps any earlier logo.
            var buffer = await _images.LoadPreviewAsync(fullPath, 768, CancellationToken.None);
            _cachedLogoPreviewBuffer = buffer;
            LogoImagePath = fullPath;
            LogoFileName = Path.GetFileName(fullPath);

            // 导入 Logo 后默认勾选 Logo 透明角标选项
            var logoItem = AllSlotItems.FirstOrDefault(s => s.Slot == SteamAssetSlot.LibraryLogo);
            if (logoItem is not null)
            {
                logoItem.IsSelected = true;
            }

            UpdatePreviewHeaderAndCaption();
            RefreshPlanSummary();
            if (IsStep2)
            {
                await SchedulePreviewRenderAsync(immediate: true);
            }
        }
        catch (Exception ex)
        {
            await DialogService.ShowNoticeAsync("Logo 读取失败", ex.Message, "知道了", InfoBarSeverity.Informational);
        }
    }

    [RelayCommand]
    private void ClearLogoImage()
    {
        LogoImagePath = null;
        LogoFileName = string.Empty;
        _cachedLogoPreviewBuffer = null;
        // With no logo the overlay has nothing to draw. BuildOptions also masks the flag with
        // HasLogoImage.
        OverlayLogoOnCapsules = false;

        UpdatePreviewHeaderAndCaption();
        RefreshPlanSummary();
        if (IsStep2)
        {
            _ = SchedulePreviewRenderAsync(immediate: true);
        }
    }

    [RelayCommand]
    private void ApplySlotPreset(string preset)
    {
        // Suppression stops each item's callback from refreshing the summary or moving the
        // preview. One summary refresh follows the loop. "all" ticks every slot, "library" only
        // the library group, and any other value restores defaults plus the logo slot when a logo
        // is loaded.
        _suppressUpdates = true;
        try
        {
            foreach (var item in AllSlotItems)
            {
                item.IsSelected = preset switch
                {
                    "all"     => true,
                    "library" => item.Spec.Group == SteamAssetGroup.Library,
                    _         => item.Spec.DefaultSelected || (item.Slot == SteamAssetSlot.LibraryLogo && HasLogoImage)
                };
            }
        }
        finally
        {
            // Runs in finally so a throwing setter cannot leave updates suppressed.
            _suppressUpdates = false;
        }

        RefreshPlanSummary();
    }

    [RelayCommand]
    private void ResetFocus()
    {
        // When both values change, the first debounced render is cancelled by the second, so only
        // one render runs. Values already at 0 raise no change and start no render.
        FocusXPercent = 0;
        FocusYPercent = 0;
        // FocusXPercent/FocusYPercent individual changes trigger TriggerPreviewUpdate automatically.
    }

    [RelayCommand]
    private void SetPresetBackgroundColor(string hex)
    {
        // The keyword is matched case-insensitively. Any other text is assigned as is and checked
        // by OnBackgroundColorHexChanged, which flags bad hex.
        if (string.Equals(hex, "suggested", StringComparison.OrdinalIgnoreCase))
        {
            BackgroundColorHex = _suggestedColor.ToHex();
        }
        else
        {
            BackgroundColorHex = hex;
        }
    }

    [RelayCommand]
    private void BrowseOutputDirectory()
    {
        var picked = Dialogs.PickFolders("选择 Steam 商店图保存文件夹");
        if (picked.Count > 0)
        {
            OutputDirectory = picked[0];
        }
    }

    private void SelectPreviewSlot(SteamAssetSlot slot)
    {
        // Assigning PreviewSlot runs OnPreviewSlotChanged, which moves the active marker and
        // renders in step 2.
        PreviewSlot = slot;
    }

    private void OnSlotSelectionChanged(SteamSlotOptionItem item, bool isSelected)
    {
        // Ignored during presets, which refresh once themselves.
        if (_suppressUpdates) return;

        // Ticking a slot moves the preview to it. Unticking leaves the preview where it is, so an
        // unselected slot can still be previewed.
        if (isSelected && PreviewSlot != item.Slot)
        {
            PreviewSlot = item.Slot;
        }
        RefreshPlanSummary();
    }

    private void TriggerPreviewUpdate(bool immediate)
    {
        // Also skipped outside step 2, because entering step 2 renders from current state.
        if (_suppressUpdates || !IsStep2) return;
        _ = SchedulePreviewRenderAsync(immediate: immediate);
    }

    private async Task LoadSourceImageAsync(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) return;

        // Replacing _loadCts cancels any earlier load, so of two quick picks only the later one
        // commits its result.
        using var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _loadCts, cts);
        var ct = cts.Token;

        IsInspecting = true;
        InspectStatusText = "正在读取主视觉图分辨率与比例…";
        // Advancing is blocked while loading and re-enabled only at the end of a successful load.
        CanAdvanceFromStep1 = false;

        try
        {
            var meta = await _images.InspectAsync(fullPath, ct);
            var buffer = await _images.LoadPreviewAsync(fullPath, 960, ct);
            // Checked after both awaits so a load that was overtaken cannot overwrite the newer
            // load's state.
            ct.ThrowIfCancellationRequested();

            var inspection = SteamStoreAssetsProcessor.InspectSourceBuffer(meta, buffer);

            // Path and buffers are committed together only after inspection, so a failed decode
            // never leaves a path without a buffer.
            SourceImagePath = fullPath;
            _cachedSourcePath = fullPath;
            _cachedSourcePreviewBuffer = buffer;

            SourceFileName = Path.GetFileName(fullPath);
            SourceDirectoryHint = Path.GetDirectoryName(fullPath) ?? string.Empty;
            SourceThumbnailBitmap = buffer.ToBitmapSource();

            // Non-landscape images are labelled square when width equals height and portrait
            // otherwise, so 1080 × 1920 gives "竖版" and 1024 × 1024 gives "正方形".
            var orientationLabel = inspection.IsLandscape ? "横版" : (meta.Width == meta.Height ? "正方形" : "竖版");
            var transparencyLabel = inspection.HasUsableTransparency ? "含透明通道" : "无透明";
            SourceMetaSummary = $"{meta.Width} × {meta.Height} 像素 · {orientationLabel} · {ImageFormatHelper.GetDisplayName(meta.Format)} · {transparencyLabel} · {ByteSize.Format(meta.FileSizeBytes)}";

            QualityNotices.Clear();
            foreach (var notice in inspection.Notices) QualityNotices.Add(notice);
            OnPropertyChanged(nameof(HasQualityNotices));

            _suggestedColor = inspection.SuggestedBackgroundColor;

            // A non-landscape source is switched to blurred-backdrop fit. A landscape source keeps
            // the current mode and is not switched back to cover crop.
            if (!inspection.IsLandscape)
            {
                CropMode = SteamCropMode.BlurBackdropFit;
            }

            // Only the colour's preview render is suppressed here. Its handler still updates
            // _activeBgColor and the swatch, and the prefix and folder changes still refresh the
            // plan through their own handlers.
            _suppressUpdates = true;
            try
            {
                var stemNoExt = Path.GetFileNameWithoutExtension(fullPath);
                // A file named only ".png" has an empty stem and falls back to "GameName".
                PackagePrefix = string.IsNullOrWhiteSpace(stemNoExt) ? "GameName" : stemNoExt;
                // The output folder resets to the source folder on every load, replacing any
                // folder chosen earlier.
                OutputDirectory = SourceDirectoryHint;
                BackgroundColorHex = _suggestedColor.ToHex();
            }
            finally
            {
                _suppressUpdates = false;
            }

            InspectStatusText = inspection.Notices.Count == 0
                ? "主视觉图清晰且为横版构图，可以直接进入下一步调裁切并预览。"
                : "已读取主视觉图，留意上方尺寸与构图提示；可以直接进入下一步。";

            CanAdvanceFromStep1 = true;
            FooterHint = "主视觉图已就绪，点击下一步可切换查看所有 Steam 尺寸裁切效果。";
            RefreshPlanSummary();
        }
        catch (OperationCanceledException)
        {
            // 忽略
        }
        catch (Exception ex)
        {
            // A failed read clears the committed source, so step 1 cannot advance with a stale
            // path.
            SourceImagePath = null;
            _cachedSourcePath = null;
            _cachedSourcePreviewBuffer = null;
            SourceThumbnailBitmap = null;
            InspectStatusText = "无法读取此图片：" + ex.Message;
            CanAdvanceFromStep1 = false;
        }
        finally
        {
            // The busy flag is cleared only when CancellationSlot.Release returns true, so a load that a newer
            // one has overtaken leaves the flag to the newer load.
            if (CancellationSlot.Release(ref _loadCts, cts)) IsInspecting = false;
        }
    }

    private async Task SchedulePreviewRenderAsync(bool immediate)
    {
        // With no cached source there is nothing to draw, so any old preview is removed.
        if (string.IsNullOrWhiteSpace(_cachedSourcePath) || _cachedSourcePreviewBuffer == null)
        {
            PreviewBitmap = null;
            return;
        }

        using var cts = new CancellationTokenSource();
        // Replacing _previewCts cancels a render still running or still waiting out its delay.
        CancellationSlot.Replace(ref _previewCts, cts);
        var ct = cts.Token;

        IsRenderingPreview = true;
        try
        {
            if (!immediate)
            {
                // Debounce for sliders: within a burst of changes each new request cancels the
                // previous delay, so only the last one renders.
                await Task.Delay(TimeSpan.FromMilliseconds(70), ct);
            }

            // Values are copied on the UI thread before Task.Run, so the worker never reads
            // view-model properties that may change mid-render.
            var src = _cachedSourcePreviewBuffer;
            var vert = _cachedVerticalPreviewBuffer;
            var logo = _cachedLogoPreviewBuffer;
            var slot = PreviewSlot;
            var options = BuildOptions();
            var showGuide = ShowSafeZoneGuide;

            var buffer = await Task.Run(() => _processor.RenderPreview(src, vert, logo, slot, options, showGuide), ct);
            ct.ThrowIfCancellationRequested();

            // The continuation after the await runs on the captured context, so the bitmap is
            // created for the UI.
            PreviewBitmap = buffer.ToBitmapSource();
        }
        catch (OperationCanceledException)
        {
            // 忽略
        }
        finally
        {
            // The rendering flag is cleared only when CancellationSlot.Release returns true, so a superseded
            // render does not hide the indicator of the one still running.
            if (CancellationSlot.Release(ref _previewCts, cts)) IsRenderingPreview = false;
        }
    }

    /// <summary>
    /// Discrete choices render at once, while slider values below wait for the debounce.
    /// </summary>
    partial void OnCropModeChanged(SteamCropMode value) => TriggerPreviewUpdate(immediate: true);
    partial void OnFocusXPercentChanged(double value) { OnPropertyChanged(nameof(FocusXText)); TriggerPreviewUpdate(immediate: false); }
    partial void OnFocusYPercentChanged(double value) { OnPropertyChanged(nameof(FocusYText)); TriggerPreviewUpdate(immediate: false); }
    partial void OnBackdropDarkenPercentChanged(int value) { OnPropertyChanged(nameof(BackdropDarkenText)); TriggerPreviewUpdate(immediate: false); }
    /// <summary>
    /// Page-background darkening affects only that slot, so other slots are not re-rendered for it.
    /// </summary>
    partial void OnPageBackgroundDarkenPercentChanged(int value)
    {
        OnPropertyChanged(nameof(PageBackgroundDarkenText));
        if (PreviewSlot == SteamAssetSlot.PageBackground)
        {
            TriggerPreviewUpdate(immediate: false);
        }
    }
    partial void OnOverlayLogoOnCapsulesChanged(bool value) => TriggerPreviewUpdate(immediate: true);
    /// <summary>
    /// Logo scale and position matter only when the overlay is on, so otherwise no render is
    /// scheduled.
    /// </summary>
    partial void OnLogoScalePercentChanged(int value)
    {
        OnPropertyChanged(nameof(LogoScaleText));
        if (OverlayLogoOnCapsules) TriggerPreviewUpdate(immediate: false);
    }
    partial void OnLogoPositionChanged(SteamLogoOverlayPosition value) { if (OverlayLogoOnCapsules) TriggerPreviewUpdate(immediate: true); }

    /// <summary>
    /// Invalid text only raises the flag. The swatch and _activeBgColor keep the last valid colour,
    /// so previews and output never use unparsed input.
    /// </summary>
    partial void OnBackgroundColorHexChanged(string value)
    {
        if (RgbColor.TryParseHex(value, out var color))
        {
            HasInvalidHex = false;
            _activeBgColor = color;
            BackgroundSwatchBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
            TriggerPreviewUpdate(immediate: false);
        }
        else
        {
            HasInvalidHex = true;
        }
    }

    /// <summary>
    /// The output format changes the caption's format label and the planned files, but the preview
    /// image stays as it is.
    /// </summary>
    partial void OnCapsuleFormatChanged(SteamCapsuleOutputFormat value)
    {
        UpdatePreviewHeaderAndCaption();
        RefreshPlanSummary();
    }

    partial void OnPackagePrefixChanged(string value) => RefreshPlanSummary();
    partial void OnOutputDirectoryChanged(string value) => RefreshPlanSummary();
    partial void OnConflictModeChanged(SteamExistingConflictMode value) => RefreshPlanSummary();

    partial void OnPreviewSlotChanged(SteamAssetSlot value)
    {
        SyncActivePreviewItem();
        UpdatePreviewHeaderAndCaption();
        if (IsStep2) _ = SchedulePreviewRenderAsync(immediate: true);
    }

    partial void OnShowSafeZoneGuideChanged(bool value)
    {
        if (IsStep2) _ = SchedulePreviewRenderAsync(immediate: true);
    }

    private void SyncActivePreviewItem()
    {
        foreach (var item in AllSlotItems)
        {
            item.IsPreviewActive = item.Slot == PreviewSlot;
        }
    }

    private void UpdatePreviewHeaderAndCaption()
    {
        // The label is "JPG" when the effective format resolves to JPG. Otherwise it reads as
        // opaque 24-bit or transparent PNG, depending on whether the spec needs opacity.
        var spec = SteamStoreAssetsProcessor.GetSpec(PreviewSlot);
        var formatLabel = SteamStoreAssetsProcessor.ResolveEffectiveFormat(spec, CapsuleFormat) == ImageFileFormat.Jpg
            ? "JPG"
            : spec.NeedsOpaque ? "24位无透明 PNG" : "透明 PNG";

        // The vertical source is named only for slots that prefer it and only when one is loaded.
        // The logo is named only for the library logo slot with a logo loaded; every other case
        // uses the key art.
        var sourceKind = spec.PrefersVerticalSource && HasVerticalSourceImage
            ? "当前用竖版原图裁切"
            : (spec.Slot == SteamAssetSlot.LibraryLogo && HasLogoImage
                ? "使用透明标题 Logo"
                : "使用主视觉图");

        PreviewCaption = $"{spec.DisplayName} · {spec.DimensionsText} · {formatLabel} · {sourceKind}";
        PreviewSteamworksHint = "Steam 后台位置：" + spec.SteamworksSection + " — " + spec.UsageSummary;
        PreviewAuditTip = "审核与构图提示：" + spec.AuditTip;
    }

    private void RefreshPlanSummary()
    {
        var selected = GetSelectedSlots();
        if (selected.Count == 0)
        {
            PlannedSummaryText = "请至少勾选一种要生成的 Steam 图片尺寸。";
            PlannedOutputFolderText = string.Empty;
            ConflictHintText = string.Empty;
            // With no slot ticked, step 2 cannot advance. This flag depends only on the selection
            // count, not on whether a source is loaded.
            CanAdvanceFromStep2 = false;
            return;
        }

        CanAdvanceFromStep2 = true;

        if (string.IsNullOrWhiteSpace(SourceImagePath))
        {
            PlannedSummaryText = $"已选中 {selected.Count} 种尺寸；选图后显示导出文件夹路径。";
            PlannedOutputFolderText = string.Empty;
            ConflictHintText = string.Empty;
            return;
        }

        // Plan counts and paths come from the same options that generation will use.
        var plan = _processor.BuildPlan(SourceImagePath!, BuildOptions());

        // Groups are counted from the plan's files. For example, 3 store and 4 library files give
        // "共生成 7 张高清图片（商店页 3 张 + 游戏库 4 张）", and groups with zero files are left out.
        var standardCount = plan.Files.Count(f => f.Spec.Group == SteamAssetGroup.Store);
        var libCount = plan.Files.Count(f => f.Spec.Group == SteamAssetGroup.Library);
        var otherCount = plan.Files.Count(f => f.Spec.Group == SteamAssetGroup.Community);

        var parts = new List<string>();
        if (standardCount > 0) parts.Add($"商店页 {standardCount} 张");
        if (libCount > 0) parts.Add($"游戏库 {libCount} 张");
        if (otherCount > 0) parts.Add($"社区/其他 {otherCount} 张");

        PlannedSummaryText = $"共生成 {plan.Files.Count} 张高清图片（{string.Join(" + ", parts)}）";
        PlannedOutputFolderText = "保存目录：" + plan.TargetRootFolder;
        // The conflict hint appears only in backup-overwrite mode; in unique-subfolder mode
        // existing files are not mentioned.
        ConflictHintText = ConflictMode == SteamExistingConflictMode.OverwriteWithBackup && plan.ExistingConflictCount > 0
            ? $"发现 {plan.ExistingConflictCount} 张同名旧图，生成前会自动备份并支持一键还原。"
            : string.Empty;
    }

    private List<SteamAssetSlot> GetSelectedSlots()
    {
        // Slots come out in AllSpecs order, because items were added in that order.
        return AllSlotItems.Where(i => i.IsSelected).Select(i => i.Slot).ToList();
    }

    /// <summary>
    /// Blank prefix text becomes "GameName" and a blank folder becomes null. The logo overlay is
    /// sent as on only when a logo is loaded.
    /// </summary>
    private SteamStoreAssetsOptions BuildOptions()
    {
        return new SteamStoreAssetsOptions
        {
            SelectedSlots = GetSelectedSlots(),
            CropMode = CropMode,
            FocusX = FocusXPercent / 100.0,
            FocusY = FocusYPercent / 100.0,
            BackdropDarkenPercent = BackdropDarkenPercent,
            PageBackgroundDarkenPercent = PageBackgroundDarkenPercent,
            VerticalSourceImagePath = VerticalSourceImagePath,
            LogoImagePath = LogoImagePath,
            OverlayLogoOnCapsules = OverlayLogoOnCapsules && HasLogoImage,
            LogoScalePercent = LogoScalePercent,
            LogoPosition = LogoPosition,
            BackgroundColor = _activeBgColor,
            CapsuleFormat = CapsuleFormat,
            OutputDirectory = string.IsNullOrWhiteSpace(OutputDirectory) ? null : OutputDirectory,
            PackagePrefix = string.IsNullOrWhiteSpace(PackagePrefix) ? "GameName" : PackagePrefix,
            ConflictMode = ConflictMode
        };
    }
}
