/*
 * Brings the library tables up to the current shape once per store instance. EnsureAsync
 * initializes the database and creates the extras table. It adds columns that older databases
 * lack, then runs the lists schema and adds the list project column. AddColumnIfMissingAsync
 * handles each addition: it reads the table's columns and alters the table only when the name is
 * absent.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using BraroLio.Core.Extensions;
using BraroLio.Core.Models;
using System.Text.Json.Serialization;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    private async Task EnsureAsync()
    {
        // This is a lock-free fast path. The second check after WaitAsync keeps two callers that
        // both saw false from running the steps twice.
        if (_ensured) return;
        await _ensureLock.WaitAsync();
        try
        {
            if (_ensured) return;
            await Database.InitializeAsync();
            await Database.ExecAsync("""
      CREATE TABLE IF NOT EXISTS local_asset_extras (
        card_id TEXT PRIMARY KEY,
        is_favorite INTEGER NOT NULL DEFAULT 0,
        publisher TEXT,
        store_category TEXT,
        store_version TEXT,
        store_id TEXT,
        container_path TEXT,
        source_size INTEGER NOT NULL DEFAULT 0,
        source_modified_at TEXT,
        updated_at TEXT NOT NULL,
        preview_version INTEGER NOT NULL DEFAULT 0,
        package_size INTEGER NOT NULL DEFAULT 0,
        hidden_previews TEXT NOT NULL DEFAULT ''
      );
      """);
            // Add new columns for existing databases (no-op if already present).
            await AddColumnIfMissingAsync("local_asset_extras", "preview_version", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync("local_asset_extras", "package_size", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync("local_asset_extras", "hidden_previews", "TEXT NOT NULL DEFAULT ''");
            await AddColumnIfMissingAsync("local_asset_extras", "render_pipeline", "TEXT");
            await AddColumnIfMissingAsync("local_asset_extras", "pipeline_source", "INTEGER NOT NULL DEFAULT 0");
            await AddColumnIfMissingAsync("local_asset_extras", "license", "TEXT");
            await AddColumnIfMissingAsync("local_asset_extras", "license_author", "TEXT NOT NULL DEFAULT ''");
            await AddColumnIfMissingAsync("local_asset_extras", "license_source", "TEXT NOT NULL DEFAULT ''");
            await AddColumnIfMissingAsync("local_asset_extras", "manual_overrides", "TEXT NOT NULL DEFAULT ''");
            await Database.ExecAsync(ListsSchema);
            // This runs after ListsSchema, because it reads the columns of local_asset_lists.
            await AddColumnIfMissingAsync("local_asset_lists", "project_id", "TEXT");
            // The flag is set only after every step succeeds. If a step throws, the lock is still
            // released, and the next call repeats the sequence, which IF NOT EXISTS and the column
            // checks permit.
            _ensured = true;
        }
        finally
        {
            _ensureLock.Release();
        }
    }

    private async Task AddColumnIfMissingAsync(string table, string column, string definition)
    {
        await using var connection = await Database.CreateConnectionAsync();
        // The inner block disposes the reader and command before the ALTER runs on the same
        // connection.
        await using (var command = connection.CreateCommand())
        {
            // Each table_info row describes one column, with its name at ordinal 1.
            command.CommandText = $"PRAGMA table_info({table})";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    return;
        }
        await using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        await alter.ExecuteNonQueryAsync();
    }
}
