/*
 * Lays children out in a grid of equal cells, with as many columns as the width allows, each at
 * least MinItemWidth wide and separated by Spacing. Every row takes the height of the tallest
 * child, measured at the computed cell width. Measure and arrange both derive the same column
 * layout from the width they are given.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraroLio.App.Controls;

public sealed class CardGrid : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(CardGrid),
            new FrameworkPropertyMetadata(240d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(CardGrid),
            new FrameworkPropertyMetadata(10d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth
    {
        get => (double)GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    private (int Columns, double Width) Layout(double width)
    {
        var count = InternalChildren.Count;
        // With an unbounded width, estimate the natural width of all items side by side
        // so the column count below stays sensible instead of collapsing to one column.
        if (double.IsInfinity(width) || double.IsNaN(width))
        {
            width = MinItemWidth * Math.Max(1, count) + Spacing * Math.Max(0, count - 1);
        }
        // Every column needs MinItemWidth plus Spacing except the last one, which is why Spacing
        // is added to width once. Example: width 760, minimum 240 and spacing 10 give
        // floor(770/250) = 3 columns, each (760-20)/3 ≈ 246.7 wide.
        var columns = Math.Max(1, (int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)));
        var cellWidth = Math.Max(0, (width - (Spacing * (columns - 1))) / columns);
        return (columns, cellWidth);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var (columns, cellWidth) = Layout(availableSize.Width);
        double maxHeight = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Children get unlimited height so that their natural height can set the shared row
            // height.
            child.Measure(new Size(cellWidth, double.PositiveInfinity));
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }
        var total = InternalChildren.Count;
        if (total == 0) return new Size(0, 0);
        // This is ceiling division: 5 children in 3 columns need 2 rows.
        var rows = (total + columns - 1) / columns;
        // With infinite width the panel reports the estimated total width; otherwise it claims all
        // of the available width.
        return new Size(
            double.IsInfinity(availableSize.Width) ? (columns * cellWidth) + ((columns - 1) * Spacing) : availableSize.Width,
            (rows * maxHeight) + ((rows - 1) * Spacing));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (columns, cellWidth) = Layout(finalSize.Width);
        double maxHeight = 0;
        foreach (UIElement child in InternalChildren)
        {
            // The DesiredSize from the last measure pass is used, so the row height matches what
            // MeasureOverride reported.
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            // Children fill rows from left to right: with 3 columns, index 4 goes to row 1, column
            // 1.
            var row = i / columns;
            var col = i % columns;
            InternalChildren[i].Arrange(new Rect(
                col * (cellWidth + Spacing),
                row * (maxHeight + Spacing),
                cellWidth,
                maxHeight));
        }
        return finalSize;
    }
}
