using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

/// <summary>
/// Opens the data folder's SQLite connections. Every open goes through the restore gate, so no
/// connection opens while a data swap is pending, and writable connections get WAL mode.
/// </summary>
public static class SqliteConnectionFactory
{
    /// <summary>The caller owns the returned open connection and disposes it.</summary>
    public static SqliteConnection Open(string connectionString) =>
        DataRestoreTransaction.OpenDatabaseConnection(connectionString);
}
