using SharpCompress.Archives;
using SharpCompress.Readers;
using System.IO;

namespace BraroLio.Core.Library;

public sealed class WatchedScanResult
{
    /// <summary>The folder doesn't exist or couldn't be listed.</summary>
    public bool Missing { get; init; }

    /// <summary>Unknown, settled candidates worth importing.</summary>
    public List<string> New { get; } = new();

    /// <summary>Candidates already in the library.</summary>
    public List<string> Known { get; } = new();

    /// <summary>Settled archives whose entries hold nothing importable.</summary>
    public List<string> NotAssets { get; } = new();

    /// <summary>Every candidate present this scan, whatever list it landed in.</summary>
    public HashSet<string> Present { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Something was still downloading or changed too recently — leave it for the next scan.</summary>
    public bool HasPending { get; set; }
}

/// <summary>
/// One pass over a folder. Finds what's new, what has settled into something
/// worth importing, and what's pending — and nothing else.
///
/// It does not record anything as seen. That is the caller's job.
/// </summary>
public static class WatchedFolderScanner
{
    /// <summary>
    /// How long a file has to sit without changing before we believe it's done.
    /// Firing the instant a download lands would import half-copied files.
    /// </summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(5);

    /// <summary>Names a browser or downloader gives a file while it's coming down.</summary>
    static readonly string[] PartialExtensions =
    {
        ".crdownload",   // Chrome, Edge
        ".part",         // Firefox, many downloaders
        ".partial",
        ".download",     // Safari
        ".downloading",
        ".tmp", ".xltd", ".td",
        ".aria2", ".!ut", ".!qb", ".bc!", ".opdownload",
        ".brarolio-tmp",  // the app's own staging name
    };

    /// <summary>
    /// Walks the top level of <paramref name="folder"/> and sorts each candidate
    /// into known, pending, not-an-asset or new.
    /// </summary>
    public static WatchedScanResult Scan(
        string folder,
        Func<string, bool> isKnown,
        CancellationToken cancellationToken = default,
        DateTime? nowUtc = null)
    {
        using var scope = ErrorDoctor.DiskScanScope.Enter();
        // A missing folder sets only Missing; every list stays empty.
        if (!Directory.Exists(folder)) return new WatchedScanResult { Missing = true };

        // Fixed for the whole scan so every candidate is judged against the same instant.
        var now = nowUtc ?? DateTime.UtcNow;
        var result = new WatchedScanResult();
        var files = new List<string>();

        try
        {
            var options = new System.IO.EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            };
            foreach (var path in Directory.EnumerateFileSystemEntries(folder, "*", options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Subfolders become candidates with no extension check. Junctions and symlinks are
                // skipped so another tree is not pulled in.
                if (Directory.Exists(path))
                {
                    if (!IsReparsePoint(path)) files.Add(path);
                }
                else if (IsPending(path)) result.HasPending = true;
                else if (AssetIntakeService.IsSupportedFile(path)) files.Add(path);
            }
        }
        // Cancellation tears the watcher down on purpose — it must not surface as
        // a status line saying the folder is missing.
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any listing failure is reported as Missing, the same as an absent folder.
            return new WatchedScanResult { Missing = true };
        }

        foreach (var c in AssetIntakeService.FindCandidates(files, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Present.Add(c);
            // Order matters. Known items are never pending. Recency is checked before an archive
            // is opened, so a growing archive is not read. Only settled archives can land in
            // NotAssets.
            if (isKnown(c)) result.Known.Add(c);
            else if (IsRecent(c, now)) result.HasPending = true;
            else if (IsPotentialArchive(c) && !ArchiveMayHoldAsset(c, cancellationToken)) result.NotAssets.Add(c);
            else result.New.Add(c);
        }

        return result;
    }

