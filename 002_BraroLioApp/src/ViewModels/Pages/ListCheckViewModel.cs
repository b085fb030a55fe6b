/*
 * Drives a page that loads one saved list of library assets, checks each asset against the list's
 * linked project one at a time, and imports the ticked ones together with a way to roll them back.
 * A single Stage value (Loading, Unavailable, Checking, Paused, Done, Importing, Imported) feeds
 * every Is/Show flag and most command availability, and changing it also locks or unlocks the
 * items. Prepare records the list, OnNavigatedToAsync loads it through LoadAsync and then starts
 * RunAsync, which stores a report on each item and refreshes overlaps and the verdict as it goes.
 * ImportAsync holds a project write reservation tied to the revision the reports were made
 * against, then branches to a Unity path (optional package merge, backup, hand-off, watching) or
 * an Unreal path (backup record, then per-item copy). RestoreAsync rolls back using the backup
 * record either path leaves in Backup.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;
using INavigationAware = Wpf.Ui.Abstractions.Controls.INavigationAware;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 「我的素材」里选了清单进来的体检页：把清单里的素材一个个体检，
/// 不符合导入要求的不让导入，其他的可以一起导入。
/// </summary>
public sealed partial class ListCheckViewModel : ObservableObject, INavigationAware
{
    private readonly ProjectStore _projects;
    private readonly AssetLibraryStore _library;
    private readonly INavigationService _navigation;
    private readonly ImportCheckViewModel _importCheck;
    private readonly IDialogService _dialogs;
    private readonly IRecycleBin _recycleBin;
    private readonly UnityImportService _import;
    private readonly FeatureUsageTracker _usage;
    /// <summary>
    /// Kept so ProjectLauncher and AssetLibraryViewModel can be resolved at the moment they are
    /// needed, not at construction.
    /// </summary>
    private readonly IServiceProvider _services;

    /// <summary>
    /// Set by Prepare and kept after loading, so ShowCreditsAsync can reread the same list later.
    /// Only ResetAfterDataChange and the next Prepare change it.
    /// </summary>
    private string? _pendingListId;
    /// <summary>
    /// Set by Prepare and consumed once by OnNavigatedToAsync. Coming back from a report page
    /// therefore keeps the finished results instead of reloading the list.
    /// </summary>
    private bool _needsReload;
    /// <summary>
    /// True between OnNavigatedToAsync and OnNavigatedFromAsync. Prepare uses it to start loading
    /// at once when the page is already showing, and the auto-start after loading checks it again.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Source for the current check run. RunAsync compares its own source against this field in its
    /// finally block, so only the latest run decides the final stage.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ListCheckViewModel(
        ProjectStore projects,
        AssetLibraryStore library,
        INavigationService navigation,
        ImportCheckViewModel importCheck,
        IDialogService dialogs,
        IRecycleBin recycleBin,
        UnityImportService import,
        IServiceProvider services,
        FeatureUsageTracker usage)
    {
        _services = services;
        _dialogs = dialogs;
        _recycleBin = recycleBin;
        _import = import;
        _usage = usage;
        _projects = projects;
        _library = library;
        _navigation = navigation;
        _importCheck = importCheck;
    }

    /// <summary>被体检的素材，保持清单里的顺序。</summary>
    public ObservableCollection<ListCheckItem> Items { get; } = new();

    /// <summary>清单里彼此会撞车的素材。</summary>
    public ObservableCollection<FindingViewModel> Overlaps { get; } = new();

    /// <summary>
    /// Every Is/Show property and five commands read this value, which is why the attributes list
    /// them all. OnStageChanged also sets IsLocked on the items.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsLoading), nameof(IsUnavailable), nameof(IsChecking), nameof(IsPaused),
        nameof(IsDone), nameof(ShowContent), nameof(ShowVerdict),
        nameof(IsImporting), nameof(IsImported), nameof(ShowProgress), nameof(ShowRecheck))]
    [NotifyCanExecuteChangedFor(
        nameof(StopCheckCommand), nameof(ResumeCheckCommand), nameof(RecheckCommand),
        nameof(ImportCommand), nameof(RestoreCommand))]
    private ListCheckStage _stage = ListCheckStage.Loading;

    public bool IsLoading => Stage == ListCheckStage.Loading;
    public bool IsUnavailable => Stage == ListCheckStage.Unavailable;
    public bool IsChecking => Stage == ListCheckStage.Checking;
    public bool IsPaused => Stage == ListCheckStage.Paused;
    public bool IsDone => Stage == ListCheckStage.Done;
    public bool IsImporting => Stage == ListCheckStage.Importing;
    public bool IsImported => Stage == ListCheckStage.Imported;

    /// <summary>
    /// False only in Loading and Unavailable.
    /// </summary>
    public bool ShowContent => Stage is ListCheckStage.Checking or ListCheckStage.Paused or ListCheckStage.Done
        or ListCheckStage.Importing or ListCheckStage.Imported;

    /// <summary>
    /// A bar is shown only while work is running: checking or importing.
    /// </summary>
    public bool ShowProgress => Stage is ListCheckStage.Checking or ListCheckStage.Importing;

    /// <summary>
    /// Recheck is offered in the same stages that CanRecheck allows.
    /// </summary>
    public bool ShowRecheck => Stage is ListCheckStage.Paused or ListCheckStage.Done or ListCheckStage.Imported;

    public bool ShowVerdict => Stage is ListCheckStage.Paused or ListCheckStage.Done;

    /// <summary>
    /// Both project texts fall back to an empty string while no project is loaded. OnProjectChanged
    /// raises them when Project changes.
    /// </summary>
    public string ProjectBadge => Project is { } project ? ProjectItemViewModel.BadgeFor(project) : "";

    public string ProjectEngine => Project is { } project ? ProjectItemViewModel.ChipTextFor(project) : "";

    /// <summary>
    /// Filled only through Unavailable. ProblemGoesToProjects is set to true only for the missing
    /// project folder case.
    /// </summary>
    [ObservableProperty] private EditorProblem? _problem;
    [ObservableProperty] private bool _problemGoesToProjects;
    [ObservableProperty] private string _listName = "";
    /// <summary>
    /// Also raises ProjectBadge and ProjectEngine through OnProjectChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenProjectText))]
    private GameProject? _project;
    [ObservableProperty] private bool _hasOverlaps;

    [ObservableProperty]
    private string _progressTitle = "";

    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressHeading = "正在体检整个清单";

    /// <summary>
    /// RunAsync puts this hint back on every run, because StartImporting replaces ProgressHint with
    /// import-specific text.
    /// </summary>
    private const string CheckingHint = "一个个按顺序检查，停下以后已经检查完的结果会留着。";
    [ObservableProperty] private string _progressHint = "一个个按顺序检查，停下以后已经检查完的结果会留着。";
    /// <summary>
    /// Set to true only on the Unity import path, during the backup and hand-off phases.
    /// </summary>
    [ObservableProperty] private bool _isProgressIndeterminate;
    /// <summary>
    /// This is the project write revision the current reports were made against. RunAsync resets
    /// reports when it no longer matches, and ImportAsync passes it to
    /// ProjectWorkReservation.TryHoldAsync.
    /// </summary>
    private long _projectPreviewRevision;
    /// <summary>
    /// Set by StartImporting. It is cleared before the Unity hand-off and on every import exit.
    /// CanStop needs it to be non-null to offer stopping during an import.
    /// </summary>
    private CancellationTokenSource? _importCts;

    /// <summary>
    /// Set by UpdateVerdict to "error", "warn" or "ok".
    /// </summary>
    [ObservableProperty] private string _verdictKind = "ok";
    [ObservableProperty] private string _verdictTitle = "";
    [ObservableProperty] private string _verdictSummary = "";

    /// <summary>结论下面列出的几个数字。</summary>
    public ObservableCollection<CleanupStat> VerdictStats { get; } = new();

    /// <summary>
    /// Record of the most recent import. RestoreAsync needs it, and it is also kept after a partial
    /// Unreal import so that import can be rolled back.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    private ImportBackupRecord? _backup;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowRestore))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    private bool _isRestored;

    /// <summary>
    /// Toggled through the callback that ImportRestoreFlow receives. It disables Restore and
    /// Recheck while a restore runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand), nameof(RecheckCommand))]
    private bool _isRestoring;

    [ObservableProperty] private string _restoreBusyText = "";

    [ObservableProperty] private string _importedLabel = "";
    [ObservableProperty] private string _importedTitle = "";
    [ObservableProperty] private string _importedSummary = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImportedNote))]
    private string _importedNote = "";

    /// <summary>
    /// Set when Unity closed before writing every new file, or when an Unreal copy stopped part
    /// way.
    /// </summary>
    [ObservableProperty] private bool _isImportIncomplete;
    [ObservableProperty] private bool _isWatching;
    [ObservableProperty] private string _watchText = "";
    /// <summary>
    /// Cancelling it makes the Unity watch callback ignore any further updates.
    /// </summary>
    private CancellationTokenSource? _watchCts;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectCommand))]
    private bool _isOpeningProject;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImportProblem))]
    private EditorProblem? _importProblem;

    /// <summary>
    /// ShowStatus keeps this inline bar closed and sends the message through AppNotification
    /// instead; several paths also reset it before new work.
    /// </summary>
    [ObservableProperty] private bool _isStatusOpen;
    [ObservableProperty] private string _statusTitle = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity = InfoBarSeverity.Informational;

    /// <summary>停在哪个素材那儿，再导航回来时滚过去。</summary>
    public ListCheckItem? LastOpened { get; private set; }

    /// <summary>回到这一页时把停在的那个素材滚进可见区，只在回来那一刻用一次。</summary>
    public event Action<ListCheckItem>? ScrollToItemRequested;

    /// <summary>
    /// 素材库或项目变了以后调用：这里缓存的清单和体检结果都不再可信，全部清掉。
    /// </summary>
    public void ResetAfterDataChange()
    {
        // Cancelling both sources makes a running check or import stop at its next token check.
        // Nulling _cts means the running RunAsync sees a different source in its finally block and
        // leaves the stage alone.
        _cts?.Cancel();
        _cts = null;
        _importCts?.Cancel();
        _importCts = null;
        // With no pending list and no reload flag, the next navigation does nothing, so the page
        // stays in Loading until Prepare is called again.
        _pendingListId = null;
        _needsReload = false;
        LastOpened = null;
        foreach (var item in Items)
        {
            // Unsubscribe before clearing, so dropped items can no longer trigger overlap and
            // verdict updates.
            item.CheckedChanged -= OnItemCheckedChanged;
        }
        Items.Clear();
        Overlaps.Clear();
        HasOverlaps = false;
        Problem = null;
        ClearImportResult();
        ListName = "";
        Project = null;
        Stage = ListCheckStage.Loading;
    }

    /// <summary>从「我的素材」点了清单的体检按钮：记下这次要查的清单，再回到这一页读它。</summary>
    public void Prepare(string listId)
    {
        // Stops work for the previous list before the new list id is recorded. Nulling _cts also
        // keeps the old run's finally block from touching the stage.
        _cts?.Cancel();
        _cts = null;
        _importCts?.Cancel();
        _pendingListId = listId;
        _needsReload = true;
        if (_isActive)
        {
            // Navigation will not fire again for a page that is already showing, so loading is
            // started directly and not awaited.
            _ = OnNavigatedToAsync();
        }
    }

    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        // 清掉以前合成的临时导入包，删不掉就等下次。
        _ = Task.Run(() =>
        {
            try { UnityPackageMerger.Cleanup(DateTime.Now); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });

        // Both values are copied before any await so the branch below works on one consistent
        // snapshot.
        var needsReload = _needsReload;
        var listId = _pendingListId;
        if (needsReload && listId is not null)
        {
            // A freshly loaded list has new item objects, so the old scroll target would never
            // match.
            LastOpened = null;
            // Cleared before the load is awaited, so a second navigation during loading takes the
            // else branch instead of starting another load.
            _needsReload = false;
            await LoadAsync(listId);

            // 读完清单，页面还开着就直接开始体检。
            if (Stage is ListCheckStage.Paused && _isActive)
            {
                // LoadAsync ends in Paused only on success and in Unavailable on every failure, so
                // Paused means there is something to check. The run is not awaited.
                _ = RunAsync();
            }
        }
        else if (LastOpened is { } returned && Items.Contains(returned))
        {
            // Fires when coming back from the report page opened by OpenReport. The Contains check
            // keeps an item from an older list from being scrolled to.
            ScrollToItemRequested?.Invoke(returned);
        }
    }

    public Task OnNavigatedFromAsync()
    {
        // Only the check run is cancelled here. An import in progress and the Unity watcher keep
        // running while the page is away.
        _isActive = false;
        _cts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every load failure goes through here, so the page switches to the Unavailable stage with one
    /// explanation.
    /// </summary>
    private void Unavailable(EditorProblem problem, bool toProjects = false)
    {
        Problem = problem;
        ProblemGoesToProjects = toProjects;
        Stage = ListCheckStage.Unavailable;
    }

    private async Task LoadAsync(string listId)
    {
        // Everything shown for the previous list is cleared first, so a failure below never leaves
        // stale items on screen.
        Stage = ListCheckStage.Loading;

        foreach (var item in Items)
        {
            item.CheckedChanged -= OnItemCheckedChanged;
        }
        Items.Clear();
        Overlaps.Clear();
        HasOverlaps = false;
        Problem = null;
        ClearImportResult();
        ListName = "";
        Project = null;

        List<AssetList> lists;
        IReadOnlyList<GameProject> projects;
        List<LibraryEntry> entries;
        AssetList? list;
        GameProject? project;
        try
        {
            // Lists, projects and library entries are each loaded off the UI thread. Any exception
            // in this block becomes the generic "could not read" problem.
            lists = await Task.Run(() => _library.LoadListsAsync());
            list = lists.FirstOrDefault(l => l.Id == listId);
            projects = await Task.Run(() => _projects.GetAllAsync());
            var projectId = list?.ProjectId;
            // Null both when the list has no linked project and when the linked id matches no
            // current project.
            project = projectId is null ? null : projects.FirstOrDefault(p => p.Id == projectId);
            // The library entries are filtered to the list's card ids. A card id that no longer
            // exists in the library is dropped without a message, and an empty list skips the
            // library load entirely.
            entries = list is null || list.CardIds.Count == 0
                ? []
                : (await Task.Run(() => _library.LoadAsync()))
                    .Where(e => list.CardIds.Contains(e.Card.Id)).ToList();
        }
        catch (Exception e)
        {
            Unavailable(new EditorProblem(
                "没能读出这个清单",
                "读取“我的素材”时出了问题：" + e.Message,
                ["回到“我的素材”再点一次「整个清单导入前体检」"]));
            return;
        }

        // These checks run in a fixed order and the first one that fails decides the message: list
        // gone, no matching project, no entries, then project folder missing.
        if (list is null)
        {
            Unavailable(new EditorProblem(
                "这个清单不在了",
                "它可能已经被删掉了。",
                ["回到“我的素材”", "在筛选行的「清单」里重新选一个"]));
            return;
        }
        ListName = list.Name;

        if (project is null)
        {
            Unavailable(new EditorProblem(
                $"“{list.Name}”还没关联项目",
                "整个清单一起体检，要先知道导入到哪个项目。",
                ["回到“我的素材”，打开这个清单", "在清单上面那一条点「关联项目」，选一个项目", "再点「整个清单导入前体检」"]));
            return;
        }
        Project = project;

        if (entries.Count == 0)
        {
            Unavailable(new EditorProblem(
                $"“{list.Name}”里还没有素材",
                "清单里没有素材，没有可以体检的。",
                ["回到“我的素材”", "把素材卡片拖到右边的清单上，或者在详情里点「加到清单」"]));
            return;
        }

        // A project whose folder is gone cannot be checked against, so the problem points the user
        // to the projects page.
        if (!Directory.Exists(project.Path))
        {
            Unavailable(new EditorProblem(
                "找不到这个项目的文件夹",
                $"“{project.Path}”不存在：项目可能被移动、改名或删除，也可能放在没插上的移动硬盘里。",
                ["去「我的项目」，选中这个项目", "按那里的提示找回项目文件夹"]), toProjects: true);
            return;
        }

        // 先在后台查一遍哪些素材的原始文件已经不见了，交给每个 ListCheckItem 判断。
        var alreadyMissing = await Task.Run(() => entries
            .Where(e =>
            {
                var source = AssetRelocation.SourceOf(e.Card, e.Extras);
                return !File.Exists(source) && !Directory.Exists(source);
            })
            .Select(e => e.Card.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));

        // False sorts before true, so importable items come first, then by title in the current
        // culture ignoring case. For example, "b", a blocked "A" and "c" end up as "b", "c", "A".
        // Overlap and copy order later follow this order.
        foreach (var item in entries.Select(e => ListCheckItem.Create(e, project, alreadyMissing.Contains(e.Card.Id)))
                     .OrderBy(i => i.IsBlocked)
                     .ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // Ticking or unticking an item reruns the overlap search and the verdict through
            // OnItemCheckedChanged.
            item.CheckedChanged += OnItemCheckedChanged;
            Items.Add(item);
        }
        UpdateVerdict();
        // The list starts in Paused rather than Done because nothing has been checked yet.
        // OnNavigatedToAsync treats Paused as the signal to start checking.
        Stage = ListCheckStage.Paused;
    }

    /// <summary>
    /// During an import, stopping is allowed only while _importCts is set. It is cleared before the
    /// Unity hand-off, and from then on the import cannot be stopped.
    /// </summary>
    private bool CanStop() => IsChecking || (IsImporting && _importCts is not null);

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void StopCheck()
    {
        // One Stop command serves both phases. The current stage decides which source is
        // cancelled.
        if (IsImporting)
        {
            _importCts?.Cancel();
        }
        else
        {
            _cts?.Cancel();
        }
    }

    /// <summary>
    /// Resuming only makes sense when the run was paused with items still waiting.
    /// </summary>
    private bool CanResume() => IsPaused && Items.Any(i => i.State == ListCheckState.Waiting);

    [RelayCommand(CanExecute = nameof(CanResume))]
    private void ResumeCheck() => _ = RunAsync();

    /// <summary>
    /// Blocked while a restore runs, because a recheck would clear the import result the restore is
    /// working on.
    /// </summary>
    private bool CanRecheck() => (IsPaused || IsDone || IsImported) && !IsRestoring;

    [RelayCommand(CanExecute = nameof(CanRecheck))]
    private void Recheck()
    {
        // Drops the previous import's state first, then resets every non-blocked item. Blocked
        // items keep their state and are never checked.
        ClearImportResult();
        foreach (var item in Items.Where(i => !i.IsBlocked))
        {
            item.Reset();
        }
        Overlaps.Clear();
        HasOverlaps = false;
        // The verdict is refreshed before the run starts so the old counts do not linger while the
        // first item is being checked.
        UpdateVerdict();
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        // Nothing can be checked without a project, so the call does nothing.
        if (Project is not { } project)
        {
            return;
        }

        // Cancels any earlier run and installs a new source. The earlier run's finally block then
        // sees a mismatch and leaves the stage to this one.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var token = cts.Token;

        // The heading and hint are reset because a previous import may have replaced them.
        ProgressHeading = "正在体检整个清单";
        ProgressHint = CheckingHint;
        IsProgressIndeterminate = false;
        Stage = ListCheckStage.Checking;

        // A snapshot taken at the start. Blocked items are left out, and total is the size of this
        // snapshot.
        var checkable = Items.Where(i => !i.IsBlocked).ToList();
        var total = checkable.Count;

        try
        {
            var projectWrite = await ProjectWorkReservation.RevisionAsync(project.Path);
            token.ThrowIfCancellationRequested();

            // If the project was written since the stored reports were made (the revision
            // differs), or the revision is negative, every existing report is reset and checked
            // again. The new revision is then stored for OpenReport and ImportAsync.
            if (_projectPreviewRevision != projectWrite || projectWrite < 0)
            {
                foreach (var item in checkable.Where(i => i.Report is not null))
                {
                    item.Reset();
                }
                _projectPreviewRevision = projectWrite;
            }

            // Picks the first waiting item each pass and stops when none is waiting, so items
            // reset during the run are picked up again.
            while (checkable.FirstOrDefault(i => i.State == ListCheckState.Waiting) is { } item)
            {
                token.ThrowIfCancellationRequested();

                // Items finished in earlier runs also count as done, so a resumed run continues
                // the numbering. For example, with total 4 and 2 done, the title reads "第 3 / 4 个"
                // and the bar is at 50.
                var done = checkable.Count(i => i.State != ListCheckState.Waiting);
                ProgressTitle = $"第 {done + 1} / {total} 个：{item.Title}";
                ProgressText = "正在读项目设置";
                ProgressValue = total == 0 ? 0 : done * 100.0 / total;
                item.StartChecking();

                // Progress callbacks are dropped once the run is cancelled or the item has left
                // the Checking state, so a late report cannot overwrite newer text. A null
                // Fraction counts as 0. For example, done 1, fraction 0.5 and total 4 give 37.5.
                var progress = new Progress<ImportCheckProgress>(p =>
                {
                    if (token.IsCancellationRequested || item.State != ListCheckState.Checking)
                    {
                        return;
                    }
                    ProgressText = p.Stage;
                    item.ProgressText = p.Stage;
                    ProgressValue = (done + (p.Fraction ?? 0)) * 100.0 / total;
                });

                // A missing source is recorded as a failed item instead of letting the checker
                // throw.
                if (!File.Exists(item.Path) && !Directory.Exists(item.Path))
                {
                    item.SetFailed("找不到这个素材包了", $"“{item.Path}”不存在：可能被移动、改名或删掉了。");
                }
                else
                {
                    try
                    {
                        // Engine "unreal" selects the UE checker, which gets the whole project.
                        // Any other engine value uses the Unity checker with only the project
                        // path.
                        IImportCheckReport report = project.Engine == "unreal"
                            ? await UeImportChecker.RunAsync(item.Path, project, progress, token)
                            : await UnityImportChecker.RunAsync(item.Path, project.Path, progress, token);
                        // Checked again after the await so a report that finished after Stop is
                        // not stored.
                        token.ThrowIfCancellationRequested();
                        item.SetReport(report);
                    }
                    catch (ImportCheckException e)
                    {
                        item.SetFailed("这个素材包读不出来", e.Message);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        item.SetFailed("读文件时出了问题", e.Message + "。素材包或项目文件可能正被别的程序占用，关掉后再试。");
                    }

                    // Refreshed after each item that was actually read, so the overlap list and
                    // counts grow as the run goes.
                    UpdateOverlaps();
                    UpdateVerdict();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 停在这里，已经检查完的结果都留着。
        }
        finally
        {
            // An item caught mid-check is reset so a later run checks it again. A copy of the list
            // is taken before resetting.
            foreach (var item in Items.Where(i => i.State == ListCheckState.Checking).ToList())
            {
                item.Reset();
            }

            // Only the run that still owns _cts sets the final stage. Runs replaced by a newer
            // RunAsync, Prepare or ResetAfterDataChange skip this.
            if (_cts == cts)
            {
                // Paused while any item is still waiting, otherwise Done. Usage is tracked only
                // when every item has finished checking.
                Stage = Items.Any(i => i.State == ListCheckState.Waiting)
                    ? ListCheckStage.Paused
                    : ListCheckStage.Done;
                UpdateVerdict();

                if (Stage == ListCheckStage.Done)
                {
                    _usage.TrackSelect("import_list");
                }
            }
        }
    }

    /// <summary>所有体检完的素材里的同路径组。</summary>
    private void UpdateOverlaps()
    {
        // Only ticked items that have a report take part, so unticking an item removes its
        // overlaps.
        var chosen = Items.Where(i => i.Report is not null && i.IsChecked).ToList();
        var overlaps = ImportOverlaps.Find(chosen.Select(i => i.Writes).ToList());

        Overlaps.Clear();
        foreach (var overlap in overlaps)
        {
            // First and Second are indexes into chosen, so chosen must be built in the same order
            // as the Writes list passed to Find. Second is the later item in Items, which the
            // message says will overwrite the earlier one.
            var first = chosen[overlap.First];
            var second = chosen[overlap.Second];
            Overlaps.Add(new FindingViewModel(new ImportFinding(
                "list-overlap",
                FindingLevel.Problem,
                $"“{first.Title}”和“{second.Title}”会互相覆盖",
                $"有 {overlap.Count:N0} 个文件两个素材里都有，内容不一样。按列表里的先后导入，后面的“{second.Title}”会盖掉前面的。",
                ["想好要留哪一个素材里的版本", "不要的那个不勾，这一次先不导入"],
                null,
                null,
                overlap.Samples,
                overlap.Count)));
        }
        HasOverlaps = Overlaps.Count > 0;
    }

    private void UpdateVerdict()
    {
        // Warn items are counted both as importable and as needing attention. Items still being
        // checked count as waiting.
        var ok = Items.Count(i => i.State is ListCheckState.Ok or ListCheckState.Warn);
        var problem = Items.Count(i => i.State is ListCheckState.Problem or ListCheckState.Failed);
        var imported = Items.Count(i => i.State == ListCheckState.Imported);
        var blocked = Items.Count(i => i.State == ListCheckState.Blocked);
        var waiting = Items.Count(i => i.State is ListCheckState.Waiting or ListCheckState.Checking);
        var warn = Items.Count(i => i.State == ListCheckState.Warn);

        var kinds = new List<string>();
        if (ok > 0) kinds.Add($"{ok} 个可以导入");
        if (problem > 0) kinds.Add($"{problem} 个有问题");
        if (imported > 0) kinds.Add($"{imported} 个已导入过");
        if (blocked > 0) kinds.Add($"{blocked} 个不能导入");

        // All items waiting gives the not-started title, and only imported items with none waiting
        // gives the all-imported title. Anything else joins the counts, for example ok 3, problem
        // 1 and blocked 1 give "3 个可以导入 · 1 个有问题 · 1 个不能导入".
        VerdictTitle = waiting == Items.Count
            ? "还没开始体检"
            : ok == 0 && problem == 0 && blocked == 0 && imported > 0 && waiting == 0
                ? "都已经导入过了"
                : string.Join(" · ", kinds);

        // Any problem makes the verdict "error". Warnings, overlaps, blocked or waiting items make
        // it "warn". HasOverlaps is read here, so callers run UpdateOverlaps first.
        VerdictKind = problem > 0 ? "error"
            : warn > 0 || HasOverlaps || blocked > 0 || waiting > 0 ? "warn"
            : "ok";

        VerdictStats.Clear();
        if (waiting > 0) VerdictStats.Add(new CleanupStat($"{waiting} 个还没体检", "none"));
        if (warn > 0) VerdictStats.Add(new CleanupStat($"{warn} 个有地方要注意", "warn"));
        if (Overlaps.Count > 0) VerdictStats.Add(new CleanupStat($"{Overlaps.Count} 对素材会互相覆盖", "warn"));
        var nonCommercial = Items.Count(i => i.IsNonCommercial);
        if (nonCommercial > 0)
        {
            VerdictStats.Add(new CleanupStat($"{nonCommercial} 个不能商用", "warn"));
        }

        // The totals cover only ticked items that have a report. For example, two reports with 10
        // and 5 new files and 3 overwrites give "新增 15 个文件，替换 3 个". With only overwrites, the text
        // reads "替换 3 个文件".
        var checkedReports = Items
            .Where(i => i.IsChecked && i.Report is not null)
            .Select(i => i.Report!)
            .ToList();
        var totalNew = checkedReports.Sum(r => r.NewFileCount);
        var totalOver = checkedReports.Sum(r => r.OverwriteCount);
        var totalBytes = checkedReports.Sum(r => r.BytesToWrite);

        var bullets = new List<string>();
        if (checkedReports.Count > 0)
        {
            var bits = new List<string>();
            if (totalNew > 0) bits.Add($"新增 {totalNew:N0} 个文件");
            if (totalOver > 0) bits.Add(bits.Count == 0 ? $"替换 {totalOver:N0} 个文件" : $"替换 {totalOver:N0} 个");
            if (bits.Count > 0)
            {
                bullets.Add($"勾选的 {checkedReports.Count} 个一共会{string.Join("，", bits)}，写入约 {AssetCard.FormatSize(totalBytes)}。");
            }
        }
        else if (Items.Any(i => i.CanImport))
        {
            bullets.Add("勾选要导入的素材，再点「导入勾选的」。");
        }

        if (problem > 0)
        {
            bullets.Add("有问题的点开看怎么处理。");
        }

        // The resume hint is left out while a run is active.
        if (waiting > 0 && Stage != ListCheckStage.Checking)
        {
            bullets.Add("还有没体检的，点「继续体检」接着做。");
        }

        // Each bullet already ends with its own full stop, so they are joined with no separator.
        VerdictSummary = string.Join("", bullets);
        // CheckedCount and ImportButtonText are computed properties, so they are raised here.
        // ImportCommand is re-evaluated because CanImport reads CheckedCount.
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(ImportButtonText));
        ImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Overlaps are updated first because UpdateVerdict reads HasOverlaps and the overlap count.
    /// </summary>
    private void OnItemCheckedChanged(ListCheckItem item)
    {
        UpdateOverlaps();
        UpdateVerdict();
    }

    [RelayCommand]
    private static void ToggleItem(ListCheckItem? item)
    {
        // Items that cannot expand are ignored.
        if (item is not null && item.CanExpand)
        {
            item.IsExpanded = !item.IsExpanded;
        }
    }

    [RelayCommand]
    private void OpenReport(ListCheckItem? item)
    {
        // Needs both a report and a project; an item not yet checked opens nothing.
        if (item?.Report is not { } report || Project is not { } project)
        {
            return;
        }

        // 这一次停在哪个素材那儿，回来时要滚回来。
        if (LastOpened is not null)
        {
            LastOpened.IsLastOpened = false;
        }
        LastOpened = item;
        item.IsLastOpened = true;
        // Passes along the revision the report was made against, together with the list name.
        _importCheck.PrepareReport(item.Path, item.Title, project.Id, report, ListName, _projectPreviewRevision);
        _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
    }

    [RelayCommand]
    private async Task ShowCreditsAsync()
    {
        // Uses the stored list id rather than Items, so the credits reread the list and library
        // and include every card in the list, blocked ones too, in library order.
        if (_pendingListId is not { } listId)
        {
            return;
        }

        List<CreditsEntry> credits;
        try
        {
            var lists = await Task.Run(() => _library.LoadListsAsync());
            var ids = lists.FirstOrDefault(l => l.Id == listId)?.CardIds ?? [];
            var entries = await Task.Run(() => _library.LoadAsync());
            credits = entries
                .Where(e => ids.Contains(e.Card.Id))
                .Select(e => new CreditsEntry(
                    e.Card.Id,
                    AssetItemViewModel.DisplayTitle(e.Card),
                    AssetLicenses.Effective(e.Extras),
                    e.Extras.LicenseAuthor,
                    e.Extras.LicenseSource))
                .ToList();
        }
        catch (Exception e)
        {
            ShowStatus(InfoBarSeverity.Error, "没能读出清单里的素材", e.Message);
            return;
        }

        // 「调出素材」由素材库那一侧做（它要对话框归还之后再导航），这里只来回传一个素材 ID。
        var cardId = await _dialogs.ShowCreditsAsync(new CreditsViewModel(ListName, credits, _dialogs));
        // The dialog returns a card id when the user asked to show an asset. The library view
        // model gets the selection request before the navigation.
        if (cardId is not null)
        {
            _services.GetRequiredService<AssetLibraryViewModel>().RequestSelect(cardId);
            _navigation.Navigate(typeof(AssetLibraryPage));
        }
    }

    [RelayCommand]
    private void GoToLibrary() => _navigation.Navigate(typeof(AssetLibraryPage));

    [RelayCommand]
    private void GoToProjects() => _navigation.Navigate(typeof(ProjectsPage));

    // ---------- 导入 ----------

    public bool HasImportedNote => ImportedNote.Length > 0;

    public string OpenProjectText => Project is { } project
        ? $"用 {ImportFollowUp.EditorName(project)} 打开项目"
        : "打开项目";

    public bool CanShowRestore => Backup is not null && !IsRestored;

    public bool HasImportProblem => ImportProblem is not null;

    /// <summary>
    /// Ticked items that cannot be imported do not count, so they never reach ImportAsync.
    /// </summary>
    public int CheckedCount => Items.Count(i => i.IsChecked && i.CanImport);

    public string ImportButtonText => CheckedCount == 0
        ? "导入勾选的"
        : $"导入勾选的 {CheckedCount} 个";

    partial void OnStageChanged(ListCheckStage value)
    {
        // IsLocked is set on every item while importing or after an import, and cleared in every
        // other stage.
        var locked = value is ListCheckStage.Importing or ListCheckStage.Imported;
        foreach (var item in Items)
        {
            item.IsLocked = locked;
        }
    }

    partial void OnProjectChanged(GameProject? value)
    {
        OnPropertyChanged(nameof(ProjectBadge));
        OnPropertyChanged(nameof(ProjectEngine));
    }

    partial void OnBackupChanged(ImportBackupRecord? value)
    {
        OnPropertyChanged(nameof(CanShowRestore));
    }

    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        // The values are stored, but the inline bar is kept closed and the message is shown
        // through AppNotification.
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    /// <summary>
    /// 重新体检（或清单体检又重开）时清掉上一次导入的现场：停掉监看、忘掉这次的备份记录、
    /// 收起导入页上的提醒。
    /// </summary>
    private void ClearImportResult()
    {
        // The watcher is stopped first so its callbacks cannot rewrite the Imported fields after
        // they are cleared.
        StopWatching();
        Backup = null;
        IsRestored = false;
        IsImportIncomplete = false;
        ImportedLabel = "";
        ImportedTitle = "";
        ImportedSummary = "";
        ImportedNote = "";
        ImportProblem = null;
        IsStatusOpen = false;
        foreach (var item in Items)
        {
            item.ImportedMark = "";
        }
    }

    /// <summary>备份文件夹和还原时写回的记录用：导一个就是素材名，一起导入就是「清单名里的 N 个素材」。</summary>
    private string BatchTitle(IReadOnlyList<ListCheckItem> chosen) =>
        chosen.Count == 1 ? chosen[0].Title : $"清单“{ListName}”里的 {chosen.Count} 个素材";

    private string? OverlapLine() => Overlaps.Count > 0
        ? $"• 有 {Overlaps.Count} 对素材会写同一个文件，按列表里的先后，后导入的会盖掉先导入的"
        : null;

    /// <summary>
    /// Counts only items in the Problem state among the chosen ones.
    /// </summary>
    private static string? ProblemLine(IReadOnlyList<ListCheckItem> chosen)
    {
        var problem = chosen.Count(i => i.State == ListCheckState.Problem);
        return problem > 0 ? $"• 有 {problem} 个素材体检还有问题没处理，导入后可能报错或显示不对" : null;
    }

    /// <summary>
    /// Paused is allowed too, so the ticked items already checked can be imported before the whole
    /// list is done.
    /// </summary>
    private bool CanImport() => (IsDone || IsPaused) && CheckedCount > 0;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        if (Project is not { } project)
        {
            return;
        }

        // Kept in Items order, which is the order used for merging Unity packages and copying
        // Unreal files.
        var chosen = Items.Where(i => i.IsChecked && i.CanImport).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        // The reservation is tied to the revision the reports were made against. A null result
        // ends the import here, and the outer finally disposes whatever was held on every path.
        var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, _projectPreviewRevision);
        try
        {
            if (projectWrite is null)
            {
                return;
            }

            ImportProblem = null;
            IsStatusOpen = false;
            // Done or Paused. The import paths put this stage back when they stop early.
            var before = Stage;
            try
            {
                if (project.Engine == "unreal")
                {
                    await ImportUnrealAsync(project, chosen, before, projectWrite);
                }
                else
                {
                    await ImportUnityAsync(project, chosen, before, projectWrite);
                }
            }
            finally
            {
                // If an import step leaves the stage at Importing, for example by throwing, the
                // earlier stage is put back here.
                _importCts = null;
                if (IsImporting)
                {
                    Stage = before;
                }
            }
        }
        finally
        {
            projectWrite?.Dispose();
        }
    }

    private void StartImporting(string title, bool indeterminate, CancellationTokenSource cts, string hint)
    {
        // The source is stored before Stage changes, because changing Stage re-evaluates
        // StopCheckCommand and CanStop reads _importCts.
        _importCts = cts;
        ProgressHeading = "正在导入";
        ProgressTitle = title;
        ProgressText = "";
        ProgressValue = 0;
        IsProgressIndeterminate = indeterminate;
        ProgressHint = hint;
        Stage = ListCheckStage.Importing;
    }

    private void MarkImported(IEnumerable<ListCheckItem> items, string mark)
    {
        foreach (var item in items)
        {
            item.ImportedMark = mark;
        }
    }

    // ---------- Unity ----------

    private async Task ImportUnityAsync(GameProject project, List<ListCheckItem> chosen, ListCheckStage before, ProjectWorkReservation.Session projectWrite)
    {
        // If any chosen item's report is not a Unity report, the counts differ and the import ends
        // silently.
        var reports = chosen.Select(i => i.Report).OfType<ImportCheckReport>().ToList();
        if (reports.Count != chosen.Count)
        {
            return;
        }

        var mode = UnityImportService.ModeFor(project);
        var editorLabel = "Unity";
        if (mode == UnityImportMode.OpenProjectAndImport)
        {
            // Opening the project needs a resolvable editor. When none can be launched, the
            // problem is shown and nothing is written.
            var typed = await _import.ResolveEditorAsync(project);
            if (!typed.CanLaunch)
            {
                ImportProblem = typed.Problem;
                AppNotification.ShowProblem(typed.Problem!);
                return;
            }
            editorLabel = typed.EditorLabel;
        }

        var packagePaths = reports.Select(r => r.Package.PackagePath).ToList();
        // More than one package is first merged into one temporary package, because the hand-off
        // takes a single package path. A null folder from ChooseFolder stops the import with the
        // warning below.
        var needsMerge = packagePaths.Count > 1;
        var mergeFolder = needsMerge ? UnityPackageMerger.ChooseFolder(project.Path) : null;
        if (needsMerge && mergeFolder is null)
        {
            ShowStatus(InfoBarSeverity.Warning, "路径含中文，暂时无法批量合并导入",
                "批量导入需生成临时包，但当前路径含中文会导致 Unity 无法读取。建议将项目移到纯英文路径，或改为逐个单独导入。");
            return;
        }

        // The merged plan, the backup space check and the merge space check are computed together
        // off the UI thread. The merge check stays null for a single package.
        var (plan, space, mergeSpace) = await Task.Run(() =>
        {
            var value = UnityImportPlan.Merge(reports.Select(UnityImportPlan.From).ToList(), project.Path);
            return (value, ImportBackupSpace.ForUnity(value, reports),
                mergeFolder is null ? null : UnityPackageMerger.CheckSpace(packagePaths, mergeFolder));
        });
        if (mergeSpace is { Fits: false })
        {
            // When the free size is unknown, the message shows an empty string in its place.
            var free = mergeSpace.FreeBytes is { } f ? AssetCard.FormatSize(f) : "";
            ShowStatus(InfoBarSeverity.Warning, "放不下合成的导入包，没有导入",
                $"一起导入要先把这 {chosen.Count} 个素材包合成一个临时导入包，约 {AssetCard.FormatSize(mergeSpace.NeededBytes)}，{mergeSpace.DriveName}只剩 {free}（还要给系统留 1 GB）。" +
                $"先给 {mergeSpace.DriveName}腾出空间，或者少勾几个、分几次导入。");
            return;
        }

        var title = $"把 {chosen.Count} 个素材导入到“{project.Name}”？";
        var lead = mode == UnityImportMode.OpenProjectAndImport
            ? $"会用 {editorLabel} 打开项目，一次导入这 {chosen.Count} 个素材包。"
            : $"Unity 正开着这个项目，会把这 {chosen.Count} 个素材包一次交给它。";
        var how = mode == UnityImportMode.OpenProjectAndImport
            ? "• 直接导入全部内容，不弹 Unity 的导入窗口"
            : "• Unity 只弹一次导入窗口，确认要导入的内容后点「Import」";
        if (mergeSpace is not null)
        {
            // The merge bullet is placed before the bullet about how Unity opens.
            how = $"• 先按列表里的顺序合成一个临时导入包（约 {AssetCard.FormatSize(mergeSpace.NeededBytes)}，放在 {mergeSpace.DriveName}，半天后自动清掉）\n" + how;
        }

        bool backUpChanged;
        // AskLarge offers backup or no backup. AskNoSpace offers only importing without a backup. Any
        // other decision always backs up.
        switch (space.Decision)
        {
            case BackupDecision.AskLarge:
                var choice = await _dialogs.ChooseAsync(
                    title,
                    BuildUnityChoiceText(lead, how, chosen, plan, space),
                    "备份并导入",
                    "不备份，直接导入",
                    "取消");
                if (choice == DialogChoice.Cancel)
                {
                    return;
                }
                // Primary means back up, and the second button means import without a backup.
                backUpChanged = choice == DialogChoice.Primary;
                break;
            case BackupDecision.AskNoSpace:
                if (!await _dialogs.ConfirmAsync(
                        title,
                        BuildUnityChoiceText(lead, how, chosen, plan, space),
                        "不备份，直接导入",
                        "取消"))
                {
                    return;
                }
                backUpChanged = false;
                break;
            default:
                if (!await _dialogs.ConfirmAsync(
                        title,
                        BuildUnityConfirmText(lead, how, chosen, plan),
                        plan.ChangedCount > 0 ? "备份并导入" : "导入",
                        "取消"))
                {
                    return;
                }
                // The default case backs up even when nothing changes; the button then just says
                // "导入".
                backUpChanged = true;
                break;
        }

        // Activate is called only after every dialog and the guard have passed, so cancelling
        // earlier leaves the reservation unactivated.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }
        projectWrite.Activate();

        // Disposed when the method ends. Progress callbacks compare _importCts with this source so
        // they ignore other imports.
        using var cts = new CancellationTokenSource();
        // Used as is for a single package and replaced by the merged package's path below.
        var packagePath = packagePaths[0];

        // 合成临时导入包要一会儿：显示进度，也可以停下。
        if (needsMerge)
        {
            StartImporting("正在合成导入包", false, cts,
                "把勾选的素材包按列表里的顺序合成一个，Unity 才能一次导入。停下不会改动项目。");
            // Only feeds the progress text. Sizes that cannot be read count as 0.
            var totalBytes = packagePaths.Sum(SafeLength);
            var progress = new Progress<double>(fraction =>
            {
                if (Stage != ListCheckStage.Importing || _importCts != cts)
                {
                    return;
                }
                ProgressValue = fraction * 100;
                ProgressText = "已读 " + AssetCard.FormatSize((long)(totalBytes * fraction)) + " / " + AssetCard.FormatSize(totalBytes);
            });
            try
            {
                // The merge runs on the thread pool and returns the path of the merged package
                // that is handed to Unity.
                packagePath = await Task.Run(() => UnityPackageMerger.Merge(packagePaths, mergeFolder!, progress, cts.Token));
            }
            catch (OperationCanceledException)
            {
                _importCts = null;
                Stage = before;
                ShowStatus(InfoBarSeverity.Informational, "停下了，没有导入",
                    "合成导入包时停下了，写了一半的已经删掉，项目没有改动。");
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _importCts = null;
                Stage = before;
                ShowStatus(InfoBarSeverity.Error, "没能合成导入包，没有导入",
                    e.Message + "。检查一下 " + mergeSpace!.DriveName + "还有没有空间、素材包有没有被别的程序占用，再试一次。");
                return;
            }
            ProgressText = "";
            ProgressValue = 0;
            // The backup that follows has no fraction to show, so the bar switches to
            // indeterminate.
            IsProgressIndeterminate = true;
        }
        else
        {
            StartImporting("正在准备", true, cts,
                "先备份会被覆盖的文件，再交给 Unity。备份时停下，项目不会有改动。");
        }

        // The file count is shown only when changed files are actually being backed up.
        ProgressTitle = backUpChanged && plan.ChangedCount > 0
            ? $"正在备份 {plan.ChangedCount} 个会被覆盖的文件"
            : "正在准备";
        var batchTitle = BatchTitle(chosen);
        ImportBackupRecord record;
        try
        {
            // backUpChanged tells the backup whether to copy the files that will be overwritten.
            // Stopping during the backup throws OperationCanceledException and is tracked as a
            // cancel.
            record = await Task.Run(() => UnityImportService.Backup(
                reports, project, batchTitle, ListName, chosen.Select(i => i.Title).ToList(), backUpChanged, cts.Token));
        }
        catch (OperationCanceledException)
        {
            _importCts = null;
            Stage = before;
            _usage.TrackRun("import_list", "cancel");
            ShowStatus(InfoBarSeverity.Informational, "停下了，没有导入", "备份做到一半停下了，已经备份的删掉了，项目没有改动。");
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _importCts = null;
            Stage = before;
            _usage.TrackRun("import_list", "fail");
            ShowStatus(InfoBarSeverity.Error, "备份没有成功，没有导入", e.Message + "。检查一下 " + space.DriveName + "还有没有空间，再试一次。");
            return;
        }

        // 备份刚做完时点了停下或者正在关窗口：撤掉这次的备份，不交给 Unity。
        if (cts.IsCancellationRequested || ActiveWorkGuard.IsClosing)
        {
            ImportBackupStore.Discard(record);
            _importCts = null;
            Stage = before;
            return;
        }

        // 交给 Unity 以后就不能再停下了。
        _importCts = null;
        // Stage does not change at this point, so the Stop command is re-evaluated by hand to pick
        // up the cleared _importCts.
        StopCheckCommand.NotifyCanExecuteChanged();

        ProgressTitle = mode == UnityImportMode.OpenProjectAndImport
            ? "正在启动 " + editorLabel
            : "正在交给 Unity";
        // If Unity cannot be started, the backup record is discarded so no restore is offered for
        // an import that never happened.
        var start = await _import.StartAsync(project, packagePath, mode);
        if (!start.Started)
        {
            ImportBackupStore.Discard(record);
            ImportProblem = start.Problem;
            AppNotification.ShowProblem(start.Problem!);
            Stage = before;
            _usage.TrackRun("import_list", "fail");
            return;
        }

        MarkImported(chosen, "已交给 Unity");
        Backup = record;
        IsRestored = false;
        IsImportIncomplete = false;
        // Three wordings: nothing overwritten, overwritten files backed up, or overwritten without
        // a backup.
        var backupText = plan.ChangedCount == 0
            ? "不满意可以还原：这次新增的文件会放进回收站。"
            : backUpChanged
                ? $"导入前备份了 {plan.ChangedCount} 个会被覆盖的文件，不满意可以还原。"
                : $"覆盖的 {plan.ChangedCount} 个文件没有备份；不满意可以还原，这次新增的文件会放进回收站。";

        var noun = chosen.Count == 1 ? "这个素材" : $"这 {chosen.Count} 个素材";
        if (mode == UnityImportMode.OpenProjectAndImport)
        {
            ImportedLabel = "已用 " + start.EditorLabel + " 打开项目";
            ImportedTitle = "Unity 正在导入";
            ImportedSummary = "Unity 打开项目后会直接导入" + noun + "，大的素材要几分钟。\n" + backupText;
        }
        else
        {
            ImportedLabel = "已交给开着的 Unity";
            ImportedTitle = "到 Unity 里确认导入";
            ImportedSummary = "Unity 弹出了导入窗口（" + noun + "都在里面），确认要导入的内容后点 Import。\n" + backupText;
        }
        ImportedNote = (chosen.Count > 1 ? "这些算一次导入，还原时一起撤回。" : "") +
                       "等 Unity 的导入进度条走完再关；中途关掉只会导入一部分，可以点「还原到导入前」撤回，再重新导入。";
        Stage = ListCheckStage.Imported;
        _usage.TrackRun("import_list", "ok");
        // dialogMode is true when Unity was already open and shows its own import window.
        StartWatching(record, project, mode == UnityImportMode.HandToOpenEditor, backupText, chosen);
    }

    private void StartWatching(ImportBackupRecord record, GameProject project, bool dialogMode, string backupText, IReadOnlyList<ListCheckItem> chosen)
    {
        // Stops any earlier watcher first, so only one watcher updates these fields.
        StopWatching();

        // 一起导入多个素材包时没有一个共同的主目录可以指给人看。
        var folder = chosen.Count == 1 ? UnityImportWatch.MainFolder(record) : null;

        // 素材包里恰好没有会被写进项目的文件（只有元数据或说明）：没有可等的，直接给下一步。
        if (record.FreshPaths.Count == 0)
        {
            ShowUnityNextStep(folder, backupText, null, chosen);
            return;
        }

        // The callback checks this source, so StopWatching or a restore silences the watcher even
        // if updates keep arriving.
        var cts = new CancellationTokenSource();
        _watchCts = cts;
        IsWatching = true;
        WatchText = dialogMode ? "等你在 Unity 的导入窗口里点 Import" : "正在等 Unity 打开项目";

        _ = ImportFollowUp.WatchUnityAsync(record, project, dialogMode, update =>
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // Done shows the next step, passing the progress only when it is incomplete. Closed
            // marks the import as incomplete, and any other state only updates the waiting text.
            switch (update.State)
            {
                case UnityImportWatchState.Done:
                    IsWatching = false;
                    ShowUnityNextStep(folder, backupText, update.Progress.Complete ? null : update.Progress, chosen);
                    break;
                case UnityImportWatchState.Closed:
                    IsWatching = false;
                    IsImportIncomplete = true;
                    ImportedLabel = "Unity 关掉了";
                    // For example, with 120 new files and 0 written, the title says nothing was
                    // imported and the item marks are cleared to an empty string.
                    ImportedTitle = update.Progress.Written == 0 ? "没有导入" : "只导入了一部分";
                    ImportedSummary = $"Unity 关掉时，这次的 {update.Progress.Total:N0} 个新文件写进项目 {update.Progress.Written:N0} 个。" +
                                      (dialogMode ? "在导入窗口里没勾选、或者点了 Cancel 的不会导入。" : "") +
                                      "\n可以点「还原到导入前」撤回，再重新导入。";
                    ImportedNote = "";
                    MarkImported(chosen, update.Progress.Written == 0 ? "" : "导入了一部分");
                    break;
                default:
                    WatchText = ImportFollowUp.ProgressText(update, dialogMode);
                    break;
            }
        }, cts.Token);
    }

    private void StopWatching()
    {
        // Any later update from the watcher is ignored once its source is cancelled.
        _watchCts?.Cancel();
        _watchCts = null;
        IsWatching = false;
    }

    private void ShowUnityNextStep(string? folder, string backupText, UnityImportProgress? picked, IReadOnlyList<ListCheckItem> chosen)
    {
        // A null progress means every new file was written.
        ImportedLabel = picked is { } p ? $"导入了 {p.Written:N0} / {p.Total:N0} 个新文件" : "文件都写进项目了";
        ImportedTitle = "导入好了，到 Unity 里看看";
        var location = folder is not null
            ? "在 Unity 的 Project 窗口里打开 " + folder + " 就能看到。"
            : "在 Unity 的 Project 窗口里就能看到。";
        ImportedSummary = location + "\n" + backupText;
        ImportedNote = (chosen.Count > 1 ? "这些算一次导入，还原时一起撤回。" : "") + "Unity 右下角的进度条走完（压缩贴图、编译脚本）就能用了。";
        MarkImported(chosen, "已导入");
    }

    private bool CanOpenProject() => !IsOpeningProject;

    [RelayCommand(CanExecute = nameof(CanOpenProject))]
    private async Task OpenProjectAsync()
    {
        if (Project is not { } project)
        {
            return;
        }

        // The flag disables the command until the launch attempt finishes, even when it fails.
        IsOpeningProject = true;
        ImportProblem = null;
        try
        {
            // ProjectLauncher is resolved at call time and the third argument is passed as null.
            var outcome = await ImportFollowUp.OpenProjectAsync(_services.GetRequiredService<ProjectLauncher>(), project, null);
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

    /// <summary>读不到大小就按 0 算，只影响进度显示。</summary>
    private static long SafeLength(string file)
    {
        try
        {
            // FileNotFoundException derives from IOException, so a missing file also counts as 0.
            return new FileInfo(file).Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>Unity 的确认框（备份放得下、不用问的时候）：lead 是第一句，how 是这次怎么打开、会不会弹窗。</summary>
    private string BuildUnityConfirmText(string lead, string how, IReadOnlyList<ListCheckItem> chosen, UnityImportPlan plan)
    {
        // For example, with ChangedCount 5 the text lists the overwrite warning and the 5-file
        // backup line. With 0 it says nothing in the project is overwritten.
        var bullets = new List<string> { how };
        if (plan.ChangedCount > 0)
        {
            bullets.Add($"• {plan.ChangedCount} 个文件和项目里的不一样（素材更新了，或者你在项目里改过），导入会覆盖它们");
            bullets.Add($"• 先备份这 {plan.ChangedCount} 个文件（{AssetCard.FormatSize(plan.ChangedBytes)}），不满意可以还原");
        }
        else
        {
            bullets.Add("• 项目里已有的文件不会被覆盖");
        }
        bullets.AddRange(UnityCommonBullets(chosen, plan));
        return lead + "\n\n" + string.Join("\n", bullets);
    }

    /// <summary>
    /// 要不要备份让人来选的确认框：备份放不下时只能不备份导入，放得下但要问一声时两种都给。
    /// </summary>
    private string BuildUnityChoiceText(string lead, string how, IReadOnlyList<ListCheckItem> chosen, UnityImportPlan plan, BackupSpaceCheck space)
    {
        var backupSize = AssetCard.FormatSize(plan.ChangedBytes);
        // An unknown free size becomes an empty string, and the wording below then leaves the
        // remaining space out.
        var free = space.FreeBytes is { } f ? AssetCard.FormatSize(f) : "";

        var bullets = new List<string>
        {
            how,
            $"• {plan.ChangedCount} 个文件和项目里的不一样（素材更新了，或者你在项目里改过），导入会覆盖它们",
        };
        string tail;
        // With no room for a backup, the tail explains that only importing without a backup is
        // possible. Otherwise both choices are described.
        if (space.Decision == BackupDecision.AskNoSpace)
        {
            bullets.Add($"• 备份它们要 {backupSize}，{space.DriveName}只剩 {free}，放不下（还要给导入和系统留出空间）");
            tail = "可以不备份直接导入：这次新增的文件照样能一键移除，只是被覆盖的文件回不到原来的样子。" +
                   "想先备份的话，先给 " + space.DriveName + "腾出空间（例如用“清理缓存”）再来。";
        }
        else
        {
            bullets.Add(free.Length > 0
                ? $"• 备份它们要 {backupSize}，放在 {space.DriveName}（还剩 {free}）"
                : "• 备份它们要 " + backupSize + "，放在 " + space.DriveName);
            tail = "不备份也能导入：这次新增的文件照样能一键移除，只是被覆盖的文件回不到原来的样子。";
        }
        bullets.AddRange(UnityCommonBullets(chosen, plan));
        return lead + "\n\n" + string.Join("\n", bullets) + "\n\n" + tail;
    }

    /// <summary>重复、问题、一起还原——两种确认框共用的结尾。</summary>
    private IEnumerable<string> UnityCommonBullets(IReadOnlyList<ListCheckItem> chosen, UnityImportPlan plan)
    {
        // Replacements that are not counted as changed files are reported as project settings
        // files. For example, ReplacedCount 7 and ChangedCount 5 give 2.
        var replacedInSettings = plan.ReplacedCount - plan.ChangedCount;
        if (replacedInSettings > 0)
        {
            yield return $"• 素材包带着 {replacedInSettings} 个项目设置文件（ProjectSettings），会换掉项目里的，先备份";
        }
        var overlap = OverlapLine();
        if (overlap is not null)
        {
            yield return overlap;
        }
        var problem = ProblemLine(chosen);
        if (problem is not null)
        {
            yield return problem;
        }
        yield return $"• 这 {chosen.Count} 个算一次导入，不满意可以一起还原";
    }

    // ---------- UE ----------

    private async Task ImportUnrealAsync(GameProject project, List<ListCheckItem> chosen, ListCheckStage before, ProjectWorkReservation.Session projectWrite)
    {
        // If any chosen item's report is not a UE report, the import ends silently, the same way
        // as the Unity path.
        var reports = chosen.Select(i => i.Report).OfType<UeImportCheckReport>().ToList();
        if (reports.Count != chosen.Count)
        {
            return;
        }

        // With the editor open, import is refused only when files would be replaced or items
        // overlap; pure additions may go ahead.
        var editorOpen = ProjectUsageChecker.FindInUseReason(project) is not null;
        var overwrites = reports.Sum(r => r.OverwriteCount);
        if (editorOpen && (overwrites > 0 || Overlaps.Count > 0))
        {
            ShowStatus(InfoBarSeverity.Warning, "现在不能导入",
                "UE 编辑器开着这个项目，又有文件要被替换。先在 UE 里保存并关掉项目，再回来导入。");
            return;
        }

        // The file count adds new and overwritten files, and the size covers every byte the
        // reports will write.
        var total = reports.Sum(r => r.BytesToWrite);
        var bullets = new List<string>
        {
            $"• 一共复制 {reports.Sum(r => r.NewFileCount + r.OverwriteCount):N0} 个资源文件（{AssetCard.FormatSize(total)}），说明和广告文件不复制",
        };
        if (overwrites > 0)
        {
            bullets.Add($"• {overwrites:N0} 个文件和项目里的不一样（素材更新了，或者你在项目里改过），导入会替换它们");
            bullets.Add("• 旧文件挪到项目的 Saved\\BraroLio 里留着（不多占空间）");
        }
        else
        {
            bullets.Add("• 项目里已有的文件不会被替换");
        }
        var overlap = OverlapLine();
        if (overlap is not null)
        {
            bullets.Add(overlap);
        }
        var problem = ProblemLine(chosen);
        if (problem is not null)
        {
            bullets.Add(problem);
        }
        bullets.Add($"• 这 {chosen.Count} 个算一次导入，不满意可以一起还原");

        var title = $"把 {chosen.Count} 个素材导入到“{project.Name}”？";
        var lead = $"会按列表顺序把这 {chosen.Count} 个素材直接复制到项目的 Content 文件夹。";
        var openedByHand = editorOpen
            ? "UE 编辑器开着也可以，新文件会自己出现在内容浏览器里。"
            : "下次打开项目时 UE 会编译着色器，第一次要等一会儿。";
        // The confirm button reads "备份并导入" only when something will be replaced.
        if (!await _dialogs.ConfirmAsync(
                title,
                lead + "\n\n" + string.Join("\n", bullets) + "\n\n" + openedByHand,
                overwrites > 0 ? "备份并导入" : "导入",
                "取消"))
        {
            return;
        }

        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }
        // 确认框开着的时候 UE 可能刚打开了项目，复制前再看一次。
        if (!editorOpen && ProjectUsageChecker.FindInUseReason(project) is not null)
        {
            if (overwrites > 0 || Overlaps.Count > 0)
            {
                ShowStatus(InfoBarSeverity.Warning, "现在不能导入", "UE 编辑器刚打开了这个项目。请先关掉项目，再回来导入。");
                return;
            }
        }
        projectWrite.Activate();

        using var cts = new CancellationTokenSource();
        // Unlike the Unity path, progress here is determinate because each report knows its byte
        // count.
        StartImporting("正在准备", false, cts, "按列表里的顺序一个个复制。停下以后，已经导入的可以一起还原。");

        var batchTitle = BatchTitle(chosen);
        ImportBackupRecord record;
        try
        {
            // The backup record is written before any copying. Only a cancellation from this
            // source is treated as a stop.
            record = await Task.Run(() => UeImportService.Backup(
                reports, project, batchTitle, ListName, chosen.Select(i => i.Title).ToList(), cts.Token));
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _importCts = null;
            Stage = before;
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _importCts = null;
            Stage = before;
            ShowStatus(InfoBarSeverity.Error, "没能写下导入记录，没有导入", e.Message + "。检查一下 " + ImportBackupSpace.RecordDriveName + "还有没有空间，再试一次。");
            return;
        }

        // One case-insensitive set is shared by every Copy call in this batch.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var copiedFiles = 0;
        long copiedBytes = 0;
        long done = 0;
        var finished = 0;
        UeImportResult? stopped = null;
        ListCheckItem? stoppedAt = null;
        // Kept at least 1 so the percentage never divides by zero when nothing needs writing.
        var allBytes = Math.Max(total, 1);

        // reports[index] matches chosen[index] because the type filter kept the order and the
        // counts matched.
        for (var index = 0; index < chosen.Count; index++)
        {
            var item = chosen[index];
            var report = reports[index];
            var startAt = done;
            ProgressTitle = $"第 {index + 1} / {chosen.Count} 个：{item.Title}";
            item.ImportedMark = "导入中";

            var progress = new Progress<double>(f =>
            {
                if (Stage != ListCheckStage.Importing)
                {
                    return;
                }
                // For example, startAt 300 MB, a 200 MB report and f 0.5 give 400 MB copied. Out
                // of 1000 MB total, the bar shows 40.
                var copied = startAt + (long)(report.BytesToWrite * f);
                ProgressText = "已复制 " + AssetCard.FormatSize(copied) + " / " + AssetCard.FormatSize(total);
                ProgressValue = copied * 100.0 / allBytes;
            });

            var result = await Task.Run(() => UeImportService.Copy(report, record, progress, cts.Token, written));
            copiedFiles += result.Copied;
            copiedBytes += result.CopiedBytes;

            // The first item that does not succeed ends the loop. Later items are not copied and
            // keep their marks.
            if (!result.Succeeded)
            {
                item.ImportedMark = result.Copied > 0 ? "导入了一部分" : "";
                stopped = result;
                stoppedAt = item;
                break;
            }

            item.ImportedMark = "已导入";
            finished++;
            done += report.BytesToWrite;
        }

        _importCts = null;
        // The record is kept even after a stop or error, so the part already copied can be
        // restored.
        Backup = record;
        IsRestored = false;
        IsImportIncomplete = stopped is not null;
        ImportedNote = "";

        var moved = $"{copiedFiles:N0} 个文件（{AssetCard.FormatSize(copiedBytes)}）";
        if (stopped is null)
        {
            ImportedLabel = "已复制到项目";
            ImportedTitle = $"{chosen.Count} 个素材都导入好了";
            ImportedSummary = "一共复制了 " + moved + "。" +
                              (editorOpen ? "新文件会自己出现在 UE 的内容浏览器里。" : "下次打开项目时 UE 会编译着色器，要等一会儿。") +
                              (record.BackedUpFiles.Count > 0
                                  ? $"\n替换下来的 {record.BackedUpFiles.Count:N0} 个旧文件留在项目的 Saved\\BraroLio 里，不满意可以一起还原；整个删掉 Saved 会把它们一起删掉。"
                                  : "\n这些算一次导入，不满意可以一起还原。");
        }
        else if (stopped.Cancelled)
        {
            ImportedLabel = "停在了一半";
            ImportedTitle = $"导入好了 {finished} 个，停在了“{stoppedAt!.Title}”";
            ImportedSummary = "停下前一共复制了 " + moved + "。可以还原，把已经导入的一起撤回；也可以点「重新体检」后再导入一次补齐。";
        }
        else
        {
            ImportedLabel = "复制时出了问题";
            ImportedTitle = $"导入好了 {finished} 个，“{stoppedAt!.Title}”没有复制完";
            ImportedSummary = "复制它时出错：" + stopped.Error + "。可以还原，把已经导入的一起撤回；也可以处理好以后点「重新体检」，再导入一次补齐。";
        }

        // 全部导入好了，再告诉下一步去哪儿看。
        if (stopped is null)
        {
            ImportedNote = editorOpen
                ? "下一步：切到 UE 编辑器，在内容浏览器的 Content 里就能看到它们。"
                : "下一步：点「用 UE 打开项目」，在内容浏览器的 Content 里就能看到它们。";
        }
        // Imported even after a partial copy, so ImportAsync's finally leaves the stage alone and
        // Restore becomes available.
        Stage = ListCheckStage.Imported;
        _usage.TrackRun("import_list",
            stopped is null ? "ok" : stopped.Cancelled ? "cancel" : "fail");
    }

    // ---------- 还原 ----------

    private bool CanRestore() => IsImported && Backup is not null && !IsRestored && !IsRestoring;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        if (Backup is not { } record || Project is not { } project)
        {
            return;
        }

        // Checked before anything is touched, so a refusal leaves the import result as it was.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        IsStatusOpen = false;
        // The flow reports its busy text and running state through these callbacks. A null outcome
        // returns with nothing changed here.
        var outcome = await ImportRestoreFlow.RunAsync(
            record,
            project,
            _dialogs,
            _recycleBin,
            text => RestoreBusyText = text,
            busy => IsRestoring = busy);

        if (outcome is null)
        {
            return;
        }

        if (outcome.Value.Succeeded)
        {
            // The watcher is stopped so later Unity updates cannot overwrite the restored text.
            // Only items that carried an import mark are relabelled.
            StopWatching();
            IsRestored = true;
            IsImportIncomplete = false;
            ImportProblem = null;
            ImportedLabel = "已还原到导入前";
            ImportedTitle = "项目回到了导入前的样子";
            ImportedSummary = outcome.Value.Summary;
            ImportedNote = "";
            MarkImported(Items.Where(i => i.ImportedMark.Length > 0), "已还原");
        }
        else
        {
            // On failure, Backup stays set and IsRestored stays false, so the restore can be tried
            // again.
            ShowStatus(outcome.Value.Severity, outcome.Value.Title, outcome.Value.Summary);
        }
    }
}
