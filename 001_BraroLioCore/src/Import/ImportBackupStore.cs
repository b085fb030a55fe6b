/*
 * Keeps backups of project files that an import or repair is about to change. Each backup is a
 * folder under Root holding an import.json record, plus either a copied files subfolder (Create)
 * or a pointer to an in-project folder that files are moved into (CreateForMoving, then
 * MoveAside). Restore checks every recorded path before touching anything, recycles what the
 * import added, then copies or moves backed-up files back, logging each one in PutBackFiles so a
 * rerun skips it. Records are read and written only through Load and Save, and List rescans Root
 * on every call. Prune, Summarize and DeleteAll leave out Unity records whose moved folder still
 * holds files, and Delete refuses them.
 */
using System.Text.Json;

namespace BraroLio.Core.Import;

public static class ImportBackupStore
{
    /// <summary>
    /// Name of the JSON record inside each backup folder; Load treats a folder without it as not
    /// being a backup.
    /// </summary>
    private const string RecordFile = "import.json";

    /// <summary>
    /// Subfolder of a copied backup that mirrors project-relative paths; FilesFolderOf falls back
    /// to it when a record has no FilesFolder.
    /// </summary>
    private const string FilesFolderName = "files";

    /// <summary>
    /// 超过这个大小的文件不逐字节比较，直接当成内容不同。
    /// </summary>
    private const long MaxCompareBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Backups are the direct child folders of this path; List enumerates one level only, so deeper
    /// folders are never read as records.
    /// </summary>
    public static string Root => Path.Combine(BraroLio.Core.Data.AppDataPaths.BackupsDirectory, "Imports");

    /// <summary>
    /// Unreal 项目里挪出去的文件放在这个目录底下（相对项目根目录）。
    /// </summary>
    public const string UnrealMovedRoot = "Saved/BraroLio/ImportBackups";

    /// <summary>
    /// Unity 里导入的包装在这个带 <c>~</c> 的顶层文件夹里，Unity 不会把它当成工程的一部分。
    /// </summary>
    public const string UnityMovedRoot = "BraroLioRemovedPackages~";

    /// <summary>
    /// 每个项目最多留最近几次导入备份。
    /// </summary>
    public const int KeepPerProject = 3;

    /// <summary>
    /// 再老的那些会被删掉。
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Indentation only affects how import.json looks on disk; Load deserializes with default
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Held only while a folder name is picked and created, so two Creates in the same second in
    /// this process can't claim the same name.
    /// </summary>
    private static readonly object FolderLock = new();

    /// <summary>
    /// Copies each listed project-relative file into a new backup folder, then saves the record
    /// with the list and total size. Paths are deduplicated case-insensitively after normalization,
    /// absent files are skipped, and an unsafe path throws. On any exception, cancellation
    /// included, the new folder is deleted and the exception rethrown, so no half-filled backup is
    /// left. Pruning runs only after success and spares this record by id.
    /// </summary>
    public static ImportBackupRecord Create(ImportBackupRecord record, IEnumerable<string> filesToBackUp, CancellationToken cancellationToken = default)
    {
        // Checked before any folder exists, so a rejected project path leaves nothing behind.
        if (!ProjectPathGuard.IsSafeBaseDirectory(record.ProjectPath))
        {
            throw new InvalidOperationException($"项目目录无效或包含符号链接：{record.ProjectPath}");
        }

        // CreateBackupFolder fills in record.Id, Folder and CreatedAt, which Save and Prune below
        // rely on.
        var folder = CreateBackupFolder(record);
        var filesFolder = Path.Combine(folder, FilesFolderName);

        try
        {
            long totalBytes = 0;
            var backedUp = new List<string>();
            // Stores the normalized form, so deduplication and BackedUpFiles use the same spelling
            // of each path.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var relative in filesToBackUp)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!ProjectPathGuard.TryResolveSafeBackupPath(
                        record, relative, out var sourcePath, out var normalizedRelative))
                {
                    throw new InvalidOperationException($"检测到越界或不安全的备份文件路径：{relative}");
                }

                // One file written two ways ("Assets\a.png", "Assets//a.png") is copied once.
                if (!seen.Add(normalizedRelative))
                {
                    continue;
                }

                // An absent file is not an error; it is simply left out of BackedUpFiles, so
                // Restore never looks for it.
                if (!File.Exists(sourcePath))
                {
                    continue;
                }

                if (!ProjectPathGuard.TryResolveSafeSubPath(
                        filesFolder, normalizedRelative, out var target))
                {
                    throw new InvalidOperationException($"备份目标路径不安全：{relative}");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // With overwrite false, a file already at the target throws, which reaches the
                // catch below and removes the whole folder.
                File.Copy(sourcePath, target, overwrite: false);

                // Measured on the copy rather than the source, so the total reflects what was
                // actually stored.
                totalBytes += new FileInfo(target).Length;
                backedUp.Add(normalizedRelative);
            }

