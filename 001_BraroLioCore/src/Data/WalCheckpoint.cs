namespace BraroLio.Core.Data;

/// <summary>
/// Before an existing data-folder database is opened read-only and copied, its write-ahead log is
/// folded into the main file, so the copy is complete and the -wal/-shm files can be removed.
/// </summary>
internal static class WalCheckpoint
{
    internal static void FoldIntoMainFile(string databasePath) =>
        DataRestoreTransaction.CheckpointSqlite(databasePath);
}
