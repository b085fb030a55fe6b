using System;
using BraroLio.Core.Services;

namespace BraroLio.Core.Models;

public sealed class AnalysisHistoryRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourcePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string AssetCardId { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Short form without the year, for the compact history list.
    /// </summary>
    public string CreatedAtText => TimeHelper.FormatBeijingTime(CreatedAt, "MM-dd HH:mm");
}
