/*
 * Normalizes search text and scores how well a query matches one SearchEntry. Normalize folds
 * full-width ASCII to half-width, collapses whitespace and lowercases, and SearchEntry applies it
 * at construction, so matching can use plain ordinal contains. Score requires every query token to
 * hit and sums the tiers ScoreToken assigns: title, keyword, synonym, detail, then initials. The
 * whole query is also scored as one token, and the larger result wins.
 */
namespace BraroLio.Core.Search;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// 搜索的<b>规范化</b>与<b>匹配打分</b>（纯逻辑，与 Avalonia/宿主无关）。
///
/// <para>所有匹配逻辑只看「标题 + 关键词 + 副标题」文本，不看图标/按钮名 —
/// 图标名是视觉设定，语言词才是触发源。</para>
/// </summary>
public static class SearchText
{
    // ------------------------------------------------------------------
    // 打分常量：分数之间留足空档，保证"精确 > 前缀 > 包含 > 关键词 > 副标题"稳定排序。
    // ------------------------------------------------------------------

    /// <summary>标题完全等于搜索词。</summary>
    public const int TitleExact = 100;
    /// <summary>标题以搜索词开头。</summary>
    public const int TitlePrefix = 85;
    /// <summary>标题包含搜索词。</summary>
    public const int TitleContains = 70;
    /// <summary>搜索句子包含某个较长的标题词（「没声音怎么办」命中【音频设备】）。</summary>
    public const int QueryContainsTitle = 65;
    /// <summary>专属关键词与搜索词完全相等。</summary>
    public const int KeywordExact = 60;
    /// <summary>专属关键词包含搜索词，或搜索词包含关键词（句子式搜索）。</summary>
    public const int KeywordContains = 50;
    /// <summary>命中等义词展开词（等义词<b>不是</b>关键词 — 关键词是"工具作者手写的"，等义词是"搜索者会的说法收集"）。</summary>
    public const int Synonym = 35;
    /// <summary>命中副标题。</summary>
    public const int Detail = 25;
    /// <summary>
    /// 缩写命中 — 整词全为 ASCII 字母/数字，且长度≥2。
    /// 权重放在副标题(25)之下 — 缩写绝不能压过语义命中。
    /// </summary>
    public const int Initials = 15;

