/*
 * Immutable description of a library package; LocalPath stays null unless one is supplied.
 */
namespace BraroLio.Core.ErrorDoctor;

public sealed record PackageLibraryMetadata(
    string Title,
    string AssetType,
    string SoftwareType,
    string SoftwareVersion,
    string StoreCategory,
    IReadOnlyList<string> MainDirs,
    IReadOnlyList<string> RecommendedTestVersions,
    string? LocalPath = null);
