using System.Net.Http;
using BraroLio.Core.Services;

namespace BraroLio.App.Services;

/// <summary>
/// 检查更新、启动时的「更新说明」、强制更新和项目页的更新横幅。
/// 本渠道（<see cref="AppChannel"/>）不是商店版，也不自动安装（<see cref="AutoUpdateService.AutomaticInstallationEnabled"/>），
/// 更新就是在浏览器里打开新版本的下载地址。
/// </summary>
public sealed class AppUpdateCoordinator
{
    private readonly AppVersionService _versions;
    private readonly AppSettingsService _settings;
    private readonly IDialogService _dialogs;
    private AppVersionInfo? _latest;
    private bool _bannerDismissed;

    public AppUpdateCoordinator(AppVersionService versions, AppSettingsService settings, IDialogService dialogs)
    {
        _versions = versions;
        _settings = settings;
        _dialogs = dialogs;
    }

    public event EventHandler? StateChanged;

    public bool IsChecking { get; private set; }
    public bool HasChecked { get; private set; }
    public bool HasUpdate { get; private set; }
    public bool IsForceUpdate { get; private set; }
    public bool CheckFailed { get; private set; }
    public string StatusText { get; private set; } = "";

    public string ChannelDisplayName => AppChannel.DisplayName;

    public string LatestVersionLabel => _latest is null ? "" : "v" + _latest.Version;

    public string SummaryText => _latest is null ? "" : AppReleaseNotesCatalog.SummarizeReleaseNotes(_latest.ReleaseNotes);

    public string BannerHeadline => $"技艺宝盒有新版本 {LatestVersionLabel}";

    public bool ShouldShowProjectBanner => HasUpdate && !_bannerDismissed;

    private static string CurrentVersion => AppVersionService.NormalizeVersion(App.AppVersion);

    public async Task CheckForUpdatesAsync(bool manual)
    {
        if (IsChecking) return;
        IsChecking = true;
        if (manual) _bannerDismissed = false;
        StatusText = "正在检查更新…";
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var result = await _versions.CheckForUpdateAsync(CurrentVersion, AppChannel.Id);
            _latest = result.Latest;
            HasUpdate = result.HasUpdate;
            IsForceUpdate = result.IsForceUpdate;
            CheckFailed = false;
            StatusText = result.HasUpdate
                ? $"发现新版本 {LatestVersionLabel}（当前 v{result.CurrentVersion}）。"
                : $"当前版本 v{result.CurrentVersion} 已是最新。";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            CheckFailed = true;
            StatusText = "连不上更新服务器，请检查网络后再试。";
        }
        finally
        {
            IsChecking = false;
            HasChecked = true;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>升级后第一次启动时展示本版本的更新说明；新装的只记下版本。</summary>
    public async Task ShowWhatsNewOnStartupIfUpgradedAsync()
    {
        var lastSeen = _settings.Current.LastSeenWhatsNewVersion;
        var current = CurrentVersion;
        if (!string.IsNullOrWhiteSpace(lastSeen) && AppVersionService.CompareVersions(current, lastSeen) <= 0)
            return;
        _settings.Current.LastSeenWhatsNewVersion = current;
        _settings.Save();
        if (!string.IsNullOrWhiteSpace(lastSeen))
            await ShowCurrentWhatsNewAsync(manual: false);
    }

    /// <summary>当前版本的更新说明（有更早版本时一并列出）。</summary>
    public async Task ShowCurrentWhatsNewAsync(bool manual, string? title = null)
    {
        List<AppChangelogItem>? remote = null;
        try { remote = await _versions.GetChangelogAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Offline the built-in notes are shown instead.
        }
        var view = AppReleaseNotesCatalog.BuildViewForVersion(remote, CurrentVersion);
        var model = new WhatsNewDialogModel(title ?? (manual ? "更新说明" : "技艺宝盒已更新"),
            view.CurrentEntry, view.EarlierHistory, HasUpdate);
        if (await _dialogs.ShowWhatsNewAsync(model))
            await GoToStoreUpdateAsync();
    }

    /// <summary>新版本的更新说明，主按钮前往下载。</summary>
    public async Task ShowAvailableUpdateNotesAsync()
    {
        if (_latest is null || !HasUpdate) return;
        var entry = new ReleaseNoteEntry(_latest.Version, _latest.PublishedAt, $"新版本 {LatestVersionLabel}",
            AppReleaseNotesCatalog.ParseReleaseNotesLines(_latest.ReleaseNotes));
        if (await _dialogs.ShowWhatsNewAsync(new WhatsNewDialogModel("新版本更新说明", entry, [], true)))
            await GoToStoreUpdateAsync();
    }

    public ForceUpdateDialogModel BuildForceUpdateDialogModel() =>
        new(CurrentVersion, _latest?.Version ?? "", SummaryText);

    /// <summary>在浏览器里打开新版本的下载地址。</summary>
    public Task<StoreUpdateOutcome> GoToStoreUpdateAsync()
    {
        var url = _latest?.DownloadUrl;
        if (string.IsNullOrWhiteSpace(url))
            return Task.FromResult(new StoreUpdateOutcome(false, false, "还没有拿到新版本的下载地址，请先检查更新。"));
        _dialogs.OpenUrl(url);
        return Task.FromResult(new StoreUpdateOutcome(false, false,
            "已在浏览器中打开下载页面，装好新版本后重新打开技艺宝盒即可。"));
    }

    public void DismissBanner()
    {
        _bannerDismissed = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
