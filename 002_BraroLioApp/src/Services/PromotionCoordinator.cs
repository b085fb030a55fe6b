/*
 * Serves promotion cards to UI placements. SelectForPlacementAsync combines three inputs: the
 * promotion list (reused for up to 5 minutes and fetched under a one-at-a-time lock), a local
 * asset profile (reused for 2 minutes) and a user-state snapshot. It passes them to
 * PromotionPlanner.Select and wraps each pick in a PromotionCardModel. Shown events go to the
 * state store at most once per 15 seconds for each placement and mode. Missing images download in
 * the background and are assigned on the WPF dispatcher. Dismissals and backend switch flips raise
 * PromotionsChanged, and ApplyFeatureConfig and the Invalidate methods reset timestamps so the
 * next selection fetches fresh data.
 */
using System.Collections.Concurrent;
using BraroLio.App.ViewModels;
using BraroLio.Core.Data;
using BraroLio.Core.Discover;
using BraroLio.Core.Services;
using System.Windows;

namespace BraroLio.App.Services;

/// <summary>
/// 应用内推广位协调器：
/// 负责拉取推广数据、执行选择策略、管理用户本地状态、追踪展示/点击事件。
/// 所有推广卡片均来自服务端动态加载，客户端不内嵌任何本地素材。
/// </summary>
public sealed class PromotionCoordinator
{
    /// <summary>
    /// A cached list younger than this is reused unless forceRefresh is passed; setting
    /// _lastFetchUtc to MinValue makes the next call fetch.
    /// </summary>
    private static readonly TimeSpan FetchRefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ProfileRefreshInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Minimum gap between RecordShown writes for one track key: selections at 0s and 10s record
    /// once, and one at 15s records again.
    /// </summary>
    private static readonly TimeSpan ShownDebounceInterval = TimeSpan.FromSeconds(15);

    private readonly DiscoverService _discoverService;
    private readonly LocalDatabase _database;
    private readonly IDialogService _dialogs;
    private readonly PromotionStateStore _stateStore;
    private readonly FeatureUsageTracker? _usage;
    private DiscoverFeatureConfig _config;
    /// <summary>
    /// One fetch at a time; a caller that waited re-checks the cache inside the lock and reuses the
    /// result of the fetch it waited on.
    /// </summary>
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private PromotionListResponse? _cachedResponse;
    private DateTimeOffset _lastFetchUtc = DateTimeOffset.MinValue;
    private LocalAssetProfile? _cachedProfile;
    private DateTimeOffset _lastProfileUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Keys are placement plus selection mode, compared case-insensitively, so "Home" and "home"
    /// share one debounce window.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastRecordedShownByPlacement = new(StringComparer.OrdinalIgnoreCase);

    public PromotionCoordinator(DiscoverService discoverService, LocalDatabase database, IDialogService dialogs,
        PromotionStateStore? stateStore = null,
        FeatureUsageTracker? usage = null)
    {
        _discoverService = discoverService;
        _database = database;
        _dialogs = dialogs;
        _stateStore = stateStore ?? new PromotionStateStore();
        _usage = usage;
        // 同步读取已缓存的配置，若无缓存则使用默认值
        _config = discoverService.PeekCachedConfig()?.Data ?? DiscoverFeatureConfig.Default;
    }

    /// <summary>推广内容缓存更新时触发，调用方应重新调用 <see cref="SelectForPlacementAsync"/> 获取最新内容。</summary>
    public event EventHandler? PromotionsChanged;

    /// <summary>后台是否允许推广（最近一次成功的功能开关拉取结果）。</summary>
    public bool IsBackendPromoEnabled => _config.PromoEnabled;

    /// <summary>是否处于激活状态（取决于后台开关）。</summary>
    public bool IsActive => IsBackendPromoEnabled;

