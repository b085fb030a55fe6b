/*
 * Runs a three-step tool wizard (pick files, adjust and preview, run and show results) and keeps
 * the step, progress, result and backup state that the bound view reads. Navigation commands move
 * CurrentStep and then call the OnEnteredStepAsync hook. The primary action on step two runs the
 * data-mutation guard, the CanStartExecutionAsync hook and the guard again, then marks the tool
 * busy and hands a cancellable token to the abstract OnExecuteAsync. Protected helpers let a
 * subclass push progress, a finished batch or a custom outcome into the bound properties. That
 * outcome also stores the backup batch for the restore command and records usage. The "select"
 * usage event is counted at most once per cycle, and ResetAllAsync starts a new cycle.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;

namespace BraroLio.App.ViewModels.Toolbox;

/// <summary>
/// 三段式工具的共用 ViewModel 基类：把「进度 / 结果 / 备份 / 忙碌态」这类
/// 各工具完全相同的部分抽出来。
/// </summary>
public abstract partial class ToolStepViewModelBase : ObservableObject
{
    /// <summary>当前一次执行的取消令牌源。</summary>
    private CancellationTokenSource? _runCts;

    /// <summary>上一次执行产生的备份批次（供「还原」按钮使用）。</summary>
    private ToolBackupBatch? _lastBackupBatch;

    /// <summary>
    /// 当前一轮内是否已经记过一次「选择文件」使用事件。
    /// 点“再来一批”或“↻ 重新开始”会重置，确保每一轮只计 1 次，但每一轮都不漏。
    /// </summary>
    private bool _selectTrackedInCycle;

    /// <summary>
    /// 使用记录的工具标识。为 null 表示不将其纳入统计。
    /// </summary>
    protected virtual string? UsageFeatureId => null;

    /// <summary>当前向导停在第几步。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep1Completed), nameof(IsStep2Completed), nameof(CanGoBack), nameof(ShowPrimaryStepAction), nameof(PrimaryStepActionText), nameof(CanExecutePrimaryStepAction))]
    private ToolWizardStep _currentStep = ToolWizardStep.SelectSource;

    /// <summary>第一步（选文件）是否已满足进入预览的条件。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToStep2), nameof(CanExecutePrimaryStepAction), nameof(ShowStep1Next))]
    private bool _canAdvanceFromStep1;

    /// <summary>第二步（调参数预览）是否已满足执行条件。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExecutePrimaryStepAction))]
    private bool _canAdvanceFromStep2 = true;

    /// <summary>是否正在执行。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoToStep1), nameof(CanGoToStep2), nameof(CanGoToStep3), nameof(CanGoBack), nameof(CanExecutePrimaryStepAction), nameof(ShowResultBody))]
    private bool _isBusy;

    /// <summary>已完成的数量。</summary>
    [ObservableProperty]
    private int _progressValue;

    /// <summary>总数量。</summary>
    [ObservableProperty]
    private int _progressTotal = 1;

    /// <summary>进度文本，如"正在处理第 1 / 50 个：IMG001.jpg"。</summary>
    [ObservableProperty]
    private string _progressText = string.Empty;

    /// <summary>底部提示文案。</summary>
    [ObservableProperty]
    private string _footerHint = "选择要处理的文件后即可预览效果。";

    /// <summary>是否已经有一次完成的执行结果。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowResultBody), nameof(CanGoToStep3))]
    private bool _hasResult;

    /// <summary>结果标题，如"全部完成，共保存 38 张"。</summary>
    [ObservableProperty]
    private string _resultHeadline = string.Empty;

    /// <summary>结果大白话摘要，如"处理前 1.1 GB → 处理后 960 MB，节省了 13%"。</summary>
    [ObservableProperty]
    private string _resultSummary = string.Empty;

    /// <summary>结果卡片种类：success / warn / error。</summary>
    [ObservableProperty]
    private string _resultKind = "success";

    /// <summary>成功数量。</summary>
    [ObservableProperty]
    private int _succeededCount;

    /// <summary>跳过数量。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSkippedItems))]
    private int _skippedCount;

    /// <summary>失败数量。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailedItems))]
    private int _failedCount;

    /// <summary>结果内逐文件明细（销毁重建）。</summary>
    public ObservableCollection<ToolResultItem> ResultItems { get; } = new();

    /// <summary>结果里的输出文件夹路径（没有输出文件就是 null）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenOutputFolder))]
    private string? _outputFolderPath;

    /// <summary>是否有可用的备份可以一键还原。</summary>
    [ObservableProperty]
    private bool _canRestoreBackup;

    /// <summary>备份提示文案（"覆盖前已备份 3 个原文件，需要时可以一键恢复。"）。</summary>
    [ObservableProperty]
    private string _backupBannerText = string.Empty;

    /// <summary>还原后的提示文案。</summary>
    [ObservableProperty]
    private string _restoreFeedbackText = string.Empty;

    /// <summary>还原后的结果提示是否要显示。</summary>
    [ObservableProperty]
    private bool _hasRestoreFeedback;

    /// <summary>对话框服务（继承得到）。</summary>
    protected IDialogService Dialogs { get; }

    /// <summary>构造函数。</summary>
    protected ToolStepViewModelBase(IDialogService dialogs)
    {
        // The dialog service is used for opening the output folder, the restore confirmation and
        // the overwrite backup-space prompts.
        Dialogs = dialogs;
    }

    /// <summary>第一步标题，如"选图片"。</summary>
    public virtual string Step1Title => "选文件";

    /// <summary>第一步副标题，如"添加或拖入要处理的文件"。</summary>
    public virtual string Step1Subtitle => "添加或拖入要处理的文件";

    /// <summary>第二步标题。</summary>
    public virtual string Step2Title => "调参数与预览";

    /// <summary>第二步副标题。</summary>
    public virtual string Step2Subtitle => "确认效果与输出方式";

    /// <summary>第三步标题。</summary>
    public virtual string Step3Title => "保存与结果";

    /// <summary>第三步副标题。</summary>
    public virtual string Step3Subtitle => "执行并查看结果";

    /// <summary>第一步主操作按钮文案。</summary>
    public virtual string Step1NextButtonText => "下一步：调参数与预览";

    /// <summary>第二步主操作按钮文案。</summary>
    public virtual string Step2ExecuteButtonText => "开始保存";

    /// <summary>第三步再来一批按钮文案。</summary>
    public virtual string ResetButtonText => "再来一批";

    /// <summary>是否有跳过项（控制摘要行里「跳过」那一段）。</summary>
    public bool HasSkippedItems => SkippedCount > 0;

    /// <summary>是否有失败项（控制摘要行里「失败」那一段）。</summary>
    public bool HasFailedItems => FailedCount > 0;

    /// <summary>是否处于第一步。</summary>
    public bool IsStep1 => CurrentStep == ToolWizardStep.SelectSource;

    /// <summary>是否处于第二步。</summary>
    public bool IsStep2 => CurrentStep == ToolWizardStep.ConfigureAndPreview;

    /// <summary>是否处于第三步。</summary>
    public bool IsStep3 => CurrentStep == ToolWizardStep.SaveAndResult;

    /// <summary>第一步是否已完成，可以显示绿色勾。</summary>
    public bool IsStep1Completed => CurrentStep > ToolWizardStep.SelectSource;

    /// <summary>第二步是否已完成，可以显示绿色勾。</summary>
    public bool IsStep2Completed => CurrentStep > ToolWizardStep.ConfigureAndPreview && HasResult;

    /// <summary>步骤条可切到第一步。</summary>
    public bool CanGoToStep1 => !IsBusy;

    /// <summary>步骤条可切到第二步。</summary>
    public bool CanGoToStep2 => !IsBusy && CanAdvanceFromStep1;

    /// <summary>步骤条可切到第三步。</summary>
    public bool CanGoToStep3 => !IsBusy && HasResult;

    /// <summary>是否可以返回上一页。</summary>
    public bool CanGoBack => !IsBusy && CurrentStep != ToolWizardStep.SelectSource;

    /// <summary>底部是否显示“下一步”按钮。</summary>
    public bool ShowStep1Next => IsStep1 && CanAdvanceFromStep1;

    /// <summary>底部是否显示左侧主操作区。</summary>
    public bool ShowPrimaryStepAction => IsStep1 || IsStep2;

    /// <summary>右侧是否显示完成详情。</summary>
    public bool ShowResultBody => !IsBusy && HasResult;

    /// <summary>结果里是否有实际生成的输出文件夹。</summary>
    public bool CanOpenOutputFolder => !string.IsNullOrWhiteSpace(OutputFolderPath) && Directory.Exists(OutputFolderPath);

    /// <summary>左侧面板当前主操作按钮文案。</summary>
    public string PrimaryStepActionText => IsStep1 ? Step1NextButtonText : Step2ExecuteButtonText;

    /// <summary>左侧面板当前主操作是否可用。</summary>
    public bool CanExecutePrimaryStepAction => !IsBusy && ((IsStep1 && CanAdvanceFromStep1) || (IsStep2 && CanAdvanceFromStep2));

    /// <summary>保存本次备份批次并刷新备份提示文案。</summary>
    protected void SetBackupBatch(ToolBackupBatch? batch)
    {
        // Keeping the batch in a field lets RestoreLastBackupAsync use it later, long after the
        // run that produced it.
        _lastBackupBatch = batch;
        // Any old restore message is cleared on every call, so a new run or a reset never shows
        // feedback from an earlier restore.
        HasRestoreFeedback = false;
        RestoreFeedbackText = string.Empty;
        // A batch with no entries counts the same as null: there is nothing to restore, so the
        // button and the banner are both hidden.
        if (batch is null || batch.Entries.Count == 0)
        {
            CanRestoreBackup = false;
            BackupBannerText = string.Empty;
            return;
        }

        CanRestoreBackup = true;
        BackupBannerText = $"覆盖前已备份 {batch.Entries.Count} 个原文件，需要时可以一键恢复。";
    }

    /// <summary>刷新进度条文字。</summary>
    protected void ReportProgress(int completed, int total, string? currentItem)
    {
        // The total is raised to at least 1, so the bar never gets a zero maximum. For example,
        // ReportProgress(0, 0, null) gives 0/1 and the text "正在处理（0/1）".
        ProgressTotal = Math.Max(1, total);
        // Completed is clamped after the total is fixed. For example, (7, 5, "a.jpg") shows 5/5
        // rather than 7/5, and a negative count shows 0.
        ProgressValue = Math.Clamp(completed, 0, ProgressTotal);
        ProgressText = string.IsNullOrWhiteSpace(currentItem)
            ? $"正在处理（{ProgressValue}/{ProgressTotal}）"
            : $"正在处理第 {ProgressValue}/{ProgressTotal} 个：{currentItem}";
    }

    /// <summary>把批处理结果应用到界面（逐文件明细 + 自动摘要）。</summary>
    protected void ApplyBatchResult(ImageBatchResult batchResult, string? outputFolder, string? customSummary = null)
    {
        // The list is sized up front because exactly one row is built for each batch item.
        var rows = new List<ToolResultItem>(batchResult.Items.Count);
        foreach (var item in batchResult.Items)
        {
            var fileName = Path.GetFileName(item.SourcePath);
            // A succeeded item with known input size shows "in → out". Any other item shows only
            // its input size, or nothing when the input size is 0 or less.
            var sizeDelta = item.Status == BatchItemStatus.Succeeded && item.InputBytes > 0
                ? $"{ByteSize.Format(item.InputBytes)} → {ByteSize.Format(item.OutputBytes)}"
                : item.InputBytes > 0 ? ByteSize.Format(item.InputBytes) : null;
            // On success the text is the output path, and the fallback text is used only when no
            // path is set. A skipped or failed item shows its own message when it has one.
            var resultText = item.Status switch
            {
                BatchItemStatus.Succeeded => item.OutputPath ?? "已保存",
                BatchItemStatus.Skipped => item.Message ?? "已跳过",
                _ => item.Message ?? "处理失败",
            };
            rows.Add(new ToolResultItem(fileName, resultText, item.Status, sizeDelta, item.OutputPath));
        }

        // The headline is always generated automatically here. The summary falls back to the
        // byte-based default only when something was saved and the run was not cancelled.
        ApplyResult(rows, batchResult.SucceededCount, batchResult.SkippedCount, batchResult.FailedCount,
            batchResult.WasCancelled, batchResult.BackupBatch, outputFolder, customHeadline: null,
            customSummary: customSummary ?? (batchResult.WasCancelled || batchResult.SucceededCount == 0 ? null : BuildDefaultSummary(batchResult)));
    }

    /// <summary>把自定义结果直接应用到界面。</summary>
    protected void ApplyCustomResult(IEnumerable<ToolResultItem> items, int succeeded, int skipped, int failed,
        bool cancelled, ToolBackupBatch? backupBatch, string? outputFolder, string? statusTitle = null, string? statusMessage = null)
    {
        ApplyResult(items, succeeded, skipped, failed, cancelled, backupBatch, outputFolder, statusTitle, statusMessage);
    }

    /// <summary>内部通用结果应用入口。</summary>
    private void ApplyResult(IEnumerable<ToolResultItem> items, int succeededCount, int skippedCount, int failedCount,
        bool wasCancelled, ToolBackupBatch? backupBatch, string? outputFolder, string? customHeadline, string? customSummary)
    {
        // The same collection instance is cleared and refilled rather than replaced, since the
        // property is get-only and the view stays bound to this instance.
        ResultItems.Clear();
        foreach (var item in items)
        {
            ResultItems.Add(item);
        }

        SucceededCount = succeededCount;
        SkippedCount = skippedCount;
        FailedCount = failedCount;
        OutputFolderPath = outputFolder;
        // Going through SetBackupBatch also resets the restore feedback and the banner to match
        // this run's backup.
        SetBackupBatch(backupBatch);

        // 自动生成标题与大白话摘要
        if (wasCancelled)
        {
            // A cancelled run is "warn" if anything was saved before stopping and "error"
            // otherwise. Custom headline and summary texts still override the defaults.
            ResultKind = SucceededCount > 0 ? "warn" : "error";
            ResultHeadline = customHeadline ?? "已停止处理";
            ResultSummary = customSummary ?? (SucceededCount > 0
                ? $"停止前已保存 {SucceededCount} 个文件，其余未处理。"
                : "处理已停止，未修改文件。");
        }
        else if (FailedCount == 0 && SkippedCount == 0 && SucceededCount > 0)
        {
            // Success needs at least one saved file and no skips or failures. For example, 3
            // succeeded with 0 skipped and 0 failed gives "全部完成，共保存 3 个文件".
            ResultKind = "success";
            ResultHeadline = customHeadline ?? $"全部完成，共保存 {SucceededCount} 个文件";
            ResultSummary = customSummary ?? "所有文件已保存完成。";
        }
        else if (SucceededCount > 0)
        {
            // This branch is a partial success. For example, 3 succeeded and 1 skipped gives the
            // summary "成功 3 个，跳过 1 个。", and the failure part is left out because the count is 0.
            ResultKind = "warn";
            ResultHeadline = customHeadline ?? $"已完成，成功 {SucceededCount} 个";
            ResultSummary = customSummary ?? (
                $"成功 {SucceededCount} 个"
                + (SkippedCount > 0 ? $"，跳过 {SkippedCount} 个" : string.Empty)
                + (FailedCount > 0 ? $"，失败 {FailedCount} 个" : string.Empty)
                + "。");
        }
        else
        {
            // Nothing succeeded. The headline tells "all failed" apart from an empty run: 0
            // succeeded, 0 skipped and 0 failed gives "没有需要处理的文件".
            ResultKind = "error";
            ResultHeadline = customHeadline ?? (FailedCount > 0 ? "没有文件处理成功" : "没有需要处理的文件");
            ResultSummary = customSummary ?? "请查看下方明细原因，调整参数或文件后再试。";
        }

        // HasResult is set only after every text is in place, so the result body and the
        // step-three shortcut turn on with the finished content.
        HasResult = true;

        // 记使用统计：每完成一轮记一次（含部分成功/取消）。
        if (!string.IsNullOrWhiteSpace(UsageFeatureId))
        {
            // The usage outcome is decided by cancellation first and then by the success count. A
            // partial success with failures still counts as "ok".
            var resultKind = wasCancelled
                ? "cancel"
                : (SucceededCount > 0 ? "ok" : "fail");
            // When the app returns no tracker, the null-conditional call skips tracking and lets
            // the result be shown anyway.
            App.TryGetUsageTracker()?.TrackRun(UsageFeatureId, resultKind);
        }
    }

    /// <summary>基于批量大小给出默认的大白话摘要。</summary>
    private static string BuildDefaultSummary(ImageBatchResult result)
    {
        // A byte total of zero or less falls back to the plain "all saved" line instead of a size
        // comparison.
        if (result.TotalInputBytes <= 0 || result.TotalOutputBytes <= 0)
        {
            return "所有文件已保存完成。";
        }

        // For example, 100 MB in and 80 MB out gives a 20 MB saving. If the output is the same
        // size or larger, delta is 0 or less and the line below leaves out the saving part.
        var delta = result.TotalInputBytes - result.TotalOutputBytes;
        if (delta > 0)
        {
            return $"处理前 {ByteSize.Format(result.TotalInputBytes)} → 处理后 {ByteSize.Format(result.TotalOutputBytes)}，节省了 {ByteSize.Format(delta)}。";
        }
        return $"处理前 {ByteSize.Format(result.TotalInputBytes)} → 处理后 {ByteSize.Format(result.TotalOutputBytes)}。";
    }

    /// <summary>切换到指定步骤。</summary>
    [RelayCommand]
    public async Task GoToStepAsync(ToolWizardStep step)
    {
        // Clicking the current step is a no-op, so OnEnteredStepAsync never runs twice for the
        // same step.
        if (IsBusy || step == CurrentStep)
        {
            return;
        }

        // These checks repeat CanGoToStep2 and CanGoToStep3, so the command refuses a jump even if
        // it is invoked while the step bar should be disabled.
        if (step == ToolWizardStep.ConfigureAndPreview && !CanAdvanceFromStep1)
        {
            return;
        }

        if (step == ToolWizardStep.SaveAndResult && !HasResult)
        {
            return;
        }

        // The previous step is captured before the change because select tracking counts only a
        // move from step one into step two.
        var oldStep = CurrentStep;
        CurrentStep = step;

        // 「选择文件」进入第二步时记一次：从第一步到达第二步的瞬间，
        // 早于任何执行，因此即便没有真正保存也能记上（关键：否则"选了没出活"会漏记）。
        if (step == ToolWizardStep.ConfigureAndPreview
            && oldStep == ToolWizardStep.SelectSource
            && !_selectTrackedInCycle)
        {
            // The flag is set even when the tool has no usage id, so the "once per cycle" rule
            // still holds.
            _selectTrackedInCycle = true;
            if (!string.IsNullOrWhiteSpace(UsageFeatureId))
            {
                App.TryGetUsageTracker()?.TrackSelect(UsageFeatureId);
            }
        }

        // The hook runs after CurrentStep is updated, so an override already sees the new step.
        await OnEnteredStepAsync(step);
    }

    /// <summary>返回上一步。</summary>
    [RelayCommand]
    public async Task GoBackAsync()
    {
        if (!CanGoBack)
        {
            return;
        }

        // Going back always moves exactly one step. Step one is never a source here because
        // CanGoBack excludes it.
        var target = CurrentStep == ToolWizardStep.SaveAndResult
            ? ToolWizardStep.ConfigureAndPreview
            : ToolWizardStep.SelectSource;
        CurrentStep = target;
        await OnEnteredStepAsync(target);
    }

    /// <summary>由各工具在进入某一步时做额外动作（例如第二、三步加载预览）。</summary>
    protected virtual Task OnEnteredStepAsync(ToolWizardStep step)
    {
        return Task.CompletedTask;
    }

    /// <summary>执行按钮或主操作入口。</summary>
    [RelayCommand]
    public async Task ExecutePrimaryStepActionAsync()
    {
        if (!CanExecutePrimaryStepAction)
        {
            return;
        }

        if (CurrentStep == ToolWizardStep.SelectSource)
        {
            // This path sets the step directly instead of calling GoToStepAsync, so it has to
            // repeat that method's select-tracking logic itself.
            CurrentStep = ToolWizardStep.ConfigureAndPreview;
            // 与 GoToStepAsync 一致：选完文件确认进入第二步，记一次（不漏计的关键：本路径不经 GoToStepAsync）
            if (!_selectTrackedInCycle)
            {
                _selectTrackedInCycle = true;
                if (!string.IsNullOrWhiteSpace(UsageFeatureId))
                {
                    App.TryGetUsageTracker()?.TrackSelect(UsageFeatureId);
                }
            }
            // Returning here matters: without it the step-two branch below would also match and
            // start a run straight away.
            await OnEnteredStepAsync(ToolWizardStep.ConfigureAndPreview);
            return;
        }

        if (CurrentStep == ToolWizardStep.ConfigureAndPreview)
        {
            // On step three the primary action does nothing; CanExecutePrimaryStepAction is
            // already false there.
            await ExecuteAsync();
        }
    }

    /// <summary>停止当前执行。</summary>
    [RelayCommand]
    public void StopExecution()
    {
        // This does nothing when no run has set the token source.
        _runCts?.Cancel();
    }

    /// <summary>打开结果里的输出文件夹。</summary>
    [RelayCommand]
    public void OpenOutputFolder()
    {
        // Only a blank path is checked here. The Directory.Exists check lives in
        // CanOpenOutputFolder, which the view can bind to.
        if (!string.IsNullOrWhiteSpace(OutputFolderPath))
        {
            Dialogs.OpenFolder(OutputFolderPath);
        }
    }

    /// <summary>一键恢复覆盖前留下的备份。</summary>
    [RelayCommand]
    public async Task RestoreLastBackupAsync()
    {
        if (IsBusy || _lastBackupBatch is null)
        {
            return;
        }

        // The batch is copied to a local, so the restore and its messages keep using the same
        // batch even if the field is replaced while dialogs are open.
        var batch = _lastBackupBatch;
        // The lease on the original paths is taken before the confirm dialog and held until the
        // method ends. A null lease means the paths are held by other work (the reservation has
        // already told the user), and the restore does nothing.
        using var pathLease = await ProjectWorkReservation.TryHoldAsync(batch.Entries.Select(entry => entry.OriginalPath), null);
        if (pathLease is null)
        {
            return;
        }

        // Cancelling this dialog returns with the lease still held until the using scope disposes
        // it, and no files are touched.
        var confirm = await Dialogs.ConfirmAsync(
            title: "还原原文件",
            message: $"要把上次覆盖的 {batch.Entries.Count} 个文件恢复到修改前的样子吗？",
            primaryText: "确认还原",
            closeText: "取消");
        if (!confirm)
        {
            return;
        }

        // The mutation guard runs after the confirmation, so it judges the app state at the moment
        // the restore would actually start.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        // The lease is activated only after the user has confirmed and the guard has passed.
        pathLease.Activate();
        // IsBusy turns off navigation and the primary action for the whole restore, and repeat
        // restores stop at the IsBusy check above.
        IsBusy = true;
        ToolRestoreResult result;
        try
        {
            // The file restore runs on a worker thread through Task.Run; only the result comes
            // back to update the view.
            result = await Task.Run(() => ToolBackupService.RestoreBatch(batch, true));
        }
        finally
        {
            // Because IsBusy is reset in finally, the wizard is usable again even if the restore
            // throws; the exception still propagates from the command.
            IsBusy = false;
        }

        // The batch is dropped only on a full restore, so it cannot be applied twice. If any entry
        // fails, the batch and the button stay for another attempt.
        if (result.FailedCount == 0)
        {
            CanRestoreBackup = false;
            _lastBackupBatch = null;
            HasRestoreFeedback = true;
            RestoreFeedbackText = $"已还原 {result.RestoredCount} 个原文件。";
        }
        else
        {
            HasRestoreFeedback = true;
            // At most two error messages are joined with "；" to keep the feedback line short.
            RestoreFeedbackText = $"还原了 {result.RestoredCount} 个，另有 {result.FailedCount} 个未能恢复：{string.Join("；", result.Errors.Take(2))}";
        }
    }

    /// <summary>执行前的额外检查钩子。</summary>
    protected virtual Task<bool> CanStartExecutionAsync()
    {
        // By default there is no extra check and the run is always allowed.
        return Task.FromResult(true);
    }

    /// <summary>执行（主体由子类在 OnExecuteAsync 实现）。</summary>
    private async Task ExecuteAsync()
    {
        // The guard runs before and after the hook. The hook is awaited and can take any time, and
        // the second check covers whatever changed during it.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        if (!await CanStartExecutionAsync())
        {
            return;
        }

        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        // The token source lives only for this run and is disposed when the method exits.
        using var cts = new CancellationTokenSource();
        // Storing the source in the field is how StopExecution reaches it.
        _runCts = cts;
        var ct = cts.Token;

        // Clearing HasResult hides the previous result body and disables the step-three jump until
        // this run publishes a new result.
        HasResult = false;
        ProgressValue = 0;
        ProgressTotal = 1;
        ProgressText = "准备开始…";
        // IsBusy is set before switching to step three, so the view arrives there already in its
        // progress state.
        IsBusy = true;

        // 同时切到第三步，等结果回来再更新文案
        CurrentStep = ToolWizardStep.SaveAndResult;

        // Exceptions from OnExecuteAsync are not caught here. Only the busy flag is restored in
        // finally.
        try { await OnExecuteAsync(ct); }
        finally
        {
            // The busy flag is cleared only if _runCts still points to this run's source, so one
            // run finishing cannot end the busy state owned by a newer run.
            if (ReferenceEquals(_runCts, cts))
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>执行主体，由子类实现。</summary>
    protected abstract Task OnExecuteAsync(CancellationToken ct);

    /// <summary>
    /// 覆盖原文件前的磁盘空间守卫。
    /// 空间吃紧直接拦截、空间够但将新增较大备份时低干扰提示。
    /// 返回 false 表示用户选择返回调整，调用方应中止本次执行。
    /// </summary>
    protected async Task<bool> ConfirmOverwriteBackupSpaceAsync(IReadOnlyList<string> filesToOverwrite, string fileNoun = "原图")
    {
        // An empty list needs no backup, so it passes without a space check or a dialog.
        if (filesToOverwrite.Count == 0)
        {
            return true;
        }

        // The assessment gives a flag for enough space, the required and (possibly unknown)
        // available bytes, and a drive label for the message.
        var assessment = ToolBackupService.CheckSpace(filesToOverwrite);
        if (!assessment.hasEnoughSpace)
        {
            // When the free space cannot be determined, the text "未知" is shown instead of a
            // number.
            var available = assessment.availableBytes is long avail ? ByteSize.Format(avail) : "未知";
            return await Dialogs.ConfirmAsync(
                title: "备份空间可能不够",
                message: $"覆盖 {filesToOverwrite.Count} 个{fileNoun}前，需要先备份 {ByteSize.Format(assessment.requiredBytes)} 到 {assessment.driveLabel}（当前可用 {available}）。\n\n建议改用“另存为新文件”，或清理空间后再继续。",
                primaryText: "仍然继续",
                closeText: "返回调整");
        }

        // 低干扰告知：够但要备份较多（≥1GB）时提示一次，避免事后随机磁盘空间不足
        if (assessment.requiredBytes >= 1024L * 1024 * 1024)
        {
            // This is for enough space but a large backup of 1 GiB (1,073,741,824 bytes) or more.
            // Declining returns false, just as it does in the low-space case.
            return await Dialogs.ConfirmAsync(
                title: "备份文件较大",
                message: $"覆盖 {filesToOverwrite.Count} 个{fileNoun}前，将先在软件备份目录保存 {ByteSize.Format(assessment.requiredBytes)} 备份。\n\n处理完成后可在结果页一键还原，也可随时在设置中清理备份。",
                primaryText: "备份并开始",
                closeText: "返回调整");
        }

        // Enough space and a backup under 1 GiB proceeds with no prompt.
        return true;
    }

    /// <summary>重置回初始状态。</summary>
    [RelayCommand]
    public async Task ResetAllAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // HasResult is cleared first, so the result body and the step-three shortcut turn off
        // before the rest of the state is cleared.
        HasResult = false;
        // Resetting this flag starts a new cycle, so the next move into step two records the
        // select event again.
        _selectTrackedInCycle = false;
        ResultItems.Clear();
        OutputFolderPath = null;
        // Passing null hides the restore button and banner and forgets the last batch, so a reset
        // gives up the chance to restore that run's backup.
        SetBackupBatch(null);
        // The subclass clears its own state before the step changes, so OnEnteredStepAsync for
        // step one sees a cleared tool.
        await OnResetAsync();
        CurrentStep = ToolWizardStep.SelectSource;
        await OnEnteredStepAsync(ToolWizardStep.SelectSource);
    }

    /// <summary>由各工具自己重置额外状态。</summary>
    protected virtual Task OnResetAsync()
    {
        // By default there is no extra state to clear.
        return Task.CompletedTask;
    }
}
