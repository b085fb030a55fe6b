/*
 * EstimateBackup and InspectBackup only read, so the interface can show counts, sizes and free
 * space before anything is written. CreateBackup packs a snapshot of the database and the image
 * files into a temporary ".partial" file, which becomes the chosen file only when packing
 * completes. ImportBackup unpacks into the transaction's work folder, swaps the data and writes an
 * undo marker under Backups. GetPendingUndo reads that marker, and UndoLastImport and DiscardUndo
 * use it up. RecoverPendingRestore is meant to run at startup, before any of these are used.
 */
using System.IO.Compression;
using System.Text.Json;
using BraroLio.Core.IO;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

/// <summary>
/// 数据备份与恢复：一个备份包是数据目录里的数据库快照和 Images 文件夹（外加一份清单）打成的 zip。
/// 恢复先把现有数据整体挪到留底文件夹，再换上备份里的数据，整个切换走 DataRestoreTransaction 的日志，
/// 中途中断时下次启动会回滚；留底保留到用户撤回或删除为止。
/// </summary>
public static class DataBackupService
{
    /// <summary>
    /// Written into every manifest. ReadManifest accepts this version or any lower one and rejects
    /// any higher one.
    /// </summary>
    private const int FormatVersion = 1;
    private const string ManifestEntry = "manifest.json";
    private const string ImagesEntryPrefix = "Images/";
    /// <summary>
    /// The marker lives in the Backups folder under the data root. An undo counts as available only
    /// while the marker reads back and the snapshot folder it names still exists.
    /// </summary>
    private const string UndoMarkerName = "last-import-undo.json";
    /// <summary>
    /// The image_type value that CountRecords counts as screenshots.
    /// </summary>
    private const string ScreenshotImageType = "截图";
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading. The manifest and the undo
    /// marker are both written and read with these options, so both sides must keep using them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The counts are taken when the backup is made. InspectBackup can then show them without
    /// unpacking the database.
    /// </summary>
    private sealed record BackupManifest(
        int FormatVersion,
        string AppVersion,
        DateTimeOffset CreatedAt,
        int AssetCount,
        int ProjectCount,
        int ScreenshotCount,
        int ImageFileCount);

    /// <summary>启动时调用：上次恢复或撤回被打断时，按日志把数据回滚到切换前。</summary>
    public static void RecoverPendingRestore(string root) => DataRestoreTransaction.RecoverLockedDataRoot(root);

    /// <summary>
    /// The database size includes the "-wal" file, which can hold changes not yet merged into the
    /// main file. A missing database or images folder counts as 0.
    /// </summary>
    public static DataBackupEstimate EstimateBackup(string root, CancellationToken cancellationToken = default)
    {
        var databasePath = Path.Combine(root, AppDataPaths.DatabaseFileName);
        var (assets, projects, screenshots) = CountRecords(databasePath);
        var databaseBytes = FileLength(databasePath) + FileLength(databasePath + "-wal");
        var (imageFiles, imageBytes) = MeasureFolder(Path.Combine(root, "Images"), cancellationToken);
        return new DataBackupEstimate(assets, projects, screenshots, imageFiles, databaseBytes, imageBytes, databaseBytes + imageBytes);
    }

