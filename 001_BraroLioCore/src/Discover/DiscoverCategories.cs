namespace BraroLio.Core.Discover;

/// <summary>
/// 发现页分类键。空字符串表示「全部」。
/// </summary>
public static class DiscoverCategories
{
    public const string FreePack = "free_pack";
    public const string LimitedFree = "limited_free";
    public const string Tips = "tips";
    public const string ToolsNews = "tools_news";

    public static IReadOnlyList<string> All { get; } = [FreePack, LimitedFree, Tips, ToolsNews];

    /// <summary>
    /// Trims and lower-cases; "-" and " " count as "_". "all" and unknown keys give the empty key.
    /// </summary>
    public static string Normalize(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return string.Empty;
        }

        var key = category.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return All.Contains(key) ? key : string.Empty;
    }

    public static string GetDisplayName(string? category) => Normalize(category) switch
    {
        FreePack => "免费素材",
        LimitedFree => "限时免费",
        Tips => "实用技巧",
        ToolsNews => "工具与动态",
        _ => "发现",
    };
}

/// <summary>
/// 引擎范围：all、unity、ue。
/// </summary>
public static class DiscoverEngineScopes
{
    public const string All = "all";
    public const string Unity = "unity";
    public const string Unreal = "ue";

    /// <summary>
    /// "unreal", "ue4" and "ue5" count as "ue". Blank and unknown scopes give "all".
    /// </summary>
    public static string Normalize(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
        {
            return All;
        }

        return scope.Trim().ToLowerInvariant() switch
        {
            "unity" => Unity,
            "ue" or "ue4" or "ue5" or "unreal" or "unreal engine" => Unreal,
            _ => All,
        };
    }

    public static string GetDisplayName(string? scope) => Normalize(scope) switch
    {
        Unity => "Unity",
        Unreal => "虚幻 UE",
        _ => "全部引擎",
    };
}
