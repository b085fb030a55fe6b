/*
 * Moves a folder into the Windows Recycle Bin through SHFileOperation, and refuses beforehand
 * where Windows would delete it permanently instead. CheckCanRecycle returns a user-facing reason
 * or null. It checks network paths first, then the volume's recycle-bin settings, which
 * TryReadSettings reads from the per-volume registry key found via the volume GUID. Recycle runs
 * the shell call on a dedicated STA thread and blocks until it finishes. RecycleInternal then maps
 * the abort flag, the return code and a final existence check to a RecycleResult.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BraroLio.Core.Cleanup;

/// <summary>
/// <see cref="IRecycleBin"/> 在 Windows 上的实现。
///
/// <para>
/// 用 <c>SHFileOperation</c> 带 <c>FOF_ALLOWUNDO</c> 把文件夹移进回收站，不弹确认、不弹错误、不显示进度；
/// 调用在单独的 STA 线程上进行。
/// </para>
/// </summary>
public sealed class WindowsRecycleBin : IRecycleBin
{
    // ---- SHFileOperation 的操作码和标志位（ShellAPI.h） ----

    private const uint FO_DELETE = 0x0003;

    private const ushort FOF_SILENT = 0x0004;

    private const ushort FOF_NOCONFIRMATION = 0x0010;

    private const ushort FOF_ALLOWUNDO = 0x0040;

    private const ushort FOF_NOERRORUI = 0x0400;

    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// Passed as the hwnd of the shell operation; it stays zero unless the caller sets it.
    /// </summary>
    public nint OwnerWindow { get; set; }

    // ------------------------------------------------------------------
    // 检查
    // ------------------------------------------------------------------

    public string? CheckCanRecycle(string path, long sizeBytes)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return "路径不合法。"; }

        // 网络位置没有回收站 —— 文件会被直接删掉，找不回来。这一条不碰驱动器、非常快，先查它。
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return "这是网络上的文件夹，网络位置没有回收站，删了就找不回来，所以不清理。";
        try
        {
            var root = Path.GetPathRoot(full);
            // A drive letter can still point to network storage, so the drive type is checked too;
            // DriveInfo failures are ignored and checking moves on.
            if (root is not null && new DriveInfo(root).DriveType == DriveType.Network)
                return "这个文件夹在网络驱动器上，网络位置没有回收站，删了就找不回来，所以不清理。";
        }
        catch { }

        var settings = TryReadSettings(full);
        if (settings is null) return null; // 读不到回收站设置就不拦——顶多 SHFileOperation 报错

        // 回收站被设成"不移到回收站、直接删除"的盘不清理
        if (settings.Value.NukeOnDelete)
            return "这个盘的回收站设置成了“不将文件移到回收站，直接删除”，删了就找不回来，所以不清理。" +
                   "想清理的话，可以在回收站上点右键 →“属性”，把这个盘改成“自定义大小”。";

        // Windows 会把放不进回收站的文件直接永久删除。
        var maxCapacity = settings.Value.MaxCapacityBytes;
        // MaxCapacity is stored in MB, so 1024 becomes 1073741824 bytes and a 2 GB folder is
        // refused; with no limit read, this check is skipped.
        if (maxCapacity is { } max && sizeBytes > max)
            return $"它有 {ByteSize.Format(sizeBytes)}，比这个盘回收站的容量（{ByteSize.Format(max)}）还大，放进去会被 Windows 直接永久删除，所以跳过。" +
                   "想清理的话，可以在回收站上点右键 →“属性”，把这个盘的“最大值”调大一些再来。";

        return null;
    }

    // ------------------------------------------------------------------
    // 清理进回收站
    // ------------------------------------------------------------------

    public RecycleResult Recycle(string path)
    {
        var full = Path.GetFullPath(path);
        RecycleResult? result = null;

        // SHFileOperation 要在 STA 线程上调用，所以单开一个后台线程并等它做完
        var thread = new Thread(() => result = RecycleInternal(full))
        {
            IsBackground = true,
            Name = "BraroLio.RecycleBin",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the calling thread until the shell operation returns, so Recycle is
        // synchronous despite the extra thread.
        thread.Join();

        // Falls back to a failure if the thread ended without assigning a result.
        return result ?? new RecycleResult(RecycleStatus.Failed, "没有执行。");
    }

    private RecycleResult RecycleInternal(string full)
    {
        var op = new NativeMethods.SHFILEOPSTRUCT
        {
            hwnd = OwnerWindow,
            wFunc = FO_DELETE,
            // 双 \0 结尾 —— 这是 API 要求的写法，改掉会读出来脏数据
            pFrom = full + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT | FOF_WANTNUKEWARNING,
        };

        var result = NativeMethods.SHFileOperation(ref op);
        var aborted = op.fAnyOperationsAborted;

        // The abort flag is tested before the return code, so an aborted operation reports Aborted
        // whatever the code is.
        if (aborted)
            return new RecycleResult(RecycleStatus.Aborted, "操作被取消了。");
        if (result != 0)
            return new RecycleResult(RecycleStatus.Failed, DescribeError(result));

        // 报告成功但东西还在，说明有文件没移走。
        if (Directory.Exists(full) || File.Exists(full))
            return new RecycleResult(RecycleStatus.Failed, "有些文件没能移走，可能正被别的程序占用。");
        return new RecycleResult(RecycleStatus.Recycled);
    }

    /// <summary>
    /// Groups of known return codes map to specific messages; 1223 reports a cancel without a code,
    /// and anything else falls back to a generic message with the code in hex.
    /// </summary>
    private static string DescribeError(int error) => error switch
    {
        0x20 or 0x21 => $"有文件正被别的程序占用（错误 0x{error:X}）。关掉占用它的程序后再试。",
        0x05 or 0x78 => $"没有权限移动这些文件（错误 0x{error:X}）。",
        0x02 or 0x03 or 0x7C => $"文件夹已经不在了（错误 0x{error:X}）。",
        // ERROR_CANCELLED = 1223
        1223 => "操作被取消了。",
        _ => $"Windows 没能把它放进回收站（错误 0x{error:X}）。",
    };

    // ------------------------------------------------------------------
    // 读回收站设置
    // ------------------------------------------------------------------

    /// <summary>
    /// 一个盘的回收站设置，读自 HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\{GUID}。
    /// <paramref name="MaxCapacityBytes"/> 为 null 表示没读到容量限制。
    /// </summary>
    private readonly record struct RecycleBinSettings(bool NukeOnDelete, long? MaxCapacityBytes);

    /// <summary>
    /// 读 <paramref name="path"/> 所在的盘的回收站设置。读不到就返回 null（调用方不因为读不到就拦截）。
    /// </summary>
    private static RecycleBinSettings? TryReadSettings(string path)
    {
        try
        {
            // 每个驱动器的回收站一份 {GUID} 编号，从所在的路径得到：
            // GetVolumePathName（这个盘的挂载根目录，含尾部 '\'）→ GetVolumeNameForVolumeMountPoint（\\?\Volume{GUID}\）
            var volumePath = new char[1024];
            // Both buffers are 1024 characters; unused space stays as null characters, which
            // TrimEnd('\0') removes before the strings are used.
            if (!NativeMethods.GetVolumePathName(path, volumePath, (uint)volumePath.Length))
                return null;
            var guidPath = new char[1024];
            if (!NativeMethods.GetVolumeNameForVolumeMountPoint(new string(volumePath).TrimEnd('\0'), guidPath, (uint)guidPath.Length))
                return null;

            var guidText = new string(guidPath).TrimEnd('\0');
            var open = guidText.IndexOf('{');
            var close = guidText.IndexOf('}');
            // The GUID is taken with its braces from the volume name, e.g. \\?\Volume{…}\ yields
            // {…}, matching the registry subkey name; a name without braces gives no settings.
            if (open < 0 || close < open) return null;
            var guid = guidText[open..(close + 1)];

            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + guid);
            // A volume with no key yields null, which CheckCanRecycle treats as allowed.
            if (key is null) return null;

            // NukeOnDelete 非 0 = 直接删除；MaxCapacity 的单位是 MB
            return new RecycleBinSettings
            {
                NukeOnDelete = key.GetValue("NukeOnDelete") is int n && n != 0,
                MaxCapacityBytes = key.GetValue("MaxCapacity") is int mb && mb > 0
                    ? mb * 1024L * 1024
                    : null,
            };
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // 原生方法
    // ------------------------------------------------------------------

    private static class NativeMethods
    {
        /// <summary>
        /// Field order and marshaling must match the native SHFILEOPSTRUCTW layout.
        /// fAnyOperationsAborted is a 4-byte BOOL that the call writes and RecycleInternal reads
        /// back through the ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]   // 注意：是 Unicode
        internal struct SHFILEOPSTRUCT
        {
            public nint hwnd;
            public uint wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public nint hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
        }

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        internal static extern int SHFileOperation(ref SHFILEOPSTRUCT p0);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetVolumePathName(string lpszFileName, [Out] char[] lpszVolumePathName, uint cchBufferLength);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, [Out] char[] lpszVolumeName, uint cchBufferLength);
    }
}
