/*
 * Adds content to the asset library. A screenshot file is copied into a per-card folder and
 * recorded as an image, and card ids are inserted into a list inside one transaction. Both methods
 * call EnsureAsync before touching storage.
 */
using System.Collections.Concurrent;
using BraroLio.Core.Configuration;
using BraroLio.Core.Models;
using BraroLio.Core.Sqlite;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task<AssetImage> AddScreenshotAsync(string cardId, string sourceFile)
    {
        await EnsureAsync();
        var folder = ScreenshotFolderFor(cardId);
        Directory.CreateDirectory(folder);
        // A fresh GUID name with the lowercased source extension keeps copies from colliding. For
        // example, "Shot.PNG" becomes a 32-hex-digit name ending in ".png", while the caption
        // keeps "Shot.PNG".
        var destination = Path.Combine(folder, $"{Guid.NewGuid():N}{Path.GetExtension(sourceFile).ToLowerInvariant()}");
        File.Copy(sourceFile, destination);
        var image = new AssetImage
        {
            AssetCardId = cardId,
            ImagePath = destination,
            ImageType = ScreenshotImageType,
            Caption = Path.GetFileName(sourceFile),
            CreatedAt = DateTime.Now
        };
        await Database.AddImageAsync(image);
        return image;
    }

    public async Task<int> AddToListAsync(AssetList list, IReadOnlyCollection<string> cardIds)
    {
        await EnsureAsync();
        var added = 0;
        await using var connection = await Database.OpenAsync();
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();
        // One timestamp is shared by every row inserted in this call.
        var now = DateFormat();
        // Ids differing only in case are inserted once. INSERT OR IGNORE affects 0 rows for pairs
        // already present, so added counts only new rows.
        foreach (var cardId in cardIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT OR IGNORE INTO local_asset_list_items (list_id, card_id, added_at) VALUES ($list, $card, $added);";
            insert.Parameters.AddWithValue("$list", list.Id);
            insert.Parameters.AddWithValue("$card", cardId);
            insert.Parameters.AddWithValue("$added", now);
            added += await insert.ExecuteNonQueryAsync();
        }
        await TouchListAsync(connection, transaction, list.Id);
        await transaction.CommitAsync();
        // The in-memory list is updated only after the commit succeeds.
        foreach (var cardId in cardIds) list.CardIds.Add(cardId);
        return added;
    }
}
