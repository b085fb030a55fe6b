/*
 * Plain data types for the semantic feature library, read with System.Text.Json. The library holds
 * three lists: feature groups, which are weighted term lists; composite rules, which combine
 * required and optional conditions on group scores, flags or directory patterns; and directory
 * patterns, which are counted by indicator hits. The two match classes carry a rule or pattern
 * together with its hit counts and scores. All are only data; SemanticAnalysisEnhancer does the
 * parsing and matching.
 */
using System.Text.Json.Serialization;

namespace BraroLio.Core.Analysis;

/// <summary>
/// 语义特征库：特征组（词表）、组合推理规则与目录结构模式，供 <see cref="SemanticAnalysisEnhancer"/> 使用。
/// </summary>
public sealed class FeatureLibrary
{
    /// <summary>
    /// Lists default to empty, so a JSON document that omits one leaves an empty list instead of
    /// null.
    /// </summary>
    public List<FeatureGroup> FeatureGroups { get; init; } = [];
    public List<CompositeRule> CompositeRules { get; init; } = [];
    public List<DirectoryPattern> DirectoryPatterns { get; init; } = [];
}

/// <summary>
/// One feature group. Terms are written "term" or "term:weight".
/// </summary>
public sealed class FeatureGroup
{
    public string Id { get; init; } = "";
    public string Cat { get; init; } = "";
    public string Zh { get; init; } = "";
    public string En { get; init; } = "";
    /// <summary>
    /// Raw entries such as "term" or "term:weight", kept as written; the parsed form lives in
    /// ParsedTerms.
    /// </summary>
    public List<string> Terms { get; init; } = [];

    /// <summary>Filled by the enhancer from <see cref="Terms"/>.</summary>
    [JsonIgnore]
    public Dictionary<string, double> ParsedTerms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A condition of a composite rule: "featureMin" (Group, Min), "flag" (Flag) or "dirPattern" (Pattern).
/// </summary>
public sealed class RuleCondition
{
    public string Type { get; init; } = "";
    public string? Group { get; init; }
    public double Min { get; init; }
    public string? Flag { get; init; }
    public string? Pattern { get; init; }
}

public sealed class CompositeRule
{
    public string Id { get; init; } = "";
    public List<RuleCondition> Required { get; init; } = [];
    public List<RuleCondition> Optional { get; init; } = [];
    public int MinOpt { get; init; }
    public List<string> ZhTags { get; init; } = [];
    public List<string> EnTags { get; init; } = [];
    public string? AssetType { get; init; }
    public double Boost { get; init; }
}

public sealed class CompositeRuleMatch
{
    /// <summary>
    /// required forces every creation to set Rule, so a match always carries the rule it came from.
    /// </summary>
    public required CompositeRule Rule { get; init; }
    public int OptionalHits { get; init; }
    public double TotalScore { get; init; }
}

public sealed class DirectoryPattern
{
    public string Id { get; init; } = "";
    public List<string> Indicators { get; init; } = [];
    public int MinIndicators { get; init; }
    public List<string> SubIndicators { get; init; } = [];
    public int MinSubIndicators { get; init; }
    public List<string> ZhTags { get; init; } = [];
    public List<string> EnTags { get; init; } = [];
    public string? AssetType { get; init; }
}

public sealed class DirectoryPatternMatch
{
    public required DirectoryPattern Pattern { get; init; }
    public int IndicatorHits { get; init; }
    public int SubIndicatorHits { get; init; }
}