    /// <summary>
    /// Why a folder isn't worth watching, or null when it is.
    /// </summary>
    public static string? RejectReason(string folder)
    {
        var path = AssetIntakeService.NormalizePath(folder);
        if (!Directory.Exists(path)) return "找不到这个文件夹。";

        // A whole drive is refused: "D:\" trimmed is "D:", which equals the trimmed path.
        var root = Path.GetPathRoot(path);
        if (root != null && root.TrimEnd('\\', '/')
            .Equals(path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return "整个硬盘太大了，选放下载素材的那个文件夹就行（例如浏览器的下载文件夹）。";

        const string reason = "这是临时文件夹，里面的东西随时会被清掉，不适合监视。";
        try
        {
            // && binds tighter than ||. This matches a folder with both ProjectSettings and
            // Assets, or any top-level .uproject file.
            if (Directory.Exists(Path.Combine(path, "ProjectSettings")) && Directory.Exists(Path.Combine(path, "Assets")) ||
                Directory.EnumerateFiles(path, "*.uproject").Any())
                return "这是一个游戏项目。监视是用来看下载素材的文件夹的，选你平时放下载素材的地方。";
        }
        catch { }

        // Only Temporary is refused here; Downloads, Desktop, network and removable folders are
        // accepted.
        return SourcePlace.Classify(path) == SourcePlaceKind.Temporary ? reason : null;
    }

    /// <summary>
    /// Caps how many entries one archive may make the scan read.
    /// </summary>
    const int MaxArchiveEntries = 100_000;

    /// <summary>
    /// Whether an archive may hold something importable. Only a readable archive
    /// whose entries show no asset is a clear no; encrypted, oversized or
    /// unreadable ones count as maybe.
    /// </summary>
    internal static bool ArchiveMayHoldAsset(string file, CancellationToken cancellationToken = default)
    {
        try
        {
            using (var archive = ArchiveFactory.OpenArchive(file, new ReaderOptions()))
            {
                var count = 0;
                foreach (var entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Encrypted or past the cap counts as maybe, so the archive goes to New. The
                    // count is taken before the test, so the 100,001st entry triggers it.
                    if (entry.IsEncrypted || ++count > MaxArchiveEntries) return true;
                    // Directory entries and nameless entries never count as assets.
                    if (!entry.IsDirectory && !string.IsNullOrEmpty(entry.Key) &&
                        AssetIntakeService.IsAssetRelatedFile(entry.Key)) return true;
                }
                // An archive with no entries at all also ends up here and is filed under
                // NotAssets.
                return false;
            }
        }
        // A cancelled scan must not file the archive under NotAssets.
        catch (OperationCanceledException) { throw; }
        catch { return true; }
    }

    /// <summary>
    /// True while the file is changing — still-growing, or touched recently.
    ///
    /// <paramref name="nowUtc"/> is taken once per scan so every file in it is
    /// judged against the same instant.
    /// </summary>
    internal static bool IsRecent(string path, DateTime nowUtc)
    {
        try
        {
            if (Directory.Exists(path))
            {
                var folderModified = Directory.GetLastWriteTimeUtc(path);
                // A write time more than a minute ahead of now is ignored. Otherwise clock skew
                // would keep the item pending until the clock caught up.
                return nowUtc - folderModified < SettleTime && folderModified <= nowUtc.AddMinutes(1);
            }

            // A sibling partial file marks the finished name as recent, e.g. "a.zip" while
            // "a.zip.crdownload" exists.
            if (PartialExtensions.Any(ext => File.Exists(path + ext))) return true;

            var modified = File.GetLastWriteTimeUtc(path);
            if (nowUtc - modified < SettleTime && modified <= nowUtc.AddMinutes(1))
                return true;

            // A file another process still holds open for writing can't be opened
            // with FileShare.Read; the IOException below counts it as recent.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.None))
                return false;
        }
        catch (IOException) { return true; }
        catch { return false; }
    }

    /// <summary>A name a browser or downloader gives a file that is still coming down.</summary>
    static bool IsPending(string path) =>
        PartialExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

    /// <summary>A .zip, .rar or .7z.</summary>
    static bool IsPotentialArchive(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".rar", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".7z", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Junctions and symlinks aren't followed; a directory whose attributes can't be read is skipped too.</summary>
    static bool IsReparsePoint(string path)
    {
        try
        {
            return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch { return true; }
    }
}
