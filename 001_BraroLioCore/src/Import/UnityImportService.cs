/*
 * Gets a package into a Unity project in four steps. ModeFor picks between handing the package to
 * the program Windows associates with it and launching an editor itself. StartAsync first runs the
 * path through TryNormalizePackagePath; in launch mode it then calls ResolveEditorAsync and starts
 * the editor with -importPackage. Backup merges the check reports into one plan and stores an
 * ImportBackupRecord. UnityImportWatch.Measure reads that record's FreshPaths back from disk to
 * report progress. The two constructor delegates are the only way the service scans editors or
 * starts processes.
 */
using System.Diagnostics;
using System.IO;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

/// <summary>
/// 把素材包放进一个工程的全过程。GUI 只按顺序调这几步，不自己摆弄路径和进程：
/// 判断这一包能不能进 Unity、给它算方案、先备份、再把它交给 Unity。
/// </summary>
public sealed class UnityImportService
{
    /// <summary>
    /// Called on every ResolveEditorAsync, so each resolution rescans the installed editors instead
    /// of reusing an earlier scan.
    /// </summary>
    private readonly Func<CancellationToken, Task<InstalledEditors>> _scanEditors;
    /// <summary>
    /// Both launch paths go through this delegate, and the callers catch only Win32Exception,
    /// InvalidOperationException and FileNotFoundException from it.
    /// </summary>
    private readonly Action<ProcessStartInfo>                        _startProcess;

    /// <summary>
    /// Process.Start may return null, hence the `?.`. Disposing only releases the handle; the
    /// started program keeps running.
    /// </summary>
    public UnityImportService()
        : this(ct => InstalledEditors.ScanAsync(EditorLocatorOptions.Default(), ct), i => Process.Start(i)?.Dispose()) { }

    /// <summary>
    /// Passing both delegates lets a caller replace the scan and the launch, for example to capture
    /// the ProcessStartInfo instead of starting a process.
    /// </summary>
    public UnityImportService(
        Func<CancellationToken, Task<InstalledEditors>> scanEditors,
        Action<ProcessStartInfo> startProcess)
    {
        _scanEditors  = scanEditors;
        _startProcess = startProcess;
    }

    /// <summary>
    /// 这一包该怎么进 Unity：工程正开着就只能请玩家在 Unity 里导入，否则才能替玩家把它打开。
    /// </summary>
    public static UnityImportMode ModeFor(GameProject project)
        => ProjectUsageChecker.FindInUseReason(project) is not null
            ? UnityImportMode.HandToOpenEditor
            : UnityImportMode.OpenProjectAndImport;

    /// <summary>
    /// 替玩家找出这个工程该用哪台编辑器打开，并把“工程是哪个引擎版本”写回 <paramref name="project"/>。
    /// 写回是给上层用的：登记表里这个工程的版本可能是空的（首次导入时常有这种情况），
    /// 不写回，之后的导入记录就会带着空版本，报告里那句“Unity 工程 · 版本”就永远显示不出来。
    /// </summary>
    public async Task<EditorLaunchPlan> ResolveEditorAsync(GameProject project, CancellationToken cancellationToken = default)
    {
        // Inspection runs before the scan, so the project handed to Resolve already carries the
        // version read from disk.
        var inspected = ProjectInspector.Inspect(project.Path);
        // The version is copied only for a "unity" result with a nonblank version, so an
        // unreadable or non-Unity folder never blanks an existing value.
        if (inspected is { Engine: "unity" } && !string.IsNullOrWhiteSpace(inspected.EngineVersion))
            project.EngineVersion = inspected.EngineVersion;

        var editors = await _scanEditors(cancellationToken);
        return editors.Resolve(project);
    }

