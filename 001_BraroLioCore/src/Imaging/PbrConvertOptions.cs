/*
 * Immutable records describe a PBR texture conversion: the options chosen, a per-file plan with
 * source and output paths and format flags, and a batch plan that adds summary counts and the
 * files to be overwritten.
 */
using System.Collections.Generic;

namespace BraroLio.Core.Imaging;

public sealed record PbrConvertOptions
{
    public PbrConvertPresetKind Preset { get; init; }
    public bool UnityStandardMirrorRgbMetallic { get; init; } = false;
    public TextureTargetFormat TargetFormat { get; init; } = TextureTargetFormat.Png;
    public bool TgaUseRle { get; init; } = true;
    public bool Preserve16Bit { get; init; } = true;
    public ToolOutputMode OutputMode { get; init; }
    public string? OutputDirectory { get; init; }
    /// <summary>
    /// Defaults to "_hdrp"; being init-only, callers override it with a with-expression or
    /// initializer.
    /// </summary>
    public string FileNameSuffix { get; init; } = "_hdrp";
    public bool PreserveFolderStructure { get; init; } = true;
}

public sealed record PbrConvertItemPlan(
    string SourcePath,
    string OutputPath,
    ImageFileFormat SourceFormat,
    ImageFileFormat TargetFormat,
    bool Is16BitSource,
    bool WillDowngrade16Bit,
    bool MissingExpectedAlpha,
    bool TargetDropsAlpha);

/// <summary>
/// The counts are stored beside Items rather than derived from them, so whoever builds the plan
/// must keep them consistent.
/// </summary>
public sealed record PbrConvertPlan(
    IReadOnlyList<PbrConvertItemPlan> Items,
    int TotalCount,
    int SixteenBitPreservedCount,
    int Downgrade16BitCount,
    int MissingAlphaCount,
    int TargetDropsAlphaCount,
    IReadOnlyList<string> FilesToOverwrite);
