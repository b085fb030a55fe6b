/*
 * Hosts the projects page. Its measure constraint is first passed through
 * FillHeightPage.Constrain. The discover card's width is forwarded to the view model, and the
 * selected project's note is flushed when the note loses keyboard focus. A left double-click on a
 * project item opens it through OpenProjectCommand unless the click started inside a button.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;
using WpfFrameworkElement = System.Windows.FrameworkElement;

namespace BraroLio.App.Views.Pages
{
    public partial class ProjectsPage : INavigableView<ProjectsViewModel>
    {
        public ProjectsPage(ProjectsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
        }

        public ProjectsViewModel ViewModel { get; }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            // The constraint is adjusted by FillHeightPage.Constrain before the base measure uses
            // it.
            return base.MeasureOverride(BraroLio.App.Controls.FillHeightPage.Constrain(this, constraint));
        }

        private void OnDiscoverCardSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Each resize hands the card's new width to the view model.
            ViewModel.UpdateDiscoverStripWidth(e.NewSize.Width);
        }

        private async void OnNoteLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only the project selected when focus leaves is flushed, and with no selection
            // nothing happens.
            if (ViewModel.SelectedProject is { } project)
            {
                await project.FlushNoteAsync();
            }
        }

        private void OnProjectItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // Double-clicks that start on a button inside the item are left to that button.
            if (e.OriginalSource is DependencyObject source && IsInsideButton(source))
            {
                return;
            }

            if (sender is not System.Windows.Controls.ListBoxItem item ||
                item.DataContext is not ProjectItemViewModel project)
            {
                return;
            }

            if (!ViewModel.OpenProjectCommand.CanExecute(project))
            {
                return;
            }

            // Handled is set only when the command will run, so refused or unrelated double-clicks
            // keep routing.
            e.Handled = true;
            ViewModel.OpenProjectCommand.Execute(project);
        }

        private static bool IsInsideButton(DependencyObject element)
        {
            var current = element;
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements
                // such as text content climb through the logical parent. The walk returns false
                // once it reaches a root whose parent is null.
                current = current is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return false;
        }
    }
}
