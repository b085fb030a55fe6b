/*
 * Lowers the calling thread's priority to BelowNormal for the life of the returned handle and
 * restores the priority read at entry when it is disposed; a second Dispose does nothing.
 */
namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// 一次大目录扫描（统计 Library 等缓存的大小与文件数）的作用域：扫描期间把当前线程降到
/// 低于正常的优先级，免得几十万个文件的遍历抢走界面和引擎的 CPU；Dispose 时恢复原优先级。
/// </summary>
public static class DiskScanScope
{
    /// <summary>
    /// The thread is captured here, so disposing after an await on another thread still restores
    /// the original thread.
    /// </summary>
    public static IDisposable Enter() => new Scope(Thread.CurrentThread);

    private sealed class Scope : IDisposable
    {
        private readonly Thread _thread;
        private readonly ThreadPriority _previous;
        private bool _disposed;

        public Scope(Thread thread)
        {
            _thread = thread;
            // The earlier priority is read before the change, so nested scopes disposed in reverse
            // order restore each level correctly.
            _previous = thread.Priority;
            thread.Priority = ThreadPriority.BelowNormal;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _thread.Priority = _previous;
        }
    }
}
