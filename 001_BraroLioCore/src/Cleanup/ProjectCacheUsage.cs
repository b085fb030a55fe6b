/*
 * Totals one project's cache sizes into a safe bucket and a caution bucket. MeasureAsync runs
 * CacheScanner.FindProjectCaches on the thread pool, then measures each found item in turn and
 * adds its size to one bucket. It returns an immutable snapshot stamped with local time.
 */
using BraroLio.Core.Projects;

namespace BraroLio.Core.Cleanup;

/// <summary>
/// 某个工程缓存占用的空间，按风险分成两类：可以放心清的，和清之前要多留意的。
/// </summary>
public sealed class ProjectCacheUsage
{
    public ProjectCacheUsage(
        string projectId,
        string projectPath,
        long safeBytes,
        long cautionBytes,
        string? problem,
        DateTime measuredAt)
    {
        ProjectId = projectId;
        ProjectPath = projectPath;
        SafeBytes = safeBytes;
        CautionBytes = cautionBytes;
        Problem = problem;
        MeasuredAt = measuredAt;
    }

    public string ProjectId { get; }
    public string ProjectPath { get; }

    /// <summary>风险为"安全"的那些缓存项加起来的大小。</summary>
    public long SafeBytes { get; }

    /// <summary>其余缓存项加起来的大小。</summary>
    public long CautionBytes { get; }

    public long TotalBytes => SafeBytes + CautionBytes;

    /// <summary>扫描这个工程时遇到的问题（例如工程目录这会儿读不到了）。null 表示正常。</summary>
    public string? Problem { get; }

    public DateTime MeasuredAt { get; }

    /// <summary>
    /// 量这个工程下面各项缓存占了多少，按上面说的两类各自求和。
    /// </summary>
    public static async Task<ProjectCacheUsage> MeasureAsync(
        GameProject project, CancellationToken cancellationToken = default)
    {
        // The token only stops the scan from starting; once FindProjectCaches is running it is not
        // observed.
        var scan = await Task.Run(() => CacheScanner.FindProjectCaches(project), cancellationToken);
        long safe = 0, caution = 0;
        foreach (var item in scan.Items)
        {
            await CacheScanner.MeasureAsync(item, cancellationToken);
            // Only CacheRisk.Safe counts as safe; every other risk level is added to the caution
            // total.
            if (item.Category.Risk == CacheRisk.Safe) safe += item.SizeBytes;
            else caution += item.SizeBytes;
        }
        return new ProjectCacheUsage(project.Id, project.Path, safe, caution, scan.Problem, DateTime.Now);
    }
}
