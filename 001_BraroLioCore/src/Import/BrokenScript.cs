/*
 * Immutable record holding a script's location, render pipeline and optional naming details;
 * equality compares all values, and DependsOn and TypeName default to null.
 */
namespace BraroLio.Core.Import;

public sealed record BrokenScript(
    string Path,
    string AssetFolder,
    RenderPipelineKind Pipeline,
    string? Namespace,
    string? DependsOn    = null,
    string? TypeName = null
);
