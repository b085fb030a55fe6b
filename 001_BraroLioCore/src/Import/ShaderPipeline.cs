namespace BraroLio.Core.Import;

/// <summary>
/// The pipelines a shader runs under, as a flag set: a shader written for both URP and HDRP is
/// <c>Urp | Hdrp</c>. <see cref="Neutral"/> marks a shader that runs under every pipeline.
/// </summary>
[Flags]
public enum ShaderPipeline
{
    None = 0,
    BuiltIn = 1,
    Urp = 2,
    Hdrp = 4,
    Neutral = 8,
}

/// <summary>Why a material renders pink.</summary>
public enum PinkReason
{
    /// <summary>The shader cannot be found, or the material names none.</summary>
    ShaderMissing,

    /// <summary>The asset's own shader has no version for the project's pipeline.</summary>
    ShaderWrongPipeline,

    /// <summary>A standard shader of another pipeline (Standard under URP, URP Lit under Built-in).</summary>
    PipelineMismatch,

    /// <summary>A Shader Graph that has a Built-in target, in a project without the Shader Graph package.</summary>
    NeedsShaderGraph,
}

/// <summary>Whether a shader takes part in lighting.</summary>
public enum GuessedLighting
{
    Lit,
    Unlit,
}

/// <summary>How a shader's surface blends with what is behind it.</summary>
public enum GuessedSurface
{
    Opaque,
    Cutout,
    Fade,
    Additive,
}
