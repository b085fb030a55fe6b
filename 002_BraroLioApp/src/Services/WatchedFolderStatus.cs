namespace BraroLio.App.Services;

/// <summary>The auto-update state of one watched folder.</summary>
public sealed record WatchedFolderStatus(string Path, IReadOnlyList<string> New, bool Missing, bool Scanned)
{
    /// <summary>The folder's own name, or the full path when it has none.</summary>
    public string Name
    {
        get
        {
            // Trailing separators are trimmed first, so "D:\Photos\" gives "Photos" rather than an
            // empty name.
            var name = global::System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
            return name is { Length: > 0 } ? name : Path;
        }
    }
}
