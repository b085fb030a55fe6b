/*
 * Normalizes relative paths to slash-separated form and resolves them under a base directory,
 * refusing anything that could land outside it. TryNormalizeRelativePath is the base check. The
 * Unity, Unreal and backup variants add an allowed top folder through HasTopFolder. The resolve
 * methods then build the full path and confirm it stays under the root, and
 * HasReparsePointAtOrBelow walks the existing parts of that path looking for links.
 * IsSafeBaseDirectory checks the root itself.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 所有写进项目、从备份还原的路径都先过这里：只认项目（或备份目录）里面的相对路径，
/// 不认 <c>..</c>、绝对路径、盘符，也不顺着符号链接、目录联接走到外面去。
/// 相对路径一律用 <c>/</c> 分隔。
/// </summary>
public static class ProjectPathGuard
{
    /// <summary>Unity 导入、备份能碰的顶层文件夹。</summary>
    public static readonly IReadOnlyList<string> UnityImportTopFolders = ["Assets", "Packages", "ProjectSettings"];

    /// <summary>Unreal 导入、备份能碰的顶层文件夹。</summary>
    public static readonly IReadOnlyList<string> UeImportTopFolders = ["Content", "Config", "Plugins", "Source"];

    /// <summary>
    /// Characters Windows forbids in file names; slash and backslash are absent because separators
    /// are split off before segments are checked.
    /// </summary>
    private static readonly char[] BadNameChars = ['<', '>', ':', '"', '|', '?', '*'];

    /// <summary>
    /// 把相对路径整理成 <c>a/b/c</c>：去掉 <c>.</c> 和空段；绝对路径、盘符、<c>..</c>、
    /// Windows 文件名里不能有的字符、以点或空格结尾的段都不收。
    /// </summary>
    public static bool TryNormalizeRelativePath(string? path, out string normalized)
    {
        // The out value is empty on every failure, so callers never receive a partly built path.
        normalized = "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var text = path.Replace('\\', '/');
        // The colon test catches drive forms such as 'C:foo', which Path.IsPathRooted does not
        // treat as rooted on non-Windows systems.
        if (text.StartsWith('/') || Path.IsPathRooted(text) || (text.Length >= 2 && text[1] == ':'))
        {
            return false;
        }

        var parts = new List<string>();
        foreach (var segment in text.Split('/'))
        {
            // 'a//./b' collapses to 'a/b'.
            if (segment.Length == 0 || segment == ".")
            {
                continue;
            }

            // '..' is refused rather than resolved. Windows trims trailing dots and spaces from
            // names, so a segment like 'Assets.' is refused instead of being allowed to reach a
            // differently named file.
            if (segment == ".."
                || segment.IndexOfAny(BadNameChars) >= 0
                || segment.Any(char.IsControl)
                || segment.EndsWith('.')
                || segment.EndsWith(' '))
            {
                return false;
            }

            parts.Add(segment);
        }

        // A path made only of dots and slashes, like './/', has nothing left and fails.
        if (parts.Count == 0)
        {
            return false;
        }

        normalized = string.Join('/', parts);
        return true;
    }

    /// <summary>.unitypackage 里的路径：只收 Assets、Packages、ProjectSettings 底下的。</summary>
    public static bool TryNormalizeUnityPackagePath(string? path, out string normalized)
    {
        return TryNormalizeUnder(path, UnityImportTopFolders, out normalized);
    }

    /// <summary>Unreal 素材放进项目的位置：只收 Content 底下的。</summary>
    public static bool TryNormalizeUeContentPath(string? path, out string normalized)
    {
        // Only Content is allowed here, narrower than UeImportTopFolders.
        return TryNormalizeUnder(path, ["Content"], out normalized);
    }

    /// <summary>
    /// 备份记录里的路径：按引擎只收它的顶层文件夹；Unreal 还收根目录下的 .uproject。
    /// </summary>
    public static bool TryNormalizeBackupRelativePath(ImportBackupRecord record, string? path, out string normalized)
    {
        if (!TryNormalizeRelativePath(path, out normalized))
        {
            return false;
        }

        // Any record whose engine is not 'unity' is judged by the Unreal rules.
        if (IsUnity(record))
        {
            return HasTopFolder(normalized, UnityImportTopFolders);
        }

        // Besides the Unreal top folders, a single-segment name ending in .uproject passes:
        // 'Game.uproject' is accepted but 'Other/Game.uproject' is not.
        return HasTopFolder(normalized, UeImportTopFolders)
            || (!normalized.Contains('/') && normalized.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 项目里的一个路径：在 <paramref name="topFolders"/> 之一底下，落在项目根目录里面；
    /// <paramref name="rejectReparsePoints"/> 时路径上有符号链接或目录联接也不收。
    /// </summary>
    public static bool TryResolveSafeProjectPath(
        string projectRoot, string? relative, IEnumerable<string> topFolders, out string fullPath, bool rejectReparsePoints = true)
    {
        fullPath = "";
        // Normalization runs again inside TryResolveSafeSubPath, which gives the same result
        // because a normalized path normalizes to itself.
        return TryNormalizeUnder(relative, topFolders, out var normalized)
            && TryResolveSafeSubPath(projectRoot, normalized, out fullPath, rejectReparsePoints);
    }

    /// <summary>备份记录里的一个路径落到项目里的哪里。</summary>
    public static bool TryResolveSafeBackupPath(
        ImportBackupRecord record, string? relative, out string fullPath, out string normalizedRelative)
    {
        fullPath = "";
        // The record's own ProjectPath is the root, so a backup path can only resolve inside that
        // record's project.
        return TryNormalizeBackupRelativePath(record, relative, out normalizedRelative)
            && TryResolveSafeSubPath(record.ProjectPath, normalizedRelative, out fullPath);
    }

    /// <summary>
    /// <paramref name="baseDirectory"/> 底下的一个相对路径；出了这个目录，
    /// 或者（<paramref name="rejectReparsePoints"/> 时）路径上有链接都不收。
    /// </summary>
    public static bool TryResolveSafeSubPath(string? baseDirectory, string? relative, out string fullPath, bool rejectReparsePoints = true)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(baseDirectory) || !TryNormalizeRelativePath(relative, out var normalized))
        {
            return false;
        }

        try
        {
            // Trailing separators are trimmed so the prefix test below adds exactly one.
            var root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
            // Requiring the root plus a separator refuses a sibling such as 'C:\ProjA2' when the
            // root is 'C:\ProjA'.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The text test cannot see links, so an existing link under the root that points
            // elsewhere is caught here instead.
            if (rejectReparsePoints && HasReparsePointAtOrBelow(root, full))
            {
                return false;
            }

            fullPath = full;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Invalid characters or over-long paths reported by GetFullPath count as refusals.
            return false;
        }
    }

    /// <summary>
    /// 能当根目录用：是个存在的绝对路径目录，本身不是符号链接或目录联接。
    /// </summary>
    public static bool IsSafeBaseDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Relative and drive-relative paths are refused because they would depend on the
            // current directory.
            if (!Path.IsPathFullyQualified(path))
            {
                return false;
            }

            var info = new DirectoryInfo(path);
            // Only the directory itself is tested; folders above it are not examined.
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// 从 <paramref name="root"/> 往下到 <paramref name="fullPath"/>（含它自己），
    /// 路上已经存在的哪一级是符号链接或目录联接。读不了属性时按有链接算。
    /// </summary>
    public static bool HasReparsePointAtOrBelow(string root, string fullPath)
    {
        try
        {
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var current = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A path outside the root is reported as having a link, so callers refuse it either
            // way.
            if (!current.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Walks up from the path itself to just below the root; parts that don't exist yet
            // can't be links.
            while (current.Length > rootFull.Length)
            {
                // LinkTarget is checked as well, so a link is examined even when neither Exists
                // check reports it.
                var info = new FileInfo(current);
                if ((File.Exists(current) || Directory.Exists(current) || info.LinkTarget is not null)
                    && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }

                // The root itself is never tested because the loop ends once it is reached; a null
                // parent also falls back to the root, which ends the walk.
                current = Path.GetDirectoryName(current) ?? rootFull;
            }

            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Any error while reading attributes counts as a link, so doubt leads to refusal.
            return true;
        }
    }

    private static bool TryNormalizeUnder(string? path, IEnumerable<string> topFolders, out string normalized)
    {
        return TryNormalizeRelativePath(path, out normalized) && HasTopFolder(normalized, topFolders);
    }

    private static bool HasTopFolder(string normalized, IEnumerable<string> topFolders)
    {
        var slash = normalized.IndexOf('/');
        // A path with no slash is its own top folder, so a bare 'Assets' passes; the match ignores
        // case.
        var top = slash < 0 ? normalized : normalized[..slash];
        return topFolders.Contains(top, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsUnity(ImportBackupRecord record) =>
        string.Equals(record.Engine, "unity", StringComparison.OrdinalIgnoreCase);
}
