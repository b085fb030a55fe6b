/*
 * Exercises the local data root end to end: schema setup on a SQLite database, backup estimate,
 * create, inspect, import and undo, project persistence, recovery of an interrupted restore, and
 * detecting, backing up and importing the older library tables. Each test class instance gets its
 * own temporary folder, and tests build their data roots inside it. Pooled SQLite connections keep
 * database files open, so the tests clear all pools before files are swapped or deleted. Otherwise
 * a later read could reach a stale handle, or deleting the folder could fail.
 */
using System.Text.Json;
using BraroLio.Core.Data;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Tests;

public sealed class DataTests : IDisposable
{
    /// <summary>
    /// The folder name carries a fresh GUID, so every instance, and with xUnit every test, works in
    /// its own directory.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "brarolio-data-" + Guid.NewGuid().ToString("N"));

    public DataTests() => Directory.CreateDirectory(_temp);

    public void Dispose()
    {
        // Pooled connections hold the database files open, and deleting the folder would fail
        // while they stay open. Any IOException that remains is ignored so cleanup never fails a
        // test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_temp, true); } catch (IOException) { }
    }

    /// <summary>
    /// Lists the table names of a database file, sorted by name. Pooling is turned off so this
    /// check leaves no open handle behind for Dispose or a later swap.
    /// </summary>
    private static List<string> Tables(string databasePath)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath};Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name;";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Builds an initialized data root holding exactly one asset card, one cover image under
    /// root/Images and one project. The card's pack path and the project path lie outside the root,
    /// so only the cover counts as an image file of the root. For example, with title "Castle" this
    /// gives card "Castle" and project "Castle Game".
    /// </summary>
    private async Task<LocalDatabase> RootWithAssetAsync(string root, string title)
    {
        var database = new LocalDatabase(root);
        await database.InitializeAsync();
        Directory.CreateDirectory(Path.Combine(root, "Images"));
        var cover = Path.Combine(root, "Images", "cover.png");
        await File.WriteAllBytesAsync(cover, [1, 2, 3, 4]);
        // The cover path points inside the root's Images folder, which is what the backup estimate
        // later counts as its single image file.
        await database.UpsertAssetCardAsync(new AssetCard { Title = title, LocalPath = Path.Combine(_temp, "pack"), CoverImagePath = cover });
        // The project goes into the same database file as the cards, so one backup carries both.
        await new ProjectStore(database.DatabasePath).AddOrUpdateAsync([new GameProject { Name = title + " Game", Path = Path.Combine(_temp, title), Engine = "unity" }]);
        return database;
    }

    [Fact]
    public async Task InitializeCreatesSchemaAndCanRunAgain()
    {
        var root = Path.Combine(_temp, "root");
        var database = new LocalDatabase(root);
        // Initialization runs once on an empty root, once more after a row exists, and the row
        // must survive the second run.
        await database.InitializeAsync();
        await database.UpsertAssetCardAsync(new AssetCard { Title = "Forest" });
        await database.InitializeAsync();

        Assert.Contains("asset_cards", Tables(database.DatabasePath));
        Assert.Contains("version_tests", Tables(database.DatabasePath));
        // After the second InitializeAsync the single "Forest" card is still there, so re-running
        // setup does not wipe data.
        var card = Assert.Single(await database.LoadCardsAsync(false));
        Assert.Equal("Forest", card.Title);
    }

    [Fact]
    public async Task BackupImportsIntoAnotherRootAndUndoRestoresIt()
    {
        var source = Path.Combine(_temp, "source");
        await RootWithAssetAsync(source, "Castle");
        var target = Path.Combine(_temp, "target");
        // The target already holds an "Old" card. The import must replace it, and undo must bring
        // it back.
        var targetDb = await RootWithAssetAsync(target, "Old");
        // Both roots were just written through pooled connections, and the backup service reads
        // and replaces these files directly.
        SqliteConnection.ClearAllPools();

        // The estimate reads the source root only: one card, one project and the one cover file
        // give the three counts of 1.
        var estimate = DataBackupService.EstimateBackup(source);
        Assert.Equal(1, estimate.AssetCount);
        Assert.Equal(1, estimate.ProjectCount);
        Assert.Equal(1, estimate.ImageFileCount);

        var file = Path.Combine(_temp, "out", "data.brarolio");
        var created = DataBackupService.CreateBackup(new DataBackupCreateOptions(source, file, "1.0"));
        Assert.True(File.Exists(created.OutputFilePath));
        // Inspection is given the target root as well as the file, and it reports the backup's own
        // counts, not the target's.
        var inspection = DataBackupService.InspectBackup(file, target);
        Assert.True(inspection.HasDatabase);
        Assert.Equal(1, inspection.AssetCount);

        // After the import the target shows only the source's data: "Castle" instead of "Old", the
        // copied cover under target/Images, and "Castle Game" as its project.
        var result = DataBackupService.ImportBackup(new DataImportOptions(file, target));
        Assert.Equal(1, result.AssetCount);
        Assert.Equal("Castle", Assert.Single(await targetDb.LoadCardsAsync(false)).Title);
        Assert.True(File.Exists(Path.Combine(target, "Images", "cover.png")));
        Assert.Equal("Castle Game", Assert.Single(await new ProjectStore(targetDb.DatabasePath).GetAllAsync()).Name);

        // The pending undo describes the state before the import. PreviousAssetCount is 1 because
        // of the replaced "Old" card.
        var undo = DataBackupService.GetPendingUndo(target);
        Assert.NotNull(undo);
        Assert.Equal(1, undo.PreviousAssetCount);
        // Undo swaps the database file back on disk. The pools are cleared so the existing
        // targetDb object reopens the restored file.
        DataBackupService.UndoLastImport(target);
        SqliteConnection.ClearAllPools();
        Assert.Equal("Old", Assert.Single(await targetDb.LoadCardsAsync(false)).Title);
        // A finished undo leaves nothing pending, so a second undo has nothing to act on.
        Assert.Null(DataBackupService.GetPendingUndo(target));
    }

    [Fact]
    public async Task ProjectStoreSavesAndReloadsAProject()
    {
        // The store is pointed at a database file under a root that has not been created or
        // initialized, so the test expects it to set up its own storage.
        var path = Path.Combine(_temp, "root", AppDataPaths.DatabaseFileName);
        var store = new ProjectStore(path);
        var project = new GameProject { Name = "Demo", Path = Path.Combine(_temp, "Demo"), Engine = "unity", EngineVersion = "2022.3.1f1", RenderPipeline = "urp" };
        // AddOrUpdateAsync returns how many projects it added or changed. One new project gives 1.
        Assert.Equal(1, await store.AddOrUpdateAsync([project]));
        await store.SetNoteAsync(project.Id, "boss level");
        var todo = await store.AddTodoAsync(project.Id, "fix lights");

        var reloaded = new ProjectStore(path);
        var loaded = Assert.Single(await reloaded.GetAllAsync());
        Assert.Equal(("Demo", "2022.3.1f1", "urp", "boss level"), (loaded.Name, loaded.EngineVersion, loaded.RenderPipeline, loaded.Note));
        Assert.Equal(todo.Id, Assert.Single(await reloaded.GetTodosAsync(project.Id)).Id);
        // The same folder with a trailing separator counts as the existing project, so nothing is
        // added and the result is 0.
        Assert.Equal(0, await reloaded.AddOrUpdateAsync([new GameProject { Name = "Demo", Path = project.Path + Path.DirectorySeparatorChar, Engine = "unity" }]));
    }

    [Fact]
    public void InspectRejectsAFileThatIsNotABackup()
    {
        var file = Path.Combine(_temp, "notes.zip");
        // Creates a valid but empty zip. It is well formed as an archive but holds nothing of a
        // backup, so inspection must reject it with InvalidDataException.
        System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create).Dispose();
        Assert.Throws<InvalidDataException>(() => DataBackupService.InspectBackup(file, _temp));
    }

    [Fact]
    public void RestoreInterruptedAfterItsMarkerIsRolledBackAtStart()
    {
        var root = Path.Combine(_temp, "root");
        Directory.CreateDirectory(Path.Combine(root, "Backups", "before"));
        var database = Path.Combine(root, AppDataPaths.DatabaseFileName);
        File.WriteAllText(database, "current");
        // The transaction's work directory is where the journal lives. Its presence is what marks
        // a restore as unfinished.
        var transaction = new DataRestoreTransaction(root);
        transaction.PrepareWorkDirectory();
        // The swap got as far as writing its journal and moving the database away, then stopped.
        var moved = Path.Combine(root, "Backups", "before", AppDataPaths.DatabaseFileName);
        File.Move(database, moved);
        // One journal entry records the move from the live database to Backups/before, with both
        // paths relative to the root. StartedMoves = 1 says that move had begun.
        var journal = new DataRestoreTransaction.Journal([new DataRestoreTransaction.MoveEntry(
            Path.GetRelativePath(root, database), Path.GetRelativePath(root, moved), false)]) { StartedMoves = 1 };
        // The journal is written where the transaction looks for it, as JSON serialized from the
        // same type.
        File.WriteAllText(Path.Combine(transaction.WorkDirectory, "journal.json"), JsonSerializer.Serialize(journal));

        // While an unfinished restore is pending, opening the database through the factory is
        // refused with DataRestoreRecoveryException instead of reading a half-swapped state.
        Assert.Throws<DataRestoreRecoveryException>(() => SqliteConnectionFactory.Open($"Data Source={database}"));
        // Recovery rolls the started move back. The file with "current" returns to its place and
        // the work directory is removed.
        DataBackupService.RecoverPendingRestore(root);

        Assert.Equal("current", File.ReadAllText(database));
        Assert.False(Directory.Exists(transaction.WorkDirectory));
    }

    [Fact]
    public void LegacyDatabaseIsDetectedAndBackedUp()
    {
        var legacy = Path.Combine(_temp, "legacy");
        Directory.CreateDirectory(Path.Combine(legacy, "Images"));
        File.WriteAllBytes(Path.Combine(legacy, "Images", "a.png"), [1]);
        var databasePath = Path.Combine(legacy, AppDataPaths.DatabaseFileName);
        // Pooling is off so the legacy file is closed as soon as this block ends, before Detect
        // and BackupDatabase read it.
        using (var connection = new SqliteConnection($"Data Source={databasePath};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Only a minimal legacy cards table is needed for detection: two rows give
            // AssetCardCount 2, and the one file under Images gives ImageFileCount 1.
            command.CommandText = "CREATE TABLE local_asset_cards (id TEXT PRIMARY KEY); INSERT INTO local_asset_cards VALUES ('a'), ('b');";
            command.ExecuteNonQuery();
        }

        var info = LegacyDataService.Detect(legacy);
        Assert.True(info.Exists);
        Assert.Equal(2, info.AssetCardCount);
        Assert.Equal(1, info.ImageFileCount);

        // The backup copy lands in a folder under _temp/Backups. Detecting on that folder finds
        // the same two cards, so the copy holds the data.
        var backup = LegacyDataService.BackupDatabase(databasePath, Path.Combine(_temp, "Backups"), "legacy");
        Assert.Equal(2, LegacyDataService.Detect(Path.GetDirectoryName(backup)!).AssetCardCount);
        // A folder that does not exist is reported as not existing rather than throwing.
        Assert.False(LegacyDataService.Detect(Path.Combine(_temp, "none")).Exists);
    }

    [Fact]
    public async Task LegacyLibraryImportedIntoAnotherRootShowsItsCardsOnce()
    {
        var legacy = Path.Combine(_temp, "legacy");
        var cover = Path.Combine(legacy, "Images", "a", "cover.png");
        Directory.CreateDirectory(Path.GetDirectoryName(cover)!);
        File.WriteAllBytes(cover, [1, 2]);
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(legacy, AppDataPaths.DatabaseFileName)};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Recreates the older library layout: cards, images, version tests and extras, keyed
            // by card id. Card "a" has a cover, an image row, a version test and a favourite flag.
            // Card "b" has none of these.
            command.CommandText = """
                CREATE TABLE local_asset_cards (id TEXT PRIMARY KEY, local_path TEXT NOT NULL, original_file_name TEXT NOT NULL, title TEXT NOT NULL,
                  note TEXT, status TEXT NOT NULL, confidence REAL NOT NULL DEFAULT 0, cover_image_path TEXT, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                CREATE TABLE local_asset_images (id TEXT PRIMARY KEY, asset_card_id TEXT NOT NULL, image_path TEXT NOT NULL, image_type TEXT NOT NULL, caption TEXT, is_cover INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE local_version_tests (id TEXT PRIMARY KEY, asset_card_id TEXT NOT NULL, software_type TEXT NOT NULL, software_version TEXT NOT NULL,
                  status TEXT NOT NULL, solution TEXT, problem_description TEXT, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                CREATE TABLE local_asset_extras (card_id TEXT PRIMARY KEY, is_favorite INTEGER NOT NULL DEFAULT 0, publisher TEXT, updated_at TEXT NOT NULL);
                INSERT INTO local_asset_cards VALUES ('a', 'D:/Packs/Forest', 'Forest.unitypackage', 'Forest', 'night scene', '正常', 0.8, $cover, '2024-05-01 10:00:00', '2024-05-01 10:00:00'),
                  ('b', 'D:/Packs/Castle', 'Castle.zip', 'Castle', NULL, '未测试', 0.5, NULL, '2024-04-01 10:00:00', '2024-04-01 10:00:00');
                INSERT INTO local_asset_images VALUES ('i1', 'a', $cover, 'preview', 'front', 1);
                INSERT INTO local_version_tests VALUES ('t1', 'a', 'Unity', '2022.3.10f1', '推荐版本', NULL, NULL, '2024-05-02 10:00:00', '2024-05-02 10:00:00');
                INSERT INTO local_asset_extras VALUES ('a', 1, NULL, '2024-05-02 10:00:00');
                """;
            // The same $cover value fills both the card's cover_image_path and the image row's
            // image_path. These absolute paths under the legacy folder must be rewritten to the
            // new root on import.
            command.Parameters.AddWithValue("$cover", cover);
            command.ExecuteNonQuery();
        }

        // Importing a legacy folder into itself is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => LegacyDataService.ImportCopy(legacy, legacy));
        var root = Path.Combine(_temp, "root");
        var imported = LegacyDataService.ImportCopy(legacy, root);
        // Two cards are copied. Only card "a" has an image, so one image file is copied.
        Assert.Equal((2, 1), (imported.AssetCardCount, imported.CopiedImageCount));

        var store = new AssetLibraryStore(new LocalDatabase(root));
        var entries = await store.LoadAsync();
        Assert.Equal(["Forest", "Castle"], entries.Select(e => e.Card.Title));
        var forest = entries[0];
        Assert.Equal(("night scene", "正常", true), (forest.Card.Note, forest.Card.Status, forest.Extras.IsFavorite));
        var preview = Assert.Single(forest.Images);
        // The image path now points into root/Images with the same a/cover.png subpath, and the
        // file exists there.
        Assert.Equal(Path.Combine(root, "Images", "a", "cover.png"), preview.ImagePath);
        Assert.True(File.Exists(preview.ImagePath));
        // The version test keeps its software version and its status text unchanged.
        Assert.Equal(("2022.3.10f1", "推荐版本"), (Assert.Single(forest.VersionTests).SoftwareVersion, forest.VersionTests[0].Status));

        // A removed card does not come back from the v1 tables on the next start.
        await store.RemoveManyAsync(["b"]);
        // Clearing pools and opening a new LocalDatabase on the same root acts as the next start,
        // which must not re-import card "b" from the legacy tables.
        SqliteConnection.ClearAllPools();
        Assert.Equal("Forest", Assert.Single(await new AssetLibraryStore(new LocalDatabase(root)).LoadAsync()).Card.Title);
    }
}
