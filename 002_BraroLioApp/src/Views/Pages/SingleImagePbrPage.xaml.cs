/*
 * Hosts the single-image PBR page and rearranges its step-two Grid by width. Below 860 the result
 * card stacks under the left column. Otherwise the card sits to the right of a fixed 388-wide left
 * column.
 */
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages
{
    public partial class SingleImagePbrPage : INavigableView<SingleImagePbrViewModel>
    {
        /// <summary>
        /// Device-independent pixels: a width of exactly 860 already counts as wide.
        /// </summary>
        private const double NarrowStep2Width = 860;

        public SingleImagePbrPage(SingleImagePbrViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            // DataContext is set first so bindings created here see the view model immediately.
            InitializeComponent();
        }

        public SingleImagePbrViewModel ViewModel { get; }

        private void OnStep2LayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not Grid grid || grid.ColumnDefinitions.Count < 3 || grid.Children.Count < 2)
            {
                return;
            }

            var leftColumn = grid.ColumnDefinitions[0];
            var middleColumn = grid.ColumnDefinitions[1];
            var rightColumn = grid.ColumnDefinitions[2];
            // The Grid's second child is the result card, so the order of the children must stay
            // fixed.
            if (grid.Children[1] is not FrameworkElement resultCard)
            {
                return;
            }

            if (e.NewSize.Width < NarrowStep2Width)
            {
                // At 700 wide, for example, the left column takes everything, columns 1 and 2
                // collapse to zero, and the card moves to row 1, column 0 with a 12 top margin.
                leftColumn.Width = new GridLength(1, GridUnitType.Star);
                middleColumn.Width = new GridLength(0);
                rightColumn.Width = new GridLength(0);
                Grid.SetRow(resultCard, 1);
                Grid.SetColumn(resultCard, 0);
                resultCard.Margin = new Thickness(0, 12, 0, 0);
            }
            else
            {
                // Wide layout: 388 fixed, a 14 gutter and the remainder on the right, with the
                // card back in row 0, column 2 and no margin.
                leftColumn.Width = new GridLength(388);
                middleColumn.Width = new GridLength(14);
                rightColumn.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(resultCard, 0);
                Grid.SetColumn(resultCard, 2);
                resultCard.Margin = new Thickness(0);
            }
        }
    }
}
