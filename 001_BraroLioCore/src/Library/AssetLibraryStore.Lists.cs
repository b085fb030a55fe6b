/*
 * Removes asset lists and images from the library. DeleteListAsync deletes a list's item rows and
 * its list row in one transaction, then empties the in-memory card ids. DeleteImageAsync removes
 * the image record first, then deletes the file only when it sits in the managed images folder.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Extensions;
using BraroLio.Core.Models;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task DeleteListAsync(AssetList list)
    {
        await EnsureAsync();
        var connection = await Database.CreateConnectionAsync();
        try
        {
            var tx = await connection.BeginTransactionAsync();
            try
            {
                // Both statements bind the same $id and share the transaction, item rows first; if
                // either throws, the commit is skipped and disposing the uncommitted transaction
                // rolls back both.
                foreach (var sql in new[]
                {
        "DELETE FROM local_asset_list_items WHERE list_id = $id;",
        "DELETE FROM local_asset_lists WHERE id = $id;"
                })
                {
                    await using var command = connection.CreateCommand();
                    // BeginTransactionAsync returns a DbTransaction, so it is cast back for the
                    // Sqlite command.
                    command.Transaction = (SqliteTransaction)tx;
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("$id", list.Id);
                    await command.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
                // Cleared only after the commit succeeds, so a failed delete leaves the object
                // matching the stored rows.
                list.CardIds.Clear();
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    public async Task DeleteImageAsync(AssetImage image)
    {
        await Database.DeleteImageAsync(image.Id);
        try
        {
            if (IsManagedPath(image.ImagePath, Database.ImagesDirectory) && File.Exists(image.ImagePath))
                File.Delete(image.ImagePath);
        }
        catch { } // best-effort file removal; DB record is already gone
    }
}
