/*
 * Hosts the application shell: it wires the navigation view, command palette, toasts, image
 * lightbox and modal backdrop, and merges the palette, dialog and lightbox open states into one
 * dim, blur and hit-test overlay. On Loaded it starts usage tracking and the watched-folder
 * monitor, applies any cached discover config, then starts background syncs of the discover
 * config, semantic features, updates and news. Width changes drive pane auto-collapse and
 * search-entry centering. Closing is intercepted by a drain routine that asks the user if work is
 * busy, stops cancellable work, waits for writes by events plus polling, saves placement and
 * flushes usage. Only then does it re-close through the dispatcher, and the startup tasks check
 * the close flags so they stop applying results once closing has begun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.Input;
using BraroLio.Core.Discover;
using BraroLio.App.Controls;
using BraroLio.App.Services;
using BraroLio.App.ViewModels;
using BraroLio.App.ViewModels.Pages;
using BraroLio.App.ViewModels.Toolbox;
using BraroLio.App.Views.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace BraroLio.App.Views;

public partial class MainWindow : FluentWindow
{
    private readonly CommandPaletteViewModel _palette;
    private readonly AppSettingsService _settings;
    private readonly IDialogService _dialogs;
    private readonly ImportCheckViewModel _importCheck;
    private readonly CacheCleanupViewModel _cleanup;
    private readonly AssetLibraryViewModel _library;
    private readonly WatchedFolderMonitor _watch;
    private readonly DiscoverService _discover;
    private readonly DiscoverViewModel _discoverViewModel;
    private readonly DiscoverNavigator _discoverNavigator;
    private readonly FreePackDownloadService _packDownloads;
    private readonly AppUpdateCoordinator _updates;
    private readonly AppNewsCoordinator _news;
    private readonly BraroLio.Core.Services.RemoteContentService _remoteContent;
    private readonly BraroLio.Core.Services.FeatureUsageTracker _usage;
    /// <summary>
    /// Width threshold in device-independent units for auto-collapsing the navigation pane: 1099
    /// counts as narrow, 1100 does not.
    /// </summary>
    private const double CompactPaneWidth = 1100;
    /// <summary>
    /// Nullable so the first measured size always counts as a crossing, because null differs from
    /// both true and false; at width 1200 the first call records false and changes nothing.
    /// </summary>
    private bool? _wasNarrow;              // 上一刻是否处于窄宽度（用于只在跨越时触发）
    private bool _paneAutoCollapsed;       // 是自己折叠起来的——宽度回来时只把自己折叠的重新展开，不动用户自己展开的
    /// <summary>
    /// Set while the close drain is running; the Activated refresh, the discover sync and the
    /// update sequence all check it together with _closeConfirmed.
    /// </summary>
    private bool _closeInProgress;
    private bool _closeConfirmed;                  // 已决定放行关闭（等后台排空后 BeginInvoke 一次真正 Close）

    /// <summary>
    /// Stop phase bound; the intake stop and the download pause together get 15 s.
    /// </summary>
    private static readonly TimeSpan CloseStopTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Length of each round of waiting for writes; after each timeout the user is asked again.
    /// </summary>
    private static readonly TimeSpan CloseWriteWaitTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ClosePollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Upper bound on the final usage flush, which runs after the window is hidden.
    /// </summary>
    private static readonly TimeSpan CloseUsageFlushTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// When true, both close confirmations are skipped and the write wait breaks out after its
    /// first timeout.
    /// </summary>
    private bool _closeRequired;                   // 应用要求关闭（强制更新等），不再询问用户
    /// <summary>
    /// Keeps the confirmed second pass of OnClosing from saving the placement again after the drain
    /// has already saved it.
    /// </summary>
    private bool _placementSavedOnClose;
    private bool _dialogOpen;                      // 有模态对话在上边
    private bool _lightboxOpen;                    // 灯箱开着
    /// <summary>
    /// Remembers that a lightbox took part in the current dim, so re-enabling the title bar is
    /// delayed once the dim ends.
    /// </summary>
    private bool _hadLightboxOpen;
    /// <summary>
    /// Created lazily on the first lightbox close and reused after that.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _titleBarRestoreTimer;

    public MainWindow(
        INavigationViewPageProvider pageProvider,
        INavigationService navigationService,
        CommandPaletteViewModel palette,
        AppSettingsService settings,
        IDialogService dialogs,
        ImportCheckViewModel importCheck,
        CacheCleanupViewModel cleanup,
        AssetLibraryViewModel library,
        WatchedFolderMonitor watch,
        ProjectPipelineRefresher pipelines,
        DiscoverService discover,
        DiscoverViewModel discoverViewModel,
        DiscoverNavigator discoverNavigator,
        BraroLio.Core.Discover.FreePackDownloadService packDownloads,
        AppUpdateCoordinator updates,
        AppNewsCoordinator news,
        BraroLio.Core.Services.RemoteContentService remoteContent,
        BraroLio.Core.Services.FeatureUsageTracker usage
    )
    {
        // Must run first: every named element used below, such as RootNavigation, Palette and
        // Shell, exists only after this call.
        InitializeComponent();

        // 窗口重新激活时刷新一次工程状态；收尾中不刷新。
        Activated += async (_, _) =>
        {
            // Activation also happens while close dialogs come and go; no refresh is started once
            // a close has begun or been confirmed.
            if (_closeInProgress || _closeConfirmed) return;
            // The try keeps a refresh failure inside this async handler, where it is only logged.
            try { await pipelines.RefreshAsync(); }
            catch (Exception ex) { App.WriteErrorLog(ex); }
        };
        _settings = settings;
        _dialogs = dialogs;
        _importCheck = importCheck;
        _cleanup = cleanup;
        _library = library;
        _watch = watch;
        _discover = discover;
        _discoverViewModel = discoverViewModel;
        _discoverNavigator = discoverNavigator;
        _packDownloads = packDownloads;
        _updates = updates;
        _news = news;
        _remoteContent = remoteContent;
        _usage = usage;
        // Later config pushes from the navigator keep the nav item and the palette flag in step
        // with the discover switch.
        _discoverNavigator.ConfigUpdated += (_, cfg) => ApplyDiscoverVisibility(cfg.DiscoverEnabled);
        // Runs after _settings is assigned and before the window is shown, so the saved bounds
        // apply to the first layout.
        RestorePlacement();
        Closing += OnClosing;

        // The page provider and the navigation service binding must be in place before OnLoaded
        // issues the first Navigate.
        RootNavigation.SetPageProviderService(pageProvider);
        navigationService.SetNavigationControl(RootNavigation);

        _palette = palette;
        Palette.DataContext = palette;
        palette.PropertyChanged += OnPalettePropertyChanged;
        // Ctrl+K opens or closes the palette through TogglePalette, which checks its own
        // preconditions.
        InputBindings.Add(new KeyBinding(new RelayCommand(TogglePalette), Key.K, ModifierKeys.Control));
        AppNotification.AttachToastHost(ToastHost);
        // The lightbox reports its open state here; UpdateBlur recomputes the overlay from it.
        AppImageLightbox.Attach(LightboxOverlay, open => { _lightboxOpen = open; UpdateBlur(); });
        // The backdrop callback receives true while a modal dialog is shown and false when it goes
        // away.
        ModalBackdrop.Attach(dim =>
        {
            DialogScrim.Visibility = dim ? Visibility.Visible : Visibility.Collapsed;
            _dialogOpen = dim;
            UpdateBlur();
        });
        RootNavigation.Navigated += (_, e) =>
        {
            // 切页时关掉灯箱。
            AppImageLightbox.Close();
            // 页面使用统计：只记功能；层级过渡中的导航不算。
            if (!NavigationHierarchy.IsTransitingParent && ResolvePageUsageId(e.Page?.GetType()) is { } usageId)
                _usage.TrackOpen(usageId);
            // 给页面所在的滚动区挂上滚动提示。
            if (e.Page is DependencyObject page)
                Dispatcher.BeginInvoke(new Action(() => EnablePageScrollHint(page)), DispatcherPriority.Loaded);
        };
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels from the window down, so Escape closes the lightbox before
            // inner controls see the key, and Handled stops it there.
            if (e.Key == Key.Escape && _lightboxOpen) { AppImageLightbox.Close(); e.Handled = true; }
        };

        // 搜索入口的水平位置得按窗口中线摆，在 Loaded 之后才拿得到真实坐标（XAML 里的 Margin 只是兜底）。
        Loaded += OnLoaded;
        SizeChanged += (_, _) => { CenterSearchEntry(); AutoCollapsePane(); };
    }

    // 窗口变窄时自动折叠侧栏，变宽时只重新展开自己折叠的。
    private void AutoCollapsePane()
    {
        // The first SizeChanged may arrive before layout gives a real width; a zero width would
        // wrongly count as narrow.
        if (ActualWidth <= 0) return;                          // 还没拿到真实尺寸，等下一个 SizeChanged
        bool narrow = ActualWidth < CompactPaneWidth;
        if (narrow == _wasNarrow) return;                      // 没跨线，不动作——只在跨线的那一下反应
        _wasNarrow = narrow;
        // Only a collapse this code made itself is flagged. From 1300 to 1000 with the pane open,
        // it closes and the flag is set; back to 1200, it reopens. A pane the user closed while
        // wide stays closed.
        if (narrow && RootNavigation.IsPaneOpen)
        {
            RootNavigation.IsPaneOpen = false;
            _paneAutoCollapsed = true;
        }
        else if (!narrow && _paneAutoCollapsed)
        {
            _paneAutoCollapsed = false;
            RootNavigation.IsPaneOpen = true;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Tracking starts before the first navigation, so the session's "app" entry comes before
        // the "projects" entry that the Navigated handler records.
        _usage.EnableAndStart();
        _usage.TrackOpen("app");                               // 本次会话的起点
        _usage.FlushAsync();
        RootNavigation.Navigate(typeof(ProjectsPage));
        CenterSearchEntry();
        AutoCollapsePane();
        // Subscribed before Start so the first change from the monitor already updates the badge.
        _watch.Changed += (_, _) => UpdateLibraryBadge();
        _watch.Start();
        // 有缓存的配置就先同步用上，再去拉取最新的。
        var discoverCached = _discover.PeekCachedConfig();
        // Cached config is applied at once so the nav item has the right visibility before the
        // network fetch; SyncDiscoverConfigAsync later overrides it, and only that fresh result
        // also reaches the discover view model.
        if (discoverCached is not null)
        {
            ApplyDiscoverVisibility(discoverCached.Data.DiscoverEnabled);
            _discoverNavigator.ApplyConfig(discoverCached.Data);
            _usage.SetRemoteAnalyticsEnabled(discoverCached.Data.AnalyticsEnabled);
        }
        // These three tasks are started without awaiting; each one catches its own exceptions.
        SyncDiscoverConfigAsync();
        SyncSemanticFeaturesAsync();
        RunStartupUpdateSequenceAsync();
    }

    private async Task SyncSemanticFeaturesAsync()
    {
        try
        {
            // Yielding at ApplicationIdle lets pending rendering and input finish before the sync
            // starts; the sync then runs on the thread pool, and failures are ignored.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await Task.Run(() => _remoteContent.SyncSemanticFeaturesIfDueAsync(null, false));
        }
        catch { }
    }

    private async Task RunStartupUpdateSequenceAsync()
    {
        try
        {
            // 首屏先渲染，再开始更新和公告的网络请求。
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            // The update check and the news refresh start together; the what's-new dialog is shown
            // while both are in flight.
            var checkTask = _updates.CheckForUpdatesAsync(false);
            var newsTask = _news.RefreshAsync();

            await _updates.ShowWhatsNewOnStartupIfUpgradedAsync();
            await checkTask;

            // A forced update is handled only when no close has begun. Any choice other than
            // GoToStore closes the app at once, with _closeRequired skipping the close
            // confirmations.
            if (_updates.IsForceUpdate && !_closeInProgress && !_closeConfirmed)
            {
                var model = _updates.BuildForceUpdateDialogModel();
                while (!_closeInProgress && !_closeConfirmed)
                {
                    var action = await _dialogs.ShowForceUpdateAsync(model);
                    if (action != ForceUpdateAction.GoToStore)
                    {
                        _closeRequired = true;
                        Close();
                        return;
                    }

                    var outcome = await _updates.GoToStoreUpdateAsync();
                    // When the install has completed, the app tells the user and closes itself;
                    // otherwise the outcome's message becomes the hint on the next round of the
                    // dialog.
                    if (outcome.InstalledCompleted)
                    {
                        await DialogService.ShowNoticeAsync("新版本已经装好", outcome.StatusMessage, "关闭软件", InfoBarSeverity.Informational);
                        _closeRequired = true;
                        Close();
                        return;
                    }

                    model.StatusHint = outcome.StatusMessage;
                }
            }

            // The news popup waits until the forced-update handling is over and is skipped if
            // closing has started meanwhile.
            await newsTask;
            if (_closeInProgress || _closeConfirmed) return;
            await _news.ShowPendingPopupIfNeededAsync();
        }
        catch (Exception ex)
        {
            App.WriteErrorLog(ex);
        }
    }

    private async Task SyncDiscoverConfigAsync()
    {
        try
        {
            var result = await _discover.GetFeatureConfigAsync();
            // Checked both here and again inside the dispatched callback, because closing can
            // begin between the two; a dispatcher that is already shutting down gets no work.
            if (_closeInProgress || _closeConfirmed || Dispatcher.HasShutdownStarted) return;
            await Dispatcher.InvokeAsync(() =>
            {
                // 配置回来时用户已经在关窗了，就不再应用。
                if (_closeInProgress || _closeConfirmed) return;
                ApplyDiscoverVisibility(result.Data.DiscoverEnabled);
                _discoverViewModel.ApplyFeatureConfig(result.Data);
                _discoverNavigator.ApplyConfig(result.Data);
                _usage.SetRemoteAnalyticsEnabled(result.Data.AnalyticsEnabled);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            App.WriteErrorLog(ex);
        }
        catch (OperationCanceledException) { }
    }

    private void ApplyDiscoverVisibility(bool enabled)
    {
        DiscoverNavItem.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // The palette gets the same switch so its commands stay in step with the visibility of the
        // nav item.
        _palette.IsDiscoverEnabled = enabled;
    }

    private void UpdateLibraryBadge()
    {
        var count = _watch.NewItems.Count;
        // Example: 150 new items shows "99+"; 0 hides the badge and clears the tooltip.
        LibraryNavBadge.Value = count > 99 ? "99+" : count.ToString();
        LibraryNavBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryNavItem.ToolTip = count > 0 ? $"监视的文件夹里来了 {count} 个新素材" : null;
    }

    private void CenterSearchEntry()
    {
        // Before load, or while the width is still zero, there are no real coordinates, and
        // SizeChanged will call again.
        if (!SearchEntry.IsLoaded || SearchEntry.ActualWidth <= 0) return;
        var searchInTitleBar = SearchEntry.TransformToAncestor(this).Transform(new Point());
        // Removing the current left margin from the measured position gives where the entry would
        // sit with no margin. Window 1200, entry 400 at X=300 with margin 50: base 250, target
        // 400, new margin 150; the margin never drops below 16.
        var currentLeft = searchInTitleBar.X - SearchEntry.Margin.Left;
        var desiredLeft = (ActualWidth - SearchEntry.ActualWidth) / 2;
        SearchEntry.Margin = new Thickness(Math.Max(16, desiredLeft - currentLeft), 0, 0, 0);
    }

    private void OnSearchEntryClick(object sender, RoutedEventArgs e) => _palette.OpenAsync(); // 点一下直接打开

    private void TogglePalette()
    {
        // Opening also needs the window active with no owned windows and no lightbox, so the
        // shortcut cannot open the palette over another surface.
        if (_palette.IsOpen) _palette.Close();                 // 已经开着就收
        else if (IsActive && OwnedWindows.Count == 0 && !_lightboxOpen) _palette.OpenAsync();  // 窗口不在前台、有子窗口或灯箱开着时不打开
    }

    private void OnPalettePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsOpen affects layout; all other palette property changes are ignored here.
        if (e.PropertyName != nameof(CommandPaletteViewModel.IsOpen)) return;
        Palette.Visibility = _palette.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        UpdateBlur();
    }

    private static void EnablePageScrollHint(DependencyObject page)
    {
        // 页面祖先里第一个 ScrollViewer 就是本页的滚动区。
        for (var parent = VisualTreeHelper.GetParent(page); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer sv)
            {
                ScrollHint.SetIsEnabled(sv, true);
                // 每次进页都从最上面开始。
                sv.ScrollToTop();
                break;
            }

            // 到了导航外壳就不再往上找。
            if (parent is NavigationView) break;
        }
    }

    private void RestorePlacement()
    {
        var placement = _settings.Current.MainWindowPlacement;
        // Saved bounds smaller than the window minimums are rejected, and the XAML defaults stay
        // in place.
        if (placement is null || placement.Width < MinWidth || placement.Height < MinHeight) return;

        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // A 40-high strip along the top of the saved rectangle stands for the title bar. If at
        // least 200 by 20 of it lies on the virtual desktop, the window can still be grabbed;
        // otherwise, as when the saved left edge is 3000 on a desktop that ends at 1920, only the
        // size is kept, clamped to the work area.
        var titleBarStrip = new Rect(placement.Left, placement.Top, placement.Width, 40);
        titleBarStrip.Intersect(desktop);
        if (titleBarStrip.IsEmpty || titleBarStrip.Width < 200 || titleBarStrip.Height < 20)
        {
            Width = Math.Min(placement.Width, SystemParameters.WorkArea.Width);
            Height = Math.Min(placement.Height, SystemParameters.WorkArea.Height);
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
        // The maximized state is restored only when the saved position is also used.
        if (placement.Maximized) WindowState = WindowState.Maximized;
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // The confirmed pass comes from the Close queued at the end of the drain; it closes for
        // real and releases the watcher.
        if (_closeConfirmed)                                   // 排空已跑完、这是收尾后 BeginInvoke 进来的真关闭——放行。
        {
            if (!_placementSavedOnClose)
            {
                SavePlacement();
                _placementSavedOnClose = true;
            }
            _usage.PersistPendingQueue();
            try { _watch.Dispose(); }
            catch { }
            return;
        }

        // Cancel must be set before the first await; the rest of this async void handler runs
        // after WPF has already read the cancel flag.
        e.Cancel = true;                                       // 先不关，等收尾完成后再用 BeginInvoke 关一次。
        // Close requests made while the drain is running are cancelled and otherwise ignored.
        if (_closeInProgress) return;                          // 已经在排空了（用户又点了一次关闭）
        _closeInProgress = true;

        try
        {
            // A settings-related reason is preferred; when it is null, the general work reason is
            // used.
            var busyReason = ActiveWorkGuard.GetBusySettingsReason()
                          ?? ActiveWorkGuard.GetBusyWorkReason();

            // 有任务在跑时先问一下。
            if (busyReason is not null && !_closeRequired)
            {
                var keepGoing = await _dialogs.ConfirmAsync(
                    "现在关掉技艺宝盒？",
                    $"{busyReason}。可以停止的任务会先停下来，正在写入的文件会收尾后再关闭。",
                    "收尾并关闭", "先不关");
                if (!keepGoing)
                {
                    // Declining resets the flag before IsClosing is set, so a later close starts
                    // the whole sequence over.
                    _closeInProgress = false;
                    return;
                }
            }

            ActiveWorkGuard.IsClosing = true;
            if (busyReason is not null)
            {
                // The shell is disabled and the title changed only when work was running, since
                // only then can the wait be long.
                Shell.IsEnabled = false;
                Title = "技艺宝盒 · 正在等待任务收尾";
            }
            // Stop commands are issued first and the waits below check for idleness afterwards;
            // stops behind CanExecute are skipped when they do not apply.
            _importCheck.StopImportCommand.Execute(null);
            if (_cleanup.IsCleaning) _cleanup.StopCleaningCommand.Execute(null);
            var listCheck = App.Services.GetRequiredService<ListCheckViewModel>();
            if (listCheck.StopCheckCommand.CanExecute(null)) listCheck.StopCheckCommand.Execute(null);
            var settings = App.Services.GetRequiredService<BraroLio.App.ViewModels.Pages.SettingsViewModel>();
            if (settings.StopTransferCommand.CanExecute(null)) settings.StopTransferCommand.Execute(null);
            var tools = GetToolStepViewModels();
            foreach (var t in tools) if (t.IsBusy) t.StopExecution();
            // A timeout here is only logged; the drain goes on to the write wait.
            if (!await WaitWithTimeoutAsync(
                    Task.WhenAll(_library.StopIntakeForClearAsync(), _packDownloads.PauseAllAsync(TimeSpan.FromSeconds(10))),
                    CloseStopTimeout))
                App.WriteErrorLog(new TimeoutException("关闭窗口时停止入库或暂停下载超过兜底超时，继续执行后续收尾。"));
            // Each round waits up to 20 s. On timeout the user picks "force close", which breaks
            // out, or "keep waiting", which runs another round; with _closeRequired set there is
            // no dialog and the loop breaks.
            while (!await WaitForWritesAsync(settings, listCheck, tools, CloseWriteWaitTimeout))
            {
                var waitReason = ActiveWorkGuard.GetBusySettingsReason()
                              ?? ActiveWorkGuard.GetBusyWorkReason()
                              ?? "仍有后台任务尚未结束";
                App.WriteErrorLog(new TimeoutException("关闭窗口等待任务收尾超时：" + waitReason));
                // 用户选「继续等待」就再等一轮。
                if (_closeRequired || await _dialogs.ConfirmAsync(
                    "部分任务收尾时间较长",
                    waitReason + "。\n\n你可以继续等待它自动收尾，或者直接强制关闭软件。",
                    "强制关闭", "继续等待"))
                    break;
            }
        }
        catch (Exception ex)
        {
            // Whatever fails during the drain, control still falls through to saving and the
            // confirmed close.
            App.WriteErrorLog(ex);                      // 排空尽力而为，绝不能卡住关窗。
        }

        try
        {
            SavePlacement();
            _placementSavedOnClose = true;
            // 还有没上报的使用统计时，先把窗口藏起来再上报一次。
            if (_usage.IsEnabled && _usage.PendingEntryCount > 0)
            {
                // The window is hidden first, so the usage flush of up to 2 s happens after it has
                // left the screen.
                Hide();
                await _usage.FlushForShutdownAsync(CloseUsageFlushTimeout);
            }
        }
        catch (Exception ex)
        {
            App.WriteErrorLog(ex);
        }

        // The queued Close runs OnClosing again, and with this flag set it takes the pass-through
        // branch.
        _closeConfirmed = true;                                 // 不在这里直接调 Close()，放到 Dispatcher 的下一轮再关。
        Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.Background);
    }

    private static async Task<bool> WaitWithTimeoutAsync(Task task, TimeSpan timeout)
    {
        try
        {
            // Returns false only on timeout, and the task keeps running. A faulted task is logged
            // and counted as finished, so an error cannot hold the close open.
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task) return false;
            await task;
            return true;
        }
        catch (Exception ex)
        {
            App.WriteErrorLog(ex);
            return true;
        }
    }

    /// <summary>
    /// Resolves to true once both busy reasons are null, or to false after the timeout. Idleness is
    /// rechecked on property changes of the listed view models and tools, on reservation releases,
    /// once at the start, and on a 500 ms poll.
    /// </summary>
    private async Task<bool> WaitForWritesAsync(BraroLio.App.ViewModels.Pages.SettingsViewModel settings, ListCheckViewModel listCheck, IReadOnlyList<ToolStepViewModelBase> tools, TimeSpan timeout)
    {
        // 这些对象的属性变化是这里看「还忙不忙」的事件源。
        var sources = new List<INotifyPropertyChanged>
        {
            settings,
            listCheck,
            _importCheck,
            _cleanup,
            _library,
            App.Services.GetRequiredService<MaterialRepairViewModel>(),
            App.Services.GetRequiredService<PipelineSwitchViewModel>(),
            App.Services.GetRequiredService<ProjectDiagnosisViewModel>(),
            App.Services.GetRequiredService<ProjectsViewModel>(),
        };
        sources.AddRange(tools);
        var observed = sources.ToArray();
        // Asynchronous continuations keep TrySetResult inside CheckIdle from running the awaiting
        // code inline on the dispatcher.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        foreach (var s in observed)
            s.PropertyChanged += OnBusySignal;
        ProjectWorkReservation.Released += OnBusySignal;
        using var pollCts = new CancellationTokenSource();
        // 保险：万一漏掉一个事件，后台每半秒自己看一次。
        var poll = Task.Run(PollAsync);

        try
        {
            // Covers work that was already idle before any event could arrive.
            CheckIdle();
            var finished = await Task.WhenAny(completion.Task, Task.Delay(timeout));
            return finished == completion.Task;
        }
        finally
        {
            // The poll is cancelled and every handler removed before returning, so later property
            // changes no longer queue checks.
            pollCts.Cancel();
            ProjectWorkReservation.Released -= OnBusySignal;
            foreach (var s in observed)
                s.PropertyChanged -= OnBusySignal;
            try { await poll; }
            catch { }
        }

        void CheckIdle()
        {
            if (ActiveWorkGuard.GetBusySettingsReason() is null && ActiveWorkGuard.GetBusyWorkReason() is null)
                completion.TrySetResult();
        }

        void OnBusySignal(object? sender, EventArgs args)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // Every check is marshalled to the dispatcher at Background priority, whichever thread
            // raised the event.
            Dispatcher.InvokeAsync(CheckIdle, DispatcherPriority.Background);
        }

        async Task PollAsync()
        {
            using var timer = new PeriodicTimer(ClosePollInterval);
            try
            {
                // Started through Task.Run, so the timer waits off the UI thread; cancelling
                // pollCts ends the loop through the caught OperationCanceledException.
                while (await timer.WaitForNextTickAsync(pollCts.Token))
                    await Dispatcher.InvokeAsync(CheckIdle, DispatcherPriority.Background);
            }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// 收尾时需要停下的工具页 ViewModel。
    /// </summary>
    private static IReadOnlyList<ToolStepViewModelBase> GetToolStepViewModels() =>
    [
        App.Services.GetRequiredService<TextureBatchViewModel>(),
        App.Services.GetRequiredService<NormalFlipViewModel>(),
        App.Services.GetRequiredService<PbrChannelViewModel>(),
        App.Services.GetRequiredService<SingleImagePbrViewModel>(),
        App.Services.GetRequiredService<TmpCharsetViewModel>(),
        App.Services.GetRequiredService<IconGeneratorViewModel>(),
        App.Services.GetRequiredService<SteamStoreAssetsViewModel>(),
    ];

    private void SavePlacement()
    {
        try
        {
            // For a maximized or minimized window, RestoreBounds gives the normal-state rectangle,
            // so the saved size is the one a restore would use.
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;                                // 最大化/最小化时用还原后的边框
            // Empty or zero-width bounds are not saved, and the previous placement is kept.
            if (bounds.IsEmpty || bounds.Width <= 0) return;
            _settings.Current.MainWindowPlacement = new WindowPlacement
            {
                Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height,
                Maximized = WindowState == WindowState.Maximized,
            };
            _settings.Save();
        }
        catch
        {
            // 位置取不到不该让关窗本身出事
        }
    }

    /// <summary>
    /// Any of the dialog, palette or lightbox dims the shell: scroll hints are suppressed, shell
    /// and title bar stop taking input, and one 6-radius blur is added.
    /// </summary>
    private void UpdateBlur()
    {
        var dim = _dialogOpen || _palette.IsOpen || _lightboxOpen;
        ScrollHint.SetSuppressed(dim);
        Shell.IsHitTestVisible = !dim;
        if (dim)
        {
            _titleBarRestoreTimer?.Stop();
            TitleBar.IsHitTestVisible = false;
            if (_lightboxOpen) _hadLightboxOpen = true;
        }
        else if (_hadLightboxOpen)
        {
            _hadLightboxOpen = false;
            TitleBar.IsHitTestVisible = false;
            _titleBarRestoreTimer ??= CreateTitleBarRestoreTimer();
            _titleBarRestoreTimer.Stop();
            _titleBarRestoreTimer.Start();
        }
        else
        {
            _titleBarRestoreTimer?.Stop();
            TitleBar.IsHitTestVisible = true;
        }
        // The effect is created only when none is present, so repeated dim updates reuse the same
        // blur.
        if (dim && Shell.Effect is null)
            Shell.Effect = new BlurEffect { Radius = 6, RenderingBias = RenderingBias.Performance };
        else if (!dim) Shell.Effect = null;
    }

    private DispatcherTimer CreateTitleBarRestoreTimer()
    {
        // Stops itself on its first tick, so it works as a one-shot. It rechecks all three flags,
        // because another overlay may have opened during the delay.
        var timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(260) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!_dialogOpen && !_palette.IsOpen && !_lightboxOpen)
                TitleBar.IsHitTestVisible = true;
        };
        return timer;
    }

    // 页面类型到使用统计编号的映射；没有映射的返回 null。
    private static string? ResolvePageUsageId(Type? pageType)
    {
        if (pageType is null) return null;
        if (pageType == typeof(ProjectsPage)) return "projects";
        if (pageType == typeof(CacheCleanupPage)) return "cache_cleanup";
        if (pageType == typeof(AssetLibraryPage)) return "asset_library";
        if (pageType == typeof(AssetDetailPage)) return "asset_library.detail";
        if (pageType == typeof(ImportCheckPage)) return "import_check";
        if (pageType == typeof(ListCheckPage)) return "import_list";
        if (pageType == typeof(MaterialRepairPage)) return "material_repair";
        if (pageType == typeof(PipelineSwitchPage)) return "pipeline_switch";
        if (pageType == typeof(ErrorDoctorPage)) return "error_doctor";
        if (pageType == typeof(ProjectDiagnosisPage)) return "project_diagnosis";
        if (pageType == typeof(ToolboxPage)) return "toolbox";
        if (pageType == typeof(TextureBatchPage)) return "tool.texture_batch";
        if (pageType == typeof(NormalFlipPage)) return "tool.normal_flip";
        if (pageType == typeof(PbrChannelPage)) return "tool.pbr_channel";
        if (pageType == typeof(SingleImagePbrPage)) return "tool.single_pbr";
        if (pageType == typeof(TmpCharsetPage)) return "tool.tmp_charset";
        if (pageType == typeof(IconGeneratorPage)) return "tool.icon_generator";
        if (pageType == typeof(SteamStoreAssetsPage)) return "tool.steam_store";
        if (pageType == typeof(DiscoverPage)) return "discover";
        if (pageType == typeof(DiscoverDetailPage)) return "discover.detail";
        return pageType == typeof(SettingsPage) ? "settings" : null;
    }
}
