namespace BraroLio.Core.ErrorDoctor;

/// <summary>Candidate log file in a project's <c>logs/</c> folder — one entry per file.</summary>
/// <remarks>
/// <see cref="IsManualPick"/> takes part in record equality, so a manually picked candidate
/// is not equal to an otherwise identical candidate that was not picked manually.
/// </remarks>
public sealed record ProjectLogCandidate(
    string FilePath,
    string FileName,
    string KindLabel,
    DateTime LastWriteTime,
    long FileSizeBytes,
    ProjectLogOwnership Ownership,
    string? DetectedProjectPath,
    bool IsCrashLog,
    bool IsManualPick = false);
