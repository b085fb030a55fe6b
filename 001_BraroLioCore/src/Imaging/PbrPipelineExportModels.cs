/*
 * Immutable records for exporting PBR texture maps: caller options, each generated map with its
 * pixel buffer, and a plan of target files grouped under a pipeline and material name.
 */
using System.Collections.Generic;

namespace BraroLio.Core.Imaging;

public sealed record PbrPipelineExportOptions
{
    public PbrTargetPipeline Pipeline { get; init; } = PbrTargetPipeline.UnityStandardMetallic;

    public string OutputDirectory { get; init; } = string.Empty;

    public string MaterialName { get; init; } = "Material";

    public ImageFileFormat TargetFormat { get; init; } = ImageFileFormat.Png;

    /// <summary>
    /// Has no initializer, so it takes the enum's default value, unlike the other settings.
    /// </summary>
    public PbrNormalConvention StandardMapsNormalConvention { get; init; }

    public bool IncludeBaseColor { get; init; } = true;

    public bool IncludeNormal { get; init; } = true;

    public bool IncludePbrMaps { get; init; } = true;

    public bool IncludeHeight { get; init; } = true;

    public bool Height16Bit { get; init; } = true;

    public bool TgaUseRle { get; init; } = true;

    /// <summary>
    /// These two flags default to false, while every Include flag defaults to true.
    /// </summary>
    public bool UnityStandardMirrorRgbMetallic { get; init; }

    public bool OverwriteExistingWithBackup { get; init; }
}

/// <summary>
/// Holds a file suffix rather than a full path, together with the in-memory buffer.
/// </summary>
public sealed record PbrGeneratedOutputItem(
    string MapRoleKey,
    string DisplayName,
    string FileSuffix,
    ImageBuffer Buffer,
    ImageFileFormat TargetFormat,
    bool Preserve16Bit,
    string EngineUsageHint);

/// <summary>
/// Swaps the suffix and buffer for a full FilePath and a WillOverwrite flag.
/// </summary>
public sealed record PbrPipelineOutputItemPlan(
    string MapRoleKey,
    string DisplayName,
    string FilePath,
    ImageFileFormat Format,
    bool Is16Bit,
    bool WillOverwrite,
    string EngineUsageHint);

/// <summary>
/// FilesToOverwrite is kept as its own list alongside the per-item WillOverwrite flags.
/// </summary>
public sealed record PbrPipelineExportPlan(
    PbrTargetPipeline Pipeline,
    string MaterialName,
    string OutputDirectory,
    IReadOnlyList<PbrPipelineOutputItemPlan> Items,
    IReadOnlyList<string> FilesToOverwrite,
    IReadOnlyList<string> EngineImportChecklist);