    /// <summary>把素材包交给 Unity：工程正开着时交给系统关联打开，否则用对应的编辑器打开工程并导入。</summary>
    public async Task<UnityImportStartResult> StartAsync(
        GameProject project, string packagePath, UnityImportMode mode, CancellationToken cancellationToken = default)
    {
        // Validation runs before either mode branch, so the shell and the editor command line only
        // ever receive the normalized path. On failure no process starts.
        if (!TryNormalizePackagePath(packagePath, out var normalizedPackagePath, out var packagePathError))
            return new UnityImportStartResult(
                mode,
                "Unity",
                new EditorProblem(
                    "已阻止打开不安全的素材包路径",
                    packagePathError,
                    [
                        "请确认该文件是本机磁盘上的 .unitypackage 素材包",
                        "如文件位于网络共享，请先复制到本机硬盘后再导入"
                    ],
                    null,
                    "素材包路径不合法"));

        // This branch never resolves an editor; the package file itself is opened and Windows
        // chooses the program.
        if (mode == UnityImportMode.HandToOpenEditor)
        {
            // 这台电脑上 .unitypackage 关联到 Unity 吗、关联到的是哪个版本，只有 Windows 清楚。
            try
            {
                // UseShellExecute must be true to open a document by its association rather than
                // run it as an executable.
                _startProcess(new ProcessStartInfo(normalizedPackagePath) { UseShellExecute = true });
                return new UnityImportStartResult(mode, "Unity", null);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
            {
                // The fallback steps include the normalized path so the player can pick the same
                // file by hand.
                return new UnityImportStartResult(
                    mode,
                    "Unity",
                    new EditorProblem(
                        "没能把素材包交给 Unity",
                        $"这台电脑上 .unitypackage 文件没有关联到 Unity，双击它打不开。",
                        [
                            "在 Unity 里点「Assets」›「Import Package」›「Custom Package…」",
                            "选这个文件：" + normalizedPackagePath,
                            "在弹出的导入窗口里确认要导入的内容，点「Import」"
                        ],
                        null,
                        "没能交给 Unity"));
            }
        }

        // Reached for every mode other than HandToOpenEditor.
        var plan = await ResolveEditorAsync(project, cancellationToken);
        // The plan's own label and problem are passed through unchanged.
        if (!plan.CanLaunch)
            return new UnityImportStartResult(mode, plan.EditorLabel, plan.Problem);

        // A null directory name (for example, a root path) becomes "", which leaves the working
        // directory unset.
        var start = new ProcessStartInfo(plan.ExecutablePath)
        {
            UseShellExecute  = false,
            WorkingDirectory = Path.GetDirectoryName(plan.ExecutablePath) ?? ""
        };
        // The plan's arguments come first, then the import flag and path. ArgumentList quotes each
        // entry, so a path with spaces stays one argument.
        foreach (var argument in plan.Arguments)
            start.ArgumentList.Add(argument);
        // -importPackage 不会建新工程，只是在打开已有工程后弹出「导入素材包」对话框。
        start.ArgumentList.Add("-importPackage");
        start.ArgumentList.Add(normalizedPackagePath);

        try
        {
            // Success only means the start call did not throw; whether the import finished is
            // observed separately through UnityImportWatch.Measure.
            _startProcess(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return new UnityImportStartResult(
                mode,
                plan.EditorLabel,
                new EditorProblem(
                    $"{plan.EditorLabel} 没有启动起来",
                    $"Windows 拒绝运行编辑器程序（{ex.Message}），常见原因是杀毒软件拦截了，或者编辑器文件不完整。",
                    [
                        $"直接运行编辑器程序试试：{plan.ExecutablePath}",
                        "如果也打不开，用 Unity Hub 修复或重新安装这个版本"
                    ],
                    null,
                    "编辑器没有启动起来"));
        }

        return new UnityImportStartResult(mode, plan.EditorLabel, null);
    }

    /// <summary>
    /// 把素材包路径整形成安全的绝对路径，确保后续交给"打开素材包"或 Unity 启动进程
    /// 的目标是身份清楚的本机 .unitypackage 文件。
    /// </summary>
    /// <remarks>
    /// 交给系统关联打开或拼进命令行的路径，挂在网络共享上甚至能触发 SMB 认证外发，因此入口先在这里收口。
    /// 同时拒绝 UNC/网络路径、控制字符、以及非 .unitypackage 后缀，只放行本机真实素材包。
    /// </remarks>
    internal static bool TryNormalizePackagePath(string packagePath, out string normalizedPath, out string message)
    {
        // Both outs are set up front, so every false return leaves normalizedPath empty and sets
        // only message.
        normalizedPath = string.Empty;
        message = string.Empty;

        // Null, empty and whitespace-only input all stop here.
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            message = "素材包路径为空。";
            return false;
        }

        // Every later check, and the returned path, use the trimmed text.
        var raw = packagePath.Trim();
        foreach (var ch in raw)
        {
            // Rejects every character below U+0020 (tab, newline, NUL) and DEL; for example,
            // "a\nb.unitypackage" fails here.
            if (ch is < '\u0020' or '\u007f')
            {
                message = "素材包路径包含非法控制字符。";
                return false;
            }
        }

        // 没有哪条导入链支持网络路径，这里提前拒绝是为了防止把内容外发给攻击者控制的
        // 主机（最典型的 SMB 伪装URL 会被文件管理器解析并尝试认证）。
        if (raw.StartsWith(@"\\", StringComparison.Ordinal) ||
            raw.StartsWith("//", StringComparison.Ordinal) ||
            raw.Contains("://", StringComparison.Ordinal))
        {
            message = "仅支持导入本机磁盘上的 .unitypackage 素材包，不支持网络共享或网址路径。";
            return false;
        }

        string full;
        try
        {
            // Relative input resolves against the current directory and ".." segments collapse;
            // for example, "C:\a\..\b.unitypackage" becomes "C:\b.unitypackage".
            full = Path.GetFullPath(raw);
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            message = "素材包路径格式无效。";
            return false;
        }

        // Repeats the share test on the resolved form, so the rule holds for the exact string that
        // will be opened.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            message = "仅支持导入本机磁盘上的 .unitypackage 素材包，不支持网络共享路径。";
            return false;
        }

        // Case-insensitive: "Pack.UnityPackage" passes, while "pack.unitypackage.exe" fails.
        if (!full.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase))
        {
            message = "仅允许把 .unitypackage 素材包交给 Unity 导入，已阻止打开其他类型文件。";
            return false;
        }

