/*
 * Works out where an asset card's source file or folder lives, finds which sources are gone from
 * disk, and searches chosen folders for their new location. SourceOf and SplitContainer reduce a
 * card's root path to one source path, peeling off an archive or package segment when the path
 * points inside one. FindMissing reports sources that no longer exist. FindInFolders walks the
 * given folders once, scoring each entry against those sources with MatchScore and keeping only
 * unambiguous winners. Moved then rewrites the card's root path and container slot from the old
 * source to the chosen new one.
 */
using BraroLio.Core.Models;

namespace BraroLio.Core.Library;

/// <summary>在資料夾中尋找遺失原始檔的結果：Found 為「遺失來源 → 找到的新路徑」，Stopped 表示尋找被取消而提前停止。</summary>
public sealed record RelocateSearchResult(IReadOnlyDictionary<string, string> Found, bool Stopped);

/// <summary>
/// 資產原始檔遭搬移／改名後的偵測與重新定位：
/// 判定哪些原始檔不在原位、在指定資料夾中依檔名與檔案大小找出新位置，並算出卡片的新路徑。
/// </summary>
public static class AssetRelocation
{
    /// <summary>視為容器的副檔名；根路徑中間出現這類段落時，以該段為界拆成容器與容器內路徑。</summary>
    private static readonly string[] ContainerExtensions = [".zip", ".rar", ".7z", ".unitypackage"];

    /// <summary>檔名不同（改名）的候選至少要有的檔案大小；小於此值的同大小檔案不視為改名後的同一個檔。</summary>
    public const long RenamedMinSize = 1_048_576;

    /// <summary>
    /// 卡裡來源那一格的路徑：有 ContainerPath 就指它；
    /// 否則根路徑裡有容器就指容器，再否則指根路徑本身。
    /// </summary>
    public static string SourceOf(AssetCard card, AssetExtras extras)
    {
        // An explicit container slot wins over anything derived from the root path; slashes become
        // backslashes before normalizing, as with every path handled here.
        if (!string.IsNullOrWhiteSpace(extras.ContainerPath))
            return AssetIntakeService.NormalizePath(extras.ContainerPath.Replace('/', '\\'));
        return SplitContainer(card.LocalPath).Item1 ?? AssetIntakeService.NormalizePath(card.LocalPath.Replace('/', '\\'));
    }

    /// <summary>根路徑切兩段：中間有容器段落時回傳「容器路徑」與「容器內路徑」（以 \ 分隔）；
    /// 沒有容器時回傳 (null, "")。</summary>
    public static (string? ContainerPart, string Inner) SplitContainer(string localPath)
    {
        if (string.IsNullOrWhiteSpace(localPath))
            return (null, "");

        // Trailing separators are trimmed so an empty final segment does not shift the last index.
        var combined = localPath.Replace('/', '\\').TrimEnd('\\');
        var segments = combined.Split('\\');
        // The loop skips the first and last segments, so neither a drive nor the final name is
        // ever taken as a container: "D:\A\pack.zip\Models\x" splits into ("D:\A\pack.zip",
        // "Models\x"), while "D:\A\pack.zip" alone gives (null, "").
        for (var i = 1; i < segments.Length - 1; i++)
        {
            if (ContainerExtensions.Any(ext => segments[i].EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                return (string.Join('\\', segments[..(i + 1)]), string.Join('\\', segments[(i + 1)..]));
        }
        return (null, "");
    }

    /// <summary>原始檔是不是資料夾：不是認得的套件檔格式就視為資料夾。</summary>
    public static bool WasFolder(string source) => !AssetIntakeService.IsSupportedFile(source);

    /// <summary>哪些原始檔路徑的物件已經不在原位（檔案與資料夾都算）；所在磁碟本身不在線時整個路徑算遺失。</summary>
    public static HashSet<string> FindMissing(IEnumerable<string> sources, CancellationToken cancellationToken = default)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 每個磁碟根同一輪只驗一次。
        var rootExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Sources differing only in case are checked once, and the result set compares the same
        // way.
        foreach (var source in sources.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(source))
                continue;

            try
            {
                // A relative path has no root, so it skips the drive check and goes straight to
                // the existence test.
                var root = Path.GetPathRoot(source) ?? "";
                if (root.Length > 0)
                {
                    // The first source on a root decides for all later ones on it; an offline
                    // drive marks each of its sources missing without probing the path.
                    if (!rootExists.TryGetValue(root, out var up))
                        rootExists[root] = up = Directory.Exists(root);
                    if (!up) { result.Add(source); continue; }
                }

                // A path counts as present if it exists as either a file or a folder, whichever it
                // was recorded as.
                if (!File.Exists(source) && !Directory.Exists(source))
                    result.Add(source);
            }
            catch
            {
                result.Add(source); // 路徑本身解析不了也叫找不到
            }
        }
        return result;
    }

