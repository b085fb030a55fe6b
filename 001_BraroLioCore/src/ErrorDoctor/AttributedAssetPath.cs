/*
 * Holds data types for tying asset paths to where they came from: an immutable positional record
 * for one path, and a group that repeats the shared origin fields once over a list of such
 * records.
 */
using System;
using System.Collections.Generic;

namespace BraroLio.Core.ErrorDoctor;

public sealed record AttributedAssetPath(
    string RawPath,
    AssetOriginKind OriginKind,
    string OwnerKey,
    string OwnerName,
    string AssetFolder,
    string PackageTitle,
    string PackagePath,
    string ImportRecordId,
    DateTime? ImportedAt,
    string ListName,
    bool IsBatchImport,
    bool IsExactImportMatch,
    string DiskFilePath);

/// <summary>
/// The group drops RawPath, IsExactImportMatch and DiskFilePath, so those are read from the entries
/// in Files.
/// </summary>
public sealed class AttributedAssetGroup
{
    /// <summary>
    /// The three required members must be set in the initializer; unset strings stay null.
    /// </summary>
    public required AssetOriginKind OriginKind { get; init; }
    public required string OwnerKey { get; init; }
    public required string OwnerName { get; init; }
    public string AssetFolder { get; init; }
    public string PackageTitle { get; init; }
    public string PackagePath { get; init; }
    public string ImportRecordId { get; init; }
    public DateTime? ImportedAt { get; init; }
    public string ListName { get; init; }
    public bool IsBatchImport { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<AttributedAssetPath> Files { get; init; } = Array.Empty<AttributedAssetPath>();
    public IReadOnlyList<string> RuleIds { get; init; } = Array.Empty<string>();
}
