/*
 * Finds C# scripts in a Unity project that depend on a render-pipeline package (Universal or High
 * Definition) that the project does not list, and moves chosen scripts to the recycle bin after
 * backing them up. Find first builds a define-symbol table and a folder-to-assembly map from the
 * .asmdef and .asmref inputs, and skips scripts whose assembly would not compile. It evaluates
 * each remaining script against its symbols and sorts it by namespace evidence. Scripts that only
 * import a pipeline namespace are held until every script has been read, because the project may
 * declare that namespace itself. Up to eight later rounds then add scripts that use types declared
 * in scripts already listed. Remove takes relative paths, handles each script together with its
 * .meta file, and discards the backup when nothing was removed.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

/// <summary>内容审计：哪些脚本仍在引用一个已经不在项目里的渲染管线。</summary>
public static class PipelineScripts
{
    /// <summary>
    /// Stored as the PackageTitle of the backup record that Remove creates.
    /// </summary>
    public const string BackupTitle = "修复粉色材质";

    /// <summary>单个脚本读取上限。</summary>
    private const int MaxScriptBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Package is the id checked with profile.HasPackage; Namespaces are matched as plain text;
    /// KnownTypes confirms a script when a namespace alone is not enough.
    /// </summary>
    private sealed record PipelinePackage(RenderPipelineKind Pipeline, string Package,
        string[] Namespaces, Regex KnownTypes);

    /// <summary>
    /// A type name from a listed script, paired with the first namespace that script declares;
    /// Owner supplies the pipeline and asset folder for scripts added because they use this type.
    /// </summary>
    private sealed record DeclaredType(string Name, string? Namespace, BrokenScript Owner);

    /// <summary>
    /// Order matters: Find stops at the first package with evidence, so a script matching both
    /// pipelines is listed under Universal. The type lookbehind rejects a name preceded by a word
    /// character or a dot.
    /// </summary>
    private static readonly PipelinePackage[] Packages =
    [
        new(RenderPipelineKind.Urp, "com.unity.render-pipelines.universal",
            new[] { "UnityEngine.Rendering.Universal",
                    "UnityEditor.Rendering.Universal", "UnityEngine.Experimental.Rendering.Universal" },
            new Regex("""(?<![\w.])(?:ScriptableRendererFeature|ScriptableRenderPass|ScriptableRenderer|RenderingData|RenderPassEvent|UniversalRenderPipeline(?:Asset)?|UniversalAdditional(?:Camera|Light)Data|UniversalRendererData|UniversalResourceData|UniversalCameraData|Renderer2DData|Light2D)\b""",
                RegexOptions.Compiled)),
        new(RenderPipelineKind.Hdrp, "com.unity.render-pipelines.high-definition",
            new[] { "UnityEngine.Rendering.HighDefinition", "UnityEditor.Rendering.HighDefinition" },
            new Regex("""(?<![\w.])(?:HDRenderPipeline(?:Asset)?|HDAdditional(?:Camera|Light|Reflection)Data|HDCamera|CustomPass(?:Volume)?|HDShadowSettings)\b""",
                RegexOptions.Compiled))
    ];

    /// <summary>
    /// Captures the dotted name after "namespace"; Find, EvidenceFor, DeclaredTypesOf and
    /// ReferencesType all use it.
    /// </summary>
    private static readonly Regex NamespaceDeclRegex =
        new(@"(?<![\w.])namespace\s+([A-Za-z_][\w.]*)", RegexOptions.Compiled);

    /// <summary>declaration keyword + identifier.</summary>
    private static readonly Regex TypeDeclRegex =
        new(@"(?<![\w.])(?:class|struct|interface|enum|record)\s+([A-Za-z_]\w*)", RegexOptions.Compiled);

    /// <summary>
    /// Captures the imported name for "using X;", "using static X;" and "using Alias = X;"; for the
    /// alias form the group holds X, not the alias.
    /// </summary>
    private static readonly Regex UsingRegex =
        new(@"(?<![\w.])using\s+(?:static\s+)?(?:[A-Za-z_]\w*\s*=\s*)?([A-Za-z_][\w.]*)\s*;",
            RegexOptions.Compiled);

    /// <summary>扫描的输入。</summary>
    public sealed class Inputs
    {
        /// <summary>(完整路径, 工程内相对路径)。</summary>
        public List<(string Path, string RelativePath)> Scripts { get; } = new();

        /// <summary>.asmdef 文件的 (完整路径, 工程内相对路径)。</summary>
        public List<(string Path, string RelativePath)> AssemblyDefinitions { get; } = new();

        /// <summary>.asmref 文件的 (完整路径, 工程内相对路径)。</summary>
        public List<(string Path, string RelativePath)> AssemblyReferences { get; } = new();
    }

    /// <summary>一个 .asmdef 描述的具名程序集。</summary>
    private sealed class UnityAssemblyModel
    {
        /// <summary>
        /// Taken from the "name" field, or from the file name when that field is missing or the
        /// JSON cannot be read.
        /// </summary>
        public string Name { get; init; } = "";
        /// <summary>
        /// Stays true when the .asmdef JSON cannot be read, so such an assembly is still scanned.
        /// </summary>
        public bool Compiles { get; set; } = true;
        /// <summary>
        /// Holds the versionDefines symbols whose package and version expression matched; ordinal,
        /// so case-sensitive.
        /// </summary>
        public HashSet<string> VersionDefines { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// byFolder is built with an OrdinalIgnoreCase comparer, so folder lookups ignore case.
    /// </summary>
    private sealed class UnityAssemblyLookup(Dictionary<string, UnityAssemblyModel> byFolder)
    {
        /// <summary>脚本文件以最深的文件夹条目为准。</summary>
        public UnityAssemblyModel? At(string relativePath)
        {
            // Walks up one folder at a time: "Assets/A/B/C.cs" tries "Assets/A/B", then
            // "Assets/A", then "Assets". A path with no '/' left yields null, meaning no named
            // assembly.
            for (var folder = relativePath; ;)
            {
                int slash = folder.LastIndexOf('/');
                if (slash < 0)
                    return null;
                folder = folder.Substring(0, slash);
                if (byFolder.TryGetValue(folder, out var model))
                    return model;
            }
        }
    }

    /// <summary>
    /// Approximates the symbols defined for a Windows 64-bit editor build of this project.
    /// </summary>
    private sealed class UnityDefineTable
    {
        /// <summary>
        /// Symbols are gathered in order: the fixed editor set, a .NET profile set, input-handler
        /// symbols, the Standalone define list from ProjectSettings.asset, then defines from
        /// Assets/csc.rsp and Assets/mcs.rsp.
        /// </summary>
        public UnityDefineTable(string projectRoot, UnityProjectProfile profile)
        {
            _profile = profile;
            _global.UnionWith(Fixed);
            var unityEditorVersion = profile.EditorVersion;
            // Editor 2021 or later gets the .NET Standard 2.1 symbols; an older or unknown editor
            // version gets NET_4_6.
            if (unityEditorVersion is { } version && version.Major >= 2021)
                _global.UnionWith(["NET_STANDARD_2_1", "NET_STANDARD",
                                      "NETSTANDARD", "NETSTANDARD2_1"]);
            else
                _global.Add("NET_4_6");
            // ActiveInputHandler 1 gives only the new input symbol, 2 gives both, null or 0 gives
            // only the legacy one, and any other value gives neither.
            if (profile.ActiveInputHandler is 1 or 2)
                _global.Add("ENABLE_INPUT_SYSTEM");
            if (profile.ActiveInputHandler is null or 0 or 2)
                _global.Add("ENABLE_LEGACY_INPUT_MANAGER");
            _global.UnionWith(ReadSettingsDefines(Path.Combine(projectRoot, "ProjectSettings", "ProjectSettings.asset")));
            foreach (var rsp in new[] { "csc.rsp", "mcs.rsp" })
                _global.UnionWith(ReadRspDefines(Path.Combine(projectRoot, "Assets", rsp)));
        }

        /// <summary>
        /// Returns a lookup over the global set, then the assembly's version defines, then UNITY_*
        /// version symbols computed on demand; a null assembly uses the global set and version
        /// symbols only.
        /// </summary>
        public Func<string, bool> SymbolsFor(UnityAssemblyModel? assembly) =>
            _ => _global.Contains(_)
                 || (assembly?.VersionDefines.Contains(_) ?? false)
                 || IsVersionSymbol(_);

        /// <summary>
        /// With editor 2022.3.10, UNITY_2021_3_OR_NEWER compares (2022,3) with (2021,3) and is
        /// true, UNITY_2022_3 is true, and UNITY_2022_3_9 is false.
        /// </summary>
        private bool IsVersionSymbol(string symbol)
        {
            var orNewer = Regex.Match(symbol, @"^UNITY_(\d+)_(\d+)_OR_NEWER$");
            var unityEditorVersion = _profile.EditorVersion;
            if (orNewer.Success)
            {
                // When the editor version is unknown, every _OR_NEWER symbol counts as defined.
                return unityEditorVersion is not { } version
                       || (version.Major, version.Minor).CompareTo((int.Parse(orNewer.Groups[1].Value), int.Parse(orNewer.Groups[2].Value))) >= 0;
            }

            var exact = Regex.Match(symbol, @"^UNITY_(\d+)(?:_(\d+))?(?:_(\d+))?$");
            // An exact version symbol needs a known editor version; each part given must equal the
            // editor's major, minor or patch.
            if (exact.Success && unityEditorVersion is { } current)
            {
                return int.Parse(exact.Groups[1].Value) == current.Major
                       && (!exact.Groups[2].Success || int.Parse(exact.Groups[2].Value) == current.Minor)
                       && (!exact.Groups[3].Success || int.Parse(exact.Groups[3].Value) == current.Patch);
            }

            return false;
        }

        /// <summary>
        /// Decides whether one versionDefines entry applies: "Unity" checks the editor version, any
        /// other name checks the installed version of that package.
        /// </summary>
        public bool VersionDefineMatches(string packageName, string expression)
        {
            string? version;
            if (packageName == "Unity")
            {
                // Builds "Major.Minor.Patch", for example "2022.3.10"; an unknown editor version
                // makes every "Unity" entry match.
                version = _profile.EditorVersion is { } editorVersion
                    ? $"{editorVersion.Major}.{editorVersion.Minor}.{editorVersion.Patch}"
                    : null;
                if (version == null)
                    return true;
            }
            else
            {
                // An empty name, which ParseAssemblies passes when the entry has none, or a
                // package the project lacks, never matches.
                if (packageName.Length == 0 || !_profile.HasPackage(packageName))
                    return false;
                version = _profile.PackageVersionOf(packageName);
            }

            return SpineScanner.Analysis.IntRange.Matches(expression, version);
        }

        /// <summary>读取 ProjectSettings.asset 里 Standalone 平台的 scriptingDefineSymbols。</summary>
        private static IEnumerable<string> ReadSettingsDefines(string path)
        {
            // Only the first "scriptingDefineSymbols:" block is read. Its entries are the lines
            // indented deeper than the key, up to the first blank or shallower line.
            var text = UnityProjectProfile.BoundedRead(path, 4 * 1024 * 1024);
            if (text == null)
                return [];

            var lines = text.Split('\n');
            for (var l = 0; l < lines.Length; l++)
            {
                var line = lines[l].TrimEnd('\r');
                var trimmed = line.TrimStart();
                if (!trimmed.StartsWith("scriptingDefineSymbols:", StringComparison.Ordinal))
                    continue;
                // The key's own indent is the threshold; an entry such as "    1: FOO;BAR" under a
                // two-space key qualifies and gives FOO and BAR.
                var indent = line.Length - trimmed.Length;
                for (var p = l + 1; p < lines.Length; p++)
                {
                    var entry = lines[p].TrimEnd('\r');
                    var entryTrimmed = entry.TrimStart();
                    if (entryTrimmed.Length == 0 || entry.Length - entryTrimmed.Length <= indent)
                        break;
                    int colon = entryTrimmed.IndexOf(':');
                    // Takes the first entry keyed "Standalone" or "1"; if neither appears in the
                    // block, no symbols come from this file.
                    if (colon > 0 && entryTrimmed.Substring(0, colon).Trim() is "Standalone" or "1")
                        return SplitDefines(entryTrimmed.Substring(colon + 1, entryTrimmed.Length - (colon + 1)));
                }

                return [];
            }

            return [];
        }

        /// <summary>csc.rsp 缺失是常态，不是错误。</summary>
        private static IEnumerable<string> ReadRspDefines(string path)
        {
            // Matches "-define:" or "/d:" (and "-d:", "/define:") at the start of the text or
            // after whitespace, so "-define:A;B" gives A and B.
            var text = UnityProjectProfile.BoundedRead(path, 256 * 1024);
            if (text == null)
                return [];
            return Regex.Matches(text, @"(?:^|\s)[-/](?:define|d):(\S+)")
                .SelectMany(_ => SplitDefines(_.Groups[1].Value)).ToList();
        }

        /// <summary>定义符号用的分隔集。</summary>
        private static List<string> SplitDefines(string value)
        {
            // Splits on semicolons, commas and whitespace; "A; B,,C ''" gives A, B and C, since
            // empty pieces and quoted empty strings are dropped.
            return value.Split([';', ',', ' ', '\t'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(_ => _.Length > 0 && _ != "''" && _ != "\"\"")
                .ToList();
        }

        /// <summary>Windows 64 位编辑器环境下固定存在的符号。</summary>
        private static readonly string[] Fixed =
        [
            "UNITY_EDITOR", "UNITY_EDITOR_WIN", "UNITY_EDITOR_64",
            "UNITY_STANDALONE", "UNITY_STANDALONE_WIN", "UNITY_64",
            "ENABLE_MONO", "DEBUG", "TRACE", "UNITY_ASSERTIONS",
            "CSHARP_7_OR_LATER", "CSHARP_7_3_OR_NEWER", "UNITY_5_3_OR_NEWER"
        ];

        private readonly UnityProjectProfile _profile;
        /// <summary>
        /// Ordinal comparer: symbol names are case-sensitive.
        /// </summary>
        private readonly HashSet<string> _global = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns broken scripts sorted by asset folder; reports progress every 50 scripts and once
    /// more at the end, and checks the token inside both loops.
    /// </summary>
    public static List<BrokenScript> Find(string projectRoot, UnityProjectProfile profile, Inputs inputs,
        IProgress<PinkScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // An empty package list gives no results instead of treating both pipelines as missing.
        if (profile.Packages.Count == 0 || inputs.Scripts.Count == 0)
            return new();

        // Only pipelines whose package is absent are looked for.
        var packages = Packages.Where(_ => !profile.HasPackage(_.Package)).ToList();
        if (packages.Count == 0)
            return new(); // 两种管线包都在项目里，没有缺失的管线
        // The define table must exist before ParseAssemblies, which evaluates versionDefines and
        // defineConstraints through it.
        var defines = new UnityDefineTable(projectRoot, profile);
        var assemblies = ParseAssemblies(inputs, defines, cancellationToken);
        // Scripts in compiling or unassigned assemblies; only these are searched again in the
        // later rounds.
        var permitted = new List<(string Path, string RelativePath, UnityAssemblyModel? Model)>();
        // Each listed script keeps its evaluated code so DeclaredTypesOf can read its types later.
        var broken = new List<(BrokenScript Script, string Code)>();
        // Namespaces declared by scanned scripts, used to settle scripts whose only evidence is a
        // using.
        var ownArtifacts = new HashSet<string>(StringComparer.Ordinal);
        // Scripts that only import a pipeline namespace; decided after the loop, once every
        // declared namespace is known.
        var depCandidates =
            new List<(string RelativePath, string Code, UnityAssemblyModel? Model, PipelinePackage Package, string Namespace)>();
        int total = inputs.Scripts.Count;

        for (var i = 0; i < total; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (path, relative) = inputs.Scripts[i];
            if (i % 50 == 0)
                progress?.Report(new PinkScanProgress("正在看脚本", i, total, relative));

            var model = assemblies.At(relative);
            // A script in an assembly whose constraints or platforms fail is dropped here and is
            // never listed, not even in later rounds.
            if (model is { Compiles: false })
                continue;
            permitted.Add((path, relative, model));
            var raw = UnityProjectProfile.BoundedRead(path, MaxScriptBytes);
            // A cheap substring test before any evaluation: a script that never mentions a missing
            // pipeline namespace, or that could not be read, is skipped but stays in permitted.
            if (raw == null || !packages.Any(_ => _.Namespaces.Any(ns => raw.Contains(ns, StringComparison.Ordinal))))
                continue;

            // The regexes below see the code as evaluated with the symbols of this script's
            // assembly, not the raw text.
            var code = SpineScanner.Analysis.PreprocessorBranches.Prepare(raw, defines.SymbolsFor(model));
            foreach (Match m in NamespaceDeclRegex.Matches(code))
                ownArtifacts.Add(m.Groups[1].Value);

            // break after the first package with evidence, so each script is listed at most once
            // here.
            foreach (var pkg in packages)
            {
                var evidence = EvidenceFor(code, pkg);
                if (evidence.HasValue)
                {
                    if (evidence.Value.Resolves)
                        depCandidates.Add((relative, code, model, pkg, evidence.Value.Namespace));
                    else
                        broken.Add((new BrokenScript(relative, PipelineSupplements.AssetFolderOf(relative), pkg.Pipeline,
                            evidence.Value.Namespace, null, null), code));
                    break;
                }
            }
        }

        // A using-only script is broken when no scanned script declares that namespace or a
        // sub-namespace of it, or when it names a known pipeline type anyway; declaring
        // UnityEngine.Rendering.Universal.Extras elsewhere clears a plain "using
        // UnityEngine.Rendering.Universal;".
        foreach (var (relative, code, _, pkg, evidenceNamespace) in depCandidates)
        {
            if (!ownArtifacts.Any(_ => _ == evidenceNamespace
                                       || _.StartsWith(evidenceNamespace + ".", StringComparison.Ordinal))
                || pkg.KnownTypes.IsMatch(code))
                broken.Add((new BrokenScript(relative, PipelineSupplements.AssetFolderOf(relative), pkg.Pipeline, evidenceNamespace, null, null), code));
        }

        if (broken.Count == 0)
            return new();

        var result = broken.Select(_ => _.Script).ToList();
        // Holds the relative paths of scripts already listed, ignoring case, so a script is added
        // at most once.
        var enumeratedAssetFolders = new HashSet<string>(result.Select(_ => _.Path), StringComparer.OrdinalIgnoreCase);
        var enumeratedTypes = broken.SelectMany(_ => DeclaredTypesOf(_.Script, _.Code)).ToList();
        // Each round searches only for types declared by the scripts the previous round added, and
        // stops early when a round adds none: if A is broken and declares Foo, B using Foo joins
        // in round one, and C using a type of B joins in round two.
        for (var k = 0; k < 8 && enumeratedTypes.Count > 0; k++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var additions = new List<(BrokenScript Script, string Code)>();
            foreach (var (path, relative, model) in permitted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (enumeratedAssetFolders.Contains(relative))
                    continue;
                var raw = UnityProjectProfile.BoundedRead(path, MaxScriptBytes);
                // Substring prefilter on the type names before the costlier evaluation and regex
                // checks.
                if (raw == null || !enumeratedTypes.Any(_ => raw.Contains(_.Name, StringComparison.Ordinal)))
                    continue;
                var code = SpineScanner.Analysis.PreprocessorBranches.Prepare(raw, defines.SymbolsFor(model));
                var folder = PipelineSupplements.AssetFolderOf(relative);
                // The first matching type decides what the script is recorded as depending on.
                var dependency = enumeratedTypes.FirstOrDefault(_ => ReferencesType(code, relative, folder, _));
                if (dependency is not null)
                {
                    // Marked at once, so a later round cannot add it again.
                    enumeratedAssetFolders.Add(relative);
                    // Recorded with no namespace evidence, and with the owner script's path and
                    // the type name.
                    additions.Add((new BrokenScript(
                        relative, folder, dependency.Owner.Pipeline, null, dependency.Owner.Path, dependency.Name), code));
                }
            }

            result.AddRange(additions.Select(_ => _.Script));
            enumeratedTypes = additions.SelectMany(_ => DeclaredTypesOf(_.Script, _.Code)).ToList();
        }

        progress?.Report(new PinkScanProgress("正在看脚本", total, total, null));
        // Within a folder, directly broken scripts (DependsOn null) come before the scripts that
        // use their types, then by path.
        return result.OrderBy(_ => _.AssetFolder, StringComparer.OrdinalIgnoreCase).ThenBy(_ => _.DependsOn != null ? 1 : 0).ThenBy(_ => _.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// 返回 null 表示脚本与该管线无关；Resolves 为 false 表示脚本必然引用了缺失的管线，
    /// 为 true 表示只在 using 里出现，还要看工程自己是否声明了同名命名空间。
    /// </summary>
    private static (bool Resolves, string Namespace)? EvidenceFor(string code, PipelinePackage pkg)
    {
        // Remembers the first using that imports a pipeline namespace or a sub-namespace; it
        // counts only if no stronger evidence turns up.
        string? firstTargetNamespace = null;
        foreach (Match m in UsingRegex.Matches(code))
        {
            string? targetNamespace =
                pkg.Namespaces.FirstOrDefault(_ => m.Groups[1].Value == _
                                                   || m.Groups[1].Value.StartsWith(_ + ".", StringComparison.Ordinal));
            if (targetNamespace != null && firstTargetNamespace == null)
                firstTargetNamespace = targetNamespace;
        }

        // 只认独立出现、又不在 namespace / using 声明里的完整命名空间
        foreach (var ns in pkg.Namespaces)
        {
            var i = 0;
            // A qualified use such as
            // "UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset" is definite
            // evidence. A hit preceded by a word character or a dot, as inside the Experimental
            // namespace, is skipped, as is one followed by a word character. So is one whose line
            // starts with a namespace or using keyword.
            while ((i = code.IndexOf(ns, i, StringComparison.Ordinal)) >= 0)
            {
                var end = i + ns.Length;
                var before = i > 0 ? code[i - 1] : ' ';
                var after = end < code.Length ? code[end] : ' ';
                var at = i;
                // Advancing past this hit before the checks keeps the search moving after each
                // continue.
                i = end;
                if (char.IsLetterOrDigit(before) || before == '_' || before == '.'
                    || char.IsLetterOrDigit(after) || after == '_'
                    || Regex.IsMatch(
                        LinePrefix(code, at),
                        @"(?<![\w.])(?:namespace|using)\s+(?:static\s+)?(?:[A-Za-z_]\w*\s*=\s*)?$"))
                    continue;
                return (false, ns);
            }
        }

        // Declaring a namespace inside a pipeline namespace counts only when the code also names a
        // known pipeline type.
        foreach (Match d in NamespaceDeclRegex.Matches(code))
        {
            var declared = d.Groups[1].Value;
            var ns = pkg.Namespaces.FirstOrDefault(_ => declared == _ || declared.StartsWith(_ + ".", StringComparison.Ordinal));
            if (ns != null && pkg.KnownTypes.IsMatch(code))
                return (false, ns);
        }

        // Only a using remains: (true, namespace) for Find to settle later; with no evidence at
        // all, null.
        return firstTargetNamespace != null ? (true, firstTargetNamespace) : null;
    }

    private static string LinePrefix(string code, int index)
    {
        // Returns the text from the line start up to index; when index is 0 or follows a newline,
        // the result is empty.
        int start = code.LastIndexOf('\n', Math.Max(0, index - 1)) + 1;
        return code.Substring(start, index - start);
    }

    /// <summary>脚本里声明的类型（名字至少三个字符），挂在第一个命名空间声明下。</summary>
    private static IEnumerable<DeclaredType> DeclaredTypesOf(BrokenScript script, string code)
    {
        // Every type is placed under the first namespace declaration; a script with none gives a
        // null namespace.
        string? ns = NamespaceDeclRegex.Match(code) is { Success: true } i
            ? i.Groups[1].Value
            : null;
        return TypeDeclRegex.Matches(code).Select(_ => _.Groups[1].Value)
            .Where(_ => _.Length >= 3).Distinct(StringComparer.Ordinal)
            .Select(_ => new DeclaredType(_, ns, script));
    }

    /// <summary>脚本是否用到了另一个坏脚本声明的类型。</summary>
    private static bool ReferencesType(string code, string path, string folder, DeclaredType dependentType)
    {
        // A script that declares a type with the same name never counts as using it.
        var name = Regex.Escape(dependentType.Name);
        // 自己声明了同名类型就不算引用
        if (Regex.IsMatch(code,
                @"(?<![\w.])(?:class|struct|interface|enum|record)\s+" + name + @"\b"))
            return false;
        // Without a namespace, only a script in the same asset folder (ignoring case) that names
        // the type counts.
        if (dependentType.Namespace == null)
            return folder.Equals(dependentType.Owner.AssetFolder, StringComparison.OrdinalIgnoreCase)
                   && Regex.IsMatch(code, @"(?<![\w.])" + name + @"\b");
        var fqn = dependentType.Namespace;
        // A qualified Namespace.Name reference counts wherever the script is.
        if (Regex.IsMatch(code, @"(?<![\w.])" + Regex.Escape(fqn) + @"\." + name + @"\b"))
            return true;

        // Otherwise the script must declare that namespace or a sub-namespace, or import exactly
        // that namespace, and name the type.
        return (NamespaceDeclRegex.Matches(code).Any(m => m.Groups[1].Value == fqn
                                                          || m.Groups[1].Value.StartsWith(fqn + ".", StringComparison.Ordinal))
                || UsingRegex.Matches(code).Any(m => m.Groups[1].Value == fqn))
               && Regex.IsMatch(code, @"(?<![\w.])" + name + @"\b");
    }

    /// <summary>先备份，再把脚本和它们的 .meta 放进回收站。</summary>
    public static ScriptRemovalResult Remove(GameProject project, IReadOnlyList<string> scripts,
        IRecycleBin recycleBin, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = project.Path;
        // 只处理磁盘上确实存在的脚本
        var pairs = scripts.Where(_ => File.Exists(FullPath(root, _)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Every existing script and .meta is backed up before anything is recycled.
        List<string> toBackup = pairs.SelectMany(_ => (IEnumerable<string>) [_, _ + ".meta"])
            .Where(_ => File.Exists(FullPath(root, _)))
            .ToList();
        var record = ImportBackupStore.Create(new ImportBackupRecord
        {
            Kind = "script-removal",
            Engine = "unity",
            ProjectId = project.Id,
            ProjectName = project.Name,
            ProjectPath = root,
            PackageTitle = BackupTitle
        }, toBackup, cancellationToken);

        var failed = new List<string>();
        int done = 0;
        foreach (string script in pairs)
        {
            // 脚本和 .meta 一起放进回收站
            var allRemoved = true;
            // The script goes first, then its .meta. If either fails, the script is reported as
            // failed, though the other file may already be in the recycle bin.
            foreach (string item in new[] { script, script + ".meta" })
            {
                var full = FullPath(root, item);
                if (!File.Exists(full))
                    continue;
                var result = recycleBin.Recycle(full);
                if (result.Status != RecycleStatus.Recycled)
                {
                    allRemoved = false;
                    failed.Add($"{item}：{result.Error ?? "没能放进回收站"}");
                }
            }

            if (!allRemoved)
                continue;
            // done counts only scripts whose every existing file was recycled; progress reports
            // this running count.
            done++;
            progress?.Report(done);
        }

        if (done == 0) // 全部失败或已无东西可拿，不留空备份
            ImportBackupStore.Discard(record);
        // The last value is how many requested paths were missing or duplicates.
        return new(record, done, failed, scripts.Count - pairs.Count);
    }

    /// <summary>
    /// Files ending in .meta are left out, so each script counts once whether or not its .meta was
    /// backed up.
    /// </summary>
    public static int ScriptCount(ImportBackupRecord record) =>
        record.BackedUpFiles.Count(_ => !_.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Converts '/' to the platform separator before joining.
    /// </summary>
    internal static string FullPath(string root, string relativePath) =>
        Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));

    private static UnityAssemblyLookup ParseAssemblies(Inputs inputs, UnityDefineTable defines,
        CancellationToken cancellationToken)
    {
        // Folder and GUID keys ignore case, assembly names do not; the 512-byte buffer is reused
        // for every .meta GUID read.
        var byFolder = new Dictionary<string, UnityAssemblyModel>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, UnityAssemblyModel>(StringComparer.Ordinal);
        var byGuid = new Dictionary<string, UnityAssemblyModel>(StringComparer.OrdinalIgnoreCase);
        var buffer = new byte[512];
        // All .asmdef files are read before any .asmref, so references can resolve by name or
        // GUID.
        foreach (var (path, relative) in inputs.AssemblyDefinitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var json = ReadJson(path);
            var model = new UnityAssemblyModel
            {
                Name = GetString(json, "name") ?? Path.GetFileNameWithoutExtension(path)
            };
            if (json is { } root)
            {
                // Version defines are collected first, because the constraint check below sees
                // them through SymbolsFor(model).
                foreach (var entry in GetArray(root, "versionDefines"))
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                        continue;
                    var define = GetString(entry, "define");
                    if (string.IsNullOrEmpty(define))
                        continue;
                    if (defines.VersionDefineMatches(GetString(entry, "name") ?? "", GetString(entry, "expression") ?? ""))
                        model.VersionDefines.Add(define.Trim());
                }

                var symbols = defines.SymbolsFor(model);
                var constraints = GetArray(root, "defineConstraints")
                    .Where(_ => _.ValueKind == JsonValueKind.String)
                    .Select(_ => _.GetString() ?? "");
                // Every non-blank constraint must evaluate true and the platform check must pass;
                // an empty constraint list passes.
                model.Compiles = constraints.All(_ => string.IsNullOrWhiteSpace(_) || SpineScanner.Analysis.Expr.Evaluate(_, symbols))
                                 && CompilesForPlatform(root);
            }

            // TryAdd keeps the first assembly seen per folder, name and GUID; later duplicates are
            // ignored.
            byFolder.TryAdd(ParentDirectory(relative), model);
            byName.TryAdd(model.Name, model);
            var guid = UnityAssetIndex.Guid(path + ".meta", buffer);
            if (guid != null)
                byGuid.TryAdd(guid, model);
        }

        foreach (var (path, relative) in inputs.AssemblyReferences)
        {
            var reference = GetString(ReadJson(path), "reference");
            if (reference == null)
                continue;
            // "GUID:abc" looks up "abc" by GUID; anything else is looked up by name; an unresolved
            // reference adds nothing.
            var target = reference.StartsWith("GUID:", StringComparison.OrdinalIgnoreCase)
                ? byGuid.GetValueOrDefault(reference.Substring(5).Trim())
                : byName.GetValueOrDefault(reference);
            if (target != null)
                byFolder.TryAdd(ParentDirectory(relative), target);
        }

        return new UnityAssemblyLookup(byFolder);
    }

    private static bool CompilesForPlatform(JsonElement root)
    {
        // Non-string entries become "" but still count, so an includePlatforms list holding only a
        // number fails the check.
        var include = GetArray(root, "includePlatforms")
            .Select(_ => _.ValueKind == JsonValueKind.String ? _.GetString() ?? "" : "")
            .ToList();
        // With an include list, the assembly compiles only if it names the editor or a Windows
        // standalone target; otherwise only excluding the editor stops it.
        if (include.Count > 0)
            return include.Any(_ => _ is "Editor" or "WindowsStandalone64" or "WindowsStandalone32");
        return !GetArray(root, "excludePlatforms")
            .Any(_ => _.ValueKind == JsonValueKind.String && _.GetString() == "Editor");
    }

    private static JsonElement? ReadJson(string path)
    {
        // Reads at most 1 MB; comments and trailing commas are accepted.
        var text = UnityProjectProfile.BoundedRead(path, 1024 * 1024);
        if (text == null)
            return null;
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            // Clone keeps the element usable after the using statement disposes the document; a
            // root that is not an object gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? GetString(JsonElement? element, string name)
    {
        // Null unless the element is an object holding a string property of that name.
        if (element is { ValueKind: JsonValueKind.Object } value
            && value.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String)
            return property.GetString();
        return null;
    }

    private static IEnumerable<JsonElement> GetArray(JsonElement element, string name)
    {
        // A missing property or one that is not an array gives an empty sequence.
        if (!element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.Array)
            return [];
        return property.EnumerateArray();
    }

    private static string ParentDirectory(string path)
    {
        int slash = path.LastIndexOf('/');
        // "Assets/A/X.asmdef" gives "Assets/A"; a path without '/' gives "".
        return slash >= 0 ? path.Substring(0, slash) : "";
    }
}
