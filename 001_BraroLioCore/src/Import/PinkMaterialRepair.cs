/*
 * Fixes materials that render pink in a Unity project, in two stages. Plan only reads files. For
 * each material in the scan report it picks a look (lit or unlit, plus a transparency mode) and
 * rewrites the .mat text onto the target pipeline's standard shader. Shader Graphs that can gain a
 * target are collected instead, and a Shader Graph dependency is added to the manifest when a
 * built-in project needs one. It also lists scenes with missing materials. Apply backs up the
 * edited files and those scenes, stops if any of them changed after planning, then writes the
 * edits and points missing slots in scenes at a grey placeholder material that it creates only
 * when needed.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Import.Unity;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;

namespace BraroLio.Core.Import;

/// <summary>
/// 粉色材质的一键修复：按扫描报告算出要改的 .mat、Shader Graph、包列表和场景，先备份再写。
/// </summary>
public static class PinkMaterialRepair
{
    /// <summary>占位材质所在的文件夹（项目内）。</summary>
    public const string FolderPath = "Assets/BraroLio";

    /// <summary>占位材质的文件名。</summary>
    private const string PlaceholderName = "Placeholder.mat";

    /// <summary>新建占位材质时用的 GUID。</summary>
    private const string PlaceholderGuid = "b7a01e0c1ab2434d9c4f7d3a52e0f6a1";

    /// <summary>
    /// Size cap passed to UnityProjectProfile.BoundedRead for every text read in this class: 4 ×
    /// 1024 × 1024 = 4,194,304 bytes.
    /// </summary>
    private const int MaxTextBytes = 4 * 1024 * 1024;

    /// <summary>一个着色器：显示名和 m_Shader 的引用。</summary>
    private sealed record ShaderRef(string Name, string Reference, string[] Textures);

    /// <summary>
    /// Shared by the Standard reference and the three Unlit references below; they differ only by
    /// fileID.
    /// </summary>
    private const string BuiltInGuid = "0000000000000000f000000000000000";

    /// <summary>
    /// Textures lists the property names the target shader has slots for. Swap reports any other
    /// texture property that has a non-zero fileID as not carried over.
    /// </summary>
    private static readonly ShaderRef Standard = new("Standard", $"{{fileID: 46, guid: {BuiltInGuid}, type: 0}}",
        ["_MainTex", "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap", "_EmissionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap"]);
    private static readonly ShaderRef UnlitTexture = new("Unlit/Texture", $"{{fileID: 10752, guid: {BuiltInGuid}, type: 0}}", ["_MainTex"]);
    private static readonly ShaderRef UnlitTransparent = new("Unlit/Transparent", $"{{fileID: 10750, guid: {BuiltInGuid}, type: 0}}", ["_MainTex"]);
    private static readonly ShaderRef UnlitCutout = new("Unlit/Transparent Cutout", $"{{fileID: 10751, guid: {BuiltInGuid}, type: 0}}", ["_MainTex"]);
    /// <summary>
    /// The URP references use type 3 and a package GUID, unlike the type 0 built-in references. URP
    /// Lit lists both _BaseMap and _MainTex as slots, so a texture under either name counts as
    /// carried.
    /// </summary>
    private static readonly ShaderRef UrpLit = new("Universal Render Pipeline/Lit", "{fileID: 4800000, guid: 933532a4fcc9baf4fa0491de14d08ed7, type: 3}",
        ["_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap", "_EmissionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap"]);
    private static readonly ShaderRef UrpUnlit = new("Universal Render Pipeline/Unlit", "{fileID: 4800000, guid: 650dd9526735d5b46b79224bc6e94025, type: 3}", ["_BaseMap", "_MainTex"]);

    /// <summary>同一个意思在两条管线里的属性名：(内置, URP)。</summary>
    private static readonly (string BuiltIn, string Urp)[] Twins =
    [
        ("_MainTex", "_BaseMap"),
        ("_Color", "_BaseColor"),
        ("_Glossiness", "_Smoothness"),
    ];

    /// <summary>素材自己写的着色器里常见的主贴图、颜色、法线名字。</summary>
    private static readonly string[] BaseMapNames = ["_MainTex", "_BaseMap", "_Albedo", "_AlbedoMap", "_MainTexture", "_BaseColorMap", "_Diffuse", "_DiffuseMap"];
    /// <summary>
    /// Only the first name in each list that the material actually has gets renamed, so list order
    /// decides between several candidates.
    /// </summary>
    private static readonly string[] ColorNames = ["_Color", "_BaseColor", "_MainColor", "_Tint", "_TintColor", "_Albedo_Color"];
    private static readonly string[] NormalNames = ["_BumpMap", "_NormalMap", "_Normal", "_NormalTex"];

    /// <summary>
    /// Group 1 keeps the indentation and the "m_Shader:" key, so a replacement swaps only the {…}
    /// reference.
    /// </summary>
    private static readonly Regex ShaderLine = new(@"^(\s*m_Shader:\s*)\{[^}]*\}", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Matches any line shaped like "- _Name:", whether it is a texture, float or colour entry.
    /// Swap uses group 2 both to see which names exist and to rename them.
    /// </summary>
    private static readonly Regex PropertyEntry = new(@"^(\s*- )(\w+)(:)", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Pairs a texture property name with the fileID on the m_Texture line right under it. A fileID
    /// of 0 is an empty slot.
    /// </summary>
    private static readonly Regex TextureEntry = new(@"^\s*- (\w+):\s*\r?\n\s*m_Texture:\s*\{fileID:\s*(-?\d+)", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>算出修复方案，只读文件。</summary>
    public static MaterialFixPlan Plan(string projectRoot, PinkMaterialReport report, CancellationToken cancellationToken = default)
    {
        var target = report.ProjectPipeline;
        // Scenes are gathered before the pipeline check, so an HDRP plan or an unknown-pipeline
        // plan still carries the scenes that need the placeholder.
        var scenes = ScenesOf(projectRoot, report.MissingMaterials);
        // Only built-in and URP can be targeted. Anything else skips every material with one
        // shared reason.
        if (target is not (RenderPipelineKind.BuiltIn or RenderPipelineKind.Urp))
        {
            var why = target == RenderPipelineKind.Hdrp ? "HDRP 项目没法自动换着色器" : "读不出项目的渲染管线";
            return new MaterialFixPlan
            {
                Target = target,
                Skipped = report.Materials.Select(m => new MaterialFixSkip(m.MaterialPath, why)).ToList(),
                Scenes = scenes,
                MissingGuids = report.MissingMaterials.MissingGuids,
            };
        }

        // The profile is needed later to see whether the Shader Graph package is installed and
        // which editor version to ask about.
        var profile = UnityProjectProfile.Read(projectRoot);
        var items = new List<MaterialFixItem>();
        var skipped = new List<MaterialFixSkip>();
        // Keyed by graph path, ignoring case, so every material that shares a graph joins one
        // entry. The entry holds the graph's original text, its new text and the material paths.
        var graphs = new Dictionary<string, (string Original, string New, List<string> Materials)>(StringComparer.OrdinalIgnoreCase);
        // The GUID index walks every .meta file under Assets and Packages. It is built on the
        // first graph that needs it and reused after that.
        Dictionary<string, string>? byGuid = null;
        string? ReadByGuid(string guid)
        {
            byGuid ??= MetaIndex(projectRoot, cancellationToken);
            // Gives the text of the asset with this GUID to ShaderGraphRenderPipelineGuard; an
            // unknown GUID gives null.
            return byGuid.TryGetValue(guid, out var path) ? ReadText(path) : null;
        }

        foreach (var material in report.Materials)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A material that cannot be read is skipped with a reason, and the rest of the plan
            // goes on.
            if (ReadText(Full(projectRoot, material.MaterialPath)) is not { } text)
            {
                skipped.Add(new MaterialFixSkip(material.MaterialPath, "材质文件读不了"));
                continue;
            }

            MaterialLook look;
            var shaderPath = material.ShaderPath;
            // Only a path ending in .shadergraph, in any case, counts as a graph. A null
            // ShaderPath gives false through the == true comparison.
            var isGraph = shaderPath?.EndsWith(".shadergraph", StringComparison.OrdinalIgnoreCase) == true;
            // The cases are tried in order. A graph that cannot take the target gives its own
            // look, and the material is swapped. When AddGraph returns null the graph is now
            // queued, so the second case skips the material, because fixing the graph fixes it.
            // Otherwise the look comes from a known shader GUID, from the asset's own shader
            // source, or falls back to lit.
            if (isGraph && AddGraph(shaderPath!, material) is { } graphLook)
                look = graphLook;
            else if (isGraph && graphs.ContainsKey(shaderPath!))
                continue;
            else if (material.Reason == PinkReason.PipelineMismatch)
                look = MaterialLookGuess.FromKnownGuid(material.ShaderGuid) ?? new MaterialLook(GuessedLighting.Lit, null);
            else if (material.Reason == PinkReason.ShaderWrongPipeline && shaderPath is not null
                     && !isGraph && ReadText(Full(projectRoot, shaderPath)) is { } source)
                look = MaterialLookGuess.FromShaderSource(source);
            else
                look = (material.ShaderGuid.Length > 0 ? MaterialLookGuess.FromKnownGuid(material.ShaderGuid) : null)
                       ?? new MaterialLook(GuessedLighting.Lit, null);

            // exact is true only for PipelineMismatch, where the old shader is a known one. For
            // every other reason, Swap also tries common custom property names, and the item
            // receives the inverse flag.
            var exact = material.Reason == PinkReason.PipelineMismatch;
            // Swap returns null when the text has no m_Shader reference, and the material becomes
            // a skip.
            if (Swap(text, look, target, exact) is not { } swap)
            {
                skipped.Add(new MaterialFixSkip(material.MaterialPath, "材质的格式没看懂"));
                continue;
            }
            // The "from" label is the shader file name when there is one. Otherwise it tells a
            // material with no shader GUID apart from one whose shader file is missing.
            var from = shaderPath is not null ? Path.GetFileNameWithoutExtension(shaderPath)
                : material.ShaderGuid.Length == 0 ? "（没有着色器）" : "缺失的着色器";
            items.Add(new MaterialFixItem(material.MaterialPath, from, swap.To, swap.NotCarried, text, swap.Text, !exact));
        }

        // 内置管线项目里用 Shader Graph 要装 Shader Graph 包；URP 自带它
        ManifestFix? manifest = null;
        // The package is added only for a built-in target with queued graphs, and only when the
        // project does not already list it.
        if (graphs.Count > 0 && target == RenderPipelineKind.BuiltIn && !profile.HasPackage(PinkMaterialScanner.ShaderGraphPackage))
        {
            var manifestPath = Full(projectRoot, MaterialFixPlan.ManifestPath);
            // An empty version means the editor's bundled copy was not found. That, or a manifest
            // that cannot be read, leaves added as null.
            var version = InstalledPackageVersion(profile.EditorVersionText, PinkMaterialScanner.ShaderGraphPackage);
            var original = ReadText(manifestPath);
            var added = original is null || version.Length == 0 ? null
                : AddManifestDependency(original, PinkMaterialScanner.ShaderGraphPackage, version);
            // Without the manifest change the graphs cannot compile. Every material waiting on a
            // graph moves to the skip list, and no graph edits are planned.
            if (added is null)
            {
                skipped.AddRange(graphs.SelectMany(g => g.Value.Materials).Select(m =>
                    new MaterialFixSkip(m, "本机没找到这个 Unity 版本自带的 Shader Graph，没法写进包列表")));
                graphs.Clear();
            }
            else
            {
                manifest = new ManifestFix(PinkMaterialScanner.ShaderGraphPackage, version, original!, added);
            }
        }

        // Graph items are built from the dictionary only after the manifest step, so graphs
        // cleared there drop out.
        return new MaterialFixPlan
        {
            Target = target,
            Items = items,
            Graphs = graphs.Select(g => new GraphFixItem(g.Key, target, g.Value.Materials, g.Value.Original, g.Value.New)).ToList(),
            Skipped = skipped,
            Manifest = manifest,
            Scenes = scenes,
            MissingGuids = report.MissingMaterials.MissingGuids,
        };

        // 图能补上目标管线的 Target（或本来就有，只缺包）时记进 graphs，返回 null；
        // 补不上时返回图自己的样子，让材质按它换标准着色器。
        MaterialLook? AddGraph(string graphPath, PinkMaterial material)
        {
            // Second and later materials on the same graph join the existing entry. Null tells the
            // caller to leave the material file alone.
            if (graphs.TryGetValue(graphPath, out var known))
            {
                known.Materials.Add(material.MaterialPath);
                return null;
            }
            var graphText = ReadText(Full(projectRoot, graphPath));
            // A graph that cannot be read or parsed gives a plain lit look, so the material is
            // swapped to a standard shader instead.
            var document = graphText is null ? null : GraphDocument.Parse(graphText);
            if (document is null)
                return new MaterialLook(GuessedLighting.Lit, null);
            // For NeedsShaderGraph only the package is missing, so the graph text is kept
            // unchanged. Otherwise the target is added only when the guard finds no mismatch; a
            // mismatch gives null.
            string? newText = material.Reason == PinkReason.NeedsShaderGraph
                ? graphText
                : ShaderGraphRenderPipelineGuard.Mismatch(document, target, ReadByGuid) is null
                    ? document.AddActiveTarget(target)
                    : null;
            // Null here means the graph cannot be made to work, so its look is read from the graph
            // data and used for the material swap.
            if (newText is null)
                return MaterialLookGuess.FromData(document);
            // graphText cannot be null here, because a parsed document exists only when the text
            // was read.
            graphs[graphPath] = (graphText!, newText, [material.MaterialPath]);
            return null;
        }
    }

    /// <summary>
    /// 把材质换到目标管线的标准着色器：换 m_Shader，属性名换成目标管线的写法，透明方式一起搬。
    /// <paramref name="exact"/> 为 false 时原着色器是素材自己的，常见的主贴图、颜色、法线名字也认。
    /// </summary>
    private static (string Text, string To, IReadOnlyList<string> NotCarried)? Swap(string text, MaterialLook look, RenderPipelineKind target, bool exact)
    {
        // Without an m_Shader reference there is nothing to swap.
        if (!ShaderLine.IsMatch(text))
            return null;
        // 目标名字已经在材质里的不改名（URP 材质常常两套名字都存着）
        var present = PropertyEntry.Matches(text).Select(m => m.Groups[2].Value).ToHashSet(StringComparer.Ordinal);
        // Maps each source name to its target name. For URP that is _MainTex→_BaseMap,
        // _Color→_BaseColor and _Glossiness→_Smoothness; for built-in the same pairs run the other
        // way.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (builtIn, urp) in Twins)
            names[target == RenderPipelineKind.Urp ? builtIn : urp] = target == RenderPipelineKind.Urp ? urp : builtIn;
        // For a custom shader the first matching base map, colour and normal names are renamed
        // too. For example, a material with _Albedo and _TintColor going to URP gets
        // _Albedo→_BaseMap and _TintColor→_BaseColor.
        if (!exact)
        {
            var baseName = target == RenderPipelineKind.Urp ? "_BaseMap" : "_MainTex";
            var colorName = target == RenderPipelineKind.Urp ? "_BaseColor" : "_Color";
            if (BaseMapNames.FirstOrDefault(present.Contains) is { } map) names[map] = baseName;
            if (ColorNames.FirstOrDefault(present.Contains) is { } color) names[color] = colorName;
            if (NormalNames.FirstOrDefault(present.Contains) is { } normal) names[normal] = "_BumpMap";
        }
        // A rename whose target name already exists is dropped, so no property ends up listed
        // twice. A URP material holding both _MainTex and _BaseMap keeps _MainTex as it is.
        foreach (var taken in names.Where(n => present.Contains(n.Value)).Select(n => n.Key).ToList())
            names.Remove(taken);

        // 透明方式：先看材质自己的数值，再看着色器的样子
        var surface = SurfaceOf(text) ?? look.Surface ?? GuessedSurface.Opaque;
        // URP gets only Lit or Unlit, and the floats carry its transparency. Built-in lit always
        // gets Standard. Built-in unlit picks a shader by surface; an unlit Additive material, for
        // example, becomes Unlit/Transparent.
        var shader = (target, look.Lighting, surface) switch
        {
            (RenderPipelineKind.Urp, GuessedLighting.Lit, _) => UrpLit,
            (RenderPipelineKind.Urp, _, _) => UrpUnlit,
            (_, GuessedLighting.Lit, _) => Standard,
            (_, _, GuessedSurface.Cutout) => UnlitCutout,
            (_, _, GuessedSurface.Fade or GuessedSurface.Additive) => UnlitTransparent,
            _ => UnlitTexture,
        };

        // Only the first m_Shader reference is replaced.
        var result = ShaderLine.Replace(text, m => m.Groups[1].Value + shader.Reference, 1);
        // Renames keep the leading "- " and the trailing colon. Names missing from the map pass
        // through unchanged.
        result = PropertyEntry.Replace(result, m => names.TryGetValue(m.Groups[2].Value, out var to)
            ? m.Groups[1].Value + to + m.Groups[3].Value
            : m.Value);
        // URP writes transparency as _Surface (1 for Fade or Additive), _AlphaClip (1 for Cutout)
        // and _Blend (2 for Additive). Standard uses _Mode 0–3, and the Unlit shaders get no
        // floats. For example, Fade under URP writes _Surface 1, _AlphaClip 0 and _Blend 0.
        result = target == RenderPipelineKind.Urp
            ? SetFloat(SetFloat(SetFloat(result, "_Surface", surface is GuessedSurface.Fade or GuessedSurface.Additive ? 1 : 0),
                "_AlphaClip", surface == GuessedSurface.Cutout ? 1 : 0), "_Blend", surface == GuessedSurface.Additive ? 2 : 0)
            : shader == Standard
                ? SetFloat(result, "_Mode", surface switch { GuessedSurface.Cutout => 1, GuessedSurface.Fade => 2, GuessedSurface.Additive => 3, _ => 0 })
                : result;

        // 有贴图、目标着色器又没有这个槽的属性搬不过去
        var notCarried = TextureEntry.Matches(result)
            .Where(m => m.Groups[2].Value != "0" && !shader.Textures.Contains(m.Groups[1].Value))
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // The not-carried check ran on the renamed text. A property renamed into a slot name, such
        // as _MainTex→_BaseMap, therefore counts as carried.
        return (result, shader.Name, notCarried);
    }

    /// <summary>材质数值里写着的透明方式（内置的 _Mode、URP 的 _Surface/_AlphaClip/_Blend）；都没有为 null。</summary>
    private static GuessedSurface? SurfaceOf(string text)
    {
        // Built-in _Mode wins when URP floats are also present: 1 is Cutout, 2 Fade, 3 Additive,
        // and any other value Opaque.
        if (FloatOf(text, "_Mode") is { } mode)
            return mode switch { 1 => GuessedSurface.Cutout, 2 => GuessedSurface.Fade, 3 => GuessedSurface.Additive, _ => GuessedSurface.Opaque };
        // _Surface 1 is transparent: Additive when _Blend is 2, Fade otherwise. Any other _Surface
        // is opaque unless _AlphaClip is 1.
        if (FloatOf(text, "_Surface") is { } surfaceType)
            return surfaceType == 1
                ? FloatOf(text, "_Blend") == 2 ? GuessedSurface.Additive : GuessedSurface.Fade
                : FloatOf(text, "_AlphaClip") == 1 ? GuessedSurface.Cutout : GuessedSurface.Opaque;
        // With no transparency floats at all, null lets the caller fall back to the guessed look.
        return null;
    }

    /// <summary>
    /// Reads the first "- name: number" line as an invariant-culture double. A missing line, a
    /// non-numeric value or anything after the number gives null. The name goes into the pattern as
    /// is, so it must contain no regex metacharacters.
    /// </summary>
    private static double? FloatOf(string text, string name) =>
        Regex.Match(text, @"^\s*- " + name + @":\s*(-?[\d.]+)\s*$", RegexOptions.Multiline) is { Success: true } m
        && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>改 m_Floats 里的一项；没有这一项就加在 m_Floats: 下面。</summary>
    private static string SetFloat(string text, string name, int value)
    {
        // For an existing entry only the first match's number is replaced, keeping indentation and
        // trailing whitespace. "    - _Mode: 0" set to 2 becomes "    - _Mode: 2".
        var existing = new Regex(@"^(\s*- " + name + @":\s*)(-?[\d.]+)(\s*)$", RegexOptions.Multiline);
        if (existing.IsMatch(text))
            return existing.Replace(text, m => m.Groups[1].Value + value + m.Groups[3].Value, 1);
        // A missing entry is inserted right after a bare "m_Floats:" line, at that key's indent
        // and with its line ending. An inline form such as "m_Floats: []" does not match, so the
        // text comes back unchanged.
        var floats = Regex.Match(text, @"^(\s*)m_Floats:[ \t]*(\r?\n)", RegexOptions.Multiline);
        if (!floats.Success)
            return text;
        var at = floats.Index + floats.Length;
        return text[..at] + floats.Groups[1].Value + "- " + name + ": " + value + floats.Groups[2].Value + text[at..];
    }

    /// <summary>场景和预制体里要补占位材质的文件。</summary>
    private static IReadOnlyList<SceneFixItem> ScenesOf(string projectRoot, MissingMaterialReport report)
    {
        // Only files that still exist are kept. Their size and UTC write time are stored so Apply
        // can tell whether they changed after planning, and missing and empty slot counts are
        // summed into one number.
        var scenes = new List<SceneFixItem>();
        foreach (var file in report.Files)
        {
            var info = new FileInfo(Full(projectRoot, file.Path));
            if (info.Exists)
                scenes.Add(new SceneFixItem(file.Path, file.ObjectCount, file.Missing + file.Empty, info.Length, info.LastWriteTimeUtc));
        }
        return scenes;
    }

    /// <summary>
    /// 照方案改项目：先把要改的文件备份，确认扫描以后没被改过，再一个个写。写不了的记进 Failures，其余照写。
    /// </summary>
    public static MaterialFixResult Apply(GameProject project, MaterialFixPlan plan, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = project.Path;
        var placeholder = FolderPath + "/" + PlaceholderName;
        var edits = plan.Edits.ToList();
        // The files backed up are each edit's representative file plus every planned scene. The
        // placeholder is new, so it is recorded later as a fresh path instead.
        var files = edits.Select(e => e.RepresentativeFile).Concat(plan.Scenes.Select(s => s.Path)).ToList();
        // Decided before anything is written: the placeholder is made only when scenes need it and
        // the file is not already there.
        var createPlaceholder = plan.Scenes.Count > 0 && !File.Exists(Full(root, placeholder));
        // The backup is taken before the change check, so a stale plan still produces a backup,
        // which is discarded right after.
        var record = ImportBackupStore.Create(new ImportBackupRecord
        {
            Kind = ImportBackupKinds.MaterialRepair,
            Engine = "unity",
            ProjectId = project.Id,
            ProjectName = project.Name,
            ProjectPath = root,
            PackageTitle = PipelineScripts.BackupTitle,
        }, files, cancellationToken);

        // 扫描以后改过的文件一个都不写
        var changed = edits.Where(e => ReadText(Full(root, e.RepresentativeFile)) != e.OriginalText).Select(e => e.RepresentativeFile)
            .Concat(plan.Scenes.Where(s => new FileInfo(Full(root, s.Path)) is var info
                                           && (!info.Exists || info.Length != s.Length || info.LastWriteTimeUtc != s.LastWriteUtc))
                .Select(s => s.Path))
            .ToList();
        // Edits are compared by full text against what Plan read. Scenes are compared only by
        // existence, length and last write time. Any difference returns the changed paths and zero
        // writes.
        if (changed.Count > 0)
        {
            ImportBackupStore.Discard(record);
            return new MaterialFixResult(record, 0, [], changed);
        }

        var failures = new List<string>();
        var written = 0;
        // Each edit is written on its own; a failed write is recorded and the loop goes on.
        // Progress reports the running count of successful writes.
        foreach (var (path, _, newText) in edits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryWrite(Full(root, path), newText, failures, path))
                continue;
            written++;
            progress?.Report(written);
        }

        int objects = 0, scenesWritten = 0;
        if (plan.Scenes.Count > 0)
        {
            // The fixed GUID is used when the placeholder is created here. An existing
            // placeholder's GUID is read from its .meta. If creation fails, guid becomes null and
            // every scene is reported as failed.
            string? guid = PlaceholderGuid;
            if (createPlaceholder)
            {
                // Taken before writing, because TryWrite creates the folders and none would be
                // missing afterwards. The result goes into CreatedFolders.
                var createdFolder = PipelineSwitch.FirstMissingFolder(root, FolderPath);
                // Both the material and its .meta must be written. The .meta carries the same GUID
                // and main object ID 2100000 that the scene references use.
                if (TryWrite(Full(root, placeholder), PlaceholderText(plan.Target), failures, placeholder)
                    && TryWrite(Full(root, placeholder + ".meta"), $"fileFormatVersion: 2\nguid: {PlaceholderGuid}\nNativeFormatImporter:\n  externalObjects: {{}}\n  mainObjectFileID: 2100000\n  userData: \n  assetBundleName: \n  assetBundleVariant: \n", failures, placeholder + ".meta"))
                {
                    // The record is saved again only after both files exist, listing the
                    // placeholder as new and fresh.
                    record.NewPaths = [placeholder];
                    record.FreshPaths = [placeholder];
                    record.CreatedFolders = createdFolder is null ? [] : [createdFolder];
                    ImportBackupStore.Save(record);
                }
                else
                {
                    guid = null;
                }
            }
            else
            {
                // Reads the GUID from the existing .meta, passing a 512-byte buffer. A null result
                // also fails every scene.
                guid = UnityAssetIndex.Guid(Full(root, placeholder + ".meta"), new byte[512]);
            }

            foreach (var scene in plan.Scenes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (guid is null)
                {
                    failures.Add($"{scene.Path}：占位材质没建成");
                    continue;
                }
                try
                {
                    // Replaces references to the plan's missing material GUIDs with the
                    // placeholder; a null result means the file's format was not understood. I/O
                    // and permission errors for one scene are recorded, and the loop moves on to
                    // the next.
                    if (MissingMaterialScanner.RewriteRenderer(Full(root, scene.Path), plan.MissingGuids,
                            $"{{fileID: 2100000, guid: {guid}, type: 2}}", cancellationToken) is { } done)
                    {
                        objects += done.Materials;
                        scenesWritten++;
                        // Progress keeps counting past the material writes, so its total is the
                        // written edits plus the scenes.
                        progress?.Report(written + scenesWritten);
                    }
                    else
                    {
                        failures.Add($"{scene.Path}：文件格式没看懂");
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failures.Add($"{scene.Path}：{ex.Message}");
                }
            }
        }

        // The empty list is the changed-files list, which is always empty on this path.
        return new MaterialFixResult(record, written, failures, [], objects, scenesWritten);
    }

    /// <summary>浅灰色的占位材质。</summary>
    private static string PlaceholderText(RenderPipelineKind target)
    {
        // Light grey (0.75) base colour on URP Lit or Standard. The anchor &2100000 in the text
        // matches mainObjectFileID in the .meta and the fileID that scenes reference.
        var shader = target == RenderPipelineKind.Urp ? UrpLit : Standard;
        var color = target == RenderPipelineKind.Urp ? "_BaseColor" : "_Color";
        return "%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n--- !u!21 &2100000\nMaterial:\n  serializedVersion: 6\n  m_ObjectHideFlags: 0\n"
               + "  m_Name: Placeholder\n  m_Shader: " + shader.Reference + "\n  m_ShaderKeywords: \n  m_CustomRenderQueue: -1\n"
               + "  m_SavedProperties:\n    serializedVersion: 3\n    m_TexEnvs: []\n    m_Floats: []\n    m_Colors:\n"
               + "    - " + color + ": {r: 0.75, g: 0.75, b: 0.75, a: 1}\n";
    }

    /// <summary>这个项目还没还原的修粉备份（含移走脚本的），最新的在前。</summary>
    public static IReadOnlyList<ImportBackupRecord> LatestOpenRecords(string projectRoot) =>
        ImportBackupStore.List(projectRoot)
            .Where(r => !r.IsRestored && ImportBackupKinds.IsPinkRepair(r))
            .Take(3)
            .ToList();

    /// <summary>
    /// 在 manifest.json 的 dependencies 开头加一行 <c>"包名": "版本"</c>，其余文本原样保留。
    /// 已经有这个包时原样返回；找不到 dependencies 或改完不是合法 JSON 时返回 null。
    /// </summary>
    public static string? AddManifestDependency(string manifestText, string package, string version)
    {
        // The first parse allows trailing commas and comments. A missing or non-object
        // dependencies gives null, and an existing entry returns the text unchanged.
        try
        {
            using var document = JsonDocument.Parse(manifestText, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (!document.RootElement.TryGetProperty("dependencies", out var dependencies) || dependencies.ValueKind != JsonValueKind.Object)
                return null;
            if (dependencies.TryGetProperty(package, out _))
                return manifestText;
        }
        catch (JsonException)
        {
            return null;
        }

        // The edit works on the raw text rather than reserializing, so formatting and comments
        // elsewhere stay. This finds the first "dependencies": { in the text.
        var key = Regex.Match(manifestText, "\"dependencies\"\\s*:\\s*\\{");
        if (!key.Success)
            return null;
        var open = key.Index + key.Length;
        // The line ending follows the file: CRLF if it appears anywhere, LF otherwise.
        var newline = manifestText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Succeeds when the object's first non-whitespace character is a quote. The match then
        // holds that whitespace plus the quote.
        var firstEntry = Regex.Match(manifestText[open..], "^\\s*\"");
        // The spaces or tabs before "dependencies" on its line, used only when the object is
        // empty.
        var keyIndent = Regex.Match(manifestText[..key.Index], "[ \\t]*$").Value;
        var entry = $"\"{package}\": \"{version}\"";
        string text;
        if (firstEntry.Success)
        {
            // 沿用第一项的缩进，加在它前面
            var lead = firstEntry.Value[..^1];
            var indent = Regex.Match(lead, "[ \\t]*$").Value;
            // Example: for "{\n    \"a\"", lead is "\n    " and indent is "    ", giving "{\n
            // \"pkg\": \"v\",\n    \"a\"". If the first entry is on the same line as the brace,
            // one space separates the new entry from it.
            text = manifestText[..open] + newline + indent + entry + "," + (lead.Contains('\n') ? lead : " ") + manifestText[(open + firstEntry.Length - 1)..];
        }
        else
        {
            // Empty object: the entry goes on its own line, two spaces deeper than the key, and
            // the closing brace moves to a new line at the key's indent.
            var close = manifestText.IndexOf('}', open);
            if (close < 0)
                return null;
            text = manifestText[..open] + newline + keyIndent + "  " + entry + newline + keyIndent + manifestText[close..];
        }

        // The edited text must parse again before it is returned; otherwise the result is null.
        try
        {
            using var _ = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return text;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 本机装着的这个版本的 Unity 自带的包版本（编辑器的 BuiltInPackages 或随附的 .tgz）；没找到为空串。
    /// </summary>
    public static string InstalledPackageVersion(string editorVersion, string packageName)
    {
        // Only a version that starts with a digit is looked up. An empty version or a blank
        // package name gives an empty string.
        var version = editorVersion.Trim();
        if (version.Length == 0 || !char.IsDigit(version[0]) || string.IsNullOrWhiteSpace(packageName))
            return "";
        // 先找 Unity Hub 登记的那份编辑器，再找默认安装目录
        var options = EditorLocatorOptions.Default();
        // One candidate PackageManager folder per configured editor root, laid out as
        // root/version/Editor/Data/Resources/PackageManager.
        var managers = options.UnityEditorRoots.Select(root => Path.Combine(root, version, "Editor", "Data", "Resources", "PackageManager"));
        // A registered install of this version goes first, using the folder next to its
        // executable.
        if (InstalledEditors.Scan(options).FindUnity(version) is { } installed)
            managers = managers.Prepend(Path.Combine(Path.GetDirectoryName(installed.ExecutablePath)!, "Data", "Resources", "PackageManager"));
        // Each folder is tried in order: first the version field of
        // BuiltInPackages/<name>/package.json, then the <name>-*.tgz files under Editor, sorted as
        // case-insensitive ordinal text.
        foreach (var manager in managers)
        {
            var builtIn = Path.Combine(manager, "BuiltInPackages", packageName, "package.json");
            if (ReadText(builtIn) is { } json)
            {
                try
                {
                    // A package.json that does not parse, or has no non-empty version, falls
                    // through to the .tgz search in the same folder.
                    using var document = JsonDocument.Parse(json);
                    if (document.RootElement.TryGetProperty("version", out var found) && found.GetString() is { Length: > 0 } text)
                        return text;
                }
                catch (JsonException)
                {
                }
            }
            var editor = Path.Combine(manager, "Editor");
            if (!Directory.Exists(editor))
                continue;
            var prefix = packageName + "-";
            // The version is the file name after "<name>-"; for <name>-12.1.0.tgz it is "12.1.0".
            var bundled = Directory.EnumerateFiles(editor, prefix + "*.tgz")
                .Select(f => Path.GetFileNameWithoutExtension(f)[prefix.Length..])
                .OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (bundled is not null)
                return bundled;
        }
        return "";
    }

    /// <summary>项目 Assets 和 Packages 下每个 .meta 的 GUID → 资源的完整路径。</summary>
    private static Dictionary<string, string> MetaIndex(string projectRoot, CancellationToken cancellationToken)
    {
        // Keys ignore case. The first .meta seen for a GUID wins, and later duplicates are
        // ignored.
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var buffer = new byte[512];
        foreach (var folder in new[] { "Assets", "Packages" })
        {
            var directory = Path.Combine(projectRoot, folder);
            if (!Directory.Exists(directory))
                continue;
            // Recursive, skipping folders that cannot be opened. One buffer is reused for every
            // GUID read.
            foreach (var meta in Directory.EnumerateFiles(directory, "*.meta", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // meta[..^5] drops the ".meta" suffix, leaving the asset's own full path.
                if (UnityAssetIndex.Guid(meta, buffer) is { } guid)
                    index.TryAdd(guid, meta[..^5]);
            }
        }
        return index;
    }

    /// <summary>
    /// Creates missing parent folders and writes UTF-8 without a BOM. On I/O or permission errors
    /// it adds "shown：message" to failures and returns false; other exception types propagate.
    /// </summary>
    internal static bool TryWrite(string path, string text, List<string> failures, string shown)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add($"{shown}：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Bounded read shared by this class, capped at MaxTextBytes. Callers treat null as unreadable.
    /// </summary>
    internal static string? ReadText(string path) => UnityProjectProfile.BoundedRead(path, MaxTextBytes);

    internal static string Full(string root, string relative) => PipelineScripts.FullPath(root, relative);
}
