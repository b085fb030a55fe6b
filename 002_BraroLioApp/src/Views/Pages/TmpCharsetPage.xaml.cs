/*
 * Code-behind for a WPF page that binds its view model and reflows the step-two grid by width. In
 * the wide layout the backups card keeps a fixed width on the right. In the narrow layout that
 * card drops under the files area.
 */
using System.Windows;
using System.Windows.Controls;

using BraroLio.App.ViewModels.Pages;

using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class TmpCharsetPage : Page, INavigableView<TmpCharsetViewModel>
{
    /// <summary>
    /// The layout stacks below 860 pixels. For example, 859 puts the backups card in row 1, while
    /// 860 keeps it in column 2.
    /// </summary>
    private const double NarrowStep2Width = 860;

    public TmpCharsetPage(TmpCharsetViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public TmpCharsetViewModel ViewModel { get; }

    private void OnStep2LayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Early exit unless the sender is a grid with at least three columns and two children.
        if (sender is not Grid layoutGrid
            || layoutGrid.ColumnDefinitions.Count < 3
            || layoutGrid.Children.Count < 2)
        {
            return;
        }

        var filesColumn = layoutGrid.ColumnDefinitions[0];
        var splitterColumn = layoutGrid.ColumnDefinitions[1];
        var backupsColumn = layoutGrid.ColumnDefinitions[2];
        if (layoutGrid.Children[1] is not FrameworkElement backupsCard)
        {
            return;
        }

        // When narrow, the files column fills the width and the splitter and backups columns
        // become zero-width. The card is placed in row 1, column 0 with a 12-pixel top margin.
        if (e.NewSize.Width < NarrowStep2Width)
        {
            filesColumn.Width = new GridLength(1, GridUnitType.Star);
            splitterColumn.Width = new GridLength(0);
            backupsColumn.Width = new GridLength(0);
            Grid.SetRow(backupsCard, 1);
            Grid.SetColumn(backupsCard, 0);
            backupsCard.Margin = new Thickness(0, 12, 0, 0);
            return;
        }

        // Unlike the wide layouts that fix the first column, here the files column stretches and
        // the backups column is fixed at 400 pixels. Each resize resets any width set by dragging.
        filesColumn.Width = new GridLength(1, GridUnitType.Star);
        splitterColumn.Width = new GridLength(14);
        backupsColumn.Width = new GridLength(400);
        Grid.SetRow(backupsCard, 0);
        Grid.SetColumn(backupsCard, 2);
        backupsCard.Margin = new Thickness(0);
    }
}
