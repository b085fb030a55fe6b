/*
 * Stores asset cards and their related rows (files, images, version tests, issues), analysis
 * history and key/value settings in one SQLite file under an app-data root. InitializeAsync must
 * run before the other methods, because it creates the tables, adds newer columns to older files,
 * copies v1 tables once, clears thumbnails and vacuums. Every public method opens its own
 * connection through OpenAsync and disposes it before returning, so no connection or transaction
 * is shared between calls. Rows are written with upserts keyed by id, with tag lists and counts
 * stored as JSON text. On the way back they pass through the Read helpers, which clean text, turn
 * backslashes into forward slashes and replace NULL or unparseable values with defaults.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    /// <summary>
    /// The root folder for this database. LoadCardsAsync compares it with AppDataPaths.Root,
    /// ignoring case, to decide whether orphan zip folders may be deleted.
    /// </summary>
    public string AppDataDirectory { get; }
    public string DatabasePath { get; }
    /// <summary>
    /// This is the Images subfolder of the root. The constructor only computes the path and does
    /// not create the folder.
    /// </summary>
    public string ImagesDirectory { get; }

    /// <summary>
    /// Rebuilt from DatabasePath on every access. It carries only the Data Source key.
    /// </summary>
    private string ConnectionString => $"Data Source={DatabasePath}";

    /// <summary>
    /// Uses AppDataPaths.Root. Only an instance whose root equals that path, ignoring case, prunes
    /// orphan folders in LoadCardsAsync.
    /// </summary>
    public LocalDatabase() : this(AppDataPaths.Root)
    {
    }

    /// <summary>
    /// The root is used as given. Only the root folder is created here, and CreateDirectory does
    /// nothing when it already exists, so constructing twice on the same root is harmless.
    /// </summary>
    public LocalDatabase(string root)
    {
        AppDataDirectory = root;
        ImagesDirectory = Path.Combine(root, "Images");
        DatabasePath = Path.Combine(root, AppDataPaths.DatabaseFileName);
        Directory.CreateDirectory(AppDataDirectory);
    }

    public async Task InitializeAsync()
    {
        // Empties the SQLite connection pools so the connections opened below start fresh rather
        // than reusing pooled ones.
        SqliteConnection.ClearAllPools();

        await using var connection = await OpenAsync();
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a column added to this
        // text later never reaches an older file. Such columns have to go through the
        // EnsureColumnAsync calls that follow. In asset_entries the text columns are NOT NULL with
        // '' defaults, and ImportV1TablesAsync wraps copied values in COALESCE with those
        // defaults.
        await ExecuteAsync(connection, null, """
            CREATE TABLE IF NOT EXISTS asset_cards (
                id TEXT PRIMARY KEY,
                local_path TEXT,
                original_file_name TEXT,
                package_code TEXT,
                title TEXT,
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
                confidence REAL,
                file_count INTEGER DEFAULT 0,
                folder_count INTEGER DEFAULT 0,
                total_size INTEGER DEFAULT 0,
                main_file_types_json TEXT,
                main_dirs_json TEXT,
                has_scene INTEGER DEFAULT 0,
                has_model INTEGER DEFAULT 0,
                has_texture INTEGER DEFAULT 0,
                has_material INTEGER DEFAULT 0,
                has_script_or_blueprint INTEGER DEFAULT 0,
                has_plugin INTEGER DEFAULT 0,
                has_animation INTEGER DEFAULT 0,
                has_vfx INTEGER DEFAULT 0,
                has_ui INTEGER DEFAULT 0,
                has_readme INTEGER DEFAULT 0,
                cover_image_path TEXT,
                status TEXT,
                created_at TEXT,
                updated_at TEXT,
                last_viewed_at TEXT
            );

            CREATE TABLE IF NOT EXISTS asset_items (
                id TEXT PRIMARY KEY,
                card_id TEXT,
                relative_path TEXT,
                file_name TEXT,
                extension TEXT,
                size INTEGER,
                is_folder INTEGER DEFAULT 0,
                FOREIGN KEY(card_id) REFERENCES asset_cards(id)
            );

            CREATE TABLE IF NOT EXISTS asset_images (
                id TEXT PRIMARY KEY,
                card_id TEXT,
                image_path TEXT,
                image_type TEXT,
                is_cover INTEGER DEFAULT 0,
                sort_order INTEGER DEFAULT 0,
                FOREIGN KEY(card_id) REFERENCES asset_cards(id)
            );

            CREATE TABLE IF NOT EXISTS analysis_history (
                id TEXT PRIMARY KEY,
                source_path TEXT,
                kind TEXT,
                display_name TEXT,
                recognized_at TEXT,
                confidence REAL,
                file_count INTEGER DEFAULT 0,
                total_size INTEGER DEFAULT 0,
                main_file_types_json TEXT,
                main_dirs_json TEXT,
                zh_tags_json TEXT,
                en_tags_json TEXT,
                software_type TEXT,
                version_text TEXT,
                asset_type TEXT,
                summary TEXT,
                cover_image_path TEXT
            );

            CREATE TABLE IF NOT EXISTS asset_issues (
                id TEXT PRIMARY KEY,
                card_id TEXT,
                issue_type TEXT,
                severity TEXT,
                description TEXT,
                is_resolved INTEGER DEFAULT 0,
                created_at TEXT,
                updated_at TEXT
            );

            CREATE TABLE IF NOT EXISTS version_tests (
                id TEXT PRIMARY KEY,
                card_id TEXT,
                software_name TEXT,
                software_version TEXT,
                test_status TEXT,
                test_note TEXT,
                issue_description TEXT,
                test_date TEXT,
                created_at TEXT,
                updated_at TEXT
            );

            CREATE TABLE IF NOT EXISTS asset_entries (
                asset_card_id TEXT PRIMARY KEY,
                is_favorite INTEGER NOT NULL DEFAULT 0,
                publisher TEXT NOT NULL DEFAULT '',
                store_category TEXT NOT NULL DEFAULT '',
                store_version TEXT NOT NULL DEFAULT '',
                store_id TEXT NOT NULL DEFAULT '',
                container_path TEXT NOT NULL DEFAULT '',
                source_size INTEGER NOT NULL DEFAULT 0,
                source_modified_at TEXT,
                preview_version INTEGER NOT NULL DEFAULT 0,
                package_size INTEGER NOT NULL DEFAULT 0,
                hidden_previews TEXT NOT NULL DEFAULT '',
                render_pipeline TEXT,
                license TEXT,
                license_author TEXT NOT NULL DEFAULT '',
                license_source TEXT NOT NULL DEFAULT '',
                manual_overrides TEXT NOT NULL DEFAULT '',
                updated_at TEXT
            );

            CREATE TABLE IF NOT EXISTS app_settings (
                key TEXT PRIMARY KEY,
                value TEXT
            );

            CREATE INDEX IF NOT EXISTS idx_asset_items_card_id ON asset_items(card_id);
            CREATE INDEX IF NOT EXISTS idx_asset_images_card_id ON asset_images(card_id);
            """);

        // unresolved_issues_count, recommended_version_cache and folder_relative_path appear only
        // in these calls, not in the CREATE TABLE text above. ReadAssetCard still checks for them
        // with HasColumn before reading.
        await EnsureColumnAsync(connection, "asset_cards", "original_file_name", "TEXT");
        await EnsureColumnAsync(connection, "asset_cards", "package_code", "TEXT");
        await EnsureColumnAsync(connection, "asset_cards", "total_size", "INTEGER DEFAULT 0");
        await EnsureColumnAsync(connection, "asset_cards", "main_file_types_json", "TEXT");
        await EnsureColumnAsync(connection, "asset_cards", "main_dirs_json", "TEXT");
        await EnsureColumnAsync(connection, "asset_cards", "unresolved_issues_count", "INTEGER DEFAULT 0");
        await EnsureColumnAsync(connection, "asset_cards", "recommended_version_cache", "TEXT");
        await EnsureColumnAsync(connection, "asset_cards", "last_viewed_at", "TEXT");
        await EnsureColumnAsync(connection, "asset_cards", "folder_relative_path", "TEXT");
        await EnsureColumnAsync(connection, "asset_images", "caption", "TEXT");
        // Runs after the column calls so that ReadColumnDefaultsAsync sees the full current column
        // list. A v1 column whose name matches one of the added columns is then copied as well.
        await ImportV1TablesAsync(connection);

        // A failure while clearing thumbnails is swallowed, so startup still reaches the VACUUM
        // step.
        try
        {
            await ThumbnailService.ClearAllAsync(AppDataDirectory);
        }
        catch
        {
        }

        // Opens a second connection while the one above is still in scope. The VACUUM therefore
        // runs on a connection with no open transaction.
        await OptimizeDatabaseAsync();
    }

    /// <summary>
    /// The v1 tables (LocalDatabase.LegacySchema.cs) and the current table each one's rows go to. A column
    /// listed here takes the given SQL over the v1 table; any other current column takes the v1
    /// column of the same name where there is one, else its default.
    /// </summary>
    private static readonly (string V1Table, string Table, (string Column, string Sql)[] Mapped)[] V1Tables =
    [
        ("local_asset_cards", "asset_cards", []),
        ("local_asset_items", "asset_items", [("card_id", "asset_card_id"), ("file_name", "original_name"), ("extension", "file_type"), ("size", "0")]),
        ("local_asset_images", "asset_images", [("card_id", "asset_card_id")]),
        ("local_version_tests", "version_tests", [("card_id", "asset_card_id"), ("software_name", "software_type"), ("test_status", "status"),
            ("test_note", "COALESCE(solution, '')"), ("issue_description", "COALESCE(problem_description, '')"), ("test_date", "created_at")]),
        ("local_issues", "asset_issues", [("card_id", "asset_card_id"), ("issue_type", "COALESCE(issue_type, '')"), ("severity", "''"), ("description", "COALESCE(description, '')")]),
        ("local_asset_extras", "asset_entries", [("asset_card_id", "card_id")]),
    ];

    /// <summary>
    /// Brings a v1 library's rows into the current tables once, whether its folder was imported or
    /// the v1 database is opened in place. user_version marks the copy as done, so a second start
    /// adds nothing; the v1 tables stay as they are. A NULL v1 value takes the current column's
    /// default where it has one.
    /// </summary>
    private static async Task ImportV1TablesAsync(SqliteConnection connection)
    {
        // One transaction covers the version check, every copy and the version bump. If any step
        // throws, the transaction is disposed without a commit, user_version stays 0 and the whole
        // copy is tried again on the next start.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();
        await using (var version = connection.CreateCommand())
        {
            version.Transaction = transaction;
            version.CommandText = "PRAGMA user_version;";
            // A fresh database reports user_version 0, so it also goes through the loop. Every v1
            // table is missing there and skipped, and the version is then set to 1. Returning here
            // disposes the transaction without writing anything.
            if (Convert.ToInt64(await version.ExecuteScalarAsync()) > 0) return;
        }

        foreach (var (v1Table, table, mapped) in V1Tables)
        {
            // ReadColumnDefaultsAsync returns an empty dictionary for a table that does not exist,
            // so a library without this v1 table skips it.
            var v1Columns = await ReadColumnDefaultsAsync(connection, transaction, v1Table);
            if (v1Columns.Count == 0) continue;
            var columns = new List<string>();
            var values = new List<string>();
            // The loop walks the current table's columns, not the v1 ones. A mapped SQL expression
            // wins. Otherwise a column is copied only when the v1 table has a column of the same
            // name, compared ignoring case.
            foreach (var (column, fallback) in await ReadColumnDefaultsAsync(connection, transaction, table))
            {
                // FirstOrDefault over the tuple array returns a default tuple when nothing
                // matches, and its Sql field is null in that case.
                var sql = mapped.FirstOrDefault(m => m.Column == column).Sql;
                if (sql is null && !v1Columns.ContainsKey(column)) continue;
                columns.Add(QuoteIdentifier(column));
                values.Add(sql ?? (fallback is null ? QuoteIdentifier(column) : $"COALESCE({QuoteIdentifier(column)}, {fallback})"));
            }
            // INSERT OR IGNORE skips any v1 row that would break a constraint, such as an id
            // already present in the current table. Rows already in the current table are
            // therefore kept, not overwritten.
            await ExecuteAsync(connection, transaction,
                $"INSERT OR IGNORE INTO {table} ({string.Join(", ", columns)}) SELECT {string.Join(", ", values)} FROM {v1Table};");
        }

        // Set only after every table has been copied and inside the same transaction, so the
        // marker and the rows commit together.
        await ExecuteAsync(connection, transaction, "PRAGMA user_version = 1;");
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Each column's name (looked up ignoring case) and declared default; empty when the table does
    /// not exist.
    /// </summary>
    private static async Task<Dictionary<string, string?>> ReadColumnDefaultsAsync(SqliteConnection connection, SqliteTransaction? transaction, string table)
    {
        // Keys ignore case, so a v1 column spelled with different case still matches the current
        // column.
        var columns = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA table_info({QuoteIdentifier(table)});";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns[reader.GetString(1)] = reader.IsDBNull(4) ? null : reader.GetString(4);
        return columns;
    }

    /// <summary>
    /// Inserts a new card, or overwrites every field except created_at when the id already exists,
    /// so the first creation time is kept. Tag lists, file-type counts and dirs are stored as JSON,
    /// booleans as 1 or 0, and dates in the ToSql text format. A null LastViewedAt is stored as
    /// NULL.
    /// </summary>
    public async Task UpsertAssetCardAsync(AssetCard card)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, """
            INSERT INTO asset_cards (
                id, local_path, original_file_name, package_code, title, software_type, software_version, asset_type,
                summary, note, zh_tags_json, en_tags_json, primary_zh_tags_json, primary_en_tags_json,
                secondary_zh_tags_json, secondary_en_tags_json, detected_zh_tags_json, detected_en_tags_json,
                confidence, file_count, folder_count, total_size, main_file_types_json, main_dirs_json,
                has_scene, has_model, has_texture, has_material, has_script_or_blueprint, has_plugin,
                has_animation, has_vfx, has_ui, has_readme, cover_image_path, status, created_at, updated_at, last_viewed_at
            ) VALUES (
                $id, $local_path, $original_file_name, $package_code, $title, $software_type, $software_version, $asset_type,
                $summary, $note, $zh_tags_json, $en_tags_json, $primary_zh_tags_json, $primary_en_tags_json,
                $secondary_zh_tags_json, $secondary_en_tags_json, $detected_zh_tags_json, $detected_en_tags_json,
                $confidence, $file_count, $folder_count, $total_size, $main_file_types_json, $main_dirs_json,
                $has_scene, $has_model, $has_texture, $has_material, $has_script_or_blueprint, $has_plugin,
                $has_animation, $has_vfx, $has_ui, $has_readme, $cover_image_path, $status, $created_at, $updated_at, $last_viewed_at
            )
            ON CONFLICT(id) DO UPDATE SET
                local_path = excluded.local_path,
                original_file_name = excluded.original_file_name,
                package_code = excluded.package_code,
                title = excluded.title,
                software_type = excluded.software_type,
                software_version = excluded.software_version,
                asset_type = excluded.asset_type,
                summary = excluded.summary,
                note = excluded.note,
                zh_tags_json = excluded.zh_tags_json,
                en_tags_json = excluded.en_tags_json,
                primary_zh_tags_json = excluded.primary_zh_tags_json,
                primary_en_tags_json = excluded.primary_en_tags_json,
                secondary_zh_tags_json = excluded.secondary_zh_tags_json,
                secondary_en_tags_json = excluded.secondary_en_tags_json,
                detected_zh_tags_json = excluded.detected_zh_tags_json,
                detected_en_tags_json = excluded.detected_en_tags_json,
                confidence = excluded.confidence,
                file_count = excluded.file_count,
                folder_count = excluded.folder_count,
                total_size = excluded.total_size,
                main_file_types_json = excluded.main_file_types_json,
                main_dirs_json = excluded.main_dirs_json,
                has_scene = excluded.has_scene,
                has_model = excluded.has_model,
                has_texture = excluded.has_texture,
                has_material = excluded.has_material,
                has_script_or_blueprint = excluded.has_script_or_blueprint,
                has_plugin = excluded.has_plugin,
                has_animation = excluded.has_animation,
                has_vfx = excluded.has_vfx,
                has_ui = excluded.has_ui,
                has_readme = excluded.has_readme,
                cover_image_path = excluded.cover_image_path,
                status = excluded.status,
                updated_at = excluded.updated_at,
                last_viewed_at = excluded.last_viewed_at;
            """,
            ("$id", card.Id),
            ("$local_path", card.LocalPath),
            ("$original_file_name", card.OriginalFileName),
            ("$package_code", card.PackageCode),
            ("$title", card.Title),
            ("$software_type", card.SoftwareType),
            ("$software_version", card.SoftwareVersion),
            ("$asset_type", card.AssetType),
            ("$summary", card.Summary),
            ("$note", card.Note),
            ("$zh_tags_json", ToJson(card.ZhTags)),
            ("$en_tags_json", ToJson(card.EnTags)),
            ("$primary_zh_tags_json", ToJson(card.PrimaryZhTags)),
            ("$primary_en_tags_json", ToJson(card.PrimaryEnTags)),
            ("$secondary_zh_tags_json", ToJson(card.SecondaryZhTags)),
            ("$secondary_en_tags_json", ToJson(card.SecondaryEnTags)),
            ("$detected_zh_tags_json", ToJson(card.DetectedZhTags)),
            ("$detected_en_tags_json", ToJson(card.DetectedEnTags)),
            ("$confidence", card.Confidence),
            ("$file_count", card.FileCount),
            ("$folder_count", card.FolderCount),
            ("$total_size", card.TotalSize),
            ("$main_file_types_json", ToJson(card.MainFileTypes)),
            ("$main_dirs_json", ToJson(card.MainDirs)),
            ("$has_scene", ToSql(card.HasScene)),
            ("$has_model", ToSql(card.HasModel)),
            ("$has_texture", ToSql(card.HasTexture)),
            ("$has_material", ToSql(card.HasMaterial)),
            ("$has_script_or_blueprint", ToSql(card.HasScriptOrBlueprint)),
            ("$has_plugin", ToSql(card.HasPlugin)),
            ("$has_animation", ToSql(card.HasAnimation)),
            ("$has_vfx", ToSql(card.HasVfx)),
            ("$has_ui", ToSql(card.HasUi)),
            ("$has_readme", ToSql(card.HasReadme)),
            ("$cover_image_path", card.CoverImagePath),
            ("$status", card.Status),
            ("$created_at", ToSql(card.CreatedAt)),
            ("$updated_at", ToSql(card.UpdatedAt)),
            ("$last_viewed_at", card.LastViewedAt is { } viewedAt ? ToSql(viewedAt) : null));
    }

    /// <summary>
    /// Delegates with pruning on. SearchAsync also comes here when the query is blank.
    /// </summary>
    public Task<List<AssetCard>> LoadCardsAsync() => LoadCardsAsync(true);

    /// <summary>
    /// Deletes issue and test rows that no longer have a card, then reads every card. After the
    /// connection is closed it can delete zip folders under the user zip root that no card refers
    /// to. Passing false skips only the folder pruning; the orphan rows are still deleted.
    /// </summary>
    public async Task<List<AssetCard>> LoadCardsAsync(bool pruneOrphans)
    {
        var cards = new List<AssetCard>();

        await using (var connection = await OpenAsync())
        {
            // Only issues and tests are cleared here. Rows in asset_items and asset_images that
            // have no card are left alone.
            await ExecuteAsync(connection, null, "DELETE FROM asset_issues WHERE card_id NOT IN (SELECT id FROM asset_cards);");
            await ExecuteAsync(connection, null, "DELETE FROM version_tests WHERE card_id NOT IN (SELECT id FROM asset_cards);");

            await using var cmd = connection.CreateCommand();
            // Dates are stored as "yyyy-MM-dd HH:mm:ss" text, so sorting the text gives time
            // order: newest update first, then newest creation.
            cmd.CommandText = "SELECT * FROM asset_cards ORDER BY updated_at DESC, created_at DESC;";
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                cards.Add(ReadAssetCard(reader));
            }
        }

        // Pruning happens only for the database at the default root. An instance opened on any
        // other root never deletes folders.
        if (pruneOrphans && string.Equals(AppDataDirectory, AppDataPaths.Root, StringComparison.OrdinalIgnoreCase))
        {
            var root = CoverEmbeddedZipService.GetUserZipRoot(AppDataDirectory);
            if (Directory.Exists(root))
            {
                // A folder named after a card's id is always kept. Cards with a blank id add no
                // entry.
                var activeDirs = new HashSet<string>(
                    cards.Where(c => !string.IsNullOrWhiteSpace(c.Id)).Select(c => Path.Combine(root, c.Id)),
                    StringComparer.OrdinalIgnoreCase);

                // Collects the paths that cards reference through LocalPath, so a folder a card
                // points into survives even when its name is not a card id.
                var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var card in cards)
                {
                    CoverEmbeddedZipService.AddReferenced(active, card.LocalPath);
                }

                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    try
                    {
                        // A folder is deleted only when it matches no card id and lies under no
                        // referenced path. Each deletion failure is swallowed, so one locked
                        // folder does not stop the rest.
                        if (!activeDirs.Contains(dir) && !CoverEmbeddedZipService.IsUnder(dir, active))
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        return cards;
    }

    /// <summary>
    /// Runs the three detail queries on a single connection. Items are not loaded by this method.
    /// </summary>
    public async Task LoadCardDetailsAsync(AssetCard card)
    {
        await using var connection = await OpenAsync();
        card.Images = await LoadImagesAsync(connection, card.Id);
        card.VersionTests = await LoadTestsAsync(connection, card.Id);
        card.Issues = await LoadIssuesAsync(connection, card.Id);
        // Images, tests and issues replace whatever lists the card held. Fallbacks are applied again in
        // case the card was built outside ReadAssetCard.
        ApplyTagFallbacks(card);
    }

    /// <summary>
    /// Returns cleaned relative paths in database order. Unlike LoadItemsAsync it does not sort,
    /// deduplicate or change slashes, and it only drops blank paths.
    /// </summary>
    public async Task<List<string>> LoadItemPathsAsync(string cardId)
    {
        var paths = new List<string>();

        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT relative_path FROM asset_items WHERE card_id = $card_id;";
        cmd.Parameters.AddWithValue("$card_id", cardId);
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var rel = TextCleaner.Clean(reader.GetString(0));
            if (!string.IsNullOrWhiteSpace(rel))
            {
                paths.Add(rel);
            }
        }

        return paths;
    }

    /// <summary>
    /// Counts unresolved issues across all cards. Only rows whose is_resolved is exactly 0 are
    /// counted.
    /// </summary>
    public async Task<int> GetUnresolvedIssuesCountAsync()
    {
        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM asset_issues WHERE is_resolved = 0;";
        var result = await cmd.ExecuteScalarAsync();
        // COUNT always yields a row, but a null or DBNull result is still mapped to 0.
        return result is null or DBNull ? 0 : Convert.ToInt32(result);
    }

    public async Task<int> GetTotalImagesCountAsync()
    {
        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        // In SQLite, NULL != 'cover' evaluates to NULL, so images with a NULL image_type are not
        // counted either.
        cmd.CommandText = "SELECT COUNT(1) FROM asset_images WHERE image_type != 'cover';";
        var result = await cmd.ExecuteScalarAsync();
        return result is null or DBNull ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// Deletes the card's images, issues, items and tests, then the card itself, all in one
    /// transaction, so a failure leaves everything in place. Rows in asset_entries and
    /// analysis_history keyed to the card are not touched.
    /// </summary>
    public async Task DeleteAssetCardAsync(string cardId)
    {
        await using var connection = await OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        await DeleteByCardIdAsync(connection, transaction, cardId);

        await using var cmd = connection.CreateCommand();
        // BeginTransactionAsync returns a DbTransaction, so it is cast back to the SQLite type the
        // command needs.
        cmd.Transaction = transaction as SqliteTransaction;
        cmd.CommandText = "DELETE FROM asset_cards WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", cardId);
        await cmd.ExecuteNonQueryAsync();

        await transaction.CommitAsync();
    }

    /// <summary>
    /// The query is trimmed first. An empty result after trimming returns the full card list with
    /// pruning, as LoadCardsAsync() does.
    /// </summary>
    public async Task<List<AssetCard>> SearchAsync(string query)
    {
        query = query.Trim();

        if (string.IsNullOrWhiteSpace(query))
        {
            return await LoadCardsAsync();
        }

        var cards = new List<AssetCard>();
        // The query is wrapped in % for a contains-match. Any % or _ the user types keeps its LIKE
        // wildcard meaning, since no ESCAPE clause is given.
        var like = $"%{query}%";

        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();

        // COLLATE NOCASE folds only ASCII letters. The JSON columns are searched as raw text, so a
        // query can also match quotes, brackets or escaped characters inside the stored JSON.
        cmd.CommandText = """
            SELECT * FROM asset_cards
            WHERE
                id LIKE $like COLLATE NOCASE OR
                local_path LIKE $like COLLATE NOCASE OR
                original_file_name LIKE $like COLLATE NOCASE OR
                package_code LIKE $like COLLATE NOCASE OR
                title LIKE $like COLLATE NOCASE OR
                software_type LIKE $like COLLATE NOCASE OR
                software_version LIKE $like COLLATE NOCASE OR
                asset_type LIKE $like COLLATE NOCASE OR
                summary LIKE $like COLLATE NOCASE OR
                note LIKE $like COLLATE NOCASE OR
                zh_tags_json LIKE $like COLLATE NOCASE OR
                en_tags_json LIKE $like COLLATE NOCASE OR
                primary_zh_tags_json LIKE $like COLLATE NOCASE OR
                primary_en_tags_json LIKE $like COLLATE NOCASE OR
                secondary_zh_tags_json LIKE $like COLLATE NOCASE OR
                secondary_en_tags_json LIKE $like COLLATE NOCASE OR
                detected_zh_tags_json LIKE $like COLLATE NOCASE OR
                detected_en_tags_json LIKE $like COLLATE NOCASE OR
                main_file_types_json LIKE $like COLLATE NOCASE OR
                main_dirs_json LIKE $like COLLATE NOCASE OR
                status LIKE $like COLLATE NOCASE
            ORDER BY updated_at DESC, created_at DESC;
            """;
        cmd.Parameters.AddWithValue("$like", like);

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            cards.Add(ReadAssetCard(reader));
        }

        return cards;
    }

    /// <summary>
    /// A limit of 0 or less returns an empty list without opening a connection. Rows come newest
    /// first by the recognized_at text.
    /// </summary>
    public async Task<List<AnalysisHistoryRow>> LoadAnalysisHistoryAsync(int limit = 80)
    {
        var list = new List<AnalysisHistoryRow>();

        if (limit <= 0)
        {
            return list;
        }

        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, source_path, kind, display_name, recognized_at, confidence, file_count, total_size,
                   main_file_types_json, main_dirs_json, zh_tags_json, en_tags_json, software_type, version_text,
                   asset_type, summary, cover_image_path
            FROM analysis_history
            ORDER BY recognized_at DESC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$limit", limit);
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // An unparseable recognized_at becomes the current time. Invalid or empty JSON becomes
            // an empty dictionary or list. Only cover_image_path has a NULL check; the other text
            // columns are read directly.
            var row = new AnalysisHistoryRow
            {
                Id = reader.GetString(0),
                SourcePath = reader.GetString(1),
                Kind = reader.GetString(2),
                DisplayName = reader.GetString(3),
                CreatedAt = DateTime.TryParse(reader.GetString(4), out var t) ? t : DateTime.Now,
                Confidence = Convert.ToDouble(reader.GetValue(5)),
                FileCount = Convert.ToInt32(reader.GetValue(6)),
                TotalSize = Convert.ToInt64(reader.GetValue(7)),
                MainFileTypes = DeserializeJson<Dictionary<string, int>>(reader.GetString(8)) ?? new(),
                MainDirs = DeserializeJson<List<string>>(reader.GetString(9)) ?? new(),
                SoftwareType = reader.GetString(12),
                VersionText = reader.GetString(13),
                AssetType = reader.GetString(14),
                Summary = reader.GetString(15),
                CoverImagePath = reader.IsDBNull(16) ? "" : reader.GetString(16)
            };
            // The tag lists are filled after the initializer so that each one can pass through
            // TextCleaner.CleanList.
            row.ZhTags = TextCleaner.CleanList(DeserializeJson<List<string>>(reader.GetString(10)) ?? new());
            row.EnTags = TextCleaner.CleanList(DeserializeJson<List<string>>(reader.GetString(11)) ?? new());
            list.Add(row);
        }

        return list;
    }

    /// <summary>
    /// Despite the name, this is an upsert: a row with an existing id has every column replaced,
    /// recognized_at included.
    /// </summary>
    public async Task AddAnalysisHistoryAsync(AnalysisHistoryRow row)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, """
            INSERT INTO analysis_history (id, source_path, kind, display_name, recognized_at, confidence, file_count, total_size,
                                          main_file_types_json, main_dirs_json, zh_tags_json, en_tags_json, software_type, version_text,
                                          asset_type, summary, cover_image_path)
            VALUES ($id, $source_path, $kind, $display_name, $recognized_at, $confidence, $file_count, $total_size,
                    $main_file_types_json, $main_dirs_json, $zh_tags_json, $en_tags_json, $software_type, $version_text,
                    $asset_type, $summary, $cover_image_path)
            ON CONFLICT(id) DO UPDATE SET
                source_path = excluded.source_path,
                kind = excluded.kind,
                display_name = excluded.display_name,
                recognized_at = excluded.recognized_at,
                confidence = excluded.confidence,
                file_count = excluded.file_count,
                total_size = excluded.total_size,
                main_file_types_json = excluded.main_file_types_json,
                main_dirs_json = excluded.main_dirs_json,
                zh_tags_json = excluded.zh_tags_json,
                en_tags_json = excluded.en_tags_json,
                software_type = excluded.software_type,
                version_text = excluded.version_text,
                asset_type = excluded.asset_type,
                summary = excluded.summary,
                cover_image_path = excluded.cover_image_path;
            """,
            ("$id", row.Id), ("$source_path", row.SourcePath), ("$kind", row.Kind), ("$display_name", row.DisplayName), ("$recognized_at", ToSql(row.CreatedAt)),
            ("$confidence", row.Confidence), ("$file_count", row.FileCount), ("$total_size", row.TotalSize),
            ("$main_file_types_json", ToJson(row.MainFileTypes)), ("$main_dirs_json", ToJson(row.MainDirs)),
            ("$zh_tags_json", ToJson(row.ZhTags)), ("$en_tags_json", ToJson(row.EnTags)),
            ("$software_type", row.SoftwareType), ("$version_text", row.VersionText), ("$asset_type", row.AssetType), ("$summary", row.Summary), ("$cover_image_path", row.CoverImagePath));
    }

    /// <summary>
    /// The key is stored with SQLite's default case-sensitive comparison, so keys differing only in
    /// case become separate rows.
    /// </summary>
    public async Task UpsertSettingAsync(string key, string value)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, """
            INSERT INTO app_settings (key, value)
            VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """,
            ("$key", key),
            ("$value", value));
    }

    /// <summary>
    /// The dictionary ignores case, so when two stored keys differ only in case, the one read last
    /// wins.
    /// </summary>
    public async Task<Dictionary<string, string>> LoadSettingsAsync()
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        await using var connection = await OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM app_settings;";
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            dict[reader.GetString(0)] = reader.GetString(1);
        }

        return dict;
    }

    /// <summary>
    /// The id is only trimmed. Paths lose control characters and get forward slashes, and other
    /// text goes through TextCleaner.Clean. NULL text becomes "". The three optional columns are
    /// checked with HasColumn because the reader's column set depends on the table's actual schema.
    /// </summary>
    private static AssetCard ReadAssetCard(SqliteDataReader reader)
    {
        var card = new AssetCard
        {
            Id = ReadTrimmed(reader, "id"),
            LocalPath = ReadPath(reader, "local_path"),
            OriginalFileName = ReadPath(reader, "original_file_name"),
            PackageCode = Read(reader, "package_code"),
            Title = Read(reader, "title"),
            SoftwareType = Read(reader, "software_type"),
            SoftwareVersion = Read(reader, "software_version"),
            AssetType = Read(reader, "asset_type"),
            Summary = Read(reader, "summary"),
            Note = Read(reader, "note")
        };

        // Empty, malformed or JSON-null tag text becomes an empty list before cleaning.
        card.ZhTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "zh_tags_json")) ?? new());
        card.EnTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "en_tags_json")) ?? new());
        card.PrimaryZhTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "primary_zh_tags_json")) ?? new());
        card.PrimaryEnTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "primary_en_tags_json")) ?? new());
        card.SecondaryZhTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "secondary_zh_tags_json")) ?? new());
        card.SecondaryEnTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "secondary_en_tags_json")) ?? new());
        card.DetectedZhTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "detected_zh_tags_json")) ?? new());
        card.DetectedEnTags = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "detected_en_tags_json")) ?? new());
        card.Confidence = ReadDouble(reader, "confidence");
        card.FileCount = ReadInt(reader, "file_count");
        card.FolderCount = ReadInt(reader, "folder_count");
        card.TotalSize = ReadLong(reader, "total_size");
        // Keys that become equal after cleaning, or differ only in case, are merged by summing.
        // For example, {"FBX":2,"fbx":3} gives one entry with 5, under the first spelling met.
        card.MainFileTypes = SanitizeTypeCounts(DeserializeJson<Dictionary<string, int>>(ReadRaw(reader, "main_file_types_json")) ?? new());
        card.MainDirs = TextCleaner.CleanList(DeserializeJson<List<string>>(ReadRaw(reader, "main_dirs_json")) ?? new());
        card.HasScene = ReadBool(reader, "has_scene");
        card.HasModel = ReadBool(reader, "has_model");
        card.HasTexture = ReadBool(reader, "has_texture");
        card.HasMaterial = ReadBool(reader, "has_material");
        card.HasScriptOrBlueprint = ReadBool(reader, "has_script_or_blueprint");
        card.HasPlugin = ReadBool(reader, "has_plugin");
        card.HasAnimation = ReadBool(reader, "has_animation");
        card.HasVfx = ReadBool(reader, "has_vfx");
        card.HasUi = ReadBool(reader, "has_ui");
        card.HasReadme = ReadBool(reader, "has_readme");
        card.CoverImagePath = ReadPath(reader, "cover_image_path");
        card.Status = Read(reader, "status");
        card.CreatedAt = ReadDate(reader, "created_at");
        card.UpdatedAt = ReadDate(reader, "updated_at");
        card.LastViewedAt = ReadNullableDate(reader, "last_viewed_at");
        // A NULL folder_relative_path gives null, which is kept apart from the empty string
        // ReadPath would return.
        card.FolderRelativePath = HasColumn(reader, "folder_relative_path") && !reader.IsDBNull(reader.GetOrdinal("folder_relative_path"))
            ? ReadPath(reader, "folder_relative_path")
            : null;
        // A missing unresolved_issues_count column gives 0.
        card.UnresolvedIssuesCount = HasColumn(reader, "unresolved_issues_count") ? ReadInt(reader, "unresolved_issues_count") : 0;
        card.RecommendedVersionCache = HasColumn(reader, "recommended_version_cache") && !reader.IsDBNull(reader.GetOrdinal("recommended_version_cache"))
            ? Read(reader, "recommended_version_cache")
            : null;
        // Fallbacks run after every tag list is read, because the secondary lists depend on the
        // primary ones.
        ApplyTagFallbacks(card);
        return card;
    }

    /// <summary>
    /// Only empty lists are filled. With 8 ZhTags a–h and no stored primary or secondary tags,
    /// primary becomes a–f and secondary becomes g–h. Primary is filled first, so secondary
    /// excludes the derived primary tags. Contains compares case-sensitively.
    /// </summary>
    private static void ApplyTagFallbacks(AssetCard card)
    {
        if (card.PrimaryZhTags.Count == 0)
        {
            card.PrimaryZhTags = card.ZhTags.Take(6).ToList();
        }

        if (card.PrimaryEnTags.Count == 0)
        {
            card.PrimaryEnTags = card.EnTags.Take(6).ToList();
        }

        if (card.SecondaryZhTags.Count == 0)
        {
            card.SecondaryZhTags = card.ZhTags.Where(t => !card.PrimaryZhTags.Contains(t)).ToList();
        }

        if (card.SecondaryEnTags.Count == 0)
        {
            card.SecondaryEnTags = card.EnTags.Where(t => !card.PrimaryEnTags.Contains(t)).ToList();
        }
    }

    /// <summary>
    /// Items are sorted by path ignoring case, and rows with a blank path are dropped. Rows whose
    /// paths normalise to the same key are treated as duplicates, and only the first in sort order
    /// is kept.
    /// </summary>
    private static async Task<List<AssetItem>> LoadItemsAsync(SqliteConnection connection, string cardId)
{
    var items = new List<AssetItem>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    await using var cmd = connection.CreateCommand();
    cmd.CommandText = "SELECT * FROM asset_items WHERE card_id = $card_id ORDER BY relative_path COLLATE NOCASE;";
    cmd.Parameters.AddWithValue("$card_id", cardId);

    await using var reader = await cmd.ExecuteReaderAsync();

    while (await reader.ReadAsync())
    {
        var item = new AssetItem
        {
            Id = Read(reader, "id"),
            AssetCardId = Read(reader, "card_id"),
            RelativePath = ReadPath(reader, "relative_path"),
            OriginalName = ReadPath(reader, "file_name"),
            FileType = Read(reader, "extension"),
            Size = Convert.ToInt64(reader.GetValue(reader.GetOrdinal("size"))),
            IsFolder = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("is_folder"))) == 1
        };
        // The blank-path check runs before normalisation, so an empty path never becomes a key.
        if (string.IsNullOrWhiteSpace(item.RelativePath)) continue;

        var key = ItemPathNormalizer.Normalize(item.RelativePath);

        // HashSet.Add returns false for a key already seen, which skips the duplicate.
        if (!seen.Add(key))
        {
            continue;
        }

        items.Add(item);
    }

    return items;
}

    /// <summary>
    /// The cover image comes first, then the rest by ascending sort_order.
    /// </summary>
    private static async Task<List<AssetImage>> LoadImagesAsync(SqliteConnection connection, string cardId)
    {
        var images = new List<AssetImage>();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM asset_images WHERE card_id = $card_id ORDER BY is_cover DESC, sort_order ASC;";
        cmd.Parameters.AddWithValue("$card_id", cardId);

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            images.Add(ImageFromReader(reader));
        }

        return images;
    }

    /// <summary>
    /// Columns are read by name, so the result set has to include caption. A NULL caption becomes
    /// "". Only is_cover equal to 1 counts as a cover.
    /// </summary>
    internal static AssetImage ImageFromReader(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        AssetCardId = reader.GetString(reader.GetOrdinal("card_id")),
        ImagePath = ReadPath(reader, "image_path"),
        ImageType = reader.GetString(reader.GetOrdinal("image_type")),
        Caption = ReadRaw(reader, "caption"),
        IsCover = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("is_cover"))) == 1,
        SortOrder = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("sort_order")))
    };

    /// <summary>
    /// Newest first by the test_date text. During the v1 import that column is taken from the old
    /// created_at.
    /// </summary>
    private static async Task<List<VersionTest>> LoadTestsAsync(SqliteConnection connection, string cardId)
    {
        var tests = new List<VersionTest>();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM version_tests WHERE card_id = $card_id ORDER BY test_date DESC;";
        cmd.Parameters.AddWithValue("$card_id", cardId);

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            tests.Add(TestFromReader(reader));
        }

        return tests;
    }

    /// <summary>
    /// Maps software_name to SoftwareType, test_note to Solution and issue_description to
    /// ProblemDescription, the reverse of the v1 column mapping. Unparseable dates become the
    /// current time.
    /// </summary>
    internal static VersionTest TestFromReader(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")),
        AssetCardId = reader.GetString(reader.GetOrdinal("card_id")),
        SoftwareType = reader.GetString(reader.GetOrdinal("software_name")),
        SoftwareVersion = reader.GetString(reader.GetOrdinal("software_version")),
        Status = reader.GetString(reader.GetOrdinal("test_status")),
        Solution = reader.GetString(reader.GetOrdinal("test_note")),
        ProblemDescription = reader.GetString(reader.GetOrdinal("issue_description")),
        CreatedAt = ReadDate(reader, "created_at"),
        UpdatedAt = ReadDate(reader, "updated_at")
    };

    /// <summary>
    /// Newest first by the created_at text. Only is_resolved equal to 1 counts as resolved.
    /// </summary>
    private static async Task<List<AssetIssue>> LoadIssuesAsync(SqliteConnection connection, string cardId)
    {
        var issues = new List<AssetIssue>();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM asset_issues WHERE card_id = $card_id ORDER BY created_at DESC;";
        cmd.Parameters.AddWithValue("$card_id", cardId);

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            issues.Add(new AssetIssue
            {
                Id = reader.GetString(reader.GetOrdinal("id")),
                AssetCardId = reader.GetString(reader.GetOrdinal("card_id")),
                IssueType = reader.GetString(reader.GetOrdinal("issue_type")),
                Severity = reader.GetString(reader.GetOrdinal("severity")),
                Description = reader.GetString(reader.GetOrdinal("description")),
                IsResolved = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("is_resolved"))) == 1,
                CreatedAt = ReadDate(reader, "created_at"),
                UpdatedAt = ReadDate(reader, "updated_at")
            });
        }

        return issues;
    }

    /// <summary>
    /// SqliteConnectionFactory.Open runs synchronously; the Task only matches the awaiting callers.
    /// </summary>
    internal Task<SqliteConnection> OpenAsync()
    {
        // Each call returns a new connection that the caller owns and disposes.
        return Task.FromResult(SqliteConnectionFactory.Open(ConnectionString));
    }

    /// <summary>
    /// Clears the four child tables for one card. It runs inside the caller's transaction when one
    /// is given, and the card row itself is left to the caller.
    /// </summary>
    private static async Task DeleteByCardIdAsync(SqliteConnection connection, DbTransaction? transaction, string cardId)
    {
        await ExecuteAsync(connection, transaction, "DELETE FROM asset_images WHERE card_id = $card_id;", ("$card_id", cardId));
        await ExecuteAsync(connection, transaction, "DELETE FROM asset_issues WHERE card_id = $card_id;", ("$card_id", cardId));
        await ExecuteAsync(connection, transaction, "DELETE FROM asset_items WHERE card_id = $card_id;", ("$card_id", cardId));
        await ExecuteAsync(connection, transaction, "DELETE FROM version_tests WHERE card_id = $card_id;", ("$card_id", cardId));
    }

    /// <summary>
    /// Runs the same two orphan deletions that LoadCardsAsync performs, optionally inside a
    /// transaction.
    /// </summary>
    private static async Task ClearOrphanReferencesAsync(SqliteConnection connection, DbTransaction? transaction = null)
    {
        await ExecuteAsync(connection, transaction, "DELETE FROM asset_issues WHERE card_id NOT IN (SELECT id FROM asset_cards);");
        await ExecuteAsync(connection, transaction, "DELETE FROM version_tests WHERE card_id NOT IN (SELECT id FROM asset_cards);");
    }

    /// <summary>
    /// Paths are cleaned, switched to forward slashes and compared ignoring case. Any error ends
    /// the read and returns whatever was collected so far, possibly an empty set.
    /// </summary>
    public async Task<HashSet<string>> GetReferencedImagesAsync()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            await using var connection = await OpenAsync();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT image_path FROM asset_images;";
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var path = TextCleaner.Clean(reader.GetString(0)).Replace('\\', '/');
                if (!string.IsNullOrWhiteSpace(path))
                {
                    set.Add(path);
                }
            }
        }
        catch
        {
        }

        return set;
    }

    /// <summary>
    /// Runs on a fresh connection with no transaction open, since VACUUM cannot run inside a
    /// transaction. It rewrites the whole database file.
    /// </summary>
    public async Task OptimizeDatabaseAsync()
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, "VACUUM;");
    }

    /// <summary>
    /// Removes control characters, switches backslashes to forward slashes, then trims. For
    /// example, " C:\A\b.png\n" becomes "C:/A/b.png".
    /// </summary>
    private static string ReadPath(SqliteDataReader reader, string name)
    {
        return new string(ReadRaw(reader, name).Where(c => !char.IsControl(c)).ToArray()).Replace('\\', '/').Trim();
    }

    /// <summary>
    /// NULL becomes "", and any other value goes through TextCleaner.Clean.
    /// </summary>
    private static string Read(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? "" : TextCleaner.Clean(reader.GetString(ordinal));
    }

    /// <summary>
    /// Trims whitespace only, with no further cleaning, so ids keep their exact characters.
    /// </summary>
    private static string ReadTrimmed(SqliteDataReader reader, string name)
    {
        return ReadRaw(reader, name).Trim();
    }

    /// <summary>
    /// The base of the text helpers: NULL becomes "" and anything else is returned unchanged.
    /// </summary>
    private static string ReadRaw(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
    }

    /// <summary>
    /// Skips keys that are blank after cleaning and sums the counts of keys that collide.
    /// </summary>
    private static Dictionary<string, int> SanitizeTypeCounts(Dictionary<string, int> value)
    {
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var kv in value)
        {
            var key = TextCleaner.Clean(kv.Key);
            if (string.IsNullOrWhiteSpace(key)) continue;
            dict[key] = dict.TryGetValue(key, out var old) ? old + kv.Value : kv.Value;
        }

        return dict;
    }

    private static int ReadInt(SqliteDataReader reader, string name) =>
        Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)));

    private static long ReadLong(SqliteDataReader reader, string name) =>
        Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)));

    private static double ReadDouble(SqliteDataReader reader, string name) =>
        Convert.ToDouble(reader.GetValue(reader.GetOrdinal(name)));

    /// <summary>
    /// Only the value 1 is true. Every other number, such as 2, reads as false.
    /// </summary>
    private static bool ReadBool(SqliteDataReader reader, string name) =>
        Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name))) == 1;

    private static string ToJson<T>(T value) =>
        JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// Blank input, malformed JSON or a type mismatch returns default, which is null for the list
    /// and dictionary types. Callers then substitute an empty collection.
    /// </summary>
    private static T? DeserializeJson<T>(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return default;

        try
        {
            return JsonSerializer.Deserialize<T>(value, JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    private static int ToSql(bool value) => value ? 1 : 0;

    /// <summary>
    /// Stores whole seconds with no time zone, so milliseconds are dropped. The fixed-width layout
    /// keeps the text ORDER BY clauses in time order.
    /// </summary>
    private static string ToSql(DateTime value) =>
        value.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Empty or unparseable text becomes DateTime.Now, so a card with no stored date shows the time
    /// it was loaded.
    /// </summary>
    private static DateTime ReadDate(SqliteDataReader reader, string name)
    {
        return DateTime.TryParse(Read(reader, name), out var date) ? date : DateTime.Now;
    }

    /// <summary>
    /// Empty or unparseable text becomes null.
    /// </summary>
    private static DateTime? ReadNullableDate(SqliteDataReader reader, string name)
    {
        return DateTime.TryParse(Read(reader, name), out var date) ? date : null;
    }

    /// <summary>
    /// A linear scan of the reader's column names, ignoring case. It lets ReadAssetCard tolerate
    /// result sets that lack the optional columns.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string name)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (reader.GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
