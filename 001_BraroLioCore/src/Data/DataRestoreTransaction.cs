/*
 * Swaps a data folder's SQLite database files and Images folder for replacements through a list of
 * moves, recorded in a JSON journal under Temp so that an interrupted swap can be rolled back.
 * Callers hold the lock file, prepare the work directory, queue moves with
 * CheckpointAndDetachDatabases or AddMove, and then call Run. Run writes the journal before each
 * move and marks it committed at the end. RecoverIfNeeded undoes uncommitted started moves in
 * reverse order and deletes the journal. A static gate serialises swaps with connection opening
 * and directory setup in this process, and both of those refuse to proceed while a journal exists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

internal sealed class DataRestoreTransaction(string root)
{
    private const string JournalName = "journal.json";
    private static readonly object SwapGate = new();
    /// <summary>
    /// The empty suffix is the main file, and the others are SQLite companion files moved with it
    /// so the set stays together.
    /// </summary>
    private static readonly string[] DatabaseSuffixes = ["", "-wal", "-shm", "-journal"];
    private readonly string _root = Path.GetFullPath(root);
    private readonly List<MoveEntry> _moves = [];

    internal string WorkDirectory => Path.Combine(_root, "Temp", "DataRestoreTransaction");
    private string JournalPath => Path.Combine(WorkDirectory, JournalName);

    /// <summary>
    /// FileShare.None makes any second open of the lock file fail while the returned stream is
    /// open, and the caller must dispose it.
    /// </summary>
    internal FileStream AcquireLock()
    {
        Directory.CreateDirectory(_root);
        return File.Open(
            Path.Combine(_root, "data-restore.lock"),
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.None);
    }

    internal void PrepareWorkDirectory()
    {
        // Recovery runs first, so an unfinished journal is rolled back before the work directory
        // that holds it is deleted.
        RecoverIfNeeded();
        if (Exists(WorkDirectory))
        {
            Directory.Delete(WorkDirectory, true);
        }

        Directory.CreateDirectory(WorkDirectory);
    }

    internal void CheckpointAndDetachDatabases(
        string currentDataDirectory,
        string replacementDataDirectory)
    {
        // The checkpoint folds the WAL into the main file first, and clearing the pools releases
        // pooled handles that could make the moves fail.
        CheckpointSqlite(Path.Combine(currentDataDirectory, AppDataPaths.DatabaseFileName));
        SqliteConnection.ClearAllPools();
        foreach (var suffix in DatabaseSuffixes)
        {
            var fileName = AppDataPaths.DatabaseFileName + suffix;
            AddMove(
                Path.Combine(currentDataDirectory, fileName),
                Path.Combine(replacementDataDirectory, fileName));
        }

        // Images is queued last as a single directory move.
        AddMove(
            Path.Combine(currentDataDirectory, "Images"),
            Path.Combine(replacementDataDirectory, "Images"),
            true);
    }

    internal static void CheckpointSqlite(string? databasePath)
    {
        // Without a -wal file there is nothing to checkpoint, so no connection is opened.
        if (string.IsNullOrWhiteSpace(databasePath)
            || !File.Exists(databasePath)
            || !File.Exists(databasePath + "-wal"))
        {
            return;
        }

        // Open or checkpoint failures are swallowed and the swap goes ahead with whatever WAL
        // content remains, and the pools are cleared either way.
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // TRUNCATE checkpoints all WAL frames and empties the -wal file, and the busy timeout
            // lets it wait up to five seconds for other connections.
            command.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }
        catch (Exception exception) when (
            exception is SqliteException or IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            SqliteConnection.ClearAllPools();
        }
    }

    internal void AddMove(string source, string destination, bool directory = false)
    {
        // Sources that do not exist are skipped, and paths are stored relative to the root so the
        // journal can be resolved against it later.
        if (Exists(source))
        {
            _moves.Add(new MoveEntry(
                Path.GetRelativePath(_root, source),
                Path.GetRelativePath(_root, destination),
                directory));
        }
    }

    internal void Run(Action finalization)
    {
        lock (SwapGate)
        {
            SqliteConnection.ClearAllPools();
            // The finalization runs inside the gate before any move, so no connection can be
            // opened between it and the swap.
            finalization();
            var journal = new Journal(_moves);
            try
            {
                for (var index = 0; index < _moves.Count; index++)
                {
                    // The counter is saved before each move, so after a crash the journal may
                    // claim a move that never ran. For example, with three moves a crash during
                    // the second leaves StartedMoves at 2, and recovery undoes moves 2 and then 1.
                    journal.StartedMoves = index + 1;
                    WriteJournal(journal);
                    MoveOne(_moves[index]);
                }

                journal.Committed = true;
                WriteJournal(journal);
            }
            catch
            {
                // Started moves are undone and the original exception is rethrown, unless recovery
                // itself fails and throws its own exception.
                RecoverIfNeeded();
                throw;
            }

            // For a committed journal the rollback loop is skipped, so this only deletes the
            // journal.
            RecoverIfNeeded();
        }
    }

    internal void RecoverIfNeeded()
    {
        lock (SwapGate)
        {
            try
            {
                if (!Exists(JournalPath))
                {
                    return;
                }

                var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath))
                    ?? throw new InvalidDataException("数据恢复记录不完整。");
                // Rejects a journal whose counter could index outside the move list.
                if (journal.Moves is null || journal.StartedMoves < 0 || journal.StartedMoves > journal.Moves.Count)
                {
                    throw new InvalidDataException("数据恢复记录不完整。");
                }

                // Each undone move is saved at once, so a crash during recovery resumes from the
                // next earlier move.
                while (!journal.Committed && journal.StartedMoves > 0)
                {
                    MoveOne(journal.Moves[journal.StartedMoves - 1], reverse: true);
                    journal.StartedMoves--;
                    WriteJournal(journal);
                }

                File.Delete(JournalPath);
            }
            catch (Exception exception)
            {
                // Every failure, including a corrupt journal, is wrapped, and the journal stays on
                // disk, so connections and directory setup keep refusing until recovery succeeds.
                throw new DataRestoreRecoveryException(exception);
            }
        }
    }

    internal static void RecoverLockedDataRoot(string dataDirectory)
    {
        var transaction = new DataRestoreTransaction(dataDirectory);
        try
        {
            // With no work directory no swap was started here, so the lock file is not touched.
            if (!Exists(transaction.WorkDirectory))
            {
                return;
            }

            using var gate = transaction.AcquireLock();
            transaction.RecoverIfNeeded();
            transaction.CleanupWorkDirectory();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            && exception is not DataRestoreRecoveryException)
        {
            // Recovery exceptions pass through as they are, while other IO and access errors, such
            // as the lock being held elsewhere, are wrapped.
            throw new DataRestoreRecoveryException(exception);
        }
    }

    internal void CleanupWorkDirectory()
    {
        try
        {
            // The work directory is kept while a journal remains, because deleting it would lose
            // the record needed for rollback.
            if (!Exists(JournalPath) && Exists(WorkDirectory))
            {
                Directory.Delete(WorkDirectory, true);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // A later startup cleanup can remove an empty temporary transaction folder.
        }
    }

    internal static SqliteConnection OpenDatabaseConnection(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        var readOnly = builder.Mode == SqliteOpenMode.ReadOnly;
        var connection = new SqliteConnection(connectionString);
        lock (SwapGate)
        {
            try
            {
                // The database's folder is checked for a journal under the same gate as Run, so no
                // connection opens in the middle of a swap.
                RequireNoPendingRestore(Path.GetDirectoryName(Path.GetFullPath(connection.DataSource)));
                connection.Open();
                ConfigureConnection(connection, readOnly);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }

    internal static void ConfigureConnection(SqliteConnection connection, bool readOnly)
    {
        using var command = connection.CreateCommand();
        // Only writable connections switch to WAL with NORMAL sync, while read-only ones set just
        // the timeout and foreign keys.
        command.CommandText = readOnly
            ? "PRAGMA busy_timeout = 5000; PRAGMA foreign_keys = ON;"
            : "PRAGMA busy_timeout = 5000; PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL; PRAGMA foreign_keys = ON;";
        command.ExecuteNonQuery();
    }

    internal static void EnsureDataDirectoryReady(string directory)
    {
        lock (SwapGate)
        {
            RequireNoPendingRestore(directory);
            Directory.CreateDirectory(Path.Combine(directory, "Images"));
        }
    }

    private static void RequireNoPendingRestore(string? directory)
    {
        var transaction = new DataRestoreTransaction(directory!);
        if (Exists(transaction.JournalPath))
        {
            // Only the journal's presence is checked, not its content.
            throw new DataRestoreRecoveryException(new IOException("数据切换记录尚未清除。"));
        }
    }

    private void WriteJournal(Journal journal)
    {
        // The journal is written to a temporary file, flushed to disk and then renamed over the
        // old one, so a reader finds a complete journal rather than a half-written file.
        var temporaryPath = JournalPath + ".tmp";
        using (var stream = File.Create(temporaryPath))
        {
            JsonSerializer.Serialize(stream, journal);
            stream.Flush(true);
        }

        File.Move(temporaryPath, JournalPath, true);
    }

    private void MoveOne(MoveEntry entry, bool reverse = false)
    {
        var source = ResolveInsideRoot(reverse ? entry.Destination : entry.Source);
        var destination = ResolveInsideRoot(reverse ? entry.Source : entry.Destination);
        // When undoing, an absent source with a present destination means the forward move never
        // ran, so there is nothing to reverse.
        if (reverse && !Exists(source) && Exists(destination))
        {
            return;
        }

        // IOExceptions are retried after 80 ms sleeps for attempts 0 through 6, about 560 ms in
        // all, and a failure on the eighth attempt propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (entry.Directory)
                {
                    Directory.Move(source, destination);
                }
                else
                {
                    File.Move(source, destination);
                }

                return;
            }
            catch (IOException) when (attempt < 7)
            {
                Thread.Sleep(80);
            }
        }
    }

    private string ResolveInsideRoot(string relativePath)
    {
        // Journal paths that resolve to the root itself or climb out of it, such as ..\x, are
        // rejected, so a damaged journal cannot move anything outside the root.
        var fullPath = Path.GetFullPath(relativePath, _root);
        var relative = Path.GetRelativePath(_root, fullPath);
        if (relative is "." or ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
        {
            throw new InvalidDataException("数据恢复记录包含无效的文件位置。");
        }

        return fullPath;
    }

    private static bool Exists(string path)
    {
        try
        {
            // GetAttributes works for both files and folders, and errors other than not-found,
            // such as access denied, propagate instead of counting as absent.
            File.GetAttributes(path);
            return true;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    internal sealed record MoveEntry(
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("destination")] string Destination,
        [property: JsonPropertyName("directory")] bool Directory);

    /// <summary>
    /// StartedMoves counts moves begun, and Committed marks that every move finished.
    /// </summary>
    internal sealed record Journal(
        [property: JsonPropertyName("moves")] List<MoveEntry> Moves)
    {
        [JsonPropertyName("startedMoves")]
        public int StartedMoves { get; set; }

        [JsonPropertyName("committed")]
        public bool Committed { get; set; }
    }
}
