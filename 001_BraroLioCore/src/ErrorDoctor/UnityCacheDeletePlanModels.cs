/*
 * Plans the deletion of a cache target, optionally with a companion path, records its size and
 * file count, and reports the result of the deletion.
 */
namespace BraroLio.Core.ErrorDoctor;

public sealed class UnityCacheDeletePlan
{
    public required UnityCacheFixTarget Target { get; init; }
    public required string RelativePath { get; init; }
    public required string FullPath { get; init; }

    public string? CompanionRelativePath { get; init; }
    public string? CompanionFullPath { get; init; }

    public long SizeBytes { get; init; }
    public int FileCount { get; init; }
    public bool DoesNotExist { get; init; }
    public string? BlockedReason { get; init; }
    /// <summary>
    /// A target that does not exist, or any non-empty blocked reason, prevents applying.
    /// </summary>
    public bool CanApply => !DoesNotExist && string.IsNullOrEmpty(BlockedReason);
}

public sealed record UnityCacheDeleteResult(
    bool Succeeded,
    bool Skipped,
    long FreedBytes,
    string Message);
