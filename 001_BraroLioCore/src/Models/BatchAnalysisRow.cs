/*
 * Tracks one source in a batch analysis run, from the queued default state through to an analysed
 * card and its save.
 */
namespace BraroLio.Core.Models;

public sealed class BatchAnalysisRow
{
    public string SourcePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Title { get; set; } = "等待分析";
    public string SoftwareType { get; set; } = "";
    public string AssetType { get; set; } = "";
    public int FileCount { get; set; }
    /// <summary>
    /// Blank rather than 0 until a file count is set.
    /// </summary>
    public string FileCountText => FileCount > 0 ? FileCount.ToString("N0") : "";
    public string Status { get; set; } = "排队";
    public bool IsExactDuplicate { get; set; }
    public string DuplicateHint { get; set; } = "";
    public AssetCard? Card { get; set; }
    public bool IsSaved { get; set; }
    /// <summary>
    /// Saving needs an analysed card with no AnalysisError, a row not marked as an exact duplicate,
    /// and no earlier save.
    /// </summary>
    public bool CanSave => Card != null && string.IsNullOrEmpty(Card.AnalysisError) && !IsExactDuplicate && !IsSaved;
}
