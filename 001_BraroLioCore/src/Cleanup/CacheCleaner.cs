/*
 * Moves selected cache folders to the recycle bin and reports one entry per requested item.
 * CleanAsync walks the requests in order and checks once per project whether an editor has it
 * open. For each item it records a cancel, a skip for the open project or a running blocking
 * process, or hands the item to CleanItem on the thread pool. CleanItem checks each path with
 * CacheFolderGuard, expands contents-only categories to their children, measures and recycles each
 * target, and folds the counts into one outcome.
 */
namespace BraroLio.Core.Cleanup;

/// <summary>清理进度：已处理几项、一共几项、正在处理谁的哪一类。全部做完时 OwnerName 为空。</summary>
public sealed record CacheCleanupProgress(int Done, int Total, string OwnerName, string CategoryTitle);

/// <summary>一项缓存的清理结果；Reason 说明没清理或没清完的原因。</summary>
public sealed record CacheCleanupEntry(CacheItem Item, string OwnerName, CleanupOutcome Outcome, long FreedBytes, string? Reason);

/// <summary>
/// Recomputed on each read by summing all entries.
/// </summary>
public sealed record CacheCleanupReport(IReadOnlyList<CacheCleanupEntry> Entries)
{
    /// <summary>放进回收站的总字节数。</summary>
    public long FreedBytes => Entries.Sum(e => e.FreedBytes);
}

/// <summary>
/// 把选中的缓存放进回收站：编辑器正开着的项目整个跳过，占用着缓存的程序在跑时跳过那一类，
/// 每个文件夹清理前再过一遍文件夹检查和回收站检查。
/// </summary>
public sealed class CacheCleaner
{
    /// <summary>
    /// Every recycle check and recycle call goes through this interface, so tests or other
    /// platforms can swap the behaviour.
    /// </summary>
    private readonly IRecycleBin _recycleBin;

    public CacheCleaner(IRecycleBin recycleBin)
    {
        _recycleBin = recycleBin;
    }

    public async Task<CacheCleanupReport> CleanAsync(
        IReadOnlyList<CacheCleanupRequest> requests,
        IProgress<CacheCleanupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var entries = new List<CacheCleanupEntry>();
        // The total counts items across all requests, matching the single done counter below.
        var total = requests.Sum(r => r.Items.Count);
        var done = 0;
        // The editor-in-use check runs once per request, before its items, with
        // CancellationToken.None, so it completes even if cleaning was already asked to stop.
        foreach (var request in requests)
        {
            // 编辑器开着项目时，整个项目都不动。
            var inUse = request.Project is null
                ? null
                : await Task.Run(() => ProjectUsageChecker.FindInUseReason(request.Project), CancellationToken.None);
            foreach (var item in request.Items)
            {
                // After a cancel, no exception is thrown: each remaining item gets a Canceled
                // entry, so the report still has one entry per item. An item already being
                // recycled is not interrupted.
                if (cancellationToken.IsCancellationRequested)
                {
                    entries.Add(new CacheCleanupEntry(item, request.OwnerName, CleanupOutcome.Canceled, 0, "清理停下了，这一项没有动。"));
                    done++;
                    continue;
                }

                // Reported before the item is handled, so Done counts the finished items; canceled
                // items are not reported.
                progress?.Report(new CacheCleanupProgress(done, total, request.OwnerName, item.Category.Title));
                if (inUse is not null)
                {
                    entries.Add(new CacheCleanupEntry(item, request.OwnerName, CleanupOutcome.Skipped, 0, inUse));
                }
                else if (item.Category.BlockingProcesses.Count > 0 && ProjectUsageChecker.IsAnyProcessRunning(item.Category.BlockingProcesses))
                {
                    entries.Add(new CacheCleanupEntry(item, request.OwnerName, CleanupOutcome.Skipped, 0, item.Category.BlockingProcessMessage));
                }
                else
                {
                    // 回收站操作是同步的（Windows 上还要等 STA 线程），放到后台做。
                    entries.Add(await Task.Run(() => CleanItem(request, item), CancellationToken.None));
                }

                done++;
            }
        }

        // Final report: Done equals Total and the names are empty.
        progress?.Report(new CacheCleanupProgress(done, total, "", ""));
        return new CacheCleanupReport(entries);
    }

    private CacheCleanupEntry CleanItem(CacheCleanupRequest request, CacheItem item)
    {
        var targets = new List<string>();
        var problems = new List<string>();
        foreach (var path in item.Paths)
        {
            // Missing paths are skipped silently; when no path is left, the item ends as Nothing.
            if (!Directory.Exists(path))
            {
                continue;
            }

            // 项目缓存只能在项目文件夹里面；公共缓存的根就是它自己。
            var root = request.Project?.Path ?? path;
            // With a project, the path must lie inside the project folder and must not be it.
            // Without one, the path is its own root, and allowRoot lets the folder equal it.
            var refusal = CacheFolderGuard.ValidateCacheFolder(path, root, request.Project is null);
            if (refusal is not null)
            {
                problems.Add(refusal);
                continue;
            }

            // Contents-only categories recycle the direct children (files and folders) and keep
            // the folder itself.
            if (item.Category.ClearContentsOnly)
            {
                try
                {
                    targets.AddRange(Directory.EnumerateFileSystemEntries(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    problems.Add($"读不到文件夹里的内容：{ex.Message}");
                }
            }
            else
            {
                targets.Add(path);
            }
        }

        // Nothing is left to recycle: the outcome is Nothing when no path was refused, otherwise
        // Skipped with the first refusal as the reason.
        if (targets.Count == 0)
        {
            return problems.Count == 0
                ? new CacheCleanupEntry(item, request.OwnerName, CleanupOutcome.Nothing, 0, "文件夹已经不在了，或者里面是空的，没有可清理的。")
                : new CacheCleanupEntry(item, request.OwnerName, CleanupOutcome.Skipped, 0, problems[0]);
        }

        long freed = 0;
        int recycled = 0, failed = 0, aborted = 0;
        foreach (var target in targets)
        {
            long size;
            try
            {
                // Measured before recycling, because the folder is gone afterwards; an unreadable
                // size counts as 0, so FreedBytes can fall short.
                size = CacheScanner.FolderSize(target, CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                size = 0;
            }

            // The recycle bin sees the size and may refuse; a refusal adds a problem but counts
            // neither as failed nor as aborted.
            var refusal = _recycleBin.CheckCanRecycle(target, size);
            if (refusal is not null)
            {
                problems.Add(refusal);
                continue;
            }

            var result = _recycleBin.Recycle(target);
            switch (result.Status)
            {
                case RecycleStatus.Recycled:
                    recycled++;
                    freed += size;
                    break;
                case RecycleStatus.Aborted:
                    aborted++;
                    problems.Add(result.Error ?? "操作被取消了。");
                    break;
                default:
                    failed++;
                    problems.Add(result.Error ?? "没能放进回收站。");
                    break;
            }
        }

        // Only the first problem is reported, even when several paths had one.
        var reason = problems.Count == 0 ? null : problems[0];
        // Everything in the list counts: guard refusals and paths that could not be read make a
        // fully recycled target list only partly cleaned.
        var outcome = recycled == targets.Count && problems.Count == 0 ? CleanupOutcome.Cleaned
            : recycled > 0 ? CleanupOutcome.PartlyCleaned
            : failed > 0 ? CleanupOutcome.Failed
            : aborted > 0 ? CleanupOutcome.Canceled
            : CleanupOutcome.Skipped;
        return new CacheCleanupEntry(item, request.OwnerName, outcome, freed, reason);
    }
}
