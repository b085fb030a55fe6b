/*
 * Value-compared record holding seven shader graph settings: five ints, two bools.
 */
namespace BraroLio.Core.Import.Unity;

internal sealed record GraphSettings(
    bool AllowMaterialOverride,
    int SurfaceType,
    int ZWriteControl,
    int ZTestMode,
    int AlphaMode,
    int RenderFace,
    bool AlphaClip);
