/*
 * Combines several .unitypackage files, taken in list order, into one gzip-compressed tar so Unity
 * can import them in one go. ChooseFolder picks an ASCII-only folder that can be created,
 * CheckSpace compares the summed package sizes with the free space there, and Merge writes the
 * combined package into that folder. Cleanup later deletes merged files older than KeepFor from
 * the same candidate folders. Merge reads the packages from last to first and keeps, for each GUID
 * folder, only the entries of the first package that brings it. As a result the package latest in
 * the list wins.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace BraroLio.Core.Import;

/// <summary>
/// 清单批量导入时，把几个 .unitypackage 按列表顺序合成一个临时包，Unity 就能一次导入。
/// 同一个 GUID 出现在几个包里时，列表里靠后的那个算数（和依次导入的结果一样）。
/// 临时包放在只含英文字符的路径下（Unity 读不了含中文的包路径），半天后清掉。
/// </summary>
public static class UnityPackageMerger
{
    /// <summary>
    /// Every merged file name starts with this prefix, and Cleanup deletes only files that match
    /// it.
    /// </summary>
    private const string FilePrefix = "BraroLio-merged-";

    /// <summary>临时包留这么久。</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromHours(12);

    /// <summary>
    /// 放临时包的文件夹：系统临时目录、数据目录、项目所在盘的根目录，取第一个全是英文字符、建得起来的。
    /// 都不行就是 null。
    /// </summary>
    public static string? ChooseFolder(string projectPath)
    {
        foreach (var folder in Candidates(projectPath))
        {
            // Any character above 127 rules the folder out, so only plain ASCII paths are used.
            if (folder.Any(ch => ch > 127))
            {
                continue;
            }

            try
            {
                // CreateDirectory also succeeds when the folder already exists, so an existing
                // folder is accepted too.
                Directory.CreateDirectory(folder);
                return folder;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }

        return null;
    }

    /// <summary>合成的包大约和各包加起来一样大（放不放得下见 <see cref="MergeSpaceCheck.Fits"/>）。</summary>
    public static MergeSpaceCheck CheckSpace(IReadOnlyList<string> packagePaths, string folder, Func<string, long?>? freeSpace = null)
    {
        // A package whose size can't be read counts as zero bytes, and the check still goes ahead.
        var needed = packagePaths.Sum(path =>
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return 0L;
            }
        });
        // A free-space function can be passed in; otherwise UnityImportChecker.DiskFreeBytes
        // measures the folder.
        var free = (freeSpace ?? UnityImportChecker.DiskFreeBytes)(folder);
        return new MergeSpaceCheck(needed, free, UnityImportChecker.DriveOf(folder));
    }

    /// <summary>
    /// 合成，返回临时包的路径。<paramref name="progress"/> 报读过的比例（按包的字节）。
    /// 停下或出错时写了一半的包会删掉。
    /// </summary>
    public static string Merge(IReadOnlyList<string> packagePaths, string folder, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(folder);
        // The slice keeps the prefix plus 24 characters: 15 for the timestamp, one dash and the
        // first eight hex digits of a fresh GUID. CreateNew below then fails rather than
        // overwriting if that name is already taken.
        var target = Path.Combine(folder, $"{FilePrefix}{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..(FilePrefix.Length + 24)] + ".unitypackage");
        // Max with 1 keeps the progress division away from zero when every package is empty.
        var total = Math.Max(packagePaths.Sum(path => new FileInfo(path).Length), 1);
        long done = 0;

        try
        {
            // Disposal runs in reverse order: the tar writer, then the gzip trailer, then the file
            // are all flushed before the path is returned.
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            using (var writer = new TarWriter(gzip, TarEntryFormat.Pax))
            {
                // Walked from the last package back, so the first copy of a GUID written is the
                // one that an import in list order would leave behind.
                var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var i = packagePaths.Count - 1; i >= 0; i--)
                {
                    // Holds the GUID folders this package has claimed, so its later entries for
                    // the same GUID still pass.
                    var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using var input = new FileStream(packagePaths[i], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
                    using var unzip = new GZipStream(input, CompressionMode.Decompress);
                    using var reader = new TarReader(unzip);
                    while (reader.GetNextEntry() is { } entry)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var name = entry.Name.Replace('\\', '/');
                        // Leading dots and slashes are trimmed before the first slash is found, so
                        // "./abc/asset" and "abc/asset" both give the key "abc". A name with no
                        // slash after trimming is used whole, untrimmed, as its own key.
                        var slash = name.TrimStart('.', '/').IndexOf('/');
                        var key = slash > 0 ? name.TrimStart('.', '/')[..slash] : name;

                        // A GUID folder belongs to the first package that brings it here; later
                        // (earlier in the list) copies are skipped.
                        if (!owned.Contains(key) && !written.Add(key))
                        {
                            continue;
                        }

                        // Marks the key as this package's, so all of its pathname, asset and
                        // asset.meta entries for that GUID get through.
                        owned.Add(key);
                        // The copy is disposed once the entry is written. An entry with no data
                        // stream is written as it is.
                        using var data = Seekable(entry.DataStream, entry.Length);
                        if (data is not null)
                        {
                            entry.DataStream = data;
                        }

                        writer.WriteEntry(entry);
                        // Progress is the sizes of the finished packages plus this package's
                        // compressed read position, measured against the total of all sizes.
                        progress?.Report(Math.Min(1.0, (double)(done + input.Position) / total));
                    }

                    // The full file length is added rather than the position, so the running count
                    // lands exactly on each package's size.
                    done += input.Length;
                    progress?.Report(Math.Min(1.0, (double)done / total));
                }
            }

            return target;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file before the exception is
            // rethrown.
            TryDelete(target);
            throw;
        }
    }

    /// <summary>删掉放了超过 <see cref="KeepFor"/> 的临时包。</summary>
    public static int Cleanup(DateTime now)
    {
        var removed = 0;
        foreach (var folder in Candidates(null).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(folder, FilePrefix + "*.unitypackage"))
            {
                // Age is judged from the last write time against the caller's now. A file that
                // can't be deleted is not counted.
                if (now - File.GetLastWriteTime(file) > KeepFor && TryDelete(file))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// The writer needs to know an entry's length up front, which the unzipping reader can't tell,
    /// so the data goes through memory, or a temp file when it is large.
    /// </summary>
    private static Stream? Seekable(Stream? data, long length)
    {
        if (data is null)
        {
            return null;
        }

        // Entries up to 64 MiB go to memory with the capacity preset to the entry length. Larger
        // ones go to a temp file that is deleted when it is closed.
        Stream copy = length <= 64L * 1024 * 1024
            ? new MemoryStream((int)Math.Max(length, 0))
            : new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
        data.CopyTo(copy);
        // Rewound so the writer reads the copy from its start.
        copy.Position = 0;
        return copy;
    }

    private static IEnumerable<string> Candidates(string? projectPath)
    {
        // The candidates come in order: system temp, app data, then the root of the project's
        // drive.
        yield return Path.Combine(Path.GetTempPath(), "BraroLio", "MergedPackages");
        yield return Path.Combine(BraroLio.Core.Data.AppDataPaths.Root, "Temp", "MergedPackages");
        // The drive-root candidate is offered only when a project path is given and resolves to a
        // non-empty root.
        if (projectPath is not null && Path.GetPathRoot(Path.GetFullPath(projectPath)) is { Length: > 0 } drive)
        {
            yield return Path.Combine(drive, "BraroLioTemp", "MergedPackages");
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed delete is reported as false instead of throwing.
            return false;
        }
    }
}
