/*
 * Turns a pink-material report into a short list of findings, one per cause rather than one per
 * material, each with a headline, an explanation, steps to take, an optional alternative, an error
 * code, a capped path list and the true count. Build adds findings in a fixed order: a notice if
 * the project's pipeline is unknown, then one finding per foreign shader pipeline (built by
 * Pipeline), then custom shaders, Shader Graph shaders, missing shaders, objects without materials
 * (Missing and Uncertain), and finally the unconfirmed and unreadable counts. NotCovered does not
 * depend on any report and lists the kinds of pink that file inspection cannot detect.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 粉色材质检查报告 → 发现意见（第三次开发任务书 C-01.1）。
/// 同一个原因合并成一条，不按材质一条一条报；每条都说人话、给下一步。
/// </summary>
public static class PinkMaterialFindings
{
    /// <summary>
    /// Caps every path list attached to a finding. The full count is passed alongside, so a finding
    /// covering 350 materials lists 200 paths but still reports 350.
    /// </summary>
    private const int MaxFiles = 200;

    /// <summary>着色器类型 → 标准着色器的写法。</summary>
    public static string StandardShaderOf(RenderPipelineKind kind) => kind switch
    {
        RenderPipelineKind.Urp => "Universal Render Pipeline/Lit",
        RenderPipelineKind.Hdrp => "HDRP/Lit",
        _ => "Standard",
    };

    /// <summary>管线名换成句子里好用的形式（"内置"要带"管线"）。</summary>
    private static string PipelineInSentence(RenderPipelineKind kind) => kind == RenderPipelineKind.BuiltIn ? RenderPipelineNames.Of(kind) : " " + RenderPipelineNames.Of(kind) + " ";

    /// <summary>
    /// Returns an empty list when the pipeline is known and nothing is wrong. Pipeline-mismatch
    /// groups are ordered by descending size, so if 40 materials use built-in shaders and 5 use
    /// HDRP shaders, the built-in finding comes first.
    /// </summary>
    public static IReadOnlyList<ImportFinding> Build(PinkMaterialReport report)
    {
        var findings = new List<ImportFinding>();
        RenderPipelineKind project = report.ProjectPipeline;
        string standard = StandardShaderOf(project);

        // This only adds an Info notice; every later section still runs. StandardShaderOf maps
        // Unknown to "Standard", so suggestions fall back to the built-in shader.
        if (project == RenderPipelineKind.Unknown)
        {
            findings.Add(new ImportFinding(
                "pink-pipeline-unknown", FindingLevel.Info,
                "读不出项目用的渲染管线",
                "项目的 Graphics 设置读不出来（可能是二进制格式），只能找出缺着色器的材质，看不出哪些是管线不对。"));
        }

        // 按问题分组报，不是按材质一条一条报（C-01.1）。
        // 1. 着色器识别出是别的管线的（内置版本的 Standard / URP 的 Lit）：最具体的报法
        foreach (var group in report.Materials
                     .Where(m => m.Reason == PinkReason.PipelineMismatch)
                     .GroupBy(m => m.ShaderPipeline)
                     .OrderByDescending(g => g.Count()))
            findings.Add(Pipeline(report, group.Key, group.ToList()));

        // 2. 自定义着色器（名字含 _Custom，没有管线标识）：项目内有文件但没有跨管线写法
        var custom = report.Materials.Where(m => m.Reason == PinkReason.ShaderWrongPipeline).ToList();
        if (custom.Count > 0)
        {
            // A null ShaderPath becomes "" and is then dropped, and names are deduplicated
            // case-insensitively. So the shader count can be lower than custom.Count, and can be
            // zero.
            var shaders = custom.Select(m => Path.GetFileName(m.ShaderPath ?? "")).Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Shows at most three names; with five shaders the text reads "a、b、c 等".
            string shaderList = string.Join("、", shaders.Take(3)) + (shaders.Count > 3 ? " 等" : "");
            // PipelineInSentence pads SRP names with spaces. The title trims the trailing space
            // because the name ends the sentence, while the description keeps it because text
            // follows.
            findings.Add(new ImportFinding("pink-custom-shader", FindingLevel.Warning,
                $"{custom.Count} 个材质用的着色器不支持{PipelineInSentence(project).TrimEnd()}",
                $"这些是素材自己写的着色器（{shaders.Count} 个：{shaderList}），没有{PipelineInSentence(project)}的写法，Unity 的转换工具也转不了。",
                new[] { "看看素材的说明文档或商店页面有没有" + PipelineInSentence(project) + "版本、补丁包", "装好后回来点「重新检查」" },
                $"不需要原来的特殊效果时，把材质的着色器换成「{standard}」，再重新指定贴图。",
                "U-IMP-01",
                MaterialPathsOf(custom), custom.Count));
        }

        // 3. 着色器是 Shader Graph 的，项目里没装 Shader Graph 包，Unity 认不得那个文件。
        var graph = report.Materials.Where(m => m.Reason == PinkReason.NeedsShaderGraph).ToList();
        if (graph.Count > 0)
        {
            // Built the same way as the custom-shader name list. Unlike that finding, no
            // alternative is offered (null), because installing the package is the only way
            // forward.
            var shaders = graph.Select(m => Path.GetFileName(m.ShaderPath ?? "")).Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string shaderList = string.Join("、", shaders.Take(3)) + (shaders.Count > 3 ? " 等" : "");
            findings.Add(new ImportFinding("pink-needs-shadergraph", FindingLevel.Warning,
                $"{graph.Count} 个材质要装 Shader Graph 包",
                $"这些材质用的是 Shader Graph 做的着色器（{shaders.Count} 个：{shaderList}），图里有内置管线的版本，但项目没装 Shader Graph 包，Unity 不认 .shadergraph 文件。",
                new[] { "在 Unity 里打开「Window」›「Package Manager」", "左上角选「Unity Registry」，找到「Shader Graph」点「Install」", "装好后回来点「重新检查」" },
                null,
                "U-IMP-01",
                MaterialPathsOf(graph), graph.Count));
        }

        // 4. 着色器找不到、没指定着色器（光照贴图专用等）。
        var m4 = report.Materials.Where(m => m.Reason == PinkReason.ShaderMissing).ToList();
        if (m4.Count > 0)
        {
            // noGuid counts materials with no shader assigned. hasGuid counts distinct shader
            // GUIDs, so ten materials sharing one missing shader count as 1.
            int noGuid = m4.Count(m => m.ShaderGuid.Length == 0);
            int hasGuid = m4.Where(m => m.ShaderGuid.Length > 0).Select(m => m.ShaderGuid)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Because every material here either has a GUID or not, at least one of the two counts
            // is above zero and why is never empty. With hasGuid 2 and noGuid 3, the first
            // sentence is followed by "另外 3 个材质没有指定着色器。"; with hasGuid 0 only the second sentence
            // remains, without "另外".
            string why = hasGuid > 0
                ? $"项目里没有它们用的着色器（缺 {hasGuid} 个），多半来自还没装的素材包或 Unity 包，例如 Shader Graph、Amplify Shader。"
                : "";
            if (noGuid > 0) why += $"{(why.Length > 0 ? "另外 " : "")}{noGuid} 个材质没有指定着色器。";
            findings.Add(new ImportFinding("pink-missing-shader", FindingLevel.Warning,
                $"{m4.Count} 个材质找不到着色器", why,
                new[] { "看看素材的说明文档里有没有写要先装什么", "装好后回来点「重新检查」" },
                $"不需要原来的效果时，把材质的着色器换成「{standard}」，再重新指定贴图。",
                "U-IMP-01",
                MaterialPathsOf(m4), m4.Count));
        }

        // 4. 场景或预制体里有物体没指定材质 / 材质找不到。
        ImportFinding? objects = Missing(report.MissingMaterials);
        // Missing returns null when no scene or prefab lost a material, so no empty finding is
        // added.
        if (objects is not null) findings.Add(objects);

        // 4b. 挂着脚本的物体材质槽位空着：光看文件分不出粉不粉。
        ImportFinding? uncertain = Uncertain(report.MissingMaterials);
        // Objects whose pinkness cannot be judged from the file are reported separately at Info
        // level, so they never inflate the Warning count above.
        if (uncertain is not null) findings.Add(uncertain);
        // 5. 没法确认：项目里还没生成材质（没先打开过 Unity）。
        if (report.UncertainMaterials.Count > 0)
            findings.Add(new ImportFinding("pink-uncertain", FindingLevel.Info,
                $"{report.UncertainMaterials.Count} 个材质的着色器没法确认",
                $"项目的 Library 文件夹不在（还没用 Unity 打开过，或者清理缓存时删掉了），Unity 包里的着色器查不到。",
                new[] { "用 Unity 打开一次项目，等它导入完", "回来点「重新检查」" },
                null, null, report.UncertainMaterials.Take(MaxFiles).ToList(), report.UncertainMaterials.Count));

        // Only a count is reported here: the report carries no paths for unreadable materials.
        if (report.UnreadableCount > 0)
            findings.Add(new ImportFinding("pink-unreadable", FindingLevel.Info,
                $"{report.UnreadableCount} 个材质读不了",
                "这些材质是二进制格式（老素材包里常见），或者文件读不出来，没有检查。"));

        MissingMaterialReport objectReport = report.MissingMaterials;
        // Unreadable scenes and prefabs come with steps to switch asset serialization to text,
        // because only text files can be scanned for lost materials.
        if (objectReport.Unreadable.Count > 0)
            findings.Add(new ImportFinding("pink-scene-unreadable", FindingLevel.Info,
                $"{objectReport.Unreadable.Count} 个场景或预制体读不了",
                "这些文件是二进制格式（老项目里常见），或者读不出来，没有检查里面的物体有没有丢材质。",
                new[]
                {
                    "在 Unity 里打开「Edit」›「Project Settings」›「Editor」",
                    "把「Asset Serialization」的「Mode」改成「Force Text」",
                    "等 Unity 转换完，回来点「重新检查」",
                },
                null, null, objectReport.Unreadable.Take(MaxFiles).ToList(), objectReport.Unreadable.Count));
        return findings;
    }

    /// <summary>
    /// Returns null when there are no affected files. Scenes are counted from IsScene, and every
    /// other file is counted as a prefab.
    /// </summary>
    private static ImportFinding? Missing(MissingMaterialReport m)
    {
        if (m.Files.Count == 0) return null;
        int scenes = m.Files.Count(f => f.IsScene);
        int prefabs = m.Files.Count - scenes;
        // Empty parts are filtered out before joining, so 2 scenes and 0 prefabs give "2 个场景", and
        // 2 and 1 give "2 个场景、1 个预制体".
        string where = string.Join("、", new[] { scenes > 0 ? $"{scenes} 个场景" : "", prefabs > 0 ? $"{prefabs} 个预制体" : "" }.Where(s => s.Length > 0));
        int missing = m.Files.Sum(f => f.Missing);
        int empty = m.Files.Sum(f => f.Empty);
        // Picks one of three wordings. When both missing and empty are above zero, both numbers
        // are stated. When only missing is above zero, the dangling-reference text is used.
        // Otherwise, including the case where both sums are zero, the empty-slot text is used.
        string slots = missing > 0 && empty > 0
            ? $"这些物体的材质槽位里，{missing} 个指向的材质已经不在项目里（被删掉了，或者没跟着素材一起导入），{empty} 个是空的，在 Unity 里都显示成粉色。"
            : missing > 0
                ? "这些物体指向的材质已经不在项目里（被删掉了，或者没跟着素材一起导入），在 Unity 里显示成粉色。"
                : "这些物体的材质槽位是空的，在 Unity 里显示成粉色。";
        // Appended to the explanation so the reader knows only empty slots were searched, because
        // Library was absent.
        if (m.OnlyEmptySlots) slots += "项目的 Library 文件夹不在，这次只找了空着的槽位。";
        // The headline uses ObjectCount, not the file count, while the list shows one line per
        // file through FilePath. The hint about importing the source package is prepended only
        // when some references are dangling.
        return new ImportFinding("pink-missing-material", FindingLevel.Warning,
            $"{m.ObjectCount} 个物体丢了材质（在 {where}里）",
            slots,
            new[]
            {
                "在 Unity 里打开下面列出的场景或预制体",
                "选中物体，在「Inspector」的「Materials」里重新指定材质",
                "保存后回来点「重新检查」",
            },
            (missing > 0 ? "材质原来在别的素材包里的话，把那个素材包导入进来就好了。" : "")
            + "一时找不到合适的材质，可以点「一键修复」先换上浅灰色的占位材质，不再是粉的，以后再换。",
            "U-IMP-01",
            m.Files.Take(MaxFiles).Select(FilePath).ToList(), m.Files.Count);
    }

    /// <summary>
    /// 挂着脚本的物体材质槽位空着。粉不粉光看文件分不出来：文件里本来就空着的物体很多——
    /// 雾、体积光、画线工具这类的材质是脚本运行时自己填的。也可能是材质真的丢了，两种说法都报出来让人点开看。
    /// </summary>
    private static ImportFinding? Uncertain(MissingMaterialReport m)
    {
        // Presence is tested on the Uncertain list, but the headline and total use UncertainCount
        // and Uncertain.Count respectively.
        if (m.Uncertain.Count == 0) return null;
        return new ImportFinding("pink-uncertain-objects", FindingLevel.Info,
            $"{m.UncertainCount} 个物体的材质槽位空着，没法确认会不会粉",
            "这些物体上挂着脚本。很多插件（雾、体积光、画线工具这类）的材质是脚本运行时自己填的，文件里本来就空着，这种不会粉；也可能是材质真的丢了。光看文件分不出来，所以没算进上面的数里，「一键修复」也不动它们（给插件的物体塞上占位材质，反而可能把效果盖成灰块）。",
            new[]
            {
                "用 Unity 打开下面列出的场景或预制体",
                "看这些物体是不是粉的",
                "粉的话选中它，在「Inspector」的「Materials」里指定材质",
            },
            null, null,
            m.Uncertain.Take(MaxFiles).Select(FilePath).ToList(), m.Uncertain.Count);
    }

    /// <summary>
    /// 用同一种别的管线着色器的材质合成一条。项目是 URP / HDRP、着色器是内置管线的，有 Unity 的转换工具；
    /// 项目是内置管线的报 Warning；其余两种管线之间没有转换工具，报 Problem。
    /// </summary>
    private static ImportFinding Pipeline(PinkMaterialReport report, RenderPipelineKind pipeline, List<PinkMaterial> list)
    {
        // level and error start as Warning and "U-IMP-01"; only the BuiltIn and default branches
        // change them.
        RenderPipelineKind project = report.ProjectPipeline;
        string projectName = RenderPipelineNames.Of(project);
        string pipelineName = RenderPipelineNames.Of(pipeline);
        string title = $"{list.Count} 个材质用的是{PipelineInSentence(pipeline)}的着色器";
        FindingLevel level = FindingLevel.Warning; string description; List<string> steps; string? note = null; string error = "U-IMP-01";

        // The case guards are checked in order. A URP or HDRP project with built-in shaders gets a
        // converter recipe. A built-in project with any foreign shader is a Warning. Every other
        // combination, such as URP shaders in an HDRP project, falls to default and becomes a
        // Problem.
        switch (project)
        {
            case RenderPipelineKind.Urp when pipeline == RenderPipelineKind.BuiltIn:
                description = "项目用的是 URP，Standard 这类内置管线的着色器在 URP 里显示成粉色。";
                steps = new List<string>
                {
                    "在 Unity 里打开「Window」›「Rendering」›「Render Pipeline Converter」",
                    "选「Built-in to URP」，勾上「Material Upgrade」",
                    "点「Initialize And Convert」",
                };
                break;
            case RenderPipelineKind.Hdrp when pipeline == RenderPipelineKind.BuiltIn:
                description = "项目用的是 HDRP，Standard 这类内置管线的着色器在 HDRP 里显示成粉色。";
                steps = new List<string>
                {
                    "在 Unity 里打开「Window」›「Rendering」›「HDRP Wizard」",
                    "点「Convert All Built-in Materials to HDRP」",
                };
                break;
            case RenderPipelineKind.BuiltIn:
                // HDRP shaders get code U-IMP-20; shaders from any other pipeline keep U-IMP-01.
                error = pipeline == RenderPipelineKind.Hdrp ? "U-IMP-20" : "U-IMP-01";
                // HasInactiveSrpPackage switches the explanation to say the SRP package is
                // installed but not enabled.
                description = report.HasInactiveSrpPackage
                    ? $"项目装了 {pipelineName} 包，但没有启用，实际用的是内置管线，{pipelineName} 的着色器在这里显示成粉色。"
                    : $"项目用的是内置管线，{pipelineName} 的着色器在这里显示成粉色。";
                steps = new List<string>
                {
                    "换用素材的内置管线版本（商店页面或素材说明里常有）",
                    "在 Unity 里把这些材质的着色器换成「Standard」，再重新指定贴图",
                };
                // Only the built-in case sets a note. It warns that switching the project to the
                // SRP would turn its existing built-in materials pink.
                note = $"项目本来就打算用 {pipelineName} 的话，在「Edit」›「Project Settings」›「Graphics」里指定 {pipelineName} 管线资源；切换后项目里原来的内置管线材质会变粉。";
                break;
            default:
                level = FindingLevel.Problem; error = pipeline == RenderPipelineKind.Hdrp ? "U-IMP-20" : "U-IMP-01";
                description = $"项目用的是 {projectName}，{pipelineName} 的着色器在这里显示成粉色，Unity 没有在这两种管线之间转换的工具。";
                steps = new List<string>
                {
                    $"换用素材的 {projectName} 版本（商店页面或素材说明里常有）",
                    $"在 Unity 里把这些材质的着色器换成「{StandardShaderOf(project)}」，再重新指定贴图",
                };
                break;
        }
        // The id comes from the lowercased enum name, so Urp gives "pink-pipeline-urp". Build
        // calls this once per shader pipeline, so these ids do not repeat within one result.
        return new ImportFinding($"pink-pipeline-{pipeline.ToString().ToLowerInvariant()}", level,
            title, description, steps, note, error,
            MaterialPathsOf(list), list.Count);
    }

    /// <summary>材质报告里的材质路径，最多 <see cref="MaxFiles"/> 条。</summary>
    private static List<string> MaterialPathsOf(IEnumerable<PinkMaterial> materials)
        => materials.Select(m => m.MaterialPath).Take(MaxFiles).ToList();

    /// <summary>丢材质的物体报告里单个文件的展示形式：路径加物体名（C-06）。</summary>
    private static string FilePath(MissingMaterialFile f)
    {
        // Takes up to three distinct non-empty object names. Unnamed objects still count toward
        // ObjectCount.
        var names = f.Objects.Select(o => o.Name).Where(n => n.Length > 0).Distinct().Take(3).ToList();
        // "等" is appended only when names were shown and ObjectCount exceeds them. For example, 5
        // objects with names a and b give "path（5 个物体：a、b 等）"; with no names the result is "path（5
        // 个物体）".
        string more = f.ObjectCount > names.Count && names.Count > 0 ? " 等" : "";
        return names.Count > 0 ? $"{f.Path}（{f.ObjectCount} 个物体：{string.Join("、", names)}{more}）" : $"{f.Path}（{f.ObjectCount} 个物体）";
    }

    /// <summary>
    /// 只看项目文件查不出来的几种粉色，合成一条提醒。
    /// </summary>
    public static ImportFinding NotCovered() => new(
        "pink-not-covered", FindingLevel.Info,
        "有几种粉色要打开 Unity 才看得出来",
        "这里查的是项目文件：材质用的着色器对不对、在不在，物体的材质在不在。下面几种文件里看不出来，这里没报不代表一定没有：脚本运行时才创建或指定的材质；着色器在这个 Unity 版本里编译报错（换 Unity 版本后常见）；地形、界面图片、瓦片地图用的材质；粒子拖尾的材质。",
        new[] { "用 Unity 打开项目，看「Console」里有没有红色的 Shader error", "场景里还有粉的物体时，选中它看「Inspector」里的材质和着色器", "着色器报错的，换成素材对应这个 Unity 版本的更新" });
}
