/*
 * Copies files aside before a toolbox tool overwrites them, grouping each run into one batch
 * directory under the toolbox backup root, with one subdirectory per sanitized tool id. A caller
 * gets a session from BeginSession and calls BackupIfExists on each original path before changing
 * it. It then calls Commit to finish the batch, which also prunes that tool's older batches, or
 * AbortIfEmpty to drop an unused directory. The session rewrites manifest.json after every copy,
 * and that manifest is what GetLatestBatch, RestoreBatch and the pruning code read back.
 * CheckSpace, Summarize, GetTotalBackupBytes, PruneAll and ClearAllBackups inspect or clean the
 * whole tree, catching I/O and access errors and returning zero, null or partial results instead.
 */
using System.IO;
using System.Text.Json;
using BraroLio.Core.Data;

namespace BraroLio.Core.Imaging;

/// <summary>
/// Built by RestoreBatch: each entry bumps exactly one of the two counts, so RestoredCount plus
/// FailedCount equals the batch's entry count, and Errors holds one message per failed entry.
/// </summary>
public sealed record ToolRestoreResult(int RestoredCount, int FailedCount, IReadOnlyList<string> Errors);

/// <summary>
/// BatchCount counts batch directories that have a manifest or any content; TotalBytes sums every
/// file under the toolbox root, manifests included.
/// </summary>
public sealed record ToolBackupSummary(int BatchCount, long TotalBytes);

// 工具箱「写盘前备份」引擎：写类工具在动文件之前，把原文件按「一次执行 =
// 一个批次」整体备份到 _Backups/Toolbox/<工具>/<批次>/；工具侧只调 BeginSession /
// BackupIfExists / Commit（成功即落盘成批次）或 AbortIfEmpty（失败则掐掉空壳，不留垃圾）。
// 留存上限：单工具最近 3 批 + 30 天时限（满足其一即删）。
public static class ToolBackupService
{
    /// <summary>单工具最近 N 批。</summary>
    public const int KeepBatchesPerTool = 3;

    /// <summary>单批最长保留天数（超出即清理）。</summary>
    public const int MaxAgeDays = 30;

    /// <summary>
    /// Shared by manifest writing and reading; indentation affects only the written text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A batch directory is listed by GetLatestBatch only if this file exists and has entries.
    /// </summary>
    private const string ManifestFileName = "manifest.json";

    /// <summary>工具箱备份根目录（<c>_Backups/Toolbox</c>）。</summary>
    public static string ToolboxBackupRoot => Path.Combine(AppDataPaths.BackupsDirectory, "Toolbox");

    /// <summary>
    /// State for one run of one tool; its lists are plain collections with no locking, so a session
    /// is meant to be driven by one caller at a time.
    /// </summary>
    public sealed class ToolBackupSession
    {
        private readonly string _batchId;
        private readonly string _toolId;
        private readonly string _toolDisplayName;
        private readonly DateTime _createdAtUtc;
        private readonly string _batchDir;
        /// <summary>
        /// Entries in backup order; the count also supplies the numeric prefix of the next copy's
        /// name.
        /// </summary>
        private readonly List<ToolBackupEntry> _entries = new();
        /// <summary>
        /// Full paths compared ignoring case, so two spellings of the same file back it up only
        /// once.
        /// </summary>
        private readonly HashSet<string> _backedUpPaths = new(StringComparer.OrdinalIgnoreCase);

        internal ToolBackupSession(string batchId, string toolId, string toolDisplayName, DateTime createdAtUtc, string batchDir)
        {
            _batchId = batchId;
            _toolId = toolId;
            _toolDisplayName = toolDisplayName;
            _createdAtUtc = createdAtUtc;
            _batchDir = batchDir;
        }

