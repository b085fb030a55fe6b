namespace BraroLio.Core.Data;

/// <summary>
/// Cached thumbnails live in the data folder's Thumbnails folder; they are rebuilt on demand, so
/// clearing them loses nothing.
/// </summary>
public static class ThumbnailService
{
    public static string GetThumbnailRoot(string dataRoot) => Path.Combine(dataRoot, "Thumbnails");

    public static Task ClearAllAsync(string dataRoot)
    {
        var root = GetThumbnailRoot(dataRoot);
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }

        return Task.CompletedTask;
    }
}
