/*
 * Copies a data folder from an older install, made of a SQLite database and an Images tree, into
 * the current data folder. Detect only inspects a folder and returns counts. ImportCopy builds a
 * rewritten database in a temporary folder under the target and copies missing images. It then
 * backs up any existing target database and moves the new file into place. Every SQLite connection
 * here is opened with pooling off, so disposing it releases the file before the next copy, delete
 * or move.
 */
namespace BraroLio.Core.Data;

public sealed record LegacyImportResult(
    int AssetCardCount,
    int CopiedImageCount,
    string? PreviousTargetBackupPath);

public static class LegacyDataService
{
    /// <summary>
    /// A missing database file returns a result whose first argument is false and whose counts are
    /// zero. An unreadable database or a missing table still counts as found, with an asset count
    /// of 0.
    /// </summary>
    public static LegacyDataInfo Detect(string root)
    {
        var databasePath = Path.Combine(root, AppDataPaths.DatabaseFileName);

        if (!File.Exists(databasePath))
        {
            return new LegacyDataInfo(false, root, databasePath, 0, 0);
        }

        var assetCount = 0;
        try
        {
            using var connection = OpenLegacyReadOnlyConnection(databasePath);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(1) FROM local_asset_cards";
            assetCount = Convert.ToInt32(command.ExecuteScalar());
        }
        catch
        {
        }

        var imageDirectory = Path.Combine(root, "Images");
        // Files in nested folders are counted too; reparse points and inaccessible entries are
        // skipped.
        var imageCount = Directory.Exists(imageDirectory)
            ? Directory.EnumerateFiles(
                    imageDirectory,
                    "*",
                    new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                    })
                .Count()
            : 0;

