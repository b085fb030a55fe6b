/*
 * Finds projects whose render pipeline needs changing, writes each change to the project store on
 * a thread-pool thread, and reports only the changed project Ids with their new pipeline through
 * Changed. SetAsync takes the same store-then-notify path for a single known value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroLio.Core.Projects;
using BraroLio.App.Services;

namespace BraroLio.App.Services;

/// <summary>
/// 轻量渲染管线识别器。
/// </summary>
public sealed class ProjectPipelineRefresher
{
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(20);
    private readonly ProjectStore _store;
    private DateTime _lastRun = DateTime.MinValue;
    /// <summary>
    /// Set to 1 while a refresh runs and swapped back to 0 in finally, so a second caller sees 1
    /// and returns at once.
    /// </summary>
    private int _running;

    // 管线发生变化时触发；只回传发生变化的项目。
    public event EventHandler<IReadOnlyDictionary<string, string>>? Changed;

    public ProjectPipelineRefresher(ProjectStore store) => _store = store;

    // 识别器会同步执行文件系统检查，必须放在后台线程中运行。
    public async Task RefreshAsync()
    {
        // 节流和并发保护都只为避免短时间内重复磁盘扫描。
        // 这两个快速判断必须留在调度线程上，否则空跳过检查也会
        // 被提升为额外的线程池任务，增加不必要的后台开销。
        if (DateTime.UtcNow - _lastRun < MinInterval || Interlocked.Exchange(ref _running, 1) == 1)
            return;
        try
        {
            // Stamped before the scan starts, so a run that fails still blocks the next attempt
            // for the full 20 seconds.
            _lastRun = DateTime.UtcNow;
            // Because of ConfigureAwait(false), Changed may be raised on a thread-pool thread
            // rather than the caller's thread.
            var changed = await Task.Run(() => Sync()).ConfigureAwait(false);
            if (changed.Count > 0)
                Changed?.Invoke(this, changed);
        }
        catch
        {
            // 识别不到任何管线或落库失败都不应影响主界面或设置搜索其他内容。
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    // 应用已经知道本轮应采用的管线时直接落库。
    public async Task SetAsync(string projectId, string pipeline)
    {
        await Task.Run(() => _store.SetRenderPipelineAsync(projectId, pipeline)).ConfigureAwait(false);
        Changed?.Invoke(this, new Dictionary<string, string> { [projectId] = pipeline });
    }

    private async Task<Dictionary<string, string>> Sync()
    {
        var projects = await _store.GetAllAsync();
        var changes = ProjectPipelineSync.FindChanges(projects);
        foreach (var (project, pipeline) in changes)
            await _store.SetRenderPipelineAsync(project.Id, pipeline);
        return changes.ToDictionary(item => item.Item1.Id, item => item.Item2);
    }
}
