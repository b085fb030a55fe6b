/*
 * Unknown is listed first, so it is the default value of a CompatLevel.
 */
namespace BraroLio.Core.Library;

/// <summary>素材放进项目的兼容程度，见 <see cref="AssetCompatibility"/>。</summary>
public enum CompatLevel
{
    Unknown,
    Ok,
    Incompatible,
    PipelineDiffers,
    TestedGood,
    TestedCaution,
    TestedBad
}
