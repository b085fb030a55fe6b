/*
 * Drives the discover detail page by mapping a DiscoverItem from DiscoverService onto bindable
 * properties and collections. Prepare or PrepareById stages an item id, optionally with a summary,
 * and shows whatever is already at hand; EnsureLoadedAsync then fetches the full detail. ApplyItem
 * fills the page, turning content blocks into UI block items and building a linked-pack view model
 * when the item has one. Three CancellationTokenSource fields let a newer load, pack inspection or
 * image-caching run cancel the older one. Background results go to the UI thread through RunOnUi
 * and are dropped when ItemId or LinkedPack has changed, while FreePackDownloadService progress
 * events update the linked pack and record usage outcomes.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Discover;
using BraroLio.Core.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>发现详情页：加载后端 <c>content_blocks</c> 并按 BraroLio 内置块渲染。</summary>
public sealed partial class DiscoverDetailViewModel : ObservableObject
{
    private readonly DiscoverService _discoverService;
    private readonly FreePackDownloadService _packDownloads;
    private readonly AppSettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly BraroLio.Core.Services.FeatureUsageTracker _usage;
    /// <summary>
    /// Each of the three sources belongs to the newest run of LoadDetailCoreAsync,
    /// InspectLinkedPackAsync or CacheImagesAsync. A new run swaps itself in with
    /// Interlocked.Exchange and cancels the one it replaces.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _inspectPackCts;
    private CancellationTokenSource? _imageCts;
    /// <summary>
    /// Id staged by Prepare or PrepareById. EnsureLoadedAsync prefers it over ItemId when it is
    /// positive.
    /// </summary>
    private long _pendingId;
    /// <summary>
    /// Summary from the list card, set only by Prepare. LoadDetailCoreAsync shows it while the full
    /// detail is fetched, but only if its Id matches the id being loaded.
    /// </summary>
    private DiscoverItem? _pendingSummary;
    /// <summary>
    /// Set by both Prepare methods and cleared by EnsureLoadedAsync, so each staged item triggers
    /// at most one automatic load.
    /// </summary>
    private bool _needsLoad;
    /// <summary>
    /// Pack id whose download outcome is still to be recorded. It is set when the user starts or
    /// restarts a download and reset to 0 once a Completed, Failed or user-requested Paused event
    /// for that id arrives, so each started download records at most one outcome.
    /// </summary>
    private long _trackedPackDownloadId;
    /// <summary>
    /// Set just before StopAsync so that the Paused event that follows is recorded as a cancel
    /// rather than ignored.
    /// </summary>
    private bool _userStoppedPackDownload;

    public DiscoverDetailViewModel(
        DiscoverService discoverService,
        FreePackDownloadService packDownloads,
        AppSettingsService settings,
        INavigationService navigation,
        IDialogService dialogs,
        BraroLio.Core.Services.FeatureUsageTracker usage)
    {
        _discoverService = discoverService;
        _packDownloads = packDownloads;
        _settings = settings;
        _navigation = navigation;
        _dialogs = dialogs;
        _usage = usage;
        // Progress events for every pack arrive through this handler.
        // OnPackDownloadProgressChanged filters them by pack id.
        _packDownloads.ProgressChanged += OnPackDownloadProgressChanged;
    }

    public ObservableCollection<string> Tags { get; } = new();
    public ObservableCollection<DiscoverBlockItem> Blocks { get; } = new();
    public ObservableCollection<DiscoverAssetEntryViewModel> Assets { get; } = new();

    [ObservableProperty]
    private long _itemId;

    [ObservableProperty]
    private string contentCode = string.Empty;

    [ObservableProperty]
    private string contentCodeBadgeText = string.Empty;

    [ObservableProperty]
    private string contentCodeToolTip = string.Empty;

    [ObservableProperty]
    private bool _hasContentCode;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    [ObservableProperty]
    private bool _hasSummary;

    [ObservableProperty]
    private string category = string.Empty;

    [ObservableProperty]
    private string categoryDisplayName = "发现";

    [ObservableProperty]
    private string engineScope = "all";

    [ObservableProperty]
    private string engineScopeDisplayName = string.Empty;

    [ObservableProperty]
    private bool _hasEngineScopeBadge;

    [ObservableProperty]
    private bool _isPinned;

    [ObservableProperty]
    private string promoContextKeywords = string.Empty;

    [ObservableProperty]
    private string publishTimeText = string.Empty;

    [ObservableProperty]
    private bool _hasPublishTime;

    [ObservableProperty]
    private string deadlineText = string.Empty;

    [ObservableProperty]
    private bool _hasDeadline;

    [ObservableProperty]
    private string coverImageUrl = string.Empty;

    [ObservableProperty]
    private string? localCoverPath;

    [ObservableProperty]
    private bool _hasCover;

    [ObservableProperty]
    private bool _hasCoverImageReady;

    [ObservableProperty]
    private bool _hasTags;

    [ObservableProperty]
    private bool _hasBlocks;

    [ObservableProperty]
    private bool _hasAssets;

    [ObservableProperty]
    private DiscoverLinkedPackViewModel? _linkedPack;

    [ObservableProperty]
    private bool _hasLinkedPack;

    [ObservableProperty]
    private string externalUrl = string.Empty;

    [ObservableProperty]
    private string externalButtonText = "前往原页面";

    [ObservableProperty]
    private bool _hasExternalUrl;

    [ObservableProperty]
    private string actionTarget = string.Empty;

    [ObservableProperty]
    private string actionButtonText = string.Empty;

    [ObservableProperty]
    private bool _hasActionTarget;

    [ObservableProperty]
    private bool _hasAnyAction;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSummaryOnly;

    [ObservableProperty]
    private bool _isStatusOpen;

    [ObservableProperty]
    private string statusTitle = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;

    [ObservableProperty]
    private string notFoundMessage = string.Empty;

    [ObservableProperty]
    private bool _hasNotFound;

    /// <summary>
    /// Shows the list card's data immediately, so the page is not blank while EnsureLoadedAsync
    /// fetches the full detail.
    /// </summary>
    public void Prepare(DiscoverItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        _usage.TrackDiscoverCardClick(item.Id);
        _pendingId = item.Id;
        _pendingSummary = item;
        _needsLoad = true;
        IsStatusOpen = false;
        HasNotFound = false;
        // A card with no content blocks is shown as summary-only until the full detail replaces
        // it.
        ApplyItem(item, isSummaryOnlyFallback: item.ContentBlocks.Count == 0);
    }

    /// <summary>
    /// Used when only an id is known. Ids of 0 or below are staged but not counted as clicks, and
    /// EnsureLoadedAsync then loads nothing for them.
    /// </summary>
    public void PrepareById(long id)
    {
        if (id > 0)
        {
            _usage.TrackDiscoverCardClick(id);
        }

        _pendingId = id;
        _pendingSummary = null;
        _needsLoad = true;
        IsStatusOpen = false;
        HasNotFound = false;
        // A cached detail fills the page at once. Otherwise the page is cleared and shows the
        // loading title.
        var cached = _discoverService.PeekCachedDiscoverDetail(id);
        if (cached?.Data is { } cachedItem)
        {
            ApplyItem(cachedItem, isSummaryOnlyFallback: cachedItem.IsSummaryOnly);
            return;
        }

        ClearCurrentContent();
        ItemId = id;
        // LoadDetailCoreAsync compares Title with this exact placeholder to tell whether any real
        // content was ever shown when it hits an offline failure.
        Title = "正在加载内容…";
    }

    public async Task EnsureLoadedAsync()
    {
        // Nothing is loaded again only when no item is staged and a real item is already on the
        // page.
        if (!_needsLoad && ItemId > 0)
        {
            return;
        }

        _needsLoad = false;
        var id = _pendingId > 0 ? _pendingId : ItemId;
        if (id <= 0)
        {
            return;
        }

        await LoadDetailCoreAsync(id);
    }

    [RelayCommand]
    private void Back() => _navigation.Navigate(typeof(DiscoverPage));

    /// <summary>
    /// Reloads the current item directly, so it does not depend on _needsLoad. It first closes any
    /// inline status so a stale offline notice does not stay up.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (ItemId <= 0)
        {
            return;
        }

        IsStatusOpen = false;
        await LoadDetailCoreAsync(ItemId);
    }

    [RelayCommand]
    private void OpenExternalUrl()
    {
        // The URL is handed to the dialog service only when DiscoverActionRouter.IsSafeHttpUrl
        // accepts it. Any other value does nothing.
        if (DiscoverActionRouter.IsSafeHttpUrl(ExternalUrl))
        {
            _dialogs.OpenUrl(ExternalUrl);
        }
    }

    [RelayCommand]
    private void OpenUrl(string? url)
    {
        if (DiscoverActionRouter.IsSafeHttpUrl(url))
        {
            _dialogs.OpenUrl(url!);
        }
    }

    [RelayCommand]
    private void ExecuteActionTarget()
    {
        // A target that DiscoverActionRouter cannot resolve gives null, and the command then does
        // nothing.
        var resolved = DiscoverActionRouter.Resolve(ActionTarget);
        resolved?.Navigate(_navigation);
    }

    [RelayCommand]
    private void OpenImagePreview(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return;
        }

        // Builds the gallery in page order: the cover first, if it is cached locally, then each
        // image block whose file has been cached.
        var entries = new List<ImageLightboxItem>();
        if (HasCoverImageReady && !string.IsNullOrWhiteSpace(LocalCoverPath))
        {
            // When a pack is linked, the cover caption adds a note that the cover only shows the
            // style. This applies only to the cover entry.
            var coverCaption = HasLinkedPack
                ? $"{Title}（封面仅为风格示意，具体素材与授权以文内清单和下载包为准）"
                : Title;
            entries.Add(new ImageLightboxItem(LocalCoverPath, coverCaption));
        }

        foreach (var block in Blocks.OfType<DiscoverImageBlock>())
        {
            if (block.HasLocalImage && !string.IsNullOrWhiteSpace(block.LocalImagePath))
            {
                entries.Add(new ImageLightboxItem(block.LocalImagePath, block.HasCaption ? block.Caption! : Title));
            }
        }

        // Paths are compared case-insensitively. For example, with a cover and two cached image
        // blocks, clicking the second block's path opens the gallery at index 2.
        var index = entries.FindIndex(x => string.Equals(x.Path, imagePath, StringComparison.OrdinalIgnoreCase));
        // A clicked path that is not in the gallery is added at the front, so the viewer always
        // opens on the image that was clicked.
        if (index < 0)
        {
            entries.Insert(0, new ImageLightboxItem(imagePath, Title));
            index = 0;
        }

        AppImageLightbox.Show(entries, index);
    }

    [RelayCommand]
    private void CopyText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // A false return means the copy failed, and the message tells the user to try again.
        if (_dialogs.CopyText(text))
        {
            ShowStatus(InfoBarSeverity.Success, "已复制", "内容已放到剪贴板里。");
        }
        else
        {
            ShowStatus(InfoBarSeverity.Warning, "暂时没复制成功", "剪贴板正被其他程序占用，再点一次试试。");
        }
    }

    [RelayCommand]
    private async Task ReportAsync()
    {
        if (ItemId <= 0)
        {
            return;
        }

        // With a content code, the label carries the badge, for example "[#A12] Some title".
        // Without one, it is just the title.
        var typeLabel = HasContentCode ? $"[{ContentCodeBadgeText}] {Title}" : Title;
        var prompt = new DiscoverReportConfirmation(ItemId, typeLabel);
        // The same prompt object is passed to the dialog and read afterwards, so its Reason,
        // Detail and Contact hold what the user entered.
        if (!await _dialogs.ConfirmAsync("举报或反馈问题", prompt, "提交反馈", "取消"))
        {
            return;
        }

        var result = await _discoverService.SubmitReportAsync(new DiscoverReportRequest
        {
            TargetType = "discover_item",
            TargetId = ItemId,
            Reason = prompt.Reason,
            Detail = prompt.Detail,
            Contact = prompt.Contact
        });

        // Success and failure are each recorded as a usage run before the status is shown. A
        // failure without an error message gets a generic network hint.
        if (result.Success)
        {
            _usage.TrackRun("discover.report", "ok");
            ShowStatus(InfoBarSeverity.Success, "感谢反馈", "我们已收到你的反馈，会尽快核查处理。");
        }
        else
        {
            _usage.TrackRun("discover.report", "fail");
            ShowStatus(InfoBarSeverity.Warning, "暂时没有提交成功", result.ErrorMessage ?? "请检查网络后再试。");
        }
    }

    [RelayCommand]
    private async Task StartOrResumePackDownloadAsync()
    {
        // No new download is started while ActiveWorkGuard reports the app is closing.
        if (ActiveWorkGuard.IsClosing)
        {
            return;
        }

        var pack = LinkedPack;
        // Does nothing when there is no pack, the pack has no HasR2Download, or a download is
        // already in progress. This keeps a second click from starting a duplicate.
        if (pack is null || !pack.HasR2Download || pack.IsBusyDownloading)
        {
            return;
        }

        // The pack id is recorded before the download starts, so the progress events it raises are
        // counted for this run.
        _trackedPackDownloadId = pack.Id;
        _userStoppedPackDownload = false;
        _usage.TrackSelect("discover.free_pack");
        await _packDownloads.StartOrResumeAsync(pack.RawPack, pack.DownloadDirectory);
    }

    [RelayCommand]
    private async Task StopPackDownloadAsync()
    {
        var pack = LinkedPack;
        if (pack is null)
        {
            return;
        }

        // The flag is set before awaiting StopAsync because the Paused event may be raised during
        // that call.
        _userStoppedPackDownload = true;
        await _packDownloads.StopAsync(pack.Id);
    }

    [RelayCommand]
    private async Task RestartPackDownloadAsync()
    {
        if (ActiveWorkGuard.IsClosing)
        {
            return;
        }

        var pack = LinkedPack;
        if (pack is null || !pack.HasR2Download || pack.IsBusyDownloading)
        {
            return;
        }

        _trackedPackDownloadId = pack.Id;
        _userStoppedPackDownload = false;
        _usage.TrackSelect("discover.free_pack");
        // Same guards and tracking as StartOrResumePackDownloadAsync, with an extra true argument
        // passed to StartOrResumeAsync.
        await _packDownloads.StartOrResumeAsync(pack.RawPack, pack.DownloadDirectory, true);
    }

    [RelayCommand]
    private async Task DiscardPackDownloadAsync()
    {
        var pack = LinkedPack;
        // A partial download is not discarded while the pack is still downloading.
        if (pack is null || pack.IsBusyDownloading)
        {
            return;
        }

        await _packDownloads.DiscardPartialAsync(pack.RawPack, pack.DownloadDirectory);
    }

    [RelayCommand]
    private async Task OpenDownloadedPackFolderAsync()
    {
        var pack = LinkedPack;
        if (pack is null)
        {
            return;
        }

        // First tries to select the saved file, then falls back to opening the download folder.
        // Only when both fail does it warn the user and re-inspect the pack, so its state matches
        // what is on disk.
        if (!string.IsNullOrWhiteSpace(pack.SavedFilePath) && _dialogs.Reveal(pack.SavedFilePath))
            return;
        if (_dialogs.OpenFolder(pack.DownloadDirectory)) return;

        ShowStatus(InfoBarSeverity.Warning, "没有找到保存位置", "该文件可能已被移动或删除，已为你重新检查状态。");
        await InspectLinkedPackAsync(pack);
    }

    [RelayCommand]
    private async Task ChangePackDownloadDirectoryAsync()
    {
        var pack = LinkedPack;
        if (pack is null || pack.IsBusyDownloading)
        {
            return;
        }

        var folders = _dialogs.PickFolders("选择免费素材包保存文件夹");
        // A cancelled picker returns an empty list or a blank first entry, and nothing changes in
        // that case.
        if (folders.Count == 0 || string.IsNullOrWhiteSpace(folders[0])) return;

        // The trimmed folder is saved to settings before it is applied to the pack, so later packs
        // use it too. The pack is then re-inspected against the new folder.
        _settings.Current.FreePackDownloadDirectory = folders[0].Trim();
        _settings.Save();
        pack.DownloadDirectory = _settings.Current.FreePackDownloadDirectory!;
        await InspectLinkedPackAsync(pack);
    }

    private string GetPackDownloadDirectory()
    {
        // A blank or missing setting falls back to the service's default folder. A configured
        // value is trimmed before use.
        var configured = _settings.Current.FreePackDownloadDirectory;
        return string.IsNullOrWhiteSpace(configured)
            ? _packDownloads.DefaultDownloadDirectory
            : configured.Trim();
    }

    private async Task InspectLinkedPackAsync(DiscoverLinkedPackViewModel packVm)
    {
        var cts = new CancellationTokenSource();

        try
        {
            // Makes this inspection the current one and cancels the one it replaces, so at most
            // one inspection result is applied at a time.
            var previous = Interlocked.Exchange(ref _inspectPackCts, cts);
            previous?.Cancel();
            previous?.Dispose();
            var ct = cts.Token;

            try
            {
                var inspected = await _packDownloads.InspectAsync(packVm.RawPack, packVm.DownloadDirectory, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Applied on the UI thread, and only if this run is still current and LinkedPack
                // is still the same object. A result for a pack that ApplyItem has since replaced
                // is dropped.
                RunOnUi(() =>
                {
                    if (!ct.IsCancellationRequested && ReferenceEquals(LinkedPack, packVm))
                    {
                        packVm.ApplyProgress(inspected);
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                // Clears the field only if no newer inspection has replaced this source. Otherwise
                // it would null out the newer run's source.
                if (ReferenceEquals(Volatile.Read(ref _inspectPackCts), cts))
                {
                    Volatile.Write(ref _inspectPackCts, null);
                }
            }
        }
        finally
        {
            // The outer finally disposes the source on every path, including when the swap or the
            // cancel of the previous source throws.
            cts.Dispose();
        }
    }

    private void OnPackDownloadProgressChanged(object? sender, FreePackDownloadProgress progress)
    {
        // Usage bookkeeping runs on the thread that raised the event. Only the tracked pack's
        // terminal states end tracking; a Paused event without a user stop leaves the download
        // tracked.
        if (_trackedPackDownloadId == progress.PackId)
        {
            if (progress.State == FreePackDownloadState.Completed)
            {
                _trackedPackDownloadId = 0;
                _usage.TrackRun("discover.free_pack", "ok");
            }
            else if (progress.State == FreePackDownloadState.Failed)
            {
                _trackedPackDownloadId = 0;
                _usage.TrackRun("discover.free_pack", "fail");
            }
            else if (progress.State == FreePackDownloadState.Paused && _userStoppedPackDownload)
            {
                _trackedPackDownloadId = 0;
                _userStoppedPackDownload = false;
                _usage.TrackRun("discover.free_pack", "cancel");
            }
        }

        // The UI update is separate from the tracking check. It applies to whichever pack the page
        // currently shows, even if the user did not start that download here.
        RunOnUi(() =>
        {
            var pack = LinkedPack;
            if (pack is not null && pack.Id == progress.PackId)
            {
                pack.ApplyProgress(progress);
            }
        });
    }

    private async Task LoadDetailCoreAsync(long id)
    {
        using var cts = new CancellationTokenSource();
        var ct = cts.Token;
        // This load becomes the current one and cancels the previous load. The previous source is
        // disposed by its own using, not here.
        var previous = Interlocked.Exchange(ref _loadCts, cts);
        previous?.Cancel();

        try
        {
            // Shows cached or staged data before the network call, preferring the cached full
            // detail over the list-card summary. Image caching starts in the background for
            // whichever one is shown.
            var cached = _discoverService.PeekCachedDiscoverDetail(id);
            if (cached?.Data is { } cachedItem)
            {
                ApplyItem(cachedItem, isSummaryOnlyFallback: cachedItem.IsSummaryOnly);
                _ = CacheImagesAsync(cachedItem);
            }
            else if (_pendingSummary is not null && _pendingSummary.Id == id)
            {
                ApplyItem(_pendingSummary, isSummaryOnlyFallback: _pendingSummary.ContentBlocks.Count == 0);
                _ = CacheImagesAsync(_pendingSummary);
            }

            // The loading flag is raised only after any cached content is on screen.
            IsLoading = true;
            HasNotFound = false;

            var result = await _discoverService.GetDiscoverDetailAsync(id, ct);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // A failure that is not an offline fallback means the item is gone or was rejected, so
            // the page is cleared and shows not-found. An offline failure with nothing real shown
            // also shows not-found. An offline failure with content already shown keeps that
            // content and adds an inline hint.
            if (!result.IsSuccess || result.Data is null)
            {
                if (!result.IsOfflineFallback)
                {
                    ClearCurrentContent();
                    HasNotFound = true;
                    NotFoundMessage = result.ErrorMessage ?? "这篇内容已下线或不存在。";
                    return;
                }

                if (Title == "正在加载内容…" || string.IsNullOrWhiteSpace(Title))
                {
                    HasNotFound = true;
                    NotFoundMessage = result.ErrorMessage ?? "当前未联网，且这篇内容尚未保存到本地。";
                    return;
                }

                ShowStatus(InfoBarSeverity.Informational, "暂时连不上网络", result.ErrorMessage ?? "请检查网络后再点刷新。", true);
                return;
            }

            var item = result.Data;
            // The fetched data replaces whatever was shown from the cache or summary. Its own
            // IsSummaryOnly flag decides the summary-only mode.
            ApplyItem(item, isSummaryOnlyFallback: item.IsSummaryOnly);
            // An offline fallback that still returned data gets an inline notice with the cached
            // time. The wording depends on whether only the summary was saved.
            if (result.IsOfflineFallback)
            {
                var tip = item.IsSummaryOnly
                    ? $"这篇内容联网时还没打开过，目前仅显示简介（上次更新：{result.CachedAtText}）。联网后点「刷新」可看完整内容。"
                    : $"当前未联网，正在查看已保存的离线内容（上次更新：{result.CachedAtText}）。";
                ShowStatus(InfoBarSeverity.Informational, "当前为离线内容", tip, inlineOnly: true);
            }
            else
            {
                IsStatusOpen = false;
            }

            _ = CacheImagesAsync(item);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the load that is still current clears IsLoading. A load superseded by a newer
            // one leaves the flag alone, so it stays true while the newer load is still running.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _loadCts, null, cts), cts))
            {
                IsLoading = false;
            }
        }
    }

    private void ApplyItem(DiscoverItem item, bool isSummaryOnlyFallback)
    {
        ItemId = item.Id;
        // The item's own code wins; otherwise the linked pack's code is used. Either one is
        // trimmed and loses its leading '#' characters, so " ##A12" becomes "A12" with the badge
        // "#A12".
        var code = !string.IsNullOrWhiteSpace(item.ContentCode)
            ? item.ContentCode.Trim().TrimStart('#')
            : (item.LinkedPack?.ContentCode ?? string.Empty).Trim().TrimStart('#');
        ContentCode = code;
        HasContentCode = code.Length > 0;
        ContentCodeBadgeText = HasContentCode ? "#" + code : string.Empty;
        ContentCodeToolTip = HasContentCode ? "内容编号 #" + code + "（点击复制）" : string.Empty;
        Title = item.Title;
        Summary = item.Summary;
        HasSummary = !string.IsNullOrWhiteSpace(item.Summary);
        Category = item.Category;
        CategoryDisplayName = item.CategoryDisplayName;
        // The scope is normalized before display, and the badge is hidden for "all".
        var scopeId = DiscoverEngineScopes.Normalize(item.EngineScope);
        EngineScope = scopeId;
        EngineScopeDisplayName = DiscoverEngineScopes.GetDisplayName(scopeId);
        HasEngineScopeBadge = scopeId != "all";
        IsPinned = item.Pinned;
        PublishTimeText = item.PublishTimeText;
        HasPublishTime = !string.IsNullOrWhiteSpace(PublishTimeText);
        DeadlineText = string.IsNullOrWhiteSpace(item.DeadlineTimeText) ? string.Empty : "截止：" + item.DeadlineTimeText;
        HasDeadline = !string.IsNullOrWhiteSpace(DeadlineText);
        IsSummaryOnly = isSummaryOnlyFallback;
        CoverImageUrl = item.CoverImageUrl;
        HasCover = !string.IsNullOrWhiteSpace(item.CoverImageUrl);
        LocalCoverPath = _discoverService.Cache.TryGetCachedImagePath(item.CoverImageUrl);
        HasCoverImageReady = !string.IsNullOrEmpty(LocalCoverPath);

        // Tags are trimmed and blank ones are skipped.
        Tags.Clear();
        foreach (var tag in item.Tags)
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                Tags.Add(tag.Trim());
            }
        }

        HasTags = Tags.Count > 0;
        // Keywords are the trimmed title followed by the tags, comma-joined. For example, title
        // "X" with tags a and b gives "X,a,b".
        var promoKeywords = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Title))
        {
            promoKeywords.Add(item.Title.Trim());
        }

        promoKeywords.AddRange(Tags);
        PromoContextKeywords = string.Join(",", promoKeywords);

        var packMeta = item.LinkedPack;
        // When a pack with a positive Id is linked, the external link is dropped so the pack's
        // download controls take its place. A URL that IsSafeHttpUrl rejects is dropped as well.
        var suppressExternalForPack = packMeta is { Id: > 0 };
        ExternalUrl = !suppressExternalForPack && DiscoverActionRouter.IsSafeHttpUrl(item.ExternalUrl)
            ? item.ExternalUrl.Trim()
            : string.Empty;
        HasExternalUrl = !string.IsNullOrEmpty(ExternalUrl);
        ExternalButtonText = string.IsNullOrWhiteSpace(item.CtaText) ? "查看原文 / 前往领取" : item.CtaText.Trim();
        // The raw target is kept for ExecuteActionTarget, while the resolved label and flag drive
        // the button. An unresolvable target hides the button.
        var actionResolved = DiscoverActionRouter.Resolve(item.ActionTarget);
        ActionTarget = item.ActionTarget;
        ActionButtonText = actionResolved?.Label ?? string.Empty;
        HasActionTarget = actionResolved is not null;
        HasAnyAction = HasExternalUrl || HasActionTarget;

        // Blocks that ConvertBlock cannot map return null and are left out.
        Blocks.Clear();
        foreach (var block in item.ContentBlocks)
        {
            var ui = ConvertBlock(block);
            if (ui is not null)
            {
                Blocks.Add(ui);
            }
        }

        HasBlocks = Blocks.Count > 0;

        if (item.LinkedPack is { Id: > 0 } pack)
        {
            // A new view model is built on every apply, using the configured or default folder.
            // The service's cached state is applied first, then a background inspection checks the
            // files on disk.
            var targetDir = GetPackDownloadDirectory();
            var packVm = new DiscoverLinkedPackViewModel(pack, targetDir);
            var cached = _packDownloads.GetCachedState(pack.Id);
            if (cached is not null)
            {
                packVm.ApplyProgress(cached);
            }

            LinkedPack = packVm;
            HasLinkedPack = true;
            _ = InspectLinkedPackAsync(packVm);
        }
        else
        {
            // Without a linked pack, any running inspection is cancelled so its result is not
            // applied to a later pack.
            _inspectPackCts?.Cancel();
            LinkedPack = null;
            HasLinkedPack = false;
        }

        Assets.Clear();
        foreach (var entry in item.Assets)
        {
            // Asset entries with a blank title are left out.
            if (!string.IsNullOrWhiteSpace(entry.Title))
            {
                Assets.Add(new DiscoverAssetEntryViewModel(entry));
            }
        }

        HasAssets = Assets.Count > 0;
        HasNotFound = false;
    }

    private DiscoverBlockItem? ConvertBlock(DiscoverContentBlock block)
    {
        // The block type is trimmed and matched case-insensitively. A block whose required text or
        // URL is blank, or whose type is unknown, maps to null.
        return (block.Type ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "heading" when !string.IsNullOrWhiteSpace(block.Text)
                => new DiscoverHeadingBlock(block.Level == 3 ? 3 : 2, block.Text.Trim()),
            "paragraph" when !string.IsNullOrWhiteSpace(block.Text)
                => new DiscoverParagraphBlock(block.Text.Trim()),
            "callout" when !string.IsNullOrWhiteSpace(block.Text) ||
                           !string.IsNullOrWhiteSpace(block.Title)
                => new DiscoverCalloutBlock(
                    string.IsNullOrWhiteSpace(block.Tone) ? "info" : block.Tone.Trim().ToLowerInvariant(),
                    block.Title.Trim(),
                    block.Text.Trim()),
            "list" when block.Items.Count > 0
                => new DiscoverListBlock(
                    block.Ordered,
                    block.Items.Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select((x, i) => new DiscoverListRow(
                            block.Ordered ? $"{i + 1}" : "•",
                            x.Trim()))
                        .ToList()),
            "image" when !string.IsNullOrWhiteSpace(block.Url)
                => new DiscoverImageBlock(
                    block.Url.Trim(),
                    block.Caption.Trim(),
                    _discoverService.Cache.TryGetCachedImagePath(block.Url.Trim())),
            "code" when !string.IsNullOrWhiteSpace(block.Text)
                => new DiscoverCodeBlock(block.Language.Trim(), block.Text),
            "link" when DiscoverActionRouter.IsSafeHttpUrl(block.Url)
                => new DiscoverLinkBlock(
                    string.IsNullOrWhiteSpace(block.Text) ? block.Url.Trim() : block.Text.Trim(),
                    block.Url.Trim()),
            _ => null
        };
    }

    private async Task CacheImagesAsync(DiscoverItem item)
    {
        using var cts = new CancellationTokenSource();
        var ct = cts.Token;
        // Same pattern as the other background runs: this run replaces and cancels the previous
        // image-caching run.
        var previous = Interlocked.Exchange(ref _imageCts, cts);
        previous?.Cancel();

        try
        {
            // The cover is downloaded only when it has a URL and is not already on disk.
            if (!string.IsNullOrWhiteSpace(item.CoverImageUrl) && string.IsNullOrEmpty(LocalCoverPath))
            {
                var localCover = await _discoverService.ResolveOrDownloadImageAsync(item.CoverImageUrl, ct);
                // ItemId is checked before dispatching and again on the UI thread, because the
                // user may open another item while the download or the dispatch is pending.
                if (!ct.IsCancellationRequested && !string.IsNullOrEmpty(localCover) && ItemId == item.Id)
                {
                    RunOnUi(() =>
                    {
                        if (ItemId == item.Id)
                        {
                            LocalCoverPath = localCover;
                            HasCoverImageReady = true;
                        }
                    });
                }
            }

            // Works on a snapshot, because ApplyItem may clear and refill Blocks on the UI thread
            // between awaits.
            var imageBlocks = Blocks.OfType<DiscoverImageBlock>().ToList();
            foreach (var block in imageBlocks)
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(block.LocalImagePath))
                {
                    continue;
                }

                var local = await _discoverService.ResolveOrDownloadImageAsync(block.RemoteUrl, ct);
                // A failed or cancelled download, or a page that has moved to another item, skips
                // that block without stopping the loop. The cancellation check at the top of the
                // loop ends it on the next pass.
                if (ct.IsCancellationRequested || string.IsNullOrEmpty(local) || ItemId != item.Id)
                {
                    continue;
                }

                RunOnUi(() =>
                {
                    if (ItemId == item.Id)
                    {
                        block.LocalImagePath = local;
                        block.HasLocalImage = true;
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if this run is still the current one.
            if (ReferenceEquals(Volatile.Read(ref _imageCts), cts))
            {
                Volatile.Write(ref _imageCts, null);
            }
        }
    }

    private void ClearCurrentContent()
    {
        // Resets the title, summary, content code, tags, blocks, assets, linked pack, cover and
        // the action flags that gate the page's sections.
        ContentCode = string.Empty;
        ContentCodeBadgeText = string.Empty;
        ContentCodeToolTip = string.Empty;
        HasContentCode = false;
        Title = string.Empty;
        Summary = string.Empty;
        HasSummary = false;
        Tags.Clear();
        HasTags = false;
        Blocks.Clear();
        HasBlocks = false;
        Assets.Clear();
        HasAssets = false;
        LinkedPack = null;
        HasLinkedPack = false;
        LocalCoverPath = null;
        HasCover = false;
        HasCoverImageReady = false;
        HasExternalUrl = false;
        HasActionTarget = false;
        HasAnyAction = false;
    }

    /// <summary>
    /// Inline statuses stay in the page's info bar. Every other status closes that bar and appears
    /// as an app-wide notification instead.
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message, bool inlineOnly = false)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        if (inlineOnly)
        {
            IsStatusOpen = true;
            return;
        }

        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    private static void RunOnUi(Action action)
    {
        // Runs the action at once when there is no dispatcher or the caller is already on the UI
        // thread. Otherwise it is queued with BeginInvoke, and the caller does not wait for it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Sizes of 0 or below show an unknown-size text. Otherwise the largest unit the size reaches
    /// is used, based on 1024. For example, 500 gives "500 B", 1536 gives "1.5 KB", 5,000,000 gives
    /// "4.8 MB", and 1.25 × 1024³ gives "1.25 GB".
    /// </summary>
    internal static string FormatFileSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "未知大小";
        }

        const long kb = 1024;
        const long mb = 1024 * 1024;
        const long gb = 1024 * 1024 * 1024;
        if (bytes >= gb)
        {
            // Gigabytes show up to two decimals, while megabytes and kilobytes show one, and
            // trailing zeros are omitted.
            return $"{bytes / (double)gb:0.##} GB";
        }

        if (bytes >= mb)
        {
            return $"{bytes / (double)mb:0.#} MB";
        }

        if (bytes >= kb)
        {
            return $"{bytes / (double)kb:0.#} KB";
        }

        return $"{bytes} B";
    }
}
