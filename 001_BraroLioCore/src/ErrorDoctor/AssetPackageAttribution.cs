/*
 * Maps asset paths from an analyzer report to the source that most likely brought them into the
 * project, then groups them by that source for display. AttributePaths normalizes and
 * de-duplicates each path and hands it to ClassifySingle. ClassifySingle tries, in order, a Unity
 * package prefix, an Unreal plugin prefix, the recent import records, a file directly under
 * Assets/ or Content/, and finally the asset folder bucket. Import records are first indexed by
 * BuildRecordIndex into exact paths, extension-free stems and folder prefixes, newest record
 * first, and FindOwner searches that index. Group then merges the results by owner key and orders
 * the buckets.
 */
namespace BraroLio.Core.ErrorDoctor;

using BraroLio.Core.Import;
using BraroLio.Core.Projects;

/// <summary>
/// 把 asset-analyzer 报告里的素材路径「反查」到归属的素材包来源。
/// 工具本身不记录每个文件从哪儿来，所以溯源综合三条线索：
/// 一是本工具的最近导入记录（导入时记下的文件/文件夹清单，依据最强，能细到具体文件）；
/// 二是可以从路径本身推断的 Unity 包（Packages/&lt;名字&gt;）/ UE 插件（Plugins/&lt;名字&gt;）；
/// 三是素材的项目文件夹（按 Assets/&lt;分类&gt; 归类）作为兜底。
/// 这样就能回答「这一批报错是被导入的哪个素材包带进来的」，而不只是「在 Assets 下的某个目录」。
/// </summary>
public static class AssetPackageAttribution
{
    /// <summary>给一批素材的引用路径逐个标上「来源素材包」；读不到导入记录时只做路径推断与文件夹兜底。</summary>
    public static IReadOnlyList<AttributedAssetPath> AttributePaths(GameProject project, IEnumerable<string> rawPaths)
    {
        // Reading the records can fail with I/O or permission errors; those become an empty list,
        // so attribution still runs on path inference and the folder fallback instead of throwing.
        List<ImportBackupRecord> imports;
        try
        {
            imports = ImportBackupStore.List(project.Path)
                .Where(r => ImportBackupKinds.IsImport(r) && !r.IsRestored)
                .OrderByDescending(r => r.CreatedAt)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            imports = [];
        }

        return AttributePaths(project, imports, rawPaths);
    }

    /// <summary>同上，但直接用调用方给的导入记录列表（便于脱离磁盘做单元测试）。</summary>
    public static IReadOnlyList<AttributedAssetPath> AttributePaths(
        GameProject project,
        IReadOnlyList<ImportBackupRecord> importRecords,
        IEnumerable<string> rawPaths)
    {
        // Newest records come first, which FindOwner relies on: the first exact hit wins, and ties
        // on folder length keep the earlier, newer record. Each record is indexed once here rather
        // than once per path.
        var indexed = importRecords
            .Where(r => ImportBackupKinds.IsImport(r) && !r.IsRestored)
            .OrderByDescending(r => r.CreatedAt)
            .Select(BuildRecordIndex)
            .ToList();

        var result = new List<AttributedAssetPath>();
        // De-duplication is case-insensitive on the normalized form, so 'Assets\A.png' and
        // 'assets/a.png,' yield one entry; the first occurrence keeps its position, and blank
        // entries are dropped before reaching this set.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawPaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var normalized = NormalizePath(raw);
            if (!seen.Add(normalized))
            {
                continue;
            }

            result.Add(ClassifySingle(project, indexed, normalized));
        }

