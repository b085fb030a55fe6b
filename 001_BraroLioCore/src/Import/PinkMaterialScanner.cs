using System.Text.RegularExpressions;

namespace BraroLio.Core.Import;

/// <summary>
/// 材质扫描：对每个 .mat 看它是不是"粉了"的。
/// </summary>
public static partial class PinkMaterialScanner
{
    /// <summary>
    /// Shader Graph 的包 id。
    /// </summary>
    public const string ShaderGraphPackage = "com.unity.shadergraph";

    // 材质文件是小的 YAML；大得离谱的是坏文件，不值得为它读
    private const int MaxMaterialBytes = 1024 * 1024;

    // shader 比材质大得多，阈值放宽
    private const int MaxShaderBytes = 4 * 1024 * 1024;

    /// <summary>
    /// 对一个 Unity 项目下的每个 .mat 下判决。
    /// </summary>
    public static PinkMaterialReport Scan(
        string projectRoot,
        IProgress<PinkScanProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Scan(projectRoot, assume: null, progress, cancellationToken).Current;

    /// <summary>
    /// <see cref="Scan(string, IProgress{PinkScanProgress}?, CancellationToken)"/>，
    /// 再加一份<b>假定</b>报告：按 <paramref name="assume"/> 改过的项目配置会粉成什么样。
    /// 不给 <paramref name="assume"/> 就是只做当前的那一遍——两遍共用
    /// 同一遍收集到的文件。
    /// </summary>
    internal static (
        PinkMaterialReport Current,
        PinkMaterialReport? Assumed) Scan(
        string projectRoot,
        Func<UnityProjectProfile, UnityProjectProfile>? assume,
        IProgress<PinkScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var cache = ReadCache.Open();

        var profile = UnityProjectProfile.Read(projectRoot);

        var stage = "正在找项目里的材质";
        progress?.Report(new PinkScanProgress(stage, Done: 0, Total: 0));

        // 一遍走完项目：材质、脚本、场景/预制体、shader 与它们的 meta
        var files = new Collector(cancellationToken, visited =>
            progress?.Report(new PinkScanProgress(
                stage, Done: 0, Total: 0, CurrentPath: $"看了 {visited:N0} 个文件")));
        // Only the Assets root collects materials, scripts, scenes and .unitypackage files. Other
        // roots add only shaders and metas.
        foreach (var (path, relative) in AssetIn(projectRoot, profile))
            files.Add(path, relative, relative == "Assets");

        // PackageCache 里只收 shader 与 meta，不收材质和脚本
        var packageCache = Path.Combine(projectRoot, "Library", "PackageCache");
        var hasPackageCache = Directory.Exists(packageCache);
        if (hasPackageCache)
        {
            stage = "正在找 Unity 包里的着色器";
            progress?.Report(new PinkScanProgress(stage, Done: 0, Total: 0));
            // include is false here, so package materials, scripts and scenes are left out. Their
            // metas are still recorded for guid lookups.
            files.Add(packageCache, "Library/PackageCache", false);
        }

        // 每份材质：引用了哪份 shader，或 shader 引用是空的
        var references = new List<(string AssetPath, string Guid, long File)>();
        var missingShader = new List<string>();
        var unreadable = 0;

        // MaterialCount counts only materials under Assets.
        var total = files.Materials.Count;
        for (var i = 0; i < total; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (path, relative) = files.Materials[i];
            if (i % 20 == 0)
                progress?.Report(new PinkScanProgress("正在看材质", i, total, relative));

            // Files that are too large, unreadable or not text YAML are only counted, never
            // reported as pink.
            if (ReadMaterial(path) is not string text)
            {
                unreadable++;
                continue;
            }
            // A material with a shader reference is never also checked for the empty fileID 0
            // form.
            if (MaterialShader.Reference(text) is { } reference)
                references.Add((relative, reference.Item1, reference.Item2));
            else if (LooksMissingShader(text))
                missingShader.Add(relative);
        }
        progress?.Report(new PinkScanProgress("正在看材质", total, total));

        var brokenScripts = PipelineScripts.Find(
            projectRoot, profile, files.Scripts, progress, cancellationToken);

        // 不是内建 shader 的引用：找得到 shader 文件就读出它的管线，
        // 找不到的 guid 留给别的 meta 去认
        var shaders = new Dictionary<string, (string Path, ShaderPipeline Pipeline)?>(
            StringComparer.OrdinalIgnoreCase);
        var shaderFiles = files.Collect(cancellationToken);
        var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Built-in references and guids already looked up are skipped, so each shader file is read
        // at most once.
        foreach (var (materialPath, guid, file) in references)
            if (!shaders.ContainsKey(guid)
                && !MaterialShader.TryRead(guid, file, out _))
            {
                if (shaderFiles.TryGetValue(guid, out var shader))
                    shaders[guid] = (shader.Relative, ReadShader(shader.Path));
                else
                    needed.Add(guid);
            }

        // 活动管线资产的 guid 也要认出它的文件
        if (profile.Pipeline == RenderPipelineKind.Unknown
            && profile.PipelineAssetGuid is { } pipelineAsset)
            needed.Add(pipelineAsset);
        var otherFiles = needed.Count > 0
            ? files.Locate(needed, cancellationToken)
            : new Dictionary<string, string>();
        // Settings resolve only when the pipeline asset's guid was put in needed and then found
        // among the other metas.
        if (profile.PipelineAssetGuid is { } activeAsset
            && otherFiles.TryGetValue(activeAsset, out var activePath))
        {
            var index = new UnityAssetIndex();
            index.Add(activeAsset, activePath);
            profile.ResolveSettings(index);
        }

        // 场景/预制体引用的材质发没发现
        var missingMaterials = MissingMaterialScanner.Scan(
            files.Scenes, hasPackageCache
                ? found => files.Remaining(found, cancellationToken)
                : null,
            progress, cancellationToken);
        // Must follow ResolveSettings above, which may change profile. assume also receives this
        // resolved profile.
        var report = Report(profile, brokenScripts);
        if (assume is null)
            return (report, null);

        var assumed = assume(profile);
        // Only the package maps are compared. Scripts are scanned again only when a package or its
        // value differs.
        var assumedScripts = SameDependencies(profile, assumed)
            ? brokenScripts   // 依赖没变，本不必重扫
            : PipelineScripts.Find(
                projectRoot, assumed, files.Scripts, progress, cancellationToken);
        return (report, Report(assumed, assumedScripts));

        // Builds one report from a profile. It runs once for the current profile and once for the
        // assumed one, and both reuse the same references, shaders and otherFiles. Only the
        // pipeline and package checks differ between them.
        PinkMaterialReport Report(UnityProjectProfile target, List<BrokenScript> scripts)
        {
            var materials = new List<PinkMaterial>();
            var uncertain = new List<string>();
            var pipeline = target.Pipeline;
            var expected = ShadersPipeline(pipeline);
            var hasShaderGraph = target.HasPackage(ShaderGraphPackage);

            foreach (var (materialPath, guid, file) in references)
            {
                if (MaterialShader.TryRead(guid, file, out var builtIn))
                {
                    // ShaderPipeline is a flag set. A shader is pink only if the pipeline is
                    // known, the shader is not Neutral, and it shares no flag with the pipeline.
                    // For example, Urp|Hdrp under Urp gives a non-zero AND, so it is not reported.
                    if (expected != ShaderPipeline.None
                        && builtIn != ShaderPipeline.Neutral
                        && (builtIn & expected) == 0)
                        materials.Add(new PinkMaterial(
                            materialPath, PinkReason.PipelineMismatch,
                            BackPipeline(builtIn), null, guid, file));
                }
                else if (shaders.TryGetValue(guid, out var shader) && shader is { } found)
                {
                    if (expected != ShaderPipeline.None
                        && found.Pipeline != ShaderPipeline.Neutral
                        && (found.Pipeline & expected) == 0)
                        materials.Add(new PinkMaterial(
                            materialPath, PinkReason.ShaderWrongPipeline,
                            BackPipeline(found.Pipeline), found.Path, guid, file));
                    else if (pipeline == RenderPipelineKind.BuiltIn
                        && !hasShaderGraph
                        && found.Path.EndsWith(".shadergraph", StringComparison.OrdinalIgnoreCase))
                        materials.Add(new PinkMaterial(
                            materialPath, PinkReason.NeedsShaderGraph,
                            RenderPipelineKind.BuiltIn, found.Path, guid, file));
                }
                else if (!otherFiles.ContainsKey(guid))
                {
                    // 没有 PackageCache 时，找不到的 shader 也可能在没装上的包里
                    if (hasPackageCache)
                        materials.Add(new PinkMaterial(
                            materialPath, PinkReason.ShaderMissing,
                            RenderPipelineKind.Unknown, null, guid, file));
                    else
                        uncertain.Add(materialPath);
                }
            }

            // A fileID 0 reference has no guid, so these are reported with an empty guid and file
            // 0.
            foreach (var materialPath in missingShader)
                materials.Add(new PinkMaterial(
                    materialPath, PinkReason.ShaderMissing,
                    RenderPipelineKind.Unknown, null, "", 0));

            // Sorting makes the output independent of the stack-based walk order.
            materials.Sort((a, b) =>
                StringComparer.OrdinalIgnoreCase.Compare(a.MaterialPath, b.MaterialPath));
            uncertain.Sort(StringComparer.OrdinalIgnoreCase);

            return new PinkMaterialReport
            {
                ProjectPipeline = pipeline,
                HasInactiveSrpPackage = target.HasInactiveSrpPackage,
                MaterialCount = total,
                Materials = materials,
                UncertainMaterials = uncertain,
                UnreadableCount = unreadable,
                HasPackageCache = hasPackageCache,
                UnityPackages = files.UnityPackages
                    .OrderBy(package => package, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                BrokenScripts = scripts,
                MissingMaterials = missingMaterials,
            };
        }
    }

    /// <summary>
    /// Equal counts plus every key matching with an equal value means the two maps are identical,
    /// in any order.
    /// </summary>
    private static bool SameDependencies(
        UnityProjectProfile current, UnityProjectProfile other) =>
        current.Packages.Count == other.Packages.Count
        && current.Packages.All(
            package => other.Packages.TryGetValue(package.Key, out var value)
                    && value == package.Value);

    /// <summary>
    /// Unknown maps to None, which turns off both pipeline mismatch checks.
    /// </summary>
    private static ShaderPipeline ShadersPipeline(
        RenderPipelineKind kind) => kind switch
        {
            RenderPipelineKind.BuiltIn => ShaderPipeline.BuiltIn,
            RenderPipelineKind.Urp => ShaderPipeline.Urp,
            RenderPipelineKind.Hdrp => ShaderPipeline.Hdrp,
            _ => ShaderPipeline.None,
        };

    /// <summary>
    /// Only single flags map back to a pipeline. Combined flags or None give Unknown.
    /// </summary>
    internal static RenderPipelineKind BackPipeline(
        ShaderPipeline shaders) => shaders switch
        {
            ShaderPipeline.BuiltIn => RenderPipelineKind.BuiltIn,
            ShaderPipeline.Urp => RenderPipelineKind.Urp,
            ShaderPipeline.Hdrp => RenderPipelineKind.Hdrp,
            _ => RenderPipelineKind.Unknown,
        };

    private static ShaderPipeline ReadShader(string path)
    {
        var head = UnityProjectProfile.BoundedRead(path, MaxShaderBytes);
        // An unreadable shader counts as Neutral, so it is never reported as the wrong pipeline.
        if (head is null) return ShaderPipeline.Neutral;
        if (path.EndsWith(".shadergraph", StringComparison.OrdinalIgnoreCase))
        {
            var builtIn = UnityPackageScanner.ShaderGraphPipeline(head);
            // An unresolved graph becomes Urp|Hdrp, so it never mismatches under URP or HDRP.
            // Under BuiltIn the AND with BuiltIn is 0, so it is reported as ShaderWrongPipeline.
            // BackPipeline then turns the combined flags into Unknown.
            if (builtIn != ShaderPipeline.None) return builtIn;

            // 读不出指向的图既可能是 URP 也可能是 HDRP
            return ShaderPipeline.Urp | ShaderPipeline.Hdrp;
        }
        return UnityPackageScanner.ClassifyShader(head, true);
    }

    private static string? ReadMaterial(string path)
    {
        var head = UnityProjectProfile.BoundedRead(path, MaxMaterialBytes);
        // Requires the text YAML header. A material without it returns null and is counted as
        // unreadable.
        return head?.StartsWith("%YAML", StringComparison.Ordinal) == true ? head : null;
    }

    private static bool LooksMissingShader(string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(
            text, @"m_Shader:\s*\{fileID:\s*0\s*\}");

    /// <summary>
    /// 项目自己的资源根：Assets，再加 Packages 下的嵌入包和 manifest 里用 file: 指过去的本地包。
    /// </summary>
    private static IEnumerable<(string Path, string Relative)> AssetIn(string projectRoot, UnityProjectProfile profile)
    {
        yield return (Path.Combine(projectRoot, "Assets"), "Assets");
        var packages = Path.Combine(projectRoot, "Packages");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Subdirectories(packages))
        {
            seen.Add(Path.GetFullPath(directory));
            yield return (directory, "Packages/" + Path.GetFileName(directory));
        }
        // file: 后面的路径相对 Packages 文件夹；指向 .tgz 的不是文件夹，跳过
        foreach (var (name, version) in profile.Packages)
        {
            if (version is null || !version.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                continue;
            var local = Path.GetFullPath(Path.Combine(packages, version[5..]));
            if (Directory.Exists(local) && seen.Add(local))
                yield return (local, "Packages/" + name);
        }
    }

    private static IEnumerable<string> Subdirectories(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.EnumerateDirectories(directory).ToList()
                : new List<string>();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    // 按扩展名分拣：.shader/.shadergraph 是 shader 文件，
    // 模型与字体的 meta 里可能登记着材质
    private static readonly HashSet<string> ShaderExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".shader", ".shadergraph",
    };
    private static readonly HashSet<string> MaterialHolderExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // 材质列表可能藏在模型 meta 里
        ".fbx", ".obj", ".blend", ".dae", ".3ds", ".dxf", ".max", ".ma",
        ".mb", ".c4d", ".lxo", ".skp", ".jas", ".lwo", ".abc", ".glb", ".gltf",
        // 字体材质
        ".ttf", ".otf", ".ttc", ".dfont",
    };

    // 这些文件不会是 shader，它们的 meta 不必再去认 guid
    private static readonly HashSet<string> NotShaderExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // 贴图/媒体/模型 + 文档 + 配置
        ".png", ".jpg", ".jpeg", ".tga", ".psd", ".tif", ".tiff", ".exr",
        ".hdr", ".bmp", ".gif", ".dds", ".fbx", ".obj", ".blend", ".dae",
        ".3ds", ".max", ".ma", ".mb", ".cs", ".js", ".dll", ".asmdef",
        ".asmref", ".json", ".txt", ".md", ".pdf", ".xml", ".html", ".bytes",
        ".wav", ".mp3", ".ogg", ".aif", ".aiff", ".flac", ".mp4", ".mov",
        ".webm", ".anim", ".controller", ".overridecontroller", ".mask",
        ".prefab", ".unity", ".mat", ".physicmaterial",
        ".ttf", ".otf",
        // Shader 源文件（不是 .shader/.shadergraph）
        ".cginc", ".hlsl", ".compute", ".shadersubgraph",
        // 灯光设置与 Timeline 资产
        ".lighting", ".playable", ".signal",
    };

    /// <summary>
    /// Walks the tree once with an explicit stack and sorts each file into lists by extension and
    /// by whether it has a sibling .meta.
    /// </summary>
    private sealed class Collector
    {
        /// <summary>
        /// A scratch buffer reused by every Guid read, so Collect, Remaining and Locate must not
        /// run at the same time.
        /// </summary>
        private readonly byte[] _buffer = new byte[512];
        private readonly CancellationToken _cancellationToken;
        private readonly Action<int> _onVisited;
        private int _visited;

        public Collector(CancellationToken cancellationToken, Action<int> onVisited)
        {
            _cancellationToken = cancellationToken;
            _onVisited = onVisited;
        }

        public List<(string Path, string Relative)> Materials { get; } = [];
        public List<string> UnityPackages { get; } = [];
        public PipelineScripts.Inputs Scripts { get; } = new();
        private List<(string Path, string Relative)> Shaders { get; } = [];
        private List<(string Path, string Relative)> Others { get; } = [];
        public List<(string Path, string Relative)> Scenes { get; } = [];
        private List<string> MaterialMetas { get; } = [];

        public void Add(string path, string relative, bool include)
        {
            var stack = new Stack<(string Directory, string Relative)>();
            stack.Push((path, relative));

            while (stack.Count > 0)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var (directory, prefix) = stack.Pop();

                List<FileSystemInfo> children;
                try
                {
                    // AttributesToSkip None keeps hidden and system entries. Hidden directories
                    // are filtered by name below instead.
                    children = new DirectoryInfo(directory)
                        .EnumerateFileSystemInfos("*", new EnumerationOptions
                        {
                            IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.None,
                            RecurseSubdirectories = false,
                        })
                        .ToList();
                }
                catch (IOException)
                {
                    // An unreadable directory is skipped and the walk goes on.
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // 一张名字表：查同目录下的 .meta 时不逐份探盘
                var files = new HashSet<string>(children.Select(child => child.Name), StringComparer.OrdinalIgnoreCase);

                foreach (var entry in children)
                {
                    var name = entry.Name;

                    if (entry is DirectoryInfo dir)
                    {
                        // 不进联接与符号链接，也不进隐藏目录
                        if ((dir.Attributes & FileAttributes.ReparsePoint) == 0
                            && !UnityAssetIndex.IsHiddenDirectory(name))
                            stack.Push((dir.FullName, $"{prefix}/{name}"));
                        continue;
                    }

                    // Counts files only, not directories. Progress and cancellation are checked
                    // every 2000 files.
                    if (++_visited % 2000 == 0)
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        _onVisited(_visited);
                    }

                    // Metas are not collected on their own. They are looked up through the name
                    // set when their asset is seen.
                    if (name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)
                        || UnityAssetIndex.IsHiddenDirectory(name))
                        continue;

                    var itemRelative = $"{prefix}/{name}";
                    var extension = Path.GetExtension(name);
                    if (extension.Equals(".mat", StringComparison.OrdinalIgnoreCase))
                    {
                        // Material metas are recorded even when include is false, so their guids
                        // can be recognised later.
                        if (files.Contains(name + ".meta"))
                            MaterialMetas.Add(entry.FullName + ".meta");
                        if (include) Materials.Add((entry.FullName, itemRelative));
                    }
                    else if (extension.Equals(".unitypackage", StringComparison.OrdinalIgnoreCase))
                    {
                        if (include) UnityPackages.Add(itemRelative);
                    }
                    else
                    {
                        // .asmdef 是 Unity 的程序集清单（JSON），.asmref 引用另一个
                        if (include)
                        {
                            // Scripts and assembly files stop here and never reach the meta
                            // handling below.
                            List<(string, string)>? target = extension.ToLowerInvariant() switch
                            {
                                ".cs" => Scripts.Scripts,
                                ".asmdef" => Scripts.AssemblyDefinitions,
                                ".asmref" => Scripts.AssemblyReferences,
                                _ => null,
                            };
                            if (target is not null)
                            {
                                target.Add((entry.FullName, itemRelative));
                                continue;
                            }
                        }

                        // Only files with a sibling .meta are indexed for guids.
                        if (files.Contains(name + ".meta"))
                        {
                            if (MaterialHolderExtensions.Contains(extension))
                            {
                                MaterialMetas.Add(entry.FullName + ".meta");
                            }
                            else
                            {
                                var prefab = extension.Equals(".prefab", StringComparison.OrdinalIgnoreCase);
                                // A prefab's meta is recorded as a material holder, and the prefab
                                // is also scanned as a scene.
                                if (prefab) MaterialMetas.Add(entry.FullName + ".meta");
                                if (include && (prefab
                                    || extension.Equals(".unity", StringComparison.OrdinalIgnoreCase)))
                                {
                                    Scenes.Add((entry.FullName, itemRelative));
                                    continue;
                                }
                                if (ShaderExtensions.Contains(extension))
                                {
                                    Shaders.Add((entry.FullName, itemRelative));
                                }
                                else if (!NotShaderExtensions.Contains(extension))
                                {
                                    // Others keeps the .meta path, not the asset path, unlike
                                    // Shaders and Scenes. Locate and Remaining read its Path
                                    // directly as a meta file.
                                    Others.Add((entry.FullName + ".meta", itemRelative));
                                }
                            }
                        }
                    }
                }
            }
        }

