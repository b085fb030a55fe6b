/*
 * Builds throwaway project folders under a temp root, scans and measures their caches, cleans them
 * through a recycle bin that just moves entries into a folder, and checks the reported outcomes
 * and freed bytes. Each test gets its own root, which Dispose deletes. The cleaning tests pass
 * CleanAsync the items that FindProjectCaches or FindSharedCaches returned, after MeasureAsync has
 * filled in their sizes. The cases are a normal clean, a project held open, a refused item, a
 * vanished item, a canceled run, a cache folder that is a symbolic link, and the shared vault
 * cache.
 */
using BraroLio.Core.Cleanup;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

public sealed class CleanupTests : IDisposable
{
    /// <summary>
    /// xUnit builds one class instance per test, so each test gets its own temp folder and tests
    /// never share files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cleanup_").FullName;

    /// <summary>
    /// The recursive delete also removes the bin folder and everything moved into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Moves what it is given into its own folder, as the Windows recycle bin would.</summary>
    private sealed class FolderRecycleBin(string binFolder) : IRecycleBin
    {
        /// <summary>
        /// These are file names, not full paths, and matching is case-sensitive.
        /// </summary>
        public HashSet<string> Refused { get; } = new(StringComparer.Ordinal);

        public RecycleResult Recycle(string path)
        {
            Directory.CreateDirectory(binFolder);
            // A new GUID folder name per call keeps two moved folders with the same name from
            // colliding; test 1 counts these entries.
            var destination = Path.Combine(binFolder, Guid.NewGuid().ToString("N"));
            if (Directory.Exists(path)) Directory.Move(path, destination);
            else File.Move(path, destination);
            return new RecycleResult(RecycleStatus.Recycled);
        }

        /// <summary>
        /// Refusal depends only on the name, and sizeBytes is ignored; null lets the item be
        /// recycled.
        /// </summary>
        public string? CheckCanRecycle(string path, long sizeBytes) =>
            Refused.Contains(Path.GetFileName(path)) ? "回收站放不下" : null;
    }

    /// <summary>
    /// Library holds 3000 + 1000 = 4000 bytes and Temp holds 500, the two caches; the 200-byte
    /// scene under Assets is project content and must survive cleaning.
    /// </summary>
    private GameProject UnityProject(string name)
    {
        var path = Path.Combine(_root, name);
        WriteBytes(Path.Combine(path, "Library", "ArtifactDB"), 3000);
        WriteBytes(Path.Combine(path, "Library", "Bee", "cache.bin"), 1000);
        WriteBytes(Path.Combine(path, "Temp", "tmp.dat"), 500);
        WriteBytes(Path.Combine(path, "Assets", "Scene.unity"), 200);
        return new GameProject { Name = name, Path = path, Engine = "unity" };
    }

