/*
 * Records one problem found with an asset card: title, type, severity, affected software version,
 * description, error text, log summary and solution, with a resolved flag and a list of image ids.
 * Its [JsonIgnore] display members show an em dash in the muted grey #A1B5B8 when Description or
 * Solution is empty or whitespace, and the text in the dark #2C3E50 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BraroLio.Core.Models;

public sealed class AssetIssue
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string AssetCardId { get; set; } = "";

    public string Title { get; set; } = "";

    public string IssueType { get; set; } = "";

    public string Severity { get; set; } = "";

    public string SoftwareVersion { get; set; } = "";

    [JsonIgnore]
    public string DescriptionDisplayText => string.IsNullOrWhiteSpace(Description) ? "—" : Description;

    [JsonIgnore]
    public string DescriptionTextColor => string.IsNullOrWhiteSpace(Description) ? "#A1B5B8" : "#2C3E50";

    public string Description { get; set; } = "";

    public string ErrorText { get; set; } = "";

    public string LogSummary { get; set; } = "";

    [JsonIgnore]
    public string SolutionDisplayText => string.IsNullOrWhiteSpace(Solution) ? "—" : Solution;

    [JsonIgnore]
    public string SolutionTextColor => string.IsNullOrWhiteSpace(Solution) ? "#A1B5B8" : "#2C3E50";

    public string Solution { get; set; } = "";

    /// <summary>
    /// AssetCard.HasIssueText counts an issue as open while this is false.
    /// </summary>
    public bool IsResolved { get; set; }

    public List<string> ImageIds { get; set; } = new();

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
