/*
 * Previews, performs and undoes switching a Unity project between the built-in render pipeline and
 * URP. Prepare and OnNavigatedToAsync load a project from ProjectStore and call ScanAsync, which
 * builds a PipelineSwitchPreview off the UI thread. ShowPreview then turns that preview into the
 * header, stat chips, after-rows, folders and notes. SwitchAsync and RestoreAsync each reserve the
 * project folder, check that Unity is closed, confirm through a dialog, write the files and then
 * rescan. The scan paths share _scanCts and _scanVersion so that only the newest scan updates the
 * page, and most Show* flags are recomputed from IsDone, IsSwitched, IsScanning and IsBusy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Microsoft.Data.Sqlite;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class PipelineSwitchViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Source of the project list; LoadAndScanAsync reads it on the thread pool.
    /// </summary>
    private readonly ProjectStore _store;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly IRecycleBin _recycleBin;
    private readonly ProjectLauncher _launcher;
    /// <summary>
    /// Persists the detected pipeline code for a project after a switch or restore; its IO and
    /// SQLite errors are swallowed in SetPipelineAsync.
    /// </summary>
    private readonly ProjectPipelineRefresher _pipelines;
    /// <summary>
    /// The repair page's view model; GoToRepair calls its Prepare with this project's id before
    /// navigating, so that page opens on the same project.
    /// </summary>
    private readonly MaterialRepairViewModel _materialRepair;
    /// <summary>
    /// Gets one select event per fresh preview and one run outcome (ok, cancel or fail) per switch
    /// attempt.
    /// </summary>
    private readonly FeatureUsageTracker _usage;

    // 最多列出多少个文件夹；超过的只给个数，别把页撑成一长串
    private const int MaxFolderRows = 12;

    /// <summary>
    /// The last successful preview, and the only thing that lets SwitchAsync run; Reset clears it
    /// on every scan so an older preview can't be applied.
    /// </summary>
    private PipelineSwitchPreview? _preview;
    /// <summary>
    /// Token source of the running scan; ScanAsync replaces it, and it is cancelled by Stop, by
    /// navigating away and when a new load starts.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Project id handed in by Prepare or by RescanAfterChangeAsync; null means pick the first
    /// Unity project.
    /// </summary>
    private string? _pendingProjectId;
    /// <summary>
    /// Makes the next OnNavigatedToAsync reload, for example after Prepare was called while the
    /// page was hidden.
    /// </summary>
    private bool _needsScan;
    /// <summary>
    /// True between OnNavigatedToAsync and OnNavigatedFromAsync; decides whether Prepare and
    /// RescanAfterChangeAsync scan at once or defer to the next visit.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Each ScanAsync increments it and keeps its own copy; progress reports, results and the
    /// finally block compare against it, so if scan 3 is overtaken by scan 4, scan 3's late results
    /// are dropped.
    /// </summary>
    private int _scanVersion; // 防止旧的扫描结果覆盖新项目
    /// <summary>
    /// ShowPreview reads it to skip the usage select event and then clears it, so it covers exactly
    /// one following preview.
    /// </summary>
    private bool _isPostActionRescan; // 切换/还原之后的自动重读，别记成「预览」
    /// <summary>
    /// Updated only when a scan produces a preview, together with _preview, so SwitchAsync passes
    /// the revision that belongs to the preview it applies.
    /// </summary>
    private long _projectPreviewRevision;

    /// <summary>
    /// Changing it raises the derived title properties in OnProjectChanged and refreshes whether
    /// Open and GoToRepair can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectCommand), nameof(GoToRepairCommand))]
    private GameProject? _project;
    /// <summary>
    /// Pipeline code shown for the project: taken from the store on load, replaced by the profile
    /// value a scan reads, and by SetPipelineAsync after writes.
    /// </summary>
    [ObservableProperty] private string? _projectPipeline;
    /// <summary>
    /// Unknown while scanning and until a preview or blocker sets it; ShowManualSwitch lists the
    /// steps for both directions when it is still Unknown.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SwitchButtonText))] private RenderPipelineKind _target;

    /// <summary>
    /// While true, Rescan, Switch and Restore are disabled and Stop is enabled; the action-bar
    /// buttons hide too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSwitchButton), nameof(ShowRescanButton), nameof(ShowRepairButton))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand), nameof(RescanCommand), nameof(SwitchCommand), nameof(RestoreCommand))]
    private bool _isScanning;

    /// <summary>
    /// Set by ShowUnavailable; it hides the project card and the last-switch box, and it also stops
    /// OnNavigatedToAsync from reloading by itself.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowProjectCard), nameof(ShowLastSwitch))] private bool _isUnavailable;
    /// <summary>
    /// True once ShowPreview has filled everything; ShowDetails and the Switch/Repair buttons
    /// depend on it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowSwitchButton), nameof(ShowRepairButton), nameof(ShowRescanButton), nameof(ShowDetails))] private bool _isDone;
    /// <summary>
    /// True after a successful switch; it swaps Switch/Rescan for Open/Repair and hides the preview
    /// details.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowSwitchButton), nameof(ShowRepairButton), nameof(ShowRescanButton), nameof(ShowOpenButton), nameof(ShowDetails))] private bool _isSwitched;

    [ObservableProperty] private Wpf.Ui.Controls.SymbolRegular _unavailableSymbol = SymbolRegular.ShieldTask24;
    [ObservableProperty] private string _unavailableTitle = "";
    [ObservableProperty] private string _unavailableText = "";

    [ObservableProperty] private string _scanStage = "";
    [ObservableProperty] private string _scanDetail = "";
    /// <summary>
    /// Stays indeterminate until a progress report carries a nonzero total.
    /// </summary>
    [ObservableProperty] private bool _isProgressIndeterminate = true;
    /// <summary>
    /// Percent from 0 to 100, computed as Done/Total in the progress callback.
    /// </summary>
    [ObservableProperty] private double _scanProgress;

    // 上方横幅：busy（查着）/ warn（不一定能切）/ ok（可以切）/ error / stopped
    [ObservableProperty] private string _headerKind = "busy";
    [ObservableProperty] private string _headerTitle = "";
    [ObservableProperty] private string _headerSummary = "";
    /// <summary>
    /// Non-null when automatic switching is blocked or has failed; it disables SwitchCommand and
    /// holds the manual steps built by ShowManualSwitch.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSwitchProblem))][NotifyCanExecuteChangedFor(nameof(SwitchCommand))] private EditorProblem? _switchProblem;

    /// <summary>两个按钮的主次：改素材就够修的时候，主按钮落在「改素材」上。</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SwitchButtonAppearance))] private bool _preferRepair;

    [ObservableProperty] private string _afterTitle = "";
    [ObservableProperty] private string _afterText = "";
    [ObservableProperty] private string _moreFoldersText = "";

    /// <summary>
    /// True during the Unity-in-use check and while a switch or restore writes files; it blocks
    /// Rescan, Switch, Restore and GoToRepair.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowRescanButton))][NotifyCanExecuteChangedFor(nameof(RescanCommand), nameof(SwitchCommand), nameof(RestoreCommand), nameof(GoToRepairCommand))] private bool _isBusy;
    [ObservableProperty] private string _busyText = "";
    /// <summary>
    /// Most recent open backup record of a switch, from a scan or from Apply; it enables Restore
    /// and feeds the last-switch texts.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowLastSwitch), nameof(LastSwitchText), nameof(LastSwitchHint))][NotifyCanExecuteChangedFor(nameof(RestoreCommand))] private ImportBackupRecord? _lastSwitch;
    [ObservableProperty] private bool _isStatusOpen;
    [ObservableProperty] private string _statusTitle = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;
    /// <summary>
    /// Problem returned when opening the project in Unity; CloseStatus clears it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasOpenProblem))] private EditorProblem? _openProblem;
    /// <summary>
    /// Disables OpenProject while an open is in flight, so it can't be started twice.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(OpenProjectCommand))] private bool _isOpeningProject;

    /// <summary>
    /// Only stores the services; nothing loads until the page is navigated to.
    /// </summary>
    public PipelineSwitchViewModel(ProjectStore store, INavigationService navigation, IDialogService dialogs,
        IRecycleBin recycleBin, ProjectLauncher launcher, ProjectPipelineRefresher pipelines,
        MaterialRepairViewModel materialRepair, FeatureUsageTracker usage)
    {
        _store = store;
        _navigation = navigation;
        _dialogs = dialogs;
        _recycleBin = recycleBin;
        _launcher = launcher;
        _pipelines = pipelines;
        _materialRepair = materialRepair;
        _usage = usage;
    }

    // ----- 标题区显示 -----

    public string ProjectName => Project?.Name ?? "";
    /// <summary>
    /// Trim removes stray outer spaces when the engine name or version is empty, so both empty
    /// gives "".
    /// </summary>
    public string ProjectSubtitle => Project is null ? "" : $"{Project.EngineDisplayName} {Project.EngineVersion}".Trim();
    public string ProjectPath => Project?.Path ?? "";
    public bool ShowProjectCard => !IsUnavailable && Project is not null;

    /// <summary>
    /// Chips filled by ShowPreview and replaced by ShowSwitched; Reset empties them.
    /// </summary>
    public ObservableCollection<CleanupStat> Stats { get; } = [];

    public bool HasSwitchProblem => SwitchProblem is not null;

    /// <summary>改素材就够修时，把主按钮让给「改素材」：主按钮只有一个。</summary>
    public ControlAppearance SwitchButtonAppearance => PreferRepair ? ControlAppearance.Secondary : ControlAppearance.Primary;

    /// <summary>切换已经做过的时候「修成功」就是实打实的成果，主按钮让给它。</summary>
    public ControlAppearance RepairButtonAppearance => PreferRepair || IsSwitched ? ControlAppearance.Primary : ControlAppearance.Secondary;

    /// <summary>
    /// PipelineWord pads names other than built-in with spaces; TrimEnd drops the trailing one so
    /// the text ends on the name.
    /// </summary>
    public string SwitchButtonText => "切换到" + PipelineWord(Target).TrimEnd();

    /// <summary>预览出来了、还没切：动作栏出「切换」。</summary>
    public bool ShowSwitchButton => IsDone && !IsSwitched && !IsScanning;
    /// <summary>切完以后主按钮换成「修复粉色材质」。</summary>
    public bool ShowRepairButton => (IsDone || IsSwitched) && !IsScanning;
    public bool ShowRescanButton => !IsScanning && !IsSwitched;
    public bool ShowOpenButton => IsSwitched;

    public ObservableCollection<MaterialFixConfirmRow> AfterRows { get; } = [];
    /// <summary>
    /// Built from a collection count, which raises no change here, so FillAfterRows and
    /// NotifyDetails raise it by hand.
    /// </summary>
    public bool ShowAfter => ShowDetails && AfterRows.Count > 0;

    public ObservableCollection<PipelineSwitchFolderViewModel> Folders { get; } = [];
    /// <summary>
    /// Follows MoreFoldersText; OnMoreFoldersTextChanged re-raises it.
    /// </summary>
    public bool HasMoreFolders => MoreFoldersText.Length > 0;
    public bool ShowFolders => ShowDetails && Folders.Count > 0;

    public ObservableCollection<string> Notes { get; } = [];
    public bool ShowNotes => ShowDetails && Notes.Count > 0;

    /// <summary>
    /// Master switch for the after-rows, folders and notes sections; each of those also needs its
    /// own collection to be non-empty.
    /// </summary>
    public bool ShowDetails => IsDone && !IsSwitched && ShowProjectCard;

    public bool ShowLastSwitch => LastSwitch is not null && ShowProjectCard;

    /// <summary>
    /// LastSwitchRoute cuts the record's package title down to the part after its full-width colon.
    /// </summary>
    public string LastSwitchText => LastSwitch is { } record ? "上次切换：" + LastSwitchRoute(record) : "";

    public string LastSwitchHint
    {
        get
        {
            // The recycle-bin clause is added only when CreatedFiles reports that the switch
            // created new files.
            if (LastSwitch is not { } record) return "";
            return $"{record.CreatedAt:M月d日 HH:mm} 切的。可以还原：项目的设置放回切换前的样子{(CreatedFiles(record) ? "，这次建的 URP 管线设置放进回收站" : "")}。";
        }
    }

    /// <summary>
    /// Fresh paths are files the switch added; the restore texts say these go to the recycle bin.
    /// </summary>
    private static bool CreatedFiles(ImportBackupRecord record) => record.FreshPaths.Count > 0;

    public bool HasOpenProblem => OpenProblem is not null;

    /// <summary>
    /// The derived title properties have no notify attributes of their own, so each is raised here.
    /// </summary>
    partial void OnProjectChanged(GameProject? value)
    {
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(ProjectSubtitle));
        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(ShowProjectCard));
        OnPropertyChanged(nameof(ShowLastSwitch));
        NotifyDetails();
    }

    partial void OnIsDoneChanged(bool value) => NotifyDetails();

    /// <summary>
    /// RepairButtonAppearance depends on both IsSwitched and PreferRepair, so both change handlers
    /// raise it.
    /// </summary>
    partial void OnIsSwitchedChanged(bool value)
    {
        OnPropertyChanged(nameof(RepairButtonAppearance));
        NotifyDetails();
    }

    partial void OnPreferRepairChanged(bool value) => OnPropertyChanged(nameof(RepairButtonAppearance));

    partial void OnMoreFoldersTextChanged(string value) => OnPropertyChanged(nameof(HasMoreFolders));

    // ----- 导航 -----

    public void Prepare(string? projectId = null)
    {
        // Remembers the request. If the page is visible the load starts now without being awaited;
        // otherwise the next navigation runs it.
        _pendingProjectId = projectId;
        _needsScan = true;
        if (_isActive) _ = OnNavigatedToAsync();
    }

    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        // Also loads on a first visit with nothing shown; an unavailable message or a running scan
        // suppresses this fallback, so coming back doesn't restart work.
        if (_needsScan || (Project is null && !IsUnavailable && !IsScanning))
        {
            _needsScan = false;
            await LoadAndScanAsync(_pendingProjectId);
        }
    }

    public Task OnNavigatedFromAsync()
    {
        _isActive = false;
        // A cancelled scan leaves the stopped header; coming back doesn't restart it unless
        // Prepare set _needsScan again.
        _scanCts?.Cancel();
        return Task.CompletedTask;
    }

    private void NotifyDetails()
    {
        OnPropertyChanged(nameof(ShowDetails));
        OnPropertyChanged(nameof(ShowAfter));
        OnPropertyChanged(nameof(ShowFolders));
        OnPropertyChanged(nameof(ShowNotes));
    }

    private async Task LoadAndScanAsync(string? projectId)
    {
        // Cancel any scan in flight before clearing the page and the old project's state.
        _scanCts?.Cancel();
        Reset();
        CloseStatus();
        IsSwitched = false;
        LastSwitch = null;
        // Clearing Project first hides the old project card while the store is read.
        Project = null;

        GameProject? project = null;
        try
        {
            // The store read runs on the thread pool; IO and SQLite errors leave project null,
            // which leads to the no-project or not-found messages below.
            var all = await Task.Run(() => _store.GetAllAsync());
            if (string.IsNullOrWhiteSpace(projectId))
            {
                // With no id, take the first Unity project in picker order whose folder exists,
                // else the first Unity project at all, so a missing folder gets its own message
                // below.
                var unity = ProjectPickerModel.Sort(all.Where(p => p.Engine == "unity").ToList());
                project = unity.FirstOrDefault(p => Directory.Exists(p.Path)) ?? unity.FirstOrDefault();
            }
            else
            {
                project = all.FirstOrDefault(p => p.Id == projectId);
            }
        }
        catch (Exception exception) when (exception is IOException or SqliteException)
        {
            project = null;
        }

        Project = project;
        ProjectPipeline = project?.RenderPipeline;

        if (project is null)
        {
            // The message depends on whether a specific id was requested or the page picked one
            // itself.
            if (string.IsNullOrWhiteSpace(projectId))
            {
                ShowUnavailable(SymbolRegular.Library24, "还没有可用的 Unity 项目",
                    "先到「我的项目」添加或查找一个 Unity 项目，再来这里切换渲染管线（也可以从项目详情直接点进来）。");
            }
            else
            {
                ShowUnavailable(SymbolRegular.DocumentShred24, "找不到这个项目", "它可能已经从「我的项目」里移出去了。回到「我的项目」，选一个 Unity 项目再来切换。");
            }
            return;
        }

        // A project found by id can use any engine, so the engine is checked again here.
        if (project.Engine != "unity")
        {
            ShowUnavailable(SymbolRegular.ShieldTask24, "这个功能用在 Unity 项目上", "渲染管线是 Unity 项目的设置（内置管线、URP、HDRP），UE 项目不用切换。");
            return;
        }
        if (!Directory.Exists(project.Path))
        {
            ShowUnavailable(SymbolRegular.DocumentShred24, "项目文件夹不在了", $"找不到 {project.Path}。可能挪走或者删掉了，回到「我的项目」里找回它。");
            return;
        }

        // Only a Unity project whose folder exists reaches the scan.
        await ScanAsync();
    }

    /// <summary>
    /// Clears every preview result but leaves Project, LastSwitch, IsSwitched, Target and the
    /// header alone; callers set those themselves.
    /// </summary>
    private void Reset()
    {
        IsUnavailable = false;
        IsDone = false;
        _preview = null;
        SwitchProblem = null;
        PreferRepair = false;
        Stats.Clear();
        AfterRows.Clear();
        Folders.Clear();
        MoreFoldersText = "";
        Notes.Clear();
        // Clearing the collections doesn't raise the derived Show* flags, so they are raised here.
        NotifyDetails();
    }

    /// <summary>
    /// Stores the status on the page and forwards it to the app-wide notification.
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    /// <summary>
    /// Builds manual steps for the target: BuiltIn gets only the back-to-built-in group, Urp only
    /// the to-URP group, and Unknown gets both. Every list starts with the backup step and ends
    /// with the pink-material hint. Setting SwitchProblem disables Switch.
    /// </summary>
    private void ShowManualSwitch(RenderPipelineKind target, string reason, bool afterApplyFailure = false)
    {
        var steps = new List<string>
        {
            "先备份项目，再用 Unity 打开",
        };
        if (target is RenderPipelineKind.Unknown or RenderPipelineKind.BuiltIn) // 从 URP 切回来
        {
            steps.Add("切回内置管线：在 「Edit」›「Project Settings」›「Graphics」 中，把 「Default Render Pipeline」（旧版叫「Scriptable Render Pipeline Settings」） 设为「None」");
            steps.Add("到「Edit」›「Project Settings」›「Quality」，逐个点开每个画质等级，把其中的管线项（Render Pipeline Asset）也设为「None」。URP 包可以留着不用卸");
        }
        if (target is RenderPipelineKind.Unknown or RenderPipelineKind.Urp) // 切到 URP
        {
            steps.Add("切到 URP 需要 Unity 2019.3 或更新版本。如果还没装 URP，到「Window」›「Package Manager」的「Unity Registry」里安装「Universal RP」");
            steps.Add("项目里还没有 URP 配置文件时，在「Assets」›「Create」›「Rendering」里创建「URP Asset」（选带 Universal Renderer 的即可）");
            steps.Add("在 「Edit」›「Project Settings」›「Graphics」 中，把 URP 配置文件拖进 「Default Render Pipeline」（旧版叫「Scriptable Render Pipeline Settings」）");
            steps.Add("到「Edit」›「Project Settings」›「Quality」，逐个点开每个画质等级，把旧的管线项设为「None」（默认跟随 Graphics 设置）");
        }
        steps.Add("切完后打开常用场景看看，如果材质变粉，回到技艺宝盒用「修复粉色材质」一键修好");

        var did = target == RenderPipelineKind.Unknown ? "可以在 Unity 里手动切换" : $"在 Unity 里手动切到{PipelineWord(target).TrimEnd()}";
        // Any trailing full stop of the reason is trimmed before one is added back, so there is
        // never a double stop; after a failed apply the text also says the project files were not
        // changed.
        var why = afterApplyFailure ? $"{reason.TrimEnd('。')}，项目文件未改动。" : $"{reason.TrimEnd('。')}。";
        SwitchProblem = new EditorProblem(did, why, steps);
        // Only failures during a switch raise an app-wide notification; blockers found while
        // scanning just show on the page.
        if (afterApplyFailure) AppNotification.ShowProblem(SwitchProblem);
    }
    /// <summary>
    /// Called at the start of each user action so an earlier status or open problem doesn't stay
    /// next to the new result.
    /// </summary>
    private void CloseStatus()
    {
        IsStatusOpen = false;
        OpenProblem = null;
    }

    // ----- 标题 -----

    private void SetHeader(string kind, string title, string summary)
    {
        HeaderKind = kind;
        HeaderTitle = title;
        HeaderSummary = summary;
    }

    /// <summary>
    /// Fills the texts and then sets IsUnavailable, which hides the project card and the
    /// last-switch box.
    /// </summary>
    private void ShowUnavailable(SymbolRegular symbol, string title, string text)
    {
        UnavailableSymbol = symbol;
        UnavailableTitle = title;
        UnavailableText = text;
        IsUnavailable = true;
    }

    /// <summary>
    /// The built-in name comes back bare; other names get a space on each side, and callers TrimEnd
    /// when the name ends the sentence.
    /// </summary>
    private static string PipelineWord(RenderPipelineKind kind) => kind == RenderPipelineKind.BuiltIn ? RenderPipelineNames.Of(kind) : $" {RenderPipelineNames.Of(kind)} ";

    /// <summary>
    /// Takes the text after the first full-width colon, so a title "X：A → B" gives "A → B"; a title
    /// without a colon comes back whole.
    /// </summary>
    private static string LastSwitchRoute(ImportBackupRecord record)
    {
        var title = record.PackageTitle;
        var at = title.IndexOf('：');
        return at >= 0 ? title[(at + 1)..] : title;
    }
    // ----- 检查 -----

    private async Task ScanAsync()
    {
        // Without a project there is nothing to scan.
        if (Project is not { } project) return;

        // Each scan owns a fresh token source and version number; the previous scan is cancelled
        // and any result it still delivers is ignored.
        _scanCts?.Cancel();
        var cts = new CancellationTokenSource();
        _scanCts = cts;
        var version = ++_scanVersion;

        Reset();
        // Target stays Unknown until the profile is read, so an error before that produces manual
        // steps for both directions.
        Target = RenderPipelineKind.Unknown;
        IsSwitched = false;
        IsScanning = true;
        SetHeader("busy", "正在看切换以后会怎样", "");
        ScanStage = "正在读项目的设置";
        ScanDetail = "";
        IsProgressIndeterminate = true;
        ScanProgress = 0;

        // Progress posts its reports to the thread it was created on (the UI thread here); reports
        // from an outdated scan are dropped by the version check.
        var progress = new Progress<PinkScanProgress>(p =>
        {
            if (version != _scanVersion) return;
            var word = p.Stage == "正在看脚本" ? "脚本" : "材质";
            // Shows a 1-based item number capped at Total: Done 9 of 10 shows item 10 of 10, and
            // Done 10 still shows 10 of 10. With Total 0 the raw stage text shows instead.
            ScanStage = p.Total > 0 ? $"正在看第 {Math.Min(p.Done + 1, p.Total):N0} / {p.Total:N0} 个{word}" : p.Stage;
            ScanDetail = p.CurrentPath ?? "";
            IsProgressIndeterminate = p.Total == 0;
            // For example, Done 25 of Total 200 gives 12.5.
            ScanProgress = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
        });

        try
        {
            var root = project.Path;
            // 记下预览时项目的写入版本，切换时据此判断项目有没有被别处改过
            var previewRevision = await ProjectWorkReservation.RevisionAsync(root);
            // The profile read, blocker check, latest record and full preview all run on the
            // thread pool under the scan's token; the expensive preview runs only when no blocker
            // was found.
            var (current, why, preview, record) = await Task.Run(() =>
            {
                var profile = UnityProjectProfile.Read(root);
                var target = PipelineSwitch.OtherPipeline(profile.Pipeline);
                var why = PipelineSwitch.Problem(profile, target);
                ImportBackupRecord? record = null;
                // An unreadable record only means no last switch is shown; it doesn't fail the
                // scan.
                try { record = PipelineSwitch.LatestOpenRecord(root); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                var preview = why is null ? PipelineSwitch.Preview(root, target, progress, cts.Token) : null;
                return (profile.Pipeline, why, preview, record);
            }, cts.Token);

            // A newer scan started meanwhile, so these results are discarded without touching the
            // page.
            if (version != _scanVersion) return;
            LastSwitch = record;
            // Falls back to the stored code when the profile's pipeline has none.
            ProjectPipeline = RenderPipelineCodes.From(current) ?? project.RenderPipeline;

            // No preview means a blocker or an unreadable pipeline: show the target and the manual
            // steps instead of a plan.
            if (preview is null)
            {
                Target = PipelineSwitch.OtherPipeline(current);
                SetHeader("warn", "暂时无法自动切换", "");
                ShowManualSwitch(Target, why ?? "暂时读不了项目的渲染管线设置", false);
                return;
            }

            // Revision and preview are stored together, so a later switch is checked against the
            // same scan it came from.
            _projectPreviewRevision = previewRevision;
            _preview = preview;
            Target = preview.To;
            ShowPreview(preview);
        }
        catch (OperationCanceledException)
        {
            // Only the current scan reports stopped; a scan overtaken by a newer one stays silent.
            if (version == _scanVersion) SetHeader("stopped", "检查停下了", "点「重新检查」从头再查一遍。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (version == _scanVersion)
            {
                SetHeader("error", "检查没做完", "");
                // Target may still be Unknown here, which gives steps for both directions.
                ShowManualSwitch(Target, "读项目文件时出错，可以检查项目文件和权限后重新检查", false);
            }
        }
        finally
        {
            // An outdated scan must not clear IsScanning, because the newer scan is still running.
            if (version == _scanVersion) IsScanning = false;
        }
    }

    /// <summary>
    /// Turns a preview into the page. The advice picks header kind, title and summary: for example,
    /// ConsiderSwitching with 3 fixed and 5 broken gives a warn header naming both counts. Zero
    /// counts add no chip or row.
    /// </summary>
    private void ShowPreview(PipelineSwitchPreview preview)
    {
        var word = PipelineWord(preview.To);
        var fixedCount = preview.FixedMaterials.Count;
        var broken = preview.BrokenMaterials.Count;
        var pink = preview.StillPinkMaterials.Count;
        var fixedScripts = preview.FixedScriptCount;

        var lead = $"看了 {preview.Before.MaterialCount:N0} 个材质";
        // Empty clauses are filtered out so the join leaves no dangling comma; with 0 fixed
        // materials and 2 fixed scripts, only the script clause remains.
        var gains = string.Join("，", new[]
        {
            fixedCount > 0 ? $"{fixedCount:N0} 个现在粉的材质就正常了" : "",
            fixedScripts > 0 ? $"{fixedScripts:N0} 个编译不过的脚本就能编译了" : "",
        }.Where(text => text.Length > 0));
        var also = pink > 0 ? $"另外 {pink:N0} 个切不切都粉，切完用「修复粉色材质」修。" : "";

        (string kind, string title, string summary) header = preview.Advice switch
        {
            PipelineSwitchAdvice.SwitchAndFix => ("ok", $"可以切到{word}".TrimEnd(), $"{lead}：切过去以后 {gains}，原来正常的不会变粉。{also}"),
            PipelineSwitchAdvice.ConsiderSwitching => ("warn", $"切到{word}有好有坏", $"{lead}：切过去 {gains}，但有 {broken:N0} 个原来正常的会变粉。看你想用哪个管线；切完点「修复粉色材质」把变粉的修好。"),
            PipelineSwitchAdvice.FixMaterialsInstead => ("warn", "建议不切，修素材更省事", $"{lead}：切过去只有 {gains}，却有 {broken:N0} 个原来正常的会变粉。不用切项目，点「修复粉色材质」把粉了的素材改成{PipelineWord(preview.From)}能用的。"),
            PipelineSwitchAdvice.NotWorthwhile => ("warn", $"切到{word}没有好处", $"{lead}：切过去没有材质会因此变好，反而有 {broken:N0} 个原来正常的会变粉。" + (pink > 0 ? $"现在粉的 {pink:N0} 个用「修复粉色材质」修就行。" : "")),
            _ => ("ok", $"切到{word}材质不受影响", preview.Before.MaterialCount == 0 ? "项目的 Assets 文件夹里没有材质，切不切都一样。" : $"{lead}：切过去不会有材质变好或变粉。" + also),
        };
        // When the advice is to repair materials or that switching brings nothing, the repair
        // button becomes the primary one.
        if (preview.Advice is PipelineSwitchAdvice.FixMaterialsInstead or PipelineSwitchAdvice.NotWorthwhile) PreferRepair = true;
        // A switch blocker keeps the advice summary but forces a warn header with a neutral
        // preview title.
        SetHeader(preview.SwitchProblem is null ? header.kind : "warn", preview.SwitchProblem is null ? header.title : "切换前预览", header.summary);

        if (fixedCount > 0) Stats.Add(new CleanupStat($"切完就好 {fixedCount:N0}", "ok"));
        if (fixedScripts > 0) Stats.Add(new CleanupStat($"脚本能编译 {fixedScripts:N0}", "ok"));
        if (broken > 0) Stats.Add(new CleanupStat($"会变粉 {broken:N0}", "warn"));
        if (pink > 0) Stats.Add(new CleanupStat($"照旧粉 {pink:N0}", "none"));

        // The blocker becomes the reason for the manual steps and disables Switch, while the
        // preview details still show.
        if (preview.SwitchProblem is { } blocker) ShowManualSwitch(preview.To, blocker);
        FillAfterRows(preview);
        FillFolders(preview);
        FillNotes(preview);

        // IsDone is set only after all lists are filled, so ShowDetails and the section flags are
        // recomputed on complete data.
        IsDone = true;
        if (!_isPostActionRescan) _usage.TrackSelect("pipeline_switch");
        _isPostActionRescan = false;
    }

    private void FillAfterRows(PipelineSwitchPreview preview)
    {
        var word = PipelineWord(preview.To);
        // Rows come in the order supplement, auto-fix, looks-different, cannot-fix, and each
        // appears only when its count is positive.
        if (preview.WaitingForSupplementCount > 0)
        {
            AfterRows.Add(new MaterialFixConfirmRow
            {
                Tag = "先导补充包",
                Title = $"先导入作者带的{word}补充包",
                Description = $"这些材质所在的素材带了{word}的补充包，切完到修粉页先导入它们，效果和作者做的一样。",
                CountText = $"{preview.WaitingForSupplementCount:N0} 个",
            });
        }
        if (preview.AutoFixCount > 0)
        {
            AfterRows.Add(new MaterialFixConfirmRow
            {
                Tag = "效果不变",
                Title = $"一键换成{word}的标准着色器",
                Description = "原有贴图、颜色等设置会一并保留，Shader Graph 也会自动适配新管线。",
                CountText = $"{preview.AutoFixCount:N0} 个",
            });
        }
        if (preview.LooksDifferentCount > 0)
        {
            AfterRows.Add(new MaterialFixConfirmRow
            {
                Tag = "外观会变",
                LooksDifferent = true,
                Title = "改为标准着色器",
                Description = "素材自己写的着色器保不住，按贴图和颜色换成标准着色器。卡通描边、水面这类特殊效果会没有。",
                CountText = $"{preview.LooksDifferentCount:N0} 个",
            });
        }
        if (preview.CannotFixCount > 0)
        {
            AfterRows.Add(new MaterialFixConfirmRow
            {
                Tag = "修不了",
                LooksDifferent = true,
                Title = "没法自动修",
                Description = "修粉页会写清楚原因，要自己在 Unity 里换着色器。",
                CountText = $"{preview.CannotFixCount:N0} 个",
            });
        }

        // The title uses the total pink count expected after the switch.
        var pink = preview.After.PinkCount;
        AfterTitle = $"切完以后 {pink:N0} 个粉的材质怎么修";
        AfterText = "切完点「修复粉色材质」，在那边确认后一键修，改之前先备份，都能还原。";
        OnPropertyChanged(nameof(ShowAfter));
    }

    private void FillFolders(PipelineSwitchPreview preview)
    {
        // Shows at most MaxFolderRows rows; with 20 folders, 12 rows appear and the text counts
        // the other 8.
        foreach (var folder in preview.Folders.Take(MaxFolderRows)) Folders.Add(new PipelineSwitchFolderViewModel(folder));
        var more = preview.Folders.Count - Folders.Count;
        MoreFoldersText = more > 0 ? $"另外还有 {more:N0} 个素材文件夹有变化" : "";
        OnPropertyChanged(nameof(ShowFolders));
    }

    private void FillNotes(PipelineSwitchPreview preview)
    {
        // Any target other than URP gets the back-to-built-in notes.
        if (preview.To == RenderPipelineKind.Urp)
        {
            // The install note appears only when the preview found a URP version to add.
            if (preview.UrpVersionToInstall is { } version) Notes.Add($"项目的包列表里会加上 Unity 自带的 URP（{version}）。第一次打开项目时 Unity 要导入它，会比平时慢。");
            Notes.Add("URP 的管线设置建在 Assets/BraroLio/URP 里，画质、阴影距离这些在 Unity 里选它来调。");
            if (preview.HasPostProcessingStack) Notes.Add("项目装了内置管线的后处理包（Post Processing Stack v2），URP 不支持它：辉光、调色这些效果会没有，要在 Unity 里改用 URP 的 Volume 重新调。");
            Notes.Add("场景里的相机和灯光不改。URP 会给它们加上自己的设置，阴影、抗锯齿要在 Unity 里重新看一遍。");
        }
        else
        {
            Notes.Add("URP 包留着不卸：卸了的话，用到 URP 代码的素材脚本会编译不过，Unity 会进安全模式。留着不影响内置管线。");
            Notes.Add("URP 的后处理（Volume）在内置管线里没有效果；要后处理的话，在 Unity 里装内置管线的后处理包重新调。");
            Notes.Add("相机和灯光上 URP 加的设置留着，内置管线用不到，不影响显示。");
        }
        OnPropertyChanged(nameof(ShowNotes));
    }

    // ----- 命令 -----

    private bool CanStop() => IsScanning;
    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop() => _scanCts?.Cancel();

    /// <summary>
    /// Needs no scan and no write in progress, because a rescan resets the preview that Switch
    /// relies on.
    /// </summary>
    private bool CanRescan() => !IsScanning && !IsBusy;
    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync()
    {
        CloseStatus();
        return ScanAsync();
    }

    /// <summary>
    /// Returns true and shows a warning when the project is in use, so callers stop; IsBusy covers
    /// the check and is cleared even if the check throws.
    /// </summary>
    private async Task<bool> IsUnityOpenAsync(GameProject project, string doing)
    {
        IsBusy = true;
        BusyText = "正在看 Unity 有没有开着这个项目";
        string? reason;
        try
        {
            reason = await Task.Run(() => ProjectUsageChecker.FindInUseReason(project));
        }
        finally
        {
            IsBusy = false;
        }
        if (reason is null) return false;
        ShowStatus(InfoBarSeverity.Warning, "Unity 还开着这个项目", $"先在 Unity 里保存并关掉这个项目，再回来{doing}；开着的时候改设置，Unity 关掉时会把旧的设置写回去。");
        return true;
    }

    /// <summary>
    /// Needs a preview and no switch problem; Reset clears the preview on every scan, and a blocker
    /// or failure sets the problem.
    /// </summary>
    private bool CanSwitch() => !IsScanning && !IsBusy && _preview is not null && SwitchProblem is null;

    /// <summary>把这次切换要做的事摆清楚，再动手。</summary>
    private MaterialFixConfirmation BuildConfirmation(PipelineSwitchPreview preview, PipelineSwitchPlan plan)
    {
        var word = PipelineWord(plan.To);
        var rows = new List<MaterialFixConfirmRow>();
        if (plan.To == RenderPipelineKind.Urp)
        {
            if (plan.Manifest is { } manifest)
            {
                rows.Add(new MaterialFixConfirmRow
                {
                    Tag = "装包",
                    Title = "装上 URP 包",
                    Description = $"项目的包列表里加上 Unity 自带的 URP（{manifest.Version}），下次打开项目时自动装上，第一次会比平时慢。",
                    CountText = "1 个包",
                });
            }
            // The file count adds settings and new assets, so 2 settings plus 3 new assets shows 5
            // files; reusing earlier assets shows only the settings.
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "改设置",
                Title = "建 URP 的管线设置，项目改用它",
                Description = (plan.NewAssets.Count > 0 ? "在 Assets/BraroLio/URP 里新建 URP 管线配置文件" : "接着用上次建在 Assets/BraroLio/URP 里的管线设置")
                              + "，项目的 Graphics 设置指过去，各画质等级没单独指定的也用它。",
                CountText = $"{plan.Settings.Count + plan.NewAssets.Count:N0} 个文件",
            });
        }
        else
        {
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "改设置",
                Title = "去掉 Graphics 和各画质等级里的 URP 设置",
                Description = "项目回到内置管线。URP 包留着不卸，卸了的话用到 URP 代码的素材脚本会编译不过。",
                CountText = $"{plan.Settings.Count:N0} 个文件",
            });
        }
        var broken = preview.BrokenMaterials.Count;
        if (broken > 0)
        {
            rows.Add(new MaterialFixConfirmRow
            {
                Tag = "会变粉",
                LooksDifferent = true,
                Title = $"{broken:N0} 个原来正常的材质会变粉",
                Description = $"切完点「修复粉色材质」把它们改成{word}能用的；不满意也可以还原这次切换。",
                CountText = $"{broken:N0} 个",
            });
        }
        var notes = new List<string>();
        if (preview.WaitingForSupplementCount > 0) notes.Add($"{preview.WaitingForSupplementCount:N0} 个材质所在的素材带了{word}补充包，切完到修粉页先导入它们");
        if (preview.HasPostProcessingStack) notes.Add("内置管线的后处理包在 URP 里没有效果，要在 Unity 里改用 Volume 重新调");
        notes.Add("场景里的相机、灯光不改，阴影、抗锯齿这些切完要在 Unity 里看一遍");

        // Files that get backed up: the edits plus the extra backed-up files, so 4 edits and 1
        // extra gives 5.
        var touched = plan.Edits.Count() + plan.AlsoBackedUp.Count;
        var countText = $"{RenderPipelineNames.Of(plan.From)} → {RenderPipelineNames.Of(plan.To)}";
        return new MaterialFixConfirmation
        {
            IntroText = $"改之前先备份要改的 {touched:N0} 个设置文件，可以还原。",
            CountText = countText,
            Rows = rows,
            Notes = notes,
            AccessibleName = $"切换渲染管线：{countText}",
        };
    }

    [RelayCommand(CanExecute = nameof(CanSwitch))]
    private async Task SwitchAsync()
    {
        // Both the project and the preview are required; the command is disabled otherwise, and
        // this guards direct calls.
        if (Project is not { } project || _preview is not { } preview) return;
        // A null lock ends the command before any status, Unity check or file access;
        // TryHoldAsync has already shown a notice.
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, _projectPreviewRevision);
        if (projectWrite is null) return;
        // Status is cleared only after the reservation is held, so a refused reservation leaves
        // the page as it was.
        CloseStatus();
        if (await IsUnityOpenAsync(project, "切换")) return;

        PipelineSwitchPlan plan;
        // Planning writes nothing. An InvalidOperationException's message becomes the
        // manual-switch reason, and IO errors get a generic reason.
        try { plan = await Task.Run(() => PipelineSwitch.Plan(project.Path, preview.To, preview.UrpVersionToInstall)); }
        catch (InvalidOperationException exception)
        {
            ShowManualSwitch(preview.To, exception.Message);
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowManualSwitch(preview.To, "暂时读不了项目设置，可以检查文件权限后重新检查");
            return;
        }
        // Declining the dialog is tracked as a cancel run and changes nothing.
        if (!await _dialogs.ConfirmAsync("把项目切到" + PipelineWord(plan.To).TrimEnd() + "？", BuildConfirmation(preview, plan), "切换", "取消"))
        {
            _usage.TrackRun("pipeline_switch", "cancel");
            return;
        }
        // 上面那段确认对话框里用户可能停留了很久，比这一刻的判断早；
        // 关窗已经开始时别再开跑新的备份/改写，否则会和关窗的收尾重叠
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync()) return;
        // Activate comes after the last check that can return early, just before writing starts.
        projectWrite.Activate();
        IsBusy = true;
        // The busy toast lives until the method returns, through the using declaration.
        using var busyToast = AppNotification.BeginBusy($"正在备份并切到{PipelineWord(plan.To).TrimEnd()}…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        BusyText = $"正在切到{PipelineWord(plan.To).TrimEnd()}";

        PipelineSwitchResult result;
        // Apply runs on the thread pool, and IsBusy is cleared in finally even when it throws.
        try { result = await Task.Run(() => PipelineSwitch.Apply(project, plan)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _usage.TrackRun("pipeline_switch", "fail");
            ShowManualSwitch(preview.To, "读项目设置或备份时出错，可以检查磁盘空间和文件权限后重新检查");
            return;
        }
        finally { IsBusy = false; }

        // Settings changed after planning: the status says nothing was changed and names at most
        // two of the files.
        if (result.ChangedSincePlan.Count > 0)
        {
            _usage.TrackRun("pipeline_switch", "fail");
            ShowStatus(InfoBarSeverity.Warning, "设置刚被改过，重新检查一次",
                "检查以后项目的设置又被改过（" + string.Join("、", result.ChangedSincePlan.Take(2).Select(Path.GetFileName)) + "），这次一个都没改。点「重新检查」再查一遍。");
            return;
        }
        // No record means no backup was made; the status says the files are unchanged and lists at
        // most two failures.
        if (result.Record is null)
        {
            _usage.TrackRun("pipeline_switch", "fail");
            ShowStatus(InfoBarSeverity.Error, "没有切换", string.Join("；", result.Failures.Take(2)) + "。项目里的文件都没改，关掉占用它们的程序后再试一次。");
            return;
        }
        // Once a record exists Restore becomes available, even for a partial switch.
        LastSwitch = result.Record;

        // Partial success: re-read the real pipeline, release the reservation, then rescan marked
        // as post-action so it isn't counted as a preview.
        if (result.Failures.Count > 0)
        {
            _usage.TrackRun("pipeline_switch", "fail");
            await RefreshPipelineAsync(project);
            // The reservation is released before the rescan reads the project again.
            projectWrite.Dispose();
            ShowStatus(InfoBarSeverity.Error, "有些没改成",
                $"{result.Failures.Count:N0} 个文件没写成：{string.Join("；", result.Failures.Take(2))}。点下面「上次切换」的「还原」把改了的放回去，关掉占用它们的程序后再切一次。");
            _isPostActionRescan = true;
            await RescanAfterChangeAsync(project);
            return;
        }

        // On full success the planned target is stored directly instead of re-reading the profile.
        await SetPipelineAsync(project, RenderPipelineCodes.From(plan.To));
        _usage.TrackRun("pipeline_switch", "ok");
        // ShowSwitched replaces the chips and sets IsSwitched, which hides the details and shows
        // Open and Repair.
        ShowSwitched(preview);
        ShowStatus(InfoBarSeverity.Success, $"已经切到{PipelineWord(plan.To).TrimEnd()}", (plan.Manifest is null ? "" : "第一次打开 Unity 要导入 URP，会比平时慢，等它导完再看。") + "要退回去，点下面「上次切换」的「还原」。");
    }

    /// <summary>
    /// Builds the switched header from the preview's predicted counts, not from a new scan; the
    /// pink chip appears only when the pink count is above zero.
    /// </summary>
    private void ShowSwitched(PipelineSwitchPreview preview)
    {
        var word = PipelineWord(preview.To).TrimEnd();
        var pink = preview.After.PinkCount;
        Stats.Clear();
        string summary;
        if (pink > 0)
        {
            Stats.Add(new CleanupStat($"还粉的 {pink:N0}", "warn"));
            summary = $"切完项目里有 {pink:N0} 个材质会显示成粉色，点「修复粉色材质」把它们修好。";
            if (preview.WaitingForSupplementCount > 0) summary += $"其中 {preview.WaitingForSupplementCount:N0} 个所在的素材带了{PipelineWord(preview.To)}补充包，修粉页会先让你导入它们。";
        }
        else
        {
            summary = "项目里的材质都能在新管线里显示。打开 Unity 看看效果。";
        }
        SetHeader("ok", $"项目已经切到{word}", summary);
        IsSwitched = true;
    }

    /// <summary>
    /// Restore needs a last switch and no scan or write in progress.
    /// </summary>
    private bool CanRestore() => !IsScanning && !IsBusy && LastSwitch is not null;
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        if (Project is not { } project || LastSwitch is not { } record) return;
        // Reserves the path stored in the record; no preview revision is passed here.
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(record.ProjectPath);
        if (projectWrite is null) return;
        // Replaces the record with its latest state; if none comes back or the app is closing, the
        // restore stops before any status change.
        if (await ImportRestoreFlow.ResolveLatestAsync(record) is not { } resolved || ActiveWorkGuard.IsClosing) return;
        record = resolved;
        CloseStatus();
        if (await IsUnityOpenAsync(project, "还原")) return;

        var route = LastSwitchRoute(record);
        // The package-removal line appears only when the manifest was backed up and the route ends
        // in URP.
        var addedUrp = record.BackedUpFiles.Any(file => file.Equals("Packages/manifest.json", StringComparison.OrdinalIgnoreCase)) && route.EndsWith("URP", StringComparison.Ordinal);
        if (!await _dialogs.ConfirmAsync($"还原上次的切换（{route}）？",
                "项目的设置放回切换前的样子" + (CreatedFiles(record) ? "，这次建的 URP 管线设置放进回收站" : "") + "。\n\n"
                + (addedUrp ? "• 项目的包列表里去掉这次加的 URP，下次打开项目时 Unity 会卸掉它\n" : "")
                + "• 切换以后用「修复粉色材质」改过的材质不跟着还原，要退回去的话到修粉页点「还原」\n"
                + "• 切换以后在 Unity 里又改过这些设置的话，改的也会一起退回去", "还原", "取消")) return;

        // 同上：确认期间窗口可能已经开始关闭，这里再判一次
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync()) return;
        // Activate comes after the closing check, just before files are restored.
        projectWrite.Activate();
        IsBusy = true;
        using var busyToast = AppNotification.BeginBusy("正在还原渲染管线设置…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        BusyText = "正在还原";

        ImportRestoreResult result;
        // Restore runs on the thread pool with the recycle bin for created files; IsBusy is
        // cleared in finally.
        try { result = await Task.Run(() => ImportBackupStore.Restore(record, _recycleBin)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowStatus(InfoBarSeverity.Error, "没有还原成", $"{exception.Message}。关掉可能占用项目文件的程序后再试一次。");
            return;
        }
        finally { IsBusy = false; }

        // Re-read the pipeline, release the reservation, then rescan so the page reflects the
        // restored files before the result status appears.
        await RefreshPipelineAsync(project);
        projectWrite.Dispose();
        await RescanAfterChangeAsync(project);
        if (result.Succeeded)
        {
            // With missing backups the counts are reported; otherwise the current code maps back
            // to a kind: "urp" to Urp, "builtin" to BuiltIn, anything else Unknown.
            var detail = result.MissingBackups > 0
                ? $"{result.RestoredFiles:N0} 个文件放回了原来的样子；{result.MissingBackups:N0} 个找不到备份，保持现在的样子。"
                : $"项目的设置放回了切换前的样子，现在用的是{PipelineWord(ProjectPipeline switch { "urp" => RenderPipelineKind.Urp, "builtin" => RenderPipelineKind.BuiltIn, _ => RenderPipelineKind.Unknown }).TrimEnd()}。";
            ShowStatus(InfoBarSeverity.Success, "已还原上次的切换", detail);
        }
        else
        {
            // At most two failures are named.
            ShowStatus(InfoBarSeverity.Error, "有些没还原成", $"{result.Failures.Count:N0} 个没处理好：{string.Join("；", result.Failures.Take(2))}。关掉占用它们的程序后再点一次「还原」，已经还原的不会重复处理。");
        }
    }

    /// <summary>重新读一遍项目的渲染管线，修粉/切换页和 Unity 就对得上。</summary>
    private async Task RefreshPipelineAsync(GameProject project)
    {
        try
        {
            // Read errors leave both the page value and the stored pipeline untouched.
            var current = await Task.Run(() => UnityProjectProfile.Read(project.Path).Pipeline);
            await SetPipelineAsync(project, RenderPipelineCodes.From(current));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The page value is set before persisting, so it stays current even if storing fails.
    /// </summary>
    private async Task SetPipelineAsync(GameProject project, string? code)
    {
        ProjectPipeline = code;
        try { await _pipelines.SetAsync(project.Id, code); }
        catch (Exception exception) when (exception is IOException or SqliteException) { }
    }

    /// <summary>切换 / 还原改完要重读一遍状态。</summary>
    private async Task RescanAfterChangeAsync(GameProject project)
    {
        // Skips the rescan if the page has moved on to another project meanwhile.
        if (!ReferenceEquals(Project, project)) return;
        if (_isActive)
        {
            await ScanAsync();
        }
        else
        {
            // Deferred: the next OnNavigatedToAsync reloads this project.
            _pendingProjectId = project.Id;
            _needsScan = true;
        }
    }

    // 打开 Unity
    private bool CanOpenProject() => !IsOpeningProject && Project is not null;
    [RelayCommand(CanExecute = nameof(CanOpenProject))]
    private async Task OpenProjectAsync()
    {
        if (Project is not { } project) return;
        CloseStatus();
        IsOpeningProject = true;
        try
        {
            // The passed text warns that a Unity instance still open won't pick up the switch.
            var outcome = await ImportFollowUp.OpenProjectAsync(_launcher, project,
                "Unity 开着的时候切换不会生效：先在 Unity 里关掉这个项目，再重新打开。");
            // A problem goes to OpenProblem and the app notification; any other outcome becomes a
            // normal status.
            if (outcome.Problem is { } openProblem)
            {
                OpenProblem = openProblem;
                AppNotification.ShowProblem(openProblem);
            }
            else
            {
                ShowStatus(outcome.Severity, outcome.Title, outcome.Message);
            }
        }
        finally
        {
            // Cleared in finally so a failed open doesn't leave the command disabled.
            IsOpeningProject = false;
        }
    }

    /// <summary>
    /// Only a write in progress blocks the repair page; a running scan doesn't.
    /// </summary>
    private bool CanGoToRepair() => Project is not null && !IsBusy;
    [RelayCommand(CanExecute = nameof(CanGoToRepair))]
    private void GoToRepair()
    {
        if (Project is not { } project) return;
        // Prepare runs before navigating so the repair page loads this same project.
        _materialRepair.Prepare(project.Id);
        _navigation.NavigateWithHierarchy(typeof(Views.Pages.MaterialRepairPage));
    }

    [RelayCommand]
    private void BackToProjects() => _navigation.Navigate(typeof(Views.Pages.ProjectsPage));
}
