using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Discover;
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// “我的项目”：列出登记过的 Unity / UE 项目，让它们能用对应版本的编辑器打开。
/// </summary>
public sealed partial class ProjectsViewModel : ObservableObject, INavigationAware
{
    private readonly ProjectStore _store;
    private readonly ProjectLauncher _launcher;
    private readonly IDialogService _dialogs;
    private readonly AppSettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly CacheCleanupViewModel _cleanup;
    private readonly ImportCheckViewModel _importCheck;
    private readonly IRecycleBin _recycleBin;
    private readonly AssetLibraryStore _library;
    private readonly AssetLibraryViewModel _assetLibrary;
    private readonly ListCheckViewModel _listCheck;
    private readonly MaterialRepairViewModel _materialRepair;
    private readonly ProjectDiagnosisViewModel _diagnosis;
    private readonly FeatureUsageTracker _usage;
    /// <summary>
    /// Incremented by every LoadAsync and by ResetAfterDataChange. A load that sees a different
    /// value after an await drops its results, because a newer load owns the list.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// The filtered view bound to the list. It is rebuilt from _all by ApplyFilter and never edited
    /// directly.
    /// </summary>
    public ObservableCollection<ProjectItemViewModel> Projects { get; } = [];

    /// <summary>
    /// The full, unfiltered set of item view models from the last completed load. Commands look up
    /// projects here by id or normalized path.
    /// </summary>
    private readonly List<ProjectItemViewModel> _all = [];

