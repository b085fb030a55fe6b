/*
 * Command handlers for the project diagnosis page. They reset the diagnosis round counter, start
 * log analysis, reveal and copy paths, open the project, navigate to other tools and run one-click
 * fixes. A fix goes from RunMatchActionAsync either to another page, prepared with the project id,
 * or into ExecuteFixActionAsync. That method holds a per-project work reservation, repeats its
 * safety checks, sets IsFixing and dispatches by action key to a plan/confirm/apply helper. Each
 * helper plans on a background thread, asks for confirmation, applies, then refreshes the backup
 * list, the round record and the resolution states. ReportActionFeedback reports the outcome both
 * in the status bar and on the match item stored in _activeMatchItem. IsScanning and IsFixing are
 * the shared flags that gate the CanExecute checks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ProjectDiagnosisViewModel : ObservableObject, Wpf.Ui.Abstractions.Controls.INavigationAware
{
    [RelayCommand]
    private void ResetRounds()
    {
        var project = Project;
        if (project is null)
        {
            return;
        }

        // The stored count is cleared first, so the re-evaluation that follows starts from the
        // reset state rather than adding to the old rounds.
        ErrorDoctorRoundStore.Reset(project.Path, null);
        // With a cached report, the round is recomputed from it; with none, the round state is
        // reloaded from the session for this path.
        var report = _lastReport;
        if (report is not null)
        {
            var evaluation = ErrorDoctorRoundStore.EvaluateReport(project.Path, report, false, null);
            ApplyRoundEvaluation(evaluation, null);
        }
        else
        {
            RefreshRoundFromSession(project.Path);
        }

        // The status text tells the user that only the round counter was reset.
        ShowStatus(InfoBarSeverity.Informational, "已重置排查进度", "排查计数已回到第 1 次，之前的还原备份不受影响。", false);
    }

    private bool CanRescan()
    {
        // True only when no scan is in progress and a project is loaded.
        return !IsScanning && Project is not null;
    }

    [RelayCommand(CanExecute = nameof(CanPickLogFile))]
    private async Task PickLogFileAsync()
    {
        var project = Project;
        if (project is null)
        {
            return;
        }

        // Only the first returned path is used below, and an empty result (the dialog was
        // cancelled) ends the command without touching the current report.
        var files = _dialogs.PickFiles("选择要诊断的引擎日志文件", "日志文件 (*.log;*.txt)|*.log;*.txt|所有文件 (*.*)|*.*", false);
        if (files.Count == 0)
        {
            return;
        }

        await RunDiagnosisAsync(project, files[0], true, false, false);
    }

    private bool CanPickLogFile()
    {
        return !IsScanning && Project is not null;
    }

    [RelayCommand(CanExecute = nameof(CanForceAnalyzeOtherProject))]
    private async Task ForceAnalyzeOtherProjectAsync()
    {
        var project = Project;
        if (project is null)
        {
            return;
        }

        // SelectedCandidate may be null when no log candidate is selected, in which case
        // RunDiagnosisAsync receives a null path.
        await RunDiagnosisAsync(project, SelectedCandidate?.FilePath, true, false, false);
    }

    private bool CanForceAnalyzeOtherProject()
    {
        return !IsScanning && Project is not null;
    }

    [RelayCommand(CanExecute = nameof(CanRevealActiveLog))]
    private void RevealActiveLog()
    {
        var candidate = SelectedCandidate;
        if (candidate is null)
        {
            return;
        }

        var path = candidate.FilePath;
        // Reveal reports failure with false, which is turned into a warning that shows the path it
        // looked for.
        if (!_dialogs.Reveal(path))
        {
            ShowStatus(InfoBarSeverity.Warning, "没找到这个日志文件", "原位置不存在：" + path, false);
        }
    }

    private bool CanRevealActiveLog()
    {
        // Enabled only while there is an active log, so the candidate check above normally passes.
        return HasActiveLog;
    }

    [RelayCommand]
    private async Task OpenProjectAsync()
    {
        var project = Project;
        if (project is null)
        {
            return;
        }

        // Old status and any previous open problem are cleared before launching, so a stale error
        // is not shown next to the new result.
        CloseStatus();
        OpenProblem = null;
        IsOpeningProject = true;
        try
        {
            // IsOpeningProject stays true for the whole await and is reset in finally, even if the
            // launch throws.
            var outcome = await ImportFollowUp.OpenProjectAsync(_launcher, project, "打开后如果再次遇到报错，回到这里点「重新检查日志」就能看最新日志。");
            var problem = outcome.Problem;
            // A reported problem is stored and raised as a notification, and the normal status
            // message is skipped.
            if (problem is not null)
            {
                OpenProblem = problem;
                AppNotification.ShowProblem(problem);
                return;
            }

            ShowStatus(outcome.Severity, outcome.Title, outcome.Message, false);
        }
        finally
        {
            IsOpeningProject = false;
        }
    }

    [RelayCommand]
    private void BackToProjects()
    {
        _navigation.Navigate(typeof(ProjectsPage));
    }

    [RelayCommand]
    private void GoToErrorDoctor()
    {
        // When the page was reached from the error doctor, it goes straight back without changing
        // that page's search; otherwise OpenInErrorDoctor resets the search first.
        if (FromErrorDoctor)
        {
            _navigation.Navigate(typeof(ErrorDoctorPage));
            return;
        }

        OpenInErrorDoctor();
    }

    [RelayCommand]
    private void OpenInErrorDoctor()
    {
        var engine = Project?.Engine;
        // The search opens with empty text and is filtered by the project's engine, which is null
        // when no project is loaded.
        _services.GetRequiredService<ErrorDoctorViewModel>().OpenSearch("", engine);
        _navigation.Navigate(typeof(ErrorDoctorPage));
    }

    [RelayCommand]
    private void CopySteps(DiagnosisMatchItem item)
    {
        if (item is null)
        {
            return;
        }

        // The text has a header with engine, category, title and id, then the cause, a heading,
        // and one numbered line per step; a match with two steps gives five lines.
        var lines = new List<string>
        {
            $"[{item.EngineLabel} · {item.Category}] {item.Title}（{item.Id}）",
            "原因：" + item.Cause,
            "怎么解决：",
        };
        foreach (var step in item.Steps)
        {
            lines.Add($"{step.Number}. {step.Text}");
        }

        if (_dialogs.CopyText(string.Join(Environment.NewLine, lines)))
        {
            ShowStatus(InfoBarSeverity.Success, "已复制处理步骤", "已把「" + item.Title + "」的排查步骤放到剪贴板。", false);
            return;
        }

        // A false result from CopyText is reported as the clipboard being held by another program.
        ShowStatus(InfoBarSeverity.Warning, "没有复制成功", "剪贴板暂时被其他程序占用，请稍后再试。", false);
    }

    private bool CanRunFixOrRestore()
    {
        // Fix and restore commands are disabled while a fix or a scan is running, so two writes to
        // the project cannot overlap.
        return !IsFixing && !IsScanning;
    }

    [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
    private async Task RunMatchActionAsync(DiagnosisMatchItem item)
    {
        if (item is null)
        {
            return;
        }

        var project = Project;
        // Items without an action key do nothing.
        if (project is null || string.IsNullOrWhiteSpace(item.ActionKey))
        {
            return;
        }

        // The first five keys open a dedicated tool page prepared with this project's id; any
        // other key is run here as an in-place fix.
        switch (item.ActionKey)
        {
            case "unity.fixPinkMaterials":
                _materialRepair.Prepare(project.Id);
                _navigation.NavigateWithHierarchy(typeof(MaterialRepairPage));
                break;
            case "unity.switchPipeline":
                _pipelineSwitch.Prepare(project.Id);
                _navigation.NavigateWithHierarchy(typeof(PipelineSwitchPage));
                break;
            case "import.check":
                _importCheck.Prepare(null, null, project.Id);
                _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
                break;
            case "tool.cacheCleanup":
                _cleanup.Prepare([project.Id]);
                _navigation.NavigateWithHierarchy(typeof(CacheCleanupPage));
                break;
            case "tool.normalFlip":
                _navigation.NavigateWithHierarchy(typeof(NormalFlipPage));
                break;
            default:
                // Old inline feedback on the item is cleared before the fix, so only the new
                // outcome is shown on it.
                item.InlineFeedbackText = "";
                await ExecuteFixActionAsync(project, item.ActionKey, item.ActionParam, item);
                break;
        }
    }

    private async Task ExecuteFixActionAsync(GameProject project, string actionKey, string actionParam, DiagnosisMatchItem? sourceItem = null)
    {
        // Re-entry guard: a second fix started while one is running returns at once.
        if (IsFixing)
        {
            return;
        }

        // A null reservation means the project is already held for other work, and the fix is
        // dropped without a message; the using releases the hold when the method exits.
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path, null);
        if (projectWrite is null)
        {
            return;
        }

        // Feedback calls without an explicit target go to this item until the finally block clears
        // it.
        _activeMatchItem = sourceItem;
        try
        {
            // The data-mutation guard runs again after the awaited in-use check, because the app
            // state can change while that background check runs.
            if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
            {
                return;
            }

            if (!Directory.Exists(project.Path))
            {
                ReportActionFeedback(InfoBarSeverity.Warning, "项目文件夹不存在", "找不到这个项目的磁盘目录，请回到“我的项目”重新定位。", true, null);
                return;
            }

            var inUse = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project, null));
            if (!string.IsNullOrWhiteSpace(inUse))
            {
                ReportActionFeedback(InfoBarSeverity.Warning, "先关掉编辑器", inUse, true, null);
                return;
            }

            if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
            {
                return;
            }

            // The reservation is activated only after every check has passed, just before any
            // write begins.
            projectWrite.Activate();
            IsFixing = true;
            // The busy notice is disposed when the switch returns, so every branch clears it
            // before the finally block resets IsFixing.
            using (AppNotification.BeginBusy("正在备份并应用修复…", "请稍候，处理完成前请不要进行其他操作或关闭软件。"))
            {
                switch (actionKey)
                {
                    case "unity.setActiveInputHandling.both":
                        await ApplyTextEditFixAsync(project, () => ErrorDoctorFixService.PlanSetActiveInputBoth(project), "已开启新旧输入兼容，重新打开 Unity 即可生效。");
                        return;
                    case "unity.addMissingPackage":
                    {
                        // A blank parameter falls back to the input system package.
                        var pkg = string.IsNullOrWhiteSpace(actionParam) ? "com.unity.inputsystem" : actionParam;
                        await ApplyTextEditFixAsync(project, () => ErrorDoctorFixService.PlanAddMissingPackage(project, pkg), "已将 " + pkg + " 加入项目依赖，下次打开 Unity 会自动安装。");
                        return;
                    }
                    case "unity.movePackageScriptsOut":
                        await RunMoveScriptsFixAsync(project);
                        return;
                    case "unity.deleteLibrary":
                        await RunDeleteCacheFolderFixAsync(project, UnityCacheFixTarget.Library);
                        return;
                    case "unity.deletePackageCache":
                        await RunDeleteCacheFolderFixAsync(project, UnityCacheFixTarget.PackageCache);
                        return;
                    case "ue.setEngineAssociation":
                        await ApplyUeEngineAssociationEdit(project);
                        return;
                    case "ue.disableMissingPlugin":
                        await FixPluginAsync(project);
                        return;
                    default:
                        // Keys not listed here are reported as having no one-click fix, with the
                        // feedback placed on the source item.
                        ReportActionFeedback(InfoBarSeverity.Informational, "该项暂不支持一键修复", "请按上面列出的排查步骤手动处理。", true, null);
                        return;
                }
            }
        }
        finally
        {
            _activeMatchItem = null;
            IsFixing = false;
        }
    }

    private async Task RunMoveScriptsFixAsync(GameProject project)
    {
        // Script paths taken from the last report are the hints the planner uses to pick which
        // scripts to move.
        var logPaths = CollectExtractedScriptPaths();
        var plan = await Task.Run(() => ErrorDoctorFixService.PlanMoveBrokenScriptsOut(project, logPaths, null, default));
        if (!plan.CanApply)
        {
            // Resolution states are refreshed even when nothing can be moved, before the
            // informational message is shown.
            await RefreshResolutionStatesAsync(project);
            ReportActionFeedback(InfoBarSeverity.Informational, "没找到需要移出的报错脚本", plan.BlockedReason ?? "未发现明确报错或缺失管线的素材脚本。", true, null);
            return;
        }

        var confirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = "勾选要移到回收站的报错脚本（会连同 .meta 一起移出，自写代码目录默认不勾选）。",
            CountText = $"共 {plan.Candidates.Count} 个脚本",
            CheckSectionTitle = "待移出脚本列表",
            Notes =
            [
                "移出前会先做备份，上方随时可以一键放回原处。",
                "若只勾部分脚本且它们之间还有调用依赖，Unity 仍可能提示缺脚本，可继续移出或先还原。",
            ],
        };
        foreach (var candidate in plan.Candidates)
        {
            // Each candidate is keyed by its relative path; that key is what GetSelectedCheckKeys
            // returns and what ApplyMoveScriptsOut receives.
            confirmation.CheckItems.Add(new ErrorDoctorCheckItem
            {
                Key = candidate.RelativePath,
                Title = candidate.RelativePath,
                Subtitle = candidate.Reason,
                Badge = candidate.IsLikelyUserScript ? "可能自写" : candidate.OwnerName,
                IsWarningBadge = candidate.IsLikelyUserScript,
                IsChecked = candidate.IsSelectedByDefault,
            });
        }

        // Handlers are attached after every check item has been added and before the dialog is
        // shown.
        confirmation.AttachHandlers();
        // A cancelled dialog, or an app that is closing, ends the fix before anything is moved.
        if (!await _dialogs.ConfirmAsync("移出报错脚本", confirmation, "移到回收站", "取消") || ActiveWorkGuard.IsClosing)
        {
            return;
        }

        var selected = confirmation.GetSelectedCheckKeys();
        if (selected.Count == 0)
        {
            return;
        }

        // The in-use check runs again because the editor may have been opened while the
        // confirmation dialog was waiting.
        var inUse = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project, null));
        if (!string.IsNullOrWhiteSpace(inUse))
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "先关掉编辑器", inUse, true, null);
            return;
        }

        ScriptRemovalResult result = await Task.Run(() => ErrorDoctorFixService.ApplyMoveScriptsOut(project, selected, _recycleBin, null, default));
        // The backup list is refreshed before the branches below, so it shows any backup made even
        // when some moves failed.
        RefreshLastFixes(project.Path);
        if (result.Removed == 0)
        {
            // At most two failure messages are shown; with no failures, zero removals means the
            // files were already gone.
            var message = result.Failures.Count > 0 ? string.Join("；", result.Failures.Take(2)) : "目标脚本已经不在目录里。";
            ReportActionFeedback(InfoBarSeverity.Warning, "没有脚本被移出", message, true, null);
        }
        else if (result.Failures.Count > 0)
        {
            await RefreshResolutionStatesAsync(project);
            ReportActionFeedback(InfoBarSeverity.Warning, $"已移出 {result.Removed} 个脚本（部分未移出）", string.Join("；", result.Failures.Take(2)), true, null);
        }
        else
        {
            OpenProblem = null;
            // Only a full success clears the open problem and records a fix for the round; partial
            // success only refreshes the states.
            RecordFixAppliedAndRefreshRound(project, $"移出 {result.Removed} 个报错脚本");
            await RefreshResolutionStatesAsync(project);
            // The last argument scrolls to the top only when every matched issue is now resolved
            // in the project.
            ReportActionFeedback(InfoBarSeverity.Success, $"已移出 {result.Removed} 个脚本到回收站", "请用编辑器打开项目重新编译验证。", AreAllMatchedIssuesResolvedInProject(), null);
        }
    }

    private async Task RunDeleteCacheFolderFixAsync(GameProject project, UnityCacheFixTarget target)
    {
        var plan = await Task.Run(() => ErrorDoctorFixService.PlanDeleteUnityCacheFolder(project, target, _recycleBin, default));
        // A missing folder is checked before CanApply and is treated as nothing to do, not as a
        // failure.
        if (plan.DoesNotExist)
        {
            await RefreshResolutionStatesAsync(project);
            ReportActionFeedback(InfoBarSeverity.Informational, "目录本来就不存在", plan.RelativePath + " 当前不存在，无需清理；用 Unity 打开会自动生成所需缓存。", true, null);
            return;
        }

        if (!plan.CanApply)
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "没法放到回收站", plan.BlockedReason ?? "目标目录暂时无法放进回收站。", true, null);
            return;
        }

        var isLibrary = target == UnityCacheFixTarget.Library;
        var title = isLibrary ? "清理 Library 缓存" : "清理 PackageCache 包缓存";
        var confirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = isLibrary
                ? "把项目的 Library 目录移入回收站，让 Unity 下次打开时重新编译和导入全部资源。"
                : "把项目的 Library/PackageCache（及包缓存索引）移入回收站，让 Unity 下次打开时重新下载官方扩展包。",
            CountText = $"{plan.FileCount:N0} 个文件 · {FormatBytes(plan.SizeBytes)}",
            FilePath = plan.CompanionRelativePath != null ? plan.RelativePath + " + " + plan.CompanionRelativePath : plan.RelativePath,
            BeforeLabel = $"当前占用 {FormatBytes(plan.SizeBytes)}（{plan.FileCount:N0} 个文件）",
            AfterLabel = "移入 Windows 回收站（引擎重开自动重建）",
            Notes =
            [
                isLibrary ? "清空 Library 后首次打开大型项目重新导资源可能需要几分钟。" : "仅清理扩展包缓存，不影响 Assets 和 ProjectSettings。",
                "直接送入 Windows 回收站，真要找回也可在回收站还原。",
            ],
        };
        // Cancelling, or closing the app, ends the cleanup before anything is moved.
        if (!await _dialogs.ConfirmAsync(title, confirmation, "放到回收站", "取消") || ActiveWorkGuard.IsClosing)
        {
            return;
        }

        var result = await Task.Run(() => ErrorDoctorFixService.ApplyDeleteUnityCacheFolder(project, plan, _recycleBin, null));
        // There are three outcomes: success records the round and refreshes states, skipped is
        // informational, and any other result is a warning; the result message replaces the
        // default text when present.
        if (result.Succeeded)
        {
            OpenProblem = null;
            RecordFixAppliedAndRefreshRound(project, "清理 " + plan.RelativePath);
            await RefreshResolutionStatesAsync(project);
            ReportActionFeedback(InfoBarSeverity.Success, "已把 " + plan.RelativePath + " 放进回收站", result.Message ?? "已释放 " + FormatBytes(result.FreedBytes) + "，现在可以重新用 Unity 打开项目验证。", AreAllMatchedIssuesResolvedInProject(), null);
        }
        else if (result.Skipped)
        {
            ReportActionFeedback(InfoBarSeverity.Informational, "没有删除任何目录", result.Message ?? plan.RelativePath + " 已不存在。", true, null);
        }
        else
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "清理没完成", result.Message ?? "请关闭占用这个文件夹的程序后再试。", true, null);
        }
    }

    private async Task HandleTextEditApplyResultAsync(GameProject project, string actionTitle, ErrorDoctorFixApplyResult apply, string successMessage)
    {
        // A file that changed after planning means nothing was written; this case is reported
        // without recording a failed run.
        if (apply.ChangedSincePlan)
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "文件刚刚有变化，已取消写入", apply.Failure ?? "请重新检查后再试。", true, null);
            return;
        }

        if (!apply.Succeeded)
        {
            // Only a real write failure is counted in usage tracking as a failed run.
            _usage.TrackRun("project_diagnosis", "fail");
            ReportActionFeedback(InfoBarSeverity.Warning, actionTitle + "没成功", apply.Failure ?? "写入失败。", true, null);
            return;
        }

        OpenProblem = null;
        RefreshLastFixes(project.Path);
        // When the fix changed the UE engine association, the new version is saved before the
        // round is recorded, so the subtitle and store match the file.
        if (!string.IsNullOrWhiteSpace(apply.UpdatedUeAssociation))
        {
            await SyncUeVersionAsync(project, apply.UpdatedUeAssociation);
        }

        RecordFixAppliedAndRefreshRound(project, actionTitle);
        await RefreshResolutionStatesAsync(project);
        ReportActionFeedback(InfoBarSeverity.Success, "已完成：" + actionTitle, successMessage, AreAllMatchedIssuesResolvedInProject(), null);
    }

    private bool AreAllMatchedIssuesResolvedInProject()
    {
        // Needs at least one match, so an empty match list gives false; three resolved matches
        // with no unrecognized errors but one API hint also give false.
        return Matches.Count > 0
            && Matches.All(m => m.IsResolvedInProject)
            && UnrecognizedErrors.Count == 0
            && ApiHints.Count == 0;
    }

    private void ReportActionFeedback(InfoBarSeverity severity, string title, string message, bool scrollToTop = true, DiagnosisMatchItem? targetItem = null)
    {
        ShowStatus(severity, title, message, scrollToTop);
        var item = targetItem ?? _activeMatchItem;
        if (item is null)
        {
            return;
        }

        // Informational maps to info and Success to ok; every other severity, warning included,
        // maps to warn.
        item.InlineFeedbackKind = severity switch
        {
            InfoBarSeverity.Informational => "info",
            InfoBarSeverity.Success => "ok",
            _ => "warn",
        };
        // With a blank message the inline text is just the title; otherwise it is the title, a
        // full-width colon, then the message.
        item.InlineFeedbackText = string.IsNullOrWhiteSpace(message) ? title : title + "：" + message;
    }

    private async Task SyncUeVersionAsync(GameProject project, string newVersion)
    {
        // The version is saved first, then the in-memory project is updated and ProjectSubtitle is
        // raised so the header shows the new version.
        await _store.SetEngineVersionAsync(project.Id, newVersion, default);
        project.EngineVersion = newVersion;
        OnPropertyChanged(nameof(ProjectSubtitle));
    }

    private void RefreshLastFixes(string projectPath)
    {
        // The list is cleared before the path check, so a blank path leaves it empty, and
        // HasLastFixes is raised on both paths.
        LastFixes.Clear();
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            OnPropertyChanged(nameof(HasLastFixes));
            return;
        }

        // At most three open fix backups are shown, in the order ListOpenFixBackups returns them.
        foreach (ImportBackupRecord record in ErrorDoctorFixService.ListOpenFixBackups(projectPath).Take(3))
        {
            LastFixes.Add(new LastDiagnosisFixViewModel(record));
        }

        OnPropertyChanged(nameof(HasLastFixes));
    }

    private List<string> CollectExtractedScriptPaths()
    {
        // The set ignores case, so Assets/A.cs and assets/a.cs count as one path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_lastReport is not null)
        {
            foreach (var error in _lastReport.UnrecognizedErrors)
            {
                if (!string.IsNullOrWhiteSpace(error.AssetPath))
                {
                    paths.Add(error.AssetPath);
                }
            }

            foreach (var match in _lastReport.Matches)
            {
                foreach (var line in match.Match.MatchedLines)
                {
                    if (!string.IsNullOrWhiteSpace(line.AssetPath))
                    {
                        paths.Add(line.AssetPath);
                    }
                }
            }

            foreach (var group in _lastReport.AttributedPackages)
            {
                foreach (var file in group.Files)
                {
                    // Raw package file paths are added without the blank check used for the other
                    // two sources.
                    paths.Add(file.RawPath);
                }
            }
        }

        // With no cached report the result is an empty list.
        return paths.ToList();
    }

    private List<string> CollectCurrentLogLines()
    {
        // Matched lines come first, then unrecognized error text; duplicates are kept and an empty
        // list is returned when there is no report.
        var lines = new List<string>();
        if (_lastReport is not null)
        {
            foreach (var match in _lastReport.Matches)
            {
                foreach (var line in match.Match.MatchedLines)
                {
                    lines.Add(line.LineText);
                }
            }

            foreach (var error in _lastReport.UnrecognizedErrors)
            {
                lines.Add(error.Text);
            }
        }

        return lines;
    }

    [RelayCommand]
    private void RevealPackageFolder(DiagnosisAssetGroupItem group)
    {
        if (group == null || string.IsNullOrWhiteSpace(group.RevealTarget))
        {
            return;
        }

        // A directory target is opened as a folder, and a file target is revealed in its folder;
        // if the target is neither, a warning is shown.
        if (Directory.Exists(group.RevealTarget))
        {
            _dialogs.OpenFolder(group.RevealTarget);
            return;
        }

        if (File.Exists(group.RevealTarget))
        {
            _dialogs.Reveal(group.RevealTarget);
            return;
        }

        ShowStatus(InfoBarSeverity.Warning, "文件夹不存在", "在磁盘上没有找到：" + group.RevealTarget, false);
    }

    [RelayCommand]
    private void CopyGroupPaths(DiagnosisAssetGroupItem group)
    {
        if (group == null)
        {
            return;
        }

        // One raw path per line; nothing is shown when the copy fails.
        var text = string.Join(Environment.NewLine, group.AllRawPaths);
        if (_dialogs.CopyText(text))
        {
            ShowStatus(InfoBarSeverity.Success, "已复制路径", $"已复制「{group.OwnerName}」涉及的 {group.FileCount} 个路径。", false);
        }
    }
}