    /// <summary>一個具體的找到路徑對一個遺失來源的比對分數；0 = 不可能是它。
    /// 型態永遠要一致（檔案對檔案、資料夾對資料夾）；資料夾只看名稱。
    /// 有記住大小的來源時大小必須相符：同名得 2，不同名時須 ≥ <see cref="RenamedMinSize"/> 且副檔名相同才得 1；
    /// 沒記住大小的來源只看名稱（同名得 1）。</summary>
    public static int MatchScore(MissingSource missing, string candidatePath, long candidateSize, bool candidateIsFolder)
    {
        if (missing.IsFolder != candidateIsFolder)
            return 0;

        var candidateName = Path.GetFileName(candidatePath.TrimEnd('\\', '/'));
        var sameName = candidateName.Equals(missing.Name, StringComparison.OrdinalIgnoreCase);
        if (candidateIsFolder)
            return sameName ? 1 : 0;

        // Example with a recorded size of 2,000,000 and name "a.zip": a candidate "a.zip" of that
        // size scores 2, a renamed "b.zip" scores 1, and "b.rar" or any other size scores 0. With
        // a recorded size of 500, a renamed file scores 0 because it is below RenamedMinSize.
        if (missing.Size > 0)
        {
            if (candidateSize != missing.Size)
                return 0;
            if (sameName)
                return 2;
            return candidateSize >= RenamedMinSize &&
                   Path.GetExtension(candidateName).Equals(Path.GetExtension(missing.Name), StringComparison.OrdinalIgnoreCase)
                ? 1
                : 0;
        }

        return sameName ? 1 : 0;
    }

