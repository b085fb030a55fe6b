/*
 * Reads a .unitypackage in one pass over its gzip-compressed tar stream, without unpacking it to
 * disk. Entries are gathered by GUID folder into Group objects. Each asset's content is hashed
 * and, when it looks like text, kept until its pathname is also known. At that point Group.Finish
 * hands path and text to Collected for material, shader, script, assembly-definition and settings
 * analysis. After the pass, Compare sets each entry's status against the UnityAssetIndex and the
 * disk, the two manifests' dependency lists are merged, and everything is packed into a
 * UnityPackageScan.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Import.Unity;
using BraroLio.Core.Library;
using BraroLio.Core.Platform;

namespace BraroLio.Core.Import;

/// <summary>
/// 读 .unitypackage：它是 gzip 压缩的 tar，每个资产一个 <c>&lt;guid&gt;/</c> 目录，
/// 里面是 pathname（项目里的路径）、asset（内容，文件夹没有）和 asset.meta。
/// 只读一遍，不解压到盘上；每一项和项目里的文件比，顺带收集材质、着色器、脚本的信息。
/// </summary>
public static class UnityPackageScanner
{
    /// <summary>超过这个大小的文字类资产不拿来分析（只比内容）。</summary>
    private const int MaxTextBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Only assets with these extensions reach the analysis in Collected.Add. Text kept for any
    /// other asset is dropped unread.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".mat", ".shader", ".shadergraph", ".asmdef", ".json", ".txt",
    };

    /// <summary>
    /// Captures the namespace from plain, global, static and alias usings, so "using A = B.C;"
    /// yields "B.C". Statements such as "using var x = …;" or "using (…)" don't match, because the
    /// name must be followed directly by a semicolon.
    /// </summary>
    private static readonly Regex UsingLine = new(@"^\s*(?:global\s+)?using\s+(?:static\s+)?(?:\w+\s*=\s*)?([A-Za-z_][\w.]*)\s*;", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches block and file-scoped namespace declarations alike and captures the dotted name.
    /// </summary>
    private static readonly Regex NamespaceLine = new(@"^\s*namespace\s+([A-Za-z_][\w.]*)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Line and block comments, with block comments matched lazily across lines, are removed from
    /// scripts before matching, so commented-out code is not counted.
    /// </summary>
    private static readonly Regex Comments = new(@"//[^\n]*|/\*.*?\*/", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes the rest of the line after the key; the value is trimmed where it is used.
    /// </summary>
    private static readonly Regex EditorVersionLine = new(@"m_EditorVersion:\s*([^\r\n]+)", RegexOptions.CultureInvariant);

    /// <summary>脚本里的老写法和要留意的用法，按 <see cref="LegacyFeatureIds"/> 记。</summary>
    private static readonly (string Id, Regex Pattern)[] ScriptFeatures =
    [
        (LegacyFeatureIds.OldInput, new(@"\bInput\s*\.\s*(?:GetKey|GetKeyDown|GetKeyUp|GetAxis|GetAxisRaw|GetButton|GetButtonDown|GetButtonUp|GetMouseButton|GetMouseButtonDown|GetMouseButtonUp|GetTouch|mousePosition|mouseScrollDelta|touchCount|touches|anyKey|anyKeyDown|inputString|acceleration)\b")),
        (LegacyFeatureIds.OnRenderImage, new(@"\bvoid\s+OnRenderImage\s*\(")),
        (LegacyFeatureIds.GuiText, new(@"\b(?:GUIText|GUITexture)\b")),
        (LegacyFeatureIds.CrossPlatformInput, new(@"\b(?:CrossPlatformInputManager|UnityStandardAssets\.CrossPlatformInput)\b")),
        (LegacyFeatureIds.PostProcessingV1, new(@"\bPostProcessingBehaviour\b|\bPostProcessingProfile\b|\busing\s+UnityEngine\.PostProcessing\s*;")),
        (LegacyFeatureIds.PostProcessingV2, new(@"\bUnityEngine\.Rendering\.PostProcessing\b|\b(?:PostProcessVolume|PostProcessLayer)\b")),
        (LegacyFeatureIds.NavMeshComponents, new(@"\bclass\s+(?:NavMeshSurface|NavMeshModifier|NavMeshModifierVolume|NavMeshLink)\b")),
        (LegacyFeatureIds.SplatPrototype, new(@"\bSplatPrototype\b")),
        (LegacyFeatureIds.ProBuilder2, new(@"\bProBuilder2\b|\bProCore\.")),
        (LegacyFeatureIds.Experimental2DLights, new(@"\bUnityEngine\.Experimental\.Rendering\.(?:Universal|LWRP)\b")),
        (LegacyFeatureIds.Lwrp, new(@"\bUnityEngine\.Rendering\.LWRP\b|\bLightweightRenderPipeline\w*|\bLightweightPipeline\b")),
    ];

    /// <summary>
    /// Matches a type declared as deriving from either base, as in ": ScriptableRendererFeature".
    /// </summary>
    private static readonly Regex RendererFeature = new(@":\s*(?:ScriptableRendererFeature|ScriptableRenderPass)\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// 读包并和项目比。<paramref name="index"/> 是项目现有资产的 GUID 表，
    /// <paramref name="progress"/> 报已读的比例（按压缩后的字节）。
    /// </summary>
    public static UnityPackageScan Scan(string packagePath, UnityAssetIndex index, string projectRoot,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Store info is read before the tar walk in its own pass, so the file is opened twice.
        var storeInfo = AssetStoreInfo.TryRead(packagePath);
        // Keyed by GUID folder ignoring case, because the pathname, asset and asset.meta entries
        // of one GUID can arrive in any order.
        var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
        var collected = new Collected();
        string? manifestJson = null;

        using (var file = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
        using (var gzip = new GZipStream(file, CompressionMode.Decompress))
        using (var tar = new TarReader(gzip))
        {
            // Max with 1 keeps the division defined for an empty file.
            var length = Math.Max(file.Length, 1);
            var count = 0;
            while (tar.GetNextEntry() is { } entry)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Progress is reported every 50 entries and measured by the compressed bytes
                // consumed.
                if (++count % 50 == 0)
                {
                    progress?.Report(Math.Min(1.0, (double)file.Position / length));
                }

                // Only regular files carry data. A folder asset shows up as a group with no asset
                // entry, not as a tar directory entry.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                {
                    continue;
                }

                var name = entry.Name.Replace('\\', '/');
                if (name.StartsWith("./", StringComparison.Ordinal))
                {
                    name = name[2..];
                }

                var slash = name.IndexOf('/');
                // A name with no slash, or with a slash first, is not inside a GUID folder and is
                // skipped.
                if (slash <= 0)
                {
                    continue;
                }

                // For example, "abc/asset" splits into folder "abc" and part "asset".
                var folder = name[..slash];
                var part = name[(slash + 1)..];

                // Newer Asset Store packages carry their package dependencies in this folder.
                if (folder.Equals("packagemanagermanifest", StringComparison.OrdinalIgnoreCase))
                {
                    if (part == "asset" && entry.DataStream is { } manifest)
                    {
                        // The manifest is read whole as text, or as null above 4 MiB.
                        manifestJson = ReadText(manifest, entry.Length);
                    }

                    continue;
                }

                if (!groups.TryGetValue(folder, out var group))
                {
                    // Group GUIDs are stored lowercase.
                    group = new Group(folder.ToLowerInvariant());
                    groups[folder] = group;
                }

                switch (part)
                {
                    case "pathname" when entry.DataStream is { } stream:
                        // Only the first line is taken, trimmed. Capping the length at 64 KiB
                        // keeps it under ReadText's size gate, so the pathname is always read.
                        group.RawPath = ReadText(stream, Math.Min(entry.Length, 64 * 1024))?.Split('\n')[0].Trim();
                        break;
                    case "asset" when entry.DataStream is { } stream:
                        // Size records the uncompressed length, and Digest hashes the whole
                        // content in the same read that keeps the text.
                        group.HasAsset = true;
                        group.Size = entry.Length;
                        (group.Hash, group.Text) = Digest(stream, entry.Length);
                        break;
                }

                // Called after every entry, so analysis runs as soon as both the pathname and the
                // asset have arrived, whichever came last. An asset.meta entry only triggers the
                // check.
                group.Finish(collected);
            }
        }

        progress?.Report(1.0);

        var entries = new List<UnityPackageEntry>();
        foreach (var group in groups.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A group without a usable path, because its pathname is missing or outside the
            // allowed top folders, becomes no entry at all.
            if (group.Path is not { } path)
            {
                continue;
            }

            entries.Add(Compare(group, path, index, projectRoot));
        }

        // Sorted by path ignoring case, as the Entries property promises.
        entries.Sort((x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Path, y.Path));

        var dependencies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The packagemanagermanifest copy comes first, and TryAdd keeps the first version per
        // name. When both manifests list a package, that copy's version wins.
        foreach (var json in new[] { manifestJson, collected.Manifest })
        {
            foreach (var (name, version) in Dependencies(json))
            {
                dependencies.TryAdd(name, version);
            }
        }

        // Nested packages and ProjectSettings files are picked from the sorted entries, so they
        // keep path order.
        return new UnityPackageScan
        {
            PackagePath = packagePath,
            Entries = entries,
            NestedPackages = entries.Where(e => !e.IsFolder && e.Path.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase)).Select(e => e.Path).ToList(),
            ProjectSettingsFiles = entries.Where(e => !e.IsFolder && e.Path.StartsWith("ProjectSettings/", StringComparison.OrdinalIgnoreCase)).Select(e => e.Path).ToList(),
            ManifestDependencies = dependencies,
            MaterialShaders = collected.Materials,
            PackageShaders = collected.Shaders,
            UsedNamespaces = collected.UsedNamespaces,
            ReferencedAssemblies = collected.ReferencedAssemblies,
            DeclaredNamespaces = collected.DeclaredNamespaces,
            EmbeddedEditorVersion = collected.EditorVersion,
            StoreInfo = storeInfo,
            Features = collected.Features,
        };
    }

    /// <summary>
    /// 一份 .shader 源码属于哪条管线：写了 URP、HDRP 标签的归它们；表面着色器和带内置光照 Pass 的归内置管线；
    /// 什么管线标记都没有的（精灵、UI、简单无光照），<paramref name="unmarkedIsNeutral"/> 时算不分管线，否则算内置管线。
    /// </summary>
    public static ShaderPipeline ClassifyShader(string source, bool unmarkedIsNeutral)
    {
        // Markers add flags rather than choose one, so a shader naming both URP and a built-in
        // LightMode gets Urp | BuiltIn.
        var pipeline = ShaderPipeline.None;
        if (source.Contains("UniversalPipeline", StringComparison.Ordinal)
            || source.Contains("LightweightPipeline", StringComparison.Ordinal)
            || source.Contains("Packages/com.unity.render-pipelines.universal/", StringComparison.Ordinal))
        {
            pipeline |= ShaderPipeline.Urp;
        }

        if (source.Contains("HDRenderPipeline", StringComparison.Ordinal)
            || source.Contains("Packages/com.unity.render-pipelines.high-definition/", StringComparison.Ordinal))
        {
            pipeline |= ShaderPipeline.Hdrp;
        }

        if (Regex.IsMatch(source, @"#pragma\s+surface\b")
            || Regex.IsMatch(source, @"""LightMode""\s*=\s*""(?:ForwardBase|ForwardAdd|Deferred|PrepassBase|Vertex|VertexLM)"""))
        {
            pipeline |= ShaderPipeline.BuiltIn;
        }

        if (pipeline != ShaderPipeline.None)
        {
            return pipeline;
        }

        // Reached only when no marker matched. Collected passes true, so the package's unmarked
        // shaders come out Neutral.
        return unmarkedIsNeutral ? ShaderPipeline.Neutral : ShaderPipeline.BuiltIn;
    }

    /// <summary>
    /// 一份 .shadergraph 指定的目标管线（可以不止一条）；老版本没写目标的是 None。
    /// </summary>
    public static ShaderPipeline ShaderGraphPipeline(string source)
    {
        // Each target class found adds its flag, so a graph that lists both URP and HDRP targets
        // gets both.
        var pipeline = ShaderPipeline.None;
        if (source.Contains("UnityEditor.Rendering.Universal.ShaderGraph.UniversalTarget", StringComparison.Ordinal))
        {
            pipeline |= ShaderPipeline.Urp;
        }

        if (source.Contains("UnityEditor.Rendering.HighDefinition.ShaderGraph.HDTarget", StringComparison.Ordinal))
        {
            pipeline |= ShaderPipeline.Hdrp;
        }

        if (source.Contains("UnityEditor.Rendering.BuiltIn.ShaderGraph.BuiltInTarget", StringComparison.Ordinal))
        {
            pipeline |= ShaderPipeline.BuiltIn;
        }

        return pipeline;
    }

    /// <summary>和项目比：同一 GUID 在不在、在不在原处、内容一不一样；没有这个 GUID 时看路径有没有被占。</summary>
    private static UnityPackageEntry Compare(Group group, string path, UnityAssetIndex index, string projectRoot)
    {
        // An entry with no asset is a folder, and its size stays at the group's default of zero.
        var entry = new UnityPackageEntry(group.Guid, path, !group.HasAsset, group.Size);
        if (index.TryGetPath(group.Guid, out var existing))
        {
            // The location counts as the same when the paths are equal ignoring case.
            var same = existing.Equals(path, StringComparison.OrdinalIgnoreCase);
            // A folder always counts as identical in content, while a file counts only when its
            // bytes match.
            var identical = !group.HasAsset || SameContent(projectRoot, existing, group.Size, group.Hash);
            // For example, the same path with different bytes gives Changed, and another path with
            // equal bytes gives MovedIdentical.
            var status = (same, identical) switch
            {
                (true, true) => PackageEntryStatus.Identical,
                (true, false) => PackageEntryStatus.Changed,
                (false, true) => PackageEntryStatus.MovedIdentical,
                _ => PackageEntryStatus.MovedChanged,
            };
            return entry with { Status = status, ProjectPath = existing };
        }

        // A path that ProjectPathGuard can't resolve under the allowed top folders is reported as
        // New without looking at the disk.
        if (!ProjectPathGuard.TryResolveSafeProjectPath(projectRoot, path, ProjectPathGuard.UnityImportTopFolders, out var full, true))
        {
            return entry with { Status = PackageEntryStatus.New };
        }

        // A folder that already exists under another GUID is merged, so nothing is written for it.
        if (!group.HasAsset)
        {
            return entry with { Status = Directory.Exists(full) ? PackageEntryStatus.Identical : PackageEntryStatus.New };
        }

        // A file already at the target path under some other GUID means the path is taken.
        return entry with { Status = File.Exists(full) ? PackageEntryStatus.PathTaken : PackageEntryStatus.New };
    }

    private static bool SameContent(string projectRoot, string relative, long size, byte[]? hash)
    {
        // A missing hash, or a path ProjectPathGuard can't resolve, counts as different.
        if (hash is null
            || !ProjectPathGuard.TryResolveSafeProjectPath(projectRoot, relative, ProjectPathGuard.UnityImportTopFolders, out var full, true))
        {
            return false;
        }

        try
        {
            var info = new FileInfo(full);
            // A size mismatch settles the answer without reading the file.
            if (!info.Exists || info.Length != size)
            {
                return false;
            }

            // ReadWrite and Delete sharing let a file held open elsewhere still be hashed.
            using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan);
            // Compares the SHA-256 of the project file with the package's hash byte for byte.
            return SHA256.HashData(stream).AsSpan().SequenceEqual(hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as different.
            return false;
        }
    }

    /// <summary>整份内容的 SHA-256；开头看着是文字、又不太大的，顺带留下文字。</summary>
    private static (byte[] Hash, string? Text) Digest(Stream stream, long length)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Content up to MaxTextBytes is copied to memory, presized to its length; anything larger
        // is only hashed.
        var keep = length <= MaxTextBytes ? new MemoryStream((int)Math.Max(length, 0)) : null;
        var buffer = new byte[1 << 16];
        int read;
        // A single pass feeds both the hash and the optional copy.
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            keep?.Write(buffer, 0, read);
        }

        string? text = null;
        if (keep is not null)
        {
            // GetBuffer exposes the backing array without copying, and the span is cut to the
            // bytes actually written.
            var bytes = keep.GetBuffer().AsSpan(0, (int)keep.Length);
            // Binary assets (images, models) hold NUL bytes early on; they are not kept as text.
            if (bytes[..Math.Min(bytes.Length, 1024)].IndexOf((byte)0) < 0)
            {
                // Decoded as UTF-8 whatever the extension; Collected.Add filters by extension
                // afterwards.
                text = Encoding.UTF8.GetString(bytes);
            }
        }

        // The hash is always returned, while the text may be null.
        return (hash.GetHashAndReset(), text);
    }

    private static string? ReadText(Stream stream, long length)
    {
        // Above 4 MiB the method gives null without reading.
        if (length > MaxTextBytes)
        {
            return null;
        }

        // leaveOpen leaves the entry stream undisposed, and a byte-order mark, if present, picks
        // the encoding.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        return reader.ReadToEnd();
    }

    /// <summary>manifest.json 文字里 dependencies 的每一项：包名和版本（不是字符串的版本记为空串）；读不出是空的。</summary>
    internal static IEnumerable<(string Name, string Version)> Dependencies(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            yield break;
        }

        // Results are gathered in a list first, because C# forbids yield return inside a try block
        // that has a catch clause. This also disposes the document before anything is yielded.
        var found = new List<(string, string)>();
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("dependencies", out var dependencies)
                && dependencies.ValueKind == JsonValueKind.Object)
            {
                foreach (var dependency in dependencies.EnumerateObject())
                {
                    // A non-string version, such as a number or an object, is recorded as "".
                    found.Add((dependency.Name, dependency.Value.ValueKind == JsonValueKind.String ? dependency.Value.GetString() ?? "" : ""));
                }
            }
        }
        catch (JsonException)
        {
        }

        // Invalid JSON throws in Parse before any item is added, so it yields nothing.
        foreach (var item in found)
        {
            yield return item;
        }
    }

    /// <summary>一个 &lt;guid&gt; 目录：路径和内容都到了才分析，分析完就丢掉文字。</summary>
    private sealed class Group(string guid)
    {
        public string Guid { get; } = guid;
        /// <summary>
        /// The first line of the pathname entry, before normalising.
        /// </summary>
        public string? RawPath { get; set; }
        public bool HasAsset { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// SHA-256 of the asset content, used by SameContent.
        /// </summary>
        public byte[]? Hash { get; set; }
        /// <summary>
        /// Kept only until Finish hands it on.
        /// </summary>
        public string? Text { get; set; }

        /// <summary>
        /// Set once the group has gone to Collected, so later Finish calls do nothing.
        /// </summary>
        private bool _analysed;

        /// <summary>包里的路径；不在 Assets、Packages、ProjectSettings 底下或不安全的是 null，不算进包里。</summary>
        public string? Path => ProjectPathGuard.TryNormalizeUnityPackagePath(RawPath, out var normalized) ? normalized : null;

        public void Finish(Collected collected)
        {
            // Waits until the asset is present and the path is valid. Folders, having no asset,
            // never get past this point.
            if (_analysed || !HasAsset || Path is not { } path)
            {
                return;
            }

            _analysed = true;
            collected.Add(Guid, path, Text);
            // Dropping the text means only groups still waiting for their pathname hold content in
            // memory.
            Text = null;
        }
    }

    /// <summary>分析过程中收集的东西。</summary>
    private sealed class Collected
    {
        public List<MaterialShaderReference> Materials { get; } = [];
        /// <summary>
        /// Shader pipelines by GUID, compared ignoring case.
        /// </summary>
        public Dictionary<string, ShaderPipeline> Shaders { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> UsedNamespaces { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<string>> ReferencedAssemblies { get; } = new(StringComparer.Ordinal);
        public HashSet<string> DeclaredNamespaces { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<string>> Features { get; } = new(StringComparer.Ordinal);
        public string? EditorVersion { get; private set; }
        /// <summary>
        /// Raw text of the package's own Packages/manifest.json, parsed later by Dependencies.
        /// </summary>
        public string? Manifest { get; private set; }

        public void Add(string guid, string path, string? text)
        {
            var extension = System.IO.Path.GetExtension(path);
            // This check runs before the text filter, because the DLL is binary and has no text.
            if (System.IO.Path.GetFileName(path).Equals("Newtonsoft.Json.dll", StringComparison.OrdinalIgnoreCase))
            {
                Feature(LegacyFeatureIds.NewtonsoftDll, path);
            }

            if (text is null || !TextExtensions.Contains(extension))
            {
                return;
            }

            switch (extension.ToLowerInvariant())
            {
                case ".mat":
                    // Only text-serialized YAML materials are read; binary ones are skipped.
                    if (text.StartsWith("%YAML", StringComparison.Ordinal) && MaterialShader.Reference(text) is { } shader)
                    {
                        Materials.Add(new MaterialShaderReference(path, shader.Guid, shader.FileId));
                    }

                    break;
                case ".shader":
                    // The LWRP pattern runs on the raw shader source, comments included.
                    Shaders[guid] = ClassifyShader(text, true);
                    ScriptFeatureScan(path, text, LegacyFeatureIds.Lwrp);
                    break;
                case ".shadergraph":
                    var graph = ShaderGraphPipeline(text);
                    // A graph that names no target could be either scriptable pipeline.
                    Shaders[guid] = graph == ShaderPipeline.None ? ShaderPipeline.Urp | ShaderPipeline.Hdrp : graph;
                    break;
                case ".cs":
                    Script(path, text);
                    break;
                case ".asmdef":
                    AssemblyDefinition(path, text);
                    break;
                // Only ProjectVersion.txt is read, and the version is null when it has no
                // m_EditorVersion line.
                case ".txt" when path.Equals("ProjectSettings/ProjectVersion.txt", StringComparison.OrdinalIgnoreCase):
                    EditorVersion = EditorVersionLine.Match(text) is { Success: true } version ? version.Groups[1].Value.Trim() : null;
                    break;
                // Only the package's Packages/manifest.json is kept; other .json files are not
                // analysed.
                case ".json" when path.Equals("Packages/manifest.json", StringComparison.OrdinalIgnoreCase):
                    Manifest = text;
                    break;
            }
        }

        private void Script(string path, string text)
        {
            // Comments become a space, not nothing, so the tokens on either side stay apart.
            var code = Comments.Replace(text, " ");
            foreach (Match match in UsingLine.Matches(code))
            {
                // A script is listed once per namespace, even when it repeats a using.
                Add(UsedNamespaces, match.Groups[1].Value, path);
            }

            foreach (Match match in NamespaceLine.Matches(code))
            {
                DeclaredNamespaces.Add(match.Groups[1].Value);
            }

            // One match of a pattern is enough to record that feature for the file.
            foreach (var (id, pattern) in ScriptFeatures)
            {
                if (pattern.IsMatch(code))
                {
                    Feature(id, path);
                }
            }

            // Renderer features written before Render Graph implement Execute only.
            if (RendererFeature.IsMatch(code) && !code.Contains("RecordRenderGraph", StringComparison.Ordinal))
            {
                Feature(LegacyFeatureIds.OldRenderFeature, path);
            }
        }

        private void ScriptFeatureScan(string path, string text, string id)
        {
            // Looks the pattern up by id. The id passed must be in ScriptFeatures, or First
            // throws.
            if (ScriptFeatures.First(f => f.Id == id).Pattern.IsMatch(text))
            {
                Feature(id, path);
            }
        }

        private void AssemblyDefinition(string path, string text)
        {
            // A malformed .asmdef records nothing.
            try
            {
                using var document = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("references", out var references)
                    && references.ValueKind == JsonValueKind.Array)
                {
                    foreach (var reference in references.EnumerateArray())
                    {
                        // Only non-empty string names are kept. "GUID:" references point to an
                        // assembly by GUID rather than by name.
                        if (reference.ValueKind == JsonValueKind.String && reference.GetString() is { Length: > 0 } name
                            && !name.StartsWith("GUID:", StringComparison.OrdinalIgnoreCase))
                        {
                            Add(ReferencedAssemblies, name, path);
                        }
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        private void Feature(string id, string path) => Add(Features, id, path);

        /// <summary>
        /// Creates the key's list on first use.
        /// </summary>
        private static void Add(Dictionary<string, List<string>> map, string key, string path)
        {
            if (!map.TryGetValue(key, out var list))
            {
                list = [];
                map[key] = list;
            }

            // Each path is kept once per key, compared ignoring case, through a linear scan of the
            // list.
            if (!list.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(path);
            }
        }
    }
}
