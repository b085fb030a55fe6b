/*
 * Code-behind that binds the icon generator view model and reshapes the step-two grid on resize.
 * Below 860 px it collapses to one stacked column; otherwise it restores a 396 px column, a 14 px
 * gap and a star-sized preview column. The handler expects at least three columns and a
 * FrameworkElement as the second child.
 */
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class IconGeneratorPage : Page, INavigableView<IconGeneratorViewModel>
{
    // 步骤 2 双栏 ⇄ 单栏的断点：窄于此宽度时改为单栏堆叠。
    private const double NarrowStep2Width = 860;

    public IconGeneratorPage(IconGeneratorViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }

    public IconGeneratorViewModel ViewModel { get; }

    private void OnStep2LayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 窄窗口改成单列堆叠，宽窗口还原双栏。
        if (sender is not Grid layout
            || layout.ColumnDefinitions.Count < 3
            || layout.Children.Count < 2
            || layout.Children[1] is not FrameworkElement stepTwoContent)
        {
            return;
        }

        var stackLayoutColumn = layout.ColumnDefinitions[0];
        var gapColumn = layout.ColumnDefinitions[1];
        var previewColumn = layout.ColumnDefinitions[2];

        // No mode is cached, so every size event reassigns widths, even when the mode has not
        // changed. For example, at 900 px the wide branch runs and the preview column gets the 490
        // px left after the fixed columns.
        if (e.NewSize.Width < NarrowStep2Width)
        {
            stackLayoutColumn.Width = new GridLength(1, GridUnitType.Star);
            // Gap and preview columns go to zero so the moved content, now in row 1 column 0, gets
            // the full width from the star column.
            gapColumn.Width = new GridLength(0);
            previewColumn.Width = new GridLength(0);

            Grid.SetRow(stepTwoContent, 1);
            Grid.SetColumn(stepTwoContent, 0);
            stepTwoContent.Margin = new Thickness(0, 12, 0, 0);
            return;
        }

        stackLayoutColumn.Width = new GridLength(396);
        gapColumn.Width = new GridLength(14);
        previewColumn.Width = new GridLength(1, GridUnitType.Star);

        Grid.SetRow(stepTwoContent, 0);
        Grid.SetColumn(stepTwoContent, 2);
        stepTwoContent.Margin = new Thickness(0);
    }
}
