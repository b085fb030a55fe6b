/*
 * Keeps a nesting count of modal scopes so the injected backdrop switch turns on at the first
 * Enter and off only when the last scope is disposed. Separately, it tints a window's DWM border
 * with the system accent colour.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace BraroLio.App.Services;

/// <summary>
/// 窗口级模态遮罩：首次进入时打开遮罩，全部退出后关闭，可嵌套。
/// 遮罩的具体实现通过 Attach 注入。
/// </summary>
public static class ModalBackdrop
{
    private static Action<bool>? _apply;
    /// <summary>
    /// Counts scopes that have not yet been disposed, and is updated without any locking.
    /// </summary>
    private static int _depth;

    /// <summary>DWM 窗口属性：边框颜色。</summary>
    private const int DwmwaBorderColor = 34;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>注入遮罩开关实现。后注册者生效。</summary>
    public static void Attach(Action<bool> apply) => _apply = apply;

    public static IDisposable Enter()
    {
        _depth++;
        // Nested Enter calls only raise the count, and the count still changes even when no switch
        // is attached.
        if (_depth == 1) _apply?.Invoke(true);
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // Disposing the same scope twice still decrements the count only once.
            if (_disposed) return;
            _disposed = true;
            Leave();
        }
    }

    private static void Leave()
    {
        // Clamping at zero stops extra Leave calls from driving the count negative, which would
        // keep the next Enter from turning the backdrop on.
        _depth = Math.Max(0, _depth - 1);
        if (_depth == 0) _apply?.Invoke(false);
    }

    /// <summary>
    /// 把窗口边框设为系统强调色，给窗口一条明确轮廓。
    /// 窗口句柄尚未创建时等到 SourceInitialized 再设置；DWM 异常时静默保持原样。
    /// </summary>
    public static void ApplyAccentBorder(Window window)
    {
        void Apply()
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            var accent = AccentColor();
            // COLORREF 是 0x00BBGGRR，与颜色值里的 #RRGGBB 次序相反
            var value = accent.R | (accent.G << 8) | (accent.B << 16);
            try
            {
                DwmSetWindowAttribute(handle, DwmwaBorderColor, ref value, sizeof(int));
            }
            catch
            {
                // 仅是改边框色；失败时窗口照常工作
            }
        }

        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply();
        else window.SourceInitialized += (_, _) => Apply();
    }

    /// <summary>
    /// Falls back to RGB 0,120,212 when there is no current application or no SystemAccentColor
    /// brush resource.
    /// </summary>
    public static Color AccentColor()
        => Application.Current?.TryFindResource("SystemAccentColor") is SolidColorBrush brush
            ? brush.Color
            : Color.FromRgb(0, 120, 212);
}
