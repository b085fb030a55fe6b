namespace BraroLio.Core.Search;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 全局搜索索引 — 一条可被搜到的记录（一张工具卡片、一个页面的入口）。
///
/// <para>主程序把自己的「一张卡片/一个入口」映射成 <see cref="SearchEntry"/> 列表，就能复用
/// 同一套匹配算法，而不需要按页面各写一套匹配逻辑。</para>
///
/// <para>所有文本在构造时规范化（小写、全半角折叠），匹配时直接 contains，不再重复规范化。</para>
/// </summary>
public sealed class SearchEntry
{
    /// <summary>记录标题（卡片标题 / 页面名称），已规范化。</summary>
    public string Title { get; }

    /// <summary>
    /// 专属关键词 — 标题里没有、但搜索者会用来找到这条记录的同义词或别名。
    /// </summary>
    public IReadOnlyList<string> Keywords { get; }

    /// <summary>正文摘要 — 资讯类记录的标题/摘要，可被用户搜词命中。</summary>
    public IReadOnlyList<string> Details { get; }

    /// <param name="title">记录标题。</param>
    /// <param name="keywords">专属关键词（空值跳过）。</param>
    /// <param name="details">正文摘要（空值跳过）— 资讯类记录独有。</param>
    public SearchEntry(string title, IEnumerable<string>? keywords = null,
                       IEnumerable<string>? details = null)
    {
        // A null or blank title becomes "", which then matches no non-empty token through
        // equality, prefix or containment.
        Title = SearchText.Normalize(title);
        // Blank keywords are dropped so an empty string can never count as a keyword hit.
        Keywords = (keywords ?? System.Array.Empty<string>())
            .Select(SearchText.Normalize)
            .Where(t => t.Length > 0)
            .Distinct()
            .ToArray();
        // Details are not de-duplicated. Scoring returns on the first containing detail, so
        // duplicates cost only extra scans.
        Details = (details ?? System.Array.Empty<string>())
            .Select(SearchText.Normalize)
            .Where(t => t.Length > 0)
            .ToArray();
    }
}
