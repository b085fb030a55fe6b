/*
 * Defines the data types used to pick promotions: a profile of local assets weighted by engine and
 * category, the inputs for one selection request, fixed cooldown lengths, per-user dismissal,
 * display and click times stored as JSON, and the chosen result with its score. Only the asset
 * profile has logic, for its engine preference and emptiness.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraroLio.Core.Discover;

public sealed class LocalAssetProfile
{
    public static LocalAssetProfile Empty { get; } = new();
    public int TotalAssets { get; init; }
    public int TotalProjects { get; init; }
    public int UnityWeight { get; init; }
    public int UnrealWeight { get; init; }

    /// <summary>
    /// Keys are compared without regard to case, so differently cased bucket names share one entry.
    /// </summary>
    public IReadOnlyDictionary<string, int> BucketWeights { get; init; }
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, int> RawTermWeights { get; init; }
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The engine must outweigh the other by more than half: Unity 16 against Unreal 10 gives
    /// "unity" since 16 &gt; 15, while Unity 15 against 10 falls through to "all".
    /// </summary>
    public string PreferredEngineScope
    {
        get
        {
            if (UnityWeight == 0 && UnrealWeight == 0) return "all";
            if (UnityWeight > UnrealWeight * 1.5 && UnityWeight > 0) return "unity";
            if (UnrealWeight > UnityWeight * 1.5 && UnrealWeight > 0) return "ue";
            return "all";
        }
    }
    /// <summary>
    /// Only the totals are checked, so a profile with weights but zero assets and projects still
    /// counts as empty.
    /// </summary>
    public bool IsEmpty => TotalAssets == 0 && TotalProjects == 0;
}

public sealed record PromotionSelectionContext(
    string Placement,
    int MaxCount = 1,
    string? ContextEngineScope = null,
    IReadOnlyList<string>? ContextKeywords = null,
    bool OfficialShopOnly = false,
    bool ExcludeOfficialShop = false,
    bool RespectRotation = true);

public static class PromotionCooldowns
{
    public static readonly TimeSpan DefaultDismissDuration = TimeSpan.FromDays(7);
    public static readonly TimeSpan RotationWindow = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan ExtendedRotationWindow = TimeSpan.FromHours(2);
    public static readonly TimeSpan ClickTrackCooldown = TimeSpan.FromSeconds(3);
}

public sealed class PromotionUserState
{
    [JsonPropertyName("dismissed_promotions")]
    public Dictionary<long, DateTimeOffset> DismissedPromotionUntilUtc { get; set; } = new();

    [JsonPropertyName("dismissed_placements")]
    public Dictionary<string, DateTimeOffset> DismissedPlacementUntilUtc { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Times are grouped first by placement name, without regard to case, then by promotion id.
    /// </summary>
    [JsonPropertyName("last_shown")]
    public Dictionary<string, Dictionary<long, DateTimeOffset>> LastShownByPlacementUtc { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("last_click")]
    public Dictionary<long, DateTimeOffset> LastClickUtc { get; set; } = new();
}

public sealed record SelectedPromotion(
    PromotionItem Item,
    string BadgeText,
    bool IsMixedAd,
    double Score,
    string MatchedCategoryHint);
