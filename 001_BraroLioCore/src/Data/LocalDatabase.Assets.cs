using System.Data.Common;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    public async Task UpsertAssetCardAsync(AssetCard card)
    {
        // The stamp is set on the caller's card before the write, so the card keeps the new local
        // time even if the update fails.
        card.UpdatedAt = DateTime.Now;

        await using SqliteConnection connection = await OpenConnectionAsync();

        // This only changes an existing row; a card whose id matches no row leaves the table
        // untouched. Tag lists are stored as JSON text.
        await ExecuteAsync(connection, null,
            @"UPDATE local_asset_cards SET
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
  updated_at = $updated_at
WHERE id = $id;",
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
            ("$updated_at", Format(card.UpdatedAt)));
    }
}
