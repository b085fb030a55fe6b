/*
 * Declares positional records that only carry data and have no behavior: an inspection of a source
 * image, a plan listing target files with a count of conflicts, and one result item per output
 * file.
 */
namespace BraroLio.Core.Imaging;

public sealed record SteamSourceInspection(
    ImageMetadata Metadata,
    bool IsLandscape,
    bool HasUsableTransparency,
    RgbColor SuggestedBackgroundColor,
    IReadOnlyList<string> Notices);

public sealed record SteamPlannedAsset(
    SteamAssetSpec Spec,
    string RelativePath,
    string FullPath,
    ImageFileFormat EffectiveFormat,
    bool UsesVerticalSource,
    bool AlreadyExists);

public sealed record SteamAssetGenerationPlan(
    string TargetRootFolder,
    IReadOnlyList<SteamPlannedAsset> Files,
    int ExistingConflictCount);

/// <summary>
/// Message is the only optional parameter and defaults to null, so it can be left out when building
/// an item.
/// </summary>
public sealed record SteamGeneratedAssetItem(
    SteamAssetSlot Slot,
    string DisplayName,
    string RelativePath,
    string FullPath,
    string SpecDescription,
    long OutputBytes,
    BatchItemStatus Status,
    string? Message = null);
