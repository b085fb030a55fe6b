/*
 * Builds a PackageGuide, a display-ready description of an imported Unity or Unreal asset package:
 * which scene to open first and how, a short list of folders with titles, and notes about
 * documents, nested packages, specially named folders and baked lighting. The static entry points
 * reduce their source to a list of mount-rooted paths ("Assets/..." or "Content/...") and hand it
 * to Builder. Builder.Build sorts each path into an asset type using the engine's
 * PackageGuideRules and folds it into a Node tree. Every later step reads the counts in that tree,
 * together with the typed path list, to derive scenes, folder rows and notes. Parse restores a
 * guide that was saved as JSON.
 */
using System.IO;

namespace BraroLio.Core.Import;

/// <summary>
/// Where a downloaded project puts its contents, what to do first and what not to touch.
/// </summary>
public sealed class PackageGuide
{
    /// <summary><c>unity</c>, or <c>unreal</c>.</summary>
    public required string Engine { get; init; }

    /// <summary>
    /// Compares exactly against the lowercase string the factories write, so any other spelling
    /// counts as Unity.
    /// </summary>
    public bool IsUnreal => Engine == "unreal";

    /// <summary>The main scene, already chosen. <c>null</c> when the package has no scene file.</summary>
    public PackageGuideScene? StartScene => Scenes.Count > 0 ? Scenes[0] : null;

    /// <summary>
    /// Ordered best first, as FindScenes ranks them, and capped at 50 entries.
    /// </summary>
    public IReadOnlyList<PackageGuideScene> Scenes { get; init; } = Array.Empty<PackageGuideScene>();

    /// <summary>
    /// Filled only when a scene exists. Otherwise it stays empty and UsageHint carries the advice
    /// instead, so exactly one of the two is used.
    /// </summary>
    public IReadOnlyList<string> OpenSteps { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Empty when there is no scene. Otherwise it holds an engine-specific warning to open the
    /// scene inside the editor rather than from the operating system's file browser.
    /// </summary>
    public string OpenWarning { get; init; } = "";
    /// <summary>
    /// Set only when the package has no scene. The text is chosen from the mix of asset types
    /// counted across the whole package.
    /// </summary>
    public string UsageHint { get; init; } = "";

    /// <summary>
    /// Rows in display order. Depth 0 rows show their full arrow path and depth 1 rows show only
    /// their folder name.
    /// </summary>
    public IReadOnlyList<PackageGuideFolder> Folders { get; init; } = Array.Empty<PackageGuideFolder>();

    /// <summary>Extra folders beyond the displayed depth or count.</summary>
    public int HiddenFolderCount { get; init; }

    /// <summary>
    /// Ordered as BuildNotes adds them: documents first, then nested packages, special folders and
    /// baked lighting. Each note appears only when it has lines.
    /// </summary>
    public IReadOnlyList<PackageGuideNote> Notes { get; init; } = Array.Empty<PackageGuideNote>();

    /// <summary>
    /// The number of paths handed to the builder after the factory's own filtering, not the size of
    /// the source. ForLibrary treats zero as "no guide".
    /// </summary>
    public int FileCount { get; init; }

    // --- Unity ------------------------------------------------------------

    public static PackageGuide ForUnity(UnityPackageScan scan, PackageGuideRules? rules = null)
    {
        // The guide only describes what lands under Assets/.
        var paths = scan.Files.Where(c => c.Path.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase))
                              .Select(c => c.Path).ToList();
        // Documents come only from paths for Unreal, so Unity gets an empty document list. Nested
        // packages come from the scan instead of being found among the paths.
        return new Builder(
            rules ?? PackageGuideRules.Default,
            "unity",
            root: "Assets",
            paths,
            documentFiles: Array.Empty<string>(),
            isArchive: false,
            nestedPackages: scan.NestedPackages).Build();
    }

