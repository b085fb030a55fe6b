/*
 * Drives a three-step wizard that batch-resizes and re-encodes texture images, kept as the view
 * model behind a WPF page. Added paths are scanned and inspected on background tasks; the results
 * fill Files and _pathSet, which are kept in step and compared by path without regard to case.
 * Every option change goes through BuildOptions into TextureBatchProcessor.BuildPlan, which
 * refreshes the per-file plan rows and the size estimate text. On the configure step, a debounced
 * preview renders one file from a cached decoded image, and the bytes-per-pixel it measures feed
 * back into later plan estimates. Execution checks the options again, runs the processor with
 * progress reports, and picks a folder to show with the result.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>「批量处理贴图」工具 ViewModel：
/// 三步向导：① 添加贴图 → ② 调参数与预览 → ③ 开始处理并查看结果。
/// 贴图可能数百张，扫描与预览均在后台异步执行，界面实时反馈进度。</summary>
public sealed partial class TextureBatchViewModel : ToolStepViewModelBase, INavigationAware
{
    /// <summary>
    /// Image service used to inspect files, load preview images and run the batch; the static
    /// helpers on ImageService and TextureBatchProcessor get it passed in.
    /// </summary>
    private readonly ImageService _images;
    private readonly DiscoverNavigator _discoverNavigator;

    protected override string UsageFeatureId => "tool.texture_batch";

    public ObservableCollection<TextureSourceItemViewModel> Files { get; } = [];
    /// <summary>
    /// Holds the path of every item in Files, compared ignoring case, so the same texture added
    /// twice, or under different letter case, is skipped. Each add or remove must update both this
    /// set and Files.
    /// </summary>
    private readonly HashSet<string> _pathSet = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slot for the current scan run; progress callbacks compare against it so a run that has been
    /// replaced stops writing status text.
    /// </summary>
    private CancellationTokenSource? _inspectCts;
    /// <summary>
    /// Slot for the current preview render; each new schedule replaces it, and only the render
    /// still held here may clear IsRenderingPreview.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// The next three fields cache the decoded preview (at most 1024 px) and its bitmap for a
    /// single path. Changing options for the same file then reuses the decode and only re-runs the
    /// processing.
    /// </summary>
    private string? _cachedPreviewSourcePath;
    private ImageBuffer? _cachedPreviewBase;
    private BitmapSource? _cachedOriginalBitmap;
    /// <summary>最近一次按当前参数算出的计划。</summary>
    private TextureBatchPlan? _currentPlan;
    /// <summary>同格式预览实测得到的真实压缩率缓存，按输出格式保存。</summary>
    private readonly Dictionary<ImageFileFormat, double> _calibratedBpp = [];

    // ===== 状态与输入 =====

    [ObservableProperty] private bool _isInspecting;
    [ObservableProperty] private string _inspectStatusText = string.Empty;
    [ObservableProperty] private string _step1SummaryText = string.Empty;

    /// <summary>非标准尺寸（非 2 的幂）文件数，第一步据此提示。</summary>
    [ObservableProperty] private bool _hasNonPowerOfTwoFiles;

    /// <summary>第一步非标准尺寸提示。</summary>
    [ObservableProperty] private string _step1PotSummaryText = string.Empty;

    // ===== 处理选项 =====

    public IReadOnlyList<MaxEdgeOptionItem> MaxEdgeOptions { get; } =
    [
        new("none", "不限制（保持原图尺寸）", null),
        new("4096", "最大边不超过 4096 px", 4096),
        new("2048", "最大边不超过 2048 px", 2048),
        new("1024", "最大边不超过 1024 px", 1024),
        new("512", "最大边不超过 512 px", 512),
        new("256", "最大边不超过 256 px", 256),
        new("custom", "自定义最大边…", -1)
    ];

    /// <summary>
    /// Set in the constructor to the first entry ("none"), so it is not null after construction.
    /// The "custom" entry carries -1, but BuildOptions replaces that value with the parsed text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomMaxEdge), nameof(ShowResampleFilterOption))]
    private MaxEdgeOptionItem _selectedMaxEdgeOption;

    /// <summary>
    /// Parsed and range-checked only in BuildOptions; any text is accepted here.
    /// </summary>
    [ObservableProperty] private string _customMaxEdgeText = "1024";
    /// <summary>
    /// Written as a side effect of every BuildOptions call; it is empty when the custom value is
    /// valid or unused.
    /// </summary>
    [ObservableProperty] private string _customMaxEdgeError = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowResampleFilterOption))]
    private bool _snapToPowerOfTwo;

    public IReadOnlyList<ResampleFilterOptionItem> ResampleFilterOptions { get; } =
    [
        new(ImageResampleFilter.HighQuality, "清晰锐利（推荐，适合大多数贴图）"),
        new(ImageResampleFilter.Bilinear, "柔和过渡（双线性，边缘更柔和）"),
        new(ImageResampleFilter.NearestNeighbor, "保留像素块（最近邻，适合像素画）")
    ];

    /// <summary>
    /// Matters only when a resize can happen; see ShowResampleFilterOption.
    /// </summary>
    [ObservableProperty] private ResampleFilterOptionItem _selectedResampleFilterOption;

    public IReadOnlyList<TargetFormatOptionItem> TargetFormatOptions { get; } =
    [
        new(TextureTargetFormat.KeepOriginal, "保持原格式"),
        new(TextureTargetFormat.Png, "PNG（无损 / 透明）"),
        new(TextureTargetFormat.Jpg, "JPG（有损压缩 / 体积小）"),
        new(TextureTargetFormat.Tga, "TGA（引擎常用 / 透明）"),
        new(TextureTargetFormat.Bmp, "BMP（无压缩 / 体积大）")
    ];

    /// <summary>
    /// Overwrite mode is allowed only while this stays KeepOriginal; the change handler turns
    /// overwrite off when another format is picked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowJpgQualityOption), nameof(ShowTgaCompressionOption),
        nameof(Show16BitOption), nameof(CanOverwriteOriginal), nameof(ShowOverwriteFormatHint))]
    private TargetFormatOptionItem _selectedTargetFormatOption;

    /// <summary>
    /// Clamped to 10–100 when passed to the processor, so a value such as 5 is sent as 10.
    /// </summary>
    [ObservableProperty] private int _jpgQuality = 85;
    [ObservableProperty] private bool _tgaUseRle = true;
    [ObservableProperty] private bool _preserve16Bit = true;
    [ObservableProperty] private TextureAlphaFillColor _alphaFillColor;

    /// <summary>
    /// Radio-button style pair: setting false does nothing, so only the button being checked
    /// changes AlphaFillColor, and the change handler raises both properties.
    /// </summary>
    public bool IsAlphaFillBlack
    {
        get => AlphaFillColor == TextureAlphaFillColor.Black;
        set { if (value) AlphaFillColor = TextureAlphaFillColor.Black; }
    }

    public bool IsAlphaFillWhite
    {
        get => AlphaFillColor == TextureAlphaFillColor.White;
        set { if (value) AlphaFillColor = TextureAlphaFillColor.White; }
    }

    [ObservableProperty] private bool _skipUnchanged = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveAsNewMode))]
    private bool _isOverwriteMode;

    /// <summary>另存为模式下：true=存到自选文件夹，false=另存到原图文件夹。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveToSourceFolder))]
    private bool _useCustomOutputDirectory;

    [ObservableProperty] private string _customOutputDirectory = string.Empty;
    [ObservableProperty] private string _fileNameSuffix = "_opt";
    [ObservableProperty] private bool _preserveFolderStructure = true;

    // ===== 结果预览（第二步）=====

    [ObservableProperty] private bool _hasAlphaLossWarning;
    [ObservableProperty] private string _alphaLossWarningText = string.Empty;
    [ObservableProperty] private bool _has16BitNote;
    [ObservableProperty] private string _downgrade16BitNoteText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewIndexText), nameof(CanSwitchPreviewItem))]
    private int _previewIndex;

    /// <summary>预览图：左边原图、右边处理后。</summary>
    [ObservableProperty] private BitmapSource? _previewOriginalBitmap;
    [ObservableProperty] private BitmapSource? _previewProcessedBitmap;
    [ObservableProperty] private bool _showOriginalPreview;
    [ObservableProperty] private bool _isRenderingPreview;
    [ObservableProperty] private string _previewCaption = string.Empty;

    /// <summary>
    /// Computed from Files, so it does not notify by itself; UpdateStep1Summary and step entry
    /// raise it by hand.
    /// </summary>
    public bool CanSwitchPreviewItem => Files.Count > 1;

    public string PreviewIndexText
    {
        get
        {
            if (Files.Count == 0) return "0 / 0";
            // Clamped so the text stays valid for a moment after removals, before PreviewIndex
            // itself is fixed up.
            var idx = Math.Clamp(PreviewIndex, 0, Files.Count - 1);
            return $"{idx + 1} / {Files.Count} · {Files[idx].FileName}";
        }
    }

    // ===== 第三步：保存与结果（估算）=====

    [ObservableProperty] private string _estimatedHeadline = "—";
    [ObservableProperty] private string _estimatedVolumeText = string.Empty;
    [ObservableProperty] private string _estimatedBreakdownText = string.Empty;

    /// <summary>估算结果是否为省空间。</summary>
    [ObservableProperty] private bool _isSavingPositive = true;

    /// <summary>
    /// Each default selection set below runs its change handler, and OnOptionsChanged returns early
    /// because Files is still empty.
    /// </summary>
    public TextureBatchViewModel(IDialogService dialogs, ImageService images, DiscoverNavigator discoverNavigator)
        : base(dialogs)
    {
        _images = images;
        _discoverNavigator = discoverNavigator;
        // Re-raises IsDiscoverEnabled when the navigator config changes, because the property only
        // forwards the navigator's value.
        _discoverNavigator.ConfigUpdated += (_, _) => OnPropertyChanged(nameof(IsDiscoverEnabled));
        SelectedMaxEdgeOption = MaxEdgeOptions[0];
        SelectedTargetFormatOption = TargetFormatOptions[0];
        SelectedResampleFilterOption = ResampleFilterOptions[0];
        UpdateStep1Summary();
    }

    /// <summary>发现页「免费素材」开关，驱动工具页「去免费素材」快捷入口的显隐。</summary>
    public bool IsDiscoverEnabled => _discoverNavigator.IsDiscoverEnabled;

    [RelayCommand]
    private void OpenDiscoverFreeMaterials() => _discoverNavigator.OpenFreeMaterials();

    public override string Step1Title => "选图片";
    public override string Step1Subtitle => "添加或拖入贴图或文件夹";
    public override string Step2Title => "调参数与预览";
    public override string Step2Subtitle => "看清尺寸、格式和省下的空间";
    public override string Step3Title => "保存与结果";
    public override string Step3Subtitle => "执行并查看节省体积";
    public override string Step1NextButtonText => "下一步：调参数与预览";
    public override string Step2ExecuteButtonText => "开始处理";

    public bool HasFiles => Files.Count > 0;
    public bool CanEditFileList => IsStep1 && !IsBusy;
    public bool IsCustomMaxEdge => SelectedMaxEdgeOption.Key == "custom";
    /// <summary>只有会缩放（限制最大边或对齐 2 的幂）时才需要选缩放方式。</summary>
    public bool ShowResampleFilterOption => SelectedMaxEdgeOption.MaxEdge is not null || SnapToPowerOfTwo;
    /// <summary>
    /// Only keeping the original format allows overwriting in place; any conversion has to be saved
    /// as a new file.
    /// </summary>
    public bool CanOverwriteOriginal => SelectedTargetFormatOption.Format == TextureTargetFormat.KeepOriginal;
    public bool ShowOverwriteFormatHint => !CanOverwriteOriginal;
    /// <summary>
    /// Shown when the target is JPG, or when the original formats are kept and at least one listed
    /// source is a JPG. The TGA option below follows the same rule.
    /// </summary>
    public bool ShowJpgQualityOption => SelectedTargetFormatOption.Format == TextureTargetFormat.Jpg
                                        || (SelectedTargetFormatOption.Format == TextureTargetFormat.KeepOriginal
                                            && Files.Any(f => f.Source.Metadata.Format == ImageFileFormat.Jpg));
    public bool ShowTgaCompressionOption => SelectedTargetFormatOption.Format == TextureTargetFormat.Tga
                                            || (SelectedTargetFormatOption.Format == TextureTargetFormat.KeepOriginal
                                                && Files.Any(f => f.Source.Metadata.Format == ImageFileFormat.Tga));
    /// <summary>
    /// 16-bit preservation is offered only when some source has more than 8 bits per channel and
    /// the target is KeepOriginal or PNG.
    /// </summary>
    public bool Show16BitOption => Files.Any(f => f.Source.Metadata.BitsPerChannel > 8)
                                   && SelectedTargetFormatOption.Format is (TextureTargetFormat.KeepOriginal or TextureTargetFormat.Png);
    public bool IsSaveAsNewMode { get => !IsOverwriteMode; set { if (value) IsOverwriteMode = false; } }

    /// <summary>另存为子选项：存到原图所在的文件夹（默认），与「存到自选文件夹」二选一。</summary>
    public bool IsSaveToSourceFolder { get => !UseCustomOutputDirectory; set { if (value) UseCustomOutputDirectory = false; } }

    public Task OnNavigatedToAsync() => Task.CompletedTask;

    /// <summary>
    /// Cancels any running scan or preview so that work does not go on updating a page the user has
    /// left.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>处理选项变化后的统一响应：同步刷新计划/估算；若正停在处理页，重新渲染预览；
    /// 在选图页只刷新计划，预览留待进入处理页时渲染。</summary>
    private void OnOptionsChanged()
    {
        if (Files.Count == 0) return;
        RefreshPlanOnly();
        if (IsStep2) SchedulePreviewRender(false);
    }

    partial void OnSelectedMaxEdgeOptionChanged(MaxEdgeOptionItem value) => OnOptionsChanged();

    partial void OnCustomMaxEdgeTextChanged(string value) => OnOptionsChanged();

    partial void OnSnapToPowerOfTwoChanged(bool value) => OnOptionsChanged();

    partial void OnSelectedResampleFilterOptionChanged(ResampleFilterOptionItem value) => OnOptionsChanged();

    partial void OnSelectedTargetFormatOptionChanged(TargetFormatOptionItem value)
    {
        // Switching to a converting format while in overwrite mode falls back to save-as-new,
        // keeping CanOverwriteOriginal true whenever overwrite is on.
        if (value.Format != TextureTargetFormat.KeepOriginal && IsOverwriteMode) IsOverwriteMode = false;
        OnOptionsChanged();
    }

    partial void OnJpgQualityChanged(int value) => OnOptionsChanged();

    partial void OnTgaUseRleChanged(bool value) => OnOptionsChanged();

    partial void OnPreserve16BitChanged(bool value) => OnOptionsChanged();

    partial void OnAlphaFillColorChanged(TextureAlphaFillColor value)
    {
        OnPropertyChanged(nameof(IsAlphaFillBlack));
        OnPropertyChanged(nameof(IsAlphaFillWhite));
        OnOptionsChanged();
    }

    partial void OnSkipUnchangedChanged(bool value) => OnOptionsChanged();

    partial void OnIsOverwriteModeChanged(bool value) => RefreshPlanOnly();

    partial void OnUseCustomOutputDirectoryChanged(bool value) => RefreshPlanOnly();

    partial void OnCustomOutputDirectoryChanged(string value) => RefreshPlanOnly();

    partial void OnFileNameSuffixChanged(string value) => RefreshPlanOnly();

    partial void OnPreserveFolderStructureChanged(bool value) => RefreshPlanOnly();

    // ===== 第一步：仅选贴图 =====

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        var paths = Dialogs.PickFiles(
            "选择要处理的贴图",
            "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp|"
            + "PNG 图片 (*.png)|*.png|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|TGA 贴图 (*.tga)|*.tga|BMP 位图 (*.bmp)|*.bmp|"
            + "所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico",
            true);
        if (paths.Count > 0) await AddPathsAsync(paths);
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var paths = Dialogs.PickFolders("选择包含贴图的文件夹");
        if (paths.Count > 0) await AddPathsAsync(paths);
    }

    [RelayCommand]
    private Task DropFilesAsync(string[]? paths)
    {
        // Drops arriving while the list is locked (not on step 1, or busy) are ignored rather than
        // queued.
        if (!CanEditFileList || paths is null || paths.Length == 0) return Task.CompletedTask;
        return AddPathsAsync(paths);
    }

    [RelayCommand]
    private void RemoveFile(TextureSourceItemViewModel? item)
    {
        if (item is null || IsBusy) return;
        // The path leaves the set as well, so the same file can be added again later.
        _pathSet.Remove(item.FilePath);
        Files.Remove(item);
        // If the removed file is the one cached for preview, the cached images are dropped so they
        // are not shown for another file.
        if (string.Equals(_cachedPreviewSourcePath, item.FilePath, StringComparison.OrdinalIgnoreCase)) ClearPreviewCache();
        // Keeps the index in range; with 3 files and index 2, removing one moves it to 1, and an
        // empty list gives 0.
        if (PreviewIndex >= Files.Count) PreviewIndex = Math.Max(0, Files.Count - 1);
        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    [RelayCommand]
    private void ClearFiles()
    {
        // Clears everything that depends on the file set, including measured compression rates,
        // which were taken from the old files.
        if (IsBusy) return;
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        _pathSet.Clear();
        _calibratedBpp.Clear();
        Files.Clear();
        ClearPreviewCache();
        PreviewIndex = 0;
        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    [RelayCommand]
    private void CancelInspect() => _inspectCts?.Cancel();

    /// <summary>加入贴图或文件夹：递归扫描 + 后台读取尺寸与格式，可随取消按钮中止。</summary>
    public async Task AddPathsAsync(IEnumerable<string> rawPaths)
    {
        // Blank entries are dropped first; when nothing remains, no scan starts and the status
        // text is left as it was.
        var candidatePaths = rawPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (candidatePaths.Length == 0) return;

        using var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _inspectCts, cts);
        var ct = cts.Token;
        IsInspecting = true;
        InspectStatusText = "正在扫描图片文件…";
        try
        {
            // Progress created here posts its callback back to the UI context, so the status text
            // is set on the UI thread even though counting runs in Task.Run.
            var scanProgress = new Progress<int>(count =>
            {
                if (ReferenceEquals(_inspectCts, cts))
                    InspectStatusText = $"正在扫描图片文件（已发现 {count} 张）…";
            });
            var candidates = await Task.Run(() => ImageService.CollectImageFiles(candidatePaths, includeSubdirectories: true, ct: ct,
                onFoundCount: count => ((IProgress<int>)scanProgress).Report(count)), ct);

            // Paths already listed are filtered before the costly inspection. Near-duplicates from
            // overlapping folders are caught again by _pathSet.Add when items are added.
            var toInspect = candidates.Where(p => !_pathSet.Contains(p)).ToList();
            if (toInspect.Count == 0)
            {
                InspectStatusText = candidates.Count == 0
                    ? "没有找到支持的贴图文件（PNG / JPG / TGA / BMP / TIFF）。"
                    : "选中的图片已经在列表里了。";
                return;
            }

            InspectStatusText = $"正在读取贴图信息（0 / {toInspect.Count}）…";
            var added = new List<TextureSourceItemViewModel>(toInspect.Count);
            int failedCount = 0;
            var inspectProgress = new Progress<int>(done =>
            {
                if (ReferenceEquals(_inspectCts, cts))
                    InspectStatusText = $"正在读取贴图信息（{done} / {toInspect.Count}）…";
            });

            // Inspection of files runs off the UI thread and fills a local list; Files is only
            // touched after the await, back on the UI thread.
            await Task.Run(() =>
            {
                for (var i = 0; i < toInspect.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = toInspect[i];
                    try
                    {
                        var metadata = _images.Inspect(path);
                        // Images that report a zero width or height are dropped silently and are
                        // not counted as failures.
                        if (metadata.Width > 0 && metadata.Height > 0)
                            added.Add(new TextureSourceItemViewModel(new TextureSourceInfo(path, metadata)));
                    }
                    catch
                    {
                        // A file that cannot be read adds to the failure count without stopping
                        // the batch, which is then shown in the final status.
                        failedCount++;
                    }

                    // Progress is reported every 64 files and on the last one; 130 files report
                    // 64, 128 and 130.
                    if ((i + 1) % 64 == 0 || i + 1 == toInspect.Count)
                        ((IProgress<int>)inspectProgress).Report(i + 1);
                }
            }, ct);

            foreach (var item in added)
                if (_pathSet.Add(item.FilePath)) Files.Add(item);
            UpdateStep1Summary();
            RefreshPlanOnly();
            InspectStatusText = failedCount > 0 ? $"已加入 {added.Count} 张，另有 {failedCount} 个文件无法读取。" : string.Empty;
        }
        catch (OperationCanceledException)
        {
            InspectStatusText = "已停止扫描。";
        }
        finally { if (CancellationSlot.Release(ref _inspectCts, cts)) IsInspecting = false; }
    }

    // ===== 第二步与第三步 =====

    [RelayCommand]
    private void PickOutputDirectory()
    {
        var paths = Dialogs.PickFolders("选择处理后贴图的保存文件夹");
        if (paths.Count > 0)
        {
            CustomOutputDirectory = paths[0];
            // Choosing a folder also switches on the custom-folder option, so the pick takes
            // effect at once.
            UseCustomOutputDirectory = true;
        }
    }

    [RelayCommand]
    private void PreviousPreviewItem()
    {
        if (Files.Count <= 1) return;
        // Wraps backward: with 3 files, index 0 goes to (0 - 1 + 3) % 3 = 2.
        PreviewIndex = (PreviewIndex - 1 + Files.Count) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(false);
    }

    [RelayCommand]
    private void NextPreviewItem()
    {
        if (Files.Count <= 1) return;
        // Wraps forward: with 3 files, index 2 goes to 0.
        PreviewIndex = (PreviewIndex + 1) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(false);
    }

    /// <summary>
    /// Computed option flags depend on Files and are not raised by it, so entering the configure
    /// step raises them again before the plan refresh and an immediate preview render.
    /// </summary>
    protected override Task OnEnteredStepAsync(ToolWizardStep step)
    {
        OnPropertyChanged(nameof(CanEditFileList));
        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            OnPropertyChanged(nameof(ShowJpgQualityOption));
            OnPropertyChanged(nameof(ShowTgaCompressionOption));
            OnPropertyChanged(nameof(Show16BitOption));
            OnPropertyChanged(nameof(PreviewIndexText));
            OnPropertyChanged(nameof(CanSwitchPreviewItem));
            RefreshPlanOnly();
            SchedulePreviewRender(true);
            FooterHint = IsOverwriteMode ? "覆盖原图前会自动备份，执行后可以一键恢复。" : "默认另存为新文件，原图保持不动。";
        }
        else if (step == ToolWizardStep.SelectSource)
        {
            // Leaving for the file list cancels a pending preview, which is only rendered on the
            // configure step.
            _previewCts?.Cancel();
            FooterHint = Files.Count > 0 ? $"已选 {Files.Count} 张贴图，点「{Step1NextButtonText}」调参数并看效果。" : "添加或拖入要处理的贴图或文件夹即可开始。";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks run in order: a valid custom max edge, then an output folder when one is required,
    /// then at least one file to process, and last the overwrite backup-space confirmation; any
    /// failure stops the start.
    /// </summary>
    protected override async Task<bool> CanStartExecutionAsync()
    {
        var options = BuildOptions(out var customMaxEdgeError);
        if (customMaxEdgeError is not null)
        {
            await DialogService.ShowNoticeAsync("自定义最大边需要调整", customMaxEdgeError);
            return false;
        }

        if (UseCustomOutputDirectory && !IsOverwriteMode && string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            await DialogService.ShowNoticeAsync("请先选择保存文件夹", "你选择了“存到指定文件夹”，请先选一个输出文件夹，或者改为“存到原图所在文件夹”。");
            return false;
        }

        // Reuses the plan from the last option refresh when one exists, and otherwise builds a
        // fresh one with the same inputs.
        var plan = _currentPlan ?? TextureBatchProcessor.BuildPlan(GetSourceInfos(), options, _calibratedBpp);
        if (plan.ProcessCount == 0)
        {
            await DialogService.ShowNoticeAsync(
                "没有需要处理的图片",
                "当前设置下，列表里的贴图尺寸和格式都没有变化。\n\n你可以设置缩放尺寸、更换输出格式，或者取消勾选“跳过尺寸和格式都没有变化的图片”。");
            return false;
        }

        // Only in overwrite mode is confirmation needed; declining the backup-space prompt cancels
        // the start.
        return !(IsOverwriteMode
            && !await ConfirmOverwriteBackupSpaceAsync(plan.FilesToOverwrite, "原图"));
    }

    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        var sources = GetSourceInfos();
        // Options are built again from current state; any custom-edge error was already rejected
        // by CanStartExecutionAsync.
        var options = BuildOptions(out _);
        var progress = new Progress<ImageBatchProgress>(p => ReportProgress(p.Completed, p.Total, p.CurrentFileName));
        var result = await TextureBatchProcessor.ExecuteAsync(_images, sources, options, progress, ct);

        // Folder shown with the result: the chosen output folder in custom save-as mode; otherwise
        // the folder of the first successful output, and if there is none, the folder of the first
        // source.
        string? resultFolder = null;
        if (!IsOverwriteMode && UseCustomOutputDirectory && !string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            resultFolder = CustomOutputDirectory;
        }
        else
        {
            var firstSaved = result.Items.FirstOrDefault(i => i.Status == BatchItemStatus.Succeeded && !string.IsNullOrWhiteSpace(i.OutputPath))?.OutputPath;
            if (!string.IsNullOrWhiteSpace(firstSaved)) resultFolder = Path.GetDirectoryName(firstSaved);
            else if (sources.Count > 0) resultFolder = Path.GetDirectoryName(sources[0].FilePath);
        }

        ApplyBatchResult(result, resultFolder, null);
        FooterHint = result.WasCancelled ? "已停止处理，已完成的文件已保存。" : IsOverwriteMode ? "处理完成。如果对效果不满意，点上方「还原原文件」即可恢复。" : "处理完成，可点击右侧打开输出文件夹查看。";
    }

    protected override Task OnResetAsync()
    {
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        _pathSet.Clear();
        _calibratedBpp.Clear();
        Files.Clear();
        ClearPreviewCache();
        PreviewIndex = 0;
        InspectStatusText = string.Empty;
        UpdateStep1Summary();
        RefreshPlanOnly();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the order of Files, which RefreshPlanOnly relies on when it matches plan items to rows
    /// by index.
    /// </summary>
    private List<TextureSourceInfo> GetSourceInfos() => Files.Select(f => f.Source).ToList();

    /// <summary>根据当前选项组装处理参数，并校验「自定义最大边」输入是否合法。</summary>
    private TextureBatchOptions BuildOptions(out string? customMaxEdgeError)
    {
        customMaxEdgeError = null;
        int? maxEdge = SelectedMaxEdgeOption.MaxEdge;
        // Custom text is trimmed and must be an integer in 16–16384: " 2048 " gives 2048, while
        // "8" or "abc" set the error and leave maxEdge null, meaning no size limit.
        if (IsCustomMaxEdge)
        {
            if (!int.TryParse(CustomMaxEdgeText.Trim(), out var parsed) || parsed < 16 || parsed > 16384)
            {
                customMaxEdgeError = "请输入 16 到 16384 之间的整数像素值。";
                maxEdge = null;
            }
            else
            {
                maxEdge = parsed;
            }
        }

        // Side effect: every call updates the error shown under the custom field, so any refresh
        // also revalidates the input.
        CustomMaxEdgeError = customMaxEdgeError ?? string.Empty;
        // OutputDirectory is set only in save-as-new mode with a custom folder; null means outputs
        // go next to the sources.
        return new TextureBatchOptions
        {
            MaxEdge = maxEdge,
            SnapToPowerOfTwo = SnapToPowerOfTwo,
            KeepAspectRatio = true,
            ResampleFilter = SelectedResampleFilterOption.Filter,
            TargetFormat = SelectedTargetFormatOption.Format,
            JpgQuality = Math.Clamp(JpgQuality, 10, 100),
            TgaUseRle = TgaUseRle,
            Preserve16Bit = Preserve16Bit,
            AlphaFill = AlphaFillColor,
            SkipUnchanged = SkipUnchanged,
            OutputMode = IsOverwriteMode ? ToolOutputMode.OverwriteOriginalWithBackup : ToolOutputMode.SaveAsNewFile,
            OutputDirectory = !IsOverwriteMode && UseCustomOutputDirectory ? CustomOutputDirectory : null,
            FileNameSuffix = FileNameSuffix,
            PreserveFolderStructure = PreserveFolderStructure
        };
    }

    /// <summary>
    /// Called after every change to the file list; it raises the computed properties that depend on
    /// Files and gates leaving step 1 on having at least one file.
    /// </summary>
    private void UpdateStep1Summary()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(CanEditFileList));
        OnPropertyChanged(nameof(ShowJpgQualityOption));
        OnPropertyChanged(nameof(ShowTgaCompressionOption));
        OnPropertyChanged(nameof(Show16BitOption));
        OnPropertyChanged(nameof(PreviewIndexText));
        OnPropertyChanged(nameof(CanSwitchPreviewItem));
        CanAdvanceFromStep1 = Files.Count > 0;

        if (Files.Count == 0)
        {
            Step1SummaryText = string.Empty;
            Step1PotSummaryText = string.Empty;
            HasNonPowerOfTwoFiles = false;
            FooterHint = "添加或拖入要处理的贴图或文件夹即可开始。";
            return;
        }

        // Sums the file sizes reported by inspection, not sizes read again from disk.
        var total = Files.Sum(f => f.Source.Metadata.FileSizeBytes);
        var nonPot = Files.Count(f => !f.IsPowerOfTwo);
        Step1SummaryText = $"已选 {Files.Count} 张贴图，共 {ByteSize.Format(total)}";
        HasNonPowerOfTwoFiles = nonPot > 0;
        Step1PotSummaryText = nonPot > 0
            ? $"其中 {nonPot} 张非标准尺寸（非 2 的幂）"
            : "全部为引擎标准尺寸";
        // The footer text is only replaced while step 1 is shown, so other steps keep their own
        // hints.
        if (IsStep1) FooterHint = $"已选 {Files.Count} 张贴图，点「{Step1NextButtonText}」调参数并看效果。";
    }

    /// <summary>重新算一遍计划与估算区（廉价，可在每次选项变化时调用）。</summary>
    private void RefreshPlanOnly()
    {
        if (Files.Count == 0)
        {
            _currentPlan = null;
            EstimatedHeadline = "—";
            EstimatedVolumeText = string.Empty;
            EstimatedBreakdownText = string.Empty;
            HasAlphaLossWarning = false;
            Has16BitNote = false;
            return;
        }

        var options = BuildOptions(out var customMaxEdgeError);
        // An invalid custom max edge blocks leaving the configure step.
        CanAdvanceFromStep2 = customMaxEdgeError is null;
        var plan = TextureBatchProcessor.BuildPlan(GetSourceInfos(), options, _calibratedBpp);
        _currentPlan = plan;
        // Plan items line up with Files by index because the plan was built from GetSourceInfos;
        // the loop is bounded by both counts.
        for (var i = 0; i < Files.Count && i < plan.Items.Count; i++) Files[i].UpdatePlan(plan.Items[i]);

        if (plan.ProcessCount == 0)
        {
            IsSavingPositive = true;
            EstimatedHeadline = "无需修改";
            EstimatedVolumeText = "总体积保持 " + ByteSize.Format(plan.TotalInputBytes);
            EstimatedBreakdownText = $"共 {plan.TotalCount} 张贴图 · 全部跳过（尺寸与格式无变化）";
        }
        else
        {
            var saving = plan.TotalInputBytes - plan.TotalEstimatedOutputBytes;
            if (saving > 0 && plan.TotalInputBytes > 0)
            {
                // Example: 10 MB in and 7 MB estimated out saves 3 MB, giving 30%. A saving under
                // 0.5% rounds to 0, and the headline then shows only the byte amount.
                var percent = (int)Math.Round(saving * 100.0 / plan.TotalInputBytes);
                IsSavingPositive = true;
                EstimatedHeadline = percent >= 1 ? $"预计省 {percent}%（{ByteSize.Format(saving)}）" : "预计省 " + ByteSize.Format(saving);
            }
            else if (saving < 0)
            {
                IsSavingPositive = false;
                EstimatedHeadline = "预计增加 " + ByteSize.Format(-saving);
            }
            else
            {
                IsSavingPositive = true;
                EstimatedHeadline = "体积基本持平";
            }
            EstimatedVolumeText = ByteSize.Format(plan.TotalInputBytes) + " → 约 " + ByteSize.Format(plan.TotalEstimatedOutputBytes);
            var parts = new List<string> { $"处理 {plan.ProcessCount} 张" };
            if (plan.ResizeCount > 0) parts.Add($"缩小 {plan.ResizeCount} 张");
            if (plan.FormatChangeCount > 0) parts.Add($"改格式 {plan.FormatChangeCount} 张");
            if (plan.SkipCount > 0) parts.Add($"跳过 {plan.SkipCount} 张");
            EstimatedBreakdownText = string.Join(" · ", parts);
        }

        HasAlphaLossWarning = plan.AlphaLossCount > 0;
        AlphaLossWarningText = plan.AlphaLossCount > 0
            ? $"有 {plan.AlphaLossCount} 张透明贴图转为 JPG 后会去掉透明通道，改为下方所选底色填充。"
            : string.Empty;
        // Only files that will actually be processed count toward the 16-bit downgrade note.
        var downgradeCount = plan.Items.Count(i => !i.WillSkip && i.WillDowngrade16Bit);
        Has16BitNote = downgradeCount > 0;
        Downgrade16BitNoteText = downgradeCount > 0
            ? $"有 {downgradeCount} 张 16 位贴图将转为 8 位输出。"
            : string.Empty;
    }

    private void SchedulePreviewRender(bool immediate = false)
    {
        if (Files.Count == 0)
        {
            ClearPreviewCache();
            return;
        }

        // Clamped so that an index left over from a longer list still picks a valid file.
        var index = Math.Clamp(PreviewIndex, 0, Files.Count - 1);
        var target = Files[index];
        var options = BuildOptions(out var customMaxEdgeError);
        // No render is started for invalid custom input; the preview slot is emptied, and the
        // error text from BuildOptions is what the user sees.
        if (customMaxEdgeError is not null)
        {
            CancellationSlot.Replace(ref _previewCts, null);
            return;
        }

        var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _previewCts, cts);
        // Started without awaiting; the render reports through properties, and a newer schedule
        // takes over the slot.
        _ = RenderPreviewCoreAsync(target.Source, options, immediate, cts);
    }

    private async Task RenderPreviewCoreAsync(TextureSourceInfo source, TextureBatchOptions options, bool immediate, CancellationTokenSource cts)
    {
        // The render disposes its own source when it ends, whether it finished, was cancelled or
        // failed.
        using (cts)
        {
            var ct = cts.Token;
            IsRenderingPreview = true;
            try
            {
                // Non-immediate renders wait 160 ms first, so a burst of option changes or fast
                // stepping through items ends in one render instead of many.
                if (!immediate) await Task.Delay(160, ct);

                BitmapSource original;
                ImageBuffer previewBase;
                // Decoding happens only when the path differs from the cached one; option changes
                // on the same file reuse the cached buffer and bitmap.
                if (string.Equals(_cachedPreviewSourcePath, source.FilePath, StringComparison.OrdinalIgnoreCase)
                    && _cachedPreviewBase is not null && _cachedOriginalBitmap is not null)
                {
                    previewBase = _cachedPreviewBase;
                    original = _cachedOriginalBitmap;
                }
                else
                {
                    // Decodes at most 1024 px for the preview; the check afterward stops a
                    // cancelled render from overwriting the cache.
                    var decoded = await _images.LoadPreviewAsync(source.FilePath, 1024, ct);
                    ct.ThrowIfCancellationRequested();
                    original = decoded.ToBitmapSource();
                    _cachedPreviewSourcePath = source.FilePath;
                    _cachedPreviewBase = decoded;
                    _cachedOriginalBitmap = original;
                    previewBase = decoded;
                }

                PreviewOriginalBitmap = original;

                // Processing runs on a background thread against the cached buffer; the bool
                // argument is passed as true.
                var preview = await Task.Run(() => TextureBatchProcessor.RenderPreview(_images, previewBase, source, options, true, ct), ct);
                ct.ThrowIfCancellationRequested();
                var processed = preview.PreviewImage.ToBitmapSource();
                PreviewProcessedBitmap = processed;
                // A measured bytes-per-pixel for the target format is stored and the plan
                // refreshed, so totals for all files in that format use the measured rate from
                // then on.
                if (preview.CalibratedBytesPerPixel is { } bpp && bpp > 0)
                {
                    _calibratedBpp[preview.TargetFormat] = bpp;
                    RefreshPlanOnly();
                }

                var meta = source.Metadata;
                var saved = meta.FileSizeBytes - preview.EstimatedOutputBytes;
                // Example: a 200 KB source estimated at 50 KB shows "省 75%"; no percent is shown
                // when nothing is saved or the source size is 0.
                var savedText = meta.FileSizeBytes > 0 && saved > 0 ? $"，省 {(int)Math.Round(saved * 100.0 / meta.FileSizeBytes)}%" : string.Empty;
                // The approximate-value prefix is added only when the output size was estimated
                // rather than measured exactly.
                var prefix = preview.IsExactByteMeasurement ? string.Empty : "约 ";
                PreviewCaption =
                    $"{Path.GetFileName(source.FilePath)} · {meta.Width}×{meta.Height} {ImageFormatHelper.GetDisplayName(meta.Format)} ({ByteSize.Format(meta.FileSizeBytes)})"
                    + $" → {preview.TargetWidth}×{preview.TargetHeight} {ImageFormatHelper.GetDisplayName(preview.TargetFormat)} "
                    + $"({prefix}{ByteSize.Format(preview.EstimatedOutputBytes)}{savedText})";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                PreviewCaption = "预览生成失败：" + ex.Message;
            }
            finally { if (CancellationSlot.Release(ref _previewCts, cts)) IsRenderingPreview = false; }
        }
    }

    /// <summary>
    /// Clears the decode cache and every visible preview field together, so a removed or cleared
    /// file leaves no stale image or caption.
    /// </summary>
    private void ClearPreviewCache()
    {
        _cachedPreviewSourcePath = null;
        _cachedPreviewBase = null;
        _cachedOriginalBitmap = null;
        PreviewOriginalBitmap = null;
        PreviewProcessedBitmap = null;
        PreviewCaption = string.Empty;
        ShowOriginalPreview = false;
    }
}
