/*
 * Starts and shuts down the desktop application and catches errors that nothing else handles.
 * Startup does several things in a fixed order: it hooks the error handlers, claims
 * single-instance ownership of the data directory and recovers any interrupted data restore. Next
 * it builds the service container, applies the saved theme and requires the legacy backup to
 * succeed. It then runs onboarding when needed, shows the main window and starts a delayed
 * background prune of backups. Every unhandled exception is appended to a size-capped log under a
 * lock. Dispatcher exceptions also show at most one notice at a time, with a cooldown between
 * notices.
 */
using System.Windows;
using System.Windows.Threading;
using BraroLio.App.Services;
using BraroLio.App.Views;
using BraroLio.App.ViewModels;
using BraroLio.App.ViewModels.Pages;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Discover;
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Imaging;
using BraroLio.Core.Projects;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Abstractions;

namespace BraroLio.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null until OnStartup builds it, and also when startup exits early. Services throws in
    /// that case, while TryGetUsageTracker and OnExit tolerate it.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. The log is rotated once it reaches this size.
    /// </summary>
    private const long MaxErrorLogBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Used as a 0/1 flag through Interlocked. It is 1 while a dispatcher error notice is being
    /// prepared or shown.
    /// </summary>
    private int _handlingDispatcherException;
    private static readonly TimeSpan ErrorDialogCooldown = TimeSpan.FromSeconds(5);
    private static readonly object ErrorLogLock = new();
    /// <summary>
    /// Holds the UTC ticks of when the last error notice closed. Zero means no notice has been
    /// shown yet.
    /// </summary>
    private long _lastErrorDialogUtcTicks;

    public static IServiceProvider Services =>
        ((App)Current)._services ?? throw new InvalidOperationException("服务容器尚未初始化。");

    /// <summary>当前启动器的版本号。</summary>
    public static string AppVersion =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";

    /// <summary>功能使用计数器实例；计数器还没建好就返回 null。</summary>
    internal static BraroLio.Core.Services.FeatureUsageTracker? TryGetUsageTracker()
    {
        // Current can be a different Application or null, so each step is null-conditional rather
        // than throwing like Services does.
        var app = Current as App;
        var services = app?._services;
        return services?.GetService<BraroLio.Core.Services.FeatureUsageTracker>();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handlers are attached before anything else, so failures later in startup still reach
        // the error log.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        base.OnStartup(e);
        // If another instance already holds the data directory, this one quits. The callback is
        // marshalled with BeginInvoke because window members must be touched on the UI thread.
        if (!SingleInstance.TryClaim(AppPaths.DataDirectory, () => Dispatcher.BeginInvoke(BringMainWindowToFront)))
        {
            Shutdown();
            return;
        }

        // The data root must be set before restore recovery and before any store is created,
        // because both resolve paths from it.
        BraroLio.Core.Data.AppDataPaths.UseRoot(AppPaths.DataDirectory);
        try
        {
            BraroLio.Core.Data.DataBackupService.RecoverPendingRestore(BraroLio.Core.Data.AppDataPaths.Root);
        }
        catch (BraroLio.Core.Data.DataRestoreRecoveryException ex)
        {
            WriteErrorLog(ex);
            MessageBox.Show(ex.Message, "技艺宝盒暂时无法启动", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        // The container is built only after restore recovery has finished. No singleton exists
        // before the restored data is in place.
        _services = ConfigureServices();
        _services.GetRequiredService<AppThemeService>().ApplySavedTheme();
        // A non-null result is the failure reason. Startup stops rather than run against legacy
        // data that has no backup.
        var legacyBackupError = _services.GetRequiredService<LegacyDataStartup>().EnsureLegacyBackup();
        if (legacyBackupError is not null)
        {
            MessageBox.Show(
                $"发生了什么：软件需要先备份你的旧版素材库，但备份没有成功（{legacyBackupError}）。\n\n" +
                "为什么：为了不弄坏旧数据，备份成功之前不会改动它。\n\n" +
                "怎么办：检查一下硬盘空间，关掉旧版技艺宝盒后再重新打开。",
                "技艺宝盒没有启动", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        var settings = _services.GetRequiredService<AppSettingsService>().Current;
        // Onboarding runs on first use, or again whenever the stored consent version is below 4.
        if (!settings.OnboardingCompleted || settings.PrivacyConsentVersion < 4)
        {
            // Under the default OnLastWindowClose mode, closing the onboarding dialog would end
            // the app before the main window exists. Explicit mode prevents that until the main
            // window takes over.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var onboardingWindow = _services.GetRequiredService<OnboardingWindow>();
            onboardingWindow.ShowDialog();
            if (!onboardingWindow.Finished)
            {
                Shutdown();
                return;
            }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        AppFeedback.Initialize(_services);

        var mainWindow = _services.GetRequiredService<MainWindow>();
        // Assigning MainWindow lets OnMainWindowClose end the app with this window. It also gives
        // BringMainWindowToFront a target.
        MainWindow = mainWindow;
        mainWindow.Show();
        PruneImportBackupsLater();
    }

    private static void PruneImportBackupsLater()
    {
        // 整理目录会扫整棵备份树，放到后台线程并让路给正常工作。
        new Thread(() =>
        {
            try
            {
                // The 10-second delay keeps the tree scan away from the busy first moments after
                // the window appears.
                Thread.Sleep(TimeSpan.FromSeconds(10));
                BraroLio.Core.Import.ImportBackupStore.Prune(DateTime.Now);
                BraroLio.Core.Imaging.ToolBackupService.PruneAll(DateTime.UtcNow);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        })
        {
            // As a background thread it cannot keep the process alive at exit. The lower priority
            // keeps it from competing with the UI.
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "PruneImportBackups"
        }.Start();
    }

    private void BringMainWindowToFront()
    {
        var window = MainWindow;
        if (window is null) return;
        // Show and Activate alone do not restore a minimized window, so its state is reset first.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        // Toggling Topmost on and then off lifts the window above other windows without leaving it
        // pinned on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The usage queue is persisted before the container is disposed, while the tracker is
        // still usable.
        try { _services?.GetService<BraroLio.Core.Services.FeatureUsageTracker>()?.PersistPendingQueue(); }
        catch { }   // 这里绝不能让正常退出失败
        SingleInstance.Release();
        // Disposing the provider also disposes the singletons it created that implement
        // IDisposable.
        _services?.Dispose();
        base.OnExit(e);
    }

    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<AppThemeService>();
        services.AddSingleton<IDesktopShortcutService, DesktopShortcutService>();
        services.AddSingleton<LegacyDataStartup>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<BraroLio.Core.Services.RemoteContentService>(_ =>
            new BraroLio.Core.Services.RemoteContentService());
        services.AddSingleton<BraroLio.Core.Services.AppVersionService>(_ =>
            new BraroLio.Core.Services.AppVersionService());
        services.AddSingleton<AppUpdateCoordinator>();
        services.AddSingleton<AppNewsCoordinator>();
        services.AddSingleton<ProjectStore>(_ => new ProjectStore());
        services.AddSingleton(sp => new BraroLio.Core.Projects.ProjectLauncher(sp.GetRequiredService<ProjectStore>()));
        services.AddSingleton<ProjectPipelineRefresher>();
        services.AddSingleton<IRecycleBin, WindowsRecycleBin>();
        services.AddSingleton(sp => new CacheCleaner(sp.GetRequiredService<IRecycleBin>()));
        services.AddSingleton<BraroLio.Core.Library.AssetLibraryStore>(_ => new BraroLio.Core.Library.AssetLibraryStore());
        services.AddSingleton<BraroLio.Core.Library.AssetIntakeService>();
        services.AddSingleton<BraroLio.App.Services.AssetPreviewService>();
        services.AddSingleton<BraroLio.Core.Imaging.ImageService>();
        services.AddSingleton<BraroLio.App.Services.WatchedFolderMonitor>();

        // Pages and view models are registered as singletons, so navigating back to a page reuses
        // the same instance and keeps its state. Onboarding is transient and gets fresh instances.
        services.AddSingleton<INavigationViewPageProvider, ServiceProviderPageProvider>();
        services.AddSingleton<Wpf.Ui.INavigationService, Wpf.Ui.NavigationService>();

        services.AddTransient<OnboardingViewModel>();
        services.AddTransient<OnboardingWindow>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<CommandPaletteViewModel>();
        services.AddSingleton<ProjectsPage>();
        services.AddSingleton<ProjectsViewModel>();
        services.AddSingleton<CacheCleanupPage>();
        services.AddSingleton<CacheCleanupViewModel>();
        services.AddSingleton<UnityImportService>(_ => new());
        services.AddSingleton<ImportCheckPage>();
        services.AddSingleton<ImportCheckViewModel>();
        services.AddSingleton<ListCheckPage>();
        services.AddSingleton<ListCheckViewModel>();
        services.AddSingleton<MaterialRepairPage>();
        services.AddSingleton<MaterialRepairViewModel>();
        services.AddSingleton<PipelineSwitchPage>();
        services.AddSingleton<PipelineSwitchViewModel>();
        services.AddSingleton<AssetLibraryPage>();
        services.AddSingleton<AssetLibraryViewModel>();
        services.AddSingleton<AssetDetailPage>();
        services.AddSingleton<AssetDetailViewModel>();
        services.AddSingleton<ToolboxPage>();
        services.AddSingleton<ToolboxViewModel>();
        services.AddSingleton<TextureBatchPage>();
        services.AddSingleton<TextureBatchViewModel>();
        services.AddSingleton<NormalFlipPage>();
        services.AddSingleton<NormalFlipViewModel>();
        services.AddSingleton<PbrChannelPage>();
        services.AddSingleton<PbrChannelViewModel>();
        services.AddSingleton<SingleImagePbrPage>();
        services.AddSingleton<SingleImagePbrViewModel>();
        services.AddSingleton<TmpCharsetPage>();
        services.AddSingleton<TmpCharsetViewModel>();
        services.AddSingleton<IconGeneratorPage>();
        services.AddSingleton<IconGeneratorViewModel>();
        services.AddSingleton<SteamStoreAssetsPage>();
        services.AddSingleton<SteamStoreAssetsViewModel>();
        services.AddSingleton<ErrorDoctorPage>();
        services.AddSingleton<ErrorDoctorViewModel>();
        services.AddSingleton<ProjectDiagnosisPage>();
        services.AddSingleton<ProjectDiagnosisViewModel>();
        services.AddSingleton<DiscoverCacheStore>(_ => new DiscoverCacheStore());
        services.AddSingleton<BraroLio.Core.Services.FeatureUsageTracker>(_ =>
        {
            // The tracker is built with no HTTP client and no API URL.
            string? baseUrl = null;
            return new BraroLio.Core.Services.FeatureUsageTracker(
                "portable", AppVersion, httpClient: null, apiUrl: baseUrl);
        });
        services.AddSingleton(sp =>
        {
            string? indexUrl = null;
            return new DiscoverService(sp.GetRequiredService<DiscoverCacheStore>(), indexUrl: indexUrl);
        });
        services.AddSingleton(_ =>
        {
            string? chooseUrl = null;
            string? signingKeyPath = null;
            return new FreePackDownloadService(
                chooseUrl: chooseUrl, signingKeyPath: signingKeyPath);
        });
        services.AddSingleton<DiscoverPage>();
        services.AddSingleton<DiscoverViewModel>();
        services.AddSingleton<DiscoverDetailPage>();
        services.AddSingleton<DiscoverDetailViewModel>();
        services.AddSingleton<DiscoverNavigator>();
        // The coordinator receives the asset library's Database object directly, not the store
        // itself.
        services.AddSingleton(sp => new PromotionCoordinator(
            sp.GetRequiredService<DiscoverService>(),
            sp.GetRequiredService<AssetLibraryStore>().Database,
            sp.GetRequiredService<IDialogService>(),
            usage: sp.GetRequiredService<BraroLio.Core.Services.FeatureUsageTracker>()));
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<SettingsViewModel>();

        return services.BuildServiceProvider();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Each exception is logged before any suppression check, so even errors that show no
        // notice are recorded. Setting Handled keeps the app running.
        WriteErrorLog(e.Exception);
        e.Handled = true;

        // If a notice is already being prepared or shown, further exceptions (for example from the
        // dialog's own message pump) are only logged.
        if (Interlocked.CompareExchange(ref _handlingDispatcherException, 1, 0) != 0)
            return;

        // 一次操作往往连环触发多个异常；同一组异常只弹一个提示框。
        var now = DateTime.UtcNow.Ticks;
        var last = Volatile.Read(ref _lastErrorDialogUtcTicks);
        // Example: if the last notice closed at T, an exception at T+3s is silently logged, while
        // one at T+6s shows a new notice. The flag is cleared here because this path never reaches
        // the finally block that normally clears it.
        if (last > 0 && now - last < ErrorDialogCooldown.Ticks)
        {
            Interlocked.Exchange(ref _handlingDispatcherException, 0);
            return;
        }

        var technicalNote =
            $"软件里出了一个意外的小问题，已经拦下来了，可以接着用。如果刚才的操作没有完成，再试一次就好。\n\n" +
            $"如果反复出现，请把这条提示截图，连同数据目录 Logs 文件夹里的 v2-errors.log 发到 support@helpdesk.example。\n\n" +
            $"技术信息：{e.Exception.GetType().Name}：{e.Exception.Message}";
        ShowUnhandledExceptionNoticeAsync(technicalNote);
    }

    /// <summary>
    /// Because this is async void, nothing outside can observe a failure. All errors are therefore
    /// caught inside, and the finally block always releases the flag.
    /// </summary>
    private async void ShowUnhandledExceptionNoticeAsync(string message)
    {
        try
        {
            await DialogService.ShowNoticeAsync("技艺宝盒遇到一个问题", message, "知道了", Wpf.Ui.Controls.InfoBarSeverity.Error);
        }
        catch
        {
            // 弹窗本身再出问题时用最朴素的提示框兜底。
            try { MessageBox.Show(message, "技艺宝盒遇到一个问题", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch { }
        }
        finally
        {
            // The time is recorded after the notice closes, so the cooldown counts from dismissal
            // rather than from the moment the exception occurred.
            Volatile.Write(ref _lastErrorDialogUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _handlingDispatcherException, 0);
        }
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and need not be an Exception. Only real exceptions
        // are logged.
        if (e.ExceptionObject is Exception exception)
            WriteErrorLog(exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteErrorLog(e.Exception);
        // Marking the exception observed after logging settles it, so the runtime does not treat
        // it as unobserved any further.
        e.SetObserved();
    }

    internal static void WriteErrorLog(Exception exception)
    {
        try
        {
            // All the handlers and any internal caller can write concurrently from different
            // threads. The lock keeps rotation and appends from interleaving.
            lock (ErrorLogLock)
            {
                var logDir = Path.Combine(AppPaths.DataDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                var logPath = Path.Combine(logDir, "v2-errors.log");

                // 日志轮转：超过上限就把当前日志改名为旧日志文件。
                if (File.Exists(logPath) && new FileInfo(logPath).Length >= MaxErrorLogBytes)
                {
                    var oldPath = Path.Combine(logDir, "v2-errors.old.log");
                    // Rotation overwrites the previous old log, so at most two files exist. The
                    // size check runs before appending, so the current file can pass the cap by
                    // one entry.
                    File.Move(logPath, oldPath, overwrite: true);
                }

                // Each entry holds a local timestamp, the exception's full ToString text with its
                // stack trace, and an 80-dash separator line.
                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception}{Environment.NewLine}{new string('-', 80)}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