    public static DataBackupCreateResult CreateBackup(
        DataBackupCreateOptions options,
        IProgress<DataTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(options.RootDirectory);
        // Images can be read from a folder other than root/Images, but their entry names are still
        // relative to that folder under "Images/", so a restore always puts them in root/Images.
        var imagesRoot = options.RealImagesDirectory ?? Path.Combine(root, "Images");
        var databasePath = Path.Combine(root, AppDataPaths.DatabaseFileName);
        var images = ListFiles(imagesRoot);
        var (assets, projects, screenshots) = CountRecords(databasePath);
        // Progress bytes use the original file lengths, so they track input read, not the
        // compressed size of the archive.
        var totalBytes = FileLength(databasePath) + images.Sum(FileLength);
        var createdAt = DateTimeOffset.Now;
        var output = Path.GetFullPath(options.OutputFilePath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The archive is written beside the target and renamed at the end, so a stopped or failed
        // backup never leaves a partial file under the chosen name.
        var partial = output + ".partial";
        // A temporary file with a unique name, so concurrent backups do not clash. The finally
        // block deletes it.
        var snapshot = Path.Combine(Path.GetTempPath(), $"brarolio-backup-{Guid.NewGuid():N}.sqlite3");
        try
        {
            progress?.Report(new DataTransferProgress("正在打包数据库…", 0, images.Count + 1, 0, totalBytes));
            var hasDatabase = File.Exists(databasePath);
            if (hasDatabase)
            {
                // The archive takes the database from this snapshot copy rather than from the live
                // file.
                LegacyDataService.BackupSqliteFileWithPool(databasePath, snapshot);
            }

            long processedBytes = 0;
            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                // A null app version is stored as an empty string, so the manifest always
                // deserializes with a text value.
                var manifest = new BackupManifest(FormatVersion, options.AppVersion ?? "", createdAt, assets, projects, screenshots, images.Count);
                using (var stream = zip.CreateEntry(ManifestEntry).Open())
                {
                    JsonSerializer.Serialize(stream, manifest, JsonOptions);
                }

                if (hasDatabase)
                {
                    zip.CreateEntryFromFile(snapshot, AppDataPaths.DatabaseFileName);
                    processedBytes += FileLength(databasePath);
                }

                // Cancellation is checked before each image. On cancel the archive is disposed and
                // the finally block deletes the partial file.
                for (var index = 0; index < images.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Entry names always use '/', which Extract's "Images/" prefix test relies on.
                    // For example, "Props\\Rock.png" becomes "Images/Props/Rock.png".
                    var relative = Path.GetRelativePath(imagesRoot, images[index]).Replace('\\', '/');
                    zip.CreateEntryFromFile(images[index], ImagesEntryPrefix + relative);
                    processedBytes += FileLength(images[index]);
                    progress?.Report(new DataTransferProgress("正在打包图片…", index + 1, images.Count, processedBytes, totalBytes));
                }
            }

            // An existing file with the chosen name is replaced only at this point, after the
            // archive is complete. After a successful move, the finally block's delete of the
            // partial path finds nothing.
            File.Move(partial, output, true);
            return new DataBackupCreateResult(output, FileLength(output), createdAt, assets, projects, screenshots, images.Count);
        }
        finally
        {
            TryDeleteFile(partial);
            TryDeleteFile(snapshot);
        }
    }

    /// <summary>只读备份包，不改任何数据；格式不对时抛 InvalidDataException。</summary>
    public static DataBackupInspection InspectBackup(string backupFilePath, string targetRootDirectory)
    {
        using var zip = ZipFile.OpenRead(backupFilePath);
        var manifest = ReadManifest(zip);
        // The total uncompressed size of all entries is used as the space needed on the target
        // drive.
        var uncompressed = zip.Entries.Sum(entry => entry.Length);
        var hasDatabase = zip.GetEntry(AppDataPaths.DatabaseFileName) is not null;
        // Restoring needs room for the unpacked copy while the current data stays as the undo copy.
        var space = CheckSpace(targetRootDirectory, uncompressed);
        return new DataBackupInspection(
            Path.GetFullPath(backupFilePath),
            FileLength(backupFilePath),
            uncompressed,
            manifest.CreatedAt,
            manifest.FormatVersion,
            manifest.AppVersion,
            manifest.AssetCount,
            manifest.ProjectCount,
            manifest.ScreenshotCount,
            manifest.ImageFileCount,
            hasDatabase,
            space);
    }

