/*
 * Scores how strongly a package's title, directory paths and file paths match each feature group
 * in a FeatureLibrary, then writes the resulting tags, asset type and confidence onto an
 * AssetCard. The constructor first fills every group's ParsedTerms, because AccumulateFeatures
 * reads only ParsedTerms. Enhance drops noise paths and builds a separate term-score table for
 * each source. It then merges the tables with per-source caps, checks composite rules and
 * directory patterns against the merged scores, and hands everything to PopulateCard. Constructing
 * an instance rewrites ParsedTerms on the library's own group objects, and EnableDebugOutput is
 * static, so it is shared by every instance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BraroLio.Core.Models;

namespace BraroLio.Core.Analysis;

public sealed class SemanticAnalysisEnhancer
{
    private readonly FeatureLibrary _library;

    /// <summary>
    /// Static, so switching it on makes every instance print its scores and matches to the console.
    /// </summary>
    public static bool EnableDebugOutput { get; set; } = false;

    /// <summary>
    /// Puts a space between a lowercase letter and the uppercase letter after it, so "StoneWall"
    /// becomes "Stone Wall". A run of capitals such as "HDRSky" is split only at "R" followed by
    /// "S"... no: only where a lowercase letter meets an uppercase one, which gives "HDRSky"
    /// unchanged.
    /// </summary>
    private static readonly Regex CamelSplitter = new(@"([a-z])([A-Z])", RegexOptions.Compiled);
    /// <summary>
    /// Turns any run of characters other than ASCII letters, digits and CJK unified ideographs into
    /// a single space, so underscores, dots, hyphens and slashes all become word breaks.
    /// </summary>
    private static readonly Regex NonAlphaNum = new(@"[^A-Za-z0-9\u4e00-\u9fff]+", RegexOptions.Compiled);

    public SemanticAnalysisEnhancer(FeatureLibrary library)
    {
        _library = library;

        // 首次加载时进行一次性解析缓存
        ParseLibraryTerms();
    }

    public void Enhance(AssetCard card, List<PackageFileEntry> files, List<string> dirs)
    {
        // Files marked as directories are excluded, so directory names are scored only through the
        // dirs list with its depth weights.
        List<string> allDirSegments = dirs.Where(d => !IsNoiseSegment(d)).ToList();
        List<PackageFileEntry> usefulFiles = files.Where(f => !f.IsDirectory && !IsNoiseSegment(f.RelativePath)).ToList();

        var dirMapTerms = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // The sources are kept in separate tables so that MergeFeatures can cap each one on its
        // own before summing them.
        var dirTerms = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var fileTerms = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // 1. 结构深度自适应加权：
        // 根包名分数覆盖最强：10.0 倍统治力。
        AccumulateFeatures(dirMapTerms, card.Title, 10.0);

        // 最多取 500 个目录：深度 <= 1 为 5.0 倍，深度 2 为 3.0 倍
        // 更深的目录为 1.5 倍
        List<string> uniqueUsefulSegments = allDirSegments.Take(500).ToList();
        foreach (string segment in uniqueUsefulSegments)
        {
            // Depth is the number of separators in the path. "Env/Rocks" has depth 1 and gets 5.0,
            // "A/B/C" has depth 2 and gets 3.0, and "A/B/C/D" gets 1.5. Take(500) keeps input
            // order and does not remove duplicates, so a repeated path scores again.
            int depth = segment.Count(c => c == '/' || c == '\\');
            double multiplier = depth <= 1 ? 5.0 : (depth <= 2 ? 3.0 : 1.5);
            AccumulateFeatures(dirTerms, segment, multiplier);
        }

        // 文件名基础权重 1.0
        foreach (PackageFileEntry file in usefulFiles.Take(3000))
        {
            AccumulateFeatures(fileTerms, file.RelativePath, 1.0);
        }

        // 整合组合得分（应用刚性截断：防止单个来源的分数全局压制其他专属特征）
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Worked example for one group: 200 from the title stays 200, 150 from directories is cut
        // to 120, and 95 from files is cut to 80, giving a merged score of 400.
        MergeFeatures(scores, dirMapTerms, double.PositiveInfinity); // 主包名不截断上限
        MergeFeatures(scores, dirTerms, 120.0);           // 题材词提及不超过 120 分
        MergeFeatures(scores, fileTerms, 80.0);           // 零碎文件名提及不超过 80 分

        // 特征组合推理
        List<CompositeRuleMatch> topCompositeMatches = MatchCompositeRules(scores, card, usefulDirs: allDirSegments);
        // This is computed separately from any dirPattern conditions inside the rules, and it
        // feeds PopulateCard's tags.
        List<DirectoryPatternMatch> dirMatches = MatchDirectoryPatterns(allDirSegments);

        PopulateCard(card, scores, topCompositeMatches, dirMatches);

        // 调试信息输出（仅在开启时生效，输出到控制台）
        if (EnableDebugOutput)
        {
            Console.WriteLine("--- [语义特征分数调试] ---");
            foreach (var kv in scores.OrderByDescending(x => x.Value).Where(x => x.Value > 0))
            {
                Console.WriteLine($"  特征 [{kv.Key}]: {kv.Value:F1} 分");
            }
            Console.WriteLine("--- [组合推理规则匹配] ---");
            foreach (var m in topCompositeMatches)
            {
                Console.WriteLine($"  规则 [{m.Rule.Id}] 命中: 总分 {m.TotalScore:F1}, 可选命中 {m.OptionalHits}/{m.Rule.Optional.Count}");
            }
            Console.WriteLine("--- [目录结构模式匹配] ---");
            foreach (var dm in dirMatches)
            {
                Console.WriteLine($"  目录模式 [{dm.Pattern.Id}]: 指标 {dm.IndicatorHits}/{dm.Pattern.MinIndicators}, 子项 {dm.SubIndicatorHits}/{dm.Pattern.MinSubIndicators}");
            }
        }
    }

    /// <summary>
    /// Terms are trimmed and lowercased. "Stone:2.5" becomes "stone" with weight 2.5, and "Moss"
    /// becomes "moss" with weight 1.0. If a term appears twice, the later weight replaces the
    /// earlier one.
    /// </summary>
    private void ParseLibraryTerms()
    {
        foreach (FeatureGroup group in _library.FeatureGroups)
        {
            group.ParsedTerms = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in group.Terms)
            {
                // The split is limited to two parts, so in "a:b:c" the weight text is "b:c", which
                // fails to parse and falls back to 1.0.
                var parts = raw.Split(':', 2);
                string term = parts[0].Trim().ToLowerInvariant();
                // The weight follows the first colon and is parsed with the invariant culture. It is
                // 1.0 when missing or unparsable.
                double weight = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double w) ? w : 1.0;
                group.ParsedTerms[term] = weight;
            }
        }
    }

    /// <summary>
    /// For each group, this adds term weight times multiplier for every exact segment hit, 0.8 of
    /// that for plural stems, and 1.2 of that for hyphen or underscore phrase terms. It adds to the
    /// group's existing entry only when the total for this text is positive.
    /// </summary>
    private void AccumulateFeatures(Dictionary<string, double> scores, string? text, double multiplier)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        var segments = GetSegments(text);
        // 规范化文本：去掉所有分隔符和标点，包裹空格边界
        string normalizedText = " " + NonAlphaNum.Replace(CamelSplitter.Replace(text, "$1 $2"), " ").Trim().ToLowerInvariant() + " ";

        foreach (FeatureGroup group in _library.FeatureGroups)
        {
            double groupHit = 0;

            // 1. 精确和 Stem 匹配
            foreach (string seg in segments)
            {
                if (group.ParsedTerms.TryGetValue(seg, out double termWeight))
                {
                    groupHit += termWeight * multiplier;
                }

                // Stem 匹配: 单复数/后缀归一化（如 car=>cars, stone=>stones）
                if (seg.Length > 3 && seg.EndsWith("s"))
                {
                    if (group.ParsedTerms.TryGetValue(seg.Substring(0, seg.Length - 1), out double stemWeight))
                    {
                        groupHit += stemWeight * multiplier * 0.8;
                    }
                }
                // "bodies" passes both checks: it looks up "bodie" through the rule above and
                // "body" here, and each hit adds separately.
                if (seg.Length > 4 && seg.EndsWith("ies"))
                {
                    if (group.ParsedTerms.TryGetValue(seg.Substring(0, seg.Length - 3) + "y", out double stemWeight2))
                    {
                        groupHit += stemWeight2 * multiplier * 0.8;
                    }
                }
            }

            // 2. 连字符/下划线短语子串加权匹配
            foreach (var kv in group.ParsedTerms)
            {
                string material = kv.Key;
                double weight = kv.Value;
                // Each phrase term counts at most once per text, however many times it occurs in
                // the text.
                if (material.Contains('-') && normalizedText.Contains(material.Replace("-", " ")))
                {
                    groupHit += weight * multiplier * 1.2;
                }
                if (material.Contains('_') && normalizedText.Contains(material.Replace("_", " ")))
                {
                    groupHit += weight * multiplier * 1.2;
                }
            }

            if (groupHit > 0)
            {
                scores[group.Id] = scores.TryGetValue(group.Id, out double prev) ? prev + groupHit : groupHit;
            }
        }
    }

    /// <summary>
    /// Each source value is capped before adding, so one source can add at most maxCap to a group
    /// however large its own total is.
    /// </summary>
    private static void MergeFeatures(Dictionary<string, double> target, IReadOnlyDictionary<string, double> source, double maxCap)
    {
        foreach (var kv in source)
        {
            string key = kv.Key;
            double cappedScore = Math.Min(kv.Value, maxCap);
            target[key] = target.TryGetValue(key, out double prev) ? prev + cappedScore : cappedScore;
        }
    }

    /// <summary>
    /// A rule matches when every Required condition holds and at least MinOpt Optional conditions
    /// hold. An empty Required list always passes. Its score is the sum of the Required condition
    /// scores plus the scores of the Optional conditions that hit. Matches are returned highest
    /// first.
    /// </summary>
    private List<CompositeRuleMatch> MatchCompositeRules(
        Dictionary<string, double> scores,
        AssetCard card,
        List<string> usefulDirs)
    {
        var matches = new List<CompositeRuleMatch>();
        // The cache lives for one call, so each directory-pattern id is computed at most once even
        // though Optional conditions are evaluated twice.
        var dirPatternCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // 提取当前最高主特征分数作为动态基准，用于判定 context 隔离
        double maxScore = scores.Count > 0 ? scores.Values.Max() : 0;

        foreach (CompositeRule rule in _library.CompositeRules)
        {
            bool requiredMet = rule.Required.All(r => EvaluateCondition(r, scores, card, usefulDirs, dirPatternCache, maxScore));
            if (!requiredMet) continue;

            int optHits = rule.Optional.Count(o => EvaluateCondition(o, scores, card, usefulDirs, dirPatternCache, maxScore));
            if (optHits < rule.MinOpt) continue;

            double ruleScore = rule.Required.Sum(r => GetConditionScore(r, scores)) +
                               rule.Optional.Where(o => EvaluateCondition(o, scores, card, usefulDirs, dirPatternCache, maxScore))
                                           .Sum(o => GetConditionScore(o, scores));

            matches.Add(new CompositeRuleMatch
            {
                Rule = rule,
                OptionalHits = optHits,
                TotalScore = ruleScore
            });
        }

        return matches.OrderByDescending(x => x.TotalScore).ToList();
    }

    /// <summary>
    /// For featureMin the score must reach condition.Min, 5% of the highest merged score and 25.
    /// With a maximum of 400 the noise floor is 20, so the bar is the larger of Min and 25. Unknown
    /// types are false.
    /// </summary>
    private bool EvaluateCondition(
        RuleCondition condition,
        Dictionary<string, double> scores,
        AssetCard card,
        List<string> usefulDirs,
        Dictionary<string, bool> dirPatternCache,
        double dynamicMaxScore)
    {
        // 刚性隔离动态阈值
        // 过滤弱度关联噪音（小于最高分 5%）
        // 同时设置基础绝对要求底线（最低 25 分）
        switch (condition.Type)
        {
            case "featureMin":
                if (condition.Group != null && scores.TryGetValue(condition.Group, out double val) && val >= condition.Min)
                {
                    bool isNoise = val < dynamicMaxScore * 0.05;
                    bool insufficientContext = val < 25.0; 
                    return !isNoise && !insufficientContext;
                }
                return false;
            case "flag":
                return EvaluateFlag(condition.Flag!, card);
            case "dirPattern":
                return condition.Pattern != null && RegexMatchAny(condition.Pattern, usefulDirs, dirPatternCache);
            default:
                return false;
        }
    }

    private double GetConditionScore(RuleCondition condition, Dictionary<string, double> scores)
    {
        // This returns the raw merged score whether or not the Min threshold was met. A flag is
        // worth a fixed 5, and dirPattern adds 0, so it only counts as a hit.
        if (condition.Type == "featureMin" && condition.Group != null)
        {
            return scores.TryGetValue(condition.Group, out double val) ? val : 0;
        }
        return condition.Type == "flag" ? 5.0 : 0.0;
    }

    /// <summary>
    /// Names are compared case-sensitively, and unknown names are false.
    /// </summary>
    private static bool EvaluateFlag(string flag, AssetCard c) => flag switch
    {
        "HasScene" => c.HasScene,
        "HasModel" => c.HasModel,
        "HasTexture" => c.HasTexture,
        "HasMaterial" => c.HasMaterial,
        "HasScriptOrBlueprint" => c.HasScriptOrBlueprint,
        "HasPlugin" => c.HasPlugin,
        "HasAnimation" => c.HasAnimation,
        "HasVfx" => c.HasVfx,
        "HasUi" => c.HasUi,
        "HasReadme" => c.HasReadme,
        _ => false
    };

    /// <summary>
    /// Runs the full directory-pattern match over all directories and reports whether a pattern
    /// with this id, compared ignoring case, is among the matches.
    /// </summary>
    private bool RegexMatchAny(string patternId, List<string> usefulDirs, Dictionary<string, bool> cache)
    {
        if (cache.TryGetValue(patternId, out bool cached)) return cached;

        bool matched = MatchDirectoryPatterns(usefulDirs)
            .Any(m => m.Pattern.Id.Equals(patternId, StringComparison.OrdinalIgnoreCase));

        cache[patternId] = matched;
        return matched;
    }

    private List<DirectoryPatternMatch> MatchDirectoryPatterns(List<string> dirs)
    {
        List<DirectoryPatternMatch> result = new();
        // Example: "Assets\Characters/Anim" contributes {Assets, Characters, Anim}. Indicators
        // match only whole segment names, ignoring case.
        var allSegments = dirs.SelectMany(d => d.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
                              .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (DirectoryPattern pattern in _library.DirectoryPatterns)
        {
            int indHits = pattern.Indicators.Count(i => allSegments.Contains(i));
            if (indHits < pattern.MinIndicators) continue;

            int subHits = pattern.SubIndicators.Count(s => allSegments.Contains(s));
            if (subHits < pattern.MinSubIndicators) continue;

            result.Add(new DirectoryPatternMatch
            {
                Pattern = pattern,
                IndicatorHits = indHits,
                SubIndicatorHits = subHits
            });
        }

        return result;
    }

    private void PopulateCard(
        AssetCard c,
        Dictionary<string, double> scores,
        List<CompositeRuleMatch> compositeMatches,
        List<DirectoryPatternMatch> dirMatches)
    {
        // ── 题材/风格特征标签回填门限 ──
        // 取分数 >= 15 的前 5 个特征
        List<KeyValuePair<string, double>> topFeatures = scores.OrderByDescending(kv => kv.Value).Where(kv => kv.Value >= 15.0).Take(5).ToList();
        double topScore = topFeatures.Count > 0 ? topFeatures[0].Value : 0;

        foreach (var kv in topFeatures)
        {
            // 查找所属类目
            FeatureGroup? g = _library.FeatureGroups.FirstOrDefault(x => x.Id.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
            if (g == null) continue;

            // 1. 比例过滤：小于最优特征 5% 视为弱关联噪音
            if (kv.Value < topScore * 0.05) continue;

            // 2. 绝对物理成团底线：单类总分须 >= 20（避免边缘噪音）
            if (kv.Value < 20.0) continue;

            // 3. 分类型动态门限
            // 题材/风格类允许较低分数（15）
            // 其他类目要求较高分数（25）
            double catThreshold = (g.Cat == "题材" || g.Cat == "风格") ? 15.0 : 25.0;
            if (kv.Value >= catThreshold)
            {
                // A tag group is looked up by id, and a score with no matching group adds nothing.
                AddDistinct(c.ZhTags, g.Zh);
                AddDistinct(c.EnTags, g.En);
            }
        }

        // 填充 Top 复合推理规则
        foreach (CompositeRuleMatch match in compositeMatches.Take(3))
        {
            foreach (string zh in match.Rule.ZhTags) AddDistinct(c.ZhTags, zh);
            foreach (string en in match.Rule.EnTags) AddDistinct(c.EnTags, en);

            // The top three rules all add tags. A type is taken only when the current type is
            // still one of the generic ones, so once a rule sets a specific type, later rules
            // cannot replace it.
            if (match.Rule.AssetType != null && match.TotalScore >= 20.0 && CanOverrideType(c.AssetType, match.Rule.AssetType))
            {
                c.AssetType = match.Rule.AssetType;
            }

            // 平滑累加置信度
            c.Confidence = Math.Min(0.95, c.Confidence + (match.Rule.Boost * 0.005));
        }

        // 填充目录结构特征标签
        foreach (DirectoryPatternMatch dm in dirMatches)
        {
            foreach (string zh in dm.Pattern.ZhTags) AddDistinct(c.ZhTags, zh);
            foreach (string en in dm.Pattern.EnTags) AddDistinct(c.EnTags, en);

            // Pattern types are used only when no composite rule matched at all.
            if (dm.Pattern.AssetType != null && compositeMatches.Count == 0 && CanOverrideType(c.AssetType, dm.Pattern.AssetType))
            {
                c.AssetType = dm.Pattern.AssetType;
            }
        }

        // 强制最高优先级：动作约束
        if (scores.TryGetValue("mocap-animation", out double act) && act >= 25.0 && c.AssetType != "动作库" && CanOverrideType(c.AssetType, "动作库"))
        {
            double envScore = scores.TryGetValue("natural-environment", out double e) ? e : 0;
            envScore += scores.TryGetValue("urban", out double u) ? u : 0;
            envScore += scores.TryGetValue("interior", out double i) ? i : 0;

            // Example: mocap 90 against environment scores of 30 + 10 + 0 = 40 gives 90 > 80, so
            // the card becomes a motion library and HasAnimation is set.
            if (act > envScore * 2.0)
            {
                c.AssetType = "动作库";
                c.HasAnimation = true;
            }
        }
    }

    /// <summary>
    /// The result depends only on whether the current type is one of the four generic labels,
    /// compared ignoring case.
    /// </summary>
    private static bool CanOverrideType(string current, string suggested)
    {
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "不确定", "UE Content 包", "Unity 资源包", "模型资源" }.Contains(current);
    }

    /// <summary>
    /// Example: "StoneWall_02.fbx" becomes "Stone Wall_02.fbx", then "Stone Wall 02 fbx". After
    /// dropping the all-digit "02" this gives ["stone", "wall", "fbx"]. A CJK run stays one
    /// segment.
    /// </summary>
    private static List<string> GetSegments(string text)
    {
        string camel = CamelSplitter.Replace(text, "$1 $2");
        camel = NonAlphaNum.Replace(camel, " ");
        return camel.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(s => !Regex.IsMatch(s, @"^\d+$")) // 过滤纯数字
                    .Select(s => s.ToLowerInvariant())
                    .ToList();
    }

    private static bool IsNoiseSegment(string normalized) => AssetAnalyzer.IsNoisePath(normalized);

    /// <summary>
    /// Blank tags are skipped, and duplicates are found ignoring case, so the first spelling added
    /// is kept.
    /// </summary>
    private static void AddDistinct(List<string> tags, string? tag)
    {
        if (!string.IsNullOrWhiteSpace(tag) && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            tags.Add(tag);
        }
    }
}