        /// <summary>若 <paramref name="originalPath"/> 已存在且本批尚未备份过它，则把原文件复制为批次副本。
        /// 参数以 <em>实际落盘前</em> 的原路径为准（目录此时尚未被改）。</summary>
        /// <returns>true=本次确实备份了；false=文件不存在或本批此前已备份过。</returns>
        public bool BackupIfExists(string originalPath)
        {
            // Normalizing first makes relative and absolute forms dedupe together and stores an
            // absolute path in the manifest, which RestoreBatch writes back to.
            var full = Path.GetFullPath(originalPath);
            if (!File.Exists(full))
            {
                return false;
            }

            // The set is keyed by full path, ignoring case, so only the first successful call for a file in a
            // batch copies it. If the tool has already written the file when a later call arrives,
            // that call returns false and the original copy is kept.
            if (_backedUpPaths.Contains(full))
            {
                return false;
            }

            // Example: the third file backed up, C:\x\a.txt, becomes 0003_a.txt; the prefix keeps
            // same-named files from different folders apart in the flat batch directory.
            var index = _entries.Count + 1;
            var fileName = Path.GetFileName(full);
            var relative = $"{index:0000}_{fileName}";
            var destination = Path.Combine(_batchDir, relative);
            // 以只读打开原文件并允许其它程序共享 读/写/删，其它程序正打开着的文件也能复制出副本。
            using (var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
            }

            // Recorded only after the copy completes; if the copy throws, the exception reaches
            // the caller and the path is not marked, so a later call tries again.
            _backedUpPaths.Add(full);
            var length = new FileInfo(destination).Length;
            _entries.Add(new ToolBackupEntry(full, relative, length));
            // Rewriting the manifest after every copy means an interrupted run still leaves a
            // manifest that lists the copies made so far.
            WriteManifest();
            return true;
        }

        /// <summary>落盘批清单，批次成立。</summary>
        /// <returns>批次对象；若本批一个都没备份则删掉空目录并返回 null。</returns>
        public ToolBackupBatch? Commit()
        {
            // A batch with no copies is removed rather than kept, and the caller gets null.
            if (_entries.Count == 0)
            {
                TryDeleteDirectory(_batchDir);
                return null;
            }

            WriteManifest();
            // The just-finished batch has the newest creation time, so it survives the count
            // limit; older batches of this tool may be deleted here.
            Prune(_toolId, DateTime.UtcNow);
            return new ToolBackupBatch(_batchId, _toolId, _toolDisplayName, _createdAtUtc, _batchDir, _entries.ToList());
        }

        /// <summary>
        /// Serializes to a uniquely named temp file and then moves it over manifest.json, so the
        /// manifest is replaced in one step and never left half written.
        /// </summary>
        private void WriteManifest()
        {
            var dto = new ManifestDto(_batchId, _toolId, _toolDisplayName, _createdAtUtc, _entries.ToList());
            var target = Path.Combine(_batchDir, ManifestFileName);
            var temp = $"{target}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(dto, JsonOptions));
            File.Move(temp, target, overwrite: true);
        }

        /// <summary>在未 Commit 前调用：本批一个都没备份时删掉空的批次目录。</summary>
        public void AbortIfEmpty()
        {
            // With one or more entries nothing is deleted; that directory and its manifest stay
            // and are treated as a normal batch by GetLatestBatch and pruning.
            if (_entries.Count == 0)
            {
                TryDeleteDirectory(_batchDir);
            }
        }
    }

    /// <summary>取工具根目录。<paramref name="toolId"/> 会被 <see cref="SanitizeToolId"/> 净化。</summary>
    public static string GetToolRoot(string toolId)
    {
        // Null, empty or whitespace ids are rejected here, and every public per-tool method goes
        // through this check.
        if (string.IsNullOrWhiteSpace(toolId))
        {
            throw new ArgumentException("工具标识不能为空。", nameof(toolId));
        }

        return Path.Combine(ToolboxBackupRoot, SanitizeToolId(toolId));
    }

