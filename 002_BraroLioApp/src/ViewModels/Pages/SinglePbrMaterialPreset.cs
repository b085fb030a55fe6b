/*
 * Presets for single-image PBR generation; Balanced is the zero default.
 */
namespace BraroLio.App.ViewModels.Pages;

public enum SinglePbrMaterialPreset
{
    Balanced,
    BrickStone,
    WoodFloor,
    FabricDirt,
    MetalRust,
}
