/*
 * Reads asset cards and their child rows from the local SQLite store and maps each row onto model
 * objects through the shared reader helpers. GetAllAssetCardsAsync opens its own connection, can
 * prune orphaned records first, and returns every card together with two computed columns. The
 * image and issue queries take a connection the caller already holds.
 * LoadAssetCardFullDetailsAsync opens one connection and fills a card's version tests, issues and
 * images with it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data
{
    public sealed partial class LocalDatabase
    {
        // 1. Get all asset cards
        public async Task<List<AssetCard>> GetAllAssetCardsAsync(bool pruneOrphans = false)
        {
            await using var conn = await OpenConnectionAsync();
            // When asked, pruning runs on the same connection before the SELECT, so the returned
            // list reflects whatever the pruning changed.
            if (pruneOrphans)
            {
                await PruneOrphanedLocalRecordsAsync(conn, null);
            }
            var list = new List<AssetCard>();

            await using var cmd = conn.CreateCommand();
            // Two correlated subqueries run for each card. The first counts its issues with
            // is_resolved = 0. The second takes software_version from the most recently updated
            // version test whose status is one of the two listed values, or NULL when there is
            // none. Cards come back with the most recently updated first.
            cmd.CommandText = @"
                SELECT c.*,
                       (SELECT COUNT(*) FROM local_issues WHERE asset_card_id = c.id AND is_resolved = 0) as unresolved_issues_count,
                       (SELECT software_version FROM local_version_tests WHERE asset_card_id = c.id AND (status = '推荐版本' OR status = '正常') ORDER BY updated_at DESC LIMIT 1) as recommended_version_cache
                FROM local_asset_cards c
                ORDER BY c.updated_at DESC;";

            // The reader is scoped to this block, so it is disposed before the list is returned
            // and the connection is released.
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    list.Add(ReadAssetCardFromReader(reader));
                }
            }
            return list;
        }

        // 3. Get all resource images for an asset card
        public async Task<List<AssetImage>> GetAssetCardImagesAsync(SqliteConnection connection, string cardId)
        {
            var list = new List<AssetImage>();
            await using var cmd = connection.CreateCommand();
            // The card id is bound as a parameter rather than spliced into the SQL. Images come
            // back newest first, and a card with no images yields an empty list.
            cmd.CommandText = "SELECT * FROM local_asset_images WHERE asset_card_id = $id ORDER BY created_at DESC";
            cmd.Parameters.AddWithValue("$id", cardId);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new AssetImage
                {
                    Id = GetStr(reader, "id"),
                    AssetCardId = GetStr(reader, "asset_card_id"),
                    ImagePath = GetPathStr(reader, "image_path"),
                    ImageType = GetOptionalStr(reader, "image_type"),
                    Caption = GetOptionalStr(reader, "caption"),
                    IsCover = GetBool(reader, "is_cover"),
                    CreatedAt = GetDateTime(reader, "created_at")
                });
            }
            return list;
        }

        // 4. Get all issues reports for an asset card
        public async Task<List<AssetIssue>> GetAssetCardIssuesAsync(SqliteConnection connection, string cardId)
        {
            var list = new List<AssetIssue>();
            using var cmd = connection.CreateCommand();
            // Issues come back newest first, resolved and unresolved alike. Filtering on
            // is_resolved is left to the caller.
            cmd.CommandText = "SELECT * FROM local_issues WHERE asset_card_id = $id ORDER BY created_at DESC";
            cmd.Parameters.AddWithValue("$id", cardId);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new AssetIssue
                {
                    Id = GetStr(reader, "id"),
                    AssetCardId = GetStr(reader, "asset_card_id"),
                    Title = GetStr(reader, "title"),
                    Description = GetStr(reader, "description"),
                    TagsList = GetStr(reader, "tags_list"),
                    Author = GetStr(reader, "author"),
                    RelatedFilePath = GetStr(reader, "related_file_path"),
                    FileRelativePath = GetStr(reader, "file_relative_path"),
                    FileSha256Hash = GetStr(reader, "file_sha256_hash"),
                    FileContractJson = GetStr(reader, "file_contract_json"),
                    IssueDepthLevel = GetInt(reader, "issue_depth_level"),
                    ResolvedByIssueId = GetStr(reader, "resolved_by_issue_id"),
                    ResolvedByMerkleId = GetStr(reader, "resolved_by_merkle_id"),
                    IsResolved = GetBool(reader, "is_resolved"),
                    CreatedAt = GetDateTime(reader, "created_at")
                });
            }
            return list;
        }

        /// <summary>
        /// 6. 加载卡片全量详情（含素材、版本、难题）
        /// </summary>
        public async Task LoadAssetCardFullDetailsAsync(AssetCard card)
        {
            await using var conn = await OpenConnectionAsync();
            // The three queries run one after another on this single connection. Each overwrites
            // the matching list on the card, and card.Id must already be set for any rows to
            // match.
            card.VersionTests = await GetAssetCardVersionTestsAsync(conn, card.Id);
            card.Issues = await GetAssetCardIssuesAsync(conn, card.Id);
            card.Images = await GetAssetCardImagesAsync(conn, card.Id);
        }
    }
}
