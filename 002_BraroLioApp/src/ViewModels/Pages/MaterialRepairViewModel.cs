/*
 * Drives a page that scans one Unity project for materials that will render pink, explains the
 * causes, and offers the follow-up actions. Navigation calls Prepare and OnNavigatedToAsync, which
 * pick the project and start a scan. The scan runs the scanner, the supplement-package finder and
 * the repair planner on a worker thread. A cancellation token and a version counter make sure only
 * the newest scan writes to the bindable state. The plan and project revision kept from that scan
 * feed the fix, restore and script-removal commands. Each of these commands holds a project work
 * reservation, refuses while Unity has the project open, asks for confirmation, runs its work
 * under IsBusy, and then rescans.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>粉色材质修复页面。</summary>
public sealed partial class MaterialRepairViewModel(
    ProjectStore store,
    INavigationService navigation,
    IDialogService dialogs,
    IRecycleBin recycleBin,
    ImportCheckViewModel importCheck,
    ProjectLauncher launcher,
    FeatureUsageTracker usage) : ObservableObject, INavigationAware
{
    private readonly ProjectStore _store = store;
    private readonly INavigationService _navigation = navigation;
    private readonly IDialogService _dialogs = dialogs;
    private readonly IRecycleBin _recycleBin = recycleBin;
    private readonly ImportCheckViewModel _importCheck = importCheck;
    private readonly ProjectLauncher _launcher = launcher;
    private readonly FeatureUsageTracker _usage = usage;

    /// <summary>这次扫描算出的修复方案。为空就是还没扫完，或者这个项目不能改。</summary>
    private MaterialFixPlan? _plan;

    /// <summary>去导入补充包了，回到这个页面时要重新检查。</summary>
    private bool _recheckOnReturn;

    /// <summary>等作者补充包的材质数，这次不修。</summary>
    private int _waitingCount;

    /// <summary>项目里有没法确认是不是丢引用的物体，这次没改。</summary>
    private int _unsureObjects;

    /// <summary>这次扫描的取消令牌，离开页面、点重新检查、换项目时取消它。</summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>从项目详情点这个按钮进来时指定的项目，没指定就用项目库里最近的那个 Unity 项目。</summary>
    private string? _pendingProjectId;

    /// <summary>从别的页面进来但还没扫过项目，等页面真正显示出来时开始。</summary>
    private bool _needsScan;

    /// <summary>页面是不是正在显示。</summary>
    private bool _isActive;

    /// <summary>每次扫描加一，旧扫描的结果和进度对不上这个数就丢掉。</summary>
    private int _scanVersion;

    /// <summary>改完文件以后的重新检查，不算一次新的使用。</summary>
    private bool _isPostActionRescan;

    /// <summary>
    /// Setting the project also refreshes whether the open and pipeline-switch commands can run,
    /// since both need a project.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenProjectCommand), nameof(GoToPipelineSwitchCommand))]
    private GameProject? _project;

    /// <summary>
    /// Starts as the render pipeline stored in the project library. ShowReport replaces it with the
    /// pipeline read from the project files whenever that can be turned into a code.
    /// </summary>
    [ObservableProperty]
    private string? _projectPipeline;

    /// <summary>扫描开始时项目文件的版本，改文件前用它确认扫描以后项目没被别的操作改过。</summary>
    private long _projectPreviewRevision;

    /// <summary>正在扫描。扫描时不能修复，也不能再点「重新检查」，「停止检查」可用。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowProjectCard), nameof(ShowFixButton), nameof(ShowRescanButton))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand), nameof(RescanCommand), nameof(FixCommand),
        nameof(RestoreCommand), nameof(ImportSupplementCommand), nameof(RemoveScriptsCommand))]
    private bool _isScanning;

    /// <summary>项目库里一个可用的 Unity 项目都没有，或者给的项目不是 Unity 项目。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowProjectCard), nameof(ShowLastRepair),
        nameof(ShowSupplements), nameof(ShowBrokenScripts))]
    private bool _isUnavailable;

    /// <summary>扫描在中途按了「停止」。</summary>
    [ObservableProperty]
    private bool _isStopped;

    /// <summary>
    /// Only set to true at the end of ShowReport, so the fix button, supplement list and
    /// broken-script list stay hidden during a scan and after a stopped or failed one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFixButton), nameof(ShowSupplements), nameof(ShowBrokenScripts))]
    private bool _isDone;

    /// <summary>
    /// Set when reading project files throws an I/O or access error. It also keeps
    /// OnNavigatedToAsync from starting a fresh scan on its own.
    /// </summary>
    [ObservableProperty]
    private bool _isFailed;

    /// <summary>不能扫描时显示大图标。</summary>
    [ObservableProperty]
    private Wpf.Ui.Controls.SymbolRegular _unavailableSymbol = SymbolRegular.ErrorCircle24;

    [ObservableProperty]
    private string _unavailableTitle = "";

    [ObservableProperty]
    private string _unavailableText = "";

    /// <summary>正在跑哪一步，界面上直接显示这句话。</summary>
    [ObservableProperty]
    private string _scanStage = "";

    /// <summary>扫描到哪一个文件夹，让长时间跑着的进度显示有东西可看。</summary>
    [ObservableProperty]
    private string _scanDetail = "";

    /// <summary>没有百分比和阶段时使用不确定进度条。</summary>
    [ObservableProperty]
    private bool _isProgressIndeterminate = true;

    /// <summary>
    /// Percentage from 0 to 100, computed from the Done and Total values reported by the scan.
    /// </summary>
    [ObservableProperty]
    private double _scanProgress;

    /// <summary>一眼能看出的结论。</summary>
    [ObservableProperty]
    private string _headerKind = "busy";

    /// <summary>
    /// Header text chosen by ShowReport or the stop/failure handlers, paired with HeaderKind values
    /// such as busy, stopped, error, warn and ok.
    /// </summary>
    [ObservableProperty]
    private string _headerTitle = "";

    [ObservableProperty]
    private string _headerSummary = "";

    /// <summary>项目里有作者带的补充包没导入。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSupplements), nameof(FixButtonAppearance))]
    private bool _hasSupplements;

    [ObservableProperty]
    private string _supplementTitle = "";

    [ObservableProperty]
    private string _supplementText = "";

    /// <summary>
    /// Snapshot of the last scan's broken scripts. RemoveScriptsAsync takes a local copy of it,
    /// because its own rescan replaces this field.
    /// </summary>
    private IReadOnlyList<BrokenScript> _brokenScripts = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBrokenScripts), nameof(FixButtonAppearance), nameof(SupplementButtonAppearance))]
    [NotifyCanExecuteChangedFor(nameof(RemoveScriptsCommand))]
    private bool _hasBrokenScripts;

    [ObservableProperty]
    private string _brokenScriptsTitle = "";

    [ObservableProperty]
    private string _brokenScriptsText = "";

    [ObservableProperty]
    private string _removeScriptsButtonText = "";

    /// <summary>这次扫描算出来能改的材质数，只用来判断「一键修复」这行要不要出现。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFixButton), nameof(FixButtonText))]
    [NotifyCanExecuteChangedFor(nameof(FixCommand))]
    private int _fixCount;

    /// <summary>这次扫描算出来要补上占位材质的物体数。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFixButton), nameof(FixButtonText))]
    [NotifyCanExecuteChangedFor(nameof(FixCommand))]
    private int _fixObjectCount;

    /// <summary>正在做一件事：改文件、跑 Unity、还原。这时候整个页面不能再点别的按钮。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFixButton), nameof(ShowRescanButton))]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand), nameof(FixCommand), nameof(RestoreCommand),
        nameof(ImportSupplementCommand), nameof(RemoveScriptsCommand), nameof(GoToPipelineSwitchCommand))]
    private bool _isBusy;

    /// <summary>正在进行的是什么。</summary>
    [ObservableProperty]
    private string _busyText = "";

    /// <summary>换管线那一段默认的话，只有找到给另一条管线做的材质时才会改成具体数字。</summary>
    private const string DefaultChooserBefore = "这里只改粉了的材质，项目的管线不动；想把整个项目换成 URP 或内置管线，用";

    /// <summary>
    /// Reset puts the default sentence back, so a project with no materials for the other pipeline
    /// never shows an earlier project's count.
    /// </summary>
    [ObservableProperty]
    private string _chooserBefore = DefaultChooserBefore;

    [ObservableProperty]
    private string _chooserLink = "切换渲染管线";

    /// <summary>
    /// Never opened in this class: ShowStatus and CloseStatus both set it to false, and messages
    /// reach the user through AppNotification.
    /// </summary>
    [ObservableProperty]
    private bool _isStatusOpen;

    [ObservableProperty]
    private string _statusTitle = "";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;

    /// <summary>「在 Unity 里打开」和「打开看看」后面一句字，材质缩略图不会立刻刷新这个提醒始终在。</summary>
    private const string ThumbnailHint = "Project 窗口的材质缩略图不会立刻刷新，点一下材质或右键 Reimport 即可更新，请以场景实际效果为准。";

    /// <summary>
    /// Disables the open command while a launch is in progress, so a second click cannot start
    /// another launch.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenProjectCommand))]
    private bool _isOpeningProject;

    /// <summary>
    /// Holds the editor problem reported by the last open attempt until the next CloseStatus.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOpenProblem))]
    private EditorProblem? _openProblem;

    /// <summary>
    /// Derived from OpenProblem and refreshed through its NotifyPropertyChangedFor.
    /// </summary>
    public bool HasOpenProblem => OpenProblem is not null;

    /// <summary>在 Unity 里打开</summary>
    [RelayCommand(CanExecute = nameof(CanOpenProject))]
    private async Task OpenProjectAsync()
    {
        // Read once into a local so the launch keeps using the same project even if Project
        // changes during the await.
        GameProject? current = Project;
        if (current is null)
        {
            return;
        }

        CloseStatus();
        IsOpeningProject = true;
        try
        {
            // The launch helper gets the page's own follow-up sentence with the thumbnail reminder
            // appended. It returns either an editor problem or a plain status to show.
            OpenProjectOutcome outcome = await ImportFollowUp.OpenProjectAsync(_launcher, current, "切到 Unity 的窗口看看材质还粉不粉。" + ThumbnailHint);
            EditorProblem? problem = outcome.Problem;
            if (problem is not null)
            {
                OpenProblem = problem;
                // A problem is both kept on the page and raised as an app notification. Otherwise
                // the outcome's severity, title and message go through ShowStatus.
                AppNotification.ShowProblem(problem);
            }
            else
            {
                ShowStatus(outcome.Severity, outcome.Title, outcome.Message);
            }
        }
        finally
        {
            // Runs in finally so the button comes back even when the launch throws.
            IsOpeningProject = false;
        }
    }

    /// <summary>有项目并且没在打开时才能点「在 Unity 里打开」。</summary>
    private bool CanOpenProject() => !IsOpeningProject && Project is not null;

    /// <summary>给 xaml 绑定用，项目信息卡片。</summary>
    public string ProjectName => Project?.Name ?? "";
    /// <summary>
    /// Trim drops the stray space when one part is empty. For example, a display name "Unity" with
    /// an empty version gives "Unity".
    /// </summary>
    public string ProjectSubtitle => Project is null ? "" : $"{Project.EngineDisplayName} {Project.EngineVersion}".Trim();
    public string ProjectPath => Project?.Path ?? "";

    /// <summary>卡片显示过以后，没扫完或者没改完也还在，不让它一闪就没。</summary>
    public bool ShowProjectCard => !IsUnavailable && Project is not null;

    /// <summary>
    /// These computed properties read Project, so the generated change hook raises them by hand.
    /// ShowLastRepair and ShowBrokenScripts depend on ShowProjectCard, which in turn depends on
    /// Project.
    /// </summary>
    partial void OnProjectChanged(GameProject? value)
    {
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(ProjectSubtitle));
        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(ShowProjectCard));
        OnPropertyChanged(nameof(ShowLastRepair));
        OnPropertyChanged(nameof(ShowBrokenScripts));
    }

    /// <summary>
    /// Summary chips added by ShowReport, one per non-zero count, and cleared by Reset.
    /// </summary>
    public ObservableCollection<CleanupStat> Stats { get; } = [];

    /// <summary>
    /// Findings ordered by level, most serious first, with the not-covered note always last.
    /// </summary>
    public ObservableCollection<FindingViewModel> Issues { get; } = [];

    /// <summary>
    /// One entry per asset folder that ships supplement packages, filled by ShowSupplementGroups.
    /// </summary>
    public ObservableCollection<SupplementGroupViewModel> SupplementGroups { get; } = [];

    /// <summary>扫完并且有补充包时才显示补充包那一栏。</summary>
    public bool ShowSupplements => IsDone && HasSupplements && ShowProjectCard;

    /// <summary>
    /// The fix button drops to secondary whenever supplements or broken scripts are listed. The
    /// supplement button drops to secondary only for broken scripts. The result is that the step
    /// listed first is the primary one.
    /// </summary>
    public Wpf.Ui.Controls.ControlAppearance FixButtonAppearance =>
        HasSupplements || HasBrokenScripts ? Wpf.Ui.Controls.ControlAppearance.Secondary : Wpf.Ui.Controls.ControlAppearance.Primary;

    public Wpf.Ui.Controls.ControlAppearance SupplementButtonAppearance =>
        HasBrokenScripts ? Wpf.Ui.Controls.ControlAppearance.Secondary : Wpf.Ui.Controls.ControlAppearance.Primary;

    public ObservableCollection<BrokenScriptGroupViewModel> BrokenScriptGroups { get; } = [];

    /// <summary>
    /// Same gate as ShowSupplements: a finished scan, something to list, and a visible project
    /// card.
    /// </summary>
    public bool ShowBrokenScripts => IsDone && HasBrokenScripts && ShowProjectCard;

    /// <summary>扫描正常结束并且这次算出来有材质可以改时才出现。</summary>
    public bool ShowFixButton => IsDone && FixCount + FixObjectCount > 0 && !IsScanning && !IsBusy;

    /// <summary>
    /// Rescan stays hidden during both scanning and any busy action, matching CanRescan.
    /// </summary>
    public bool ShowRescanButton => !IsScanning && !IsBusy;

    /// <summary>材质和物体能各改多少，换一句话说清楚这次到底改这些。</summary>
    public string FixButtonText =>
        FixObjectCount == 0 ? $"一键修复 {FixCount:N0} 个材质"
        : FixCount == 0 ? $"一键修复 {FixObjectCount:N0} 个物体"
        : $"一键修复 {FixCount + FixObjectCount:N0} 处";

    /// <summary>项目库里最近几次修复。有备份就能还原，也可以删掉。</summary>
    public ObservableCollection<LastRepairViewModel> LastRepairs { get; } = [];

    /// <summary>没修过就不占地方。</summary>
    public bool ShowLastRepair => LastRepairs.Count > 0 && ShowProjectCard;

    /// <summary>导航到这里时调用。如果从项目详情站点进来，就改用指定的项目。</summary>
    public void Prepare(string? projectId = null)
    {
        // Remembers the target and marks a scan as due. If the page is already showing, navigation
        // will not call OnNavigatedToAsync again, so it is started here without awaiting.
        _pendingProjectId = projectId;
        _needsScan = true;
        if (_isActive)
        {
            _ = OnNavigatedToAsync();
        }
    }

    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        // Scans when one was requested, or on a first visit where nothing has happened yet.
        // Nothing has happened when there is no project, no unavailable message, and no running,
        // stopped or failed scan.
        if (_needsScan || (Project is null && !IsUnavailable && !IsScanning && !IsStopped && !IsFailed))
        {
            // Cleared before awaiting so a Prepare arriving mid-load sets it again instead of
            // being swallowed. The recheck flag is dropped because a full load supersedes it.
            _needsScan = false;
            _recheckOnReturn = false;
            await LoadAndScanAsync(_pendingProjectId);
        }
        else if (_recheckOnReturn)
        {
            GameProject? current = Project;
            // 扫描和修复还在跑就不要再开一轮，写文件的和读文件的会大半是同一批
            if (current is not null && !IsScanning && !IsBusy)
            {
                _recheckOnReturn = false;
                // 放着上一次「导入补充包带着走了」的那条提示，等于说页面上没出结果
                CloseStatus();
                // 从补充包导入页面回来，但 Unity 还在跑，导入流程会在之后的导入完成后处理。这里不能提前重新检查或者「今天没有材质需要修复」，作者带的补充包可能还没导完
                if (_importCheck.IsImportRunningFor(current.Id))
                {
                    ShowStatus(InfoBarSeverity.Informational, "Unity 还在导入补充包", "等 Unity 右下角的进度条走完，再点「重新检查」看看还剩哪些粉的。");
                }
                else
                {
                    await ScanAsync();
                }
            }
        }
    }

    /// <summary>
    /// Only the scan is cancelled here. A fix, restore or removal already running continues and
    /// defers its rescan through RescanAfterChangeAsync.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        // 扫描还在跑的话离开页面就是放弃，不然读项目文件和写备份的活要一直占着
        _isActive = false;
        _scanCts?.Cancel();
        return Task.CompletedTask;
    }

    private void SetLastRepairs(IReadOnlyList<ImportBackupRecord> records)
    {
        // Rebuilt from the records on every call. An empty list hides the last-repair row because
        // ShowLastRepair needs at least one entry.
        LastRepairs.Clear();
        foreach (ImportBackupRecord record in records)
        {
            LastRepairs.Add(new LastRepairViewModel(record));
        }
        OnPropertyChanged(nameof(ShowLastRepair));
        // The restore command's CanExecute is re-queried whenever its row source changes.
        RestoreCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadAndScanAsync(string? projectId)
    {
        // Cancels any older scan, clears every result, and sets Project to null first. That way no
        // card or result from the previous project stays visible while the library is read.
        _scanCts?.Cancel();
        Reset();
        CloseStatus();
        SetLastRepairs([]);
        Project = null;

        GameProject? target;
        try
        {
            // The project-library query runs on the thread pool so the UI thread is not held while
            // it is read.
            IReadOnlyList<GameProject> all = await Task.Run(() => _store.GetAllAsync());
            if (string.IsNullOrWhiteSpace(projectId))
            {
                // 直接点导航进来就用项目库里最近打开的那个 Unity 项目
                List<GameProject> unity = ProjectPickerModel.Sort(all.Where(p => p.Engine == "unity").ToList());
                // Prefers the most recent Unity project whose folder still exists. If none exists
                // it falls back to the first one anyway, so the user sees the folder-missing
                // message instead of being told there are no projects.
                target = unity.FirstOrDefault(p => Directory.Exists(p.Path)) ?? unity.FirstOrDefault();
            }
            else
            {
                // 从项目详情点进来带着项目 Id，就查这个项目
                target = all.FirstOrDefault(p => p.Id == projectId);
            }
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            // 查不到项目库就当所有项目都不可用
            target = null;
        }

        // The pipeline from the library is shown until a scan reports the one read from the
        // project files.
        Project = target;
        ProjectPipeline = target?.RenderPipeline;

        if (target is null)
        {
            // Which message is shown depends on how the page was entered. With no project id, it
            // means no usable Unity project exists. With an id, it means that project is no longer
            // in the library, or the library could not be read.
            if (string.IsNullOrWhiteSpace(projectId))
            {
                ShowUnavailable(SymbolRegular.FolderAdd24, "还没有可用的 Unity 项目",
                    "先到「我的项目」添加或查找一个 Unity 项目，再来这里修复粉色材质（也可以从项目详情直接点进来）。");
            }
            else
            {
                ShowUnavailable(SymbolRegular.QuestionCircle24, "找不到这个项目",
                    "它可能已经从「我的项目」里移出去了。回到「我的项目」，选一个 Unity 项目再点「修复粉色材质」。");
            }
            return;
        }

        if (target.Engine != "unity")
        {
            ShowUnavailable(SymbolRegular.ErrorCircle24, "这个功能用在 Unity 项目上",
                "材质的着色器缺了、或者和渲染管线对不上时，Unity 会把它显示成粉色。UE 项目没有这个问题。");
            return;
        }

        // The folder is checked here as well because the fallback above can pick a project whose
        // folder is gone.
        if (!Directory.Exists(target.Path))
        {
            ShowUnavailable(SymbolRegular.QuestionCircle24, "项目文件夹不在了",
                $"找不到 {target.Path}。可能挪走或者删掉了，回到「我的项目」里找回它。");
            return;
        }

        await ScanAsync();
    }

    private void Reset()
    {
        // Clears results only. Project, status, header and scan-progress text are left for the
        // caller to set.
        IsUnavailable = false;
        IsStopped = false;
        IsDone = false;
        IsFailed = false;
        _plan = null;
        FixCount = 0;
        FixObjectCount = 0;
        Stats.Clear();
        Issues.Clear();
        SupplementGroups.Clear();
        HasSupplements = false;
        _brokenScripts = [];
        BrokenScriptGroups.Clear();
        HasBrokenScripts = false;
        ChooserBefore = DefaultChooserBefore;
        ChooserLink = "切换渲染管线";
    }

    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        // The fields are still filled for bindings, but the inline bar stays closed and the
        // message is shown through AppNotification.
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    private void CloseStatus()
    {
        IsStatusOpen = false;
        // Also drops any editor problem from the last open attempt.
        OpenProblem = null;
    }

    private void SetHeader(string kind, string title, string summary)
    {
        HeaderKind = kind;
        HeaderTitle = title;
        HeaderSummary = summary;
    }

    private void ShowUnavailable(SymbolRegular symbol, string title, string text)
    {
        UnavailableSymbol = symbol;
        UnavailableTitle = title;
        UnavailableText = text;
        IsUnavailable = true;
    }

    /// <summary>
    /// Only needs a project. A running scan does not block it because the command cancels that scan
    /// itself.
    /// </summary>
    private bool CanGoToPipelineSwitch() => Project is not null && !IsBusy;

    /// <summary>带着这个项目去「切换渲染管线」页面。</summary>
    [RelayCommand(CanExecute = nameof(CanGoToPipelineSwitch))]
    private void GoToPipelineSwitch()
    {
        GameProject? current = Project;
        if (current is null)
        {
            return;
        }

        // The scan is cancelled before leaving. Without that, it would keep reading project files
        // while the other page works on the same project.
        _scanCts?.Cancel();
        App.Services.GetRequiredService<PipelineSwitchViewModel>().Prepare(current.Id);
        _navigation.NavigateWithHierarchy(typeof(PipelineSwitchPage));
    }

    /// <summary>放进句子里的管线名；内置管线以外的名字前后加空格。</summary>
    private static string PipelineWord(RenderPipelineKind kind) =>
        kind == RenderPipelineKind.BuiltIn ? RenderPipelineNames.Of(kind) : $" {RenderPipelineNames.Of(kind)} ";

    /// <summary>
    /// Each call gets its own token source and version number. Older scans are cancelled, and
    /// anything they report later is ignored by the version checks below.
    /// </summary>
    private async Task ScanAsync()
    {
        GameProject? project = Project;
        if (project is null)
        {
            return;
        }

        _scanCts?.Cancel();
        CancellationTokenSource cts = new();
        _scanCts = cts;
        int version = ++_scanVersion;

        Reset();
        IsScanning = true;
        SetHeader("busy", "正在检查材质", "");
        ScanStage = "正在找项目里的材质";
        ScanDetail = "";
        IsProgressIndeterminate = true;
        ScanProgress = 0;
        // A Progress<T> posts its callbacks to the context that created it, here the UI thread.
        // Late reports from an older scan are filtered by the captured version.
        var progress = new Progress<PinkScanProgress>(p =>
        {
            if (version != _scanVersion)
            {
                return;
            }
            var unit = p.Stage == "正在看脚本" ? "脚本" : "材质";
            // Shows the item being worked on, one past Done, capped at Total. For example, Done 4
            // of 10 shows 5 / 10 at 40%, and Done 10 of 10 shows 10 / 10 at 100%. A total of zero
            // shows the stage text with an indeterminate bar.
            ScanStage = p.Total > 0 ? $"正在看第 {Math.Min(p.Done + 1, p.Total):N0} / {p.Total:N0} 个{unit}" : p.Stage;
            ScanDetail = p.CurrentPath ?? "";
            IsProgressIndeterminate = p.Total == 0;
            ScanProgress = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
        });

        try
        {
            string root = project.Path;
            // The revision is read before the scan starts and kept only if the scan is still
            // current. The file changes at 993 hand it to ProjectWorkReservation, so writes made to the
            // project after this point are caught before anything is changed.
            long previewRevision = await ProjectWorkReservation.RevisionAsync(root);
            (PinkMaterialReport report, SupplementReport supplements, MaterialFixPlan plan, IReadOnlyList<ImportBackupRecord> records)
                = await Task.Run(() =>
                {
                    // Scanning, supplement lookup and planning run in sequence on one worker
                    // thread and share the token. Stop, leaving the page or a rescan ends all
                    // three.
                    PinkMaterialReport report = PinkMaterialScanner.Scan(root, progress, cts.Token);
                    SupplementReport supplements = PipelineSupplements.Find(root, report, progress, cts.Token);
                    // 等作者给补充包的材质不在这里处理：先换了，补充包到了又覆盖回去，会丢掉修复记录
                    MaterialFixPlan plan = PinkMaterialRepair.Plan(root, report.Without(supplements.WaitingMaterials), cts.Token);
                    // 读不了备份记录只是「最近修复」那一行不显示，不能让整次扫描失败
                    IReadOnlyList<ImportBackupRecord> records = [];
                    try
                    {
                        // Only I/O and access errors are absorbed here. Any other exception still
                        // ends the scan.
                        records = PinkMaterialRepair.LatestOpenRecords(root);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                    return (report, supplements, plan, records);
                }, cts.Token);
            // A scan that finished after a newer one started drops its results, so its plan and
            // revision never reach the fix command.
            if (version != _scanVersion)
            {
                return;
            }
            _projectPreviewRevision = previewRevision;

            // The plan is stored before ShowReport because ShowReport reads its counts. The
            // waiting and unsure counts are kept for the fix confirmation text.
            _plan = plan;
            _waitingCount = supplements.WaitingMaterials.Count;
            _unsureObjects = report.MissingMaterials.UncertainCount;
            SetLastRepairs(records);
            ShowBrokenScriptGroups(report);
            ShowSupplementGroups(project, supplements);
            ShowReport(report, supplements);
            // The counts are set last. Together with IsDone from ShowReport they decide whether
            // the fix button appears.
            FixCount = plan.MaterialCount;
            FixObjectCount = plan.ObjectCount;
        }
        catch (OperationCanceledException)
        {
            // A superseded scan's cancellation is silent because the newer scan owns the header.
            // Only the current scan's cancellation counts as a user stop.
            if (version == _scanVersion)
            {
                IsStopped = true;
                SetHeader("stopped", "检查停下了", "点「重新检查」从头再查一遍。");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (version == _scanVersion)
            {
                IsFailed = true;
                SetHeader("error", "检查没做完", $"读项目文件时出错：{ex.Message}");
            }
        }
        finally
        {
            // Only the current scan clears the flag. A cancelled older scan finishing late must
            // not mark the newer one as done scanning.
            if (version == _scanVersion)
            {
                IsScanning = false;
            }
        }
    }

    private void ShowBrokenScriptGroups(PinkMaterialReport report)
    {
        // Scripts are grouped by asset folder, ignoring letter case. Each group shows at most
        // eight names and counts the rest.
        _brokenScripts = report.BrokenScripts;
        BrokenScriptGroups.Clear();
        foreach (IGrouping<string, BrokenScript> group in report.BrokenScripts.GroupBy(s => s.AssetFolder, StringComparer.OrdinalIgnoreCase))
        {
            List<BrokenScript> scripts = group.ToList();
            List<BrokenScriptViewModel> shown = [.. scripts.Take(8).Select(s => new BrokenScriptViewModel(Path.GetFileName(s.Path), s.Path, BrokenReason(s)))];
            // The folder label drops the first path segment. For example, "Assets/Foo/Bar" becomes
            // "Foo/Bar". A key with no slash gets the generic Assets label. With eleven scripts,
            // eight rows are built and three are reported as remaining.
            string folder = group.Key.Contains('/') ? group.Key[(group.Key.IndexOf('/') + 1)..] : "Assets 文件夹";
            BrokenScriptGroups.Add(new BrokenScriptGroupViewModel(folder, $"{scripts.Count:N0} 个脚本", shown, scripts.Count - shown.Count));
        }
        // An empty report leaves the title and button texts from the last scan that had broken
        // scripts. They stay hidden because HasBrokenScripts is false.
        HasBrokenScripts = BrokenScriptGroups.Count > 0;
        if (!HasBrokenScripts)
        {
            return;
        }

        int count = report.BrokenScripts.Count;
        string packages = PipelinePackagesText(report.BrokenScripts);
        BrokenScriptsTitle = $"先处理 {count:N0} 个编译不过的脚本";
        // Switches the pronoun between singular and plural for one script versus several.
        string them = count == 1 ? "它" : "它们";
        BrokenScriptsText = $"{them}要用 {packages} 的代码，项目没装 {packages} 包，Unity 打开项目会进安全模式。\n放进回收站以后就能正常打开，改之前先备份，可以还原。";
        RemoveScriptsButtonText = $"把 {count:N0} 个脚本放进回收站";
    }

    /// <summary>按素材文件夹列出作者带的补充包。</summary>
    private void ShowSupplementGroups(GameProject project, SupplementReport supplements)
    {
        // Package paths in the report use forward slashes. They are turned into a full path under
        // the project folder for the existence check and the import page, and the relative form is
        // kept for messages.
        SupplementGroups.Clear();
        string pipeline = RenderPipelineNames.Of(supplements.Pipeline);
        foreach (SupplementGroup group in supplements.Groups)
        {
            List<SupplementPackageViewModel> packages = group.Packages
                .Select(p => new SupplementPackageViewModel(
                    p.FileName,
                    Path.Combine(project.Path, p.PackagePath.Replace('/', Path.DirectorySeparatorChar)),
                    p.PackagePath,
                    SupplementDetail(p, pipeline, supplements.PipelineVersion)))
                .ToList();
            SupplementGroups.Add(new SupplementGroupViewModel(group.FolderName, $"{group.PinkMaterials.Count:N0} 个材质会变粉", packages));
        }

        HasSupplements = SupplementGroups.Count > 0;

        string pipelineWord = PipelineWord(supplements.Pipeline);
        // The count appears in the title only when there is more than one package.
        SupplementTitle = supplements.PackageCount > 1
            ? $"先导入作者带的 {supplements.PackageCount} 个{pipelineWord}补充包"
            : $"先导入作者带的{pipelineWord}补充包";
        SupplementText = $"补充包是素材作者专门给{pipelineWord}做的版本，效果比换成标准着色器好。\n导入完回到这里会重新检查，还粉的再修。";
    }

    /// <summary>补充包有好几个版本时，说明这次选的是哪一个。</summary>
    private static string SupplementDetail(PipelineSupplement package, string pipeline, int? projectVersion)
    {
        string size = AssetCard.FormatSize(package.Size);
        // Most packages show just their size. When other versions exist, the text says why this
        // one was picked: by the project's pipeline version when it is known, otherwise as the
        // newest.
        if (package.OtherVersions.Count == 0)
        {
            return size;
        }
        return projectVersion is int version
            ? $"{size} · 按项目的 {pipeline} {version} 选了这个版本，另外 {package.OtherVersions.Count} 个版本不用导入"
            : $"{size} · 选了最新的版本，另外 {package.OtherVersions.Count} 个版本不用导入";
    }

    /// <summary>
    /// The parameter is the clicked package row, so a null row also disables the command.
    /// </summary>
    private bool CanImportSupplement(SupplementPackageViewModel? item) => !IsScanning && !IsBusy && item is not null;

    /// <summary>把作者随素材带着的这一版补充包交给「导入检查」去导入。点这里不会改材质，回到这个页面时会重新检查。</summary>
    [RelayCommand(CanExecute = nameof(CanImportSupplement))]
    private void ImportSupplement(SupplementPackageViewModel? item)
    {
        if (item is null || Project is not GameProject project)
        {
            return;
        }

        // The package may have been moved since the scan, so it is checked before leaving the
        // page.
        if (!File.Exists(item.FullPath))
        {
            ShowStatus(InfoBarSeverity.Warning, "补充包不在了", $"找不到 {item.RelativePath}，可能挪走或者删掉了。点「重新检查」再查一遍。");
            return;
        }

        CloseStatus();
        // Setting this flag makes OnNavigatedToAsync check the project again when the user comes
        // back from the import page.
        _recheckOnReturn = true;
        _importCheck.PrepareSupplement(item.FullPath, Path.GetFileNameWithoutExtension(item.FileName), project.Id);
        _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
    }

    private void ShowReport(PinkMaterialReport report, SupplementReport supplements)
    {
        // Uses the pipeline read from the project files when it maps to a code, and falls back to
        // the library's value otherwise.
        ProjectPipeline = RenderPipelineCodes.From(report.ProjectPipeline) ?? Project?.RenderPipeline;
        IReadOnlyList<ImportFinding> findings = PinkMaterialFindings.Build(report);
        foreach (ImportFinding finding in findings.OrderByDescending(f => f.Level))
        {
            Issues.Add(new FindingViewModel(finding));
        }
        Issues.Add(new FindingViewModel(PinkMaterialFindings.NotCovered()));
        ShowChooser(report);

        // Counts of pink materials per reason, plus uncertain materials and objects with lost
        // material references. The last of these are split into total objects and those left
        // unsure because a script might fill the slot.
        int mismatch = Pink(PinkReason.PipelineMismatch);
        int unsupported = Pink(PinkReason.ShaderWrongPipeline);
        int missingShader = Pink(PinkReason.ShaderMissing);
        int uncertain = report.UncertainMaterials.Count;
        int lostReferences = report.MissingMaterials.ObjectCount;
        int lostWithMark = report.MissingMaterials.UncertainCount;
        int fixableObjects = _plan?.ObjectCount ?? 0;
        string project = RenderPipelineNames.Of(report.ProjectPipeline);

        // Branches in priority order: pink materials, then broken scripts, then lost references,
        // then unsure objects, then uncertain materials, and only then the all-clear.
        if (report.PinkCount > 0)
        {
            int fixable = _plan?.MaterialCount ?? 0;
            string pipelineWord = PipelineWord(report.ProjectPipeline);
            int waiting = supplements.WaitingMaterials.Count;
            string lookedAt = $"看了 {report.MaterialCount:N0} 个材质";
            // The installed-supplement note is added only when nothing is waiting, so it never
            // contradicts a request to import.
            if (waiting == 0 && supplements.Installed.Count > 0)
            {
                lookedAt += $"，作者带的{pipelineWord}补充包已经导入过了";
            }
            string summary;
            if (waiting > 0)
            {
                // Says "these materials" when every pink material waits on a package, otherwise
                // gives the waiting count. The pronoun for the packages follows the package count.
                string names = waiting == report.PinkCount ? "这些材质" : $"其中 {waiting:N0} 个";
                string package = supplements.PackageCount == 1 ? "它" : "它们";
                summary = fixable > 0
                    ? $"{lookedAt}。{names}所在的素材带了{pipelineWord}补充包，先导入{package}；另外 {fixable:N0} 个可以点「一键修复」。"
                    : $"{lookedAt}。{names}所在的素材带了{pipelineWord}补充包，先导入{package}，导入后还粉的再修。";
            }
            else if (fixable == 0)
            {
                summary = lookedAt + "。下面按原因分开列出，每种都写了怎么改。";
            }
            else if (fixable == report.PinkCount)
            {
                summary = $"{lookedAt}。都可以点「一键修复」，也可以按下面写的手动改。";
            }
            else
            {
                summary = $"{lookedAt}。其中 {fixable:N0} 个可以点「一键修复」，别的按下面写的改。";
            }
            if (lostReferences > 0)
            {
                // Whether lost objects are called fixable depends on the plan's object count,
                // which excludes the unsure ones.
                summary += fixableObjects > 0
                    ? $"另外有 {lostReferences:N0} 个物体丢了材质，一起修（先换上浅灰色的占位材质）。"
                    : $"另外有 {lostReferences:N0} 个物体丢了材质，见下面。";
            }
            if (report.BrokenScripts.Count > 0)
            {
                // Broken scripts are put in front of the summary because they block opening the
                // project in Unity.
                summary = $"先处理下面 {report.BrokenScripts.Count:N0} 个编译不过的脚本，不然 Unity 会进安全模式。{summary}";
            }
            // The header turns to error when any finding is at problem level or any script fails
            // to compile, and to warning otherwise.
            SetHeader(findings.Any(f => f.Level == FindingLevel.Problem) || report.BrokenScripts.Count > 0 ? "error" : "warn", $"{report.PinkCount:N0} 个材质会显示成粉色", summary);
        }
        else if (report.BrokenScripts.Count > 0)
        {
            SetHeader("error", $"{report.BrokenScripts.Count:N0} 个脚本编译不过", $"看了 {report.MaterialCount:N0} 个材质，都不会变粉。下面这些脚本会让 Unity 进安全模式，先处理它们。");
        }
        else if (lostReferences > 0)
        {
            SetHeader("warn", $"{lostReferences:N0} 个物体丢了材质", $"看了 {report.MaterialCount:N0} 个材质，都不会变粉；但场景、预制体里有物体的材质空着或者找不到了，会显示成粉色。{(fixableObjects > 0 ? "点「一键修复」先换上浅灰色的占位材质，也可以按下面写的自己指定。" : "下面写了是哪些、怎么改。")}");
        }
        else if (lostWithMark > 0)
        {
            SetHeader("warn", $"{lostWithMark:N0} 个物体没法确认", $"看了 {report.MaterialCount:N0} 个材质，都不会变粉。有 {lostWithMark:N0} 个挂了脚本的物体材质槽位空着，可能是脚本运行时填的，也可能是丢了，要打开 Unity 看一眼。");
        }
        else if (uncertain > 0)
        {
            SetHeader("warn", $"{uncertain:N0} 个材质没法确认", $"看了 {report.MaterialCount:N0} 个材质，其余的都没问题。");
        }
        else
        {
            string tone = "ok";
            string title = "没有会变粉的材质";
            // With materials present, the all-clear text names the project's pipeline. When the
            // pipeline could not be read, it says instead that no pipeline comparison was done.
            string summary = report.MaterialCount == 0
                ? "项目的 Assets 文件夹里没有材质。"
                : report.ProjectPipeline == RenderPipelineKind.Unknown
                    ? $"看了 {report.MaterialCount:N0} 个材质，着色器都找得到。读不出项目的渲染管线，没有比较管线。"
                    : $"看了 {report.MaterialCount:N0} 个材质，着色器都找得到，也都能在{(report.ProjectPipeline == RenderPipelineKind.BuiltIn ? project : $" {project} ")}里用。";
            SetHeader(tone, title, summary);
        }

        // One chip per non-zero count. Broken scripts are marked as error, the pink causes and
        // lost references as warning, and unsure items as neutral.
        if (report.BrokenScripts.Count > 0)
        {
            Stats.Add(new CleanupStat($"编译不过 {report.BrokenScripts.Count:N0}", "error"));
        }
        if (mismatch > 0)
        {
            Stats.Add(new CleanupStat($"管线不对 {mismatch:N0}", "warn"));
        }
        if (unsupported > 0)
        {
            Stats.Add(new CleanupStat($"着色器不支持 {unsupported:N0}", "warn"));
        }
        if (missingShader > 0)
        {
            Stats.Add(new CleanupStat($"缺着色器 {missingShader:N0}", "warn"));
        }
        int missingPacks = Pink(PinkReason.NeedsShaderGraph);
        if (missingPacks > 0)
        {
            Stats.Add(new CleanupStat($"没装 Shader Graph {missingPacks:N0}", "warn"));
        }
        if (lostReferences > 0)
        {
            Stats.Add(new CleanupStat($"丢了材质 {lostReferences:N0}", "warn"));
        }
        // Uncertain materials and unsure objects share one chip, so the chip shows their sum.
        if (uncertain + lostWithMark > 0)
        {
            Stats.Add(new CleanupStat($"没法确认 {uncertain + lostWithMark:N0}", "none"));
        }

        // Setting IsDone here, after all lists are filled, makes the result sections appear
        // together.
        IsDone = true;

        // 重新检查是上一步修复的一部分，不是用户回到这个功能，不算第二次使用。
        if (!_isPostActionRescan)
        {
            _usage.TrackSelect("material_repair");
        }
        _isPostActionRescan = false;

        // 某一种原因的粉材质有多少个
        int Pink(PinkReason reason) => report.Materials.Count(m => m.Reason == reason);
    }

    /// <summary>有没有一批记录给另一条渲染管线的材质。这里只说少数情况，整个项目换管线由换管线页面负责。</summary>
    private void ShowChooser(PinkMaterialReport report)
    {
        RenderPipelineKind other = PipelineSwitch.OtherPipeline(report.ProjectPipeline);
        // 读不出另一条管线就没有可比的
        int count = other == RenderPipelineKind.Unknown ? 0 : report.Materials.Count(m => m.ShaderPipeline == other);
        if (count == 0)
        {
            return;
        }

        string word = PipelineWord(other);
        ChooserBefore = $"有 {count:N0} 个材质是给{word}做的。只是少数素材粉了，在这里修就行；项目里大部分素材都是{word}的话，也可以";
        // TrimEnd drops the trailing space that PipelineWord adds around non-built-in names.
        ChooserLink = "把项目切到" + word.TrimEnd();
    }

    private bool CanStop() => IsScanning;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop() => _scanCts?.Cancel();

    private bool CanRescan() => !IsScanning && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync()
    {
        // Clears any status from an earlier action before scanning the same project again.
        CloseStatus();
        return ScanAsync();
    }

    /// <summary>Unity 开着这个项目时提示先关掉，返回 true 表示开着。</summary>
    private async Task<bool> IsUnityOpenAsync(GameProject project, string doing, string why = "开着的时候改材质，Unity 可能又把旧的写回去")
    {
        // IsBusy disables the other commands while the process check runs on the thread pool. It
        // is cleared before the warning is shown.
        IsBusy = true;
        BusyText = "正在看 Unity 有没有开着这个项目";
        string? inUse;
        try
        {
            inUse = await Task.Run(() => ProjectUsageChecker.FindInUseReason(project));
        }
        finally
        {
            IsBusy = false;
        }
        if (inUse is null)
        {
            return false;
        }
        // The caller's action and reason are built into the warning. A true result means the
        // caller must stop.
        ShowStatus(InfoBarSeverity.Warning, "Unity 还开着这个项目", $"先在 Unity 里保存并关掉这个项目，再回来{doing}；{why}。");
        return true;
    }

    /// <summary>
    /// Needs at least one material or object to change, and no scan or action in progress.
    /// </summary>
    private bool CanFix() => !IsScanning && !IsBusy && FixCount + FixObjectCount > 0;

    /// <summary>材质、物体和需要干预的项目，一步一条地说清楚要改什么。</summary>
    private MaterialFixConfirmation BuildConfirmation(MaterialFixPlan plan)
    {
        // Wraps each shader name in corner brackets and joins them without a separator.
        static string Quote(IEnumerable<string> names) => string.Join("", names.Select(n => $"「{n}」"));

        string pipeline = PipelineWord(plan.Target);
        List<MaterialFixConfirmRow> rows = [];

        // 先列不改外观的，再列会改外观的
        IReadOnlyList<MaterialFixItem> swapped = plan.Swapped;
        if (swapped.Count > 0)
        {
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "效果不变",
                Title = $"换成{Quote(plan.TargetShaders)}",
                Description = "原来用的是别的管线的标准着色器，贴图、颜色、透明方式这些设置一起搬过去。",
                CountText = $"{swapped.Count:N0} 个"
            });
        }

        // Graphs whose text would change need pipeline support added. Graphs that stay unchanged
        // only need the Shader Graph package.
        List<GraphFixItem> needsPackage = plan.Graphs.Where(g => g.OriginalText != g.NewText).ToList();
        List<GraphFixItem> packageInstalled = plan.Graphs.Where(g => g.OriginalText == g.NewText).ToList();
        // The manifest sentence is attached to the first graph row that is shown and then cleared,
        // so it appears once.
        string manifestLine = plan.Manifest is ManifestFix add
            ? $"项目的包列表里会加上 Unity 自带的 Shader Graph（{add.Version}），下次打开项目时自动装上。"
            : "";
        if (needsPackage.Count > 0)
        {
            // Names up to three graph files. With five graphs it lists three names and then the
            // total of five.
            string names = $"{string.Join("、", needsPackage.Take(3).Select(g => Path.GetFileName(g.GraphPath)))}{(needsPackage.Count > 3 ? $" 等 {needsPackage.Count} 个" : "")}";
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "保留效果",
                Title = $"为 {needsPackage.Count:N0} 个 Shader Graph 添加{pipeline}支持",
                Description = $"{names} 原来的效果都保留，用它们的材质不用改。{manifestLine}",
                CountText = $"{needsPackage.Sum(g => g.Materials.Count):N0} 个"
            });
            manifestLine = "";
        }
        if (packageInstalled.Count > 0)
        {
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "保留效果",
                Title = "装上 Shader Graph 包",
                Description = $"这些材质用的 Shader Graph 本来就有内置管线的版本，装上包就能显示。{manifestLine}",
                CountText = $"{packageInstalled.Sum(g => g.Materials.Count):N0} 个"
            });
        }

        IReadOnlyList<MaterialFixItem> guessed = plan.Guessed;
        if (guessed.Count > 0)
        {
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "外观会变",
                LooksDifferent = true,
                Title = $"换成{Quote(plan.GuessedShaders)}",
                Description = $"原来的着色器保不住（素材自己写的只能用在别的管线，或者找不到了），按材质里的贴图和颜色换成{pipeline}的标准着色器。卡通描边、水面、溶解这类特殊效果会没有，看着和原来不一样，不满意可以还原。",
                CountText = $"{guessed.Count:N0} 个"
            });
        }

        if (plan.ObjectCount > 0)
        {
            // Counts scenes and prefabs separately. For example, two scenes and one prefab become
            // "2 个场景、1 个预制体", and a zero count is left out.
            int sceneFiles = plan.Scenes.Count(s => s.IsScene);
            int prefabFiles = plan.Scenes.Count - sceneFiles;
            string what = string.Join("、", new[] { sceneFiles > 0 ? $"{sceneFiles:N0} 个场景" : "", prefabFiles > 0 ? $"{prefabFiles:N0} 个预制体" : "" }.Where(t => t.Length > 0));
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "先用占位",
                LooksDifferent = true,
                Title = "丢了材质的物体换上浅灰色的占位材质",
                Description = $"原来的材质找不回来了。在项目的 {PinkMaterialRepair.FolderPath} 文件夹里建一个占位材质，让这些物体先用它，不再是粉的；以后在 Unity 里换成合适的材质。会改 {what}。",
                CountText = $"{plan.ObjectCount:N0} 个物体"
            });
        }

        List<string> notes = [];
        // Notes cover items the plan does not change: unsure objects, settings that cannot be
        // carried over, skipped materials and materials waiting for supplements.
        if (_unsureObjects > 0)
        {
            notes.Add($"{_unsureObjects:N0} 个挂了脚本的物体材质槽位空着、没法确认是不是丢了，这次不改，列在下面");
        }
        notes.AddRange(plan.NotCarried.Select(n => $"{n.Count:N0} 个材质的{n.Keyword}没法搬，换完要在 Unity 里重新指定"));
        if (plan.Skipped.Count > 0)
        {
            // Shows only the most common skip reason. With equal counts, the reason met first wins
            // because the LINQ ordering is stable.
            string why = plan.Skipped.GroupBy(s => s.Reason).OrderByDescending(g => g.Count()).First().Key;
            notes.Add($"另外 {plan.Skipped.Count:N0} 个没法自动修（{why}），照旧列在下面");
        }
        if (_waitingCount > 0)
        {
            notes.Add($"{_waitingCount:N0} 个材质等作者的补充包，这次不改");
        }

        // Counts the files to be backed up: material items, graphs whose text changes, the
        // manifest if any, and scene or prefab files. For example, 4 items, 1 changed graph, a
        // manifest and 3 scenes give 9.
        int backups = plan.Items.Count + needsPackage.Count + (plan.Manifest is null ? 0 : 1) + plan.Scenes.Count;
        return new MaterialFixConfirmation
        {
            IntroText = $"改之前先备份这 {backups:N0} 个文件，可以还原。",
            CountText = FixWhat(plan.MaterialCount, plan.ObjectCount),
            Rows = rows,
            Notes = notes
        };
    }

    /// <summary>修复按钮文案显示这次改材质还是改物体，混着就都说。</summary>
    private static string FixWhat(int materials, int objects) =>
        string.Join("、", new[] { materials > 0 ? $"{materials:N0} 个材质" : "", objects > 0 ? $"{objects:N0} 个物体" : "" }.Where(t => t.Length > 0));

    /// <summary>照这次扫描算出的方案一键修复：先说清楚要改什么，备份以后再改。</summary>
    [RelayCommand(CanExecute = nameof(CanFix))]
    private async Task FixAsync()
    {
        // Both the project and the plan from the last completed scan are read into locals. The
        // plan is the one the user saw in the confirmation.
        GameProject? project = Project;
        MaterialFixPlan? plan = _plan;
        if (project is null || plan is null)
        {
            return;
        }

        // The preview revision makes the lease refuse when the project was written since the scan.
        using ProjectWorkReservation.Session? projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, _projectPreviewRevision);
        // A null session means the reservation was refused, for example because the project
        // changed since the scan's revision. Nothing is changed in that case.
        if (projectWrite is null)
        {
            return;
        }

        CloseStatus();
        if (await IsUnityOpenAsync(project, "修复"))
        {
            return;
        }

        // The title and the rows both come from the stored plan, so the dialog describes exactly
        // what Apply will do.
        if (!await _dialogs.ConfirmAsync($"修复 {FixWhat(plan.MaterialCount, plan.ObjectCount)}？", BuildConfirmation(plan), "修复", "取消"))
        {
            return;
        }
        // 确认框开着的时候软件可能已经在关闭，就不动了
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }
        // The reservation is activated only after every check and the confirmation have passed,
        // right before the first write.
        projectWrite.Activate();

        IsBusy = true;
        using IDisposable busyToast = AppNotification.BeginBusy("正在备份并修复材质…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        // The progress total counts every graph in the plan, not only those whose text changes.
        // For example, 4 items, 2 graphs, a manifest and 3 scenes give 10 steps.
        int total = plan.Items.Count + plan.Graphs.Count + (plan.Manifest is null ? 0 : 1) + plan.Scenes.Count;
        BusyText = $"正在修复（0 / {total:N0}）";
        var progress = new Progress<int>(done => BusyText = $"正在修复（{done:N0} / {total:N0}）");
        MaterialFixResult result;
        try
        {
            // Applying the plan runs off the UI thread. Backup errors surface as I/O or access
            // exceptions and are reported without touching project files.
            result = await Task.Run(() => PinkMaterialRepair.Apply(project, plan, progress));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _usage.TrackRun("material_repair", "fail");
            ShowStatus(InfoBarSeverity.Error, "没有修复", $"备份文件时出错：{ex.Message}。项目里的文件都没动。");
            return;
        }
        finally
        {
            IsBusy = false;
        }
        // The reservation is released before the rescan, which reads the same project.
        projectWrite.Dispose();

        // 扫描以后文件被改过，这次一个都没写
        if (result.ChangedSincePreview.Count > 0)
        {
            // A file changed since the scan means Apply wrote nothing. Up to two file names are
            // shown, and the usage is counted as a failure.
            _usage.TrackRun("material_repair", "fail");
            ShowStatus(InfoBarSeverity.Warning, "文件刚被改过，重新检查一次",
                $"检查以后项目里的文件又被改过（{string.Join("、", result.ChangedSincePreview.Take(2).Select(Path.GetFileName))}），这次一个都没改。点「重新检查」再查一遍。");
            return;
        }

        // Marks the rescan as part of this fix so ShowReport does not count a second use.
        _isPostActionRescan = true;
        await RescanAfterChangeAsync(project);
        // Materials and scene files written together decide whether the run counts as ok. Partial
        // failures with some writes become a warning, and no writes at all become an error.
        int changed = result.Written + result.ScenesWritten;
        _usage.TrackRun("material_repair", changed > 0 ? "ok" : "fail");
        if (result.Failures.Count == 0)
        {
            // The success title uses the objects actually fixed, not the planned object count.
            ShowStatus(InfoBarSeverity.Success, $"修好了 {FixWhat(plan.MaterialCount, result.ObjectsFixed)}",
                "打开 Unity 看看效果，不对的话点「还原」。" + ThumbnailHint);
            return;
        }

        ShowStatus(changed > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Error,
            changed > 0 ? $"改了 {changed:N0} 个文件，有些没改成" : "一个文件都没改成",
            $"{result.Failures.Count:N0} 个文件没处理好：{string.Join("；", result.Failures.Take(2))}。关掉占用它们的程序后再点一次，或者点「还原」把改了的放回去。");
    }

    /// <summary>没在扫描、没在忙并且选了一条记录时才能点。</summary>
    private bool CanRestore(LastRepairViewModel? item) => !IsScanning && !IsBusy && item is not null;

    /// <summary>把最近一次修复（或移走的脚本）放回修复前的样子。</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync(LastRepairViewModel? item)
    {
        // Restoring only needs a chosen record and a current project. It does not need a completed
        // scan.
        GameProject? project = Project;
        if (item is null || project is null)
        {
            return;
        }

        // Restore does not depend on a scan, so the lease takes no preview revision.
        using ProjectWorkReservation.Session? projectWrite = await ProjectWorkReservation.TryHoldAsync(item.Record.ProjectPath);
        if (projectWrite is null)
        {
            return;
        }
        // The list copy may be out of date; the fresh record from disk is used from here on.
        if (await ImportRestoreFlow.ResolveLatestAsync(item.Record) is not { } record || ActiveWorkGuard.IsClosing)
        {
            return;
        }

        // The record is re-resolved from disk before this point. A null record or a closing app
        // stops the restore before any check or dialog.
        CloseStatus();
        if (await IsUnityOpenAsync(project, item.RestoreText))
        {
            return;
        }

        // The dialog wording comes from the row itself, so it fits both repairs and script
        // removals.
        if (!await _dialogs.ConfirmAsync($"{item.RestoreText}上次的修复？", $"{item.Text}。\n\n{item.RestoreToolTip}。", item.RestoreText, "取消"))
        {
            return;
        }
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }
        // The reservation is activated only once the user confirmed and the app is not closing.
        projectWrite.Activate();

        IsBusy = true;
        using IDisposable busyToast = AppNotification.BeginBusy("正在还原上次的修复…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        BusyText = "正在还原";
        ImportRestoreResult result;
        try
        {
            // Restoring from the backup record runs on the thread pool with the recycle bin.
            result = await Task.Run(() => ImportBackupStore.Restore(record, _recycleBin));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _usage.TrackRun("material_repair.restore", "fail");
            ShowStatus(InfoBarSeverity.Error, "没有还原成", $"{ex.Message}。关掉可能占用项目文件的程序后再试一次。");
            return;
        }
        finally
        {
            IsBusy = false;
        }
        projectWrite.Dispose();

        _isPostActionRescan = true;
        await RescanAfterChangeAsync(project);
        _usage.TrackRun("material_repair.restore", result.Succeeded ? "ok" : "fail");
        // Success can still include backups that were not found. Those files are reported as left
        // as they are now.
        if (result.Succeeded)
        {
            ShowStatus(InfoBarSeverity.Success, "已还原上次的修复",
                result.MissingBackups > 0
                    ? $"{result.RestoredFiles:N0} 个文件放回了原来的样子；{result.MissingBackups:N0} 个找不到备份，保持现在的样子。"
                    : $"{result.RestoredFiles:N0} 个文件放回了修复前的样子。");
            return;
        }

        ShowStatus(InfoBarSeverity.Error, "有些没还原成",
            $"{result.Failures.Count:N0} 个没处理好：{string.Join("；", result.Failures.Take(2))}。关掉占用它们的程序后再点一次「{item.RestoreText}」，已经还原的不会重复处理。");
    }

    /// <summary>有坏脚本并且也没在扫描/修复时才能点。</summary>
    private bool CanRemoveScripts() => !IsScanning && !IsBusy && HasBrokenScripts;

    /// <summary>
    /// Unlike the fix and restore commands, the reservation session here is disposed by hand in the
    /// outer finally, which covers every early return.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveScripts))]
    private async Task RemoveScriptsAsync()
    {
        GameProject? project = Project;
        if (project is null || _brokenScripts.Count == 0)
        {
            return;
        }

        // Held against the scan's revision, so a project written since the scan refuses the
        // removal.
        ProjectWorkReservation.Session? projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, _projectPreviewRevision);
        try
        {
            if (projectWrite is null)
            {
                return;
            }

            // Works on a local copy so the rescan after removal cannot change which scripts this
            // run handles.
            IReadOnlyList<BrokenScript> scripts = _brokenScripts;
            CloseStatus();

            // 脚本挪走以后编译一次就过了，跑 Unity 开着它会马上又编
            if (await IsUnityOpenAsync(project, "处理", "开着的时候移走脚本，Unity 会马上重新编译"))
            {
                return;
            }

            int count = scripts.Count;
            string pipelineText = PipelinePackagesText(scripts);

            // 确认框里说清楚为什么要移走、移走以后会怎样
            List<string> notes = [];
            notes.Add($"{(count == 1 ? "它" : "它们")}要用 {pipelineText} 的代码，" +
                $"项目没装 {pipelineText} 包，编译不过。放进回收站以后，Unity 就能正常打开项目。");
            // The empty entry becomes a blank line once the notes are joined with newlines.
            notes.Add("");
            notes.Add("• 改之前先备份这些脚本（连同 .meta），可以还原");
            notes.Add("• 场景、预制体里用到它们的物体会显示“The referenced script is missing”（脚本丢失）的黄色警告，不影响使用");
            // Scripts with a DependsOn value fail only because they use another script being
            // removed. The dialog counts them separately.
            int dependent = scripts.Count(s => s.DependsOn is not null);
            if (dependent > 0)
            {
                notes.Add($"• 其中 {dependent:N0} 个是因为用到了别的要移走的脚本，留着也编译不过");
            }

            if (!await _dialogs.ConfirmAsync($"把 {count:N0} 个脚本放进回收站？",
                    string.Join("\n", notes), "放进回收站", "取消"))
            {
                return;
            }
            // 确认框开着的时候软件在关闭，就不动了
            if (ActiveWorkGuard.IsClosing)
            {
                return;
            }
            // The reservation is activated only after the confirmation and the closing check.
            projectWrite.Activate();

            IsBusy = true;
            using IDisposable busyToast = AppNotification.BeginBusy("正在将脚本移入回收站…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
            BusyText = $"正在把脚本放进回收站（0 / {count:N0}）";
            var progress = new Progress<int>(done => BusyText = $"正在把脚本放进回收站（{done:N0} / {count:N0}）");
            ScriptRemovalResult result;
            try
            {
                // Paths are taken from the snapshot and handed to the removal step with the
                // recycle bin and a per-file progress callback.
                List<string> paths = scripts.Select(s => s.Path).ToList();
                result = await Task.Run(() => PipelineScripts.Remove(project, paths, _recycleBin, progress));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _usage.TrackRun("material_repair", "fail");
                // 备份都没写成，项目里的脚本一个都没动
                ShowStatus(InfoBarSeverity.Error, "没有处理", $"备份脚本时出错：{ex.Message}。项目里的脚本都没动。");
                return;
            }
            finally
            {
                IsBusy = false;
            }
            projectWrite.Dispose();

            _isPostActionRescan = true;
            await RescanAfterChangeAsync(project);
            // Counted as ok whenever at least one script was removed, and as fail otherwise.
            _usage.TrackRun("material_repair", result.Removed > 0 && result.Failures.Count == 0 ? "ok" : result.Removed > 0 ? "ok" : "fail");
            // Scripts already gone since the scan count neither as removed nor as failures and get
            // their own line in the success message.
            if (result.Failures.Count == 0)
            {
                ShowStatus(InfoBarSeverity.Success,
                    $"把 {result.Removed:N0} 个脚本放进了回收站",
                    result.AlreadyGone > 0 ? $"另外 {result.AlreadyGone:N0} 个在检查以后已经不在了。" : "");
                return;
            }

            // 处理完但没全成，语气就不能是「全部处理成功」
            ShowStatus(result.Removed > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Error,
                result.Removed > 0 ? $"把 {result.Removed:N0} 个脚本放进了回收站，有些没成" : "一个脚本都没放进回收站",
                $"{result.Failures.Count:N0} 个文件没处理好：{string.Join("；", result.Failures.Take(2))}。关掉占用它们的程序后再点一次。");
        }
        finally
        {
            // Disposes the session on every path, including the early returns before activation.
            // The null check covers a refused reservation.
            projectWrite?.Dispose();
        }
    }

    /// <summary>改完文件以后重新检查；页面不在前台就等回来再查。</summary>
    private async Task RescanAfterChangeAsync(GameProject project)
    {
        // 扫描和这次重新检查重叠了：做完这一步用户可能已经跳到项目库或者选了另一个项目，覆盖就会对不上项目
        if (!ReferenceEquals(Project, project))
        {
            return;
        }

        // The project check above skips the rescan when the user moved to another project during
        // the action. When the page is hidden, the scan is queued for the next OnNavigatedToAsync.
        if (_isActive)
        {
            await ScanAsync();
        }
        else
        {
            _pendingProjectId = project.Id;
            _needsScan = true;
        }
    }

    /// <summary>
    /// Plain navigation to the projects page. Any running scan is cancelled by
    /// OnNavigatedFromAsync.
    /// </summary>
    [RelayCommand]
    private void BackToProjects() => _navigation.Navigate(typeof(ProjectsPage));

    /// <summary>脚本要用的管线包名，去重并排好序。</summary>
    private static string PipelinePackagesText(IEnumerable<BrokenScript> scripts) =>
        string.Join("、", scripts.Select(s => s.Pipeline).Distinct().OrderBy(p => p).Select(RenderPipelineNames.Of));

    /// <summary>
    /// A script that only fails because of another removed script names that script's file and the
    /// type it uses. Any other script names the missing pipeline and its namespace.
    /// </summary>
    private static string BrokenReason(BrokenScript script)
    {
        string? dependsOn = script.DependsOn;
        return dependsOn is null
            ? $"要用 {RenderPipelineNames.Of(script.Pipeline)} 的代码（{script.Namespace}）"
            : $"用到了 {Path.GetFileName(dependsOn)} 里的 {script.TypeName}，那个移走后它也编译不过";
    }
}
