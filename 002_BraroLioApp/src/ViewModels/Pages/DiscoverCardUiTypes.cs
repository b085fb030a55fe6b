/*
 * Turns each discover feed entry into a card view model whose display strings, badges, tags and
 * placeholder icon are all computed once in the constructor, and models a filter chip with a fixed
 * key and label plus a bindable selection flag. On a card, only the local cover path can change
 * later, and changing it also notifies the derived HasLocalCover so the view can swap the
 * placeholder symbol for the cover image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Discover;
using Wpf.Ui.Controls;
using DiscoverCategories = BraroLio.Core.Discover.DiscoverCategories;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class DiscoverFilterChip : ObservableObject
{
    public DiscoverFilterChip(string key, string label, bool isSelected)
    {
        Key = key;
        Label = label;
        _isSelected = isSelected;
    }

    public string Key { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;
}

public sealed partial class DiscoverCardItem : ObservableObject
{
    public DiscoverCardItem(DiscoverItem item, string localCoverPath)
    {
        RawItem = item;
        Id = item.Id;
        Title = item.CardTitle;
        // A blank full title falls back to the card title, so FullTitle is never left empty when
        // CardTitle is set.
        FullTitle = string.IsNullOrWhiteSpace(item.Title) ? item.CardTitle : item.Title.Trim();
        Summary = string.IsNullOrWhiteSpace(item.Summary) ? "点击查看详情" : item.Summary.Trim();
        CategoryDisplayName = item.CategoryDisplayName;
        var scope = DiscoverEngineScopes.Normalize(item.EngineScope);
        EngineScopeDisplayName = DiscoverEngineScopes.GetDisplayName(scope);
        // Scope is normalized before the comparison, so only a non-"all" scope shows the engine
        // scope chip.
        HasEngineScope = scope != "all";
        IsPinned = item.Pinned;
        PublishTimeText = item.PublishTimeText;
        // Keeps the first 10 characters, so a 16-character timestamp is cut to 10, while shorter
        // text is kept whole.
        ShortDateText = item.PublishTimeText.Length >= 10
            ? item.PublishTimeText[..10]
            : item.PublishTimeText;
        // A deadline of 10 or more characters keeps only indexes 5 to 9 after the prefix, and
        // shorter text is shown in full after the prefix.
        DeadlineBadgeText = string.IsNullOrWhiteSpace(item.DeadlineTimeText)
            ? string.Empty
            : item.DeadlineTimeText.Length >= 10
                ? "截止 " + item.DeadlineTimeText[5..10]
                : "截止 " + item.DeadlineTimeText;
        HasDeadlineBadge = !string.IsNullOrWhiteSpace(DeadlineBadgeText);
        // At most three non-blank tags are kept, in source order.
        Tags = item.Tags.Where(t => !string.IsNullOrWhiteSpace(t)).Take(3).ToList();
        HasTags = Tags.Count > 0;
        // A linked pack takes priority over loose assets, so the asset count is only shown when
        // there is no pack.
        if (item.LinkedPack is { } linkedPack)
        {
            var licenseShort = string.IsNullOrWhiteSpace(linkedPack.LicenseType)
                ? "可商用免费"
                : linkedPack.LicenseType;
            var licenseCompact = string.IsNullOrWhiteSpace(linkedPack.LicenseType)
                ? "可商用"
                : linkedPack.LicenseType;
            // Size text is only produced for a positive byte count, and the " · " separator is
            // dropped along with it.
            var sizeText = linkedPack.FileSizeBytes > 0
                ? DiscoverDetailViewModel.FormatFileSize(linkedPack.FileSizeBytes)
                : "";
            var sep = string.IsNullOrEmpty(sizeText) ? "" : " · " + sizeText;
            PackBadgeText = "含素材包 · " + licenseShort + sep;
            // The compact badge keeps a leading label only when there is no size, for example "素材包
            // · 可商用" without a size and "可商用 · " plus the size with one.
            CompactPackBadgeText = string.IsNullOrEmpty(sizeText)
                ? "素材包 · " + licenseCompact
                : licenseCompact + " · " + sizeText;
            HasPackBadge = true;
        }
        else if (item.Assets.Count > 0)
        {
            PackBadgeText = $"含 {item.Assets.Count} 个可商用素材";
            CompactPackBadgeText = $"含 {item.Assets.Count} 个素材";
            HasPackBadge = true;
        }
        else
        {
            // HasPackBadge is left false here, so the view hides both badge forms.
            PackBadgeText = string.Empty;
            CompactPackBadgeText = string.Empty;
        }

        // The category is normalized before matching, and any unlisted category gets the document
        // icon.
        PlaceholderSymbol = DiscoverCategories.Normalize(item.Category) switch
        {
            "free_pack" => SymbolRegular.Archive24,
            "limited_free" => SymbolRegular.Tag24,
            "tips" => SymbolRegular.Lightbulb24,
            "tools_news" => SymbolRegular.Globe24,
            _ => SymbolRegular.DocumentText24
        };

        // Writing the backing field directly raises no change notifications while the object is
        // being built.
        _localCoverPath = localCoverPath;
    }

    public DiscoverItem RawItem { get; }

    public long Id { get; }

    public string Title { get; }

    public string FullTitle { get; }

    public string Summary { get; }

    public string CategoryDisplayName { get; }

    public string EngineScopeDisplayName { get; }

    public bool HasEngineScope { get; }

    public bool IsPinned { get; }

    public string PublishTimeText { get; }

    public string ShortDateText { get; }

    public string DeadlineBadgeText { get; }

    public bool HasDeadlineBadge { get; }

    public IReadOnlyList<string> Tags { get; }

    public bool HasTags { get; }

    public string PackBadgeText { get; }

    public string CompactPackBadgeText { get; }

    public bool HasPackBadge { get; }

    public SymbolRegular PlaceholderSymbol { get; }

    public bool HasLocalCover => !string.IsNullOrEmpty(LocalCoverPath);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLocalCover))]
    private string? _localCoverPath;
}