    /// <summary>由 <see cref="DiscoverService"/> 在拉取功能开关后立即调用，使首个 PromoProfile 请求即可带上最新 PromoEnabled。</summary>
    public void ApplyFeatureConfig(DiscoverFeatureConfig config)
    {
        // Read before _config is replaced, so the off/on transition can be detected below.
        var wasActive = _config.PromoEnabled;
        _config = config ?? DiscoverFeatureConfig.Default;
        if (!_config.PromoEnabled)
        {
            // Switching promotions off drops the cached list, so it cannot be served again after
            // the switch comes back on.
            _cachedResponse = null;
            _lastFetchUtc = DateTimeOffset.MinValue;
        }
        else if (!wasActive)
        {
            // Off to on: the cached list stays but is marked stale, so the next selection
            // refetches.
            _lastFetchUtc = DateTimeOffset.MinValue;
        }
        // Fires only on a transition; re-applying the same switch state does not make subscribers
        // reselect.
        if (wasActive != _config.PromoEnabled)
        {
            PromotionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>后台依赖的本地事实变化后调用（常驻服务、收藏网站数、游戏库变化等）。</summary>
    public void InvalidateProfileCache()
    {
        _cachedProfile = null;
        _lastProfileUtc = DateTimeOffset.MinValue;
    }

    /// <summary>强制下次下载推广列表。</summary>
    public void InvalidatePromotionsCache()
    {
        _lastFetchUtc = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// 按场景选择推广卡片列表。
    /// scope/keywords 由调用方基于当前界面内容提取，不由协调器主动传入页面数据。
    /// </summary>
    /// <param name="officialShopOnly">
    /// 仅在「官方货源」带货页使用：沿用 CUID/场景策略比对，但不做官方货源排除。
    /// </param>
    /// <param name="excludeOfficialShop">
    /// 「游戏全景」「日历」等咨询入口使用：排除 ctx=shop_goods 的商品推广，其余与
    /// <paramref name="officialShopOnly"/> 一致。
    /// </param>
    public async Task<IReadOnlyList<PromotionCardModel>> SelectForPlacementAsync(
        string placement,
        int maxCount = 1,
        string? contextEngineScope = null,
        IReadOnlyList<string>? contextKeywords = null,
        bool officialShopOnly = false,
        bool excludeOfficialShop = false,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Nothing is fetched when the backend switch is off or maxCount is zero or negative.
        if (!IsActive || maxCount <= 0)
        {
            return Array.Empty<PromotionCardModel>();
        }

        var response = await FetchPromotionsAsync(forceRefresh, cancellationToken);
        // Cancellation is checked here because FetchPromotionsAsync swallows the caller's
        // cancellation and returns the cached response.
        if (cancellationToken.IsCancellationRequested || response is null || !response.Enabled || response.Items.Count == 0)
        {
            return Array.Empty<PromotionCardModel>();
        }

        var localProfile = await LoadCachedLocalProfileAsync(cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<PromotionCardModel>();
        }

        var now = DateTimeOffset.UtcNow;
        // The same now goes to the snapshot and to the planner, so both judge time alike.
        var userState = _stateStore.LoadSnapshot(now);
        var selectionContext = new PromotionSelectionContext(
            placement,
            maxCount,
            contextEngineScope,
            contextKeywords,
            officialShopOnly,
            excludeOfficialShop,
            RespectRotation: true);

        var selected = PromotionPlanner.Select(response, _config, localProfile, userState, selectionContext, now: now);
        if (selected.Count == 0)
        {
            return Array.Empty<PromotionCardModel>();
        }

        // 防抖：同一推广位的重复触发（内部相关性调度 / 游戏库 / 外部 URL 监控等）
        // 在 15s 内不重复入账；否则一次搜索最终会把强推连续写入多次。
        var trackKey = placement + "|" + (officialShopOnly ? "officShop" : excludeOfficialShop ? "nonOffic" : "default");
        if (!_lastRecordedShownByPlacement.TryGetValue(trackKey, out var prevRecorded) ||
            now - prevRecorded >= ShownDebounceInterval)
        {
            _lastRecordedShownByPlacement[trackKey] = now;
            // Only the selected ids are recorded, under the bare placement rather than the track
            // key.
            _stateStore.RecordShown(placement, selected.Select(item => item.Item.Id), now);
        }

        var cards = new List<PromotionCardModel>(selected.Count);
        foreach (var item in selected)
        {
            // Uses an image already on disk when the cache has one; cards without a local path are
            // handled by the background download below.
            var cached = _discoverService.Cache.TryGetCachedImagePath(item.Item.ImageUrl);
            var card = new PromotionCardModel(item, this, cached);
            cards.Add(card);
        }

        // Not awaited: the cards return at once and their LocalImagePath is filled in later.
        QueueBackgroundImageDownloads(cards, cancellationToken);
        return cards;
    }

    /// <summary>打开推广链接（外部浏览器），上报点击并记录点击去冲。</summary>
    public void OpenPromotion(PromotionCardModel card)
    {
        // The URL is checked before the click claim, so a rejected card does not use up a claim.
        if (card is null || !PromotionPlanner.IsSafeExternalHttpUrl(card.TargetUrl))
        {
            return;
        }

        // When the store refuses the claim, the link is not opened and nothing is reported.
        if (!_stateStore.TryClaimClickTrack(card.Id))
        {
            return;
        }

        _dialogs.OpenUrl(card.TargetUrl);
        _usage?.TrackPromotionCardClick(card.Id);

        // The server report is fire-and-forget with no cancellation token, and its outcome is not
        // observed here.
        _ = Task.Run(() => _discoverService.TrackPromotionClickAsync(card.Id, default));
    }

    /// <summary>将推广卡片标记为临时忽略并刷新页面展示。</summary>
    public void DismissSingle(PromotionCardModel card)
    {
        if (card is null)
        {
            return;
        }

        _stateStore.DismissPromotion(card.Id);
        PromotionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void DismissMany(IEnumerable<PromotionCardModel> cards)
    {
        // The event is raised once after the loop, and only if at least one non-null card was
        // dismissed.
        var changed = false;
        foreach (var card in cards)
        {
            if (card is null)
            {
                continue;
            }

            _stateStore.DismissPromotion(card.Id);
            changed = true;
        }

        if (changed)
        {
            PromotionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void DismissPlacement(string placement)
    {
        // A null or blank placement is ignored and no event is raised.
        if (string.IsNullOrWhiteSpace(placement))
        {
            return;
        }

        _stateStore.DismissPlacement(placement);
        PromotionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task<PromotionListResponse?> FetchPromotionsAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Lock-free fast path for a fresh cache.
        if (!forceRefresh && _cachedResponse is not null && now - _lastFetchUtc < FetchRefreshInterval)
        {
            return _cachedResponse;
        }

        // Cancellation while waiting here happens outside the try, so it throws to the caller
        // instead of returning the cache.
        await _fetchLock.WaitAsync(cancellationToken);
        try
        {
            now = DateTimeOffset.UtcNow;
            // Re-checked inside the lock because another caller may have refreshed the list while
            // this one waited.
            if (!forceRefresh && _cachedResponse is not null && now - _lastFetchUtc < FetchRefreshInterval)
            {
                return _cachedResponse;
            }

            // On the first fetch, the cache is seeded from DiscoverService's stored copy, so a
            // failed request still returns data; _lastFetchUtc is left unchanged, so the next call
            // retries.
            if (_cachedResponse is null)
            {
                var fastResult = _discoverService.PeekCachedPromotions();
                if (fastResult is not null)
                {
                    _cachedResponse = fastResult.Data;
                }
            }

            var result = await _discoverService.GetPromotionsAsync(cancellationToken: cancellationToken);
            // On failure the old list and timestamp stay, so the next selection tries the network
            // again.
            if (result.IsSuccess)
            {
                _cachedResponse = result.Data;
                _lastFetchUtc = DateTimeOffset.UtcNow;
            }

            return _cachedResponse;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return _cachedResponse;
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    private async Task<LocalAssetProfile?> LoadCachedLocalProfileAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // The profile is reused for ProfileRefreshInterval or until InvalidateProfileCache clears
        // it.
        if (_cachedProfile is not null && now - _lastProfileUtc < ProfileRefreshInterval)
        {
            return _cachedProfile;
        }

        // Loaded on the thread pool; a cancelled token can throw out of this method to
        // SelectForPlacementAsync.
        var profile = await Task.Run(() => PromotionPlanner.LoadLocalProfileAsync(_database, cancellationToken), cancellationToken);
        _cachedProfile = profile;
        _lastProfileUtc = DateTimeOffset.UtcNow;
        return profile;
    }

    private void QueueBackgroundImageDownloads(IReadOnlyList<PromotionCardModel> cards, CancellationToken parentToken)
    {
        // Only cards that have an image URL but no local file are queued.
        var pending = cards.Where(card => !string.IsNullOrWhiteSpace(card.ImageUrl) && string.IsNullOrEmpty(card.LocalImagePath)).ToList();
        if (pending.Count == 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            foreach (var card in pending)
            {
                // Downloads run one after another, and cancellation stops any further downloads.
                if (parentToken.IsCancellationRequested)
                {
                    break;
                }

                var path = await _discoverService.ResolveOrDownloadImageAsync(card.ImageUrl, parentToken);
                // A failed or empty download skips to the next card and leaves its LocalImagePath
                // unset.
                if (parentToken.IsCancellationRequested || string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // With no WPF Application the path is set directly; otherwise it is set on the
                // dispatcher thread, which is posted to when this runs off it.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null || dispatcher.CheckAccess())
                {
                    card.LocalImagePath = path;
                }
                else
                {
                    dispatcher.BeginInvoke(() => card.LocalImagePath = path);
                }
            }
        }, parentToken);
    }
}
