/*
 * Hosts the normal-flip page on its view model and rearranges a three-column Grid by width,
 * switching between a side-by-side layout and one where the result card sits below the left
 * content. The same view model instance is exposed as ViewModel and used as the DataContext for
 * bindings.
 */
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages
{
    public partial class NormalFlipPage : INavigableView<NormalFlipViewModel>
    {
        /// <summary>
        /// Threshold in device-independent pixels: a width of 799 stacks the card, while exactly
        /// 800 keeps the side-by-side layout.
        /// </summary>
        private const double NarrowStep2Width = 800;

        public NormalFlipPage(NormalFlipViewModel viewModel)
        {
            ViewModel = viewModel;
            // Set before InitializeComponent so bindings created while the markup loads see the
            // view model from the start.
            DataContext = viewModel;
            InitializeComponent();
        }

        public NormalFlipViewModel ViewModel { get; }

        private void OnStep2LayoutSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Any sender that is not a Grid with at least three columns and two children is left
            // untouched.
            if (sender is not System.Windows.Controls.Grid grid || grid.ColumnDefinitions.Count < 3 || grid.Children.Count < 2)
            {
                return;
            }

            var leftColumn = grid.ColumnDefinitions[0];
            var middleColumn = grid.ColumnDefinitions[1];
            var rightColumn = grid.ColumnDefinitions[2];
            // The Grid's second child is taken as the result card, so the order of the children in
            // the layout matters.
            if (grid.Children[1] is not System.Windows.FrameworkElement resultCard)
            {
                return;
            }

            if (e.NewSize.Width < NarrowStep2Width)
            {
                // Narrow case: the left column takes all the width, the other two collapse to
                // zero, and the card moves to row 1, column 0 with a 12-pixel top gap.
                leftColumn.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                middleColumn.Width = new System.Windows.GridLength(0);
                rightColumn.Width = new System.Windows.GridLength(0);
                System.Windows.Controls.Grid.SetRow(resultCard, 1);
                System.Windows.Controls.Grid.SetColumn(resultCard, 0);
                resultCard.Margin = new System.Windows.Thickness(0, 12, 0, 0);
            }
            else
            {
                // Wide case: 372 fixed, a 14 gutter and the remaining width on the right, with the
                // card back in row 0, column 2 and no margin.
                leftColumn.Width = new System.Windows.GridLength(372);
                middleColumn.Width = new System.Windows.GridLength(14);
                rightColumn.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                System.Windows.Controls.Grid.SetRow(resultCard, 0);
                System.Windows.Controls.Grid.SetColumn(resultCard, 2);
                resultCard.Margin = new System.Windows.Thickness(0);
            }
        }
    }
}
