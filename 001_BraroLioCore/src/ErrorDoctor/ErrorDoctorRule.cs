/*
 * Data shapes for the log-repair catalog: rules with match lists, an optional version range and an
 * optional action, plus API rename hints. EvaluateReport reads each rule's Id to count resolved
 * and new rules.
 */
using System.Text.Json.Serialization;

namespace BraroLio.Core.ErrorDoctor;

/// <summary>统一日志修复档案：把环境里真实遇到的日志片段整理成的结构化修复规则。</summary>
public sealed class ErrorDoctorRule
{
    public string Id { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public List<string> Aliases { get; set; } = [];
    public ErrorMatchSpec Match { get; set; } = new();
    public string? Cause { get; set; } = "";
    public List<string> Steps { get; set; } = [];
    /// <summary>
    /// Rules that do not set a priority get the middle value of 50.
    /// </summary>
    public int Priority { get; set; } = 50;
    public ErrorVersionRange? Versions { get; set; }
    public string? Action { get; set; }
    public string? ActionLabel { get; set; }
    public string? ActionParam { get; set; }
    /// <summary>
    /// A null list is left out of the JSON entirely instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Sources { get; set; }
}

public sealed class ErrorMatchSpec
{
    public List<string> Any { get; set; } = [];
    public List<string> All { get; set; } = [];
    public List<string> Regex { get; set; } = [];
}

public sealed class ErrorVersionRange
{
    public string? From { get; set; }
    public string? To { get; set; }
}

public sealed class ErrorDoctorApiHint
{
    public string OldApi { get; set; } = "";
    public string NewApi { get; set; } = "";
    public string SinceVersion { get; set; } = "";
    public string? Note { get; set; }
    public List<string> MatchTokens { get; set; } = [];
}
