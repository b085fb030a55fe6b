using BraroLio.Core.Data;

namespace BraroLio.App.Services;

/// <summary>
/// 软件自己的目录：数据目录、旧版数据目录，以及把链接目录解析成真实磁盘位置。
/// </summary>
public static class AppPaths
{
    /// <summary>数据目录（数据库、图片、备份、日志都在这里）。</summary>
    public static string DataDirectory => AppDataPaths.Root;

    /// <summary>旧版素材库所在的目录。</summary>
    public static string LegacyDataDirectory => AppDataPaths.LegacyRoot;

    /// <summary>
    /// Follows every symbolic link or junction along the path, so two spellings of one folder
    /// resolve to the same real location. Parts that are not links stay as they are.
    /// </summary>
    public static string ResolveRealDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        var current = root;
        foreach (var part in full[root.Length..].Split(
                     new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            try
            {
                if (new DirectoryInfo(current).ResolveLinkTarget(returnFinalTarget: true) is { } target)
                    current = Path.GetFullPath(target.FullName);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return Path.TrimEndingDirectorySeparator(current.Length == 0 ? full : current);
    }
}
