/*
 * Builds the local asset profile that Select uses, from the cards in the local database and the
 * projects in a ProjectStore opened on the same database path. Each engine's weight adds its card
 * count and its project count. Asset types and tags are counted case-insensitively after trimming.
 * Any failure other than cancellation yields null, which callers see as having no profile.
 */
using BraroLio.Core.Data;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Discover;

public static partial class PromotionPlanner
{
    /// <summary>
    /// 本机素材画像：素材与项目数量、两种引擎的分量、按素材类型与标签计数。读不到时返回 null。
    /// 只在本机计算，不上传。
    /// </summary>
    public static async Task<LocalAssetProfile?> LoadLocalProfileAsync(LocalDatabase database, CancellationToken cancellationToken = default)
    {
        try
        {
            // Cancellation is only checked between the two loads; LoadCardsAsync is not given the
            // token.
            var cards = await database.LoadCardsAsync(false);
            cancellationToken.ThrowIfCancellationRequested();
            var projects = await new ProjectStore(database.DatabasePath).GetAllAsync(cancellationToken);

            // Cards and projects spell engines differently, and both are matched exactly and
            // case-sensitively.
            var unity = cards.Count(c => c.SoftwareType == "Unity") + projects.Count(p => p.Engine == "unity");
            var unreal = cards.Count(c => c.SoftwareType == "UnrealEngine") + projects.Count(p => p.Engine == "unreal");
            var buckets = cards
                .Where(c => !string.IsNullOrWhiteSpace(c.AssetType))
                .GroupBy(c => c.AssetType.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // English and Chinese tags are counted together after lowercasing, so "Tree" and
            // "tree" add up.
            var terms = cards
                .SelectMany(c => c.EnTags.Concat(c.ZhTags))
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .GroupBy(t => t.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            return new LocalAssetProfile
            {
                TotalAssets = cards.Count,
                TotalProjects = projects.Count,
                UnityWeight = unity,
                UnrealWeight = unreal,
                BucketWeights = buckets,
                RawTermWeights = terms,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}
