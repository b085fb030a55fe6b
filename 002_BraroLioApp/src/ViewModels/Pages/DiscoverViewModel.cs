/*
 * Drives the discover page. It builds a paged feed query from the selected category, engine scope,
 * search text and page. Any cached config and list are shown at once, then fresh data is fetched
 * and the bound collections are rebuilt. Every filter, search, paging and refresh command resets
 * or moves Page and then calls LoadFeedAsync, where a shared cancellation source lets only the
 * newest load clear the loading flag. After a successful list load, promotions are fetched
 * separately into an official shop strip and up to two mixed slots, which are spliced into Items
 * on page one. Missing cover images download in the background and are written back on the UI
 * thread, while the layout width drives the card and shop column counts.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Discover;
using Wpf.Ui;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class DiscoverViewModel : ObservableObject
{
    /// <summary>
    /// Page size sent in every DiscoverQuery; the Page and TotalPages the server returns drive
    /// pagination.
    /// </summary>
    private const int DefaultPageSize = 24;

    private readonly DiscoverService _discoverService;
    private readonly INavigationService _navigation;
    private readonly DiscoverDetailViewModel _detailViewModel;
    private readonly PromotionCoordinator _promotionCoordinator;
    private readonly AppSettingsService _settingsService;
    /// <summary>
    /// Feed cards of the current page without promotions; Items is rebuilt from this list so
    /// promotions can be spliced in again without refetching.
    /// </summary>
    private readonly List<DiscoverCardItem> _currentDiscoverCards = new();
    /// <summary>
    /// Up to two promotions chosen for the mixed slots, read by RebuildItemsWithPromotions.
    /// </summary>
    private readonly List<PromotionCardModel> _currentMixedPromotions = new();
    /// <summary>
    /// Each of these three sources belongs to the call of its operation that started last: a newer
    /// call cancels the older one through Interlocked.Exchange, and a finishing call clears the
    /// field only if it still holds its own source.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _imageCts;
    private CancellationTokenSource? _promoCts;
    /// <summary>
    /// Replaced by ApplyFeatureConfig, and by ApplyListResponse when the list carries category
    /// flags; decides which category tabs exist.
    /// </summary>
    private DiscoverFeatureConfig _config = DiscoverFeatureConfig.Default;
    /// <summary>
    /// Last positive width from UpdateLayoutWidth; while it is still zero, UpdateOfficialShopLayout
    /// falls back to CardColumns.
    /// </summary>
    private double _lastContentWidth;
    /// <summary>
    /// Gates EnsureLoadedAsync and the promotion refreshes raised by the coordinator; PrepareFilter
    /// resets it so the next EnsureLoadedAsync reloads.
    /// </summary>
    private bool _hasLoadedOnce;
    /// <summary>
    /// Once a config has been applied, EnsureLoadedAsync stops asking LoadFeedAsync to fetch the
    /// config again.
    /// </summary>
    private bool _hasSyncedConfig;

    /// <summary>
    /// Raised only after an explicit config fetch completes, carrying the config that was just
    /// applied.
    /// </summary>
    public event EventHandler<DiscoverFeatureConfig>? FeatureConfigChanged;

    public ObservableCollection<DiscoverFilterChip> CategoryTabs { get; } = new();

    public ObservableCollection<DiscoverFilterChip> EngineOptions { get; } = new();

    /// <summary>
    /// Holds DiscoverCardItem and PromotionCardModel objects side by side, hence the object element
    /// type.
    /// </summary>
    public ObservableCollection<object> Items { get; } = new();

    public ObservableCollection<PromotionCardModel> OfficialShopPromotions { get; } = new();

    [ObservableProperty]
    private bool _showOfficialShopSection;

    [ObservableProperty]
    private int _officialShopColumns = 3;

    [ObservableProperty]
    private string _selectedCategory = string.Empty;

    /// <summary>
    /// The literal "all" means no engine filter; HasAnyFilter and ClearFiltersAsync rely on it.
    /// </summary>
    [ObservableProperty]
    private string _selectedEngineScope = "all";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchText))]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _cardColumns = 3;

    [ObservableProperty]
    private double _cardCoverHeight = 156;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardView))]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    private DiscoverViewMode _viewMode = DiscoverViewMode.Card;
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isDiscoverDisabled;

    [ObservableProperty]
    private bool _hasItems;

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    public bool IsCardView => ViewMode == DiscoverViewMode.Card;

    public bool IsListView => ViewMode == DiscoverViewMode.List;

    [ObservableProperty]
    private bool _isEmptyFiltered;

    [ObservableProperty]
    private bool _isOfflineEmpty;

    [ObservableProperty]
    private bool _isBannerOpen;

    [ObservableProperty]
    private string _bannerTitle = string.Empty;

    [ObservableProperty]
    private string _bannerMessage = string.Empty;

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity _bannerSeverity = Wpf.Ui.Controls.InfoBarSeverity.Informational;

    /// <summary>
    /// 1-based; ApplyListResponse overwrites it with the server's page, clamped to at least 1.
    /// </summary>
    [ObservableProperty]
    private int _page = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private bool _showPagination;

    [ObservableProperty]
    private bool _canGoPrev;

    [ObservableProperty]
    private bool _canGoNext;

    [ObservableProperty]
    private string _pageSummary = string.Empty;

    public DiscoverViewModel(
        DiscoverService discoverService,
        INavigationService navigation,
        DiscoverDetailViewModel detailViewModel,
        PromotionCoordinator promotionCoordinator,
        AppSettingsService settingsService)
    {
        _discoverService = discoverService;
        _navigation = navigation;
        _detailViewModel = detailViewModel;
        _promotionCoordinator = promotionCoordinator;
        _settingsService = settingsService;
        // Assigned to the field directly, so the saved mode is restored without going through the
        // generated setter.
        _viewMode = settingsService.Current.DiscoverViewMode;

        // Promotion changes only refresh the promoted slots once the feed has loaded; before that,
        // the first successful load fetches them itself.
        _promotionCoordinator.PromotionsChanged += (_, _) =>
        {
            if (_hasLoadedOnce)
            {
                _ = RefreshPromotionsAsync(forceRefresh: false);
            }
        };

        RebuildCategoryTabs();
        RebuildEngineOptions();
    }

    /// <summary>
    /// Loads only when nothing has loaded yet or the last load left Items empty, so returning to a
    /// filled page keeps its content. The config is fetched together with the list until one has
    /// been applied.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_hasLoadedOnce && Items.Count > 0)
        {
            return;
        }

        _hasLoadedOnce = true;
        await LoadFeedAsync(refreshConfig: !_hasSyncedConfig).ConfigureAwait(true);
    }

    /// <summary>
    /// Sets the filters for the next EnsureLoadedAsync without loading. A category that normalizes
    /// to a tab disabled in the current config falls back to the all tab (empty key), and a null
    /// search becomes empty.
    /// </summary>
    public void PrepareFilter(string? category = null, string? search = null, string? engineScope = null)
    {
        var normalizedCategory = DiscoverCategories.Normalize(category);
        if (!string.IsNullOrEmpty(normalizedCategory) && !_config.IsCategoryEnabled(normalizedCategory))
        {
            normalizedCategory = string.Empty;
        }

        SelectedCategory = normalizedCategory;
        SelectedEngineScope = DiscoverEngineScopes.Normalize(engineScope);
        SearchText = search?.Trim() ?? string.Empty;
        Page = 1;
        SyncTabSelection();
        SyncEngineSelection();
        // Forces EnsureLoadedAsync to reload even though Items may still hold the previous feed.
        _hasLoadedOnce = false;
    }

    /// <summary>
    /// Non-positive widths are ignored. Column breakpoints: 1400 or more gives 5, 1080 gives 4, 740
    /// gives 3, 480 gives 2, and anything narrower gives 1.
    /// </summary>
    public void UpdateLayoutWidth(double contentWidth)
    {
        if (contentWidth <= 0)
        {
            return;
        }

        _lastContentWidth = contentWidth;
        var columns = contentWidth >= 1400 ? 5 :
            contentWidth >= 1080 ? 4 :
            contentWidth >= 740 ? 3 :
            contentWidth >= 480 ? 2 : 1;

        if (CardColumns != columns)
        {
            CardColumns = columns;
        }

        UpdateOfficialShopLayout();

        // 16:9 封面，根据列宽动态计算
        var coverHeight = Math.Clamp(Math.Round(((contentWidth + 10) / columns - 12) * 9 / 16), 124, 186);
        // Example: a width of 1200 gives 4 columns, and (1210 / 4 - 12) * 9 / 16 = 163.4 rounds to
        // 163, inside the 124 to 186 clamp. The property is only set when it moves by at least 1,
        // so sub-pixel width changes raise no notification.
        if (Math.Abs(CardCoverHeight - coverHeight) >= 1)
        {
            CardCoverHeight = coverHeight;
        }
    }

    [RelayCommand]
    private void SetCardView() => SetViewMode(DiscoverViewMode.Card);

    [RelayCommand]
    private void SetListView() => SetViewMode(DiscoverViewMode.List);

    /// <summary>
    /// Persists the chosen mode to settings so the constructor restores it next time; an unchanged
    /// mode saves nothing.
    /// </summary>
    private void SetViewMode(DiscoverViewMode mode)
    {
        if (ViewMode == mode)
        {
            return;
        }

        ViewMode = mode;
        _settingsService.Current.DiscoverViewMode = mode;
        _settingsService.Save();
    }

    /// <summary>
    /// Marks the config as synced, sets the disabled state from DiscoverEnabled and rebuilds the
    /// tabs. A selected category that the new config disables is reset to all. The feed is not
    /// reloaded here.
    /// </summary>
    public void ApplyFeatureConfig(DiscoverFeatureConfig config)
    {
        _hasSyncedConfig = true;
        _config = config;
        IsDiscoverDisabled = !config.DiscoverEnabled;
        RebuildCategoryTabs();

        if (!string.IsNullOrEmpty(SelectedCategory) && !config.IsCategoryEnabled(SelectedCategory))
        {
            SelectedCategory = string.Empty;
            SyncTabSelection();
        }
    }

    /// <summary>
    /// Reselecting the current tab does nothing; otherwise the page resets to 1 so the new filter
    /// starts from its first page.
    /// </summary>
    [RelayCommand]
    private async Task SelectCategoryAsync(string? category)
    {
        var normalized = DiscoverCategories.Normalize(category);
        if (string.Equals(SelectedCategory, normalized, StringComparison.Ordinal))
        {
            return;
        }

        SelectedCategory = normalized;
        SyncTabSelection();
        Page = 1;
        await LoadFeedAsync(refreshConfig: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Same flow as category selection, applied to the engine scope chips.
    /// </summary>
    [RelayCommand]
    private async Task SelectEngineAsync(string? scope)
    {
        var normalized = DiscoverEngineScopes.Normalize(scope);
        if (string.Equals(SelectedEngineScope, normalized, StringComparison.Ordinal))
        {
            return;
        }

        SelectedEngineScope = normalized;
        SyncEngineSelection();
        Page = 1;
        await LoadFeedAsync(refreshConfig: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Search always reloads from page one, even when the text is unchanged.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        Page = 1;
        await LoadFeedAsync(refreshConfig: false).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SelectedCategory = string.Empty;
        SelectedEngineScope = "all";
        SearchText = string.Empty;
        Page = 1;
        SyncTabSelection();
        SyncEngineSelection();
        await LoadFeedAsync(refreshConfig: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Keeps the current filters and page but also refetches the feature config, and the promotion
    /// refresh that follows is forced.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFeedAsync(refreshConfig: true).ConfigureAwait(true);
    }

    /// <summary>
    /// The page guards match CanGoPrev and CanGoNext, so a stale command cannot step outside 1 to
    /// TotalPages.
    /// </summary>
    [RelayCommand]
    private async Task PrevPageAsync()
    {
        if (Page <= 1)
        {
            return;
        }

        Page--;
        await LoadFeedAsync(refreshConfig: false).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (Page >= TotalPages)
        {
            return;
        }

        Page++;
        await LoadFeedAsync(refreshConfig: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Passes a snapshot list of the strip's promotions to the coordinator in a single call.
    /// </summary>
    [RelayCommand]
    private void DismissOfficialShop()
    {
        _promotionCoordinator.DismissMany(OfficialShopPromotions.ToList());
    }

    /// <summary>
    /// Null cards are ignored; the detail view model receives the card's raw item before
    /// navigation, so the detail page opens on it.
    /// </summary>
    [RelayCommand]
    private void OpenItem(DiscoverCardItem? card)
    {
        if (card is null)
        {
            return;
        }

        _detailViewModel.Prepare(card.RawItem);
        _navigation.NavigateWithHierarchy(typeof(DiscoverDetailPage));
    }

    /// <summary>
    /// The latest call wins: a new source replaces and cancels the previous one, and every await is
    /// followed by a cancellation check, so a superseded load never touches the collections.
    /// </summary>
    private async Task LoadFeedAsync(bool refreshConfig)
    {
        using var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _loadCts, cts)?.Cancel();
        var ct = cts.Token;

        // Built from the filter state at call time, so later property changes do not alter this
        // request.
        var query = new DiscoverQuery(SelectedCategory, SelectedEngineScope, false, SearchText, Page, DefaultPageSize);

        // The cached config and list are applied before the network calls so the page shows
        // content immediately; a cached list marked disabled is ignored here.
        var cachedConfig = _discoverService.PeekCachedConfig();
        if (cachedConfig is not null)
        {
            ApplyFeatureConfig(cachedConfig.Data);
        }

        var cachedList = _discoverService.PeekCachedDiscoverList(query);
        if (cachedList is not null && cachedList.Data.Enabled)
        {
            ApplyListResponse(cachedList.Data, false, cachedList.CachedAtText);
            StartCoverImageCaching();
        }

        IsLoading = true;

        try
        {
            // The config is fetched only when requested. In that case both requests run in
            // parallel, and the config is applied and announced before the list is examined.
            Task<DiscoverFetchResult<DiscoverFeatureConfig>>? configTask = refreshConfig
                ? _discoverService.GetFeatureConfigAsync(ct)
                : null;

            var listTask = _discoverService.GetDiscoverListAsync(query, ct);

            if (configTask is not null)
            {
                await Task.WhenAll(configTask, listTask).ConfigureAwait(true);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                var configResult = configTask.Result;
                ApplyFeatureConfig(configResult.Data);
                FeatureConfigChanged?.Invoke(this, configResult.Data);
            }
            else
            {
                await listTask.ConfigureAwait(true);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }

            // The disabled state may come from the config just applied. Everything is cleared,
            // including cached content shown earlier, and the banner closes.
            if (IsDiscoverDisabled)
            {
                _currentDiscoverCards.Clear();
                Items.Clear();
                OfficialShopPromotions.Clear();
                _currentMixedPromotions.Clear();
                ShowOfficialShopSection = false;
                UpdateEmptyAndPagination(isOfflineNoCache: false);
                IsBannerOpen = false;
                return;
            }

            var result = listTask.Result;
            // A successful response can still report the feed as disabled, which is handled the
            // same way as a disabled config.
            if (result.IsSuccess)
            {
                if (!result.Data.Enabled)
                {
                    IsDiscoverDisabled = true;
                    _currentDiscoverCards.Clear();
                    Items.Clear();
                    OfficialShopPromotions.Clear();
                    _currentMixedPromotions.Clear();
                    ShowOfficialShopSection = false;
                    UpdateEmptyAndPagination(isOfflineNoCache: false);
                    IsBannerOpen = false;
                    return;
                }

                ApplyListResponse(result.Data, result.IsOfflineFallback, result.CachedAtText);
                StartCoverImageCaching();
                // Promotions refresh without being awaited, so the feed is not delayed; a config
                // refresh also forces the shop promotion fetch.
                _ = RefreshPromotionsAsync(forceRefresh: refreshConfig);
                return;
            }

            // On a failed fetch the page is emptied, and IsOfflineFallback decides whether the
            // offline-empty state or the filtered-empty state shows.
            _currentDiscoverCards.Clear();
            Items.Clear();
            OfficialShopPromotions.Clear();
            _currentMixedPromotions.Clear();
            ShowOfficialShopSection = false;
            UpdateEmptyAndPagination(isOfflineNoCache: result.IsOfflineFallback);
            IsBannerOpen = false;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the load still registered in _loadCts clears IsLoading, so an older cancelled
            // load that finishes late cannot hide the spinner of a newer one.
            if (Interlocked.CompareExchange(ref _loadCts, null, cts) == cts)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Category flags in the list response override the stored config key by key. Keys missing from
    /// the dictionary keep their current value, and fields the list cannot carry are copied over.
    /// Example: {"tips": false} hides the tips tab and leaves the other tabs as they were.
    /// </summary>
    private void ApplyListResponse(DiscoverListResponse response, bool isOfflineFallback, string? cachedAtText)
    {
        if (response.CategoriesEnabled.Count > 0)
        {
            _config = new DiscoverFeatureConfig
            {
                DiscoverEnabled = response.Enabled,
                FreePackTabEnabled = response.CategoriesEnabled.TryGetValue("free_pack", out var fp) ? fp : _config.FreePackTabEnabled,
                LimitedFreeTabEnabled = response.CategoriesEnabled.TryGetValue("limited_free", out var lf) ? lf : _config.LimitedFreeTabEnabled,
                TipsTabEnabled = response.CategoriesEnabled.TryGetValue("tips", out var tp) ? tp : _config.TipsTabEnabled,
                ToolsNewsTabEnabled = response.CategoriesEnabled.TryGetValue("tools_news", out var tn) ? tn : _config.ToolsNewsTabEnabled,
                PromoEnabled = response.CategoriesEnabled.TryGetValue("promo", out var pr) ? pr : _config.PromoEnabled,
                AnalyticsEnabled = _config.AnalyticsEnabled,
                MaintenanceMode = _config.MaintenanceMode,
                WelcomeMessage = _config.WelcomeMessage,
                RawValues = _config.RawValues,
            };
            RebuildCategoryTabs();
        }

        _currentDiscoverCards.Clear();
        foreach (var item in response.Items)
        {
            // Covers already in the local cache are used immediately; StartCoverImageCaching fills
            // in the rest.
            var localCover = _discoverService.Cache.TryGetCachedImagePath(item.CoverImageUrl);
            _currentDiscoverCards.Add(new DiscoverCardItem(item, localCover));
        }

        // Server values are clamped so pagination never shows page 0 or 0 pages, and the total is
        // at least the number of cards received.
        Page = Math.Max(1, response.Page);
        TotalPages = Math.Max(1, response.TotalPages);
        TotalCount = Math.Max(_currentDiscoverCards.Count, response.Total);

        RebuildItemsWithPromotions();
        UpdateEmptyAndPagination(isOfflineNoCache: false);

        // The banner opens only for offline fallback content, and mentions the cached time when
        // one is known.
        if (isOfflineFallback)
        {
            BannerSeverity = Wpf.Ui.Controls.InfoBarSeverity.Informational;
            BannerTitle = "当前未联网，正在查看离线内容";
            BannerMessage = string.IsNullOrEmpty(cachedAtText)
                ? "联网后点「刷新」可获取最新内容。"
                : $"上次更新：{cachedAtText}，联网后点「刷新」可获取最新内容。";
            IsBannerOpen = true;
        }
        else
        {
            IsBannerOpen = false;
        }
    }

    /// <summary>
    /// Derives three mutually exclusive states: items, offline empty, or filtered empty. Offline
    /// empty needs no active filter; a filtered empty offline result shows as filtered instead.
    /// When the feed is disabled, none of the three is set. Example: page 2 of 3 enables both
    /// navigation buttons.
    /// </summary>
    private void UpdateEmptyAndPagination(bool isOfflineNoCache)
    {
        HasItems = _currentDiscoverCards.Count > 0;
        IsOfflineEmpty = !HasItems && !IsDiscoverDisabled && isOfflineNoCache && !HasAnyFilter();
        IsEmptyFiltered = !HasItems && !IsDiscoverDisabled && !IsOfflineEmpty;

        CanGoPrev = Page > 1;
        CanGoNext = Page < TotalPages;
        // Pagination stays hidden on a single page and on empty results, even if TotalPages is
        // larger.
        ShowPagination = HasItems && TotalPages > 1;
        PageSummary = $"第 {Page} / {TotalPages} 页 · 共 {TotalCount} 篇";
    }

    /// <summary>
    /// Promotions need an enabled feed and an active coordinator.
    /// </summary>
    private bool ShouldShowPromotionsInCurrentView()
    {
        return !IsDiscoverDisabled && _promotionCoordinator.IsActive;
    }

    /// <summary>
    /// Rebuilds Items from the cached cards, then splices in promotions only on page one of a
    /// non-empty feed.
    /// </summary>
    private void RebuildItemsWithPromotions()
    {
        Items.Clear();
        foreach (var card in _currentDiscoverCards)
        {
            Items.Add(card);
        }

        if (_currentDiscoverCards.Count == 0 || Page != 1 || !ShouldShowPromotionsInCurrentView())
        {
            return;
        }

        // 第 1 个资源下方插入 1 个促销卡
        if (_currentMixedPromotions.Count > 0)
        {
            // Index 1 places the promotion right after the first card.
            var mixedIndex = Math.Min(1, Items.Count);
            Items.Insert(mixedIndex, _currentMixedPromotions[0]);
        }

        // 第 4 张卡之后再插入第 2 个混合位
        if (_currentMixedPromotions.Count > 1 && _currentDiscoverCards.Count >= 4)
        {
            // After the first insertion, index 5 falls after the fourth card: card0, promo0,
            // card1, card2, card3, then promo1. The four-card check keeps it from landing at the
            // end of a short list.
            var recommendIndex = Math.Min(5, Items.Count);
            Items.Insert(recommendIndex, _currentMixedPromotions[1]);
        }
    }

    /// <summary>
    /// Shop columns use their own breakpoints (960 gives 3, 620 gives 2, otherwise 1) once a width
    /// is known, and CardColumns capped at 3 before that. There are never more columns than
    /// promotions. Example: a width of 800 with 3 promotions gives 2 columns.
    /// </summary>
    private void UpdateOfficialShopLayout()
    {
        var promoCount = OfficialShopPromotions.Count;
        var columns = _lastContentWidth > 0
            ? (_lastContentWidth >= 960 ? 3 : _lastContentWidth >= 620 ? 2 : 1)
            : Math.Min(CardColumns, 3);

        OfficialShopColumns = promoCount <= 0 ? 1 : Math.Min(columns, promoCount);
        ShowOfficialShopSection = promoCount > 0 && HasItems && ShouldShowPromotionsInCurrentView();
    }

    /// <summary>
    /// Uses the same latest-wins cancellation as the feed load, but on _promoCts. When promotions
    /// should not show, both promotion lists are emptied and Items is rebuilt without them.
    /// </summary>
    private async Task RefreshPromotionsAsync(bool forceRefresh)
    {
        using var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _promoCts, cts)?.Cancel();
        var ct = cts.Token;

        if (!ShouldShowPromotionsInCurrentView())
        {
            OfficialShopPromotions.Clear();
            _currentMixedPromotions.Clear();
            UpdateOfficialShopLayout();
            RebuildItemsWithPromotions();
            Interlocked.CompareExchange(ref _promoCts, null, cts);
            return;
        }

        // The trimmed search text becomes a single context keyword; blank text sends none.
        var searchKeywords = string.IsNullOrWhiteSpace(SearchText)
            ? null
            : new[] { SearchText.Trim() };

        try
        {
            // 模块1：官方商店，最多 3 个（独占）
            var shopTask = _promotionCoordinator.SelectForPlacementAsync(
                "discover_feed",
                maxCount: 3,
                contextEngineScope: SelectedEngineScope,
                contextKeywords: searchKeywords,
                officialShopOnly: true,
                forceRefresh: forceRefresh,
                cancellationToken: ct);

            // 模块2：混合促销位 2 个
            var mixedTask = _promotionCoordinator.SelectForPlacementAsync(
                "discover_feed",
                maxCount: 2,
                contextEngineScope: SelectedEngineScope,
                contextKeywords: searchKeywords,
                forceRefresh: false,
                cancellationToken: ct);

            // Both placements are requested in parallel; only the shop request honours
            // forceRefresh.
            await Task.WhenAll(shopTask, mixedTask).ConfigureAwait(true);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            OfficialShopPromotions.Clear();
            foreach (var promo in shopTask.Result)
            {
                OfficialShopPromotions.Add(promo);
            }

            var mixedList = new System.Collections.Generic.List<PromotionCardModel>(mixedTask.Result);
            // 混合位不足时，再拉一轮非独占展示补齐（优先不与官方商店重复的）
            if (mixedList.Count < 2)
            {
                // Back-fill request for up to five candidates in the same context, never forced.
                var extra = await _promotionCoordinator.SelectForPlacementAsync(
                    "discover_feed",
                    maxCount: 5,
                    contextEngineScope: SelectedEngineScope,
                    contextKeywords: searchKeywords,
                    forceRefresh: false,
                    cancellationToken: ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                var existingIds = mixedList.Select(x => x.Id).ToHashSet();
                var shopIds = OfficialShopPromotions.Select(x => x.Id).ToHashSet();
                // Candidates that are not in the shop strip are tried first, then the whole list
                // again, so shop duplicates can still fill a gap. existingIds skips anything
                // already chosen, including repeats from the second pass. Example: one mixed
                // result plus extra of A (in the shop) and B yields the mixed result and B.
                foreach (var candidate in extra
                             .Where(c => !shopIds.Contains(c.Id))
                             .Concat(extra))
                {
                    if (mixedList.Count >= 2)
                    {
                        break;
                    }

                    if (!existingIds.Add(candidate.Id))
                    {
                        continue;
                    }

                    mixedList.Add(candidate);
                }
            }

            // Mixed slots are replaced only after the back-fill finishes; a cancellation or
            // failure before this point leaves the old mixed slots and layout untouched.
            _currentMixedPromotions.Clear();
            _currentMixedPromotions.AddRange(mixedList);

            UpdateOfficialShopLayout();
            RebuildItemsWithPromotions();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // 静默失败，不影响主列表
        }
        finally
        {
            Interlocked.CompareExchange(ref _promoCts, null, cts);
        }
    }

    /// <summary>
    /// A non-empty category, an engine scope other than "all", or non-blank search text each count
    /// as a filter.
    /// </summary>
    private bool HasAnyFilter() =>
        !string.IsNullOrEmpty(SelectedCategory) ||
        SelectedEngineScope != "all" ||
        !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// Cancels any earlier download batch first, then downloads, one at a time off the UI thread,
    /// only the cards that have a cover URL and no local path.
    /// </summary>
    private void StartCoverImageCaching()
    {
        Interlocked.Exchange(ref _imageCts, null)?.Cancel();

        // The snapshot fixes the card set, so a later rebuild of _currentDiscoverCards does not
        // change this batch.
        var snapshot = _currentDiscoverCards
            .Where(c => !string.IsNullOrWhiteSpace(c.RawItem.CoverImageUrl) && string.IsNullOrEmpty(c.LocalCoverPath))
            .ToList();

        if (snapshot.Count == 0)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _imageCts, cts)?.Cancel();
        var ct = cts.Token;

        _ = Task.Run(async () =>
        {
            // The background task owns its source and disposes it when the task ends.
            using var _ = cts;
            try
            {
                foreach (var card in snapshot)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    var path = await _discoverService.ResolveOrDownloadImageAsync(card.RawItem.CoverImageUrl, ct).ConfigureAwait(true);
                    if (ct.IsCancellationRequested || string.IsNullOrEmpty(path))
                    {
                        continue;
                    }

                    // Card updates go through RunOnUi, and the token is checked again there so a
                    // batch cancelled while the update was queued does not write a stale path.
                    RunOnUi(() =>
                    {
                        if (!ct.IsCancellationRequested)
                        {
                            card.LocalCoverPath = path;
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Interlocked.CompareExchange(ref _imageCts, null, cts);
            }
        });
    }

    /// <summary>
    /// The all tab (empty key) always comes first; other tabs appear only when the config enables
    /// them, and each tab's selected flag comes from SelectedCategory.
    /// </summary>
    private void RebuildCategoryTabs()
    {
        var keys = new List<(string Key, string Label)>
        {
            (string.Empty, "全部"),
        };

        if (_config.IsCategoryEnabled("free_pack"))
        {
            keys.Add(("free_pack", "免费素材"));
        }

        if (_config.IsCategoryEnabled("limited_free"))
        {
            keys.Add(("limited_free", "限时免费"));
        }

        if (_config.IsCategoryEnabled("tips"))
        {
            keys.Add(("tips", "实用技巧"));
        }

        if (_config.IsCategoryEnabled("tools_news"))
        {
            keys.Add(("tools_news", "工具与动态"));
        }

        CategoryTabs.Clear();
        foreach (var (key, label) in keys)
        {
            CategoryTabs.Add(new DiscoverFilterChip(key, label, string.Equals(key, SelectedCategory, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Updates the selection flags in place instead of rebuilding the chips.
    /// </summary>
    private void SyncTabSelection()
    {
        foreach (var tab in CategoryTabs)
        {
            tab.IsSelected = string.Equals(tab.Key, SelectedCategory, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The engine chips are fixed; only their selection depends on SelectedEngineScope.
    /// </summary>
    private void RebuildEngineOptions()
    {
        EngineOptions.Clear();
        EngineOptions.Add(new DiscoverFilterChip("all", "全部引擎", SelectedEngineScope == "all"));
        EngineOptions.Add(new DiscoverFilterChip("unity", "Unity", SelectedEngineScope == "unity"));
        EngineOptions.Add(new DiscoverFilterChip("ue", "虚幻 UE", SelectedEngineScope == "ue"));
    }

    private void SyncEngineSelection()
    {
        foreach (var option in EngineOptions)
        {
            option.IsSelected = string.Equals(option.Key, SelectedEngineScope, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// its thread; otherwise queues it asynchronously.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
