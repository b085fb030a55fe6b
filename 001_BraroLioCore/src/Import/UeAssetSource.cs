/*
 * Builds an inventory of Unreal asset files from a folder or a zip, rar or 7z archive, then
 * streams the chosen files to a caller. Open and FromList collect relative paths with sizes. The
 * private Analyze pass keeps asset-extension entries, normalizes their paths, finds a Content
 * prefix and maps each asset to a unique Content/... target. It also fills Files, RootNames and
 * the side lists of cooked, plugin, project and document paths. ForEachFile reopens the same
 * folder or archive and matches entries back to Files by source path, with uncompressed byte caps
 * on archive reads.
 */
using System.Text.RegularExpressions;
using BraroLio.Core.IO;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace BraroLio.Core.Import;

public sealed class UeAssetSource
{
    /// <summary>
    /// Only entries with these extensions can become Files; every other entry still counts toward
    /// SkippedFiles.
    /// </summary>
    private static readonly HashSet<string> AssetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".uasset", ".umap", ".uexp", ".ubulk", ".uptnl"
    };
    /// <summary>
    /// Cooked container paths are only listed in CookedFiles, up to 50 of them, and are never
    /// mapped into Files.
    /// </summary>
    private static readonly HashSet<string> CookedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pak", ".ucas", ".utoc"
    };
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z"
    };
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".md", ".html", ".htm", ".rtf", ".docx", ".doc"
    };

    /// <summary>
    /// Slack allowed above an entry's recorded size when its decompressed stream is bounded; a
    /// 1,000-byte entry may yield up to 66,536 bytes.
    /// </summary>
    private const long EntrySizeToleranceBytes = 65536;
    /// <summary>
    /// Checked before directories are skipped, so directory entries count toward this cap too.
    /// </summary>
    private const int MaxArchiveEntries = 200_000;
    /// <summary>
    /// 64 GiB, used both as the cap on summed declared sizes in Open and as the total read budget
    /// across entries in ForEachFile.
    /// </summary>
    private const long MaxTotalUncompressedBytes = 64L * 1024 * 1024 * 1024;

    private UeAssetSource(string path, bool isArchive)
    {
        Path = path;
        IsArchive = isArchive;
    }

    public string Path { get; }
    public bool IsArchive { get; }
    /// <summary>
    /// Filled only by Analyze; no two items share a SourcePath or a TargetPath, compared
    /// case-insensitively.
    /// </summary>
    public List<UeSourceFile> Files { get; } = new();
    public List<string> RootNames { get; } = new();
    /// <summary>
    /// Either the source prefix ending in "Content/" that Map strips, or "" when the top name is
    /// itself a Content folder or no prefix was found.
    /// </summary>
    public string ContentPrefix { get; private set; } = "";
    public string? SampleProjectFile { get; private set; }
    public List<string> Plugins { get; } = new();
    public List<string> CookedFiles { get; } = new();
    public List<string> DocumentFiles { get; } = new();
    /// <summary>
    /// Entries seen minus Files kept: non-asset files, rejected paths, duplicates and assets
    /// outside the prefix all land here.
    /// </summary>
    public int SkippedFiles { get; private set; }
    /// <summary>
    /// Recomputed on each access; it is 0 for FromList sources, whose sizes are all 0.
    /// </summary>
    public long TotalSize => Files.Sum(item => item.Size);

    public static bool LooksLikeArchive(string path) => ArchiveExtensions.Contains(System.IO.Path.GetExtension(path));

    public static UeAssetSource Open(string path, CancellationToken cancellationToken = default)
    {
        if (Directory.Exists(path))
        {
            if (!ProjectPathGuard.IsSafeBaseDirectory(path))
            {
                throw new ImportCheckException("这个素材文件夹包含不安全的符号链接，已拒绝读取。");
            }

            var source = new UeAssetSource(path, false);
            var entries = new List<(string Path, long Size)>();
            // Reparse points are skipped and unreadable folders ignored, so linked items never
            // enter the list. Paths are made relative with forward slashes to match the archive
            // key form.
            foreach (var file in Directory.EnumerateFiles(path, "*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                         AttributesToSkip = FileAttributes.ReparsePoint
                     }))
            {
                cancellationToken.ThrowIfCancellationRequested();
                entries.Add((System.IO.Path.GetRelativePath(path, file).Replace('\\', '/'), new FileInfo(file).Length));
            }
            // Trailing separators are trimmed so GetFileName yields the folder name instead of "".
            source.Analyze(entries, System.IO.Path.GetFileName(path.TrimEnd('\\', '/')), strict: true);
            return source;
        }

        if (File.Exists(path) && LooksLikeArchive(path))
        {
            var source = new UeAssetSource(path, true);
            try
            {
                using var archive = ArchiveFactory.OpenArchive(path, new ReaderOptions());
                var entries = new List<(string Path, long Size)>();
                long declaredUncompressed = 0;
                int entryIndex = 0;
                foreach (var entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (++entryIndex > MaxArchiveEntries)
                    {
                        throw new ImportCheckException($"压缩包条目超过 {MaxArchiveEntries:N0} 个安全上限，已停止读取。");
                    }
                    if (entry.IsDirectory || string.IsNullOrEmpty(entry.Key))
                    {
                        continue;
                    }
                    if (entry.IsEncrypted)
                    {
                        throw new ImportCheckException("这个压缩包要解压密码。先用解压软件输入密码解压出来，再选解压出来的文件夹。");
                    }
                    // A negative declared size is counted as 0.
                    long uncompressedSize = Math.Max(entry.Size, 0);
                    // Compares against the cap minus this entry instead of adding first, so the
                    // running sum can never overflow a long.
                    if (uncompressedSize > MaxTotalUncompressedBytes ||
                        declaredUncompressed > MaxTotalUncompressedBytes - uncompressedSize)
                    {
                        throw new ImportCheckException("压缩包声明解压总体积超过安全上限，已停止读取。");
                    }
                    declaredUncompressed += uncompressedSize;
                    entries.Add((entry.Key.Replace('\\', '/').TrimStart('/'), uncompressedSize));
                }
                source.Analyze(entries, System.IO.Path.GetFileNameWithoutExtension(path), strict: true);
                return source;
            }
            catch (ImportCheckException)
            {
                // Rethrown unchanged so its specific message is not replaced by the generic one
                // below.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation passes through untouched; any other failure from the archive
                // library becomes this message.
                throw new ImportCheckException("这个压缩包读不出来，可能没下载完整、已经损坏，或者要密码。先用解压软件试试能不能打开。", ex);
            }
        }

        throw new ImportCheckException("找不到这个素材了：可能被移动、改名或删掉了。");
    }

    /// <summary>
    /// Analyzes a path list without touching the disk. Sizes are all 0 and strict is false, so
    /// unsafe or duplicate paths are dropped instead of aborting. Whether the path is an archive is
    /// judged by its extension only.
    /// </summary>
    public static UeAssetSource FromList(string path, IEnumerable<string> relativeFiles)
    {
        var isArchive = LooksLikeArchive(path);
        var source = new UeAssetSource(path, isArchive);
        var trimmed = path.TrimEnd('\\', '/');
        string name = isArchive ? System.IO.Path.GetFileNameWithoutExtension(trimmed) : System.IO.Path.GetFileName(trimmed);
        source.Analyze(relativeFiles.Select(item => (item.Replace('\\', '/').TrimStart('/'), 0L)).ToList(), name, strict: false);
        return source;
    }

    /// <summary>Calls visit with an open read stream for each file.
    /// progress: 0..1 by size share.</summary>
    public void ForEachFile(
        Action<UeSourceFile, Stream> visit,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Case-insensitive lookup by SourcePath; any entry not in Files is passed over.
        var wanted = Files.ToDictionary(item => item.SourcePath, StringComparer.OrdinalIgnoreCase);
        // Floored at 1 so progress never divides by zero when every size is 0.
        long total = Math.Max(TotalSize, 1);
        long done = 0;
        using var appNap = RuntimeSupport.MacOsPerformanceApis.PreventAppNap();

        if (!IsArchive)
        {
            foreach (var file in Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each relative path is resolved again under Path before opening, and one failure
                // aborts the whole run.
                if (!ProjectPathGuard.TryResolveSafeSubPath(Path, file.SourcePath, out var fullPath))
                {
                    throw new ImportCheckException("检测到不安全的源文件路径或符号链接：" + file.SourcePath);
                }
                using var stream = new FileStream(
                    fullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    81920,
                    FileOptions.SequentialScan);
                // The stream is disposed as soon as visit returns, so visit must not keep it.
                visit(file, stream);
                // Progress advances by recorded sizes, not by bytes actually read.
                done += file.Size;
                progress?.Report((double)done / total);
            }
            return;
        }

        using var archive = ArchiveFactory.OpenArchive(Path, new ReaderOptions());
        // Shared budget that shrinks by the bytes read from each visited entry.
        long remainingUncompressed = MaxTotalUncompressedBytes;
        // A non-solid archive lets each entry be opened on its own. A solid archive has to be
        // decoded in order, which the forward-only reader below does.
        if (!archive.IsSolid)
        {
            // Non-solid: open each entry directly instead of ExtractAllEntries
            foreach (var entry in archive.Entries.ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Keys pass through the same normalizer Analyze used, so they can match
                // SourcePath.
                if (entry.IsDirectory || entry.Key == null
                    || !ProjectPathGuard.TryNormalizeRelativePath(entry.Key, out var normalizedKey)
                    || !wanted.TryGetValue(normalizedKey, out var file))
                {
                    continue;
                }
                // Recorded size plus tolerance, clamped to the remaining budget. A size within the
                // tolerance of the cap takes the cap itself, so the addition cannot overflow. For
                // example, 10,000 bytes with a full budget gives 75,536, but with only 50,000
                // bytes of budget left it gives 50,000.
                long entryLimit = Math.Min(
                    file.Size > MaxTotalUncompressedBytes - EntrySizeToleranceBytes
                        ? MaxTotalUncompressedBytes
                        : Math.Max(file.Size, 0L) + EntrySizeToleranceBytes,
                    remainingUncompressed);
                // The entry stream is wrapped with entryLimit and a message naming the entry.
                using (var rawStream = entry.OpenEntryStream())
                using (var stream = new BoundedReadStream(
                           rawStream,
                           entryLimit,
                           true,
                           $"素材包条目「{file.SourcePath}」实际解压大小超过安全上限，已停止读取。"))
                {
                    visit(file, stream);
                    // Only the bytes visit actually read are charged, and the budget never drops
                    // below zero.
                    remainingUncompressed = Math.Max(0, remainingUncompressed - stream.BytesRead);
                }
                done += file.Size;
                progress?.Report((double)done / total);
            }
            return;
        }

        // Same matching, limits and progress as the non-solid path, with entries taken in archive
        // order.
        using (var reader = archive.ExtractAllEntries())
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            if (entry.IsDirectory || entry.Key == null
                || !ProjectPathGuard.TryNormalizeRelativePath(entry.Key, out var normalizedKey)
                || !wanted.TryGetValue(normalizedKey, out var file))
            {
                continue;
            }
            long entryLimit = Math.Min(
                file.Size > MaxTotalUncompressedBytes - EntrySizeToleranceBytes
                    ? MaxTotalUncompressedBytes
                    : Math.Max(file.Size, 0L) + EntrySizeToleranceBytes,
                remainingUncompressed);
            using (var rawStream = reader.OpenEntryStream())
            using (var stream = new BoundedReadStream(
                       rawStream,
                       entryLimit,
                       true,
                       $"素材包条目「{file.SourcePath}」实际解压大小超过安全上限，已停止读取。"))
            {
                visit(file, stream);
                remainingUncompressed = Math.Max(0, remainingUncompressed - stream.BytesRead);
            }
            done += file.Size;
            progress?.Report((double)done / total);
        }
    }

    /// <summary>
    /// Order matters here: the prefix, singleTop and fallback name must be settled before any asset
    /// is mapped, and RootNames is derived only from the final Files.
    /// </summary>
    private void Analyze(
        List<(string Path, long Size)> entries,
        string topName,
        bool strict)
    {
        // Assets are chosen by extension on the raw paths, before normalization.
        var assets = entries.Where(item => AssetExtensions.Contains(System.IO.Path.GetExtension(item.Path))).ToList();
        var cleanEntries = new List<(string Path, long Size)>(assets.Count);
        foreach (var (entryPath, size) in assets)
        {
            // A strict analysis aborts on the first unsafe path, while a lenient one silently
            // drops it.
            if (!ProjectPathGuard.TryNormalizeRelativePath(entryPath, out var safePath))
            {
                if (strict)
                {
                    throw new ImportCheckException($"素材包里包含不安全的相对路径「{entryPath}」，已停止导入。");
                }
                continue;
            }
            cleanEntries.Add((safePath, size));
        }

        // The side lists draw on all entries, not just assets; paths that fail normalization
        // become null and are filtered out.
        var normalizedPaths = entries.Select(item =>
            ProjectPathGuard.TryNormalizeRelativePath(item.Path, out var safePath) ? safePath : null!).
            Where(item => item != null).ToList();
        CookedFiles.AddRange(normalizedPaths
            .Where(item => CookedExtensions.Contains(System.IO.Path.GetExtension(item!)))
            .Take(50)!);
        // The shortest matching path string wins.
        SampleProjectFile = normalizedPaths
            .Where(item => item!.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item!.Length)
            .FirstOrDefault();
        Plugins.AddRange(normalizedPaths
            .Where(item => item!.EndsWith(".uplugin", StringComparison.OrdinalIgnoreCase))
            .Take(20)!);
        DocumentFiles.AddRange(normalizedPaths
            .Where(item => DocumentExtensions.Contains(System.IO.Path.GetExtension(item!)))
            .Take(50)!);

        // Detect Content prefix: presence of "/Content/"
        string? prefix = Regex.IsMatch(topName, @"^Content\s*(\(\d+\))?$", RegexOptions.IgnoreCase) ? "" : null;
        // A top name such as "Content" or "Content (2)" sets the prefix to "", so every asset maps
        // straight under Content/; otherwise a prefix is searched for.
        if (prefix == null)
        {
            // Shallowest paths come first. A Content segment counts only when something follows
            // it, and Content folders under Plugins are ignored. For example,
            // "Pack/Content/A.uasset" gives the candidate "Pack/Content/", and a shorter later
            // candidate replaces a longer one.
            foreach (var asset in cleanEntries.OrderBy(item => item.Path.Count(c => c == '/')))
            {
                var parts = asset.Path.Split('/');
                // find a "Content" segment
                int idx = Array.FindIndex(parts, part => part.Equals("Content", StringComparison.OrdinalIgnoreCase));
                if (idx >= 0 && idx < parts.Length - 1)
                {
                    var candidate = string.Join('/', parts.Take(idx + 1)) + "/";
                    if (!candidate.Contains("/Plugins/", StringComparison.OrdinalIgnoreCase)
                        && !candidate.StartsWith("Plugins/", StringComparison.OrdinalIgnoreCase)
                        && (prefix == null || candidate.Length < prefix.Length))
                    {
                        prefix = candidate;
                    }
                }
            }
        }
        // Each asset's first path segment, or "" for a root-level file. singleTop holds only for
        // archives whose assets all share one non-empty top folder.
        var topItems = cleanEntries.Select(item => item.Path.Contains('/') ? item.Path[..item.Path.IndexOf('/')] : "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        bool singleTop = IsArchive && topItems.Count == 1 && topItems[0].Length > 0;
        // Slashes become underscores so the name forms one segment; if the name cannot be
        // normalized, "ImportedPack" is used.
        string safeFallbackName = ProjectPathGuard.TryNormalizeRelativePath(topName, out var safeName)
            ? safeName.Replace('/', '_')
            : "ImportedPack";
        ContentPrefix = prefix ?? "";

        var destinationSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var destinationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (sourcePath, size) in cleanEntries)
        {
            // Once a prefix exists, assets outside it are skipped, such as plugin content.
            if (prefix != null && !sourcePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!ProjectPathGuard.TryNormalizeUeContentPath(
                    Map(sourcePath, ref prefix, ref singleTop, safeFallbackName),
                    out var targetPath))
            {
                if (strict)
                {
                    throw new ImportCheckException("素材包里的文件路径不合法，无法映射到 Content 目录：" + sourcePath);
                }
                continue;
            }
            // Two sources mapping to one target collide case-insensitively. A strict analysis
            // aborts, while a lenient one keeps the first.
            if (!destinationSources.Add(sourcePath) || !destinationPaths.Add(targetPath))
            {
                if (strict)
                {
                    throw new ImportCheckException($"素材包里存在指向同一个目标路径「{targetPath}」的重复文件，已停止导入。");
                }
                continue;
            }
            Files.Add(new UeSourceFile(sourcePath, targetPath, size));
        }
        SkippedFiles = entries.Count - Files.Count;

        // Derive top-level route names from Content/<Top>/...
        foreach (var file in Files)
        {
            // The slice relies on every TargetPath starting with "Content/", as Map builds it. A
            // file directly under Content yields its own name as the root.
            var rest = file.TargetPath["Content/".Length..];
            int slash = rest.IndexOf('/');
            var top = slash < 0 ? rest : rest[..slash];
            if (!RootNames.Contains(top, StringComparer.OrdinalIgnoreCase))
            {
                RootNames.Add(top);
            }
        }
    }

    /// <summary>
    /// The ref parameters are only read. With prefix "Pack/Content/",
    /// "Pack/Content/Props/Chair.uasset" becomes "Content/Props/Chair.uasset". With no prefix,
    /// "MyPack/Chair.uasset" becomes "Content/MyPack/Chair.uasset" when singleTop is set, or
    /// "Content/Pack/MyPack/Chair.uasset" under a fallback name "Pack".
    /// </summary>
    private static string Map(
        string source,
        ref string? prefix,
        ref bool singleTop,
        string safeFallbackName)
    {
        if (prefix == null)
        {
            // No Content folder found: keep the single top folder, or nest under the pack name.
            return singleTop ? "Content/" + source : "Content/" + safeFallbackName + "/" + source;
        }
        // An empty prefix keeps the whole source path after "Content/".
        return "Content/" + source[prefix.Length..];
    }
}
