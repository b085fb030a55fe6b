/*
 * Builds an AssetCard from a folder, .unitypackage, archive or lone model file, and expands search
 * queries into synonyms. AnalyzeAsync runs Analyze on the thread pool. Analyze picks a lister by
 * path kind, then derives counts, sizes, top file types, top folders and capped items from that
 * one entry list. Classify sets content flags and the engine and asset types; only folders then
 * get their engine version read and the collectors fed from disk. Tag scores dictionary words,
 * which the optional feature library may refine. Classify must run before FolderEngineVersion,
 * which reads SoftwareType, and MainDirs must run before Tag, which reads card.MainDirs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace BraroLio.Core.Analysis;

/// <summary>
/// 素材分析器：读出一个素材包（文件夹、.unitypackage、压缩包或单个模型）的文件清单，
/// 判断引擎与版本、统计文件类型，按关键词词典打中英标签，并把预览图和材质交给采集器。
/// </summary>
public sealed class AssetAnalyzer
{
    /// <summary>A listing stops here; a larger tree is a whole drive dropped by mistake.</summary>
    private const int MaxEntries = 200_000;
    /// <summary>
    /// Caps how many files become AssetItems and how many file names Tag scores; FileCount,
    /// TotalSize and the type counts still cover every listed file.
    /// </summary>
    private const int MaxItems = 5_000;
    /// <summary>
    /// 8 MiB (8,388,608 bytes). Larger images are never loaded as previews: this applies both to
    /// the .unitypackage icon and to folder images in FeedFolder.
    /// </summary>
    private const long MaxPreviewBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Path.GetExtension keeps the leading dot, so the entries carry it too, and lookups ignore
    /// case. A lone file with one of these extensions is listed as itself instead of being opened
    /// as an archive.
    /// </summary>
    private static readonly HashSet<string> ModelExtensions = new(StringComparer.OrdinalIgnoreCase) { ".fbx", ".obj", ".blend", ".glb", ".gltf", ".max", ".ma", ".mb", ".3ds", ".dae" };
    private static readonly HashSet<string> TextureExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".tif", ".tiff", ".exr", ".hdr", ".bmp" };
    /// <summary>
    /// Only PNG and JPEG files are read as folder previews; other texture formats count toward
    /// HasTexture but are never offered as images.
    /// </summary>
    private static readonly HashSet<string> PreviewExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg" };
    /// <summary>
    /// Any single file with one of these extensions makes the package Unity, and this is checked
    /// before the Unreal set. So a stray .meta file or .asset file in an Unreal folder still yields
    /// "Unity".
    /// </summary>
    private static readonly HashSet<string> UnityExtensions = new(StringComparer.OrdinalIgnoreCase) { ".unity", ".prefab", ".mat", ".meta", ".asset", ".controller", ".anim", ".shadergraph", ".unitypackage" };
    private static readonly HashSet<string> UnrealExtensions = new(StringComparer.OrdinalIgnoreCase) { ".uasset", ".umap", ".uproject", ".uplugin" };
    /// <summary>
    /// Splits on every run of characters other than ASCII letters, digits and CJK ideographs
    /// U+4E00–U+9FFF, and at each lower-to-upper case step. For example, "RockPack_v2" gives
    /// "Rock", "Pack" and "v2", while "HDRSky" stays whole because R to S is upper-to-upper.
    /// </summary>
    private static readonly Regex WordSplitter = new(@"[^A-Za-z0-9\u4e00-\u9fff]+|(?<=[a-z])(?=[A-Z])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the first non-space token after the key, so a line "m_EditorVersion: X" yields "X";
    /// trailing text on that line is ignored.
    /// </summary>
    private static readonly Regex EditorVersion = new(@"m_EditorVersion:\s*(\S+)", RegexOptions.CultureInvariant);

    /// <summary>
    /// 把搜索词扩展成同义词：中文词给出对应的英文词，英文词给出中文标签，并带上通用翻译。
    /// 原词不在结果里；例如“树木”给出 tree、pine、forest…，“tree”给出“树木”。
    /// </summary>
    public static IReadOnlyList<string> ExpandSearchTerms(string query)
    {
        // The result never contains the trimmed query itself; a blank query returns this empty
        // list.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return result;
        }

        var trimmed = query.Trim();
        // The whole trimmed query is looked up first, then each split word. Distinct keeps the
        // first copy ignoring case, so "Dark Forest" yields "Dark Forest", "Dark", "Forest", and a
        // one-word query is looked up once. Empty pieces from leading separators are dropped.
        var words = WordSplitter.Split(trimmed).Where(word => word.Length > 0).Prepend(trimmed).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var word in words)
        {
            if (KeywordDictionary.ZhToTerms.TryGetValue(word, out var terms))
            {
                result.AddRange(terms);
            }

            // Both languages of the entry are added. A term equal to the whole query is removed at
            // the end, but one equal only to a split word stays in the result.
            if (KeywordDictionary.ByTerm.TryGetValue(word, out var entry))
            {
                result.Add(entry.Zh);
                result.Add(entry.En);
            }

            // The property pattern adds the translation only when it is not null.
            if (GenericTranslationDictionary.TryTranslateWord(word) is { } zh)
            {
                result.Add(zh);
            }
        }

        // This lookup runs once on the whole trimmed query, not per word.
        result.AddRange(GenericTranslationDictionary.FindEnglish(trimmed));
        // Drops blanks and the query itself, then removes case-insensitive duplicates while
        // keeping first-seen order, so dictionary hits stay ahead of generic translations.
        return result
            .Where(term => !string.IsNullOrWhiteSpace(term) && !term.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A file or folder path holding nothing to tag: system and VCS leftovers, engine caches and
    /// build output.
    /// </summary>
    internal static bool IsNoisePath(string path) => path
        .Replace('\\', '/')
        .Split('/', StringSplitOptions.RemoveEmptyEntries)
        .Any(segment => NoiseSegments.Contains(segment) || segment.StartsWith('.'));

    /// <summary>
    /// Matched against whole path segments, ignoring case, so "Assets/Library/x.png" counts as
    /// noise while "MyLibrary" does not. IsNoisePath also flags every segment that starts with '.',
    /// so dot-folders and dot-files need no entry here.
    /// </summary>
    private static readonly HashSet<string> NoiseSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "__MACOSX", "Thumbs.db", "desktop.ini", "Library", "Temp", "Logs", "obj", "Intermediate",
        "Saved", "DerivedDataCache", "Binaries", "node_modules"
    };

    /// <summary>
    /// The token passed to Task.Run only stops a start that has not yet happened. Later
    /// cancellation comes from ThrowIfCancellationRequested inside the listers, which is thrown
    /// with the same token, so the task ends as canceled.
    /// </summary>
    public Task<AssetCard> AnalyzeAsync(string path, AnalysisOptions options) =>
        Task.Run(() => Analyze(path, options), options.CancellationToken);

    private static AssetCard Analyze(string path, AnalysisOptions options)
    {
        var token = options.CancellationToken;
        // Background intake walks the package at below-normal priority.
        using var scope = options.LowPriority ? ErrorDoctor.DiskScanScope.Enter() : null;
        var isFile = File.Exists(path);
        // TrimEnd lets a folder path with a trailing separator still give its name: "Packs/Rocks/"
        // gives "Rocks". The title drops the text after the last dot, so a folder named "Pack.v2"
        // gets the title "Pack". Folders get a PackageFileSize of 0.
        var card = new AssetCard
        {
            LocalPath = path,
            OriginalFileName = Path.GetFileName(path.TrimEnd('/', '\\')),
            Title = Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\')),
            PackageFileSize = isFile ? new FileInfo(path).Length : 0,
            Status = "已分析"
        };

        var extension = Path.GetExtension(path);
        // Only an existing file with this extension goes to the tar reader; a folder whose name
        // ends in it is listed as a folder.
        var unityPackage = isFile && extension.Equals(".unitypackage", StringComparison.OrdinalIgnoreCase);
        List<PackageFileEntry> entries;
        if (!isFile)
        {
            entries = ListFolder(path, token);
        }
        else if (unityPackage)
        {
            entries = ListUnityPackage(path, options.Previews, token);
        }
        else if (ModelExtensions.Contains(extension))
        {
            // A lone model file becomes a single entry named after itself, with the file's own
            // size.
            entries = [new PackageFileEntry { RelativePath = card.OriginalFileName, Size = card.PackageFileSize }];
        }
        else
        {
            // Every other file, whatever its extension, is opened as an archive.
            entries = ListArchive(path, token);
        }

        // Listing is the only step reported before completion, so progress jumps 0.5 → 1 with
        // nothing in between.
        options.Progress?.Report(0.5);
        // For a .unitypackage, IsDirectory was inferred in ListUnityPackage from a GUID folder
        // that has a pathname but no asset.
        var files = entries.Where(entry => !entry.IsDirectory).ToList();
        card.FileCount = files.Count;
        card.FolderCount = entries.Count(entry => entry.IsDirectory);
        // Sums the listed sizes, so for archives and .unitypackages this is the unpacked content
        // size, while PackageFileSize stays the size of the file on disk.
        card.TotalSize = files.Sum(file => file.Size);
        // Extensions are lower-cased so ".PNG" and ".png" merge, files without an extension are
        // left out, and the 12 most frequent are kept. Ties keep first-seen order because
        // OrderByDescending is stable.
        card.MainFileTypes = files
            .GroupBy(file => Path.GetExtension(file.RelativePath).ToLowerInvariant())
            .Where(group => group.Key.Length > 0)
            .OrderByDescending(group => group.Count())
            .Take(12)
            .ToDictionary(group => group.Key, group => group.Count());
        // Root-level files give no folder. "Assets/Rocks/a.fbx" gives "Assets/Rocks", while
        // "Assets/a.fbx" gives "Assets". The 12 most common folders are kept.
        card.MainDirs = MainDirs(files);
        // Takes the first MaxItems files in listing order; FileCount above still holds the full
        // count.
        card.Items = files.Take(MaxItems).Select(file => new AssetItem
        {
            AssetCardId = card.Id,
            RelativePath = file.RelativePath,
            OriginalName = Path.GetFileName(file.RelativePath),
            FileType = Path.GetExtension(file.RelativePath).ToLowerInvariant(),
            Size = file.Size
        }).ToList();

        // Runs before FolderEngineVersion, which reads the SoftwareType set here.
        Classify(card, files, unityPackage);
        // Only a folder can be read file by file by relative path. A .unitypackage contributes
        // just its icon, collected while listing, and archives feed no collector at all.
        if (!isFile)
        {
            card.SoftwareVersion = FolderEngineVersion(path, card.SoftwareType);
            FeedFolder(path, files, options, token);
        }

        Tag(card, files);
        // The downloaded feature library refines the tags when it can be opened; without it the
        // built-in dictionaries above stand alone.
        if (FeatureLibraryLoader.Load() is { } library)
        {
            // Distinct parent folders of files, written with '/' because GetDirectoryName can
            // return platform separators. Root-level files give an empty name and are dropped.
            var folders = files
                .Select(file => Path.GetDirectoryName(file.RelativePath)?.Replace('\\', '/') ?? "")
                .Where(folder => folder.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            new SemanticAnalysisEnhancer(library).Enhance(card, files, folders);
        }
        // Fixed values: 0.4 for an unknown engine, 0.85 for everything else.
        card.Confidence = card.SoftwareType is "Unknown" ? 0.4 : 0.85;
        // An empty package still returns a card, carrying this message instead of throwing.
        if (card.FileCount == 0)
        {
            card.AnalysisError = "包里没有找到文件";
        }

        options.Progress?.Report(1);
        return card;
    }

    private static List<PackageFileEntry> ListFolder(string root, CancellationToken token)
    {
        // IgnoreInaccessible skips unreadable folders instead of throwing. Setting
        // AttributesToSkip to ReparsePoint alone keeps links and junctions out of the walk, but
        // also replaces the default skip of hidden and system entries, so those are listed.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var entries = new List<PackageFileEntry>();
        foreach (var info in new DirectoryInfo(root).EnumerateFileSystemInfos("*", options))
        {
            token.ThrowIfCancellationRequested();
            // Folders count toward the 200,000 cap too. Reaching it truncates the list without any
            // mark on the card.
            if (entries.Count >= MaxEntries)
            {
                break;
            }

            // Relative paths use '/' so the rest of the analyzer can split on one separator.
            var relative = Path.GetRelativePath(root, info.FullName).Replace('\\', '/');
            entries.Add(info is FileInfo file
                ? new PackageFileEntry { RelativePath = relative, Size = file.Length }
                : new PackageFileEntry { RelativePath = relative, IsDirectory = true });
        }

        return entries;
    }

    /// <summary>
    /// A .unitypackage is a gzip tar: each asset sits in a GUID folder with its "pathname" and
    /// "asset" files; the package icon is ".icon.png" at the top.
    /// </summary>
    private static List<PackageFileEntry> ListUnityPackage(string path, PackagePreviewCollector? previews, CancellationToken token)
    {
        // Both maps are keyed by the GUID folder name: names maps it to the asset's project path,
        // and sizes maps it to the byte size of its "asset" file.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // The reader is forward-only, so each entry's data must be consumed while it is current.
        // That is why the icon bytes and the pathname text are read at once.
        using (var stream = File.OpenRead(path))
        using (var reader = ReaderFactory.OpenReader(stream, new ReaderOptions()))
        {
            while (reader.MoveToNextEntry())
            {
                token.ThrowIfCancellationRequested();
                // TrimStart strips every leading '.' and '/'. "./guid/pathname" becomes
                // "guid/pathname", and ".icon.png" becomes "icon.png", which is the name compared
                // below.
                var key = (reader.Entry.Key ?? "").Replace('\\', '/').TrimStart('.', '/');
                if (reader.Entry.IsDirectory)
                {
                    continue;
                }

                // slash > 0 means the key sits under a GUID folder. The remainder must match
                // exactly, so "guid/asset.meta" matches neither "pathname" nor "asset" and is
                // skipped.
                var slash = key.IndexOf('/');
                if (key.Equals("icon.png", StringComparison.OrdinalIgnoreCase) && reader.Entry.Size <= MaxPreviewBytes)
                {
                    // The icon goes in under an empty key with rank 0; an icon over
                    // MaxPreviewBytes is skipped.
                    previews?.Add("", [new PackagePreviewImage(".icon.png", ReadEntry(reader), PackagePreviewKind.PackageIcon, 0)]);
                }
                else if (slash > 0 && key[(slash + 1)..] == "pathname")
                {
                    using var text = new StreamReader(reader.OpenEntryStream());
                    // Only the first line is taken, trimmed. A blank first line makes the asset
                    // drop out of the result below.
                    names[key[..slash]] = (text.ReadLine() ?? "").Trim();
                }
                else if (slash > 0 && key[(slash + 1)..] == "asset")
                {
                    sizes[key[..slash]] = reader.Entry.Size;
                }
            }
        }

        // Only GUIDs with a non-blank pathname produce entries. One with a pathname but no asset
        // file becomes a directory of size 0, and an asset without a pathname is dropped.
        return names
            .Where(pair => pair.Value.Length > 0)
            .Select(pair => new PackageFileEntry
            {
                RelativePath = pair.Value,
                Size = sizes.GetValueOrDefault(pair.Key),
                IsDirectory = !sizes.ContainsKey(pair.Key)
            })
            .ToList();
    }

    /// <summary>
    /// Loads the whole entry into memory; the only caller checks the size against MaxPreviewBytes
    /// first.
    /// </summary>
    private static byte[] ReadEntry(IReader reader)
    {
        using var buffer = new MemoryStream();
        using var entry = reader.OpenEntryStream();
        entry.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static List<PackageFileEntry> ListArchive(string path, CancellationToken token)
    {
        using var archive = ArchiveFactory.OpenArchive(path, new ReaderOptions());
        var entries = new List<PackageFileEntry>();
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            if (entries.Count >= MaxEntries)
            {
                break;
            }

            // Trims slashes at both ends, so a directory key "dir/" becomes "dir", and entries
            // whose key ends up empty are skipped.
            var key = (entry.Key ?? "").Replace('\\', '/').Trim('/');
            if (key.Length > 0)
            {
                entries.Add(new PackageFileEntry { RelativePath = key, Size = entry.Size, IsDirectory = entry.IsDirectory });
            }
        }

        return entries;
    }

    /// <summary>Top folders, skipping the engine's own "Assets"/"Content" level.</summary>
    private static List<string> MainDirs(List<PackageFileEntry> files) => files
        .Select(file => file.RelativePath.Split('/'))
        .Where(parts => parts.Length > 1)
        .Select(parts => parts[0] is "Assets" or "Content" && parts.Length > 2 ? parts[0] + "/" + parts[1] : parts[0])
        .GroupBy(dir => dir, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(group => group.Count())
        .Take(12)
        .Select(group => group.Key)
        .ToList();

    private static void Classify(AssetCard card, List<PackageFileEntry> files, bool unityPackage)
    {
        // Segment matches by substring, so "Materials" or "MyMaterialPack" sets HasMaterial. It
        // also tests the file name, since the whole path is split.
        bool Any(Func<string, bool> test) => files.Any(file => test(file.RelativePath));
        bool Ext(string path, HashSet<string> set) => set.Contains(Path.GetExtension(path));
        bool Segment(string path, string name) => path.Split('/').Any(part => part.Contains(name, StringComparison.OrdinalIgnoreCase));

        card.HasScene = Any(p => p.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".umap", StringComparison.OrdinalIgnoreCase));
        card.HasModel = Any(p => Ext(p, ModelExtensions));
        card.HasTexture = Any(p => Ext(p, TextureExtensions));
        card.HasMaterial = Any(p => p.EndsWith(".mat", StringComparison.OrdinalIgnoreCase) || Segment(p, "Material"));
        card.HasScriptOrBlueprint = Any(p => p.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(p).StartsWith("BP_", StringComparison.OrdinalIgnoreCase));
        card.HasPlugin = Any(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".uplugin", StringComparison.OrdinalIgnoreCase) || Segment(p, "Plugins"));
        card.HasAnimation = Any(p => p.EndsWith(".anim", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".controller", StringComparison.OrdinalIgnoreCase) || Segment(p, "Animation"));
        card.HasVfx = Any(p => Segment(p, "VFX") || Segment(p, "Particle") || p.EndsWith(".vfx", StringComparison.OrdinalIgnoreCase));
        // Unlike Segment, UI needs an exact folder or file name, so "Build" or "GUIDE" never
        // match.
        card.HasUi = Any(p => p.Split('/').Any(part => part.Equals("UI", StringComparison.OrdinalIgnoreCase) || part.Equals("GUI", StringComparison.OrdinalIgnoreCase)));
        card.HasReadme = Any(p => Path.GetFileName(p).StartsWith("readme", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));

        // Priority chain: Unity, then Unreal, ThreeD, Texture, Plugin and Unknown. "Texture" needs
        // every file to be a texture or a .txt: PNGs plus a readme.pdf fail that test and, with no
        // plugin, end up "Unknown".
        card.SoftwareType = unityPackage || Any(p => Ext(p, UnityExtensions)) ? "Unity"
            : Any(p => Ext(p, UnrealExtensions)) ? "UnrealEngine"
            : card.HasModel ? "ThreeD"
            : card.HasTexture && files.All(file => Ext(file.RelativePath, TextureExtensions) || file.RelativePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) ? "Texture"
            : card.HasPlugin ? "Plugin"
            : "Unknown";
        // The first true flag wins. A folder with .fbx files and a Particle folder is "模型",
        // because HasModel is checked before HasVfx.
        card.AssetType = card.HasScene ? "场景"
            : card.HasModel ? "模型"
            : card.HasVfx ? "特效"
            : card.HasScriptOrBlueprint || card.HasPlugin ? "工具插件"
            : card.HasTexture ? "贴图材质"
            : "不确定";
    }

    /// <summary>Unity's ProjectVersion.txt or a .uproject's EngineAssociation; "" when neither is there.</summary>
    private static string FolderEngineVersion(string root, string softwareType)
    {
        // Only I/O, access and JSON failures are swallowed into "".
        try
        {
            // Looks only in the root's ProjectSettings, so a project nested deeper in the folder
            // gives no version.
            if (softwareType == "Unity" && File.Exists(Path.Combine(root, "ProjectSettings", "ProjectVersion.txt")))
            {
                var match = EditorVersion.Match(File.ReadAllText(Path.Combine(root, "ProjectSettings", "ProjectVersion.txt")));
                return match.Success ? match.Groups[1].Value : "";
            }

            // EnumerateFiles searches only the top folder; a .uproject in a subfolder is not
            // found.
            if (softwareType == "UnrealEngine" && Directory.EnumerateFiles(root, "*.uproject").FirstOrDefault() is { } project)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(project));
                return document.RootElement.TryGetProperty("EngineAssociation", out var engine) ? engine.GetString() ?? "" : "";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return "";
    }

    /// <summary>Materials go to the pipeline collector; preview-named images of a folder go to the preview collector.</summary>
    private static void FeedFolder(string root, List<PackageFileEntry> files, AnalysisOptions options, CancellationToken token)
    {
        // The loop also checks cancellation when there is no pipeline collector; each .mat goes to
        // the collector under an empty key with its full path and size.
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            if (file.RelativePath.EndsWith(".mat", StringComparison.OrdinalIgnoreCase))
            {
                options.Pipelines?.AddMaterial("", Path.Combine(root, file.RelativePath), file.Size);
            }
        }

        if (options.Previews is null)
        {
            return;
        }

        // Incremented only after a successful read, so ranks stay 0, 1, 2… even when a candidate
        // fails.
        var rank = 0;
        // Picks PNG and JPEG files up to MaxPreviewBytes. Preview-named files come first, then
        // shallower paths by '/' count, with listing order kept among ties. The cap is applied
        // before reading, so an unreadable candidate is not replaced by another.
        foreach (var file in files
            .Where(file => PreviewExtensions.Contains(Path.GetExtension(file.RelativePath)) && file.Size <= MaxPreviewBytes)
            .OrderBy(file => PreviewRank(file.RelativePath))
            .ThenBy(file => file.RelativePath.Count(c => c == '/'))
            .Take(AssetIntakeService.PreviewCandidates))
        {
            try
            {
                // Reads the whole image into memory; the size filter above bounds it.
                var data = File.ReadAllBytes(Path.Combine(root, file.RelativePath));
                options.Previews.Add("", [new PackagePreviewImage(file.RelativePath, data, PackagePreviewKind.PackageCapture, rank++)]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An image that cannot be read is simply not offered as a preview.
            }
        }
    }

    /// <summary>Images named like previews or screenshots come first.</summary>
    private static int PreviewRank(string path)
    {
        // Substring match on the name without its extension, ignoring case: "cover_01" and
        // "Thumbnail" rank 0, and so does "discover", which contains "cover".
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Contains("preview", StringComparison.OrdinalIgnoreCase) || name.Contains("screenshot", StringComparison.OrdinalIgnoreCase)
            || name.Contains("thumb", StringComparison.OrdinalIgnoreCase) || name.Contains("cover", StringComparison.OrdinalIgnoreCase)
            ? 0
            : 1;
    }

    /// <summary>
    /// Words of the title, folders and file names are looked up in the keyword dictionary; the
    /// title's words count most. The first six of each language are the primary tags.
    /// </summary>
    private static void Tag(AssetCard card, List<PackageFileEntry> files)
    {
        var scores = new Dictionary<KeywordEntry, int>();
        // Words of one character are ignored, which also drops every single CJK character.
        void Count(string text, int weight)
        {
            foreach (var word in WordSplitter.Split(text).Where(word => word.Length > 1))
            {
                if (KeywordDictionary.ByTerm.TryGetValue(word, out var entry))
                {
                    // Weights add per occurrence. A dictionary word in the title weighs 20, as
                    // much as four main folders or twenty file names containing it.
                    scores[entry] = scores.GetValueOrDefault(entry) + weight;
                }
            }
        }

        Count(card.Title, 20);
        foreach (var directory in card.MainDirs)
        {
            Count(directory, 5);
        }

        // Only the same first MaxItems files that became Items are scored.
        foreach (var file in files.Take(MaxItems))
        {
            Count(Path.GetFileNameWithoutExtension(file.RelativePath), 1);
        }

        var ranked = scores.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).ToList();
        // Chinese tags are deduplicated exactly and English tags ignoring case, each capped at 20.
        // When entries share a translation, the two lists can differ in length and no longer line
        // up.
        card.ZhTags = ranked.Select(entry => entry.Zh).Distinct().Take(20).ToList();
        card.EnTags = ranked.Select(entry => entry.En).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
        // Nine tags, for example, give six primary and three secondary. The detected lists are
        // copies of the full lists.
        card.PrimaryZhTags = card.ZhTags.Take(6).ToList();
        card.PrimaryEnTags = card.EnTags.Take(6).ToList();
        card.SecondaryZhTags = card.ZhTags.Skip(6).ToList();
        card.SecondaryEnTags = card.EnTags.Skip(6).ToList();
        card.DetectedZhTags = card.ZhTags.ToList();
        card.DetectedEnTags = card.EnTags.ToList();
    }
}
