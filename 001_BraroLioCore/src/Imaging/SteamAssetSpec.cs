/*
 * Describes one Steam store image slot as an immutable record: its pixel size, group, format and
 * overlay constraints, and the help text shown for it, plus a formatted size string.
 */
namespace BraroLio.Core.Imaging;

public sealed record SteamAssetSpec(
    SteamAssetSlot Slot,
    string DisplayName,
    string ShortLabel,
    string FolderName,
    string FileStem,
    int Width,
    int Height,
    bool IsMaxBounds,
    SteamAssetGroup Group,
    bool DefaultSelected,
    ImageFileFormat? ForcedFormat,
    bool NeedsOpaque,
    bool AllowsLogoOverlay,
    bool PrefersVerticalSource,
    string SteamworksSection,
    string UsageSummary,
    string AuditTip)
{
    /// <summary>
    /// When IsMaxBounds is set the size is an upper limit rather than an exact size, so Width 600
    /// and Height 900 render as "≤ 600×900" instead of "600×900".
    /// </summary>
    public string DimensionsText => IsMaxBounds ? $"≤ {Width}×{Height}" : $"{Width}×{Height}";
}
