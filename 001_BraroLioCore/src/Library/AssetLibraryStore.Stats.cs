/*
 * Counts the distinct card ids, their non-preview images, their combined version test and issue
 * rows, and their cards with non-blank notes, splitting the ids into batches and summing each
 * batch's counts. It also adds a table column only when the table's schema listing lacks it.
 */
using System.Text.Json;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

/// <summary>
/// SQLite-backed local first asset library.
/// </summary>
public sealed partial class AssetLibraryStore
{
    public async Task<AssetLibraryStats> GetStatsAsync(
        IReadOnlyCollection<string> cardIds
    )
    {
        await EnsureAsync();
        // Ids are deduplicated ignoring case, so "A" and "a" count as one card.
        var ids = cardIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var images = 0;
        var conversations = 0;
        var notes = 0;
        await using var connection = await Database.OpenAsync();
        // Each batch holds at most 400 ids, and its placeholders are reused across all four
        // subqueries, so 900 ids run as batches of 400, 400 and 100.
        foreach (var chunk in ids.Chunk(400))
        {
            var values = chunk.ToList();
            var placeholders = string.Join(",", values.Select((_, index) => $"$id{index}"));
            await using var command = connection.CreateCommand();
            command.CommandText =
                $@"SELECT (SELECT COUNT(1) FROM asset_images WHERE image_type <> $preview AND card_id IN ({placeholders})),
       (SELECT COUNT(1) FROM version_tests WHERE card_id IN ({placeholders})) + (SELECT COUNT(1) FROM asset_issues WHERE card_id IN ({placeholders})),
       (SELECT COUNT(1) FROM asset_cards WHERE note IS NOT NULL AND TRIM(note) <> '' AND id IN ({placeholders}))";
            command.Parameters.AddWithValue("$preview", PreviewImageType);
            for (var index = 0; index < values.Count; index++)
                command.Parameters.AddWithValue($"$id{index}", values[index]);
            await using var reader = await command.ExecuteReaderAsync();
            // A SELECT of scalar subqueries always returns exactly one row.
            await reader.ReadAsync();
            images += reader.GetInt32(0);
            conversations += reader.GetInt32(1);
            notes += reader.GetInt32(2);
        }
        // With no ids the loop never runs and every count is zero.
        return new AssetLibraryStats(ids.Count, images, conversations, notes);
    }

    private async Task AddColumnIfMissingAsync(
        string table,
        string column,
        string definition
    ) {
        await using var connection = await Database.OpenAsync();
        // Embedded double quotes are doubled to form a valid quoted identifier.
        var quotedTable = "\"" + table?.Replace("\"", "\"\"") + "\"";
        var quotedColumn = "\"" + column?.Replace("\"", "\"\"") + "\"";
        await using (var info = connection.CreateCommand())
        {
            info.CommandText = $"PRAGMA table_info({quotedTable});";
            await using var reader = await info.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase)) return;
        }
        await using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {quotedTable} ADD COLUMN {quotedColumn} {definition};";
        await alter.ExecuteNonQueryAsync();
    }
}
