/*
 * Project tools; the two material-repair names share one value, 0.
 */
namespace BraroLio.App.ViewModels.Pages
{
    public enum ProjectTool
    {
        RepairMaterials,
        MaterialRepair = RepairMaterials,
        /// <summary>
        /// Follows the alias with value 0, so SwitchPipeline gets 1.
        /// </summary>
        SwitchPipeline
    }
}
