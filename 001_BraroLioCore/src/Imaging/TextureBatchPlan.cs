// Core/Imaging/TextureBatchPlan.cs
namespace BraroLio.Core.Imaging;

/// <summary>
/// A snapshot object generated in the Plan stage.
/// It contains the plans for all individual files as well as an overall summary for the UI.
/// </summary>
/// <param name="Items">A list of planning results for each individual file.</param>
/// <param name="TotalCount">Total number of candidate files.</param>
/// <param name="ProcessCount">Number of files to be processed.</param>
/// <param name="SkipCount">Number of files to be skipped.</param>
/// <param name="ResizeCount">Number of files that will undergo a resize operation.</param>
/// <param name="FormatChangeCount">Number of files that will undergo a format change.</param>
/// <param name="AlphaLossCount">Number of files at risk of alpha loss when converting to a non-Alpha format.</param>
/// <param name="TotalInputBytes">Total number of input bytes.</param>
/// <param name="TotalEstimatedOutputBytes">Total estimated number of output bytes.</param>
/// <param name="FilesToOverwrite">List of files to be overwritten due to the Overwrite policy (for UI warnings).</param>
public sealed record TextureBatchPlan(
    IReadOnlyList<TextureItemPlan> Items,
    int TotalCount,
    int ProcessCount,
    int SkipCount,
    int ResizeCount,
    int FormatChangeCount,
    int AlphaLossCount,
    long TotalInputBytes,
    long TotalEstimatedOutputBytes,
    IReadOnlyList<string> FilesToOverwrite)
{
    /// <summary>Byte savings (Input - Output)</summary>
    public long EstimatedSavedBytes => this.TotalInputBytes - this.TotalEstimatedOutputBytes;
}
