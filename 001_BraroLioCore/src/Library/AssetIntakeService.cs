/*
 * Turns paths dropped by the user into library intake candidates, and then into library items.
 * FindCandidates filters the input paths and walks folders through CollectCandidates.
 * IsProjectRoot, ContainsPackageFile, IsNonEmptyAssetFolder and HasLooseAssetFiles decide whether
 * a folder is taken whole or searched deeper, and every candidate is normalized and deduplicated.
 * AnalyzeAsync runs the analyzer on one candidate and reads what the preview and pipeline
 * collectors gathered. It yields either one item for the whole source or one item per sub-card,
 * and reports failures as data rather than exceptions. ResolveSource maps a local path back to its
 * source, and AssetExtras carries the per-item metadata filled here.
 */
using System.IO;
using System.Text.RegularExpressions;
using BraroLio.Core.Analysis;
using BraroLio.Core.Models;

namespace BraroLio.Core.Library;

/// <summary>资产入库服务。分析器负责解析，本服务只负责候选查找与入库编排。</summary>
public sealed class AssetIntakeService
{
    /// <summary>入库后自动展开的预览候选数量。</summary>
    public const int PreviewCandidates = 12;

    /// <summary>
    /// 当前预览体系的版本号。缩略图换新的规则变了，已缓存的旧缩略图就得重抽。
    /// 每条入库时记下自己所属的这一版，那一版不是当前的，就算过期、提示领取重抽。
    /// </summary>
    public const int PreviewVersion = 2;

    /// <summary>找候选时的数量上限。超过就多半是误拖进了一整个盘，继续摘取既慢又没意义。</summary>
    private const int MaxCandidates = 2000;

