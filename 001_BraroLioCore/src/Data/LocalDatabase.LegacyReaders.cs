/*
 * Reads rows from the local SQLite tables for app settings, asset items and asset issues, and
 * turns them into a dictionary, a list of paths or model objects. The public methods open their
 * own connection through OpenAsync and dispose it with the command and reader, while the private
 * static item and issue readers use a connection the caller passes in and keeps owning. Column
 * values go through shared helpers such as Text, Nullable, Guid, Bool and Date. Lists stored as
 * JSON are deserialized, a null result becomes an empty list, and the list is then passed through
 * TextCleaner.CleanList.
 */
using System.Data.Common;
using System.Text.Json;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    public async Task<Dictionary<string, string>> GetAppSettingsAsync()
    {
        var data = new Dictionary<string, string>();
        // Each call opens a fresh connection, and the await using declarations dispose the reader,
        // command and connection in reverse order when the method returns.
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT key, value FROM app_settings";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The indexer assignment means a repeated key overwrites the earlier value instead of
            // throwing; an empty table yields an empty dictionary.
            data[Text(reader, "key")] = Text(reader, "value");
        }

        return data;
    }

    /// <summary>
    /// Returns the relative_path of every item row for the card rather than an id column, with no
    /// ORDER BY, so the order is whatever SQLite returns; no matches gives an empty list.
    /// </summary>
    public async Task<List<string>> GetAssetImageIdsAsync(string cardId)
    {
        var result = new List<string>();
        await using var connection = await OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT relative_path FROM local_asset_items WHERE asset_card_id = $id";
        command.Parameters.AddWithValue("$id", cardId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(Text(reader, "relative_path"));
        }

        return result;
    }

    /// <summary>
    /// Expects an already open connection and does not dispose it.
    /// </summary>
    private static async Task<List<AssetItem>> GetAssetItemsAsync(SqliteConnection connection, string cardId)
    {
        var result = new List<AssetItem>();
        await using var command = connection.CreateCommand();
        // Sorting is_important descending puts important items (1) before the rest (0), then
        // orders alphabetically by path within each group.
        command.CommandText = "SELECT * FROM local_asset_items WHERE asset_card_id = $id ORDER BY is_important DESC, relative_path";
        command.Parameters.AddWithValue("$id", cardId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new AssetItem
            {
                Id = Guid(reader, "id"),
                AssetCardId = Guid(reader, "asset_card_id"),
                OriginalName = Nullable(reader, "original_name"),
                ZhName = Nullable(reader, "zh_name"),
                FileType = Nullable(reader, "file_type"),
                RelativePath = Text(reader, "relative_path"),
                ZhTags = TextCleaner.CleanList(Deserialize<List<string>>(Json(reader, "zh_tags_json")) ?? []),
                EnTags = TextCleaner.CleanList(Deserialize<List<string>>(Json(reader, "en_tags_json")) ?? []),
                IsImportant = Bool(reader, "is_important"),
                IsPossibleMainScene = Bool(reader, "is_possible_main_scene"),
                IsPossiblePreview = Bool(reader, "is_possible_preview"),
                IsFavorite = Bool(reader, "is_favorite"),
                CreatedAt = Date(reader, "created_at")
            });
        }

        return result;
    }

    private static async Task<List<AssetIssue>> GetAssetIssuesAsync(SqliteConnection connection, string cardId)
    {
        var result = new List<AssetIssue>();
        await using var command = connection.CreateCommand();
        // Unresolved issues (0) come first, and within each group the most recently updated issue
        // is listed first.
        command.CommandText = "SELECT * FROM local_issues WHERE asset_card_id = $id ORDER BY is_resolved ASC, updated_at DESC";
        command.Parameters.AddWithValue("$id", cardId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new AssetIssue
            {
                Id = Guid(reader, "id"),
                AssetCardId = Guid(reader, "asset_card_id"),
                Title = Nullable(reader, "title"),
                IssueType = Nullable(reader, "issue_type"),
                SoftwareVersion = Nullable(reader, "software_version"),
                Description = Nullable(reader, "description"),
                ErrorText = Nullable(reader, "error_text"),
                LogSummary = Nullable(reader, "log_summary"),
                Solution = Nullable(reader, "solution"),
                IsResolved = Bool(reader, "is_resolved"),
                ImageIds = TextCleaner.CleanList(Deserialize<List<string>>(Json(reader, "image_ids_json")) ?? []),
                CreatedAt = Date(reader, "created_at"),
                UpdatedAt = Date(reader, "updated_at")
            });
        }

        return result;
    }
}