        return new LegacyDataInfo(true, root, databasePath, assetCount, imageCount);
    }

    public static string BackupDatabase(string databasePath, string backupsDirectory, string label)
    {
        // The folder is named after the label and the local time to the second. Two calls with the
        // same label in the same second use the same folder and file name.
        var directory = Path.Combine(
            backupsDirectory,
            $"{label}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileName(databasePath));
        BackupSqliteFileWithPool(databasePath, target);
        return target;
    }

    public static LegacyImportResult ImportCopy(
        string sourceRoot,
        string targetRoot,
        CancellationToken cancellationToken = default)
    {
        var sourceFull = Path.GetFullPath(sourceRoot);
        var targetFull = Path.GetFullPath(targetRoot);

        // Trailing backslashes are trimmed and case is ignored, so "C:\Data\" and "c:\data" count
        // as the same folder.
        if (string.Equals(
            sourceFull.TrimEnd('\\'),
            targetFull.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("旧版数据目录和当前数据目录相同，不需要导入。");
        }

        var sourceDatabase = Path.Combine(sourceFull, AppDataPaths.DatabaseFileName);
        if (!File.Exists(sourceDatabase))
        {
            throw new FileNotFoundException("没有找到旧版素材库。", sourceDatabase);
        }

        Directory.CreateDirectory(targetFull);

        var targetDatabase = Path.Combine(targetFull, AppDataPaths.DatabaseFileName);
        var sourceImages = Path.Combine(sourceFull, "Images");
        var targetImages = Path.Combine(targetFull, "Images");
        // The temp folder is inside the target, so the final move of the prepared file stays on
        // the target's volume.
        var temporaryDirectory = Path.Combine(targetFull, "Temp", $"v1-import-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temporaryDirectory);

        var preparedDatabase = Path.Combine(
            temporaryDirectory,
            AppDataPaths.DatabaseFileName);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The source is only read through the backup API. All rewrites happen on this private
            // copy, so the old install is never modified.
            BackupSqliteFileWithPool(sourceDatabase, preparedDatabase);

            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = preparedDatabase,
                Pooling = false,
            };

            int assetCount;
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using (var busyTimeout = connection.CreateCommand())
                {
                    busyTimeout.CommandText = "PRAGMA busy_timeout = 5000;";
                    busyTimeout.ExecuteNonQuery();
                }

                // Both rewrites and the count share one transaction, so they are committed
                // together.
                using var transaction = connection.BeginTransaction();
                RewritePathPrefix(
                    connection,
                    transaction,
                    "local_asset_cards",
                    "cover_image_path",
                    sourceImages,
                    targetImages);
                RewritePathPrefix(
                    connection,
                    transaction,
                    "local_asset_images",
                    "image_path",
                    sourceImages,
                    targetImages);

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT COUNT(1) FROM local_asset_cards";
                assetCount = Convert.ToInt32(command.ExecuteScalar());
                transaction.Commit();
            }

            // Images are copied only after the database commit succeeds. A cancellation after this
            // point still throws before the target database is touched.
            var copiedImageCount = CopyMissingFiles(sourceImages, targetImages, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            string? previousTargetBackup = null;
            // Closes pooled connections in this process so none keeps the target file open while
            // it is backed up, deleted or replaced.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (File.Exists(targetDatabase))
            {
                WalCheckpoint.FoldIntoMainFile(targetDatabase);

                var backupDirectory = Path.Combine(
                    targetFull,
                    "Backups",
                    $"before-v1-import-{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(backupDirectory);
                previousTargetBackup = Path.Combine(
                    backupDirectory,
                    AppDataPaths.DatabaseFileName);
                // If the backup fails, the existing target file is moved to the backup path
                // instead. The move below then just places the new file.
                BackupSqliteFile(targetDatabase, previousTargetBackup);
            }

            // Leftover -wal, -shm or -journal files from the old target would otherwise sit next
            // to the new main file and be read with it.
            DeleteSqliteWriterArtifacts(preparedDatabase);
            DeleteSqliteWriterArtifacts(targetDatabase);
            File.Move(preparedDatabase, targetDatabase, true);

            return new LegacyImportResult(assetCount, copiedImageCount, previousTargetBackup);
        }
        finally
        {
            // Runs on success, failure and cancellation. The images already copied and any target
            // backup are kept.
            TryDeleteDirectory(temporaryDirectory);
        }
    }

    /// <summary>
    /// The fallback deletes any partial destination and its sidecars, then moves the source file
    /// away, leaving nothing at sourcePath.
    /// </summary>
    private static void BackupSqliteFile(string sourcePath, string destinationPath)
    {
        try
        {
            BackupSqliteFileWithPool(sourcePath, destinationPath);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            DeleteSqliteSidecars(destinationPath);
            File.Move(sourcePath, destinationPath, true);
        }
    }

    /// <summary>
    /// Unlike DeleteSqliteSidecars, this keeps the main file and lets delete errors propagate,
    /// which aborts the import before the move.
    /// </summary>
    private static void DeleteSqliteWriterArtifacts(string databasePath)
    {
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
        {
            var path = databasePath + suffix;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Errors from locked or protected files are ignored, so some files may remain afterwards.
    /// </summary>
    private static void DeleteSqliteSidecars(string databasePath)
    {
        foreach (var path in new[]
        {
            databasePath,
            databasePath + "-wal",
            databasePath + "-shm",
            databasePath + "-journal",
        })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Uses SQLite's online backup, so the copy is a consistent database even when the source has
    /// pending write-ahead log content. The destination is created if absent, and its previous
    /// content is replaced.
    /// </summary>
    internal static void BackupSqliteFileWithPool(string sourcePath, string destinationPath)
    {
        using var source = OpenLegacyReadOnlyConnection(sourcePath);
        var destinationBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        using var destination = new Microsoft.Data.Sqlite.SqliteConnection(
            destinationBuilder.ToString());
        destination.Open();
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. The busy timeout makes queries
    /// wait up to 5 seconds on a lock instead of failing at once.
    /// </summary>
    internal static Microsoft.Data.Sqlite.SqliteConnection OpenLegacyReadOnlyConnection(
        string databasePath)
    {
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout = 5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// A file is copied when the destination is missing or its size differs. A same-size file with
    /// different content is left as is. The return value counts only the files actually copied.
    /// </summary>
    private static int CopyMissingFiles(
        string sourceRoot,
        string targetRoot,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sourceRoot))
        {
            return 0;
        }

        var copied = 0;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(sourceRoot, source);
            var destination = Path.Combine(targetRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            if (!File.Exists(destination) || new FileInfo(destination).Length != new FileInfo(source).Length)
            {
                File.Copy(source, destination, true);
                copied++;
            }
        }

        return copied;
    }

    /// <summary>
    /// Both roots become absolute, backslash-separated prefixes ending in one backslash. For
    /// example, with old "C:\Old\Images" and new "D:\New\Images", the stored
    /// "c:/old/images/a/b.png" becomes "c:\old\images\a\b.png". Its first 14 characters match
    /// case-insensitively, so it is rewritten to "D:\New\Images\a\b.png".
    /// </summary>
    private static void RewritePathPrefix(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        string table,
        string column,
        string oldRoot,
        string newRoot)
    {
        var oldPrefix = Path.GetFullPath(oldRoot).Replace('/', '\\').TrimEnd('\\') + "\\";
        var newPrefix = Path.GetFullPath(newRoot).Replace('/', '\\').TrimEnd('\\') + "\\";
        var normalized = $"replace({column}, '/', '\\')";
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table and column names are inserted into the SQL text, while the prefixes are bound
        // as parameters. SQLite's lower only folds ASCII letters, so other letters must match
        // exactly.
        command.CommandText =
            $"UPDATE {table} SET {column} = $new || substr({normalized}, length($old) + 1) " +
            $"WHERE {column} IS NOT NULL AND lower(substr({normalized}, 1, length($old))) = lower($old)";
        command.Parameters.AddWithValue("$old", oldPrefix);
        command.Parameters.AddWithValue("$new", newPrefix);

        // A missing table or column makes the statement fail. That error is ignored, the rows stay
        // as they were, and the import goes on.
        try
        {
            command.ExecuteNonQuery();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
        }
    }

    /// <summary>
    /// Deletes the folder tree; failures from locked or protected files are ignored.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