        // A folder named "x.unitypackage" passes the extension test, so it is rejected here.
        if (Directory.Exists(full))
        {
            message = "目标路径是文件夹而非 .unitypackage 文件。";
            return false;
        }

        // 素材包文件本身不能是重解析点或符号链接，否则最终打开的会和校验时不一致。
        // 路径里父级目录是符号链接不算这里要关紧的东西（那是用户机器结构的自然结果），
        // 但显式指向链接文件就相当于换了身份。
        try
        {
            // A path with no file behind it is not rejected here; only an existing file has its
            // attributes read.
            if (File.Exists(full))
            {
                var attrs = File.GetAttributes(full);
                // Only the file's own attributes are checked; links in parent folders are not
                // inspected.
                if (attrs.HasFlag(FileAttributes.ReparsePoint))
                {
                    message = "检测到素材包是符号链接或重解析点，已拒绝直接打开。";
                    return false;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            message = "无法读取素材包文件属性。";
            return false;
        }

        // Assigned only after every check has passed.
        normalizedPath = full;
        return true;
    }

    /// <summary>
    /// 把这次会改动到 <paramref name="project"/> 的文件先备份，并记下这次导入新增的内容。
    /// </summary>
    public static ImportBackupRecord Backup(
        ImportCheckReport                         report,
        GameProject                               project,
        string                                    packageTitle,
        bool                                      backUpChanged = true,
        CancellationToken                         cancellationToken = default)
        => Backup([report], project, packageTitle, null, [], backUpChanged, cancellationToken);

    /// <summary>
    /// Multi-report form. The single-report overload passes one report, no list name and an empty
    /// title list.
    /// </summary>
    public static ImportBackupRecord Backup(
        IReadOnlyList<ImportCheckReport> reports,
        GameProject project,
        string title,
        string? listName,
        IReadOnlyList<string> packageTitles,
        bool backUpChanged = true,
        CancellationToken cancellationToken = default)
    {
        // Each report becomes a plan part, and the parts are merged against the project root. The
        // new GUIDs, paths, folders and backup file list all come from the merged plan.
        var planParts = reports.Select(UnityImportPlan.From).ToList();
        var plan = UnityImportPlan.Merge(planParts, project.Path);
        // PackagePath is the first report's path, or "" when there are no reports. PackagePaths is
        // filled only when titles were given. When backUpChanged is false, the changed files are
        // left out of the backup list and counted in NotBackedUpCount.
        return ImportBackupStore.Create(new ImportBackupRecord
        {
            Engine        = "unity",
            ProjectId     = project.Id,
            ProjectName   = project.Name,
            ProjectPath   = project.Path,
            PackagePath   = reports.Count > 0 ? reports[0].Package.PackagePath : "",
            PackageTitle  = title,
            ListName      = listName,
            PackageTitles = packageTitles.ToList(),
            PackagePaths  = packageTitles.Count > 0
                ? reports.Select(static r => r.Package.PackagePath).ToList()
                : [],
            CreatedAt     = DateTime.Now,
            NewGuids      = plan.NewGuids.ToList(),
            NewPaths      = plan.NewPaths.ToList(),
            FreshPaths    = plan.FreshPaths.ToList(),
            CreatedFolders = plan.CreatedFolders.ToList(),
            NotBackedUpCount = backUpChanged ? 0 : plan.ChangedCount
        }, backUpChanged ? plan.FilesToBackUp : plan.FilesToBackUpWithoutChanged, cancellationToken);
    }
}

/// <summary>
/// 导入进度。素材包没有字节长度清单，报出来的东西只能是「Unity 已经替玩家写进去了多少」。
/// </summary>
public readonly record struct UnityImportProgress(int Written, int Total)
{
    /// <summary>这一包有没有可报的数目；没有之前只能如实说「正在导入」，不能用 0% 冒充。</summary>
    public bool CanTell   => Total > 0;
    /// <summary>Unity 该放进去的东西全到齐了。</summary>
    public bool Complete  => Total > 0 && Written >= Total;
}

/// <summary>Unity 导入这条链的盘面观察。</summary>
public static class UnityImportWatch
{
    /// <summary>
    /// Unity 此刻写进去了多少。
    /// 计的是<b>完成了</b>的行：目录已经在盘上，或者一个文件连同它的 .meta 一起到位。
    /// Unity 是先写文件再写它的 .meta 的——只计孤零零的文件会把「还在等 Unity 补 .meta」的瞬间
    /// 算成已完成。
    /// </summary>
    public static UnityImportProgress Measure(ImportBackupRecord record)
    {
        // FreshPaths are relative to the project root and use '/'; they are converted to the
        // platform separator before the disk checks.
        var root = record.ProjectPath;
        var done = 0;
        foreach (var path in record.FreshPaths)
        {
            var absolute = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            // A folder counts as soon as it exists; a file counts only once its sibling ".meta" is
            // also present.
            if (Directory.Exists(absolute) || (File.Exists(absolute) && File.Exists(absolute + ".meta")))
                done++;
        }
        // For example, 6 finished out of 10 gives (6, 10): CanTell is true and Complete is false.
        // An empty FreshPaths gives (0, 0), so CanTell is false.
        return new UnityImportProgress(done, record.FreshPaths.Count);
    }

    /// <summary>这次新增内容最多的 Assets 下顶层文件夹。没有就返回 null。</summary>
    public static string? MainFolder(ImportBackupRecord record)
        => record.NewPaths
            .Select(static p => p.Replace('\\', '/').Split('/'))
            .Where(static p => p.Length >= 3 && p[0].Equals("Assets", StringComparison.OrdinalIgnoreCase))
            .GroupBy(static p => p[0] + "/" + p[1], StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
}

/// <summary>
/// 材质转换结果。
/// </summary>
public sealed record MaterialConversion(
    string                NewText,
    string?               Problem,
    string                FromShader,
    string                ToShader,
    IReadOnlyList<string> NotCarried)
{
    /// <summary>是否真的换掉了什么；没换就别写回去。</summary>
    public bool Succeeded => NewText != null;
}
