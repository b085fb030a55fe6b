/*
 * Runs the cache cleanup page: it lists every stored project, finds each project's cache folders
 * on a background thread, measures them item by item, and sends the checked items to the recycle
 * bin through the cleaner. Navigation drives loading. Prepare and MarkProjectsChanged raise
 * _needsReload, and OnNavigatedToAsync reloads only while that flag is set and no clean is
 * running. Each reload takes a new _loadVersion, so an older reload that finishes late drops its
 * results. Measuring runs under a token source that a new run or leaving the page cancels. An
 * optional shared group of machine-wide caches goes through the same totals, measuring and
 * cleaning paths, and Stage (Preview, Cleaning, Done) gates the commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Wpf.Ui;
using WpfApplication = System.Windows.Application;
using WpfWindow = System.Windows.Window;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class CacheCleanupViewModel : ObservableObject, INavigationAware
{
    private readonly ProjectStore _store;
    private readonly CacheCleaner _cleaner;
    private readonly IRecycleBin _recycleBinService;
    /// <summary>
    /// Set only when the injected recycle bin is a WindowsRecycleBin; CleanAsync uses it to give
    /// the shell an owner window, and other implementations skip that step.
    /// </summary>
    private readonly WindowsRecycleBin? _recycleBin;
    private readonly IDialogService _dialogs;
    private readonly INavigationService _navigation;
    private readonly AppSettingsService _settings;
    private readonly FeatureUsageTracker _usage;

    /// <summary>
    /// Token source of the latest measuring run; MeasureAllAsync compares its own source to this by
    /// reference to tell whether it is still the current run.
    /// </summary>
    private CancellationTokenSource? _measureCts;
    /// <summary>
    /// Non-null only while CleanAsync awaits the cleaner, so StopCleaning does nothing at any other
    /// time.
    /// </summary>
    private CancellationTokenSource? _cleanCts;
    /// <summary>
    /// Project ids to pre-check on the next reload; null means every project starts checked.
    /// </summary>
    private IReadOnlyCollection<string>? _pendingSelection;
    /// <summary>
    /// Starts true so the first navigation to the page loads the list.
    /// </summary>
    private bool _needsReload = true;
    private bool _isActive;
    /// <summary>
    /// Bumped by every reload; a reload that sees a different value after an await stops there.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<CacheGroupViewModel> Groups { get; } = [];

    /// <summary>占用最多的几个项目，按占用排一下，用来画那几条横条。</summary>
    public ObservableCollection<CacheUsageRow> CacheRows { get; } = [];

    /// <summary>
    /// Stays null until the user scans shared caches; ReloadAsync resets it to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSharedGroup), nameof(ShowSharedPrompt))]
    private CacheGroupViewModel? _sharedGroup;

    /// <summary>
    /// Moving the stage re-evaluates the clean, rescan and shared-scan commands, so none of them
    /// can start during a clean.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreview), nameof(IsCleaning), nameof(IsDone), nameof(ShowSharedPrompt))]
    [NotifyCanExecuteChangedFor(nameof(CleanCommand), nameof(RescanCommand), nameof(ScanSharedCommand))]
    private CleanupStage _stage = CleanupStage.Preview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoProjects), nameof(ShowCacheCard))]
    private bool _isLoaded;

    /// <summary>
    /// Upper bound on the rows in the usage bar chart built by UpdateCacheSummary.
    /// </summary>
    private const int CacheRowLimit = 5;

    [ObservableProperty] private bool _hasCacheRows;
    [ObservableProperty] private bool _noCacheFound;
    [ObservableProperty] private bool _showMeasuringRowsHint;
    [ObservableProperty] private string _cautionText = "";
    [ObservableProperty] private bool _hasCaution;
    [ObservableProperty] private string _cacheProblemText = "";
    [ObservableProperty] private bool _hasCacheProblem;
    [ObservableProperty] private string _cacheStatusText = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StopMeasuringCommand))]
    private bool _isMeasuring;

    [ObservableProperty] private string _measuringText = "";

    /// <summary>
    /// CanClean checks checkboxes, not bytes, so UpdateTotals also raises CleanCommand's change
    /// explicitly.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CleanCommand))]
    private long _selectedBytes;

    [ObservableProperty] private string _selectedText = "0 B";
    [ObservableProperty] private string _selectedSummary = "";

    [ObservableProperty] private double _cleanProgress;
    [ObservableProperty] private string _cleanProgressText = "";

    public ObservableCollection<CleanupResultViewModel> Results { get; } = [];

    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private bool _hasFreed;
    [ObservableProperty] private string _resultSummary = "";
    public ObservableCollection<CleanupStat> ResultStats { get; } = [];

    [ObservableProperty] private bool _isStatusOpen;
    [ObservableProperty] private string _statusTitle = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;

    public CacheCleanupViewModel(
        ProjectStore store,
        CacheCleaner cleaner,
        IRecycleBin recycleBin,
        IDialogService dialogs,
        INavigationService navigation,
        AppSettingsService settings,
        FeatureUsageTracker usage)
    {
        _store = store;
        _cleaner = cleaner;
        _recycleBinService = recycleBin;
        _recycleBin = recycleBin as WindowsRecycleBin;
        _dialogs = dialogs;
        _navigation = navigation;
        _settings = settings;
        _usage = usage;
    }

    public bool HasSharedGroup => SharedGroup is not null;
    public bool ShowSharedPrompt => SharedGroup is null && IsPreview;
    public bool IsPreview => Stage == CleanupStage.Preview;
    public bool IsCleaning => Stage == CleanupStage.Cleaning;
    public bool IsDone => Stage == CleanupStage.Done;
    public bool ShowNoProjects => IsLoaded && Groups.Count == 0;
    public bool ShowCacheCard => IsLoaded && Groups.Count > 0;

    /// <summary>项目库有变化（比如删了项目），回来时重新列一遍。</summary>
    public void MarkProjectsChanged()
    {
        // During a clean the flag is left as it is, so the group list being cleaned is not torn
        // down.
        if (IsCleaning) return;
        _pendingSelection = null;
        _needsReload = true;
    }

    /// <summary>从主页跳过来。只带着项目 id，页面自己读数据库，不共享列表。</summary>
    public void Prepare(IReadOnlyCollection<string> projectIds)
    {
        _pendingSelection = projectIds;
        _needsReload = true;
        // If the page is already showing, reload at once instead of waiting for the next
        // navigation; the task is not awaited.
        if (_isActive) _ = OnNavigatedToAsync();
    }

    public async Task OnNavigatedToAsync()
    {
        _isActive = true;
        // While cleaning, the flag stays set and nothing reloads; ShowReport later clears it, so
        // the result screen survives leaving and returning.
        if (_needsReload && !IsCleaning)
        {
            // Cleared before the await so a second navigation during the load does not start
            // another reload.
            _needsReload = false;
            await ReloadAsync(_pendingSelection);
            return;
        }
        // 从别的页面切回来：上次没算完就接着算，省得一直空着。
        if (IsPreview && Groups.Any(g => !g.AllMeasured)) StartMeasuring();
    }

    public Task OnNavigatedFromAsync()
    {
        _isActive = false;
        // Stops measuring when leaving; OnNavigatedToAsync restarts it for groups that are still
        // unmeasured.
        _measureCts?.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>重新列出所有项目、认出各自的缓存。数据库和目录都要伸手，放到后台。</summary>
    private async Task ReloadAsync(IReadOnlyCollection<string>? selection)
    {
        // The version is captured before any await so later checks can tell whether a newer reload
        // has started.
        var version = ++_loadVersion;
        _measureCts?.Cancel();
        Stage = CleanupStage.Preview;
        IsStatusOpen = false;
        Results.Clear();
        Groups.Clear();
        SharedGroup = null;
        IsLoaded = false;

        IReadOnlyList<GameProject> projects;
        // A store failure goes to the status bar and ends the reload with the group list left
        // empty.
        try { projects = await _store.GetAllAsync(); }
        catch (Exception ex)
        {
            // 记录列表读不出来内容仍在磁盘、别的窗口可能正用着，读不到就直说，别当“没有项目”。
            ShowStatus(InfoBarSeverity.Error, "读不出项目列表", $"本地数据库打不开：{ex.Message}。关掉其他正在使用技艺宝盒的窗口后再试。");
            IsLoaded = true;
            return;
        }
        // Another reload began during the await; adding these groups would mix two lists.
        if (version != _loadVersion) return;

        // Sorting on a bool descending puts selected projects first and keeps store order inside
        // each half: with selection {B} and projects A, B, C the order is B, A, C.
        var ordered = projects
            .OrderByDescending(p => selection is null || selection.Contains(p.Id))
            .ToList();
        foreach (var project in ordered)
        {
            var checkedIt = selection is null || selection.Contains(project.Id);
            // UpdateTotals is the change callback, so toggling a checkbox in any group refreshes
            // the page totals.
            Groups.Add(new CacheGroupViewModel(project, project.Name, project.Path, checkedIt, UpdateTotals));
        }
        IsLoaded = true;
        // ShowNoProjects and ShowCacheCard read Groups.Count, which raises no property change, so
        // they are raised by hand.
        OnPropertyChanged(nameof(ShowNoProjects));
        OnPropertyChanged(nameof(ShowCacheCard));
        UpdateTotals();

        // Cache scanning and in-use checks both touch the disk, so they run off the UI thread in
        // one pass; the list keeps the order of ordered, which is the order of Groups.
        var scans = await Task.Run(() => ordered
            .Select(p => (Scan: CacheScanner.FindProjectCaches(p), InUse: SafeInUse(p)))
            .ToList());
        // Besides dropping stale work, this keeps index i valid: a newer reload may have cleared
        // or refilled Groups.
        if (version != _loadVersion) return;

        for (var i = 0; i < scans.Count; i++)
        {
            var group = Groups[i];
            var (scan, inUse) = scans[i];
            group.ProblemText = scan.Problem;
            group.InUseText = inUse;
            // Index i pairs each scan with its group because both lists follow the same ordering.
            group.SetItems(scan.Items.Select(item => new CacheItemViewModel(group, item)));
        }
        UpdateTotals();
        StartMeasuring();
    }

    /// <summary>
    /// Any exception from the in-use check becomes null, which the group treats as having no in-use
    /// reason.
    /// </summary>
    private static string? SafeInUse(GameProject project)
    {
        try { return ProjectUsageChecker.FindInUseReason(project); }
        catch { return null; }
    }

    // ---- 大小 ----

    private void StartMeasuring()
    {
        // Cancelling first means only one measuring loop updates items at a time.
        _measureCts?.Cancel();
        var cts = new CancellationTokenSource();
        _measureCts = cts;
        _ = MeasureAllAsync(cts);
    }

    private async Task MeasureAllAsync(CancellationTokenSource cts)
    {
        // 先量勾上的，再量别的，省得用户等到没勾的也算完。
        var groups = Groups.OrderByDescending(g => g.IsChecked).ToList();
        if (SharedGroup is { } shared) groups.Add(shared);
        var pending = groups.Where(g => !g.AllMeasured).ToList();
        // Returning before IsMeasuring is set leaves the measuring text and flag untouched when
        // nothing is left to measure.
        if (pending.Count == 0) return;

        IsMeasuring = true;
        try
        {
            var done = 0;
            foreach (var group in pending)
            {
                MeasuringText = $"正在计算“{group.Title}”（{done + 1}/{pending.Count}）…";
                group.IsMeasuring = true;
                try
                {
                    foreach (var item in group.Items.Where(i => !i.IsMeasured))
                    {
                        // Cancellation throws OperationCanceledException here and leaves both
                        // loops at once; the measured size lands on item.Item and RefreshSize
                        // copies it into the view model.
                        await CacheScanner.MeasureAsync(item.Item, cts.Token);
                        item.RefreshSize();
                        item.ApplyRecycleCheck(_recycleBinService);
                        group.Recalculate();
                        UpdateTotals();
                    }
                }
                finally { group.IsMeasuring = false; group.Recalculate(); }
                done++;
            }
            MeasuringText = "";
            // Usage is recorded only when every pending group finished measuring.
            _usage.TrackSelect("cache_cleanup");
        }
        catch (OperationCanceledException)
        {
            // 停下的那一项作废：量到一半的算出来是低估，显示“00.5 MB 可清理”反而更吓人。
            foreach (var item in groups.SelectMany(g => g.Items).Where(i => !i.IsMeasured)) item.MarkNotMeasured();
            // A run cancelled because a newer one started stays silent, so it cannot overwrite the
            // newer run's text.
            if (ReferenceEquals(_measureCts, cts)) MeasuringText = "已停止计算。没算完的项也可以清理，或者点“重新计算”。";
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_measureCts, cts)) MeasuringText = $"计算大小时出错：{ex.Message}";
        }
        finally
        {
            // Only the current run clears IsMeasuring; a superseded run would otherwise switch off
            // the new run's indicator.
            if (ReferenceEquals(_measureCts, cts)) IsMeasuring = false;
            UpdateTotals();
        }
    }

    /// <summary>
    /// The summary's hints depend on IsMeasuring, so they are rebuilt whenever it flips.
    /// </summary>
    partial void OnIsMeasuringChanged(bool value) => UpdateCacheSummary();

    private bool CanStopMeasuring() => IsMeasuring;

    [RelayCommand(CanExecute = nameof(CanStopMeasuring))]
    private void StopMeasuring() => _measureCts?.Cancel();

    // ---- 选择 ----

    private bool CanRescan() => IsPreview || IsDone;

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private async Task RescanAsync()
    {
        // 重新算一遍：已经算过的项还会重算，用户手动“重新计算”就是要刷新。
        var selection = Groups.Where(g => g.IsChecked && g.Project is not null)
            .Select(g => g.Project!.Id).ToList();
        var hadShared = SharedGroup is not null;
        await ReloadAsync(selection);
        if (hadShared) await LoadSharedAsync();
    }

    [RelayCommand]
    private void SelectAll(string? value)
    {
        // Any value other than "none", null included, checks every project group; the shared group
        // is not touched.
        var check = value != "none";
        foreach (var group in Groups) group.IsChecked = check;
    }

    private void UpdateTotals()
    {
        // The shared group, when present, is counted together with the project groups.
        var allGroups = Groups.Concat(SharedGroup is { } shared ? new[] { shared } : Array.Empty<CacheGroupViewModel>()).ToList();
        foreach (var group in allGroups)
            group.Recalculate();

        SelectedBytes = allGroups.Sum(g => g.SelectedBytes);
        SelectedText = ByteSize.Format(SelectedBytes);

        var list = allGroups.Where(g => g.IsChecked).ToList();
        var itemCount = list.Sum(g => g.Items.Count(i => i.IsChecked));
        // Projects are counted only for non-shared groups with at least one checked item.
        var projectCount = list.Count(g => !g.IsShared && g.Items.Any(i => i.IsChecked));
        var anyNotMeasured = list.Any(g => g.Items.Any(i => i.IsChecked && !i.IsMeasured));
        // Checked groups flagged as in use are counted here and reported as skipped in the
        // summary.
        var lockedProjects = list.Count(g => g.HasInUse && g.Items.Any(i => i.IsChecked));
        SelectedSummary = itemCount == 0
            ? "还没有勾选要清理的缓存。在下面勾选项目和缓存类别。"
            : $"已勾选 {projectCount} 个项目里的 {itemCount} 类缓存"
              + (list.Any(g => g.IsShared && g.Items.Any(i => i.IsChecked)) ? "（含公共缓存）" : "")
              + (anyNotMeasured ? "，还有的没算完，实际可能更多。" : "。")
              + (lockedProjects > 0 ? $"其中 {lockedProjects} 个项目正被编辑器打开，清理时会跳过，没有算进上面的数字。" : "");
        // CanClean depends on checkboxes, which SelectedBytes alone does not track.
        CleanCommand.NotifyCanExecuteChanged();
        UpdateCacheSummary();
    }

    private void UpdateCacheSummary()
    {
        var all = Groups.ToList();
        // A group counts as done once scanned and either fully measured or marked with a problem;
        // the shared group is not part of this summary.
        var scanned = all.Where(g => g.IsScanned && (g.HasProblem || g.AllMeasured)).ToList();
        var calculated = scanned.Where(g => !g.HasProblem).ToList();
        var problems = scanned.Count(g => g.HasProblem);
        var caution = all.Sum(g => g.CautionBytes);

        HasCaution = caution > 0;
        CautionText = $"另有 {ByteSize.Format(caution)} 标“谨慎”的缓存默认不勾选。";

        // The bar chart shows at most five groups with safe bytes, largest first, and skips
        // problem groups.
        var top = all.Where(g => !g.HasProblem && g.SafeBytes > 0).OrderByDescending(g => g.SafeBytes).Take(CacheRowLimit).ToList();
        var maxBytes = top.Count == 0 ? 0 : top[0].SafeBytes;
        CacheRows.Clear();
        foreach (var g in top)
            CacheRows.Add(new CacheUsageRow(g.Title, g.EngineBadge, ByteSize.Format(g.SafeBytes),
                maxBytes == 0 ? 0 : Math.Max(2.0, 100.0 * g.SafeBytes / maxBytes)));
        HasCacheRows = CacheRows.Count > 0;

        // The hint shows while there are projects but no rows yet and measuring or scanning is
        // still going.
        ShowMeasuringRowsHint = !HasCacheRows && (IsMeasuring || all.Any(g => !g.IsScanned)) && all.Count > 0;
        // "No cache found" needs every hint gone and at least one problem-free group fully
        // measured.
        NoCacheFound = !IsMeasuring && !ShowMeasuringRowsHint && all.Count > 0 && !HasCacheRows && calculated.Count > 0;

        HasCacheProblem = problems > 0;
        CacheProblemText = $"{problems} 个项目找不到文件夹或认不出来，没有算进去。";
        // Count text shows progress while anything is measuring or unscanned, otherwise the plain
        // total.
        CacheStatusText = all.Count == 0 ? "" : IsMeasuring || all.Any(g => !g.IsScanned)
            ? $"已算 {scanned.Count}/{all.Count} 个项目"
            : $"共 {all.Count} 个项目";
    }

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private async Task ScanSharedAsync()
    {
        // The notice appears once; accepting it is saved in settings so later scans go straight
        // through.
        if (!_settings.Current.SharedCacheNoticeAccepted)
        {
            var ok = await _dialogs.ConfirmAsync("看看电脑上的公共缓存",
                "技艺宝盒会读取下面这些位置，算一算占了多大：\n\n"
                + "•  Epic 启动器的设置文件（找到素材缓存 VaultCache 放在哪）\n"
                + "•  Epic 启动器默认的 VaultCache 文件夹\n"
                + "•  UE 所有项目共用的着色器缓存（%LOCALAPPDATA%\\UnrealEngine\\Common\\DerivedDataCache）\n\n"
                + "算完以后默认不勾选，要不要清理由你决定。",
                "开始计算", "取消");
            if (!ok) return;
            _settings.Current.SharedCacheNoticeAccepted = true;
            _settings.Save();
        }
        await LoadSharedAsync();
    }

    private async Task LoadSharedAsync()
    {
        // Shared cache discovery reads settings files and folders, so it runs off the UI thread.
        var items = await Task.Run(() => CacheScanner.FindSharedCaches(SharedCacheOptions.Default()));
        var group = new CacheGroupViewModel(null, "这台电脑上的公共缓存",
            "Epic 启动器和 UE 放在项目外面的缓存，所有项目共用", isChecked: true, changed: UpdateTotals);
        group.SetItems(items.Select(item => new CacheItemViewModel(group, item)));
        // An empty result still creates the group, with a problem text instead of items.
        if (items.Count == 0) group.ProblemText = "没有找到 Epic 启动器的素材缓存，也没有找到 UE 公共着色器缓存。";
        SharedGroup = group;
        UpdateTotals();
        StartMeasuring();
    }

    // ---- 清理 ----

    private bool CanClean()
    {
        // Cleaning is only offered in Preview with at least one checked item inside a checked
        // group.
        if (!IsPreview) return false;
        return (SharedGroup is not null ? Groups.Append(SharedGroup) : Groups)
            .Any(g => g.IsChecked && g.Items.Any(i => i.IsChecked));
    }

    [RelayCommand(CanExecute = nameof(CanClean))]
    private async Task CleanAsync()
    {
        var groups = (SharedGroup is not null ? Groups.Append(SharedGroup) : Groups)
            .Where(g => g.IsChecked && g.Items.Any(i => i.IsChecked)).ToList();
        if (groups.Count == 0) return;

        // Each checked group becomes one request; the shared group's request has a null project.
        var requests = groups.Select(g => new CacheCleanupRequest(g.Project,
            g.Items.Where(i => i.IsChecked).Select(i => i.Item).ToList())).ToList();
        // Only project paths are reserved; a null reservation means it could not be held and the
        // clean stops before asking the user.
        var projectWrite = await ProjectWorkReservation.TryHoldAsync(requests.Where(r => r.Project is not null).Select(r => r.Project!.Path));
        try
        {
            if (projectWrite is null) return;

            var confirmed = await _dialogs.ConfirmAsync(
                "放进回收站",
                BuildConfirmation(groups),
                "放进回收站", "取消");
            if (!confirmed) return;
            // The reservation is held through both checks and only activated once the user has
            // confirmed.
            if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync()) return;

            // Measuring is cancelled before files start moving to the recycle bin.
            _measureCts?.Cancel();
            projectWrite.Activate();
            // The handle of the main window lets shell dialogs open over the app.
            if (_recycleBin is not null && WpfApplication.Current?.MainWindow is { } owner)
                _recycleBin.OwnerWindow = new WindowInteropHelper(owner).Handle;

            Stage = CleanupStage.Cleaning;
            CleanProgress = 0;
            CleanProgressText = "正在准备…";
            var cts = new CancellationTokenSource();
            _cleanCts = cts;
            var progress = new Progress<CacheCleanupProgress>(p =>
            {
                // Progress with Total 0 shows 100; Done 3 of 12 shows 25.
                CleanProgress = p.Total == 0 ? 100 : 100.0 * p.Done / p.Total;
                CleanProgressText = string.IsNullOrEmpty(p.OwnerName)
                    ? "快好了…"
                    : $"正在把“{p.OwnerName}”的 {p.CategoryTitle} 放进回收站（{p.Done + 1}/{p.Total}）";
            });

            try
            {
                ShowReport(await _cleaner.CleanAsync(requests, progress, cts.Token));
            }
            catch (Exception ex)
            {
                _usage.TrackRun("cache_cleanup", "fail");
                Stage = CleanupStage.Preview;
                ShowStatus(InfoBarSeverity.Error, "清理时出了意外", $"{ex.Message}。已经放进回收站的可以在回收站里还原。");
            }
            finally { _cleanCts = null; }
        }
        finally
        {
            // The reservation is released on every path, including the early returns.
            projectWrite?.Dispose();
        }
    }

    [RelayCommand]
    private void StopCleaning()
    {
        _cleanCts?.Cancel();
        // The cleaner finishes the current item before stopping, and the text says so.
        CleanProgressText = "正在停止：当前这一项处理完就停下…";
    }

    private static CleanupConfirmation BuildConfirmation(IReadOnlyList<CacheGroupViewModel> groups)
    {
        var rows = new List<CleanupConfirmRow>();
        var cautions = new List<CleanupConfirmCaution>();
        long total = 0;
        var skipped = 0;
        var unmeasured = false;
        foreach (var group in groups)
        {
            var picked = group.Items.Where(i => i.IsChecked).ToList();
            // The row size counts every measured checked item, warned ones included; only the
            // overall total leaves out warned and in-use items.
            var groupTotal = picked.Where(i => i.IsMeasured).Sum(i => i.Item.SizeBytes);
            // 会跳过的项目不算进回收站总量，别让数字比实际放进回收站的多。
            if (!group.HasInUse) total += picked.Where(i => i.IsMeasured && !i.HasWarning).Sum(i => i.Item.SizeBytes);
            var measured = picked.All(i => i.IsMeasured);
            // One unmeasured item in any group marks the whole total as possibly larger.
            unmeasured |= !measured;

            var rowNotes = new List<string>();
            if (group.HasInUse)
            {
                rowNotes.Add("正被编辑器打开，到时整个项目都会跳过");
                skipped += 1;
            }
            foreach (var item in picked.Where(i => i.HasWarning))
            {
                rowNotes.Add($"{ShortTitle(item.Title)} 放不进回收站，到时会跳过");
                skipped += 1;
            }
            rows.Add(new CleanupConfirmRow
            {
                Title = group.Title,
                Badge = group.EngineBadge,
                Chips = picked.Select(i => ShortTitle(i.Title)).ToList(),
                SizeText = measured ? ByteSize.Format(groupTotal) : groupTotal > 0 ? ByteSize.Format(groupTotal) + "+" : "没算完",
                IsSkipped = group.HasInUse,
                Notes = rowNotes
            });
            // Each checked caution item adds one entry carrying its category's after-delete text.
            cautions.AddRange(picked.Where(i => i.IsCaution).Select(i => new CleanupConfirmCaution
            {
                Where = group.Title + " · " + ShortTitle(i.Title),
                Text = i.Item.Category.AfterDelete
            }));
        }
        var totalNotes = new List<string>();
        if (skipped > 0) totalNotes.Add("标了跳过的不算在内");
        if (unmeasured) totalNotes.Add("有的大小没算完，实际可能更多");
        return new CleanupConfirmation
        {
            Rows = rows,
            Cautions = cautions,
            TotalText = ByteSize.Format(total),
            TotalNote = totalNotes.Count == 0 ? null : string.Join("；", totalNotes) + "。"
        };
    }

    /// <summary>
    /// Cuts the title at the first full-width parenthesis, so "Saved（x）" becomes "Saved"; a title
    /// that starts with one or has none stays whole.
    /// </summary>
    private static string ShortTitle(string title)
    {
        var paren = title.IndexOf('（');
        return paren > 0 ? title[..paren] : title;
    }

    private void ShowReport(CacheCleanupReport report)
    {
        Results.Clear();
        // Entries that were not fully cleaned sort first so problems are seen first, then by owner
        // name.
        foreach (var entry in report.Entries.OrderBy(e => e.Outcome == CleanupOutcome.Cleaned ? 1 : 0)
                     .ThenBy(e => e.OwnerName, StringComparer.CurrentCultureIgnoreCase))
        {
            Results.Add(new CleanupResultViewModel(entry));
        }

        var cleaned = report.Entries.Count(e => e.Outcome == CleanupOutcome.Cleaned);
        var partial = report.Entries.Count(e => e.Outcome == CleanupOutcome.PartlyCleaned);
        // Cancelled entries count as skipped in the stats.
        var skipped = report.Entries.Count(e => e.Outcome is CleanupOutcome.Skipped or CleanupOutcome.Canceled);
        var failed = report.Entries.Count(e => e.Outcome == CleanupOutcome.Failed);

        HasFreed = report.FreedBytes > 0;
        ResultTitle = HasFreed ? ByteSize.Format(report.FreedBytes) : "这次没有清理任何东西";
        ResultStats.Clear();
        if (cleaned > 0) ResultStats.Add(new CleanupStat($"清理了 {cleaned} 项", "ok"));
        if (partial > 0) ResultStats.Add(new CleanupStat($"{partial} 项只清理了一部分", "warn"));
        if (skipped > 0) ResultStats.Add(new CleanupStat($"跳过 {skipped} 项", "warn"));
        if (failed > 0) ResultStats.Add(new CleanupStat($"{failed} 项没删掉", "error"));

        var problems = partial + skipped + failed;
        ResultSummary = HasFreed
            ? "硬盘剩余空间现在还不会变多：东西都在回收站里，可以随时还原。确认不需要了，清空回收站后空间才会腾出来。"
              + (problems > 0 ? "没清理的原因写在下面。" : "")
            : problems > 0 ? "原因写在下面，处理好后点“再算一遍”。" : "没有找到需要清理的东西。";

        Stage = CleanupStage.Done;
        // Cleared so returning to the page keeps the result screen instead of reloading.
        _needsReload = false;

        var cancelled = report.Entries.Count(e => e.Outcome == CleanupOutcome.Canceled);
        // Any cleaned item makes the run "ok"; otherwise a failure beats a cancel, and nothing at
        // all is also "ok".
        var status = cleaned + partial > 0 ? "ok" : failed > 0 ? "fail" : cancelled > 0 ? "cancel" : "ok";
        _usage.TrackRun("cache_cleanup", status);
    }

    // ---- 回收站 ----

    [RelayCommand]
    private void OpenRecycleBin() => _dialogs.OpenRecycleBin();

    // ---- 其他 ----

    [RelayCommand]
    private void BackToProjects() => _navigation.Navigate(typeof(ProjectsPage));

    [RelayCommand]
    private void CloseStatus() => IsStatusOpen = false;

    private void ShowStatus(InfoBarSeverity severity, string title, string message)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        IsStatusOpen = false;
        // The same title and message are passed on to the app-wide notification.
        AppNotification.ShowStatus(severity, title, message);
    }
}
