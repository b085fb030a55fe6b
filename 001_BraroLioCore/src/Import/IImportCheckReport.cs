/*
 * Read-only view that both engines' check reports expose: the findings, the guide, file counts per
 * status, and the bytes an import would write.
 */
namespace BraroLio.Core.Import;

/// <summary>Unity 和 Unreal 体检报告共有的部分，体检页按这些显示。</summary>
public interface IImportCheckReport
{
    IReadOnlyList<ImportFinding> Findings { get; }

    PackageGuide Guide { get; }

    int ProblemCount { get; }

    int WarningCount { get; }

    int NewFileCount { get; }

    int OverwriteCount { get; }

    int IdenticalCount { get; }

    long BytesToWrite { get; }
}
