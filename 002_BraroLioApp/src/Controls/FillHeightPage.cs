using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraroLio.App.Controls;

/// <summary>
/// 导航框架把页面放进滚动区，页面测量时拿到的高度是无限大；需要铺满窗口高度、自己内部滚动的页面
/// 在 MeasureOverride 里用这里把高度换成滚动区的可见高度。
/// </summary>
public static class FillHeightPage
{
    public static Size Constrain(FrameworkElement page, Size constraint)
    {
        // A finite height already bounds the page, so it passes through unchanged.
        if (!double.IsInfinity(constraint.Height)) return constraint;
        for (var parent = VisualTreeHelper.GetParent(page); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            // A viewer with ViewportHeight 0 has not been laid out yet and is skipped. If none
            // qualifies, the infinite height stays.
            if (parent is ScrollViewer viewer && viewer.ViewportHeight > 0)
                return new Size(constraint.Width, viewer.ViewportHeight);
        }
        return constraint;
    }
}
