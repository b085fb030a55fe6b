/*
 * Runs a three-step wizard that flips the green channel of normal maps: collect textures, choose
 * output and preview the flip, then run the batch and report. Paths from pickers or drag-and-drop
 * are scanned and inspected on the thread pool, deduplicated ignoring letter case, and added to
 * Files on the UI thread. Each change to the list or options rebuilds a NormalFlipPlan, which
 * drives the summary text and warnings. In step two, option changes schedule a preview render that
 * loads one file, caches its buffer by path, and builds before/after bitmaps off the UI thread. A
 * newer scan or render is told apart from an older one by comparing the held cancellation source
 * with each run's own source.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Imaging;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 法线贴图翻转工具页的 ViewModel。
/// 实现 ToolStepViewModelBase 的 3 步向导：选贴图 → 确认效果与输出 → 保存与结果。
/// </summary>
public sealed partial class NormalFlipViewModel : ToolStepViewModelBase, INavigationAware
{
    /// <summary>
    /// Used here to inspect metadata and load preview buffers, and passed to NormalMapProcessor for
    /// preview rendering and batch execution.
    /// </summary>
    private readonly ImageService _images;
    private readonly DiscoverNavigator _discoverNavigator;
    /// <summary>
    /// Paths already in Files, compared ignoring case, so a texture reached by a file pick and
    /// again through its folder is listed once; every add, remove and clear of Files updates this
    /// set alongside it.
    /// </summary>
    private readonly HashSet<string> _pathSet = new(StringComparer.OrdinalIgnoreCase);

    protected override string UsageFeatureId => "tool.normal_flip";

    /// <summary>
    /// Order matters: PreviewIndex indexes into this list, and the preview switcher walks it in
    /// this order.
    /// </summary>
    public ObservableCollection<TextureSourceItemViewModel> Files { get; } = [];

    /// <summary>输出格式下拉可选项。</summary>
    public IReadOnlyList<TargetFormatOptionItem> TargetFormatOptions { get; } =
    [
        new(TextureTargetFormat.KeepOriginal, "保持原格式（推荐）"),
        new(TextureTargetFormat.Png, "PNG（无损 / 支持 16 位）"),
        new(TextureTargetFormat.Tga, "TGA（引擎常用 / 无损）"),
        new(TextureTargetFormat.Bmp, "BMP（无压缩 / 体积大）")
    ];

    /// <summary>
    /// Written by the scan's progress callbacks only while that scan still holds _inspectCts, so a
    /// superseded scan cannot overwrite a newer status.
    /// </summary>
    [ObservableProperty]
    private string _inspectStatusText = string.Empty;

    [ObservableProperty]
    private string _step1SummaryText = string.Empty;

    [ObservableProperty]
    private string _step1BitDepthSummaryText = string.Empty;

    [ObservableProperty]
    private bool _isInspecting;

    [ObservableProperty]
    private bool _has16BitFiles;

    /// <summary>
    /// Both visibility properties read the chosen format, so they are re-notified here; the partial
    /// change hook near the end also triggers OnOptionsChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTgaCompressionOption))]
    [NotifyPropertyChangedFor(nameof(Show16BitOption))]
    private TargetFormatOptionItem _selectedTargetFormatOption = null!;   // 构造函数一定会设值

    /// <summary>
    /// Copied into NormalFlipOptions by BuildOptions; a change re-renders the preview in step two
    /// through OnOptionsChanged.
    /// </summary>
    [ObservableProperty]
    private bool _tgaUseRle = true;

    /// <summary>
    /// Also read by BuildOptions; the plan's SixteenBitPreservedCount and Downgrade16BitCount
    /// depend on it together with the target format.
    /// </summary>
    [ObservableProperty]
    private bool _preserve16Bit = true;

    /// <summary>true = 覆盖原图；false = 另存为新文件。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveAsNewMode))]
    private bool _isOverwriteMode;

    /// <summary>true = 保存到指定文件夹；false = 保存到原图所在文件夹。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveToSourceFolder))]
    private bool _useCustomOutputDirectory;

    /// <summary>
    /// Used only when UseCustomOutputDirectory is true and overwrite mode is off; in every other
    /// case BuildOptions passes a null output directory.
    /// </summary>
    [ObservableProperty]
    private string _customOutputDirectory = string.Empty;

    /// <summary>
    /// Shown as "_gl" in the plan text when blank, but BuildOptions passes the raw value through
    /// unchanged.
    /// </summary>
    [ObservableProperty]
    private string _fileNameSuffix = "_gl";

    [ObservableProperty]
    private bool _preserveFolderStructure = true;

    /// <summary>
    /// RefreshPlanOnly resets this to the same text on every call.
    /// </summary>
    [ObservableProperty]
    private string _planHeadline = "翻转法线凹凸方向（Unity ↔ UE）";

    [ObservableProperty]
    private string _planDetailText = string.Empty;

    /// <summary>
    /// Set from plan.LossyJpgCount, so it reflects the files and target format of the latest plan.
    /// </summary>
    [ObservableProperty]
    private bool _hasLossyJpgWarning;

    [ObservableProperty]
    private string _lossyJpgWarningText = string.Empty;

    [ObservableProperty]
    private bool _has16BitNote;

    [ObservableProperty]
    private string _downgrade16BitNoteText = string.Empty;

    /// <summary>
    /// True only when the render says the image does not look like a normal map and also supplies a
    /// non-blank hint.
    /// </summary>
    [ObservableProperty]
    private bool _hasPreviewHealthHint;

    [ObservableProperty]
    private string _previewHealthHintText = string.Empty;

    /// <summary>预览区是否显示「凹凸可视化预览」（R=G=B=1-g）；否则显示法线色彩图。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNormalColorPreview))]
    private bool _showLitBumpPreview;

    /// <summary>当前预览的文件索引（从 0 开始），供底栏「← 1/1 →」使用。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewIndexText))]
    [NotifyPropertyChangedFor(nameof(CanSwitchPreviewItem))]
    private int _previewIndex;

    /// <summary>
    /// In lit-bump mode this holds the processor's lit rendering of the unflipped image instead of
    /// the color image.
    /// </summary>
    [ObservableProperty]
    private BitmapSource? _previewOriginalBitmap;

    /// <summary>
    /// Replaced on every successful render, since it depends on the options captured for that
    /// render.
    /// </summary>
    [ObservableProperty]
    private BitmapSource? _previewProcessedBitmap;

    [ObservableProperty]
    private string _previewCaption = string.Empty;

    /// <summary>
    /// Reset to false whenever the preview cache is cleared; nothing else here sets it.
    /// </summary>
    [ObservableProperty]
    private bool _showOriginalPreview;

    /// <summary>
    /// Set at the start of each render; cleared only through the Release check in its finally
    /// block.
    /// </summary>
    [ObservableProperty]
    private bool _isRenderingPreview;

    /// <summary>
    /// Dependencies come from the container; the base class receives the dialog service.
    /// </summary>
    public NormalFlipViewModel(
        IDialogService dialogs,
        ImageService images,
        DiscoverNavigator discoverNavigator)
        : base(dialogs)
    {
        _images = images;
        _discoverNavigator = discoverNavigator;
        // IsDiscoverEnabled is a pass-through with no change notification of its own, so the
        // navigator's event is relayed here.
        _discoverNavigator.ConfigUpdated += (_, _) => OnPropertyChanged(nameof(IsDiscoverEnabled));

        // Must run before the summary calls below, because ShowTgaCompressionOption and
        // BuildOptions dereference the selected option.
        SelectedTargetFormatOption = TargetFormatOptions[0];

        // Files is empty at this point, so this sets CanAdvanceFromStep1 to false and the
        // empty-list footer hint.
        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    public bool IsDiscoverEnabled => _discoverNavigator.IsDiscoverEnabled;

    /// <summary>
    /// Passes null to the navigator as its argument.
    /// </summary>
    [RelayCommand]
    private void OpenDiscoverFreeMaterials() => _discoverNavigator.OpenFreeMaterials(null);

    // ============================================================
    // 标题与按钮文案（IToolStepView 需要）
    // ============================================================

    public override string Step1Title => "选法线贴图";
    /// <summary>
    /// Step texts are read by the base wizard to label its three steps and buttons.
    /// </summary>
    public override string Step1Subtitle => "添加或拖入要转换的法线图或文件夹";

    public override string Step2Title => "确认效果与输出";
    public override string Step2Subtitle => "对比翻转前后的打光凹凸效果";

    public override string Step3Title => "保存与结果";
    public override string Step3Subtitle => "执行并查看结果";

    public override string Step1NextButtonText => "下一步：确认效果与输出";
    public override string Step2ExecuteButtonText => "开始转换";

    /// <summary>
    /// Has no change notification of its own; UpdateStep1Summary raises it after each list change.
    /// </summary>
    public bool HasFiles => Files.Count > 0;

    /// <summary>第三步执行中时禁止增删文件。</summary>
    public bool CanEditFileList => IsStep1 && !IsBusy;

    /// <summary>仅输出含 TGA 时显示压缩选项。</summary>
    public bool ShowTgaCompressionOption =>
        SelectedTargetFormatOption.Format == TextureTargetFormat.Tga ||
        (SelectedTargetFormatOption.Format == TextureTargetFormat.KeepOriginal
         && Files.Any(f => f.Source.Metadata.Format == ImageFileFormat.Tga));

    /// <summary>16 位保留选项：列表里有 16 位文件且输出格式允许保留（保持原格式 / PNG）时显示。</summary>
    public bool Show16BitOption =>
        Files.Any(f => f.Source.Metadata.BitsPerChannel > 8) &&
        SelectedTargetFormatOption.Format is TextureTargetFormat.KeepOriginal or TextureTargetFormat.Png;

    // ============================================================
    // OutputMode RadioButton 的桥接属性（二选一，写回真正的布尔属性）
    // ============================================================

    public bool IsSaveAsNewMode
    {
        // Inverse of IsOverwriteMode, re-notified through the attribute on that field.
        get => !IsOverwriteMode;
        // Only a true write acts; a false write, as a RadioButton sends when its partner gets
        // checked, is ignored so the partner's binding alone sets the flag.
        set { if (value) IsOverwriteMode = false; }
    }

    public bool IsSaveToSourceFolder
    {
        // Inverse of UseCustomOutputDirectory, re-notified through the attribute on that field.
        get => !UseCustomOutputDirectory;
        // Same one-way rule as the output-mode bridge: false is ignored.
        set { if (value) UseCustomOutputDirectory = false; }
    }

    /// <summary>预览「样式」下拉的桥接属性：「法线色彩图」↔ ShowLitBumpPreview=false、「打光凹凸预览」↔ true。</summary>
    public bool IsNormalColorPreview
    {
        // Inverse of ShowLitBumpPreview for the style selector.
        get => !ShowLitBumpPreview;
        // Writing false does nothing; choosing the lit style sets ShowLitBumpPreview through its
        // own binding.
        set { if (value) ShowLitBumpPreview = false; }
    }

    // ============================================================
    // 预览切换器
    // ============================================================

    /// <summary>列表里大于 1 张贴图时才显示「← 1/N →」切换。</summary>
    public bool CanSwitchPreviewItem => Files.Count > 1;

    /// <summary>
    /// With three files and PreviewIndex 1 this reads "2 / 3 · " followed by the second file's
    /// name.
    /// </summary>
    public string PreviewIndexText
    {
        get
        {
            // Guards Files[idx] below, which would throw on an empty list.
            if (Files.Count == 0) return "0 / 0";
            // Clamped because PreviewIndex can briefly point past the end while the list is
            // shrinking.
            int idx = Math.Clamp(PreviewIndex, 0, Files.Count - 1);
            return $"{idx + 1} / {Files.Count} · {Files[idx].FileName}";
        }
    }

    // ============================================================
    // INavigationAware
    // ============================================================

    public Task OnNavigatedToAsync() => Task.CompletedTask;

    /// <summary>
    /// Leaving the page cancels any running scan or render; each run then ends through its own
    /// cancellation handler and finally block.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        return Task.CompletedTask;
    }

    // ============================================================
    // 选项联动
    // ============================================================

    /// <summary>有图时按当前选项刷新预览（异步，会取消上一次）；无图则只刷新计划摘要。</summary>
    private void OnOptionsChanged()
    {
        // Plan text is refreshed in every step, with or without files.
        RefreshPlanOnly();
        // Rendering is limited to step two with files; elsewhere there is no visible preview to
        // update.
        if (Files.Count > 0 && IsStep2)
        {
            // Uses the delayed path, waiting 120 ms before loading, so a quick series of option
            // changes can be overtaken by the newest request.
            SchedulePreviewRender();
        }
    }

    // ============================================================
    // 命令
    // ============================================================

    [RelayCommand]
    private void SetSuffixPreset(string suffix)
    {
        // A null or empty preset leaves the current suffix in place.
        if (!string.IsNullOrEmpty(suffix))
            FileNameSuffix = suffix;
    }

    /// <summary>多选文件。</summary>
    [RelayCommand]
    private async Task AddFilesAsync()
    {
        // The first filter lists the common texture types; the last also admits TIFF and ICO
        // files.
        IReadOnlyList<string> picked = Dialogs.PickFiles(
            "选择要转换的法线贴图",
            "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp|" +
            "PNG 图片 (*.png)|*.png|" +
            "JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|" +
            "TGA 贴图 (*.tga)|*.tga|" +
            "BMP 位图 (*.bmp)|*.bmp|" +
            "所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico",
            multiselect: true);
        // Nothing happens when the picker returns no paths.
        if (picked.Count > 0)
        {
            await AddPathsAsync(picked);
        }
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        // Selected folders go through the same scan as files; AddPathsAsync hands them to
        // ImageService.CollectImageFiles.
        IReadOnlyList<string> picked = Dialogs.PickFolders("选择包含法线贴图的文件夹");
        if (picked.Count > 0)
        {
            await AddPathsAsync(picked);
        }
    }

    [RelayCommand]
    private Task DropFilesAsync(string[]? paths)
    {
        // 执行中 / 非第一步时不接收拖放，避免改列表错乱。
        if (!CanEditFileList || paths is not { Length: > 0 })
            return Task.CompletedTask;
        // Returns the scan task so the command stays busy until it ends.
        return AddPathsAsync(paths);
    }

    [RelayCommand]
    private void RemoveFile(TextureSourceItemViewModel? item)
    {
        // Removal is blocked during execution so the batch's source list is not changed underneath
        // it.
        if (item is null || IsBusy)
            return;

        // Dropping the path from the set lets the same file be added again later.
        _pathSet.Remove(item.FilePath);
        Files.Remove(item);

        // The cached buffers and panes belong to a texture no longer listed, so they are
        // discarded.
        if (string.Equals(_cachedPreviewSourcePath, item.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            ClearPreviewCache();
        }
        // With three files and PreviewIndex 2, removing one gives two files and index 1; an empty
        // list gives 0.
        if (PreviewIndex >= Files.Count)
            PreviewIndex = Math.Max(0, Files.Count - 1);

        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    [RelayCommand]
    private void ClearFiles()
    {
        if (IsBusy)
            return;

        // Cancelled before clearing so a running scan or render is signalled to stop instead of
        // continuing for files that are no longer listed.
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        _pathSet.Clear();
        Files.Clear();
        ClearPreviewCache();
        PreviewIndex = 0;
        UpdateStep1Summary();
        RefreshPlanOnly();
    }

    [RelayCommand]
    private void CancelInspect() => _inspectCts?.Cancel();

    // ============================================================
    // 添加路径（供命令和测试共用）
    // ============================================================

    public async Task AddPathsAsync(IEnumerable<string> rawPaths)
    {
        // Blank entries are dropped; if none remain the method returns without touching the status
        // or busy flags.
        string[] candidatePaths = rawPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (candidatePaths.Length == 0)
            return;

        using CancellationTokenSource cts = new();
        // This run's source is stored in _inspectCts; the progress callbacks and the finally block
        // compare against it.
        CancellationSlot.Replace(ref _inspectCts, cts);
        CancellationToken ct = cts.Token;
        // Set before the first await so the UI shows the scan state at once.
        IsInspecting = true;
        InspectStatusText = "正在扫描图片文件…";
        try
        {
            List<string> imageFiles;
            try
            {
                // Progress<int> is built on the UI thread, so its callback runs there; the
                // ReferenceEquals check drops reports from a scan that a newer one has replaced.
                Progress<int> scanProgress = new(count =>
                {
                    if (ReferenceEquals(_inspectCts, cts))
                        InspectStatusText = $"正在扫描图片文件（已发现 {count} 张）…";
                });

                // Collection runs on the thread pool; the token goes both to the collector and to
                // Task.Run so either can stop early.
                imageFiles = await Task.Run(
                    () => ImageService.CollectImageFiles(
                        candidatePaths,
                        true,
                        ct,
                        count => ((IProgress<int>)scanProgress).Report(count)),
                    ct);

                // Paths already listed are removed before the slower metadata reads; the message
                // then tells "nothing found" apart from "all already listed".
                var toInspect = imageFiles.Where(p => !_pathSet.Contains(p)).ToList();
                if (toInspect.Count == 0)
                {
                    InspectStatusText = imageFiles.Count == 0
                        ? "没有找到支持的贴图文件（PNG / JPG / TGA / BMP / TIFF）。"
                        : "选中的图片已经在列表里了。";
                    return;
                }

                InspectStatusText = $"正在读取贴图信息（0 / {toInspect.Count}）…";

                // Filled on the pool thread and read only after the await, so Files, which the UI
                // binds to, is changed on the UI thread only.
                var added = new List<TextureSourceItemViewModel>(toInspect.Count);
                int failedCount = 0;
                Progress<int> inspectProgress = new(done =>
                {
                    if (ReferenceEquals(_inspectCts, cts))
                        InspectStatusText = $"正在读取贴图信息（{done} / {toInspect.Count}）…";
                });

                await Task.Run(() =>
                {
                    for (int i = 0; i < toInspect.Count; i++)
                    {
                        // Checked per file so cancellation takes effect between reads.
                        ct.ThrowIfCancellationRequested();
                        string p = toInspect[i];
                        try
                        {
                            // Any exception from reading metadata counts as a failure for that
                            // file; the loop continues with the next one.
                            ImageMetadata meta = _images.Inspect(p);
                            // Files whose reported width or height is not positive are skipped
                            // without being counted as failures.
                            if (meta.Width > 0 && meta.Height > 0)
                                added.Add(new TextureSourceItemViewModel(new TextureSourceInfo(p, meta)));
                        }
                        catch
                        {
                            failedCount++;
                        }

                        // Reports every 64 files and after the last: with 130 files the reports
                        // are 64, 128 and 130.
                        if ((i + 1) % 64 == 0 || i + 1 == toInspect.Count)
                        {
                            ((IProgress<int>)inspectProgress).Report(i + 1);
                        }
                    }
                }, ct);

                // Runs only when inspection finished; a cancellation skips this loop, so a stopped
                // scan adds none of its files.
                foreach (var vm in added)
                {
                    // Add is checked again because another scan may have listed the same path
                    // while this one was running.
                    if (_pathSet.Add(vm.FilePath))
                        Files.Add(vm);
                }

                UpdateStep1Summary();
                RefreshPlanOnly();
                // The status is cleared on full success; otherwise it reports how many were added
                // and how many could not be read.
                InspectStatusText = failedCount > 0
                    ? $"已加入 {added.Count} 张，另有 {failedCount} 个文件无法读取。"
                    : string.Empty;
            }
            catch (OperationCanceledException)
            {
                // Files listed before this scan stay; the summaries are not recomputed since the
                // list did not change.
                InspectStatusText = "已停止扫描。";
            }
        }
        finally
        {
            // IsInspecting is cleared only when CancellationSlot.Release returns true for this run's token
            // source; otherwise the flag is left as it is.
            if (CancellationSlot.Release(ref _inspectCts, cts))
                IsInspecting = false;
        }
    }

    [RelayCommand]
    private void PickOutputDirectory()
    {
        // Only the first picked folder is used.
        IReadOnlyList<string> picked = Dialogs.PickFolders("选择转换后法线贴图的保存文件夹");
        if (picked.Count > 0)
        {
            CustomOutputDirectory = picked[0];
            // Picking a folder also switches the output to "save to this folder".
            UseCustomOutputDirectory = true;
        }
    }

    // ============================================================
    // 预览切换
    // ============================================================

    [RelayCommand]
    private void PreviousPreviewItem()
    {
        // With one file or none there is nothing to switch to.
        if (Files.Count <= 1) return;
        // Wraps backwards: with three files, index 0 becomes 2.
        PreviewIndex = (PreviewIndex - 1 + Files.Count) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        // Immediate render skips the 120 ms wait, since a click is a single deliberate request.
        SchedulePreviewRender(immediate: true);
    }

    [RelayCommand]
    private void NextPreviewItem()
    {
        if (Files.Count <= 1) return;
        // Wraps forwards: with three files, index 2 becomes 0.
        PreviewIndex = (PreviewIndex + 1) % Files.Count;
        OnPropertyChanged(nameof(PreviewIndexText));
        SchedulePreviewRender(immediate: true);
    }

    // ============================================================
    // 向导生命周期钩子（基类）
    // ============================================================

    protected override Task OnEnteredStepAsync(ToolWizardStep step)
    {
        // CanEditFileList depends on the step, which has just changed.
        OnPropertyChanged(nameof(CanEditFileList));

        // On entering step two, the visibility and switcher properties are re-notified from the
        // current list and a preview is rendered at once.
        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            // 切换到第二步时按当前选项生成预览。
            OnPropertyChanged(nameof(ShowTgaCompressionOption));
            OnPropertyChanged(nameof(Show16BitOption));
            OnPropertyChanged(nameof(PreviewIndexText));
            OnPropertyChanged(nameof(CanSwitchPreviewItem));
            RefreshPlanOnly();
            SchedulePreviewRender(immediate: true);
            FooterHint = IsOverwriteMode
                ? "覆盖原图前会自动备份，转换后可一键还原。"
                : "默认另存为新文件，原法线贴图保持不动。";
        }
        else if (step == ToolWizardStep.SelectSource)
        {
            // Back in step one the preview is hidden, so any running render is cancelled.
            _previewCts?.Cancel();
            FooterHint = Files.Count > 0
                ? $"已选 {Files.Count} 张贴图，点「{Step1NextButtonText}」看效果并保存。"
                : "添加或拖入凹凸方向反了的法线贴图即可开始。";
        }
        // Both hooks run synchronously; the completed task satisfies the base signature.
        return Task.CompletedTask;
    }

    // ============================================================
    // 执行流程
    // ============================================================

    protected override async Task<bool> CanStartExecutionAsync()
    {
        // 放行条件：选了「保存到指定文件夹」就要有文件夹；
        // 覆盖原图模式和「保存到原图所在文件夹」都不需要选文件夹。
        if (UseCustomOutputDirectory && !IsOverwriteMode && string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            // Shown only for "save to chosen folder" with no folder set; overwrite mode ignores
            // the folder setting.
            await DialogService.ShowNoticeAsync(
                "请先选择保存文件夹",
                "你选择了“存到指定文件夹”，请先选一个输出目录，或者改为“存到原图所在文件夹”。");
            // Returning false keeps the wizard in step two without executing.
            return false;
        }

        NormalFlipOptions options = BuildOptions();
        // Reuses the plan cached by the last RefreshPlanOnly; one is built here only when no plan
        // is cached.
        NormalFlipPlan plan = _currentPlan
            ?? NormalMapProcessor.BuildPlan(GetSourceInfos(), options);
        // In overwrite mode the user must confirm backup space for the files being overwritten;
        // declining cancels the start.
        if (IsOverwriteMode
            && !await ConfirmOverwriteBackupSpaceAsync(plan.FilesToOverwrite, "原图"))
        {
            return false;
        }
        return true;
    }

    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        // Sources and options are read fresh from the current properties rather than from the
        // cached plan.
        List<TextureSourceInfo> sources = GetSourceInfos();
        NormalFlipOptions options = BuildOptions();

        // Each batch report is forwarded to the base class's progress display.
        Progress<ImageBatchProgress> progress = new(p =>
            ReportProgress(p.Completed, p.Total, p.CurrentFileName));

        ImageBatchResult result = await NormalMapProcessor.ExecuteAsync(
            _images, sources, options, progress, ct);

        // Result folder: the chosen folder when one is used for new files; otherwise the folder of
        // the first successful output; otherwise the first source's folder; null when there are no
        // sources.
        string? resultFolder = null;
        if (!IsOverwriteMode && UseCustomOutputDirectory
            && !string.IsNullOrWhiteSpace(CustomOutputDirectory))
        {
            resultFolder = CustomOutputDirectory;
        }
        else
        {
            string? firstOutput = result.Items
                .FirstOrDefault(i => i.Status == BatchItemStatus.Succeeded
                                     && !string.IsNullOrWhiteSpace(i.OutputPath))?.OutputPath;
            if (!string.IsNullOrWhiteSpace(firstOutput))
            {
                resultFolder = Path.GetDirectoryName(firstOutput);
            }
            else if (sources.Count > 0)
            {
                resultFolder = Path.GetDirectoryName(sources[0].FilePath);
            }
        }

        // A success message is passed only when at least one file succeeded, none failed and the
        // run was not cancelled; otherwise null goes to ApplyBatchResult.
        string? success = result.SucceededCount > 0 && !result.WasCancelled && result.FailedCount == 0
            ? $"已翻转 {result.SucceededCount} 张法线贴图的凹凸方向（Unity ↔ UE）。" +
              "放进 Unity 时记得将贴图类型设为 Normal map。"
            : null;

        ApplyBatchResult(result, resultFolder, success);

        // The cancelled message is checked first, so it wins over both completion messages.
        FooterHint = result.WasCancelled
            ? "已停止转换，已完成的文件已保存。"
            : IsOverwriteMode
                ? "转换完成。如果方向不对，点上方「还原原文件」即可恢复。"
                : "转换完成，可打开输出文件夹查看。";
    }

    /// <summary>
    /// Same clearing as ClearFiles, but without the busy check, and the scan status is cleared too.
    /// </summary>
    protected override Task OnResetAsync()
    {
        _inspectCts?.Cancel();
        _previewCts?.Cancel();
        _pathSet.Clear();
        Files.Clear();
        ClearPreviewCache();
        PreviewIndex = 0;
        InspectStatusText = string.Empty;
        UpdateStep1Summary();
        RefreshPlanOnly();
        return Task.CompletedTask;
    }

    // ============================================================
    // 内部
    // ============================================================

    private List<TextureSourceInfo> GetSourceInfos() =>
        Files.Select(f => f.Source).ToList();

    /// <summary>
    /// In overwrite mode OutputDirectory is null even when a custom folder is set, so the processor
    /// gets no folder for that mode.
    /// </summary>
    private NormalFlipOptions BuildOptions() => new()
    {
        TargetFormat = SelectedTargetFormatOption.Format,
        TgaUseRle = TgaUseRle,
        Preserve16Bit = Preserve16Bit,
        OutputMode = IsOverwriteMode ? ToolOutputMode.OverwriteOriginalWithBackup : ToolOutputMode.SaveAsNewFile,
        OutputDirectory = !IsOverwriteMode && UseCustomOutputDirectory ? CustomOutputDirectory : null,
        FileNameSuffix = FileNameSuffix,
        PreserveFolderStructure = PreserveFolderStructure
    };

    /// <summary>
    /// Re-notifies every computed property that reads Files, since ObservableCollection changes do
    /// not raise them.
    /// </summary>
    private void UpdateStep1Summary()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(CanEditFileList));
        OnPropertyChanged(nameof(ShowTgaCompressionOption));
        OnPropertyChanged(nameof(Show16BitOption));
        OnPropertyChanged(nameof(PreviewIndexText));
        OnPropertyChanged(nameof(CanSwitchPreviewItem));

        // Step one can only advance with at least one file.
        CanAdvanceFromStep1 = Files.Count > 0;

        if (Files.Count == 0)
        {
            Step1SummaryText = string.Empty;
            Step1BitDepthSummaryText = string.Empty;
            Has16BitFiles = false;
            FooterHint = "添加或拖入凹凸方向反了的法线贴图即可开始。";
            return;
        }

        // Sums the size from each file's inspected metadata; a file counts as 16-bit when it has
        // more than 8 bits per channel.
        long totalBytes = Files.Sum(f => f.Source.Metadata.FileSizeBytes);
        int sixteenCount = Files.Count(f => f.Source.Metadata.BitsPerChannel > 8);
        // Total bytes are shown through ByteSize.Format.
        Step1SummaryText = $"已选 {Files.Count} 张贴图，共 {Core.Cleanup.ByteSize.Format(totalBytes)}";

        Has16BitFiles = sixteenCount > 0;
        Step1BitDepthSummaryText = sixteenCount > 0
            ? $"含 {sixteenCount} 张 16 位高精度贴图"
            : "全部为 8 位通道";

        // Restricted to step one so it does not replace the step two hint.
        if (IsStep1)
        {
            FooterHint = $"已选 {Files.Count} 张贴图，点「{Step1NextButtonText}」看效果并保存。";
        }
    }

    /// <summary>
    /// Rebuilds and caches the plan from the current files and options, then derives the plan text
    /// and warnings from it.
    /// </summary>
    private void RefreshPlanOnly()
    {
        PlanHeadline = "翻转法线凹凸方向（Unity ↔ UE）";

        if (Files.Count == 0)
        {
            // With no plan cached, CanStartExecutionAsync builds a fresh one if needed.
            _currentPlan = null;
            PlanDetailText = string.Empty;
            HasLossyJpgWarning = false;
            Has16BitNote = false;
            return;
        }

        NormalFlipOptions options = BuildOptions();
        NormalFlipPlan plan = NormalMapProcessor.BuildPlan(GetSourceInfos(), options);
        _currentPlan = plan;

        // Example: three files with one 16-bit file kept, in save-as-new mode with suffix "_gl",
        // give "共 3 张贴图 · 保留 1 张 16 位精度 · 另存为 *_gl".
        List<string> parts = [$"共 {plan.TotalCount} 张贴图"];

        if (plan.SixteenBitPreservedCount > 0)
            parts.Add($"保留 {plan.SixteenBitPreservedCount} 张 16 位精度");

        if (IsOverwriteMode)
            parts.Add("覆盖原图（写前自动备份）");
        else if (UseCustomOutputDirectory)
            parts.Add(string.IsNullOrWhiteSpace(CustomOutputDirectory)
                ? "另存到指定文件夹"
                : $"另存到指定文件夹（{Path.GetFileName(CustomOutputDirectory.TrimEnd('\\', '/'))}）");
        else
        {
            // Blank suffix is displayed as "_gl" and other values are trimmed; this affects only
            // the displayed text.
            string suffix = string.IsNullOrWhiteSpace(FileNameSuffix)
                ? "_gl"
                : FileNameSuffix.Trim();
            parts.Add($"另存为 *{suffix}");
        }

        PlanDetailText = string.Join(" · ", parts);

        // Flag and text are set together so the warning never shows stale text.
        HasLossyJpgWarning = plan.LossyJpgCount > 0;
        LossyJpgWarningText = plan.LossyJpgCount > 0
            ? $"列表中有 {plan.LossyJpgCount} 张 JPG 贴图，按 JPG 再次保存会有压缩损失；建议把输出格式改为 PNG 或 TGA。"
            : string.Empty;

        // Counts 16-bit files the plan will write as 8-bit for the current format and options.
        Has16BitNote = plan.Downgrade16BitCount > 0;
        Downgrade16BitNoteText = plan.Downgrade16BitCount > 0
            ? $"其中 {plan.Downgrade16BitCount} 张 16 位贴图将按 8 位输出（只有 PNG 支持保留 16 位输出）。"
            : string.Empty;

        // Only in step two, so the step one hint set by UpdateStep1Summary is kept.
        if (IsStep2)
        {
            FooterHint = IsOverwriteMode
                ? "覆盖原图前会自动备份，转换后可一键还原。"
                : "默认另存为新文件，原法线贴图保持不动。";
        }
    }

    // ============================================================
    // 预览实时渲染
    // ============================================================

    /// <summary>始终取消上一次预览渲染并排一次新的；CancellationTokenSource 由渲染任务自己释放。</summary>
    private void SchedulePreviewRender(bool immediate = false)
    {
        // With no files there is nothing to render, so the panes are emptied instead.
        if (Files.Count == 0)
        {
            ClearPreviewCache();
            return;
        }

        // A new source per request; RenderPreviewCoreAsync disposes it through its using block.
        CancellationTokenSource cts = new();
        CancellationSlot.Replace(ref _previewCts, cts);

        // Clamped so a stale index cannot throw when indexing Files.
        int idx = Math.Clamp(PreviewIndex, 0, Files.Count - 1);
        TextureSourceItemViewModel source = Files[idx];
        // Options are captured now; a later option change needs a new request to take effect.
        NormalFlipOptions options = BuildOptions();

        // Not awaited; RenderPreviewCoreAsync handles its own errors and updates properties when
        // done.
        _ = RenderPreviewCoreAsync(source.Source, options, ShowLitBumpPreview, immediate, cts);
    }

    /// <summary>按需加载预览原图（≤1024px）→ 派发到线程池翻转 → 回到 UI 线程后赋值 BitmapSource。</summary>
    private async Task RenderPreviewCoreAsync(
        TextureSourceInfo source,
        NormalFlipOptions options,
        bool litBumpPreview,
        bool immediate,
        CancellationTokenSource cts)
    {
        using (cts)
        {
            CancellationToken ct = cts.Token;
            // Set before any await so the UI shows the busy state at once.
            IsRenderingPreview = true;
            try
            {
                if (!immediate)
                {
                    // The delay takes the token, so a cancellation during the wait ends the render
                    // before loading anything.
                    await Task.Delay(120, ct);
                }

                ImageBuffer previewBase;
                BitmapSource originalColorBitmap;
                // The cache is keyed by file path only, ignoring case, like _pathSet.
                bool samePath = string.Equals(
                    _cachedPreviewSourcePath, source.FilePath, StringComparison.OrdinalIgnoreCase);

                // Reuses the loaded buffer and color bitmap when the same file is shown again, so
                // switching style or options does not reload it from disk.
                if (samePath && _cachedPreviewBase is not null && _cachedOriginalBitmap is not null)
                {
                    previewBase = _cachedPreviewBase;
                    originalColorBitmap = _cachedOriginalBitmap;
                }
                else
                {
                    // LoadPreviewAsync receives 1024 and the token; the result becomes the new
                    // cache entry.
                    ImageBuffer loaded = await _images.LoadPreviewAsync(source.FilePath, 1024, ct);
                    // Checked before touching the cache so a superseded load does not replace it.
                    ct.ThrowIfCancellationRequested();
                    originalColorBitmap = loaded.ToBitmapSource();
                    _cachedPreviewSourcePath = source.FilePath;
                    _cachedPreviewBase = loaded;
                    _cachedOriginalBitmap = originalColorBitmap;
                    // The lit original belongs to the previous file, so it is dropped and rebuilt
                    // on the next lit render.
                    _cachedLitOriginalBitmap = null;
                    previewBase = loaded;
                }

                // 预览渲染派发到线程池，避免冻结 UI。
                NormalPreviewResult result = await Task.Run(() => NormalMapProcessor.RenderPreview(
                    _images, previewBase, source, options, litBumpPreview, ct), ct);

                // Checked again after the pool work so a superseded render does not overwrite the
                // panes.
                ct.ThrowIfCancellationRequested();

                if (litBumpPreview)
                {
                    // Converted once per cached file and reused on later lit renders; only the
                    // flipped image is rebuilt each time.
                    _cachedLitOriginalBitmap ??= result.OriginalPreviewImage.ToBitmapSource();
                    PreviewOriginalBitmap = _cachedLitOriginalBitmap;
                }
                else
                {
                    PreviewOriginalBitmap = originalColorBitmap;
                }
                // The flipped image reflects the options captured when this render was scheduled.
                PreviewProcessedBitmap = result.FlippedPreviewImage.ToBitmapSource();

                // 「Normal 健康度」提示——只在不像法线图时亮。
                HasPreviewHealthHint = !result.LooksLikeNormalMap
                    && !string.IsNullOrWhiteSpace(result.HealthHint);
                // The text is set even when the hint stays hidden.
                PreviewHealthHintText = result.HealthHint ?? string.Empty;

                ImageMetadata meta = source.Metadata;
                // Anything above 8 bits per channel shows its real depth, for example " · 16位";
                // otherwise " · 8位".
                string bitsText = meta.BitsPerChannel > 8 ? $" · {meta.BitsPerChannel}位" : " · 8位";
                string previewModeText = litBumpPreview
                    ? "打光凹凸预览（绿通道已翻转）"
                    : "绿通道已翻转（1 - G）";
                // The format name comes from result.TargetFormat, so it shows the format the
                // current options will write.
                PreviewCaption = $"{Path.GetFileName(source.FilePath)} · {meta.Width}×{meta.Height} {ImageFormatHelper.GetDisplayName(result.TargetFormat)}{bitsText} · {previewModeText}";
            }
            catch (OperationCanceledException)
            {
                // 新的预览请求发起后被取消，什么都不做
            }
            catch (Exception ex)
            {
                // Any other failure clears the hint and puts the error message in the caption; the
                // previous bitmaps are left as they are.
                HasPreviewHealthHint = false;
                PreviewHealthHintText = string.Empty;
                PreviewCaption = $"预览生成失败：{ex.Message}";
            }
            finally
            {
                // Same rule as the scan: IsRenderingPreview is reset only when CancellationSlot.Release
                // returns true for this render's source; otherwise it is left unchanged.
                if (CancellationSlot.Release(ref _previewCts, cts))
                    IsRenderingPreview = false;
            }
        }
    }

    /// <summary>
    /// Drops both the cached buffers and the bound preview state, so the next render reloads the
    /// file.
    /// </summary>
    private void ClearPreviewCache()
    {
        _cachedPreviewSourcePath = null;
        _cachedPreviewBase = null;
        _cachedOriginalBitmap = null;
        _cachedLitOriginalBitmap = null;
        PreviewOriginalBitmap = null;
        PreviewProcessedBitmap = null;
        PreviewCaption = string.Empty;
        HasPreviewHealthHint = false;
        PreviewHealthHintText = string.Empty;
        // Resets the original-view toggle along with the panes.
        ShowOriginalPreview = false;
    }

    /// <summary>
    /// Holds the source of the current scan; replaced by each new scan and compared against in its
    /// callbacks.
    /// </summary>
    private CancellationTokenSource? _inspectCts;
    /// <summary>
    /// Holds the source of the current preview render; replaced by each new request.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    /// <summary>
    /// Path of the file whose buffers are cached below; null when nothing is cached.
    /// </summary>
    private string? _cachedPreviewSourcePath;
    private ImageBuffer? _cachedPreviewBase;
    private BitmapSource? _cachedOriginalBitmap;
    /// <summary>
    /// Lit rendering of the cached file's original, built lazily on the first lit render.
    /// </summary>
    private BitmapSource? _cachedLitOriginalBitmap;
    /// <summary>
    /// Last plan built by RefreshPlanOnly; null when the list is empty.
    /// </summary>
    private NormalFlipPlan? _currentPlan;

    // ============================================================
    // 监听 ObservableProperty 变化来触发联动
    // ============================================================

    partial void OnSelectedTargetFormatOptionChanged(TargetFormatOptionItem value) => OnOptionsChanged();
    /// <summary>
    /// Format, RLE and 16-bit changes go through OnOptionsChanged, which refreshes the plan and
    /// re-renders in step two.
    /// </summary>
    partial void OnTgaUseRleChanged(bool value) => OnOptionsChanged();
    partial void OnPreserve16BitChanged(bool value) => OnOptionsChanged();
    /// <summary>
    /// Output location and naming do not change the preview, so they only refresh the plan text.
    /// </summary>
    partial void OnIsOverwriteModeChanged(bool value) => RefreshPlanOnly();
    partial void OnUseCustomOutputDirectoryChanged(bool value) => RefreshPlanOnly();
    partial void OnCustomOutputDirectoryChanged(string value) => RefreshPlanOnly();
    partial void OnFileNameSuffixChanged(string value) => RefreshPlanOnly();
    partial void OnPreserveFolderStructureChanged(bool value) => RefreshPlanOnly();

    /// <summary>
    /// Switching preview style re-renders at once in step two; the cached buffer makes this avoid a
    /// reload.
    /// </summary>
    partial void OnShowLitBumpPreviewChanged(bool value)
    {
        // Outside step two the new style takes effect on the next render, when step two is
        // entered.
        if (Files.Count > 0 && IsStep2)
        {
            SchedulePreviewRender(immediate: true);
        }
    }
}
