/*
 * Code-behind for a WPF page that sets its injected view model as the data context. When the
 * step-two grid's width changes, it moves the grid's second child between a side column and a row
 * below. A fixed-width files column sits on the left whenever there is room.
 */
using System.Windows;
using System.Windows.Controls;

using BraroLio.App.ViewModels.Pages;

using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class TextureBatchPage : Page, INavigableView<TextureBatchViewModel>
{
    /// <summary>
    /// The switch point is 800 pixels. At 799 the directions card stacks, and at 800 it sits in
    /// column 2.
    /// </summary>
    private const double NarrowStep2Width = 800;

    public TextureBatchPage(TextureBatchViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public TextureBatchViewModel ViewModel { get; }

    private void OnStep2LayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The handler needs a grid with three column definitions and at least two children.
        // Anything else returns early rather than failing on an index.
        if (sender is not Grid layoutGrid
            || layoutGrid.ColumnDefinitions.Count < 3
            || layoutGrid.Children.Count < 2)
        {
            return;
        }

        var filesColumn = layoutGrid.ColumnDefinitions[0];
        var splitterColumn = layoutGrid.ColumnDefinitions[1];
        var directionsColumn = layoutGrid.ColumnDefinitions[2];
        if (layoutGrid.Children[1] is not FrameworkElement directionsCard)
        {
            return;
        }

        // In the narrow layout the files column takes all the space, and the other two columns
        // shrink to zero width. The card moves to row 1, column 0, with 12 pixels above it.
        if (e.NewSize.Width < NarrowStep2Width)
        {
            filesColumn.Width = new GridLength(1, GridUnitType.Star);
            splitterColumn.Width = new GridLength(0);
            directionsColumn.Width = new GridLength(0);
            Grid.SetRow(directionsCard, 1);
            Grid.SetColumn(directionsCard, 0);
            directionsCard.Margin = new Thickness(0, 12, 0, 0);
            return;
        }

        // The wide layout restores a fixed 372-pixel files column, a 14-pixel splitter and a
        // star-sized directions column. The card returns to row 0, column 2 with no margin.
        filesColumn.Width = new GridLength(372);
        splitterColumn.Width = new GridLength(14);
        directionsColumn.Width = new GridLength(1, GridUnitType.Star);
        Grid.SetRow(directionsCard, 0);
        Grid.SetColumn(directionsCard, 2);
        directionsCard.Margin = new Thickness(0);
    }
}
