using System.Runtime.InteropServices;

namespace BraroLio.Core.RuntimeSupport;

/// <summary>
/// macOS 的 App Nap 会把转到后台的进程降速；长时间读写素材时向系统登记一项用户发起的活动。
/// 其他系统上什么也不做。
/// </summary>
public static class MacOsPerformanceApis
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    // NSActivityUserInitiatedAllowingIdleSystemSleep：可以息屏睡眠，但进程不被降速。
    private const ulong UserInitiatedAllowingIdleSystemSleep = 0x00FFFFFFUL & ~(1UL << 20);

    /// <summary>返回的对象释放时结束这项活动。</summary>
    public static IDisposable PreventAppNap(string reason = "BraroLio 正在读写素材")
    {
        if (!OperatingSystem.IsMacOS())
        {
            return new Activity(IntPtr.Zero);
        }

        try
        {
            var processInfo = Send(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
            var utf8 = Marshal.StringToCoTaskMemUTF8(reason);
            IntPtr text;
            try { text = Send(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), utf8); }
            finally { Marshal.FreeCoTaskMem(utf8); }

            var token = Send(processInfo, sel_registerName("beginActivityWithOptions:reason:"), UserInitiatedAllowingIdleSystemSleep, text);
            // 返回的是自动释放的对象；自己持有一份，结束活动后再放掉。
            return new Activity(token == IntPtr.Zero ? IntPtr.Zero : Send(token, sel_registerName("retain")));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return new Activity(IntPtr.Zero);
        }
    }

    private sealed class Activity(IntPtr token) : IDisposable
    {
        private IntPtr _token = token;

        public void Dispose()
        {
            var token = Interlocked.Exchange(ref _token, IntPtr.Zero);
            if (token == IntPtr.Zero)
            {
                return;
            }

            var processInfo = Send(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));
            Send(processInfo, sel_registerName("endActivity:"), token);
            Send(token, sel_registerName("release"));
        }
    }

    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, ulong options, IntPtr reason);
}
