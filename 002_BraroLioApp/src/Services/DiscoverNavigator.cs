/*
 * Holds the discover feature switches as observable properties and offers entry points that
 * navigate to the discover pages. The constructor applies the cached config, or the default when
 * none is cached, then subscribes to the discover view model's FeatureConfigChanged so every later
 * config flows through ApplyConfig. The open methods prepare the target view model before
 * navigating, so the page reads state that is already set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.App.ViewModels.Pages;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Discover;
using Wpf.Ui;

namespace BraroLio.App.Services;

/// <summary>发现页导航与功能开关。</summary>
public sealed partial class DiscoverNavigator : ObservableObject
{
    private readonly INavigationService _navigation;
    private readonly DiscoverService _discoverService;
    private readonly DiscoverViewModel _discoverViewModel;
    private readonly DiscoverDetailViewModel _detailViewModel;
    private readonly PromotionCoordinator _promotionCoordinator;

    /// <summary>
    /// The generated IsDiscoverEnabled property raises change notification; true is only the value
    /// before the constructor's ApplyConfig runs.
    /// </summary>
    [ObservableProperty]
    private bool _isDiscoverEnabled = true;

    [ObservableProperty]
    private bool _isFreePackTabEnabled = true;

    public DiscoverNavigator(
        INavigationService navigation,
        DiscoverService discoverService,
        DiscoverViewModel discoverViewModel,
        DiscoverDetailViewModel detailViewModel,
        PromotionCoordinator promotionCoordinator)
    {
        _navigation = navigation;
        _discoverService = discoverService;
        _discoverViewModel = discoverViewModel;
        _detailViewModel = detailViewModel;
        _promotionCoordinator = promotionCoordinator;

        // Falls back to Default both when nothing is cached and when the cached entry has no Data.
        var config = _discoverService.PeekCachedConfig()?.Data ?? DiscoverFeatureConfig.Default;
        // ConfigUpdated has no subscribers yet at this point, so handlers attached later do not
        // see this first config and should read CurrentConfig instead.
        ApplyConfig(config);
        _discoverViewModel.FeatureConfigChanged += (_, cfg) => ApplyConfig(cfg);
    }

    public DiscoverFeatureConfig CurrentConfig { get; private set; } = DiscoverFeatureConfig.Default;

    /// <summary>配置更新后通知标题栏等 UI。</summary>
    public event EventHandler<DiscoverFeatureConfig>? ConfigUpdated;

    /// <summary>
    /// The flags and the promotion coordinator are updated before ConfigUpdated fires, so handlers
    /// see the new values.
    /// </summary>
    public void ApplyConfig(DiscoverFeatureConfig config)
    {
        CurrentConfig = config;
        IsDiscoverEnabled = config.DiscoverEnabled;
        IsFreePackTabEnabled = config.IsCategoryEnabled(DiscoverCategories.FreePack);
        _promotionCoordinator.ApplyFeatureConfig(config);
        ConfigUpdated?.Invoke(this, config);
    }

    public void OpenDiscover(string? category = null, string? search = null, string? engineScope = null)
    {
        _discoverViewModel.PrepareFilter(category, search, engineScope);
        _navigation.Navigate(typeof(DiscoverPage));
    }

    public void OpenFreeMaterials(string? search = null)
    {
        // When the free-pack tab is off, an empty category is passed instead, so the discover page
        // opens without that tab selected.
        var category = IsFreePackTabEnabled ? DiscoverCategories.FreePack : string.Empty;
        OpenDiscover(category, search);
    }

    public void OpenDetail(DiscoverItem item)
    {
        _detailViewModel.Prepare(item);
        _navigation.NavigateWithHierarchy(typeof(DiscoverDetailPage));
    }
}
