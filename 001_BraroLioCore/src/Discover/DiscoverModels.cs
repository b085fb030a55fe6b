using BraroLio.Core.Services;

namespace BraroLio.Core.Discover;

/// <summary>
/// 发现页请求。
/// </summary>
public sealed record DiscoverQuery(
    string? Category = null,
    string? EngineScope = null,
    bool PinnedOnly = false,
    string? Search = null,
    int Page = 1,
    int PageSize = 20)
{
    /// <summary>
    /// 规范化发现页请求的分页和筛选条件。
    /// </summary>
    public DiscoverQuery Normalize()
        => new(
            DiscoverCategories.Normalize(Category),
            DiscoverEngineScopes.Normalize(EngineScope),
            PinnedOnly,
            string.IsNullOrWhiteSpace(Search) ? string.Empty : Search.Trim(),
            Math.Max(1, Page),
            Math.Clamp(PageSize, 1, 50));
}

/// <summary>
/// 免解压包入口页请求。
/// </summary>
public sealed record FreePackQuery(
    string? Category = null,
    string? EngineScope = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 20)
{
    /// <summary>
    /// 规范化免解压包入口页请求的分页和筛选条件。
    /// </summary>
    public FreePackQuery Normalize()
        => new(
            string.IsNullOrWhiteSpace(Category) ? string.Empty : Category.Trim(),
            DiscoverEngineScopes.Normalize(EngineScope),
            string.IsNullOrWhiteSpace(Search) ? string.Empty : Search.Trim(),
            Math.Max(1, Page),
            Math.Clamp(PageSize, 1, 50));
}

/// <summary>
/// 发现页请求结果和缓存状态。
/// </summary>
public sealed record DiscoverFetchResult<T>(
    T Data,
    bool IsSuccess,
    bool IsFromCache,
    bool IsOfflineFallback,
    DateTimeOffset? CachedAtUtc,
    string? ErrorMessage = null)
{
    /// <summary>
    /// 已处理的缓存时间文本。
    /// </summary>
    public string CachedAtText => CachedAtUtc.HasValue
        ? TimeHelper.FormatBeijingTime(CachedAtUtc.Value.UtcDateTime, "yyyy-MM-dd HH:mm")
        : string.Empty;
}
