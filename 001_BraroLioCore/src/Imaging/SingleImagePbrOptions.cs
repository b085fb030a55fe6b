/*
 * Two records carry image-processing settings: one for building a PBR map stack from a single
 * image, and one for a lit preview. A third positional record pairs a target pipeline with display
 * text, a default normal convention and a list of engine import checklist entries. Calling
 * Normalized on the options returns a copy where every float parameter is clamped to a fixed
 * range. Booleans and enums pass through unchanged.
 */
using System;

namespace BraroLio.Core.Imaging;

/// <summary>
/// Options for synthesizing a full PBR stack from one RGB/RGBA image.
/// All numeric parameters are normalized to clamped ranges by <see cref="Normalized"/>.
/// </summary>
public sealed record SingleImagePbrOptions
{
    public float LightFlattenStrength { get; init; } = 0f;

    public bool MakeSeamless { get; init; }

    public float SeamlessBlendWidth { get; init; } = 0.2f;

    /// <summary>
    /// The three height weights are clamped one by one and never rescaled to sum to one. The
    /// defaults 0.45 + 0.35 + 0.20 happen to sum to exactly 1, but other values may not.
    /// </summary>
    public float HeightBaseWeight { get; init; } = 0.45f;

    public float HeightMidDetailWeight { get; init; } = 0.35f;

    public float HeightFineDetailWeight { get; init; } = 0.20f;

    public float HeightContrast { get; init; } = 1.15f;

    public float HeightBias { get; init; } = 0f;

    public bool InvertHeight { get; init; }

    public PbrNormalConvention NormalConvention { get; init; }

    public PbrNormalKernel NormalKernel { get; init; } = PbrNormalKernel.Scharr;

    public float NormalStrength { get; init; } = 2.5f;

    public float NormalSmoothRadius { get; init; } = 0.5f;

    public float AoStrength { get; init; } = 1.0f;

    public float AoRadius { get; init; } = 0.025f;

    public float AoContrast { get; init; } = 1.2f;

    public float RoughnessBase { get; init; } = 0.55f;

    public float RoughnessDetailWeight { get; init; } = 0.65f;

    public float RoughnessContrast { get; init; } = 1.15f;

    public bool InvertRoughness { get; init; }

    public PbrMetallicMode MetallicMode { get; init; }

    public float MetallicUniformValue { get; init; } = 0f;

    public float MetallicThreshold { get; init; } = 0.65f;

    /// <summary>
    /// After normalization the softness is at least 0.02, so it stays positive even when zero or a
    /// negative value is set.
    /// </summary>
    public float MetallicSoftness { get; init; } = 0.12f;

    /// <summary>
    /// Builds a copy with `with`, so the instance it is called on keeps its raw values. For
    /// example, a SeamlessBlendWidth of 0.6 becomes 0.45, a HeightBias of -1 becomes -0.5, and an
    /// AoRadius of 0 becomes 0.005.
    /// </summary>
    public SingleImagePbrOptions Normalized() => this with
    {
        LightFlattenStrength = Math.Clamp(LightFlattenStrength, 0f, 1f),
        SeamlessBlendWidth = Math.Clamp(SeamlessBlendWidth, 0.05f, 0.45f),
        HeightBaseWeight = Math.Clamp(HeightBaseWeight, 0f, 1f),
        HeightMidDetailWeight = Math.Clamp(HeightMidDetailWeight, 0f, 1f),
        HeightFineDetailWeight = Math.Clamp(HeightFineDetailWeight, 0f, 1f),
        HeightContrast = Math.Clamp(HeightContrast, 0.2f, 3f),
        HeightBias = Math.Clamp(HeightBias, -0.5f, 0.5f),
        NormalStrength = Math.Clamp(NormalStrength, 0.1f, 10f),
        NormalSmoothRadius = Math.Clamp(NormalSmoothRadius, 0f, 4f),
        AoStrength = Math.Clamp(AoStrength, 0f, 2f),
        AoRadius = Math.Clamp(AoRadius, 0.005f, 0.08f),
        AoContrast = Math.Clamp(AoContrast, 0.5f, 3f),
        RoughnessBase = Math.Clamp(RoughnessBase, 0f, 1f),
        RoughnessDetailWeight = Math.Clamp(RoughnessDetailWeight, 0f, 1.5f),
        RoughnessContrast = Math.Clamp(RoughnessContrast, 0.2f, 3f),
        MetallicUniformValue = Math.Clamp(MetallicUniformValue, 0f, 1f),
        MetallicThreshold = Math.Clamp(MetallicThreshold, 0f, 1f),
        MetallicSoftness = Math.Clamp(MetallicSoftness, 0.02f, 0.5f),
    };
}

/// <summary>
/// 预览设置.
/// </summary>
public sealed record PbrLitPreviewSettings
{
    public float LightAzimuthDegrees { get; init; } = 90f;

    public float LightElevationDegrees { get; init; } = 48f;

    public float LightIntensity { get; init; } = 1.35f;

    public float AmbientIntensity { get; init; } = 0.28f;

    /// <summary>
    /// Defaults to true, so a settings instance built without setting this flag has it on.
    /// </summary>
    public bool HeightParallaxShadow { get; init; } = true;
}

/// <summary>
/// 引擎目标管线预设.
/// </summary>
public sealed record PbrPipelinePresetInfo(
    PbrTargetPipeline Pipeline,
    string Title,
    string ShortTitle,
    string Description,
    PbrNormalConvention DefaultNormalConvention,
    System.Collections.Generic.IReadOnlyList<string> EngineImportChecklist);
