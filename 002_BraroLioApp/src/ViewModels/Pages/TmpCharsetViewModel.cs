/*
 * Builds the character list for a Unity TextMeshPro font as a three-step wizard: gather source
 * files and folders, scan them in the background for Chinese characters, combine the scan with
 * toggled ranges and custom text, then export the combined text as a .txt file. Option changes go
 * through RecomposeAndUpdateUi, which asks TmpCharsetProcessor.Compose for a fresh build from the
 * last scan result and the current options, then copies its counts and text into bindable
 * properties. The scan runs on a worker thread with its cancellation source kept in _scanCts, so
 * leaving the page, Stop and Reset can all cancel it. Export writes FinalPreviewText, so the
 * preview shows the same text that gets saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using BraroLio.Core.Projects;
using BraroLio.Core.TextTools;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>配表汉字覆盖：扫描项目与文本 → 组合字符范围（3500 常用 / ASCII / 自定义）→ 导出 UTF-8 .txt 供 Unity TMP 使用。</summary>
public sealed partial class TmpCharsetViewModel : ToolStepViewModelBase, INavigationAware
{
    protected override string UsageFeatureId => "tool.tmp_charset";

    /// <summary>
    /// Source of the project list shown in the picker, read once on first navigation by
    /// RefreshProjectsAsync.
    /// </summary>
    private readonly ProjectStore _projects;
    private readonly AppSettingsService _settings;
    /// <summary>
    /// Cancellation source of the scan currently running, or null when none is running.
    /// StartScanAsync swaps it in atomically and clears it only if it still holds its own source,
    /// so a newer scan's source is never cleared by an older one.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Null until a scan finishes. Compose and the lookup get it as is, so without a scan the build
    /// comes only from the fixed ranges and custom text.
    /// </summary>
    private TmpCharsetScanResult? _lastScanResult;
    /// <summary>
    /// Set only after a successful load, so a failed load is retried the next time the page is
    /// navigated to.
    /// </summary>
    private bool _projectsLoaded;
    /// <summary>
    /// While true, RecomposeAndUpdateUi returns at once. OnResetAsync uses this so that resetting
    /// many options costs one recompose, not one per property.
    /// </summary>
    private bool _suppressCompose;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGuideCollapsed))]
    private bool _isGuideExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedProject))]
    private SinglePbrProjectChoice? _selectedProject;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditSources))]
    [NotifyPropertyChangedFor(nameof(CanStartScan))]
    private bool _isScanning;

    [ObservableProperty]
    private int _scanProgressValue;

    [ObservableProperty]
    private bool _hasScanResult;

    [ObservableProperty]
    private bool _hasScanExtraHanzi;

    [ObservableProperty]
    private bool _ignoreCodeComments = true;

    [ObservableProperty]
    private bool _includeProjectOtherSymbols;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSortCommonFirst))]
    [NotifyPropertyChangedFor(nameof(IsSortCodePoint))]
    private TmpCharsetSortMode _sortMode = TmpCharsetSortMode.CommonFirst3500;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewAll))]
    [NotifyPropertyChangedFor(nameof(IsPreviewProjectExtra))]
    [NotifyPropertyChangedFor(nameof(ActivePreviewText))]
    [NotifyPropertyChangedFor(nameof(ActivePreviewCaption))]
    private TmpCharsetPreviewTab _previewTab = TmpCharsetPreviewTab.AllCharacters;

    public ObservableCollection<SinglePbrProjectChoice> AvailableProjects { get; } = [];
    public ObservableCollection<TmpSourceEntry> SourceEntries { get; } = [];

    /// <summary>
    /// Latest build from Compose. The constructor replaces this empty instance at once, and
    /// StartScanAsync and the footer hint read counts from it.
    /// </summary>
    private TmpCharsetBuildResult _currentBuild = new();

    [ObservableProperty]
    private int _scanProgressTotal = 1;

    [ObservableProperty]
    private string _scanProgressText = string.Empty;

    [ObservableProperty]
    private string _scanHeadline = string.Empty;

    [ObservableProperty]
    private string _scanDetailText = string.Empty;

    [ObservableProperty]
    private string _scanExtraPreview = string.Empty;

    public ObservableCollection<TmpCharsetFileContribution> TopExtraFiles { get; } = [];

    // 组合选项
    [ObservableProperty]
    private bool _includeCommon3500 = true;

    [ObservableProperty]
    private bool _includeProjectHanzi = true;

    [ObservableProperty]
    private bool _includeAscii = true;

    [ObservableProperty]
    private bool _includeChinesePunctuation = true;

    [ObservableProperty]
    private string _customText = string.Empty;

    // 统计与预览
    [ObservableProperty]
    private int _totalCharCount;

    [ObservableProperty]
    private int _common3500Count;

    [ObservableProperty]
    private int _projectMatchedHanziCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjectExtraHanzi))]
    [NotifyPropertyChangedFor(nameof(ActivePreviewText))]
    [NotifyPropertyChangedFor(nameof(ActivePreviewCaption))]
    private int _projectExtraHanziCount;

    [ObservableProperty]
    private int _customExtraCount;

    [ObservableProperty]
    private int _asciiCount;

    [ObservableProperty]
    private int _punctuationAndOtherCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActivePreviewText))]
    private string _finalPreviewText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActivePreviewText))]
    private string _projectExtraPreviewText = string.Empty;

    // 查字
    [ObservableProperty]
    private string _lookupQuery = string.Empty;

    public ObservableCollection<TmpCharsetLookupItem> LookupResults { get; } = [];

    // 导出
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResolvedOutputFilePath))]
    [NotifyPropertyChangedFor(nameof(OutputOverwriteHint))]
    [NotifyPropertyChangedFor(nameof(ShowOutputOverwriteHint))]
    private string _outputDirectory = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResolvedOutputFilePath))]
    [NotifyPropertyChangedFor(nameof(OutputOverwriteHint))]
    [NotifyPropertyChangedFor(nameof(ShowOutputOverwriteHint))]
    private string _outputFileName = "TMP_Chinese_Charset.txt";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutputOverwriteHint))]
    [NotifyPropertyChangedFor(nameof(ShowOutputOverwriteHint))]
    private bool _overwriteExistingWithBackup;

    [ObservableProperty]
    private string _lastExportCopySummary = string.Empty;

    /// <summary>
    /// Assigns the backing fields _isGuideExpanded and _outputDirectory directly, so no change
    /// notification or change hook fires during construction. The closing recompose runs with no
    /// scan result, so the page opens with a preview built from the default ranges.
    /// </summary>
    public TmpCharsetViewModel(IDialogService dialogs, ProjectStore projects, AppSettingsService settings) : base(dialogs)
    {
        _projects = projects;
        _settings = settings;
        _isGuideExpanded = !settings.Current.TmpCharsetGuideDismissed;
        _outputDirectory = GetDefaultOutputDirectory();
        RecomposeAndUpdateUi();
    }

    public override string Step1Title => "选项目或文本";
    public override string Step1Subtitle => "扫描项目文本，或直接用 3500 常用字";
    public override string Step2Title => "组合字符与查字";
    public override string Step2Subtitle => "勾选范围、补加文字、查看多出的生僻字";
    public override string Step3Title => "导出与结果";
    public override string Step3Subtitle => "保存字符文件与 Unity TMP 用法";

    public override string Step1NextButtonText => "下一步：组合字符与查字";
    public override string Step2ExecuteButtonText => "导出字符集 .txt";
    public override string ResetButtonText => "重新制作";

    public bool IsGuideCollapsed => !IsGuideExpanded;
    public bool HasSelectedProject => SelectedProject is not null;
    public bool HasAvailableProjects => AvailableProjects.Count > 0;
    public bool HasSources => SourceEntries.Count > 0;
    public bool CanEditSources => IsStep1 && !IsBusy && !IsScanning;
    public bool CanStartScan => !IsScanning && !IsBusy && SourceEntries.Count > 0;
    public bool HasTopExtraFiles => TopExtraFiles.Count > 0;

    /// <summary>
    /// Radio-button adapter: the setter acts only on true, so when the other button's binding
    /// writes false here the sort mode is left alone.
    /// </summary>
    public bool IsSortCommonFirst
    {
        get => SortMode == TmpCharsetSortMode.CommonFirst3500;
        set
        {
            if (value)
            {
                SortMode = TmpCharsetSortMode.CommonFirst3500;
            }
        }
    }

    public bool IsSortCodePoint
    {
        get => SortMode == TmpCharsetSortMode.CodePointOrder;
        set
        {
            if (value)
            {
                SortMode = TmpCharsetSortMode.CodePointOrder;
            }
        }
    }

    /// <summary>
    /// Same radio pattern as the sort properties: only a true value switches the preview tab.
    /// </summary>
    public bool IsPreviewAll
    {
        get => PreviewTab == TmpCharsetPreviewTab.AllCharacters;
        set
        {
            if (value)
            {
                PreviewTab = TmpCharsetPreviewTab.AllCharacters;
            }
        }
    }

    public bool IsPreviewProjectExtra
    {
        get => PreviewTab == TmpCharsetPreviewTab.ProjectExtraOnly;
        set
        {
            if (value)
            {
                PreviewTab = TmpCharsetPreviewTab.ProjectExtraOnly;
            }
        }
    }

    public bool HasProjectExtraHanzi => ProjectExtraHanziCount > 0;

    /// <summary>
    /// On the extra-only tab with zero extra characters, this shows a fixed message in place of an
    /// empty box. CopyPreviewCharacters checks the same condition so that this message is never
    /// copied.
    /// </summary>
    public string ActivePreviewText => PreviewTab == TmpCharsetPreviewTab.ProjectExtraOnly
        ? (HasProjectExtraHanzi ? ProjectExtraPreviewText : "项目里用到的汉字已经全部包含在 3500 常用字里了，没有多出来的生僻字。")
        : FinalPreviewText;

    public string ActivePreviewCaption => PreviewTab == TmpCharsetPreviewTab.ProjectExtraOnly
        ? $"以下是项目里有、但不在 3500 常用字里的 {ProjectExtraHanziCount} 个汉字："
        : $"最终会写入 .txt 文件的全部 {TotalCharCount:N0} 个不重复字符：";

    public bool HasLookupResults => LookupResults.Count > 0;

    /// <summary>
    /// Export target used by the overwrite hint, the pre-export check and the export itself. A
    /// blank directory falls back to the default directory, and the name is sanitized. For example,
    /// directory "D:\Out" with name "font:set" resolves to "D:\Out\font_set.txt".
    /// </summary>
    public string ResolvedOutputFilePath
    {
        get
        {
            var dir = string.IsNullOrWhiteSpace(OutputDirectory) ? GetDefaultOutputDirectory() : OutputDirectory.Trim();
            var fileName = SanitizeTxtFileName(OutputFileName);
            return Path.Combine(dir, fileName);
        }
    }

    public bool ShowOutputOverwriteHint
    {
        get
        {
            // Any exception while checking the path counts as "no existing file", so the hint
            // simply hides instead of breaking the binding.
            try
            {
                return File.Exists(ResolvedOutputFilePath);
            }
            catch
            {
                return false;
            }
        }
    }

    public string OutputOverwriteHint
    {
        get
        {
            if (!ShowOutputOverwriteHint)
            {
                return string.Empty;
            }

            return OverwriteExistingWithBackup
                ? "该位置已有同名文件：将先备份旧文件再覆盖写入，结果页可一键还原。"
                : "该位置已有同名文件：保存时会自动加上 (1)、(2) 编号，不会覆盖旧文件。";
        }
    }

    public async Task OnNavigatedToAsync()
    {
        // Projects load only once per view model. Later visits keep the list as it is, unless the
        // first load failed.
        if (!_projectsLoaded)
        {
            await RefreshProjectsAsync();
        }
    }

    public Task OnNavigatedFromAsync()
    {
        // Leaving the page cancels a running scan. StartScanAsync's finally block then resets the
        // scanning flags once Scan returns.
        if (IsScanning)
        {
            _scanCts?.Cancel();
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ToggleGuide()
    {
        // The saved setting stores the inverse of the expanded state, and it is saved on each
        // toggle so that the choice survives a restart.
        IsGuideExpanded = !IsGuideExpanded;
        _settings.Current.TmpCharsetGuideDismissed = !IsGuideExpanded;
        _settings.Save();
    }

    [RelayCommand]
    private async Task AddSelectedProjectAsync()
    {
        // Unlike the file and folder commands, this checks only scanning and busy, not the current
        // step. The added root is then scanned at once, and StartScanAsync re-checks CanStartScan
        // before it starts.
        if (SelectedProject is null || IsScanning || IsBusy)
        {
            return;
        }

        var root = SelectedProject.Project.Path;
        if (!Directory.Exists(root))
        {
            await Dialogs.ConfirmAsync("找不到项目文件夹", $"项目「{SelectedProject.Project.Name}」的目录不存在：\n{root}", "知道了", "");
            return;
        }

        AddPathsInternal([root]);
        await StartScanAsync();
    }

    [RelayCommand]
    private void AddFiles()
    {
        if (!CanEditSources)
        {
            return;
        }

        // The filter only suggests extensions. The "all files" entry lets any file through, and
        // AddPathsInternal accepts any existing file.
        var picked = Dialogs.PickFiles(
            "选择要提取汉字的文本、配置表或 Unity 文件",
            "文本与配置表|*.txt;*.csv;*.tsv;*.json;*.xml;*.yaml;*.yml;*.asset;*.prefab;*.unity;*.cs;*.lua;*.ini;*.cfg;*.toml;*.md;*.po;*.strings;*.resx;*.uss;*.uxml|所有文件|*.*",
            multiselect: true);
        if (picked.Count > 0)
        {
            AddPathsInternal(picked);
        }
    }

    [RelayCommand]
    private void AddFolders()
    {
        if (!CanEditSources)
        {
            return;
        }

        var picked = Dialogs.PickFolders("选择要扫描的项目或配置文件夹");
        if (picked.Count > 0)
        {
            AddPathsInternal(picked);
        }
    }

    [RelayCommand]
    private void DropFiles(string[]? paths)
    {
        if (!CanEditSources || paths is null || paths.Length == 0)
        {
            return;
        }

        AddPathsInternal(paths);
    }

    [RelayCommand]
    private void RemoveSource(TmpSourceEntry? entry)
    {
        if (entry is null || !CanEditSources)
        {
            return;
        }

        SourceEntries.Remove(entry);
        OnSourcesChanged();
    }

    [RelayCommand]
    private void ClearSources()
    {
        if (!CanEditSources)
        {
            return;
        }

        // Clearing sources also drops the scan result and all scan summaries, so the next
        // recompose falls back to the ranges without project characters.
        SourceEntries.Clear();
        _lastScanResult = null;
        HasScanResult = false;
        TopExtraFiles.Clear();
        OnPropertyChanged(nameof(HasTopExtraFiles));
        ScanHeadline = string.Empty;
        ScanDetailText = string.Empty;
        ScanExtraPreview = string.Empty;
        HasScanExtraHanzi = false;
        OnSourcesChanged();
        RecomposeAndUpdateUi();
    }

    /// <summary>
    /// Normalizes each path with GetFullPath after trimming, and skips blanks, paths that cannot be
    /// resolved and paths that do not exist. Duplicates are matched case-insensitively against both
    /// existing entries and earlier items in the same batch. For example, adding "proj" and then
    /// "PROJ" from the same working directory keeps only the first. Directories are marked with
    /// true and files with false in the new entry.
    /// </summary>
    public void AddPathsInternal(IEnumerable<string> paths)
    {
        var existing = new HashSet<string>(SourceEntries.Select(s => s.FullPath), StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            string full;
            try
            {
                full = Path.GetFullPath(raw.Trim());
            }
            catch
            {
                continue;
            }

            // Directories are checked first, so a path that exists as a folder never reaches the
            // file branch.
            if (Directory.Exists(full))
            {
                if (existing.Add(full))
                {
                    SourceEntries.Add(new TmpSourceEntry(full, true));
                }
                continue;
            }

            if (File.Exists(full) && existing.Add(full))
            {
                SourceEntries.Add(new TmpSourceEntry(full, false));
            }
        }

        // Called even when nothing was added, so the flags that depend on sources are refreshed in
        // every case.
        OnSourcesChanged();
    }

    [RelayCommand]
    public async Task StartScanAsync()
    {
        if (!CanStartScan)
        {
            return;
        }

        // Each scan owns a new source. Exchange publishes it for StopScan and navigation, and the
        // source is disposed when the method exits.
        using var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _scanCts, cts);
        var ct = cts.Token;
        IsScanning = true;
        // Step 1 cannot be left while scanning. The finally block sets it back to true only if
        // this scan is still the current one.
        CanAdvanceFromStep1 = false;
        ScanProgressValue = 0;
        ScanProgressTotal = 1;
        ScanProgressText = "正在统计可扫描文件…";

        // Snapshots sources and options on the UI thread before Task.Run, so the worker never
        // reads the observable collection or bound properties.
        var sourcePaths = SourceEntries.Select(s => s.FullPath).ToArray();
        var ignoreComments = IgnoreCodeComments;
        try
        {
            var lastReportTick = Environment.TickCount64;
            // Progress<T> is created on the UI thread, so its callback runs there and may set
            // bound properties. lastReportTick is captured and updated only inside the callback.
            var progress = new Progress<TmpCharsetScanProgress>(p =>
            {
                var now = Environment.TickCount64;
                // Throttles to one update per 60 ms but never drops the final report. For example,
                // reports at 10 ms and 40 ms after the last update are skipped, one at 70 ms is
                // shown, and a report with ScannedFiles equal to TotalCandidateFiles always
                // passes.
                if (now - lastReportTick < 60 && p.ScannedFiles < p.TotalCandidateFiles)
                {
                    return;
                }

                lastReportTick = now;
                // Max(1, …) keeps the progress bar's maximum above zero when no candidate files
                // are found, and Clamp keeps the value inside that range.
                ScanProgressTotal = Math.Max(1, p.TotalCandidateFiles);
                ScanProgressValue = Math.Clamp(p.ScannedFiles, 0, ScanProgressTotal);
                ScanProgressText = string.IsNullOrEmpty(p.CurrentFile)
                    ? $"已扫描 {p.ScannedFiles}/{p.TotalCandidateFiles} 个文件，找到 {p.FoundHanziCount} 个汉字"
                    : $"({p.ScannedFiles}/{p.TotalCandidateFiles}) {p.CurrentFile} · 已找到 {p.FoundHanziCount} 个汉字";
            });

            var scanOptions = new TmpCharsetScanOptions
            {
                SourcePaths = sourcePaths,
                IncludeSubdirectories = true,
                IgnoreCodeComments = ignoreComments,
            };
            // Scan gets the token, and a stopped scan is reported through result.WasCancelled,
            // which the headline below uses. No catch block exists here, so an exception from Scan
            // reaches the caller after the finally block has run.
            var result = await Task.Run(() => TmpCharsetProcessor.Scan(scanOptions, progress, ct));

            _lastScanResult = result;
            HasScanResult = true;

            TopExtraFiles.Clear();
            // Only the first eight entries of TopFiles are listed on the page.
            foreach (var file in result.TopFiles.Take(8))
            {
                TopExtraFiles.Add(file);
            }
            OnPropertyChanged(nameof(HasTopExtraFiles));

            // Recompose comes before the summary text because extraCount and ScanExtraPreview are
            // read from the build it produces.
            RecomposeAndUpdateUi();

            var extraCount = _currentBuild.ProjectExtraHanziCount;
            ScanHeadline = result.WasCancelled
                ? $"已停止扫描（已扫 {result.ScannedFileCount} 个文件，提取到 {result.ProjectHanzi.Length} 个不重复汉字）"
                : $"扫描完成：共扫描 {result.ScannedFileCount} 个文件，提取到 {result.ProjectHanzi.Length} 个不重复汉字";

            var detailParts = new List<string>();
            if (result.SkippedDirectoryCount > 0)
            {
                detailParts.Add($"自动跳过 {result.SkippedDirectoryCount} 个缓存/构建目录");
            }
            if (result.SkippedBinaryCount > 0)
            {
                detailParts.Add($"跳过 {result.SkippedBinaryCount} 个二进制文件");
            }
            if (result.SkippedOversizedCount > 0)
            {
                detailParts.Add($"跳过 {result.SkippedOversizedCount} 个超大文件");
            }

            var extraNote = extraCount > 0
                ? $"其中 {extraCount} 个汉字不在 3500 常用字内（合并后才不会变“口口”方块）。"
                : "项目用到的汉字均已覆盖在 3500 常用字内。";
            // Example: with 3 skipped directories and 2 binary files, the detail reads as the
            // extra note followed by both counts in one parenthesized, comma-joined group.
            ScanDetailText = detailParts.Count > 0
                ? extraNote + "（" + string.Join("，", detailParts) + "）"
                : extraNote;

            ScanExtraPreview = _currentBuild.ProjectExtraHanzi;
            HasScanExtraHanzi = extraCount > 0;
        }
        finally
        {
            // Only the scan whose source is still published clears the flags. If a newer scan has
            // replaced _scanCts, this older one leaves IsScanning and the step state to the newer
            // scan.
            if (Interlocked.CompareExchange(ref _scanCts, null, cts) == cts)
            {
                IsScanning = false;
                CanAdvanceFromStep1 = true;
                UpdateStepFooterHint();
            }
        }
    }

    [RelayCommand]
    private void StopScan()
    {
        // Only signals cancellation. StartScanAsync still finishes, stores the partial result and
        // resets the flags.
        _scanCts?.Cancel();
    }

    [RelayCommand]
    private void BrowseOutputDirectory()
    {
        var picked = Dialogs.PickFolders("选择字符集 .txt 文件保存目录");
        if (picked.Count > 0)
        {
            OutputDirectory = picked[0];
        }
    }

    [RelayCommand]
    private void UseProjectFontsDirectory()
    {
        if (SelectedProject is null)
        {
            return;
        }

        // Suggests a folder based on the selected project. A null suggestion (project folder
        // missing) leaves the current directory unchanged.
        var dir = GetSuggestedProjectFontsDir(SelectedProject.Project);
        if (!string.IsNullOrEmpty(dir))
        {
            OutputDirectory = dir;
        }
    }

    [RelayCommand]
    private void CopyPreviewCharacters()
    {
        // Copies the extra characters only when that tab is active and not empty. Otherwise it
        // copies the full final text.
        var text = PreviewTab == TmpCharsetPreviewTab.ProjectExtraOnly && HasProjectExtraHanzi
            ? ProjectExtraPreviewText
            : FinalPreviewText;

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (Dialogs.CopyText(text))
        {
            // Counts Runes, not UTF-16 chars, so a character outside the BMP, stored as two chars,
            // is counted once.
            LastExportCopySummary = $"已复制 {text.EnumerateRunes().Count()} 个字符到剪贴板，可直接粘贴到 Unity TMP。";
        }
    }

    [RelayCommand]
    private void CopyAllFinalCharacters()
    {
        if (string.IsNullOrEmpty(FinalPreviewText))
        {
            return;
        }

        if (Dialogs.CopyText(FinalPreviewText))
        {
            LastExportCopySummary = $"已复制全部 {TotalCharCount:N0} 个字符。在 Unity TMP 中将 Character Set 选为 Custom Characters，粘贴到下方输入框即可。";
        }
    }

    protected override async Task OnEnteredStepAsync(ToolWizardStep step)
    {
        // Recomposes on entering step 2 so that the preview reflects any scan or source change
        // made in step 1.
        if (step == ToolWizardStep.ConfigureAndPreview)
        {
            RecomposeAndUpdateUi();
        }

        UpdateStepFooterHint();
        await Task.CompletedTask;
    }

    protected override async Task<bool> CanStartExecutionAsync()
    {
        // Blocks export of an empty set. CanAdvanceFromStep2 uses the same zero test in
        // RecomposeAndUpdateUi.
        if (TotalCharCount == 0)
        {
            await Dialogs.ConfirmAsync("没有可导出的字符", "请至少勾选「3500 常用字」「ASCII 基础字符」或填写一些自定义文字。", "知道了", "");
            return false;
        }

        var target = ResolvedOutputFilePath;
        // The backup-space confirmation appears only when overwrite-with-backup is chosen and the
        // target already exists. Otherwise export needs no prompt.
        if (OverwriteExistingWithBackup && File.Exists(target))
        {
            if (!await ConfirmOverwriteBackupSpaceAsync([target], "旧字符文件"))
            {
                return false;
            }
        }

        return true;
    }

    protected override async Task OnExecuteAsync(CancellationToken ct)
    {
        ReportProgress(1, 1, Path.GetFileName(ResolvedOutputFilePath));

        var target = ResolvedOutputFilePath;
        // Exports FinalPreviewText as built by the last recompose, together with the overwrite
        // choice. How name clashes are handled is left to ExportAsync.
        var export = await TmpCharsetProcessor.ExportAsync(target, FinalPreviewText, OverwriteExistingWithBackup, ct);

        // A missing output path counts as failure even if Succeeded is set, so the success branch
        // below always has a path to show and to open.
        if (!export.Succeeded || string.IsNullOrEmpty(export.OutputPath))
        {
            ApplyCustomResult(
                [
                    new ToolResultItem(
                        Path.GetFileName(target),
                        export.ErrorMessage ?? "写入失败",
                        BatchItemStatus.Failed)
                ],
                succeeded: 0,
                skipped: 0,
                failed: 1,
                cancelled: ct.IsCancellationRequested,
                backupBatch: null,
                outputFolder: Path.GetDirectoryName(target),
                statusTitle: "导出字符文件失败",
                statusMessage: export.ErrorMessage ?? "请检查输出目录权限后重试。");
            return;
        }

        // Clears any copy message from step 2, so the result page starts without stale text.
        LastExportCopySummary = string.Empty;
        var outputFolder = Path.GetDirectoryName(export.OutputPath);
        var displayName = export.OverwroteExisting
            ? export.OutputPath + "（已覆盖原文件，覆盖前已备份）"
            : export.OutputPath;

        var resultItems = new List<ToolResultItem>
        {
            new(
                Path.GetFileName(export.OutputPath),
                displayName,
                BatchItemStatus.Succeeded,
                $"{export.WrittenCharCount:N0} 字 · {ByteSize.Format(export.OutputBytes)}",
                export.OutputPath),
        };

        var summary = new List<string>
        {
            $"共保存 {export.WrittenCharCount:N0} 个不重复字符（UTF-8 编码，兼容 Unity 不乱码 · {ByteSize.Format(export.OutputBytes)}）",
        };
        // The summary lists only categories with a nonzero count, after the saved-count line that
        // is always present. These counts come from the last recompose, not from the export
        // result.
        if (Common3500Count > 0)
        {
            summary.Add($"3500 常用字 {Common3500Count}");
        }
        if (ProjectExtraHanziCount > 0)
        {
            summary.Add($"项目新增生僻字 {ProjectExtraHanziCount}");
        }
        if (CustomExtraCount > 0)
        {
            summary.Add($"自定义增补 {CustomExtraCount}");
        }

        ApplyCustomResult(
            resultItems,
            succeeded: 1,
            skipped: 0,
            failed: 0,
            cancelled: false,
            backupBatch: export.BackupBatch,
            outputFolder: outputFolder,
            statusTitle: $"字符集文件已生成（共 {export.WrittenCharCount:N0} 字）",
            statusMessage: string.Join(" · ", summary));
    }

    protected override Task OnResetAsync()
    {
        // Cancels any running scan before clearing the sources it was given. That scan's finally
        // block still resets the flags when it returns.
        _scanCts?.Cancel();
        SourceEntries.Clear();
        _lastScanResult = null;
        HasScanResult = false;
        TopExtraFiles.Clear();
        OnPropertyChanged(nameof(HasTopExtraFiles));
        ScanHeadline = string.Empty;
        ScanDetailText = string.Empty;
        ScanExtraPreview = string.Empty;
        HasScanExtraHanzi = false;
        // Setting LookupQuery calls RefreshLookupResults through its change hook, and the explicit
        // Clear then empties the list again.
        LookupQuery = string.Empty;
        LookupResults.Clear();
        OnPropertyChanged(nameof(HasLookupResults));
        LastExportCopySummary = string.Empty;

        // Suppression covers only these option resets. Clearing LookupQuery above and the output
        // path fields are outside this block, and the output directory and file name keep their
        // values.
        _suppressCompose = true;
        try
        {
            IncludeCommon3500 = true;
            IncludeProjectHanzi = true;
            IncludeAscii = true;
            IncludeChinesePunctuation = true;
            IncludeProjectOtherSymbols = false;
            CustomText = string.Empty;
            SortMode = TmpCharsetSortMode.CommonFirst3500;
            PreviewTab = TmpCharsetPreviewTab.AllCharacters;
        }
        finally
        {
            _suppressCompose = false;
        }

        OnSourcesChanged();
        // The one recompose for the whole reset runs after suppression ends. With _lastScanResult
        // now null, it yields the default ranges only.
        RecomposeAndUpdateUi();
        return Task.CompletedTask;
    }

    private async Task RefreshProjectsAsync()
    {
        try
        {
            // The load runs off the UI thread, and the collection is filled after the await, back
            // on the calling context.
            var all = await Task.Run(() => _projects.GetAllAsync());
            var sorted = ProjectPickerModel.Sort(all);
            AvailableProjects.Clear();
            foreach (var project in sorted)
            {
                AvailableProjects.Add(new SinglePbrProjectChoice(project));
            }
            OnPropertyChanged(nameof(HasAvailableProjects));
            _projectsLoaded = true;
        }
        catch
        {
            // 本页可纯靠选文件工作；项目列表加载失败不阻塞。
        }
    }

    private void OnSourcesChanged()
    {
        OnPropertyChanged(nameof(HasSources));
        OnPropertyChanged(nameof(CanStartScan));
        // Step 1 can be left with zero sources, which builds from the 3500 common characters
        // alone. Only an active scan blocks it.
        CanAdvanceFromStep1 = !IsScanning;
        UpdateStepFooterHint();
    }

    /// <summary>
    /// Single path from options to UI: rebuilds from the last scan and current options, then pushes
    /// every count and text to bound properties.
    /// </summary>
    private void RecomposeAndUpdateUi()
    {
        if (_suppressCompose)
        {
            return;
        }

        var options = BuildComposeOptions();
        var build = TmpCharsetProcessor.Compose(_lastScanResult, options);
        _currentBuild = build;

        TotalCharCount = build.TotalCharCount;
        Common3500Count = build.Common3500Count;
        ProjectMatchedHanziCount = build.ProjectMatchedHanziCount;
        ProjectExtraHanziCount = build.ProjectExtraHanziCount;
        ProjectExtraPreviewText = build.ProjectExtraHanzi;
        CustomExtraCount = build.CustomExtraCount;
        AsciiCount = build.AsciiCount;
        PunctuationAndOtherCount = build.PunctuationAndOtherCount;
        FinalPreviewText = build.FinalText;
        CanAdvanceFromStep2 = build.TotalCharCount > 0;

        // Raised by hand because ActivePreviewCaption depends on TotalCharCount, which has no
        // change notification for it, and because the generated setters stay silent when a value
        // is unchanged.
        OnPropertyChanged(nameof(ActivePreviewText));
        OnPropertyChanged(nameof(ActivePreviewCaption));

        RefreshLookupResults();
        UpdateStepFooterHint();
    }

    private void RefreshLookupResults()
    {
        // Results follow both the query and the current options, so this runs after every
        // recompose as well as when the query changes. An empty query leaves the list empty, and
        // at most 20 items are shown.
        LookupResults.Clear();
        if (!string.IsNullOrEmpty(LookupQuery))
        {
            foreach (var item in TmpCharsetProcessor.LookupCharacters(LookupQuery, _lastScanResult, BuildComposeOptions()).Take(20))
            {
                LookupResults.Add(item);
            }
        }
        OnPropertyChanged(nameof(HasLookupResults));
    }

    private TmpCharsetComposeOptions BuildComposeOptions()
    {
        return new TmpCharsetComposeOptions
        {
            IncludeCommon3500 = IncludeCommon3500,
            IncludeAscii = IncludeAscii,
            IncludeChinesePunctuation = IncludeChinesePunctuation,
            IncludeProjectHanzi = IncludeProjectHanzi,
            IncludeProjectOtherSymbols = IncludeProjectOtherSymbols,
            CustomText = CustomText,
            SortMode = SortMode,
        };
    }

    private void UpdateStepFooterHint()
    {
        // Arms are tested in order: an active scan outranks an existing result, which outranks a
        // mere list of sources. The discard arm covers the export step.
        FooterHint = CurrentStep switch
        {
            ToolWizardStep.SelectSource when IsScanning => "正在扫描项目文本和配置表中的汉字，随时可以点击停止。",
            ToolWizardStep.SelectSource when HasScanResult =>
                $"已提取 {_currentBuild.ProjectMatchedHanziCount} 个项目汉字（含 {_currentBuild.ProjectExtraHanziCount} 个 3500 常用字以外的新字），点下一步合并导出。",
            ToolWizardStep.SelectSource when HasSources => $"已添加 {SourceEntries.Count} 个扫描来源；点击「开始扫描提取」，或直接点下一步仅用 3500 常用字生成。",
            ToolWizardStep.SelectSource => "可选「我的项目」或拖入文件夹扫描，也可直接点下一步用 3500 常用字生成。",
            ToolWizardStep.ConfigureAndPreview => $"当前共 {TotalCharCount:N0} 个不重复字符，导出后可直接用于 Unity TMP 生成字体。",
            _ => "导出完成后，在 Unity Font Asset Creator 中选 Characters from File 导入即可。",
        };
    }

    /// <summary>
    /// Falls back to the process working directory when the desktop path is empty or missing.
    /// </summary>
    private static string GetDefaultOutputDirectory()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop)
            ? Environment.CurrentDirectory
            : desktop;
    }

    /// <summary>
    /// Returns null when the project folder is missing. For a project whose Engine is exactly
    /// "unity" (case-sensitive match), it prefers Assets/Fonts, then Assets. Any other project gets
    /// its root folder.
    /// </summary>
    private static string? GetSuggestedProjectFontsDir(GameProject project)
    {
        if (string.IsNullOrWhiteSpace(project.Path) || !Directory.Exists(project.Path))
        {
            return null;
        }

        if (project.Engine == "unity")
        {
            var assets = Path.Combine(project.Path, "Assets");
            if (Directory.Exists(assets))
            {
                var fonts = Path.Combine(assets, "Fonts");
                return Directory.Exists(fonts) ? fonts : assets;
            }
        }

        return project.Path;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and appends .txt unless the name already
    /// ends with it (any case). For example, "my:set" becomes "my_set.txt", "A.TXT" stays as it is,
    /// and a blank name gives the default.
    /// </summary>
    private static string SanitizeTxtFileName(string rawName)
    {
        var trimmed = string.IsNullOrWhiteSpace(rawName) ? "TMP_Chinese_Charset.txt" : rawName.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(trimmed.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = "TMP_Chinese_Charset.txt";
        }

        if (!cleaned.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            cleaned += ".txt";
        }

        return cleaned;
    }

    /// <summary>
    /// Example: "My Game" yields "My Game". A name that is empty after trimming yields "Project".
    /// </summary>
    private static string SanitizeProjectSegment(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "Project" : cleaned;
    }

    /// <summary>
    /// Picking a project resets both output directory and file name, replacing whatever the user
    /// typed. Clearing the selection changes nothing.
    /// </summary>
    partial void OnSelectedProjectChanged(SinglePbrProjectChoice? value)
    {
        if (value is null)
        {
            return;
        }

        // For a project named "Demo" with an Assets/Fonts folder, the target becomes that folder
        // with the name "Demo_TMP_Charset.txt".
        var fontsDir = GetSuggestedProjectFontsDir(value.Project);
        if (!string.IsNullOrEmpty(fontsDir))
        {
            OutputDirectory = fontsDir;
        }
        OutputFileName = SanitizeProjectSegment(value.Project.Name) + "_TMP_Charset.txt";
    }

    /// <summary>
    /// Each compose option has a change hook that rebuilds at once. OnResetAsync's suppression flag
    /// is what keeps a bulk reset from rebuilding for every single property.
    /// </summary>
    partial void OnIncludeCommon3500Changed(bool value) => RecomposeAndUpdateUi();
    partial void OnIncludeProjectHanziChanged(bool value) => RecomposeAndUpdateUi();
    partial void OnIncludeAsciiChanged(bool value) => RecomposeAndUpdateUi();
    partial void OnIncludeChinesePunctuationChanged(bool value) => RecomposeAndUpdateUi();
    partial void OnIncludeProjectOtherSymbolsChanged(bool value) => RecomposeAndUpdateUi();
    partial void OnCustomTextChanged(string value) => RecomposeAndUpdateUi();
    partial void OnSortModeChanged(TmpCharsetSortMode value) => RecomposeAndUpdateUi();
    partial void OnLookupQueryChanged(string value) => RefreshLookupResults();
}
