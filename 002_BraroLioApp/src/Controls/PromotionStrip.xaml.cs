/*
 * Fills a promotion slot with cards chosen by the app-wide PromotionCoordinator, showing them
 * either as a single banner or as a grid of up to three cards. Loading subscribes to the
 * coordinator's change event and starts a refresh, and unloading cancels any pending refresh and
 * unsubscribes. A refresh is also started when a query property changes while the control is
 * loaded, or when the coordinator reports a change. Each refresh cancels the previous one, asks
 * for the primary placement, tops up from the fallback placement if too few cards came back, and
 * then publishes the result through Cards, CurrentCard and the visibility flags that the XAML
 * binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BraroLio.App.Controls;

/// <summary>
/// A self-refreshing promotion slot. It asks the global <see cref="PromotionCoordinator"/>
/// for candidates for a placement + page context.
/// </summary>
public partial class PromotionStrip : UserControl
{
    /// <summary>
    /// Resolved lazily from App.Services, and stays null when the current application is not App or
    /// the lookup throws; while it is null every refresh shows no cards.
    /// </summary>
    private PromotionCoordinator _coordinator;
    /// <summary>
    /// Owned by the most recent refresh only; replacing or cancelling it is what tells an older,
    /// still-awaiting refresh to drop its results.
    /// </summary>
    private CancellationTokenSource _refreshCts;
    /// <summary>
    /// Guards against attaching OnPromotionsChanged twice when the control is loaded, unloaded and
    /// loaded again.
    /// </summary>
    private bool _subscribed;

    /// <summary>
    /// Holds the cards currently shown; the list is cleared and refilled as a whole by ApplyCards
    /// rather than diffed.
    /// </summary>
    public ObservableCollection<PromotionCardModel> Cards { get; } = new();

    public PromotionStrip()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public string Placement
    {
        get => (string)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public string FallbackPlacement
    {
        get => (string)GetValue(FallbackPlacementProperty);
        set => SetValue(FallbackPlacementProperty, value);
    }

    /// <summary>"Banner" (the single-slot default) or "Cards" (a grid of up to three cards).</summary>
    public string LayoutMode
    {
        get => (string)GetValue(LayoutModeProperty);
        set => SetValue(LayoutModeProperty, value);
    }

    public int MaxCount
    {
        get => (int)GetValue(MaxCountProperty);
        set => SetValue(MaxCountProperty, value);
    }

    public string SectionTitle
    {
        get => (string)GetValue(SectionTitleProperty);
        set => SetValue(SectionTitleProperty, value);
    }

    public string SectionSubtitle
    {
        get => (string)GetValue(SectionSubtitleProperty);
        set => SetValue(SectionSubtitleProperty, value);
    }

    public string ContextKeywords
    {
        get => (string)GetValue(ContextKeywordsProperty);
        set => SetValue(ContextKeywordsProperty, value);
    }

    public string ContextEngineScope
    {
        get => (string)GetValue(ContextEngineScopeProperty);
        set => SetValue(ContextEngineScopeProperty, value);
    }

    public PromotionCardModel CurrentCard
    {
        get => (PromotionCardModel)GetValue(CurrentCardProperty);
        private set => SetValue(CurrentCardProperty, value);
    }

    public bool HasCard
    {
        get => (bool)GetValue(HasCardProperty);
        private set => SetValue(HasCardProperty, value);
    }

    public bool IsBannerVisible
    {
        get => (bool)GetValue(IsBannerVisibleProperty);
        private set => SetValue(IsBannerVisibleProperty, value);
    }

    public bool IsCardsVisible
    {
        get => (bool)GetValue(IsCardsVisibleProperty);
        private set => SetValue(IsCardsVisibleProperty, value);
    }

    public int CardColumns
    {
        get => (int)GetValue(CardColumnsProperty);
        private set => SetValue(CardColumnsProperty, value);
    }

    public static readonly DependencyProperty PlacementProperty =
        DependencyProperty.Register(nameof(Placement), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata(string.Empty, OnQueryParameterChanged));

    public static readonly DependencyProperty FallbackPlacementProperty =
        DependencyProperty.Register(nameof(FallbackPlacement), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata(string.Empty, OnQueryParameterChanged));

    public static readonly DependencyProperty LayoutModeProperty =
        DependencyProperty.Register(nameof(LayoutMode), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata("Banner", OnLayoutParameterChanged));

    public static readonly DependencyProperty MaxCountProperty =
        DependencyProperty.Register(nameof(MaxCount), typeof(int), typeof(PromotionStrip),
            new PropertyMetadata(1, OnQueryParameterChanged));

    /// <summary>
    /// Default heading and subheading text for the card-grid section, used when the host sets
    /// neither.
    /// </summary>
    public static readonly DependencyProperty SectionTitleProperty =
        DependencyProperty.Register(nameof(SectionTitle), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata("官方店铺与精选素材推荐"));

    public static readonly DependencyProperty SectionSubtitleProperty =
        DependencyProperty.Register(nameof(SectionSubtitle), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata("整理打包好的进阶资源 · 点击前往淘宝商品页"));

    public static readonly DependencyProperty ContextKeywordsProperty =
        DependencyProperty.Register(nameof(ContextKeywords), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata(string.Empty, OnQueryParameterChanged));

    public static readonly DependencyProperty ContextEngineScopeProperty =
        DependencyProperty.Register(nameof(ContextEngineScope), typeof(string), typeof(PromotionStrip),
            new PropertyMetadata(string.Empty, OnQueryParameterChanged));

    public static readonly DependencyProperty CurrentCardProperty =
        DependencyProperty.Register(nameof(CurrentCard), typeof(PromotionCardModel), typeof(PromotionStrip));

    public static readonly DependencyProperty HasCardProperty =
        DependencyProperty.Register(nameof(HasCard), typeof(bool), typeof(PromotionStrip), new PropertyMetadata(false));

    public static readonly DependencyProperty IsBannerVisibleProperty =
        DependencyProperty.Register(nameof(IsBannerVisible), typeof(bool), typeof(PromotionStrip), new PropertyMetadata(false));

    public static readonly DependencyProperty IsCardsVisibleProperty =
        DependencyProperty.Register(nameof(IsCardsVisible), typeof(bool), typeof(PromotionStrip), new PropertyMetadata(false));

    public static readonly DependencyProperty CardColumnsProperty =
        DependencyProperty.Register(nameof(CardColumns), typeof(int), typeof(PromotionStrip), new PropertyMetadata(1));

    private static void OnQueryParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Changes made before the control is loaded are only stored; OnLoaded's first refresh
        // picks them up.
        if (d is PromotionStrip strip && strip.IsLoaded)
        {
            strip.RefreshAsync();
        }
    }

    private static void OnLayoutParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PromotionStrip strip)
        {
            // The flags are recomputed straight away, even when not loaded, so switching between
            // Banner and Cards updates visibility without waiting for a fetch.
            strip.UpdateVisualFlags();
            if (strip.IsLoaded)
            {
                strip.RefreshAsync();
            }
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        EnsureCoordinatorSubscription();
        _ = RefreshAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The pending refresh is cancelled so that it cannot write cards into a control that is no
        // longer in the tree.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;

        // Unsubscribing here, with resubscribing in OnLoaded, keeps the coordinator's event from
        // holding onto and refreshing an unloaded strip.
        if (_coordinator != null && _subscribed)
        {
            _coordinator.PromotionsChanged -= OnPromotionsChanged;
            _subscribed = false;
        }
    }

    private void EnsureCoordinatorSubscription()
    {
        if (_coordinator == null && Application.Current is App)
        {
            try { _coordinator = App.Services.GetService<PromotionCoordinator>(); }
            catch { _coordinator = null; }
        }

        if (_coordinator != null && !_subscribed)
        {
            _coordinator.PromotionsChanged += OnPromotionsChanged;
            _subscribed = true;
        }
    }

    private void OnPromotionsChanged(object sender, EventArgs e)
    {
        // The refresh is sent through the Dispatcher so that it reads the dependency properties
        // and changes Cards on the control's own thread.
        _ = Dispatcher.InvokeAsync(() => RefreshAsync());
    }

    private async Task RefreshAsync()
    {
        // The subscription is checked again here because this method can run before OnLoaded, for
        // example when it is started by a property change.
        EnsureCoordinatorSubscription();

        // If there is no coordinator, no placement, or the coordinator is inactive, the strip is
        // emptied rather than left showing stale cards.
        if (_coordinator == null || string.IsNullOrWhiteSpace(Placement) || !_coordinator.IsActive)
        {
            ApplyCards(Array.Empty<PromotionCardModel>());
            return;
        }

        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        var ct = cts.Token;

        bool cards = string.Equals(LayoutMode, "Cards", StringComparison.OrdinalIgnoreCase);
        // Cards mode shows between 1 and 3 cards, and Banner mode always shows 1; for example
        // MaxCount 5 gives 3 and MaxCount 0 gives 1.
        int desiredCount = cards ? Math.Clamp(MaxCount, 1, 3) : 1;
        var keywords = string.IsNullOrWhiteSpace(ContextKeywords) ? null : new[] { ContextKeywords };

        try
        {
            var primary = await _coordinator.SelectForPlacementAsync(Placement, desiredCount,
                ContextEngineScope, keywords, cancellationToken: ct).ConfigureAwait(true);

            // A newer refresh or an unload has cancelled this token, so these results are out of
            // date and are dropped.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            var merged = new List<PromotionCardModel>(primary);
            // The fallback is used only when the primary placement came up short and names a
            // different placement, so the same query is never run twice.
            if (merged.Count < desiredCount && !string.IsNullOrWhiteSpace(FallbackPlacement)
                && !string.Equals(FallbackPlacement, Placement, StringComparison.OrdinalIgnoreCase))
            {
                // Asks for extra cards to allow for duplicates; with desiredCount 3 and 1 primary
                // card it requests 4, so 2 distinct cards can still be found even if the primary
                // card comes back again.
                var fallback = await _coordinator.SelectForPlacementAsync(FallbackPlacement, desiredCount + merged.Count,
                    ContextEngineScope, keywords, cancellationToken: ct).ConfigureAwait(true);

                if (!ct.IsCancellationRequested)
                {
                    var existing = merged.Select(c => c.Id).ToHashSet();
                    foreach (var card in fallback)
                    {
                        if (merged.Count >= desiredCount)
                        {
                            break;
                        }

                        // Deduplicates by Id, so a card that appears in both placements is shown
                        // only once, in its primary position.
                        if (existing.Add(card.Id))
                        {
                            merged.Add(card);
                        }
                    }
                }
            }

            if (!ct.IsCancellationRequested)
            {
                ApplyCards(merged);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer refresh superseded this one — leave the in-flight strip state alone.
        }
        catch
        {
            // Any other failure shows no cards, unless the refresh has already been superseded.
            if (!ct.IsCancellationRequested)
            {
                ApplyCards(Array.Empty<PromotionCardModel>());
            }
        }
    }

    private void ApplyCards(IReadOnlyList<PromotionCardModel> items)
    {
        Cards.Clear();
        foreach (var card in items)
        {
            Cards.Add(card);
        }

        CurrentCard = items.Count > 0 ? items[0] : null;
        // Columns follow the real card count and never drop below 1, so an empty result still
        // yields a valid grid column count.
        CardColumns = Math.Clamp(items.Count, 1, 3);
        UpdateVisualFlags();
    }

    private void UpdateVisualFlags()
    {
        bool hasCard = Cards.Count > 0;
        bool cards = string.Equals(LayoutMode, "Cards", StringComparison.OrdinalIgnoreCase);

        HasCard = hasCard;
        IsCardsVisible = hasCard && cards;
        // When there are cards, exactly one of the banner and the grid is visible; when there are
        // none, both are hidden.
        IsBannerVisible = hasCard && !cards;
    }
}
