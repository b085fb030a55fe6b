/*
 * Declares the option sets for the imaging tools: batch results, app icon export, image formats
 * and resampling, PBR channel packing, splitting, conversion and preview, Steam store art export,
 * and texture output. Only enums are defined here. Each first member has the value zero, which is
 * what an unset field holds.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using BraroLio.Core.Cleanup;

namespace BraroLio.Core.Imaging;

public enum BatchItemStatus
{
    Succeeded,
    Skipped,
    Failed,
}

public enum IconBackgroundMode
{
    SolidColor,
    ImageFile,
}

/// <summary>
/// Members and order match SteamExistingConflictMode, but the two are distinct types and need an
/// explicit cast to convert. The cast keeps its meaning only while both orders stay aligned.
/// </summary>
public enum IconExistingConflictMode
{
    CreateUniqueSubfolder,
    OverwriteWithBackup,
}

public enum IconPreviewMode
{
    AndroidSafeZone,
    AndroidCircle,
    AndroidRoundedSquare,
    AndroidSquircle,
    AndroidTeardrop,
    IosRounded,
    WindowsDesktop,
}

/// <summary>
/// Unknown is 0, so a default or uninitialized format reads as Unknown rather than as a real
/// format.
/// </summary>
public enum ImageFileFormat
{
    Unknown,
    Png,
    Jpg,
    Tga,
    Bmp,
    Ico,
    Tiff,
    Dds,
}

public enum ImageResampleFilter
{
    NearestNeighbor,
    Bilinear,
    HighQuality,
}

public enum PbrChannelRole
{
    Unknown,
    AmbientOcclusion,
    Roughness,
    /// <summary>
    /// Listed apart from Roughness. By the common convention smoothness = 1 - roughness, so
    /// roughness 0.3 is smoothness 0.7.
    /// </summary>
    Smoothness,
    Metallic,
    DetailMask,
    UnusedOpaque,
}

public enum PbrChannelSourceKind
{
    Red,
    Green,
    Blue,
    Alpha,
    Luminance,
}

public enum PbrConvertPresetKind
{
    UeOrmToUnityHdrpMask,
    UeOrmToUnityStandard,
    UnityHdrpMaskToUeOrm,
    UnityStandardToUeOrm,
    UnityStandardToHdrpMask,
    UnityHdrpMaskToStandard,
    InvertRoughnessSmoothness,
}

/// <summary>
/// OpenGL and DirectX normal maps differ in the sign of the green channel, so converting between
/// them flips that channel.
/// </summary>
public enum PbrNormalConvention
{
    OpenGL,
    DirectX,
}

public enum PbrNormalKernel
{
    Sobel,
    Scharr,
}

public enum PbrMetallicMode
{
    NonMetallic,
    Uniform,
    LuminanceMask,
}

public enum PbrAoHeightMode
{
    Neutral,
    FromHeight,
}

public enum PbrPackPresetKind
{
    UeOrm,
    UnityHdrpMaskMap,
    UnityStandardMetallic,
    Custom,
}

public enum PbrPreviewMapKind
{
    LitSurface,
    BaseColor,
    Height,
    Normal,
    AmbientOcclusion,
    Roughness,
    Smoothness,
    Metallic,
}

public enum PbrPreviewViewMode
{
    OpaqueRgb,
    FullRgba,
    ChannelR,
    ChannelG,
    ChannelB,
    ChannelA,
}

public enum PbrSizeAlignment
{
    MatchLargest,
    MatchSmallest,
    MatchFirst,
}

public enum PbrSplitPresetKind
{
    UeOrm,
    UnityHdrpMaskMap,
    UnityStandardMetallic,
    GenericRgba,
}

public enum PbrTargetPipeline
{
    StandardMaps,
    UnityStandardMetallic,
    UnityHdrpMaskMap,
    UnrealOrm,
}

public enum SteamAssetGroup
{
    Store,
    Library,
    Community,
}

public enum SteamAssetSlot
{
    HeaderCapsule,
    MainCapsule,
    SmallCapsule,
    VerticalCapsule,
    LibraryCapsule,
    LibraryHero,
    LibraryHeader,
    LibraryLogo,
    AppIcon,
    PageBackground,
    BundleHeader,
}

public enum SteamCapsuleOutputFormat
{
    Png,
    Jpg,
}

public enum SteamCropMode
{
    CoverCrop,
    BlurBackdropFit,
}

public enum SteamExistingConflictMode
{
    CreateUniqueSubfolder,
    OverwriteWithBackup,
}

public enum SteamLogoOverlayPosition
{
    BottomSafe,
    Center,
}

public enum TextureAlphaFillColor
{
    Black,
    White,
}

public enum TextureTargetFormat
{
    KeepOriginal,
    Png,
    Jpg,
    Tga,
    Bmp,
}

public enum ToolOutputMode
{
    SaveAsNewFile,
    OverwriteOriginalWithBackup,
}