        return result;
    }

    /// <summary>按「来源素材包」分组，输出每个素材包下涉及的素材文件；这是溯源结果的主视图。</summary>
    public static IReadOnlyList<AttributedAssetGroup> Group(
        IReadOnlyList<AttributedAssetPath> attributedPaths,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? ruleIdsByRawPath = null)
    {
        // Paths sharing an owner key, compared ignoring case, form one bucket. The bucket's
        // descriptive fields come from its first member, so for an import bucket AssetFolder
        // reflects only that first file's folder.
        return attributedPaths
            .GroupBy(static p => p.OwnerKey, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var first = g.First();
                var files = g.ToList();

                var ruleIds = new List<string>();
                // Rule ids are looked up by each file's RawPath; an id reported for several files
                // in the bucket appears once after the case-insensitive Distinct below.
                if (ruleIdsByRawPath is not null)
                {
                    foreach (var file in files)
                    {
                        if (ruleIdsByRawPath.TryGetValue(file.RawPath, out var ids))
                        {
                            ruleIds.AddRange(ids);
                        }
                    }
                }

                return new AttributedAssetGroup
                {
                    OriginKind = first.OriginKind,
                    OwnerKey = first.OwnerKey,
                    OwnerName = first.OwnerName,
                    AssetFolder = first.AssetFolder,
                    PackageTitle = first.PackageTitle,
                    PackagePath = first.PackagePath,
                    ImportRecordId = first.ImportRecordId,
                    ImportedAt = first.ImportedAt,
                    ListName = first.ListName,
                    IsBatchImport = first.IsBatchImport,
                    Files = files,
                    RuleIds = ruleIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                };
            })
            .OrderBy(g => ScopeKindOrder(g.OriginKind))
            .ThenByDescending(static g => g.Files.Count)
            .ThenBy(static g => g.OwnerName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Sort rank for groups: import-record matches first, then folder buckets, Unreal plugins and
    /// Unity packages; any other kind, such as ProjectRoot, ranks 4 and sorts last. Within a rank,
    /// larger buckets come first, then owner name.
    /// </summary>
    private static int ScopeKindOrder(AssetOriginKind kind) => kind switch
    {
        AssetOriginKind.ImportedPackage => 0,
        AssetOriginKind.AssetFolder => 1,
        AssetOriginKind.UnrealPlugin => 2,
        AssetOriginKind.UnityPackage => 3,
        _ => 4
    };

    /// <summary>
    /// Precomputed lookup for one import record: full relative paths, the same paths with
    /// .uasset/.umap removed, and folder prefixes sorted longest first so FindOwner can stop at the
    /// first match inside a record.
    /// </summary>
    private sealed record RecordIndex(
        ImportBackupRecord Record,
        HashSet<string> ExactPaths,
        HashSet<string> StemPaths,
        List<string> Folders);

    /// <summary>
    /// The order of checks sets precedence: Packages/, Library/PackageCache/ and Unreal plugin
    /// paths are labeled from the path alone and never checked against import records. Every result
    /// carries the resolved disk path, or null when the file is not found under the project.
    /// </summary>
    private static AttributedAssetPath ClassifySingle(GameProject project, List<RecordIndex> indexed, string normalized)
    {
        // 真实落盘路径(若项目里存在)：便于「定位到文件」。
        var diskPath = ResolveDiskFilePath(project.Path, normalized);

        // 1) Unity 素材包
        if (TryUnityPackage(normalized, out var upm))
        {
            return new AttributedAssetPath(normalized, AssetOriginKind.UnityPackage, "upm:" + upm, upm,
                null, null, null, null, null, null, false, false, diskPath);
        }

        // 2) UE 插件市场
        if (TryUnrealPlugin(normalized, out var plugin))
        {
            return new AttributedAssetPath(normalized, AssetOriginKind.UnrealPlugin, "plugin:" + plugin, plugin,
                "Plugins/" + plugin, null, null, null, null, null, false, false, diskPath);
        }

        // 3) 项目导入（用最近导入记录）
        var relative = ToProjectRelative(normalized);
        var assetFolder = GetAssetFolder(relative);
        // exactMatch is true only when the file itself or its stem was listed in the record; false
        // means a folder prefix claimed it, which is a weaker guess.
        var (match, exactMatch) = FindOwner(indexed, relative);
        if (match is not null)
        {
            var record = match.Record;
            // The title falls back from PackageTitle to the package file name without extension,
            // then to the asset folder, then to a fixed label, so the display name is never blank.
            var title = string.IsNullOrWhiteSpace(record.PackageTitle)
                ? Path.GetFileNameWithoutExtension(record.PackagePath)
                : record.PackageTitle;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = assetFolder ?? "已导入素材包";
            }

            // The owner key is the record id, so all files from one import share a bucket even
            // when they sit in different folders.
            return new AttributedAssetPath(
                normalized,
                AssetOriginKind.ImportedPackage,
                "import:" + record.Id,
                title,
                assetFolder,
                title,
                string.IsNullOrWhiteSpace(record.PackagePath) ? null : record.PackagePath,
                record.Id,
                record.CreatedAt,
                record.ListName,
                record.IsBatch,
                exactMatch,
                diskPath);
        }

        // 4) Assets / Content 根目录下的顶层文件（通用的 Assets/，Unreal 的 Content/）
        if (IsProjectRootFile(relative))
        {
            // Reached for two-segment paths such as 'Assets/readme.txt'; each root gets a fixed
            // owner key, so stray top-level files collect in one bucket per root.
            var rootName = relative.StartsWith("Content/", StringComparison.OrdinalIgnoreCase) ? "Content 根目录" : "Assets 根目录";
            return new AttributedAssetPath(normalized, AssetOriginKind.ProjectRoot, "root:" + rootName, rootName,
                rootName, null, null, null, null, null, false, false, diskPath);
        }

        // 5) 兜底：按素材项目文件夹（Assets/&lt;分类&gt;）归类
        var ownerKey = assetFolder ?? relative;
        // Multi-segment paths outside Assets/ and Content/, for example 'Engine/...' after the
        // leading slash is trimmed, have no asset folder, so the whole relative path becomes its
        // own bucket.
        return new AttributedAssetPath(normalized, AssetOriginKind.AssetFolder, "folder:" + ownerKey, ownerKey,
            ownerKey, null, null, null, null, null, false, false, diskPath);
    }

    /// <summary>
    /// Besides the folders the import reported creating, the asset folder of every listed file is
    /// added, except the bare roots that two-segment paths yield, so unlisted files in the same
    /// bucket still match by prefix. Example: a listed 'Assets/Vendor/Trees/Oak.fbx' adds
    /// 'Assets/Vendor/Trees'.
    /// </summary>
    private static RecordIndex BuildRecordIndex(ImportBackupRecord record)
    {
        var (exact, stems) = BuildLookup(record);
        var folders = new HashSet<string>(BuildFolderSet(record), StringComparer.OrdinalIgnoreCase);

        foreach (var p in exact)
        {
            var chainFolder = GetAssetFolder(p);
            if (!string.IsNullOrEmpty(chainFolder)
                && !chainFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase)
                && !chainFolder.Equals("Content", StringComparison.OrdinalIgnoreCase))
            {
                folders.Add(chainFolder);
            }
        }

        return new RecordIndex(record, exact, stems, [.. folders.OrderByDescending(static f => f.Length)]);
    }

    /// <summary>
    /// Two passes: any exact or stem hit returns at once with the newest matching record; otherwise
    /// the longest matching folder prefix across all records wins. Example: '/Game/Props/Chair'
    /// becomes 'Content/Props/Chair', which equals the stem of a listed
    /// 'Content/Props/Chair.uasset'.
    /// </summary>
    private static (RecordIndex? Record, bool ExactMatch) FindOwner(List<RecordIndex> indexed, string relative)
    {
        var stem = StemOf(relative);

        foreach (var record in indexed)
        {
            if (record.ExactPaths.Contains(relative) || record.StemPaths.Contains(stem))
            {
                return (record, true);
            }
        }

        RecordIndex? best = null;
        var bestLength = -1;
        foreach (var record in indexed)
        {
            foreach (var folder in record.Folders)
            {
                // Requiring the '/' separator keeps 'Assets/Art' from claiming
                // 'Assets/Artwork/x.png'.
                if (relative.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)
                    || relative.Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison is strict, so on equal lengths the earlier, newer record
                    // keeps the match.
                    if (folder.Length > bestLength)
                    {
                        bestLength = folder.Length;
                        best = record;
                    }

                    // Folders are sorted longest first, so the first hit is this record's longest
                    // match and the rest can be skipped.
                    break;
                }
            }
        }

        return (best, false);
    }

    /// <summary>
    /// Writes into the sets held by the Lookup, which are the same instances BuildLookup returns.
    /// Each path is stored both as given and as its stem, with backslashes turned into slashes and
    /// leading slashes removed.
    /// </summary>
    private static void AddPathToLookup(string? raw, ref Lookup lookup)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        var normalized = raw.Replace('\\', '/').TrimStart('/');
        lookup.exact.Add(normalized);
        var stem = StemOf(normalized);
        lookup.stems.Add(stem);
    }

    private static string NormalizePath(string raw)
    {
        // Trailing '.', ',' and ';' are stripped so a path followed by punctuation in running text
        // compares equal to the bare path; inner dots and extensions are left alone.
        return raw.Trim().Replace('\\', '/').TrimEnd('.', ',', ';');
    }

    /// <summary>
    /// 把 Unreal 资产路径（/Game/...）折算成 Content/ 下的相对键（去掉 .uasset/.umap 以外的扩展名），
    /// 其余路径只去掉开头的斜杠，方便与导入记录里记下的文件路径做比对。
    /// </summary>
    internal static string ToProjectRelative(string normalized)
    {
        // Example: '/Game/Props/Chair.Chair' keeps 'Props/Chair.Chair', loses '.Chair' in
        // StripExtension and returns 'Content/Props/Chair'.
        if (normalized.StartsWith("/Game/", StringComparison.OrdinalIgnoreCase))
        {
            var rest = normalized[("/Game/".Length)..];
            rest = StripExtension(rest);
            return "Content/" + rest.TrimStart('/');
        }

        return normalized.TrimStart('/');
    }

    private static string StripExtension(string value)
    {
        var lastSlash = value.LastIndexOf('/');
        var lastDot = value.LastIndexOf('.');
        // Only a dot after the last slash counts as an extension, and a dot at index 0 is kept;
        // .uasset and .umap survive so file-style paths still reach StemOf intact.
        if (lastDot > lastSlash && lastDot > 0)
        {
            var ext = value[lastDot..];
            if (!ext.Equals(".uasset", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".umap", StringComparison.OrdinalIgnoreCase))
            {
                return value[..lastDot];
            }
        }

        return value;
    }

    /// <summary>
    /// Only the two Unreal asset extensions are removed, so 'Content/A.uasset' and the
    /// extension-free 'Content/A' share a stem, while 'Assets/a.png' stays as is.
    /// </summary>
    private static string StemOf(string normalized)
    {
        if (normalized.EndsWith(".uasset", StringComparison.OrdinalIgnoreCase))
        {
            return normalized[..^".uasset".Length];
        }

        if (normalized.EndsWith(".umap", StringComparison.OrdinalIgnoreCase))
        {
            return normalized[..^".umap".Length];
        }

        return normalized;
    }

    private static bool TryUnityPackage(string normalized, out string name)
    {
        name = "";
        string? sub = null;
        if (normalized.StartsWith("Packages/", StringComparison.OrdinalIgnoreCase))
        {
            sub = normalized["Packages/".Length..];
        }
        else if (normalized.StartsWith("Library/PackageCache/", StringComparison.OrdinalIgnoreCase))
        {
            sub = normalized["Library/PackageCache/".Length..];
        }

        if (string.IsNullOrEmpty(sub))
        {
            return false;
        }

        var slash = sub.IndexOf('/');
        var segment = slash < 0 ? sub : sub[..slash];
        var at = segment.IndexOf('@');
        name = at > 0 ? segment[..at] : segment;
        return name.Length > 0;
    }

    private static bool TryUnrealPlugin(string normalized, out string name)
    {
        name = "";
        if (normalized.StartsWith("Plugins/", StringComparison.OrdinalIgnoreCase))
        {
            var sub = normalized["Plugins/".Length..];
            var slash = sub.IndexOf('/');
            name = slash < 0 ? sub : sub[..slash];
            return name.Length > 0;
        }

        // UE 绝对虚拟路径 /<PluginName>/<部分>，排除引擎/游戏等保留名字空间
        if (normalized.StartsWith('/') && !normalized.StartsWith("/Game/", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("/Engine/", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("/Script/", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("/Temp/", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("/Memory/", StringComparison.OrdinalIgnoreCase))
        {
            // Names a plugin only when a second slash follows the name, so '/Rocks/Meshes/Boulder'
            // yields 'Rocks' while a bare '/Rocks' returns false.
            var sub = normalized[1..];
            var slash = sub.IndexOf('/');
            if (slash > 0)
            {
                name = sub[..slash];
                return true;
            }
        }

        return false;
    }

    private static bool IsProjectRootFile(string relative)
    {
        // RemoveEmptyEntries means doubled slashes do not add segments.
        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length == 2
            && (segments[0].Equals("Assets", StringComparison.OrdinalIgnoreCase)
                || segments[0].Equals("Content", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 容器类目录（ThirdParty、Plugins、Vendor 等）本身不是来源，它下面的每个子目录各自代表一个来源桶。
    /// 这样 Unreal 工程里大量嵌套的市场插件会各归各位，而不是都合并成一个桶。
    /// </summary>
    private static readonly HashSet<string> ContainerFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "ThirdParty", "Third-Party", "Third_Party", "Plugins", "Vendor", "Vendors", "External",
        "StoreAssets", "AssetStore", "Imported", "ImportedAssets", "Addons", "Packages"
    };

    /// <summary>取路径所属的素材文件夹（来源桶）；多段路径不在 Assets/Content 下时返回 null。</summary>
    internal static string? GetAssetFolder(string relative)
    {
        // Examples: 'Assets/Art/Tex/a.png' gives 'Assets/Art'; 'Assets/ThirdParty/Foo/b.png' gives
        // 'Assets/ThirdParty/Foo'; 'Assets/ThirdParty/c.png' has only three segments and gives
        // 'Assets/ThirdParty'; 'Packages/x/y' gives null.
        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            // 只有一段时就用它本身；空路径返回 null。
            return segments.Length == 1 ? segments[0] : null;
        }

        var first = segments[0];
        if (!first.Equals("Assets", StringComparison.OrdinalIgnoreCase)
            && !first.Equals("Content", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // 直接落在 Assets/ 或 Content/ 下的文件，归到根目录本身。
        if (segments.Length == 2)
        {
            return first;
        }

        // 容器目录下的每个项目各自成桶（取前三段）；否则第二层就是那个来源整体。
        return ContainerFolders.Contains(segments[1]) && segments.Length >= 4
            ? $"{first}/{segments[1]}/{segments[2]}"
            : first + "/" + segments[1];
    }

    /// <summary>
    /// 把引用路径（Assets/、Packages/ 等项目相对路径，或 UE 的 /Game/... 虚拟资产路径）解析成项目内的真实磁盘路径，
    /// 便于当场打开/审查；项目里不存在该文件（例如引用的是引擎自带或包缓存里的资源）时返回 null。
    /// </summary>
    public static string? ResolveDiskFilePath(string projectRoot, string rawPath)
    {
        // Returns null when the project directory is missing, without probing the file system
        // further.
        if (string.IsNullOrWhiteSpace(projectRoot) || string.IsNullOrWhiteSpace(rawPath) || !Directory.Exists(projectRoot))
        {
            return null;
        }

        var normalized = NormalizePath(rawPath);

        // 项目相对路径：直接拼到项目根目录下检查。
        if (normalized.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Packages/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Library/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Plugins/", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
        {
            // Only these five project-relative prefixes are probed directly; anything else that is
            // not a /Game/ path returns null.
            var direct = Path.Combine(projectRoot, normalized.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(direct) ? direct : null;
        }

        // Unreal 虚拟路径：/Game/... 映射到 Content/...，再尝试 .uasset 与 .umap。
        if (normalized.StartsWith("/Game/", StringComparison.OrdinalIgnoreCase))
        {
            // ToProjectRelative has already removed a trailing object name, so
            // '/Game/Maps/Level.Level' probes 'Content/Maps/Level.uasset' and then '.umap'; the
            // first file found wins.
            var relative = ToProjectRelative(normalized).Replace('/', Path.DirectorySeparatorChar);
            var uasset = Path.Combine(projectRoot, relative + ".uasset");
            if (File.Exists(uasset))
            {
                return uasset;
            }

            var umap = Path.Combine(projectRoot, relative + ".umap");
            if (File.Exists(umap))
            {
                return umap;
            }
        }

        return null;
    }

    /// <summary>
    /// New paths, backed-up files and fresh paths from the record all count as owned by it; null or
    /// blank entries are skipped in AddPathToLookup.
    /// </summary>
    private static (HashSet<string> exact, HashSet<string> stems) BuildLookup(ImportBackupRecord record)
    {
        var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lookup = new Lookup(exact, stems);

        foreach (var p in record.NewPaths)
        {
            AddPathToLookup(p, ref lookup);
        }

        foreach (var p in record.BackedUpFiles)
        {
            AddPathToLookup(p, ref lookup);
        }

        foreach (var p in record.FreshPaths)
        {
            AddPathToLookup(p, ref lookup);
        }

        return (exact, stems);
    }

    /// <summary>
    /// Bare 'Assets' and 'Content' are excluded because as prefixes they would match nearly every
    /// path and let one import claim the whole project.
    /// </summary>
    private static HashSet<string> BuildFolderSet(ImportBackupRecord record)
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rel in record.CreatedFolders)
        {
            if (string.IsNullOrWhiteSpace(rel))
            {
                continue;
            }

            var normalized = rel.Replace('\\', '/').Trim('/');
            if (!normalized.Equals("Assets", StringComparison.OrdinalIgnoreCase)
                && !normalized.Equals("Content", StringComparison.OrdinalIgnoreCase))
            {
                folders.Add(normalized);
            }
        }

        return folders;
    }

    /// <summary>
    /// Wraps the two sets so AddPathToLookup can fill them; the constructor stores references to
    /// the caller's sets rather than new ones.
    /// </summary>
    private sealed class Lookup
    {
        public HashSet<string> exact;
        public HashSet<string> stems;

        public Lookup(HashSet<string> exact, HashSet<string> stems)
        {
            this.exact = exact;
            this.stems = stems;
        }
    }
}
