/*
 * Reads a .unitypackage and a Unity project and returns a report of findings about what importing
 * the package would cause. Run reads the project profile, builds an index of the project's
 * existing assets, resolves the profile's settings against that index, then scans the package with
 * the same index. BuildFindings passes the scan, profile, index and free disk space through a
 * fixed series of checks. Each check turns parts of the scan into ImportFinding records with a
 * rule id, level, text, optional steps and affected paths. Many checks cap the sample paths at 200
 * but still report the full count.
 */
using BraroLio.Core.Import.Unity;
using BraroLio.Core.Models;

namespace BraroLio.Core.Import;

/// <summary>把一个素材包和你的 Unity 项目摆在一起比对，找出导入后会变成粉色方块、报编译错、
/// 覆盖掉原有文件的原因。纯读操作，不会改项目里的任何东西。</summary>
public static class UnityImportChecker
{
    /// <summary>放到后台线程上做整套检查。</summary>
    public static Task<ImportCheckReport> RunAsync(string packagePath, string projectRoot,
        IProgress<ImportCheckProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Run(packagePath, projectRoot, progress, cancellationToken), cancellationToken);

    /// <param name="packagePath">.unitypackage 的路径。</param>
    /// <param name="projectRoot">Unity 项目根目录（含 Assets 和 ProjectSettings）。</param>
    public static ImportCheckReport Run(string packagePath, string projectRoot,
        IProgress<ImportCheckProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Progress messages are optional: every Report call goes through progress?, so a null
        // progress simply skips them.
        progress?.Report(new ImportCheckProgress("正在读项目设置"));
        // The profile is read before the index exists, and its settings are filled in later by
        // ResolveSettings.
        var project = UnityProjectProfile.Read(projectRoot);

        // The index reports how many files it has seen so far as an int, and that count is turned
        // into a status line. Cancellation is honoured here and again in the package scan.
        var index = UnityAssetIndex.Build(projectRoot,
            new Progress<int>(n => progress?.Report(new ImportCheckProgress($"正在看项目里已有的文件（{n:N0} 个）"))),
            cancellationToken);
        // Needs the finished index, so it must stay after Build. The resolved profile is what the
        // pipeline and input checks later compare against.
        project.ResolveSettings(index);

        // The size is read once, outside the try, so a missing package file throws its own
        // exception instead of being rewrapped below.
        long packageSize = new FileInfo(packagePath).Length;
        UnityPackageScan scan;
        try
        {
            // The scanner reports a fraction f of the package read. Multiplying by the byte size
            // turns it into "read / total" text; for example, f = 0.25 of a 400 MB package reports
            // about 100 MB read. The fraction is also passed on as the progress value.
            scan = UnityPackageScanner.Scan(packagePath, index, projectRoot,
                new Progress<double>(f => progress?.Report(new ImportCheckProgress(
                    $"正在读素材包（{AssetCard.FormatSize((long)(packageSize * f))} / {AssetCard.FormatSize(packageSize)}）",
                    f))),
                cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or FormatException)
        {
            // Only these three read-format exceptions become an ImportCheckException with a
            // user-facing message. Cancellation and other errors pass through unchanged.
            throw new ImportCheckException("这个素材包读不出来，可能没下载完整或者已经损坏。重新下载一次再试。", ex);
        }

        // Free space is measured once here and passed in, so BuildFindings itself never touches
        // the disk and can be fed any value.
        var findings = BuildFindings(scan, project, index, FreeSpaceOf(projectRoot));
        return new ImportCheckReport
        {
            Package = scan,
            Project = project,
            Findings = findings,
            Guide = PackageGuide.ForUnity(scan, null),
        };
    }

    /// <summary>要检查的目录所在盘符的剩余空间；读不出来就是 null。</summary>
    internal static long? FreeSpaceOf(string projectRoot)
    {
        // Any failure to resolve the drive or read its free space turns into null, which
        // CheckDiskSpace reports as an Info finding instead of failing the whole check.
        try
        {
            // The path is made absolute first, so a relative project root still yields a drive
            // root such as "D:\".
            var root = Path.GetPathRoot(Path.GetFullPath(projectRoot));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // IOException covers a drive that is not ready. ArgumentException covers a root that
            // DriveInfo does not accept.
            return null;
        }
    }

    /// <summary>
    /// Collects every check's findings and orders them for display. The call order below fixes the
    /// tie order, because equal-level findings keep their position.
    /// </summary>
    internal static List<ImportFinding> BuildFindings(UnityPackageScan scan, UnityProjectProfile project, UnityAssetIndex index, long? freeSpace)
    {
        // The checks that return a single finding always contribute exactly one entry. The other
        // checks may contribute zero or several.
        var list = new List<ImportFinding>();
        list.Add(CheckEngineVersion(scan, project));
        list.AddRange(CheckRenderPipeline(scan, project, index));
        list.AddRange(CheckGuidConflicts(scan));
        list.Add(CheckOverwrite(scan));
        list.Add(CheckDiskSpace(scan, project, freeSpace));
        list.Add(CheckDependencies(scan, project));
        // The known-issue findings are kept in a variable so that their levels can decide whether
        // the summary Ok finding is added.
        var conflict = CheckKnownIssues(scan, project, index);
        list.AddRange(conflict);
        // The "no common compatibility problems" Ok is added whenever no known-issue finding
        // reaches Warning. It can therefore sit next to Info findings such as the non-ASCII path
        // note.
        if (!conflict.Any(f => f.Level >= FindingLevel.Warning)) list.Add(new ImportFinding(
            RuleId: "known-issues", Level: FindingLevel.Ok, Title: "没有发现常见兼容问题",
            Detail: "已检查老素材导入新项目时的常见兼容问题。"));

        // 问题排在前面，正常的排在后面；同一级里按原本的检查顺序。
        return list
            .Select((f, i) => (f, i))
            .OrderByDescending(x => x.f.Level)
            .ThenBy(x => x.i)
            .Select(x => x.f)
            .ToList();
    }

    /// <summary>
    /// Produces exactly one "engine-version" finding: Info when either version is unknown, Warning
    /// when the asset is from a newer stream, Info for a very old asset, otherwise Ok.
    /// </summary>
    private static ImportFinding CheckEngineVersion(UnityPackageScan scan, UnityProjectProfile project)
    {
        // The source tag ("store", "settings" or "file") decides both the displayed version text
        // and the note about where it came from.
        var (found, source) = AssetEditorVersion(scan);
        if (project.EditorVersion is not { } projectVersion) return new ImportFinding(
            RuleId: "engine-version", Level: FindingLevel.Info, Title: "读不出项目的 Unity 版本",
            Detail: "项目里的 ProjectSettings/ProjectVersion.txt 不见了或内容不对，没法比较版本。");
        // A package whose store info, embedded settings and file name all fail to give a version
        // ends here.
        if (found is not { } assetVersion) return new ImportFinding(
            RuleId: "engine-version", Level: FindingLevel.Info,
            Title: "不知道素材是用哪个 Unity 版本做的",
            Detail: "这个包没有带商店信息，文件名里也没写版本。项目是 " + project.EditorVersionText +
                    "；大多数素材在相近的版本之间都能用。");

        // "store" and "settings" are returned only when parsing that very string succeeded, so the
        // raw text is shown exactly as written. A version guessed from the file name is shown in
        // its parsed form.
        string assetText = source switch
        {
            "store" => scan.StoreInfo!.UnityVersion!,
            "settings" => scan.EmbeddedEditorVersion!,
            _ => assetVersion.ToString(),
        };
        string sourceNote = source switch
        {
            "store" => "（商店信息）",
            "settings" => "（包里的项目设置）",
            _ => "（从文件名看）",
        };

        // A newer asset only warns when it is also outside the project's stream. A newer asset in
        // the same stream falls through to the age test and usually ends as Ok.
        if (assetVersion > projectVersion && !assetVersion.SameStream(projectVersion))
            return new ImportFinding(
                RuleId: "engine-version", Level: FindingLevel.Warning,
                Title: $"素材是用更新的 Unity {assetVersion.StreamText} 做的",
                Detail: $"项目是 {project.EditorVersionText}，素材是 {assetText}{sourceNote}。" +
                        "Unity 不支持把新版本做的场景、预制体拿到旧版本里用，导入后可能显示为空或损坏。",
                Steps:
                [
                    "先把项目复制一份，在副本上导入试试",
                    $"确实要用的话，在 Unity Hub 里把项目换成 {assetVersion.StreamText} 或更新的版本（换之前先备份项目）",
                ],
                Code: "U-IMP-16");

        // 素材年代和项目版本相差很远（例如 2019 年的素材 + Unity 6.x）时提示一下；相近的不提
        bool ancientTimeline = projectVersion.Major >= 6000 && assetVersion.Major < 2020
            || (projectVersion.Major < 6000 && assetVersion.Major >= 2017 && projectVersion.Major - assetVersion.Major >= 4)
            || assetVersion.Major < 2017;
        // The test above is true in three cases. First, a project at major 6000 or more with an
        // asset below 2020 (6000 with 2019). Second, a project below 6000 with an asset of at
        // least 2017 that is four or more majors older (2022 with 2018, because 2022 − 2018 = 4).
        // Third, any asset below 2017, such as major 5. A 2022 project with a 2019 asset gives a
        // gap of 3 and ends as Ok.
        if (ancientTimeline)
            return new ImportFinding(
                RuleId: "engine-version", Level: FindingLevel.Info,
                Title: $"这是 Unity {assetVersion.StreamText} 时代的老素材",
                Detail: $"比项目的 {project.EditorVersionText} 老很多{sourceNote}。导入时 Unity 会自动升级一部分过时的脚本写法" +
                        "（API Updater），升级不了的会报编译错误；模型、贴图一般不受影响。",
                Code: "U-API-01");

        return new ImportFinding(
            RuleId: "engine-version", Level: FindingLevel.Ok,
            Title: "引擎版本合适",
            Detail: $"素材是 {assetText}{sourceNote}，项目是 {project.EditorVersionText}。");
    }

    /// <summary>素材的 Unity 版本，按可靠程度排：商店信息 > 包里的项目设置 > 文件名。</summary>
    internal static (UnityVersionNumber? Version, string Source) AssetEditorVersion(UnityPackageScan scan)
    {
        // Sources are tried strictly in order, and the first one that parses wins, even if a later
        // source disagrees.
        if (UnityVersionNumber.Parse(scan.StoreInfo?.UnityVersion) is { } fromStore)
            return (fromStore, "store");
        if (UnityVersionNumber.Parse(scan.EmbeddedEditorVersion) is { } fromSettings)
            return (fromSettings, "settings");
        // The file-name fallback may still yield a null version. It is tagged "file" anyway, and
        // CheckEngineVersion treats the null as unknown.
        return (UnityVersionNumber.FromFileName(Path.GetFileNameWithoutExtension(scan.PackagePath)), "file");
    }

    /// <summary>
    /// Groups the package's materials by the render pipeline of their shader, then compares the
    /// groups with the project pipeline. It yields one "render-pipeline" finding, plus a separate
    /// Info finding when some shaders are missing everywhere.
    /// </summary>
    private static IEnumerable<ImportFinding> CheckRenderPipeline(UnityPackageScan scan, UnityProjectProfile project, UnityAssetIndex index)
    {
        // Despite its name, this map holds, for each of the three pipelines, the material paths
        // whose shader belongs to it. Seeding all three keys lets the indexers below work without
        // a lookup check.
        var missing = new Dictionary<RenderPipelineKind, List<string>>
        {
            [RenderPipelineKind.BuiltIn] = [],
            [RenderPipelineKind.Urp] = [],
            [RenderPipelineKind.Hdrp] = [],
        };
        // Collects the materials whose shader is found neither by the resolver, nor in the
        // project, nor in the package.
        var unknown = new List<string>();
        foreach (var reference in scan.MaterialShaders)
        {
            // A missing shader takes precedence over a pipeline match. Materials that resolve to
            // RenderPipelineKind.Unknown are neither counted nor listed.
            var pipeline = ShaderPipelineOf(reference, scan, index, out bool shaderMissing);
            if (shaderMissing) unknown.Add(reference.MaterialPath);
            else if (pipeline != RenderPipelineKind.Unknown) missing[pipeline].Add(reference.MaterialPath);
        }

        // Empty pipelines are dropped and the rest are sorted by material count, so groups[0] is
        // the pipeline that most materials use.
        var groups = missing.Where(kv => kv.Value.Count > 0).OrderByDescending(kv => kv.Value.Count).ToList();
        // Computed up front because it serves as the Alternative text of a mismatch finding.
        string? nested = NestedPackageHint(scan, project.Pipeline);

        // With no known project pipeline, no comparison is possible. The dominant asset pipeline
        // is only mentioned as a hint.
        if (project.Pipeline == RenderPipelineKind.Unknown)
        {
            string hint = groups.Count == 0 ? "" : $"素材的材质主要是 {RenderPipelineNames.Of(groups[0].Key)} 的。";
            yield return new ImportFinding(
                RuleId: "render-pipeline", Level: FindingLevel.Info,
                Title: "读不出项目用的渲染管线",
                Detail: "项目的 Graphics 设置读不出来（可能是二进制格式），没法比较渲染管线。" + hint);
        }
        else if (groups.Count == 0)
        {
            // Reached when no material maps to a pipeline. The text separates a package with no
            // materials from one whose materials only use pipeline-neutral shaders.
            yield return new ImportFinding(
                RuleId: "render-pipeline", Level: FindingLevel.Ok,
                Title: "不受渲染管线影响",
                Detail: scan.MaterialShaders.Count == 0
                    ? "包里没有材质。"
                    : "包里的材质用的都是不分管线的着色器（UI、精灵、粒子等）。");
        }
        else
        {
            // Mismatched groups keep their count-descending order. Example: a URP project with 30
            // Built-in, 10 URP and 5 HDRP materials gives mismatched groups Built-in(30) and
            // HDRP(5), a mismatchedCount of 35 and a fittingCount of 10.
            var mismatched = groups.Where(kv => kv.Key != project.Pipeline).ToList();
            int mismatchedCount = mismatched.Sum(kv => kv.Value.Count);
            // This index is valid because project.Pipeline is known in this branch and every known
            // pipeline was seeded above.
            int fittingCount = missing[project.Pipeline].Count;

            if (mismatchedCount == 0)
            {
                string name = RenderPipelineNames.Of(project.Pipeline);
                yield return new ImportFinding(
                    RuleId: "render-pipeline", Level: FindingLevel.Ok,
                    Title: "渲染管线一致",
                    Detail: project.Pipeline == RenderPipelineKind.BuiltIn
                        ? $"素材和项目都是{name}。"
                        : $"素材和项目都是 {name}。");
            }
            else
            {
                // Only the largest mismatched pipeline picks the advice and title wording, while
                // the count and paths cover all mismatched groups. In the example above, the title
                // counts 35 materials and uses the Built-in-to-URP steps.
                var pipeline = mismatched[0].Key;
                var list = mismatched.SelectMany(kv => kv.Value).ToList();
                string fittingNote = fittingCount > 0
                    ? $"另外 {fittingCount} 个材质本来就是 {RenderPipelineNames.Of(project.Pipeline)} 的，不受影响。"
                    : "";
                yield return PipelineMismatchFinding(project, pipeline, mismatchedCount, list, fittingNote, nested);
            }
        }

        // This finding is independent of the pipeline result above and can appear alongside any of
        // them.
        if (unknown.Count > 0)
            yield return new ImportFinding(
                RuleId: "missing-shader", Level: FindingLevel.Info,
                Title: $"{unknown.Count} 个材质用的着色器在包里和项目里都没找到",
                Detail: "可能来自别的素材包或 Unity 包（例如 Shader Graph、Amplify Shader）。缺着色器的材质导入后会显示成粉色，装上对应的东西就好。",
                Steps: ["看看素材的说明文档里有没有写要先装什么"],
                Code: "U-IMP-01",
                AffectedPaths: unknown.Take(200).ToList(),
                AffectedCount: unknown.Count);
    }

    /// <summary>材质引用的着色器属于哪条管线；认不出、而且包里和项目里都没有这个着色器时 shaderMissing 为 true。</summary>
    private static RenderPipelineKind ShaderPipelineOf(MaterialShaderReference reference, UnityPackageScan scan, UnityAssetIndex index, out bool shaderMissing)
    {
        // The resolver looks for the shader among the package's own shaders first. The unresolved
        // flag alone does not mean missing.
        var pipeline = MaterialShaderPipeline.Resolve(reference.Guid, reference.FileId, scan.PackageShaders, out bool unresolved);
        // A shader counts as missing only when all three lookups fail: the resolver, the project
        // index by GUID and the package entries by GUID.
        shaderMissing = unresolved
                        && !index.ContainsGuid(reference.Guid)
                        && !scan.Entries.Any(e => e.Guid == reference.Guid);
        return pipeline;
    }

    /// <summary>
    /// Builds the mismatch finding. Its level and advice depend on the (project pipeline, asset
    /// pipeline) pair.
    /// </summary>
    private static ImportFinding PipelineMismatchFinding(UnityProjectProfile project, RenderPipelineKind pipeline, int count,
        List<string> paths, string fittingNote, string? nested)
    {
        string projectName = RenderPipelineNames.Of(project.Pipeline);
        string packageName = RenderPipelineNames.Of(pipeline);
        // The built-in case uses a fixed name without the surrounding spaces that the interpolated
        // package name gets.
        string title = $"{count} 个材质是{(pipeline == RenderPipelineKind.BuiltIn ? "内置管线" : $" {packageName} ")}的，导入后会变成粉色";
        string detail = $"项目用的是 {projectName}，{packageName}的着色器在这里不能用。{fittingNote}";

        // Warning is the default level. Only the three pairs with a known conversion route keep
        // it, and every other pair is raised to Problem in the default branch.
        var level = FindingLevel.Warning;
        IReadOnlyList<string>? steps;
        // A nested-package hint, when present, takes priority over the fallback texts below,
        // because each case only assigns with ??=.
        string? alternative = nested;
        string? code = "U-IMP-01";
        // Switches on a tuple of the project pipeline first and the asset pipeline second, so
        // (Urp, BuiltIn) means built-in assets going into a URP project.
        switch (project.Pipeline, pipeline)
        {
            case (RenderPipelineKind.Urp, RenderPipelineKind.BuiltIn):
                steps = ["导入后打开「Window」›「Rendering」›「Render Pipeline Converter」",
                         "选「Built-in to URP」，勾上「Material Upgrade」", "点「Initialize And Convert」"];
                alternative ??= "素材自己写的着色器转换不了，要找作者要 URP 版本。";
                break;
            case (RenderPipelineKind.Hdrp, RenderPipelineKind.BuiltIn):
                steps = ["导入后打开「Window」›「Rendering」›「HDRP Wizard」",
                         "点「Convert All Built-in Materials to HDRP」"];
                alternative ??= "素材自己写的着色器转换不了，要找作者要 HDRP 版本。";
                break;
            // A built-in project receiving URP materials gets a different code and a rewritten
            // detail. That detail drops the generic sentence and keeps only fittingNote.
            case (RenderPipelineKind.BuiltIn, RenderPipelineKind.Urp):
                code = "U-IMP-02";
                // HasInactiveSrpPackage separates "URP installed but not selected" from "URP not
                // installed". Each case has its own explanation and steps.
                detail = project.HasInactiveSrpPackage
                    ? "项目装了 URP 包，但没有启用，实际用的还是内置管线。" + fittingNote
                    : "项目用的是内置管线，没有装 URP。" + fittingNote;
                steps = project.HasInactiveSrpPackage
                    ? ["打开「Edit」›「Project Settings」›「Graphics」", "在「Default Render Pipeline」里选一个 URP 管线资源"]
                    : ["在「Window」›「Package Manager」里安装「Universal RP」", "在「Project Settings」›「Graphics」里指定 URP 管线资源"];
                alternative ??= "切换管线会影响项目里原来的材质，不想切换就换用这个素材的内置管线版本。";
                break;
            default:
                // Covers every other pair, for example URP assets in an HDRP project or HDRP
                // assets in a built-in project. The only advice is to get another version of the
                // asset or to use a matching project.
                level = FindingLevel.Problem;
                // The code depends only on whether the asset side is HDRP. The nested hint, if
                // any, stays as the alternative.
                code = pipeline == RenderPipelineKind.Hdrp ? "U-IMP-20" : "U-IMP-01";
                steps = [$"换用这个素材的 {projectName} 版本（商店页面或素材说明里常有）",
                         $"或者在 {packageName} 的项目里使用它"];
                break;
        }

        return new ImportFinding(
            RuleId: "render-pipeline", Level: level, Title: title, Detail: detail,
            Steps: steps, Alternative: alternative, Code: code,
            AffectedPaths: paths.Take(200).ToList(), AffectedCount: paths.Count);
    }

    /// <summary>素材包里套着的补充包里有没有当前管线版的。</summary>
    private static string? NestedPackageHint(UnityPackageScan scan, RenderPipelineKind pipeline)
    {
        // The keywords follow the project's pipeline, not the asset's, because the hint points to
        // a supplementary package for the pipeline the project needs. Unknown gets an empty list,
        // so it never matches.
        string[] keywords = pipeline switch
        {
            RenderPipelineKind.Urp => ["urp", "universal", "lwrp"],
            RenderPipelineKind.Hdrp => ["hdrp", "high definition", "highdefinition"],
            RenderPipelineKind.BuiltIn => ["built-in", "builtin", "built in", "standard"],
            _ => [],
        };
        // Matching is a lower-cased substring test on the file name without extension. For
        // example, "Demo_URP.unitypackage" becomes "demo_urp", which contains "urp". Only the
        // first matching nested package is named.
        string? match = scan.NestedPackages.FirstOrDefault(
            name => keywords.Any(Path.GetFileNameWithoutExtension(name).ToLowerInvariant().Contains));
        return match == null ? null
            : $"包里带着 {RenderPipelineNames.Of(pipeline)} 版的补充包「{Path.GetFileName(match)}」：导入后在 Unity 里双击它再导入一次，材质就对了。";
    }

    /// <summary>按内部编号（GUID）比对包里和项目里的文件。</summary>
    private static IEnumerable<ImportFinding> CheckGuidConflicts(UnityPackageScan scan)
    {
        // Sorts the package files into three GUID categories. PathTaken means same path, different
        // GUID.
        var pathTaken = scan.Files.Where(e => e.Status == PackageEntryStatus.PathTaken).ToList();
        // Collisions are MovedChanged entries whose file name differs from the project file's
        // name, as IsGuidCollision defines them.
        var collisions = scan.Files.Where(IsGuidCollision).ToList();
        // Moved files exclude collisions, so an entry is reported in at most one of these
        // findings.
        var moved = scan.Files.Where(e => (e.Status is PackageEntryStatus.MovedIdentical or PackageEntryStatus.MovedChanged)
                                          && !IsGuidCollision(e)).ToList();

        // A collision is a Warning because the unrelated project file would receive the package's
        // content. Each sample path shows both sides with an arrow.
        if (collisions.Count > 0)
            yield return new ImportFinding(
                RuleId: "guid-collision", Level: FindingLevel.Warning,
                Title: $"{collisions.Count} 个文件和项目里不相干的文件用了同一个内部编号（GUID）",
                Detail: "名字和内容都不一样，内部编号（GUID）却撞上了（常见于用同一个项目模板做出来的场景）。Unity 按内部编号认文件，导入后项目里的那个文件会被换成包里的内容。",
                Steps: ["导入时在 Unity 的导入窗口里取消勾选这些文件", "或者导入前先把项目里的那个文件复制一份"],
                Code: "U-IMP-19",
                AffectedPaths: collisions.Take(200).Select(e => e.Path + "  →  会换掉 " + e.ProjectPath).ToList(),
                AffectedCount: collisions.Count);

        // Each of these becomes a second copy. Scripts are counted separately because a duplicated
        // class is a compile error rather than a stray file.
        if (pathTaken.Count > 0)
        {
            // The script count uses a case-insensitive ".cs" extension test.
            int scripts = pathTaken.Count(e => e.Path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase));
            yield return new ImportFinding(
                RuleId: "guid-conflict", Level: FindingLevel.Warning,
                Title: $"{pathTaken.Count} 个文件会变成重复的“名字 1”",
                Detail: "项目里同一个位置已经有同名文件，但 GUID 不一样，Unity 认为是两个不同的文件，会把包里的另存一份。" +
                        (scripts > 0 ? $"其中 {scripts} 个是脚本，重复的脚本会报 CS0101 类重复定义。" : ""),
                Steps:
                [
                    "如果项目里那份是这个素材的旧版本：先把旧版本的文件夹删掉（放进回收站），再导入",
                    "如果是别的素材里的同名文件：导入后检查多出来的“名字 1”文件",
                ],
                Code: "U-IMP-17",
                AffectedPaths: pathTaken.Take(200).Select(e => e.Path).ToList(),
                AffectedCount: pathTaken.Count);
        }

        // Moved files stay Info: the GUID matches, so Unity updates the relocated copy. Each
        // sample path shows the package path and the project path.
        if (moved.Count > 0)
            yield return new ImportFinding(
                RuleId: "guid-moved", Level: FindingLevel.Info,
                Title: $"{moved.Count} 个文件项目里已经有了，只是被挪了位置",
                Detail: "GUID 一样，Unity 会把它们当成同一个文件：更新的是你挪过去的那一份，不会按包里的位置再放一份。",
                AffectedPaths: moved.Take(200).Select(e => e.Path + "  →  " + e.ProjectPath).ToList(),
                AffectedCount: moved.Count);

        // The Ok finding appears only when all three lists are empty. It shares the
        // "guid-conflict" rule id with the PathTaken warning.
        if (pathTaken.Count == 0 && moved.Count == 0 && collisions.Count == 0)
            yield return new ImportFinding(
                RuleId: "guid-conflict", Level: FindingLevel.Ok,
                Title: "没有文件编号（GUID）冲突",
                Detail: "不会产生重复的“名字 1”文件。");
    }

