/*
 * Saves asset cards and reads local asset lists, with their card ids, from the SQLite store behind
 * Database. Both methods await EnsureAsync first. LoadListsAsync uses one connection for three
 * steps in order: delete orphaned list items, read the lists, then attach card ids.
 */
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BraroLio.Core.Import;
using System.Text.Json;

namespace BraroLio.Core.Library
{
    public sealed partial class AssetLibraryStore
    {
        public async Task UpsertCardAsync(AssetCard card)
        {
            await EnsureAsync();
            await Database.UpsertAssetCardAsync(card);
        }

        public async Task<List<AssetList>> LoadListsAsync()
        {
            await EnsureAsync();
            var lists = new List<AssetList>();
            await using (var connection = await Database.OpenAsync())
            {
                await using (var command = connection.CreateCommand())
                {
                    // Drops membership rows whose card or list no longer exists, so every load
                    // also writes to the database.
                    command.CommandText = """
DELETE FROM local_asset_list_items
WHERE card_id NOT IN (SELECT id FROM asset_cards)
   OR list_id NOT IN (SELECT id FROM local_asset_lists);
""";
                    await command.ExecuteNonQueryAsync();
                }

                await using (var command = connection.CreateCommand())
                {
                    // Ordering by rowid after created_at keeps lists in a stable order when
                    // timestamps tie.
                    command.CommandText = "SELECT id, name, created_at, project_id FROM local_asset_lists ORDER BY created_at, rowid;";
                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // An unparseable created_at becomes DateTime.MinValue instead of throwing,
                        // and a null project_id stays null.
                        lists.Add(new AssetList
                        {
                            Id = reader.GetString(0),
                            Name = reader.GetString(1),
                            CreatedAt = DateTime.TryParse(reader.GetString(2), out var created) ? created : DateTime.MinValue,
                            ProjectId = reader.IsDBNull(3) ? null : reader.GetString(3)
                        });
                    }
                }
                // Lookup ignores case, so list_id "ABC" attaches to list "abc"; ToDictionary
                // throws if two list ids differ only by case.
                var byId = lists.ToDictionary(list => list.Id, StringComparer.OrdinalIgnoreCase);
                await using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT list_id, card_id FROM local_asset_list_items;";
                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Items whose list_id matches no loaded list are skipped.
                        if (byId.TryGetValue(reader.GetString(0), out var list))
                            list.CardIds.Add(reader.GetString(1));
                    }
                }
            }
            return lists;
        }
    }
}
