using System.Runtime.InteropServices;

namespace BraroLio.Core.RuntimeSupport;

/// <summary>
/// macOS puts background apps into App Nap, which slows a long read to a crawl. While the returned
/// object lives, the process tells NSProcessInfo that user-started work is running. On other
/// systems it does nothing.
/// </summary>
public static class MacOsPerformanceApis
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    // NSActivityUserInitiatedAllowingIdleSystemSleep: no App Nap, but the machine may still sleep.
    private const ulong UserInitiatedAllowingIdleSystemSleep = 0x00FFFFFFUL & ~(1UL << 20);

    public static IDisposable PreventAppNap(string reason = "BraroLio")
    {
        if (!OperatingSystem.IsMacOS())
        {
            return NoActivity.Instance;
        }

        try
        {
            var processInfo = objc_msgSend(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
            var text = Marshal.StringToCoTaskMemUTF8(reason);
            IntPtr reasonString;
            try
            {
                reasonString = objc_msgSend(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), text);
            }
            finally
            {
                Marshal.FreeCoTaskMem(text);
            }

            var activity = objc_msgSend(processInfo, sel_registerName("beginActivityWithOptions:reason:"), UserInitiatedAllowingIdleSystemSleep, reasonString);
            if (activity == IntPtr.Zero)
            {
                return NoActivity.Instance;
            }

            objc_msgSend(activity, sel_registerName("retain"));
            return new Activity(processInfo, activity);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return NoActivity.Instance;
        }
    }

    private sealed class Activity(IntPtr processInfo, IntPtr activity) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            objc_msgSend(processInfo, sel_registerName("endActivity:"), activity);
            objc_msgSend(activity, sel_registerName("release"));
        }
    }

    private sealed class NoActivity : IDisposable
    {
        public static readonly NoActivity Instance = new();

        public void Dispose()
        {
        }
    }

    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC)]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC)]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjC)]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, ulong options, IntPtr reason);
}
