/*
 * Charset preview tabs: all characters, or only the project's extras.
 */
namespace BraroLio.App.ViewModels.Pages;

public enum TmpCharsetPreviewTab
{
    AllCharacters,
    ProjectExtraOnly,
}
