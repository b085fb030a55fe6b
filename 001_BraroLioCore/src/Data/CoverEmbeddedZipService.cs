namespace BraroLio.Core.Data;

/// <summary>
/// Archives that a card keeps inside the data folder sit under UserZips, one folder per card id.
/// A card whose local path points inside such a folder keeps that folder in use.
/// </summary>
public static class CoverEmbeddedZipService
{
    public static string GetUserZipRoot(string dataRoot) => Path.Combine(dataRoot, "UserZips");

    /// <summary>Adds the full path of a card's local path to the set of paths in use; a blank path adds nothing.</summary>
    public static void AddReferenced(HashSet<string> referenced, string? localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return;
        }

        try
        {
            referenced.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(localPath)));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
    }

    /// <summary>True when a referenced path is the directory itself or lies below it (case ignored).</summary>
    public static bool IsUnder(string directory, IReadOnlyCollection<string> referenced)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var prefix = full + Path.DirectorySeparatorChar;
        return referenced.Any(path =>
            path.Equals(full, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
