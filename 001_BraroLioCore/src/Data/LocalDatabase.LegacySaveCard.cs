/*
 * Saves one asset card and all its child rows to the local SQLite database as a single
 * transaction. The card row is upserted by id, and its items, images, version tests and issues are
 * then inserted again from the card's in-memory lists. Before anything is written, a guard refuses
 * to save a card whose item list is empty while it still reports files, so a half-loaded card
 * cannot replace its stored index. Every command runs on one connection and one transaction, and
 * only the final commit makes the deletes and inserts visible together.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data;

public sealed partial class LocalDatabase
{
    /// <summary>
    /// Persists the whole card graph and stamps UpdatedAt on every call, while CreatedAt is set
    /// only when it still holds the default DateTime. The card and its child objects are changed in
    /// place: timestamps here, and each child's AssetCardId in the loops below.
    /// </summary>
    public async Task SaveAssetCardAsync(AssetCard card)
    {
        card.UpdatedAt = DateTime.Now;
        // A default CreatedAt marks a card that has never been stamped. A card loaded from the
        // database keeps the value it already has.
        if (card.CreatedAt == default)
            card.CreatedAt = DateTime.Now;

        // The connection and transaction are both disposed when the method exits. If an exception
        // leaves before CommitAsync, disposing the uncommitted transaction rolls back everything
        // written on it.
        await using var cn = await OpenAsync();
        await using var tx = await cn.BeginTransactionAsync();

        // Empty Items with a positive FileCount means the file index was never built or was lost
        // in memory. Saving that state would leave the card with no item rows, so it is blocked.
        // For example, FileCount 120 with 0 items always throws, and the count query below only
        // chooses which message is shown.
        if (card.Items.Count == 0 && card.FileCount > 0)
        {
            await using var check = cn.CreateCommand();
            // BeginTransactionAsync returns the base DbTransaction type, so it is cast back to
            // SqliteTransaction. Microsoft.Data.Sqlite rejects a command on a connection with an
            // open transaction unless the command is bound to that transaction.
            check.Transaction = (SqliteTransaction)tx;
            check.CommandText = "SELECT COUNT(1) FROM local_asset_items WHERE asset_card_id = $id";
            check.Parameters.AddWithValue("$id", card.Id);
            // SQLite returns COUNT as a 64-bit integer, so it is converted to int before the
            // comparison.
            var existingCount = Convert.ToInt32(await check.ExecuteScalarAsync());
            // Stored item rows exist for this card id, so the message warns that saving would
            // overwrite an existing index. Nothing has been written yet, and the open transaction
            // is simply discarded.
            if (existingCount > 0)
                throw new InvalidOperationException($"素材卡“{card.Title}”的素材索引为空，已停止保存，避免覆盖已有索引。请重新识别后再保存。");
            // No item rows are stored either. This message reports the file count, formatted with
            // thousands separators, and asks for the card to be recognized again.
            throw new InvalidOperationException($"素材卡“{card.Title}”包含 {card.FileCount:N0} 个文件，但素材索引为空，已停止保存。请重新识别后再保存。");
        }

        // Runs on the same transaction before the child loops, which use plain INSERT with no
        // conflict clause. The child tables are rebuilt from the card's lists rather than merged
        // with what is already stored.
        await DeleteAssetRelatedRowsAsync(cn, tx, card.Id);

        // Upserts the card row by id. The update list deliberately leaves out created_at, so a
        // card that already exists keeps its stored creation time. For example, if the row was
        // first saved with CreatedAt set to January, a later save sends a new value but the column
        // still holds January. JSON lists, booleans and dates go through the Json, Bool and Iso
        // helpers, and a null LastViewedAt is written as SQL NULL through DBNull.Value.
        await ExecNonQueryAsync(cn, tx,
            """
            INSERT INTO local_asset_cards (
              id, local_path, original_file_name, package_code, title, software_type, software_version, asset_type, summary, note,
              zh_tags_json, en_tags_json, primary_zh_tags_json, primary_en_tags_json,
              secondary_zh_tags_json, secondary_en_tags_json, detected_zh_tags_json, detected_en_tags_json,
              confidence, file_count, folder_count, total_size,
              main_file_types_json, main_dirs_json, has_scene, has_model, has_texture, has_material,
              has_script_or_blueprint, has_plugin, has_animation, has_vfx, has_ui, has_readme,
              cover_image_path, status, created_at, updated_at, last_viewed_at
            ) VALUES (
              $id, $local_path, $original_file_name, $package_code, $title, $software_type, $software_version, $asset_type, $summary, $note,
              $zh_tags_json, $en_tags_json, $primary_zh_tags_json, $primary_en_tags_json,
              $secondary_zh_tags_json, $secondary_en_tags_json, $detected_zh_tags_json, $detected_en_tags_json,
              $confidence, $file_count, $folder_count, $total_size,
              $main_file_types_json, $main_dirs_json, $has_scene, $has_model, $has_texture, $has_material,
              $has_script_or_blueprint, $has_plugin, $has_animation, $has_vfx, $has_ui, $has_readme,
              $cover_image_path, $status, $created_at, $updated_at, $last_viewed_at
            )
            ON CONFLICT(id) DO UPDATE SET
              local_path = excluded.local_path,
              original_file_name = excluded.original_file_name,
              package_code = excluded.package_code,
              title = excluded.title,
              software_type = excluded.software_type,
              software_version = excluded.software_version,
              asset_type = excluded.asset_type,
              summary = excluded.summary,
              note = excluded.note,
              zh_tags_json = excluded.zh_tags_json,
              en_tags_json = excluded.en_tags_json,
              primary_zh_tags_json = excluded.primary_zh_tags_json,
              primary_en_tags_json = excluded.primary_en_tags_json,
              secondary_zh_tags_json = excluded.secondary_zh_tags_json,
              secondary_en_tags_json = excluded.secondary_en_tags_json,
              detected_zh_tags_json = excluded.detected_zh_tags_json,
              detected_en_tags_json = excluded.detected_en_tags_json,
              confidence = excluded.confidence,
              file_count = excluded.file_count,
              folder_count = excluded.folder_count,
              total_size = excluded.total_size,
              main_file_types_json = excluded.main_file_types_json,
              main_dirs_json = excluded.main_dirs_json,
              has_scene = excluded.has_scene,
              has_model = excluded.has_model,
              has_texture = excluded.has_texture,
              has_material = excluded.has_material,
              has_script_or_blueprint = excluded.has_script_or_blueprint,
              has_plugin = excluded.has_plugin,
              has_animation = excluded.has_animation,
              has_vfx = excluded.has_vfx,
              has_ui = excluded.has_ui,
              has_readme = excluded.has_readme,
              cover_image_path = excluded.cover_image_path,
              status = excluded.status,
              updated_at = excluded.updated_at,
              last_viewed_at = excluded.last_viewed_at;
            """,
            ("$id", card.Id),
            ("$local_path", card.LocalPath),
            ("$original_file_name", card.OriginalFileName),
            ("$package_code", card.PackageCode),
            ("$title", card.Title),
            ("$software_type", card.SoftwareType),
            ("$software_version", card.SoftwareVersion),
            ("$asset_type", card.AssetType),
            ("$summary", card.Summary),
            ("$note", card.Note),
            ("$zh_tags_json", Json(card.ZhTags)),
            ("$en_tags_json", Json(card.EnTags)),
            ("$primary_zh_tags_json", Json(card.PrimaryZhTags)),
            ("$primary_en_tags_json", Json(card.PrimaryEnTags)),
            ("$secondary_zh_tags_json", Json(card.SecondaryZhTags)),
            ("$secondary_en_tags_json", Json(card.SecondaryEnTags)),
            ("$detected_zh_tags_json", Json(card.DetectedZhTags)),
            ("$detected_en_tags_json", Json(card.DetectedEnTags)),
            ("$confidence", card.Confidence),
            ("$file_count", card.FileCount),
            ("$folder_count", card.FolderCount),
            ("$total_size", card.TotalSize),
            ("$main_file_types_json", Json(card.MainFileTypes)),
            ("$main_dirs_json", Json(card.MainDirs)),
            ("$has_scene", Bool(card.HasScene)),
            ("$has_model", Bool(card.HasModel)),
            ("$has_texture", Bool(card.HasTexture)),
            ("$has_material", Bool(card.HasMaterial)),
            ("$has_script_or_blueprint", Bool(card.HasScriptOrBlueprint)),
            ("$has_plugin", Bool(card.HasPlugin)),
            ("$has_animation", Bool(card.HasAnimation)),
            ("$has_vfx", Bool(card.HasVfx)),
            ("$has_ui", Bool(card.HasUi)),
            ("$has_readme", Bool(card.HasReadme)),
            ("$cover_image_path", card.CoverImagePath),
            ("$status", card.Status),
            ("$created_at", Iso(card.CreatedAt)),
            ("$updated_at", Iso(card.UpdatedAt)),
            ("$last_viewed_at", card.LastViewedAt.HasValue ? Iso(card.LastViewedAt.Value) : DBNull.Value));

        // Each item is re-linked to this card before insert, so the in-memory object and its
        // stored row carry the same AssetCardId even if the item came from elsewhere.
        foreach (var item in card.Items)
        {
            // Both the object and the inserted row take card.Id. The row uses card.Id directly
            // rather than the value just assigned, and the two are the same here.
            item.AssetCardId = card.Id;
            await ExecNonQueryAsync(cn, tx,
                """
                INSERT INTO local_asset_items (
                  id, asset_card_id, original_name, zh_name, file_type, relative_path, zh_tags_json, en_tags_json,
                  is_important, is_possible_main_scene, is_possible_preview, is_favorite, created_at
                ) VALUES (
                  $id, $asset_card_id, $original_name, $zh_name, $file_type, $relative_path, $zh_tags_json, $en_tags_json,
                  $is_important, $is_possible_main_scene, $is_possible_preview, $is_favorite, $created_at
                );
                """,
                ("$id", item.Id),
                ("$asset_card_id", card.Id),
                ("$original_name", item.OriginalName),
                ("$zh_name", item.ZhName),
                ("$file_type", item.FileType),
                ("$relative_path", item.RelativePath),
                ("$zh_tags_json", Json(item.ZhTags)),
                ("$en_tags_json", Json(item.EnTags)),
                ("$is_important", Bool(item.IsImportant)),
                ("$is_possible_main_scene", Bool(item.IsPossibleMainScene)),
                ("$is_possible_preview", Bool(item.IsPossiblePreview)),
                ("$is_favorite", Bool(item.IsFavorite)),
                ("$created_at", Iso(item.CreatedAt)));
        }

        // Images follow the same pattern as the items: each is re-linked to the card, then
        // inserted with its cover flag converted by Bool and its date by Iso.
        foreach (var image in card.Images)
        {
            // Keeps the in-memory image linked to the card it was saved under.
            image.AssetCardId = card.Id;
            await ExecNonQueryAsync(cn, tx,
                "INSERT INTO local_asset_images (id, asset_card_id, image_path, image_type, caption, is_cover, created_at) VALUES ($id, $asset_card_id, $image_path, $image_type, $caption, $is_cover, $created_at);",
                ("$id", image.Id),
                ("$asset_card_id", card.Id),
                ("$image_path", image.ImagePath),
                ("$image_type", image.ImageType),
                ("$caption", image.Caption),
                ("$is_cover", Bool(image.IsCover)),
                ("$created_at", Iso(image.CreatedAt)));
        }

        // Version test rows are rebuilt from card.VersionTests. ScreenshotIds is stored as a JSON
        // list, not in a separate table.
        foreach (var test in card.VersionTests)
        {
            // Keeps the in-memory version test linked to the card it was saved under.
            test.AssetCardId = card.Id;
            await ExecNonQueryAsync(cn, tx,
                """
                INSERT INTO local_version_tests (
                  id, asset_card_id, software_type, software_version, status, problem_type, problem_description,
                  solution, screenshot_ids_json, log_summary, created_at, updated_at
                ) VALUES (
                  $id, $asset_card_id, $software_type, $software_version, $status, $problem_type, $problem_description,
                  $solution, $screenshot_ids_json, $log_summary, $created_at, $updated_at
                );
                """,
                ("$id", test.Id),
                ("$asset_card_id", card.Id),
                ("$software_type", test.SoftwareType),
                ("$software_version", test.SoftwareVersion),
                ("$status", test.Status),
                ("$problem_type", test.ProblemType),
                ("$problem_description", test.ProblemDescription),
                ("$solution", test.Solution),
                ("$screenshot_ids_json", Json(test.ScreenshotIds)),
                ("$log_summary", test.LogSummary),
                ("$created_at", Iso(test.CreatedAt)),
                ("$updated_at", Iso(test.UpdatedAt)));
        }

        // Issue rows are rebuilt from card.Issues. ImageIds is stored as a JSON list and
        // IsResolved as a Bool-converted flag.
        foreach (var issue in card.Issues)
        {
            // Keeps the in-memory issue linked to the card it was saved under.
            issue.AssetCardId = card.Id;
            await ExecNonQueryAsync(cn, tx,
                """
                INSERT INTO local_issues (
                  id, asset_card_id, title, issue_type, software_version, description, error_text,
                  log_summary, solution, is_resolved, image_ids_json, created_at, updated_at
                ) VALUES (
                  $id, $asset_card_id, $title, $issue_type, $software_version, $description, $error_text,
                  $log_summary, $solution, $is_resolved, $image_ids_json, $created_at, $updated_at
                );
                """,
                ("$id", issue.Id),
                ("$asset_card_id", card.Id),
                ("$title", issue.Title),
                ("$issue_type", issue.IssueType),
                ("$software_version", issue.SoftwareVersion),
                ("$description", issue.Description),
                ("$error_text", issue.ErrorText),
                ("$log_summary", issue.LogSummary),
                ("$solution", issue.Solution),
                ("$is_resolved", Bool(issue.IsResolved)),
                ("$image_ids_json", Json(issue.ImageIds)),
                ("$created_at", Iso(issue.CreatedAt)),
                ("$updated_at", Iso(issue.UpdatedAt)));
        }

        // Commit is the only point where the delete, the upsert and every child insert become
        // visible. A failure in any earlier statement skips this line, so the stored card and its
        // children stay exactly as they were before the call.
        await tx.CommitAsync();
    }
}
