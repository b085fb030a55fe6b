/*
 * Wizard steps numbered 1 to 3, so default value 0 names none.
 */
namespace BraroLio.App.ViewModels.Toolbox;

/// <summary>三步向导的当前步。</summary>
public enum ToolWizardStep
{
    SelectSource = 1,
    ConfigureAndPreview = 2,
    SaveAndResult = 3,
}
