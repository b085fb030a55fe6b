/*
 * Code-behind for a WPF tools page. It binds the view model and switches two tool grids between
 * two and four columns by width. Two cards open a project picker. The tool a card stands for is
 * remembered until the user picks a project, and the pick is then passed to the view model.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

using BraroLio.App.ViewModels.Pages;
using BraroLio.Core.Projects;

using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.Views.Pages;

public partial class ToolboxPage : System.Windows.Controls.Page, INavigableView<ToolboxViewModel>
{
    /// <summary>
    /// Widths under 900 give two columns and anything wider gives four. For example, 899 yields 2
    /// and 900 yields 4.
    /// </summary>
    private const double NarrowWidth = 900;

    /// <summary>
    /// Set by the last card click and read when a project is picked, so it must be assigned before
    /// the picker opens.
    /// </summary>
    private ProjectTool _pickingFor;

    public ToolboxPage(ToolboxViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public ToolboxViewModel ViewModel { get; }

    private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var columns = e.NewSize.Width < NarrowWidth ? 2 : 4;
        ProjectTools.Columns = columns;
        AssetTools.Columns = columns;
    }

    private void OnRepairClick(object sender, RoutedEventArgs e)
    {
        // The task is discarded because the click handler returns void. The picker opens only
        // after the project list has loaded.
        _ = OpenPickerAsync(RepairCard, ProjectTool.RepairMaterials, "选一个项目，进去先检查哪些材质粉了。");
    }

    private void OnSwitchClick(object sender, RoutedEventArgs e)
    {
        _ = OpenPickerAsync(SwitchCard, ProjectTool.SwitchPipeline, "选一个项目，先看切过去会怎样。");
    }

    private async System.Threading.Tasks.Task OpenPickerAsync(FrameworkElement card, ProjectTool tool, string hint)
    {
        // Stored before the await, so a second click during loading replaces the tool the pick
        // will apply to.
        _pickingFor = tool;
        var projects = await ViewModel.GetProjectChoicesAsync();
        ViewModel.PickerHint = hint;
        // The hint shows only when at least one project was returned.
        ViewModel.ShowPickerHint = projects.Count > 0;
        ProjectPicker.Open(card, projects, null, false);
    }

    private void OnProjectPicked(object sender, GameProject project)
    {
        // The picked project is paired with whichever tool was recorded by the most recent
        // OpenPickerAsync call.
        ViewModel.OpenTool(_pickingFor, project);
    }

    private void OnPickerGoToProjects(object sender, System.EventArgs e)
    {
        ViewModel.GoToProjects();
    }
}
