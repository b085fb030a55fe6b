/*
 * Holds the repair actions of the project diagnosis page: undoing a recorded fix, rewriting a text
 * file from a plan, disabling Unreal plugins in the .uproject file, and changing the engine
 * association. The forward fixes share one pattern. A plan is built on the thread pool, shown in a
 * confirmation dialog, skipped if the app has started closing, applied with
 * ErrorDoctorFixService.Apply, and the result is passed to HandleTextEditApplyResultAsync. The
 * restore path differs: it takes a per-project lock, checks the project is not open, sets IsFixing
 * for its duration, then refreshes LastFixes and re-runs the diagnosis.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BraroLio.App.Services;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using INavigationAware = Wpf.Ui.Abstractions.Controls.INavigationAware;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>ViewModel for the "项目诊断 / 错误医生" page.</summary>
public sealed partial class ProjectDiagnosisViewModel : ObservableObject, INavigationAware
{
    #region === 模板/方案/回滚/插件 动作方法 ===

    /// <summary>把“最近修复”里的一条记录还原到修复前的状态，然后重新核对工程与日志。</summary>
    [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
    private async Task RestoreFixAsync(LastDiagnosisFixViewModel? row)
    {
        if (row == null) return;
        var project = Project;
        // Project is read once into a local, so every later step works on the same project even if
        // the property changes during the awaits.
        if (project == null || IsFixing) return;

        // The lock is keyed by the record's project path, and `using` holds it through the
        // re-diagnosis. If another fix holds it, TryHoldAsync shows a notice and this returns.
        using var fixLock = await ProjectWorkReservation.TryHoldAsync(row.Record.ProjectPath, null);
        if (fixLock == null) return;

        // The in-use check runs off the UI thread; any non-blank text it returns is treated as a
        // reason to stop, and it is shown as the warning body.
        string blockingReason = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project));
        if (!string.IsNullOrWhiteSpace(blockingReason))
        {
            ShowStatus(InfoBarSeverity.Warning, "先关掉编辑器", blockingReason, true);
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync(
            "还原这次修复？",
            $"会把「{row.Title}」修改或移走的文件恢复到修复前的状态。",
            primaryText: "还原");
        // ActiveWorkGuard.IsClosing is checked after each await that waits on the user, so no
        // files are touched once shutdown has begun.
        if (!confirmed || ActiveWorkGuard.IsClosing) return;

        // A null record ends the command quietly, without a status message.
        ImportBackupRecord record = await ImportRestoreFlow.ResolveLatestAsync(row.Record);
        if (record == null || ActiveWorkGuard.IsClosing) return;

        // The lock is activated only after every early return has been passed, so cancelled
        // attempts leave it unactivated.
        fixLock.Activate();
        IsFixing = true;
        // The busy notice is disposed when the method exits, whether the restore succeeded, partly
        // failed or threw.
        using var busy = AppNotification.BeginBusy("正在还原上次修复的文件…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        try
        {
            ErrorDoctorRestoreOutcome outcome = await Task.Run(() => ErrorDoctorFixService.RestoreBackup(record, _recycleBin));
            // The fix list is refreshed before the outcome is checked, so a partial restore is
            // reflected in the list too.
            RefreshLastFixes(project.Path);
            // A restore can bring back an older engine association; when one is reported, the
            // page's engine version is synced to it.
            if (!string.IsNullOrWhiteSpace(outcome.UpdatedUeAssociation))
            {
                await SyncUeVersionAsync(project, outcome.UpdatedUeAssociation);
            }

            if (outcome.RestoreResult.Succeeded)
            {
                // Once no recorded fixes remain for the project, its round store is reset.
                if (LastFixes.Count == 0)
                {
                    ErrorDoctorRoundStore.Reset(project.Path, null);
                }

                // The diagnosis is re-run on the currently selected log, with a flag that is true
                // only when that log belongs to another project.
                await RunDiagnosisAsync(
                    project,
                    SelectedCandidate?.FilePath,
                    SelectedCandidate?.Ownership == ProjectLogOwnership.OtherProject,
                    false,
                    false);
                ShowStatus(InfoBarSeverity.Success, "已还原", $"「{row.Title}」的修改已恢复原样，已为你重新核对工程与日志状态。", true);
            }
            else
            {
                // At most three failure messages are shown, joined with "；".
                ShowStatus(InfoBarSeverity.Warning, "部分文件没还原成功", string.Join("；", outcome.RestoreResult.Failures.Take(3)), true);
            }
        }
        finally
        {
            IsFixing = false;
        }
    }

    /// <summary>按给定方案改写一个文本文件：先确认，再备份并应用。</summary>
    private async Task ApplyTextEditFixAsync(GameProject project, Func<ErrorDoctorTextEditPlan> planner, string successMessage)
    {
        // The already-satisfied case is tested before CanApply, so a file that needs no change is
        // reported as informational rather than as blocked.
        ErrorDoctorTextEditPlan plan = await Task.Run(planner);
        if (plan.AlreadySatisfied)
        {
            await RefreshResolutionStatesAsync(project);
            ReportActionFeedback(InfoBarSeverity.Informational, "不用再改了", plan.AlreadySatisfiedReason ?? plan.Summary, scrollToTop: true);
            return;
        }

        if (!plan.CanApply)
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "没法自动修改", plan.BlockedReason ?? "未满足修改条件。", scrollToTop: true);
            return;
        }

        // When the plan carries no notes of its own, a single default note about the backup is
        // shown instead.
        var fixConfirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = plan.Summary,
            CountText = "改 1 个文件",
            FilePath = plan.RelativeFilePath,
            BeforeLabel = plan.BeforeLabel,
            AfterLabel = plan.AfterLabel,
            Notes = plan.Notes.Count > 0 ? plan.Notes : new[] { "改之前会先备份原文件，上面“最近修复”栏可以一键还原。" },
        };

        var confirmed = await _dialogs.ConfirmAsync(
            plan.Title,
            fixConfirmation,
            primaryText: "应用修复");
        if (!confirmed || ActiveWorkGuard.IsClosing) return;

        ErrorDoctorFixApplyResult result = await Task.Run(() => ErrorDoctorFixService.Apply(project.Path, plan));
        await HandleTextEditApplyResultAsync(project, plan.Title, result, successMessage);
    }

    /// <summary>"禁用缺失的 UE 插件"：重写 .uproject 的 Plugins 数组。</summary>
    [RelayCommand]
    private async Task FixPluginAsync(GameProject project)
    {
        var logLines = CollectCurrentLogLines();
        // Log lines are gathered on the calling thread and only the planning step runs on the
        // thread pool.
        UeDisablePluginsPlan plan = await Task.Run(() => ErrorDoctorFixService.PlanUeDisablePlugins(project, logLines));
        if (!plan.CanApply)
        {
            await RefreshResolutionStatesAsync(project);
            // A project file that was found but lists no plugins counts as already done and is
            // reported as informational. A missing project file or any other block is a warning.
            var emptyPlugins = plan.ProjectFilePath != null && plan.Plugins.Count == 0;
            ReportActionFeedback(
                emptyPlugins ? InfoBarSeverity.Informational : InfoBarSeverity.Warning,
                emptyPlugins ? "缺失插件已经禁用过了" : "没法调整插件列表",
                plan.BlockedReason ?? ".uproject 里没有可禁用的插件。",
                scrollToTop: true);
            return;
        }

        // The file path shown falls back from the relative path, to the project file's name, to
        // the literal "Project.uproject".
        var confirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = "勾选要暂时禁用的插件（可随时还原）。",
            CountText = $"共 {plan.Plugins.Count} 个启用插件",
            FilePath = plan.RelativeFilePath ?? Path.GetFileName(plan.ProjectFilePath ?? "Project.uproject"),
            CheckSectionTitle = "已启用的插件列表",
            Notes = new[]
            {
                "改之前会自动备份 .uproject 文件，随时可以还原。",
                "如果场景或蓝图用到了被禁用插件的资产，打开后对应功能会失效。",
            },
        };
        foreach (var item in plan.Plugins)
        {
            // The badge prefers a log mention over a missing plugin, so a plugin that is both
            // shows "日志提到". Either condition alone turns the badge into a warning.
            confirmation.CheckItems.Add(new ErrorDoctorCheckItem
            {
                Key = item.Name,
                Title = item.Name,
                Subtitle = item.StatusText,
                Badge = item.MentionedInLog ? "日志提到" : item.IsMissing ? "未找到" : "",
                IsWarningBadge = item.MentionedInLog || item.IsMissing,
                IsChecked = item.IsSelectedByDefault,
            });
        }
        confirmation.AttachHandlers();

        var confirmed = await _dialogs.ConfirmAsync(
            "禁用缺失的 UE 插件",
            confirmation,
            primaryText: "禁用选中插件");
        if (!confirmed || ActiveWorkGuard.IsClosing) return;

        var selectedKeys = confirmation.GetSelectedCheckKeys();
        // Confirming with nothing ticked ends the command without any message.
        if (selectedKeys.Count == 0) return;

        // The edit is built on the UI thread from only the ticked plugin names, and its own
        // CanApply is checked again before writing.
        var editPlan = ErrorDoctorFixService.BuildUeDisablePluginsEdit(plan, selectedKeys);
        if (!editPlan.CanApply)
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "没法修改 .uproject", editPlan.BlockedReason ?? "修改条件不满足。", scrollToTop: true);
            return;
        }

        ErrorDoctorFixApplyResult result = await Task.Run(() => ErrorDoctorFixService.Apply(project.Path, editPlan));
        // The success text reports how many plugins were ticked, not how many the edit actually
        // changed.
        await HandleTextEditApplyResultAsync(project, "禁用缺失插件", result,
            $"已在 .uproject 里禁用 {selectedKeys.Count} 个插件，现在可以重新打开 UE 项目。");
    }

    /// <summary>把 .uproject 的引擎关联改成本机认得的版本。</summary>
    private async Task FixUeVersionAsync(GameProject? project)
    {
        if (project == null) return;

        var plan = await ResolveUeVersionMismatchPlanAsync(project);
        // A plan that cannot be applied is a success only when the association is already
        // satisfied; any other reason (no .uproject, unreadable, no Unreal installed) is a warning.
        if (!plan.CanApply)
        {
            await RefreshResolutionStatesAsync(project);
            // The result counts as satisfied only when an edit exists and reports
            // AlreadySatisfied; a null Edit falls through to the warning.
            var satisfied = plan.Edit is { AlreadySatisfied: true };
            ReportActionFeedback(
                satisfied ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                satisfied ? "引擎没有报错" : "没法修改 .uproject",
                plan.BlockedReason ?? (satisfied ? "这台电脑已经装了报错里的引擎版本。" : "修改条件不满足。"),
                scrollToTop: true);
            return;
        }

        var fixConfirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = plan.Summary,
            CountText = "改 1 个文件",
            FilePath = plan.RelativeFilePath,
            BeforeLabel = $"当前：{plan.BeforeLabel}",
            AfterLabel = $"会改成：{plan.AfterLabel}",
            Notes = new[]
            {
                "会先备份 .uproject，可用“还原最近一次修改”撤销。",
                "只换引擎关联一项，其它内容不动。",
            },
        };
        var confirmed = await _dialogs.ConfirmAsync(
            plan.Title,
            fixConfirmation,
            primaryText: "改成引擎认得的版本");
        if (!confirmed || ActiveWorkGuard.IsClosing) return;

        // The null-forgiving operator means this path expects Edit to be set whenever CanApply is
        // true.
        ErrorDoctorFixApplyResult result = await Task.Run(() => ErrorDoctorFixService.Apply(project.Path, plan.Edit!));
        // A null proposed association leaves the version part of the success message empty.
        await HandleTextEditApplyResultAsync(project, plan.Title, result,
            $"引擎关联已改成 {plan.ProposedAssociation ?? ""}。");
    }

    #endregion
}
