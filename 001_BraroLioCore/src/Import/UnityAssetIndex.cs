/*
 * Maps each asset GUID in a Unity project to the project-relative path of the asset beside its
 * .meta file, and keeps a reverse map as well. Build walks Assets and Packages depth-first with an
 * explicit stack. It reads only the head of each .meta through Guid and GuidIn, and registers each
 * hit through Add, which keeps the first path seen for a GUID. Lookups then go through
 * ContainsGuid and TryGetPath, and both compare GUIDs ignoring case.
 */
using System.Text;

namespace BraroLio.Core.Import;

/// <summary>
/// 项目里现有资产的 GUID 表：每份 .meta 里的 guid 对应它的资产（项目相对路径，<c>/</c> 分隔）。
/// 走 Assets 和 Packages 两个目录，不进隐藏目录、符号链接和目录联接。
/// </summary>
public sealed class UnityAssetIndex
{
    /// <summary>
    /// Only these two top folders are walked. A missing one fails enumeration with a
    /// directory-not-found IOException, which the walk skips.
    /// </summary>
    private static readonly string[] Roots = ["Assets", "Packages"];

    /// <summary>
    /// Keyed by GUID, and holds the first path registered for it.
    /// </summary>
    private readonly Dictionary<string, string> _pathByGuid = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When two GUIDs share one path, the later GUID overwrites this entry, so Paths can hold fewer
    /// items than Count.
    /// </summary>
    private readonly Dictionary<string, string> _guidByPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>登记过的全部资产路径。</summary>
    public IEnumerable<string> Paths => _guidByPath.Keys;

    /// <summary>
    /// Counts distinct GUIDs, not paths.
    /// </summary>
    public int Count => _pathByGuid.Count;

    public static UnityAssetIndex Build(string projectRoot, IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        var index = new UnityAssetIndex();
        // One 512-byte buffer serves every .meta read, because the guid key sits near the top of
        // the file.
        var buffer = new byte[512];
        var seen = 0;

        foreach (var top in Roots)
        {
            var stack = new Stack<(string Directory, string Relative)>();
            stack.Push((Path.Combine(projectRoot, top), top));
            while (stack.Count > 0)
            {
                var (directory, relative) = stack.Pop();
                List<FileSystemInfo> children;
                try
                {
                    // AttributesToSkip None lets hidden and system entries through, since the
                    // default would drop them; IsHiddenDirectory decides what is left out. ToList
                    // forces the lazy enumeration, so an IO failure surfaces inside this try.
                    children = new DirectoryInfo(directory).EnumerateFileSystemInfos("*", new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.None,
                    }).ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable folder is skipped along with everything under it.
                    continue;
                }

                foreach (var child in children)
                {
                    // Reparse points such as symbolic links and junctions are not followed, which
                    // keeps the walk out of cycles. The Unity name rules apply to files as well as
                    // to folders.
                    if ((child.Attributes & FileAttributes.ReparsePoint) != 0 || IsHiddenDirectory(child.Name))
                    {
                        continue;
                    }

                    if (child is DirectoryInfo)
                    {
                        // Relative paths are always built with '/', for example "Assets" becomes
                        // "Assets/Models".
                        stack.Push((child.FullName, relative + "/" + child.Name));
                        continue;
                    }

                    if (!child.Name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The walk checks for cancellation and reports the count only on every 2000th
                    // .meta, so a cancel can lag by up to 1999 files.
                    if (++seen % 2000 == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        progress?.Report(seen);
                    }

                    // A .meta whose guid can't be read is left out of the index.
                    if (Guid(child.FullName, buffer) is { } guid)
                    {
                        // Drops the ".meta" suffix, so "Assets/Models/Tree.fbx.meta" registers
                        // "Assets/Models/Tree.fbx" and a folder's "Assets/Models.meta" registers
                        // "Assets/Models".
                        index.Add(guid, relative + "/" + child.Name[..^".meta".Length]);
                    }
                }
            }
        }

        // The final report delivers the last count even when it isn't a multiple of 2000.
        progress?.Report(seen);
        return index;
    }

    /// <summary>登记一份资产；同一 guid 先登记的算数。</summary>
    public void Add(string guid, string path)
    {
        // Backslashes become slashes, so paths from either separator style compare alike.
        var normalized = path.Replace('\\', '/');
        // TryAdd keeps the first path for a GUID; a repeat GUID leaves both maps untouched.
        if (_pathByGuid.TryAdd(guid, normalized))
        {
            _guidByPath[normalized] = guid;
        }
    }

    public bool ContainsGuid(string guid) => _pathByGuid.ContainsKey(guid);

    public bool TryGetPath(string guid, out string path)
    {
        if (_pathByGuid.TryGetValue(guid, out var found))
        {
            path = found;
            return true;
        }

        // On a miss the out value is an empty string, not null.
        path = "";
        return false;
    }

    /// <summary>
    /// Unity 不导入的名字：以点开头、以 ~ 结尾，或是 cvs、.tmp 文件。
    /// </summary>
    public static bool IsHiddenDirectory(string name) =>
        name.StartsWith('.')
        || name.EndsWith('~')
        || name.Equals("cvs", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>读 .meta 开头的 <c>guid: …</c>；读不出就是 null。<paramref name="buffer"/> 反复用，免得每份都分配。</summary>
    public static string? Guid(string metaPath, byte[] buffer)
    {
        int read;
        try
        {
            // A buffer size of 1 turns off the stream's own buffering, since one read fills the
            // caller's buffer anyway. ReadWrite and Delete sharing let the file be read while
            // another process holds it open.
            using var stream = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
            // Reads until the buffer is full or the file ends, so a .meta shorter than 512 bytes
            // gives fewer bytes and no exception.
            read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Only the bytes actually read are decoded.
        return GuidIn(Encoding.UTF8.GetString(buffer, 0, read));
    }

    /// <summary>一段 .meta 文字里的 guid：32 个十六进制字符。</summary>
    internal static string? GuidIn(string text)
    {
        var at = text.IndexOf("guid:", StringComparison.Ordinal);
        while (at >= 0)
        {
            // Only a key at the start of a line counts, so "fileGUID:" or values inside other keys
            // are not taken.
            if (at == 0 || text[at - 1] == '\n')
            {
                // Skips the five characters of "guid:" and then any spaces or tabs.
                var value = text[(at + 5)..].TrimStart(' ', '\t');
                var end = 0;
                while (end < value.Length && Uri.IsHexDigit(value[end]))
                {
                    end++;
                }

                // Exactly 32 hex digits in a row are required, so 31 or 33 give null. The first
                // key at a line start decides, and a malformed value there returns null without
                // searching further.
                return end == 32 ? value[..32].ToLowerInvariant() : null;
            }

            // Resumes the search just past this match.
            at = text.IndexOf("guid:", at + 5, StringComparison.Ordinal);
        }

        return null;
    }
}
