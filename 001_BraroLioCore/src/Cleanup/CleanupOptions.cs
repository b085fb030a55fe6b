namespace BraroLio.Core.Cleanup;

public enum RecycleStatus
{
    Recycled,
    Aborted,
    Failed,
}

/// <summary>
/// CheckCanRecycle returns a nullable string; Recycle returns a RecycleResult.
/// </summary>
public interface IRecycleBin
{
    RecycleResult Recycle(string path);

    string? CheckCanRecycle(string path, long sizeBytes);
}

/// <summary>
/// Safe comes first and is therefore default(CacheRisk).
/// </summary>
public enum CacheRisk
{
    Safe,
    Caution,
}

/// <summary>
/// Values follow declaration order, so default(CleanupOutcome) is Cleaned.
/// </summary>
public enum CleanupOutcome
{
    Cleaned,
    PartlyCleaned,
    Skipped,
    Failed,
    Canceled,
    /// <summary>Nothing was there to clean: the folders are gone or empty.</summary>
    Nothing,
}
