/*
 * Keeps the local library of asset packages in SQLite through LocalDatabase, with image files
 * under its Images folder. Most public methods first await EnsureAsync, so the list tables and the
 * newer asset_entries columns exist before any query runs. That check runs once per instance
 * unless ResetSchemaFlag clears it. LoadAsync joins cards, extras, images and version tests in
 * memory by card id. SaveAnalyzedAsync writes a re-analysed package back and carries over what the
 * user set by hand. Other methods move paths to a new root, search image paths, manage screenshots
 * and hidden previews, clear the library, and keep named lists of cards.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Analysis;
using BraroLio.Core.Data;
using BraroLio.Core.Import;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Library;

/// <summary>
/// 本地资源包仓库：包信息、扩展信息、图片、版本测试与清单都存于本地 SQLite，
/// 预览图与截图放在 Images 下各自独立的目录。
/// </summary>
public sealed partial class AssetLibraryStore
{
    /// <summary>
    /// Both image folders sit under the database's Images directory, so DeleteManagedFiles only
    /// removes files inside it. ClearAllAsync deletes these two folders as a whole.
    /// </summary>
    public string PreviewsDirectory => Path.Combine(Database.ImagesDirectory, "Previews");
    public string ScreenshotsDirectory => Path.Combine(Database.ImagesDirectory, "Screenshots");

    /// <summary>每个仓库包自己的预览图文件夹。</summary>
    public string PreviewFolderFor(string cardId) => Path.Combine(PreviewsDirectory, cardId);

    /// <summary>每个仓库包自己的截图文件夹。</summary>
    public string ScreenshotFolderFor(string cardId) => Path.Combine(ScreenshotsDirectory, cardId);

    /// <summary>库清空整个数据库后重置就绪标记，下次加载会重建表。</summary>
    public void ResetSchemaFlag() => _ensured = false;

    /// <summary>
    /// 建好清单表，并补齐 asset_entries 新增的列（老库自动补齐；列已存在时跳过）。
    /// </summary>
    public async Task EnsureAsync()
    {
        // Fast path without taking the semaphore; once the flag is set, later calls return at
        // once.
        if (_ensured) { return; }
        await _ensureLock.WaitAsync();
        try
        {
            // Checked again inside the lock: a caller that waited while another finished the setup
            // returns here instead of repeating every ALTER check.
            if (_ensured) { return; }
            // The database is initialized before ListsSchema runs and before any column is added
            // to its tables.
            await Database.InitializeAsync();
            // 清单表与清单项表。
            await Database.ExecuteAsync(ListsSchema);
            // local_asset_lists is created without project_id in ListsSchema, so that column
            // always arrives through this step, both in new and in old databases.
            await EnsureColumnAsync("local_asset_lists", "project_id", "TEXT");
            await EnsureColumnAsync("asset_entries", "custom_description", "TEXT");
            // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given, which
            // is why the NOT NULL columns here all carry a DEFAULT.
            await EnsureColumnAsync("asset_entries", "description_mode", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync("asset_entries", "collection", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync("asset_entries", "art_styles", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync("asset_entries", "perspectives", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync("asset_entries", "gest_score", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync("asset_entries", "gest_summary", "TEXT");
            await EnsureColumnAsync("asset_entries", "license_mode", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync("asset_entries", "custom_license", "TEXT");
            await EnsureColumnAsync("asset_entries", "pipeline_source", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync("asset_entries", "custom_pipeline", "TEXT");
            await EnsureColumnAsync("asset_entries", "extension_payload", "TEXT");
            // Set only after every step has succeeded; if any step throws, the flag stays false
            // and the next call runs the whole setup again.
            _ensured = true;
        }
        finally
        {
            // Released in finally, so a failed step cannot leave the semaphore held and block
            // every later EnsureAsync.
            _ensureLock.Release();
        }
    }

    /// <summary>
    /// Adds one column to a table unless a column of that name already exists, with the name
    /// compared ignoring case. When definition is null, the column is added as TEXT NOT NULL
    /// DEFAULT ''.
    /// </summary>
    private async Task EnsureColumnAsync(string table, string column, string? definition)
    {
        var exists = await Database.WithConnectionAsync(async connection =>
        {
            await using var tables = connection.CreateCommand();
            // Looks the table up in sqlite_master first; a non-string result means no table of
            // that name was found.
            tables.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @table;";
            tables.Parameters.AddWithValue("@table", table);
            var value = await tables.ExecuteScalarAsync();
            if (value is not string) { return false; }
            await using var info = connection.CreateCommand();
            info.CommandText = $"PRAGMA table_info({table});";
            await using var reader = await info.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        });

        // The check and the ALTER run on separate connections; callers already serialize them
        // through _ensureLock in EnsureAsync.
        if (!exists)
        {
            await Database.WithConnectionAsync(async connection =>
            {
                await using var command = connection.CreateCommand();
                command.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition ?? "TEXT NOT NULL DEFAULT ''"};";
                await command.ExecuteNonQueryAsync();
                return true;
            });
        }
    }

    /// <summary>
    /// 包内预览图和截图共用 asset_images 表，靠 image_type 区分。
    /// </summary>
    public const string PreviewImageType = "包内预览图";
    /// <summary>
    /// These two stored strings are compared exactly by SaveAnalyzedAsync, ClearAllAsync,
    /// SearchInsideAsync and AddScreenshotAsync to tell previews from screenshots. Rows with any
    /// other image_type count as other images.
    /// </summary>
    public const string ScreenshotImageType = "截图";

    /// <summary>
    /// Guarded by _ensureLock for writes; ResetSchemaFlag clears it without taking the lock.
    /// </summary>
    private bool _ensured;

    /// <summary>
    /// The composite primary key (list_id, card_id) lets a card appear at most once per list, which
    /// AddToListAsync relies on with INSERT OR IGNORE. The card_id index serves lookups by card
    /// across all lists.
    /// </summary>
    private const string ListsSchema =
        "CREATE TABLE IF NOT EXISTS local_asset_lists (\r\n" +
        "  id TEXT PRIMARY KEY,\r\n" +
        "  name TEXT NOT NULL,\r\n" +
        "  created_at TEXT NOT NULL,\r\n" +
        "  updated_at TEXT NOT NULL\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS local_asset_list_items (\r\n" +
        "  list_id TEXT NOT NULL,\r\n" +
        "  card_id TEXT NOT NULL,\r\n" +
        "  added_at TEXT NOT NULL,\r\n" +
        "  PRIMARY KEY (list_id, card_id)\r\n" +
        ");\r\n" +
        "CREATE INDEX IF NOT EXISTS idx_local_asset_list_items_card ON local_asset_list_items(card_id);";

    /// <summary>建表是重复 ALTER/CREATE IF NOT EXISTS，并发会在 SQLite 上靠锁重试
    /// 报 database is locked；就绪标记非线程安全。用信号量串行化。</summary>
    private readonly SemaphoreSlim _ensureLock = new(1, 1);

    /// <summary>
    /// Without an argument, the store uses a new LocalDatabase.
    /// </summary>
    public AssetLibraryStore() : this(new LocalDatabase())
    {
    }

    public AssetLibraryStore(LocalDatabase database) => Database = database;

    /// <summary>
    /// Shared by every method here. All SQL runs through its WithConnectionAsync, and all the row
    /// readers and upserts come from it.
    /// </summary>
    public LocalDatabase Database { get; }

    /// <summary>读入全部仓库包，连同扩展信息、图片与版本测试。</summary>
    public async Task<List<LibraryEntry>> LoadAsync()
    {
        // Four queries run on a single connection: cards, extras, images and version tests. They
        // are then joined in memory instead of with SQL joins.
        await EnsureAsync();

        var entries = await Database.WithConnectionAsync(async connection =>
        {
            await using var cardCommand = connection.CreateCommand();
            // Newest cards come first; cards with the same created_at are ordered by title,
            // ignoring case.
            cardCommand.CommandText = "SELECT * FROM asset_cards ORDER BY created_at DESC, title COLLATE NOCASE;";
            var cards = new List<AssetCard>();
            await using (var reader = await cardCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    cards.Add(Database.AssetFromReader(reader));
                }
            }

            // Keyed by card id, ignoring case. If two extras rows carry the same id, the later row
            // read replaces the earlier one.
            var extras = new Dictionary<string, AssetExtras>(StringComparer.OrdinalIgnoreCase);
            await using (var extrasCommand = connection.CreateCommand())
            {
                extrasCommand.CommandText = "SELECT * FROM asset_entries;";
                await using var reader = await extrasCommand.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var item = ExtrasFromReader(reader);
                    extras[item.CardId] = item;
                }
            }

            var images = new Dictionary<string, List<AssetImage>>(StringComparer.OrdinalIgnoreCase);
            await using (var imagesCommand = connection.CreateCommand())
            {
                imagesCommand.CommandText = "SELECT * FROM asset_images;";
                await using var reader = await imagesCommand.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var image = LocalDatabase.ImageFromReader(reader);
                    // Groups images by card id. The lists keep the order in which rows were read,
                    // since this query has no ORDER BY.
                    if (!images.TryGetValue(image.AssetCardId, out var list))
                    {
                        list = new List<AssetImage>();
                        images[image.AssetCardId] = list;
                    }
                    list.Add(image);
                }
            }

            var tests = new Dictionary<string, List<VersionTest>>(StringComparer.OrdinalIgnoreCase);
            await using (var testsCommand = connection.CreateCommand())
            {
                // Because the rows arrive sorted by test_date descending and are appended in that
                // order, each card's test list runs newest first.
                testsCommand.CommandText = "SELECT * FROM version_tests ORDER BY test_date DESC;";
                await using var reader = await testsCommand.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var test = LocalDatabase.TestFromReader(reader);
                    if (!tests.TryGetValue(test.AssetCardId, out var list))
                    {
                        list = new List<VersionTest>();
                        tests[test.AssetCardId] = list;
                    }
                    list.Add(test);
                }
            }

            // Only cards drive the result; extras, images or tests whose card id has no card row
            // are dropped. A card without an extras row gets a fresh AssetExtras that holds only
            // its CardId, and it gets empty lists for its images and tests.
            return cards.Select(card => new LibraryEntry
                {
                    Card = card,
                    Extras = extras.TryGetValue(card.Id, out var extra) ? extra : new AssetExtras { CardId = card.Id },
                    Images = images.TryGetValue(card.Id, out var imgs) ? imgs : new List<AssetImage>(),
                    VersionTests = tests.TryGetValue(card.Id, out var ts) ? ts : new List<VersionTest>()
                })
                .ToList();
        });

        return entries;
    }

    /// <summary>取仓库里各包的来源路径：包本身所在的位置，以及装着它的压缩包。</summary>
    public async Task<List<string>> LoadSourcePathsAsync()
    {
        await EnsureAsync();
        // Returns a flat list, not keyed by card, so one card can contribute both its local_path
        // and its container_path.
        return await Database.WithConnectionAsync(async connection =>
        {
            var paths = new List<string>();
            await using var command = connection.CreateCommand();
            // Package paths come first, then container paths. Duplicates are kept and empty values
            // are skipped.
            command.CommandText = "SELECT local_path FROM asset_cards WHERE local_path IS NOT NULL AND local_path <> '';";
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    paths.Add(reader.GetString(0));
                }
            }
            await using var imageCommand = connection.CreateCommand();
            imageCommand.CommandText = "SELECT container_path FROM asset_entries WHERE container_path IS NOT NULL AND container_path <> '';";
            await using var imageReader = await imageCommand.ExecuteReaderAsync();
            while (await imageReader.ReadAsync())
            {
                paths.Add(imageReader.GetString(0));
            }
            return paths;
        });
    }

    /// <summary>只读数据库里已有的扩展信息（不创建空行），按仓库包 Id 索引。</summary>
    internal async Task<Dictionary<string, AssetExtras>> LoadExtrasAsync()
    {
        // Unlike LoadAsync, this returns only stored rows. A card without an asset_entries row has
        // no key in the result, and UpdateInfoAsync then builds a default AssetExtras for it.
        await EnsureAsync();
        return await Database.WithConnectionAsync(async connection =>
        {
            var extras = new Dictionary<string, AssetExtras>(StringComparer.OrdinalIgnoreCase);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM asset_entries;";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Keyed by asset_card_id. A later row with the same id replaces an earlier one,
                // because the dictionary ignores case.
                extras[Database.GetString(reader, "asset_card_id")] = ExtrasFromReader(reader);
            }
            return extras;
        });
    }

    /// <summary>
    /// One asset_entries row; the extras fields are read first, then the ones the page edits. A
    /// NULL text reads as "" or null as each property allows.
    /// </summary>
    private AssetExtras ExtrasFromReader(SqliteDataReader reader)
    {
        // A missing value or one that cannot be parsed gives a null SourceModifiedAt instead of an
        // exception.
        var modified = Database.GetStringOrNull(reader, "source_modified_at");
        // A blank license becomes null, so an empty string and a missing license read the same
        // way.
        var license = Database.GetString(reader, "license");
        // The two list fields use different formats: HiddenPreviews is read as a JSON string array
        // through Read, while ManualOverrides is a comma- or semicolon-separated list through
        // ParseHiddenSet. For example, "title; tags" gives {title, tags}.
        return new AssetExtras
        {
            CardId = Database.GetString(reader, "asset_card_id"),
            Publisher = Database.GetString(reader, "publisher"),
            StoreCategory = Database.GetString(reader, "store_category"),
            StoreVersion = Database.GetString(reader, "store_version"),
            StoreId = Database.GetString(reader, "store_id"),
            ContainerPath = Database.GetString(reader, "container_path"),
            SourceSize = Database.GetLong(reader, "source_size"),
            SourceModifiedAt = DateTime.TryParse(modified, out var time) ? time : null,
            PreviewVersion = Database.GetInt(reader, "preview_version"),
            PackageSize = Database.GetLong(reader, "package_size"),
            HiddenPreviews = Read(Database.GetStringOrNull(reader, "hidden_previews")),
            RenderPipeline = Database.GetStringOrNull(reader, "render_pipeline"),
            License = string.IsNullOrWhiteSpace(license) ? null : license,
            LicenseAuthor = Database.GetString(reader, "license_author"),
            LicenseSource = Database.GetString(reader, "license_source"),
            ManualOverrides = new HashSet<string>(ParseHiddenSet(Database.GetStringOrNull(reader, "manual_overrides")), StringComparer.OrdinalIgnoreCase),
            CustomDescription = Database.GetStringOrNull(reader, "custom_description"),
            DescriptionMode = Database.GetString(reader, "description_mode"),
            Collection = Database.GetString(reader, "collection"),
            ArtStyles = Database.GetString(reader, "art_styles"),
            Perspectives = Database.GetString(reader, "perspectives"),
            GestScore = Database.GetInt(reader, "gest_score"),
            GestSummary = Database.GetStringOrNull(reader, "gest_summary"),
            IsFavorite = Database.GetInt(reader, "is_favorite") != 0,
            LicenseMode = Database.GetString(reader, "license_mode"),
            CustomLicense = Database.GetStringOrNull(reader, "custom_license"),
            PipelineSource = AssetSource(Database.GetInt(reader, "pipeline_source")),
            CustomPipeline = Database.GetStringOrNull(reader, "custom_pipeline"),
            ExtensionPayload = Database.GetStringOrNull(reader, "extension_payload")
        };
    }

    /// <summary>
    /// Writes every extras field through UpsertEntryExtrasAsync. HidePreviewAsync and
    /// GuessMissingPipelinesAsync both save through this method.
    /// </summary>
    public async Task SaveExtrasAsync(AssetExtras extras)
    {
        await EnsureAsync();
        await Database.UpsertEntryExtrasAsync(extras);
    }

    /// <summary>只保存描述与许可证信息，不动其它扩展字段。</summary>
    public async Task SaveLicenseAsync(AssetExtras extras)
    {
        await EnsureAsync();
        await Database.UpdateEntryLicenseAsync(extras);
    }

    /// <summary>
    /// Maps a stored integer to PipelineSource and falls back to None for any value the enum does
    /// not define. For example, 99 would read as None, while a defined value is cast directly.
    /// </summary>
    private static PipelineSource AssetSource(long value) =>
        Enum.IsDefined(typeof(PipelineSource), (int)value) ? (PipelineSource)(int)value : PipelineSource.None;

    /// <summary>给构建方式未知的 Unity 旧条目补记为 Unity 包并落库，返回整份列表。</summary>
    public async Task<List<LibraryEntry>> GuessMissingPipelinesAsync(IReadOnlyList<LibraryEntry> entries, CancellationToken cancellationToken = default)
    {
        // ToList copies only the list. The entries and their AssetExtras are the caller's objects,
        // so the change to PipelineSource is visible through the input list as well.
        var result = entries.ToList();
        var missing = result
            .Where(entry => entry.Extras.PipelineSource == PipelineSource.None && entry.Card.SoftwareType == "Unity")
            .ToList();
        foreach (var entry in missing)
        {
            // Cancellation is checked between entries. Entries saved before the cancellation keep
            // their new source in both the database and memory.
            cancellationToken.ThrowIfCancellationRequested();
            entry.Extras.PipelineSource = PipelineSource.UnityPackage;
            try
            {
                // Each entry is saved on its own, so one failed save does not stop the rest.
                await SaveExtrasAsync(entry.Extras);
            }
            catch
            {
                // 持久化失败就不替换，仍回退原条目。
                entry.Extras.PipelineSource = PipelineSource.None;
            }
        }
        return result;
    }

    /// <summary>按包根目录里的文件整理出打开指引；目录不在或读不了时返回 null。</summary>
    public async Task<PackageGuide?> LoadGuideAsync(AssetCard card)
    {
        // Returns null both when there is no local path and when the folder no longer exists.
        var rootPath = card.LocalPath;
        if (rootPath is null || !Directory.Exists(rootPath))
        {
            return null;
        }
        try
        {
            // Any read error gives null, the same as having no guide.
            var files = await Task.Run(() => Directory
                .EnumerateFiles(rootPath, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                .Select(file => Path.GetRelativePath(rootPath, file))
                .ToList());
            // Reads the package's software type from card.SoftwareType to build the guide from the
            // collected file list.
            return PackageGuide.ForLibrary(card.SoftwareType, rootPath, files);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>保存解析结果：包信息、扩展信息与包内预览图一起落库。
    /// 旧条目的 Id、创建时间、备注、状态、收藏与隐藏的预览图始终沿用；respectManualOverrides 时
    /// 用户手填的描述、许可证、构建说明和手动改过的字段也沿用旧条目。</summary>
    public async Task SaveAnalyzedAsync(AssetCard card, AssetExtras extras, IReadOnlyList<SavedPreview> previews, LibraryEntry existing, bool respectManualOverrides = true)
    {
        await EnsureAsync();
        // Here, existing decides what survives re-analysis: the card's id, creation time, note,
        // status, favourite and hidden previews always, and the manual fields only with
        // respectManualOverrides. Collection, art styles and perspectives always come from the
        // new extras, and so does PipelineSource unless the pipeline was set by hand. The passed
        // card and extras objects are changed in place.
        if (existing is not null)
        {
            // The same id updates the same row, so its test records, issues and list memberships
            // stay attached.
            (card.Id, card.CreatedAt, card.Note, card.Status) = (existing.Card.Id, existing.Card.CreatedAt, existing.Card.Note, existing.Card.Status);
            // Favourite and hidden previews always carry over. Without this, re-analysis would
            // bring back previews the user had hidden.
            extras.IsFavorite = existing.Extras.IsFavorite;
            extras.HiddenPreviews = existing.Extras.HiddenPreviews;
            if (respectManualOverrides)
            {
                extras.CustomDescription = existing.Extras.CustomDescription;
                extras.DescriptionMode = existing.Extras.DescriptionMode;
                extras.LicenseMode = existing.Extras.LicenseMode;
                extras.CustomLicense = existing.Extras.CustomLicense;
                extras.CustomPipeline = existing.Extras.CustomPipeline;
                // The fields the user changed by hand keep their values.
                var locked = extras.ManualOverrides = existing.Extras.ManualOverrides;
                if (locked.Contains("title")) card.Title = existing.Card.Title;
                if (locked.Contains("asset_type")) card.AssetType = existing.Card.AssetType;
                if (locked.Contains("software_type")) card.SoftwareType = existing.Card.SoftwareType;
                if (locked.Contains("software_version")) card.SoftwareVersion = existing.Card.SoftwareVersion;
                // The pipeline text and its source are restored together, so a locked pipeline
                // cannot end up with a source that came from the new analysis.
                if (locked.Contains("render_pipeline")) (extras.RenderPipeline, extras.PipelineSource) = (existing.Extras.RenderPipeline, existing.Extras.PipelineSource);
                if (locked.Contains("tags")) (card.ZhTags, card.PrimaryZhTags, card.SecondaryZhTags) = (existing.Card.ZhTags, existing.Card.PrimaryZhTags, existing.Card.SecondaryZhTags);
            }
            // The old preview rows are removed before the new ones are inserted, so re-analysis
            // replaces the previews instead of adding to them. Screenshots are left alone.
            foreach (var image in existing.Images.Where(image => image.ImageType == PreviewImageType).ToList())
            {
                await Database.DeleteAssetImageAsync(image.Id);
            }
        }
        // Card and extras are written before the new previews are inserted. If card.Id came from
        // existing, this updates that row in place.
        await UpdateMetadataAsync(card, extras);
        // The card carries its screenshots and the new previews, as the page shows them.
        card.Images = existing?.Images.Where(image => image.ImageType != PreviewImageType).ToList() ?? new List<AssetImage>();
        // SortOrder follows the order of previews, starting at 0. Caption is the preview's path in
        // the package, the key HidePreviewAsync records.
        for (var index = 0; index < previews.Count; index++)
        {
            // Each preview gets its own UpsertImageAsync call, and whatever that returns is added
            // to card.Images. A failure partway through leaves only the earlier previews stored.
            card.Images.Add(await Database.UpsertImageAsync(new AssetImage
            {
                AssetCardId = card.Id,
                ImageType = PreviewImageType,
                ImagePath = previews[index].FilePath,
                Caption = previews[index].SourcePath,
                SortOrder = index,
                IsExternalLink = false
            }));
        }
    }

    /// <summary>只更新包信息，扩展信息沿用库里已有的。</summary>
    public async Task UpdateInfoAsync(AssetCard card)
    {
        await EnsureAsync();
        // Loads the whole extras table to find one card. If the card has no extras row, a default
        // one with only CardId is passed on.
        var extras = await LoadExtrasAsync();
        await UpdateMetadataAsync(card, extras.TryGetValue(card.Id, out var existing) ? existing : new AssetExtras { CardId = card.Id });
    }

    public async Task UpdateMetadataAsync(AssetCard card, AssetExtras extras)
    {
        await EnsureAsync();
        await Database.UpdateEntryInfoAsync(card, extras);
    }


    /// <summary>
    /// Deletes cards by id and returns how many asset_cards rows were deleted. Ids that are not
    /// found add nothing, and an id repeated within one chunk is counted once.
    /// </summary>
    public async Task<int> RemoveManyAsync(IReadOnlyCollection<string> cardIds, CancellationToken cancellationToken = default)
    {
        await EnsureAsync();
        var removed = 0;
        // 用参数绑定避免拼接 SQL；批量仍一次连接。
        await Database.WithConnectionAsync(async connection =>
        {
            // Batches of 500 keep each statement's bound parameters well below SQLite's limit. For
            // example, 1,200 ids run as three DELETEs of 500, 500 and 200 ids.
            foreach (var chunk in cardIds.Chunk(500))
            {
                // Checked between batches; batches that have already run stay deleted.
                cancellationToken.ThrowIfCancellationRequested();
                await using var command = connection.CreateCommand();
                // Placeholders are numbered again from $p0 in every batch, because each batch uses
                // a fresh command.
                var placeholders = string.Join(",", chunk.Select((_, index) => $"$p{index}"));
                command.CommandText = $"DELETE FROM asset_cards WHERE id IN ({placeholders});";
                for (var index = 0; index < chunk.Length; index++)
                {
                    command.Parameters.AddWithValue($"$p{index}", chunk[index]);
                }
                removed += await command.ExecuteNonQueryAsync();
            }
            return removed;
        });
        return removed;
    }

    /// <summary>改源根目录后，把背着旧根的资源改写到新位置（替换路径前缀）。</summary>
    public async Task RelocateAsync(IReadOnlyList<LibraryEntry> entries, string oldSource, string newSource)
    {
        await EnsureAsync();
        // The trailing separator keeps a sibling folder with a matching prefix from being taken
        // for the old root. For example, with old root C:\Assets, the path C:\Assets2\x does not
        // match C:\Assets\.
        var oldWithSlash = oldSource.EndsWith(Path.DirectorySeparatorChar) ? oldSource : oldSource + Path.DirectorySeparatorChar;
        var newWithSlash = newSource.EndsWith(Path.DirectorySeparatorChar) ? newSource : newSource + Path.DirectorySeparatorChar;
        foreach (var entry in entries)
        {
            var card = entry.Card;
            if (card.LocalPath?.StartsWith(oldWithSlash, StringComparison.OrdinalIgnoreCase) == true)
            {
                // Only the prefix is swapped. For example, old root D:\Old and new root E:\New
                // turn D:\Old\Pack\a into E:\New\Pack\a. Paths outside the old root keep their
                // value.
                card.LocalPath = newWithSlash + card.LocalPath[oldWithSlash.Length..];
            }
            if (card.FolderRelativePath?.StartsWith(oldWithSlash, StringComparison.OrdinalIgnoreCase) == true)
            {
                // FolderRelativePath is not prefixed with the new root. It loses the old root and
                // is rewritten with forward slashes, so D:\Old\Pack\Sub becomes Pack/Sub.
                card.FolderRelativePath = card.FolderRelativePath[oldWithSlash.Length..].Replace(Path.DirectorySeparatorChar, '/');
            }
            if (card.CoverImagePath?.StartsWith(oldWithSlash, StringComparison.OrdinalIgnoreCase) == true)
            {
                card.CoverImagePath = newWithSlash + card.CoverImagePath[oldWithSlash.Length..];
            }
            // Every entry is written back, whether changed or not, each on its own connection. The
            // card objects passed in are already changed before their write.
            await Database.WithConnectionAsync(async connection =>
            {
                await using var command = connection.CreateCommand();
                command.CommandText = "UPDATE asset_cards SET local_path = @root, folder_relative_path = @rel, cover_image_path = @cover WHERE id = @id;";
                // Null paths are stored as SQL NULL.
                command.Parameters.AddWithValue("@root", (object?)card.LocalPath ?? DBNull.Value);
                command.Parameters.AddWithValue("@rel", (object?)card.FolderRelativePath ?? DBNull.Value);
                command.Parameters.AddWithValue("@cover", (object?)card.CoverImagePath ?? DBNull.Value);
                command.Parameters.AddWithValue("@id", card.Id);
                await command.ExecuteNonQueryAsync();
                return true;
            });
        }
    }


    /// <summary>设置页用的全库统计：所有仓库包的截图、试用/问题记录与备注条数。</summary>
    public async Task<AssetLibraryStats> GetStatsAsync()
    {
        await EnsureAsync();
        // Collects every card id and hands the list to the overload that computes statistics for a
        // set of cards.
        var ids = await Database.WithConnectionAsync(async connection =>
        {
            var all = new List<string>();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT id FROM asset_cards;";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                all.Add(reader.GetString(0));
            }
            return all;
        });
        return await GetStatsAsync(ids);
    }

    /// <summary>清空所有仓库数据：先删库目录里的图片文件，再清表，最后删掉预览图与截图目录。返回清掉的包数。</summary>
    public async Task<int> ClearAllAsync()
    {
        await EnsureAsync();
        // The entries are loaded before anything is deleted, because their image paths are needed
        // and their count is the return value.
        var cards = await LoadAsync();
        // Only non-preview image paths are collected here. Preview files are removed when the
        // whole Previews folder is deleted after the tables are cleared.
        var previewFiles = cards
            .SelectMany(entry => entry.Images)
            .Where(image => image.ImageType != PreviewImageType)
            .Select(image => image.ImagePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Deletes only files inside Images; paths that point elsewhere stay on disk.
        DeleteManagedFiles(previewFiles);

        await Database.WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            // One command clears all library tables, with asset_cards last. The local_asset_lists
            // rows themselves are kept, so lists survive but become empty.
            command.CommandText = "DELETE FROM asset_images; DELETE FROM asset_items; DELETE FROM asset_issues; DELETE FROM version_tests; DELETE FROM asset_entries; DELETE FROM local_asset_list_items; DELETE FROM asset_cards;";
            await command.ExecuteNonQueryAsync();
            return true;
        });

        // If a folder cannot be removed, the error is ignored and the count is still returned.
        DeleteFolder(PreviewsDirectory);
        DeleteFolder(ScreenshotsDirectory);
        // This is the number of entries loaded before clearing, not a count of deleted rows.
        return cards.Count;
    }

    private void DeleteManagedFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                // A path that does not resolve, or that lies outside ImagesDirectory, is skipped
                // without an error.
                if (IsUnderDirectory(path, Database.ImagesDirectory) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // 忽略删除失败。
            }
        }
    }

    private static void DeleteFolder(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Deletes the folder and everything under it. Failures, such as a file still in
                // use, are ignored.
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // 忽略删除失败。
        }
    }

    /// <summary>按图片文件路径搜索仓库包：每个包返回第一张命中的图片。
    /// Kind 为 0 表示包内预览图，1 表示截图，2 表示其它图片。</summary>
    public async Task<Dictionary<string, (int Kind, string Path)>> SearchInsideAsync(string query, CancellationToken cancellationToken = default)
    {
        await EnsureAsync();
        var result = new Dictionary<string, (int Kind, string Path)>(StringComparer.OrdinalIgnoreCase);
        // When the query yields no usable terms, an empty result is returned without touching the
        // database.
        var needles = BuildSearchTerms(query);
        if (needles.Count == 0)
        {
            return result;
        }
        await Database.WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            // One LIKE clause per term, joined with OR, so a path that contains any of the terms
            // matches. Terms are bound as parameters, and only the placeholder names are added to
            // the SQL text.
            var clauses = needles.Select((_, index) => $"image_path LIKE $p{index}");
            command.CommandText = $@"
SELECT card_id, image_path, image_type
FROM asset_images
WHERE image_path IS NOT NULL AND image_path <> '' AND ({string.Join(" OR ", clauses)})
ORDER BY sort_order ASC;";
            for (var index = 0; index < needles.Count; index++)
            {
                // Each term is wrapped as %term%, so "tree" matches any path that contains tree.
                // SQLite's LIKE ignores case for ASCII letters only.
                command.Parameters.AddWithValue($"$p{index}", $"%{needles[index]}%");
            }
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Cancellation is checked for each row, inside the reader loop.
                cancellationToken.ThrowIfCancellationRequested();
                var cardId = reader.GetString(0);
                // Rows come sorted by sort_order across all cards, so the row kept for a card is
                // its lowest sort_order match.
                if (result.ContainsKey(cardId))
                {
                    continue;
                }
                var imageType = reader.IsDBNull(2) ? "" : reader.GetString(2);
                // Maps the image type to the Kind code from the summary: preview is 0, screenshot
                // is 1, and any other or NULL type is 2.
                var kind = imageType == PreviewImageType ? 0 : imageType == ScreenshotImageType ? 1 : 2;
                result[cardId] = (kind, reader.GetString(1));
            }
            return true;
        });
        return result;
    }

    /// <summary>把查询拆成搜索词（含译名）。两个 ASCII 字母的词和纯数字太泛，不作搜索词；
    /// 与整条查询相同的词排最前，最多 8 个。</summary>
    internal static IReadOnlyList<string> BuildSearchTerms(string? query)
    {
        // Null, empty or whitespace-only queries give no terms.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<string>();
        }
        var trimmed = query.Trim();
        // Terms from AssetSearchScorer and English translations from GenericTranslationDictionary
        // are merged, then trimmed and filtered.
        return AssetSearchScorer.BuildTerms(trimmed)
            .Concat(GenericTranslationDictionary.FindEnglish(trimmed))
            .Select(term => term.Trim())
            .Where(term => term.Length >= 2 && (term.Length != 2 || !term.All(char.IsAsciiLetter)))
            .Where(term => !Regex.IsMatch(term, @"^\d+$"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(term => term.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();
    }

    public async Task LoadRecordsAsync(AssetCard card)
    {
        await EnsureAsync();
        // Loads the card's detail records into the card object through LocalDatabase.
        await Database.LoadCardDetailsAsync(card);
    }

    /// <summary>
    /// These four pass straight through to the database layer, without awaiting EnsureAsync first.
    /// </summary>
    public Task SaveVersionTestAsync(VersionTest test) => Database.UpsertVersionTestAsync(test);

    public Task DeleteVersionTestAsync(string id) => Database.DeleteVersionTestAsync(id);

    public Task SetIssueResolvedAsync(string id, bool resolved) => Database.SetIssueResolvedAsync(id, resolved);

    public Task DeleteIssueAsync(string id) => Database.DeleteIssueAsync(id);

    /// <summary>添加一张截图：复制到该仓库包自己的截图目录。</summary>
    public async Task<AssetImage> AddScreenshotAsync(string cardId, string sourceFile)
    {
        await EnsureAsync();
        // Creates the card's own screenshot folder if it does not exist yet.
        var folder = ScreenshotFolderFor(cardId);
        Directory.CreateDirectory(folder);
        // SortOrder is the number of files already in the folder, so the first screenshot gets 0.
        // It counts files on disk, not rows.
        var image = new AssetImage
        {
            AssetCardId = cardId,
            ImageType = ScreenshotImageType,
            SortOrder = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly).Count(),
            IsExternalLink = false
        };
        var extension = Path.GetExtension(sourceFile);
        // A new GUID with the source's extension gives a name that does not clash with existing
        // files, so overwrite only matters if a file of that name somehow exists.
        var filePath = Path.Combine(folder, $"{Guid.NewGuid():N}{extension}");
        // The file is copied before the row is written. If the upsert then fails, the copied file
        // stays in the folder.
        File.Copy(sourceFile, filePath, overwrite: true);
        image.ImagePath = filePath;
        return await Database.UpsertImageAsync(image);
    }

    public async Task SetFavoriteAsync(AssetExtras extras, bool favorite)
    {
        await EnsureAsync();
        // Only extras.CardId is used; the IsFavorite value on the passed object is not changed
        // here.
        await Database.UpdateEntryExtrasFavoriteAsync(extras.CardId, favorite);
    }

    /// <summary>隐藏一张预览图：记进 HiddenPreviews，重新识别时不再加回来；只删记录，不删文件。</summary>
    public async Task HidePreviewAsync(AssetImage image, AssetExtras extras)
    {
        await EnsureAsync();
        // The caption is the preview's path in the package, the key WithoutHidden compares. A
        // blank one is not recorded. The extras are saved before the row goes, so a failed save
        // leaves the image in place.
        if (!string.IsNullOrWhiteSpace(image.Caption) && !extras.HiddenPreviews.Contains(image.Caption, StringComparer.OrdinalIgnoreCase))
        {
            // HiddenPreviews is changed in place on the caller's extras, so the object the caller
            // holds matches what is saved.
            extras.HiddenPreviews.Add(image.Caption);
        }
        await SaveExtrasAsync(extras);
        await Database.DeleteAssetImageAsync(image.Id);
    }

    /// <summary>文件路径是否在该目录内（忽略大小写）。</summary>
    internal static bool IsUnderDirectory(string path, string directory)
    {
        try
        {
            // GetFullPath resolves relative segments such as .., so a path that climbs out of the
            // directory does not pass the prefix check. Any exception, including one from a null
            // or invalid path, gives false.
            var fullPath = Path.GetFullPath(path);
            // Exactly one trailing separator is ensured, so C:\Images matches C:\Images\a.png but
            // not C:\ImagesOld\a.png.
            var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>从加载出的预览图列表里剔除仓库隐藏的（按文件路径匹配，忽略大小写）。</summary>
    public static IReadOnlyList<PackagePreviewImage> WithoutHidden(IReadOnlyList<PackagePreviewImage> previews, IReadOnlyCollection<string> hidden)
    {
        if (hidden.Count == 0)
        {
            // With nothing hidden, the same list instance is returned without copying.
            return previews;
        }
        // Matches on SourcePath ignoring case. That is the value SaveAnalyzedAsync stores as each
        // preview's Caption and HidePreviewAsync records.
        return previews.Where(p => !hidden.Contains(p.SourcePath, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>把 JSON 字符串数组读成列表；为空或解析失败时返回空列表。</summary>
    private static List<string> Read(string? channels)
    {
        if (string.IsNullOrWhiteSpace(channels))
        {
            return new List<string>();
        }
        try
        {
            // Text that parses to JSON null also gives an empty list.
            return JsonSerializer.Deserialize<List<string>>(channels) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>预览隐藏名单读成不区分大小写的集合，无隐藏的情况下返回空集。</summary>
    private static HashSet<string> ParseHiddenSet(string? hidden)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(hidden))
        {
            return set;
        }
        // Splits on both commas and semicolons, trims each part and drops empty parts. For
        // example, " a, ;b;A" gives {a, b}, because the set ignores case.
        foreach (var part in hidden.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            set.Add(part);
        }
        return set;
    }

    /// <summary>预览隐藏名单编码成稳定排序的字符串。</summary>
    private static string FormatHiddenSet(HashSet<string> set)
    {
        // Items are sorted ignoring case, so the same set always gives the same text. For example,
        // {b, A} gives "A,b", and an empty set gives "".
        return set.Count == 0
            ? ""
            : string.Join(",", set.OrderBy(item => item, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>删一张截图或预览图：在库目录里的文件一并删掉，再删记录。</summary>
    public async Task DeleteScreenshotAsync(AssetImage image)
    {
        await EnsureAsync();
        // The image path is checked against both library image folders, so this method removes
        // previews as well as screenshots.
        var dir = PreviewsDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var shotDir = ScreenshotsDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        // 先删文件再删行：中途崩了宁可留一行回"文件丢失"的图标，也别有文件成了野文件。
        if (IsUnderDirectory(image.ImagePath, dir) || IsUnderDirectory(image.ImagePath, shotDir))
        {
            try
            {
                if (File.Exists(image.ImagePath))
                {
                    File.Delete(image.ImagePath);
                }
            }
            catch
            {
                // 文件被占用就只删行。
            }
        }
        await Database.DeleteAssetImageAsync(image.Id);
    }

    /// <summary>
    /// Local time in yyyy-MM-dd HH:mm:ss, the same text format CreateListAsync writes. Values in
    /// this format sort correctly as strings.
    /// </summary>
    private static string CreatedNow() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


    /// <summary>新建清单。</summary>
    public async Task<AssetList> CreateListAsync(string name)
    {
        await EnsureAsync();
        return await Database.WithConnectionAsync(async connection =>
        {
            // The id is a GUID without dashes. created_at and updated_at receive the same
            // timestamp.
            var list = new AssetList { Id = Guid.NewGuid().ToString("N"), Name = name, CreatedAt = DateTime.Now };
            await using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO local_asset_lists (id, name, created_at, updated_at) VALUES (@id, @name, @created, @created);";
            command.Parameters.AddWithValue("@id", list.Id);
            command.Parameters.AddWithValue("@name", name);
            command.Parameters.AddWithValue("@created", list.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            await command.ExecuteNonQueryAsync();
            return list;
        });
    }

    /// <summary>重命名清单。</summary>
    public async Task RenameListAsync(AssetList list, string name)
    {
        await EnsureAsync();
        await Database.WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "UPDATE local_asset_lists SET name = @name, updated_at = @updated WHERE id = @id;";
            command.Parameters.AddWithValue("@name", name);
            // Renaming refreshes updated_at; the AssetList object passed in is not changed here.
            command.Parameters.AddWithValue("@updated", CreatedNow());
            command.Parameters.AddWithValue("@id", list.Id);
            await command.ExecuteNonQueryAsync();
            return true;
        });
    }

    /// <summary>把清单绑到工程（项目 id）；为空表示不绑定工程。</summary>
    public async Task SetListProjectAsync(AssetList list, string? projectId)
    {
        await EnsureAsync();
        await Database.WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "UPDATE local_asset_lists SET project_id = @project WHERE id = @id;";
            // A null projectId is stored as SQL NULL, which unlinks the list from any project.
            command.Parameters.AddWithValue("@project", projectId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@id", list.Id);
            await command.ExecuteNonQueryAsync();
            return true;
        });
        // The page reads the link from the list object, so it follows the stored row.
        list.ProjectId = projectId;
    }

    /// <summary>删除清单及其清单项（资源包本身留在仓库里）。</summary>
    public async Task DeleteListAsync(AssetList list)
    {
        await EnsureAsync();
        await Database.WithConnectionAsync(async connection =>
        {
            // The items are removed first, then the list row, on the same connection. No
            // transaction is passed, so each statement commits on its own.
            await DeleteListItemsAsync(connection, null, list.Id);
            await using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM local_asset_lists WHERE id = @id;";
            command.Parameters.AddWithValue("@id", list.Id);
            await command.ExecuteNonQueryAsync();
            return true;
        });
    }

    /// <summary>向清单追加资源（已在清单里的跳过）；返回新增条数。</summary>
    public async Task<int> AddToListAsync(AssetList list, IReadOnlyCollection<string> cardIds)
    {
        await EnsureAsync();
        return await Database.WithConnectionAsync(async connection =>
        {
            var now = CreatedNow();
            var added = 0;
            // Each card is a separate INSERT on the same connection. Every new item shares one
            // added_at timestamp.
            foreach (var cardId in cardIds)
            {
                await using var command = connection.CreateCommand();
                // INSERT OR IGNORE affects 0 rows when the pair already exists, so added counts
                // only new memberships. For example, three ids of which one is already listed give
                // 2.
                command.CommandText = "INSERT OR IGNORE INTO local_asset_list_items (list_id, card_id, added_at) VALUES (@list, @card, @added);";
                command.Parameters.AddWithValue("@list", list.Id);
                command.Parameters.AddWithValue("@card", cardId);
                command.Parameters.AddWithValue("@added", now);
                added += await command.ExecuteNonQueryAsync();
            }
            // updated_at changes only when at least one item was really added.
            if (added > 0)
            {
                await using var touch = connection.CreateCommand();
                touch.CommandText = "UPDATE local_asset_lists SET updated_at = @updated WHERE id = @id;";
                touch.Parameters.AddWithValue("@updated", now);
                touch.Parameters.AddWithValue("@id", list.Id);
                await touch.ExecuteNonQueryAsync();
            }
            // The page counts the list from CardIds, so it follows the stored rows.
            list.CardIds.UnionWith(cardIds);
            return added;
        });
    }

    /// <summary>从清单移除资源，返回移除条数。</summary>
    public async Task<int> RemoveFromListAsync(AssetList list, IReadOnlyCollection<string> cardIds)
    {
        await EnsureAsync();
        return await Database.WithConnectionAsync(async connection =>
        {
            var removed = 0;
            foreach (var cardId in cardIds)
            {
                await using var command = connection.CreateCommand();
                // Ids that are not in the list delete nothing and are not counted.
                command.CommandText = "DELETE FROM local_asset_list_items WHERE list_id = @list AND card_id = @card;";
                command.Parameters.AddWithValue("@list", list.Id);
                command.Parameters.AddWithValue("@card", cardId);
                removed += await command.ExecuteNonQueryAsync();
            }
            // As in AddToListAsync, the list's updated_at changes only when something was actually
            // removed.
            if (removed > 0)
            {
                await using var touch = connection.CreateCommand();
                touch.CommandText = "UPDATE local_asset_lists SET updated_at = @updated WHERE id = @id;";
                touch.Parameters.AddWithValue("@updated", CreatedNow());
                touch.Parameters.AddWithValue("@id", list.Id);
                await touch.ExecuteNonQueryAsync();
            }
            return removed;
        });
    }

    /// <summary>
    /// Drops the list's items whose card is no longer in the library, on the caller's
    /// transaction; the cards themselves are never touched here.
    /// </summary>
    private static async Task DeleteOrphanAssetCardsAsync(SqliteConnection connection, SqliteTransaction transaction, string listId)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // For example, if a list holds items for cards A and B and only A is still in asset_cards,
        // the item for B is removed.
        command.CommandText = "DELETE FROM local_asset_list_items WHERE list_id = @list AND card_id NOT IN (SELECT id FROM asset_cards);";
        command.Parameters.AddWithValue("@list", listId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes every item of one list. It joins the caller's transaction only when one is passed;
    /// DeleteListAsync passes null.
    /// </summary>
    private static async Task DeleteListItemsAsync(SqliteConnection connection, SqliteTransaction? transaction, string listId)
    {
        await using var command = connection.CreateCommand();
        if (transaction is not null)
        {
            command.Transaction = transaction;
        }
        command.CommandText = "DELETE FROM local_asset_list_items WHERE list_id = @list;";
        command.Parameters.AddWithValue("@list", listId);
        await command.ExecuteNonQueryAsync();
    }
}