    /// <summary>
    /// 规范化：trim + 全角折叠（全角 ASCII → 半角，含全角空格）+ 转小写，三项一气。
    /// 连续空白折叠为单个半角空格；null/空白返回空串。
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        var sb = new StringBuilder(text.Length);
        var lastWasSpace = false;
        // Trim runs first, so leading and trailing whitespace, including the ideographic space,
        // never reaches the output.
        foreach (var raw in text.Trim())
        {
            // 全角 ASCII（！～）与全角空格 → 半角，再算是否空白。
            var c = raw is >= '\uFF01' and <= '\uFF5E' ? (char)(raw - 0xFEE0) :
                    raw == '\u3000' ? ' ' : raw;
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                }
                lastWasSpace = true;
            }
            else
            {
                lastWasSpace = false;
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>拆分为词（等价于 Normalize 后按半角空格切分）；整句查询时每个词都要命中。</summary>
    public static IReadOnlyList<string> Tokenize(string? query)
    {
        var n = Normalize(query);
        return n.Length == 0 ? System.Array.Empty<string>() : n.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// 给单条目打分：每个查询词必须命中（AND），总分为各词分数之和，
    /// 另与「整句作为一个普通词」的单词分取大。
    ///
    /// <para>任一词未命中时只返回整句分（单词查询时为 0）。空查询返回 0。</para>
    /// </summary>
    public static int Score(string? query, SearchEntry entry, SearchSynonyms? synonyms = null)
    {
        var tokens = Tokenize(query);
        if (tokens.Count == 0)
        {
            return 0;
        }
        var whole = Normalize(query);
        // The whole-query score is used only for multi-word queries. It runs without synonyms or
        // sentence containment, and its space keeps it out of initials matching.
        var wholeScore = tokens.Count > 1 ? ScoreToken(whole, entry, null, false) : 0;
        // 整句已是强命中直接定结果 — 不让逐词弱命中把它拉低。
        if (wholeScore >= TitleContains)
        {
            return wholeScore * tokens.Count;
        }
        var combined = 0;
        foreach (var token in tokens)
        {
            var s = ScoreToken(token, entry, synonyms, true);
            if (s == 0)
            {
                // One missed token abandons the per-token path, so a single-word miss scores 0 and
                // a multi-word miss falls back to the whole-query score.
                return wholeScore;
            }
            combined += s;
        }
        // 逐词加和（结合多词证据）与整句取大。
        return Math.Max(combined, wholeScore);
    }

    /// <summary>
    /// 单词打分 — 从标题 → 关键词 → 等义词词簇 → 副标题 → 缩写，逐级降权命中。
    ///
    /// <para>句子式查询为什么需要 <c>queryContains</c>：工具卡片搜索语料只有 2-3 个短词
    /// （"声音"/"输出设备"），天然无法包含整句查询。</para>
    /// </summary>
    private static int ScoreToken(string token, SearchEntry entry,
                                  SearchSynonyms? synonyms, bool queryContains)
    {
        var title = entry.Title;
        // Each check returns on its first hit, so a token gets the single highest tier it reaches
        // and never a sum of tiers.
        if (title == token)
        {
            return TitleExact;
        }
        if (title.StartsWith(token, StringComparison.Ordinal))
        {
            return TitlePrefix;
        }
        if (title.Contains(token, StringComparison.Ordinal))
        {
            return TitleContains;
        }
        // 句子式搜索：查询词包含整个标题时命中。
        // 要求标题词 ≥2 字 — 单字标题（"方"）会把"不方便"这类无关搜句误召回。
        if (queryContains && title.Length >= 2 && token.Contains(title, StringComparison.Ordinal))
        {
            return QueryContainsTitle;
        }
        foreach (var k in entry.Keywords)
        {
            if (k == token)
            {
                return KeywordExact;
            }
        }
        // This second pass runs only after the exact loop, so an exact match on a later keyword
        // beats a containment match on an earlier one.
        foreach (var k in entry.Keywords)
        {
            if (k.Contains(token, StringComparison.Ordinal) ||
                (queryContains && k.Length >= 2 && token.Contains(k, StringComparison.Ordinal)))
            {
                return KeywordContains;
            }
        }
        if (synonyms is not null)
        {
            // Expanded words are searched for in the title and keywords only, never in details.
            foreach (var term in synonyms.Expand(token))
            {
                // 扩展词出现在标题或关键词里即算命中，统一走 Synonym 常量。
                if (title.Contains(term, StringComparison.Ordinal) ||
                    entry.Keywords.Any(k => k == term || k.Contains(term, StringComparison.Ordinal)))
                {
                    return SearchText.Synonym;
                }
            }
        }
        // A detail counts only when it contains the token, never the reverse.
        foreach (var note in entry.Details)
        {
            if (note.Contains(token, StringComparison.Ordinal))
            {
                return Detail;
            }
        }
        // 缩写命中：仅 token 全为 ASCII 字母/数字时生效 —
        // 汉字词守住原有包含语义。
        if (token.Length >= 2 && IsAllAsciiLetters(token) && IsInitialsHit(token, title))
        {
            return Initials;
        }

        return 0;
    }

    // ------------------------------------------------------------------
    // 缩写匹配
    // ------------------------------------------------------------------

    private static bool IsAllAsciiLetters(string s)
    {
        return s.All(c => c < 128 && char.IsLetterOrDigit(c));
    }

    /// <summary>
    /// 缩写命中：token 的首字母出现在 target 的<b>词首</b>（位置 0，或前一字符不是字母/数字），
    /// 其余字母按序出现在其后。
    /// 贪心取第一个词首匹配起点、顺序匹配后续字母够用：误判只会多给候选机会，不会丢真结果。
    /// </summary>
    private static bool IsInitialsHit(string token, string target)
    {
        // Only the first word-start occurrence of the token's first letter is tried as the anchor.
        var anchor = -1;
        for (var i = 0; i < target.Length; i++)
        {
            if (target[i] == token[0] && (i == 0 || !char.IsLetterOrDigit(target[i - 1])))
            {
                anchor = i;
                break;
            }
        }
        if (anchor < 0)
        {
            return false;
        }
        var matched = 1;
        // The remaining letters may fall anywhere after the anchor, not only at word starts, so
        // "cs" hits "cache scan" and also "cases".
        for (var k = anchor + 1; k < target.Length && matched < token.Length; k++)
        {
            if (target[k] == token[matched])
            {
                matched++;
            }
        }
        return matched == token.Length;
    }
}
