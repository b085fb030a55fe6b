/*
 * Deletes rows from the local SQLite store and adds columns that are missing from existing tables.
 * Each public delete opens its own connection through OpenAsync and runs one parameterized DELETE
 * by id, with no transaction. DeleteCardDependentsAsync instead uses a connection and optional
 * transaction supplied by the caller, so its four deletes can commit or roll back together with
 * the caller's other work. Every statement goes through ExecuteAsync, which binds the named
 * parameters.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    private static async Task ExecuteAsync(SqliteConnection connection, System.Data.Common.DbTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The cast requires any transaction passed in to be a SqliteTransaction; any other
        // DbTransaction type throws InvalidCastException.
        if (transaction != null) command.Transaction = (SqliteTransaction)transaction;
        // A null value is replaced with DBNull.Value so that the parameter binds as SQL NULL.
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    // This function assumes the connection is already open.
    private static async Task EnsureColumnAsync(SqliteConnection connection, string table, string column, string definition)
    {
        // SQLite names are case-insensitive, and so is the lookup, so a case-only match still counts
        // and the ALTER is skipped rather than failing as a duplicate.
        if ((await ReadColumnDefaultsAsync(connection, null, table)).ContainsKey(column)) return;
        // Only the table and column names are quoted; definition is spliced in as raw SQL text,
        // for example a type and a DEFAULT clause.
        await ExecuteAsync(connection, null, $"ALTER TABLE {QuoteIdentifier(table)} ADD COLUMN {QuoteIdentifier(column)} {definition};");
    }

    private static string QuoteIdentifier(string name)
    {
        // Embedded double quotes are doubled, so my"col becomes "my""col", and a null name becomes
        // "".
        return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    public async Task DeleteAssetImageAsync(string id)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(
            connection,
            null,
            "DELETE FROM asset_images WHERE id = $id;",
            ("$id", id));
    }

    public async Task DeleteIssueAsync(string id)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(
            connection,
            null,
            "DELETE FROM asset_issues WHERE id = $id;",
            ("$id", id));
    }

    public async Task DeleteVersionTestAsync(string id)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(
            connection,
            null,
            "DELETE FROM version_tests WHERE id = $id;",
            ("$id", id));
    }

    /// <summary>
    /// Removes only the rows in the four child tables whose card_id matches; the card row itself is
    /// not deleted here.
    /// </summary>
    private static async Task DeleteCardDependentsAsync(SqliteConnection connection, System.Data.Common.DbTransaction? transaction, string cardId)
    {
        await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM asset_items WHERE card_id = $id;",
            ("$id", cardId));
        await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM asset_images WHERE card_id = $id;",
            ("$id", cardId));
        await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM version_tests WHERE card_id = $id;",
            ("$id", cardId));
        await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM asset_issues WHERE card_id = $id;",
            ("$id", cardId));
    }
}
