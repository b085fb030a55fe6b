/*
 * Holds one row of analysis history: the source path, operation, status and message, the id of a
 * linked asset card, and a copy of card fields such as kind, confidence, counts, tags, software
 * type, version and summary. Every string except Id starts empty, and the collections start empty
 * rather than null.
 */
using System;
using BraroLio.Core.Services;

namespace BraroLio.Core.Models;

public sealed class AnalysisHistoryRow
{
    /// <summary>
    /// Each new row gets its own GUID as 32 hex digits without hyphens; a deserializer or caller
    /// may overwrite it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourcePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string AssetCardId { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "";
    public double Confidence { get; set; }
    public int FileCount { get; set; }
    public long TotalSize { get; set; }
    public Dictionary<string, int> MainFileTypes { get; set; } = new();
    public List<string> MainDirs { get; set; } = new();
    public List<string> ZhTags { get; set; } = new();
    public List<string> EnTags { get; set; } = new();
    public string SoftwareType { get; set; } = "";
    public string VersionText { get; set; } = "";
    public string AssetType { get; set; } = "";
    public string Summary { get; set; } = "";
    public string CoverImagePath { get; set; } = "";
    /// <summary>
    /// Computed on every read by passing CreatedAt to TimeHelper.FormatBeijingTime with a month-day
    /// and 24-hour-time pattern; nothing is stored.
    /// </summary>
    public string CreatedAtText => TimeHelper.FormatBeijingTime(CreatedAt, "MM-dd HH:mm");
}
