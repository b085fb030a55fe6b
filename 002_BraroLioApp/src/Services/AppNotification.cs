using BraroLio.App.Controls;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;

namespace BraroLio.App.Services;

/// <summary>
/// 全局浮动通知的入口：主窗口把 <see cref="FloatingToastHost"/> 交进来，各页面只管调用。
/// 没有宿主时（窗口还没建好）静默忽略。
/// </summary>
public static class AppNotification
{
    private static FloatingToastHost? _host;

    public static void AttachToastHost(FloatingToastHost host) => _host = host;

    /// <summary>
    /// Dispatcher.Invoke blocks the caller until the toast has been shown on the UI thread.
    /// </summary>
    public static void ShowToast(InfoBarSeverity severity, string? title, string? message, bool autoHide = true) =>
        _host?.Dispatcher.Invoke(() => _host.Show(severity, title, message, autoHide));

    /// <summary>页面的状态提示（操作结果）。</summary>
    public static void ShowStatus(InfoBarSeverity severity, string? title, string? message) =>
        ShowToast(severity, title, message);

    /// <summary>打开编辑器之类出的问题：标题是发生了什么，正文是怎么办。</summary>
    public static void ShowProblem(EditorProblem problem) =>
        ShowToast(InfoBarSeverity.Warning, problem.ShortText, problem.HowToFix, autoHide: false);

    /// <summary>显示忙碌提示，释放返回值时收起。</summary>
    public static IDisposable BeginBusy(string title, string? message)
    {
        // The host is captured once, so disposing hides the same host that showed the busy state,
        // even if another is attached later.
        var host = _host;
        host?.Dispatcher.Invoke(() => host.ShowBusy(title, message));
        // Without a host the scope is still returned, and disposing it does nothing.
        return new BusyScope(host);
    }

    private sealed class BusyScope(FloatingToastHost? host) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes Hide run once only, even when Dispose is called twice or from two
            // threads.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                host?.Dispatcher.Invoke(host.Hide);
        }
    }
}
