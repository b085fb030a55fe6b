/*
 * Lets wheel scrolling pass from an inner ScrollViewer to its visual parent once the inner one
 * cannot move any further in the wheel's direction. The attached IsEnabled property subscribes a
 * preview wheel handler. That handler either lets the viewer scroll normally or stops the event
 * and raises a new MouseWheel event on the parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BraroLio.App.Controls;

/// <summary>
/// 滚轮串联:内层 ScrollViewer 已滚到头时,把滚轮事件转交给父元素,
/// 避免指针停在内层时外层页面无法滚动。
/// </summary>
public static class WheelChain
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(WheelChain),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer viewer)
            return;

        // Unsubscribing first keeps repeated enabling from adding the handler twice.
        viewer.PreviewMouseWheel -= OnPreviewMouseWheel;
        if ((bool)e.NewValue)
            viewer.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        var atTop = viewer.VerticalOffset <= 0;
        // The 0.5 px tolerance treats fractional offsets just short of the end as the bottom.
        var atBottom = viewer.VerticalOffset >= viewer.ScrollableHeight - 0.5;

        //任意方向仍有余量才自己滚动。
        if (e.Delta > 0 && !atTop || e.Delta < 0 && !atBottom)
            return;

        // Marking the event handled stops the inner viewer from scrolling. The copy is raised as
        // MouseWheel on the parent, so it bubbles up from there and an outer ScrollViewer can
        // scroll.
        e.Handled = true;
        if (VisualTreeHelper.GetParent(viewer) is UIElement parent)
        {
            var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                { RoutedEvent = UIElement.MouseWheelEvent, Source = viewer };
            parent.RaiseEvent(forwarded);
        }
    }
}
