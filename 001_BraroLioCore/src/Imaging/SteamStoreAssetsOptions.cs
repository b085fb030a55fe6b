/*
 * Holds immutable settings for generating Steam store images: which slots to produce, how to crop
 * and darken, an optional logo overlay, the output format, and where and under what prefix files
 * are written. Defaults come from property initializers, so callers override only the values they
 * need through an object initializer or a with expression.
 */
namespace BraroLio.Core.Imaging;

public sealed record SteamStoreAssetsOptions
{
    /// <summary>
    /// Nine slots are selected by default; an init override replaces the whole list rather than
    /// adding to it.
    /// </summary>
    public IReadOnlyList<SteamAssetSlot> SelectedSlots { get; init; } =
    [
        SteamAssetSlot.HeaderCapsule,
        SteamAssetSlot.MainCapsule,
        SteamAssetSlot.SmallCapsule,
        SteamAssetSlot.VerticalCapsule,
        SteamAssetSlot.LibraryCapsule,
        SteamAssetSlot.LibraryHero,
        SteamAssetSlot.LibraryHeader,
        SteamAssetSlot.AppIcon,
        SteamAssetSlot.PageBackground
    ];

    /// <summary>
    /// CropMode, FocusX, FocusY and LogoPosition have no initializer, so each starts at its type's
    /// default value.
    /// </summary>
    public SteamCropMode CropMode { get; init; }
    public double FocusX { get; init; }
    public double FocusY { get; init; }
    public int BackdropDarkenPercent { get; init; } = 32;
    public int PageBackgroundDarkenPercent { get; init; } = 35;
    public string? VerticalSourceImagePath { get; init; }
    public string? LogoImagePath { get; init; }
    public bool OverlayLogoOnCapsules { get; init; }
    public int LogoScalePercent { get; init; } = 52;
    public SteamLogoOverlayPosition LogoPosition { get; init; }
    public RgbColor BackgroundColor { get; init; } = new RgbColor(18, 22, 28);
    public SteamCapsuleOutputFormat CapsuleFormat { get; init; }
    public int JpgQuality { get; init; } = 92;

    public string? OutputDirectory { get; init; }

    public string PackagePrefix { get; init; } = "GameName";

    public SteamExistingConflictMode ConflictMode { get; init; }
}
