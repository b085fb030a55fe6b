// BraroLio.Core/ErrorDoctor/ErrorDoctorFallbackReport.cs
namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// Pairs a script's relative path with a text hint about its effect.
/// </summary>
public sealed record FallbackEffectScript(
    string RelativePath,
    string EffectHint);

/// <summary>一个 Package 这条兜底能搬走的内容。</summary>
public sealed class PackageFallbackOption
{
    public required string OwnerKey { get; init; }

    public required string OwnerName { get; init; }

    /// <summary>来源类型。</summary>
    public required AssetOriginKind OriginKind { get; init; }

    /// <summary>资产目录（可空）。</summary>
    public string? AssetFolder { get; init; }

    /// <summary>Package 目录（可空）。</summary>
    public string? PackagePath { get; init; }

    /// <summary>资产自己的导入记录 id（可空）。</summary>
    public string? ImportRecordId { get; init; }

    /// <summary>
    /// HasScripts is true only when this list has at least one entry.
    /// </summary>
    public IReadOnlyList<string> ScriptPaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<FallbackEffectScript> EffectScripts { get; init; } = Array.Empty<FallbackEffectScript>();

    /// <summary>
    /// CanMoveWholePackage depends only on this list being non-empty, not on WholePackageBytes or
    /// TotalPackageFileCount.
    /// </summary>
    public IReadOnlyList<string> AllPackageFilePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SupportedUnityVersions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> InstalledMatchingEditors { get; init; } = Array.Empty<string>();
    public string SupportedVersionSummary { get; init; } = "";

    /// <summary>
    /// Category, CategoryLabel and CategoryReason are required, so each option must set all three
    /// when it is created.
    /// </summary>
    public required FallbackPackageCategory Category { get; init; }
    public required string CategoryLabel { get; init; }
    public required string CategoryReason { get; init; }

    /// <summary>文件总大小（字节），方便 UI 显示。</summary>
    public long WholePackageBytes { get; init; }

    /// <summary>总文件数量。</summary>
    public int TotalPackageFileCount { get; init; }

    /// <summary>Package 里有没有脚本。</summary>
    public bool HasScripts => ScriptPaths.Count > 0;

    /// <summary>有文件时才可以整体挪走。</summary>
    public bool CanMoveWholePackage => AllPackageFilePaths.Count > 0;
}

/// <summary>
/// When IsEligible is false, IneligibleReason holds the short explanation. The three path lists
/// default to empty rather than null.
/// </summary>
public sealed class ProjectAllScriptsFallback
{
    /// <summary>是否可以做整个 Project 兜底。</summary>
    public bool IsEligible { get; init; }

    /// <summary>不可以做整项兜底时的简短理由。</summary>
    public string IneligibleReason { get; init; } = "";

    public IReadOnlyList<string> PackageScriptPaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CoveredPackageNames { get; init; } = Array.Empty<string>();

    /// <summary>不属于任何已知 Package 的脚本文件。</summary>
    public IReadOnlyList<string> UnattributedScripts { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Packages defaults to an empty list, while AllProjectScripts is required, so every report carries
/// a project summary.
/// </summary>
public sealed class ErrorDoctorFallbackReport
{
    /// <summary>当前可展示的 Package 兜底选项（可能为空）。</summary>
    public IReadOnlyList<PackageFallbackOption> Packages { get; init; } = Array.Empty<PackageFallbackOption>();

    /// <summary>整个 Project 兜底摘要。</summary>
    public required ProjectAllScriptsFallback AllProjectScripts { get; init; }
}

public sealed class WholePackageMovePlan
{
    public required string OwnerName { get; init; }
    public string? AssetFolder { get; init; }
    public long TotalBytes { get; init; }
    public int FileCount { get; init; }
    public bool UseMoveAside { get; init; }
    public IReadOnlyList<string> RelativeFiles { get; init; } = Array.Empty<string>();
    public string? BlockedReason { get; init; }
    /// <summary>
    /// Applies only with no blocked reason and at least one file. For example, an empty
    /// BlockedReason with 3 files gives true, and null with 0 files gives false; TotalBytes and
    /// FileCount play no part.
    /// </summary>
    public bool CanApply => string.IsNullOrEmpty(BlockedReason) && RelativeFiles.Count > 0;
}

public sealed record WholePackageMoveResult(
    BraroLio.Core.Import.ImportBackupRecord? Record,
    int MovedCount,
    IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Success needs a backup record, at least one moved file and no failures. For example, 5 moved
    /// with 1 failure counts as not succeeded.
    /// </summary>
    public bool Succeeded => Record != null && MovedCount > 0 && Failures.Count == 0;
}