    public static DataImportResult ImportBackup(
        DataImportOptions options,
        IProgress<DataTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(options.TargetRootDirectory);
        // The current counts are taken before anything changes and stored in the undo info, so the
        // interface can show what an undo would bring back.
        var previous = EstimateBackup(root, cancellationToken);
        var previousUndo = GetPendingUndo(root);
        var transaction = new DataRestoreTransaction(root);
        // The lock is held until the method returns, covering extraction, the swap and the marker
        // write.
        using var gate = transaction.AcquireLock();
        transaction.PrepareWorkDirectory();
        var incoming = Path.Combine(transaction.WorkDirectory, "incoming");
        BackupManifest manifest;
        using (var zip = ZipFile.OpenRead(options.BackupFilePath))
        {
            manifest = ReadManifest(zip);
            // A package without a database is refused before anything is unpacked. InspectBackup
            // only reports this case, but an import requires a database.
            if (zip.GetEntry(AppDataPaths.DatabaseFileName) is null)
            {
                throw new InvalidDataException("备份文件里没有数据库。");
            }

            // Unpacking into the work folder leaves the current data untouched if extraction fails
            // or is cancelled.
            Extract(zip, incoming, progress, cancellationToken);
        }

        // This is the last cancellation point; the swap that follows cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var importedAt = DateTimeOffset.Now;
        // The name combines the import time with a GUID, so two imports within the same second
        // still get separate folders.
        var snapshot = Path.Combine(root, "Backups", $"before-import-{importedAt:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(snapshot);
        progress?.Report(new DataTransferProgress("正在应用新数据…", 0, 0, 0, 0));
        // Current database and images go to the undo copy first, then the unpacked ones take their
        // place, all as one journaled sequence.
        transaction.CheckpointAndDetachDatabases(root, snapshot);
        transaction.AddMove(Path.Combine(incoming, AppDataPaths.DatabaseFileName), Path.Combine(root, AppDataPaths.DatabaseFileName));
        transaction.AddMove(Path.Combine(incoming, "Images"), Path.Combine(root, "Images"), true);
        // An empty action is passed, so only the detach and moves queued above make up the switch.
        transaction.Run(() => { });
        var undo = new DataImportUndoInfo(
            snapshot,
            importedAt,
            Path.GetFileName(options.BackupFilePath),
            previous.AssetCount,
            previous.ProjectCount,
            previous.ScreenshotCount,
            previous.ImageFileCount,
            MeasureFolder(snapshot, CancellationToken.None).Bytes);
        // The marker is written only after Run returns. A failure before this point writes no new
        // marker and leaves any earlier one as it was.
        WriteUndoMarker(root, undo);
        transaction.CleanupWorkDirectory();
        // Only the latest restore can be undone, so the copy kept for an earlier one goes.
        if (previousUndo is not null)
        {
            LegacyDataService.TryDeleteDirectory(previousUndo.SnapshotDirectory);
        }

        // The counts come from the manifest, not from a fresh count of the restored database.
        return new DataImportResult(manifest.AssetCount, manifest.ProjectCount, manifest.ScreenshotCount, manifest.ImageFileCount, manifest.CreatedAt, undo);
    }

    /// <summary>上次恢复留下的留底；没有或留底文件夹已不在时返回 null。</summary>
    public static DataImportUndoInfo? GetPendingUndo(string root)
    {
        var marker = Path.Combine(root, "Backups", UndoMarkerName);
        try
        {
            // A missing marker, a marker that deserializes to null, and a marker whose snapshot
            // folder has gone all count as no pending undo.
            var undo = File.Exists(marker) ? JsonSerializer.Deserialize<DataImportUndoInfo>(File.ReadAllBytes(marker), JsonOptions) : null;
            return undo is not null && Directory.Exists(undo.SnapshotDirectory) ? undo : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>把数据换回上次恢复前的留底；换下来的数据随后删除。</summary>
    public static DataImportUndoInfo UndoLastImport(string root)
    {
        root = Path.GetFullPath(root);
        // Throws when there is nothing to undo, before any lock is taken.
        var undo = GetPendingUndo(root) ?? throw new InvalidOperationException("没有可以撤回的恢复。");
        var transaction = new DataRestoreTransaction(root);
        using (transaction.AcquireLock())
        {
            transaction.PrepareWorkDirectory();
            var discarded = Path.Combine(transaction.WorkDirectory, "discarded");
            Directory.CreateDirectory(discarded);
            // The current data goes to the discarded folder first. The snapshot's data then moves
            // into the root. Both steps run inside one transaction, so an interruption rolls back
            // both.
            transaction.CheckpointAndDetachDatabases(root, discarded);
            transaction.CheckpointAndDetachDatabases(undo.SnapshotDirectory, root);
            transaction.Run(() => { });
            // The marker is removed only after the switch succeeds. Removing the discarded folder
            // and the snapshot afterwards is best effort.
            File.Delete(Path.Combine(root, "Backups", UndoMarkerName));
            LegacyDataService.TryDeleteDirectory(discarded);
            LegacyDataService.TryDeleteDirectory(undo.SnapshotDirectory);
            transaction.CleanupWorkDirectory();
        }

        return undo;
    }

    /// <summary>删除上次恢复前的留底，之后不能再撤回。</summary>
    public static void DiscardUndo(string root)
    {
        // The marker is removed even when the snapshot folder is already gone. In that case
        // GetPendingUndo returns null, and only the marker is deleted.
        var undo = GetPendingUndo(root);
        TryDeleteFile(Path.Combine(root, "Backups", UndoMarkerName));
        if (undo is not null)
        {
            LegacyDataService.TryDeleteDirectory(undo.SnapshotDirectory);
        }
    }

    /// <summary>要写的文件所在的盘是否够放 requiredBytes；量不出时 CanMeasure 为 false。</summary>
    public static DestinationSpaceCheck CheckSpaceForFile(string outputFilePath, long requiredBytes) =>
        CheckSpace(Path.GetDirectoryName(Path.GetFullPath(outputFilePath)) ?? outputFilePath, requiredBytes);

    private static DestinationSpaceCheck CheckSpace(string directory, long requiredBytes)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
            var available = drive.AvailableFreeSpace;
            // The drive name has its separators and colon trimmed, so "C:\\" is reported as "C".
            return new DestinationSpaceCheck(true, drive.Name.TrimEnd('\\', '/', ':'), available, requiredBytes, available >= requiredBytes);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // When the free space cannot be measured, the result counts as enough space, so an
            // unknown figure does not block the operation.
            return new DestinationSpaceCheck(false, null, 0, requiredBytes, true);
        }
    }

    private static BackupManifest ReadManifest(ZipArchive zip)
    {
        // A zip file without a manifest is treated as something other than a backup from this
        // program.
        var entry = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("这不是技艺宝盒的备份文件。");
        try
        {
            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<BackupManifest>(stream, JsonOptions) ?? throw new InvalidDataException("备份清单是空的。");
            if (manifest.FormatVersion > FormatVersion)
            {
                throw new InvalidDataException("这个备份来自更新版本的技艺宝盒，请先升级。");
            }

            return manifest;
        }
        catch (JsonException exception)
        {
            // A JSON error is wrapped so callers only need to handle InvalidDataException. The
            // InvalidDataException thrown inside the try passes through unchanged.
            throw new InvalidDataException("备份清单已损坏。", exception);
        }
    }

    /// <summary>Only the database and the Images folder are unpacked; any entry that would land outside the folder is refused.</summary>
    private static void Extract(ZipArchive zip, string destination, IProgress<DataTransferProgress>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.Combine(destination, "Images"));
        // Only the database entry and file entries under "Images/" are taken. The manifest, other
        // entries and folder entries (names ending in '/') are ignored.
        var entries = zip.Entries
            .Where(entry => entry.FullName == AppDataPaths.DatabaseFileName
                || (entry.FullName.StartsWith(ImagesEntryPrefix, StringComparison.Ordinal) && !entry.FullName.EndsWith('/')))
            .ToList();
        var totalBytes = entries.Sum(entry => entry.Length);
        // The trailing separator stops a sibling folder such as "incoming2" from passing the
        // prefix test. An entry like "Images/../../x" resolves outside the destination and throws.
        var prefix = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        long done = 0;
        for (var index = 0; index < entries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.GetFullPath(Path.Combine(destination, entries[index].FullName));
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("备份文件包含无效的文件位置。");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwriting is allowed, so an entry name that appears twice leaves the later content
            // in place.
            entries[index].ExtractToFile(target, true);
            done += entries[index].Length;
            progress?.Report(new DataTransferProgress("正在解开备份…", index + 1, entries.Count, done, totalBytes));
        }
    }