    /// <summary>
    /// Only .uasset and .umap files feed the tree and the counts. Readmes and other loose files
    /// reach the guide only through source.DocumentFiles.
    /// </summary>
    public static PackageGuide ForUnreal(UeAssetSource source, PackageGuideRules? rules = null)
    {
        // Uses TargetPath, which Builder.Add expects to begin with the Content mount segment
        // because it skips the first segment.
        var paths = source.Files
            .Select(c => c.TargetPath)
            .Where(c => Path.GetExtension(c).Equals(".uasset", StringComparison.OrdinalIgnoreCase)
                     || Path.GetExtension(c).Equals(".umap", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return new Builder(
            rules ?? PackageGuideRules.Default,
            "unreal",
            root: "Content",
            paths,
            source.DocumentFiles,
            source.IsArchive,
            Array.Empty<string>()).Build();
    }

    // --- Library project --------------------------------------------------

    public static PackageGuide? ForLibrary(
        string softwareType, string localPath, IEnumerable<string> relativePaths, PackageGuideRules? rules = null)
    {
        // Backslashes are normalised and outer slashes trimmed so that parent detection and prefix
        // matching below see one form. Entries inside an unpacked .unitypackage are dropped, and
        // case-insensitive duplicates collapse.
        var paths = relativePaths
            .Select(c => c.Replace('\\', '/').Trim().Trim('/'))
            .Where(c => c.Length > 0 && !c.Contains(".unitypackage/", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The list can hold folders as well as files. Every parent of a path is a folder; drop those
        // so only files are left.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Once a parent is already in the set, all of its ancestors were added with it earlier, so
        // the loop can stop there. For example, "A/B/c.txt" adds "A/B" and then "A", and a later
        // "A/B/d.txt" stops at "A/B" at once.
        foreach (var path in paths)
        {
            var slash = path.LastIndexOf('/');
            while (slash > 0)
            {
                if (!folders.Add(path[..slash])) break;
                slash = path.LastIndexOf('/', slash - 1);
            }
        }

        // Any path that is also some other path's parent was a folder entry. What remains is
        // treated as the file list.
        var documentFiles = paths.Where(c => !folders.Contains(c)).ToList();

        PackageGuide? guide;
        if (softwareType.Equals("Unity", StringComparison.OrdinalIgnoreCase))
        {
            // The installed tree can be the package itself, or an editor folder that contains the
            // package. Keep the outermost Assets folder; a deeper one is usually package content.
            string? root = null;
            // Picks the shallowest prefix in front of the first "Assets" segment of each path,
            // measured by slash count, and keeps the earlier one on a tie. For example,
            // "Proj/Assets/a.png" gives the prefix "Proj/" (one slash) and beats
            // "X/Proj/Assets/b.png" with "X/Proj/" (two slashes).
            foreach (var path in documentFiles)
            {
                var parts = path.Split('/');
                var assets = Array.FindIndex(parts, c => c.Equals("Assets", StringComparison.OrdinalIgnoreCase));
                // Skips paths with no Assets segment and paths where "Assets" is the file name
                // itself, since nothing sits below it.
                if (assets < 0 || assets == parts.Length - 1) continue;
                var prefix = assets == 0 ? "" : string.Join('/', parts.Take(assets)) + "/";
                if (root is not null && prefix.Count(c => c == '/') >= root.Count(c => c == '/')) continue;
                root = prefix;
            }
            // With no Assets folder anywhere, a Unity guide cannot be built, so the card keeps its
            // plain summary.
            if (root is null) return null;
            root += "Assets/";

            // Files outside the chosen root are dropped, and the rest are rebased so that they
            // start with "Assets/" as Builder expects.
            var inside = documentFiles
                .Where(c => c.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                .Select(c => "Assets/" + c[root.Length..])
                .ToList();
            // For a library install, nested packages are found by extension among the files,
            // because no scan supplies them.
            var nested = inside.Where(c => c.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase)).ToList();
            guide = new Builder(rules ?? PackageGuideRules.Default, "unity", "Assets", inside, Array.Empty<string>(), false, nested).Build();
        }
        else if (softwareType.StartsWith("Unreal", StringComparison.OrdinalIgnoreCase))
        {
            // Delegates to ForUnreal, so only .uasset and .umap files count toward FileCount here
            // as well.
            guide = ForUnreal(UeAssetSource.FromList(localPath, documentFiles), rules);
        }
        else
        {
            // Any software type other than Unity or one starting with "Unreal" gets no guide.
            return null;
        }
        // A guide that came out empty tells the card nothing; let it fall back to its plain summary.
        return guide.FileCount > 0 ? guide : null;
    }

    /// <summary>
    /// Reads a guide saved as JSON next to a library package. Gives null for a JSON null; a file
    /// that is not a guide throws, and the caller treats that as no guide.
    /// </summary>
    public static PackageGuide? Parse(byte[] json) => System.Text.Json.JsonSerializer.Deserialize<PackageGuide>(json);

    // --- The work ---------------------------------------------------------

    /// <summary>One folder in the tree, built from every file that went through it.</summary>
    private sealed class Node(string name, string path, Node? parent)
    {
        /// <summary>
        /// The folder name as it appears in the path, not normalised. Rule matching normalises it
        /// when needed.
        /// </summary>
        public string Name { get; } = name;
        /// <summary>
        /// The mount name joined with each folder name by "/", for example "Assets/Art/Rocks". This
        /// is the form that Relative turns into a display path.
        /// </summary>
        public string Path { get; } = path;
        public Node? Parent { get; } = parent;
        public Dictionary<string, Node> Children { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Files sitting directly in this folder.</summary>
        public int DirectFiles { get; set; }
        /// <summary>
        /// Every file at or below this folder. The root counts every path that was added.
        /// </summary>
        public int TotalFiles { get; set; }
        /// <summary>
        /// Per-type counts of the same files as TotalFiles, keyed by type id. The rule Expect
        /// checks and the summaries read these.
        /// </summary>
        public Dictionary<string, int> Types { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Recorded for every folder, although none of the shown steps reads it.
        /// </summary>
        public HashSet<string> DirectFileNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds one build's mutable state: the tree and the typed list are filled by Build, so each
    /// instance is meant for a single Build call. A second call would add every path again and
    /// double the counts.
    /// </summary>
    private sealed class Builder(
        PackageGuideRules rules,
        string engine,
        string root,
        IReadOnlyList<string> paths,
        IReadOnlyList<string> documentFiles,
        bool isArchive,
        IReadOnlyList<string> nestedPackages)
    {
        /// <summary>
        /// Caps on the lists. MaxChildren limits rows under the main folder, MaxRows limits the
        /// total folder rows, and MaxScenes limits the scene list.
        /// </summary>
        private const int MaxChildren = 12;
        private const int MaxRows = 18;
        private const int MaxScenes = 50;

        /// <summary>
        /// Only the exact string "unreal" selects the Unreal rules. Every other engine value reads
        /// the Unity rules.
        /// </summary>
        private readonly EngineGuideRules _engine = engine == "unreal" ? rules.Unreal : rules.Unity;
        private readonly bool _unreal = engine == "unreal";

        private readonly Node _root = new(root, root, null);
        /// <summary>
        /// Each path with its type, in input order. Scene and lighting lookups read this list
        /// instead of walking the tree.
        /// </summary>
        private readonly List<(string Path, string Type)> _typed = new();

        public PackageGuide Build()
        {
            // Classification has to happen before Add, because every node on the path counts the
            // file under its type.
            foreach (var path in paths)
            {
                var type = Classify(path);
                _typed.Add((path, type));
                Add(path, type);
            }

            // Scenes and folders are read only after every path has been added, because both
            // depend on the final counts.
            var scenes = FindScenes();
            var (folders, hidden) = FindFolders();
            var first = scenes.FirstOrDefault();

            return new PackageGuide
            {
                Engine = engine,
                Scenes = scenes,
                OpenSteps = first is null ? Array.Empty<string>() : StartSteps(first),
                OpenWarning = first is null ? ""
                    : _unreal ? "要在 UE 的内容浏览器里双击；在 Windows 的文件夹里双击 .umap 文件打不开它。"
                         : "要在 Unity 里双击，不要在 Windows 的文件夹里双击 .unity 文件：那样可能会另开一个 Unity，甚至用错版本打开。",
                UsageHint = first is null ? UsageHint() : "",
                Folders = folders,
                HiddenFolderCount = hidden,
                Notes = BuildNotes(),
                FileCount = paths.Count,
            };
        }

        // --- Classification ------------------------------------------------

        private string Classify(string path)
        {
            // For a name with no extension the result is empty, which matches no extension rule,
            // so such files end up as "other".
            var ext = Path.GetExtension(path);

            // Unreal .uasset files share one extension, so their type comes from the file name
            // prefix. The first rule in order with a matching prefix wins. For example, if a rule
            // lists "SM_", then "SM_Rock.uasset" gets that rule's id.
            if (_unreal && ext.Equals(".uasset", StringComparison.OrdinalIgnoreCase))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                foreach (var type in _engine.Types)
                {
                    if (type.Prefixes.Count > 0
                        && type.Prefixes.Any(c => name.StartsWith(c, StringComparison.OrdinalIgnoreCase)))
                    {
                        return type.Id;
                    }
                }
                return "asset";
            }

            // Only rules without prefixes are matched by extension. This branch handles every
            // Unity file and non-.uasset Unreal files such as .umap.
            foreach (var type in _engine.Types)
            {
                if (type.Prefixes.Count == 0 && type.Exts.Any(c => c.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                    return type.Id;
            }
            return "other";
        }

        private void Add(string path, string type)
        {
            // Empty segments are dropped, so a doubled slash does not create an unnamed folder.
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var node = _root;
            // The root is counted for every file, so root counts describe the whole package.
            Count(node, type);

            // parts[0] is the mount ("Assets" or "Content") — the root node already carries it.
            for (var i = 1; i < parts.Length - 1; i++)
            {
                if (!node.Children.TryGetValue(parts[i], out var child))
                {
                    child = new Node(parts[i], node.Path + "/" + parts[i], node);
                    node.Children[parts[i]] = child;
                }
                node = child;
                Count(node, type);
            }
            node.DirectFiles++;
            node.DirectFileNames.Add(parts[^1]);
        }

        private static void Count(Node node, string type)
        {
            node.TotalFiles++;
            node.Types[type] = node.Types.GetValueOrDefault(type) + 1;
        }

        /// <summary>
        /// Falls back to a generic label for ids that have no rule, such as "asset" and "other".
        /// </summary>
        private string TypeLabel(string typeId)
            => _engine.Types.FirstOrDefault(c => c.Id == typeId)?.Label ?? "其他文件";

        /// <summary>The path with each level as an arrow.</summary>
        private static string Relative(string path) => path.Replace("/", " › ");

        /// <summary>
        /// A path with no slash comes back unchanged, not as an empty string.
        /// </summary>
        private static string ParentOf(string path)
        {
            var slash = path.LastIndexOf('/');
            return slash < 0 ? path : path[..slash];
        }

        // --- Scenes ---------------------------------------------------------

        private List<PackageGuideScene> FindScenes()
        {
            // Scenes are recognised only by type id, so a map or scene file that the rules do not
            // classify as such is never offered.
            var sceneType = _unreal ? "map" : "scene";

            // Orders by score, highest first, then by fewer slashes so shallower scenes come
            // first, then by name ignoring case.
            return _typed
                .Where(c => c.Type == sceneType)
                .Select(c =>
                {
                    var supported = Score(c.Path, out var complete);
                    return (c.Path, supported, complete);
                })
                .OrderByDescending(c => c.supported)
                .ThenBy(c => c.Path.Count(ch => ch == '/'))
                .ThenBy(c => Path.GetFileNameWithoutExtension(c.Path), StringComparer.OrdinalIgnoreCase)
                .Take(MaxScenes)
                .Select(c => new PackageGuideScene(
                    Path.GetFileNameWithoutExtension(c.Path),
                    c.Path,
                    Relative(ParentOf(c.Path)),
                    c.complete))
                .ToList();
        }

        /// <summary>Higher looks more like the demo the project was published with.</summary>
        private int Score(string path, out bool isComplete)
        {
            // The name is lowercased and keywords are then matched case-sensitively against it.
            // The mount segment is skipped, so only folders below Assets or Content affect the
            // score.
            var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            var folders = ParentOf(path).Split('/', StringSplitOptions.None).Skip(1)
                .Select(PackageGuideRules.Normalize).ToList();

            var score = 0;
            isComplete = false;

            // Worked example: a scene named "Demo_Overview" in a folder that matches a keyword
            // scores 120 + 60 = 180. The same scene under an ignored folder scores 180 - 300 =
            // -120 and is not marked complete.
            if (rules.SceneKeywords.Any(c => name.Contains(c, StringComparison.Ordinal)))
            {
                score += name.Contains("overview", StringComparison.Ordinal)
                      || name.Contains("showcase", StringComparison.Ordinal) ? 120 : 100;
                isComplete = true;
            }
            if (folders.Any(c => rules.SceneKeywords.Any(k => c.Contains(k, StringComparison.Ordinal))))
            {
                score += 60;
                isComplete = true;
            }
            if (rules.SceneLowKeywords.Any(c => name.Contains(c, StringComparison.Ordinal)))
                score -= 50;
            // Applied last, so the ignore penalty always clears the complete flag that the earlier
            // checks set.
            if (folders.Any(c => rules.SceneIgnoreFolders.Contains(c)))
            {
                score -= 300;
                isComplete = false;
            }
            return score;
        }

        /// <summary>The steps that bring the first scene up, starting with where it lives.</summary>
        private IReadOnlyList<string> StartSteps(PackageGuideScene scene)
        {
            // Both branches return three steps. The scene's Location (its arrow-joined parent
            // folder) and its Name fill the first two.
            if (!_unreal)
            {
                return new[]
                {
                    $"在 Unity 下方的「Project」窗口里打开「{scene.Location}」",
                    $"双击「{scene.Name}」，场景就打开了",
                    "点上方正中的「▶」（Play）运行，看看实际效果；再点一次停止",
                };
            }
            return new[]
            {
                $"在 UE 的「内容浏览器」里打开「{scene.Location}」",
                $"双击「{scene.Name}」打开关卡。第一次打开要编译着色器，等右下角的进度走完",
                "点上方工具栏的「播放」（Alt + P）在关卡里走一走，按 Esc 停止",
            };
        }

        /// <summary>
        /// The checks run in order and the first that matches decides the hint. Count sums root
        /// counts, so types anywhere in the package qualify.
        /// </summary>
        private string UsageHint()
        {
            if (_unreal)
            {
                if (Count("blueprint", "staticmesh", "skeletalmesh", "niagara", "cascade") > 0)
                    return "素材里没有关卡。在内容浏览器里找到网格体（SM_ 开头）或蓝图（BP_ 开头），直接拖进你的关卡就能用。";
                if (Count("material", "materialinstance", "texture") > 0)
                    return "素材里没有关卡，主要是材质和贴图：把材质拖到关卡里的模型上就能换上。";
                return "素材里没有关卡。在内容浏览器里找到它的文件夹，把要用的东西拖进你的关卡。";
            }

            if (Count("prefab") > 0) return "包里没有场景。在 Project 窗口里找到放预制体的文件夹，把预制体直接拖进你的场景就能用。";
            if (Count("model") > 0) return "包里没有场景，也没有做好的预制体：把模型拖进场景，再给它配上材质。";
            // A package with textures but no materials counts as image-led. With any material
            // present, it falls through to the next checks.
            if (Count("texture") > 0 && Count("material") == 0) return "包里主要是图片：2D 游戏直接把图片拖进场景；3D 的要先做一个材质，把图片放进材质里。";
            if (Count("script") > 0) return "这是代码或工具类的素材：一般先看作者的说明文档，按说明把脚本加到物体上，或者在菜单里找它的工具。";
            return "包里没有场景。导入后在 Project 窗口里找到它的文件夹，把要用的东西拖进你的场景。";
        }

        /// <summary>
        /// The folders worth orienting by, and how many were left out.
        /// </summary>
        private (List<PackageGuideFolder> Folders, int Hidden) FindFolders()
        {
            var rows = new List<PackageGuideFolder>();
            // Only top-level folders, largest first. Files sitting directly under the mount are
            // not part of any row.
            var sizes = _root.Children.Values.OrderByDescending(c => c.TotalFiles).ToList();
            if (sizes.Count == 0) return (rows, 0);

            // When no single non-library folder holds at least half of the non-library files, list the
            // top-level folders as they are.
            var mainTop = sizes.FirstOrDefault(c => !IsLibraryFolder(c));
            var rest = sizes.Where(c => !IsLibraryFolder(c)).Sum(c => c.TotalFiles);

            // A lone top-level folder skips the balance test. If every folder is a library folder,
            // mainTop is null and the flat list is used.
            if (mainTop is null || (sizes.Count > 1 && mainTop.TotalFiles * 2 < rest))
            {
                return (
                    sizes.Take(MaxRows).Select(c => Folder(c, 0, false)).ToList(),
                    Math.Max(0, sizes.Count - MaxRows));
            }

            // Skip through empty layers: if a big root holds nothing but one sub-folder,
            // the interesting part is at the bottom of that chain.
            Node main = mainTop;
            // Descends only while the current folder has no files of its own, exactly one child
            // and no exact rule. It stops before a child that has an exact rule, so a named folder
            // stays visible as a row under main.
            while (main.DirectFiles == 0 && main.Children.Count == 1 && Classify(main, true) is null)
            {
                var next = main.Children.Values.First();
                if (Classify(next, true) is not null) break;
                main = next;
            }

            var hidden = 0;
            // The main folder always takes the first row, so up to 12 children and the remaining
            // siblings share the rest of the 18 rows.
            rows.Add(Folder(main, 0, true));

            var kids = main.Children.Values.ToList();
            // Children whose rule is one of the first two folder rules come first, then children
            // with any other rule, then unmatched ones. Within each group, larger folders come
            // first and then names in alphabetical order.
            var bigKids = kids
                .OrderBy(ClassifyKind)
                .ThenByDescending(c => c.TotalFiles)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var child in bigKids.Take(MaxChildren))
                rows.Add(Folder(child, 1, false));
            hidden += Math.Max(0, bigKids.Count - MaxChildren);

            // The other top-level folders next to the main one still get a line while there is room.
            foreach (var lib in sizes.Where(c => !ReferenceEquals(c, mainTop)))
            {
                if (rows.Count >= MaxRows) { hidden++; continue; }
                rows.Add(Folder(lib, 0, false));
            }

            return (rows, hidden);
        }

        /// <summary>
        /// Matches the normalised folder name against the engine's library folder set.
        /// </summary>
        private bool IsLibraryFolder(Node node) => _engine.LibraryFolders.Contains(PackageGuideRules.Normalize(node.Name));

        /// <summary>Whether any folder between the mount and the file is a library folder.</summary>
        private bool InLibraryFolder(string path) =>
            path.Split('/', StringSplitOptions.None).Skip(1).SkipLast(1)
                .Any(IsLibraryFolder);

        private int ClassifyKind(Node node)
        {
            var rule = Classify(node, false);
            if (rule is null) return 2;
            // IndexOf finds the same rule object that Classify returned from _engine.Folders, so
            // the position there sets the rank. Indices 0 and 1 give 0, later ones give 1.
            return _engine.Folders.IndexOf(rule) > 1 ? 1 : 0;
        }

        /// <summary>One row of the folder list.</summary>
        private PackageGuideFolder Folder(Node node, int depth, bool isMarker)
        {
            // A marker row accepts only an exact name match and never a type-based guess. Other
            // rows fall back from a name match to the dominant asset type.
            var rule = Classify(node, isMarker) ?? (isMarker ? null : TypeFolder(node));
            // Rows at depth 1 show only their own name under the main row. The full arrow path is
            // always passed as the separate location argument.
            var path = isMarker || depth == 0 ? Relative(node.Path) : node.Name;

            var title = rule?.Title ?? "";
            var text = rule?.Text ?? "";

            // The walk promoted this folder to the row to start in, but it matched no rule. The page
            // still has to say what it is.
            if (isMarker && rule is null)
            {
                title = "主文件夹";
                text = _unreal
                    ? "这个素材的东西基本都在这里，导入后在内容浏览器里找它。"
                    : "这个素材的东西基本都在这里，导入后在 Project 窗口里找它。";
            }

            return new PackageGuideFolder(depth, path, Relative(node.Path), title, text, Summarise(node), isMarker);
        }

        /// <summary>
        /// The rule a folder name resolves to. An exact name ranks above a name that starts or ends with
        /// a phrase; the walk into the main folder only accepts an exact name.
        /// </summary>
        private FolderGuideRule? Classify(Node node, bool forMainWalk = false)
        {
            // An empty normalised name matches nothing and gets no rule.
            var name = PackageGuideRules.Normalize(node.Name);
            if (name.Length == 0) return null;

            // A rule applies only when it expects no types or the folder holds at least one file
            // of an expected type. Among applicable rules, the first in list order wins.
            var exact = _engine.Folders.FirstOrDefault(c =>
                (c.Expect.Count == 0 || c.Expect.Any(k => node.Types.GetValueOrDefault(k) > 0)) &&
                c.Names.Contains(name));
            // The main-folder walk and marker rows stop here, so only an exact match counts for
            // them.
            if (exact is not null || forMainWalk)
                return exact;

            // A prefix or suffix match needs a phrase of at least four characters, so short phrases do
            // not match inside unrelated words.
            return _engine.Folders.FirstOrDefault(c => c.Names.Any(k =>
                           k.Length >= 4 && name.StartsWith(k, StringComparison.Ordinal))
                           && (c.Expect.Count == 0 || c.Expect.Any(e => node.Types.GetValueOrDefault(e) > 0)))
                ?? _engine.Folders.FirstOrDefault(c => c.Names.Any(k =>
                           k.Length >= 4 && name.EndsWith(k, StringComparison.Ordinal))
                           && (c.Expect.Count == 0 || c.Expect.Any(e => node.Types.GetValueOrDefault(e) > 0)));
        }

        /// <summary>
        /// What to call a folder whose name says nothing. The asset types inside can.
        /// </summary>
        private FolderGuideRule? TypeFolder(Node node)
        {
            // Single-file folders get no type-based title.
            if (node.TotalFiles < 2) return null;
            var top = node.Types.MaxBy(c => c.Value);

            // A folder with several kinds of asset in it has no single use.
            if (top.Value * 10 < node.TotalFiles * 7) return null;

            // The first rule that lists the dominant type in FromType decides. If no rule lists
            // it, the row has no title.
            return _engine.Folders.FirstOrDefault(c => c.FromType.Contains(top.Key));
        }

        private string Summarise(Node node)
        {
            // Shows the three most common named types. "other" is left out of the list but
            // triggers the trailing marker, as do more than three named types.
            var parts = node.Types
                .Where(c => c.Key != "other")
                .OrderByDescending(c => c.Value)
                .Take(3)
                .Select(c =>
                {
                    var label = TypeLabel(c.Key);
                    // Labels that start with an ASCII letter get a space after the counter word.
                    // Counts are formatted with group separators.
                    return char.IsAsciiLetter(label[0]) ? $"{c.Value:N0} 个 {label}" : $"{c.Value:N0} 个{label}";
                })
                .ToList();

            var more = node.Types.Count(c => c.Key != "other") > 3 || node.Types.ContainsKey("other");
            // When every file is "other", the summary falls back to the folder's total file count.
            return parts.Count == 0 ? $"{node.TotalFiles:N0} 个文件" : string.Join(" · ", parts) + (more ? " 等" : "");
        }

        // --- Notes ----------------------------------------------------------

        private List<PackageGuideNote> BuildNotes()
        {
            var notes = new List<PackageGuideNote>();

            // Readme before anything else.
            var docs = Docs();
            if (docs.Count > 0)
            {
                // Unreal documents stay outside the project. The hint points either to the archive
                // or to the package folder, depending on isArchive.
                var where = _unreal
                    ? (isArchive ? "说明文档不会复制进项目，在压缩包里打开看。" : "说明文档不会复制进项目，在素材的文件夹里打开看。")
                    : "导入后在 Project 窗口里双击就能打开（PDF 会用电脑上的阅读器打开）。";
                notes.Add(new PackageGuideNote("docs", "先看看作者写的说明", where, docs));
            }

            // A .unitypackage inside the package is imported separately, so name each one.
            if (!_unreal && nestedPackages.Count > 0)
            {
                // Lists at most 10 packages, while the title gives the full count.
                var names = nestedPackages.Take(10).Select(NestedPackageLine).ToList();
                notes.Add(new PackageGuideNote(
                    "nested-packages",
                    $"包里还套着 {nestedPackages.Count} 个补充包",
                    "常见的是不同渲染管线的版本、示例内容或扩展。要用的话，导入后在 Project 窗口里双击它，Unity 会再弹出导入窗口，点「Import」。",
                    names));
            }

            // Special folders and baked lighting are Unity concepts, so Unreal guides carry at
            // most the first two notes.
            if (!_unreal)
            {
                var special = SpecialFolders();
                if (special.Count > 0)
                {
                    notes.Add(new PackageGuideNote(
                        "special-folders",
                        "这些文件夹的名字有特殊用途",
                        "Unity 按名字认这几种文件夹，改了名字功能就会失效。不要改名，也不要挪进别的文件夹。",
                        special));
                }

                var baked = Baked();
                if (baked.Count > 0)
                {
                    notes.Add(new PackageGuideNote(
                        "lighting",
                        "烘焙好的光照不要删",
                        "这些文件夹和同名的场景放在一起，存着场景的光照效果。删了场景会变暗，要重新烘焙。",
                        baked));
                }
            }

            return notes;
        }

        private List<string> Docs()
        {
            IReadOnlyList<string> lines;
            if (!_unreal)
            {
                // Unity documents come from the imported paths. Files with a document extension
                // inside library folders are skipped.
                lines = paths.Where(IsDocFile).ToList();
            }
            else
            {
                lines = documentFiles;
            }
            // Drops names that contain the Unicode replacement character and names with an ignore
            // keyword. A .txt file is kept only when it matches a keyword. Keyword matches come
            // first, then PDFs, then shallower paths, and at most five are kept.
            return lines
                .Select(c => (Path: c, Name: Path.GetFileName(c).ToLowerInvariant(), Ext: Path.GetExtension(c).ToLowerInvariant()))
                .Where(c => !c.Name.Contains('�'))
                .Where(WithReadme)
                .Select(ScoreDoc)
                .Where(c => c.Keyword || c.Ext != ".txt")
                .OrderByDescending(c => c.Keyword)
                .ThenBy(c => c.Ext == ".pdf" ? 0 : 1)
                .ThenBy(c => c.Path.Count(ch => ch == '/'))
                .Take(5)
                .Select(DocKeepLine)
                .ToList();
        }

        private List<string> SpecialFolders()
        {
            var lines = new List<string>();
            // Breadth-first, shallow folders before deep ones.
            var queue = new Queue<Node>(_root.Children.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase));
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                var special = rules.Unity.SpecialFolders.FirstOrDefault(c => c.Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase));
                if (special is not null)
                {
                    // Nothing nested inside a recognised one is listed.
                    lines.Add(Relative(node.Path) + "（" + special.Text + "）");
                    continue;
                }
                // Library folders are not searched below, although a library folder whose own name
                // is special is still listed by the check above.
                if (IsLibraryFolder(node)) continue;
                foreach (var child in node.Children.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                    queue.Enqueue(child);
            }
            var kept = lines.Take(5).ToList();
            // Shows five folders and adds one line counting the rest. For example, 8 matches give
            // five lines plus "3 more".
            if (lines.Count > 5) kept.Add($"还有 {lines.Count - 5} 个同类的文件夹");
            return kept;
        }

        private List<string> Baked()
        {
            // Lists each folder, at most six, that holds a lighting data asset or a lightmap file.
            // Folders are deduplicated ignoring case and sorted by name.
            return _typed
                .Where(c =>
                {
                    var name = Path.GetFileName(c.Path);
                    return name.Equals("LightingData.asset", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Lightmap-", StringComparison.OrdinalIgnoreCase);
                })
                .Select(c => ParentOf(c.Path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .Select(Relative)
                .ToList();
        }

        /// <summary>
        /// Reads root counts, which cover every file, and sums them across the given type ids.
        /// </summary>
        private int Count(params string[] types) => types.Sum(c => _root.Types.GetValueOrDefault(c));

        /// <summary>Whether a folder name is one of the engine's library folders.</summary>
        private bool IsLibraryFolder(string name) => _engine.LibraryFolders.Contains(PackageGuideRules.Normalize(name));

        private string NestedPackageLine(string path)
        {
            var lower = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            // The first rule with a keyword found in the lowercased file name supplies the
            // explanation. Without a match, only the arrow path is shown.
            var meaning = rules.Unity.NestedPackages.FirstOrDefault(c =>
                          c.Keywords.Any(k => lower.Contains(k, StringComparison.Ordinal)))?.Text;
            return meaning is null ? Relative(path) : Relative(path) + "：" + meaning;
        }

        private bool IsDocFile(string path) =>
            rules.DocExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && !InLibraryFolder(path);

        private bool WithReadme((string Path, string Name, string Ext) d)
            => !rules.DocIgnoreKeywords.Any(k => d.Name.Contains(k, StringComparison.Ordinal));

        private (string Path, bool Keyword, string Ext) ScoreDoc((string Path, string Name, string Ext) d)
        {
            var keyword = rules.DocKeywords.Any(k => d.Name.Contains(k, StringComparison.Ordinal));
            // A document whose own name has no keyword still ranks as a keyword match when its
            // parent folder's normalised name starts with a document-folder keyword.
            var folderDoc = !keyword
                            && rules.DocFolderKeywords.Any(k =>
                                PackageGuideRules.Normalize(Path.GetFileName(ParentOf(d.Path)))
                                    .StartsWith(k, StringComparison.Ordinal));
            return (d.Path, keyword || folderDoc, d.Ext);
        }

        private string DocKeepLine((string Path, bool Keyword, string Ext) d)
            => _unreal ? d.Path.Replace("/", " › ") : Relative(d.Path);
    }
}
