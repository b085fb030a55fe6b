/*
 * View model for a page that diagnoses a game project's editor logs. A caller first stores the
 * target through Prepare, or through ConfirmReadLogsAndNavigateAsync, which asks once for consent
 * to read logs and then navigates to the page. When the page is shown, OnNavigatedToAsync uses up
 * that pending request once. It loads the project from the store, resets status and problem state,
 * refreshes the last fixes and the round state, runs the diagnosis and can then run a queued fix
 * action. Leaving the page clears the active flag and cancels the scan. The toolkit attributes on
 * fields raise change notifications for the listed derived properties and re-query the listed
 * commands' CanExecute.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Cleanup;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using BraroLio.App.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using Clipboard = System.Windows.Clipboard;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ProjectDiagnosisViewModel : ObservableObject, INavigationAware
{
    private readonly ProjectStore _store;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly AppSettingsService _settings;
    private readonly ProjectLauncher _launcher;
    private readonly MaterialRepairViewModel _materialRepair;
    private readonly PipelineSwitchViewModel _pipelineSwitch;
    private readonly ImportCheckViewModel _importCheck;
    private readonly CacheCleanupViewModel _cleanup;
    private readonly IRecycleBin _recycleBin;
    private readonly AssetLibraryStore _assetLibrary;
    private readonly IServiceProvider _services;
    private readonly FeatureUsageTracker _usage;
    /// <summary>
    /// Created by this view model itself, unlike the other services, which all come through the
    /// constructor.
    /// </summary>
    private readonly ProjectLogDiagnosticService _diagnosticService = new();
    /// <summary>
    /// Token source for the running scan; OnNavigatedFromAsync calls CancelScan so that leaving the
    /// page stops it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// The pending values are written by Prepare and read by OnNavigatedToAsync. The action key and
    /// parameter are cleared once read, so coming back to the page does not run the same fix again;
    /// the log path is left in place.
    /// </summary>
    private string? _pendingProjectId;
    private string? _pendingLogPath;
    private string? _pendingAutoActionKey;
    private string? _pendingAutoActionParam;
    private ProjectLogDiagnosisReport? _lastReport;
    private ErrorDoctorFallbackReport? _lastFallbackReport;
    private DiagnosisMatchItem? _activeMatchItem;
    /// <summary>
    /// Set by Prepare and cleared at the start of OnNavigatedToAsync, so each Prepare leads to at
    /// most one scan.
    /// </summary>
    private bool _needsScan;
    /// <summary>
    /// True only between navigated-to and navigated-from; it is checked after awaits so results are
    /// not applied once the user has left the page.
    /// </summary>
    private bool _isActive;
    private bool _updatingCandidate;
    private int _scanVersion;

    /// <summary>
    /// Replacing the project re-raises every project-derived display property and re-queries the
    /// open, pick-log and rescan commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectName))]
    [NotifyPropertyChangedFor(nameof(ProjectSubtitle))]
    [NotifyPropertyChangedFor(nameof(ProjectPath))]
    [NotifyPropertyChangedFor(nameof(ProjectPipeline))]
    [NotifyPropertyChangedFor(nameof(OpenProjectButtonText))]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectCommand))]
    [NotifyCanExecuteChangedFor(nameof(PickLogFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand))]
    private GameProject? _project;

    /// <summary>
    /// Scanning feeds the busy and visibility flags and makes nearly every command re-query
    /// CanExecute, so buttons refresh the moment a scan starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusyWorking))]
    [NotifyPropertyChangedFor(nameof(ShowProjectCard))]
    [NotifyPropertyChangedFor(nameof(ShowRescanButton))]
    [NotifyPropertyChangedFor(nameof(ShowContentArea))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand))]
    [NotifyCanExecuteChangedFor(nameof(PickLogFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ForceAnalyzeOtherProjectCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecheckNextRoundCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunMatchActionCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreFixCommand))]
    [NotifyCanExecuteChangedFor(nameof(MovePackageScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveAllProjectScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveWholePackageOutCommand))]
    private bool _isScanning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProjectCard))]
    [NotifyPropertyChangedFor(nameof(ShowRescanButton))]
    [NotifyPropertyChangedFor(nameof(ShowContentArea))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    private bool _isUnavailable;

    [ObservableProperty]
    private bool _isStopped;

    [ObservableProperty]
    private bool _isOpeningProject;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorDoctorNavButtonText))]
    [NotifyPropertyChangedFor(nameof(ErrorDoctorNavToolTip))]
    private bool _fromErrorDoctor;

    /// <summary>
    /// Fixing shares IsBusyWorking with scanning but re-queries only the fix-related commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusyWorking))]
    [NotifyCanExecuteChangedFor(nameof(RunMatchActionCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreFixCommand))]
    [NotifyCanExecuteChangedFor(nameof(MovePackageScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveAllProjectScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveWholePackageOutCommand))]
    private bool _isFixing;

    /// <summary>
    /// These defaults put the header in its busy, locating-logs state before the first scan reports
    /// anything.
    /// </summary>
    [ObservableProperty]
    private string _headerKind = "busy";

    [ObservableProperty]
    private string _headerTitle = "正在定位项目日志…";

    [ObservableProperty]
    private string _headerSummary = "";

    [ObservableProperty]
    private string _scanDetail = "";

    [ObservableProperty]
    private Wpf.Ui.Controls.SymbolRegular _unavailableSymbol = (SymbolRegular)62348;

    [ObservableProperty]
    private string _unavailableTitle = "这个项目已经不在列表里";

    [ObservableProperty]
    private string _unavailableText = "回到“我的项目”重新选中一个项目后再诊断日志。";

    [ObservableProperty]
    private bool _isStatusOpen;

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;

    [ObservableProperty]
    private string _statusTitle = "";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenProblem))]
    private EditorProblem? _openProblem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveLog))]
    [NotifyCanExecuteChangedFor(nameof(RevealActiveLogCommand))]
    private DiagnosisLogCandidateItem? _selectedCandidate;

    [ObservableProperty]
    private bool _isOtherProjectNotice;

    [ObservableProperty]
    private string _otherProjectNoticeText = "";

    [ObservableProperty]
    private bool _isNoLogFound;

    [ObservableProperty]
    private bool _isHealthyResult;

    /// <summary>
    /// Rounds count from 1; the round badge and banner appear only after the first round or while a
    /// recheck is pending.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundBadgeText))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBadge))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    [NotifyPropertyChangedFor(nameof(NextRoundButtonText))]
    private int _roundNumber = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRoundBadge))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    private bool _isAwaitingRecheck;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    private bool _isRoundHealthyCompleted;

    [ObservableProperty]
    private bool _logUnchangedWarning;

    [ObservableProperty]
    private string _roundBannerTitle = "";

    [ObservableProperty]
    private string _roundBannerBody = "";

    [ObservableProperty]
    private string _roundHistorySummary = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFallbackSection))]
    private bool _showAllScriptsFallback;

    [ObservableProperty]
    private string _allScriptsFallbackTitle = "";

    [ObservableProperty]
    private string _allScriptsFallbackSummary = "";

    [ObservableProperty]
    private string _allScriptsIneligibleNote = "";

    public ProjectDiagnosisViewModel(
        ProjectStore store,
        INavigationService navigation,
        IDialogService dialogs,
        AppSettingsService settings,
        ProjectLauncher launcher,
        MaterialRepairViewModel materialRepair,
        PipelineSwitchViewModel pipelineSwitch,
        ImportCheckViewModel importCheck,
        CacheCleanupViewModel cleanup,
        IRecycleBin recycleBin,
        AssetLibraryStore assetLibrary,
        IServiceProvider services,
        FeatureUsageTracker usage)
    {
        _store = store;
        _navigation = navigation;
        _dialogs = dialogs;
        _settings = settings;
        _launcher = launcher;
        _materialRepair = materialRepair;
        _pipelineSwitch = pipelineSwitch;
        _importCheck = importCheck;
        _cleanup = cleanup;
        _recycleBin = recycleBin;
        _assetLibrary = assetLibrary;
        _services = services;
        _usage = usage;
    }

    public string ProjectName => Project?.Name ?? "";

    /// <summary>
    /// Trim drops the edge space when one part is empty: an empty EngineDisplayName with
    /// EngineVersion "2022.3" gives "2022.3", not " 2022.3".
    /// </summary>
    public string ProjectSubtitle =>
        Project is { } p ? $"{p.EngineDisplayName} {p.EngineVersion}".Trim() : "";

    public string ProjectPath => Project?.Path ?? "";

    public string? ProjectPipeline => Project?.RenderPipeline;

    /// <summary>
    /// Only an Engine value of exactly "unreal" gets the UE label; any other value, and a null
    /// project, get the Unity label.
    /// </summary>
    public string OpenProjectButtonText =>
        Project is { Engine: "unreal" }
            ? "用 UE 打开"
            : "用 Unity 打开";

    public string ErrorDoctorNavButtonText =>
        FromErrorDoctor ? "返回报错医生" : "去报错医生";

    public string ErrorDoctorNavToolTip =>
        FromErrorDoctor
            ? "回到报错医生页面，保留刚才的查询继续排查"
            : "前往报错医生页面搜索报错原文或现象";

    /// <summary>
    /// True while either a scan or a fix is running, so a single busy indicator covers both.
    /// </summary>
    public bool IsBusyWorking => IsScanning || IsFixing;

    public bool ShowProjectCard => !IsUnavailable && Project is not null;

    /// <summary>
    /// The rescan button can show even when the page is unavailable, as long as a project is loaded
    /// and no scan is running.
    /// </summary>
    public bool ShowRescanButton => !IsScanning && Project is not null;

    /// <summary>
    /// The content area needs all three conditions. For example, Project set, IsScanning false and
    /// IsUnavailable false shows it, and flipping any one of them hides it.
    /// </summary>
    public bool ShowContentArea => !IsUnavailable && !IsScanning && Project is not null;

    public ObservableCollection<CleanupStat> Stats { get; } = new();

    public bool HasOpenProblem => OpenProblem is not null;

    public ObservableCollection<DiagnosisLogCandidateItem> Candidates { get; } = new();

    public bool HasCandidates => Candidates.Count > 0;

    /// <summary>
    /// Checks the file system each time it is read, so a log deleted after it was selected makes
    /// this false. It is only re-raised when SelectedCandidate changes.
    /// </summary>
    public bool HasActiveLog => SelectedCandidate is not null && File.Exists(SelectedCandidate.FilePath);

    public ObservableCollection<DiagnosisAssetGroupItem> AttributedPackages { get; } = new();

    public ObservableCollection<DiagnosisMatchItem> Matches { get; } = new();

    public ObservableCollection<ErrorDoctorApiHintItem> ApiHints { get; } = new();

    public ObservableCollection<DiagnosisRawErrorItem> UnrecognizedErrors { get; } = new();

    public ObservableCollection<LastDiagnosisFixViewModel> LastFixes { get; } = new();

    public bool HasRoundHistorySummary => !string.IsNullOrWhiteSpace(RoundHistorySummary);

    public string RoundBadgeText => $"第 {RoundNumber} 次排查";

    public string NextRoundButtonText => "重新检查日志";

    public bool ShowRoundBadge => RoundNumber > 1 || IsAwaitingRecheck;

    /// <summary>
    /// The same gating as the content area, plus the round condition used by ShowRoundBadge.
    /// </summary>
    public bool ShowRoundBanner =>
        !IsUnavailable && !IsScanning && Project is not null && (IsAwaitingRecheck || RoundNumber > 1);

    public ObservableCollection<DiagnosisPackageFallbackItem> PackageFallbacks { get; } = new();

    public bool HasAllScriptsIneligibleNote => !string.IsNullOrWhiteSpace(AllScriptsIneligibleNote);

    public bool HasPackageFallbacks => PackageFallbacks.Count > 0;

    /// <summary>
    /// The fallback section shows for per-package fallbacks or for the all-scripts fallback. Only
    /// ShowAllScriptsFallback re-raises it automatically.
    /// </summary>
    public bool HasFallbackSection => PackageFallbacks.Count > 0 || ShowAllScriptsFallback;

    public bool HasAttributedPackages => AttributedPackages.Count > 0;

    public bool HasMatches => Matches.Count > 0;

    public bool HasApiHints => ApiHints.Count > 0;

    public bool HasUnrecognizedErrors => UnrecognizedErrors.Count > 0;

    public bool HasLastFixes => LastFixes.Count > 0;

    public event EventHandler? ResultHighlighted;

    /// <summary>
    /// Only records the request; no loading or scanning happens until the page is navigated to.
    /// </summary>
    public void Prepare(
        string projectId,
        string? customLogPath = null,
        string? autoRunActionKey = null,
        string? autoRunActionParam = null,
        bool fromErrorDoctor = false)
    {
        _pendingProjectId = projectId;
        _pendingLogPath = customLogPath;
        _pendingAutoActionKey = autoRunActionKey;
        _pendingAutoActionParam = autoRunActionParam;
        FromErrorDoctor = fromErrorDoctor;
        _needsScan = true;
    }

    public async Task<bool> ConfirmReadLogsAndNavigateAsync(
        string projectId,
        string? autoRunActionKey = null,
        string? autoRunActionParam = null,
        bool fromErrorDoctor = false)
    {
        // The read-logs notice appears until it is accepted once, and the acceptance is saved in
        // settings.
        if (!_settings.Current.ErrorLogNoticeAccepted)
        {
            var confirmed = await _dialogs.ConfirmAsync(
                "读取项目日志",
                "接下来会读取下面这些位置的项目日志，并对照导入记录定位出错的素材包：\n\n" +
                "• Unity：默认日志目录（Editor.log 与 Editor-prev.log）及项目内 Logs 目录\n" +
                "• UE：项目内 Saved\\Logs 与 Saved\\Crashes 目录",
                "开始诊断",
                "取消");
            // When the user declines, nothing is prepared or navigated and the caller gets false.
            if (!confirmed)
            {
                return false;
            }

            // Accepting is persisted right away, so later calls skip the dialog.
            _settings.Current.ErrorLogNoticeAccepted = true;
            _settings.Save();
        }

        // Prepare must run before navigation so OnNavigatedToAsync finds the pending request. No
        // custom log path is passed, so any earlier pending path is reset to null.
        Prepare(projectId, autoRunActionKey: autoRunActionKey, autoRunActionParam: autoRunActionParam, fromErrorDoctor: fromErrorDoctor);
        _navigation.NavigateWithHierarchy(typeof(ProjectDiagnosisPage));
        return true;
    }

    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        // Returning without a fresh Prepare does not rescan; it only refreshes last fixes and
        // round state for the project already shown.
        if (!_needsScan || string.IsNullOrWhiteSpace(_pendingProjectId))
        {
            if (Project is { } current)
            {
                RefreshLastFixes(current.Path);
                RefreshRoundFromSession(current.Path);
            }

            return;
        }

        _needsScan = false;
        var targetId = _pendingProjectId;
        var autoActionKey = _pendingAutoActionKey;
        var autoActionParam = _pendingAutoActionParam;
        // Cleared before any await so the auto action is used up even if loading ends early.
        _pendingAutoActionKey = null;
        _pendingAutoActionParam = null;

        // The store read runs on a pool thread to keep the UI responsive. CancellationToken.None
        // means it is not cut short when the user leaves.
        var projects = await Task.Run(() => _store.GetAllAsync(CancellationToken.None));
        var project = projects.FirstOrDefault(p => p.Id == targetId);
        // The user may have left while the project list was loading; in that case nothing on the
        // page is updated.
        if (!_isActive)
        {
            return;
        }

        // An id that no longer matches any stored project switches the page to its unavailable
        // state instead of scanning.
        if (project is null)
        {
            ShowUnavailable(
                (SymbolRegular)58973,
                "这个项目已经不在列表里",
                "可能已经被移除。回到“我的项目”重新选中后再试。");
            return;
        }

        // Page state is reset before the scan so status, open problem, fixes and round reflect the
        // newly loaded project.
        Project = project;
        IsUnavailable = false;
        CloseStatus();
        OpenProblem = null;
        RefreshLastFixes(project.Path);
        RefreshRoundFromSession(project.Path);
        // The stored custom log path is passed on to the scan along with three false flags.
        await RunDiagnosisAsync(project, _pendingLogPath, false, false, false);

        // The queued fix runs only if the page is still active, the scan is no longer marked as
        // running and an action key was given. This keeps it from acting on a scan that did not
        // finish.
        if (_isActive && Project is { } scanned && !IsScanning && !string.IsNullOrWhiteSpace(autoActionKey))
        {
            await ExecuteFixActionAsync(scanned, autoActionKey, autoActionParam, null);
        }
    }

    public Task OnNavigatedFromAsync()
    {
        // Clearing the flag first makes any OnNavigatedToAsync still awaiting stop before it
        // touches page state.
        _isActive = false;
        CancelScan();
        return Task.CompletedTask;
    }
}
