/*
 * Walks the user through undoing one import backup record. It takes a reservation on the project
 * path and reloads the record from disk so a stale copy is never restored. It refuses to continue
 * while the engine editor is using the project, then builds a summary and asks for confirmation.
 * Missing backups and leftover files are counted off the UI thread before the dialog, and any
 * leftovers turn the confirmation into a three-way choice. After a final data-mutation check, the
 * restore runs on a worker thread and its result becomes a RestoreOutcome; a null outcome means
 * the flow stopped with nothing to report.
 */
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;

namespace BraroLio.App.Services;

public static class ImportRestoreFlow
{
    /// <summary>
    /// Records flagged MovedFiles blame moved or renamed files for the missing backups; all others
    /// blame deleted saves or saves that were never backed up.
    /// </summary>
    public static string MissingReason(ImportBackupRecord record) => record.MovedFiles
        ? "文件可能已移动或改名；这只会阻止恢复这些文件，不影响恢复当前目录里的其他备份。"
        : "可能是这些档案已删除，或当初没有备份。";

    /// <summary>
    /// Returns null when the stored record is gone, now carries a different Id, or is already
    /// restored, and shows a notice first unless the app is closing; otherwise it returns the fresh
    /// copy read from disk.
    /// </summary>
    internal static async Task<ImportBackupRecord?> ResolveLatestAsync(ImportBackupRecord record)
    {
        var latest = await Task.Run(() => ImportBackupStore.Load(record.Folder));
        if (latest is null || latest.Id != record.Id || latest.IsRestored)
        {
            if (!ActiveWorkGuard.IsClosing)
            {
                await DialogService.ShowNoticeAsync("恢复状态已更新", "这几个档案的本次更改已经处理过了。记录列表已更新。", "记录已刷新", InfoBarSeverity.Informational);
            }

            return null;
        }

        return latest;
    }

    public static async Task<RestoreOutcome?> RunAsync(
        ImportBackupRecord record,
        GameProject project,
        IDialogService dialogs,
        IRecycleBin recycleBin,
        Action<string> setBusyText,
        Action<bool> setBusy)
    {
        // The reservation is disposed when RunAsync returns by any path, and a null reservation
        // ends the flow without an outcome.
        using var rollbackGuard = await ProjectWorkReservation.TryHoldAsync(record.ProjectPath);
        if (rollbackGuard is null) return null;
        var current = await ResolveLatestAsync(record);
        if (current is null || ActiveWorkGuard.IsClosing) return null;
        // From here on, the freshly loaded record replaces the caller's copy.
        record = current;

        var usageReason = ProjectUsageChecker.FindInUseReason(project);
        if (usageReason is not null)
        {
            var engine = project.Engine == "unity" ? "Unity" : "Unreal Editor";
            return new RestoreOutcome(false, $"{engine} 正在使用中", $"请先关闭 {engine}，再恢复这批档案。", InfoBarSeverity.Warning);
        }

        var intro = $"这是「{project.Name}」在 {record.CreatedAt:M月d日 HH:mm} 的导入更改。";
        var lines = new List<string>();
        if (record.IsBatch) lines.Add($"导入「{record.ListName}」创建的 {record.PackageTitles.Count} 部档案，会全部移除。");
        if (record.NewGuids.Count > 0 || record.NewPaths.Count > 0 || record.CreatedFolders.Count > 0)
            lines.Add("导入时创建的档案" + (record.Engine == "unity" ? ",会从游戏文件中删除" : ",会从记录中删除"));

        setBusy(true);
        setBusyText("正在检查备份…");
        List<string> missing, leftovers;
        try
        {
            (missing, leftovers) = await Task.Run(() => (ImportBackupStore.FindMissingBackups(record), ImportBackupStore.FindLeftovers(record)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the check fails with an I/O or permission error, both lists fall back to empty,
            // so the dialog reports every backed-up file as restorable and offers no leftover
            // choice.
            missing = new List<string>();
            leftovers = new List<string>();
        }
        finally
        {
            setBusy(false);
        }

        // For example, 5 backed-up files with 2 missing gives 3 files to restore.
        var restored = record.BackedUpFiles.Count - missing.Count;
        if (restored > 0) lines.Add($"{restored} 份档案会恢复到导入前的内容");
        if (missing.Count > 0) lines.Add($"{missing.Count} 份档案的备份已不完整，无法恢复");
        if (record.NotBackedUpCount > 0) lines.Add($"{record.NotBackedUpCount} 份已有档案未记录在本次备份里");

        var detail = intro + "\n\n" + string.Join("\n", lines);
        if (missing.Count > 0) detail += "\n\n" + MissingReason(record);

        var title = record.IsBatch ? $"移除 {record.PackageTitles.Count} 部档案" : "移除「" + record.PackageTitle + "」";

        var removeLeftovers = false;
        if (leftovers.Count > 0)
        {
            var examples = string.Join("\n", leftovers.Take(3).Select(path => "• " + path));
            // Only the first three paths are listed; with 7 leftovers, the list ends with the
            // total of 7.
            if (leftovers.Count > 3) examples += $" 等 {leftovers.Count} 处";
            detail += $"\n\n另外，它们后来又创建了 {leftovers.Count} 处可能存档的文件：\n{examples}" + "\n\n通常是游戏创建的会话文件；游戏运行中仍可能重新生成。";
            var choice = await dialogs.ChooseAsync(title, detail, "恢复并删除这些文件", "恢复但保留会话文件", "先不恢复");
            if (choice == DialogChoice.Cancel) return null;
            // Primary deletes the leftovers during the restore, while Secondary restores but keeps
            // them.
            removeLeftovers = choice == DialogChoice.Primary;
        }
        else
        {
            detail += "\n\n现有档案会被替换；游戏当前运行的进度不会被修改。";
            if (!await dialogs.ConfirmAsync(title, detail, "恢复档案", "先不恢复")) return null;
        }

        // This is the last gate before files change, and a false result ends the flow with no
        // outcome.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync()) return null;

        setBusy(true);
        // The reservation is activated only here, after every point where the flow can still stop
        // without changing anything.
        rollbackGuard.Activate();
        setBusyText("正在保存当前版本并恢复档案…");
        using var _ = AppNotification.BeginBusy("正在恢复档案", "请稍候，操作过程中请勿改动档案文件。");
        ImportRestoreResult result;
        try
        {
            result = await Task.Run(() => ImportBackupStore.Restore(record, recycleBin, removeLeftovers: removeLeftovers));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreOutcome(false, "恢复失败", ex.Message + "\n\n文件没有被修改；当前版本可在回收桶里找回。", InfoBarSeverity.Error);
        }
        finally
        {
            setBusy(false);
        }

        if (result.Succeeded)
        {
            var parts = new List<string>();
            if (result.Recycled > 0) parts.Add($"{result.Recycled} 份当前版本已放入回收桶");
            if (result.RestoredFiles > 0) parts.Add($"{result.RestoredFiles} 份档案恢复到导入前的内容");
            if (result.MissingBackups > 0) parts.Add($"{result.MissingBackups} 份因备份不完整未能恢复");
            var body = parts.Count == 0 ? "没有需要恢复的档案。" : string.Join("；", parts) + "。";
            return new RestoreOutcome(true, "已恢复档案", body, InfoBarSeverity.Success);
        }
        // Only the first three failures are quoted, but the count covers all of them.
        var reasons = string.Join("；", result.Failures.Take(3));
        return new RestoreOutcome(false, "档案没有完全恢复", $"{result.Failures.Count} 项操作没有完成：{reasons}。", InfoBarSeverity.Error);
    }
}
