/*
 * Declares immutable data for a texture batch job: init-only options with defaults, a source file
 * paired with its image metadata, and a per-file plan that records source and target format, size,
 * byte counts, and flags for the planned changes.
 */
namespace BraroLio.Core.Imaging;

public sealed record TextureBatchOptions
{
    /// <summary>
    /// Nullable, so leaving it unset can be told apart from any numeric edge limit.
    /// </summary>
    public int? MaxEdge { get; init; }
    public bool SnapToPowerOfTwo { get; init; }
    public bool KeepAspectRatio { get; init; } = true;
    public ImageResampleFilter ResampleFilter { get; init; } = ImageResampleFilter.HighQuality;
    public TextureTargetFormat TargetFormat { get; init; }
    public int JpgQuality { get; init; } = 85;
    public bool TgaUseRle { get; init; } = true;
    public bool Preserve16Bit { get; init; } = true;
    public TextureAlphaFillColor AlphaFill { get; init; }
    public bool SkipUnchanged { get; init; } = true;
    public ToolOutputMode OutputMode { get; init; }
    public string? OutputDirectory { get; init; }
    public string FileNameSuffix { get; init; } = "_opt";
    public bool PreserveFolderStructure { get; init; } = true;
}

public sealed record TextureSourceInfo(string FilePath, ImageMetadata Metadata);

/// <summary>
/// Positional record, so callers pass arguments in this order, and inserting a parameter shifts
/// every positional call site.
/// </summary>
public sealed record TextureItemPlan(
    string SourcePath,
    string OutputPath,
    ImageFileFormat SourceFormat,
    ImageFileFormat TargetFormat,
    int SourceWidth,
    int SourceHeight,
    int TargetWidth,
    int TargetHeight,
    long SourceBytes,
    long EstimatedOutputBytes,
    bool WillResize,
    bool WillChangeFormat,
    bool WillLoseAlpha,
    bool WillDowngrade16Bit,
    bool WillSkip,
    string SkipReason);
