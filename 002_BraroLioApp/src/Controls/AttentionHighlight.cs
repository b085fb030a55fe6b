/*
 * Draws attention to controls by scrolling the nearest scrollable ancestor so that the first
 * visible target sits near the top, then covering each visible target with a pulsing rounded
 * border. The border is an adorner whose opacity runs through keyframes, and it removes itself
 * from the adorner layer when the animation completes. Targets that are hidden or have no size are
 * skipped, and if none are left the view scrolls back to the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BraroLio.App.Controls;

public static class AttentionHighlight
{
    public static void ScrollToTop(this DependencyObject? element)
    {
        if (element == null) return;
        if (FindScrollableAncestor(element) is { } scrollViewer)
        {
            scrollViewer.ScrollToVerticalOffset(0);
        }
    }

    public static void ScrollAndPulse(this DependencyObject scrollAnchor, params FrameworkElement?[] targets)
    {
        // The work waits for Loaded priority so that newly shown targets have been measured and
        // arranged first. Run at once, their ActualWidth and ActualHeight could still be zero, and
        // every target would be filtered out.
        scrollAnchor.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var ready = targets
                .OfType<FrameworkElement>()
                .Where(t => t != null && t.IsVisible && t.ActualWidth > 0 && t.ActualHeight > 0)
                .ToList();
            if (ready.Count == 0)
            {
                ScrollToTop(scrollAnchor);
                return;
            }
            // Only the first ready target sets the scroll position; the other targets pulse
            // wherever they happen to be.
            ScrollIntoTopView(ready[0]);
            foreach (var target in ready)
            {
                Pulse(target);
            }
        });
    }

    public static void Pulse(FrameworkElement target)
    {
        if (!target.IsVisible || target.ActualWidth <= 0 || target.ActualHeight <= 0) return;
        var layer = AdornerLayer.GetAdornerLayer(target);
        if (layer == null) return;
        // Earlier pulse adorners on the same element are removed first, so a repeated call
        // restarts the pulse instead of stacking borders on top of each other.
        var existing = layer.GetAdorners(target)?.OfType<PulseBorderAdorner>().ToList();
        if (existing != null)
        {
            foreach (var prior in existing) layer.Remove(prior);
        }
        // A Border's top-left radius is reused so the outline follows its shape. Other elements
        // get 8, and the adorner raises any value below 4 to 4.
        var cornerRadius = target is Border b ? b.CornerRadius.TopLeft : 8;
        var adorner = new PulseBorderAdorner(target, cornerRadius);
        layer.Add(adorner);
        adorner.Play(() => layer.Remove(adorner));
    }

    private static void ScrollIntoTopView(FrameworkElement target)
    {
        if (FindScrollableAncestor(target) is not { } scrollViewer)
        {
            target.BringIntoView();
            return;
        }
        try
        {
            var top = target.TransformToAncestor(scrollViewer).Transform(new Point(0, 0)).Y;
            // top is the target's offset inside the viewport, so adding the current offset gives
            // its position in the content, and 24 leaves a margin above it. Example: offset 300
            // and top 100 give 376. A result under 180, such as 150, snaps to 0 so that the page
            // shows from its start.
            var desired = Math.Max(0, scrollViewer.VerticalOffset + top - 24);
            scrollViewer.ScrollToVerticalOffset(desired < 180 ? 0 : desired);
        }
        catch
        {
            // TransformToAncestor throws when the target is not a visual descendant of the viewer,
            // so the fallback is to scroll to the top.
            scrollViewer.ScrollToVerticalOffset(0);
        }
    }

    /// <summary>
    /// Walks up the visual parents and returns the first ScrollViewer with more than half a pixel
    /// of vertical overflow, skipping nested viewers that cannot scroll. If none can scroll, it
    /// returns the nearest viewer found, or null when there is none.
    /// </summary>
    private static ScrollViewer? FindScrollableAncestor(DependencyObject child)
    {
        ScrollViewer? firstScroll = null;
        var current = VisualTreeHelper.GetParent(child);
        while (current != null)
        {
            if (current is ScrollViewer sv)
            {
                if (sv.ScrollableHeight > 0.5) return sv;
                firstScroll ??= sv;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return firstScroll;
    }

    private sealed class PulseBorderAdorner : Adorner
    {
        /// <summary>
        /// AffectsRender makes each animated opacity change call OnRender again, which is what
        /// redraws the border frame by frame.
        /// </summary>
        private static readonly DependencyProperty PulseOpacityProperty =
            DependencyProperty.Register(
                nameof(PulseOpacity),
                typeof(double),
                typeof(PulseBorderAdorner),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly double _cornerRadius;

        public PulseBorderAdorner(UIElement adornedElement, double cornerRadius) : base(adornedElement)
        {
            _cornerRadius = Math.Max(4, cornerRadius);
            // The adorner is not hit-testable, so it never takes clicks meant for the element
            // beneath it.
            IsHitTestVisible = false;
        }

        public double PulseOpacity
        {
            get => (double)GetValue(PulseOpacityProperty);
            set => SetValue(PulseOpacityProperty, value);
        }

        /// <summary>
        /// Opacity rises to 1 at 260 ms, dips to 0.22, peaks at 0.95, dips again, peaks at 0.85 and
        /// fades to 0 at 2250 ms, which gives three flashes. onCompleted runs when the timeline
        /// ends.
        /// </summary>
        public void Play(Action onCompleted)
        {
            var animation = new DoubleAnimationUsingKeyFrames();
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(620)), new CubicEase { EasingMode = EasingMode.EaseInOut }));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(980)), new CubicEase { EasingMode = EasingMode.EaseInOut }));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.22, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1340)), new CubicEase { EasingMode = EasingMode.EaseInOut }));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.85, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1680)), new CubicEase { EasingMode = EasingMode.EaseInOut }));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2250)), new CubicEase { EasingMode = EasingMode.EaseIn }));
            animation.Completed += (_, _) => onCompleted();
            BeginAnimation(PulseOpacityProperty, animation);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var opacity = PulseOpacity;
            // Near-zero opacity draws nothing, which covers the start and the end of the
            // animation.
            if (opacity <= 0.01) return;
            var size = AdornedElement.RenderSize;
            if (size.Width <= 0 || size.Height <= 0) return;
            // The theme's accent brush is used when present; a fixed colour is used when the
            // resource is missing or is not a solid brush.
            var accent = TryFindResource("AccentFillColorDefaultBrush") as SolidColorBrush
                ?? new SolidColorBrush(Color.FromRgb(0x60, 0xCD, 0xFF));
            var color = accent.Color;
            // Opacity scales both alpha values. At 1 the fill gets 0x24 and the stroke 0xEB, so
            // the fill stays faint and the outline strong; at 0.5 they become 18 and 117 after
            // truncation.
            var fill = new SolidColorBrush(Color.FromArgb((byte)(opacity * 0x24), color.R, color.G, color.B));
            var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(opacity * 0xEB), color.R, color.G, color.B)), 2);
            // The rectangle is inset one pixel on each side so the 2-pixel pen stays inside the
            // element's bounds.
            var rect = new Rect(1, 1, Math.Max(0, size.Width - 2), Math.Max(0, size.Height - 2));
            drawingContext.DrawRoundedRectangle(fill, pen, rect, _cornerRadius, _cornerRadius);
        }
    }
}
