/*
 * Code-behind for a WPF page that takes its view model through the constructor, binds it as the
 * data context, and rearranges a three-column step-two grid as that grid resizes. Wide grids show
 * the second child card beside the first. Narrow grids stack the card underneath.
 */
using System.Windows;
using System.Windows.Controls;

using BraroLio.App.ViewModels.Pages;

using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class SteamStoreAssetsPage : Page, INavigableView<SteamStoreAssetsViewModel>
{
    private const double NarrowStep2Width = 860;

    public SteamStoreAssetsPage(SteamStoreAssetsViewModel viewModel)
    {
        // Both are assigned before InitializeComponent, so the XAML bindings already see the view
        // model when the elements are built.
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public SteamStoreAssetsViewModel ViewModel { get; }

    private void OnStep2LayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Any sender that is not a grid with at least three columns and two children is ignored,
        // which keeps the index lookups below from throwing.
        if (sender is not Grid layoutGrid
            || layoutGrid.ColumnDefinitions.Count < 3
            || layoutGrid.Children.Count < 2)
        {
            return;
        }

        var logsColumn = layoutGrid.ColumnDefinitions[0];
        var splitterColumn = layoutGrid.ColumnDefinitions[1];
        var assetsColumn = layoutGrid.ColumnDefinitions[2];
        if (layoutGrid.Children[1] is not FrameworkElement assetsCard)
        {
            return;
        }

        // Below 860 the splitter and card columns collapse to zero and the card moves to column 0,
        // row 1, with a 12-pixel top gap. For example, a width of 859 stacks and 860 stays side by
        // side.
        if (e.NewSize.Width < NarrowStep2Width)
        {
            logsColumn.Width = new GridLength(1, GridUnitType.Star);
            splitterColumn.Width = new GridLength(0);
            assetsColumn.Width = new GridLength(0);
            Grid.SetRow(assetsCard, 1);
            Grid.SetColumn(assetsCard, 0);
            assetsCard.Margin = new Thickness(0, 12, 0, 0);
            return;
        }

        // Each wide resize rewrites all three widths, so a splitter drag is overwritten the next
        // time the size changes.
        logsColumn.Width = new GridLength(408);
        splitterColumn.Width = new GridLength(14);
        assetsColumn.Width = new GridLength(1, GridUnitType.Star);
        Grid.SetRow(assetsCard, 0);
        Grid.SetColumn(assetsCard, 2);
        assetsCard.Margin = new Thickness(0);
    }
}
