/*
 * Lets XAML give any element rounded corners by setting its Clip to a rounded rectangle sized to
 * the element, and rebuilds that geometry on every size change. When TopOnly is set, only the top
 * two corners are rounded.
 */
using System.Windows;
using System.Windows.Media;

namespace BraroLio.App.Controls;

/// <summary>
/// Clips any element to a rounded rect (optionally only its top corners) by setting
/// Clip to a rounded geometry that is rebuilt whenever the element's size changes.
/// </summary>
public static class RoundedClip
{
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached("Radius", typeof(double), typeof(RoundedClip),
            new PropertyMetadata(0.0, OnChanged));

    public static readonly DependencyProperty TopOnlyProperty =
        DependencyProperty.RegisterAttached("TopOnly", typeof(bool), typeof(RoundedClip),
            new PropertyMetadata(false, OnChanged));

    public static double GetRadius(DependencyObject element) => (double)element.GetValue(RadiusProperty);
    public static void SetRadius(DependencyObject element, double value) => element.SetValue(RadiusProperty, value);
    public static bool GetTopOnly(DependencyObject element) => (bool)element.GetValue(TopOnlyProperty);
    public static void SetTopOnly(DependencyObject element, bool value) => element.SetValue(TopOnlyProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Removing the handler before adding it keeps exactly one handler attached, however many
        // times either property changes.
        element.SizeChanged -= OnSizeChanged;
        element.SizeChanged += OnSizeChanged;
        Update(element);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => Update((FrameworkElement)sender);

    private static void Update(FrameworkElement element)
    {
        var width = element.ActualWidth;
        var height = element.ActualHeight;

        var radius = GetRadius(element);
        // An element that has not been laid out yet has zero size; the clip is built later, when
        // SizeChanged fires.
        if (width <= 0 || height <= 0) return;

        var rect = new Rect(0, 0, width, height);

        if (!GetTopOnly(element))
        {
            element.Clip = new RectangleGeometry(rect, radius, radius);
            return;
        }

        // The rounded rectangle is stretched down by one radius so its bottom curves fall below
        // the element, and intersecting it with the real bounds trims them off. For example, width
        // 100, height 40 and radius 8 give a 100×48 rounded shape cut back to 100×40, leaving
        // square bottom corners.
        var rounded = new RectangleGeometry(new Rect(0, 0, width, height + radius), radius, radius);
        var clipped = new CombinedGeometry(GeometryCombineMode.Intersect, rounded, new RectangleGeometry(rect));
        clipped.Freeze();
        element.Clip = clipped;
    }
}
