/*
 * Removes one card from the database and from disk. Its image paths are read before
 * DeleteAssetCardAsync runs. Entries and list memberships pointing at it are deleted next. Its
 * preview and screenshot folders and the collected image files are deleted only after all database
 * steps.
 */
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task RemoveAsync(string cardId)
    {
        await EnsureAsync().ConfigureAwait(false);
        var imagePaths = new List<string>();

        await using (SqliteConnection connection = await Database.OpenAsync().ConfigureAwait(false))
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT image_path FROM asset_images WHERE card_id = $id;";
            cmd.Parameters.AddWithValue("$id", cardId);
            await using SqliteDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                if (!reader.IsDBNull(0))
                    imagePaths.Add(reader.GetString(0));
        }

        await Database.DeleteAssetCardAsync(cardId).ConfigureAwait(false);

        await using (SqliteConnection connection = await Database.OpenAsync().ConfigureAwait(false))
        {
            await using var cmds = connection.CreateCommand();
            // Both statements share the one $id parameter, clearing the card's rows from entries
            // and from every list.
            cmds.CommandText = "DELETE FROM asset_entries WHERE asset_card_id = $id; DELETE FROM local_asset_list_items WHERE card_id = $id;";
            cmds.Parameters.AddWithValue("$id", cardId);
            await cmds.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        DeleteFolder(PreviewFolderFor(cardId));
        DeleteFolder(ScreenshotFolderFor(cardId));
        DeleteManagedFiles(imagePaths);
    }
}