            record.BackedUpFiles = backedUp;
            record.BackupBytes = totalBytes;
            // Saved last, so import.json appears only once every file has been copied.
            Save(record);
        }
        catch
        {
            // Also runs for OperationCanceledException from ThrowIfCancellationRequested before it
            // is rethrown.
            TryDeleteFolder(folder);
            throw;
        }

        // Outside the try: if pruning throws, the exception reaches the caller but this finished
        // backup stays.
        Prune(DateTime.Now, record.ProjectPath, record.Id);
        return record;
    }

    /// <summary>
    /// 自动修复覆盖文件时用：建一份登记备份，文件由 <see cref="MoveAside"/> 直接挪进来。
    /// 登记会把项目里的移动备份目录写成 <c>FilesFolder</c>，还原就从这里挪回去。
    /// </summary>
    public static ImportBackupRecord CreateForMoving(ImportBackupRecord record)
    {
        if (!ProjectPathGuard.IsSafeBaseDirectory(record.ProjectPath))
        {
            throw new InvalidOperationException($"项目目录无效或包含符号链接：{record.ProjectPath}");
        }

        // The folder under Root holds only import.json here; the files themselves go to the
        // in-project folder set below.
        var folder = CreateBackupFolder(record);

        try
        {
            // MovedFiles plus a FilesFolder under the engine's moved root is what
            // IsMovedFilesRecord checks, and MoveAside, Delete and Restore depend on it.
            record.MovedFiles = true;
            // For a record with Id X, a Unity project at P gives P\BraroLioRemovedPackages~\X and
            // any other engine gives P\Saved\BraroLio\ImportBackups\X; Replace turns the
            // constant's '/' into the platform separator.
            record.FilesFolder = Path.Combine(
                record.ProjectPath,
                (string.Equals(record.Engine, "unity", StringComparison.OrdinalIgnoreCase)
                ? UnityMovedRoot
                : UnrealMovedRoot).Replace('/', Path.DirectorySeparatorChar),
                record.Id);
            // The record is saved before anything is moved, and the in-project folder is not
            // created here; MoveAside creates folders as needed.
            Save(record);
        }
        catch
        {
            TryDeleteFolder(folder);
            throw;
        }

        Prune(DateTime.Now, record.ProjectPath, record.Id);
        return record;
    }

    /// <summary>
    /// 把项目里一个文件原地挪进备份目录。还原时不拷贝，直接挪回来。
    /// </summary>
    public static void MoveAside(ImportBackupRecord record, string relative)
    {
        // Both the project root and the relative path are checked first; a failure throws before
        // any file moves.
        if (!ProjectPathGuard.IsSafeBaseDirectory(record.ProjectPath)
            || !ProjectPathGuard.TryResolveSafeBackupPath(
                   record, relative, out var source, out var normalizedRelative))
        {
            throw new InvalidOperationException($"检测到越界或不安全的文件路径：{relative}");
        }

        var filesFolderFull = FilesFolderOf(record);
        // Rejects records not set up by CreateForMoving, or whose FilesFolder lies outside the
        // engine's moved root.
        if (!IsMovedFilesRecord(record)
            || !ProjectPathGuard.TryResolveSafeSubPath(filesFolderFull, normalizedRelative, out var target))
        {
            throw new InvalidOperationException($"移动备份目标目录不安全：{relative}");
        }

        // Read before the move, since the source path no longer exists afterwards.
        var size = new FileInfo(source).Length;

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // File.Move throws if the source is absent or the target already exists; in that case the
        // record is left unchanged.
        File.Move(source, target);

        // Only the in-memory record changes; the caller must call Save to keep these entries.
        record.BackedUpFiles.Add(normalizedRelative);
        record.BackupBytes += size;
    }

    /// <summary>
    /// 备份文件所在的目录。登记里写了就用登记里的，没写就还是备份目录底下的 <c>files</c>。
    /// </summary>
    public static string FilesFolderOf(ImportBackupRecord record)
    {
        return string.IsNullOrEmpty(record.FilesFolder) ? Path.Combine(record.Folder, FilesFolderName) : record.FilesFolder;
    }

    /// <summary>
    /// Builds a folder name "&lt;yyyyMMdd-HHmmss&gt;-&lt;sanitized project name&gt;" under Root,
    /// adding a numeric suffix when taken, and stores the name as record.Id.
    /// </summary>
    private static string CreateBackupFolder(ImportBackupRecord record)
    {
        Directory.CreateDirectory(Root);

        // A default CreatedAt counts as unset; a time given by the caller is kept, so the folder
        // name and the age Prune sees agree.
        var createdAt = record.CreatedAt == default ? DateTime.Now : record.CreatedAt;
        record.CreatedAt = createdAt;

        lock (FolderLock)
        {
            var folder = Path.Combine(Root, $"{createdAt:yyyyMMdd-HHmmss}-{Sanitize(record.ProjectName)}");
            var suffix = 1;
            // suffix is pre-incremented, so the first retry is "-2": if "…-Game" exists,
            // "…-Game-2" is tried next, then "-3".
            while (Directory.Exists(folder))
            {
                folder = Path.Combine(Root, $"{createdAt:yyyyMMdd-HHmmss}-{Sanitize(record.ProjectName)}-{++suffix}");
            }

            record.Id = Path.GetFileName(folder);
            record.Folder = folder;

            // Created while the lock is still held, so the next caller's Directory.Exists check
            // already sees it.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// 整次操作都没成功时撤回：删掉这份备份。
    /// 留着一份指向空备份的记录反而会误导下一次操作。
    /// </summary>
    public static void Discard(ImportBackupRecord record)
    {
        // Delete's bool is dropped here, so Discard also leaves in place a Unity record whose
        // moved folder still holds files.
        Delete(record);
    }

    /// <summary>
    /// Returns false without deleting anything while a Unity moved folder still has entries.
    /// Otherwise it deletes the in-project moved folder (tracked moved records only) and the record
    /// folder (only when under Root), returning true only if every attempted delete succeeded; a
    /// folder that doesn't exist counts as deleted.
    /// </summary>
    public static bool Delete(ImportBackupRecord record)
    {
        if (HasUnrestoredUnityMovedFiles(record))
        {
            return false;
        }

        var deleted = true;

        // An Unreal moved folder is deleted here even if its files were never put back; only Unity
        // records are guarded above.
        if (IsMovedFilesRecord(record))
        {
            // 整个备份目录一起删：里面只有这几个文件，不碰别人的东西。
            deleted &= TryDeleteFolder(record.FilesFolder);
        }

        // IsInsideRoot keeps a record whose Folder points somewhere else from deleting that path.
        if (!string.IsNullOrEmpty(record.Folder) && IsInsideRoot(record.Folder))
        {
            deleted &= TryDeleteFolder(record.Folder);
        }

        return deleted;
    }

    /// <summary>
    /// Unity 这套的备份目录就在项目里，里面还有没还原的东西时一旦删掉就再也没法还原。
    /// 空目录不算；目录读不了时按还有东西处理。
    /// </summary>
    public static bool HasUnrestoredUnityMovedFiles(ImportBackupRecord record)
    {
        // Restored records, copied backups and Unreal moved backups all return false here.
        if (record.IsRestored || !IsUnityMovedFilesRecord(record) || string.IsNullOrEmpty(record.FilesFolder))
        {
            return false;
        }

        try
        {
            // Any entry counts, so an empty FilesFolder returns false but one holding only empty
            // subfolders returns true.
            return Directory.Exists(record.FilesFolder)
                && Directory.EnumerateFileSystemEntries(record.FilesFolder).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// 留最近几次。删掉最老的，直到剩下的都没超出数量限制、没过期。
    /// 导入备份按项目分组，其他种类（<see cref="ImportBackupRecord.Kind"/>）按种类和项目分开算。
    /// Unity 那套还有文件没还原回去的备份不计数也不删：删了它，项目里挪走的文件就再也回不来了。
    /// </summary>
    public static int Prune(DateTime now, string? projectPath = null, string? keepId = null)
    {
        var removed = 0;

        // Import records group by normalized project path alone; other kinds get a "Kind|" prefix,
        // e.g. "pipeline-switch|C:\Game", so each kind keeps its own quota per project.
        foreach (var group in List(projectPath)
                     .GroupBy(record => (ImportBackupKinds.IsImport(record) ? "" : record.Kind + "|") + NormalizeFullPath(record.ProjectPath), StringComparer.OrdinalIgnoreCase))
        {
            var kept = 0;

            // Unrestored records sort before restored ones (false before true), newest first
            // within each, so restored backups use up the quota last and go first.
            foreach (var record in group.OrderBy(record => record.IsRestored).ThenByDescending(record => record.CreatedAt))
            {
                // Skipped before counting, so these records take no slot in the quota.
                if (HasUnrestoredUnityMovedFiles(record))
                {
                    continue;
                }

                kept++;

                // keepId spares the record just created, but it still took a slot in kept above.
                if (record.Id == keepId)
                {
                    continue;
                }

                // Example with four unrestored records aged 1, 2, 3 and 40 days: the first three
                // stay and the fourth goes on count; a 31-day-old record would go even in the
                // first slot.
                if (kept <= KeepPerProject && now - record.CreatedAt <= MaxAge)
                {
                    continue;
                }

                // A failed delete is not counted and the record stays until a later prune.
                if (Delete(record))
                {
                    removed++;
                }
            }
        }

        return removed;
    }

    public static ImportBackupSummary Summarize()
    {
        // Only records that could be deleted are totalled; BackupBytes is the stored figure, not
        // measured again from disk.
        var all = List().Where(record => !HasUnrestoredUnityMovedFiles(record)).ToList();

        return new ImportBackupSummary(
            all.Count,
            all.Sum(record => record.BackupBytes),
            all.Count(ImportBackupKinds.IsPinkRepair),
            all.Count(record => record.Kind == "pipeline-switch"),
            all.Count(ImportBackupKinds.IsErrorDoctor));
    }

    /// <summary>
    /// 把一个项目移到别处之后，把备份记录里的路径一起改掉。
    /// 用项目 id 判断是不是同一个项目，路径改没改变都行。
    /// </summary>
    public static int MoveProject(string projectId, string oldPath, string newPath)
    {
        var moved = 0;
        var newFolder = NormalizeFullPath(newPath);

        foreach (var record in List())
        {
            // A record is taken if its path equals oldPath, or, when projectId is given, its
            // ProjectId matches and its path isn't already newPath.
            if (!SamePath(record.ProjectPath, oldPath)
                && (string.IsNullOrEmpty(projectId) || record.ProjectId != projectId || SamePath(record.ProjectPath, newPath)))
            {
                continue;
            }

            var recordFolder = NormalizeFullPath(record.ProjectPath);
            if (!string.IsNullOrEmpty(record.FilesFolder))
            {
                var recordFiles = NormalizeFullPath(record.FilesFolder);
                // Only a FilesFolder inside the old project is rebased. For example,
                // old\Saved\BraroLio\... becomes new\Saved\BraroLio\...
                if (recordFiles.StartsWith(recordFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // recordFolder has no trailing separator, so the slice keeps the leading
                    // separator of the remainder, e.g. "\Saved\BraroLio\ImportBackups\X".
                    record.FilesFolder = newFolder + recordFiles[recordFolder.Length..];
                }
            }

            // Stored normalized: full path, no trailing separator.
            record.ProjectPath = newFolder;

            try
            {
                // A record that can't be saved is not counted; the change to it is lost, since
                // List reloads from disk.
                Save(record);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return moved;
    }

    public static int DeleteAll()
    {
        // Count(Delete) runs Delete on each remaining record and counts those that returned true.
        return List().Where(record => !HasUnrestoredUnityMovedFiles(record)).Count(Delete);
    }

    /// <summary>
    /// Reads every record folder under Root, optionally only those whose project path matches by
    /// full-path comparison, newest first. Folders Load can't read are skipped, and a missing Root
    /// gives an empty list.
    /// </summary>
    public static List<ImportBackupRecord> List(string? projectPath = null)
    {
        var records = new List<ImportBackupRecord>();

        if (!Directory.Exists(Root))
        {
            return records;
        }

        foreach (var folder in Directory.EnumerateDirectories(Root))
        {
            var record = Load(folder);
            if (record is null)
            {
                continue;
            }

            if (projectPath is null || SamePath(record.ProjectPath, projectPath))
            {
                records.Add(record);
            }
        }

        return records
            .OrderByDescending(record => record.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Returns null for a missing record file, JSON that deserializes to null, or any IO, access or
    /// JSON error, so a broken folder looks like no backup.
    /// </summary>
    public static ImportBackupRecord? Load(string folder)
    {
        try
        {
            var path = Path.Combine(folder, RecordFile);
            if (!File.Exists(path))
            {
                return null;
            }

            // 要读的瞬间登记正好被别处改掉也不要紧：
            // 共享读写，写入端原子替换过，读到的永远是完整文件。
            string json;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                json = reader.ReadToEnd();
            }

            var record = JsonSerializer.Deserialize<ImportBackupRecord>(json);
            if (record is null)
            {
                return null;
            }

            // 文件夹可能被改名或搬走过，以实际位置为准。
            record.Folder = folder;
            return record;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Save(ImportBackupRecord record)
    {
        // record.Folder must already be set, which CreateBackupFolder and Load both do.
        var path = Path.Combine(record.Folder, RecordFile);
        var json = JsonSerializer.Serialize(record, JsonOptions);

        // 先写临时文件再换上去：登记改动时正好有人在读它，读到的永远是一份完整的 JSON。
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";

        try
        {
            File.WriteAllText(tmp, json);
            // Moving with overwrite replaces the record in a single step.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // When the replace fails, the temp file is removed and the JSON is written straight to
            // the record path; if that write fails too, the exception reaches the caller.
            TryDeleteFile(tmp);

            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// 原子替换没成的时候也要把临时文件收干净，不然反复改就堆一地 <c>*.tmp</c>。
    /// </summary>
    internal static void TryDeleteFile(string path)
    {
        // Only IO and access errors are swallowed; anything else propagates.
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns backed-up paths, not yet put back, whose stored copy is absent. With BackedUpFiles
    /// [a, b], PutBackFiles [a] and b's copy gone, the result is [b]. A path the guard rejects
    /// counts as missing too.
    /// </summary>
    public static List<string> FindMissingBackups(ImportBackupRecord record)
    {
        var putBack = new HashSet<string>(record.PutBackFiles, StringComparer.OrdinalIgnoreCase);

        // 已经放回项目的文件不查——它们不在备份里是应该的，不是备份坏了。
        var backedUp = record.BackedUpFiles.Where(path => !putBack.Contains(path)).ToList();

        if (backedUp.Count == 0)
        {
            return new List<string>();
        }

        var folder = FilesFolderOf(record);
        if (!Directory.Exists(folder))
        {
            // With the whole files folder gone, every path still to be restored is reported.
            return backedUp;
        }

        return backedUp
            .Where(path => !ProjectPathGuard.TryResolveSafeSubPath(folder, path, out var backupPath) || !File.Exists(backupPath))
            .ToList();
    }

    /// <summary>
    /// Returns a message for the first problem found in the record, or null when it passes; Restore
    /// and FindLeftovers call it before touching any file.
    /// </summary>
    private static string? UnrestoreInvalidRecordMessage(ImportBackupRecord record)
    {
        if (!ProjectPathGuard.IsSafeBaseDirectory(record.ProjectPath))
        {
            return $"项目根目录无效或包含符号链接，已中止还原：{record.ProjectPath}";
        }

        // Moved records check the in-project FilesFolder; copied backups check the record's own
        // folder.
        if (record.MovedFiles && !string.IsNullOrEmpty(record.FilesFolder))
        {
            if (!IsMovedFilesRecord(record) || !ProjectPathGuard.IsSafeBaseDirectory(record.FilesFolder))
            {
                return $"还原备份目录不安全，已中止还原：{record.FilesFolder}";
            }
        }
        else if (!string.IsNullOrEmpty(record.Folder) && !ProjectPathGuard.IsSafeBaseDirectory(record.Folder))
        {
            return $"备份记录目录包含符号链接，已中止还原：{record.Folder}";
        }

        // Blank entries are skipped, but any other entry the guard rejects stops the whole
        // restore.
        foreach (var recordedPath in record.BackedUpFiles.Concat(record.NewPaths).Concat(record.FreshPaths).Concat(record.CreatedFolders))
        {
            if (string.IsNullOrWhiteSpace(recordedPath))
            {
                continue;
            }

            if (!ProjectPathGuard.TryResolveSafeBackupPath(
                    record, recordedPath, out _, out _))
            {
                return $"还原记录包含越界或不安全路径「{recordedPath}」，已中止还原，未改动任何文件。";
            }
        }

        return null;
    }

    /// <summary>
    /// 还原一条导入记录：把这次导入新加的内容放进系统回收站，再把备份里的文件放回项目。
    /// </summary>
    public static ImportRestoreResult Restore(ImportBackupRecord record, BraroLio.Core.Cleanup.IRecycleBin recycleBin, CancellationToken cancellationToken = default, bool removeLeftovers = false)
    {
        var root = record.ProjectPath;
        if (!Directory.Exists(root))
        {
            return new ImportRestoreResult(0, 0, new[] { $"找不到项目文件夹：{root}" }, 0);
        }

        var invalidRecordMessage = UnrestoreInvalidRecordMessage(record);
        if (invalidRecordMessage is not null)
        {
            return new ImportRestoreResult(0, 0, new[] { invalidRecordMessage }, 0);
        }

        var warnings = new List<string>();

        // Paths this import brought in that still exist, found per engine by ImportedPaths.
        var added = ImportedPaths(record, root, cancellationToken);
        var restorePaths = new HashSet<string>(record.BackedUpFiles, StringComparer.OrdinalIgnoreCase);
        var addedSet = new HashSet<string>(added.Select(Normalize), StringComparer.OrdinalIgnoreCase);

        // 新建的文件夹里还有导入之外的东西（残留）时，除非明确要求，否则不整个删掉。
        var wholeFolders = ExistingCreatedFolders(record, root)
            .Where(folder => removeLeftovers || FreshLeftovers(record, folder, root, addedSet, cancellationToken).Count == 0)
            .ToList();

        // Added paths that are also backed-up files are left out, since the put-back phase
        // replaces them; so is anything inside a whole folder or that folder's .meta.
        var looseFiles = added
            .Where(relative => !restorePaths.Contains(relative))
            .Select(path => path.Replace('\\', '/'))
            .Where(path => !wholeFolders.Any(folder => path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || path.Equals(folder + ".meta", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // For Unity each whole folder also takes its sibling .meta; CollapseIntoWholeFolders
        // merges loose files whose folder they fully cover.
        var toRecycle = wholeFolders
            .SelectMany(folder => record.Engine == "unity" ? new[] { folder, folder + ".meta" } : new[] { folder })
            .Concat(CollapseIntoWholeFolders(record, looseFiles, root))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every path is resolved before anything is recycled, so one bad path aborts with no
        // change on disk.
        var absolutePaths = new List<(string Relative, string Absolute)>(toRecycle.Count);
        foreach (var relative in toRecycle)
        {
            if (!ProjectPathGuard.TryResolveSafeBackupPath(
                    record, relative, out var absolute, out var normalizedRelative))
            {
                return new ImportRestoreResult(
                    0,
                    0,
                    new[] { $"检测到越界或不安全的还原路径「{relative}」，已中止还原，未改动任何文件。" },
                    0);
            }

            absolutePaths.Add((normalizedRelative, absolute));
        }

        var filesFolder = FilesFolderOf(record);
        // The same all-or-nothing check for every backup source and target, before the first
        // recycle.
        foreach (var relative in record.BackedUpFiles)
        {
            if (!ProjectPathGuard.TryResolveSafeBackupPath(
                    record, relative, out _, out var normalizedRelative)
                || !ProjectPathGuard.TryResolveSafeSubPath(filesFolder, normalizedRelative, out _))
            {
                return new ImportRestoreResult(
                    0,
                    0,
                    new[] { $"检测到越界或不安全的备份还原路径「{relative}」，已中止还原，未改动任何文件。" },
                    0);
            }
        }

        var removed = 0;

        // Recycling phase: removed counts only entries the recycle bin reports as Recycled.
        foreach (var (relative, absolute) in absolutePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Already gone from the project: skipped without a warning.
            if (!File.Exists(absolute) && !Directory.Exists(absolute))
            {
                continue;
            }

            // 路径上有符号链接或目录联接时不动，免得删到项目外面去。
            if (ProjectPathGuard.HasReparsePointAtOrBelow(root, absolute))
            {
                warnings.Add($"{relative}：路径包含符号链接或目录联接，已跳过");
                continue;
            }

            var trashResult = recycleBin.Recycle(absolute);
            if (trashResult.Status == BraroLio.Core.Cleanup.RecycleStatus.Recycled)
            {
                removed++;
            }
            else
            {
                warnings.Add($"{relative}：{trashResult.Error ?? "没能放进回收站"}");
            }
        }

        var overwritten = 0;
        var missing = 0;
        var putBack = new HashSet<string>(record.PutBackFiles, StringComparer.OrdinalIgnoreCase);

        // Put-back phase: overwritten counts files placed back, files already identical, and files
        // put back on an earlier run.
        foreach (var relative in record.BackedUpFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (putBack.Contains(relative))
            {
                // 已经放回过的文件不用再还原一遍。
                overwritten++;
                continue;
            }

            if (!ProjectPathGuard.TryResolveSafeBackupPath(
                    record, relative, out var absoluteTarget, out var normalizedRelative)
                || !ProjectPathGuard.TryResolveSafeSubPath(filesFolder, normalizedRelative, out var absoluteBackup))
            {
                warnings.Add($"{relative}：路径不安全，已跳过");
                continue;
            }

            // A missing backup copy is counted in missing, not added as a warning, so it does not
            // by itself block RestoredAt.
            if (!File.Exists(absoluteBackup))
            {
                missing++;
                continue;
            }

            try
            {
                if (File.Exists(absoluteTarget))
                {
                    // Identical content is logged as put back without touching either file.
                    if (SameContent(absoluteBackup, absoluteTarget))
                    {
                        overwritten++;
                        RecordPutBack(record, relative);
                        continue;
                    }

                    // A differing current file goes to the recycle bin first; if that fails, it is
                    // left and the backup is not placed.
                    var trashResult = recycleBin.Recycle(absoluteTarget);
                    if (trashResult.Status != BraroLio.Core.Cleanup.RecycleStatus.Recycled)
                    {
                        warnings.Add($"{relative}：{trashResult.Error ?? "现在的文件没能放进回收站"}");
                        continue;
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(absoluteTarget)!);
                if (record.MovedFiles)
                {
                    // 备份和项目在同一块盘上，挪回去不占额外空间。
                    File.Move(absoluteBackup, absoluteTarget);
                }
                else
                {
                    // The target was just recycled or never existed, so overwrite false does not
                    // clash with the current file.
                    File.Copy(absoluteBackup, absoluteTarget, overwrite: false);
                }

                overwritten++;
                RecordPutBack(record, relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{relative}：{ex.Message}");
            }
        }

        // 最后把这次导入新建、里面只剩 .meta 的文件夹放进回收站，先深后浅。
        foreach (var relative in CreatedFolderCandidates(record).OrderByDescending(path => path.Count(ch => ch == '/')))
        {
            if (!ProjectPathGuard.TryResolveSafeBackupPath(
                    record, relative, out var absolute, out _))
            {
                continue;
            }

            // A folder still holding anything other than .meta files is kept, as is one that can't
            // be read.
            if (!Directory.Exists(absolute) || ContainsNonMetaFiles(absolute))
            {
                continue;
            }

            // Unity 的 .meta 登记着这个文件夹的 GUID，要跟文件夹一起收走。
            var paired = new List<string> { relative };
            if (record.Engine == "unity")
            {
                paired.Add(relative + ".meta");
            }

            foreach (var pair in paired)
            {
                if (!ProjectPathGuard.TryResolveSafeBackupPath(
                        record, pair, out var pairAbsolute, out _))
                {
                    continue;
                }

                if (Directory.Exists(pairAbsolute) || File.Exists(pairAbsolute))
                {
                    var trashResult = recycleBin.Recycle(pairAbsolute);
                    if (trashResult.Status == BraroLio.Core.Cleanup.RecycleStatus.Recycled)
                    {
                        removed++;
                    }
                    else
                    {
                        warnings.Add($"{relative}：{trashResult.Error ?? "没能放进回收站"}");
                    }
                }
            }
        }

        // RestoredAt is set only without warnings, so a partial restore can be run again; files in
        // PutBackFiles are then skipped.
        if (warnings.Count == 0)
        {
            record.RestoredAt = DateTime.Now;
            // Removes the in-project moved folder once no files remain in it.
            CleanupEmptyMovedFilesFolder(record);
        }

        try
        {
            // Saved even when there are warnings, so PutBackFiles progress survives for the next
            // run.
            Save(record);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 前面已经挪回去的是项目里真实存在的文件；再说"没还原"会诱导用户再还原一次。
            if (warnings.Count == 0)
            {
                record.RestoredAt = null;
                warnings.Add($"文件都还原好了，但没能写下还原记录（{ex.Message}）");
            }
        }

        return new ImportRestoreResult(removed, overwritten, warnings, missing);
    }

    /// <summary>
    /// 这次导入带进项目、现在还在的路径。Unity 按 GUID 和 .meta 判断，其他引擎按记录里的新路径。
    /// </summary>
    private static List<string> ImportedPaths(ImportBackupRecord record, string root, CancellationToken cancellationToken)
    {
        // Engine is compared exactly with "unity"; any other value uses the recorded new paths.
        if (record.Engine != "unity")
        {
            return ExistingNewPaths(record, root);
        }

        return UnityImportedPaths(record, root, cancellationToken);
    }

    /// <summary>
    /// 只报出还在项目里、这次导入新建的文件夹里不是导入带进来的残留，不动任何文件。
    /// </summary>
    public static List<string> FindLeftovers(ImportBackupRecord record, CancellationToken cancellationToken = default)
    {
        var root = record.ProjectPath;
        // Restored records, a missing project folder or a record that fails validation give an
        // empty list.
        if (record.IsRestored || !Directory.Exists(root) || UnrestoreInvalidRecordMessage(record) is not null)
        {
            return new List<string>();
        }

        var added = new HashSet<string>(
            ImportedPaths(record, root, cancellationToken).Select(Normalize),
            StringComparer.OrdinalIgnoreCase);

        return ExistingCreatedFolders(record, root)
            .SelectMany(folder => FreshLeftovers(record, folder, root, added, cancellationToken))
            .ToList();
    }

    /// <summary>
    /// 记录里新建的文件夹（Unity 还加上按内容判断的新路径），只留不在顶层的那些，去重。
    /// </summary>
    private static IEnumerable<string> CreatedFolderCandidates(ImportBackupRecord record)
    {
        return record.CreatedFolders
            .Concat(record.Engine == "unity" ? record.FreshPaths : new List<string>())
            .Select(path => ProjectPathGuard.TryNormalizeBackupRelativePath(record, path, out var normalized) ? normalized : null)
            .Where(path => path is not null && path.Contains('/'))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 还在项目里的新建文件夹，只取最外层的；底下有备份文件的不算。
    /// </summary>
    private static List<string> ExistingCreatedFolders(ImportBackupRecord record, string root)
    {
        var existing = CreatedFolderCandidates(record)
            .Where(path => ProjectPathGuard.TryResolveSafeBackupPath(record, path, out var absolute, out _) && Directory.Exists(absolute))
            .ToList();

        return existing
            .Where(path => !existing.Any(other => path.StartsWith(other + "/", StringComparison.OrdinalIgnoreCase)))
            .Where(path => !record.BackedUpFiles.Any(file => file.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// 在一个新建文件夹底下找出不是这次导入带进来的文件。
    /// </summary>
    private static List<string> FreshLeftovers(
        ImportBackupRecord record,
        string relative,
        string root,
        HashSet<string> added,
        CancellationToken cancellationToken)
    {
        var leftovers = new List<string>();
        if (!ProjectPathGuard.TryResolveSafeBackupPath(record, relative, out var absolute, out _))
        {
            return leftovers;
        }

        // Depth-first walk with an explicit stack, starting at the new folder.
        var stack = new Stack<string>([absolute]);
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            List<System.IO.FileSystemInfo> children;
            try
            {
                children = new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped and adds nothing to the result.
                continue;
            }

            foreach (var child in children)
            {
                // Reparse points are neither entered nor reported.
                if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                // Forward slashes relative to the project root, to match the form stored in added.
                var rel = Path.GetRelativePath(root, child.FullName).Replace('\\', '/');

                if (child is DirectoryInfo)
                {
                    // A folder listed in added is not entered: everything under it counts as
                    // imported.
                    if (!added.Contains(rel))
                    {
                        stack.Push(child.FullName);
                    }
                }
                else if (!added.Contains(rel)
                         && !child.Name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)
                         && !child.Name.EndsWith(".brarolio-tmp", StringComparison.OrdinalIgnoreCase)
                         && !ShouldBeExcludedFromLeftovers(child.Name))
                {
                    leftovers.Add(rel);
                }
            }
        }

        return leftovers;
    }

    internal static bool ShouldBeExcludedFromLeftovers(string name)
    {
        // Names are matched case-insensitively; "NavMesh-Level.asset" and
        // "Lightmap-0_comp_light.exr" match, but "NavMeshAgent.cs" doesn't, since the NavMesh rule
        // also needs ".asset".
        return name.EndsWith(".lighting", StringComparison.OrdinalIgnoreCase)
            || name.Equals("LightingData.asset", StringComparison.OrdinalIgnoreCase)
            || name.Equals("OcclusionCullingData.asset", StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith("NavMesh", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".asset", StringComparison.OrdinalIgnoreCase))
            || name.StartsWith("Lightmap-", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("ReflectionProbe-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 文件夹底下（含子文件夹）还有 .meta 以外的文件。读不了时按有文件处理。
    /// </summary>
    private static bool ContainsNonMetaFiles(string absolute)
    {
        try
        {
            // AttributesToSkip None counts hidden and system files too; IgnoreInaccessible false
            // makes an unreadable subfolder throw, which the catch treats as holding files.
            var entries = Directory.EnumerateFiles(absolute, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = false
            });

            return entries.Any(entry => !entry.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// 记下已经放回项目的文件，已经记过的不再重复记。
    /// </summary>
    private static void RecordPutBack(ImportBackupRecord record, string relative)
    {
        if (!record.PutBackFiles.Contains(relative, StringComparer.OrdinalIgnoreCase))
        {
            record.PutBackFiles.Add(relative);
        }
    }

    /// <summary>
    /// Unity 这套导入带进来的路径：新 GUID 对应的资产连同 .meta，
    /// 加上记录里的新路径中按内容判为新的、或没有 .meta 的那些。
    /// </summary>
    private static List<string> UnityImportedPaths(ImportBackupRecord record, string root, CancellationToken cancellationToken)
    {
        // With no new GUIDs and no new paths the asset index is not built at all.
        if (record.NewGuids.Count == 0 && record.NewPaths.Count == 0)
        {
            return new List<string>();
        }

        // Each new GUID still found in the index adds its asset and .meta and marks the asset as
        // owned, so the loop over NewPaths doesn't add it twice.
        var index = UnityAssetIndex.Build(root, null, cancellationToken);
        var paths = new List<string>();
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var guid in record.NewGuids)
        {
            if (!index.TryGetPath(guid, out var path)
                || !ProjectPathGuard.TryResolveSafeBackupPath(record, path, out _, out var guidRelative))
            {
                continue;
            }

            paths.Add(guidRelative);
            paths.Add(guidRelative + ".meta");
            owned.Add(guidRelative);
        }

        var freshPaths = new HashSet<string>(record.FreshPaths, StringComparer.OrdinalIgnoreCase);

        foreach (var relative in record.NewPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!ProjectPathGuard.TryResolveSafeBackupPath(
                    record, relative, out var absolute, out var normalizedRelative)
                || owned.Contains(normalizedRelative))
            {
                continue;
            }

            if (!File.Exists(absolute) && !Directory.Exists(absolute))
            {
                // 资产本身不在了，只剩下它的 .meta。
                if (freshPaths.Contains(normalizedRelative) && File.Exists(absolute + ".meta"))
                {
                    paths.Add(normalizedRelative + ".meta");
                }

                continue;
            }

            var hasMeta = File.Exists(absolute + ".meta");
            // A present path that has a .meta but isn't in FreshPaths is left out; one without a
            // .meta is always included.
            if (freshPaths.Contains(normalizedRelative) || !hasMeta)
            {
                paths.Add(normalizedRelative);
                if (hasMeta)
                {
                    paths.Add(normalizedRelative + ".meta");
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// 记录里的新路径中现在还在项目里的那些。
    /// </summary>
    private static List<string> ExistingNewPaths(ImportBackupRecord record, string root)
    {
        // Keeps the normalized form of recorded new paths that resolve safely and still exist as a
        // file or folder.
        return record.NewPaths
            .Select(relative => ProjectPathGuard.TryResolveSafeBackupPath(record, relative, out var absolute, out var normalizedRelative)
                && (File.Exists(absolute) || Directory.Exists(absolute))
                    ? normalizedRelative
                    : null)
            .Where(path => path is not null)
            .Select(path => path!)
            .ToList();
    }

    /// <summary>
    /// Without a record, paths resolve against root limited to either the Unity or the Unreal
    /// import top folders.
    /// </summary>
    internal static List<string> CollapseIntoWholeFolders(List<string> paths, string root)
    {
        return CollapseIntoWholeFoldersCore(null, paths, root);
    }

    internal static List<string> CollapseIntoWholeFolders(ImportBackupRecord record, List<string> paths, string root)
    {
        return CollapseIntoWholeFoldersCore(record, paths, root);
    }

    /// <summary>
    /// 把一串路径收拢：文件夹里的东西全在清单里（或是空文件夹）时只留这个文件夹，
    /// 底下的路径不再单列；其余文件夹不留，只留文件。
    /// </summary>
    private static List<string> CollapseIntoWholeFoldersCore(ImportBackupRecord? record, List<string> paths, string root)
    {
        // Record-based resolution when a record is given; otherwise a path passes if it fits
        // either engine's top folders.
        bool TryResolve(string relative, out string absolute)
        {
            if (record is not null)
            {
                return ProjectPathGuard.TryResolveSafeBackupPath(record, relative, out absolute, out _);
            }

            return ProjectPathGuard.TryResolveSafeProjectPath(root, relative, ProjectPathGuard.UnityImportTopFolders, out absolute, true)
                || ProjectPathGuard.TryResolveSafeProjectPath(root, relative, ProjectPathGuard.UeImportTopFolders, out absolute, true);
        }

        // Inputs are normalized and any that don't resolve are dropped entirely.
        var set = new HashSet<string>(
            paths.Select(Normalize).Where(path => TryResolve(path, out _)),
            StringComparer.OrdinalIgnoreCase);
        var whole = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        bool UnderWholeFolder(string path)
        {
            return whole.Any(folder => path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
        }

        // An entry is covered if listed, marked whole, under a whole folder, or an empty
        // directory; a reparse point is never covered, so a folder containing a link is never
        // collapsed.
        bool IsCovered(string entry)
        {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
            return set.Contains(relative)
                || whole.Contains(relative)
                || UnderWholeFolder(relative)
                || (Directory.Exists(entry) && !Directory.EnumerateFileSystemEntries(entry).Any());
        }

        // Deepest first, so inner folders are marked whole before their parents are checked and
        // UnderWholeFolder then covers their contents.
        foreach (var folder in set
                     .Where(path => TryResolve(path, out var absolute) && Directory.Exists(absolute))
                     .OrderByDescending(path => path.Count(ch => ch == '/')))
        {
            if (!TryResolve(folder, out var folderAbsolute))
            {
                continue;
            }

            bool covered;
            try
            {
                covered = Directory.EnumerateFileSystemEntries(folderAbsolute, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.None
                }).All(IsCovered);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be fully listed is not collapsed.
                covered = false;
            }

            if (covered)
            {
                whole.Add(folder);
            }
        }

        // Example: set {A, A/x, A/y, B}, where A holds only x and y and folder B also holds
        // unlisted z. A is whole, so A/x and A/y fold into it; B is a folder but not whole, so it
        // is dropped. Result: [A].
        return set
            .Where(path => !UnderWholeFolder(path))
            .Where(path => whole.Contains(path) || (TryResolve(path, out var absolute) && !Directory.Exists(absolute)))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Different lengths mean different content; files over MaxCompareBytes also count as
    /// different, so Restore recycles and replaces them. Both files are read fully into memory.
    /// </summary>
    private static bool SameContent(string one, string two)
    {
        var first = new FileInfo(one);
        var second = new FileInfo(two);

        if (first.Length != second.Length)
        {
            return false;
        }

        if (first.Length > MaxCompareBytes)
        {
            return false;
        }

        return File.ReadAllBytes(one).AsSpan().SequenceEqual(File.ReadAllBytes(two));
    }

    private static string Normalize(string path)
    {
        // "Assets\Pack\" becomes "Assets/Pack"; repeated separators are not collapsed.
        return path.Replace('\\', '/').TrimEnd('/');
    }

    private static string NormalizeFullPath(string path)
    {
        try
        {
            // Full path without trailing separators; an invalid path comes back unchanged.
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    private static bool IsMovedFilesRecord(ImportBackupRecord record)
    {
        return IsTrackedMovedFilesRecord(record, UnrealMovedRoot)
               || IsTrackedMovedFilesRecord(record, UnityMovedRoot);
    }

    private static bool IsUnityMovedFilesRecord(ImportBackupRecord record)
    {
        return IsTrackedMovedFilesRecord(record, UnityMovedRoot);
    }

    /// <summary>
    /// True only when FilesFolder lies strictly below &lt;ProjectPath&gt;/&lt;movedRoot&gt;; the
    /// length check rejects the moved root itself.
    /// </summary>
    private static bool IsTrackedMovedFilesRecord(ImportBackupRecord record, string movedRoot)
    {
        if (!record.MovedFiles || string.IsNullOrEmpty(record.FilesFolder) || string.IsNullOrEmpty(record.ProjectPath))
        {
            return false;
        }

        try
        {
            var files = Path.GetFullPath(record.FilesFolder);
            // The trailing separator stops a sibling like "BraroLioRemovedPackages~x" from matching.
            var expected = Path.GetFullPath(Path.Combine(record.ProjectPath, movedRoot.Replace('/', Path.DirectorySeparatorChar))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            return files.StartsWith(expected, StringComparison.OrdinalIgnoreCase) && files.Length > expected.Length;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void CleanupEmptyMovedFilesFolder(ImportBackupRecord record)
    {
        if (!IsMovedFilesRecord(record) || string.IsNullOrEmpty(record.FilesFolder))
        {
            return;
        }

        try
        {
            // Counts files only, so a FilesFolder left with just empty subfolders is deleted along
            // with them.
            if (Directory.Exists(record.FilesFolder) && !Directory.EnumerateFiles(record.FilesFolder, "*", SearchOption.AllDirectories).Any())
            {
                Directory.Delete(record.FilesFolder, recursive: true);
            }

            // Only the Unity moved root is tidied, and only once it has no entries left, so other
            // backups' folders inside it keep it in place.
            var emptyRoot = Path.GetFullPath(Path.Combine(record.ProjectPath, UnityMovedRoot.Replace('/', Path.DirectorySeparatorChar)));
            if (Directory.Exists(emptyRoot) && !Directory.EnumerateFileSystemEntries(emptyRoot).Any())
            {
                Directory.Delete(emptyRoot, recursive: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool SamePath(string one, string two)
    {
        try
        {
            // Case-insensitive full-path comparison ignoring trailing separators; an invalid path
            // compares as different.
            return string.Equals(
                Path.GetFullPath(one).TrimEnd('\\', '/'),
                Path.GetFullPath(two).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsInsideRoot(string candidate)
    {
        var fullCandidate = Path.GetFullPath(candidate);
        // The added separator stops a sibling like "Imports2" from counting as inside Root.
        var fullRoot = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        return fullCandidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Milliseconds to wait between attempts: five tries in all, with at most 370 ms of waiting.
    /// </summary>
    private static readonly int[] DeleteRetryDelays = [20, 50, 100, 200];

    /// <summary>
    /// 删备份目录。Windows 上文件哪怕只是被短暂锁住，目录也会删不掉，
    /// 所以隔一小会儿重试几次，都不成才算失败。
    /// </summary>
    private static bool TryDeleteFolder(string folder)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // attempt reaches DeleteRetryDelays.Length only after the fifth failure, which
                // returns false.
                if (attempt >= DeleteRetryDelays.Length)
                {
                    return false;
                }

                Thread.Sleep(DeleteRetryDelays[attempt]);
            }
        }
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_', so "a/b" becomes "a_b", then surrounding
        // whitespace is trimmed.
        var cleaned = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();

        // An empty result becomes "project"; longer names are cut to 40 characters.
        return cleaned.Length == 0 ? "project" : cleaned[..Math.Min(cleaned.Length, 40)];
    }
}
