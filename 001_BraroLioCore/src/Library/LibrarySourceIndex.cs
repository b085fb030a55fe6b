namespace BraroLio.Core.Library;

/// <summary>
/// "Do we already have this file" in O(1) against the whole table, instead of
/// one O(N) pass per candidate.
///
/// <para><b>Contains is a superset, never an exact match.</b> It is true for a
/// source path and for every folder above one.</para>
/// </summary>
public sealed class LibrarySourceIndex
{
    readonly HashSet<string> _sources =
        new(StringComparer.OrdinalIgnoreCase);

    readonly HashSet<string> _ancestors =
        new(StringComparer.OrdinalIgnoreCase);

    public LibrarySourceIndex(IEnumerable<string> sources)
    {
        foreach (var raw in sources.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            // Slashes become backslashes before normalizing, so "D:/a/b.zip" and "D:\a\b.zip" give
            // the same key.
            var path = AssetIntakeService.NormalizePath(raw.Trim().Replace('/', '\\'));
            _sources.Add(path);

            // Adds each parent in turn and stops at the first one already present, since its own
            // parents were added then. Example: "D:\a\b\c.zip" adds "D:\a\b", "D:\a" and "D:".
            for (var dir = Path.GetDirectoryName(path);
                 !string.IsNullOrEmpty(dir) && _ancestors.Add(dir.TrimEnd('\\', '/'));
                 dir = Path.GetDirectoryName(dir)) { }
        }
    }

    public bool Contains(string path)
    {
        var normalized = AssetIntakeService.NormalizePath(path.Replace('/', '\\'));
        // True for a parent folder too, so a folder that holds library files counts as known.
        return _sources.Contains(normalized) || _ancestors.Contains(normalized);
    }
}
