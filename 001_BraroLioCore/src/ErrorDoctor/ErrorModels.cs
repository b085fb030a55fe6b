/*
 * Holds the immutable result data for a log diagnosis. Each match ties one rule to its score,
 * match kind, matched fragments, sample log lines and hit locations. A diagnosis result gathers
 * the matches, interface hints and extracted paths for one query. IsRecognized is true when either
 * list has entries. UsedFallback is true only for non-empty input with no recognition, so
 * producers must set IsEmpty themselves.
 */
namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// 单行日志证据。AssetPath 用来继续去日志面板定位，但这里不触发日志读取。
/// </summary>
public sealed record ErrorMatchedLogLine(int LineNumber, string LineText, string AssetPath);

/// <summary>单条规则对一次诊断的具体命中证据。</summary>
public sealed class ErrorDoctorMatch
{
    /// <summary>
    /// Because Rule is required, every initializer must set it.
    /// </summary>
    public required ErrorDoctorRule Rule { get; init; }

    /// <summary>内部使用的匹配分，UI 不应把它解释成概率。</summary>
    public int Score { get; init; }

    public ErrorMatchKind MatchKind { get; init; }

    /// <summary>
    /// The list properties default to empty arrays rather than null, so readers can enumerate them
    /// without null checks.
    /// </summary>
    public IReadOnlyList<string> MatchedFragments { get; init; } = Array.Empty<string>();

    /// <summary>保留前几条代表性日志，避免诊断引擎把大日志副本复制成结果对象。</summary>
    public IReadOnlyList<ErrorMatchedLogLine> MatchedLines { get; init; } = Array.Empty<ErrorMatchedLogLine>();

    /// <summary>
    /// HitCount is set apart from MatchedLines and HitLineNumbers, and nothing here keeps the three
    /// consistent.
    /// </summary>
    public int HitCount { get; init; }

    /// <summary>当前命中规则关联的日志行号。</summary>
    public IReadOnlyList<int> HitLineNumbers { get; init; } = Array.Empty<int>();

    /// <summary>命中涉及的全部资产路径。</summary>
    public IReadOnlyList<string> AllAssetPaths { get; init; } = Array.Empty<string>();
}

/// <summary>一次日志诊断的结构化结果；渲染层只读取这里，不再判断规则来源。</summary>
public sealed class ErrorDiagnosisResult
{
    /// <summary>区分“无输入”和“有输入但没命中”。</summary>
    public bool IsEmpty { get; init; }

    /// <summary>本次诊断的输入文本。</summary>
    public string Query { get; init; } = "";

    /// <summary>普通规则命中。</summary>
    public IReadOnlyList<ErrorDoctorMatch> Matches { get; init; } = Array.Empty<ErrorDoctorMatch>();

    /// <summary>接口提示；为空表示当前输入没有该来源命中。</summary>
    public IReadOnlyList<ErrorDoctorApiHint> ApiHints { get; init; } = Array.Empty<ErrorDoctorApiHint>();

    /// <summary>从输入中提取出的路径。</summary>
    public IReadOnlyList<string> ExtractedPaths { get; init; } = Array.Empty<string>();

    /// <summary>有规则命中或接口提示时为 true。</summary>
    public bool IsRecognized => Matches.Count > 0 || ApiHints.Count > 0;

    /// <summary>有输入但没有任何命中，使用兜底诊断。</summary>
    public bool UsedFallback => !IsEmpty && !IsRecognized;

    /// <summary>兜底诊断标题。</summary>
    public string FallbackTitle { get; init; } = "";

    /// <summary>兜底诊断步骤。</summary>
    public IReadOnlyList<string> FallbackSteps { get; init; } = Array.Empty<string>();
}
