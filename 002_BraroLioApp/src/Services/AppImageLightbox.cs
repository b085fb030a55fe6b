using BraroLio.App.Controls;

namespace BraroLio.App.Services;

/// <summary>灯箱里的一张图：本地路径和说明文字。</summary>
public sealed record ImageLightboxItem(string Path, string? Caption);

/// <summary>
/// 看大图的入口：主窗口把灯箱层交进来，页面调用 Show/Close。
/// </summary>
public static class AppImageLightbox
{
    private static ImageLightboxOverlay? _overlay;

    /// <summary>
    /// Only one overlay is kept. Attaching again replaces it, but the old overlay keeps its
    /// OpenChanged subscription.
    /// </summary>
    public static void Attach(ImageLightboxOverlay overlay, Action<bool> openChanged)
    {
        _overlay = overlay;
        overlay.OpenChanged += openChanged;
    }

    /// <summary>
    /// Before Attach, Show and Close do nothing.
    /// </summary>
    public static void Show(IReadOnlyList<ImageLightboxItem> items, int index) => _overlay?.Show(items, index);

    public static void Close() => _overlay?.Close();
}
