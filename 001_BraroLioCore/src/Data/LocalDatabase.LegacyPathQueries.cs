/*
 * Exposes the local SQLite store's path-related queries. It can run arbitrary SQL text, build one
 * set of full paths from the asset card cover and asset image tables, and count image rows. Each
 * method opens its own connection through OpenAsync and disposes it on return, so calls share no
 * state.
 */
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    public async Task ExecuteRawSqlAsync(string sql)
    {
        // The SQL runs as-is, with no parameters, and the middle argument to ExecAsync is passed
        // as null.
        await using SqliteConnection c = await OpenAsync();

        await ExecAsync(
                c, null, sql);
    }
    
    /// <summary>Asset card cover paths (<c>local_asset_cards</c>) plus image paths (<c>local_asset_images</c>), as full paths.</summary>
    public async Task<HashSet<string>> GetAssetCardAndImagePathSetAsync()
    {
        // Case-insensitive, so "C:\A.png" and "c:\a.png" are kept once, and duplicates across both
        // tables collapse.
        var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using SqliteConnection c = await OpenAsync();

        await using (SqliteCommand cmdC = c.CreateCommand())
        {
            cmdC.CommandText =
                "SELECT cover_image_path FROM local_asset_cards WHERE cover_image_path IS NOT NULL AND cover_image_path != '';";
            await using SqliteDataReader rdC = await cmdC.ExecuteReaderAsync();

            while (await rdC.ReadAsync())
            {
                var raw = rdC.GetString(0);
                // The query only filters out empty strings, so whitespace-only values are skipped
                // here.
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                try
                {
                    // GetFullPath resolves relative values against the current directory, and a
                    // value it rejects throws and is dropped.
                    r.Add(Path.GetFullPath(raw));
                }
                catch { /* skip invalid */ }
            }
        }

        await using (SqliteCommand cmdI = c.CreateCommand())
        {
            cmdI.CommandText =
                "SELECT image_path FROM local_asset_images WHERE image_path IS NOT NULL AND image_path != '';";
            await using SqliteDataReader rdI = await cmdI.ExecuteReaderAsync();

            while (await rdI.ReadAsync())
            {
                var raw = rdI.GetString(0);
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                try
                {
                    // Normalised the same way as cover paths so entries from both tables compare
                    // equally.
                    r.Add(Path.GetFullPath(raw));
                }
                catch { /* skip invalid */ }
            }
        }

        return r;
    }

    public async Task<int> CountLocalAssetCardImageRowsAsync()
    {
        await using SqliteConnection c = await OpenAsync();

        await using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM local_asset_images;";

        // COUNT(*) comes back as a 64-bit integer, and Convert narrows it to int.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }
}
