/*
 * Reads stored settings, reads version-test rows, trims analysis history and compacts the SQLite
 * database. Each public method opens and disposes its own connection, while the private static
 * helpers run on a connection the caller supplies. Compaction runs VACUUM first and then ANALYZE,
 * each on its own command.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace BraroLio.Core.Data
{
	public sealed partial class LocalDatabase
	{
		public async Task<Dictionary<string, string>> GetSettingsAsync()
		{
			await using var connection = await OpenConnectionAsync();
			// Keys match case-insensitively, so if two stored keys differ only in case, the row
			// read later overwrites the earlier one.
			var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			await using var command = connection.CreateCommand();
			command.CommandText = "SELECT key, value FROM local_settings";
			await using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				settings[reader.GetString(0)] = reader.GetString(1);
			}

			return settings;
		}

		private static async Task<List<VersionTest>> ReadVersionTestsAsync(SqliteConnection connection, string? cardId)
		{
			var tests = new List<VersionTest>();
			await using var command = connection.CreateCommand();
			// A null cardId returns the tests for every card, and any other value returns only
			// that card's tests; both orders put the most recently updated first.
			if (cardId == null)
			{
				command.CommandText = "SELECT * FROM local_version_tests ORDER BY updated_at DESC";
			}
			else
			{
				command.CommandText = "SELECT * FROM local_version_tests WHERE asset_card_id = $id ORDER BY updated_at DESC";
				command.Parameters.AddWithValue("$id", cardId);
			}

			await using var reader = await command.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				// When the screenshot JSON column yields null, an empty list is cleaned in its
				// place, so ScreenshotIds is never null.
				tests.Add(new VersionTest
				{
					Id = Get(reader, "id"),
					AssetCardId = Get(reader, "asset_card_id"),
					SoftwareType = GetNullable(reader, "software_type"),
					SoftwareVersion = GetNullable(reader, "software_version"),
					Status = GetNullable(reader, "status"),
					ProblemType = GetNullable(reader, "problem_type"),
					ProblemDescription = GetNullable(reader, "problem_description"),
					Solution = GetNullable(reader, "solution"),
					ScreenshotIds = TextCleaner.CleanList(JsonValue<List<string>>(GetValue(reader, "screenshot_ids_json")) ?? new()),
					LogSummary = GetNullable(reader, "log_summary"),
					CreatedAt = GetDate(reader, "created_at"),
					UpdatedAt = GetDate(reader, "updated_at")
				});
			}

			return tests;
		}

		private static async Task DeleteHistoryBeyondAsync(SqliteConnection connection, int keep)
		{
			// Keeps the `keep` newest rows by created_at and deletes the rest; for example, with
			// 120 rows and keep 100 the 20 oldest are removed. With keep 0, the subquery selects
			// nothing and every row is deleted.
			await ExecuteAsync(connection, null,
				"DELETE FROM local_analysis_history WHERE rowid NOT IN (SELECT rowid FROM local_analysis_history ORDER BY created_at DESC LIMIT $keep);",
				("$keep", keep));
		}

		public async Task CompactAsync()
		{
			await using var connection = await OpenConnectionAsync();
			await using (var command = connection.CreateCommand())
			{
				// VACUUM rebuilds the file to reclaim free pages, and ANALYZE then refreshes the
				// query planner's statistics for the rebuilt tables.
				command.CommandText = "VACUUM;";
				await command.ExecuteNonQueryAsync();
			}
			await using (var command = connection.CreateCommand())
			{
				command.CommandText = "ANALYZE;";
				await command.ExecuteNonQueryAsync();
			}
		}
	}
}
