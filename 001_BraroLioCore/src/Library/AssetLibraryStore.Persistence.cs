/*
 * Writes a rescanned asset back to the library. SaveMergedAsync folds user-entered data from the
 * existing entry into the freshly scanned card and extras, rebuilds the preview image rows, then
 * persists the card through Database and the extras through SaveExtrasAsync. The stored card's
 * records are loaded before anything is copied from it. Fields named in the manual overrides set
 * are restored from the stored card only when the caller asks for that. SaveExtrasAsync performs
 * one SQLite upsert keyed by the card id, which must be set on the extras before it runs.
 */
using System.Text.Json;
using BraroLio.Core.Models;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    /// <summary>
    /// Merge freshly scanned data into an existing entry: the scan is authoritative for what's on
    /// disk (files, previews), while user-entered metadata (note, status, version tests, issues,
    /// favorite, hidden previews, license) is carried over.
    /// </summary>
    private async Task SaveMergedAsync(LibraryEntry? existing, AssetCard card, AssetExtras extras, bool respectManualOverrides, IReadOnlyList<SavedPreview> previews)
    {
        await EnsureAsync().ConfigureAwait(false);
        if (existing is not null)
        {
            // Preserve the identity and user fields that aren't rescanned.
            var kept = existing.Card;
            // Called before Issues, VersionTests and Images are copied from kept, so those copies
            // see whatever this load fills in.
            await Database.LoadCardRecordsAsync(kept).ConfigureAwait(false);
            // Reusing the stored id makes the card, its preview images, its items and
            // extras.CardId all point at the existing entry.
            card.Id = kept.Id;
            card.CreatedAt = kept.CreatedAt;
            card.Note = kept.Note;
            // A blank stored status falls back to the scanned one: a kept status of "  " keeps
            // card.Status, while "done" replaces it.
            card.Status = string.IsNullOrWhiteSpace(kept.Status) ? card.Status : kept.Status;
            card.VersionTests = kept.VersionTests;
            card.Issues = kept.Issues;
            // Don't carry over the derived cover rows; SaveCatalog rebuilds them from the fresh
            // previews. Otherwise every rescan would append another copy of the previews.
            card.Images = kept.Images.Where(image => image.ImageType != PreviewImageType).ToList();
            // Favorite, hidden previews and license fields come only from the stored extras, so
            // any values the scan produced for them are discarded.
            extras.IsFavorite = existing.Extras.IsFavorite;
            extras.HiddenPreviews = existing.Extras.HiddenPreviews;
            extras.License = existing.Extras.License;
            extras.LicenseAuthor = existing.Extras.LicenseAuthor;
            extras.LicenseSource = existing.Extras.LicenseSource;
            // "manual_overrides": editable fields that stay untouched even when the on-disk data
            // changes.
            if (respectManualOverrides && existing.Extras.ManualOverrides.Count > 0)
            {
                // Copied into a new case-insensitive set, so "Title" matches "title" below and the
                // saved set is not shared with existing.Extras.
                extras.ManualOverrides = new HashSet<string>(existing.Extras.ManualOverrides, StringComparer.OrdinalIgnoreCase);
                // Restore the user-entered values of every locked field.
                if (extras.ManualOverrides.Contains("title"))
                    card.Title = kept.Title;
                if (extras.ManualOverrides.Contains("asset_type"))
                    card.AssetType = kept.AssetType;
                if (extras.ManualOverrides.Contains("software_type"))
                    card.SoftwareType = kept.SoftwareType;
                if (extras.ManualOverrides.Contains("software_version"))
                    card.SoftwareVersion = kept.SoftwareVersion;
                if (extras.ManualOverrides.Contains("render_pipeline"))
                {
                    extras.RenderPipeline = existing.Extras.RenderPipeline;
                    // A locked pipeline keeps the stored value and is marked Manual whatever
                    // source the stored extras had.
                    extras.PipelineSource = PipelineSource.Manual;
                }
                if (extras.ManualOverrides.Contains("tags"))
                {
                    // Each ToList makes a copy, so later changes to the card's tag lists do not
                    // alter kept's lists.
                    card.ZhTags = kept.ZhTags.ToList();
                    card.PrimaryZhTags = kept.PrimaryZhTags.ToList();
                    card.SecondaryZhTags = kept.SecondaryZhTags.ToList();
                    card.EnTags = kept.EnTags.ToList();
                    card.PrimaryEnTags = kept.PrimaryEnTags.ToList();
                    card.SecondaryEnTags = kept.SecondaryEnTags.ToList();
                }
            }
            else
                extras.ManualOverrides = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        else
            card.Images = new List<AssetImage>();

        // Set after the merge so the extras carry the final card id, which is the stored one for
        // an existing entry; SaveExtrasAsync keys its upsert on this value.
        extras.CardId = card.Id;
        // One base time for all previews; adding index milliseconds gives each image a distinct,
        // ordered CreatedAt, e.g. three previews get now, now+1ms and now+2ms.
        var now = DateTime.Now;
        // Previews are appended after any kept non-preview images; only the first preview is
        // flagged as cover, and each preview's source path goes into Caption.
        for (var index = 0; index < previews.Count; index++)
            card.Images.Add(new AssetImage { AssetCardId = card.Id, ImagePath = previews[index].FilePath, ImageType = PreviewImageType, Caption = previews[index].SourcePath, IsCover = index == 0, CreatedAt = now.AddMilliseconds(index) });
        // With no previews the cover path becomes empty instead of keeping an earlier value.
        card.CoverImagePath = previews.Count > 0 ? previews[0].FilePath : "";

        // Items come from the scan, so each is pointed at the final card id before saving.
        foreach (var item in card.Items)
            item.AssetCardId = card.Id;

        // The card is saved first; the extras are written only after the card upsert completes
        // without throwing.
        await Database.UpsertAssetCardAsync(card).ConfigureAwait(false);
        await SaveExtrasAsync(extras).ConfigureAwait(false);
    }

    private async Task SaveExtrasAsync(AssetExtras extras)
    {
        await EnsureAsync().ConfigureAwait(false);
        await using var connection = await Database.CreateOpenConnectionAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Inserts a new extras row, or on an existing card_id overwrites the columns listed in SET
        // with the incoming values; columns not named there keep their stored values when the row
        // already exists.
        command.CommandText = "INSERT INTO local_asset_extras (card_id, is_favorite, publisher, store_category, store_version, store_id, container_path, source_size, source_modified_at, updated_at, preview_version, package_size, hidden_previews, render_pipeline, pipeline_source, license, license_author, license_source, manual_overrides)\nVALUES ($id, $fav, $publisher, $category, $version, $store_id, $container, $size, $modified, $updated, $preview_version, $package_size, $hidden, $pipeline, $pipeline_source, $license, $license_author, $license_source, $manual_overrides)\nON CONFLICT(card_id) DO UPDATE SET\n  render_pipeline = excluded.render_pipeline,\n  pipeline_source = excluded.pipeline_source,\n  preview_version = excluded.preview_version,\n  package_size = excluded.package_size,\n  hidden_previews = excluded.hidden_previews,\n  is_favorite = excluded.is_favorite,\n  publisher = excluded.publisher,\n  store_category = excluded.store_category,\n  store_version = excluded.store_version,\n  store_id = excluded.store_id,\n  container_path = excluded.container_path,\n  source_size = excluded.source_size,\n  source_modified_at = excluded.source_modified_at,\n  manual_overrides = excluded.manual_overrides,\n  updated_at = excluded.updated_at;";
        command.Parameters.AddWithValue("$id", extras.CardId);
        command.Parameters.AddWithValue("$fav", extras.IsFavorite ? 1 : 0);
        command.Parameters.AddWithValue("$publisher", extras.Publisher);
        command.Parameters.AddWithValue("$category", extras.StoreCategory);
        command.Parameters.AddWithValue("$version", extras.StoreVersion);
        command.Parameters.AddWithValue("$store_id", extras.StoreId);
        command.Parameters.AddWithValue("$container", extras.ContainerPath);
        command.Parameters.AddWithValue("$size", extras.SourceSize);
        // A missing modification time is stored as NULL; otherwise both timestamps use the same
        // yyyy-MM-dd HH:mm:ss local-time text.
        command.Parameters.AddWithValue("$modified", extras.SourceModifiedAt is { } modified ? modified.ToString("yyyy-MM-dd HH:mm:ss") : DBNull.Value);
        command.Parameters.AddWithValue("$updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        command.Parameters.AddWithValue("$preview_version", extras.PreviewVersion);
        command.Parameters.AddWithValue("$package_size", extras.PackageSize);
        // An empty hidden list is stored as an empty string instead of the JSON text "[]".
        command.Parameters.AddWithValue("$hidden", extras.HiddenPreviews.Count == 0 ? "" : JsonSerializer.Serialize(extras.HiddenPreviews));
        // The pipeline code is normalized first and a null result is written as NULL; the cast to
        // object? lets the null-coalescing choose between a string and DBNull.
        command.Parameters.AddWithValue("$pipeline", (object?)Projects.RenderPipelineCodes.Normalize(extras.RenderPipeline) ?? DBNull.Value);
        // The enum is stored as its integer value.
        command.Parameters.AddWithValue("$pipeline_source", (int)extras.PipelineSource);
        command.Parameters.AddWithValue("$license", (object?)extras.License ?? DBNull.Value);
        // Trim is called directly, so both license author and source must be non-null here.
        command.Parameters.AddWithValue("$license_author", extras.LicenseAuthor.Trim());
        command.Parameters.AddWithValue("$license_source", extras.LicenseSource.Trim());
        command.Parameters.AddWithValue("$manual_overrides", JoinManualOverrides(extras.ManualOverrides));
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
}
