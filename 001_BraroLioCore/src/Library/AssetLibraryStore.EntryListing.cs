/*
 * Builds library entries by joining each asset card with its extras, images and version tests, all
 * matched by card id without regard to case. ListAsync loads every table up front, then tries to
 * fill in missing render pipelines. LoadExtrasAsync turns the extras table into a dictionary,
 * replacing database nulls with empty strings, zero, empty collections or null. DeleteImageAsync
 * marks a captioned image as hidden in the extras, saves them, removes the image row, and only
 * then deletes the file.
 */
using System.Text.Json;
using BraroLio.Core.Data;
using BraroLio.Core.Dcc.Blender;
using BraroLio.Core.Import;
using BraroLio.Core.Import.Conversion;
using BraroLio.Core.Integrations;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Library;

public sealed partial class AssetLibraryStore
{
    public async Task<List<LibraryEntry>> ListAsync()
    {
        // Runs before any database read, so every load below happens after EnsureAsync has
        // finished.
        await EnsureAsync();
        var cards = await Database.LoadCardsAsync(false);
        Dictionary<string, AssetExtras> extras = await LoadExtrasAsync();
        // Images and tests are grouped once, so each card is matched by a dictionary lookup
        // instead of a new search through all rows.
        Dictionary<string, List<AssetImage>> images = (await Database.LoadAllImagesAsync()).GroupBy(a => a.AssetCardId, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.ToList(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<VersionTest>> tests = (await Database.LoadAllVersionTestsAsync()).GroupBy(a => a.AssetCardId, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.ToList(), StringComparer.OrdinalIgnoreCase);
        List<LibraryEntry> entries = cards.Select(delegate(AssetCard card)
        {
            // A card with no extras row gets a default AssetExtras, and a card with no images or
            // tests gets an empty list, so these entry fields are never null.
            AssetExtras extra = (extras.TryGetValue(card.Id, out AssetExtras value) ? value : new AssetExtras());
            return new LibraryEntry
            {
                Card = card,
                IsFavorite = extra.IsFavorite,
                ProjectPipeline = ProjectMetadata.FromExtras(extra),
                StoreCategory = extra.StoreCategory,
                StoreVersion = extra.StoreVersion,
                StoreId = extra.StoreId,
                License = extra.License,
                LicenseAuthor = extra.LicenseAuthor,
                LicenseSource = extra.LicenseSource,
                Publisher = extra.Publisher,
                PackageSize = extra.PackageSize,
                Images = (images.TryGetValue(card.Id, out List<AssetImage> value2) ? value2 : new List<AssetImage>()),
                FileTests = (tests.TryGetValue(card.Id, out List<VersionTest> value3) ? value3 : new List<VersionTest>())
            };
        }).ToList();
        try
        {
            // Guessing is best effort. SQLite, IO and invalid-operation failures are swallowed and
            // the entries are returned as built, but any other exception still propagates.
            await GuessMissingPipelinesAsync(entries, default(CancellationToken));
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException || ex is IOException || ex is InvalidOperationException)
        {
        }
        return entries;
    }

    private async Task<Dictionary<string, AssetExtras>> LoadExtrasAsync()
    {
        Dictionary<string, AssetExtras> dictionary = new Dictionary<string, AssetExtras>(StringComparer.OrdinalIgnoreCase);
        await using Microsoft.Data.Sqlite.SqliteConnection connection = await Database.OpenConnectionAsync();
        await using Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT card_id, is_favorite, publisher, store_category, store_version, store_id, container_path, source_size, source_modified_at, preview_version, package_size, hidden_previews, render_pipeline, pipeline_source, license, license_author, license_source, manual_overrides FROM local_asset_extras;";
        await using Microsoft.Data.Sqlite.SqliteDataReader reader = await command.ExecuteReaderAsync();
        // If two card ids differ only in case, the later row overwrites the earlier one, because
        // the dictionary ignores case.
        while (await reader.ReadAsync())
        {
            AssetExtras assetExtras = new AssetExtras
            {
                CardId = reader.GetString(0),
                IsFavorite = (!reader.IsDBNull(1) && reader.GetInt64(1) == 1),
                Publisher = (reader.IsDBNull(2) ? "" : reader.GetString(2)),
                StoreCategory = (reader.IsDBNull(3) ? "" : reader.GetString(3)),
                StoreVersion = (reader.IsDBNull(4) ? "" : reader.GetString(4)),
                StoreId = (reader.IsDBNull(5) ? "" : reader.GetString(5)),
                ContainerPath = (reader.IsDBNull(6) ? "" : reader.GetString(6)),
                SourceSize = (reader.IsDBNull(7) ? 0 : reader.GetInt64(7)),
                SourceModifiedAt = (reader.IsDBNull(8) ? null : (DateTime.TryParse(reader.GetString(8), out DateTime result) ? new DateTime?(result) : ((DateTime?)null))),
                PreviewVersion = (reader.IsDBNull(9) ? 0 : ((int)reader.GetInt64(9))),
                PackageSize = (reader.IsDBNull(10) ? 0 : reader.GetInt64(10)),
                HiddenPreviews = (reader.IsDBNull(11) ? new List<string>() : AssetLibraryStore.ParseStringList(reader.GetString(11))),
                RenderPipeline = (reader.IsDBNull(12) ? null : RenderPipelineCodes.Normalize(reader.GetString(12))),
                PipelineSource = (reader.IsDBNull(13) ? PipelineSource.None : AssetLibraryStore.ToPipelineSource(reader.GetInt64(13))),
                License = (reader.IsDBNull(14) || string.IsNullOrWhiteSpace(reader.GetString(14)) ? null : reader.GetString(14)),
                LicenseAuthor = (reader.IsDBNull(15) ? "" : reader.GetString(15)),
                LicenseSource = (reader.IsDBNull(16) ? "" : reader.GetString(16)),
                ManualOverrides = (reader.IsDBNull(17) ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : AssetLibraryStore.ParseStringSet(reader.GetString(17)))
            };
            dictionary[assetExtras.CardId] = assetExtras;
        }
        return dictionary;
    }

    public async Task<PackageGuide> GuidanceAsync(AssetCard card)
    {
        await EnsureAsync();
        return PackageGuide.ForLibrary(card.SoftwareType, card.LocalPath, await Database.LoadItemPathsAsync(card.Id), null);
    }

    public async Task DeleteImageAsync(AssetImage image, AssetExtras extras)
    {
        // An image with no caption is never recorded as hidden; only its row and file are removed.
        if (!string.IsNullOrWhiteSpace(image.Caption))
        {
            List<string> hiddenPreviews = extras.HiddenPreviews;
            if (!Enumerable.Contains(hiddenPreviews, image.Caption, StringComparer.OrdinalIgnoreCase))
            {
                // The hidden list is copied into a new list rather than changed in place. For
                // example, hidden ["a"] with caption "b" becomes a new list ["a","b"], while
                // caption "A" adds nothing because the check ignores case.
                List<string> list2 = (extras.HiddenPreviews = new List<string>(1 + hiddenPreviews.Count));
                list2.AddRange(hiddenPreviews);
                list2.Add(image.Caption);
            }
        }
        // The extras are saved under the image's card id, replacing whatever CardId they carried
        // before.
        extras.CardId = image.AssetCardId;
        // The extras are saved before the image row is deleted, and the file is removed last.
        await SaveExtrasAsync(extras);
        await Database.DeleteImageAsync(image.Id);
        try
        {
            // A file is deleted only if it lies inside PreviewsDirectory. Any failure is
            // swallowed, so a locked file does not fail the call after the database has already
            // changed.
            if (AssetLibraryStore.IsInsideDirectory(image.ImagePath, PreviewsDirectory) && File.Exists(image.ImagePath))
            {
                File.Delete(image.ImagePath);
            }
        }
        catch
        {
        }
    }
}