    /// <summary>
    /// 把指定資料夾（含子層，略過重解析點）掃一遍，依檔名與大小替每個遺失來源找出新位置。
    /// 每個來源只收分數最高且唯一的候選；同分的不同候選視為並列而不收；
    /// 同一個找到的路徑被多個來源以相同最高分認領時也不收。
    /// progress 回報目前掃描的資料夾（最多每 150 毫秒一次）。
    /// </summary>
    public static RelocateSearchResult FindInFolders(
        IReadOnlyList<MissingSource> missing, IReadOnlyList<string> folders,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // ToDictionary throws if two entries share a Source ignoring case, so the missing list
        // must hold distinct sources.
        var best = missing.ToDictionary(m => m.Source, _ => (Score: 0, Source: "", Tie: false), StringComparer.OrdinalIgnoreCase);
        // 按大小與檔名各編一張索引，省下對每個找到檔都逐一掃遍遺失清單。
        var bySize = missing.Where(m => !m.IsFolder && m.Size > 0).ToLookup(m => m.Size);
        var byName = missing.ToLookup(m => m.Name, StringComparer.OrdinalIgnoreCase);

        void Consider(string path, long size, bool isFolder)
        {
            var name = Path.GetFileName(path);
            // A file is looked up by size to catch renames and by name to catch sources with no
            // recorded size; Distinct drops a source found both ways.
            var candidates = isFolder ? byName[name] : bySize[size].Concat(byName[name]);
            foreach (var source in candidates.Distinct())
            {
                // A source's own old path is never accepted as its new location.
                if (SamePath(source.Source, path))
                    continue;
                var score = MatchScore(source, path, size, isFolder);
                if (score == 0)
                    continue;
                var current = best[source.Source];
                // A strictly higher score replaces the best and clears any tie; an equal score
                // from a different path marks a tie, which only a later higher score can clear.
                if (score > current.Score)
                    best[source.Source] = (score, path, false);
                else if (score == current.Score && !SamePath(current.Source, path))
                    best[source.Source] = (current.Score, current.Source, true);
            }
        }

        var cancelled = false;
        var lastReport = DateTime.MinValue;
        using (ErrorDoctor.DiskScanScope.Enter())
        {
        // 以手動堆疊走訪，深度不受執行緒堆疊限制。
        var stack = new Stack<string>(folders.Reverse());
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (stack.Count > 0)
        {
            if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
            var dir = stack.Pop();
            if (!visited.Add(AssetIntakeService.NormalizePath(dir))) continue; // 同一個資料夾只掃一次

            // Because lastReport starts at DateTime.MinValue, the first folder is always reported.
            if (progress is not null && DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(150))
            {
                lastReport = DateTime.UtcNow;
                progress.Report(dir);
            }

            List<FileSystemInfo> entries;
            try
            {
                // Only this folder's own entries are listed, since depth comes from the stack;
                // inaccessible entries and ones with the System attribute are skipped.
                var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.System };
                entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options).ToList();
            }
            catch { continue; } // 讀不了的資料夾略過

            var subDirs = new List<string>();
            foreach (var entry in entries)
            {
                // Non-link folders and supported package files become candidates; any other file
                // is ignored, in line with WasFolder.
                if (entry is DirectoryInfo di)
                {
                    if (di.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        continue; // 略過符號連結，避免循環掃描或重複掃同一目錄
                    Consider(di.FullName, 0L, isFolder: true);
                    subDirs.Add(di.FullName);
                }
                else if (entry is FileInfo fi && AssetIntakeService.IsSupportedFile(fi.Name))
                {
                    long len;
                    // A file whose length cannot be read is skipped without ending the scan.
                    try { len = fi.Length; } catch { continue; }
                    Consider(fi.FullName, len, isFolder: false);
                }
            }

            // 反向入棧，讓子層依名稱順序（不分大小寫）走訪。
            foreach (var sub in subDirs.OrderByDescending(p => p, StringComparer.CurrentCultureIgnoreCase))
                stack.Push(sub);
        }
        }

        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in best.Where(b => b.Value.Score > 0 && !b.Value.Tie)
                                  .GroupBy(kv => AssetIntakeService.NormalizePath(kv.Value.Source), StringComparer.OrdinalIgnoreCase))
        {
            // Example: if source A scores 2 and source B scores 1 on the same found path, A gets
            // it; if both score 1, neither does.
            var ranked = group.OrderByDescending(kv => kv.Value.Score).ToList();
            if (ranked.Count > 1 && ranked[0].Value.Score == ranked[1].Value.Score)
                continue; // 同一個找到的路徑被多個來源同分認領，無法判定
            // The new path is stored normalized, keyed by the source spelling from the missing
            // list.
            found[ranked[0].Key] = AssetIntakeService.NormalizePath(ranked[0].Value.Source);
        }

        // A cancelled scan still returns what it had found, with Stopped set.
        return new RelocateSearchResult(found, cancelled);
    }

    /// <summary>依找到的新位置算出卡片新的根路徑與容器格：
    /// 根路徑等於舊來源時換成新來源；位於舊來源之下時換掉前綴；其他情形直接指新來源。
    /// 有容器格時容器格改指新來源，否則為空字串。</summary>
    public static (string RootPath, string ExtrasContainerPath) Moved(
        AssetCard card, AssetExtras extras, string oldSource, string newSource)
    {
        var root = card.LocalPath.Replace('/', '\\').TrimEnd('\\');
        var oldRoot = oldSource.Replace('/', '\\').TrimEnd('\\');
        string newRoot;
        // Example: root "E:\Old\pack.zip\Models\x" with old source "E:\Old\pack.zip" and new
        // "F:\New\pack.zip" becomes "F:\New\pack.zip\Models\x"; the backslash in the prefix test
        // keeps "E:\Old\pack.zip2\..." from matching.
        if (root.Equals(oldRoot, StringComparison.OrdinalIgnoreCase))
            newRoot = newSource;
        else if (root.StartsWith(oldRoot + '\\', StringComparison.OrdinalIgnoreCase))
            newRoot = newSource + root[oldRoot.Length..];
        else
            newRoot = newSource;

        // An empty container slot stays empty, so a card without one never gains one.
        var containerSlot = string.IsNullOrWhiteSpace(extras.ContainerPath) ? "" : newSource;
        return (newRoot, containerSlot);
    }

    /// <summary>
    /// Empty paths never compare equal, so the empty placeholder in the best table never matches a
    /// candidate.
    /// </summary>
    private static bool SamePath(string a, string b) => a.Length > 0 && b.Length > 0
        && string.Equals(AssetIntakeService.NormalizePath(a), AssetIntakeService.NormalizePath(b), StringComparison.OrdinalIgnoreCase);
}