    /// <summary>
    /// Stays false until a load finishes or fails, so neither the empty state nor the list shows
    /// while the first read is running.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(ShowProjectList))]
    private bool _isLoaded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(ShowProjectList))]
    private int _totalCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoSearchResult))]
    private string _searchText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(NoSelection))]
    private ProjectItemViewModel? _selectedProject;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddTodoCommand))]
    private string _newTodoText = "";

    /// <summary>
    /// Disables find, add-folders and open while one of them runs, so two launches or two
    /// registrations cannot overlap.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FindProjectsCommand), nameof(AddFoldersCommand), nameof(OpenProjectCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isStatusOpen;

    [ObservableProperty]
    private string _statusTitle = "";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;

    // 导航到本页时接着要选中的项目，以及要不要顺手打开它。
    private string? _pendingSelectId;
    private bool _pendingOpen;
    /// <summary>
    /// True between OnNavigatedToAsync and OnNavigatedFromAsync. Requests and config changes that
    /// arrive while the page is away are deferred until the next visit.
    /// </summary>
    private bool _isActive;
    // 清空列表时换选中项，不用把备注写回。
    private bool _suppressNoteFlush;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LocateInFolderCommand), nameof(ChooseNewLocationCommand))]
    private bool _isLocating;

    [ObservableProperty]
    private string _locateHeadline = "";

    [ObservableProperty]
    private string _locateDetail = "";

    /// <summary>
    /// Held only while LocateInFolderAsync is searching, so StopLocate can cancel the running
    /// search.
    /// </summary>
    private CancellationTokenSource? _locateCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDiscoverSection), nameof(ShowDiscoverExpandedBody), nameof(ShowDiscoverCollapsedBar))]
    private bool _isDiscoverEnabled = true;

    [ObservableProperty]
    private bool _isRestoringImport;

    /// <summary>宽布局条块最多展示几张（顶置运营可抢占其中一格）。</summary>
    private const int StripMaxCards = 5;

    /// <summary>
    /// Up to StripMaxCards filtered discover cards, kept separately from the visible collection so
    /// a width change can re-slice them without refetching.
    /// </summary>
    private readonly List<DiscoverCardItem> _discoverStripAll = [];
    private static readonly TimeSpan StripRefreshInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// These are assigned by InitDiscoverStrip, which the constructor calls before any handler can
    /// fire.
    /// </summary>
    private DiscoverService _discoverService = null!;
    private DiscoverNavigator _discoverNavigator = null!;
    private PromotionCoordinator _promotionCoordinator = null!;
    private WatchedFolderMonitor _watch = null!;
    /// <summary>
    /// The single promotion chosen for the "project_top" placement, or null. When present it takes
    /// one strip slot.
    /// </summary>
    private PromotionCardModel? _activeProjectTopPromo;
    private CancellationTokenSource? _discoverStripCts;
    private CancellationTokenSource? _discoverStripImageCts;
    private CancellationTokenSource? _promoStripCts;
    /// <summary>
    /// MinValue makes the first LoadDiscoverStripAsync always go to the network, because the
    /// elapsed time is far beyond StripRefreshInterval.
    /// </summary>
    private DateTime _discoverLastFetchedUtc = DateTime.MinValue;
    /// <summary>
    /// Current slot count chosen from the page width (3, 4 or 5). Both card slicing and the
    /// promotion slot depend on it.
    /// </summary>
    private int _discoverMaxSlots = StripMaxCards;

    /// <summary>
    /// Typed as object because it holds DiscoverCardItem entries followed, when there is room, by
    /// one PromotionCardModel.
    /// </summary>
    public ObservableCollection<object> DiscoverStripItems { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDiscoverExpandedBody), nameof(ShowDiscoverCollapsedBar))]
    private bool _isDiscoverStripCollapsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDiscoverExpandedBody), nameof(ShowDiscoverCollapsedBar))]
    private bool _hasDiscoverStripItems;

    [ObservableProperty]
    private int _discoverStripColumns = StripMaxCards;

    [ObservableProperty]
    private string _discoverCollapsedTeaser = "免费素材、限时免费与实用技巧";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWatchReminder))]
    private int _watchNewCount;

    [ObservableProperty]
    private string _watchReminderText = string.Empty;

    private AppUpdateCoordinator? _updates;

    [ObservableProperty]
    private bool _showUpdateBanner;

    [ObservableProperty]
    private string _updateBannerHeadline = string.Empty;

    [ObservableProperty]
    private string _updateBannerSummary = string.Empty;

    private AppNewsCoordinator? _news;

    [ObservableProperty]
    private bool _showNewsBanner;

    [ObservableProperty]
    private string _newsBannerBadge = "官方公告";

    [ObservableProperty]
    private string _newsBannerHeadline = string.Empty;

    [ObservableProperty]
    private string _newsBannerSummary = string.Empty;

    [ObservableProperty]
    private bool _isUrgentNewsBanner;

    public ProjectsViewModel(
        ProjectStore store,
        ProjectLauncher launcher,
        IDialogService dialogs,
        AppSettingsService settings,
        INavigationService navigation,
        CacheCleanupViewModel cleanup,
        ImportCheckViewModel importCheck,
        IRecycleBin recycleBin,
        AssetLibraryStore library,
        AssetLibraryViewModel assetLibrary,
        ListCheckViewModel listCheck,
        MaterialRepairViewModel materialRepair,
        ProjectDiagnosisViewModel diagnosis,
        ProjectPipelineRefresher pipelines,
        DiscoverService discoverService,
        DiscoverNavigator discoverNavigator,
        PromotionCoordinator promotionCoordinator,
        WatchedFolderMonitor watch,
        AppUpdateCoordinator updates,
        AppNewsCoordinator news,
        FeatureUsageTracker usage)
    {
        // The pipelines refresher reports a dictionary keyed by project id. Only items present in
        // the current _all are updated; ids that are not listed are ignored.
        pipelines.Changed += (_, changes) =>
        {
            foreach (var item in _all)
            {
                if (changes.TryGetValue(item.Id, out var pipeline))
                {
                    item.RenderPipeline = pipeline;
                }
            }
        };

        // Item1 is the project id and Item2 the new engine version. The item takes the new
        // version, and its editor plan is then re-resolved in the background because the matching
        // editor may differ.
        store.EngineVersionChanged += (_, args) =>
        {
            var item = _all.FirstOrDefault(p => p.Id == args.Item1);
            if (item is not null)
            {
                item.UpdateEngineVersion(args.Item2);
                _ = RecheckOneAsync(item);
            }
        };

        // The fields must be assigned before InitDiscoverStrip runs below, because that method
        // reads _settings.Current.
        _listCheck = listCheck;
        _materialRepair = materialRepair;
        _diagnosis = diagnosis;
        _library = library;
        _assetLibrary = assetLibrary;
        _recycleBin = recycleBin;
        _importCheck = importCheck;
        _store = store;
        _launcher = launcher;
        _dialogs = dialogs;
        _settings = settings;
        _navigation = navigation;
        _cleanup = cleanup;
        _usage = usage;

        InitDiscoverStrip(discoverService, discoverNavigator, promotionCoordinator, watch);
        InitUpdateBanner(updates);
        InitNewsBanner(news);

        // When the 6-second timer fires it stops itself and closes the inline status bar, so each
        // start of the timer gives at most one close.
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            IsStatusOpen = false;
        };
    }

    /// <summary>
    /// The empty state and the list are mutually exclusive once loaded; before loading, both are
    /// false.
    /// </summary>
    public bool ShowEmptyState => IsLoaded && TotalCount == 0;
    public bool ShowProjectList => IsLoaded && TotalCount > 0;
    /// <summary>
    /// Projects is an ObservableCollection whose count changes raise no notification for this
    /// property, so ApplyFilter raises it by hand.
    /// </summary>
    public bool ShowNoSearchResult => TotalCount > 0 && Projects.Count == 0;
    public bool HasSelection => SelectedProject is not null;
    public bool NoSelection => SelectedProject is null && ShowProjectList;
    public bool ShowDiscoverSection => IsDiscoverEnabled;
    /// <summary>
    /// The expanded body needs visible cards; with the strip enabled but no cards,
    /// ShowDiscoverCollapsedBar shows the teaser bar instead.
    /// </summary>
    public bool ShowDiscoverExpandedBody => IsDiscoverEnabled && !IsDiscoverStripCollapsed && HasDiscoverStripItems;
    public bool ShowDiscoverCollapsedBar => IsDiscoverEnabled && (IsDiscoverStripCollapsed || !HasDiscoverStripItems);
    public bool ShowWatchReminder => WatchNewCount > 0;

    partial void OnSearchTextChanged(string value)
    {
        // Re-filters while keeping the current selection when it still matches; otherwise
        // ApplyFilter falls back to the first match.
        ApplyFilter(SelectedProject?.Id);
    }

    partial void OnSelectedProjectChanged(ProjectItemViewModel? oldValue, ProjectItemViewModel? newValue)
    {
        // Saves the note of the project being left so edits typed before switching are kept.
        // ResetAfterDataChange suppresses this when the old data is gone.
        if (oldValue is not null && !_suppressNoteFlush)
        {
            _ = oldValue.FlushNoteAsync();
        }

        NewTodoText = "";

        if (newValue is not null)
        {
            _ = LoadTodosAsync(newValue);
            _ = LoadImportRecordsAsync(newValue);
        }
    }

    /// <summary>清掉本页维护的那份项目列表，切走或重新进入时再从数据库读一遍。</summary>
    public void ResetAfterDataChange()
    {
        // Invalidates any load still running so it cannot repopulate the list after the reset.
        _loadVersion++;
        _pendingSelectId = null;
        _pendingOpen = false;
        _suppressNoteFlush = true;        // 数据已经换过了，旧项目的备注不用再写回
        try
        {
            // The try/finally restores note flushing even if a selection-change handler throws.
            SelectedProject = null;
        }
        finally
        {
            _suppressNoteFlush = false;
        }

        _all.Clear();
        Projects.Clear();
        TotalCount = 0;
        IsLoaded = false;
        // When the text was not already empty, this runs ApplyFilter against the now empty _all,
        // which leaves SelectedProject null.
        SearchText = "";
        NewTodoText = "";
        CloseStatus();
    }

    /// <summary>其他页面请求：接下来选中这个项目；open 为真时再用编辑器打开。</summary>
    public void RequestSelect(string projectId, bool open = false)
    {
        // Stored rather than applied at once, because the list may not be loaded yet;
        // HandlePendingAsync consumes these values.
        _pendingSelectId = projectId;
        _pendingOpen = open;
        // Clears the filter so the requested project cannot be hidden by an old search.
        SearchText = "";

        // When the page is inactive, OnNavigatedToAsync handles the pending request on the next
        // visit.
        if (_isActive)
        {
            _ = HandlePendingAsync();
        }
    }

    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        // The strip loads without being awaited so the project list does not wait for network
        // content.
        _ = LoadDiscoverStripAsync();
        await HandlePendingAsync();
    }

    private async Task HandlePendingAsync()
    {
        // Copies and clears the pending request first, so a second call made while LoadAsync
        // awaits is neither lost nor run twice.
        var selectId = _pendingSelectId;
        var open = _pendingOpen;
        _pendingSelectId = null;
        _pendingOpen = false;

        await LoadAsync(selectId);

        // Opens only when the load actually selected the requested id and the command is not
        // blocked by IsBusy. A project that vanished or is filtered out is therefore not launched.
        if (open && SelectedProject is { } item && item.Id == selectId && OpenProjectCommand.CanExecute(item))
        {
            await OpenProjectCommand.ExecuteAsync(item);
        }
    }

    public async Task OnNavigatedFromAsync()
    {
        // Marks the page inactive before awaiting, so events arriving during the save are
        // deferred.
        _isActive = false;

        // The note of the selected project is saved on leave; notes of other items were already
        // saved when the selection moved away from them.
        if (SelectedProject is { } item)
        {
            await item.FlushNoteAsync();
        }
    }

    /// <summary>从数据库重新读一遍项目列表（导航进入本页，以及登记 / 移除项目之后都走这里）。</summary>
    public async Task LoadAsync(string? selectId = null)
    {
        // Claims a new version at the very start, so any load already running will see a mismatch
        // and stop.
        var version = ++_loadVersion;
        // With no explicit id the current selection is kept across the reload.
        selectId ??= SelectedProject?.Id;

        // Saves the note before reading, so the freshly read projects carry the latest note text.
        if (SelectedProject is not null)
        {
            await SelectedProject.FlushNoteAsync();
        }

        IReadOnlyList<GameProject> projects;
        IReadOnlyDictionary<string, int> todoCounts;
        try
        {
            (projects, todoCounts) = await Task.Run(async () =>
            {
                var all = await _store.GetAllAsync();
                var counts = await _store.GetOpenTodoCountsAsync();
                return (all, counts);
            });
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "读不出项目列表", $"本地数据库打不开：{ex.Message}。关掉其他正在使用技艺宝盒的窗口后再试。");
            // Setting IsLoaded after a failure lets the page leave its loading state; with
            // TotalCount still zero, the empty state appears.
            IsLoaded = true;
            return;
        }

        // 资源清单读不出来时不影响项目列表。
        List<AssetList> liveLists;
        try
        {
            // Asset lists only feed the per-project linked-list chips, so any failure reading them
            // degrades to no chips.
            liveLists = await Task.Run(() => _library.LoadListsAsync());
        }
        catch (Exception)
        {
            liveLists = [];
        }

        if (version != _loadVersion)
        {
            return;                        // 期间又调用过 LoadAsync，结果作废
        }

        // Items are rebuilt from scratch. New view models replace the old ones, and ApplyFilter
        // reselects by id rather than by reference.
        _all.Clear();

        foreach (var project in projects)
        {
            var item = new ProjectItemViewModel(project, SaveNoteAsync)
            {
                OpenTodoCount = todoCounts.TryGetValue(project.Id, out var count) ? count : 0
            };
            item.RefreshLastOpened();

            // Links every asset list whose ProjectId equals this project. The chip shows the
            // list's card count at load time.
            foreach (var list in liveLists.Where(l => l.ProjectId == project.Id))
            {
                item.LinkedLists.Add(new LinkedListItem(list.Id, list.Name, list.CardIds.Count));
            }

            item.HasLinkedLists = item.LinkedLists.Count > 0;

            _all.Add(item);
        }

        // TotalCount covers every project and ignores the search; ShowNoSearchResult compares it
        // with the filtered count.
        TotalCount = _all.Count;
        ApplyFilter(selectId);
        // Marked loaded before editor checks start, so the list appears without waiting for the
        // scan.
        IsLoaded = true;

        // Uses the same version, so a newer load makes this check discard its results.
        await CheckEditorsAsync(version);
    }

    /// <summary>后台解析「启动这个项目该用哪个编辑器」，再把结果铺到列表上。</summary>
    private async Task CheckEditorsAsync(int version)
    {
        // Takes a snapshot, because the background work must not enumerate _all while a later load
        // may clear it.
        var items = _all.ToList();

        try
        {
            var readings = await Task.Run(() =>
            {
                // Installed editors are scanned once per check and reused for every project,
                // instead of once per project.
                var scanned = InstalledEditors.Scan(EditorLocatorOptions.Default());
                return items.Select(item =>
                {
                    var folderExists = Directory.Exists(item.Path);
                    // For projects with IsUnity set whose folder exists, the render pipeline is
                    // read from disk; otherwise the stored value is kept.
                    var pipeline = folderExists && item.IsUnity
                        ? ProjectInspector.ReadUnityPipeline(item.Path)
                        : item.RenderPipeline;

                    // A missing folder gets a null plan, which ApplyEditorPlan receives together
                    // with folderExists set to false.
                    return (item, folderExists, plan: folderExists ? scanned.Resolve(item.Project) : null, pipeline);
                }).ToList();
            });

            // Results computed for a superseded load are dropped before they touch any item.
            if (version != _loadVersion)
            {
                return;
            }

            var changed = new List<ProjectItemViewModel>();

            foreach (var (item, folderExists, plan, pipeline) in readings)
            {
                item.ApplyEditorPlan(folderExists, plan);

                // Ordinal comparison means a change only in letter case also counts as changed and
                // is written back.
                if (!string.Equals(item.RenderPipeline, pipeline, StringComparison.Ordinal))
                {
                    item.RenderPipeline = pipeline;
                    changed.Add(item);
                }
            }

            if (changed.Count > 0)
            {
                // Only changed pipelines are persisted, one store call per project, off the UI
                // thread, using each item's Project.RenderPipeline.
                await Task.Run(async () =>
                {
                    foreach (var item in changed)
                    {
                        await _store.SetRenderPipelineAsync(item.Id, item.Project.RenderPipeline);
                    }
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps an item when the trimmed search text appears, ignoring case, in its name, path, engine
    /// text or note. An empty search keeps all of _all in order.
    /// </summary>
    private void ApplyFilter(string? selectId)
    {
        var keyword = SearchText.Trim();
        var filtered = string.IsNullOrEmpty(keyword)
            ? _all
            : _all.Where(p => p.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                              || p.Path.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                              || p.EngineText.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                              || p.Note.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                .ToList();

        // Projects is cleared and refilled rather than replaced, because the view binds to this
        // one collection instance.
        Projects.Clear();
        foreach (var item in filtered)
        {
            Projects.Add(item);
        }

        // Prefers selectId. If that project is filtered out or null, the first visible item is
        // selected, and with nothing visible the selection becomes null.
        SelectedProject = Projects.FirstOrDefault(p => p.Id == selectId) ?? Projects.FirstOrDefault();
        // These two depend on Projects.Count, which raises no property notification of its own.
        OnPropertyChanged(nameof(ShowNoSearchResult));
        OnPropertyChanged(nameof(NoSelection));
    }

    /// <summary>置顶 / 最近打开发生变化后，重新排顺序（列表本身只在登记时才会重建）。</summary>
    private void Reorder()
    {
        // Sort order: pinned first, then newest LastOpenedAt (CreatedAt for never-opened
        // projects), then name ignoring case. For example, an unpinned project opened today sorts
        // above one opened last week but below any pinned project.
        var ordered = _all
            .OrderByDescending(p => p.IsPinned)
            .ThenByDescending(p => p.Project.LastOpenedAt ?? p.Project.CreatedAt)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _all.Clear();
        _all.AddRange(ordered);

        // Re-filtering after the sort carries the new order into Projects and keeps the selection
        // by id.
        ApplyFilter(SelectedProject?.Id);
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task OpenProjectAsync(ProjectItemViewModel? item)
    {
        // With no command parameter, the selected project is used.
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        // Selecting the project first shows its details, including any launch problem set below.
        SelectedProject = item;
        // IsBusy disables the launch, find and add commands until the finally block clears it.
        IsBusy = true;

        try
        {
            var result = await _launcher.LaunchAsync(item.Project);
            // Usage is recorded once per attempt as "ok" or "fail", and the catch below records
            // failures that throw.
            _usage.TrackRun("projects.launch", result.Succeeded ? "ok" : "fail");

            if (result.Succeeded)
            {
                item.RefreshLastOpened();
                ShowStatus(InfoBarSeverity.Success, $"正在用 {result.EditorLabel} 打开“{item.Name}”", "编辑器启动要一点时间，第一次打开大项目可能要几分钟，请稍等。");
                // Reorder re-sorts by pin and last-opened time, so a successful launch can move
                // the project up.
                Reorder();
            }

            // 不管成没成，都顺手再量一遍：项目文件夹可能刚被挪走，记录里的编辑器版本也可能变了
            await RecheckOneAsync(item);

            if (!result.Succeeded)
            {
                // 执行不成功时补一次详情（启动那一刻算出来的编辑器方案比重新读出来的新）。
                if (!item.HasProblem && result.Problem is not null)
                {
                    // A problem already found by the recheck wins; the launch result's problem is
                    // only applied when the item shows none.
                    item.ShowLaunchProblem(result.Problem);
                }

                // Notifies with the launch result's problem when there is one, otherwise with
                // whatever the item now reports.
                AppNotification.ShowProblem(result.Problem ?? item.EditorProblem);
            }
        }
        catch (Exception ex)
        {
            _usage.TrackRun("projects.launch", "fail");
            ShowStatus(InfoBarSeverity.Error, "没能打开这个项目", $"出了点意外：{ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>重新量一遍项目文件夹还在不在、项目用什么版本的编辑器打开。</summary>
    private async Task RecheckOneAsync(ProjectItemViewModel item)
    {
        // The folder test and editor resolution run together on a thread-pool thread. A missing
        // folder skips the scan and yields a null plan.
        var (folderExists, plan) = await Task.Run(() =>
        {
            var exists = Directory.Exists(item.Path);
            return (exists, exists ? InstalledEditors.Scan(EditorLocatorOptions.Default()).Resolve(item.Project) : null);
        });

        // Applied back on the caller's context after the await, since the item is bound to the UI.
        item.ApplyEditorPlan(folderExists, plan);
    }

    [RelayCommand]
    private void ShowEditorProblem(ProjectItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // Clears any toast state so the project's own problem details are what the user sees.
        CloseStatus();
        SelectedProject = item;
    }

    [RelayCommand]
    private void OpenFolder(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        // When the folder cannot be opened, the same folder-missing problem that a launch would
        // report is shown on the item.
        if (!_dialogs.OpenFolder(item.Path))
        {
            // 打不开时顺手把这个项目的「文件夹不见了」详情也铺出来
            SelectedProject = item;
            item.ShowLaunchProblem(EditorProblem.FolderMissing(item.Path));
        }
    }

    [RelayCommand]
    private async Task CleanCacheAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        // Every command that leaves the page saves the note first, because navigation may not wait
        // for the selection-change save.
        await item.FlushNoteAsync();               // 备注先落库再切页

        // Passes a one-element id array; CleanAllCachesAsync passes null for the all-projects
        // case.
        _cleanup.Prepare(new[] { item.Id });
        _navigation.NavigateWithHierarchy(typeof(CacheCleanupPage));
    }

    [RelayCommand]
    private async Task RepairMaterialsAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        await item.FlushNoteAsync();
        _materialRepair.Prepare(item.Id);
        _navigation.NavigateWithHierarchy(typeof(MaterialRepairPage));
    }

    /// <summary>去项目诊断页诊断这个项目。</summary>
    [RelayCommand]
    private async Task DiagnoseProjectAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        await item.FlushNoteAsync();
        // This call both confirms log reading and navigates, so no navigation call follows here.
        await _diagnosis.ConfirmReadLogsAndNavigateAsync(item.Id);
    }

    [RelayCommand]
    private async Task ImportPackageAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        await item.FlushNoteAsync();
        // Only the project id is filled in; the first two arguments are left null.
        _importCheck.Prepare(null, null, item.Id);
        _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
    }

    /// <summary>去「我的资源库」看这个清单。</summary>
    [RelayCommand]
    private async Task ShowLinkedListAsync(LinkedListItem? list)
    {
        if (list is null)
        {
            return;
        }

        if (SelectedProject is not null)
        {
            await SelectedProject.FlushNoteAsync();
        }

        // The asset library is told which list to show before navigating, so it can act on the
        // request when the page appears.
        _assetLibrary.RequestShowList(list.Id);
        _navigation.Navigate(typeof(AssetLibraryPage));
    }

    [RelayCommand]
    private async Task CheckLinkedListAsync(LinkedListItem? list)
    {
        if (list is null)
        {
            return;
        }

        if (SelectedProject is not null)
        {
            await SelectedProject.FlushNoteAsync();
        }

        _listCheck.Prepare(list.Id);
        _navigation.NavigateWithHierarchy(typeof(ListCheckPage));
    }

    [RelayCommand]
    private async Task CleanAllCachesAsync()
    {
        if (SelectedProject is not null)
        {
            await SelectedProject.FlushNoteAsync();
        }

        // Null hands cleanup no project filter, unlike the single-id array used by
        // CleanCacheAsync.
        _cleanup.Prepare(null);
        _navigation.NavigateWithHierarchy(typeof(CacheCleanupPage));
    }

    [RelayCommand]
    private async Task TogglePinAsync(ProjectItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The target state is computed from the item and written to the store first. If the store
        // call throws, local state and order stay unchanged.
        var pinned = !item.IsPinned;
        await _store.SetPinnedAsync(item.Id, pinned);
        item.IsPinned = pinned;
        item.Project.IsPinned = pinned;
        // Both the item's IsPinned and its Project copy are updated because Reorder sorts on the
        // item's IsPinned while other code reads Project.
        Reorder();
    }

    private async Task SaveNoteAsync(ProjectItemViewModel item, string note)
    {
        try
        {
            // Runs as each item's note callback. The store write happens before the in-memory copy
            // is updated, so a failed write leaves the old note in Project.
            await _store.SetNoteAsync(item.Id, note);
            // Blank notes are kept as null and other notes trimmed, matching what the search and
            // later loads compare.
            item.Project.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "备注没有保存", $"写入本地数据库时出错：{ex.Message}");
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        // Removal is confirmed first; cancelling leaves both the store and the list untouched.
        if (!await _dialogs.ConfirmAsync(
                "从列表移除",
                $"把“{item.Name}”从技艺宝盒的项目列表里移除吗？\n\n这个项目的备注和待办会一起删除。硬盘上的项目文件不会被动，以后可以用“手动添加”重新加回来。",
                "移除", "取消"))
        {
            return;
        }

        // The store removal is followed by a full reload instead of removing the item locally, so
        // counts and filters are rebuilt consistently.
        await _store.RemoveAsync(item.Id);
        ShowStatus(InfoBarSeverity.Informational, $"已把“{item.Name}”移出列表", "硬盘上的项目文件没有被改动。");
        await LoadAsync("");
    }

    /// <summary>
    /// Both locate commands are disabled while a folder search runs, since both end up relocating
    /// items.
    /// </summary>
    private bool CanLocate() => !IsLocating;

    [RelayCommand(CanExecute = nameof(CanLocate))]
    private async Task ChooseNewLocationAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        // If the dialog returns several folders, only the first is used.
        var folders = _dialogs.PickFolders($"选择“{item.Name}”现在所在的文件夹");
        if (folders.Count == 0)
        {
            return;
        }

        var folder = folders[0];
        // Inspection reads the disk, so it runs on a thread-pool thread. Null means the folder
        // holds no recognized project.
        var moved = await Task.Run(() => ProjectInspector.Inspect(folder));
        if (moved is null)
        {
            // Trimming a trailing backslash makes GetFileName return the last folder name; for
            // example, D:\Games\Foo\ gives Foo.
            ShowStatus(InfoBarSeverity.Warning, "选的文件夹不像 Unity 或 UE 项目", $"“{Path.GetFileName(folder!.TrimEnd('\\'))}”里没有找到项目文件。请选项目的根文件夹：Unity 项目里有 Assets 和 ProjectSettings，UE 项目里有 .uproject 文件。");
            return;
        }
        // The engines must match, because a project of another engine cannot carry this record's
        // editor plan.
        if (moved.Engine != item.Project.Engine)
        {
            ShowStatus(InfoBarSeverity.Warning, $"选的是 {moved.EngineDisplayName} 项目", $"“{item.Name}”是 {item.Project.EngineDisplayName} 项目，引擎对不上，没有接上。请选它现在所在的文件夹。");
            return;
        }

        // Paths are compared through NormalizePathKey, so different spellings of the same folder
        // count as equal.
        var key = ProjectStore.NormalizePathKey(moved.Path);
        // Picking the recorded folder again is treated as a recheck instead of a relocation.
        if (ProjectStore.NormalizePathKey(item.Path) == key)
        {
            await RecheckOneAsync(item);

            ShowStatus(InfoBarSeverity.Success, "就是原来的位置",
                item.IsFolderMissing ? "" : "现在找得到了，可以直接打开。");
            return;
        }

        // Refuses a folder that another listed project already uses, so two records never point at
        // one path.
        var clash = _all.FirstOrDefault(p => p != item && ProjectStore.NormalizePathKey(p.Path) == key);
        if (clash is not null)
        {
            ShowStatus(InfoBarSeverity.Warning, "这个文件夹已经在列表里了",
                $"它是列表里的“{clash.Name}”。如果它就是“{item.Name}”搬家后的位置，可以把“{clash.Name}”移出列表，再回来选一次。");
            return;
        }

        if (ProjectRelocation.MatchScore(MissingProject.From(item.Project), moved,
                ProjectRelocation.ReadProductName(moved.Path)) == 0)
        {
            if (!await _dialogs.ConfirmAsync(
                    "看起来不是同一个项目",
                    $"原来的项目叫“{item.Name}”，选的文件夹里是“{moved.Name}”。\n\n" +
                    $"还是要把“{item.Name}”的备注、待办和最近导入接到这个文件夹吗？",
                    "接上", "取消"))
            {
                return;
            }
        }

        // On success the list reloads with this item's id, so the relocated project stays
        // selected.
        if (await RelocateAsync(item, moved))
        {
            ShowStatus(InfoBarSeverity.Success, $"已接上“{moved.Name}”的新位置",
                "原来的备注、待办和最近导入都在。");
            await LoadAsync(item.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanLocate))]
    private async Task LocateInFolderAsync()
    {
        // Only items currently flagged as folder-missing are searched for, as of their last check.
        var missing = _all.Where(p => p.IsFolderMissing).Select(p => MissingProject.From(p.Project)).ToList();
        if (missing.Count == 0)
        {
            ShowStatus(InfoBarSeverity.Success, "所有项目的文件夹都找得到", "");
            return;
        }

        // Any number of folders may be chosen; the search also walks their subfolders.
        var folders = _dialogs.PickFolders("选一个文件夹，在里面找回项目（里面的子文件夹也会找）");
        if (folders.Count == 0)
        {
            return;
        }

        // Normalized paths of projects whose folders still exist, compared ignoring case, are
        // passed to the search alongside the missing list.
        var known = _all.Where(p => !p.IsFolderMissing)
            .Select(p => ProjectStore.NormalizePathKey(p.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // From here until IsLocating is cleared, the locate commands are disabled and StopLocate
        // can cancel through _locateCts.
        IsLocating = true;
        LocateHeadline = missing.Count == 1 ? $"正在找“{missing[0].Name}”…" : $"正在找 {missing.Count} 个项目…";
        LocateDetail = folders[0];
        CloseStatus();

        // The source is kept both in a local and in the field, so cleanup disposes the exact
        // instance even though the field is set to null.
        var cts = _locateCts = new CancellationTokenSource();
        ProjectSearchResult result;
        try
        {
            // Progress<T> posts callbacks to the context it was created on, here the UI thread, so
            // LocateDetail is set there.
            var progress = new Progress<string>(folder =>
            {
                if (IsLocating)                // 搜索已经停下来时，别让迟到的进度把“已停止”盖掉
                {
                    LocateDetail = folder;
                }
            });
            // The search runs on a thread-pool thread and ends early when StopLocate cancels the
            // token, in which case result.Stopped is set.
            result = await Task.Run(() => ProjectRelocation.FindInFolders(missing, folders, known, progress, cts.Token));
        }
        catch (Exception ex)
        {
            // On failure, locate state is torn down the same way as on success before reporting.
            IsLocating = false;
            _locateCts = null;
            cts.Dispose();
            ShowStatus(InfoBarSeverity.Error, "没能找回", ex.Message);
            return;
        }

        var found = new List<string>();
        // Each hit is relocated quietly, and only successful relocations count as found; a hit
        // whose path is already taken is not counted.
        foreach (var (id, moved) in result.Found)
        {
            var item = _all.FirstOrDefault(p => p.Id == id);
            if (item is not null && await RelocateAsync(item, moved, quiet: true))
            {
                found.Add(id);
            }
        }

        IsLocating = false;
        _locateCts = null;
        cts.Dispose();

        // For example, 3 missing and 1 relocated leaves 2 not found and gives the mixed warning
        // below.
        var notFinding = missing.Count - found.Count;
        // A stopped search adds a prefix meaning "stopped" to the partial-success title.
        var prefix = result.Stopped ? "已停止。" : "";
        var where = folders.Count == 1 ? $"“{folders[0]}”" : "选的文件夹";

        if (found.Count == 0)
        {
            ShowStatus(InfoBarSeverity.Warning,
                result.Stopped ? "已停止，还没有找到" : "没有找到",
                $"{where}里没有名字对得上的项目。可能放在别的地方、改了名字，或者已经删掉了；知道在哪的话可以点“选择新位置”自己选。");
        }
        else if (notFinding > 0)
        {
            ShowStatus(InfoBarSeverity.Warning,
                $"{prefix}找回了 {found.Count} 个项目，还有 {notFinding} 个没找到",
                "找回的备注、待办和最近导入都在。没找到的可能在别的文件夹里，或者已经删掉了，不要了可以移出列表。");
        }
        else
        {
            ShowStatus(InfoBarSeverity.Success,
                found.Count == 1 ? "找回了这个项目" : $"找回了 {found.Count} 个项目",
                "原来的备注、待办和最近导入都在。");
        }

        // Keeps the selection only when it was one of the relocated projects; null lets LoadAsync
        // fall back to the current selection's id.
        await LoadAsync(found.Contains(SelectedProject?.Id ?? "") ? SelectedProject!.Id : null);
    }

    [RelayCommand]
    private void StopLocate()
    {
        // Does nothing when no search is running, because the field is null then.
        _locateCts?.Cancel();
    }

    [RelayCommand]
    private async Task RecheckAsync(ProjectItemViewModel? item)
    {
        item ??= SelectedProject;
        if (item is null)
        {
            return;
        }

        // After the recheck, IsFolderMissing and CanOpen reflect the disk as it is now.
        await RecheckOneAsync(item);

        if (item.IsFolderMissing)
        {
            ShowStatus(InfoBarSeverity.Warning, $"还是找不到这个文件夹", $"“{item.Path}”现在还不在。如果是移动硬盘，确认插好了、在“此电脑”里能看到它。");
        }
        else
        {
            ShowStatus(InfoBarSeverity.Success, "找到项目文件夹了", item.CanOpen ? "现在可以打开了。" : "");
        }
    }

    /// <summary>把项目接到新的文件夹上。</summary>
    private async Task<bool> RelocateAsync(ProjectItemViewModel item, GameProject moved, bool quiet = false)
    {
        // The note is saved before the record moves, so no edit is written against the old record
        // state.
        await item.FlushNoteAsync();
        // The old path is captured first because the import backups are moved from this path to
        // the new one.
        var oldPath = item.Path;

        try
        {
            var changed = await Task.Run(async () =>
            {
                // A false result from the store means nothing was changed, and the import backups
                // are then left where they are.
                if (!await _store.RelocateAsync(item.Id, moved))
                {
                    return false;
                }
                // 最近导入的备份跟着项目一并搬过去。
                ImportBackupStore.MoveProject(item.Id, oldPath, moved.Path);
                return true;
            });
            // Callers that relocate in batches pass quiet so they can report one summary instead
            // of a toast per project.
            if (!changed && !quiet)
            {
                ShowStatus(InfoBarSeverity.Warning, "这个文件夹已经在列表里了", "列表里已经有一个项目指着这个文件夹，没有接上。");
            }

            return changed;
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                ShowStatus(InfoBarSeverity.Error, "没能接上新位置", $"写入本地数据库时出错：{ex.Message}");
            }

            return false;
        }
    }

    /// <summary>把“挪了位置的老项目”从新导入的项目里分出来，接回原来的记录（备注、待办、最近导入都在）。</summary>
    private async Task<(List<GameProject> Fresh, List<string> Reattached)> ReattachMovedAsync(IReadOnlyList<GameProject> incoming)
    {
        // Listed paths are normalized and compared ignoring case, the same way as in
        // ChooseNewLocationAsync.
        var known = _all.Select(p => ProjectStore.NormalizePathKey(p.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only projects not already listed can be a moved copy of a missing one.
        var fresh = incoming.Where(p => !known.Contains(ProjectStore.NormalizePathKey(p.Path))).ToList();
        var reattached = new List<string>();
        if (fresh.Count == 0)
        {
            // With nothing new, the whole incoming list goes on to AddOrUpdateAsync, so already
            // listed projects are still updated.
            return (incoming.ToList(), reattached);
        }

        var projects = _all.Select(p => p.Project).ToList();
        // Finding missing projects and matching them against the new ones both touch the disk, so
        // they run on a thread-pool thread; with no missing projects there is nothing to match.
        var matches = await Task.Run(() =>
        {
            var missingIds = ProjectRelocation.FindMissing(projects);
            var missing = projects.Where(p => missingIds.Contains(p.Id)).Select(MissingProject.From).ToList();
            return missing.Count == 0 ? new() : ProjectRelocation.MatchAdded(missing, fresh);
        });

        // Projects used by a successful relocation are removed from the returned list so they are
        // not also added as new records.
        var used = new HashSet<GameProject>();
        foreach (var (id, moved) in matches)
        {
            var item = _all.FirstOrDefault(p => p.Id == id);
            if (item is not null && await RelocateAsync(item, moved, quiet: true))
            {
                used.Add(moved);
                reattached.Add(item.Name);
            }
        }

        // The Fresh list is the incoming list minus relocated projects, so it still contains
        // already listed ones.
        return (incoming.Where(p => !used.Contains(p)).ToList(), reattached);
    }

    /// <summary>
    /// Names at most three projects; for example, five names give the first three and a trailing
    /// marker for the rest. Zero names give empty text, so the callers can append it without
    /// checking.
    /// </summary>
    private static string ReattachedText(List<string> names) => names.Count switch
    {
        0 => "",
        1 => $"“{names[0]}”是挪了位置的老项目，接上了原来的备注和待办。",
        _ => $"其中 {names.Count} 个是挪了位置的老项目（“{string.Join("”“", names.Take(3))}”{(names.Count > 3 ? "等" : "")}），接上了原来的备注和待办。",
    };

    /// <summary>读出这个项目的待办清单。</summary>
    private async Task LoadTodosAsync(ProjectItemViewModel item)
    {
        try
        {
            // Called from the selection-change handler; its errors become a status message instead
            // of escaping the fire-and-forget call.
            var todos = await _store.GetTodosAsync(item.Id);

            item.Todos.Clear();
            foreach (var todo in todos)
            {
                item.Todos.Add(new TodoItemViewModel(todo, t => OnTodoDoneChangedAsync(item, t)));
            }

            // Recomputes the open count from the database rows, correcting the count taken at list
            // load time.
            item.OpenTodoCount = todos.Count(t => !t.IsDone);
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Error, "读不出待办", ex.Message);
        }
    }

    /// <summary>读这个项目的「最近导入」记录（还在磁盘上的备份）。</summary>
    private async Task LoadImportRecordsAsync(ProjectItemViewModel item)
    {
        List<ImportRecordItem> records;
        try
        {
            // The path is copied to a local before going to a thread-pool thread, which then reads
            // a fixed value.
            var backupProjectPath = item.Path;
            records = await Task.Run(() =>
            {
                var all = ImportBackupStore.List(backupProjectPath)
                    .Where(ImportBackupKinds.IsImport)
                    .ToList();
                // Shows at most three records: up to three not yet restored, padded with restored
                // ones, newest first. For example, one pending and five restored records give the
                // pending one plus the two most recent restored ones.
                var pending = all.Where(r => !r.IsRestored).Take(3).ToList();
                // Missing-backup counts are only computed for unrestored records; restored ones
                // get zero.
                return pending
                    .Concat(all.Where(r => r.IsRestored).Take(3 - pending.Count))
                    .OrderByDescending(r => r.CreatedAt)
                    .Select(r => new ImportRecordItem(r, r.IsRestored ? 0 : ImportBackupStore.FindMissingBackups(r).Count))
                    .ToList();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            records = [];                      // 项目文件夹暂时没法读（比如移动硬盘没插），就不显示这一块
        }

        // Only IO and access errors are caught above, so other failures propagate out of this
        // fire-and-forget task instead of clearing the block.
        item.ImportRecords.Clear();
        foreach (var record in records)
        {
            item.ImportRecords.Add(record);
        }

        item.HasImportRecords = item.ImportRecords.Count > 0;
    }

    [RelayCommand]
    private async Task RestoreImportAsync(ImportRecordItem? record)
    {
        var item = SelectedProject;
        // Ignores a second restore while one is running, through the IsRestoringImport flag set by
        // the flow's busy callback.
        if (record is null || item is null || record.IsRestored || IsRestoringImport)
        {
            return;
        }

        // Gives ActiveWorkGuard a chance to block the restore before any files change.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        // The flow gets the dialogs and recycle bin to confirm and carry out the restore, and
        // flips IsRestoringImport through its busy callback.
        RestoreOutcome? outcome = await ImportRestoreFlow.RunAsync(
            record.Record,
            item.Project,
            _dialogs,
            _recycleBin,
            _ => { },
            busy => IsRestoringImport = busy);

        // A null outcome ends the command without a status message.
        if (outcome is not { } result)
        {
            return;
        }

        // Only a successful restore marks the record restored, which blocks restoring it again.
        if (result.Succeeded)
        {
            record.IsRestored = true;
        }

        ShowStatus(result.Severity, result.Title, result.Summary);
    }

    /// <summary>
    /// Drives AddTodoCommand's enabled state; NewTodoText changes re-evaluate it through
    /// NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanAddTodo() => !string.IsNullOrWhiteSpace(NewTodoText);

    [RelayCommand(CanExecute = nameof(CanAddTodo))]
    private async Task AddTodoAsync()
    {
        var item = SelectedProject;
        if (item is null || string.IsNullOrWhiteSpace(NewTodoText))
        {
            return;
        }

        var todo = await _store.AddTodoAsync(item.Id, NewTodoText);
        NewTodoText = "";

        // 新增的放在未完成条目的最后、已完成条目的前面
        var position = item.Todos.TakeWhile(t => !t.IsDone).Count();
        item.Todos.Insert(position, new TodoItemViewModel(todo, t => OnTodoDoneChangedAsync(item, t)));
        item.OpenTodoCount++;
    }

    private async Task OnTodoDoneChangedAsync(ProjectItemViewModel item, TodoItemViewModel todo)
    {
        // The checkbox state is saved first, then the open count is recounted from the list
        // instead of adjusted by one.
        await _store.SetTodoDoneAsync(todo.Id, todo.IsDone);
        item.OpenTodoCount = item.Todos.Count(t => !t.IsDone);
    }

    [RelayCommand]
    private async Task DeleteTodoAsync(TodoItemViewModel? todo)
    {
        var item = SelectedProject;
        if (item is null || todo is null)
        {
            return;
        }

        // The store row is deleted before the item is removed from the list, and the open count is
        // then recounted.
        await _store.DeleteTodoAsync(todo.Id);
        item.Todos.Remove(todo);
        item.OpenTodoCount = item.Todos.Count(t => !t.IsDone);
    }

    [RelayCommand]
    private async Task ClearDoneTodosAsync()
    {
        var item = SelectedProject;
        if (item is null)
        {
            return;
        }

        foreach (var done in item.Todos.Where(t => t.IsDone).ToList())
        {
            await _store.DeleteTodoAsync(done.Id);
            item.Todos.Remove(done);
        }
    }

    /// <summary>
    /// Shared CanExecute of the open, find and add commands.
    /// </summary>
    private bool CanWork() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task FindProjectsAsync()
    {
        // The notice about which sources are read is shown until the user accepts it once; the
        // acceptance is saved in settings.
        if (!_settings.Current.ProjectDiscoveryNoticeAccepted)
        {
            var accepted = await _dialogs.ConfirmAsync(
                "帮我找项目",
                "技艺宝盒会读取下面这些地方记录的项目列表：\n\n" +
                "•  Unity Hub 的项目列表\n" +
                "•  Unity 编辑器记录的最近项目\n" +
                "•  UE 编辑器记录的最近项目\n" +
                "•  “文档\\Unreal Projects”文件夹",
                "开始查找", "取消");

            if (!accepted)
            {
                _usage.TrackRun("projects.discover_projects", "cancel");
                return;
            }

            _settings.Current.ProjectDiscoveryNoticeAccepted = true;
            _settings.Save();
        }

        _usage.TrackSelect("projects.discover_projects");
        IsBusy = true;
        // Passing false asks the toast not to auto-hide while the search runs.
        ShowStatus(InfoBarSeverity.Informational, "正在查找项目…", "正在读取 Unity Hub 和 UE 编辑器记录的项目列表。", false);

        try
        {
            // Discovery reads editor records and project folders, and its errors are caught below
            // and reported as a status.
            var found = await ProjectDiscoveryService.DiscoverAsync(ProjectDiscoveryOptions.Default());

            if (found.Count == 0)
            {
                _usage.TrackRun("projects.discover_projects", "ok");
                ShowStatus(InfoBarSeverity.Warning, "没有找到项目记录", "Unity Hub 和 UE 编辑器里都没有项目记录，可能是还没用它们打开过项目。点“手动添加”选择项目文件夹就行。");
                return;
            }

            var (fresh, reattached) = await ReattachMovedAsync(found);
            // The return value of AddOrUpdateAsync is taken as the added count.
            var added = fresh.Count > 0 ? await _store.AddOrUpdateAsync(fresh) : 0;
            // Example: 10 found, 6 added and 1 reattached give 3 that were already listed.
            var already = found.Count - added - reattached.Count;

            _usage.TrackRun("projects.discover_projects", "ok");
            ShowStatus(
                InfoBarSeverity.Success,
                added > 0 ? $"新加了 {added} 个项目"
                : reattached.Count > 0 ? $"接上了 {reattached.Count} 个挪了位置的项目" : "没有新项目",
                (added == found.Count ? $"一共找到 {found.Count} 个项目，都加进来了。"
                    : already > 0 ? $"一共找到 {found.Count} 个项目，其中 {already} 个之前就在列表里。"
                    : $"一共找到 {found.Count} 个项目。") + ReattachedText(reattached));

            // Reloads after reporting, so the new projects appear with their editor plans.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _usage.TrackRun("projects.discover_projects", "fail");
            ShowStatus(InfoBarSeverity.Error, "查找项目时出错", $"{ex.Message}。可以改用“手动添加”选择项目文件夹。");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task AddFoldersAsync()
    {
        // The dialog runs before IsBusy is set, so cancelling it leaves the page untouched.
        var folders = _dialogs.PickFolders("选择 Unity 或 UE 项目文件夹（可以多选）");
        if (folders.Count == 0)
        {
            return;
        }

        _usage.TrackSelect("projects.add");

        var projects = new List<GameProject>();
        var rejected = new List<string>();
        foreach (var folder in folders)
        {
            // Each folder is inspected in turn; folders without a recognized project are collected
            // by name for the warning.
            var inspected = ProjectInspector.Inspect(folder);
            if (inspected is null)
            {
                rejected.Add(Path.GetFileName(folder.TrimEnd('\\')));
                continue;
            }

            // Marks these projects as added by hand.
            inspected.Source = "manual";
            projects.Add(inspected);
        }

        // This method has no catch: a store failure propagates, but the finally block still clears
        // IsBusy.
        IsBusy = true;

        try
        {
            // When nothing valid was picked, the store is skipped and empty lists take its place.
            var (fresh, reattached) = projects.Count > 0
                ? await ReattachMovedAsync(projects)
                : ([], []);
            var added = fresh.Count > 0 ? await _store.AddOrUpdateAsync(fresh) : 0;

            // Rejections take priority in the message, which still includes the added and
            // reattached totals.
            if (rejected.Count > 0)
            {
                ShowStatus(
                    InfoBarSeverity.Warning,
                    added + reattached.Count > 0 ? $"加了 {added + reattached.Count} 个项目，有 {rejected.Count} 个文件夹不是项目" : "选的文件夹不像 Unity 或 UE 项目",
                    $"“{string.Join("”“", rejected)}”里没有找到项目文件。请选项目的根文件夹：Unity 项目里有 Assets 和 ProjectSettings，UE 项目里有 .uproject 文件。{ReattachedText(reattached)}");
            }
            else if (reattached.Count > 0)
            {
                ShowStatus(
                    InfoBarSeverity.Success,
                    added > 0 ? $"加了 {added + reattached.Count} 个项目" : reattached.Count == 1 ? "找回了原来的记录" : $"找回了 {reattached.Count} 个项目原来的记录",
                    ReattachedText(reattached));
            }
            else
            {
                ShowStatus(
                    InfoBarSeverity.Success,
                    added > 0 ? $"加了 {added} 个项目" : "这些项目已经在列表里了",
                    added > 0 ? "点“打开”就会用对应版本的编辑器打开。" : "已经更新了它们的引擎版本。");
            }

            await LoadAsync();
            // Recorded as "ok" when at least one chosen folder was a project, even if it was
            // already listed.
            _usage.TrackRun("projects.add", projects.Count > 0 ? "ok" : "fail");

            // 刚加的那个落到可见位置上，省得你还要自己去找一遍
            if (projects.Count > 0)
            {
                // Runs after LoadAsync, because only then does _all contain the new item to
                // select.
                SelectByPath(projects[0].Path);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SelectByPath(string path)
    {
        // Matches on the normalized path key, because the stored path may be spelled differently
        // from the one picked.
        var key = ProjectStore.NormalizePathKey(path);
        var item = _all.FirstOrDefault(p => ProjectStore.NormalizePathKey(p.Path) == key);

        if (item is null)
        {
            return;
        }

        // Clears the search when the item is filtered out; that re-filters, after which the item
        // can be selected.
        if (!Projects.Contains(item))
        {
            SearchText = "";
        }

        SelectedProject = item;
    }

    [RelayCommand]
    private void CloseStatus()
    {
        // Stopping the timer first keeps an earlier timer tick from acting after the bar is
        // closed.
        _statusTimer.Stop();
        IsStatusOpen = false;
    }

    /// <summary>
    /// Declared as a field initializer, so it exists before the constructor attaches the Tick
    /// handler.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(6) };

    /// <summary>
    /// Records the message in the status properties and sends it to AppNotification as a toast;
    /// autoHide defaults to true.
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message, bool? autoHide = null)
    {
        _statusTimer.Stop();
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        // The inline bar is kept closed; the toast shows the message.
        IsStatusOpen = false;

        AppNotification.ShowToast(severity, title, message, autoHide ?? true);
    }

    public string UpdateActionButtonText => AppLinks.UpdateActionButtonText;

    private void InitUpdateBanner(AppUpdateCoordinator updates)
    {
        _updates = updates;
        _updates.StateChanged += (_, _) => SyncUpdateBannerState();
        // Syncs once right away so the banner reflects state that existed before the subscription.
        SyncUpdateBannerState();
    }

    private void SyncUpdateBannerState()
    {
        // StateChanged may arrive on another thread, so the method re-posts itself to the UI
        // dispatcher. With no application dispatcher it runs on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(SyncUpdateBannerState);
            return;
        }

        ShowUpdateBanner = _updates.ShouldShowProjectBanner;
        UpdateBannerHeadline = _updates.BannerHeadline;
        UpdateBannerSummary = _updates.SummaryText;
    }

    [RelayCommand]
    private Task ShowUpdateNotesAsync() => _updates.ShowAvailableUpdateNotesAsync();

    [RelayCommand]
    private async Task GoToStoreUpdateAsync()
    {
        var outcome = await _updates.GoToStoreUpdateAsync();

        // A completed install gets a modal notice; otherwise a non-blank status message becomes a
        // toast whose title depends on whether the in-app store flow was used.
        if (outcome.InstalledCompleted)
        {
            await DialogService.ShowNoticeAsync(
                "新版本已经装好",
                outcome.StatusMessage,
                "知道了");
        }
        else if (!string.IsNullOrWhiteSpace(outcome.StatusMessage))
        {
            ShowStatus(
                InfoBarSeverity.Informational,
                outcome.UsedStoreInApp ? "更新未完成" : "已打开更新页面",
                outcome.StatusMessage);
        }
    }

    [RelayCommand]
    private void DismissUpdateBanner() => _updates.DismissBanner();

    private void InitNewsBanner(AppNewsCoordinator news)
    {
        _news = news;
        _news.StateChanged += (_, _) => SyncNewsBannerState();
        SyncNewsBannerState();
    }

    private void SyncNewsBannerState()
    {
        // Same dispatcher marshalling as the update banner, for news state changes.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(SyncNewsBannerState);
            return;
        }

        ShowNewsBanner = _news.ShouldShowProjectBanner;
        NewsBannerBadge = _news.BannerBadgeText;
        NewsBannerHeadline = _news.BannerHeadline;
        NewsBannerSummary = _news.BannerSummary;
        IsUrgentNewsBanner = _news.IsUrgentBanner;
    }

    [RelayCommand]
    private Task ShowNewsDetailAsync() => _news.ShowActiveBannerDetailAsync();

    [RelayCommand]
    private void DismissNewsBanner() => _news.DismissBanner();
    /// <summary>
    /// Stores the discover, promotion and watch services, restores the collapsed state, and
    /// subscribes to their change events.
    /// </summary>
    private void InitDiscoverStrip(
        DiscoverService discoverService,
        DiscoverNavigator discoverNavigator,
        PromotionCoordinator promotionCoordinator,
        WatchedFolderMonitor watch)
    {
        _discoverService = discoverService;
        _discoverNavigator = discoverNavigator;
        _promotionCoordinator = promotionCoordinator;
        _watch = watch;

        // The collapsed state persists across sessions through settings and is written back by
        // ToggleDiscoverCollapsed.
        IsDiscoverStripCollapsed = _settings.Current.ProjectsDiscoverCollapsed;
        IsDiscoverEnabled = _discoverNavigator.IsDiscoverEnabled;

        // Disabling clears every strip cache and the promotion. Enabling resets the fetch time so
        // the next load goes to the network, and loads now only if the page is showing.
        _discoverNavigator.ConfigUpdated += (_, cfg) =>
        {
            IsDiscoverEnabled = cfg.DiscoverEnabled;
            if (!cfg.DiscoverEnabled)
            {
                _discoverStripAll.Clear();
                _activeProjectTopPromo = null;
                DiscoverStripItems.Clear();
                HasDiscoverStripItems = false;
                return;
            }

            _discoverLastFetchedUtc = DateTime.MinValue;
            if (_isActive)
            {
                _ = LoadDiscoverStripAsync();
            }
        };

        // An active page refreshes the promotion. Otherwise the promotion is dropped only when the
        // coordinator is inactive; a still-active coordinator is refreshed on the next visit by
        // LoadDiscoverStripAsync.
        _promotionCoordinator.PromotionsChanged += (_, _) =>
        {
            if (_isActive && IsDiscoverEnabled)
            {
                _ = RefreshProjectTopPromotionAsync();
            }
            else if (!_promotionCoordinator.IsActive)
            {
                _activeProjectTopPromo = null;
                SyncDiscoverStripVisibleItems();
            }
        };

        // The reminder is updated on each monitor change and once now, for items found before
        // subscribing.
        _watch.Changed += (_, _) => UpdateWatchReminder();
        UpdateWatchReminder();
    }

    /// <summary>宽布局条块张数随页面宽度变化（≥900→5，≥690→4，否则 3）。</summary>
    public void UpdateDiscoverStripWidth(double containerWidth)
    {
        // Zero or negative widths come from layout before measuring and are ignored.
        if (containerWidth <= 0)
        {
            return;
        }

        // Example: a width of 800 fails the 900 test and passes 690, giving 4 slots; 600 gives 3.
        var maxSlots = containerWidth >= 900 ? StripMaxCards : containerWidth >= 690 ? 4 : 3;

        // Skips re-slicing when neither the slot count nor the bound column count would change.
        if (maxSlots == _discoverMaxSlots && DiscoverStripColumns == maxSlots)
        {
            return;
        }

        _discoverMaxSlots = maxSlots;
        DiscoverStripColumns = maxSlots;
        SyncDiscoverStripVisibleItems();
    }

    [RelayCommand]
    private void ToggleDiscoverCollapsed()
    {
        IsDiscoverStripCollapsed = !IsDiscoverStripCollapsed;
        // Saved immediately, so the choice holds even if the app closes without another settings
        // save.
        _settings.Current.ProjectsDiscoverCollapsed = IsDiscoverStripCollapsed;
        _settings.Save();
    }

    [RelayCommand]
    private void OpenDiscoverPage() => _discoverNavigator.OpenDiscover();

    [RelayCommand]
    private void OpenDiscoverCard(DiscoverCardItem? card)
    {
        if (card is not null)
        {
            _discoverNavigator.OpenDetail(card.RawItem);
        }
    }

    [RelayCommand]
    private void IgnoreWatched()
    {
        // Copies NewItems before MarkSeen, which may change that collection.
        var paths = _watch.NewItems.ToList();
        if (paths.Count > 0)
        {
            _watch.MarkSeen(paths);
        }
    }

    [RelayCommand]
    private void OpenWatchedAssets()
    {
        // Asks the asset library to process watched items, then navigates so the request runs on
        // that page.
        _assetLibrary.RequestRecognizeWatched();
        _navigation.Navigate(typeof(AssetLibraryPage));
    }

    private void UpdateWatchReminder()
    {
        // Only folders with new items count, both for the total and for naming a single source
        // folder.
        var fromFolders = _watch.Folders.Where(f => f.New.Count > 0).ToList();
        var pending = fromFolders.SelectMany(f => f.New).ToList();

        WatchNewCount = pending.Count;
        if (pending.Count == 0)
        {
            WatchReminderText = string.Empty;
            return;
        }

        // Up to three names are joined; for example, 5 new items show three names plus a suffix
        // marking more.
        var names = string.Join("、", pending.Take(3).Select(FormatWatchItemName));
        var suffix = pending.Count > 3 ? " 等" : string.Empty;

        var source = fromFolders.Count == 1 ? $"「{fromFolders[0].Name}」里" : "监视的文件夹里";
        WatchReminderText = $"{source}来了 {pending.Count} 个新素材：{names}{suffix}";
    }

    private static string FormatWatchItemName(string path)
    {
        // Trailing separators are trimmed so a folder path still yields its last name; directories
        // keep the full name and files lose their extension.
        var name = Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        return Directory.Exists(path) ? name : Path.GetFileNameWithoutExtension(name);
    }

    private async Task LoadDiscoverStripAsync()
    {
        // A disabled strip loads nothing; enabling it through config triggers a fresh load.
        if (!IsDiscoverEnabled)
        {
            return;
        }

        // Each load registers its own source with CancellationSlot; the using declaration disposes
        // it when the method returns.
        using var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _discoverStripCts, cts);
        var ct = cts.Token;

        // One query object feeds both the cached peek and the network fetch.
        var query = new DiscoverQuery(string.Empty, "all", false, string.Empty, 1, 5);
        // The promotion refresh runs alongside the card load, because it fills a different slot.
        _ = RefreshProjectTopPromotionAsync();

        try
        {
            // The cached list is peeked on a thread-pool thread. ConfigureAwait(true) brings the
            // continuation back to the UI context, where the bound collections are changed.
            var instant = await Task.Run(
                () => _discoverService.PeekCachedDiscoverList(query),
                ct)
                .ConfigureAwait(true);

            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Cached data shows at once when enabled, before any network round trip.
            if (instant?.Data.Enabled == true)
            {
                ApplyDiscoverStripResponse(instant.Data);
            }

            // Skips the network when the last fetch was under two minutes ago and cards exist. For
            // example, cards fetched 90 seconds ago are reused, while an empty strip always
            // refetches.
            if (DateTime.UtcNow - _discoverLastFetchedUtc <= StripRefreshInterval
                && _discoverStripAll.Count > 0)
            {
                return;
            }

            var fresh = await _discoverService.GetDiscoverListAsync(query, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // The fetch time is recorded even when the fetch reports failure, so with cards
            // present the next retry waits for the interval.
            _discoverLastFetchedUtc = DateTime.UtcNow;
            if (fresh.IsSuccess && fresh.Data.Enabled)
            {
                ApplyDiscoverStripResponse(fresh.Data);
            }
            else if (fresh.IsSuccess && !fresh.Data.Enabled)
            {
                // A successful answer with the feature disabled turns the strip off locally and
                // clears its cards.
                IsDiscoverEnabled = false;
                _discoverStripAll.Clear();
                DiscoverStripItems.Clear();
                HasDiscoverStripItems = false;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            CancellationSlot.Release(ref _discoverStripCts, cts);
        }
    }

    private void ApplyDiscoverStripResponse(DiscoverListResponse response)
    {
        var cfg = _discoverNavigator.CurrentConfig;
        // Items with no category always pass. Otherwise the response's own category flag decides,
        // and the current config decides only for categories the response does not list. At most
        // five items are kept, whatever the width.
        var filtered = response.Items
            .Where(item => string.IsNullOrEmpty(item.Category)
                           || (response.CategoriesEnabled.TryGetValue(item.Category, out var catOn) ? catOn : cfg.IsCategoryEnabled(item.Category)))
            .Take(StripMaxCards)
            .ToList();

        _discoverStripAll.Clear();
        foreach (var item in filtered)
        {
            // A cover already in the image cache is used at once; the rest are downloaded by
            // StartDiscoverStripImageCaching.
            var local = _discoverService.Cache.TryGetCachedImagePath(item.CoverImageUrl);
            _discoverStripAll.Add(new DiscoverCardItem(item, local));
        }

        HasDiscoverStripItems = _discoverStripAll.Count > 0;
        // The collapsed bar teases the first card's category and title, or falls back to the
        // default text when there are none.
        DiscoverCollapsedTeaser = _discoverStripAll.Count > 0
            ? $"{_discoverStripAll[0].CategoryDisplayName} · {_discoverStripAll[0].Title}"
            : "免费素材、限时免费与实用技巧";

        SyncDiscoverStripVisibleItems();
        StartDiscoverStripImageCaching();
    }

    private void SyncDiscoverStripVisibleItems()
    {
        // The promotion needs at least two slots so that at least one card still shows beside it.
        var canUseProjectTop = _promotionCoordinator.IsActive
                               && _activeProjectTopPromo is not null
                               && _discoverMaxSlots >= 2;
        // Example: 4 slots with an active promotion leave 3 cards followed by the promotion;
        // without it all 4 slots go to cards.
        var itemSlots = canUseProjectTop ? _discoverMaxSlots - 1 : _discoverMaxSlots;
        var show = Math.Min(itemSlots, _discoverStripAll.Count);

        DiscoverStripItems.Clear();
        for (var i = 0; i < show; i++)
        {
            DiscoverStripItems.Add(_discoverStripAll[i]);
        }

        if (canUseProjectTop && _activeProjectTopPromo is not null)
        {
            DiscoverStripItems.Add(_activeProjectTopPromo);
        }

        // Visibility follows what is actually shown, including the case where only the promotion
        // is present.
        HasDiscoverStripItems = DiscoverStripItems.Count > 0;
    }

    private async Task RefreshProjectTopPromotionAsync()
    {
        // When the strip or the promotions are off, the promotion slot is cleared and the strip
        // re-sliced right away.
        if (!IsDiscoverEnabled || !_promotionCoordinator.IsActive)
        {
            _activeProjectTopPromo = null;
            SyncDiscoverStripVisibleItems();
            return;
        }

        using var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _promoStripCts, cts);
        var ct = cts.Token;

        try
        {
            // Requests one item for the "project_top" placement; an empty result clears the slot.
            var items = await _promotionCoordinator
                .SelectForPlacementAsync("project_top", 1, cancellationToken: ct)
                .ConfigureAwait(true);

            if (ct.IsCancellationRequested)
            {
                return;
            }

            _activeProjectTopPromo = items.Count > 0 ? items[0] : null;
            SyncDiscoverStripVisibleItems();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            CancellationSlot.Release(ref _promoStripCts, cts);
        }
    }

    private void StartDiscoverStripImageCaching()
    {
        // Any earlier download pass is cancelled before the cards it was filling are replaced.
        CancellationSlot.Cancel(ref _discoverStripImageCts);
        // Only cards with a cover URL and no local file yet need downloading.
        var snapshot = _discoverStripAll
            .Where(c => !string.IsNullOrWhiteSpace(c.RawItem.CoverImageUrl) && string.IsNullOrEmpty(c.LocalCoverPath))
            .ToList();

        if (snapshot.Count == 0)
        {
            return;
        }

        // Not a using declaration: the background task owns this source and disposes it when it
        // finishes.
        var cts = new CancellationTokenSource();
        CancellationSlot.Replace(ref _discoverStripImageCts, cts);
        var ct = cts.Token;

        _ = Task.Run(async () =>
        {
            using (cts)
            {
                try
                {
                    foreach (var card in snapshot)
                    {
                        // Cancellation is checked between cards, so a newer pass stops this one
                        // after its current download.
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }

                        // Downloads run one at a time off the UI thread; an empty result skips the
                        // card.
                        var local = await _discoverService.ResolveOrDownloadImageAsync(card.RawItem.CoverImageUrl, ct)
                            .ConfigureAwait(false);
                        if (ct.IsCancellationRequested || string.IsNullOrEmpty(local))
                        {
                            continue;
                        }

                        // LocalCoverPath is bound to the view, so it is set on the UI dispatcher,
                        // and the token is checked again when the posted callback runs.
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher is null || dispatcher.CheckAccess())
                        {
                            if (!ct.IsCancellationRequested)
                            {
                                card.LocalCoverPath = local;
                            }
                        }
                        else
                        {
                            dispatcher.BeginInvoke(() =>
                            {
                                if (!ct.IsCancellationRequested)
                                {
                                    card.LocalCoverPath = local;
                                }
                            });
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Releases the slot only for this pass's own source, paired with the Replace
                    // above.
                    CancellationSlot.Release(ref _discoverStripImageCts, cts);
                }
            }
        });
    }
}
