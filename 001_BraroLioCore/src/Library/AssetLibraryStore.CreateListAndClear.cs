/*
 * Creates named asset lists and wipes the whole local library, each time awaiting EnsureAsync
 * before opening a SQLite connection. Clearing reads the stored image paths first, deletes table
 * rows in one transaction, and only after commit cleans the preview and screenshot folders and
 * removes the recorded files.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Assets;

namespace BraroLio.Core.Library;

/// <summary>
/// Local asset library: downloaded resources, extracted game folders, version tests, issues (SQLite + files).
/// </summary>
public sealed partial class AssetLibraryStore
{
    /// <summary>Creates a new asset list.</summary>
    public async Task<AssetList> CreateListAsync(string name)
    {
        await EnsureAsync().ConfigureAwait(false);
        // Trim runs before the insert, so surrounding spaces are never stored, and a null name
        // throws here.
        var list = new AssetList { Name = name.Trim() };
        await using var connection = await Database.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
                             INSERT INTO local_asset_lists (id, name, created_at, updated_at) VALUES ($id, $name, $created, $created);
                             """;
        command.Parameters.AddWithValue("$id", list.Id);
        command.Parameters.AddWithValue("$name", list.Name);
        // The same $created value fills both created_at and updated_at, so a new list starts with
        // equal timestamps, written as text with milliseconds.
        command.Parameters.AddWithValue("$created", list.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        return list;
    }

    /// <summary>Deletes an entire library: registered files, preview and screenshot folders, and the local-asset tables.</summary>
    public async Task<int> ClearAllAsync()
    {
        await EnsureAsync().ConfigureAwait(false);

        // Paths must be collected before the DELETE statements run, because the rows that hold
        // them are gone afterwards.
        var filesToDelete = new List<string>();

        int deleted;
        await using (var connection = await Database.OpenAsync().ConfigureAwait(false))
        {
            await using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT image_path FROM local_asset_images;";
                await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // Null image_path rows are skipped.
                    if (!reader.IsDBNull(0))
                    {
                        filesToDelete.Add(reader.GetString(0));
                    }
                }
            }

            // One transaction makes the table deletes succeed or fail together; if anything throws
            // before commit, the folder and file cleanup below is never reached.
            await using (var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false))
            {
                deleted = 0;
                var tables = new[] { "local_asset_items", "local_asset_images", "local_version_tests", "local_issues", "local_asset_extras", "local_asset_list_items", "local_asset_cards" };
                foreach (var table in tables)
                {
                    await using var command = connection.CreateCommand();
                    // SqliteCommand.Transaction needs a SqliteTransaction, while
                    // BeginTransactionAsync is typed as the base DbTransaction.
                    command.Transaction = (SqliteTransaction)transaction;
                    // Table names come only from the fixed array above, so no user text enters
                    // this SQL.
                    command.CommandText = "DELETE FROM " + table + ";";
                    deleted = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }
        }

        CleanDirectoryContents(PreviewsDirectory);
        CleanDirectoryContents(ScreenshotsDirectory);
        DeleteRegisteredFiles(filesToDelete);
        return deleted;
    }
}
