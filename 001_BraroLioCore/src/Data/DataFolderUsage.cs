/*
 * Walks a data folder recursively and sums file sizes into four buckets: database files at the top
 * level, everything under Images, everything under Backups, and the rest. It also counts the files
 * it measured. The result is an immutable record whose total is recomputed from the buckets on
 * each read.
 */
namespace BraroLio.Core.Data;

public sealed record DataFolderUsage(
    long DatabaseBytes,
    long ImageBytes,
    long BackupBytes,
    long OtherBytes,
    int Files)
{
    public static DataFolderUsage Empty { get; } = new(0, 0, 0, 0, 0);

    public long TotalBytes => DatabaseBytes + ImageBytes + BackupBytes + OtherBytes;

    public static DataFolderUsage Measure(string root, CancellationToken cancellationToken = default)
    {
        // A missing root yields Empty instead of throwing.
        if (!Directory.Exists(root))
        {
            return Empty;
        }

        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The trailing separator makes the prefix test match only entries inside Images, so a
        // sibling such as Images2 counts as other bytes.
        var imagesRoot = Path.Combine(fullRoot, "Images") + Path.DirectorySeparatorChar;
        var backupsRoot = Path.Combine(fullRoot, "Backups") + Path.DirectorySeparatorChar;
        var databasePath = Path.Combine(fullRoot, AppDataPaths.DatabaseFileName);
        long databaseBytes = 0;
        long imageBytes = 0;
        long backupBytes = 0;
        long otherBytes = 0;
        var files = 0;
        // Reparse points are skipped, so links and junctions are not followed, and unreadable
        // entries are passed over silently.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        foreach (var file in new DirectoryInfo(fullRoot).EnumerateFiles("*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            long length;
            // A file whose length cannot be read is left out of both the byte totals and the file
            // count.
            try
            {
                length = file.Length;
            }
            catch (IOException)
            {
                continue;
            }

            files++;
            var path = file.FullName;
            if (path.StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
            {
                imageBytes += length;
            }
            else if (path.StartsWith(backupsRoot, StringComparison.OrdinalIgnoreCase))
            {
                backupBytes += length;
            }
            else if (path.StartsWith(databasePath, StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(path)!.Equals(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                // The prefix test plus the parent check match the database and its -wal, -shm or
                // -journal siblings only at the top level, so a same-named file in a subfolder
                // counts as other.
                databaseBytes += length;
            }
            else
            {
                otherBytes += length;
            }
        }

        return new DataFolderUsage(databaseBytes, imageBytes, backupBytes, otherBytes, files);
    }
}
