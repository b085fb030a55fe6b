/*
 * Decides whether one folder may be cleaned as a cache and returns the first reason it may not, or
 * null. The checks run in order: the path must resolve and exist, must not be a whole drive, must
 * not be its own root unless allowed, must sit inside the root, and neither it nor any folder up
 * to the root may be a link.
 */
namespace BraroLio.Core.Cleanup;

/// <summary>
/// 清理前对缓存文件夹的把关：必须真实存在、在它所属的根目录（项目文件夹或公共缓存本身）里面、
/// 不是整个盘，也不经过任何链接（联接点 / 符号链接）指到别处。
/// </summary>
public static class CacheFolderGuard
{
    /// <summary>
    /// 返回这个文件夹不能当缓存清理的原因；<c>null</c> 表示通过检查。
    /// </summary>
    /// <param name="folder">要清理的文件夹。</param>
    /// <param name="root">它所属的根目录：项目文件夹，或公共缓存文件夹本身。</param>
    /// <param name="allowRoot">文件夹可以就是根目录本身（公共缓存只清里面的内容时）。</param>
    public static string? ValidateCacheFolder(string folder, string root, bool allowRoot)
    {
        string full, rootFull;
        try
        {
            // GetFullPath resolves relative parts and "..", and trimming the end separator makes
            // "X/" and "X" compare equal. Any failure there counts as an invalid path.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        }
        catch
        {
            return "路径不合法。";
        }

        if (!Directory.Exists(full))
        {
            return "文件夹不存在。";
        }

        var driveRoot = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(driveRoot) || string.Equals(Path.TrimEndingDirectorySeparator(driveRoot), full, StringComparison.OrdinalIgnoreCase))
        {
            return "这是整个磁盘，不清理。";
        }

        var same = string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase);
        if (same && !allowRoot)
        {
            return "这是项目文件夹本身，不清理。";
        }

        // The separator is appended so a sibling sharing a prefix is refused: with root "Game",
        // the folder "GameCache" does not pass.
        if (!same && !full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return "这个文件夹不在项目文件夹里面，不清理。";
        }

        // 从缓存文件夹一路往上查到根目录：任何一层是链接，清掉的就可能是别处的真文件。
        try
        {
            // The prefix check above guarantees that walking up by GetDirectoryName reaches the
            // root. The root itself is checked too, before the loop stops.
            for (var current = full; ; current = Path.GetDirectoryName(current)!)
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return "这个文件夹是一个链接，指向别的地方，不清理。";
                }

                if (string.Equals(current, rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"读不到文件夹信息：{ex.Message}";
        }

        return null;
    }
}
