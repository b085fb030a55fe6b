/*
 * Finds the cache folders of a game project by its engine's cleanup categories, plus cache folders
 * shared by the whole machine, and measures their size on demand. FindProjectCaches and
 * FindSharedCaches only build CacheItem objects with paths; their size stays 0 until MeasureAsync
 * is awaited for each one. MeasureAsync walks the files on a thread-pool task through FolderSize.
 * A project scan returns either a list of items with no problem text, or an empty list with a
 * message saying why the project could not be scanned.
 */
using BraroLio.Core.Projects;

namespace BraroLio.Core.Cleanup;

/// <summary>
/// 一类缓存在某个项目（或公共位置）里的具体文件夹，以及量出来的大小。
/// </summary>
public sealed class CacheItem
{
    public CacheItem(CacheCategory category, IReadOnlyList<string> paths)
    {
        Category = category;
        Paths = paths;
    }

    public CacheCategory Category { get; }

    public IReadOnlyList<string> Paths { get; }

    /// <summary>量完之前是 0。</summary>
    public long SizeBytes { get; internal set; }

    /// <summary>
    /// Set to true only by MeasureAsync after every path has been summed, so a measured size of 0
    /// can be told apart from an item not yet measured.
    /// </summary>
    public bool IsMeasured { get; internal set; }
}

/// <summary>找一个项目的缓存的结果；<see cref="Problem"/> 不为 null 时说明这个项目没法找。</summary>
public sealed record ProjectCacheScan(IReadOnlyList<CacheItem> Items, string? Problem);

/// <summary>
/// 按引擎的清理规则找出项目里实际存在的缓存文件夹、以及本机的公共缓存，并量出大小。
/// </summary>
public static class CacheScanner
{
    public static ProjectCacheScan FindProjectCaches(GameProject project)
    {
        // Checked before the engine lookup, so a moved or deleted project reports its missing
        // folder rather than an unknown engine.
        if (string.IsNullOrWhiteSpace(project.Path) || !Directory.Exists(project.Path))
        {
            return new ProjectCacheScan([], "找不到项目文件夹，可能被移动、改名或删除了。");
        }

        var categories = CacheCategory.ForEngine(project.Engine);
        if (categories.Count == 0)
        {
            return new ProjectCacheScan([], "认不出这个项目用的引擎，不知道哪些文件夹是缓存。");
        }

        var items = new List<CacheItem>();
        foreach (var category in categories)
        {
            // 只列真实存在、又通过文件夹检查的路径；一个都没有的类目不列出来。
            var paths = category.ResolvePaths(project.Path)
                .Where(path => CacheFolderGuard.ValidateCacheFolder(path, project.Path, false) is null)
                .ToList();
            if (paths.Count > 0)
            {
                items.Add(new CacheItem(category, paths));
            }
        }

        // A null problem means the scan ran, even when no category had a folder and the list is
        // empty.
        return new ProjectCacheScan(items, null);
    }

    /// <summary>
    /// Gives at most two items: all vault cache folders grouped into one item, and the shared
    /// derived-data cache as another. Each is added only when it was found, so the result may be
    /// empty.
    /// </summary>
    public static IReadOnlyList<CacheItem> FindSharedCaches(SharedCacheOptions options)
    {
        var items = new List<CacheItem>();
        var vaults = SharedCacheLocator.FindVaultCacheFolders(options);
        if (vaults.Count > 0)
        {
            items.Add(new CacheItem(CacheCategory.EpicVaultCache, vaults));
        }

        var ddc = SharedCacheLocator.FindUnrealSharedDerivedDataCache(options);
        if (ddc is not null)
        {
            items.Add(new CacheItem(CacheCategory.UnrealSharedDerivedDataCache, [ddc]));
        }

        return items;
    }

    /// <summary>
    /// 量出这一项各个文件夹的总大小。取消时抛 <see cref="OperationCanceledException"/>，这一项保持「没量」。
    /// </summary>
    public static async Task MeasureAsync(CacheItem item, CancellationToken cancellationToken = default)
    {
        // The token goes both to Task.Run and to every FolderSize call, so a cancel before the
        // walk or during it throws. SizeBytes and IsMeasured are assigned only after the whole sum
        // returns.
        var total = await Task.Run(() => item.Paths.Sum(path => FolderSize(path, cancellationToken)), cancellationToken);
        item.SizeBytes = total;
        item.IsMeasured = true;
    }

    /// <summary>文件夹里所有文件的字节数；不跟进链接，读不到的跳过。单个文件也可以。</summary>
    internal static long FolderSize(string path, CancellationToken cancellationToken)
    {
        // A path that is a single file counts its own length. A path that is neither a file nor a
        // folder, for example one deleted since the scan, counts 0.
        if (File.Exists(path))
        {
            return new FileInfo(path).Length;
        }

        if (!Directory.Exists(path))
        {
            return 0;
        }

        // Reparse points are skipped, so junctions and symbolic links are not followed. This keeps
        // files outside the folder out of the total and stops the same files being counted twice.
        // Folders that cannot be read are skipped silently.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        long total = 0;
        var count = 0;
        foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
        {
            // Cancellation is checked once every 256 files to keep the per-file cost low. With 300
            // files, the check runs at file 256, and the check after the loop covers the rest.
            if (++count % 256 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A file that disappears or cannot be read after it was listed adds nothing to the
            // total instead of stopping the whole measurement.
            try
            {
                total += file.Length;
            }
            catch (IOException)
            {
            }
        }

        // Makes a cancel that arrived during the last files (fewer than 256) still throw, instead
        // of returning a partial total.
        cancellationToken.ThrowIfCancellationRequested();
        return total;
    }
}
