namespace BraroLio.Core.Import;

public sealed record ImportFinding(
    string Key, FindingLevel Level, string Title, string? Why = null,
    IReadOnlyList<string>? Steps = null, string? Alternative = null, string? RuleId = null,
    IReadOnlyList<string>? Files = null, int FileCount = 0)
{
    /// <summary>
    /// The Unity checker's named form: RuleId is the finding's key, Detail its why, Code its rule
    /// id, AffectedPaths and AffectedCount its files.
    /// </summary>
    public ImportFinding(FindingLevel Level, string RuleId, string Title, string? Detail = null,
        IReadOnlyList<string>? Steps = null, string? Alternative = null, string? Code = null,
        IReadOnlyList<string>? AffectedPaths = null, int AffectedCount = 0)
        : this(RuleId, Level, Title, Detail, Steps, Alternative, Code, AffectedPaths, AffectedCount)
    {
    }

    public IReadOnlyList<string> StepList { get => Steps ?? []; }
    public IReadOnlyList<string> FileList { get => Files ?? []; }
    /// <summary>
    /// Files may list fewer names than FileCount, so the larger wins: FileCount 40 with 5 listed
    /// gives 40.
    /// </summary>
    public int TotalFiles { get => Math.Max(FileCount, FileList.Count); }
}

public sealed record ImportCheckProgress(string Stage, double? Fraction = null);

public sealed record ImportWrite(string Path, string? Guid, long Size);

public sealed record ImportOverlap(int First, int Second, int Count, IReadOnlyList<string> Samples);
