/*
 * Renames a stored asset list by writing its trimmed name and a fresh timestamp to the row with
 * the list's id, then copying that trimmed name onto the in-memory list.
 */
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task RenameAssetListAsync(AssetList list, string name)
    {
        await EnsureAsync().ConfigureAwait(false);
        await using var connection = await Database.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE local_asset_lists SET name = $name, updated_at = $updated WHERE id = $id;";
        command.Parameters.AddWithValue("$id", list.Id);
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$updated", CreatedNow());
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        // Reached only if the update did not throw, and runs even when no row matched the id.
        list.Name = name.Trim();
    }
}
