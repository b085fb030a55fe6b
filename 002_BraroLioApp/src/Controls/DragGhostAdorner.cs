using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BraroLio.App.Controls;

/// <summary>拖动素材卡片时跟着指针走的小标签（画在页面的装饰层上）。</summary>
public sealed class DragGhostAdorner : Adorner
{
    private readonly string _text;
    private Point _position;
    /// <summary>
    /// Stays false until the first MoveTo, so nothing is drawn before a pointer position is known.
    /// </summary>
    private bool _visible;

    public DragGhostAdorner(UIElement adornedElement, string text) : base(adornedElement)
    {
        _text = text;
        // The ghost must never take the drop itself.
        IsHitTestVisible = false;
    }

    /// <summary>移到页面坐标里的这个点（标签画在指针右下方）。</summary>
    public void MoveTo(Point position)
    {
        _position = position;
        _visible = true;
        InvalidateVisual();
    }

    public void Hide()
    {
        _visible = false;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (!_visible) return;
        // The label is cut to one line of at most 240 units, with an ellipsis, so it stays small.
        var text = new FormattedText(_text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Microsoft YaHei UI"), 13, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = 240,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Offset 14 puts the box below-right of the pointer. Padding makes it text width + 20 by
        // text height + 10, with the text at 10,5 inside.
        var origin = new Point(_position.X + 14, _position.Y + 14);
        var box = new Rect(origin, new Size(text.Width + 20, text.Height + 10));
        drawingContext.PushOpacity(0.9);
        drawingContext.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x20, 0x60, 0xC0)), null, box, 6, 6);
        drawingContext.DrawText(text, new Point(origin.X + 10, origin.Y + 5));
        drawingContext.Pop();
    }
}