    private static void WriteBytes(string path, int count)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[count]);
    }

    private static async Task<IReadOnlyList<CacheItem>> ScanAndMeasure(GameProject project)
    {
        // A non-null Problem means the project could not be scanned, so the test fails here rather
        // than later.
        var scan = CacheScanner.FindProjectCaches(project);
        Assert.Null(scan.Problem);
        foreach (var item in scan.Items) await CacheScanner.MeasureAsync(item);
        return scan.Items;
    }

    [Fact]
    public async Task UnityCachesAreMeasuredAndMovedToTheRecycleBin()
    {
        var project = UnityProject("Game");
        var items = await ScanAndMeasure(project);

        // This is the scanner's order, Library first and Temp second; test 3 relies on items[0]
        // being Library.
        Assert.Equal(["unity.library", "unity.temp"], items.Select(i => i.Category.Key));
        Assert.Equal([4000L, 500L], items.Select(i => i.SizeBytes));
        Assert.All(items, i => Assert.True(i.IsMeasured));

        var usage = await ProjectCacheUsage.MeasureAsync(project);
        // 4000 + 500 bytes; the scene file is not counted.
        Assert.Equal(4500, usage.SafeBytes);

        var bin = Path.Combine(_root, "bin");
        var progress = new List<CacheCleanupProgress>();
        var report = await new CacheCleaner(new FolderRecycleBin(bin)).CleanAsync(
            [new CacheCleanupRequest(project, items)], new SyncProgress(progress), CancellationToken.None);

        Assert.All(report.Entries, e => Assert.Equal(CleanupOutcome.Cleaned, e.Outcome));
        Assert.Equal(4500, report.FreedBytes);
        Assert.False(Directory.Exists(Path.Combine(project.Path, "Library")));
        Assert.False(Directory.Exists(Path.Combine(project.Path, "Temp")));
        Assert.True(File.Exists(Path.Combine(project.Path, "Assets", "Scene.unity")));
        Assert.Equal(2, Directory.GetDirectories(bin).Length);
        Assert.Equal(new CacheCleanupProgress(2, 2, "", ""), progress[^1]);
    }

    [Fact]
    public async Task ProjectOpenInUnityIsReportedInUseAndLeftAlone()
    {
        var project = UnityProject("Open");
        var items = await ScanAndMeasure(project);
        // Holding Temp/UnityLockfile open with no sharing is what makes the project count as in
        // use here; the file is created after measuring, so the items are unchanged.
        using var lockFile = new FileStream(Path.Combine(project.Path, "Temp", "UnityLockfile"), FileMode.Create, FileAccess.ReadWrite, FileShare.None);

        Assert.NotNull(ProjectUsageChecker.FindInUseReason(project));
        var report = await new CacheCleaner(new FolderRecycleBin(Path.Combine(_root, "bin"))).CleanAsync(
            [new CacheCleanupRequest(project, items)], null, CancellationToken.None);

        Assert.All(report.Entries, e =>
        {
            Assert.Equal(CleanupOutcome.Skipped, e.Outcome);
            Assert.Contains("Unity", e.Reason);
        });
        Assert.Equal(0, report.FreedBytes);
        Assert.True(Directory.Exists(Path.Combine(project.Path, "Library")));
    }

    [Fact]
    public async Task RefusedStoppedAndVanishedItemsAreReportedAsSuch()
    {
        var project = UnityProject("Mixed");
        var items = await ScanAndMeasure(project);
        var recycleBin = new FolderRecycleBin(Path.Combine(_root, "bin"));
        // Refusing Library by name leaves Temp free to clean, which gives one Skipped entry and
        // one Cleaned entry in scan order.
        recycleBin.Refused.Add("Library");

        var refused = await new CacheCleaner(recycleBin).CleanAsync([new CacheCleanupRequest(project, items)], null, CancellationToken.None);

        Assert.Equal([CleanupOutcome.Skipped, CleanupOutcome.Cleaned], refused.Entries.Select(e => e.Outcome));
        Assert.Equal("回收站放不下", refused.Entries[0].Reason);

        // The first run moved Temp to the bin, so cleaning the same item again reports Nothing
        // rather than an error.
        var again = await new CacheCleaner(recycleBin).CleanAsync([new CacheCleanupRequest(project, [items[1]])], null, CancellationToken.None);
        Assert.Equal(CleanupOutcome.Nothing, Assert.Single(again.Entries).Outcome);

        using var cts = new CancellationTokenSource();
        // The token is canceled before CleanAsync starts, so Library is left untouched and
        // reported as Canceled.
        cts.Cancel();
        var stopped = await new CacheCleaner(recycleBin).CleanAsync([new CacheCleanupRequest(project, [items[0]])], null, cts.Token);
        Assert.Equal(CleanupOutcome.Canceled, Assert.Single(stopped.Entries).Outcome);
        Assert.True(Directory.Exists(Path.Combine(project.Path, "Library")));
    }

    [Fact]
    public void CacheFolderThatLinksElsewhereIsNeverListed()
    {
        var outside = Path.Combine(_root, "Precious");
        WriteBytes(Path.Combine(outside, "keep.bin"), 10);
        var project = new GameProject { Name = "Linked", Path = Path.Combine(_root, "Linked"), Engine = "unity" };
        Directory.CreateDirectory(project.Path);
        // Library is a symbolic link to a folder outside the project, so the files in its target
        // are never offered for cleaning.
        Directory.CreateSymbolicLink(Path.Combine(project.Path, "Library"), outside);

        Assert.Empty(CacheScanner.FindProjectCaches(project).Items);
        // ValidateCacheFolder gives a non-null reason for the link, for the project root itself
        // and for a folder outside the project.
        Assert.NotNull(CacheFolderGuard.ValidateCacheFolder(Path.Combine(project.Path, "Library"), project.Path, false));
        Assert.NotNull(CacheFolderGuard.ValidateCacheFolder(project.Path, project.Path, false));
        Assert.NotNull(CacheFolderGuard.ValidateCacheFolder(outside, project.Path, false));
        // The godot engine gives a Problem instead of items.
        Assert.NotNull(CacheScanner.FindProjectCaches(new GameProject { Path = project.Path, Engine = "godot" }).Problem);
    }

    [Fact]
    public async Task SharedVaultCacheIsEmptiedButKept()
    {
        var vault = Path.Combine(_root, "Epic", "VaultCache");
        WriteBytes(Path.Combine(vault, "PackA", "data.bin"), 700);
        WriteBytes(Path.Combine(vault, "index.json"), 50);
        var settings = Path.Combine(_root, "GameUserSettings.ini");
        // The vault is found through VaultCacheDirectories under [Launcher], and FindSharedCaches
        // is given only this settings file to read.
        File.WriteAllText(settings, $"[Launcher]\nVaultCacheDirectories={vault}\n");

        var items = CacheScanner.FindSharedCaches(new SharedCacheOptions { EpicLauncherSettingsFiles = [settings] });
        var item = Assert.Single(items);
        Assert.Same(CacheCategory.EpicVaultCache, item.Category);
        await CacheScanner.MeasureAsync(item);

        var report = await new CacheCleaner(new FolderRecycleBin(Path.Combine(_root, "bin"))).CleanAsync(
            [new CacheCleanupRequest(null, items)], null, CancellationToken.None);

        var entry = Assert.Single(report.Entries);
        Assert.Equal(CleanupOutcome.Cleaned, entry.Outcome);
        // 700 + 50 bytes: both the pack folder and the loose index file count.
        Assert.Equal(750, entry.FreedBytes);
        Assert.Equal("这台电脑上的公共缓存", entry.OwnerName);
        // The vault folder itself stays and only its contents go, unlike the project caches above,
        // whose folders are moved whole.
        Assert.True(Directory.Exists(vault));
        Assert.Empty(Directory.EnumerateFileSystemEntries(vault));
    }

    /// <summary>
    /// Each report is added at once on the calling thread, whereas Progress&lt;T&gt; would post it
    /// to the captured context or the thread pool, so progress[^1] might not yet hold the last
    /// report when CleanAsync returns.
    /// </summary>
    private sealed class SyncProgress(List<CacheCleanupProgress> sink) : IProgress<CacheCleanupProgress>
    {
        public void Report(CacheCleanupProgress value) => sink.Add(value);
    }
}
