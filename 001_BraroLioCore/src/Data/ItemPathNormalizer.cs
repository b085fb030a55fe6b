namespace BraroLio.Core.Data;

/// <summary>
/// Key for a package-relative path: slashes unified to '/', "./" segments and repeated or edge
/// slashes dropped, so "Models\\Tree.fbx" and "./Models//Tree.fbx" give the same key.
/// </summary>
public static class ItemPathNormalizer
{
    public static string Normalize(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return "";
        }

        var parts = relativePath.Trim().Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part != ".");
        return string.Join('/', parts);
    }
}
