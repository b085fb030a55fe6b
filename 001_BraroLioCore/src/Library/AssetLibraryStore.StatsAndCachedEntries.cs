/*
 * Reads summary counts from the local library database, and re-guesses a render pipeline for
 * whole-asset entries before saving it to local_asset_extras. The guess path keys the non-part
 * entries by card id and gathers stored item paths that contain pipeline-related keywords. It then
 * sets each entry's Extras in memory and upserts them all inside one transaction.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    /// <summary>
    /// Returns four counts: cards, images other than the preview type, version tests plus issues,
    /// and cards with a non-blank note. Scalar subqueries always yield exactly one row, so one
    /// ReadAsync is enough.
    /// </summary>
    public async Task<AssetLibraryStats> GetStatsAsync()
    {
        await EnsureAsync();
        await using var conn = await Database.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT (SELECT COUNT(1) FROM local_asset_cards),
                   (SELECT COUNT(1) FROM local_asset_images WHERE image_type <> $preview),
                   (SELECT COUNT(1) FROM local_version_tests) + (SELECT COUNT(1) FROM local_issues),
                   (SELECT COUNT(1) FROM local_asset_cards WHERE note IS NOT NULL AND TRIM(note) <> '')
            """;
        cmd.Parameters.AddWithValue("$preview", PreviewImageType);
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        return new AssetLibraryStats(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3));
    }

    async Task<List<LibraryEntry>> GetCachedEntriesByIdAsync(IReadOnlyList<LibraryEntry> entries, CancellationToken cancellationToken)
    {
        // ToDictionary throws if two non-part entries share an id, ignoring case, so "Abc" and
        // "abc" collide.
        var entriesById = entries
            .Where(entry => !entry.IsPart)
            .ToDictionary(entry => entry.Card.Id, StringComparer.OrdinalIgnoreCase);
        // With no whole-asset entries, the method returns before opening the database.
        if (entriesById.Count == 0)
        {
            return [];
        }

        await EnsureAsync();
        await using var conn = await Database.OpenAsync();
        var namesByCardId = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = conn.CreateCommand())
        {
            // This scans matching items for every card in the table; rows are narrowed to the
            // requested cards while reading.
            cmd.CommandText = """
                SELECT asset_card_id, relative_path FROM local_asset_items
                WHERE relative_path LIKE '%rp%' OR relative_path LIKE '%built%' OR relative_path LIKE '%pipeline%' OR relative_path LIKE '%definition%';
                """;
            await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    var cardId = reader.GetString(0);
                    // Items for cards outside the request, or with a null path, are skipped.
                    if (!entriesById.ContainsKey(cardId) || reader.IsDBNull(1))
                    {
                        continue;
                    }

                    if (!namesByCardId.TryGetValue(cardId, out var names))
                    {
                        namesByCardId[cardId] = names = [];
                    }

                    names.Add(reader.GetString(1));
                }
            }
        }

        // The caller's entry objects are changed in place, and the returned list holds those same
        // objects.
        foreach (var entry in entriesById.Values)
        {
            entry.Extras.CardId = entry.Card.Id;
            // The path hint is the last folder name, so "C:\Assets\Pack\" gives "Pack"; a card
            // without matching items passes null names.
            entry.Extras.RenderPipeline = AssetPipelineGuess.Guess(
                [entry.Card.Title, entry.Card.OriginalFileName, Path.GetFileName(entry.Card.LocalPath?.TrimEnd('\\', '/'))],
                namesByCardId.TryGetValue(entry.Card.Id, out var observedNames) ? observedNames : null);
            entry.Extras.PipelineSource = PipelineSource.OldGuess;
        }

        await using var transaction = await conn.BeginTransactionAsync(cancellationToken);
        await using (var write = conn.CreateCommand())
        {
            write.Transaction = (SqliteTransaction)transaction;
            // On conflict only the pipeline and source change, and an existing updated_at is kept.
            write.CommandText = """
                INSERT INTO local_asset_extras (card_id, updated_at, render_pipeline, pipeline_source)
                VALUES ($id, $updated, $pipeline, $source)
                ON CONFLICT(card_id) DO UPDATE SET render_pipeline = excluded.render_pipeline, pipeline_source = excluded.pipeline_source;
                """;
            // One command is reused for every entry, with only its parameter values swapped per
            // row.
            var id = write.Parameters.Add("$id", SqliteType.Text);
            var pipeline = write.Parameters.Add("$pipeline", SqliteType.Text);
            var source = write.Parameters.Add("$source", SqliteType.Integer);
            // Local time is taken once, so every inserted row gets the same timestamp.
            write.Parameters.AddWithValue("$updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (var entry in entriesById.Values)
            {
                id.Value = entry.Card.Id;
                pipeline.Value = (object?)entry.Extras.RenderPipeline ?? DBNull.Value;
                source.Value = (int)entry.Extras.PipelineSource;
                await write.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        await transaction.CommitAsync(cancellationToken);

        return entriesById.Values.ToList();
    }
}
