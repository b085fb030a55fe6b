/*
 * Each write method opens its own connection through OpenAsync, runs one parameterized statement
 * through ExecuteAsync and disposes the connection. No transaction spans two calls. The upserts
 * use SQLite's ON CONFLICT, so the first write creates a row and later writes overwrite it. The
 * narrower updaters touch only the columns they list. The reader helpers turn NULL into "" or 0,
 * so callers never deal with DBNull.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Library;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data;

/// <summary>
/// The members AssetLibraryStore reads and writes through, on the asset_cards schema that
/// InitializeAsync creates. The library's extras (favourite, licence, source fingerprint, manual
/// overrides …) live in asset_entries, one row per card.
/// </summary>
public sealed partial class LocalDatabase
{
    /// <summary>
    /// Compact, camelCase JSON, shared by the JSON-valued columns this class writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>Runs the work on one open connection, disposed afterwards.</summary>
    internal async Task<T> WithConnectionAsync<T>(Func<SqliteConnection, Task<T>> work)
    {
        await using var connection = await OpenAsync();
        return await work(connection);
    }

    /// <summary>
    /// Runs a statement with no parameters and no transaction on a connection of its own.
    /// </summary>
    internal async Task ExecuteAsync(string sql)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, sql);
    }

    /// <summary>NULL reads as ""; numbers read as their invariant text.</summary>
    internal string GetString(SqliteDataReader reader, string name) => GetStringOrNull(reader, name) ?? "";

    internal string? GetStringOrNull(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        // Invariant culture keeps numbers culture-neutral: 1.5 always reads as "1.5", never "1,5".
        return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>NULL reads as 0.</summary>
    internal int GetInt(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        // Convert.ToInt32 throws OverflowException for a stored value outside the int range.
        // GetLong reads the full 64-bit value.
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>NULL reads as 0.</summary>
    internal long GetLong(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal));
    }

    internal AssetCard AssetFromReader(SqliteDataReader reader) => ReadAssetCard(reader);

    /// <summary>Writes every extras field of the card's row, creating the row when missing.</summary>
    internal async Task UpsertEntryExtrasAsync(AssetExtras extras)
    {
        await using var connection = await OpenAsync();
        // Every extras column is overwritten on conflict, so any field left empty in the object
        // replaces whatever was stored. The ON CONFLICT clause needs asset_card_id to be unique in
        // the schema.
        await ExecuteAsync(connection, null, """
            INSERT INTO asset_entries (
                asset_card_id, is_favorite, publisher, store_category, store_version, store_id, container_path,
                source_size, source_modified_at, preview_version, package_size, hidden_previews, render_pipeline,
                pipeline_source, license, license_author, license_source, manual_overrides, custom_description,
                description_mode, collection, art_styles, perspectives, gest_score, gest_summary, license_mode,
                custom_license, custom_pipeline, extension_payload, updated_at
            ) VALUES (
                $id, $favorite, $publisher, $store_category, $store_version, $store_id, $container_path,
                $source_size, $source_modified_at, $preview_version, $package_size, $hidden_previews, $render_pipeline,
                $pipeline_source, $license, $license_author, $license_source, $manual_overrides, $custom_description,
                $description_mode, $collection, $art_styles, $perspectives, $gest_score, $gest_summary, $license_mode,
                $custom_license, $custom_pipeline, $extension_payload, $updated_at
            )
            ON CONFLICT(asset_card_id) DO UPDATE SET
                is_favorite = excluded.is_favorite, publisher = excluded.publisher,
                store_category = excluded.store_category, store_version = excluded.store_version,
                store_id = excluded.store_id, container_path = excluded.container_path,
                source_size = excluded.source_size, source_modified_at = excluded.source_modified_at,
                preview_version = excluded.preview_version, package_size = excluded.package_size,
                hidden_previews = excluded.hidden_previews, render_pipeline = excluded.render_pipeline,
                pipeline_source = excluded.pipeline_source, license = excluded.license,
                license_author = excluded.license_author, license_source = excluded.license_source,
                manual_overrides = excluded.manual_overrides, custom_description = excluded.custom_description,
                description_mode = excluded.description_mode, collection = excluded.collection,
                art_styles = excluded.art_styles, perspectives = excluded.perspectives,
                gest_score = excluded.gest_score, gest_summary = excluded.gest_summary,
                license_mode = excluded.license_mode, custom_license = excluded.custom_license,
                custom_pipeline = excluded.custom_pipeline, extension_payload = excluded.extension_payload,
                updated_at = excluded.updated_at;
            """,
            ("$id", extras.CardId),
            ("$favorite", ToSql(extras.IsFavorite)),
            ("$publisher", extras.Publisher),
            ("$store_category", extras.StoreCategory),
            ("$store_version", extras.StoreVersion),
            ("$store_id", extras.StoreId),
            ("$container_path", extras.ContainerPath),
            ("$source_size", extras.SourceSize),
            ("$source_modified_at", extras.SourceModifiedAt is { } modified ? ToSql(modified) : null),
            ("$preview_version", extras.PreviewVersion),
            ("$package_size", extras.PackageSize),
            ("$hidden_previews", extras.HiddenPreviews.Count == 0 ? "" : ToJson(extras.HiddenPreviews)),
            ("$render_pipeline", extras.RenderPipeline),
            ("$pipeline_source", (int)extras.PipelineSource),
            ("$license", extras.License),
            ("$license_author", extras.LicenseAuthor.Trim()),
            ("$license_source", extras.LicenseSource.Trim()),
            ("$manual_overrides", string.Join(",", extras.ManualOverrides.Order(StringComparer.OrdinalIgnoreCase))),
            ("$custom_description", extras.CustomDescription),
            ("$description_mode", extras.DescriptionMode),
            ("$collection", extras.Collection),
            ("$art_styles", extras.ArtStyles),
            ("$perspectives", extras.Perspectives),
            ("$gest_score", extras.GestScore),
            ("$gest_summary", extras.GestSummary),
            ("$license_mode", extras.LicenseMode),
            ("$custom_license", extras.CustomLicense),
            ("$custom_pipeline", extras.CustomPipeline),
            ("$extension_payload", extras.ExtensionPayload),
            ("$updated_at", ToSql(DateTime.Now)));
    }

    /// <summary>Writes only the favourite flag, creating the card's row when missing.</summary>
    internal async Task UpdateEntryExtrasFavoriteAsync(string cardId, bool favorite)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, """
            INSERT INTO asset_entries (asset_card_id, is_favorite, updated_at) VALUES ($id, $favorite, $updated_at)
            ON CONFLICT(asset_card_id) DO UPDATE SET is_favorite = excluded.is_favorite, updated_at = excluded.updated_at;
            """,
            ("$id", cardId), ("$favorite", ToSql(favorite)), ("$updated_at", ToSql(DateTime.Now)));
    }

    /// <summary>Writes only the description and licence fields, creating the card's row when missing.</summary>
    internal async Task UpdateEntryLicenseAsync(AssetExtras extras)
    {
        await using var connection = await OpenAsync();
        // Besides the licence fields, this also overwrites the custom description and
        // extension_payload.
        await ExecuteAsync(connection, null, """
            INSERT INTO asset_entries (asset_card_id, license, license_author, license_source, custom_description, license_mode, custom_license, extension_payload, updated_at)
            VALUES ($id, $license, $license_author, $license_source, $custom_description, $license_mode, $custom_license, $extension_payload, $updated_at)
            ON CONFLICT(asset_card_id) DO UPDATE SET
                license = excluded.license, license_author = excluded.license_author, license_source = excluded.license_source,
                custom_description = excluded.custom_description, license_mode = excluded.license_mode,
                custom_license = excluded.custom_license, extension_payload = excluded.extension_payload,
                updated_at = excluded.updated_at;
            """,
            ("$id", extras.CardId),
            ("$license", extras.License),
            ("$license_author", extras.LicenseAuthor.Trim()),
            ("$license_source", extras.LicenseSource.Trim()),
            ("$custom_description", extras.CustomDescription),
            ("$license_mode", extras.LicenseMode),
            ("$custom_license", extras.CustomLicense),
            ("$extension_payload", extras.ExtensionPayload),
            ("$updated_at", ToSql(DateTime.Now)));
    }

    /// <summary>Saves the card and all of its extras.</summary>
    internal async Task UpdateEntryInfoAsync(AssetCard card, AssetExtras extras)
    {
        // The card is saved first and the extras are then tied to card.Id. The two writes use
        // separate connections, so a failure in the second leaves the card saved without its new
        // extras.
        card.UpdatedAt = DateTime.Now;
        await UpsertAssetCardAsync(card);
        extras.CardId = card.Id;
        await UpsertEntryExtrasAsync(extras);
    }

    /// <summary>Inserts the image or replaces the row with its id; returns the same image.</summary>
    internal async Task<AssetImage> UpsertImageAsync(AssetImage image)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null, """
            INSERT INTO asset_images (id, card_id, image_path, image_type, caption, is_cover, sort_order)
            VALUES ($id, $card_id, $image_path, $image_type, $caption, $is_cover, $sort_order)
            ON CONFLICT(id) DO UPDATE SET
                card_id = excluded.card_id, image_path = excluded.image_path, image_type = excluded.image_type,
                caption = excluded.caption, is_cover = excluded.is_cover, sort_order = excluded.sort_order;
            """,
            ("$id", image.Id),
            ("$card_id", image.AssetCardId),
            ("$image_path", image.ImagePath),
            ("$image_type", image.ImageType),
            // A package preview's caption is its path in the package, the key HidePreviewAsync records.
            ("$caption", image.Caption),
            ("$is_cover", ToSql(image.IsCover)),
            ("$sort_order", image.SortOrder));
        // The same instance is returned without being read back, so any value set by the database
        // is not reflected in it.
        return image;
    }

    /// <summary>Inserts the test or updates the row with its id; created_at keeps its first value.</summary>
    internal async Task UpsertVersionTestAsync(VersionTest test)
    {
        // The time is stamped on the caller's object too, so it sees the saved update time.
        test.UpdatedAt = DateTime.Now;
        await using var connection = await OpenAsync();
        // test_date and created_at both come from CreatedAt. The update clause leaves card_id,
        // test_date and created_at as first written.
        await ExecuteAsync(connection, null, """
            INSERT INTO version_tests (id, card_id, software_name, software_version, test_status, test_note, issue_description, test_date, created_at, updated_at)
            VALUES ($id, $card_id, $software_name, $software_version, $test_status, $test_note, $issue_description, $test_date, $created_at, $updated_at)
            ON CONFLICT(id) DO UPDATE SET
                software_name = excluded.software_name, software_version = excluded.software_version,
                test_status = excluded.test_status, test_note = excluded.test_note,
                issue_description = excluded.issue_description, updated_at = excluded.updated_at;
            """,
            ("$id", test.Id),
            ("$card_id", test.AssetCardId),
            ("$software_name", test.SoftwareType),
            ("$software_version", test.SoftwareVersion),
            ("$test_status", test.Status),
            ("$test_note", test.Solution),
            ("$issue_description", test.ProblemDescription),
            ("$test_date", ToSql(test.CreatedAt)),
            ("$created_at", ToSql(test.CreatedAt)),
            ("$updated_at", ToSql(test.UpdatedAt)));
    }

    /// <summary>
    /// An id that matches no row changes nothing and raises no error.
    /// </summary>
    internal async Task SetIssueResolvedAsync(string id, bool resolved)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, null,
            "UPDATE asset_issues SET is_resolved = $resolved, updated_at = $updated_at WHERE id = $id;",
            ("$resolved", ToSql(resolved)), ("$updated_at", ToSql(DateTime.Now)), ("$id", id));
    }
}
