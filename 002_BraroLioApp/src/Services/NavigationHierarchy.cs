/*
 * Navigates to a parent page and then to a child page through the hierarchy, flagging the parent
 * step so page code can test IsTransitingParent.
 */
using Wpf.Ui;

namespace BraroLio.App.Services;

public static class NavigationHierarchy
{
    /// <summary>
    /// 正在经由父页面导航时大于 0。
    /// </summary>
    private static int _transitingParentDepth;

    public static bool IsTransitingParent => _transitingParentDepth > 0;

    public static void NavigateWithParent(this INavigationService navigation, Type parentPageType, Type targetPageType)
    {
        _transitingParentDepth++;
        try
        {
            // 先导航到父页面，再按层级导航到目标页面。
            navigation.Navigate(parentPageType);
        }
        finally
        {
            // The flag is cleared even if the parent navigation throws, and before the target
            // navigation, so only the parent step sees it.
            _transitingParentDepth--;
        }

        navigation.NavigateWithHierarchy(targetPageType);
    }
}
