/*
 * Keeps the library's stored asset locations in step with the file system. ReferencedPathsAsync
 * lists every path the database refers to. PointCardsAsync rewrites those paths for entries whose
 * source moved: it updates each card row, then saves that card's extras with the new file's size
 * and modified time. Both methods call EnsureAsync before touching the database.
 */
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task<List<string>> ReferencedPathsAsync()
    {
        await EnsureAsync();
        var paths = new List<string>();
        await using var connection = await Database.OpenAsync();
        await using var cmd = connection.CreateCommand();
        // UNION drops duplicates, so a path used both as a card path and as a container path
        // appears once; null or empty container paths are filtered out.
        cmd.CommandText = "SELECT local_path FROM local_asset_cards UNION SELECT container_path FROM local_asset_extras WHERE container_path IS NOT NULL AND container_path <> '';";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (!reader.IsDBNull(0)) paths.Add(reader.GetString(0));
        }
        return paths;
    }

    /// <summary>
    /// A local asset has moved to a new path (relink / retarget): repoint the
    /// card + extras and refresh the fingerprint so the move is recognized as
    /// the same asset rather than something new.
    /// </summary>
    public async Task PointCardsAsync(IReadOnlyList<LibraryEntry> entries, string oldSource, string newSource)
    {
        await EnsureAsync();
        newSource = AssetIntakeService.NormalizePath(newSource);
        // The fingerprint is taken once for the new source and shared by every entry in the loop.
        var (size, modified) = AssetIntakeService.Fingerprint(newSource);
        var present = File.Exists(newSource);
        foreach (var entry in entries)
        {
            var (newPath, newContainer) = AssetRelocation.Moved(entry.Card, entry.Extras, oldSource, newSource);
            await using var connection = await Database.OpenAsync();
            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "UPDATE local_asset_cards SET local_path = $path, updated_at = $updated WHERE id = $id;";
                cmd.Parameters.AddWithValue("$path", newPath);
                cmd.Parameters.AddWithValue("$updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("$id", entry.Card.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            entry.Card.LocalPath = newPath;
            entry.Extras.CardId = entry.Card.Id;
            entry.Extras.ContainerPath = newContainer;
            // A missing file whose size is zero leaves the stored size unchanged, and a null
            // modified time keeps the old value.
            if (present || size > 0) entry.Extras.SourceSize = size;
            entry.Extras.SourceModifiedAt = modified ?? entry.Extras.SourceModifiedAt;
            // Only entries with no container path take the file size as their package size.
            if (present && newContainer.Length == 0) entry.Extras.PackageSize = size;
            await SaveExtrasAsync(entry.Extras);
        }
    }
}
