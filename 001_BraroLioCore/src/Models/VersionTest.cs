/*
 * Records one test of an asset card in a given software version: software type and version, a
 * status word, the problem seen, its solution, a log summary and screenshot ids. Like AssetIssue,
 * its [JsonIgnore] display members replace an empty ProblemDescription or Solution with an em dash
 * in muted grey. AssetCard.RecommendedVersion reads these tests by their exact Status text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraroLio.Core.Models;

public sealed class VersionTest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string AssetCardId { get; set; } = "";

    // Unity
    // UnrealEngine
    // ThreeD
    // Texture
    // Plugin
    // Other
    // Unknown
    public string SoftwareType { get; set; } = "Unknown";

    // Unity 6000.3.11f1
    // UE 5.7.1
    public string SoftwareVersion { get; set; } = "";

    // 未测试
    // 正常可用
    // 有问题
    // 常用
    // 不兼容
    public string Status { get; set; } = "未测试";

    /// <summary>
    /// Stored apart from ProblemDescription; the display members below read only the description.
    /// </summary>
    public string ProblemType { get; set; } = "";

    [JsonIgnore]
    public string ProblemDisplayText => string.IsNullOrWhiteSpace(ProblemDescription) ? "—" : ProblemDescription;

    [JsonIgnore]
    public string ProblemTextColor => string.IsNullOrWhiteSpace(ProblemDescription) ? "#A1B5B8" : "#2C3E50";

    public string ProblemDescription { get; set; } = "";

    [JsonIgnore]
    public string SolutionDisplayText => string.IsNullOrWhiteSpace(Solution) ? "—" : Solution;

    [JsonIgnore]
    public string SolutionTextColor => string.IsNullOrWhiteSpace(Solution) ? "#A1B5B8" : "#2C3E50";

    public string Solution { get; set; } = "";

    // 这里保存 AssetImage.Id。
    public List<string> ScreenshotIds { get; set; } = new();

    public string LogSummary { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
