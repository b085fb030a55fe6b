/*
 * Holds clusters of interchangeable search words, and for a query token returns the other words of
 * every cluster the token equals or contains. Clusters come from FromGroups, which normalizes them
 * with SearchText.Normalize, or from FromJson, which parses a groups array and passes it to
 * FromGroups. SearchText's scorer calls Expand for each token and looks for the returned words in
 * an entry's title and keywords.
 */
namespace BraroLio.Core.Search;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// 等义词表 — 把"搜索者实际会用的词"映射到"页面/工具名称里的词"。
///
/// <para><b>为什么需要它</b>：【全局搜索索引】收录的是应用页面（<see cref="SearchEntry"/>），页面名称短，
/// 而用户的查询是意图词。例如「C盘满」根本不是任何页面的名称或关键词，最准的答案却在【缓存扫描】
/// 页面（里面提示 DerivedDataCache 体积、带清理按钮）。这里维护一张手写同义词表把意图词桥接过去。</para>
///
/// <para><b>两种读写形式共用一份数据</b>：
/// ① 应用内置 <b>Default</b>（中文版）—— 随应用发布，无需任何文件；
/// ② JSON 形式（<see cref="FromJson"/>）—— 格式 <c>{"groups": [[...], ...]}</c>，
/// 格式非法时返回 null，由调用方回落内置词表。</para>
///
/// <para><b>纯逻辑</b>：构造与 <see cref="Expand"/> 不触达宿主，便于 from-json 测试。
/// <see cref="Empty"/> 供测试断开等义词维度（隔离单元测试）。</para>
/// </summary>
public sealed class SearchSynonyms
{
    /// <summary>每组是一簇"同一意思的词"（已规范化，小写、单空格折叠、长度≥1）。</summary>
    private readonly List<string[]> _groups;

    /// <summary>
    /// Every stored cluster comes through FromGroups or Empty, so it is already normalized, has no
    /// duplicates and holds at least two members.
    /// </summary>
    private SearchSynonyms(List<string[]> groups) => _groups = groups;

    /// <summary>从词组构造（逐组规范化、去重、去掉成员少于 2 个的组）。</summary>
    public static SearchSynonyms FromGroups(IEnumerable<IEnumerable<string>> groups) =>
        new(groups
            .Select(g => g.Select(SearchText.Normalize).Where(t => t.Length > 0)
                          .Distinct().ToArray())
            .Where(g => g.Length >= 2)
            .ToList());

    /// <summary>解析 synonyms.json；格式非法返回 null（调用方回落内置词表）。</summary>
    public static SearchSynonyms? FromJson(string json)
    {
        // Only JsonException is caught. Malformed text or an unexpected root shape yields null,
        // while a well-formed document with no usable groups yields an instance with no clusters.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("groups", out var gs) || gs.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var groups = new List<List<string>>();
            foreach (var g in gs.EnumerateArray())
            {
                // Non-array entries are skipped and non-string elements inside a group are
                // dropped. For example, {"groups":[["a","b"],5,["c",1]]} keeps only the first
                // group, because ["c"] falls under the two-member minimum in FromGroups.
                if (g.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                groups.Add(g.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString() ?? "")
                            .ToList());
            }
            return FromGroups(groups);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>空同义词库（测试隔离用；生产用内置或文件版）。</summary>
    public static SearchSynonyms Empty { get; } = new(new List<string[]>());

    /// <summary>
    /// 扩展一个查询词：返回该词所在各簇的其他成员。未命中返回空（查询原样进行）。
    /// 双向：查意图词给命中词，查命中词也给同义问法（支持双向搜索）。
    /// 规则：只有<b>当前查询词本身是簇中成员</b>才触发扩展（或查询词包含某个长度≥2 的成员）。
    /// </summary>
    public IReadOnlyList<string> Expand(string normalizedToken)
    {
        // An empty token expands to nothing; normalized clusters never hold an empty member
        // either.
        if (normalizedToken.Length == 0)
        {
            return System.Array.Empty<string>();
        }

        var expanded = new List<string>();
        foreach (var cluster in _groups)
        {
            // 当前词是簇成员（精确匹配，或查询词包含长度≥2 的成员——如"c盘红了"含"c盘红"）
            if (cluster.Any(t => t == normalizedToken || (t.Length >= 2 && normalizedToken.Contains(t, System.StringComparison.Ordinal))))
            {
                // Only a member equal to the token is left out. In the containment case the
                // contained member itself, such as "c盘红", is returned with the rest of its
                // cluster.
                expanded.AddRange(cluster.Where(t => t != normalizedToken));
            }
        }
        // One token can hit several clusters that share words, so duplicates are removed before
        // returning.
        return expanded.Distinct().ToList();
    }

    /// <summary>
    /// 内置基线词表（中文版，纯追加安全 — 只会给更多命中候选机会，不会误杀结果）。
    ///
    /// <para><b>收词原则</b>：一组是「搜索者会用的说法」与「页面标题/关键词里的词」的同义表达。
    /// 选词标准：① 搜索者真的会这么提问；② 本应用里确实有对应页面能解决。</para>
    /// </summary>
    public static SearchSynonyms Default { get; } = FromGroups(new[]
    {
        new[] { "缓存", "cache", "清理", "太大", "很大", "变大", "占空间", "占地方",
                "空间不够", "空间不足", "硬盘满", "磁盘满", "c盘满", "c盘红",
                "释放空间", "腾空间", "瘦身",
                "library", "ddc", "deriveddatacache", "intermediate", "vaultcache" },
        new[] { "报错", "错误", "error", "异常", "崩溃", "闪退", "红字", "编译失败",
                "打包失败", "粉色", "变粉", "粉红", "紫色", "材质丢失", "shader", "着色器" },
        new[] { "主题", "深色", "浅色", "暗色", "亮色", "夜间", "黑色", "白色", "皮肤", "外观",
                "dark", "light", "theme" },
        new[] { "素材", "资源", "资源包", "素材包", "asset", "assets", "unitypackage",
                "模型", "插件", "我的素材", "素材库" },
        new[] { "免费", "cc0", "白嫖", "不要钱", "免费素材", "可商用" },
        new[] { "项目", "工程", "project", "启动台" },
        new[] { "找项目", "添加项目", "导入项目", "unity hub", "unityhub", "epic",
                "最近项目", "自动发现" },
        new[] { "回收站", "还原", "恢复", "误删", "删错", "找回", "撤销" },
        new[] { "设置", "选项", "偏好", "配置", "setting", "settings", "版本号", "关于" },
        new[] { "工具", "工具箱", "小工具", "tool", "tools", "贴图", "纹理", "texture",
                "法线", "法线反了", "图标", "字体", "字符集", "tmp" },
        new[] { "贴图压缩", "改尺寸", "缩小贴图", "2的幂", "pot", "改格式", "转jpg", "转png", "转tga" },
        new[] { "资讯", "新闻", "速递", "发现", "公告", "活动" },
        new[] { "首页", "主页", "home" },
    });
}
