/*
 * Backs the settings page: theme switching, update checks, the desktop shortcut, feedback, and
 * data management. Data management covers backing up to an archive, restoring from one with an
 * undo snapshot, discarding that snapshot, clearing projects or assets, and deleting operation
 * backups. CommunityToolkit source generators turn the attributed fields into bindable properties
 * and the annotated methods into commands, so toggling IsTransferring or IsClearingData
 * re-evaluates which commands are enabled. Every data-changing command asks ActiveWorkGuard before
 * it starts and again after each dialog. After data is replaced, ReloadAllStoresAndPagesAsync
 * drops pooled connections and resets the other page view models. Navigating to the page loads
 * summaries, statistics and folder usage, and navigating away cancels measurement.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Controls;
using BraroLio.App.Services;
using BraroLio.Core.Data;
using BraroLio.Core.Import;
using BraroLio.Core.Imaging;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Microsoft.Data.Sqlite;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 设置页：主题、检查更新、桌面快捷方式、反馈，以及数据的备份 / 恢复 / 撤回 / 清空。
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, INavigationAware
{
    private readonly AppThemeService _theme;
    private readonly IDialogService _dialogs;
    private readonly ProjectStore _projects;
    private readonly AssetLibraryStore _library;
    /// <summary>
    /// The other pages' view models are held here only so that restoring, undoing or clearing data
    /// can tell them to drop state loaded from the old data.
    /// </summary>
    private readonly ProjectsViewModel _projectsPage;
    private readonly ImportCheckViewModel _importCheckPage;
    private readonly ListCheckViewModel _listCheckPage;
    private readonly AssetLibraryViewModel _libraryPage;
    private readonly CacheCleanupViewModel _cleanupPage;
    private readonly WatchedFolderMonitor _watchMonitor;
    private readonly PromotionCoordinator _promotions;
    private readonly AppUpdateCoordinator _updates;
    private readonly RemoteContentService _remoteContent;
    private readonly FeatureUsageTracker _usage;
    private readonly IDesktopShortcutService _desktopShortcuts;

    /// <summary>
    /// Writing the generated IsDarkTheme property runs OnIsDarkThemeChanged, which pushes the
    /// choice to the theme service; IsLightTheme is derived, so it is re-notified at the same time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLightTheme))]
    private bool _isDarkTheme;

    /// <summary>
    /// While the changelog is loading, ShowWhatsNewCommand is disabled and the button label
    /// switches to its loading text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShowWhatsNewCommand))]
    [NotifyPropertyChangedFor(nameof(ChangelogButtonText))]
    private bool _isLoadingChangelog;

    /// <summary>
    /// Mirrors _updates.IsChecking through SyncUpdateState rather than being set by the check
    /// command itself, so a check started elsewhere also disables the button.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    [NotifyPropertyChangedFor(nameof(CheckUpdateButtonText))]
    private bool _isCheckingUpdate;

    [ObservableProperty] private bool _hasAvailableUpdate;
    [ObservableProperty] private string _updateStatusText = "点击「检查更新」查看是否有新版本";
    /// <summary>
    /// The four update-notice properties are written together by ShowUpdateNotice, with the open
    /// flag set last.
    /// </summary>
    [ObservableProperty] private bool _isUpdateNoticeOpen;
    [ObservableProperty] private string _updateNoticeTitle = string.Empty;
    [ObservableProperty] private string _updateNoticeMessage = string.Empty;
    [ObservableProperty] private Wpf.Ui.Controls.InfoBarSeverity _updateNoticeSeverity;
    [ObservableProperty] private string _desktopShortcutStatusText =
        "在桌面放一个「技艺宝盒」快捷图标，方便随时打开；软件升级后图标仍可正常使用。";
    [ObservableProperty] private string _desktopShortcutButtonText = "创建桌面快捷方式";
    [ObservableProperty] private string _copyEmailText = "复制";

    /// <summary>
    /// Filled by ShowBackupSummary from the import and tool backup summaries.
    /// </summary>
    [ObservableProperty] private string _importBackupText = "";
    /// <summary>
    /// HasImportBackups and IsClearingBackups together decide, through CanClearImportBackups,
    /// whether the clear-backups command is enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearImportBackupsCommand))]
    private bool _hasImportBackups;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearImportBackupsCommand))]
    private bool _isClearingBackups;
    /// <summary>
    /// Stays empty until the first RefreshDataFolderAsync resolves the real directory. While it is
    /// empty, the open and copy commands are disabled, and backup and restore pass null instead of
    /// a real images folder.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDataFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyDataFolderPathCommand))]
    private string _dataFolderPath = "";
    [ObservableProperty] private string _dataSizeText = "";
    [ObservableProperty] private string _copyDataPathText = "复制位置";

    /// <summary>
    /// Each RefreshDataFolderAsync cancels the previous measurement's source and stores a new one,
    /// so only the latest measurement writes its results; OnNavigatedFromAsync cancels it too.
    /// </summary>
    private CancellationTokenSource? _measureCts;
    /// <summary>
    /// Created for backup and restore only, and nulled in their finally blocks; StopTransfer and
    /// OnNavigatedFromAsync cancel through it. Undo runs without one.
    /// </summary>
    private CancellationTokenSource? _transferCts;
    private DataBackupEstimate? _backupEstimate;
    [ObservableProperty] private string _backupSummaryText = "正在计算可备份的数据大小…";
    [ObservableProperty] private string? _dataSizeDetail;
    /// <summary>
    /// True during backup, restore and undo. It disables every start command and hides the idle
    /// actions and the pending-undo banner.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowIdleBackupActions), nameof(HasPendingUndo))]
    [NotifyCanExecuteChangedFor(nameof(BackupDataCommand), nameof(ImportDataCommand),
        nameof(UndoLastImportCommand), nameof(DiscardUndoCommand), nameof(ClearProjectsCommand), nameof(ClearAssetsCommand))]
    private bool _isTransferring;
    /// <summary>
    /// Kept separate from IsTransferring because a restore switches it off once replacement begins,
    /// and undo never switches it on.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(StopTransferCommand))]
    private bool _canStopTransfer;
    [ObservableProperty] private string _transferPhaseText = "";
    [ObservableProperty] private double _transferProgressPercent;
    [ObservableProperty] private bool _isTransferIndeterminate;

    [ObservableProperty] private bool _isBackupNoticeOpen;
    [ObservableProperty] private string _backupNoticeTitle = "";
    [ObservableProperty] private string _backupNoticeMessage = "";
    [ObservableProperty] private Wpf.Ui.Controls.InfoBarSeverity _backupNoticeSeverity;
    /// <summary>
    /// Reset to null at the start of each backup or restore and set again only when a backup
    /// completes, so the reveal link points only at a finished file.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastBackupFile))]
    private string? _lastBackupFilePath;
    /// <summary>
    /// Loaded from DataBackupService.GetPendingUndo during RefreshDataFolderAsync. When it is
    /// non-null, the undo and discard commands can run, provided nothing else is busy.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingUndo), nameof(PendingUndoText))]
    [NotifyCanExecuteChangedFor(nameof(UndoLastImportCommand), nameof(DiscardUndoCommand))]
    private DataImportUndoInfo? _pendingUndo;
    /// <summary>
    /// Set only while a project or asset list is being cleared; it blocks transfers and undo
    /// handling alongside IsTransferring.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ClearProjectsCommand),
        nameof(ClearAssetsCommand), nameof(BackupDataCommand), nameof(ImportDataCommand),
        nameof(UndoLastImportCommand), nameof(DiscardUndoCommand))]
    private bool _isClearingData;

    /// <summary>
    /// Start at zero, so both clear commands are disabled until LoadDataStatsAsync succeeds. A
    /// failed load leaves the last values in place.
    /// </summary>
    private ProjectListStats _projectStats = new(0, 0, 0);
    private AssetLibraryStats _assetStats = new(0, 0, 0, 0);

    [ObservableProperty] private string _projectsText = "";
    [ObservableProperty] private string _assetsText = "";

    /// <summary>
    /// The setter only acts on true; assigning false is ignored, so dark mode is entered only
    /// through IsDarkTheme.
    /// </summary>
    public bool IsLightTheme
    {
        get => !IsDarkTheme;
        set { if (value) IsDarkTheme = false; }
    }

    /// <summary>
    /// The informational version with any '+' suffix removed, computed once by ReadAppVersion.
    /// </summary>
    public string AppVersion { get; }

    /// <summary>关于卡底部：BraroLio 标识 + 免费说明 + 版本 + 渠道。</summary>
    public string AppVersionChannelText { get; }

    public string ChangelogButtonText => IsLoadingChangelog ? "加载中…" : "更新日志";

    public string CheckUpdateButtonText => IsCheckingUpdate ? "检查中…" : "检查更新";

    public string WebsiteText => "www.toolbox-site.example";

    public string SupportEmail => "support@toolbox-site.example";

    public string UpdateActionButtonText => AppLinks.UpdateActionButtonText;

    public SettingsViewModel(
        AppThemeService theme,
        IDialogService dialogs,
        ProjectStore projects,
        AssetLibraryStore library,
        ProjectsViewModel projectsPage,
        ImportCheckViewModel importCheckPage,
        ListCheckViewModel listCheckPage,
        AssetLibraryViewModel libraryPage,
        CacheCleanupViewModel cleanupPage,
        WatchedFolderMonitor watchMonitor,
        PromotionCoordinator promotions,
        AppUpdateCoordinator updates,
        RemoteContentService remoteContent,
        FeatureUsageTracker usage,
        IDesktopShortcutService desktopShortcuts)
    {
        _theme = theme;
        _dialogs = dialogs;
        _projects = projects;
        _library = library;
        _projectsPage = projectsPage;
        _importCheckPage = importCheckPage;
        _listCheckPage = listCheckPage;
        _libraryPage = libraryPage;
        _cleanupPage = cleanupPage;
        _watchMonitor = watchMonitor;
        _promotions = promotions;
        _updates = updates;
        _remoteContent = remoteContent;
        _usage = usage;
        _desktopShortcuts = desktopShortcuts;
        // Assigns the backing field rather than the property, so OnIsDarkThemeChanged does not
        // fire and call SetTheme during construction.
        _isDarkTheme = theme.Current == AppThemeMode.Dark;
        AppVersion = ReadAppVersion();
        AppVersionChannelText =
            $"BraroLio – Game Dev Toolkit · 全部功能免费 · 版本 {AppVersion}（{_updates.ChannelDisplayName}）";
        // When the theme service reports a different mode, assigning IsDarkTheme also runs
        // OnIsDarkThemeChanged, which calls SetTheme again with the reported mode.
        theme.ThemeChanged += (_, mode) => IsDarkTheme = mode == AppThemeMode.Dark;
        _updates.StateChanged += (_, _) => SyncUpdateState();
        // Syncs update and shortcut state once at construction; afterwards, StateChanged and each
        // navigation keep them current.
        SyncUpdateState();
        RefreshDesktopShortcutState();
    }

    private bool CanCheckUpdates() => !IsCheckingUpdate;

    private bool CanShowWhatsNew() => !IsLoadingChangelog;

    [RelayCommand]
    private async Task CreateDesktopShortcutAsync()
    {
        // Runs synchronously. On failure, the service's message is shown and both shortcut texts
        // stay as they were.
        var result = _desktopShortcuts.TryCreateOrUpdate();
        if (!result.Success)
        {
            await DialogService.ShowNoticeAsync("没能创建桌面快捷方式", result.Message);
            return;
        }

        DesktopShortcutStatusText = result.UpdatedExisting
            ? "桌面已有「技艺宝盒」快捷图标，刚刚已刷新指向；软件升级后仍可正常使用。"
            : "已在桌面放好「技艺宝盒」快捷图标；以后误删了可以随时来这里重新创建。";
        // The success wording stays for 1800 ms, then RefreshDesktopShortcutState replaces both
        // texts with the steady wording based on whether the shortcut exists.
        DesktopShortcutButtonText = result.UpdatedExisting ? "已刷新" : "已创建";
        await Task.Delay(1800);
        RefreshDesktopShortcutState();
    }

    private void RefreshDesktopShortcutState()
    {
        // The status text and button label are both derived only from whether the shortcut file is
        // currently present.
        var exists = _desktopShortcuts.ShortcutExists();
        DesktopShortcutStatusText = exists
            ? "桌面上已有「技艺宝盒」快捷图标，软件升级后仍可正常使用。"
            : "在桌面放一个「技艺宝盒」快捷图标，方便随时打开；软件升级后图标仍可正常使用。";
        DesktopShortcutButtonText = exists ? "重新创建快捷方式" : "创建桌面快捷方式";
    }

    [RelayCommand(CanExecute = nameof(CanShowWhatsNew))]
    private async Task ShowWhatsNewAsync()
    {
        // The finally block clears the flag even if the changelog call throws, so the button
        // cannot stay stuck in its loading state.
        IsLoadingChangelog = true;
        try
        {
            await _updates.ShowCurrentWhatsNewAsync(manual: true);
        }
        finally
        {
            IsLoadingChangelog = false;
        }
    }

    [RelayCommand]
    private Task ShowAvailableUpdateNotesAsync() => _updates.ShowAvailableUpdateNotesAsync();

    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        // Closes any previous notice first, so an old result is not on screen while the new check
        // runs.
        IsUpdateNoticeOpen = false;
        await _updates.CheckForUpdatesAsync(manual: true);
        // Syncs explicitly after the await so the fields below reflect this check even if
        // StateChanged has not been handled yet.
        SyncUpdateState();

        // Checked in order: an available update wins, then a failed check, then the up-to-date
        // case. When SummaryText is blank, the update notice shows only the hint line.
        if (_updates.HasUpdate)
        {
            var actionLabel = AppLinks.UpdateActionButtonText;
            var detail = string.IsNullOrWhiteSpace(_updates.SummaryText)
                ? $"点「更新说明」可查看详细改动，或直接「{actionLabel}」。"
                : $"{_updates.SummaryText}\n点「更新说明」可查看详细改动，或直接「{actionLabel}」。";
            ShowUpdateNotice(InfoBarSeverity.Warning, $"发现新版本 {_updates.LatestVersionLabel}", detail);
            return;
        }

        if (_updates.CheckFailed)
        {
            ShowUpdateNotice(InfoBarSeverity.Warning, "暂时无法检查更新", _updates.StatusText);
            return;
        }

        ShowUpdateNotice(InfoBarSeverity.Success, "当前已是最新版本", _updates.StatusText);
    }

    [RelayCommand]
    private async Task GoToStoreUpdateAsync()
    {
        var outcome = await _updates.GoToStoreUpdateAsync();
        // A completed install gets a modal notice; every other outcome falls through to the inline
        // notice.
        if (outcome.InstalledCompleted)
        {
            // 清楚的完成提示：用户不用去 Microsoft Store 界面猜有没有装好。
            await DialogService.ShowNoticeAsync("新版本已经装好", outcome.StatusMessage);
            return;
        }

        // The title depends on whether the in-app store path was used; the message always comes
        // from the outcome.
        ShowUpdateNotice(
            InfoBarSeverity.Informational,
            outcome.UsedStoreInApp ? "更新未完成" : "已打开更新页面",
            outcome.StatusMessage);
    }

    [RelayCommand]
    private void CloseUpdateNotice() => IsUpdateNoticeOpen = false;

    private void ShowUpdateNotice(InfoBarSeverity severity, string title, string message)
    {
        UpdateNoticeSeverity = severity;
        UpdateNoticeTitle = title;
        UpdateNoticeMessage = message;
        IsUpdateNoticeOpen = true;
    }

    private void SyncUpdateState()
    {
        // StateChanged may be raised off the UI thread. In that case the method re-posts itself to
        // the dispatcher and returns, and the properties are only written on the UI thread. With
        // no Application it runs inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(SyncUpdateState);
            return;
        }

        IsCheckingUpdate = _updates.IsChecking;
        HasAvailableUpdate = _updates.HasUpdate;
        // The default prompt is shown until the coordinator has checked or is checking; after
        // that, its own status text is shown.
        UpdateStatusText = _updates.HasChecked || _updates.IsChecking
            ? _updates.StatusText
            : "点击「检查更新」查看是否有新版本";
    }

    [RelayCommand]
    private void OpenWebsite() => _dialogs.OpenUrl("https://www.toolbox-site.example");

    [RelayCommand]
    private async Task CopyEmailAsync()
    {
        // If copying fails, the label is left unchanged and no confirmation is shown.
        if (!_dialogs.CopyText("support@toolbox-site.example"))
        {
            return;
        }

        // The confirmation label reverts after 1500 ms.
        CopyEmailText = "已复制";
        await Task.Delay(1500);
        CopyEmailText = "复制";
    }

    [RelayCommand]
    private async Task OpenFeedbackAsync()
    {
        // A fresh dialog view model is built for each opening, so no earlier draft carries over.
        var dialog = new FeedbackDialogViewModel(_remoteContent, _usage);
        var sent = await _dialogs.ShowFeedbackAsync(dialog);
        if (sent)
        {
            await DialogService.ShowNoticeAsync("已收到你的反馈", "感谢提交，我们会认真查看并持续改进技艺宝盒。");
        }
    }

    /// <summary>设置页上给用户看的说明：不只说「导入」，要把各项操作留底都讲清楚。</summary>
    public string ImportBackupHint =>
        $"导入素材、修复粉色材质、切换渲染管线、报错医生修复或覆盖原图前自动保存的旧文件，方便随时还原。" +
        $"每项保留最近 {ImportBackupStore.KeepPerProject} 次，超过 {(int)ImportBackupStore.MaxAge.TotalDays} 天自动清理。";

    public async Task OnNavigatedToAsync()
    {
        // Refreshes the shortcut state, summarizes the two backup stores on a worker thread, then
        // loads list statistics, and finally measures the data folder. Each step is awaited before
        // the next.
        RefreshDesktopShortcutState();
        var (importSummary, toolSummary) = await Task.Run(() =>
            (ImportBackupStore.Summarize(), ToolBackupService.Summarize()));
        ShowBackupSummary(importSummary, toolSummary);
        await LoadDataStatsAsync();
        await RefreshDataFolderAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        // Cancels a transfer only while it can still be stopped. A restore past its replacement
        // phase, or an undo, keeps running after the page is left.
        _measureCts?.Cancel();
        if (IsTransferring && CanStopTransfer)
        {
            _transferCts?.Cancel();
        }

        return Task.CompletedTask;
    }

    public bool ShowIdleBackupActions => !IsTransferring;
    public bool HasLastBackupFile => !string.IsNullOrEmpty(LastBackupFilePath);
    /// <summary>
    /// Hidden during any transfer, even while a snapshot exists, so the banner does not offer undo
    /// mid-operation.
    /// </summary>
    public bool HasPendingUndo => PendingUndo is not null && !IsTransferring;

    /// <summary>
    /// With 120 assets, 3 projects and 40 images, the count part reads as 120 assets, 3 projects
    /// and 40 images (in the page's wording), followed by the import time and the snapshot size.
    /// </summary>
    public string PendingUndoText => PendingUndo is null
        ? ""
        : $"已自动留存导入前的数据（{FormatCounts(PendingUndo.PreviousAssetCount, PendingUndo.PreviousProjectCount, PendingUndo.PreviousImageFileCount)}，" +
          $"导入于 {PendingUndo.ImportedAt.LocalDateTime:MM-dd HH:mm}，占 {AssetCard.FormatSize(PendingUndo.SnapshotBytes)}）";

    private async Task RefreshDataFolderAsync()
    {
        _measureCts?.Cancel();
        // Captures the new source in a local so the lambdas below use this run's token even after
        // a later refresh replaces the field. A cancelled run exits silently and leaves the
        // displayed values for the newer run to overwrite.
        var cts = _measureCts = new CancellationTokenSource();
        var root = AppDataPaths.Root;
        try
        {
            // Windows 文件管理器打开符号链接目录会出现两个路径长得一样的窗口，所以显示它真正指向的磁盘位置。
            if (DataFolderPath.Length == 0)
            {
                DataFolderPath = await Task.Run(() => AppPaths.ResolveRealDirectory(root));
            }
            // Measures usage, estimates the backup and reads the pending undo in one worker task;
            // only the first two receive the token.
            var (usage, estimate, undo) = await Task.Run(
                () => (DataFolderUsage.Measure(root, cts.Token),
                    DataBackupService.EstimateBackup(root, cts.Token),
                    DataBackupService.GetPendingUndo(root)),
                cts.Token);
            _backupEstimate = estimate;
            PendingUndo = undo;
            BackupSummaryText = FormatEstimateSummary(estimate);
            // With no files, a no-data text replaces the total size.
            DataSizeText = usage.Files == 0 ? "还没有数据" : "共 " + AssetCard.FormatSize(usage.TotalBytes);
            // Lists only categories with a non-zero size. If the database holds 2 MB and
            // everything else is 0, one line remains; if all are 0, the text is empty and the
            // detail becomes null.
            var breakdown = string.Join("\n", new (string Name, long Bytes)[]
                {
                    ("项目、素材卡、备注和记录（数据库）", usage.DatabaseBytes),
                    ("预览图和截图", usage.ImageBytes),
                    ("操作还原留底和旧版数据备份", usage.BackupBytes),
                    ("设置、日志和缓存", usage.OtherBytes)
                }.Where(part => part.Bytes > 0)
                .Select(part => part.Name + "：" + AssetCard.FormatSize(part.Bytes)));
            DataSizeDetail = breakdown.Length > 0 ? breakdown : null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other failure clears the size display and falls back to a generic hint that
            // backup can still be started.
            DataSizeText = "";
            DataSizeDetail = null;
            BackupSummaryText = "可以直接点“一键备份”打包项目、素材和图片。";
        }
    }

    private static string FormatEstimateSummary(DataBackupEstimate estimate)
    {
        // With no data at all, a fixed no-data text replaces the size and counts.
        if (!estimate.HasAnyData)
        {
            return "现在还没有项目、素材或图片数据";
        }

        return $"预计打包约 {AssetCard.FormatSize(estimate.EstimatedTotalBytes)}（{FormatCounts(estimate.AssetCount, estimate.ProjectCount, estimate.ImageFileCount)}）";
    }

    /// <summary>
    /// N0 adds group separators according to the current culture and prints no decimals.
    /// </summary>
    private static string FormatCounts(int assets, int projects, int images) =>
        $"{assets:N0} 个素材、{projects:N0} 个项目、{images:N0} 张图片";

    /// <summary>
    /// Shared by backup and restore: neither may start while a transfer or a clear is running.
    /// </summary>
    private bool CanStartTransfer() => !IsTransferring && !IsClearingData;

    private bool CanStopCurrentTransfer() => IsTransferring && CanStopTransfer;

    [RelayCommand(CanExecute = nameof(CanStartTransfer))]
    private async Task BackupDataAsync()
    {
        // Checked once before any dialog and again after the save dialog, because work may start
        // elsewhere while the picker is open.
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        var root = AppDataPaths.Root;
        DataBackupEstimate estimate;
        try
        {
            // Takes a fresh estimate without cancellation, so the space check below uses current
            // numbers.
            estimate = await Task.Run(() => DataBackupService.EstimateBackup(root));
            _backupEstimate = estimate;
            BackupSummaryText = FormatEstimateSummary(estimate);
        }
        catch (Exception ex)
        {
            await DialogService.ShowNoticeAsync("没能计算数据大小", ex.Message);
            return;
        }

        if (!estimate.HasAnyData)
        {
            await DialogService.ShowNoticeAsync("现在没有可备份的数据", "先添加项目或素材后，再来备份。");
            return;
        }

        // The suggested file name carries the local date and time to the minute.
        var suggestedName = $"技艺宝盒数据备份-{DateTime.Now:yyyyMMdd-HHmm}.brarolio";
        var outputPath = _dialogs.PickSaveFile(
            "把数据备份存到哪里",
            "技艺宝盒备份文件 (*.brarolio)|*.brarolio",
            suggestedName);
        // A cancelled save dialog ends the command quietly, before usage is recorded.
        if (string.IsNullOrWhiteSpace(outputPath)) return;
        _usage.TrackSelect("data_backup.export");

        var spaceCheck = DataBackupService.CheckSpaceForFile(outputPath, estimate.EstimatedTotalBytes);
        // The backup is blocked only when free space was actually measured and found short; when
        // space cannot be measured, it proceeds.
        if (spaceCheck.CanMeasure && !spaceCheck.HasEnoughSpace)
        {
            await DialogService.ShowNoticeAsync(
                "目标磁盘空间不够",
                $"这次备份大约需要 {AssetCard.FormatSize(spaceCheck.RequiredBytes)}，但 {spaceCheck.DriveName} 盘目前只剩 {AssetCard.FormatSize(spaceCheck.AvailableBytes)}。\n\n请换一个剩余空间充足的硬盘或 U 盘保存。");
            return;
        }

        // 目标文件的位置通过系统对话框选择，所以备份前还要重新确认没有其他技艺宝盒窗口正在维护同一份数据。
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        // 指针只做启动入口；备份快照必须同时包含实际图片文件夹。
        var realImages = DataFolderPath.Length > 0 ? Path.Combine(DataFolderPath, "Images") : null;

        // Resets the result state and sets IsTransferring before the first await, so the start
        // commands disable immediately.
        LastBackupFilePath = null;
        IsBackupNoticeOpen = false;
        IsTransferring = true;
        CanStopTransfer = true;
        IsTransferIndeterminate = true;
        TransferProgressPercent = 0;
        TransferPhaseText = "正在准备备份…";
        // The field lets StopTransfer reach this run. The inner finally nulls the field before the
        // outer finally disposes the source, so the field is already cleared when the source is
        // disposed.
        var cts = _transferCts = new CancellationTokenSource();
        try
        {
            // Progress<T> captures the UI synchronization context here, so ApplyTransferProgress
            // runs on the UI thread even though the backup reports from a worker.
            var progress = new Progress<DataTransferProgress>(ApplyTransferProgress);
            try
            {
                // The token goes to both Task.Run and CreateBackup, so a stop before the task
                // starts also ends up in the cancellation handler.
                var created = await Task.Run(() => DataBackupService.CreateBackup(
                    new DataBackupCreateOptions(root, outputPath, AppVersion, realImages),
                    progress,
                    cts.Token), cts.Token);
                LastBackupFilePath = created.OutputFilePath;
                _usage.TrackRun("data_backup.export", "ok");
                ShowBackupNotice(
                    InfoBarSeverity.Success,
                    "数据备份好了",
                    $"共 {AssetCard.FormatSize(created.ArchiveBytes)}（{FormatCounts(created.AssetCount, created.ProjectCount, created.ImageFileCount)}）。\n" +
                    "换电脑或重装系统后，在设置页点“从备份恢复”选这个文件即可恢复。");
            }
            catch (OperationCanceledException)
            {
                // Usage is recorded as ok, cancel or fail, matching the three outcomes, each with
                // its own notice.
                _usage.TrackRun("data_backup.export", "cancel");
                ShowBackupNotice(InfoBarSeverity.Informational, "已停止备份", "未生成不完整的备份文件，原有数据没有受影响。");
            }
            catch (Exception ex)
            {
                _usage.TrackRun("data_backup.export", "fail");
                ShowBackupNotice(InfoBarSeverity.Error, "没能完成备份", ex.Message);
            }
            finally
            {
                // Runs on every outcome, so the busy flags and the field are cleared even when the
                // backup throws.
                _transferCts = null;
                IsTransferring = false;
                CanStopTransfer = false;
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartTransfer))]
    private async Task ImportDataAsync()
    {
        // The restore path: pick a file, inspect it, check disk space, confirm, re-check the
        // guard, then import and reload everything.
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        var picked = _dialogs.PickFiles(
            "选择要恢复的技艺宝盒备份文件",
            "技艺宝盒备份文件 (*.brarolio;*.zip)|*.brarolio;*.zip",
            multiselect: false);
        // multiselect is false, so only the first entry is used; an empty result means the dialog
        // was cancelled.
        if (picked.Count == 0) return;

        var backupFile = picked[0];
        var root = AppDataPaths.Root;
        DataBackupInspection inspection;
        try
        {
            // Inspection reads the archive and measures the target drive; any failure is shown as
            // a notice and stops before confirmation.
            inspection = await Task.Run(() => DataBackupService.InspectBackup(backupFile, root));
        }
        catch (Exception ex)
        {
            await DialogService.ShowNoticeAsync("无法读取这个备份文件", ex.Message);
            return;
        }

        // As with backup, the restore is blocked only when space was measured and found
        // insufficient.
        if (inspection.TargetSpace.CanMeasure && !inspection.TargetSpace.HasEnoughSpace)
        {
            await DialogService.ShowNoticeAsync(
                "本机磁盘空间不够",
                $"恢复这份备份需要约 {AssetCard.FormatSize(inspection.TargetSpace.RequiredBytes)} 的临时和存放空间，" +
                $"但 {inspection.TargetSpace.DriveName} 盘目前只剩 {AssetCard.FormatSize(inspection.TargetSpace.AvailableBytes)}。\n\n" +
                "清理出空间后再试。");
            return;
        }

        // The inspection result is wrapped as the confirmation dialog's content.
        var confirmation = new DataImportConfirmation(inspection);
        if (!await _dialogs.ConfirmAsync("确认从备份恢复？", confirmation, "确认恢复并覆盖", "取消")) return;

        // 确认框打开期间情况可能已经变化；写入前再次确认。
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;
        _usage.TrackSelect("data_backup.import");
        LastBackupFilePath = null;
        IsBackupNoticeOpen = false;
        IsTransferring = true;
        CanStopTransfer = true;
        IsTransferIndeterminate = true;
        TransferProgressPercent = 0;
        TransferPhaseText = "正在准备恢复数据…";
        var cts = _transferCts = new CancellationTokenSource();
        try
        {
            // Once the reported phase contains either marker text, CanStopTransfer turns off. From
            // then on neither StopTransfer nor leaving the page can cancel. This depends on the
            // exact phase wording produced by DataBackupService.
            var progress = new Progress<DataTransferProgress>(p =>
            {
                if (p.Phase.Contains("撤回备份", StringComparison.Ordinal)
                    || p.Phase.Contains("应用新数据", StringComparison.Ordinal))
                {
                    // 恢复已进入替换或回滚阶段；旧停止令牌不能中途取消整套事务。
                    CanStopTransfer = false;
                }
                ApplyTransferProgress(p);
            });
            try
            {
                // 恢复会替换数据，先停掉素材页正在进行的导入。
                await _libraryPage.StopIntakeForClearAsync();
                // 指针只做启动入口；备份快照必须同时包含实际图片文件夹。
                var realImages = DataFolderPath.Length > 0 ? Path.Combine(DataFolderPath, "Images") : null;
                // The real images folder is passed alongside the root, just as for backup; it is
                // null while the folder path is unresolved.
                var result = await Task.Run(() => DataBackupService.ImportBackup(
                    new DataImportOptions(backupFile, root, realImages),
                    progress,
                    cts.Token), cts.Token);
                // Reloads after the import returns, so pooled connections and page caches switch
                // to the restored files.
                await ReloadAllStoresAndPagesAsync();
                _usage.TrackRun("data_backup.import", "ok");
                ShowBackupNotice(
                    InfoBarSeverity.Success,
                    "备份数据已恢复",
                    $"已恢复 {result.AssetCount:N0} 个素材、{result.ProjectCount:N0} 个项目、{result.ScreenshotCount:N0} 张截图" +
                    $"（备份于 {result.BackupCreatedAt.LocalDateTime:yyyy-MM-dd HH:mm}）。\n" +
                    "素材包和项目文件本身不在备份里；如果换了电脑或文件夹位置变了，到「我的素材」「我的项目」点「在文件夹里找回」即可。");
            }
            catch (OperationCanceledException)
            {
                _usage.TrackRun("data_backup.import", "cancel");
                ShowBackupNotice(InfoBarSeverity.Informational, "已停止恢复", "你现在的数据没有任何改动。");
            }
            catch (DataRestoreRecoveryException recoveryException)
            {
                // Recovery failures log the error and close the app. The inner finally still
                // clears the flags and the outer finally still disposes the source, but the stats
                // refresh below is skipped.
                _usage.TrackRun("data_backup.import", "fail");
                await CloseForDataRecoveryAsync(recoveryException);
                return;
            }
            catch (Exception ex)
            {
                _usage.TrackRun("data_backup.import", "fail");
                ShowBackupNotice(InfoBarSeverity.Error, "没能完成恢复", ex.Message);
            }
            finally
            {
                _transferCts = null;
                IsTransferring = false;
                CanStopTransfer = false;
            }

            // Reached after success, cancellation or an ordinary failure, so counts and folder
            // usage always show the state after the attempt.
            await LoadDataStatsAsync();
            await RefreshDataFolderAsync();
        }
        finally
        {
            cts.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopCurrentTransfer))]
    private void StopTransfer()
    {
        // Disables the stop button first so repeated clicks do nothing. Cancellation is
        // cooperative, so the stopping text stays until the running operation notices the token.
        CanStopTransfer = false;
        TransferPhaseText = "正在停止，请稍候…";
        _transferCts?.Cancel();
    }

    [RelayCommand]
    private void OpenLastBackupLocation()
    {
        // Does nothing when no backup from this session completed.
        if (!string.IsNullOrEmpty(LastBackupFilePath))
        {
            _dialogs.Reveal(LastBackupFilePath);
        }
    }

    [RelayCommand]
    private void CloseBackupNotice() => IsBackupNoticeOpen = false;

    // 留底操作只能在没有备份/恢复/清理在跑时做，否则正在生成的备份会把留底一起打包。
    private bool CanHandleUndo() => PendingUndo is not null && !IsTransferring && !IsClearingData;

    [RelayCommand(CanExecute = nameof(CanHandleUndo))]
    private async Task UndoLastImportAsync()
    {
        // Captures the snapshot info up front so the confirmation text and the null check use one
        // consistent value.
        var undo = PendingUndo;
        if (undo is null) return;
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        var question =
            $"确认把数据撤回到上次恢复前的样子？\n\n" +
            $"撤回后将回到：{FormatCounts(undo.PreviousAssetCount, undo.PreviousProjectCount, undo.PreviousImageFileCount)}。\n" +
            $"现在列表里刚恢复的这批数据会被换掉。";
        if (!await _dialogs.ConfirmAsync("撤回上次恢复？", question, "撤回这次恢复", "取消")) return;

        // 确认框打开期间必须重新确认；撤回过程中不提供停止。
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;
        // Undo shows indeterminate progress and sets IsTransferring, but never creates a
        // cancellation source, and CanStopTransfer stays false throughout.
        IsTransferring = true;
        CanStopTransfer = false;
        IsTransferIndeterminate = true;
        TransferPhaseText = "正在撤回到恢复前的数据…";
        try
        {
            // Stops asset intake first because undo replaces the data that intake writes to.
            await _libraryPage.StopIntakeForClearAsync();
            // The returned info carries the counts the data was rolled back to, which the success
            // notice reports.
            var restored = await Task.Run(() => DataBackupService.UndoLastImport(AppDataPaths.Root));
            await ReloadAllStoresAndPagesAsync();
            _usage.TrackRun("data_backup.undo", "ok");
            ShowBackupNotice(InfoBarSeverity.Success, "已撤回上次恢复",
                $"已回到恢复前的数据（{FormatCounts(restored.PreviousAssetCount, restored.PreviousProjectCount, restored.PreviousImageFileCount)}）。");
        }
        catch (DataRestoreRecoveryException recovery)
        {
            _usage.TrackRun("data_backup.undo", "fail");
            await CloseForDataRecoveryAsync(recovery);
            return;
        }
        catch (Exception ex)
        {
            _usage.TrackRun("data_backup.undo", "fail");
            ShowBackupNotice(InfoBarSeverity.Error, "没能撤回恢复", ex.Message);
        }
        finally
        {
            // Clears the flag on every outcome, including the recovery path, which returns only
            // after this finally runs.
            IsTransferring = false;
        }
        await LoadDataStatsAsync();
        await RefreshDataFolderAsync();
    }

    [RelayCommand(CanExecute = nameof(CanHandleUndo))]
    private async Task DiscardUndoAsync()
    {
        // Discarding needs the same guard and confirmation, repeated after the dialog, as the
        // other destructive actions.
        var undo = PendingUndo;
        if (undo is null) return;
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        var confirmed = await _dialogs.ConfirmAsync(
            "不再保留恢复前的备份？",
            $"确认删除恢复前自动留存的数据备份（占 {AssetCard.FormatSize(undo.SnapshotBytes)}）？\n\n删除后可释放磁盘空间，但之后不能再撤回这次恢复。",
            "删除备份",
            "取消");
        if (!confirmed) return;

        // 确认框打开期间可能有其他操作开始，删除前再次确认。
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;
        // IsClearingBackups marks the deletion as busy; the following refresh reloads PendingUndo,
        // which hides the banner once no snapshot is found.
        IsClearingBackups = true;
        try
        {
            await Task.Run(() => DataBackupService.DiscardUndo(AppDataPaths.Root));
        }
        finally
        {
            IsClearingBackups = false;
        }
        await RefreshDataFolderAsync();
    }

    /// <summary>
    /// 替换数据库后，已经打开的页面和数据库连接池里还留着旧文件里的内容。
    /// 光是刷新当前页不够，必须先让旧连接断开（Windows 不允许删掉正在打开的数据库文件）。
    /// </summary>
    private async Task ReloadAllStoresAndPagesAsync()
    {
        // 先把所有空闲数据库连接释放掉（Windows 不允许删掉还被打开着的文件），之后重连会打开新文件。
        SqliteConnection.ClearAllPools();
        // Drops cached image lookups so views do not keep showing images resolved from the
        // replaced data.
        ImagePathConverter.ClearCache();
        // Clearing the schema flag makes EnsureAsync run its setup again against the new database
        // file.
        _library.ResetSchemaFlag();
        // Schema setup for both stores runs on a worker thread and completes before any page is
        // reset.
        await Task.Run(async () =>
        {
            await _library.EnsureAsync();
            await _projects.EnsureSchemaAsync();
        });

        // Pages are reset on the UI thread only after both stores are ready, so reloads read the
        // new files.
        _promotions.InvalidateProfileCache();
        _projectsPage.ResetAfterDataChange();
        _importCheckPage.ResetAfterDataChange();
        _listCheckPage.ResetAfterDataChange();
        _libraryPage.ResetAfterClear();
        _cleanupPage.MarkProjectsChanged();
        // A folder scan is requested so watched folders are compared against the replaced data.
        _watchMonitor.RequestScan();
    }

    private static async Task CloseForDataRecoveryAsync(DataRestoreRecoveryException exception)
    {
        // The error is logged before anything else. If the app is already closing, no dialog is
        // shown.
        App.WriteErrorLog(exception);
        if (ActiveWorkGuard.IsClosing) return;

        await DialogService.ShowNoticeAsync("需要重新打开技艺宝盒", exception.Message, "关闭软件");
        var window = System.Windows.Application.Current.MainWindow;
        // The close is queued at Background priority so it runs after the notice dialog has fully
        // finished.
        window.Dispatcher.BeginInvoke(window.Close, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ApplyTransferProgress(DataTransferProgress p)
    {
        // Either a byte total or a file total switches to a determinate bar; a Ratio of 0.42 shows
        // as 42.
        TransferPhaseText = p.Phase;
        if (p.TotalBytes > 0)
        {
            IsTransferIndeterminate = false;
            TransferProgressPercent = p.Ratio * 100;
        }
        else if (p.TotalFiles > 0)
        {
            IsTransferIndeterminate = false;
            TransferProgressPercent = p.Ratio * 100;
        }
        else
        {
            // 还在枚举媒体文件时保持不确定进度，避免开始就显示 0% 造成卡住错觉。
            IsTransferIndeterminate = true;
        }
    }

    private void ShowBackupNotice(InfoBarSeverity severity, string title, string message)
    {
        BackupNoticeSeverity = severity;
        BackupNoticeTitle = title;
        BackupNoticeMessage = message;
        IsBackupNoticeOpen = true;
    }

    /// <summary>
    /// Drives both the open-folder and copy-path commands; DataFolderPath changes re-evaluate them.
    /// </summary>
    private bool HasDataFolderPath() => DataFolderPath.Length > 0;

    [RelayCommand(CanExecute = nameof(HasDataFolderPath))]
    private async Task OpenDataFolderAsync()
    {
        // A false return is treated as a missing folder, and the full path is shown in the notice.
        if (!_dialogs.OpenFolder(DataFolderPath))
        {
            await DialogService.ShowNoticeAsync(
                "没找到数据文件夹",
                "这个位置现在不存在：\n" + DataFolderPath +
                "\n\n可能被清理软件删掉了。重新打开技艺宝盒会建一个新的空文件夹；之前复制出来过的话，关掉技艺宝盒后放回这里。");
        }
    }

    [RelayCommand(CanExecute = nameof(HasDataFolderPath))]
    private async Task CopyDataFolderPathAsync()
    {
        if (!_dialogs.CopyText(DataFolderPath))
        {
            return;
        }

        CopyDataPathText = "已复制";
        await Task.Delay(1500);
        CopyDataPathText = "复制位置";
    }

    private void ShowBackupSummary(ImportBackupSummary summary, ToolBackupSummary toolSummary)
    {
        // The total count includes tool batches, and the total size includes tool backup bytes.
        var totalCount = summary.Count + toolSummary.BatchCount;
        var totalBytes = summary.Bytes + toolSummary.TotalBytes;

        HasImportBackups = totalCount > 0;

        // Plain imports are Count minus the three specialised kinds. With Count 5, repair 1,
        // pipeline 0, doctor 1 and 2 tool batches, the text lists 3 imports, 1 repair, 1 doctor
        // fix and 2 tool batches; zero entries are dropped.
        var parts = new[]
        {
            summary.Count - summary.MaterialRepairCount - summary.PipelineSwitchCount - summary.ErrorDoctorCount > 0
                ? $"{summary.Count - summary.MaterialRepairCount - summary.PipelineSwitchCount - summary.ErrorDoctorCount} 次导入"
                : null,
            summary.MaterialRepairCount > 0 ? $"{summary.MaterialRepairCount} 次修复粉色材质" : null,
            summary.PipelineSwitchCount > 0 ? $"{summary.PipelineSwitchCount} 次切换渲染管线" : null,
            summary.ErrorDoctorCount > 0 ? $"{summary.ErrorDoctorCount} 次报错医生修复" : null,
            toolSummary.BatchCount > 0 ? $"{toolSummary.BatchCount} 次工具箱覆盖备份" : null,
        }.Where(static part => part is not null);

        // With entries but zero total bytes, the list ends with a records wording instead of a
        // size.
        ImportBackupText = totalCount == 0
            ? "没有还原留底"
            : totalBytes > 0
                ? string.Join("、", parts!) + "，占 " + AssetCard.FormatSize(totalBytes)
                : string.Join("、", parts!) + "的记录";
    }

    private bool CanClearImportBackups() => HasImportBackups && !IsClearingBackups;

    [RelayCommand(CanExecute = nameof(CanClearImportBackups))]
    private async Task ClearImportBackupsAsync()
    {
        // Guarded before the confirmation and again after it, because other work can start while
        // the dialog is open.
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        var confirmed = await _dialogs.ConfirmAsync(
            "清空操作还原备份？",
            "当前共 " + ImportBackupText +
            "。清空后可释放磁盘空间，但之前修改过的项目或图片将无法再还原。\n\n这些备份会直接删除（不经过回收站），不会影响当前的项目和素材文件。",
            "清空", "取消");
        if (!confirmed) return;

        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;
        IsClearingBackups = true;
        try
        {
            // Deletes both stores, then re-summarizes, so the text reflects whatever actually
            // remains afterwards.
            await Task.Run(() => { ImportBackupStore.DeleteAll(); ToolBackupService.ClearAllBackups(); });
            var (importSummary, toolSummary) = await Task.Run(
                () => (ImportBackupStore.Summarize(), ToolBackupService.Summarize()));
            ShowBackupSummary(importSummary, toolSummary);
        }
        finally
        {
            IsClearingBackups = false;
        }
        await RefreshDataFolderAsync();
    }

    private async Task LoadDataStatsAsync()
    {
        try
        {
            // Project and asset stats are loaded one after the other. If either throws, the last
            // cached values are kept.
            _projectStats = await Task.Run(() => _projects.GetStatsAsync());
            _assetStats = await Task.Run(() => _library.GetStatsAsync());
        }
        catch
        {
            // 读不到就按“还没有数据”显示；清空按钮会再查一次，不会误清。
        }

        ProjectsText = _projectStats.Projects == 0 ? "列表是空的" : $"{_projectStats.Projects:N0} 个项目";
        AssetsText = _assetStats.Assets == 0 ? "列表是空的" : $"{_assetStats.Assets:N0} 个素材";
        // The stats live in plain fields with no change notification, so both clear commands are
        // re-evaluated explicitly.
        ClearProjectsCommand.NotifyCanExecuteChanged();
        ClearAssetsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Enabled only when the last loaded stats show projects and no clear is running.
    /// </summary>
    private bool CanClearProjects() => _projectStats.Projects > 0 && !IsClearingData;

    private bool CanClearAssets() => _assetStats.Assets > 0 && !IsClearingData;

    [RelayCommand(CanExecute = nameof(CanClearProjects))]
    private async Task ClearProjectsAsync()
    {
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        // Queries fresh counts instead of trusting the cache; if none remain, it refreshes the
        // display and exits without asking.
        var stats = await Task.Run(() => _projects.GetStatsAsync());
        if (stats.Projects == 0)
        {
            await LoadDataStatsAsync();
            return;
        }

        var detail = new List<string>();
        if (stats.Todos > 0) detail.Add($"• {stats.Todos:N0} 条待办");
        if (stats.Notes > 0) detail.Add($"• {stats.Notes:N0} 个项目的备注");
        var question =
            $"会把 {stats.Projects:N0} 个项目从技艺宝盒的列表里全部移除。" +
            (detail.Count > 0 ? "\n下面这些会一起删掉，不能找回：\n" + string.Join("\n", detail) : "") +
            "\n\n硬盘上的项目文件一个都不会动。以后点“帮我找项目”或“手动添加”，可以把项目重新加回来。";
        // The danger dialog takes an acknowledgement text in addition to the confirm label.
        var confirmed = await _dialogs.ConfirmDangerAsync("清空我的项目列表？", question, "清空列表", "我知道清空以后不能撤销");
        if (!confirmed)
        {
            return;
        }

        // 这一行是 await 后的新快照：确认框期间预览拷贝或备份/恢复可能刚开始。
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;
        // IsClearingData blocks transfers and undo actions for the duration of the clear.
        IsClearingData = true;
        try
        {
            // Dependent pages are reset only when removal succeeds; on failure, only the notice is
            // shown.
            await Task.Run(() => _projects.RemoveAllAsync());
            _cleanupPage.MarkProjectsChanged();
            _projectsPage.ResetAfterDataChange();
            _importCheckPage.ResetAfterDataChange();
            _listCheckPage.ResetAfterDataChange();
            _promotions.InvalidateProfileCache();
        }
        catch (Exception)
        {
            await DialogService.ShowNoticeAsync("没能清空项目列表", "清空失败，请关闭其他正在运行的技艺宝盒窗口后再试。");
        }
        finally
        {
            IsClearingData = false;
        }

        await LoadDataStatsAsync();
        await RefreshDataFolderAsync();
    }

    /// <summary>
    /// Unlike project clearing, the pages are reset in finally, so they reload even when clearing
    /// fails.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearAssets))]
    private async Task ClearAssetsAsync()
    {
        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;

        var stats = await Task.Run(() => _library.GetStatsAsync());
        if (stats.Assets == 0)
        {
            await LoadDataStatsAsync();
            return;
        }

        var detail = new List<string>();
        if (stats.Notes > 0) detail.Add($"• {stats.Notes:N0} 个素材的备注");
        if (stats.Screenshots > 0) detail.Add($"• 你加的 {stats.Screenshots:N0} 张截图");
        if (stats.Records > 0) detail.Add($"• {stats.Records:N0} 条试用和问题记录");
        // These two lines are always listed, whatever the counts.
        detail.Add("• 标签、收藏和使用情况");
        detail.Add("• 技艺宝盒保存的预览图（重新识别会再生成）");
        // The unfinished intake count is read before confirmation and only affects the dialog
        // wording.
        var pending = _libraryPage.UnfinishedIntakeCount;
        var question =
            $"会把 {stats.Assets:N0} 个素材从“我的素材”里全部移除。" +
            "\n下面这些会一起删掉，不能找回：\n" + string.Join("\n", detail) +
            (pending > 0 ? $"\n\n还没识别完的 {pending} 个素材包也会一起取消。" : "") +
            "\n\n素材包本身还在硬盘上原来的位置，一个都不会动。以后可以重新拖进来，或者用“帮我找素材”再识别一遍。";
        var confirmed = await _dialogs.ConfirmDangerAsync("清空“我的素材”？", question, "清空我的素材", "我知道清空以后不能撤销");
        if (!confirmed)
        {
            return;
        }

        if (!await ActiveWorkGuard.EnsureCanRunSettingsOperationAsync()) return;
        IsClearingData = true;
        try
        {
            // 素材写入有唯一导入人；先让清理统一结束本页导入，再删库。
            await _libraryPage.StopIntakeForClearAsync();
            // Runs after intake has stopped.
            await Task.Run(() => _library.ClearAllAsync());
        }
        catch (Exception)
        {
            await DialogService.ShowNoticeAsync("没能清空「我的素材」", "清空失败，请关闭其他正在运行的技艺宝盒窗口后再试。");
        }
        finally
        {
            _libraryPage.ResetAfterClear();
            _importCheckPage.ResetAfterDataChange();
            _listCheckPage.ResetAfterDataChange();
            _promotions.InvalidateProfileCache();
            IsClearingData = false;
        }

        await LoadDataStatsAsync();
        await RefreshDataFolderAsync();
    }

    /// <summary>
    /// Returns the entry assembly's informational version up to the first '+', so "X+Y" becomes
    /// "X"; a missing attribute gives an empty string.
    /// </summary>
    private static string ReadAppVersion()
    {
        var attribute = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var full = attribute?.InformationalVersion ?? "";
        var plus = full.IndexOf('+');
        return plus < 0 ? full : full[..plus];
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        _theme.SetTheme(value ? AppThemeMode.Dark : AppThemeMode.Light);
    }
}