    private static void WriteUndoMarker(string root, DataImportUndoInfo undo) =>
        AtomicFileWriter.WriteAllText(Path.Combine(root, "Backups", UndoMarkerName), JsonSerializer.Serialize(undo, JsonOptions));

    /// <summary>Counts of cards, projects and screenshots; a missing file or table counts 0.</summary>
    private static (int Assets, int Projects, int Screenshots) CountRecords(string databasePath)
    {
        // A missing database gives zero counts without creating the file.
        if (!File.Exists(databasePath))
        {
            return (0, 0, 0);
        }

        using var connection = LegacyDataService.OpenLegacyReadOnlyConnection(databasePath);
        return (Count(connection, "SELECT COUNT(1) FROM asset_cards;"),
            Count(connection, "SELECT COUNT(1) FROM local_projects;"),
            Count(connection, "SELECT COUNT(1) FROM asset_images WHERE image_type = $type;", ScreenshotImageType));
    }

    private static int Count(SqliteConnection connection, string sql, string? type = null)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            if (type is not null)
            {
                command.Parameters.AddWithValue("$type", type);
            }

            // A missing table raises SqliteException, which the catch turns into 0. This lets an
            // older or partial database still be estimated.
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Reparse points and folders that cannot be read are skipped. A missing folder gives an empty
    /// list.
    /// </summary>
    private static List<string> ListFiles(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToList()
            : [];

    /// <summary>
    /// Throws OperationCanceledException when cancelled, so the caller gets no partial count.
    /// </summary>
    private static (int Files, long Bytes) MeasureFolder(string folder, CancellationToken cancellationToken)
    {
        var files = 0;
        long bytes = 0;
        foreach (var file in ListFiles(folder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            files++;
            bytes += FileLength(file);
        }

        return (files, bytes);
    }

    private static long FileLength(string path)
    {
        try
        {
            // A file that vanishes or cannot be read counts 0 instead of stopping a total.
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Only IO and access errors are ignored. This lets cleanup in finally blocks run without
    /// hiding the original exception.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
