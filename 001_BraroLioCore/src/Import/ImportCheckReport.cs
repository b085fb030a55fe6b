/*
 * Holds a finished check's package scan, project profile, findings and guide, and recomputes
 * summary counts on every read: problem and warning tallies and a verdict from the findings, file
 * tallies and bytes to write from the package's file statuses.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// A completed check: package + project + the findings + the guide. Immutable.
/// </summary>
public sealed class ImportCheckReport : IImportCheckReport
{
    public required UnityPackageScan Package { get; init; }
    public required UnityProjectProfile Project { get; init; }
    public required IReadOnlyList<ImportFinding> Findings { get; init; }
    public required PackageGuide Guide { get; init; }

    public int ProblemCount => Findings.Count(d => d.Level == FindingLevel.Problem);
    public int WarningCount => Findings.Count(d => d.Level == FindingLevel.Warning);
    /// <summary>
    /// With no findings this is Ok; otherwise the highest level by enum value wins, and any level
    /// other than Warning or Problem maps to Ok.
    /// </summary>
    public FindingLevel Verdict => Findings.Count == 0 ? FindingLevel.Ok : Findings.Max(d => d.Level) switch
    {
        FindingLevel.Warning => FindingLevel.Warning,
        FindingLevel.Problem => FindingLevel.Problem,
        _ => FindingLevel.Ok,
    };

    public int NewFileCount => Package.Files.Count(d => d.Status == PackageEntryStatus.New);
    public int OverwriteCount => Package.Files.Count(d => d.OverwritesProjectFile);
    public int IdenticalCount => Package.Files.Count(d => d.Status is PackageEntryStatus.Identical or PackageEntryStatus.MovedIdentical);
    public int DuplicateCount => Package.Files.Count(d => d.Status == PackageEntryStatus.PathTaken);
    /// <summary>
    /// Counts every file except Identical and MovedIdentical ones, so PathTaken and overwriting
    /// files add their Size.
    /// </summary>
    public long BytesToWrite => Package.Files.Where(d => d.Status is not (PackageEntryStatus.Identical or PackageEntryStatus.MovedIdentical)).Sum(d => d.Size);
}