    /// <summary>检查写盘前备份是否有足够空间，并生成警告信息。</summary>
    /// <returns>
    /// hasEnoughSpace=false 时说明数据盘可用空间 &lt; 需要备份原文件总大小 + 64MB 安全余量；
    /// requiredBytes=本次需要备份的原文件总大小；
    /// availableBytes=数据盘当前可用空间（读不到时 null）；
    /// driveLabel=形如「D 盘」的数据盘标签（读不到时固定「数据盘」），供提示文字拼接。
    /// </returns>
    public static (bool hasEnoughSpace, long requiredBytes, long? availableBytes, string driveLabel)
        CheckSpace(IEnumerable<string> filesToOverwrite)
    {
        // 64 MiB of headroom on top of the bytes to be copied.
        const long safetyMargin = 64 * 1024 * 1024; // 64MB 安全余量
        long required = 0;
        // Missing paths add nothing, and paths whose size cannot be read are skipped, so the total
        // can be lower than the real need.
        foreach (var path in filesToOverwrite)
        {
            try
            {
                if (File.Exists(path))
                {
                    required += new FileInfo(path).Length;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        var root = ToolboxBackupRoot;
        var driveLabel = BackupRootDriveLabel(root);
        long? available = null;
        try
        {
            // 先用 GetPathRoot(GetFullPath(...)) 取盘根，再构造 DriveInfo。
            var driveRoot = Path.GetPathRoot(Path.GetFullPath(root));
            if (!string.IsNullOrEmpty(driveRoot))
            {
                available = new DriveInfo(driveRoot).AvailableFreeSpace;
            }
        }
        catch
        {
            // 读不到时返回 null
        }

        // Unknown free space counts as enough. Example: 100 MiB required with 150 MiB free needs
        // 164 MiB, so the result is false.
        var ok = !available.HasValue || available.Value >= required + safetyMargin;
        return (ok, required, available, driveLabel);
    }

    /// <summary>开始一次写盘前备份：在工具根目录下建立以时间戳 + 短随机串命名的批次目录。</summary>
    public static ToolBackupSession BeginSession(string toolId, string toolDisplayName)
    {
        var toolRoot = GetToolRoot(toolId);
        // UTC time to the millisecond plus the first six hex digits of a GUID; the suffix keeps
        // two sessions started in the same millisecond in separate directories.
        var batchId = $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N").Substring(0, 6)}";
        var batchDir = Path.Combine(toolRoot, batchId);
        Directory.CreateDirectory(batchDir);
        // Creation time is a second UtcNow read, so it can lag the id's timestamp slightly;
        // sorting and age checks use this value, not the id.
        return new ToolBackupSession(batchId, toolId, toolDisplayName, DateTime.UtcNow, batchDir);
    }

    /// <summary>
    /// 把数据盘路径翻译成用户可读的「D 盘」；读不到时固定返回「数据盘」。
    /// </summary>
    private static string BackupRootDriveLabel(string root)
    {
        try
        {
            var driveRoot = Path.GetPathRoot(Path.GetFullPath(root));
            // The text comes from the path root with trailing backslashes removed: a root of D:\
            // yields "D: 盘".
            return string.IsNullOrEmpty(driveRoot) ? "数据盘" : $"{driveRoot.TrimEnd('\\')} 盘";
        }
        catch
        {
            return "数据盘";
        }
    }

    /// <summary>取工具最近一批。</summary>
    public static ToolBackupBatch? GetLatestBatch(string toolId)
    {
        // Throws for a blank id through GetToolRoot; a missing tool directory yields null.
        var toolRoot = GetToolRoot(toolId);
        if (!Directory.Exists(toolRoot))
        {
            return null;
        }

        var batches = new List<ToolBackupBatch>();
        foreach (var dir in Directory.EnumerateDirectories(toolRoot))
        {
            var manifest = Path.Combine(dir, ManifestFileName);
            if (!File.Exists(manifest))
            {
                continue;
            }

            try
            {
                var dto = JsonSerializer.Deserialize<ManifestDto>(File.ReadAllText(manifest), JsonOptions);
                if (dto is null || dto.Entries.Count == 0)
                {
                    continue;
                }

                // The batch directory is taken from the directory actually scanned, not from
                // anything stored in the manifest.
                batches.Add(new ToolBackupBatch(dto.BatchId, dto.ToolId, dto.ToolDisplayName, dto.CreatedAtUtc, dir, dto.Entries));
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
            }
        }

        // 按批次创建时间倒序取最近一批。无清单或清单为空的批次被忽略。
        return batches.OrderByDescending(b => b.CreatedAtUtc).FirstOrDefault();
    }

    /// <summary>
    /// 撤销一个批次：把副本复制回原位（覆盖），全部成功时默认删掉批次目录（撤销后即不能再撤）。
    /// 原目录已不存在时会先 <c>CreateDirectory</c> 再 <c>Copy</c>。
    /// </summary>
    public static ToolRestoreResult RestoreBatch(ToolBackupBatch batch, bool deleteBatchAfterRestore = true)
    {
        ArgumentNullException.ThrowIfNull(batch);

        var restored = 0;
        var failed = 0;
        var errors = new List<string>();

        foreach (var entry in batch.Entries)
        {
            // Backup paths are relative to the batch directory, so a batch keeps working after its
            // directory is moved along with its manifest.
            var backupFile = Path.Combine(batch.BatchDirectory, entry.BackupRelativePath);
            if (!File.Exists(backupFile))
            {
                failed++;
                errors.Add($"备份文件缺失：{Path.GetFileName(entry.OriginalPath)}");
                continue;
            }

            try
            {
                // 撤销会把原文件覆盖写回原位（原目录可能早已不存在），故须先把原文件的父目录补起来，
                // 否则 File.Copy 在父目录已被删除时会抛 DirectoryNotFoundException、直接落进撤销失败。
                var parent = Path.GetDirectoryName(entry.OriginalPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // Copying to a temp file beside the target and then moving it in place means a
                // failed copy leaves the current file untouched.
                var temp = $"{entry.OriginalPath}.{Guid.NewGuid():N}.brarolio_restore.tmp";
                File.Copy(backupFile, temp, overwrite: true);
                File.Move(temp, entry.OriginalPath, overwrite: true);
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                errors.Add($"{Path.GetFileName(entry.OriginalPath)}：{ex.Message}");
            }
        }

        // If any entry failed, the batch is kept so the restore can be repeated; with the flag off
        // it is kept in all cases.
        if (deleteBatchAfterRestore && failed == 0)
        {
            TryDeleteDirectory(batch.BatchDirectory);
        }

        return new ToolRestoreResult(restored, failed, errors);
    }

    /// <summary>对单个工具目录裁剪过期/超量批次。<paramref name="nowUtc"/> 由调用方传入，便于测试。</summary>
    public static void Prune(string toolId, DateTime nowUtc)
    {
        // Throws for a blank id through GetToolRoot.
        PruneToolRoot(GetToolRoot(toolId), nowUtc);
    }

    /// <summary>Bootstrap 调用：扫描全部工具根目录逐个裁剪；被「3 批 / 30 天」之外的旧批次都会清掉。</summary>
    public static int PruneAll(DateTime? nowUtc = null)
    {
        var root = ToolboxBackupRoot;
        if (!Directory.Exists(root))
        {
            return 0;
        }

        var now = nowUtc ?? DateTime.UtcNow;
        var removed = 0;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                // Each tool directory is pruned independently; an enumeration error on the root
                // stops the loop and returns the count removed so far.
                removed += PruneToolRoot(dir, now);
            }

            // The root itself is removed once no tool directories remain.
            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                TryDeleteDirectory(root);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return removed;
    }

    /// <summary>工具箱页底部的「备份数量 | 点击清理 所有备份 | 占用空间」徽标数据。</summary>
    public static ToolBackupSummary Summarize()
    {
        var root = ToolboxBackupRoot;
        if (!Directory.Exists(root))
        {
            return new ToolBackupSummary(0, 0);
        }

        var count = 0;
        try
        {
            foreach (var toolDir in Directory.EnumerateDirectories(root))
            {
                foreach (var batchDir in Directory.EnumerateDirectories(toolDir))
                {
                    // 落盘的 manifest 是批次的信号；没有 manifest 但非空的残片目录也一并算入「批次」，
                    // 保证徽标数与占用空间一致（否则占用不为 0、数量却为 0，用户清不掉）。
                    if (File.Exists(Path.Combine(batchDir, ManifestFileName)) || Directory.EnumerateFileSystemEntries(batchDir).Any())
                    {
                        count++;
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Bytes come from a separate full scan, so they include files outside counted batches as
        // well.
        return new ToolBackupSummary(count, GetTotalBackupBytes());
    }

    private static int PruneToolRoot(string toolRoot, DateTime nowUtc)
    {
        if (!Directory.Exists(toolRoot))
        {
            return 0;
        }

        // Every subdirectory whose time can be read is a candidate, including ones with no
        // manifest, such as a session not yet committed.
        var batches = new List<(string Dir, DateTime CreatedAtUtc)>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(toolRoot))
            {
                if (TryReadBatchCreatedAt(dir, out var created))
                {
                    batches.Add((dir, created));
                }
            }
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }

        var removed = 0;
        // Example: five batches aged 1, 2, 3, 4 and 40 days sort newest first; indices 3 and 4 go
        // by count. With three batches where the oldest is 31 days old, that one goes by age. Only
        // successful deletes are counted.
        var ordered = batches.OrderByDescending(b => b.CreatedAtUtc).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var (dir, created) = ordered[i];
            var byAge = (nowUtc - created).TotalDays > MaxAgeDays;
            var byCount = i >= KeepBatchesPerTool;
            if (byCount || byAge)
            {
                if (TryDeleteDirectory(dir))
                {
                    removed++;
                }
            }
        }

        // 删光后把空工具目录收掉。
        try
        {
            // Cleanup failures here are ignored; the return value counts batches only.
            if (Directory.Exists(toolRoot) && !Directory.EnumerateFileSystemEntries(toolRoot).Any())
            {
                TryDeleteDirectory(toolRoot);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return removed;
    }

    private static bool TryReadBatchCreatedAt(string batchDir, out DateTime createdAtUtc)
    {
        var manifest = Path.Combine(batchDir, ManifestFileName);
        if (File.Exists(manifest))
        {
            try
            {
                var dto = JsonSerializer.Deserialize<ManifestDto>(File.ReadAllText(manifest), JsonOptions);
                // A default time is treated as missing and falls through to the file-system times.
                if (dto is not null && dto.CreatedAtUtc != default)
                {
                    // Non-UTC values are converted, and ToUniversalTime treats an Unspecified kind
                    // as local time.
                    createdAtUtc = dto.CreatedAtUtc.Kind == DateTimeKind.Utc ? dto.CreatedAtUtc : dto.CreatedAtUtc.ToUniversalTime();
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
            }
        }

        // 清单缺失或损坏 → 回落到 manifest 文件的创建时间，再回落到批次目录本身的创建时间。
        try
        {
            // A manifest that exists but cannot be parsed still supplies its own file creation
            // time.
            createdAtUtc = File.Exists(manifest)
                ? File.GetCreationTimeUtc(manifest)
                : Directory.GetCreationTimeUtc(batchDir);
            return true;
        }
        catch (IOException)
        {
            createdAtUtc = default;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            createdAtUtc = default;
            return false;
        }
    }

    /// <summary>实测 _Backups/Toolbox 下所有批次占用的字节总数；读盘失败时计入 0。</summary>
    public static long GetTotalBackupBytes()
    {
        var root = ToolboxBackupRoot;
        if (!Directory.Exists(root))
        {
            return 0;
        }

        long total = 0;
        try
        {
            // Includes manifests and any leftover temp files; a size read that throws IOException
            // is skipped, while an access error ends the scan and returns the total so far.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch (IOException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return total;
    }

    /// <summary>「点击清理所有备份」：删掉整个 _Backups/Toolbox 树。</summary>
    public static void ClearAllBackups()
    {
        // Removes every tool's batches at once, including sessions still in progress.
        TryDeleteDirectory(ToolboxBackupRoot);
    }

    // ---- 内部工具 ----

    private static string SanitizeToolId(string toolId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trims the id and replaces each character invalid in a file name with an underscore, so
        // my/tool becomes my_tool; an id that trims to nothing becomes tool.
        var cleaned = new string(toolId.Trim().Select(c => Array.IndexOf(invalid, c) < 0 ? c : '_').ToArray());
        return string.IsNullOrEmpty(cleaned) ? "tool" : cleaned;
    }

    /// <summary>
    /// True only when the directory existed and was deleted; false when it was missing or the
    /// delete failed.
    /// </summary>
    private static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
                return true;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return false;
    }

    /// <summary>
    /// Shape of manifest.json; the reader hands Entries straight to the batch it builds.
    /// </summary>
    private sealed record ManifestDto(string BatchId, string ToolId, string ToolDisplayName, DateTime CreatedAtUtc, List<ToolBackupEntry> Entries);
}
