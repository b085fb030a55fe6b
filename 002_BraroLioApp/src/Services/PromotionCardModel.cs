/*
 * Wraps one selected promotion as a bindable card. The constructor copies the item's fields and
 * the selection metadata into read-only properties once, and picks a fallback subtitle when the
 * item's own subtitle is blank. Only the local image path stays observable. The Open and Dismiss
 * commands pass the card itself back to the coordinator it was built with.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.Core.Discover;

namespace BraroLio.App.Services;

/// <summary>Promotion card view-model.</summary>
public sealed partial class PromotionCardModel : ObservableObject
{
    private readonly PromotionCoordinator _coordinator;

    public PromotionCardModel(SelectedPromotion selected, PromotionCoordinator coordinator, string? localImagePath)
    {
        _coordinator = coordinator;
        RawItem = selected.Item;
        Id = selected.Item.Id;
        Placement = selected.Item.Placement;
        Title = selected.Item.Title;
        // A null, empty or whitespace subtitle becomes one of two fixed labels, chosen by
        // IsMixedAd; otherwise the subtitle is trimmed, so "  Spring sale " shows as "Spring
        // sale".
        Subtitle = string.IsNullOrWhiteSpace(selected.Item.Subtitle)
            ? (selected.IsMixedAd ? "* 含广告" : "* 小橙书精选")
            : selected.Item.Subtitle.Trim();
        ImageUrl = selected.Item.ImageUrl;
        TargetUrl = selected.Item.TargetUrl;
        BadgeText = selected.BadgeText;
        IsMixedAd = selected.IsMixedAd;
        IsOfficialShop = selected.Item.OfficialShop;
        // Setting the backing field directly raises no PropertyChanged during construction; later
        // sets through the generated LocalImagePath property notify both it and HasLocalImage.
        _localImagePath = localImagePath;
    }

    public PromotionItem RawItem { get; }
    public long Id { get; }
    public string Placement { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string ImageUrl { get; }
    public string TargetUrl { get; }
    public string BadgeText { get; }
    public bool IsMixedAd { get; }
    public bool IsOfficialShop { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLocalImage))]
    private string? _localImagePath;

    /// <summary>
    /// An empty path counts as no image, just like null.
    /// </summary>
    public bool HasLocalImage => !string.IsNullOrEmpty(LocalImagePath);

    [RelayCommand]
    private void Open() => _coordinator.OpenPromotion(this);

    [RelayCommand]
    private void Dismiss() => _coordinator.DismissSingle(this);
}
