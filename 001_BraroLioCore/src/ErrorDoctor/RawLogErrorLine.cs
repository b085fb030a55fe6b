namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// An error-looking line in the log that wasn't claimed by any DB pattern.
/// </summary>
public sealed record RawLogErrorLine(
    int LineNumber,
    string Text,
    string? AssetPath,
    AttributedAssetPath Attribution);

/// <summary>
/// Result of checking one project's logs. Collection properties default to empty lists, so a report
/// built with only Project and Status has no candidates, matches or issues.
/// </summary>
public sealed class ProjectLogDiagnosisReport
{
    /// <summary>
    /// Required at construction, so even a report that only carries an ErrorMessage still names its
    /// project.
    /// </summary>
    public required BraroLio.Core.Projects.GameProject Project { get; init; }
    /// <summary>
    /// HasActionableIssues ignores Status and ErrorMessage and counts only Matches, ApiHints and
    /// UnrecognizedErrors, so a failed run with empty lists reports nothing to act on.
    /// </summary>
    public required ProjectLogStatus Status { get; init; }

    /// <summary>
    /// All log candidates discovered in the project's <c>logs/</c> folder.
    /// Empty when nothing was found.
    /// </summary>
    public IReadOnlyList<ProjectLogCandidate> Candidates { get; init; } = [];

    /// <summary>The log file the diagnosis ran against. Null when nothing was diagnosed.</summary>
    public ProjectLogCandidate? ActiveLog { get; init; }

    /// <summary>
    /// Diagnosed known problems, one wrapper per match.
    /// </summary>
    public IReadOnlyList<LogDiagnosedMatch> Matches { get; init; } = [];

    /// <summary>
    /// API hints referenced in the log.
    /// </summary>
    public IReadOnlyList<ErrorDoctorApiHint> ApiHints { get; init; } = [];

    /// <summary>
    /// Asset attributions grouped by package.
    /// </summary>
    public IReadOnlyList<AttributedAssetGroup> AttributedPackages { get; init; } = [];

    /// <summary>
    /// Lines that look like errors but did not match any DB entry.
    /// </summary>
    public IReadOnlyList<RawLogErrorLine> UnrecognizedErrors { get; init; } = [];

    /// <summary>How many lines were examined. May be less than the file's full line count if <see cref="WasTruncated"/>.</summary>
    public int TotalLinesRead { get; init; }

    /// <summary>True if the diagnosis only consumed part of the file.</summary>
    public bool WasTruncated { get; init; }

    /// <summary>File size of the diagnosed log, in bytes.</summary>
    public long FileSizeBytes { get; init; }

    /// <summary>Set when the run hit a problem (read failed, project missing, etc).</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>True when there's anything to act on — any match, API hint or unrecognised error.</summary>
    public bool HasActionableIssues =>
        Matches.Count > 0 || ApiHints.Count > 0 || UnrecognizedErrors.Count > 0;
}
