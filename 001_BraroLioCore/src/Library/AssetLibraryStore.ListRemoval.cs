/*
 * Unlinks a set of cards from one list in a single SQLite transaction, clears orphaned cards for
 * that list, then updates the in-memory list.
 */
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task<int> RemoveManyAsync(IReadOnlyCollection<string> cardIds, AssetList list)
    {
        await EnsureAsync().ConfigureAwait(false);
        int removed = 0;
        await using SqliteConnection connection = await Database.OpenAsync().ConfigureAwait(false);
        await using SqliteTransaction tx = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
        foreach (string cardId in cardIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM local_asset_list_items WHERE list_id = $list AND card_id = $card;";
            cmd.Parameters.AddWithValue("$list", list.Id);
            cmd.Parameters.AddWithValue("$card", cardId);
            // Adds the affected row count, so ids not in the list add zero.
            removed += await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        // Shares the connection and transaction, so orphan cleanup commits together with the
        // unlinks.
        await DeleteOrphanAssetCardsAsync(connection, tx, list.Id).ConfigureAwait(false);
        await tx.CommitAsync().ConfigureAwait(false);
        // Runs only after a successful commit, using the original ids rather than the deduplicated
        // ones.
        foreach (string id in cardIds)
            list.CardIds.Remove(id);
        return removed;
    }
}
