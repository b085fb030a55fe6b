/*
 * Gathers a batch run's per-file results with its backup batch and a cancellation flag, and
 * recounts the items by status on every property read.
 */
namespace BraroLio.Core.Imaging;

public sealed record ImageBatchResult(
    IReadOnlyList<ImageBatchItemResult> Items,
    ToolBackupBatch BackupBatch,
    bool WasCancelled)
{
    public int SucceededCount => Items.Count(static d => d.Status == BatchItemStatus.Succeeded);
    public int SkippedCount => Items.Count(static d => d.Status == BatchItemStatus.Skipped);
    public int FailedCount => Items.Count(static d => d.Status == BatchItemStatus.Failed);
    /// <summary>
    /// Byte totals sum only succeeded items, so skipped or failed files add nothing to either
    /// total.
    /// </summary>
    public long TotalInputBytes => Items.Where(static d => d.Status == BatchItemStatus.Succeeded).Sum(static d => d.InputBytes);
    public long TotalOutputBytes => Items.Where(static d => d.Status == BatchItemStatus.Succeeded).Sum(static d => d.OutputBytes);
}
