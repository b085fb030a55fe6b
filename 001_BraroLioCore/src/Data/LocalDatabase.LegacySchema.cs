/*
 * Holds the SQLite schema for the asset library and a few data-access helpers on the partial
 * LocalDatabase class. Schema statements create card, item, image, version-test, issue, tag,
 * setting and analysis-history tables with their indexes. Each helper opens its own connection
 * through OpenAsync and writes with the shared ExecuteAsync helper using $-named parameters. Card
 * deletion runs every step in one transaction, so dependent rows, the card and the follow-up
 * cleanup succeed or fail together.
 */
using System.Text.Json;
using BraroLio.Core.Analysis;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase; turning
    /// indentation off keeps the JSON stored in the *_json text columns compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private static readonly string[] SchemaStatements =
    {
        """
        CREATE TABLE IF NOT EXISTS local_asset_cards (
          id TEXT PRIMARY KEY,
          local_path TEXT NOT NULL,
          original_file_name TEXT NOT NULL,
          package_code TEXT,
          title TEXT NOT NULL,
          software_type TEXT,
          software_version TEXT,
          asset_type TEXT,
          summary TEXT,
          note TEXT,
          zh_tags_json TEXT,
          en_tags_json TEXT,
          primary_zh_tags_json TEXT,
          primary_en_tags_json TEXT,
          secondary_zh_tags_json TEXT,
          secondary_en_tags_json TEXT,
          detected_zh_tags_json TEXT,
          detected_en_tags_json TEXT,
          confidence REAL NOT NULL DEFAULT 0,
          file_count INTEGER NOT NULL DEFAULT 0,
          folder_count INTEGER NOT NULL DEFAULT 0,
          total_size INTEGER NOT NULL DEFAULT 0,
          main_file_types_json TEXT,
          main_dirs_json TEXT,
          has_scene INTEGER NOT NULL DEFAULT 0,
          has_model INTEGER NOT NULL DEFAULT 0,
          has_texture INTEGER NOT NULL DEFAULT 0,
          has_material INTEGER NOT NULL DEFAULT 0,
          has_script_or_blueprint INTEGER NOT NULL DEFAULT 0,
          has_plugin INTEGER NOT NULL DEFAULT 0,
          has_animation INTEGER NOT NULL DEFAULT 0,
          has_vfx INTEGER NOT NULL DEFAULT 0,
          has_ui INTEGER NOT NULL DEFAULT 0,
          has_readme INTEGER NOT NULL DEFAULT 0,
          cover_image_path TEXT,
          status TEXT NOT NULL DEFAULT '未测试',
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          updated_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          last_viewed_at TEXT
        );
        """,
        "CREATE INDEX IF NOT EXISTS idx_local_asset_cards_title ON local_asset_cards(title);",
        "CREATE INDEX IF NOT EXISTS idx_local_asset_cards_software_type ON local_asset_cards(software_type);",
        "CREATE INDEX IF NOT EXISTS idx_local_asset_cards_asset_type ON local_asset_cards(asset_type);",
        "CREATE INDEX IF NOT EXISTS idx_local_asset_cards_status ON local_asset_cards(status);",
        """
        CREATE TABLE IF NOT EXISTS local_asset_items (
          id TEXT PRIMARY KEY,
          asset_card_id TEXT NOT NULL,
          original_name TEXT NOT NULL,
          zh_name TEXT,
          file_type TEXT,
          relative_path TEXT NOT NULL,
          zh_tags_json TEXT,
          en_tags_json TEXT,
          is_important INTEGER NOT NULL DEFAULT 0,
          is_possible_main_scene INTEGER NOT NULL DEFAULT 0,
          is_possible_preview INTEGER NOT NULL DEFAULT 0,
          is_favorite INTEGER NOT NULL DEFAULT 0,
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          FOREIGN KEY (asset_card_id) REFERENCES local_asset_cards(id) ON DELETE CASCADE
        );
        """,
        "CREATE INDEX IF NOT EXISTS idx_local_asset_items_asset_card_id ON local_asset_items(asset_card_id);",
        "CREATE INDEX IF NOT EXISTS idx_local_asset_items_file_type ON local_asset_items(file_type);",
        "CREATE INDEX IF NOT EXISTS idx_local_asset_items_original_name ON local_asset_items(original_name);",
        """
        CREATE TABLE IF NOT EXISTS local_asset_images (
          id TEXT PRIMARY KEY,
          asset_card_id TEXT NOT NULL,
          image_path TEXT NOT NULL,
          image_type TEXT NOT NULL,
          caption TEXT,
          is_cover INTEGER NOT NULL DEFAULT 0,
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          FOREIGN KEY (asset_card_id) REFERENCES local_asset_cards(id) ON DELETE CASCADE
        );
        """,
        "CREATE INDEX IF NOT EXISTS idx_local_asset_images_asset_card_id ON local_asset_images(asset_card_id);",
        """
        CREATE TABLE IF NOT EXISTS local_version_tests (
          id TEXT PRIMARY KEY,
          asset_card_id TEXT NOT NULL,
          software_type TEXT NOT NULL,
          software_version TEXT NOT NULL,
          status TEXT NOT NULL,
          problem_type TEXT,
          problem_description TEXT,
          solution TEXT,
          screenshot_ids_json TEXT,
          log_summary TEXT,
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          updated_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          FOREIGN KEY (asset_card_id) REFERENCES local_asset_cards(id) ON DELETE CASCADE
        );
        """,
        "CREATE INDEX IF NOT EXISTS idx_local_version_tests_asset_card_id ON local_version_tests(asset_card_id);",
        "CREATE INDEX IF NOT EXISTS idx_local_version_tests_software_version ON local_version_tests(software_version);",
        """
        CREATE TABLE IF NOT EXISTS local_issues (
          id TEXT PRIMARY KEY,
          asset_card_id TEXT NOT NULL,
          title TEXT NOT NULL,
          issue_type TEXT,
          software_version TEXT,
          description TEXT,
          error_text TEXT,
          log_summary TEXT,
          solution TEXT,
          is_resolved INTEGER NOT NULL DEFAULT 0,
          image_ids_json TEXT,
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          updated_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
          FOREIGN KEY (asset_card_id) REFERENCES local_asset_cards(id) ON DELETE CASCADE
        );
        """,
        "CREATE INDEX IF NOT EXISTS idx_local_issues_asset_card_id ON local_issues(asset_card_id);",
        "CREATE INDEX IF NOT EXISTS idx_local_issues_issue_type ON local_issues(issue_type);",
        """
        CREATE TABLE IF NOT EXISTS local_tags (
          id TEXT PRIMARY KEY,
          tag TEXT NOT NULL,
          language TEXT NOT NULL,
          category TEXT,
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
        );
        """,
        "CREATE UNIQUE INDEX IF NOT EXISTS idx_local_tags_unique ON local_tags(tag, language);",
        """
        CREATE TABLE IF NOT EXISTS local_settings (
          key TEXT PRIMARY KEY,
          value TEXT NOT NULL,
          updated_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
        );
        """,
        """
        CREATE TABLE IF NOT EXISTS local_analysis_history (
          id TEXT PRIMARY KEY,
          source_path TEXT NOT NULL,
          display_name TEXT,
          title TEXT,
          operation TEXT NOT NULL,
          status TEXT NOT NULL,
          message TEXT,
          asset_card_id TEXT,
          created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
        );
        """,
        "CREATE INDEX IF NOT EXISTS idx_local_analysis_history_created_at ON local_analysis_history(created_at);",
        "CREATE INDEX IF NOT EXISTS idx_local_analysis_history_asset_card_id ON local_analysis_history(asset_card_id);"
    };

    /// <summary>
    /// Prepares text for a LIKE pattern so that %, _ and backslash match literally; the result only
    /// works when the query adds ESCAPE '\' to its LIKE clause.
    /// </summary>
    private static string EscapeLike(string value)
    {
        // Backslashes are doubled first, so the backslashes added by the later replacements are
        // not doubled again. Example: 50%_a\b becomes 50%_a\\b, then 50\%_a\\b, then 50\%\_a\\b.
        return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    }

    /// <summary>
    /// Lets other classes in the assembly get a connection opened the same way as this class's own
    /// methods; the caller owns the returned connection and must dispose it.
    /// </summary>
    internal Task<SqliteConnection> OpenConnectionAsync()
    {
        return OpenAsync();
    }

    /// <summary>
    /// Appends one row to the analysis log, then trims the log on the same connection.
    /// </summary>
    internal async Task RecordAnalysisHistoryAsync(AnalysisHistoryRow row)
    {
        // The connection is disposed when the method returns, after both the insert and the
        // pruning step.
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null,
            @"INSERT INTO local_analysis_history (
  id, source_path, display_name, title, operation, status, message, asset_card_id, created_at
) VALUES (
  $id, $source_path, $display_name, $title, $operation, $status, $message, $asset_card_id, $created_at
);",
            ("$id", row.Id),
            ("$source_path", row.SourcePath),
            ("$display_name", row.DisplayName),
            ("$title", row.Title),
            ("$operation", row.Operation),
            ("$status", row.Status),
            ("$message", row.Message),
            ("$asset_card_id", row.AssetCardId),
            ("$created_at", ToDb(row.CreatedAt)));

        // The limit of 200 is passed only after the insert, so it applies to a table that already
        // holds the new row.
        await PruneAnalysisHistoryAsync(connection, 200);
    }

    /// <summary>
    /// Inserts one image row for a card; the boolean cover flag and the timestamp go through ToDb
    /// before binding. A reused id fails on the primary key instead of replacing the row.
    /// </summary>
    internal async Task SaveAssetImageAsync(AssetImage image)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(
            connection,
            null,
            @"INSERT INTO local_asset_images (id, asset_card_id, image_path, image_type, caption, is_cover, created_at) VALUES ($id, $asset_card_id, $image_path, $image_type, $caption, $is_cover, $created_at);",
            ("$id", image.Id),
            ("$asset_card_id", image.AssetCardId),
            ("$image_path", image.ImagePath),
            ("$image_type", image.ImageType),
            ("$caption", image.Caption),
            ("$is_cover", ToDb(image.IsCover)),
            ("$created_at", ToDb(image.CreatedAt)));
    }

    /// <summary>
    /// Removes a card and its related data as one unit of work.
    /// </summary>
    internal async Task DeleteCardAsync(string cardId)
    {
        await using var connection = await OpenAsync();
        // If any step below throws, the transaction is disposed without a commit and rolled back,
        // leaving the card and its dependent rows as they were.
        await using var transaction = await connection.BeginTransactionAsync();
        // Dependent rows are handled before the card row is deleted, within the same transaction.
        await DeleteCardCascadeAsync(connection, transaction, cardId);
        // Deleting an id that does not exist changes no rows and throws nothing, so the method
        // still commits.
        await ExecuteAsync(connection, transaction, "DELETE FROM local_asset_cards WHERE id = $id;", ("$id", cardId));
        // Cleanup runs after the card row is gone and before the commit, so its changes land or
        // roll back together with the deletion.
        await CleanupAfterCardDeleteAsync(connection, transaction);
        // Nothing from the steps above is kept until this commit succeeds.
        await transaction.CommitAsync();
    }
}
