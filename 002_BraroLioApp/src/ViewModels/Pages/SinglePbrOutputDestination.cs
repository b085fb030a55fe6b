/*
 * Where single-image PBR output goes: source, project or custom folder.
 */
namespace BraroLio.App.ViewModels.Pages;

public enum SinglePbrOutputDestination
{
    SourceFolder,
    ProjectFolder,
    CustomFolder,
}
