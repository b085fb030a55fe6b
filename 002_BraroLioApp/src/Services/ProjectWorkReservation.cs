/*
 * Keeps one in-memory state per resolved project directory and lets callers reserve a set of
 * directories, refusing when any reserved directory is the same as, above or below a requested
 * one. A caller can read a revision with RevisionAsync and pass it as preview to TryHoldAsync, so
 * the hold fails if a related directory was written since. The caller then calls Activate on the
 * returned Session before writing, and disposes it to free the directories and raise Released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraroLio.Core.Localization;

namespace BraroLio.App.Services;

internal static class ProjectWorkReservation
{
    private static readonly Dictionary<string, ProjectState> Projects =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared by all states: every new state and every Activate bump takes the next value, so
    /// revisions only grow.
    /// </summary>
    private static long _nextRevision;

    public static int ActiveCount { get; private set; }

    // 项目预留在调用位置打开时就建立。长时间保存或重绘仍可交互时，
    // 这里只额外保证当前路径和两个方向的父子项目不能启动新的写操作。
    public static Task<Session?> TryHoldAsync(string path, long? preview = null)
        => TryHoldAsync([path], preview);

    public static async Task<Session?> TryHoldAsync(IEnumerable<string> paths, long? preview = null)
    {
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
            return null;
        var roots = await Task.Run(() => paths
            .Select(PathToRoot)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray());
        // Checked again so that a change in the guard's answer while roots were resolved on the
        // background thread is not missed.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
            return null;
        var reservedProjects = roots
            .Select(ProjectForRoot)
            .ToArray();
        if (Projects.Values.Any(project => project.IsReserved
            && roots.Any(root => ProjectRelated(root, project.Root))))
        {
            await DialogService.ShowNoticeAsync(
                Strings.ProjectWorkDuplicateTitle,
                Strings.ProjectWorkDuplicateBody,
                Strings.RetryLater,
                Wpf.Ui.Controls.InfoBarSeverity.Warning);
            return null;
        }

        // Example: RevisionAsync returned 5, then a related session activated and moved this root
        // to 9, so a preview of 5 no longer matches and the hold is refused. A preview of -1 means
        // a related write was in progress when it was read.
        if (preview.HasValue
            && (preview.Value < 0 || reservedProjects.Any(project => project.Revision != preview.Value)))
        {
            await DialogService.ShowNoticeAsync(
                Strings.ProjectWorkStateChangedTitle,
                Strings.ProjectWorkStateChangedBody,
                Strings.RetryLater,
                Wpf.Ui.Controls.InfoBarSeverity.Warning);
            return null;
        }

        foreach (var project in reservedProjects)
            project.IsReserved = true;
        ActiveCount++;
        return new Session(reservedProjects);
    }

    public static event EventHandler? Released;

    // 获取执行期间的稳定版本；相关项目正在写入时返回 -1。
    public static async Task<long> RevisionAsync(string path)
    {
        var root = await Task.Run(() => PathToRoot(path));
        var state = ProjectForRoot(root);
        // A result of -1 tells callers that a related directory is mid-write, and TryHoldAsync
        // rejects -1 as a preview.
        return Projects.Values.Any(project => project.IsWriting && ProjectRelated(state.Root, project.Root))
            ? -1 : state.Revision;
    }

    // 解析 junction、符号链接、尾随分隔符和大小写变体，让来源、目标
    // 与工作目录等效路径落到同一个目录身份，而不是依赖调用位置拼写。
    // 目标不存在或访问受限时继续向上寻找最近目录。
    private static string PathToRoot(string path)
    {
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var existing = normalized;
        // Example: for D:\Work\New\Sub where only D:\Work exists, the loop stops at D:\Work, which
        // is resolved to its real directory before New\Sub is appended back.
        while (!Directory.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            if (parent is null || parent.Length == 0)
                break;
            existing = parent;
        }

        var directory = AppPaths.ResolveRealDirectory(existing);
        // 目标尚不存在时，已经存在的祖先才能拥有链接化目录；把最内层
        // 缺失部分接回去，确保目标与现有来源共用同一个项目身份。
        return Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Path.GetRelativePath(existing, normalized), directory));
    }

    private static bool ProjectRelated(string left, string right)
        => PathRelated(left, right) || PathRelated(right, left);

    /// <summary>
    /// The separator is appended so that C:\A\B counts as under C:\A but C:\AB does not.
    /// </summary>
    private static bool PathRelated(string child, string parent)
        => child.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || child.StartsWith(
                !Path.EndsInDirectorySeparator(parent)
                    ? parent + Path.DirectorySeparatorChar
                    : parent,
                StringComparison.OrdinalIgnoreCase);

    private static ProjectState ProjectForRoot(string root)
    {
        if (Projects.TryGetValue(root, out var project))
            return project;

        project = new ProjectState(root)
        {
            Revision = ++_nextRevision,
        };
        Projects.Add(root, project);
        return project;
    }

    // 子工作业通过同一个会话升级和写入，这样就不必把一个父级位置当成
    // 多个位置来计算并发冲突。
    internal sealed class Session : IDisposable
    {
        private readonly ProjectState[] _projects;
        private bool _disposed;

        public Session(ProjectState[] projects) => _projects = projects;

        public void Activate()
        {
            foreach (var project in _projects)
            {
                if (project.IsWriting)
                    continue;

                project.IsWriting = true;
                // ProjectRelated is true for the state itself, so it and every ancestor or
                // descendant state get a fresh revision, which invalidates any preview taken
                // before this write.
                foreach (var related in Projects.Values
                    .Where(other => ProjectRelated(project.Root, other.Root)))
                    related.Revision = ++_nextRevision;
            }
        }

        public void Dispose()
        {
            // Stops a second Dispose from decrementing ActiveCount and raising Released again.
            if (_disposed)
                return;

            _disposed = true;
            foreach (var project in _projects)
            {
                project.IsWriting = false;
                project.IsReserved = false;
            }

            ActiveCount--;
            Released?.Invoke(this, EventArgs.Empty);
        }
    }

    internal sealed class ProjectState(string root)
    {
        public string Root { get; } = root;

        public bool IsReserved { get; set; }

        public bool IsWriting { get; set; }

        public long Revision { get; set; }
    }
}