    /// <summary>GUID 撞上了、但名字不一样的文件：其实是两个不相干的文件。</summary>
    internal static bool IsGuidCollision(UnityPackageEntry entry)
        => entry.Status == PackageEntryStatus.MovedChanged
           && entry.ProjectPath != null
           && !string.Equals(Path.GetFileName(entry.Path), Path.GetFileName(entry.ProjectPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces one "overwrite" finding. Files whose GUID collides are left to the GUID check, so
    /// they are not counted again here.
    /// </summary>
    private static ImportFinding CheckOverwrite(UnityPackageScan scan)
    {
        // OverwritesProjectFile is decided by the scanner. Collisions are subtracted so the same
        // files are not warned about twice.
        var overwritten = scan.Files.Where(e => e.OverwritesProjectFile && !IsGuidCollision(e)).ToList();
        int collisions = scan.Files.Count(IsGuidCollision);
        // Identical counts cover both same-path and moved copies whose content matches.
        int identical = scan.Files.Count(e => e.Status is PackageEntryStatus.Identical or PackageEntryStatus.MovedIdentical);
        // fresh counts files that will appear as new files, including the PathTaken ones that
        // Unity saves as a duplicate.
        int fresh = scan.Files.Count(e => e.Status is PackageEntryStatus.New or PackageEntryStatus.PathTaken);
        int total = scan.Files.Count();

        // When something would be overwritten, that takes over the whole finding, and the
        // identical count only appears as an extra note.
        if (overwritten.Count > 0)
        {
            return new ImportFinding(
                RuleId: "overwrite", Level: FindingLevel.Warning,
                Title: $"{overwritten.Count} 个文件会被包里的版本替换",
                Detail: $"项目里已经有这些文件，内容和包里的不一样（你改过，或者是这个素材的旧版本）。导入后会变成包里的版本。" +
                        (identical > 0 ? $"另外 {identical} 个文件和项目里的一模一样，导入时不会变。" : ""),
                Steps:
                [
                    "点「导入到项目」时会先备份这些文件，不满意可以还原",
                    "想保留项目里的版本，就在 Unity 的导入窗口里取消勾选它们（先在 Unity 里打开项目，再回来导入，才会弹出导入窗口）",
                ],
                AffectedPaths: overwritten.Take(200)
                    .Select(e => e.Status == PackageEntryStatus.MovedChanged ? e.ProjectPath ?? e.Path : e.Path).ToList(),
                AffectedCount: overwritten.Count);
        }
        else if (total > 0 && identical == total)
        {
            // Reached only when the package has files and every one is identical, so an empty
            // package falls to the last branch with zero new files.
            return new ImportFinding(
                RuleId: "overwrite", Level: FindingLevel.Ok,
                Title: "这个素材已经导入过了",
                Detail: "包里的文件项目里都有，内容也一样，再导入一次不会有变化。");
        }
        else
        {
            // The wording names only new and identical files. The title and detail mention GUID
            // collisions only when some exist, since those were reported by another finding.
            string tail = identical > 0 ? $"会新增 {fresh} 个文件；另外 {identical} 个项目里已经有了，内容一样。" : $"会新增 {fresh} 个文件。";
            return new ImportFinding(
                RuleId: "overwrite", Level: FindingLevel.Ok,
                Title: collisions == 0 ? "不会替换项目里的文件" : "别的文件不会替换项目里的",
                Detail: collisions == 0 ? tail : $"除了上面 GUID 撞上的文件，{tail}");
        }
    }

    /// <summary>
    /// Estimates the space an import needs and compares it with free space, giving one "disk-space"
    /// finding.
    /// </summary>
    private static ImportFinding CheckDiskSpace(UnityPackageScan scan, UnityProjectProfile project, long? freeSpace)
    {
        // Files already present with the same content are left out, because importing them writes
        // nothing new.
        long size = scan.Files.Where(e => e.Status is not (PackageEntryStatus.Identical or PackageEntryStatus.MovedIdentical))
                              .Sum(e => e.Size);
        long needed = size * 2;                 // 素材包文件夹本身 + 导入后生成的 Library 数据
        // The drive name only goes into the finding's title and detail text.
        string drive = DriveName(project.Root);

        // A null free space, from FreeSpaceOf failing, gives an Info finding that still states the
        // estimate.
        if (freeSpace is not { } free) return new ImportFinding(
            RuleId: "disk-space", Level: FindingLevel.Info,
            Title: "读不出硬盘还剩多少空间",
            Detail: $"导入大约需要 {AssetCard.FormatSize(needed)}（素材文件 {AssetCard.FormatSize(size)}，加上 Unity 生成的导入缓存）。");

        // The Problem threshold uses the raw size plus 512 MiB, not the doubled estimate. Example:
        // with 3 GiB of files, free space of 3.2 GiB is below 3.5 GiB, so this is a Problem.
        if (free < size + 512L * 1024 * 1024)
            return new ImportFinding(
                RuleId: "disk-space", Level: FindingLevel.Problem,
                Title: drive + "的空间不够",
                Detail: $"导入大约需要 {AssetCard.FormatSize(needed)}（素材文件 {AssetCard.FormatSize(size)}，加上 Unity 生成的导入缓存），{drive}只剩 {AssetCard.FormatSize(free)}。" +
                        "空间不够时导入会中途失败（Couldn't decompress package）。",
                Steps: ["先清理一些空间，例如在技艺宝盒里「清理缓存」", "或者把项目挪到空间大的盘"],
                Code: "U-PKG-06");

        // The Warning threshold is the doubled estimate plus 2 GiB. With 3 GiB of files, 5 GiB
        // free is below 8 GiB and gives a Warning, while 10 GiB free ends as Ok.
        if (free < needed + 2L * 1024 * 1024 * 1024)
            return new ImportFinding(
                RuleId: "disk-space", Level: FindingLevel.Warning,
                Title: drive + "的空间有点紧",
                Detail: $"导入大约需要 {AssetCard.FormatSize(needed)}（素材文件 {AssetCard.FormatSize(size)}，加上 Unity 生成的导入缓存），{drive}还剩 {AssetCard.FormatSize(free)}。",
                Steps: ["导入前最好先清理一些空间，例如在技艺宝盒里「清理缓存」"],
                Code: "U-PKG-06");

        return new ImportFinding(
            RuleId: "disk-space", Level: FindingLevel.Ok,
            Title: "硬盘空间够用",
            Detail: $"大约需要 {AssetCard.FormatSize(needed)}，{drive}还剩 {AssetCard.FormatSize(free)}。");
    }

    /// <summary>路径所在的盘，给人看的名字（同 <see cref="DriveName"/>）。</summary>
    public static string DriveOf(string path) => DriveName(path);

    /// <inheritdoc cref="DriveOf"/>
    public static string DiskLabel(string path) => DriveName(path);

    /// <summary>路径所在盘的剩余空间；读不出来就是 null。</summary>
    public static long? DiskFreeBytes(string path) => FreeSpaceOf(path);

    /// <summary>路径所在盘符，比如「D 盘」。读不出来就说「这个位置」。</summary>
    internal static string DriveName(string path)
    {
        // A root such as "D:\" becomes "D 盘". A root without a drive letter, such as "/" or a UNC
        // share, falls back to the generic wording.
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
            // The letter is upper-cased, so "d:\" and "D:\" give the same name.
            return root.Length >= 2 && root[1] == ':' ? $"{char.ToUpperInvariant(root[0])} 盘" : "这个位置";
        }
        catch (ArgumentException)
        {
            // Only ArgumentException is caught here; other exceptions from resolving the path pass
            // to the caller.
            return "这个位置";
        }
    }

    /// <summary>
    /// Reports Unity packages that the asset seems to need but the project lacks. The result is a
    /// single Ok finding or a single Warning that combines script-detected and manifest-declared
    /// packages.
    /// </summary>
    private static ImportFinding CheckDependencies(UnityPackageScan scan, UnityProjectProfile project)
    {
        // 缺包：素材脚本用到了、素材自己没带、项目里也没装的包。
        var missing = new List<(KnownPackage Package, List<string> Files)>();
        // Each catalogued package is checked in turn. It is listed only when some package file
        // uses it, the asset does not bundle it and the project does not have it installed.
        foreach (var pkg in KnownPackages.All)
        {
            var files = KnownPackages.FilesUsing(pkg, scan);
            if (files.Count == 0 || KnownPackages.IsBundled(pkg, scan) || pkg.IsInstalled(project)) continue;
            missing.Add((pkg, files));
        }

        // Manifest dependencies missing from KnownPackages.All are ignored. The catalogue entry's own check
        // decides whether a package is installed, and names already in missing are dropped.
        var unknown = scan.ManifestDependencies.Keys
            .Where(name => KnownPackages.All.Any(p => p.PackageName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .Where(name => !KnownPackages.All.First(p => p.PackageName.Equals(name, StringComparison.OrdinalIgnoreCase)).IsInstalled(project))
            .Where(name => missing.All(m => m.Package.PackageName != name))
            .ToList();

        // The Ok finding needs both sources to be empty.
        if (missing.Count == 0 && unknown.Count == 0)
            return new ImportFinding(
                RuleId: "dependencies", Level: FindingLevel.Ok, Title: "不缺 Unity 包",
                Detail: "素材脚本用到的包项目里都装了（或者素材自己带着）。");

        // Display names list the script-detected packages first and then the manifest-only ones.
        // The title shows at most four and adds "等" when there are more; for example, six packages
        // show four names and "等".
        var names = missing.Select(m => m.Package.DisplayName).Concat(unknown.Select(DisplayNameOf)).ToList();
        // The affected paths come only from the script-detected packages. A Warning built from
        // manifest entries alone therefore has an AffectedCount of 0.
        var affected = missing.SelectMany(m => m.Files.Select(f => $"{m.Package.DisplayName}：{f}")).ToList();
        // The longer alternative, which mentions moving the scripts to the recycle bin, is chosen
        // only when a missing package is URP or HDRP.
        var needsRenderPipeline =
            missing.Any(m => m.Package.PackageName is "com.unity.render-pipelines.universal" or "com.unity.render-pipelines.high-definition");
        // A single script-detected package supplies its own rule id as the code. None or several
        // fall back to the generic code.
        string? code = missing.Count == 1 ? missing[0].Package.RuleId : null;
        code ??= "U-API-03";
        string saferRoute = needsRenderPipeline
            ? "先装包再导入素材，就不会进安全模式。不想装的话，导入后可以在「我的项目」›「修复粉色材质」里把这些脚本一键放进回收站。"
            : "先装包再导入素材，就不会进安全模式。";

        return new ImportFinding(
            RuleId: "dependencies",
            Level: FindingLevel.Warning,
            Title: $"缺少 {names.Count} 个 Unity 包：{string.Join("、", names.Take(4))}{(names.Count > 4 ? " 等" : "")}",
            Detail: "素材里的脚本用到了它们，项目里还没装，导入后会报“找不到类型或命名空间”的编译错误（CS0246）。",
            Steps:
            [
                "打开「Window」›「Package Manager」",
                "左上角选「Unity Registry」，搜索并安装：" +
                    string.Join("、", missing.Select(m => m.Package.PackageName).Concat(unknown)),
            ],
            Alternative: saferRoute,
            Code: code,
            AffectedPaths: affected.Take(200).ToList(),
            AffectedCount: affected.Count);
    }

    /// <summary>按包名查素材库里的显示名称。</summary>
    private static string DisplayNameOf(string packageName) =>
        KnownPackages.All.First(p => p.PackageName.Equals(packageName, StringComparison.OrdinalIgnoreCase)).DisplayName;

    /// <summary>
    /// Runs the checks for known conflicts between the asset's contents and the project's settings
    /// or packages. It returns a list that may be empty; BuildFindings decides the summary Ok from
    /// it.
    /// </summary>
    private static List<ImportFinding> CheckKnownIssues(UnityPackageScan scan, UnityProjectProfile project, UnityAssetIndex index)
    {
        var list = new List<ImportFinding>();
        // The project version may be null. AtLeast then returns false, and every version-gated
        // check below is skipped.
        var version = project.EditorVersion;

        // Compares against major.minor.0, so any patch of the given minor counts. For example, a
        // 2019.1 patch passes AtLeast(2019, 1).
        bool AtLeast(int major, int minor) =>
            version is { } v && v >= new UnityVersionNumber(major, minor, 0);

        // A shorthand for findings whose affected files come from the scan's feature lookup. Here
        // the affected paths are not capped at 200.
        void AddFeature(string ruleId, FindingLevel level, string title, string detail,
            IReadOnlyList<string>? steps, string code, string feature, string? alternative = null)
        {
            // Arguments go to ImportFinding by position, so their order must match its parameters.
            // Here alternative comes before code, which is the reverse of AddFeature's own
            // parameter order. The paths and the count both come from the same scan.FilesUsing(feature)
            // result.
            var paths = scan.FilesUsing(feature);
            list.Add(new ImportFinding(ruleId, level, title, detail, steps, alternative, code, paths.ToList(), paths.Count));
        }

        // 素材带着项目设置：整包导入会把项目的标签、层、物理、输入等设置全部替换掉
        bool renderPipelineAsset = project.Pipeline is RenderPipelineKind.Urp or RenderPipelineKind.Hdrp;
        // Any ProjectSettings file in the package is enough to raise this warning. All of those
        // files are listed.
        if (scan.ProjectSettingsFiles.Count > 0)
        {
            list.Add(new ImportFinding(
                RuleId: "project-settings", Level: FindingLevel.Warning,
                Title: "这是一个完整项目的包，会替换你的项目设置",
                Detail: $"包里带着 {scan.ProjectSettingsFiles.Count} 个 ProjectSettings 文件（标签、层、输入、画质等设置），全部导入会把项目原来的设置换掉。",
                Steps: ["导入时在 Unity 的导入窗口里取消勾选「ProjectSettings」"],
                Alternative: "最好新建一个空项目来打开这个包，看好了再把需要的部分导出过来。",
                AffectedPaths: [.. scan.ProjectSettingsFiles],
                AffectedCount: scan.ProjectSettingsFiles.Count));
        }

        // 输入系统：新旧不匹配时按键没反应
        const int oldInput = 0, newInput = 1;
        // ActiveInputHandler is compared only with these two constants. Any other value raises
        // neither input finding.
        if (scan.Uses("old-input") && project.ActiveInputHandler == newInput)
            AddFeature("old-input", FindingLevel.Warning,
                "素材用的是旧的 Input，项目只开了新的 Input System",
                "运行时会报错 “You are trying to read Input using the UnityEngine.Input class…”，按键没反应。",
                ["打开「Edit」›「Project Settings」›「Player」", "在「Other Settings」里把「Active Input Handling」改成「Both」", "按提示重启 Unity"],
                "U-IMP-13", "old-input");

        // The new-input check reuses the package catalogue's usage detection for the Input System
        // package. It only warns when that package is installed but the project's handler is set
        // to oldInput.
        var newInputUsers = KnownPackages.FilesUsing(KnownPackages.All.First(p => p.PackageName == "com.unity.inputsystem"), scan);
        if (newInputUsers.Count > 0 && project.ActiveInputHandler == oldInput && project.HasPackage("com.unity.inputsystem"))
            list.Add(new ImportFinding(
                RuleId: "new-input", Level: FindingLevel.Warning,
                Title: "素材用的是新的 Input System，项目只开了旧的 Input",
                Detail: "新输入系统的按键读不到，角色可能不能动。",
                Steps: ["打开「Edit」›「Project Settings」›「Player」", "在「Other Settings」里把「Active Input Handling」改成「Both」", "按提示重启 Unity"],
                Code: "U-IMP-14",
                AffectedPaths: [.. newInputUsers.Take(200)],
                AffectedCount: newInputUsers.Count));

        // OnRenderImage is flagged only for URP and HDRP projects, using the value computed above.
        if (scan.Uses("on-render-image") && renderPipelineAsset)
            AddFeature("on-render-image", FindingLevel.Warning,
                "屏幕特效脚本在 " + RenderPipelineNames.Of(project.Pipeline) + " 里没效果",
                "这些脚本用 OnRenderImage 做屏幕特效，" + RenderPipelineNames.Of(project.Pipeline) + " 不会调用它，不报错但看不到效果。",
                ["改用 Renderer Feature 或全屏 Pass 重新实现"],
                "U-IMP-05", "on-render-image");

        // The else-if shares the 2019.1 gate, so the milder Standard Assets note appears only when
        // the package has no gui-text use.
        if (scan.Uses("gui-text") && AtLeast(2019, 1))
            AddFeature("gui-text", FindingLevel.Warning,
                "素材用到了已经移除的 GUIText / GUITexture",
                "新版本 Unity 已经移除了它们，这些脚本会编译出错。老的 Standard Assets 常见这个问题。",
                ["删掉没用到的 Standard Assets 部分", "需要的话改用官方的 Starter Assets"],
                "U-IMP-06", "gui-text");
        else if (scan.Uses("cross-platform-input") && AtLeast(2019, 1))
            AddFeature("standard-assets", FindingLevel.Info,
                "素材带着老的 Standard Assets",
                "Standard Assets 已经不再维护，在新版本 Unity 里部分脚本可能编译出错。",
                ["报错的话删掉没用到的 Standard Assets 部分"],
                "U-IMP-06", "cross-platform-input");

        // Post-processing v1 is flagged on any project version. Only the suggested replacement
        // depends on the pipeline.
        if (scan.Uses("post-processing-v1"))
            AddFeature("post-processing-v1", FindingLevel.Warning,
                "素材带着已经废弃的后处理 v1",
                "PostProcessingBehaviour 是很老的后处理版本，新版本 Unity 里会编译出错。",
                [project.Pipeline == RenderPipelineKind.BuiltIn
                    ? "删掉素材里的后处理 v1，改用 Package Manager 里的「Post Processing」"
                    : "删掉素材里的后处理 v1，改用管线自带的「Volume」"],
                "U-IMP-07", "post-processing-v1");
        // Post-processing v2 is flagged only in URP or HDRP projects.
        if (scan.Uses("post-processing-v2") && renderPipelineAsset)
            AddFeature("post-processing-v2", FindingLevel.Warning,
                "素材的后处理在 " + RenderPipelineNames.Of(project.Pipeline) + " 里没效果",
                "素材用的是 Post Processing Stack v2，它不支持 " + RenderPipelineNames.Of(project.Pipeline) + "：泛光、调色这些效果都会消失。",
                ["导入后用管线自带的「Volume」重新设置后处理"],
                "U-IMP-04", "post-processing-v2");

        // A conflict exists only when the project has the official navigation package installed.
        if (scan.Uses("navmesh-components") && project.HasPackage("com.unity.ai.navigation"))
            AddFeature("navmesh", FindingLevel.Warning,
                "素材自带的导航组件和项目里的 AI Navigation 包冲突",
                "素材带着老的 GitHub 版 NavMeshComponents，项目装了官方的 AI Navigation 包，会报 CS0433 类型重复。",
                ["导入时取消勾选素材里的 NavMeshComponents 文件夹，保留官方包"],
                "U-IMP-10", "navmesh-components");

        // Affected files are picked by a name heuristic: package .cs paths containing "TextMesh",
        // ignoring case. The count can therefore be zero while the warning is still raised.
        if (scan.DeclaredNamespaces.Contains("TMPro") && project.HasTextMeshPro)
        {
            var tmp = scan.Files.Where(e => e.Path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
                                            && e.Path.Contains("TextMesh", StringComparison.OrdinalIgnoreCase))
                                .Select(e => e.Path).ToList();
            list.Add(new ImportFinding(
                RuleId: "tmp-duplicate", Level: FindingLevel.Warning,
                Title: "素材自带的旧版 TextMesh Pro 和项目里的冲突",
                Detail: "素材带着老的 Asset Store 版 TMP 源码，项目里已经有 TMP，会报 CS0433 类型重复。",
                Steps: ["导入时取消勾选素材里 TextMesh Pro 的脚本文件夹（字体资源可以留着）",
                        "导入后执行「Window」›「TextMeshPro」›「Import TMP Essential Resources」"],
                Code: "U-IMP-11",
                AffectedPaths: [.. tmp.Take(200)],
                AffectedCount: tmp.Count));
        }

        // Namespace hits are tried first. Referenced assemblies are used only when no namespace
        // entry exists, and isHits holds whichever lookup succeeded. The warning needs the
        // installed Cinemachine major version to be 3 or higher.
        if ((scan.UsedNamespaces.TryGetValue("Cinemachine", out var isHits) ||
             scan.ReferencedAssemblies.TryGetValue("Cinemachine", out isHits)) &&
            PackageVersion.Major(project.PackageVersionOf("com.unity.cinemachine")) >= 3)
            list.Add(new ImportFinding(
                RuleId: "cinemachine3", Level: FindingLevel.Warning,
                Title: "素材按 Cinemachine 2 写的，项目装的是 Cinemachine 3",
                Detail: "Cinemachine 3 把命名空间改成了 Unity.Cinemachine，CinemachineVirtualCamera 改名为 CinemachineCamera，这些脚本会编译出错。",
                Steps: ["在「Package Manager」里把 Cinemachine 换回 2.x 版本", "或者按官方升级指南改脚本"],
                Code: "U-IMP-12",
                AffectedPaths: [.. isHits],
                AffectedCount: isHits.Count));

        // Only an Info finding, because terrain assets upgrade themselves and no steps are given.
        if (scan.Uses("splat-prototype") && AtLeast(2018, 3))
            AddFeature("splat-prototype", FindingLevel.Info,
                "素材的地形脚本用了老接口 SplatPrototype",
                "2018.3 起地形贴图改用 TerrainLayer；地形资源打开时会自动升级，脚本要改用 TerrainLayer 的接口。",
                null, "U-IMP-15", "splat-prototype");

        // Applies only to URP projects at major 6000 or higher. It is the one AddFeature call that
        // passes an alternative.
        if (scan.Uses("old-render-feature") && project.Pipeline == RenderPipelineKind.Urp && AtLeast(6000, 0))
            AddFeature("render-graph", FindingLevel.Warning,
                "素材的渲染特性是旧写法，Unity 6 默认不支持",
                "Unity 6 的 URP 默认开着 Render Graph，这些 Renderer Feature 没有实现 RecordRenderGraph，会报错或没效果。",
                ["临时办法：在「Project Settings」›「Graphics」›「URP」里打开「Compatibility Mode」"],
                "U-IMP-21", "old-render-feature", "长期办法是按 Render Graph 的接口改写这些脚本。");

        // ProBuilder 2 use is flagged on any project version.
        if (scan.Uses("probuilder2"))
            AddFeature("probuilder2", FindingLevel.Warning,
                "素材用的是老版 ProBuilder",
                "ProBuilder 4 起命名空间改成了 UnityEngine.ProBuilder，ProBuilder2、ProCore 的脚本会编译出错。",
                ["在「Package Manager」里安装新版 ProBuilder", "按提示升级旧网格"],
                "U-IMP-23", "probuilder2");

        // The 2D lighting namespace is flagged only from 2021.2 on.
        if (scan.Uses("experimental-2d") && AtLeast(2021, 2))
            AddFeature("experimental-2d", FindingLevel.Warning,
                "素材的 2D 灯光脚本用的是老命名空间",
                "2D 灯光已经移出 Experimental 命名空间，UnityEngine.Experimental.Rendering.Universal 找不到。",
                ["把脚本里的命名空间改成 UnityEngine.Rendering.Universal"],
                "U-IMP-24", "experimental-2d");

        // LWRP use is flagged only from 2019.3 on.
        if (scan.Uses("lwrp") && AtLeast(2019, 3))
            AddFeature("lwrp", FindingLevel.Warning,
                "素材是给 LWRP 做的",
                "LWRP 从 2019.3 起改名为 URP，素材里引用 Lightweight 的着色器和脚本会找不到。",
                ["包路径、命名空间、着色器名里的 Lightweight 分别改成 Universal", "或者换用这个素材的 URP 版本"],
                "U-IMP-03", "lwrp");

        // 项目装了官方的 Newtonsoft 包，或者已经有一份不是素材自带的 Newtonsoft.Json.dll 时才提示
        if (scan.Uses("newtonsoft-dll"))
        {
            // The package's own DLL paths are fetched so that a project copy at one of those same
            // paths is not counted as a second copy.
            var packageDll = scan.FilesUsing("newtonsoft-dll");
            // A second copy exists if the official package is installed, or if an indexed project
            // path ends with "/Newtonsoft.Json.dll" and differs, ignoring case, from every package
            // DLL path.
            bool available = project.HasPackage("com.unity.nuget.newtonsoft-json")
                          || index.Paths.Any(p => p.EndsWith("/Newtonsoft.Json.dll", StringComparison.OrdinalIgnoreCase)
                                                 && !packageDll.Contains(p, StringComparer.OrdinalIgnoreCase));
            if (available)
                AddFeature("newtonsoft", FindingLevel.Warning,
                    "Newtonsoft.Json.dll 会有两份",
                    "素材自带一份 Newtonsoft.Json.dll，项目里已经有了，会报 Multiple precompiled assemblies with the same name。",
                    ["导入时取消勾选素材里的 Newtonsoft.Json.dll"],
                    "U-PKG-04", "newtonsoft-dll");
        }

        // LongestPath serves as a quick test; only when it crosses the limit are all entries
        // scanned.
        string? longest = scan.LongestPath;
        // The length is the project root plus one separator plus the package-relative path.
        // Example: a 40-character root with a 210-character entry gives 251, which is flagged.
        if (longest != null && project.Root.Length + 1 + longest.Length >= 250)
        {
            // Uses the same formula per entry across scan.Entries, so the count includes every
            // entry at or above 250.
            var paths = scan.Entries.Where(e => project.Root.Length + 1 + e.Path.Length >= 250).Select(e => e.Path).ToList();
            list.Add(new ImportFinding(
                RuleId: "path-length", Level: FindingLevel.Warning,
                Title: "有的文件导入后路径会太长",
                Detail: $"{paths.Count} 个文件放进项目后，完整路径会超过 Windows 的 260 个字符上限，可能导入失败或报 “Could not find a part of the path”。",
                Steps: ["把项目挪到短一点的路径，例如 D:\\Proj"],
                Code: "U-EDT-03",
                AffectedPaths: [.. paths.Take(200)],
                AffectedCount: paths.Count));
        }

        // Any character above code point 127, meaning anything outside ASCII, in the project root
        // raises this Info.
        if (project.Root.Any(c => c > 127))
            list.Add(new ImportFinding(
                RuleId: "non-ascii-path", Level: FindingLevel.Info,
                Title: "项目路径里有中文或其他非英文字符",
                Detail: "导入没有影响，但打包（尤其是安卓、IL2CPP）时部分工具不支持这样的路径。",
                Steps: ["以后要打包的话，把项目放到只有英文、数字和下划线的路径下"],
                Code: "U-EDT-04"));

        // This is the same hint used as the pipeline-mismatch alternative. Here it also becomes
        // its own Info finding that lists every nested package, not just the matching one.
        string? nested = NestedPackageHint(scan, project.Pipeline);
        if (nested != null)
            list.Add(new ImportFinding(
                RuleId: "nested-packages", Level: FindingLevel.Info,
                Title: $"包里还套着 {scan.NestedPackages.Count} 个补充包",
                Detail: nested,
                AffectedPaths: [.. scan.NestedPackages],
                AffectedCount: scan.NestedPackages.Count));

        // The list keeps the order the checks ran in. BuildFindings sorts it together with the
        // other findings.
        return list;
    }
}
