/*
 * Opens a registered project in its own editor. It checks that the folder exists, then re-reads
 * the engine version and render pipeline from the project's files and writes any change to both
 * the object and the store. Next it scans installed editors, resolves a launch plan, starts the
 * editor process and finally records the open time. Editor scanning and process starting come in
 * as constructor delegates, so tests can replace them. Expected failures come back as a
 * ProjectLaunchResult carrying an EditorProblem rather than being thrown. A null problem means the
 * launch succeeded.
 */
using System.Diagnostics;
using System.IO;

namespace BraroLio.Core.Projects;

/// <summary>
/// 打开一个登记过的项目：找出它所属的编辑器、拼出命令行、把编辑器启动起来，然后记下「最近打开」。
///
/// 这里只是「把项目交给它自己的编辑器」，不运行游戏本身。编辑器程序以 UseShellExecute = false
/// 直接启动，命令行参数逐个放进 ArgumentList。
///
/// 启动进程是个真实的副作用，留了一道缝（startProcess）给测试：测试里换成「记下要启动什么」，
/// 就不必真的去启动编辑器。找编辑器的那一步也一样——可以注入，不去翻真实机器上的注册表。
/// </summary>
public sealed class ProjectLauncher
{
    private readonly ProjectStore _store;
    /// <summary>
    /// Called once on every launch, so newly installed or removed editors are picked up without a
    /// restart.
    /// </summary>
    private readonly Func<CancellationToken, Task<InstalledEditors>> _scanEditors;
    private readonly Action<ProcessStartInfo> _startProcess;

    /// <summary>
    /// The default constructor wires in a real scan with default locator options and a real process
    /// start.
    /// </summary>
    public ProjectLauncher(ProjectStore store)
        : this(store, ct => InstalledEditors.ScanAsync(EditorLocatorOptions.Default(), ct), Start) { }

    public ProjectLauncher(
        ProjectStore store,
        Func<CancellationToken, Task<InstalledEditors>> scanEditors,
        Action<ProcessStartInfo> startProcess)
    {
        _store = store;
        _scanEditors = scanEditors;
        _startProcess = startProcess;
    }

    public async Task<ProjectLaunchResult> LaunchAsync(
        GameProject project,
        CancellationToken cancellationToken = default)
    {
        // A missing folder returns before the refresh, the scan and MarkOpenedAsync, so nothing is
        // written for it.
        if (!Directory.Exists(project.Path))
        {
            return new ProjectLaunchResult(
                project.EngineDisplayName,
                EditorProblem.FolderMissing(project.Path));
        }

        // 打开之前先去项目文件里重读一遍引擎版本。
        //
        // 引擎版本写在项目文件（Unity 的 ProjectVersion.txt）里，而这个文件是项目自己带的、
        // 和什么时候导入无关——所以导入的瞬间和真实值一致，不代表它会一直一致。用户可能
        // 把项目里 ProjectVersion.txt 手工改到另一个版本、或者整份拷进来覆盖掉
        // 登记的那份。真相在仓库里，brarolio 只是登记了一份副本。
        //
        // 没有这一步的话，brarolio 就会拿着过期的副本去挑编辑器：启动一个并不声明这个项目的
        // Unity，而真相上那份本来装着好端端——「找不到符合 X 的编辑器」其实是我们自己报的错。
        await RefreshEngineVersionAsync(project, cancellationToken);

        // The scan runs after the refresh, so Resolve matches against the freshly read
        // EngineVersion.
        var editors = await _scanEditors(cancellationToken);
        var plan = editors.Resolve(project);
        if (!plan.CanLaunch)
        {
            return new ProjectLaunchResult(plan.EditorLabel, plan.Problem);
        }

        var startInfo = new ProcessStartInfo(plan.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(plan.ExecutablePath) ?? "",
        };
        // Each argument goes into ArgumentList on its own, so paths containing spaces need no
        // manual quoting.
        foreach (var argument in plan.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            // Any exception from the start becomes a problem result. That return also skips
            // MarkOpenedAsync, so a failed start does not move the project in the recent list.
            _startProcess(startInfo);
        }
        catch (Exception ex)
        {
            // 文件存在但 Windows 不愿意跑它——很多时候是杀毒软件把可执行文件给拦下了。
            return new ProjectLaunchResult(
                plan.EditorLabel,
                new EditorProblem(
                    $"{plan.EditorLabel} 没有启动起来",
                    $"Windows 拒绝运行编辑器程序（{ex.Message}），常见原因是杀毒软件拦截了，或者编辑器文件不完整。",
                    [$"直接运行编辑器程序试试：{plan.ExecutablePath}", "如果也打不开，用 Unity Hub 或 Epic 启动器修复或重新安装这个版本"],
                    null,
                    "编辑器没有启动起来"));
        }

        // 最近打开：它决定项目出现在库的什么位置。
        var openedAt = DateTime.Now;
        // The store is written before LastOpenedAt is set in memory. If the store call throws, the
        // object keeps its old value.
        await _store.MarkOpenedAsync(project.Id, openedAt, cancellationToken);
        project.LastOpenedAt = openedAt;

        return new ProjectLaunchResult(plan.EditorLabel, null);
    }

    private static void Start(ProcessStartInfo startInfo)
    {
        // Disposing only releases the Process handle. The editor itself keeps running.
        using (Process.Start(startInfo)) { }
    }

    /// <summary>
    /// 从项目文件里重读一遍引擎版本，有变化就同步登记和库里的副本。
    ///
    /// 抽成一个显式方法，而不是塞在 LaunchAsync 里的那段 if：把「重读在打开之前发生」钉成
    /// 一个看得见的 await。
    /// </summary>
    private async Task RefreshEngineVersionAsync(GameProject project, CancellationToken cancellationToken)
    {
        // Inspects the project file when one is recorded, and otherwise the project folder.
        var current = ProjectInspector.Inspect(project.ProjectFile ?? project.Path);
        // If inspection fails, reports a different engine or finds no version, the recorded values
        // are left alone rather than overwritten with nothing.
        if (current is null || current.Engine != project.Engine || string.IsNullOrWhiteSpace(current.EngineVersion))
        {
            return;
        }

        // The comparison is ordinal, so versions that differ only in letter case still count as a
        // change and are written.
        if (!string.Equals(current.EngineVersion, project.EngineVersion, StringComparison.Ordinal))
        {
            project.EngineVersion = current.EngineVersion;
            await _store.SetEngineVersionAsync(project.Id, current.EngineVersion, cancellationToken);
        }

        // 渲染管线一并同步，理由完全一样——它也写在仓库里、也会在外面被改。
        // 管线错了不是「少个预设问题」而是「可能直接打不开」：URP 项目里用了内置管线的
        // Shader 会整片报错，而状态面板会说「一切正常」，因为版本那头是好的。
        if (current.Engine == "unity" && !string.Equals(current.RenderPipeline, project.RenderPipeline, StringComparison.Ordinal))
        {
            project.RenderPipeline = current.RenderPipeline;
            await _store.SetRenderPipelineAsync(project.Id, current.RenderPipeline, cancellationToken);
        }
    }
}