        // shader 文件按它 .meta 里的 guid 建表
        public Dictionary<string, (string Path, string Relative)> Collect(
            CancellationToken cancellationToken)
        {
            var found = new Dictionary<string, (string Path, string Relative)>(StringComparer.OrdinalIgnoreCase);
            foreach (var (path, relative) in Shaders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // TryAdd keeps the first shader seen for a guid. Assets is walked before
                // PackageCache, so the project's copy wins.
                if (UnityAssetIndex.Guid(path + ".meta", _buffer) is { } guid)
                    found.TryAdd(guid, (path, relative));
            }
            return found;
        }

        // 返回在材质与其它 meta 里都没认出的那些 guid
        public HashSet<string> Remaining(
            HashSet<string> needed, CancellationToken cancellationToken)
        {
            // Works on a copy, so the caller's set is left unchanged.
            var remaining = new HashSet<string>(needed, StringComparer.OrdinalIgnoreCase);
            var reviewed = 0;
            foreach (var meta in MaterialMetas.Concat(Others.Select(other => other.Path)))
            {
                // Stops reading metas once every guid is recognised.
                if (remaining.Count == 0) break;
                if (++reviewed % 500 == 0)
                    cancellationToken.ThrowIfCancellationRequested();

                if (UnityAssetIndex.Guid(meta, _buffer) is { } guid)
                    remaining.Remove(guid);
            }
            return remaining;
        }

        // 要找的 guid 各自落在哪份文件上（项目内的相对路径）
        public Dictionary<string, string> Locate(
            HashSet<string> needed, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Stops once every needed guid has a file.
            for (var i = 0; i < Others.Count && result.Count < needed.Count; i++)
            {
                if (i % 500 == 0) cancellationToken.ThrowIfCancellationRequested();
                var (path, relative) = Others[i];
                if (UnityAssetIndex.Guid(path, _buffer) is { } guid
                    && needed.Contains(guid))
                    result.TryAdd(guid, relative);
            }
            return result;
        }
    }
}
