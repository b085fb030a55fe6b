/*
 * Diagnoses and repairs common Unity and Unreal project problems, either by editing a project file
 * or by moving cache folders and broken scripts to the recycle bin. Each fix has two steps. A
 * read-only planning call captures the file's original text, its BOM flag and the proposed new
 * text. A separate apply call checks the current state again before it touches the disk. Every
 * text edit goes through Apply, which backs up the target through ImportBackupStore and then swaps
 * in a temp file; RestoreBackup undoes such edits. EvaluateActionResolution reruns the planners
 * against the files as they are now to decide whether a fix has already taken effect.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.Core.ErrorDoctor;

// 报错医生的「自动修复 + 备份 + 一键还原」服务。
// 刻意分成「先预览（计划）→ 再落盘（应用）」两步:
//   - PlanXxx(项目) —— 只读计算，返回将要做什么改动、改动前后的样子以及原文，不改磁盘上的文件；
//   - ApplyXxx(计划) —— 真正落盘，删除一律放进回收站（IRecycleBin），失败就返回失败结果，不装作成功。
// 「一键还原」走 ImportBackupStore.Restore。
public static class ErrorDoctorFixService
{
    /// <summary>
    /// Relative paths are written with forward slashes, and Combine converts them to the platform
    /// separator before joining them to the project root. The delete planner and the existence
    /// checks in EvaluateActionResolution share these two constants, so changing one changes both.
    /// </summary>
    private const string LibraryPath = "Library";
    private const string PackageCachePath = "Library/PackageCache";

    // 项目里还有哪些进程正在用（Unity/UE 开着就不让动），沿用清理页阻止删除时实际用的同一份检查。
    // inUseCheck 允许测试/调用方注入替身（默认走真实的 ProjectUsageChecker）。
    public static string? CheckProjectInUse(GameProject project,
        Func<GameProject, string?>? inUseCheck = null)
    {
        // An injected check wins when one is given; otherwise the call uses
        // ProjectUsageChecker.FindInUseReason. A null, empty or whitespace reason means nothing
        // holds the project, the method returns null, and the caller may go ahead.
        var direct = (inUseCheck ?? ProjectUsageChecker.FindInUseReason)(project);
        if (string.IsNullOrWhiteSpace(direct))
        {
            return null;
        }

        // 清理页的措辞是「再回来清理」，这里是自动修复，句末改成「再回来修复」。
        return direct.Replace("再回来清理", "再回来修复", StringComparison.Ordinal);
    }

    // ============================================================
    // fix-section-1 / unity.setActiveInputHandling.both
    // ============================================================

    // 把 ProjectSettings/ProjectSettings.asset 的 activeInputHandler 设为 2（Both：同时启用新旧输入）。
    // 取值含义（Unity 官方）：0 = Input Manager（旧版）、1 = Input System（新版）、2 = Both。
    public static ErrorDoctorTextEditPlan PlanSetActiveInputBoth(GameProject project)
    {
        // Every early exit goes through Blocked. Blocked leaves OriginalText and NewText empty and
        // sets only a BlockedReason, so Apply refuses such a plan and reports that reason.
        var settingsPath = Combine(project.Path, "ProjectSettings/ProjectSettings.asset");
        if (!File.Exists(settingsPath))
        {
            return Blocked("unity.setActiveInputHandling.both", "把输入处理设为 Both（同时启用新旧输入）",
                "ProjectSettings/ProjectSettings.asset",
                "项目里找不到 ProjectSettings/ProjectSettings.asset，没法修改输入设置。");
        }

        string originalText;
        bool hasBom;
        string? readError;
        // TryReadText strips a leading UTF-8 BOM from the text and reports it in hasBom. The plan
        // carries both values, so Apply can write the file back in the same encoding form.
        if (!TryReadText(settingsPath, out originalText, out hasBom, out readError))
        {
            return Blocked("unity.setActiveInputHandling.both", "把输入处理设为 Both（同时启用新旧输入）",
                "ProjectSettings/ProjectSettings.asset", "读取 ProjectSettings.asset 失败：" + readError);
        }

        // The check is ordinal and looks at the very start of the decoded text, which has already
        // had any BOM removed. A file that does not begin with the YAML directive is treated as
        // non-text and blocked, and the user is pointed to the editor setting.
        if (!originalText.StartsWith("%YAML", StringComparison.Ordinal))
        {
            // 极少数项目会把 asset 保存成二进制格式（UnityYAML 文本才是默认），那就没法文本改写了。
            return Blocked("unity.setActiveInputHandling.both", "开启新旧输入系统兼容（Both）",
                "ProjectSettings/ProjectSettings.asset",
                "项目设置文件不是文本格式，无法自动修改；请在 Unity 的「Edit > Project Settings > Player > Other Settings」里把「Active Input Handling」改为「Both」。");
        }

        // The regex works in multiline mode and is anchored to whole lines, so it finds an
        // activeInputHandler line anywhere in the file. A file without that key is blocked rather
        // than given a new line.
        var match = ActiveInputHandlerRegex.Match(originalText);
        if (!match.Success)
        {
            return Blocked("unity.setActiveInputHandling.both", "开启新旧输入系统兼容（Both）",
                "ProjectSettings/ProjectSettings.asset",
                "项目设置里没有新旧输入切换项（较老版本的 Unity 默认仅使用旧版输入系统）。");
        }

        // Group 2 holds only the digits. A value of 2 yields a plan whose NewText equals
        // OriginalText and whose AlreadySatisfied flag is set. EvaluateActionResolution reads that
        // flag to mark this fix as done.
        var currentValue = match.Groups[2].Value;
        if (currentValue == "2")
        {
            return new ErrorDoctorTextEditPlan
            {
                ActionKey = "unity.setActiveInputHandling.both",
                Title = "开启新旧输入系统兼容（Both）",
                BackupTitle = "报错医生：开启新旧输入兼容",
                RelativeFilePath = "ProjectSettings/ProjectSettings.asset",
                Summary = "当前已同时启用新旧输入系统（Both）。",
                BeforeLabel = "同时启用新旧输入（Both）",
                AfterLabel = "同时启用新旧输入（Both）",
                OriginalText = originalText,
                NewText = originalText,
                HasBom = hasBom,
                AlreadySatisfied = true,
                AlreadySatisfiedReason = "这个项目已经开启了新旧输入兼容（Both），不需要再改；如果仍然报输入错误，请检查是否缺少 com.unity.inputsystem 包或脚本里还有别的报错。"
            };
        }

        // The replacement writes ${1} with braces because "$12" would be read as a reference to
        // group 12. Group 3 keeps trailing blanks and a carriage return, so CRLF files survive: "
        // activeInputHandler: 0\r" becomes "  activeInputHandler: 2\r". count: 1 rewrites only the
        // first matching line.
        var newText = ActiveInputHandlerRegex.Replace(originalText, "${1}2${3}", count: 1);
        // Values other than 0 and 1 are shown as they are; a stored 7, for example, gives the
        // label 当前设置（7）.
        var beforeLabel = currentValue switch
        {
            "0" => "仅旧版输入（Input Manager）",
            "1" => "仅新版输入（Input System）",
            _ => "当前设置（" + currentValue + "）"
        };

        return new ErrorDoctorTextEditPlan
        {
            ActionKey = "unity.setActiveInputHandling.both",
            Title = "开启新旧输入系统兼容（Both）",
            BackupTitle = "报错医生：开启新旧输入兼容",
            RelativeFilePath = "ProjectSettings/ProjectSettings.asset",
            Summary = "同时启用新旧两套输入系统（Both），让新旧素材的按键控制都能正常工作。",
            BeforeLabel = beforeLabel,
            AfterLabel = "同时启用新旧输入（Both）",
            OriginalText = originalText,
            NewText = newText,
            HasBom = hasBom,
            Notes = new[]
            {
                "改之前会自动备份 ProjectSettings/ProjectSettings.asset，随时可以还原。",
                "改完后重新打开 Unity 即可生效。"
            }
        };
    }

    // ============================================================
    // fix-section-2 / unity.addMissingPackage
    // ============================================================

    // 往 Packages/manifest.json 的 dependencies 里写一行 `"包名": "本机 Unity 自带的兼容版本"`。
    // packageVersionResolver 允许注入；默认用 PinkMaterialRepair.InstalledPackageVersion。
    public static ErrorDoctorTextEditPlan PlanAddMissingPackage(GameProject project, string packageName,
        Func<string, string, string>? packageVersionResolver = null)
    {
        // A blank package name is refused before the manifest is read. Otherwise the name is
        // trimmed, and that trimmed form is used for the profile lookup, the resolver call, the
        // written dependency and every label.
        if (string.IsNullOrWhiteSpace(packageName))
        {
            return Blocked("unity.addMissingPackage", "添加缺失的 Unity 官方包", "Packages/manifest.json",
                "这条规则没有指明要添加哪个 Unity 包名。");
        }

        var normalizedPackage = packageName.Trim();
        var manifestPath = Combine(project.Path, "Packages/manifest.json");
        if (!File.Exists(manifestPath))
        {
            return Blocked("unity.addMissingPackage", "添加 " + normalizedPackage, "Packages/manifest.json",
                "项目里找不到 Packages/manifest.json，没法自动添加依赖包。");
        }

        string originalText;
        bool hasBom;
        string? readError;
        if (!TryReadText(manifestPath, out originalText, out hasBom, out readError))
        {
            return Blocked("unity.addMissingPackage", "添加 " + normalizedPackage, "Packages/manifest.json",
                "读取 Packages/manifest.json 失败：" + readError);
        }

        // UnityProjectProfile supplies the packages already recorded and the editor version text.
        // A recorded package short-circuits into an AlreadySatisfied plan. If its version string
        // is blank, the reason drops the version suffix and BeforeLabel is trimmed so no trailing
        // space is left.
        var profile = UnityProjectProfile.Read(project.Path);
        if (profile.Packages.TryGetValue(normalizedPackage, out var existingVersion))
        {
            var versionSuffix = string.IsNullOrWhiteSpace(existingVersion) ? "" : "（版本 " + existingVersion + "）";
            return new ErrorDoctorTextEditPlan
            {
                ActionKey = "unity.addMissingPackage",
                Title = "添加 " + normalizedPackage,
                BackupTitle = "报错医生：添加包 " + normalizedPackage,
                RelativeFilePath = "Packages/manifest.json",
                Summary = "manifest.json 里已经写上了 " + normalizedPackage + "。",
                BeforeLabel = ("已存在 " + normalizedPackage + " " + existingVersion).Trim(),
                AfterLabel = "无需更改",
                OriginalText = originalText,
                NewText = originalText,
                HasBom = hasBom,
                AlreadySatisfied = true,
                AlreadySatisfiedReason = "项目里已经记录了 "
                    + normalizedPackage + versionSuffix
                    + "。如果 Unity 仍然报找不到这个包，可能是 PackageCache 损坏或脚本的程序集引用（.asmdef）没勾选它。"
            };
        }

        // The editor version is needed because the resolver is asked which version of the package
        // ships with that exact editor. Without it no version can be pinned, so the plan is
        // blocked.
        var editorVersionText = profile.EditorVersionText;
        if (string.IsNullOrWhiteSpace(editorVersionText))
        {
            return Blocked("unity.addMissingPackage", "添加 " + normalizedPackage, "Packages/manifest.json",
                "读不到项目使用的 Unity 版本（ProjectSettings/ProjectVersion.txt 缺失或格式不对），没法确定应该写哪个包版本。");
        }

        // The resolver is called as (editorVersionText, packageName); tests can inject one,
        // otherwise PinkMaterialRepair.InstalledPackageVersion is used. A null or blank result
        // blocks the plan instead of writing a dependency without a version.
        var resolver = packageVersionResolver ?? PinkMaterialRepair.InstalledPackageVersion;
        var resolvedVersion = resolver(editorVersionText, normalizedPackage);
        if (string.IsNullOrWhiteSpace(resolvedVersion))
        {
            return Blocked("unity.addMissingPackage", "添加 " + normalizedPackage, "Packages/manifest.json",
                "本机没有找到 Unity " + editorVersionText + " 或它没有附带 " + normalizedPackage + "，没法自动确定兼容版本。建议在 Unity 的「Window > Package Manager」里切到「Unity Registry」手动安装 " + normalizedPackage + "。");
        }

        // A null result from AddManifestDependency means the manifest text could not be edited
        // reliably. The plan is then blocked instead of guessing at the JSON structure.
        var newText = PinkMaterialRepair.AddManifestDependency(originalText, normalizedPackage, resolvedVersion);
        if (newText == null)
        {
            return Blocked("unity.addMissingPackage", "添加 " + normalizedPackage, "Packages/manifest.json",
                "Packages/manifest.json 的格式没看懂，没法安全写入；建议在 Unity 的「Package Manager」里手动安装。");
        }

        return new ErrorDoctorTextEditPlan
        {
            ActionKey = "unity.addMissingPackage",
            Title = "添加 " + normalizedPackage + "（" + resolvedVersion + "）",
            BackupTitle = "报错医生：添加包 " + normalizedPackage,
            RelativeFilePath = "Packages/manifest.json",
            Summary = "向 Packages/manifest.json 添加本机 Unity " + editorVersionText
                + " 自带版本的 " + normalizedPackage + "。",
            BeforeLabel = "未安装 " + normalizedPackage,
            AfterLabel = "添加 " + normalizedPackage + "（" + resolvedVersion + "）",
            OriginalText = originalText,
            NewText = newText,
            HasBom = hasBom,
            Notes = new[]
            {
                "版本号 " + resolvedVersion + " 来自本机安装的 Unity " + editorVersionText + " 附带包清单，确保与当前编辑器兼容。",
                "改之前会自动备份 Packages/manifest.json，随时可以还原。",
                "如果项目同时有输入系统冲突报错，装完包后记得一并开启新旧输入兼容。"
            }
        };
    }

    // ============================================================
    // fix-section-3（报错脚本「移出项目」）
    // ============================================================

    // 规划阶段只读：候选来自日志里点名报错且确实存在的 Assets/*.cs，
    // 再加上因项目没装对应渲染管线包而编不过的脚本（以及依赖它们的脚本）；
    // 每个候选都标明归属来源、原因和是否默认勾选。
    // 显式传入的 logScriptPaths 应为以 Assets/... 开头的项目相对路径。
    public static ScriptRemovalPlan PlanMoveBrokenScriptsOut(GameProject project,
        IEnumerable<string>? logScriptPaths = null,
        IReadOnlyList<ImportBackupRecord>? importRecordsOverride = null,
        CancellationToken cancellationToken = default)
    {
        // The project folder must exist, because every later step reads files relative to it. A
        // missing folder returns a plan with only BlockedReason set and no candidates.
        var root = project.Path;
        if (!Directory.Exists(root))
        {
            return new ScriptRemovalPlan { BlockedReason = "找不到项目文件夹：" + root };
        }

        // Unless an override is passed, only backup records that ImportBackupKinds treats as
        // imports and that are not yet restored are used. A package whose import was undone
        // therefore no longer claims ownership of scripts.
        var importRecords = importRecordsOverride ?? ImportBackupStore.List(root)
            .Where(r => !r.IsRestored && ImportBackupKinds.IsImport(r))
            .ToList();

        // Candidates are keyed by relative path, ignoring case. A script reported by the log and
        // found again by the pipeline scan becomes one merged entry instead of two.
        var byPath = new Dictionary<string, ScriptRemovalCandidate>(StringComparer.OrdinalIgnoreCase);

        // Each log path is trimmed and its backslashes become forward slashes. It is kept only if
        // it lies under Assets/, ends in .cs, is not a case-insensitive duplicate and still exists
        // on disk. For example, " Assets\Vendor\Foo.cs" becomes "Assets/Vendor/Foo.cs" and is kept
        // only if that file is present.
        var logPaths = (logScriptPaths ?? [])
            .Select(NormalizeRelativeFilePath)
            .Where(p => p.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)
                && p.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => File.Exists(Combine(root, p)))
            .ToList();

        // 归属要区分「导入包」和「项目自带」，不能一刀切都叫「导入包」。文件不在就不录。
        if (logPaths.Count > 0)
        {
            // Attribution decides, for each log-reported script, whether it came from an imported
            // package or belongs to the project. Imported scripts are preselected. The others
            // count as user code when their origin is the project root or when their folder is in
            // LikelyUserScriptFolders, and user code starts unticked.
            foreach (var attributed in AssetPackageAttribution.AttributePaths(project, importRecords, logPaths))
            {
                var relative = attributed.RawPath;
                var owner = attributed.OwnerName;
                var isImported = attributed.OriginKind == AssetOriginKind.ImportedPackage;
                // For "Assets/Scripts/Player.cs" this gives "Assets/Scripts", and for
                // "Assets/Player.cs" it gives "Assets"; both are in the user-folder list.
                // "Assets/Vendor/Tool/X.cs" gives "Assets/Vendor", which is not in the list, so
                // that script stays preselected.
                var folder = FirstThreeSegments(relative);
                var isUserScript = !isImported
                    && (attributed.OriginKind == AssetOriginKind.ProjectRoot || IsLikelyUserScriptFolder(folder));
                byPath[relative] = new ScriptRemovalCandidate
                {
                    RelativePath = relative,
                    OwnerName = isImported ? "导入包：" + owner : owner,
                    Reason = isImported
                        ? "日志中该脚本编译报错（来自你导入的素材包「" + owner + "」）"
                        : isUserScript
                            ? "日志中该脚本编译报错，但位于常见自写代码目录或 Assets 根目录且无素材导入记录，默认不勾选"
                            : "日志中该脚本编译报错（位于 " + folder + " 目录）",
                    IsLikelyUserScript = isUserScript,
                    // 像自写代码（非导入包、位于 Assets 根目录或常见自写代码目录）的默认不勾选，留给用户自己判断。
                    IsSelectedByDefault = !isUserScript
                };
            }
        }

        // The pipeline scan receives the profile and every script, asmdef and asmref under Assets.
        // Entries it returns either name a render pipeline and a namespace, or carry a DependsOn
        // path pointing to another script that is being removed.
        var profile = UnityProjectProfile.Read(root);
        var inputs = LoadUnityAssetsForScriptAnalysis(root, cancellationToken);
        var outOfPipeline = PipelineScripts.Find(root, profile, inputs, null, cancellationToken);
        if (outOfPipeline.Count > 0)
        {
            // Attribution runs once for all pipeline paths and is then looked up per script.
            // ToDictionary throws if two attribution results share a RawPath when case is ignored.
            var attributedOutOfPipeline = AssetPackageAttribution
                .AttributePaths(project, importRecords, outOfPipeline.Select(s => s.Path))
                .ToDictionary(a => a.RawPath, StringComparer.OrdinalIgnoreCase);
            foreach (var broken in outOfPipeline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attributedOutOfPipeline.TryGetValue(broken.Path, out var attributed);
                // The owner falls back to the script's asset folder when the script has no
                // attribution entry or is not from an imported package. TryGetValue leaves
                // attributed null when the entry is missing, so the null-conditional check covers
                // that case.
                var owner = attributed?.OriginKind == AssetOriginKind.ImportedPackage
                    ? "导入包：" + attributed.OwnerName
                    : broken.AssetFolder;
                // A dependent script names the file it depends on. A script that directly uses a
                // missing pipeline names that pipeline through RenderPipelineNames and quotes the
                // namespace it uses.
                var reason = broken.DependsOn != null
                    ? "依赖了要移出的脚本 " + Path.GetFileName(broken.DependsOn)
                    : "使用了项目未安装的 " + RenderPipelineNames.Of(broken.Pipeline) + " 包（" + broken.Namespace + "）";
                // If the log already listed this script, the two reasons are joined with "；" and
                // the log-based owner name is kept. The merged entry is forced to be selected and
                // not user code, so a pipeline finding overrides the user-folder exemption.
                if (byPath.TryGetValue(broken.Path, out var existing))
                {
                    byPath[broken.Path] = new ScriptRemovalCandidate
                    {
                        RelativePath = broken.Path,
                        OwnerName = existing.OwnerName,
                        Reason = existing.Reason + "；" + reason,
                        IsLikelyUserScript = false,
                        IsSelectedByDefault = true
                    };
                }
                else
                {
                    byPath[broken.Path] = new ScriptRemovalCandidate
                    {
                        RelativePath = broken.Path,
                        OwnerName = owner,
                        Reason = reason,
                        IsLikelyUserScript = false,
                        IsSelectedByDefault = true
                    };
                }
            }
        }

        // An empty map means neither the log nor the pipeline scan produced a candidate. The plan
        // then carries only a BlockedReason asking the user to handle the listed errors first.
        if (byPath.Count == 0)
        {
            return new ScriptRemovalPlan
            {
                BlockedReason = "日志里没有定位到具体编译报错的 .cs 文件，也没有检测到缺管线包导致编不过的脚本。请先看上面列出的具体报错行，如果是缺失包或旧 API 问题，按对应规则处理后再试。"
            };
        }

        // 默认勾选的排前面，再按归属名、最后按路径排序。
        var candidates = byPath.Values
            .OrderByDescending(c => c.IsSelectedByDefault)
            .ThenBy(c => c.OwnerName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new ScriptRemovalPlan { Candidates = candidates };
    }

    public static ScriptRemovalResult ApplyMoveScriptsOut(GameProject project,
        IReadOnlyList<string> selectedRelativePaths,
        IRecycleBin recycleBin,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // PipelineScripts.Remove does the removal, recycling, progress reporting and cancellation.
        // This method only forwards the paths the user ticked, unchanged.
        return PipelineScripts.Remove(project, selectedRelativePaths, recycleBin, progress, cancellationToken);
    }

    internal static HashSet<string> ExtractLogPluginNames(IEnumerable<string>? logLines)
    {
        // The set ignores case, so a plugin named with different capitalisation on different lines
        // counts once. A null sequence gives an empty set, and blank lines are skipped.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (logLines == null)
        {
            return names;
        }

        foreach (var line in logLines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Each line is tried against all three patterns, and every match in it is taken, so
            // one line can name several plugins. For example, "Plugin 'Foo' failed to load" adds
            // Foo through the second pattern. Names that are blank after trimming are dropped.
            foreach (var regex in new[] { UeLogPluginRegex1, UeLogPluginRegex2, UeLogPluginRegex3 })
            {
                foreach (Match match in regex.Matches(line))
                {
                    var pluginName = match.Groups[1].Value.Trim();
                    if (pluginName.Length > 0)
                    {
                        names.Add(pluginName);
                    }
                }
            }
        }

        return names;
    }

    private static HashSet<string> HashSetFromFileNames(string? pluginDirectory)
    {
        // The method returns .uplugin file names without their extension; .uproject plugin names
        // are later compared against these. A null or missing directory gives an empty set.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(pluginDirectory))
        {
            return names;
        }

        try
        {
            // .uplugin 都在插件子目录里，所以要递归，但限制深度；
            // 读不了的子目录跳过，不因为个别目录整体放弃。
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 4,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            // A recursion depth of 4 reaches plugin folders nested below the root. Reparse points
            // are skipped, so junctions and symbolic links are not followed.
            foreach (var file in Directory.EnumerateFiles(pluginDirectory, "*.uplugin", options))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
            }
        }
        catch
        {
            // An enumeration error ends the walk but keeps the names gathered before it.
            return names;
        }

        return names;
    }

    // 从引擎可执行文件所在目录再往上走 3 层得到引擎根；该目录下有 Engine/ 才算数，否则返回 null。
    private static string? FindEngineRoot(string executablePath)
    {
        try
        {
            // Trace: for <root>\Engine\Binaries\Win64\Editor.exe the walk starts at Win64, and
            // three steps up give Binaries, Engine and finally <root>. <root>\Engine must exist
            // for the result to count. Any path exception also returns null.
            var current = Path.GetDirectoryName(executablePath);
            const int maxDepth = 3;
            for (var depth = 0; depth < maxDepth && current != null; depth++)
            {
                current = Path.GetDirectoryName(current);
            }

            if (current == null || !Directory.Exists(Path.Combine(current, "Engine")))
            {
                return null;
            }

            return current;
        }
        catch
        {
            return null;
        }
    }

    public static UeAssociationPlan PlanUeEngineAssociation(GameProject project,
        InstalledEditors? editorsOverride = null)
    {
        // The project's own ProjectFile is preferred when it exists; otherwise the first top-level
        // *.uproject by name is used. Without a file the plan is blocked and has no options.
        var projectFile = FindUnrealProjectFile(project);
        if (projectFile == null)
        {
            return new UeAssociationPlan { BlockedReason = "项目文件夹里找不到 .uproject 文件，没法切换引擎关联。" };
        }

        if (!TryReadText(projectFile, out var originalText, out var hasBom, out var readError))
        {
            return new UeAssociationPlan { BlockedReason = "读取 " + Path.GetFileName(projectFile) + " 失败：" + readError };
        }

        // currentAssociation stays empty when EngineAssociation is missing or is not a string. The
        // parse options accept comments and trailing commas, like every other .uproject reader in
        // this class.
        var currentAssociation = "";
        try
        {
            using var document = JsonDocument.Parse(originalText,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new UeAssociationPlan { BlockedReason = "项目文件（.uproject）格式异常，无法自动修改。" };
            }

            if (document.RootElement.TryGetProperty("EngineAssociation", out var associationElement)
                && associationElement.ValueKind == JsonValueKind.String)
            {
                currentAssociation = associationElement.GetString()?.Trim() ?? "";
            }
        }
        catch (JsonException ex)
        {
            return new UeAssociationPlan { BlockedReason = ".uproject 文件解析失败：" + ex.Message };
        }

        // Only the Unreal installs from the scan are used, and editorsOverride replaces the scan
        // of the machine entirely.
        var editors = (editorsOverride ?? InstalledEditors.Scan(EditorLocatorOptions.Default())).Unreal;
        // 版本字符串相同（不区分大小写）的安装只保留第一条，免得下拉框里出现重复项。
        var installed = editors
            .GroupBy(e => e.Version, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // With no engine installed, the plan still records the file, its text and the current
        // association, but BlockedReason keeps it from being applied.
        if (installed.Count == 0)
        {
            return new UeAssociationPlan
            {
                ProjectFilePath = projectFile,
                RelativeFilePath = Path.GetFileName(projectFile),
                CurrentAssociation = currentAssociation,
                OriginalText = originalText,
                HasBom = hasBom,
                BlockedReason = "这台电脑上没有检测到已安装的 Unreal Engine。请先在 Epic 启动器里安装引擎，或通过右键 .uproject 关联源码版引擎。"
            };
        }

        // Installs are ranked by a score relative to the current association. Same major with a
        // minor at or above the current one scores 1000 minus the gap. Same major with a lower
        // minor scores 500, and another major scores 100. If either side fails to parse, the score
        // is 1 when the install parses and 0 when it does not. For a current 5.3, installs 5.3,
        // 5.4, 5.1 and 4.27 score 1000, 999, 500 and 100. Ties are broken by version text,
        // descending.
        var currentParsed = UeEngineVersions.ParseAssociation(currentAssociation);
        var sortedInstalled = installed
            .OrderByDescending(e =>
            {
                var parsed = UeEngineVersions.ParseAssociation(e.Version);
                if (!parsed.HasValue || !currentParsed.HasValue)
                {
                    return parsed.HasValue ? 1 : 0;
                }

                if (parsed.Value.Major == currentParsed.Value.Major &&
                    parsed.Value.Minor >= currentParsed.Value.Minor)
                {
                    // 同一个主版本号，且小版本不低于项目当前关联：越接近排得越前
                    return 1000 - (parsed.Value.Minor - currentParsed.Value.Minor);
                }

                if (parsed.Value.Major != currentParsed.Value.Major)
                {
                    // 跨主版本（UE4/UE5 之间）排在最后
                    return 100;
                }

                return 500; // 同一个主版本，小版本反而更低
            })
            .ThenByDescending(e => e.Version, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // 预选：排序后第一个跟当前关联版本不同的引擎；都相同就取第一个。
        var recommendedKey = sortedInstalled.FirstOrDefault(e =>
                !string.Equals(InstalledEditors.Version(e.Version), InstalledEditors.Version(currentAssociation), StringComparison.OrdinalIgnoreCase))
            ?.Version ?? sortedInstalled[0].Version;

        // A version that starts with '{' or parses as a GUID is labelled as a source build. The
        // option equal to the current association, compared after InstalledEditors.Version, gets a
        // marker. Only the option equal to recommendedKey, ignoring case, is flagged; grouping
        // also ignored case, so at most one option carries the flag.
        var options = sortedInstalled.Select(editor =>
        {
            var isGuid = editor.Version.StartsWith('{') || Guid.TryParse(editor.Version, out _);
            var label = isGuid ? "Unreal Engine（源码版 " + editor.Version + "）" : "Unreal Engine " + editor.Version;
            if (string.Equals(InstalledEditors.Version(editor.Version), InstalledEditors.Version(currentAssociation), StringComparison.OrdinalIgnoreCase))
            {
                label += "（当前关联）";
            }

            return new UeAssociationOption(editor.Version, label, editor.ExecutablePath,
                string.Equals(editor.Version, recommendedKey, StringComparison.OrdinalIgnoreCase));
        }).ToList();

        return new UeAssociationPlan
        {
            ProjectFilePath = projectFile,
            RelativeFilePath = Path.GetFileName(projectFile),
            CurrentAssociation = currentAssociation,
            OriginalText = originalText,
            HasBom = hasBom,
            Options = options
        };
    }

    // 只改 .uproject 里 EngineAssociation 这一个字符串值；已经是目标版本就无需写入。
    public static ErrorDoctorTextEditPlan BuildUeEngineAssociationEdit(UeAssociationPlan plan, string targetAssociation)
    {
        // The display path prefers the plan's relative name. It falls back to the file name of the
        // full path, and to Project.uproject when neither is set.
        var displayPath = plan.RelativeFilePath ?? Path.GetFileName(plan.ProjectFilePath ?? "Project.uproject");
        // A plan that cannot be applied, or that has no file path, is blocked here and reuses its
        // own BlockedReason when it has one.
        if (!plan.CanApply || string.IsNullOrWhiteSpace(plan.ProjectFilePath))
        {
            return Blocked("ue.setEngineAssociation", "切换 UE 关联引擎版本", displayPath,
                plan.BlockedReason ?? "当前没法修改关联的 UE 版本。");
        }

        // The comparison is ordinal, so a target that differs from the current association only in
        // case still produces a rewrite.
        if (string.Equals(plan.CurrentAssociation, targetAssociation, StringComparison.Ordinal))
        {
            return new ErrorDoctorTextEditPlan
            {
                ActionKey = "ue.setEngineAssociation",
                Title = "切换 UE 关联引擎版本",
                BackupTitle = "报错医生：切换 UE 版本为 " + targetAssociation,
                RelativeFilePath = displayPath,
                Summary = "关联的 UE 版本已经是 " + targetAssociation + " 了。",
                BeforeLabel = targetAssociation,
                AfterLabel = targetAssociation,
                OriginalText = plan.OriginalText,
                NewText = plan.OriginalText,
                HasBom = plan.HasBom,
                AlreadySatisfied = true,
                AlreadySatisfiedReason = "这个项目关联的 UE 版本已经是「" + targetAssociation + "」，不需要改动。"
            };
        }

        // A null result means the edited text did not parse back with exactly the target value, so
        // nothing is offered for writing.
        var newText = ReplaceEngineAssociationInProjectJson(plan.OriginalText, targetAssociation);
        if (newText == null)
        {
            return Blocked("ue.setEngineAssociation", "切换 UE 关联引擎版本", displayPath,
                "项目文件（.uproject）格式异常，无法自动修改。");
        }

        // An empty or blank current association is shown as a placeholder label rather than an
        // empty string.
        var beforeLabel = string.IsNullOrWhiteSpace(plan.CurrentAssociation) ? "（空 / 未指定）" : plan.CurrentAssociation;

        // UpdatedUeAssociation is set only on this successful path, and Apply passes it into its
        // result. Blocked and already-satisfied plans leave it unset.
        return new ErrorDoctorTextEditPlan
        {
            ActionKey = "ue.setEngineAssociation",
            Title = "把 UE 关联版本改为 " + targetAssociation,
            BackupTitle = "报错医生：UE 版本改为 " + targetAssociation,
            RelativeFilePath = displayPath,
            Summary = "修改 " + displayPath + " 关联的 UE 版本。",
            BeforeLabel = beforeLabel,
            AfterLabel = targetAssociation,
            OriginalText = plan.OriginalText,
            NewText = newText,
            HasBom = plan.HasBom,
            UpdatedUeAssociation = targetAssociation,
            Notes = new[]
            {
                "改之前会自动备份 " + displayPath + "，随时可以还原。",
                "若目标版本比原项目更新，首次打开 UE 可能会提示升级项目资源。"
            }
        };
    }

    // ============================================================
    // fix-section-5 / ue.disableMissingPlugin
    // ============================================================

    // 读出 .uproject 里处于启用状态的插件，结合日志、项目 Plugins 目录和本机引擎自带插件目录，
    // 判断哪些插件缺失，并给出默认勾选。
    public static UeDisablePluginsPlan PlanUeDisablePlugins(GameProject project,
        IEnumerable<string>? logLines = null,
        InstalledEditors? editorsOverride = null)
    {
        var projectFile = FindUnrealProjectFile(project);
        if (projectFile == null)
        {
            return new UeDisablePluginsPlan { BlockedReason = "项目文件夹里找不到 .uproject 文件，没法检查插件列表。" };
        }

        if (!TryReadText(projectFile, out var originalText, out var hasBom, out var readError))
        {
            return new UeDisablePluginsPlan { BlockedReason = "读取 " + Path.GetFileName(projectFile) + " 失败：" + readError };
        }

        // Names are collected in file order, trimmed, and deduplicated ignoring case. Only entries
        // whose Enabled is the JSON literal true count, so a missing flag or a string "true" is
        // treated as not enabled.
        var enabledPluginNames = new List<string>();
        string? engineAssociation = null;
        try
        {
            using var document = JsonDocument.Parse(originalText,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new UeDisablePluginsPlan { BlockedReason = "项目文件（.uproject）格式异常，无法自动修改。" };
            }

            if (root.TryGetProperty("EngineAssociation", out var associationElement)
                && associationElement.ValueKind == JsonValueKind.String)
            {
                // The association is kept so that the matching installed engine can be chosen
                // below, whose built-in plugin folder is then searched.
                engineAssociation = associationElement.GetString()?.Trim();
            }

            if (root.TryGetProperty("Plugins", out var pluginsElement) && pluginsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in pluginsElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var name = item.TryGetProperty("Name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
                        ? nameElement.GetString()?.Trim()
                        : null;
                    var isEnabled = item.TryGetProperty("Enabled", out var enabledElement) && enabledElement.ValueKind == JsonValueKind.True;
                    if (!string.IsNullOrWhiteSpace(name) && isEnabled && !enabledPluginNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        enabledPluginNames.Add(name);
                    }
                }
            }
        }
        catch (JsonException ex)
        {
            return new UeDisablePluginsPlan { BlockedReason = ".uproject 文件解析失败：" + ex.Message };
        }

        // With no enabled plugins there is nothing to disable. The file and its text are still
        // recorded alongside the BlockedReason.
        if (enabledPluginNames.Count == 0)
        {
            return new UeDisablePluginsPlan
            {
                ProjectFilePath = projectFile,
                RelativeFilePath = Path.GetFileName(projectFile),
                OriginalText = originalText,
                HasBom = hasBom,
                BlockedReason = ".uproject 里目前没有处于启用状态的插件。"
            };
        }

        // 先用传入的日志行；从中没找到插件名时，再现场读项目自己的 Saved/Logs。
        var logPluginNames = ExtractLogPluginNames(logLines);
        if (logPluginNames.Count == 0 && Directory.Exists(Path.Combine(project.Path, "Saved", "Logs")))
        {
            logPluginNames = ExtractLogPluginNames(LoadLogTailLines(project.Path));
        }
        // Project plugins are matched by .uplugin file name, not by the name of the folder that
        // contains them.
        var projectPluginsDirectory = Path.Combine(project.Path, "Plugins");
        var projectPluginNames = HashSetFromFileNames(projectPluginsDirectory);

        var installed = editorsOverride ?? InstalledEditors.Scan(EditorLocatorOptions.Default());
        // The engine that matches the association is used; otherwise the first installed Unreal is
        // used. If there is no engine, or no Engine folder above its executable, the built-in
        // names stay null, and that changes how unlisted plugins are judged below.
        var installedUnreal = installed.FindUnreal(engineAssociation) ?? installed.Unreal.FirstOrDefault();
        HashSet<string>? engineBuiltInPluginNames = null;
        if (installedUnreal != null)
        {
            var engineRoot = FindEngineRoot(installedUnreal.ExecutablePath);
            if (engineRoot != null)
            {
                engineBuiltInPluginNames = HashSetFromFileNames(Path.Combine(engineRoot, "Engine", "Plugins"));
            }
        }

        var candidates = new List<UePluginCandidate>(enabledPluginNames.Count);
        foreach (var name in enabledPluginNames)
        {
            var mentionedInLog = logPluginNames.Contains(name);
            var existsInProjectPlugins = projectPluginNames.Contains(name);
            var existsInEnginePlugins = engineBuiltInPluginNames?.Contains(name) ?? false;

            // Decision order: a log mention marks a plugin missing even if its files exist, and a
            // project plugin counts as present. When an engine list exists, presence in it
            // decides. Without an engine list, a plugin found nowhere is assumed present.
            bool isMissing;
            string statusText;
            if (mentionedInLog)
            {
                isMissing = true;
                statusText = "日志提示该插件缺失或加载失败";
            }
            else if (existsInProjectPlugins)
            {
                isMissing = false;
                statusText = "在项目 Plugins 目录中找到";
            }
            else if (engineBuiltInPluginNames != null)
            {
                isMissing = !existsInEnginePlugins;
                statusText = existsInEnginePlugins
                    ? "在引擎内置插件目录中找到"
                    : "项目和本机引擎插件目录中都未找到";
            }
            else
            {
                isMissing = false;
                statusText = "未在项目 Plugins 目录找到（可能是引擎内置插件，未在日志报错）";
            }

            // Example: if the log names Foo while Bar is found nowhere, Foo is preselected and Bar
            // is flagged missing but left unticked. A log that names any plugin turns off the
            // missing-based preselection.
            candidates.Add(new UePluginCandidate
            {
                Name = name,
                StatusText = statusText,
                IsMissing = isMissing,
                MentionedInLog = mentionedInLog,
                // 日志点名的插件默认勾选；日志里一个插件都没点名时，才按「判定缺失」预勾。
                IsSelectedByDefault = mentionedInLog || (isMissing && logPluginNames.Count == 0)
            });
        }

        // Plugins named in the log come first, then plugins judged missing, then the rest by name,
        // ignoring case.
        var ordered = candidates
            .OrderByDescending(c => c.MentionedInLog)
            .ThenByDescending(c => c.IsMissing)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new UeDisablePluginsPlan
        {
            ProjectFilePath = projectFile,
            RelativeFilePath = Path.GetFileName(projectFile),
            OriginalText = originalText,
            HasBom = hasBom,
            Plugins = ordered
        };
    }

    public static ErrorDoctorTextEditPlan BuildUeDisablePluginsEdit(UeDisablePluginsPlan plan,
        IReadOnlyList<string> pluginsToDisable)
    {
        // The display path uses the same fallback chain as the engine association edit.
        var displayPath = plan.RelativeFilePath ?? Path.GetFileName(plan.ProjectFilePath ?? "Project.uproject");
        if (!plan.CanApply || string.IsNullOrWhiteSpace(plan.ProjectFilePath))
        {
            return Blocked("ue.disableMissingPlugin", "禁用缺失的 UE 插件", displayPath,
                plan.BlockedReason ?? "没法修改 .uproject 插件列表。");
        }

        // Blank names are dropped and duplicates collapse when case is ignored; a selection that
        // ends up empty is blocked.
        var toDisable = pluginsToDisable.Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (toDisable.Count == 0)
        {
            return Blocked("ue.disableMissingPlugin", "禁用缺失的 UE 插件", displayPath,
                "请至少勾选一个要禁用的插件。");
        }

        // A null result means neither the in-place edit nor the full rewrite produced JSON in
        // which every selected plugin is listed and disabled. A selected name that is absent from
        // the Plugins array also ends here.
        var newText = ApplyDisablePluginsToProjectJson(plan.OriginalText, toDisable);
        if (newText == null)
        {
            return Blocked("ue.disableMissingPlugin", "禁用缺失的 UE 插件", displayPath,
                "项目文件（.uproject）格式异常，无法自动修改。");
        }

        // BackupTitle lists at most two names, while Summary lists them all. Selecting A, B and C
        // gives 报错医生：禁用插件 A、B 等 3 个.
        return new ErrorDoctorTextEditPlan
        {
            ActionKey = "ue.disableMissingPlugin",
            Title = "禁用 " + toDisable.Count + " 个缺失插件",
            BackupTitle = "报错医生：禁用插件 " + string.Join("、", toDisable.Take(2)) + (toDisable.Count > 2 ? $" 等 {toDisable.Count} 个" : ""),
            RelativeFilePath = displayPath,
            Summary = "在 " + displayPath + " 中禁用插件：" + string.Join("、", toDisable) + "。",
            BeforeLabel = toDisable.Count + " 个插件当前已启用",
            AfterLabel = "设为已禁用",
            OriginalText = plan.OriginalText,
            NewText = newText,
            HasBom = plan.HasBom,
            Notes = new[]
            {
                "改之前会自动备份 " + displayPath + "，随时可以还原。",
                "如果关卡或蓝图直接依赖了被禁用的插件，打开后对应节点可能会无法加载。"
            }
        };
    }

    // ============================================================
    // fix-section-6 / unity.deleteLibrary / unity.deletePackageCache
    // ============================================================

    // 规划把 Library/ 或 Library/PackageCache（连同 Library/PackageManager）放进回收站：
    // 先确认路径在项目内，再统计大小和文件数，并检查回收站能否接收。
    public static UnityCacheDeletePlan PlanDeleteUnityCacheFolder(GameProject project, UnityCacheFixTarget target,
        IRecycleBin recycleBin,
        CancellationToken cancellationToken = default)
    {
        // The Library target maps to LibraryPath, and any other target value maps to
        // PackageCachePath.
        var relativePath = target == UnityCacheFixTarget.Library ? LibraryPath : PackageCachePath;
        var fullPath = Combine(project.Path, relativePath);
        String? companionRelativePath = null;
        String? companionFullPath = null;
        // Only a PackageCache target gets the Library/PackageManager companion, and only when that
        // folder exists at planning time.
        if (target == UnityCacheFixTarget.PackageCache)
        {
            var managerPath = "Library/PackageManager";
            var managerFullPath = Combine(project.Path, managerPath);
            if (Directory.Exists(managerFullPath))
            {
                companionRelativePath = managerPath;
                companionFullPath = managerFullPath;
            }
        }
        // A missing target returns DoesNotExist before the containment guard and the size scan
        // run. Companion paths are still filled in.
        if (!Directory.Exists(fullPath))
        {
            return new UnityCacheDeletePlan
            {
                Target = target,
                RelativePath = relativePath,
                FullPath = fullPath,
                CompanionRelativePath = companionRelativePath,
                CompanionFullPath = companionFullPath,
                DoesNotExist = true
            };
        }

        // The target and the companion must both pass the project-containment guard; the first
        // failure message wins and stops the plan before any counting.
        var blockedReason = SafeDeletionGuard.EnsureInsideProject(project.Path, fullPath, false)
                            ?? (companionFullPath != null ? SafeDeletionGuard.EnsureInsideProject(project.Path, companionFullPath, false) : null);
        if (blockedReason != null)
        {
            return new UnityCacheDeletePlan
            {
                Target = target,
                RelativePath = relativePath,
                FullPath = fullPath,
                CompanionRelativePath = companionRelativePath,
                CompanionFullPath = companionFullPath,
                BlockedReason = blockedReason
            };
        }

        // Counting runs inside DiskScanScope, which stays entered until the finished plan is
        // returned.
        using (DiskScanScope.Enter())
        {
            // One carrier is passed by reference to both counts, so TotalBytes and FileCount add
            // up the target and the companion. Reparse points are skipped, so linked folders are
            // not counted.
            var carrier = new RemovalCountCarrier
            {
                Token = cancellationToken,
                TotalBytes = 0L,
                FileCount = 0,
                EnumOptions = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                }
            };
            CountDirectoryTotals(fullPath, ref carrier);
            if (companionFullPath != null)
            {
                CountDirectoryTotals(companionFullPath, ref carrier);
            }

            // The main folder is checked with the combined byte total and the companion with 0, so
            // the size is counted once. A refusal from either check becomes the plan's
            // BlockedReason.
            var recycleReason = recycleBin.CheckCanRecycle(fullPath, carrier.TotalBytes)
                                ?? (companionFullPath != null ? recycleBin.CheckCanRecycle(companionFullPath, 0L) : null);
            return new UnityCacheDeletePlan
            {
                Target = target,
                RelativePath = relativePath,
                FullPath = fullPath,
                CompanionRelativePath = companionRelativePath,
                CompanionFullPath = companionFullPath,
                SizeBytes = carrier.TotalBytes,
                FileCount = carrier.FileCount,
                BlockedReason = recycleReason
            };
        }
    }

    public static UnityCacheDeleteResult ApplyDeleteUnityCacheFolder(GameProject project, UnityCacheDeletePlan plan,
        IRecycleBin recycleBin,
        Func<GameProject, string?>? inUseCheck = null)
    {
        // Apply checks everything planning checked again, because the folder may have changed or
        // an editor may have opened since the preview. The in-use check comes first, before any
        // file system access.
        var inUseReason = CheckProjectInUse(project, inUseCheck);
        if (inUseReason != null)
        {
            // Refusals made before anything is touched return success false, the second flag true
            // and 0 bytes. After a recycle has been attempted and failed, the second flag is
            // false.
            return new UnityCacheDeleteResult(false, true, 0, inUseReason);
        }

        // A folder that has vanished since planning counts as success, with zero bytes freed.
        if (!Directory.Exists(plan.FullPath))
        {
            return new UnityCacheDeleteResult(true, false, 0, "「" + plan.RelativePath + "」已经不存在了。");
        }

        var freshReason = SafeDeletionGuard.EnsureInsideProject(project.Path, plan.FullPath, false)
                          ?? (plan.CompanionFullPath != null ? SafeDeletionGuard.EnsureInsideProject(project.Path, plan.CompanionFullPath, false) : null);
        if (freshReason != null)
        {
            return new UnityCacheDeleteResult(false, true, 0, freshReason);
        }

        // The companion is checked only if it still exists; the first refusal is returned and
        // nothing is recycled.
        var recycleUnavailable = recycleBin.CheckCanRecycle(plan.FullPath, plan.SizeBytes)
                                 ?? (plan.CompanionFullPath != null && Directory.Exists(plan.CompanionFullPath)
                                     ? recycleBin.CheckCanRecycle(plan.CompanionFullPath, 0L)
                                     : null);
        if (recycleUnavailable != null)
        {
            return new UnityCacheDeleteResult(false, true, 0, recycleUnavailable);
        }

        // An Aborted status means the recycle step was cancelled and nothing was removed.
        var recycled = recycleBin.Recycle(plan.FullPath);
        if (recycled.Status == RecycleStatus.Aborted)
        {
            return new UnityCacheDeleteResult(false, true, 0, "已取消放入回收站，没有删除任何文件。");
        }

        // Success needs both a status that is not Failed and the folder actually being gone. A
        // folder that is still there is reported as a failure even if the status looked fine.
        if (recycled.Status == RecycleStatus.Failed || Directory.Exists(plan.FullPath))
        {
            // 没能完整放进回收站 → 明确告诉用户出了什么问题，不能装作成功
            var reason = recycled.Error ?? "部分文件可能正被其他程序占用，没能把「" + plan.RelativePath + "」完整放进回收站。";
            return new UnityCacheDeleteResult(false, false, 0, reason);
        }

        // The companion is recycled only after the main folder succeeded. Its failure counts only
        // when the companion also still exists, and then the result reports the main folder's
        // bytes as freed together with success false.
        if (plan.CompanionFullPath != null && Directory.Exists(plan.CompanionFullPath))
        {
            // Library/PackageManager 是包索引，要跟 PackageCache 一起放进回收站。
            var companionResult = recycleBin.Recycle(plan.CompanionFullPath);
            if (companionResult.Status == RecycleStatus.Failed && Directory.Exists(plan.CompanionFullPath))
            {
                var partial = companionResult.Error ?? "已将「" + plan.RelativePath
                    + "」移入回收站，但清理包索引失败，下次打开 Unity 可能不会自动重新加载扩展包。";
                return new UnityCacheDeleteResult(false, false, plan.SizeBytes, partial);
            }
        }

        // The message names both folders when a companion was planned, then gives ByteSize.Format
        // of SizeBytes. The companion's own size is included in that total, because the carrier
        // summed both folders.
        var message = (plan.CompanionRelativePath != null
            ? "已把「" + plan.RelativePath + " 和 " + plan.CompanionRelativePath
            : "已把「" + plan.RelativePath)
            + "」（" + ByteSize.Format(plan.SizeBytes) + "）放进 Windows 回收站。";
        return new UnityCacheDeleteResult(true, false, plan.SizeBytes, message);
    }

    // 落盘一份文本改写方案：先确认文件自预览以来没被改过，再备份原文件（可一键还原），
    // 最后按原来的 BOM 习惯整体写入新内容；任何一步失败都不改文件，并如实返回原因。
    public static ErrorDoctorFixApplyResult Apply(string projectPath, ErrorDoctorTextEditPlan plan)
    {
        // The message prefers the block reason, then the already-satisfied reason, then a generic
        // text; nothing is read or backed up in this case.
        if (!plan.CanApply)
        {
            return new ErrorDoctorFixApplyResult(null, false,
                plan.BlockedReason ?? plan.AlreadySatisfiedReason ?? "当前没法应用这个修改。");
        }

        var fullPath = Combine(projectPath, plan.RelativeFilePath);
        // The file is read again and compared ordinally with the planned OriginalText. Any
        // difference cancels the write before the backup, with the second result flag set.
        if (!TryReadText(fullPath, out var currentText, out _, out var readError))
        {
            return new ErrorDoctorFixApplyResult(null, false, "读取 " + plan.RelativeFilePath + " 失败：" + readError);
        }

        if (!string.Equals(currentText, plan.OriginalText, StringComparison.Ordinal))
        {
            return new ErrorDoctorFixApplyResult(null, true,
                plan.RelativeFilePath + " 在预览之后被改动过，为免覆盖新内容已取消写入，请重新检查后再试。");
        }

        ImportBackupRecord record;
        try
        {
            // Backups use the error-doctor kind, one of the three kinds ListOpenFixBackups
            // returns. An ActionKey starting with "ue." is recorded as unreal, anything else as
            // unity, and RestoreBackup later checks that value. The project name is the last
            // folder name after a trailing separator is trimmed.
            record = ImportBackupStore.Create(new ImportBackupRecord
            {
                Kind = "error-doctor",
                Engine = plan.ActionKey.StartsWith("ue.", StringComparison.Ordinal) ? "unreal" : "unity",
                ProjectName = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectPath)),
                ProjectPath = projectPath,
                PackageTitle = plan.BackupTitle,
            }, new[] { plan.RelativeFilePath });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new ErrorDoctorFixApplyResult(null, false, "备份 " + plan.RelativeFilePath + " 失败，文件没有改动：" + ex.Message);
        }

        // 先写到旁边的临时文件再整体替换：写到一半失败时原文件还是完好的，备份也就可以撤回。
        var tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // UTF8Encoding(true) writes a BOM and UTF8Encoding(false) writes none, so the file
            // keeps the BOM state found during planning. The temp file sits beside the target, on
            // the same volume, and File.Move with overwrite replaces the original in one step.
            File.WriteAllText(tempPath, plan.NewText, new UTF8Encoding(plan.HasBom));
            File.Move(tempPath, fullPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On failure the temp file is removed on a best-effort basis and the backup record
            // goes to Discard, since the target file was never changed.
            try { File.Delete(tempPath); } catch (Exception) { }
            ImportBackupStore.Discard(record);
            return new ErrorDoctorFixApplyResult(null, false, "写入 " + plan.RelativeFilePath + " 失败：" + ex.Message);
        }

        // Success returns the backup record for a later restore, with no message, together with
        // any new engine association from the plan.
        return new ErrorDoctorFixApplyResult(record, false, null, plan.UpdatedUeAssociation);
    }

    public static IReadOnlyList<ImportBackupRecord> ListOpenFixBackups(string projectPath)
    {
        // Only unrestored backups of these three kinds are listed, so a backup drops out of the
        // list once it has been restored.
        return ImportBackupStore.List(projectPath)
            .Where(r => !r.IsRestored
                && (r.Kind == "error-doctor" || r.Kind == "package-fallback" || r.Kind == "script-removal"))
            .ToList();
    }

    public static ErrorDoctorRestoreOutcome RestoreBackup(ImportBackupRecord record,
        IRecycleBin recycleBin,
        CancellationToken cancellationToken = default)
    {
        // The restore itself, including any recycling of current files, is left to
        // ImportBackupStore with the given recycle bin and token.
        var restoreResult = ImportBackupStore.Restore(record, recycleBin, cancellationToken, false);

        string? updatedUeAssociation = null;
        // Only a successful Unreal restore that included a .uproject re-inspects the project; in
        // every other case the returned association stays null.
        if (restoreResult.Succeeded
            && string.Equals(record.Engine, "unreal", StringComparison.OrdinalIgnoreCase)
            && record.BackedUpFiles.Any(f =>
                f.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase)))
        {
            // 还原里带 .uproject：重新读一遍项目，拿到还原后的引擎版本
            updatedUeAssociation = ProjectInspector.Inspect(record.ProjectPath)?.EngineVersion;
        }

        return new ErrorDoctorRestoreOutcome(restoreResult, updatedUeAssociation);
    }

    // ============================================================
    // 已落盘修复项的判定
    // ============================================================

    // 判断某条修复在当前项目状态下是否已经生效；生效就应当从报错医生下一轮候选里滤掉
    // （日志要等下次打开引擎才会更新，所以主要看工程文件本身的状态）。
    public static ErrorDoctorActionResolution EvaluateActionResolution(GameProject project,
        string actionKey, string actionParam,
        IReadOnlyList<string>? matchedLogLines = null,
        InstalledEditors? editorsOverride = null,
        IReadOnlyList<string>? currentRoundFixes = null)
    {
        // A blank key or a missing project folder always gives the neutral unresolved outcome.
        if (string.IsNullOrWhiteSpace(actionKey) || !Directory.Exists(project.Path))
        {
            return Unresolved();
        }

        switch (actionKey)
        {
            case "ue.setEngineAssociation":
                // The fix counts as resolved when the .uproject names an association that an
                // installed engine matches through FindUnreal. CanStillInvoke stays true so
                // another version can still be chosen.
                var currentAssocPath = FindUnrealProjectFile(project);
                if (currentAssocPath == null
                    || !TryReadTextOnly(currentAssocPath, out var currentAssoc)
                    || string.IsNullOrWhiteSpace(currentAssoc))
                {
                    return Unresolved();
                }
                else
                {
                    var editors = editorsOverride ?? InstalledEditors.Scan(EditorLocatorOptions.Default());
                    var installedMatch = editors.FindUnreal(currentAssoc);
                    return installedMatch != null
                        ? new ErrorDoctorActionResolution(
                            IsResolvedInProject: true,
                            BadgeText: "已在工程中修复（已关联 UE " + currentAssoc + "）",
                            DetailText: "已将 .uproject 的引擎版本切换为本机已安装的 UE " + currentAssoc + "；用 UE 打开一次项目后旧日志报错即会消除。",
                            ButtonText: "已切换为 UE " + currentAssoc + "（重选）",
                            CanStillInvoke: true)
                        : Unresolved();
                }

            case "ue.disableMissingPlugin":
                // The planner is reused with the same log lines and editors. A plan without a
                // project file means the .uproject could not be found, read or parsed.
                var disablePlan = PlanUeDisablePlugins(project, matchedLogLines, editorsOverride);
                if (disablePlan.ProjectFilePath == null)
                {
                    return Unresolved();
                }

                // 启用的插件里已经没有日志点名的（日志没点名任何插件时：没有判定缺失的），视为已修复
                var disabledLogNames = ExtractLogPluginNames(matchedLogLines);
                // Log names are gathered the same way the planner gathers them, only to choose the
                // rule. With log names, the fix is resolved when no remaining enabled plugin is
                // named in the log; without them, when none is judged missing. No enabled plugins
                // at all counts as resolved.
                if (disabledLogNames.Count == 0 && Directory.Exists(Path.Combine(project.Path, "Saved", "Logs")))
                {
                    disabledLogNames = ExtractLogPluginNames(LoadLogTailLines(project.Path));
                }
                var allConfirmedPluginDead = disablePlan.Plugins.Count == 0
                    ? true
                    : (disabledLogNames.Count > 0
                        ? disablePlan.Plugins.All(p => !p.MentionedInLog)
                        : disablePlan.Plugins.All(p => !p.IsMissing));
                return allConfirmedPluginDead
                    ? new ErrorDoctorActionResolution(
                        IsResolvedInProject: true,
                        BadgeText: "已在工程中修复（缺失插件已禁用）",
                        DetailText: "已在 .uproject 中将缺失插件设为禁用（Enabled: false）；用 UE 打开一次项目后旧日志报错即会消除。",
                        ButtonText: "已禁用缺失插件",
                        CanStillInvoke: false)
                    : Unresolved();

            case "unity.setActiveInputHandling.both":
                // The fix is resolved exactly when the planner finds the value already set to 2.
                // Blocked plans, such as a binary asset or a missing key, stay unresolved.
                var inputPlan = PlanSetActiveInputBoth(project);
                return inputPlan.AlreadySatisfied
                    ? new ErrorDoctorActionResolution(
                        IsResolvedInProject: true,
                        BadgeText: "已在工程中修复（已设为 Both）",
                        DetailText: "ProjectSettings.asset 中的输入处理已设为 Both；重新打开 Unity 后旧日志报错即会消除。",
                        ButtonText: "已设为 Both",
                        CanStillInvoke: false)
                    : Unresolved();

            case "unity.addMissingPackage":
                // An empty parameter defaults to com.unity.inputsystem. AlreadySatisfied means the
                // project profile already lists the package.
                var normalizedPackage = string.IsNullOrWhiteSpace(actionParam) ? "com.unity.inputsystem" : actionParam.Trim();
                var addPlan = PlanAddMissingPackage(project, normalizedPackage);
                return addPlan.AlreadySatisfied
                    ? new ErrorDoctorActionResolution(
                        IsResolvedInProject: true,
                        BadgeText: "已在工程中修复（已添加 " + normalizedPackage + "）",
                        DetailText: "Packages/manifest.json 中已包含 " + normalizedPackage + "；重新打开 Unity 编译后旧日志报错即会消除。",
                        ButtonText: "已添加到 manifest.json",
                        CanStillInvoke: false)
                    : Unresolved();

            case "unity.movePackageScriptsOut":
                var loggedPaths = (matchedLogLines ?? [])
                    .SelectMany(ErrorDoctorMatcher.ExtractAssetPaths)
                    .Select(NormalizeRelativeFilePath)
                    .Where(p => p.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)
                        && p.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (loggedPaths.Count > 0 && loggedPaths.All(p => !File.Exists(Combine(project.Path, p))))
                {
                    return new ErrorDoctorActionResolution(
                        IsResolvedInProject: true,
                        BadgeText: "已在工程中修复（报错脚本已移出）",
                        DetailText: "报错脚本已移到回收站；请用 Unity 打开项目重新编译验证。",
                        ButtonText: "已移出报错脚本",
                        CanStillInvoke: false);
                }
                return Unresolved();

            case "unity.deleteLibrary":
                // Keys from this round count when they mention Library but not PackageCache. For
                // example, unity.deleteLibrary marks Library as cleared, while
                // unity.deletePackageCache does not.
                var deleteLibMissing = !Directory.Exists(Combine(project.Path, LibraryPath));
                var deleteLibThisRound = currentRoundFixes != null
                    && currentRoundFixes.Any(k => k.Contains("Library", StringComparison.OrdinalIgnoreCase)
                        && !k.Contains("PackageCache", StringComparison.OrdinalIgnoreCase));
                return deleteLibMissing || deleteLibThisRound
                    ? new ErrorDoctorActionResolution(
                        IsResolvedInProject: true,
                        BadgeText: "已清理缓存（待打开 Unity 重建）",
                        DetailText: "Library 缓存目录已移入回收站；请用 Unity 打开项目重建缓存并验证。",
                        ButtonText: "已放入回收站",
                        CanStillInvoke: false)
                    : Unresolved();

            case "unity.deletePackageCache":
                // The fix counts when any key contains PackageCache or the folder is missing; a
                // missing Library folder therefore also counts here.
                var deletePackageCacheMissing = !Directory.Exists(Combine(project.Path, PackageCachePath));
                var deletePackageCacheThisRound = currentRoundFixes != null
                    && currentRoundFixes.Any(k => k.Contains("PackageCache", StringComparison.OrdinalIgnoreCase));
                return deletePackageCacheMissing || deletePackageCacheThisRound
                    ? new ErrorDoctorActionResolution(
                        IsResolvedInProject: true,
                        BadgeText: "已清理缓存（待打开 Unity 重建）",
                        DetailText: "PackageCache 包缓存已移入回收站；请用 Unity 打开项目重建并验证。",
                        ButtonText: "已放入回收站",
                        CanStillInvoke: false)
                    : Unresolved();

            default:
                // Unknown keys are treated as unresolved and can still be invoked.
                return Unresolved();
        }
    }

    // ============================================================
    // private helpers
    // ============================================================

    // 读项目 Saved/Logs 下最近写入的几个 .log（跳过 cef3 开头的）：
    // 小文件整个读，大文件只读开头 128KB 和末尾 256KB，免得一次读太多。
    internal static List<string> LoadLogTailLines(string projectPath, int maxFiles = 5)
    {
        var lines = new List<string>();
        // The logs come from the Saved/Logs folder under the project, and maxFiles caps how many
        // log files are read.
        var unityLogDir = Path.Combine(projectPath, "Saved", "Logs");
        if (!Directory.Exists(unityLogDir))
        {
            return lines;
        }

        List<FileInfo> candidates;
        try
        {
            // Files are taken newest first by last write time, cef3-prefixed logs are skipped, and
            // at most maxFiles are kept. An enumeration error returns no lines at all.
            candidates = Directory.EnumerateFiles(unityLogDir, "*.log", SearchOption.TopDirectoryOnly)
                .Select(f => new FileInfo(f))
                .Where(f => !f.Name.StartsWith("cef3", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.LastWriteTimeUtc)
                .Take(maxFiles)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return lines;
        }

        foreach (var file in candidates)
        {
            try
            {
                // Sharing read, write and delete lets a log that an editor is still writing be
                // opened without blocking it.
                using var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);

                // ≤384KB 整个文件一起读
                if (fs.Length <= 384 * 1024L)
                {
                    // 384KB is the 128KB head plus the 256KB tail, so below that size a full read
                    // costs no more than the two slices. Blank lines are skipped in every branch.
                    using var whole = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    while (!whole.EndOfStream)
                    {
                        var line = whole.ReadLine();
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            lines.Add(line);
                        }
                    }
                    continue;
                }

                // 大文件先读开头约 128KB
                using (var head = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                               bufferSize: 16384, leaveOpen: true))
                {
                    // The budget is estimated from UTF-8 byte counts plus 2 per line for the line
                    // ending, so reading stops after the line that crosses 128KB. leaveOpen keeps
                    // fs usable for the tail read.
                    var headBudget = 0L;
                    while (!head.EndOfStream && headBudget < 128 * 1024L)
                    {
                        var line = head.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            lines.Add(line);
                        }

                        headBudget += Encoding.UTF8.GetByteCount(line) + 2;
                    }
                }

                // 再读末尾 256KB，保证最后一次运行的错误也能被抓到
                fs.Seek(Math.Max(0, fs.Length - 256 * 1024L), SeekOrigin.Begin);
                // The stream was first moved to 256KB before the end, or to the start for shorter
                // data. This reader is new, so its buffer begins at that position rather than
                // where the head reader stopped.
                using var tail = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                    bufferSize: 16384, leaveOpen: true);
                if (!tail.EndOfStream)
                {
                    tail.ReadLine(); // 从中间 seek 进来,首行极可能是不完整的一截,丢掉
                }

                while (!tail.EndOfStream)
                {
                    var line = tail.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lines.Add(line);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 读不了的日志跳过
            }
        }

        return lines;
    }

    /// <summary>读出 .uproject 里 EngineAssociation 的值（没有则为空串）；读不到或不是 JSON 对象返回 false。</summary>
    internal static bool TryReadTextOnly(string path, out string text)
    {
        // text starts empty, so a failed read leaves it empty. An object without a string
        // EngineAssociation still returns true with an empty value, and callers treat that as no
        // association.
        text = "";
        if (!TryReadText(path, out var content, out _, out _))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(content,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (document.RootElement.TryGetProperty("EngineAssociation", out var element)
                && element.ValueKind == JsonValueKind.String)
            {
                text = element.GetString()?.Trim() ?? "";
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static ErrorDoctorTextEditPlan Blocked(string actionKey, string title, string relativeFilePath, string blockedReason)
    {
        // Blocked plans carry empty texts and no AlreadySatisfied flag; BlockedReason is what
        // Apply reports when such a plan is passed to it.
        return new ErrorDoctorTextEditPlan
        {
            ActionKey = actionKey,
            Title = title,
            BackupTitle = "报错医生：" + title,
            RelativeFilePath = relativeFilePath,
            Summary = "",
            BeforeLabel = "",
            AfterLabel = "",
            OriginalText = "",
            NewText = "",
            BlockedReason = blockedReason
        };
    }

    private static string Combine(string basePath, string relativePath)
    {
        return Path.Combine(basePath, relativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    private static bool TryReadText(string filePath, out string text, out bool hasBom, out string? error)
    {
        try
        {
            var rawBytes = File.ReadAllBytes(filePath);
            // These three bytes are the UTF-8 byte order mark. Decoding starts after them, so the
            // text never contains the mark, and hasBom records it for writing back. Only IO and
            // access errors are turned into a false return.
            hasBom = rawBytes.Length >= 3 && rawBytes[0] == 0xEF && rawBytes[1] == 0xBB && rawBytes[2] == 0xBF;
            var offset = hasBom ? 3 : 0;
            text = Encoding.UTF8.GetString(rawBytes, offset, rawBytes.Length - offset);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            text = "";
            hasBom = false;
            error = ex.Message;
            return false;
        }
    }

    private static string NormalizeRelativeFilePath(string path)
    {
        // Trims the path and turns backslashes into forward slashes, so log paths compare equal to
        // attribution and pipeline paths.
        return path.Trim().Replace('\\', '/');
    }

    private static string FirstThreeSegments(string relativePath)
    {
        var parts = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Three or more segments give the first two, so Assets/Plugins/Foo/Bar.cs gives
        // Assets/Plugins. Fewer segments give the first one, and an empty path gives Assets.
        return parts.Length >= 3 ? parts[0] + "/" + parts[1] : parts.FirstOrDefault() ?? "Assets";
    }

    /// <summary>是否是 Assets 根目录或常见的自写脚本目录（这类位置的报错脚本默认不勾选）。</summary>
    private static bool IsLikelyUserScriptFolder(string folder)
    {
        return LikelyUserScriptFolders.Contains(folder);
    }

    /// <summary>
    /// Entries are compared, ignoring case, against the folder derived from a script path. Only
    /// exact folder strings match, so Assets/Scripts/Sub gives no match on its own.
    /// </summary>
    private static HashSet<string> LikelyUserScriptFolders { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "Assets",
        "Assets/Scripts",
        "Assets/Script",
        "Assets/Code",
        "Assets/Codes",
        "Assets/Src",
        "Assets/Game",
        "Assets/Gameplay",
        "Assets/MyScripts"
    };

    // 收集 Assets 下全部 .cs、.asmdef、.asmref 的完整路径和项目相对路径，交给 PipelineScripts 分析。
    private static PipelineScripts.Inputs LoadUnityAssetsForScriptAnalysis(string projectPath,
        CancellationToken cancellationToken)
    {
        // A project without an Assets folder yields empty input lists.
        var result = new PipelineScripts.Inputs();
        var assetsDirectory = Path.Combine(projectPath, "Assets");
        if (!Directory.Exists(assetsDirectory))
        {
            return result;
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        // All files are enumerated recursively with reparse points skipped, and cancellation is
        // checked per file. Only three extensions are kept, each stored as its full path plus a
        // forward-slash path relative to the project.
        foreach (var fullPath in Directory.EnumerateFiles(assetsDirectory, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(fullPath);
            if (extension.Equals(".cs", StringComparison.OrdinalIgnoreCase))
            {
                var relative = Path.GetRelativePath(projectPath, fullPath).Replace('\\', '/');
                result.Scripts.Add((fullPath, relative));
            }
            else if (extension.Equals(".asmdef", StringComparison.OrdinalIgnoreCase))
            {
                var relative = Path.GetRelativePath(projectPath, fullPath).Replace('\\', '/');
                result.AssemblyDefinitions.Add((fullPath, relative));
            }
            else if (extension.Equals(".asmref", StringComparison.OrdinalIgnoreCase))
            {
                var relative = Path.GetRelativePath(projectPath, fullPath).Replace('\\', '/');
                result.AssemblyReferences.Add((fullPath, relative));
            }
        }

        return result;
    }

    private static string? FindUnrealProjectFile(GameProject project)
    {
        // An explicit project file wins only when it exists on disk.
        if (!string.IsNullOrWhiteSpace(project.ProjectFile) && File.Exists(project.ProjectFile))
        {
            return project.ProjectFile;
        }

        if (!Directory.Exists(project.Path))
        {
            return null;
        }

        // 否则取项目顶层按名字排序的第一个 *.uproject
        try
        {
            // Sorting by name, ignoring case, makes the choice repeatable when several .uproject
            // files exist. Any enumeration error yields null.
            return Directory.EnumerateFiles(project.Path, "*.uproject", SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    // 在 .uproject 的 JSON 里定位 EngineAssociation 的值（JSON 字符串值那一段 `"EngineAssociation": "…"`），
    // 把它替换为目标值；JSON 里原本就没写 EngineAssociation 时，把它插到顶层开始处。
    private static string? ReplaceEngineAssociationInProjectJson(string originalText, string targetAssociation)
    {
        // The target is JSON-escaped first, so quotes or backslashes in it stay valid inside the
        // string literal.
        var escaped = JsonEncodedText.Encode(targetAssociation).ToString();
        string newText;
        // When the key exists, only the first string value is replaced, and the rest of the file
        // keeps its exact formatting.
        if (UeAssociationPropertyRegex.IsMatch(originalText))
        {
            newText = UeAssociationPropertyRegex.Replace(originalText,
                "${1}\"" + escaped + "\"", count: 1);
        }
        else
        {
            var braceIndex = originalText.IndexOf('{');
            if (braceIndex < 0)
            {
                return null;
            }

            // Insertion copies the file's line ending and the indentation of the first line after
            // the opening brace, defaulting to a tab. Example: "{\n  \"FileVersion\": 3\n}" with
            // target 5.3 becomes "{\n  \"EngineAssociation\": \"5.3\",\n  \"FileVersion\": 3\n}".
            var lineEnding = originalText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            var indentMatch = Regex.Match(originalText[(braceIndex + 1)..], @"^\r?\n([ \t]+)");
            var indent = indentMatch.Success ? indentMatch.Groups[1].Value : "\t";
            var tail = originalText[(braceIndex + 1)..];
            // 对象里后面还有别的属性时才需要补逗号；空对象 `{}` 不加。
            var needsTrailingComma = tail.TrimStart().Length > 0 && !tail.TrimStart().StartsWith('}');
            newText = originalText[..(braceIndex + 1)]
                      + lineEnding
                      + indent
                      + "\"EngineAssociation\": \"" + escaped + "\""
                      + (needsTrailingComma ? "," : "")
                      + tail;
        }

        // 回查：用 System.Text.Json 能解析且目标字段解析等于 targetAssociation 才算成功
        try
        {
            // The edited text must parse, and its EngineAssociation must equal the unescaped
            // target exactly; otherwise null is returned and the caller blocks the edit.
            using var document = JsonDocument.Parse(newText,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (document.RootElement.TryGetProperty("EngineAssociation", out var element)
                && string.Equals(element.GetString(), targetAssociation, StringComparison.Ordinal))
            {
                return newText;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    // 在 .uproject 的 JSON 里，把指定插件条目的 Enabled 改成 false：先用正则直接改文本（保留原格式），
    // 改完解析确认；不成功再用 System.Text.Json.Nodes 重新序列化一遍，同样确认后才返回。
    private static string? ApplyDisablePluginsToProjectJson(string originalText, IReadOnlyList<string> pluginsToDisable)
    {
        // Names are matched ignoring case, both in this set and in the regex patterns below.
        var targetSet = new HashSet<string>(pluginsToDisable, StringComparer.OrdinalIgnoreCase);
        var current = originalText;

        foreach (var name in targetSet)
        {
            // The name is regex-escaped, so dots and other symbols in plugin names match
            // literally.
            var escapedName = Regex.Escape(name);

            // 情况 1：Name 在前、Enabled 在后
            var enabledFirstRegex = new Regex($@"(\{{\s*""Name""\s*:\s*""{escapedName}""[^\{{\}}]*?""Enabled""\s*:\s*)true\b",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // The patterns cannot cross a { or } between Name and Enabled, so each replacement
            // stays inside one plugin object. Example: { "Name": "Foo", "Enabled": true } becomes
            // { "Name": "Foo", "Enabled": false }.
            current = enabledFirstRegex.Replace(current, "${1}false");

            // 情况 2：Enabled 在前、Name 在后
            var enabledLastRegex = new Regex($@"(\{{\s*[^\{{\}}]*?""Enabled""\s*:\s*)true(\b[^\{{\}}]*?""Name""\s*:\s*""{escapedName}"")",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // This second form handles Enabled written before Name, and group 2 carries the rest
            // of the object, including the name, through unchanged.
            current = enabledLastRegex.Replace(current, "${1}false${2}");
        }

        // The regex result is kept only if a real parse confirms that every selected plugin is
        // listed and disabled.
        if (PluginsAllDisabled(current, targetSet))
        {
            return current;
        }

        // 保底路径：改成 System.Text.Json.Nodes 重新序列化
        try
        {
            // The fallback parses the original text, not the partly edited one, with
            // case-insensitive property lookup. Comments are skipped, so the rewritten file loses
            // them along with its original formatting.
            var root = JsonNode.Parse(originalText, new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (root is JsonObject rootObject && rootObject["Plugins"] is JsonArray plugins)
            {
                foreach (var entry in plugins)
                {
                    if (entry is not JsonObject pluginObject)
                    {
                        continue;
                    }

                    // Any exception here, for example a Name that is not a string, falls into the
                    // catch below, and the method returns null.
                    var name = pluginObject["Name"]?.GetValue<string>();
                    if (name != null && targetSet.Contains(name))
                    {
                        pluginObject["Enabled"] = false;
                    }
                }

                // The indented output goes through the same PluginsAllDisabled test before it is
                // returned.
                var rewritten = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                if (PluginsAllDisabled(rewritten, targetSet))
                {
                    return rewritten;
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    private static bool PluginsAllDisabled(string text, IReadOnlySet<string> targetSet)
    {
        // Returns true only when every selected name appears in Plugins and no matching entry is
        // enabled. Example: targets {Foo, Bar} with only Foo listed and disabled give a count of 1
        // against 2, so the result is false.
        try
        {
            using var document = JsonDocument.Parse(text,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            if (!root.TryGetProperty("Plugins", out var pluginsElement) || pluginsElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var disabledNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in pluginsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var name = item.TryGetProperty("Name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
                    ? nameElement.GetString()
                    : null;
                var isEnabled = item.TryGetProperty("Enabled", out var enabledElement) && enabledElement.ValueKind == JsonValueKind.True;
                if (name != null && targetSet.Contains(name))
                {
                    if (isEnabled)
                    {
                        return false;
                    }

                    disabledNames.Add(name);
                }
            }

            return disabledNames.Count == targetSet.Count;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Group 1 is the indentation, key and spacing, group 2 the number, and group 3 the trailing
    /// blanks plus an optional carriage return. Group 3 is needed because $ in multiline mode
    /// matches only before \n.
    /// </summary>
    private static readonly Regex ActiveInputHandlerRegex = new(
        @"^([ \t]*activeInputHandler:\s*)(\d+)([ \t]*\r?)$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    // "EngineAssociation": "…" 这个 JSON 字符串值那一段（值里可以带转义字符）
    private static readonly Regex UeAssociationPropertyRegex = new(
        @"(""EngineAssociation""\s*:\s*)""([^""\\]*(?:\\.[^""\\]*)*)""",
        RegexOptions.Compiled);

    // UE 日志里插件类错误有好几种写法，任何一句命中都当作这个插件被日志点名了。
    private static readonly Regex UeLogPluginRegex1 = new(@"requires\s+the\s+'([^']+)'\s+plugin", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches phrases such as "Plugin 'Foo' could not be found". Group 1 is always the quoted
    /// name, which ExtractLogPluginNames reads.
    /// </summary>
    private static readonly Regex UeLogPluginRegex2 = new(@"Plugin\s+'([^']+)'\s+(?:failed\s+to\s+load|could\s+not\s+be\s+found|is\s+missing)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches "Could not find plugin 'Foo'" case-insensitively, taking the quoted name as group 1.
    /// </summary>
    private static readonly Regex UeLogPluginRegex3 = new(@"Could\s+not\s+find\s+plugin\s+'([^']+)'", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The carrier for CountDirectoryTotals. It is a struct passed by ref, so the totals added in
    /// one call remain for the next call.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct RemovalCountCarrier
    {
        public EnumerationOptions EnumOptions;
        public CancellationToken Token;
        public long TotalBytes;
        public int FileCount;
    }

    /// <summary>
    /// 累加 <paramref name="directory"/> 下所有文件（按 EnumOptions 递归）的总字节数与文件数；
    /// 读不到大小的文件跳过。
    /// </summary>
    private static void CountDirectoryTotals(string directory, ref RemovalCountCarrier carrier)
    {
        // Per-file errors, such as a file deleted during the scan, are swallowed and that file is
        // not counted. The cancellation check sits outside the try, so cancellation still
        // propagates.
        foreach (var file in Directory.EnumerateFiles(directory, "*", carrier.EnumOptions))
        {
            carrier.Token.ThrowIfCancellationRequested();
            try
            {
                carrier.TotalBytes += new FileInfo(file).Length;
                carrier.FileCount++;
            }
            catch
            {
            }
        }
    }

    internal static ErrorDoctorActionResolution Unresolved()
    {
        // The neutral outcome: not resolved, empty texts, and the fix can still be invoked.
        return new ErrorDoctorActionResolution(
            IsResolvedInProject: false,
            BadgeText: "",
            DetailText: "",
            ButtonText: "",
            CanStillInvoke: true);
    }
}
