/*
 * Compares each registered Unity project's render pipeline on disk with the recorded one and
 * returns the mismatches as (project, real pipeline) pairs, without writing anything.
 */
namespace BraroLio.Core.Projects;

/// <summary>
/// 再看一遍每个 Unity 项目的渲染管线。
/// </summary>
public static class ProjectPipelineSync
{
    /// <summary>
    /// 找出渲染管线记错了的项目，返回（项目，真实管线）对。
    ///
    /// 这一步本身只读文件、不碰库：找出来是这个方法的事，写回并重算状态是调用方的事。
    /// 分开写，是因为「判定对不对」和「对了之后做什么」是两件不同的事。
    ///
    /// cancellationToken 在每个项目读磁盘之前查。否则调用方已经放弃之后，
    /// 这条循环会继续把登记过的每个项目的 ProjectSettings/ 读完——留一次没人看得见的 IO。
    /// </summary>
    public static IReadOnlyList<(GameProject Project, string Real)> FindChanges(
        IEnumerable<GameProject> projects,
        CancellationToken cancellationToken = default,
        Func<string, string?>? readPipeline = null)
    {
        // The reader is injectable. By default it reads the pipeline from the project folder.
        readPipeline ??= ProjectInspector.ReadUnityPipeline;
        var changed = new List<(GameProject Project, string Real)>();
        foreach (var project in projects)
        {
            // 放在读磁盘之前：取消之后留一次没人看得见的 IO，毫无道理。
            cancellationToken.ThrowIfCancellationRequested();

            // Non-Unity projects and projects with missing folders are skipped silently rather
            // than reported.
            if (project.Engine != "unity" || !Directory.Exists(project.Path))
            {
                continue;
            }

            var real = readPipeline(project.Path);
            // A null read means the pipeline is unknown, so this never reports a change that would
            // clear a recorded pipeline.
            if (real is not null && !string.Equals(real, project.RenderPipeline, StringComparison.Ordinal))
            {
                changed.Add((project, real));
            }
        }

        // The list is empty when nothing differs. Cancellation throws instead and discards any
        // pairs found so far.
        return changed;
    }
}
