/*
 * Writes an asset card into the local SQLite table local_asset_cards as one upsert keyed by id.
 * The method stamps the card's modification time, opens its own connection, and passes a
 * parameterized statement to the shared ExecuteAsync helper. The six tag lists are serialized with
 * ToJson, and the timestamp is converted with Format.
 */
using System.Data.Common;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    /// <summary>
    /// When the id already exists, every column is overwritten except original_file_name, which
    /// keeps the value written by the first insert.
    /// </summary>
    public async Task UpsertAssetCardAsync(AssetCard card)
    {
        // The local time is set on the caller's own object before writing, so after the call the
        // passed card carries the same updated_at that was stored.
        card.UpdatedAt = DateTime.Now;

        // The connection is disposed when the method returns, after the awaited statement has
        // finished.
        await using SqliteConnection connection = await OpenConnectionAsync();

        // This inserts a new row, or changes the existing row when the id is already present.
        // Tag lists are stored as JSON text.
        await ExecuteAsync(connection, null,
            @"INSERT INTO local_asset_cards (
  id, title, note, status, zh_tags_json, en_tags_json,
  primary_zh_tags_json, primary_en_tags_json, secondary_zh_tags_json, secondary_en_tags_json,
  cover_image_path, local_path, original_file_name, updated_at)
VALUES (
  $id, $title, $note, $status, $zh_tags_json, $en_tags_json,
  $primary_zh_tags_json, $primary_en_tags_json, $secondary_zh_tags_json, $secondary_en_tags_json,
  $cover_image_path, $local_path, $original_file_name, $updated_at)
ON CONFLICT(id) DO UPDATE SET
  title = $title,
  note = $note,
  status = $status,
  zh_tags_json = $zh_tags_json,
  en_tags_json = $en_tags_json,
  primary_zh_tags_json = $primary_zh_tags_json,
  primary_en_tags_json = $primary_en_tags_json,
  secondary_zh_tags_json = $secondary_zh_tags_json,
  secondary_en_tags_json = $secondary_en_tags_json,
  cover_image_path = $cover_image_path,
  local_path = $local_path,
  updated_at = $updated_at;",
            ("$id", card.Id),
            ("$title", card.Title),
            ("$note", card.Note),
            ("$status", card.Status),
            ("$zh_tags_json", ToJson(card.ZhTags)),
            ("$en_tags_json", ToJson(card.EnTags)),
            ("$primary_zh_tags_json", ToJson(card.PrimaryZhTags)),
            ("$primary_en_tags_json", ToJson(card.PrimaryEnTags)),
            ("$secondary_zh_tags_json", ToJson(card.SecondaryZhTags)),
            ("$secondary_en_tags_json", ToJson(card.SecondaryEnTags)),
            ("$cover_image_path", card.CoverImagePath),
            ("$local_path", card.LocalPath),
            ("$original_file_name", card.OriginalFileName),
            ("$updated_at", Format(card.UpdatedAt)));
    }
}
