/*
 * Shows a small "scroll down for more" pill at the bottom of a ScrollViewer while its content can
 * scroll and it still sits near the top. Setting the attached IsEnabled property hooks the
 * viewer's load, scroll, visibility and mouse events, and each handler ends in Update. Update
 * makes one show-or-hide decision and passes it to the viewer's HintAdorner. Attach creates that
 * adorner once an AdornerLayer exists and stores it on the viewer through a private attached
 * property, so later events reuse it. A static suppression flag and a weak list of attached
 * viewers let SetSuppressed re-check every live hint at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Wpf.Ui.Controls;

namespace BraroLio.App.Controls;

/// <summary>
/// 「往下滚动看更多」提示。挂在 ScrollViewer 的 AdornerLayer 上,内容可滚动且停在顶部时
/// 在视口底部居中显示一颗药丸;指针靠近底部或被 <see cref="SetSuppressed" /> 抑制时隐藏。
/// </summary>
public static class ScrollHint
{
    /// <summary>为 true 时在该 ScrollViewer 上挂载提示。</summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ScrollHint),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static readonly DependencyProperty AdornerProperty =
        DependencyProperty.RegisterAttached("HintAdorner", typeof(HintAdorner), typeof(ScrollHint));

    /// <summary>
    /// Viewers are held weakly so this static list does not keep them alive; dead entries are
    /// dropped in SetSuppressed.
    /// </summary>
    private static readonly List<WeakReference<ScrollViewer>> Viewers = [];

    /// <summary>
    /// Shared by every viewer and read by Update, so one SetSuppressed call affects all hints.
    /// </summary>
    private static bool _suppressed;

    /// <summary>指针位于视口底部附近时为 true,此时隐藏提示以免挡住底部内容。</summary>
    private static readonly DependencyProperty MouseNearBottomProperty =
        DependencyProperty.RegisterAttached("MouseNearBottom", typeof(bool), typeof(ScrollHint));

    /// <summary>
    /// Distance in pixels from the viewport bottom that counts as near: with ViewportHeight 400, a
    /// pointer Y above 328 hides the hint.
    /// </summary>
    private const double MouseClearance = 72;
    /// <summary>
    /// Minimum ScrollableHeight needed to show the hint, so content only 30 px taller than the
    /// viewport never shows it.
    /// </summary>
    private const double MinHidden = 48;
    /// <summary>
    /// Offsets up to 24 px still count as "at the top", so a tiny scroll does not hide the hint.
    /// </summary>
    private const double TopTolerance = 24;

    /// <summary>
    /// Only ScrollViewer is handled; on any other element the property has no effect.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer viewer)
            return;

        if ((bool)e.NewValue)
        {
            viewer.Loaded += OnLoaded;
            viewer.ScrollChanged += OnScrollChanged;
            viewer.IsVisibleChanged += OnVisibleChanged;
            viewer.MouseMove += OnMouseMove;
            viewer.MouseLeave += OnMouseLeave;
            // A viewer that is already loaded will not raise Loaded again, so it is attached right
            // away.
            if (viewer.IsLoaded)
                Attach(viewer);
        }
        else
        {
            viewer.Loaded -= OnLoaded;
            viewer.ScrollChanged -= OnScrollChanged;
            viewer.IsVisibleChanged -= OnVisibleChanged;
            viewer.MouseMove -= OnMouseMove;
            viewer.MouseLeave -= OnMouseLeave;
            // Disabling removes the adorner and clears the stored reference, so enabling again
            // builds a fresh adorner.
            if (viewer.GetValue(AdornerProperty) is HintAdorner adorner)
            {
                AdornerLayer.GetAdornerLayer(viewer)?.Remove(adorner);
                viewer.ClearValue(AdornerProperty);
            }
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Attach((ScrollViewer)sender);

    /// <summary>
    /// Becoming visible retries Attach in case no adorner layer existed earlier; Update runs on
    /// both transitions because it checks IsVisible.
    /// </summary>
    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        if (viewer.IsVisible)
            Attach(viewer);
        Update(viewer);
    }

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e) => Update((ScrollViewer)sender);

    private static void OnMouseMove(object sender, MouseEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // The pointer position is taken relative to the viewer and compared against the viewport
        // height, not the content height.
        var near = e.GetPosition(viewer).Y > viewer.ViewportHeight - MouseClearance;
        // Only a change of zone writes the flag and calls Update, so moving within the same zone
        // does nothing.
        if ((bool)viewer.GetValue(MouseNearBottomProperty) == near)
            return;
        viewer.SetValue(MouseNearBottomProperty, near);
        Update(viewer);
    }

    private static void OnMouseLeave(object sender, MouseEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // Leaving the viewer clears the near-bottom flag so the hint can return.
        viewer.SetValue(MouseNearBottomProperty, false);
        Update(viewer);
    }

    /// <summary>
    /// Repeated calls only refresh an existing adorner; with no adorner layer yet it returns
    /// quietly and is retried on the next Loaded or visibility change.
    /// </summary>
    private static void Attach(ScrollViewer viewer)
    {
        if (viewer.GetValue(AdornerProperty) is HintAdorner)
        {
            Update(viewer);
            return;
        }

        var layer = AdornerLayer.GetAdornerLayer(viewer);
        if (layer == null)
            return;

        var adorner = new HintAdorner(viewer);
        layer.Add(adorner);
        viewer.SetValue(AdornerProperty, adorner);
        // Registered here so SetSuppressed can reach this viewer.
        Viewers.Add(new WeakReference<ScrollViewer>(viewer));
        Update(viewer);
    }

    /// <summary>抑制或恢复所有已挂载的提示。</summary>
    public static void SetSuppressed(bool suppressed)
    {
        _suppressed = suppressed;
        // Dead references are pruned first, then a snapshot copy of the list is walked.
        Viewers.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in Viewers.ToList())
        {
            if (weak.TryGetTarget(out var viewer))
                Update(viewer);
        }
    }

    /// <summary>可滚动高度不足、已离开顶部、指针靠近底部或被抑制时隐藏。</summary>
    private static void Update(ScrollViewer viewer)
    {
        if (viewer.GetValue(AdornerProperty) is not HintAdorner adorner)
            return;

        // Example: with ScrollableHeight 200, VerticalOffset 10, no suppression and the pointer
        // away from the bottom, the hint shows; scrolling to offset 30 hides it.
        var show = !_suppressed && viewer.IsVisible && viewer.ScrollableHeight >= MinHidden
                   && viewer.VerticalOffset <= TopTolerance
                   && !(bool)viewer.GetValue(MouseNearBottomProperty);
        adorner.SetShown(show);
    }

    /// <summary>视口底部居中的药丸:向下箭头 + 文字,显示时淡入并上下轻微脉动。</summary>
    private sealed class HintAdorner : Adorner
    {
        /// <summary>
        /// Each repeat runs a 900 ms swing and then reverses it, so the five repeats pulse for
        /// about 9 seconds.
        /// </summary>
        private const double PulseCount = 5;

        private readonly ScrollViewer _viewer;

        private readonly Border _pill;

        private readonly VisualCollection _children;

        /// <summary>
        /// Last requested state; SetShown compares against it so the same request does not restart
        /// the animations.
        /// </summary>
        private bool _shown;

        /// <summary>
        /// The pill's colours use resource references so they follow theme brush changes. The pill
        /// starts fully transparent, and neither it nor the adorner takes hit tests, so it never
        /// blocks clicks on the content.
        /// </summary>
        public HintAdorner(ScrollViewer viewer) : base(viewer)
        {
            _viewer = viewer;
            var icon = new SymbolIcon
            {
                Symbol = SymbolRegular.ChevronDown24,
                FontSize = 13,
                Margin = new Thickness(0, 1, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.SetResourceReference(IconElement.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
            var text = new System.Windows.Controls.TextBlock
            {
                Text = "往下滚动看更多",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
            var pill = new Border
            {
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        icon,
                        text
                    }
                },
                Padding = new Thickness(11, 4, 13, 5),
                CornerRadius = new CornerRadius(13),
                Opacity = 0,
                IsHitTestVisible = false,
                RenderTransform = new TranslateTransform(),
                Effect = new DropShadowEffect
                    { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.3 }
            };
            _pill = pill;
            _pill.SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
            // The pill is the adorner's only visual child, exposed through VisualChildrenCount and
            // GetVisualChild.
            _children = new VisualCollection(this) { _pill };
            IsHitTestVisible = false;
        }

        protected override int VisualChildrenCount => _children.Count;
        protected override Visual GetVisualChild(int index) => _children[index];

        /// <summary>
        /// Measuring with infinite space gives the pill its natural size, which ArrangeOverride
        /// reads from DesiredSize.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            _pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Centres the pill 14 px above the viewport bottom, using the viewport size rather than
        /// the full viewer. It falls back to finalSize while the viewport reads 0. Example:
        /// viewport 600x400 and pill 140x26 put it at x 230, y 360.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var pill = _pill.DesiredSize;
            var width = _viewer.ViewportWidth > 0 ? _viewer.ViewportWidth : finalSize.Width;
            var height = _viewer.ViewportHeight > 0 ? _viewer.ViewportHeight : finalSize.Height;
            _pill.Arrange(new Rect((width - pill.Width) / 2, height - pill.Height - 14, pill.Width,
                pill.Height));
            return finalSize;
        }

        public void SetShown(bool shown)
        {
            if (shown == _shown)
                return;
            _shown = shown;
            var pill = (TranslateTransform)_pill.RenderTransform;
            if (shown)
            {
                // Re-arranging first places the pill for the current viewport size before it fades
                // in.
                InvalidateArrange();
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                // After the 200 ms fade-in, the base opacity is set to 1 and the 1→0.5 pulse
                // starts; with FillBehavior.Stop, opacity settles back at 1 when pulsing ends.
                fadeIn.Completed += (_, _) =>
                {
                    // The hint may have been hidden during the fade-in, in which case the pulse is
                    // not started.
                    if (!_shown)
                        return;
                    _pill.BeginAnimation(OpacityProperty, null);
                    _pill.Opacity = 1;
                    var fade = new DoubleAnimation(1, 0.5, TimeSpan.FromMilliseconds(900))
                    {
                        AutoReverse = true,
                        RepeatBehavior = new RepeatBehavior(PulseCount),
                        FillBehavior = FillBehavior.Stop,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    _pill.BeginAnimation(OpacityProperty, fade);
                };
                _pill.BeginAnimation(OpacityProperty, fadeIn);
                // The pill drifts 3 px down and back in step with the opacity pulse, then returns
                // to Y 0.
                var slide = new DoubleAnimation(0, 3, TimeSpan.FromMilliseconds(900))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(PulseCount),
                    FillBehavior = FillBehavior.Stop,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                pill.BeginAnimation(TranslateTransform.YProperty, slide);
            }
            else
            {
                pill.BeginAnimation(TranslateTransform.YProperty, null);
                // Only a target is given, so the fade starts from the current opacity. Because
                // FillBehavior.Stop would snap opacity back to its base value, which may be 1
                // after pulsing, Completed pins the base to 0 unless the hint was shown again in
                // the meantime.
                var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150))
                {
                    FillBehavior = FillBehavior.Stop
                };
                fadeOut.Completed += (_, _) =>
                {
                    if (!_shown)
                    {
                        _pill.BeginAnimation(OpacityProperty, null);
                        _pill.Opacity = 0;
                    }
                };
                _pill.BeginAnimation(OpacityProperty, fadeOut);
            }
        }
    }
}
