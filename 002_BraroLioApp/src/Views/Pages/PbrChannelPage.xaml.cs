/*
 * Hosts the PBR channel page, lays out its step-two Grid by width, and accepts files dropped onto
 * slot elements. Drops are allowed only while the view model's CanEditStep1 is true. Each accepted
 * drop goes to the DropFileCommand of the PbrPackSlotViewModel that is the target element's
 * DataContext, so the page itself never reads the files.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages
{
    public partial class PbrChannelPage : INavigableView<PbrChannelViewModel>
    {
        /// <summary>
        /// Widths below 800 stack the result card under the left column, and 800 or more keep it on
        /// the right.
        /// </summary>
        private const double NarrowStep2Width = 800;

        public PbrChannelPage(PbrChannelViewModel viewModel)
        {
            ViewModel = viewModel;
            // Assigned before InitializeComponent so bindings resolve against the view model as
            // the markup loads.
            DataContext = viewModel;
            InitializeComponent();
        }

        public PbrChannelViewModel ViewModel { get; }

        private void OnStep2LayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not Grid grid || grid.ColumnDefinitions.Count < 3 || grid.Children.Count < 2)
            {
                return;
            }

            var leftColumn = grid.ColumnDefinitions[0];
            var middleColumn = grid.ColumnDefinitions[1];
            var rightColumn = grid.ColumnDefinitions[2];
            // The second child of the Grid is treated as the result card, so child order matters.
            if (grid.Children[1] is not FrameworkElement resultCard)
            {
                return;
            }

            if (e.NewSize.Width < NarrowStep2Width)
            {
                // At 790 wide, for example, the left column fills the Grid, the other columns
                // collapse, and the card drops to row 1, column 0 with a 12 top margin.
                leftColumn.Width = new GridLength(1, GridUnitType.Star);
                middleColumn.Width = new GridLength(0);
                rightColumn.Width = new GridLength(0);
                Grid.SetRow(resultCard, 1);
                Grid.SetColumn(resultCard, 0);
                resultCard.Margin = new Thickness(0, 12, 0, 0);
            }
            else
            {
                // From 800 up: 372 left, a 14 gutter, the rest on the right, and the card returns
                // to row 0, column 2.
                leftColumn.Width = new GridLength(372);
                middleColumn.Width = new GridLength(14);
                rightColumn.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(resultCard, 0);
                Grid.SetColumn(resultCard, 2);
                resultCard.Margin = new Thickness(0);
            }
        }

        private void OnSlotDragOver(object sender, DragEventArgs e)
        {
            // The copy cursor is shown only for file drops while step one is editable, and no
            // effect is shown for anything else.
            if (ViewModel.CanEditStep1 && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            // Marked handled in both branches so the chosen effect is the one shown.
            e.Handled = true;
        }

        private void OnSlotDrop(object sender, DragEventArgs e)
        {
            // Checked again on drop because the drop is a separate event from the last drag-over.
            if (!ViewModel.CanEditStep1 || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            // The drop is ignored and left unhandled unless the target carries a slot view model
            // and the data is a non-empty array of paths.
            if (sender is not FrameworkElement element ||
                element.DataContext is not PbrPackSlotViewModel slot ||
                e.Data.GetData(DataFormats.FileDrop) is not string[] paths ||
                paths.Length == 0)
            {
                return;
            }

            if (slot.DropFileCommand.CanExecute(paths))
            {
                slot.DropFileCommand.Execute(paths);
            }

            // Reached once a slot and paths are found, so the drop counts as handled even when the
            // command refuses the paths.
            e.Handled = true;
        }
    }
}
