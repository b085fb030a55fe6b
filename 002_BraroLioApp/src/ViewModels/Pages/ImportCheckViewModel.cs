/*
 * Runs a two-choice flow in which the user pairs one package (from the asset library, or a file or
 * folder picked by hand) with one project of the same engine, checks the package against the
 * project, shows the findings, then imports it and can undo the import. Other pages hand over work
 * through the Prepare methods, which store pending values and set a reload flag;
 * OnNavigatedToAsync consumes them, loads projects before packages, and then shows a handed-over
 * report, runs a check itself, or waits in the Choose stage. Stage moves through Choose, Checking,
 * Done or Failed, and Imported, and most visibility flags and command CanExecute states are
 * derived from it. Unity imports are handed to the editor and then watched, UE imports copy files
 * directly, and both leave a backup record that Restore uses. Each long-running step keeps its own
 * CancellationTokenSource and checks it before touching page state.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ImportCheckViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Row limits for the project chooser, selected through MaxProjects: 6 in the list beside a
    /// free package picker, 12 in the card grid used when the package is fixed.
    /// </summary>
    private const int MaxOptions = 6;
    private const int MaxProjectCards = 12;

    /// <summary>
    /// Services supplied by the constructor and only read afterwards; none of them is replaced
    /// during the page's lifetime.
    /// </summary>
    private readonly ProjectStore _projects;
    private readonly AssetLibraryStore _library;
    private readonly IDialogService _dialogs;
    private readonly INavigationService _navigation;
    private readonly UnityImportService _import;
    private readonly IRecycleBin _recycleBin;
    private readonly ProjectLauncher _launcher;
    private readonly FeatureUsageTracker _usage;

    public ImportCheckViewModel(
        ProjectStore projects,
        AssetLibraryStore library,
        IDialogService dialogs,
        INavigationService navigation,
        UnityImportService import,
        IRecycleBin recycleBin,
        ProjectLauncher launcher,
        FeatureUsageTracker usage)
    {
        _projects = projects;
        _library = library;
        _dialogs = dialogs;
        _navigation = navigation;
        _import = import;
        _recycleBin = recycleBin;
        _launcher = launcher;
        _usage = usage;
    }

    /// <summary>
    /// Source-generated property. Its attributes raise change events for every stage-derived flag
    /// and re-query CanExecute on start, stop, import and restore, so one assignment to Stage
    /// refreshes the page's layout and buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsChoosing),
        nameof(IsChecking),
        nameof(IsDone),
        nameof(IsFailed),
        nameof(ShowChoices),
        nameof(ShowProblemOnTop),
        nameof(ShowProblemBelow),
        nameof(IsImported),
        nameof(ShowSummaryCard),
        nameof(ShowFindings),
        nameof(ShowGuideFirst),
        nameof(ShowGuideLast))]
    [NotifyCanExecuteChangedFor(nameof(StartCheckCommand), nameof(StopCheckCommand), nameof(ImportCommand), nameof(RestoreCommand))]
    public partial ImportCheckStage Stage { get; set; }

    /// <summary>
    /// Each of these flags reads only Stage and has no storage of its own; the attributes on Stage
    /// keep their bindings current.
    /// </summary>
    public bool IsChoosing => Stage == ImportCheckStage.Choose;
    public bool IsChecking => Stage == ImportCheckStage.Checking;
    public bool IsDone => Stage == ImportCheckStage.Done;
    public bool IsFailed => Stage == ImportCheckStage.Failed;
    public bool IsImported => Stage == ImportCheckStage.Imported;
    /// <summary>
    /// The summary card appears once a check has ended (Done, Failed or Imported). Findings need a
    /// report, so they are hidden on Failed. The choosers stay visible on Failed so the user can
    /// change a selection and try again.
    /// </summary>
    public bool ShowSummaryCard => Stage is ImportCheckStage.Done or ImportCheckStage.Failed or ImportCheckStage.Imported;
    public bool ShowFindings => Stage is ImportCheckStage.Done or ImportCheckStage.Imported;
    public bool ShowChoices => Stage is ImportCheckStage.Choose or ImportCheckStage.Failed;

    /// <summary>
    /// Setting Package also triggers the OnPackageChanged partials below, which move the IsSelected
    /// highlight and re-announce every engine-dependent text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(HasPackage),
        nameof(NoPackage),
        nameof(ShowStartButton),
        nameof(CurrentStep),
        nameof(StartHint),
        nameof(PackageStepText),
        nameof(GuideSteps))]
    [NotifyCanExecuteChangedFor(nameof(StartCheckCommand))]
    public partial PackageChoice? Package { get; set; }

    /// <summary>
    /// True when the page was entered with a package already given. It hides the package picker and
    /// shows projects as a grid limited by MaxProjectCards; its change handler re-cuts the project
    /// list for the new limit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowPackagePicker),
        nameof(ShowProjectGrid),
        nameof(ShowProjectList),
        nameof(ShowProjectCard),
        nameof(ShowProjectChooser),
        nameof(BackToChooseToolTip))]
    public partial bool IsPackageFixed { get; set; }

    public bool ShowStartButton => Package != null && Project != null;
    public bool HasPackage => Package != null;
    public bool NoPackage => Package == null;
    public bool ShowPackagePicker => !IsPackageFixed;
    public bool ShowProjectGrid => IsPackageFixed;
    /// <summary>
    /// When the package is free, a chosen project collapses into a single card. When the package is
    /// fixed, the grid stays in view so another project can be picked directly.
    /// </summary>
    public bool ShowProjectList => !IsPackageFixed && Project == null;
    public bool ShowProjectCard => !IsPackageFixed && Project != null;
    public bool ShowProjectChooser => IsPackageFixed || Project == null;
    public bool HasPackageOptions => PackageOptions.Count > 0;
    public bool HasPackageOptionsHint => PackageOptionsHint.Length > 0;
    /// <summary>
    /// Step 1 until a package is chosen, 2 with only a package, 3 with both. A project chosen
    /// without a package still gives 1.
    /// </summary>
    public int CurrentStep => Package != null ? (Project != null ? 3 : 2) : 1;

    /// <summary>
    /// Falls back to an instruction that depends on the engine while no package is chosen.
    /// </summary>
    public string PackageStepText => Package?.Title ?? (IsUnreal ? "在左边列表里点一个 UE 素材" : "在左边列表里点一个素材包");

    public string ProjectStepText => Project?.Name ?? "在右边选要导入到哪个项目";

    public IReadOnlyList<GuideStep> GuideSteps => new[]
    {
        new GuideStep(1, "选素材包", PackageStepText, CurrentStep > 1 ? "done" : "current", Last: false),
        new GuideStep(2, "选项目", ProjectStepText,
            Project != null ? "done" : CurrentStep == 2 ? "current" : "todo", Last: false),
        new GuideStep(3, "开始体检", "先检查，再决定要不要导入",
            CurrentStep == 3 ? "current" : "todo", Last: false),
        new GuideStep(4, "看结果、一键导入", "有问题会写清楚怎么处理", "todo", Last: true),
    };

    /// <summary>
    /// Chooses one of four hints according to which of Package and Project are set; the first case
    /// matches exactly when ShowStartButton is true.
    /// </summary>
    public string StartHint => Package != null && Project != null
        ? "先检查兼容和冲突情况，出结果后没问题再一键导入。"
        : Package != null
        ? "再在右边选一个项目，就可以开始体检了。"
        : Project != null
        ? "先在左边选一个素材包，再点「开始体检」。"
        : "先选素材包和项目，再点「开始体检」。";

    /// <summary>
    /// Lists four check items for UE and five for Unity. The list is computed on read, so
    /// NotifyEngine raises its change.
    /// </summary>
    public IReadOnlyList<string> CheckList => IsUnreal
        ? new[] { "素材是哪个 UE 版本做的，项目打不打得开", "会不会替换项目里已有的文件", "有没有作者改名后留下的残留文件", "复制过去要多大空间，硬盘够不够" }
        : new[]
        {
            "素材是哪个 Unity 版本做的，和项目差多少",
            "渲染管线对不对得上（不对的话材质会变粉）",
            "会不会覆盖项目里的文件，或出现文件编号（GUID）冲突",
            "缺不缺要另外安装的 Unity 包",
            "导入后要多大空间，硬盘够不够",
        };

    /// <summary>
    /// 12 when the package is fixed (grid), otherwise 6. Both FilterProjects and ShowProjectSearch
    /// depend on it, so a change of IsPackageFixed must refresh both.
    /// </summary>
    private int MaxProjects => IsPackageFixed ? MaxProjectCards : MaxOptions;

    /// <summary>
    /// Setting Project triggers OnProjectChanged below, which moves the highlight and re-announces
    /// engine texts, because the project's engine can decide Engine when no package is chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProject), nameof(NoProject), nameof(ShowStartButton),
        nameof(CurrentStep), nameof(StartHint), nameof(ProjectStepText), nameof(GuideSteps),
        nameof(ShowProjectList), nameof(ShowProjectCard), nameof(ShowProjectChooser),
        nameof(OpenProjectText))]
    [NotifyCanExecuteChangedFor(nameof(StartCheckCommand))]
    public partial ProjectChoice? Project { get; set; }
    public bool HasProject => Project != null;
    public bool NoProject => Project == null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoUnityProjects))]
    public partial bool ProjectsLoaded { get; set; }

    /// <summary>
    /// True only after loading has finished with an empty list. _allProjects is already filtered to
    /// the current engine, so this also covers UE.
    /// </summary>
    public bool HasNoUnityProjects => ProjectsLoaded && _allProjects.Count == 0;

    [ObservableProperty]
    public partial double ProgressValue { get; set; }

    /// <summary>
    /// Starts true so the first visit loads everything. The Prepare methods and leaving mid-check
    /// set it again, and OnNavigatedToAsync clears it before loading. While it stays false, coming
    /// back to the page keeps the report on screen.
    /// </summary>
    private bool _needsReload = true;

    /// <summary>
    /// Full, unfiltered lists for the current engine; PackageOptions and ProjectOptions hold the
    /// filtered views built from them.
    /// </summary>
    private List<PackageChoice> _allPackages = new();
    private List<ProjectChoice> _allProjects = new();

    /// <summary>
    /// Replaced as a whole list by FilterPackagesAsync, not changed item by item; each replacement
    /// also raises HasPackageOptions.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPackageOptions))]
    public partial IReadOnlyList<PackageChoice> PackageOptions { get; set; } = Array.Empty<PackageChoice>();

    [ObservableProperty]
    public partial string PackageQuery { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPackageOptionsHint))]
    public partial string PackageOptionsHint { get; set; } = "";

    [ObservableProperty]
    public partial string PackageCountText { get; set; } = "";

    /// <summary>
    /// Cleared and refilled by FilterProjects on every query, limit or reload change.
    /// </summary>
    public ObservableCollection<ProjectChoice> ProjectOptions { get; } = new();

    [ObservableProperty]
    public partial string ProjectCountText { get; set; } = "";

    [ObservableProperty]
    public partial string ProjectQuery { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjectOptionsHint))]
    public partial string ProjectOptionsHint { get; set; } = "";

    [ObservableProperty]
    public partial string ProgressText { get; set; } = "";

    /// <summary>
    /// Starts indeterminate; progress reports that carry a fraction switch it off.
    /// </summary>
    [ObservableProperty]
    public partial bool ProgressIndeterminate { get; set; } = true;

    /// <summary>ok / warn / error。</summary>
    [ObservableProperty]
    public partial string VerdictKind { get; set; } = "ok";

    [ObservableProperty]
    public partial string VerdictTitle { get; set; } = "";

    [ObservableProperty]
    public partial string VerdictSummary { get; set; } = "";

    /// <summary>
    /// Rebuilt by ShowReport for every report, one chip per non-zero category plus the passed
    /// count.
    /// </summary>
    public ObservableCollection<CleanupStat> VerdictStats { get; } = new();

    /// <summary>
    /// Findings split by level: Ok goes to Passed, every other level goes to Issues.
    /// </summary>
    public ObservableCollection<FindingViewModel> Issues { get; } = new();
    public ObservableCollection<FindingViewModel> Passed { get; } = new();
    /// <summary>
    /// Not raised automatically when Passed changes, so the code that fills or clears Passed raises
    /// it by hand.
    /// </summary>
    public bool HasPassed => Passed.Count > 0;

    [ObservableProperty]
    public partial string FailedTitle { get; set; } = "";

    [ObservableProperty]
    public partial string FailedMessage { get; set; } = "";

    /// <summary>包里内容和演示场景 / 关卡的说明；包里没有可说明的文件时为 null。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGuide), nameof(ShowGuideFirst), nameof(ShowGuideLast),
        nameof(GuideLinkText))]
    public partial PackageGuideViewModel? Guide { get; set; }

    public bool HasGuide => Guide != null;
    /// <summary>
    /// The guide link appears above the import result after an import, and below the findings
    /// before one.
    /// </summary>
    public bool ShowGuideFirst => IsImported && HasGuide;
    public bool ShowGuideLast => IsDone && HasGuide;
    /// <summary>
    /// Names the start scene when the guide has one, and calls it a level (关卡) for UE packages and
    /// a scene (场景) otherwise.
    /// </summary>
    public string GuideLinkText
    {
        get
        {
            var scene = Guide?.Guide.StartScene;
            return scene == null
                ? "包里都有什么、怎么用"
                : $"包里都有什么、怎么打开演示{(Guide!.Guide.IsUnreal ? "关卡" : "场景")}“{scene.Name}”";
        }
    }

    [ObservableProperty]
    public partial string BusyText { get; set; } = "";

    /// <summary>
    /// Name of the list-check page the user came from, copied from the pending handover on
    /// navigation; null when the page was opened any other way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReturnPage), nameof(ShowBackToChoose), nameof(BackToListToolTip), nameof(BackToListText))]
    public partial string? FromListName { get; set; }

    /// <summary>是否从修复粉色材质过来（返回时回到那一页）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReturnPage), nameof(ShowBackToChoose), nameof(BackToListToolTip), nameof(BackToListText))]
    public partial bool FromMaterialRepair { get; set; }
    /// <summary>
    /// With a return page the "back to list" button replaces "back to choose", so the two buttons
    /// are never shown together.
    /// </summary>
    public bool HasReturnPage => FromListName != null || FromMaterialRepair;
    public bool ShowBackToChoose => !HasReturnPage;
    public string BackToListText => FromMaterialRepair ? "返回修复粉色材质" : "返回清单体检";

    public string BackToListToolTip => FromMaterialRepair
        ? $"回到修复粉色材质，重新检查还有没有粉的"
        : $"回到“{FromListName}”的体检结果，看下一个素材";

    /// <summary>
    /// Project revision that belongs to the report on screen; import passes it to
    /// ProjectWorkReservation.TryHoldAsync.
    /// </summary>
    private long _projectPreviewRevision;

    /// <summary>
    /// Shared problem bar for import and open-project failures. It is cleared whenever a new
    /// package is picked in the Choose stage and whenever import state is reset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImportProblem), nameof(ShowProblemOnTop), nameof(ShowProblemBelow))]
    public partial EditorProblem? ImportProblem { get; set; }

    /// <summary>用原来的编辑器打开项目失败时的提示条，和「导入到项目」的提示条是同一个。</summary>
    public bool HasImportProblem => ImportProblem != null;

    /// <summary>选择页上提示条放在「开始体检」上面，其余时候放在下面。</summary>
    public bool ShowProblemOnTop => HasImportProblem && ShowChoices;
    public bool ShowProblemBelow => HasImportProblem && !ShowChoices;

    /// <summary>
    /// Disables import, restore and both back commands while a backup, copy or restore runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand), nameof(RestoreCommand), nameof(BackToChooseCommand), nameof(BackToListCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Record from the last successful start of an import. Restore needs it; ResetImportState
    /// clears it, so returning to Choose removes the way back to that import.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    public partial ImportBackupRecord? Backup { get; set; }

    [ObservableProperty]
    public partial string ImportedTitle { get; set; } = "";

    [ObservableProperty]
    public partial string ImportedSummary { get; set; } = "";

    [ObservableProperty]
    public partial string ImportedLabel { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImportedNote))]
    public partial string ImportedNote { get; set; } = "";

    public bool HasImportedNote => ImportedNote.Length > 0;

    /// <summary>
    /// True while the Unity import watcher is running. IsImportRunningFor reads it so other pages
    /// can tell that this page is following a project.
    /// </summary>
    [ObservableProperty]
    public partial bool IsWatching { get; set; }

    [ObservableProperty]
    public partial string WatchText { get; set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectCommand))]
    public partial bool IsOpeningProject { get; set; }

    /// <summary>
    /// Names the editor that will open the selected project; plain text when no project is set.
    /// </summary>
    public string OpenProjectText => Project is { } p ? $"用 {ImportFollowUp.EditorName(p.Project)} 打开项目" : "打开项目";

    /// <summary>
    /// Hides the restore button once a restore has succeeded.
    /// </summary>
    public bool CanShowRestore => !IsRestored;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowRestore))]
    public partial bool IsRestored { get; set; }

    /// <summary>
    /// ShowStatus keeps this false because results go through the global notification; the fields
    /// beside it still record the last status.
    /// </summary>
    [ObservableProperty]
    public partial bool IsStatusOpen { get; set; }

    [ObservableProperty]
    public partial string StatusTitle { get; set; } = "";

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "";

    [ObservableProperty]
    public partial Wpf.Ui.Controls.InfoBarSeverity StatusSeverity { get; set; }

    /// <summary>
    /// Set when Unity was closed before the import finished or when a UE copy did not succeed.
    /// </summary>
    [ObservableProperty]
    public partial bool IsImportIncomplete { get; set; }

    /// <summary>
    /// True only during the UE file copy, after the import record has been written.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCopying { get; set; }

    /// <summary>
    /// Report currently shown. It is set only by ShowReport and cleared on reload or data reset.
    /// </summary>
    public IImportCheckReport? Report { get; private set; }

    /// <summary>
    /// Handover values from the Prepare methods. They are kept until OnNavigatedToAsync reads them,
    /// and only a reload consumes them.
    /// </summary>
    private string? _pendingPackagePath;
    private string? _pendingPackageTitle;
    private string? _pendingProjectId;
    private EditorProblem? _pendingProblem;
    private (IImportCheckReport Report, long PreviewRevision)? _pendingReport;
    private string? _pendingListName;
    private bool _pendingFromRepair;
    /// <summary>
    /// True when a handed-over project id was found after loading. BackToChoose then keeps that
    /// project and clears only the package.
    /// </summary>
    private bool _cameWithProject;

    /// <summary>
    /// Tells the Prepare methods whether the page is on screen, since navigation will not call
    /// OnNavigatedToAsync again in that case.
    /// </summary>
    private bool _isActive;

    /// <summary>
    /// One source each for the check, the package filter, the UE copy and the Unity watcher.
    /// Starting a step replaces its own source, so cancelling one step never stops another.
    /// </summary>
    private CancellationTokenSource? _checkCts;
    private CancellationTokenSource? _filterCts;
    private CancellationTokenSource? _importCts;
    private CancellationTokenSource? _watchCts;
    /// <summary>
    /// Engine fallback used by Engine when neither a package nor a project is chosen; reset from
    /// the package or project on every navigation.
    /// </summary>
    private string _engine = "unity";

    /// <summary>
    /// Cancels any running check, drops every pending handover and all loaded data, clears the
    /// selection, report and import state, and goes back to Choose. It does not reload; it sets
    /// _needsReload so the next navigation rebuilds the page from the stores.
    /// </summary>
    public void ResetAfterDataChange()
    {
        _checkCts?.Cancel();
        _pendingPackagePath = null;
        _pendingPackageTitle = null;
        _pendingProjectId = null;
        _pendingProblem = null;
        _pendingReport = null;
        _pendingListName = null;
        _pendingFromRepair = false;
        _needsReload = true;
        _allPackages.Clear();
        _allProjects.Clear();
        PackageOptions = Array.Empty<PackageChoice>();
        ProjectOptions.Clear();
        Package = null;
        Project = null;
        IsPackageFixed = false;
        ProjectsLoaded = false;
        PackageQuery = "";
        ProjectQuery = "";
        Report = null;
        Guide = null;
        Issues.Clear();
        Passed.Clear();
        // Clearing Passed does not raise HasPassed, so it is raised here.
        OnPropertyChanged(nameof(HasPassed));
        ResetImportState();
        Stage = ImportCheckStage.Choose;
    }

    /// <summary>
    /// Stores a handover of a package path, title and project id, any of which may be null, and
    /// cancels a running check. Pending report, list name and repair flag are reset here;
    /// PrepareSupplement and PrepareReport call this first and then set their own values.
    /// </summary>
    public void Prepare(string? packagePath, string? packageTitle, string? projectId)
    {
        _checkCts?.Cancel();
        _pendingPackagePath = packagePath;
        _pendingPackageTitle = packageTitle;
        _pendingProjectId = projectId;
        _pendingProblem = null;
        _pendingReport = null;
        _pendingListName = null;
        _pendingFromRepair = false;
        _needsReload = true;

        // 已经在这一页上了：导航系统不会再进入 OnNavigatedToAsync，带过来的素材包和项目就得在这里接上。
        if (_isActive)
        {
            // The returned task is discarded; OnNavigatedToAsync runs at once up to its first
            // await and finishes on its own.
            _ = OnNavigatedToAsync();
        }
    }

    /// <summary>
    /// Same handover as Prepare, plus a mark that the user came from material repair. When both
    /// choices resolve, the next navigation runs the check at once, and the back button returns to
    /// MaterialRepairPage.
    /// </summary>
    public void PrepareSupplement(string? packagePath, string? packageTitle, string? projectId)
    {
        Prepare(packagePath, packageTitle, projectId);
        _pendingFromRepair = true;
    }

    /// <summary>本页是否正在跟进这个项目的导入。</summary>
    public bool IsImportRunningFor(string projectId) =>
        IsWatching && Project?.Project.Id == projectId;

    /// <summary>
    /// Clears any package or project handover and keeps only an editor problem, which the next
    /// navigation shows in the ImportProblem bar on an empty Choose page.
    /// </summary>
    public void PrepareUnsupported(EditorProblem problem)
    {
        _checkCts?.Cancel();
        _pendingPackagePath = null;
        _pendingPackageTitle = null;
        _pendingProjectId = null;
        _pendingProblem = problem;
        _pendingReport = null;
        _pendingListName = null;
        _needsReload = true;
        if (_isActive)
        {
            _ = OnNavigatedToAsync();
        }
    }

    /// <summary>
    /// Hands over a report already made elsewhere, together with the project revision read for it.
    /// If package and project both resolve, OnNavigatedToAsync shows this report without checking
    /// again, and import reserves the project against that revision.
    /// </summary>
    public void PrepareReport(string packagePath, string packageTitle, string projectId, IImportCheckReport report, string listName, long revision)
    {
        Prepare(packagePath, packageTitle, projectId);
        _pendingReport = (report, revision);
        _pendingListName = listName;
    }

    /// <summary>
    /// Marks the page active and, only when a reload is pending, rebuilds it from the handover.
    /// Projects load before packages because the project filter takes its engine from the
    /// handed-over package or project; packages then load for the engine that results.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        if (!_needsReload)
        {
            return;
        }

        _needsReload = false;
        FromListName = _pendingListName;
        _pendingListName = null;
        FromMaterialRepair = _pendingFromRepair;
        _pendingFromRepair = false;
        // Each reload starts from a blank Choose page with no report, guide or import state.
        Stage = ImportCheckStage.Choose;
        Report = null;
        Guide = null;
        ResetImportState();
        Issues.Clear();
        Passed.Clear();
        PackageQuery = "";

        // A choice built from the bare path. Once the library is loaded it is swapped for the
        // matching library entry when one exists.
        Package = _pendingPackagePath == null ? null : PackageChoice.FromFile(_pendingPackagePath, _pendingPackageTitle);
        IsPackageFixed = Package != null;
        // Cleared so that only LoadProjectsAsync's preselection can set a project during a reload.
        Project = null;
        _engine = Package?.Engine ?? "unity";
        ImportProblem = _pendingProblem;
        _pendingProblem = null;
        await LoadProjectsAsync(_pendingProjectId);
        // True only if the handed-over id matched a project of the right engine; an unknown id
        // leaves Project null and this false.
        _cameWithProject = _pendingProjectId != null && Project != null;
        OnPropertyChanged(nameof(BackToChooseToolTip));
        // Recomputed after loading, since a preselected project may now decide the engine when no
        // package was given.
        _engine = Package?.Engine ?? Project?.Project.Engine ?? "unity";
        NotifyEngine();
        await LoadPackagesAsync();

        // The library entry carries card, cover and type data that the file-based choice lacks;
        // paths are compared ignoring case. With no match, LoadPackagesAsync has already put the
        // file-based choice at the front of the list.
        var preset = Package;
        if (preset != null)
        {
            var match = _allPackages.FirstOrDefault(p =>
                string.Equals(p.Path, preset.Path, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                Package = match;
            }
        }

        // The pending report is taken exactly once. It is shown only when both choices resolved;
        // otherwise it is dropped and the page stays on Choose.
        if (_pendingReport is var prepared && prepared != null)
        {
            _pendingReport = null;
            if (Package != null && Project != null)
            {
                // Must be set before ShowReport so that a later import reserves the project
                // against the revision this report was made from.
                _projectPreviewRevision = prepared.Value.PreviewRevision;
                ShowReport(prepared.Value.Report);
                return;
            }
        }

        // Arrivals from material repair re-check straight away when both choices resolved.
        if (FromMaterialRepair && Package != null && Project != null)
        {
            await RunCheckAsync();
        }
    }

    /// <summary>
    /// Leaving during a check cancels it and forces a full reload next time. Any other stage is
    /// kept, so coming back shows the same report or import result.
    /// </summary>
    public Task OnNavigatedFromAsync()
    {
        _isActive = false;
        if (IsChecking)
        {
            _checkCts?.Cancel();
            _needsReload = true;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads all projects on the thread pool together with folder creation times, then keeps only
    /// projects of the current engine. Any failure in loading leaves both lists empty instead of
    /// throwing. Ends by applying the preselected id, or choosing the only candidate when exactly
    /// one remains.
    /// </summary>
    private async Task LoadProjectsAsync(string? preselectId)
    {
        IReadOnlyList<GameProject> all;
        Dictionary<string, DateTime> created;
        ProjectsLoaded = false;
        ProjectQuery = "";
        try
        {
            all = await Task.Run(() => _projects.GetAllAsync());
            created = await Task.Run(() =>
            {
                // Keyed by project id, ignoring case. Projects whose folder is missing or
                // unreadable get no entry, so ProjectChoice receives null for them.
                var times = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (var game in all)
                {
                    try
                    {
                        var time = Directory.GetCreationTime(game.Path);
                        // The Exists test and the year check keep only real creation times; a time
                        // in 1990 or earlier is left out.
                        if (Directory.Exists(game.Path) && time.Year > 1990)
                        {
                            times[game.Id] = time;
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                    {
                    }
                }

                return times;
            });
        }
        catch
        {
            all = Array.Empty<GameProject>();
            created = new Dictionary<string, DateTime>();
        }

        // Searched in the unfiltered list so a preselected project can choose the engine filter
        // even before any package is set.
        var selected = preselectId == null ? null : all.FirstOrDefault(p => p.Id == preselectId);
        var engine = Package?.Engine ?? selected?.Engine ?? "unity";
        // Pinned projects come first, then the most recently opened (never-opened counts as the
        // earliest time), then names A to Z without regard to case.
        _allProjects = all
            .Where(p => p.Engine == engine)
            .OrderByDescending(p => p.IsPinned)
            .ThenByDescending(p => p.LastOpenedAt ?? DateTime.MinValue)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new ProjectChoice(p, created.TryGetValue(p.Id, out var ct) ? ct : null))
            .ToList();
        // Filtered before ProjectsLoaded turns true, so HasNoUnityProjects never flashes while the
        // list is filling.
        FilterProjects();
        ProjectsLoaded = true;
        OnPropertyChanged(nameof(HasNoUnityProjects));
        // ShowProjectSearch depends on the list length, which no attribute tracks.
        OnPropertyChanged(nameof(ShowProjectSearch));

        // An id that matches no project of this engine leaves Project null. Without an id, a
        // single candidate is selected for the user.
        if (preselectId != null)
        {
            Project = _allProjects.FirstOrDefault(p => p.Project.Id == preselectId);
        }
        else if (_allProjects.Count == 1)
        {
            Project = _allProjects[0];
        }
    }

    /// <summary>
    /// Rebuilds ProjectOptions from the query. A project matches when its SearchKey contains every
    /// token (ordinal comparison); with no tokens all match. Example: 20 projects, free package,
    /// empty query: 6 shown, "共 20 个", hint "还有 14 个". If the selected project is the 9th hit, 7
    /// are shown and the hint says 13.
    /// </summary>
    private void FilterProjects()
    {
        ProjectOptions.Clear();
        var tokens = BraroLio.Core.Search.SearchText.Tokenize(ProjectQuery);
        var hits = _allProjects
            .Where(p => tokens.Count == 0 || tokens.All(t => p.SearchKey.Contains(t, StringComparison.Ordinal)))
            .ToList();

        // Hits keep the load order: pinned, then recent, then name.
        foreach (var choice in hits.Take(MaxProjects))
        {
            ProjectOptions.Add(choice);
        }

        // 选过的项目就算排在显示的数量之外，也要显示——否则用户不知道自己选了什么。
        if (Project is { } chosen && hits.Contains(chosen) && !ProjectOptions.Contains(chosen))
        {
            ProjectOptions.Add(chosen);
        }

        // Count text is empty when the engine has no projects, the total when there is no query,
        // and the hit count otherwise.
        ProjectCountText = _allProjects.Count == 0 ? "" : tokens.Count == 0 ? $"共 {_allProjects.Count} 个" : $"找到 {hits.Count} 个";
        // Hint order: no projects at all gives nothing (the empty-state text covers it), no hits
        // asks for another word, and hidden hits are counted.
        ProjectOptionsHint = _allProjects.Count == 0
            ? ""
            : hits.Count == 0
            ? "没有找到，换个词试试。"
            : hits.Count > ProjectOptions.Count
            ? $"还有 {hits.Count - ProjectOptions.Count} 个，输入名字找一找。"
            : "";
    }

    /// <summary>
    /// Loads library entries on the thread pool and turns the ones for the current engine into
    /// choices, newest first. Entries with a ContainerPath are skipped. Any failure gives an empty
    /// list. A selected package that has no card and is missing from the list is put in front, then
    /// the filter runs.
    /// </summary>
    private async Task LoadPackagesAsync()
    {
        List<PackageChoice> all;
        try
        {
            // Read once before the awaits so the whole load uses one engine even if the selection
            // changes meanwhile.
            var engine = Engine;
            var entries = await Task.Run(() => _library.LoadAsync());
            // Separators are converted to the platform form so these paths compare with paths
            // picked in dialogs. Size prefers the package size when positive, else the card total;
            // pipeline is set only for Unity cards.
            all = await Task.Run(() => entries
                .Where(e => string.IsNullOrWhiteSpace(e.Extras.ContainerPath)
                    && PackageChoice.EngineOf(e.Card) == engine)
                .OrderByDescending(e => e.Card.CreatedAt)
                .Select(e => new PackageChoice(
                    e.Card.LocalPath.Replace('/', System.IO.Path.DirectorySeparatorChar),
                    AssetItemViewModel.DisplayTitle(e.Card),
                    e.Extras.PackageSize > 0 ? e.Extras.PackageSize : e.Card.TotalSize,
                    engine)
                {
                    Card = e.Card,
                    CoverPath = AssetItemViewModel.ListCover(e),
                    TypeText = AssetItemViewModel.TypeOf(e.Card),
                    EngineBadge = AssetItemViewModel.EngineBadgeOf(e.Card),
                    Pipeline = e.Card.SoftwareType == "Unity" ? e.Extras.RenderPipeline : null,
                    PlaceholderSymbol = AssetItemViewModel.SymbolForType(AssetItemViewModel.TypeOf(e.Card), e.Card),
                })
                .ToList());

            // 标题相同的只靠缩略图分不清，就把路径在哪里说出来。
            foreach (var group in all
                .GroupBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1))
            {
                // Every member of a group that shares a title, ignoring case, gets a short path
                // hint, the first as well as the rest.
                foreach (var choice in group)
                {
                    choice.SourceHint = PackageChoice.ShortPath(choice.Path);
                }
            }
        }
        catch
        {
            all = new List<PackageChoice>();
        }

        // 已经选中、但不在素材库里的素材，也要放进列表，否则左边看不到它。
        if (Package is { Card: null } picked
            && !all.Any(c => string.Equals(c.Path, picked.Path, StringComparison.OrdinalIgnoreCase)))
        {
            all.Insert(0, picked);
        }

        // Replaced before filtering so FilterPackagesAsync reads the new list.
        _allPackages = all;
        await FilterPackagesAsync();
    }

    /// <summary>
    /// Each call cancels the previous one. An empty query shows every package at once; otherwise it
    /// waits 150 ms so quick typing scores only the last text, then scores off the UI thread and
    /// keeps packages with a score above zero, best first. A call that was cancelled returns
    /// without writing any state.
    /// </summary>
    private async Task FilterPackagesAsync()
    {
        _filterCts?.Cancel();
        var cts = _filterCts = new CancellationTokenSource();
        // Trimmed so a query of only spaces counts as empty.
        var query = PackageQuery.Trim();
        // Snapshot: if _allPackages is replaced during the delay, this pass still works on one
        // consistent list.
        var all = _allPackages;

        IReadOnlyList<PackageChoice> hits;
        if (query.Length == 0)
        {
            hits = all;
        }
        else
        {
            try
            {
                // A newer keystroke cancels this delay, which ends the pass through the catch
                // below.
                await Task.Delay(150, cts.Token);
                hits = await Task.Run(() => all
                    .Select(p => (Package: p, Score: p.Score(query)))
                    .Where(x => x.Score > 0)
                    .OrderByDescending(x => x.Score)
                    .Select(x => x.Package)
                    .ToList(), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Scoring may finish just as a newer call cancels; this stops the older result from
            // overwriting the newer.
            if (cts.IsCancellationRequested)
            {
                return;
            }
        }

        PackageOptions = hits;
        // Judged from the whole list, not the hits, so a search with no results is not shown as an
        // empty library.
        IsLibraryEmpty = all.Count == 0;
        PackageCountText = all.Count == 0 ? "" : query.Length == 0 ? $"共 {all.Count} 个" : $"找到 {hits.Count} 个";
        PackageOptionsHint = all.Count == 0
            ? (IsUnreal ? "“我的素材”里还没有能导入 UE 项目的素材。" : "“我的素材”里还没有能导入 Unity 项目的素材包（.unitypackage）。")
            : hits.Count == 0
            ? $"没有找到“{query}”。换个词试试，中文、英文都可以。"
            : "";
    }

    /// <summary>
    /// Set by the filter from the whole package list for the current engine.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLibraryEmpty { get; set; }

    /// <summary>是素材包还是 UE 素材——取决于已选的素材，没有再看项目。</summary>
    public string Engine => Package?.Engine ?? Project?.Project.Engine ?? _engine;
    /// <summary>
    /// Compares with the exact lowercase value; any other engine value counts as Unity.
    /// </summary>
    public bool IsUnreal => Engine == "unreal";
    public bool IsUnityEngine => !IsUnreal;

    public string NoProjectsText => IsUnreal
        ? "“我的项目”里还没有 UE 项目。先添加项目，再回来导入。"
        : "“我的项目”里还没有 Unity 项目。先添加项目，再回来导入。";

    public string PackageSearchPlaceholder => IsUnreal ? "在“我的素材”里找 UE 素材" : "在“我的素材”里找 Unity 素材包";

    public string ImportButtonToolTip => IsUnreal
        ? "按原来的文件夹名复制到项目的 Content，替换下来的旧文件留在项目的 Saved 里；不满意可以还原"
        : "交给 Unity 导入，会被覆盖的文件先备份；不满意可以还原";

    /// <summary>
    /// Engine-dependent texts are computed on read and no attribute ties them to Package or
    /// Project, so each change of either comes through here.
    /// </summary>
    private void NotifyEngine()
    {
        OnPropertyChanged(nameof(Engine));
        OnPropertyChanged(nameof(IsUnreal));
        OnPropertyChanged(nameof(IsUnityEngine));
        OnPropertyChanged(nameof(NoProjectsText));
        OnPropertyChanged(nameof(PackageSearchPlaceholder));
        OnPropertyChanged(nameof(ImportButtonToolTip));
        OnPropertyChanged(nameof(CheckList));
        OnPropertyChanged(nameof(PackageStepText));
        OnPropertyChanged(nameof(GuideSteps));
    }

    /// <summary>
    /// Search is offered only when there are more projects than the current limit, e.g. 7 projects
    /// beside a free package, or 13 with a fixed package.
    /// </summary>
    public bool ShowProjectSearch => _allProjects.Count > MaxProjects;
    public bool HasProjectOptionsHint => ProjectOptionsHint.Length > 0;

    /// <summary>
    /// Picking a package on the Choose page removes an old problem bar; in other stages the bar
    /// stays.
    /// </summary>
    partial void OnPackageChanged(PackageChoice? value)
    {
        if (value != null && Stage == ImportCheckStage.Choose)
        {
            ImportProblem = null;
        }

        NotifyEngine();
    }

    /// <summary>
    /// Keeps the IsSelected flag on exactly one choice object so the list highlights only the
    /// current package.
    /// </summary>
    partial void OnPackageChanged(PackageChoice? oldValue, PackageChoice? newValue)
    {
        if (oldValue != null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue != null)
        {
            newValue.IsSelected = true;
        }
    }

    /// <summary>
    /// The limit changes between 6 and 12, so the visible projects and the search box are
    /// recomputed.
    /// </summary>
    partial void OnIsPackageFixedChanged(bool value)
    {
        FilterProjects();
        OnPropertyChanged(nameof(ShowProjectSearch));
    }

    /// <summary>
    /// Starts a pass on every change; debounce and cancellation happen inside FilterPackagesAsync.
    /// </summary>
    partial void OnPackageQueryChanged(string value) => _ = FilterPackagesAsync();

    partial void OnProjectChanged(ProjectChoice? oldValue, ProjectChoice? newValue)
    {
        if (oldValue != null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue != null)
        {
            newValue.IsSelected = true;
        }

        NotifyEngine();
    }

    /// <summary>
    /// Project filtering runs at once, with no debounce; the lists are small and filtered on the UI
    /// thread.
    /// </summary>
    partial void OnProjectQueryChanged(string value) => FilterProjects();

    /// <summary>
    /// A null parameter is ignored, so clicking empty space never clears the selection.
    /// </summary>
    [RelayCommand]
    private void ChoosePackage(PackageChoice? choice)
    {
        if (choice != null)
        {
            Package = choice;
        }
    }

    [RelayCommand]
    private Task PickPackageFileAsync()
    {
        // UE takes archives, Unity takes .unitypackage files, one file in either case.
        var paths = IsUnreal
            ? _dialogs.PickFiles("选择 UE 素材压缩包", "压缩包|*.zip;*.rar;*.7z", false)
            : _dialogs.PickFiles("选择要导入的素材包", "Unity 素材包|*.unitypackage", false);

        // A cancelled dialog returns an empty list and nothing changes.
        return paths.Count == 0 ? Task.CompletedTask : UsePickedAsync(paths[0]);
    }

    /// <summary>
    /// Reuses the library entry with the same path, ignoring case, so the existing item is
    /// highlighted. For an outside path, a new choice is put in front of the full list and the
    /// query is cleared so the user can see it.
    /// </summary>
    private async Task UsePickedAsync(string path)
    {
        var known = _allPackages.FirstOrDefault(p =>
            string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
        Package = known ?? PackageChoice.FromFile(path);

        if (known == null)
        {
            // 选到素材库外的文件时，把它放进选项里，否则左边的「已选择」会指向一个选项列表里没有的条目。
            var packages = new List<PackageChoice>(1 + _allPackages.Count) { Package! };
            packages.AddRange(_allPackages);
            _allPackages = packages;
            PackageQuery = "";
            await FilterPackagesAsync();
        }
    }

    /// <summary>
    /// Folder picking is used for UE folders; the chosen folder becomes the package path as it is.
    /// </summary>
    [RelayCommand]
    private Task PickPackageFolderAsync()
    {
        var paths = _dialogs.PickFolders("选择 UE 素材文件夹（里面有 Content 或 .uasset）");
        return paths.Count == 0 ? Task.CompletedTask : UsePickedAsync(paths[0]);
    }

    /// <summary>
    /// Cancels a check, unfixes the package and returns to Choose. Packages are loaded only when
    /// the list is still empty.
    /// </summary>
    [RelayCommand]
    private async Task ChangePackageAsync()
    {
        _checkCts?.Cancel();
        Package = null;
        IsPackageFixed = false;
        Stage = ImportCheckStage.Choose;
        ResetImportState();
        if (_allPackages.Count == 0)
        {
            await LoadPackagesAsync();
        }
    }

    [RelayCommand]
    private void GoToLibrary() => _navigation.Navigate(typeof(Views.Pages.AssetLibraryPage));

    [RelayCommand]
    private void ChooseProject(ProjectChoice? choice)
    {
        if (choice != null)
        {
            Project = choice;
        }
    }

    /// <summary>
    /// Keeps the package and returns to Choose without a project; the cancel makes sure no late
    /// result shows up for the old pair.
    /// </summary>
    [RelayCommand]
    private void ChangeProject()
    {
        _checkCts?.Cancel();
        Project = null;
        Stage = ImportCheckStage.Choose;
        ResetImportState();
    }

    [RelayCommand]
    private void GoToProjects() => _navigation.Navigate(typeof(Views.Pages.ProjectsPage));

    /// <summary>
    /// With a fixed package only the project is cleared; with a handed-over project only the
    /// package is cleared; otherwise both stay, so the user can change either or check again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackToChoose))]
    private void BackToChoose()
    {
        _checkCts?.Cancel();
        if (IsPackageFixed)
        {
            Project = null;
        }
        else if (_cameWithProject)
        {
            // 这里只把素材包清掉，项目保留着接着测下一个素材，不必重新点一遍选项目。
            Package = null;
        }

        Stage = ImportCheckStage.Choose;
        ResetImportState();
    }

    /// <summary>
    /// Shared by both back commands, so neither can leave the page while a backup, copy or restore
    /// is running.
    /// </summary>
    private bool CanBackToChoose() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanBackToChoose))]
    private void BackToList()
    {
        // Uses navigation history first; only when there is none does it open the page the user
        // came from.
        if (_navigation.GoBack())
        {
            return;
        }

        _navigation.NavigateWithHierarchy(FromMaterialRepair
            ? typeof(Views.Pages.MaterialRepairPage)
            : typeof(Views.Pages.ListCheckPage));
    }

    /// <summary>
    /// Matches the three cases of BackToChoose, so the tooltip states what will be kept.
    /// </summary>
    public string BackToChooseToolTip
    {
        get
        {
            if (!IsPackageFixed && _cameWithProject)
            {
                return "回到选择页：项目不变，换一个素材包接着测";
            }

            return IsPackageFixed ? "回到选择页：素材包不变，换一个项目接着测" : "回到选择页，重新选素材包或项目";
        }
    }

    /// <summary>
    /// Also requires Stage to be other than Checking, so a second start cannot run while a check is
    /// in progress.
    /// </summary>
    private bool CanStartCheck() => Package != null && Project != null && !IsChecking;

    /// <summary>
    /// Fire and forget; RunCheckAsync turns the expected errors into the Failed stage itself.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartCheck))]
    private void StartCheck() => _ = RunCheckAsync();

    /// <summary>
    /// No CanExecute: RunCheckAsync returns at once unless both choices are set.
    /// </summary>
    [RelayCommand]
    private void Recheck() => _ = RunCheckAsync();

    private bool CanStopCheck() => IsChecking;

    [RelayCommand(CanExecute = nameof(CanStopCheck))]
    private void StopCheck() => _checkCts?.Cancel();

    /// <summary>
    /// Needs both choices. Cancels any earlier check and gives this one its own token. Missing
    /// paths go straight to Failed without entering Checking. The project revision is read before
    /// the check so it describes the state the report was made from. Results of a cancelled check
    /// are dropped.
    /// </summary>
    private async Task RunCheckAsync()
    {
        if (Package is not { } package || Project is not { } choice)
        {
            return;
        }

        _checkCts?.Cancel();
        var cts = new CancellationTokenSource();
        _checkCts = cts;

        // The package may be a file (.unitypackage or archive) or a folder (UE), so both kinds of
        // existence count.
        if (!File.Exists(package.Path) && !Directory.Exists(package.Path))
        {
            Fail("找不到这个素材包了", $"“{package.Path}”不存在：可能被移动、改名或删掉了。找到它以后在“我的素材”里重新添加，或者在这里直接选文件。");
            return;
        }

        if (!Directory.Exists(choice.Project.Path))
        {
            Fail("找不到这个项目的文件夹", $"“{choice.Project.Path}”不存在：项目可能被移动、改名或删除，也可能放在没插上的移动硬盘里。");
            return;
        }

        // Clears the previous import state so Restore cannot act on an old import once a new check
        // starts.
        ResetImportState();
        Stage = ImportCheckStage.Checking;
        ProgressIndeterminate = true;
        ProgressValue = 0;
        ProgressText = "正在读项目设置";
        // Progress<T> created on the UI thread posts callbacks there. A null fraction means
        // indeterminate; a fraction of 0.4 shows as 40.
        var progress = new Progress<ImportCheckProgress>(p =>
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }

            ProgressText = p.Stage;
            ProgressIndeterminate = p.Fraction == null;
            ProgressValue = (p.Fraction ?? 0) * 100;
        });

        try
        {
            var previewRevision = await ProjectWorkReservation.RevisionAsync(choice.Project.Path);
            // The project's engine chooses the checker. The UE checker receives the whole project,
            // the Unity checker only its path.
            IImportCheckReport report = choice.Project.Engine == "unreal"
                ? await UeImportChecker.RunAsync(package.Path, choice.Project, progress, cts.Token)
                : await UnityImportChecker.RunAsync(package.Path, choice.Project.Path, progress, cts.Token);
            // A check that completes after being cancelled must not replace what a newer check or
            // the user is now seeing.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            _projectPreviewRevision = previewRevision;
            ShowReport(report);
        }
        catch (OperationCanceledException)
        {
            // Returns to Choose only if no newer check has taken over and the page is still
            // checking, so cancelling an old run never interrupts a new one.
            if (ReferenceEquals(_checkCts, cts) && IsChecking)
            {
                Stage = ImportCheckStage.Choose;
            }
        }
        catch (ImportCheckException e)
        {
            // The checker's message is shown as it is, under a fixed title.
            Fail("这个素材包读不出来", e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here and leave the method.
            Fail("读文件时出了问题", $"{e.Message}。素材包或项目文件可能正被别的程序占用，关掉后再试。");
        }
    }

    /// <summary>
    /// Failed keeps the choosers visible, so the user can change either choice and start again.
    /// </summary>
    private void Fail(string title, string message)
    {
        FailedTitle = title;
        FailedMessage = message;
        Stage = ImportCheckStage.Failed;
    }

    /// <summary>
    /// Shows a finished report: builds the guide, splits findings, writes the verdict and counts,
    /// then moves to Done and records usage. Example: 0 problems and 2 warnings gives kind "warn"
    /// and the title "可以导入，有 2 处要注意".
    /// </summary>
    private void ShowReport(IImportCheckReport report)
    {
        Report = report;
        // A render-pipeline finding at Warning or above is passed to the guide view model.
        var needsUfs = report.Findings.Any(f => f.Key == "render-pipeline" && f.Level >= FindingLevel.Warning);
        // A guide is built only when the report found files it can describe; otherwise the guide
        // link stays hidden.
        Guide = report.Guide.FileCount > 0 ? new PackageGuideViewModel(report.Guide, needsUfs) : null;
        Issues.Clear();
        Passed.Clear();
        foreach (var finding in report.Findings)
        {
            (finding.Level == FindingLevel.Ok ? Passed : Issues).Add(new FindingViewModel(finding));
        }
        // Passed was refilled without an automatic change event.
        OnPropertyChanged(nameof(HasPassed));

        var problems = report.ProblemCount;
        var warnings = report.WarningCount;
        // Problems outrank warnings; with neither, the verdict is "ok".
        VerdictKind = problems > 0 ? "error" : warnings > 0 ? "warn" : "ok";
        VerdictTitle = problems > 0 ? $"导入前先处理 {problems} 个问题" : warnings > 0 ? $"可以导入，有 {warnings} 处要注意" : "可以放心导入";

        // Everything in the package is already in the project with identical content. The title
        // changes to "已经导入过了" only when there are no problems or warnings; otherwise the earlier
        // title stays.
        if (NothingToWrite(report))
        {
            if (problems == 0 && warnings == 0)
            {
                VerdictKind = "ok";
                VerdictTitle = "已经导入过了";
            }

            VerdictSummary = $"素材里的 {report.IdenticalCount:N0} 个文件项目里都有，内容也一样，不用再导入。";
        }
        else
        {
            // Example: 120 new, 3 replaced, 10 identical gives "会新增 120 个文件，替换 3 个，10 个已经有了"
            // followed by the total size written. With no new files the replace part takes the
            // longer wording.
            var parts = new List<string>();
            if (report.NewFileCount > 0)
            {
                parts.Add($"会新增 {report.NewFileCount:N0} 个文件");
            }

            if (report.OverwriteCount > 0)
            {
                parts.Add(parts.Count == 0 ? $"会替换 {report.OverwriteCount:N0} 个文件" : $"替换 {report.OverwriteCount:N0} 个");
            }

            if (report.IdenticalCount > 0)
            {
                parts.Add($"{report.IdenticalCount:N0} 个已经有了");
            }

            // All three counts zero reaches this branch, because NothingToWrite requires at least
            // one identical file.
            VerdictSummary = parts.Count == 0
                ? "素材里没有可以导入的文件。"
                : $"{string.Join("，", parts)}，共写入约 {AssetCard.FormatSize(report.BytesToWrite)}。";
        }

        VerdictStats.Clear();
        if (problems > 0)
        {
            VerdictStats.Add(new CleanupStat($"{problems} 个问题", "error"));
        }

        if (warnings > 0)
        {
            VerdictStats.Add(new CleanupStat($"{warnings} 处要注意", "warn"));
        }

        // Info findings are counted for the chip, though they sit in Issues, not Passed.
        var hints = report.Findings.Count(f => f.Level == FindingLevel.Info);
        if (hints > 0)
        {
            VerdictStats.Add(new CleanupStat($"{hints} 条提示", "none"));
        }

        // Added even when zero, so the stats row is never empty.
        VerdictStats.Add(new CleanupStat($"{Passed.Count} 项没问题", "ok"));

        Stage = ImportCheckStage.Done;
        _usage.TrackSelect("import_check");
    }

    #region 导入到项目

    /// <summary>
    /// Stops the watcher and clears every trace of a previous import: problem bar, backup record,
    /// restore and incomplete flags, status, busy flag and note.
    /// </summary>
    private void ResetImportState()
    {
        StopWatching();
        ImportProblem = null;
        Backup = null;
        IsRestored = false;
        IsImportIncomplete = false;
        IsStatusOpen = false;
        IsBusy = false;
        ImportedNote = "";
    }

    /// <summary>
    /// 结果记在状态字段里，提示走全局通知；页内的状态条收起。
    /// 问题（现在不能导入、编辑器打不开）走 ImportProblem 的修复条，不经过这里。
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        // Closed on purpose: the result is shown by AppNotification, while the fields above keep
        // it for the page.
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    /// <summary>
    /// Import is allowed only with a report on screen (Done), something to write, a UE report that
    /// the project can open, and no work running.
    /// </summary>
    private bool CanImport() =>
        IsDone && Report is { } report && !NothingToWrite(report)
        && (report is not UeImportCheckReport ue || !UeImportService.CannotOpen(ue))
        && !IsBusy;

    /// <summary>
    /// True only when nothing is new or replaced and at least one file is identical; a report whose
    /// three counts are all zero gives false.
    /// </summary>
    private static bool NothingToWrite(IImportCheckReport report)
    {
        return report.NewFileCount == 0 && report.OverwriteCount == 0 && report.IdenticalCount > 0;
    }

    /// <summary>
    /// Checks that data may change, then sends UE reports to ImportUnrealAsync. For Unity it
    /// reserves the project against the report's revision, resolves the editor when the project
    /// will be opened, asks about backup, checks again, writes the backup record, and starts the
    /// import. A failed start discards the record; a successful one stores it as Backup and starts
    /// the watcher.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        if (Report is UeImportCheckReport ueReport)
        {
            await ImportUnrealAsync(ueReport);
            return;
        }

        // Beyond its UE branch, this path handles only ImportCheckReport and both choices set;
        // anything else returns without action.
        if (Report is not ImportCheckReport report || Package is not { } package || Project is not { } choice)
        {
            return;
        }

        var project = choice.Project;
        // The using releases the reservation on every exit, including the early returns after
        // cancelled dialogs.
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, _projectPreviewRevision);
        // A null reservation ends the import with no message from this page.
        if (projectWrite == null)
        {
            return;
        }
        ImportProblem = null;
        IsStatusOpen = false;

        // The editor is resolved only when the project will be opened by this page; in the other
        // mode the label stays "Unity".
        var mode = UnityImportService.ModeFor(project);
        var editorLabel = "Unity";
        if (mode == UnityImportMode.OpenProjectAndImport)
        {
            var resolved = await _import.ResolveEditorAsync(project);
            if (!resolved.CanLaunch)
            {
                ImportProblem = resolved.Problem;
                AppNotification.ShowProblem(resolved.Problem);
                return;
            }

            editorLabel = resolved.EditorLabel;
        }

        var plan = UnityImportPlan.From(report);
        // The space check reads the disk, so it runs off the UI thread.
        var space = await Task.Run(() => ImportBackupSpace.ForUnity(plan, report));
        var title = $"导入到“{project.Name}”？";

        bool backUpChanged;
        // AskLarge offers backup, no backup or cancel. AskNoSpace means the backup cannot be made, so
        // only "no backup" can be confirmed. Otherwise changed files are always backed up.
        switch (space.Decision)
        {
            case BackupDecision.AskLarge:
            {
                var picked = await _dialogs.ChooseAsync(title,
                    BuildBackupChoiceText(report, plan, space, mode, editorLabel), "备份并导入", "不备份，直接导入", "取消");
                if (picked == DialogChoice.Cancel)
                {
                    return;
                }

                // Only the first button means backup; the second means import without backup.
                backUpChanged = picked == DialogChoice.Primary;
                break;
            }
            case BackupDecision.AskNoSpace:
                if (!await _dialogs.ConfirmAsync(title,
                    BuildBackupChoiceText(report, plan, space, mode, editorLabel), "不备份，直接导入", "取消"))
                {
                    return;
                }

                // The no-space dialog confirms only the no-backup import.
                backUpChanged = false;
                break;
            default:
                if (!await _dialogs.ConfirmAsync(title,
                    BuildConfirmText(report, plan, mode, editorLabel),
                    plan.ChangedCount > 0 ? "备份并导入" : "导入", "取消"))
                {
                    return;
                }

                // Ordinary case: changed files are backed up; the button says so only when there
                // are changed files.
                backUpChanged = true;
                break;
        }

        // Checked again because the dialog may have been open for a while, and other work or
        // closing may have started in the meantime.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }
        // Called only after every confirmation and the second guard, so cancelled dialogs never
        // reach it.
        projectWrite.Activate();
        IsBusy = true;
        // The backup count is mentioned only when files will really be copied aside.
        BusyText = backUpChanged && plan.ChangedCount > 0 ? $"正在备份 {plan.ChangedCount} 个文件" : "正在准备";

        ImportBackupRecord record;
        try
        {
            // Also called when backUpChanged is false; the record it returns is what Restore and
            // Discard use later.
            record = await Task.Run(() => UnityImportService.Backup(report, project, package.Title, backUpChanged));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Failure here stops before anything is handed to Unity.
            IsBusy = false;
            _usage.TrackRun("import_check", "fail");
            ShowStatus(InfoBarSeverity.Error, "备份没有成功，没有导入",
                $"{ex.Message}。检查一下 {space.DriveName}还有没有空间，再试一次。");
            return;
        }

        // Names the editor being started, or says the package is passed to the open Unity.
        BusyText = mode == UnityImportMode.OpenProjectAndImport ? "正在启动 " + editorLabel : "正在交给 Unity";
        UnityImportStartResult start;
        try
        {
            // 程序正在关闭就不再启动导入，写好的记录也删掉。
            if (ActiveWorkGuard.IsClosing)
            {
                ImportBackupStore.Discard(record);
                return;
            }

            start = await _import.StartAsync(project, package.Path, mode);
        }
        finally
        {
            // Runs on every exit of the try, including the return taken while the app is closing.
            IsBusy = false;
        }

        // The record written above is removed when Unity did not start, so no restore points at an
        // import that never happened.
        if (!start.Started)
        {
            ImportBackupStore.Discard(record);
            ImportProblem = start.Problem;
            AppNotification.ShowProblem(start.Problem);
            _usage.TrackRun("import_check", "fail");
            return;
        }

        // Set only after a successful start; this is what enables Restore.
        Backup = record;

        // Three cases: nothing changed (only new files to remove), changed files backed up, or
        // changed files overwritten without backup.
        var backupText = plan.ChangedCount == 0
            ? "不满意可以还原：这次新增的文件会放进回收站。"
            : backUpChanged ? $"导入前备份了 {plan.ChangedCount} 个会被覆盖的文件，不满意可以还原。" : $"覆盖的 {plan.ChangedCount} 个文件没有备份；不满意可以还原，这次新增的文件会放进回收站。";

        // The wording depends on whether Unity imports by itself after opening, or shows its
        // import window in the already-open editor.
        if (mode == UnityImportMode.OpenProjectAndImport)
        {
            ImportedLabel = "已用 " + start.EditorLabel + " 打开项目";
            ImportedTitle = "Unity 正在导入";
            ImportedSummary = "Unity 打开项目后会直接导入全部内容，大的素材要几分钟。\n" + backupText;
        }
        else
        {
            ImportedLabel = "已交给开着的 Unity";
            ImportedTitle = "到 Unity 里确认导入";
            ImportedSummary = "Unity 弹出了导入窗口，确认要导入的内容后点 Import。\n" + backupText;
        }

        ImportedNote = "等 Unity 的导入进度条走完再关。中途关掉只会导入一部分，可以点「还原到导入前」撤回，再重新导入。";

        // A new import makes any earlier restore or incomplete mark out of date.
        IsRestored = false;
        IsImportIncomplete = false;
        Stage = ImportCheckStage.Imported;
        _usage.TrackRun("import_check", "ok");

        // 跟着导入的进度，走完或 Unity 被关掉时更新结果。
        StartWatching(record, project, mode == UnityImportMode.HandToOpenEditor, backupText);
    }

    /// <summary>
    /// Follows a Unity import by watching for the record's new files. With no new files there is
    /// nothing to watch, so the next-step text is shown at once. Otherwise a fresh token guards
    /// every update, so a stopped watch cannot change the page.
    /// </summary>
    private void StartWatching(ImportBackupRecord record, GameProject project, bool dialogMode, string backupText)
    {
        StopWatching();
        var folder = UnityImportWatch.MainFolder(record);
        if (record.FreshPaths.Count == 0)
        {
            ShowUnityNextStep(folder, backupText);
            return;
        }

        // A new source for each watch; StopWatching above cancelled the previous one.
        var cts = _watchCts = new CancellationTokenSource();
        IsWatching = true;
        WatchText = dialogMode ? "等你在 Unity 的导入窗口里点 Import" : "正在等 Unity 打开项目";

        // Not awaited; all results come back through the callback. dialogMode is true when Unity
        // shows its own import window.
        ImportFollowUp.WatchUnityAsync(record, project, dialogMode, update =>
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }

            switch (update.State)
            {
                // A complete run passes no progress, so the label reads "all written"; otherwise
                // it shows written and total counts.
                case UnityImportWatchState.Done:
                    IsWatching = false;
                    ShowUnityNextStep(folder, backupText, update.Progress.Complete ? null : update.Progress);
                    break;
                // Unity closed before finishing: the import is marked incomplete and the written
                // count decides between "没有导入" and "只导入了一部分".
                case UnityImportWatchState.Closed:
                    IsWatching = false;
                    IsImportIncomplete = true;
                    ImportedLabel = "Unity 关掉了";
                    ImportedTitle = update.Progress.Written == 0 ? "没有导入" : "只导入了一部分";
                    ImportedSummary =
                        $"Unity 关掉时，这次的 {update.Progress.Total:N0} 个新文件写进项目 {update.Progress.Written:N0} 个。{(dialogMode ? "在导入窗口里没勾选、或者点了 Cancel 的不会导入。" : "")}\n可以点「还原到导入前」撤回，再重新导入。";
                    ImportedNote = "";
                    break;
                // Any other state only updates the waiting text.
                default:
                    WatchText = ImportFollowUp.ProgressText(update, dialogMode);
                    break;
            }
        }, cts.Token);
    }

    /// <summary>
    /// Safe to call with no watch running; it also clears the flag that IsImportRunningFor reads.
    /// </summary>
    private void StopWatching()
    {
        _watchCts?.Cancel();
        _watchCts = null;
        IsWatching = false;
    }

    /// <summary>
    /// Writes the final Unity texts. picked, when given, holds a partial count; the folder and demo
    /// scene are mentioned only when known.
    /// </summary>
    private void ShowUnityNextStep(string? folder, string backupText, UnityImportProgress? picked = null)
    {
        ImportedLabel = picked is { } p ? $"导入了 {p.Written:N0} / {p.Total:N0} 个新文件" : "文件都写进项目了";
        ImportedTitle = "导入好了，到 Unity 里看看";
        var where = folder == null ? "在 Unity 的 Project 窗口里就能看到。" : $"在 Unity 的 Project 窗口里打开 {folder} 就能看到。";
        var demo = Guide?.Guide.StartScene is { } scene ? $"演示场景是“{scene.Name}”，双击打开看效果。" : "";
        ImportedSummary = $"{where}{demo}\n{backupText}";
        ImportedNote = "Unity 右下角的进度条走完（压缩贴图、编译脚本）就能用了。";
    }

    /// <summary>
    /// Cancels only the UE copy; Unity imports never set _importCts.
    /// </summary>
    [RelayCommand]
    private void StopImport() => _importCts?.Cancel();

    #region 打开导入到的项目

    private bool CanOpenProject() => !IsOpeningProject;

    /// <summary>
    /// Opens the chosen project in its editor. A problem from the follow-up goes to the shared
    /// problem bar; any other outcome becomes a status message. The flag blocks double clicks until
    /// the attempt ends.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenProject))]
    private async Task OpenProjectAsync()
    {
        if (Project is not { } choice)
        {
            return;
        }

        IsOpeningProject = true;
        ImportProblem = null;
        try
        {
            var outcome = await ImportFollowUp.OpenProjectAsync(_launcher, choice.Project);
            if (outcome.Problem is { } problem)
            {
                IsStatusOpen = false;
                ImportProblem = problem;
                AppNotification.ShowProblem(problem);
                return;
            }

            ShowStatus(outcome.Severity, outcome.Title, outcome.Message);
        }
        finally
        {
            IsOpeningProject = false;
        }
    }

    #endregion

    /// <summary>
    /// Any mode other than OpenProjectAndImport is described as handing the package to an editor
    /// that is already open.
    /// </summary>
    private static string UnityLead(UnityImportMode mode, string editorLabel) => mode != UnityImportMode.OpenProjectAndImport
        ? "Unity 正开着这个项目：会把素材包交给它，弹出 Unity 自己的导入窗口，在那里确认要导入的内容。"
        : "会用 " + editorLabel + " 打开这个项目，打开后直接导入素材包里的全部内容（不弹 Unity 的导入窗口）。";

    private static string ChangedLine(UnityImportPlan plan) => $"• {plan.ChangedCount} 个文件和项目里的不一样（素材更新了，或者你在项目里改过），导入会覆盖它们";

    /// <summary>
    /// Replaced files beyond the changed ones are counted as project settings files. Example: 5
    /// replaced, 3 changed gives a line for 2; 0 or fewer gives no line.
    /// </summary>
    private static string? SettingsLine(UnityImportPlan plan)
    {
        var others = plan.ReplacedCount - plan.ChangedCount;
        return others > 0 ? $"• 素材包带着 {others} 个项目设置文件（ProjectSettings），会换掉项目里的，先备份" : null;
    }

    /// <summary>
    /// Text for the ordinary confirm dialog: lead line, then either the changed-files and backup
    /// bullets or a no-overwrite bullet, then the shared bullets.
    /// </summary>
    private static string BuildConfirmText(ImportCheckReport report, UnityImportPlan plan, UnityImportMode mode, string editorLabel)
    {
        var parts = new List<string>();
        if (plan.ChangedCount > 0)
        {
            parts.Add(ChangedLine(plan));
            parts.Add($"• 先备份这 {plan.ChangedCount} 个文件（{AssetCard.FormatSize(plan.ChangedBytes)}），不满意可以还原");
        }
        else
        {
            parts.Add("• 项目里已有的文件不会被覆盖；不满意可以还原，这次新增的文件会放进回收站");
        }

        return UnityLead(mode, editorLabel) + "\n\n" + string.Join("\n", parts.Concat(CommonBullets(report, plan, mode)));
    }

    /// <summary>
    /// Text for the backup choice dialog: the changed-files line, a size line that depends on
    /// whether the backup fits, the shared bullets, then a closing paragraph about importing
    /// without backup.
    /// </summary>
    private static string BuildBackupChoiceText(ImportCheckReport report, UnityImportPlan plan,
        BackupSpaceCheck space, UnityImportMode mode, string editorLabel)
    {
        var size = AssetCard.FormatSize(plan.ChangedBytes);
        // Free space is empty when unknown, and the size line then leaves out the remaining space.
        var free = space.FreeBytes is { } v ? AssetCard.FormatSize(v) : "";
        var parts = new List<string> { ChangedLine(plan) };
        string tail;
        if (space.Decision == BackupDecision.AskNoSpace)
        {
            parts.Add($"• 备份它们要 {size}，{space.DriveName}只剩 {free}，放不下（还要给导入和系统留出空间）");
            tail = $"可以不备份直接导入：这次新增的文件照样能一键移除，只是被覆盖的文件回不到原来的样子。想先备份的话，先给 {space.DriveName}腾出空间（例如用“清理缓存”）再来。";
        }
        else
        {
            parts.Add(free.Length > 0 ? $"• 备份它们要 {size}，放在 {space.DriveName}（还剩 {free}）" : $"• 备份它们要 {size}，放在 {space.DriveName}");
            tail = "不备份也能导入：这次新增的文件照样能一键移除，只是被覆盖的文件回不到原来的样子。";
        }

        return UnityLead(mode, editorLabel) + "\n\n" + string.Join("\n", parts.Concat(CommonBullets(report, plan, mode))) + "\n\n" + tail;
    }

    /// <summary>
    /// Bullets shared by both dialogs: a settings-file line, unresolved problems, and advice to use
    /// Unity's window when some files should be skipped.
    /// </summary>
    private static IEnumerable<string> CommonBullets(ImportCheckReport report, UnityImportPlan plan, UnityImportMode mode)
    {
        var parts = new List<string>();
        if (SettingsLine(plan) is { } settings)
        {
            parts.Add(settings);
        }

        if (report.ProblemCount > 0)
        {
            parts.Add($"• 体检还有 {report.ProblemCount} 个问题没处理，导入后可能报错或显示不对");
        }

        // The advice appears only when Unity will import everything without a window, since in the
        // window mode the user can already untick files.
        if (report.Findings.Any(f =>
                (f.Key is "project-settings" or "guid-collision" or "guid-conflict" or "tmp-duplicate" or "navmesh" or "newtonsoft")
                && f.Level >= FindingLevel.Warning)
            && mode == UnityImportMode.OpenProjectAndImport)
        {
            parts.Add("• 体检建议有些文件不要导入。想挑着导入，先在 Unity 里打开项目，再回来点“导入到项目”，会弹出 Unity 的导入窗口");
        }

        return parts;
    }

    #region 导入到 UE 项目

    /// <summary>
    /// UE import. Reserves the project, checks that importing is allowed both before and after the
    /// confirm dialog, writes the import record, then copies. The record is stored as Backup
    /// whatever the copy result, so a partial copy can still be restored.
    /// </summary>
    private async Task ImportUnrealAsync(UeImportCheckReport report)
    {
        if (Package is not { } package || Project is not { } choice)
        {
            return;
        }

        var project = choice.Project;
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, _projectPreviewRevision);
        if (projectWrite == null)
        {
            return;
        }
        ImportProblem = null;
        IsStatusOpen = false;

        // The block reason is shown as a warning status and nothing is written.
        var blocked = UeImportService.BlockReason(report, project);
        if (blocked != null)
        {
            ShowStatus(InfoBarSeverity.Warning, "现在不能导入", blocked);
            return;
        }

        // Names containing a dot are left out. Example: roots "Forest" and "readme.txt" give
        // "Content/Forest"; two folders give plain "Content".
        var roots = report.Source.RootNames.Where(r => !r.Contains('.')).ToList();
        var where = roots.Count == 1 ? "Content/" + roots[0] : "Content";

        // The copy count is new plus replaced files; identical files are not copied.
        var parts = new List<string>
        {
            $"• 放到 {where}",
            $"• 复制 {report.NewFileCount + report.OverwriteCount} 个资源文件（{AssetCard.FormatSize(report.BytesToWrite)}），说明和广告文件不复制",
        };
        // Replaced files are moved into the project's Saved folder, and the bullets warn that
        // deleting Saved loses them.
        if (report.OverwriteCount > 0)
        {
            parts.Add($"• {report.OverwriteCount} 个文件和项目里的不一样（素材更新了，或者你在项目里改过），导入会替换它们");
            parts.Add("• 旧文件挪到项目的 Saved\\BraroLio 里留着（不多占空间），可以还原");
            parts.Add("• 整个删掉 Saved 文件夹会把这些旧文件一起删掉，就换不回来了");
        }
        else
        {
            parts.Add("• 项目里已有的文件不会被替换；不满意可以还原，这次新增的文件会放进回收站");
        }

        if (report.ProblemCount > 0)
        {
            parts.Add($"• 体检还有 {report.ProblemCount} 个问题没处理");
        }

        // Any in-use reason counts as the editor being open; it changes only the wording, not
        // whether the import runs.
        var editorOpen = ProjectUsageChecker.FindInUseReason(project) != null;
        var tail = editorOpen
            ? "UE 编辑器开着也可以，新文件会自己出现在内容浏览器里。"
            : "下次打开项目时 UE 会编译着色器，第一次要等一会儿。";
        var explain = "会直接把素材复制到项目的 Content 文件夹。";
        if (!await _dialogs.ConfirmAsync($"导入到“{project.Name}”？", explain + "\n\n" + string.Join("\n", parts) + "\n\n" + tail, report.OverwriteCount > 0 ? "备份并导入" : "导入", "取消"))
        {
            return;
        }

        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        // Asked again because the situation may have changed while the dialog was open.
        var nowBlocked = UeImportService.BlockReason(report, project);
        if (nowBlocked != null)
        {
            ShowStatus(InfoBarSeverity.Warning, "现在不能导入", nowBlocked);
            return;
        }

        // Disposed in the outer finally; _importCts is cleared before that on every path so
        // StopImport never reaches a disposed source.
        var cts = new CancellationTokenSource();

        try
        {
            _importCts = cts;
            projectWrite.Activate();
            IsBusy = true;
            BusyText = "正在准备";

            ImportBackupRecord record;
            try
            {
                // The record is written before any file is copied.
                record = await Task.Run(() => UeImportService.Backup(report, project, package.Title, cts.Token));
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Cancelled before copying started: nothing was written to the project, so the
                // page simply stays on the report.
                _importCts = null;
                IsBusy = false;
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _importCts = null;
                IsBusy = false;
                _usage.TrackRun("import_check", "fail");
                ShowStatus(InfoBarSeverity.Error, "没能写下导入记录，没有导入",
                    $"{ex.Message}。检查一下 {ImportBackupSpace.RecordDriveName}还有没有空间，再试一次。");
                return;
            }

            // 记录写好了才开始复制：复制到一半停下，也能按这份记录还原。
            IsCopying = true;
            // Total bytes from the report, used to turn progress fractions into sizes.
            var total = report.BytesToWrite;
            BusyText = "正在复制";
            // Example: total 200 MB and fraction 0.25 shows about 50 MB of 200 MB, in whatever
            // units FormatSize chooses.
            var progress = new Progress<double>(f => BusyText = $"正在复制 {AssetCard.FormatSize((long)(total * f))} / {AssetCard.FormatSize(total)}");
            UeImportResult result;
            try
            {
                result = await Task.Run(() => UeImportService.Copy(report, record, progress, cts.Token));
            }
            finally
            {
                // Reset whether the copy succeeded, was cancelled or threw.
                IsCopying = false;
                IsBusy = false;
                _importCts = null;
            }

            // Stored even after a cancelled or failed copy, so what was copied can be restored.
            Backup = record;
            IsRestored = false;
            IsImportIncomplete = !result.Succeeded;
            ImportedNote = "";
            var copied = $"{result.Copied} 个文件（{AssetCard.FormatSize(result.CopiedBytes)}）";

            // Three outcomes: success, cancelled, or stopped by an error whose text is shown.
            if (result.Succeeded)
            {
                ImportedLabel = "已复制到项目";
                ImportedTitle = "导入好了";
                ImportedSummary = $"放到了 {where}，共 {copied}。{(editorOpen ? "新文件会自己出现在 UE 的内容浏览器里。" : "下次打开项目时 UE 会编译着色器，要等一会儿。")}\n{(record.BackedUpFiles.Count > 0 ? $"替换下来的 {record.BackedUpFiles.Count} 个旧文件留在项目的 Saved\\BraroLio 里，不满意可以还原；整个删掉 Saved 会把它们一起删掉。" : "不满意可以还原。")}";
            }
            else if (result.Cancelled)
            {
                ImportedLabel = "停在了一半";
                ImportedTitle = "只导入了一部分";
                ImportedSummary = $"停下前复制了 {copied}。可以还原，撤回这些文件；也可以再导入一次补齐。";
            }
            else
            {
                ImportedLabel = "复制时出了问题";
                ImportedTitle = "没有全部复制完";
                ImportedSummary = $"复制了 {copied} 后出错：{result.Error}。可以还原，撤回已经复制的；也可以处理好以后再导入一次补齐。";
            }

            // The next-step note is written only after success; the other outcomes keep the note
            // empty.
            if (result.Succeeded)
            {
                var scene = Guide?.Guide.StartScene is { } demo ? $"，双击演示关卡“{demo.Name}”看效果" : "";
                ImportedNote = editorOpen
                    ? $"下一步：切到 UE 编辑器，在内容浏览器里打开 {where}{scene}。"
                    : $"下一步：点「用 UE 打开项目」，在内容浏览器里打开 {where}{scene}。";
            }

            Stage = ImportCheckStage.Imported;
            // Usage is recorded as ok, cancel or fail to match the three outcomes.
            _usage.TrackRun("import_check", result.Succeeded ? "ok" : result.Cancelled ? "cancel" : "fail");
        }
        finally
        {
            cts.Dispose();
        }
    }

    #endregion

    #endregion

    #region 撤回 / 外部操作

    /// <summary>
    /// Restore needs an import result on screen, a backup record, no earlier successful restore and
    /// no work running.
    /// </summary>
    private bool CanRestore() => IsImported && Backup != null && !IsRestored && !IsBusy;

    /// <summary>
    /// Checks that data may change, then leaves the dialogs, recycle bin and file work to
    /// ImportRestoreFlow, which reports its progress through BusyText and IsBusy. A null outcome
    /// ends with no change. Success stops the watcher and marks the project as restored; failure
    /// becomes a status message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        if (Backup is not { } record || Project is not { } choice)
        {
            return;
        }

        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        var outcome = await ImportRestoreFlow.RunAsync(
            record, choice.Project, _dialogs, _recycleBin,
            text => BusyText = text, busy => IsBusy = busy);

        if (outcome is not { } result)
        {
            return;
        }

        if (result.Succeeded)
        {
            _usage.TrackRun("import_check.restore", "ok");
            // The watcher must stop so a late Unity update cannot overwrite the restored texts.
            StopWatching();
            IsImportIncomplete = false;
            IsRestored = true;
            ImportedLabel = "已还原到导入前";
            ImportedTitle = "项目回到了导入前的样子";
            ImportedSummary = result.Summary;
            ImportedNote = "";
            IsStatusOpen = false;
        }
        else
        {
            _usage.TrackRun("import_check.restore", "fail");
            ShowStatus(result.Severity, result.Title, result.Summary);
        }
    }

    /// <summary>
    /// Shows the chosen package's path through the dialog service; with no package nothing happens.
    /// </summary>
    [RelayCommand]
    private void RevealPackage()
    {
        if (Package != null)
        {
            _dialogs.Reveal(Package.Path);
        }
    }

    #endregion
}
