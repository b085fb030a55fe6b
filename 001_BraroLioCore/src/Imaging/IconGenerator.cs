namespace BraroLio.Core.Imaging;

public sealed record IconPlannedFile(string Platform, string RelativePath, string FullPath, string SpecDescription, bool AlreadyExists);

/// <summary>
/// ExistingConflictCount is passed in, not computed from AlreadyExists.
/// </summary>
public sealed record IconGenerationPlan(string TargetRootFolder, IReadOnlyList<IconPlannedFile> Files, int ExistingConflictCount)
{
    /// <summary>
    /// Platform names match exactly and case-sensitively; other spellings fall in none of the three
    /// counts.
    /// </summary>
    public int WindowsFileCount => Files.Count(static x => x.Platform == "Windows");
    public int AndroidFileCount => Files.Count(static x => x.Platform == "Android");
    public int IosFileCount => Files.Count(static x => x.Platform == "iOS");
}

public sealed record IconGeneratedItem(
    string Platform,
    string RelativePath,
    string FullPath,
    string SpecDescription,
    long OutputBytes,
    BatchItemStatus Status,
    string? Message = null);

public sealed record IconGenerationResult(string TargetRootFolder, IReadOnlyList<IconGeneratedItem> Items, ToolBackupBatch BackupBatch, bool WasCancelled)
{
    public int SucceededCount => Items.Count(static x => x.Status == BatchItemStatus.Succeeded);
    public int SkippedCount => Items.Count(static x => x.Status == BatchItemStatus.Skipped);
    public int FailedCount => Items.Count(static x => x.Status == BatchItemStatus.Failed);
    /// <summary>
    /// Only succeeded items add to the total; bytes on skipped or failed items never count.
    /// </summary>
    public long TotalOutputBytes => Items.Where(static x => x.Status == BatchItemStatus.Succeeded).Sum(static x => x.OutputBytes);
}
