/*
 * Adds the per-card extras, search, list-project and card-update operations to the asset library
 * store, each backed by the SQLite database. Every public method first awaits EnsureAsync and then
 * either opens its own connection for one command or hands off to a Database helper. The upserts
 * and updates run on separate connections with no shared transaction, so a method that does two
 * writes can leave the first in place if the second fails.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore {
    /// <summary>保存 / 覆盖一条条目的快照。</summary>
    public async Task SaveExtrasAsync(AssetExtras extras) {
        await EnsureAsync();

        // Replaces the license with the matching entry's code, or null when Find returns null, so
        // only a recognised code, or NULL, reaches the license column.
        extras.License = AssetLicenses.Find(extras.License)?.Code;

        await using var connection = await Database.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Upserts on card_id: a new card gets a row, and an existing row has only its license
        // fields and updated_at overwritten, with no other column changed.
        command.CommandText = """
            INSERT INTO local_asset_extras (card_id, updated_at, license, license_author, license_source)
            VALUES ($id, $updated, $license, $author, $source)
            ON CONFLICT(card_id) DO UPDATE SET
              license = excluded.license,
              license_author = excluded.license_author,
              license_source = excluded.license_source,
              updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$id", extras.CardId);
        command.Parameters.AddWithValue("$updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.Parameters.AddWithValue("$license", (object?)extras.License ?? DBNull.Value);
        command.Parameters.AddWithValue("$author", extras.LicenseAuthor.Trim());
        command.Parameters.AddWithValue("$source", extras.LicenseSource.Trim());

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>按关键字搜索条目。</summary>
    public async Task<Dictionary<string, (int, string)>> SearchAsync(string query, CancellationToken cancellationToken = default) {
        await EnsureAsync();
        // Normalizes the raw query before the database search, so callers can pass user input as
        // typed.
        return await Database.SearchItemsAsync(NormalizeSearchQuery(query), cancellationToken);
    }

    /// <summary>设置收藏状态并保存。</summary>
    public async Task SetFavoriteAsync(AssetExtras extras, bool favorite) {
        extras.IsFavorite = favorite;
        await SaveExtrasAsync(extras);
    }

    /// <summary>把清单归到某个项目下；projectId 为 null 时取消归属。</summary>
    public async Task SetListProjectAsync(AssetList list, string? projectId) {
        await EnsureAsync();

        await using var connection = await Database.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE local_asset_lists SET project_id = $project, updated_at = $updated WHERE id = $id;";
        command.Parameters.AddWithValue("$id", list.Id);
        // A null projectId becomes DBNull, which clears project_id in the database.
        command.Parameters.AddWithValue("$project", (object?)projectId ?? DBNull.Value);
        command.Parameters.AddWithValue("$updated", NowText());

        await command.ExecuteNonQueryAsync();
        // The in-memory list is updated only after the UPDATE returns, so if the command throws,
        // the object keeps its old project.
        list.ProjectId = projectId;
    }

    /// <summary>刷新清单的更新时间。</summary>
    private static async Task TouchListAsync(SqliteConnection connection, SqliteTransaction transaction, string listId) {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in it, so the caller's transaction must be
        // assigned here.
        command.Transaction = transaction;
        command.CommandText = "UPDATE local_asset_lists SET updated_at = $updated WHERE id = $id;";
        command.Parameters.AddWithValue("$id", listId);
        command.Parameters.AddWithValue("$updated", NowText());

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>更新卡片的基本信息。</summary>
    public async Task UpdateCardInfoAsync(AssetCard card) {
        await EnsureAsync();
        await Database.UpdateCardInfoAsync(card);
    }

    /// <summary>更新卡片的分类，并保存它的扩展信息。</summary>
    public async Task SaveClassificationAsync(AssetExtras extras, AssetCard card) {
        await EnsureAsync();
        // Points the extras at this card before saving, so the upsert's card_id matches the card
        // whose classification was just updated.
        extras.CardId = card.Id;
        await Database.UpdateCardClassificationAsync(card);
        await SaveExtrasAsync(extras);
    }
}
