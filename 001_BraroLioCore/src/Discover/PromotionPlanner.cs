/*
 * Chooses which promotions to show in one placement. Select returns nothing in these cases: promos
 * are off in the config or the response, the count is zero, or the placement is blank or hidden by
 * the user. Each item must then match the placement, have a title and an http(s) target, lie
 * inside its time window, not be dismissed, pass the official-shop filters and fit the engine
 * scope. Survivors are ranked by priority, then not-recently-shown first, then Score, then id, and
 * cut to MaxCount.
 */
namespace BraroLio.Core.Discover;

/// <summary>
/// 推广选择策略：按位置、时间窗、本机隐藏名单、引擎范围和官方货源条件筛选，
/// 再按优先级、轮换（最近展示过的靠后）与相关度（关键词、本地素材画像）排序。
/// </summary>
public static partial class PromotionPlanner
{
    /// <summary>
    /// Score bonuses: an engine match adds 10, each matching keyword 15, the profile's best asset
    /// type up to 20 and profile tags up to 15 in total.
    /// </summary>
    private const double EngineMatchBonus = 10;
    private const double KeywordHitBonus = 15;
    private const double MaxBucketBonus = 20;
    private const double MaxTermBonus = 15;

    public static IReadOnlyList<SelectedPromotion> Select(
        PromotionListResponse response,
        DiscoverFeatureConfig config,
        LocalAssetProfile? profile,
        PromotionUserState userState,
        PromotionSelectionContext context,
        DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        if (!config.PromoEnabled || !response.Enabled || context.MaxCount <= 0 || string.IsNullOrWhiteSpace(context.Placement))
        {
            return [];
        }

        // The user-state dictionaries are looked up with this trimmed, lowercased form.
        var placement = context.Placement.Trim().ToLowerInvariant();
        if (userState.DismissedPlacementUntilUtc.TryGetValue(placement, out var placementHiddenUntil) && placementHiddenUntil > at)
        {
            return [];
        }

        // Without a scope from the page, the engine the local library leans to is used.
        var scope = DiscoverEngineScopes.Normalize(context.ContextEngineScope);
        if (scope == DiscoverEngineScopes.All && profile is not null)
        {
            scope = profile.PreferredEngineScope;
        }

        var keywords = (context.ContextKeywords ?? [])
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .ToList();
        userState.LastShownByPlacementUtc.TryGetValue(placement, out var shownInPlacement);

        var ranked = new List<(PromotionItem Item, double Score, string Hint, bool RecentlyShown)>();
        foreach (var item in response.Items)
        {
            if (item.Id <= 0
                || !string.Equals(item.Placement?.Trim(), placement, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(item.Title)
                || !IsSafeExternalHttpUrl(item.TargetUrl)
                || item.StartsAt > at
                || item.EndsAt <= at
                || (userState.DismissedPromotionUntilUtc.TryGetValue(item.Id, out var hiddenUntil) && hiddenUntil > at)
                || (context.OfficialShopOnly && !item.OfficialShop)
                || (context.ExcludeOfficialShop && item.OfficialShop))
            {
                continue;
            }

            var itemScope = DiscoverEngineScopes.Normalize(item.EngineScope);
            // Items for all engines always pass; an engine-specific item passes only when the
            // scope is all or the same engine.
            if (itemScope != DiscoverEngineScopes.All && scope != DiscoverEngineScopes.All && itemScope != scope)
            {
                continue;
            }

            var (score, hint) = Score(item, itemScope, scope, keywords, profile);
            // Rotation only demotes: a recently shown item sorts after unshown items of the same
            // priority but can still be returned.
            var recentlyShown = context.RespectRotation
                && shownInPlacement is not null
                && shownInPlacement.TryGetValue(item.Id, out var lastShown)
                && at - lastShown < PromotionCooldowns.RotationWindow;
            ranked.Add((item, score, hint, recentlyShown));
        }

        // Priority outranks everything, so a high-priority item shown a moment ago still beats any
        // lower-priority one.
        return ranked
            .OrderByDescending(r => r.Item.Priority)
            .ThenBy(r => r.RecentlyShown)
            .ThenByDescending(r => r.Score)
            .ThenBy(r => r.Item.Id)
            .Take(context.MaxCount)
            .Select(r => new SelectedPromotion(r.Item, BadgeFor(r.Item), r.Item.IsAd, r.Score, r.Hint))
            .ToList();
    }

    /// <summary>
    /// Only absolute http(s) addresses with a host and without user info may be opened in the
    /// browser.
    /// </summary>
    public static bool IsSafeExternalHttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Relative addresses, other schemes and addresses carrying user info are rejected.
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    private static (double Score, string Hint) Score(
        PromotionItem item,
        string itemScope,
        string scope,
        IReadOnlyList<string> keywords,
        LocalAssetProfile? profile)
    {
        // A negative weight starts at 0.
        var score = Math.Max(0, item.Weight);
        var hint = string.Empty;
        if (itemScope != DiscoverEngineScopes.All && itemScope == scope)
        {
            score += EngineMatchBonus;
        }

        foreach (var keyword in keywords)
        {
            // A keyword hits when it appears in the title, or when an item keyword contains it or
            // is contained in it, all ignoring case; the first hit becomes the hint.
            var hit = item.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || item.Keywords.Any(k => !string.IsNullOrWhiteSpace(k)
                    && (k.Contains(keyword, StringComparison.OrdinalIgnoreCase) || keyword.Contains(k.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (hit)
            {
                score += KeywordHitBonus;
                if (hint.Length == 0) hint = keyword;
            }
        }

        if (profile is not null && !profile.IsEmpty)
        {
            // Only the heaviest matching asset type counts, capped at 20, and it replaces any
            // keyword hint. Example: Props at 3 and Terrain at 40 add 20 with the hint "Terrain".
            var bestBucket = item.Buckets
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Select(b => (Name: b.Trim(), Weight: profile.BucketWeights.GetValueOrDefault(b.Trim())))
                .Where(b => b.Weight > 0)
                .OrderByDescending(b => b.Weight)
                .FirstOrDefault();
            if (bestBucket.Weight > 0)
            {
                score += Math.Min(MaxBucketBonus, bestBucket.Weight);
                hint = bestBucket.Name;
            }

            // Each item keyword adds at most 5 from the local tag counts, with the sum capped at
            // 15. Example: counts 2, 9 and 1 give 2 + 5 + 1 = 8.
            var termBonus = item.Keywords
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Sum(k => Math.Min(5, profile.RawTermWeights.GetValueOrDefault(k.Trim().ToLowerInvariant())));
            score += Math.Min(MaxTermBonus, termBonus);
        }

        return (score, hint);
    }

    private static string BadgeFor(PromotionItem item)
    {
        // Server text wins; otherwise the ad label, then official shop versus recommended.
        if (!string.IsNullOrWhiteSpace(item.BadgeText)) return item.BadgeText.Trim();
        if (item.IsAd) return "广告";
        return item.OfficialShop ? "官方" : "推荐";
    }
}
