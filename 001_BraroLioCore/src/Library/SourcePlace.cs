namespace BraroLio.Core.Library;

public enum SourcePlaceKind
{
    Normal,
    Temporary,    // TEMP, a WinRAR "Rar$" extraction cache — gone after it's cleared
    Downloads,
    Desktop,
    Network,
    Removable,
    OnlineOnly,   // a cloud placeholder with nothing stored on this machine
}

/// <summary>
/// Where a file being added lives, and whether it makes a good source.
///
/// A temporary folder can be cleared at any time, and a cloud placeholder has
/// no local data to copy.
/// </summary>
public static class SourcePlace
{
    const System.IO.FileAttributes RecallOnOpen = (System.IO.FileAttributes)0x40000;
    const System.IO.FileAttributes RecallOnDataAccess = (System.IO.FileAttributes)0x400000;

    public static SourcePlaceKind Classify(string path, SourcePlaceRoots? roots = null)
    {
        roots ??= SourcePlaceRoots.Default;
        // An empty path counts as Normal, which BlockReason never blocks.
        if (string.IsNullOrWhiteSpace(path)) return SourcePlaceKind.Normal;

        var full = AssetIntakeService.NormalizePath(path);

        // Must beat Downloads: WinRAR "Open in" puts extractions under
        // %TEMP%\Rar$EXa<pid>.<seq>\.
        if (roots.Temporary.Any(t => Under(full, t)) ||
            full.Contains("\\Rar$", StringComparison.OrdinalIgnoreCase))
            return SourcePlaceKind.Temporary;

        // Tested before the drive checks, so a cloud placeholder on any drive reports OnlineOnly.
        if (IsOnlineOnly(full)) return SourcePlaceKind.OnlineOnly;
        // A path starting with two backslashes is treated as a network share without asking
        // DriveInfo.
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) return SourcePlaceKind.Network;

        // If DriveInfo throws on an odd root, the drive type is ignored and the folder checks
        // still run.
        try
        {
            var rootPath = Path.GetPathRoot(full);
            if (!string.IsNullOrEmpty(rootPath))
            {
                var drive = new DriveInfo(rootPath).DriveType;
                if (drive == DriveType.Network) return SourcePlaceKind.Network;
                if (drive == DriveType.Removable) return SourcePlaceKind.Removable;
            }
        }
        catch { }

        // Downloads and Desktop come last, so a Downloads folder on a removable or network drive
        // reports Removable or Network.
        if (Under(full, roots.Downloads)) return SourcePlaceKind.Downloads;
        if (Under(full, roots.Desktop)) return SourcePlaceKind.Desktop;

        return SourcePlaceKind.Normal;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> itself or lies inside it.</summary>
    static bool Under(string path, string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        var normalized = AssetIntakeService.NormalizePath(root);
        // The appended separator keeps "C:\Downloads2\x" from counting as under "C:\Downloads".
        return path.Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(normalized + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for cloud stubs ("online-only") and recall-on-open files.</summary>
    public static bool IsOnlineOnly(string path)
    {
        try
        {
            // A missing path is reported as local rather than letting GetAttributes throw; any
            // other error is also treated as local.
            if (!File.Exists(path) && !Directory.Exists(path)) return false;
            var attributes = File.GetAttributes(path);
            return (attributes & (RecallOnOpen | RecallOnDataAccess)) != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only Temporary and OnlineOnly block a source; every other kind returns null and is allowed.
    /// </summary>
    public static string? BlockReason(SourcePlaceKind kind) => kind switch
    {
        SourcePlaceKind.Temporary => "在临时文件夹里（可能是在压缩软件里直接打开的），随时会被清掉。先解压或复制到固定的文件夹，再添加那里的",
        SourcePlaceKind.OnlineOnly => "在网盘里只有网上的一份，这台电脑上没有。在资源管理器里右键它，选「始终保留在此设备上」，下载完再添加",
        _ => null,
    };
}
