using System.Security.Cryptography;
using System.Text;

namespace BraroLio.App.Services;

/// <summary>
/// One instance per data directory: the mutex is keyed by the data directory
/// hash so two different data directories can run side by side.
/// </summary>
public static class SingleInstance
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _activate;
    private static RegisteredWaitHandle? _wait;

    /// <returns>true if this process owns the mutex. false means another
    /// instance already owns this data directory — the caller should exit
    /// and let that instance raise its window.</returns>
    public static bool TryClaim(string dataDirectory, Action onActivateRequest)
    {
        var hash = Hash(dataDirectory);
        // Created comes back false when another process already holds this name; this process then
        // does not own the mutex.
        _mutex = new Mutex(true, $@"Global\BraroLio-{hash}", out var created);
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Global\BraroLio-{hash}-raise");
        if (!created)
        {
            // Auto-reset: each launch wakes exactly one callback in the running instance.
            _activate.Set();   // ask the running instance to raise itself
            _mutex.Dispose();
            _mutex = null;
            return false;
        }
        // The callback runs on a thread-pool thread, so onActivateRequest must marshal to the UI
        // thread itself.
        _wait = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) => onActivateRequest(), null, -1, executeOnlyOnce: false);
        return true;
    }

    public static void Release()
    {
        _wait?.Unregister(null);
        _activate?.Dispose();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex.
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex?.Dispose();
    }

    private static string Hash(string dataDirectory)
    {
        // Trailing separators and case are dropped, so "C:\Data\" and "c:\data" share one name;
        // only the first 8 bytes are used, giving 16 hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(dataDirectory.TrimEnd('\\', '/').ToLowerInvariant()));
        return Convert.ToHexString(bytes, 0, 8);
    }
}
