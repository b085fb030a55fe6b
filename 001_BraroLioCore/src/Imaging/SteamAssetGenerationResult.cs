namespace BraroLio.Core.Imaging;

public sealed record SteamAssetGenerationResult(
    string TargetRootFolder,
    IReadOnlyList<SteamGeneratedAssetItem> Items,
    ToolBackupBatch BackupBatch,
    bool WasCancelled)
{
    public int SucceededCount => Items.Count(item => item.Status == BatchItemStatus.Succeeded);

    public int SkippedCount => Items.Count(item => item.Status == BatchItemStatus.Skipped);

    public int FailedCount => Items.Count(item => item.Status == BatchItemStatus.Failed);

    public long TotalOutputBytes => Items.Where(item => item.Status == BatchItemStatus.Succeeded).Sum(item => item.OutputBytes);
}