    /// <summary>
    /// Archive-style inputs. IsSupportedFile, CollectCandidates, ContainsPackageFile and
    /// IsAssetRelatedFile all read this set, and it matches extensions including the dot, ignoring
    /// case.
    /// </summary>
    private static readonly HashSet<string> PackageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".unitypackage",
        ".zip",
        ".rar",
        ".7z"
    };

    /// <summary>可以直接入库的单个模型文件。</summary>
    private static readonly HashSet<string> SingleModelExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fbx",
        ".obj",
        ".glb",
        ".gltf",
        ".blend"
    };

    /// <summary>素材工程里常见的文件夹名。</summary>
    private static readonly string[] AssetFolderMarkers =
        ["Assets", "Content", "Plugins", "Source", "Materials", "Textures", "Scenes", "Prefabs", "Models", "Meshes", "Animations"];

    /// <summary>资产内部的文件种类。</summary>
    private static readonly HashSet<string> AssetFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fbx", ".obj", ".glb", ".gltf", ".blend", ".uasset", ".umap", ".prefab", ".unity", ".mat",
        ".png", ".jpg", ".jpeg", ".tga", ".psd", ".tif", ".exr", ".wav", ".ogg", ".mp3", ".anim"
    };

    /// <summary>UE 素材库条目文件夹的命名样式：以 V 加数字结尾。</summary>
    private static readonly Regex VaultEntryName = new(@"V\d+$", RegexOptions.CultureInvariant);

    /// <summary>标题前的层级前缀，比如 [总包]、[子包]、[二级子包]。</summary>
    private static readonly Regex LevelPrefix = new(@"^\s*\[(总包|子包|[二三四五六七八九十\d]+级子包)\]\s*", RegexOptions.CultureInvariant);

    /// <summary>
    /// The only instance state. AnalyzeAsync is the only member that needs an instance, and every
    /// other helper is static.
    /// </summary>
    private readonly AssetAnalyzer _analyzer = new();

    /// <summary>判定一个文件能不能直接入库：压缩包或单个模型文件。</summary>
    public static bool IsSupportedFile(string path)
        => PackageExtensions.Contains(Path.GetExtension(path))
        || SingleModelExtensions.Contains(Path.GetExtension(path));

    /// <summary>把分析时的异常转换成给用户看的失败原因。</summary>
    private static string DescribeFailure(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "没有权限读取这个文件",
        IOException io when io.Message.Contains("being used", StringComparison.OrdinalIgnoreCase) => "文件正被别的程序占用",
        IOException io when io.Message.Contains("磁盘可用空间不足", StringComparison.Ordinal) => "C 盘空间不够，没法临时展开压缩包",
        NotSupportedException or TimeoutException => ex.Message.TrimEnd('。'),
        _ => "文件可能已损坏或需要解压密码"
    };

    /// <summary>
    /// 从一批路径里找出能入库的候选来。
    /// 自身就是一个工程的文件夹会整个入库；其余的往下找压缩包和素材文件夹。
    /// </summary>
    public static List<string> FindCandidates(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        // Holds normalized paths in the order they were found. The case-insensitive set alongside
        // it keeps a folder reached twice from being listed twice.
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Normalizes before the duplicate check, so "D:\Pack\" and "D:\Pack" count once. After
        // 2000 entries further adds are dropped silently, but the folder walk itself still
        // continues.
        void Add(string candidate)
        {
            var key = NormalizePath(candidate);
            if (result.Count >= MaxCandidates || !seen.Add(key))
            {
                return;
            }

            result.Add(key);
        }

        // Existing files are kept only if supported; FindUnsupported reports the rest separately.
        // Paths that no longer exist are skipped without notice.
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(path))
            {
                if (IsSupportedFile(path))
                {
                    Add(path);
                }
                continue;
            }

            if (!Directory.Exists(path))
            {
                continue;
            }

            // The count before recursion shows whether this input contributed anything. A folder
            // whose finds were all duplicates also leaves the count unchanged.
            var beforeCount = result.Count;
            // A project folder with packages at its top level is not taken whole, so its packages
            // become separate candidates through CollectCandidates instead.
            if (IsProjectRoot(path) && !ContainsPackageFile(path))
            {
                // 整个工程入库，不需要再拆它内部的文件。
                Add(path);
                continue;
            }

            // Depth starts at 0 for the input folder itself.
            CollectCandidates(path, 0, Add, cancellationToken);

            // 没找到任何候选、而自身又直接放着素材文件时，整个文件夹算一条候选。
            if (result.Count == beforeCount && HasLooseAssetFiles(path))
            {
                Add(path);
            }
        }

        return result;
    }

    /// <summary>不能入库的文件，用来提示用户。</summary>
    public static IReadOnlyList<string> FindUnsupported(IEnumerable<string> paths)
        => paths.Where(p => File.Exists(p) && !IsSupportedFile(p)).ToList();

    /// <summary>在一个文件夹里找入库候选：这层的压缩包，以及工程或素材文件夹；其余的子文件夹继续往下找。</summary>
    private static void CollectCandidates(string folder, int depth, Action<string> add, CancellationToken cancellationToken)
    {
        IEnumerable<string> files;
        IEnumerable<string> directories;
        try
        {
            // Recursion is done by hand rather than through RecurseSubdirectories so that depth
            // can be limited and each subfolder classified first. System-attributed entries are
            // skipped.
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.System
            };
            // Only package files at this level are kept. ToList runs the enumeration inside the
            // try, so listing errors are caught here.
            files = Directory.EnumerateFiles(folder, "*", options)
                .Where(f => PackageExtensions.Contains(Path.GetExtension(f)))
                .ToList();
            directories = Directory.EnumerateDirectories(folder, "*", options).ToList();
        }
        catch
        {
            // A folder that cannot be listed contributes nothing and never stops the overall
            // search.
            return;
        }

        // 这层自己的压缩包：个个都入库。
        foreach (var file in files.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            add(file);
        }

        // Files and folders are sorted with a case-insensitive culture comparer, so candidate
        // order does not depend on file-system enumeration order.
        foreach (var directory in directories.OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Junctions and symbolic links are not followed. A folder whose attributes cannot be
            // read is treated as a reparse point and skipped too.
            if (IsReparsePoint(directory))
            {
                continue;
            }

            // 它自己就是完整的工程：算一条候选。
            if (IsProjectRoot(directory) && !ContainsPackageFile(directory))
            {
                add(directory);
                continue;
            }

            // 不为空的 Content 或 Assets 文件夹：算一条候选。
            if (IsNonEmptyAssetFolder(directory))
            {
                add(directory);
                continue;
            }

            // 其余的文件夹接着往下找，层数加一。
            if (depth < 3)
            {
                // Tracing the depth: the input is read at 0, and its subfolders are read at 1, 2
                // and 3. Packages are found down to four levels below the input, and folders at
                // the fourth level can still be added as projects but are not entered.
                CollectCandidates(directory, depth + 1, add, cancellationToken);
            }
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Looks only at the folder's own top level, not below. A listing error counts as no package.
    /// </summary>
    private static bool ContainsPackageFile(string directory)
    {
        try
        {
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
            return Directory.EnumerateFiles(directory, "*", options)
                .Any(file => PackageExtensions.Contains(Path.GetExtension(file)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only folders named Content or Assets qualify. Any entry makes them non-empty, even a single
    /// empty subfolder.
    /// </summary>
    private static bool IsNonEmptyAssetFolder(string directory)
    {
        var name = Path.GetFileName(directory);
        if (!name.Equals("Content", StringComparison.OrdinalIgnoreCase) && !name.Equals("Assets", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return Directory.EnumerateFileSystemEntries(directory).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>文件夹本身是不是一个工程：带素材文件夹、工程文件，或者 data/Content。</summary>
    internal static bool IsProjectRoot(string path)
    {
        // Looks at no more than the first 300 entries, so a marker listed after them is not seen.
        // Any error means "not a project".
        try
        {
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
            var names = Directory.EnumerateFileSystemEntries(path, "*", options)
                .Take(300)
                .Select(entry => Path.GetFileName(entry))
                .Where(name => !string.IsNullOrEmpty(name))
                .ToList();

            // A marker name must be a directory. A file called "Assets" does not make the folder a
            // project.
            if (names.Any(name => AssetFolderMarkers.Any(marker => marker.Equals(name, StringComparison.OrdinalIgnoreCase))
                                  && Directory.Exists(Path.Combine(path, name))))
            {
                return true;
            }

            // A Unity scene file at the top level is enough on its own.
            if (names.Any(name => name.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase)
                                  || name.EndsWith(".uplugin", StringComparison.OrdinalIgnoreCase)
                                  || name.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // The third form is the Unreal vault layout, which ApplyContainerName also relies on.
            return Directory.Exists(Path.Combine(path, "data", "Content"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>文件是不是属于素材工程的一部分。</summary>
    internal static bool IsAssetRelatedFile(string path)
    {
        // The extension includes the dot, and a file without one gives an empty string, which
        // matches nothing here.
        var extension = Path.GetExtension(path);
        return AssetFileExtensions.Contains(extension)
            || PackageExtensions.Contains(extension)
            || extension.Equals(".uexp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".uproject", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".uplugin", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".meta", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".asset", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".shader", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".hdr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>一层文件夹自身直接放着至少两个素材文件。</summary>
    private static bool HasLooseAssetFiles(string directory)
    {
        // Only the first 500 files are counted, and package files do not count as asset files.
        try
        {
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
            return Directory.EnumerateFiles(directory, "*", options)
                .Take(500)
                .Count(file => AssetFileExtensions.Contains(Path.GetExtension(file))) >= 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>统一路径写法：完整路径，去掉末尾的分隔符。</summary>
    public static string NormalizePath(string path)
    {
        try
        {
            // GetFullPath resolves relative paths against the process's current directory. When it
            // throws on a malformed path, the trimmed input is returned unchanged.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>把一个路径分析成入库条目，失败的记到 Failures。</summary>
    public async Task<IntakeResult> AnalyzeAsync(string path, CancellationToken cancellationToken = default, IProgress<double>? progress = null)
    {
        // The result is always returned. Missing paths and analysis errors become entries in
        // Failures instead of exceptions.
        var result = new IntakeResult { SourcePath = path };
        // Trailing separators are trimmed first so that a folder path yields its own name rather
        // than an empty string.
        var pathName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // 不是文件也不是文件夹：被移动或删除了。
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            result.Failures.Add(new IntakeFailure(pathName, "找不到这个文件了，可能被移动或删除了"));
            return result;
        }

        // These collectors are filled by the analyzer during analysis and are read afterwards,
        // scoped by sub-card file name or "" for the root.
        var previews = new PackagePreviewCollector();
        var pipelines = new AssetPipelineCollector();
        AssetCard card;
        try
        {
            card = await _analyzer.AnalyzeAsync(path, new AnalysisOptions
            {
                CancellationToken = cancellationToken,
                LowPriority = true,
                Progress = progress,
                Previews = previews,
                Pipelines = pipelines
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so that a cancelled intake is not
            // reported as a failed file.
            throw;
        }
        catch (Exception ex)
        {
            result.Failures.Add(new IntakeFailure(pathName, DescribeFailure(ex)));
            return result;
        }

        // Taken after analysis, and the same size and time are stamped on every item produced from
        // this source.
        var (sourceSize, modified) = Fingerprint(path);

        // Since && binds tighter than ||, a .unitypackage always collapses to one item. Anything
        // else collapses only if it is a collection shell and every sub-card lies inside a data or
        // asset folder, for example "Assets/Models/tree.fbx".
        if (card.SubCards.Count > 0)
        {
            // unitypackage，或者子卡片都只是素材文件夹内部的东西：整体当一条入库。
            if (Path.GetExtension(path).Equals(".unitypackage", StringComparison.OrdinalIgnoreCase)
                || IsCollectionShell(card) && card.SubCards.All(sub => IsInsideAssetFolder(sub.OriginalFileName)))
            {
                // Clearing the error as well as the sub-cards keeps a sub-card problem from being
                // reported as a failure of the merged item.
                card.SubCards.Clear();
                card.AnalysisError = null;
                card.Title = Path.GetFileNameWithoutExtension(path);
                card.Summary = "";
            }
        }

        // Reached both by sources that never had sub-cards and by the collapsed ones above.
        if (card.SubCards.Count == 0)
        {
            // "提示：…"是分析器留给用户看的，不是解析失败。
            if (IsFailure(card.AnalysisError))
            {
                // Only a real error ends the single-item path. A "提示：" hint still produces the
                // item.
                result.Failures.Add(new IntakeFailure(pathName, card.AnalysisError!));
                return result;
            }

            // Store metadata, if found, takes priority and is applied first.
            var store = AssetStoreInfo.TryRead(path);
            var extras = new AssetExtras
            {
                SourceSize = sourceSize,
                SourceModifiedAt = modified,
                PreviewVersion = PreviewVersion,
                PackageSize = File.Exists(path) ? sourceSize : 0
            };
            // The order matters. ApplyStore may set the title and mark the card Unity,
            // ApplyContainerName may then replace the title for vault folders, CleanTitle strips
            // level prefixes, and ApplyPipeline checks the SoftwareType settled by the earlier
            // steps.
            ApplyStore(card, extras, store);
            ApplyContainerName(card, path);
            card.Title = CleanTitle(card.Title, path);
            ApplyPipeline(card, extras, pipelines.PipelineFor("", true));
            // 根层的预览太少时，用包里其余的预览补上，包图标除外。
            var scoped = previews.ForScope("").ToList();
            // Example: if the root scope has 2 previews, every other preview not already present,
            // package icons aside, is appended before picking.
            if (scoped.Count < 4)
            {
                scoped.AddRange(previews.All().Where(f => !scoped.Contains(f) && f.Kind != PackagePreviewKind.PackageIcon));
            }

            // The picker is capped at PreviewCandidates (12) images.
            result.Items.Add(new IntakeItem { Card = card, Extras = extras, Previews = PackagePreviewPicker.Pick(scoped, PreviewCandidates) });
            return result;
        }

        // Each usable sub-card becomes its own item. Hints are dropped silently here, with neither
        // an item nor a failure.
        foreach (var sub in card.SubCards)
        {
            var displayName = Path.GetFileName(sub.OriginalFileName);
            if (IsHint(sub.AnalysisError))
            {
                continue;
            }

            if (IsFailure(sub.AnalysisError))
            {
                // The failure label joins the outer name and the sub-card name, as in "pack.zip ›
                // trees.unitypackage".
                result.Failures.Add(new IntakeFailure($"{pathName} › {displayName}", sub.AnalysisError!));
                continue;
            }

            sub.Title = CleanTitle(sub.Title, sub.OriginalFileName);
            // ContainerPath points at the outer source, so that sub-items can be traced back to
            // it. The package size comes from the sub-card, not the outer file.
            var extras = new AssetExtras
            {
                ContainerPath = path,
                SourceSize = sourceSize,
                SourceModifiedAt = modified,
                PreviewVersion = PreviewVersion,
                PackageSize = sub.PackageFileSize
            };
            ApplyPipeline(sub, extras, pipelines.PipelineFor(sub.OriginalFileName, true));
            result.Items.Add(new IntakeItem { Card = sub, Extras = extras, Previews = PackagePreviewPicker.Pick(previews.ForScope(sub.OriginalFileName), PreviewCandidates) });
        }

        // 总包自身也带着素材时，再把它作为第一条入库。
        if (IsCollectionShell(card))
        {
            // The shell item's title comes from the source file name, not from what the analyzer
            // produced for the root card.
            card.Title = CleanTitle(Path.GetFileNameWithoutExtension(path), path);
            card.Summary = "";
            var extras = new AssetExtras
            {
                SourceSize = sourceSize,
                SourceModifiedAt = modified,
                PreviewVersion = PreviewVersion,
                PackageSize = File.Exists(path) ? sourceSize : 0
            };
            ApplyPipeline(card, extras, pipelines.PipelineFor("", false));
            // Inserted at index 0 so the shell comes before its sub-items.
            result.Items.Insert(0, new IntakeItem { Card = card, Extras = extras, Previews = PackagePreviewPicker.Pick(previews.ForScope(""), PreviewCandidates) });
        }

        return result;
    }

    /// <summary>UE 素材库条目文件夹：用 data/Content 下第一个文件夹名当标题。</summary>
    private static void ApplyContainerName(AssetCard card, string path)
    {
        // Applies only to an existing folder whose name ends in V plus digits and that has
        // data/Content. Any error leaves the card as it already is.
        try
        {
            var name = Path.GetFileName(path);
            var content = Path.Combine(path, "data", "Content");
            if (!Directory.Exists(path) || !VaultEntryName.IsMatch(name) || !Directory.Exists(content))
            {
                return;
            }

            // Takes the first entry in enumeration order, not sorted.
            var titleDir = Directory.EnumerateDirectories(content).Select(Path.GetFileName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

            if (titleDir is not null)
            {
                // Example: "Forest_Pack__Lite" becomes "Forest Pack Lite", since underscores turn
                // into spaces and runs of whitespace collapse to one.
                card.Title = Regex.Replace(titleDir.Replace('_', ' '), @"\s+", " ").Trim();
            }

            if (card.SoftwareType is "Unknown" or "")
            {
                card.SoftwareType = "UnrealEngine";
            }
        }
        catch
        {
        }
    }

    /// <summary>只有 Unity 卡片才记渲染管线：材质里读到的优先，读不到就按名字猜。</summary>
    private static void ApplyPipeline(AssetCard card, AssetExtras extras, string? fromMaterials)
    {
        // Non-Unity cards have any pipeline cleared. The source is still set to Names even though
        // nothing was guessed.
        if (card.SoftwareType != "Unity")
        {
            extras.RenderPipeline = null;
            extras.PipelineSource = PipelineSource.Names;
            return;
        }

        if (fromMaterials is not null)
        {
            extras.RenderPipeline = fromMaterials;
            extras.PipelineSource = PipelineSource.Materials;
            return;
        }

        // The guess draws on the title, the original file name and every item's relative path.
        extras.RenderPipeline = AssetPipelineGuess.Guess(
            [card.Title, Path.GetFileName(card.OriginalFileName)],
            card.Items.Select(item => item.RelativePath));
        extras.PipelineSource = PipelineSource.Names;
    }

    /// <summary>资源商店信息：标题、发行方、分类、版本。</summary>
    private static void ApplyStore(AssetCard card, AssetExtras extras, AssetStoreInfo? store)
    {
        // Without store info the card and extras are left untouched.
        if (store is null)
        {
            return;
        }

        // The store title always replaces the analyzed one, while the software version is filled
        // only when the analyzer found none.
        card.Title = store.Title;
        extras.Publisher = store.Publisher;
        extras.StoreCategory = store.Category;
        extras.StoreVersion = store.Version;
        extras.StoreId = store.StoreId;
        if (string.IsNullOrWhiteSpace(card.SoftwareVersion) && !string.IsNullOrWhiteSpace(store.UnityVersion))
        {
            card.SoftwareVersion = store.UnityVersion;
        }

        if (card.SoftwareType is "Unknown" or "")
        {
            card.SoftwareType = "Unity";
        }
    }

    /// <summary>去掉标题前的层级前缀；剩下为空就用路径里的文件名。</summary>
    public static string CleanTitle(string title, string fallbackPath)
    {
        // Example: "[二级子包] Trees" becomes "Trees". A title that is only "[总包]" becomes empty and
        // falls back to the file name. A null title is treated as empty.
        var cleaned = LevelPrefix.Replace(title ?? "", "").Trim();
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            // Trailing slashes are removed first so that a folder path yields its own name.
            cleaned = Path.GetFileNameWithoutExtension(fallbackPath.TrimEnd('/', '\\'));
        }

        return cleaned;
    }

    /// <summary>自身直接带着至少三个素材文件的卡片。</summary>
    private static bool IsCollectionShell(AssetCard card)
        => card.Items.Count(item => AssetFileExtensions.Contains(Path.GetExtension(item.RelativePath))) >= 3;

    /// <summary>以"提示："开头的是给用户的提示，不算失败。</summary>
    private static bool IsHint(string? message) => message is not null && message.StartsWith("提示：", StringComparison.Ordinal);

    /// <summary>
    /// Null or blank messages and "提示：" hints are both not failures.
    /// </summary>
    private static bool IsFailure(string? message) => !string.IsNullOrWhiteSpace(message) && !IsHint(message);

    /// <summary>路径上除了最后一段，有没有一层是 data 或素材文件夹。</summary>
    internal static bool IsInsideAssetFolder(string path)
    {
        // Example: "Pack/Assets/a.fbx" gives true because "Assets" is a marker. A bare "a.fbx"
        // gives false because only the last segment exists, and the last segment is never checked.
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > 1)
        {
            return segments[..^1].Any(segment => segment.Equals("data", StringComparison.OrdinalIgnoreCase)
                || AssetFolderMarkers.Any(marker => marker.Equals(segment, StringComparison.OrdinalIgnoreCase)));
        }

        return false;
    }

    /// <summary>
    /// 找出本地路径对应的入库来源。路径本身还在就直接用；否则往上找，
    /// 碰到一个能入库的文件就说明路径在压缩包内部。
    /// </summary>
    public static string? ResolveSource(string localPath, out bool container)
    {
        // The out value is set before any early return, so callers always see false unless a
        // containing package was found.
        container = false;
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return null;
        }

        // Forward slashes become backslashes and trailing ones are removed, so the walk below
        // splits on backslashes only.
        var path = localPath.Replace('/', '\\').TrimEnd('\\');
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                return NormalizePath(path);
            }

            // Walks up one segment at a time. Example: for "D:\Packs\forest.zip\Assets\a.fbx", the
            // parent "D:\Packs\forest.zip\Assets" does not exist, then "D:\Packs\forest.zip" is a
            // supported file, so container is set and that file is returned. The loop stops before
            // reaching the bare drive.
            var index = path.LastIndexOf('\\');
            while (index > 2)
            {
                var parent = path.Substring(0, index);
                if (File.Exists(parent))
                {
                    if (!IsSupportedFile(parent))
                    {
                        return null;
                    }

                    container = true;
                    return NormalizePath(parent);
                }

                // An existing folder ancestor means the path was removed from a real folder rather
                // than inside a package, so there is no source.
                if (Directory.Exists(parent))
                {
                    return null;
                }

                index = parent.LastIndexOf('\\');
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>来源的大小和修改时间。</summary>
    public static (long Size, DateTime? Modified) Fingerprint(string path) => Stat(path);

    /// <summary>
    /// Folders report size 0 and their own last-write time, in local time. Anything missing or
    /// unreadable gives (0, null).
    /// </summary>
    private static (long Size, DateTime? Modified) Stat(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                return (info.Length, info.LastWriteTime);
            }

            if (Directory.Exists(path))
            {
                return (0, new DirectoryInfo(path).LastWriteTime);
            }
        }
        catch
        {
        }

        return (0, null);
    }
}

/// <summary>
/// Per-item metadata stored alongside an AssetCard. AnalyzeAsync fills the source fingerprint,
/// preview version, package size, store fields, container path and render pipeline, and leaves the
/// other fields at their defaults.
/// </summary>
public sealed class AssetExtras
{
    public string CardId { get; set; } = "";

    public string? RenderPipeline { get; set; }

    public PipelineSource PipelineSource { get; set; }

    public bool IsFavorite { get; set; }

    public long SourceSize { get; set; }
    public DateTime? SourceModifiedAt { get; set; }

    /// <summary>
    /// Compared with AssetIntakeService.PreviewVersion to tell whether cached thumbnails are out of
    /// date.
    /// </summary>
    public int PreviewVersion { get; set; }

    /// <summary>
    /// Zero for folder sources. For items from sub-cards it is the sub-card's own size, not the
    /// outer file's.
    /// </summary>
    public long PackageSize { get; set; }

    /// <summary>
    /// Compares names ignoring case.
    /// </summary>
    public HashSet<string> ManualOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string? License { get; set; }

    public string LicenseAuthor { get; set; } = "";

    public string LicenseSource { get; set; } = "";

    public string Publisher { get; set; } = "";

    public string StoreCategory { get; set; } = "";

    public string StoreVersion { get; set; } = "";

    public string StoreId { get; set; } = "";

    /// <summary>
    /// Empty unless the item came from a sub-card of a container.
    /// </summary>
    public string ContainerPath { get; set; } = "";

    public List<string> HiddenPreviews { get; set; } = new();

    /// <summary>用户自己写的描述；DescriptionMode 说明用它还是识别出的描述。</summary>
    public string? CustomDescription { get; set; }
    public string DescriptionMode { get; set; } = "0";
    public string Collection { get; set; } = "";
    public string ArtStyles { get; set; } = "";
    public string Perspectives { get; set; } = "";
    public int GestScore { get; set; }
    public string? GestSummary { get; set; }
    /// <summary>自填许可证文字；LicenseMode 说明用它还是 License 代码。</summary>
    public string LicenseMode { get; set; } = "0";
    public string? CustomLicense { get; set; }
    public string? CustomPipeline { get; set; }
    public string? ExtensionPayload { get; set; }
}
