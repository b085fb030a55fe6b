/*
 * Reads asset image rows and the count of unresolved issues from the local SQLite store, and
 * brings its schema and settings up to date at start. Each method opens its own connection and
 * disposes it on return. InitializeAsync runs the schema statements first, then calls
 * AddColumnIfMissingAsync for eight asset card columns, then writes settings, so later reads find
 * the tables and columns they select.
 */
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
	public async Task<List<AssetImage>> GetAssetImagesOwnedAsync()
	{
		var items = new List<AssetImage>();
		await using var connection = await OpenAsync();
		await using var command = connection.CreateCommand();
		// Sorting by rowid after created_at gives rows with equal timestamps a fixed order; an
		// empty table yields an empty list.
		command.CommandText = "SELECT * FROM local_asset_images ORDER BY created_at, rowid";
		await using var reader = await command.ExecuteReaderAsync();
		while (await reader.ReadAsync())
		{
			items.Add(new AssetImage
			{
				Id = Int64(reader, "id"),
				AssetCardId = Int64(reader, "asset_card_id"),
				ImagePath = Text(reader, "image_path"),
				ImageType = OptionalText(reader, "image_type"),
				Caption = OptionalText(reader, "caption"),
				IsCover = Boolean(reader, "is_cover"),
				CreatedAt = TimestampText(reader, "created_at")
			});
		}
		return items;
	}

	public async Task<int> GetOpenLocalIssueCountAsync()
	{
		await using var connection = await OpenAsync();
		await using var command = connection.CreateCommand();
		// COUNT(*) always returns one row, so the scalar is never null; SQLite hands it back as a
		// 64-bit integer, which Convert.ToInt32 narrows.
		command.CommandText = "SELECT COUNT(*) FROM local_issues WHERE is_resolved = 0;";
		var result = await command.ExecuteScalarAsync();
		return Convert.ToInt32(result);
	}

	public async Task InitializeAsync()
	{
		await using var connection = await OpenAsync();
		// Statements run one at a time in list order on one connection, so a later statement can
		// rely on a table an earlier one creates.
		foreach (var statement in SchemaStatements)
		{
			await using var command = connection.CreateCommand();
			command.CommandText = statement;
			await command.ExecuteNonQueryAsync();
		}
		// These calls come after the schema statements, so the table they alter already exists.
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "primary_zh_tags_json", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "primary_en_tags_json", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "secondary_zh_tags_json", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "secondary_en_tags_json", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "detected_zh_tags_json", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "detected_en_tags_json", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "software_version", "TEXT");
		await AddColumnIfMissingAsync(connection, "local_asset_cards", "note", "TEXT");
		await EnsureOwnerAccountAsync(connection, null);
		// Only a first start sets the default, so a user's stored choice survives later starts.
		if (!(await GetAppSettingsAsync()).ContainsKey("analytics_enabled"))
			await UpsertSettingAsync("analytics_enabled", "true");
		// Both paths are rewritten on every start, so the stored values follow the current
		// DatabasePath and ImagesDirectory.
		await UpsertSettingAsync("database_path", DatabasePath);
		await UpsertSettingAsync("images_path", ImagesDirectory);
	}
}
