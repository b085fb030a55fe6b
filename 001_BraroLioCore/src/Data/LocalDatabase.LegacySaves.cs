/*
 * Upserts two kinds of local records into SQLite tables. Each method opens its own connection
 * through OpenAsync, runs one statement through ExecuteAsync and disposes the connection when
 * done.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BraroLio.Core.Models;

namespace BraroLio.Core.Data
{
    public sealed partial class LocalDatabase
    {
        /// <summary>
        /// Inserts the key or overwrites its value, so repeated saves of one key leave a single row
        /// holding the latest value and time.
        /// </summary>
        public async Task SaveQuickSettingAsync(string key, string value)
        {
            await using var connection = await OpenAsync();
            await ExecuteAsync(connection, null,
                """
                INSERT INTO local_settings (key, value, updated_at)
                VALUES ($key, $value, $updated_at)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at;
                """,
                ("$key", key), ("$value", value), ("$updated_at", Dt(DateTime.Now)));
        }

        public async Task SaveVersionTestAsync(VersionTest test)
        {
            // Sets UpdatedAt on the caller's object before writing, so the caller sees the new
            // time even if the write then fails.
            test.UpdatedAt = DateTime.Now;
            await using var connection = await OpenAsync();
            // Upserts by id. On conflict, asset_card_id, screenshot_ids_json, log_summary and
            // created_at are left out of the update, so those columns keep the values from the
            // first insert.
            await ExecuteAsync(connection, null,
                """
                INSERT INTO local_version_tests (
                  id, asset_card_id, software_type, software_version, status, problem_type, problem_description,
                  solution, screenshot_ids_json, log_summary, created_at, updated_at
                ) VALUES (
                  $id, $asset_card_id, $software_type, $software_version, $status, $problem_type, $problem_description,
                  $solution, $screenshot_ids_json, $log_summary, $created_at, $updated_at
                )
                ON CONFLICT(id) DO UPDATE SET
                  software_type = excluded.software_type,
                  software_version = excluded.software_version,
                  status = excluded.status,
                  problem_type = excluded.problem_type,
                  problem_description = excluded.problem_description,
                  solution = excluded.solution,
                  updated_at = excluded.updated_at;
                """,
                ("$id", test.Id),
                ("$asset_card_id", test.AssetCardId),
                ("$software_type", test.SoftwareType),
                ("$software_version", test.SoftwareVersion),
                ("$status", test.Status),
                ("$problem_type", test.ProblemType),
                ("$problem_description", test.ProblemDescription),
                ("$solution", test.Solution),
                ("$screenshot_ids_json", J(test.ScreenshotIds)),
                ("$log_summary", test.LogSummary),
                ("$created_at", Dt(test.CreatedAt)),
                ("$updated_at", Dt(test.UpdatedAt)));
        }
    }
}
