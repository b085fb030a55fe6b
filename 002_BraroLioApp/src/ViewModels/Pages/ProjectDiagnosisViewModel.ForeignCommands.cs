/*
 * Handles the diagnosis page's commands and property-change hooks. They re-run the diagnosis
 * against a chosen log, navigate between pages, copy text to the clipboard, restore backups and
 * move package scripts out. Each move-out command follows the same order. It checks on a worker
 * thread whether the project is in use, then builds a plan off the UI thread. It asks for
 * confirmation through the application dispatcher, applies the write, and finally starts a new
 * diagnosis without awaiting it. Picker and clipboard failures are caught and dropped, so those
 * commands end quietly instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Abstractions.Controls;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels.Pages
{
    public sealed partial class ProjectDiagnosisViewModel : ObservableObject, INavigationAware
    {
        /// <summary>
        /// Backs a generated property whose change hook also raises HasAllScriptsIneligibleNote, so
        /// bindings on that flag refresh whenever the note text changes.
        /// </summary>
        [ObservableProperty]
        private string _allScriptsIneligibleNote = string.Empty;

        partial void OnSelectedCandidateChanged(DiagnosisLogCandidateItem? value)
        {
            // _updatingCandidate stops selection changes made by code from starting a run. The
            // returned task is discarded, so this hook never waits on the diagnosis. The first
            // flag is passed as true here for any candidate, while Rescan passes it only for logs
            // owned by another project.
            if (_updatingCandidate || value is null || Project is null) return;
            _ = RunDiagnosisAsync(Project, value.FilePath, true, false, false);
        }

        partial void OnRoundHistorySummaryChanged(string value)
        {
            // Keeps the derived HasRoundHistorySummary flag in step with the summary text.
            OnPropertyChanged(nameof(HasRoundHistorySummary));
        }

        partial void OnAllScriptsIneligibleNoteChanged(string value) => OnPropertyChanged(nameof(HasAllScriptsIneligibleNote));

        /// <summary>
        /// Cancels the diagnosis in progress. The command is enabled only while CanStop allows it.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanStop))]
        private void Stop() => CancelDiagnosis();

        [RelayCommand(CanExecute = nameof(CanRescan))]
        private async Task RescanAsync()
        {
            var project = Project;
            if (project is null) return;
            // With no selected candidate the path is null. The second argument is true only when
            // the selected log belongs to another project.
            await RunDiagnosisAsync(project, SelectedCandidate?.FilePath,
                SelectedCandidate?.Ownership == ProjectLogOwnership.OtherProject, false, true);
        }

        [RelayCommand(CanExecute = nameof(CanRescan))]
        private async Task RecheckNextRoundAsync()
        {
            var project = Project;
            if (project is null) return;
            // Makes the same call with the same arguments as RescanAsync.
            await RunDiagnosisAsync(project, SelectedCandidate?.FilePath,
                SelectedCandidate?.Ownership == ProjectLogOwnership.OtherProject, false, true);
        }

        [RelayCommand]
        private void ResetRounds()
        {
            // Clears the stored round history first. Setting RoundHistorySummary then also raises
            // HasRoundHistorySummary through its change hook.
            ErrorDoctorDiagnosisService.ResetRoundHistory();
            RoundHistorySummary = "已重置，下次检测从第一次开始";
            LastRoundAppliedFixes.Clear();
        }

        [RelayCommand(CanExecute = nameof(CanPickLogFile))]
        private async Task PickLogFileAsync()
        {
            var project = Project;
            if (project is null) return;
            string? path;
            try
            {
                // The picker runs through Task.Run. A cancellation or any exception from it ends
                // the command with no message.
                path = await Task.Run(() => FilePickerHelper.PickFile(
                    "选一份文件夹外面那种能打开那种日志的文件", "Log|*.log;*.txt|所有文件|*.*"));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(path)) return; // 取消 = 没发生
            // A path that no longer exists is dropped without starting a diagnosis.
            if (!File.Exists(path))
            {
                return;
            }
            // Only three arguments are given, so the remaining parameters of RunDiagnosisAsync
            // keep their defaults.
            await RunDiagnosisAsync(project, path, true);
        }

        [RelayCommand(CanExecute = nameof(CanForceAnalyzeOtherProject))]
        private async Task ForceAnalyzeOtherProjectAsync()
        {
            var project = Project;
            if (project is null) return;
            // Acts only when exactly one other-project log exists. With zero logs or several, it
            // does nothing rather than pick one.
            if (ProjectLogResolver.OtherProjectLogs.Count != 1) return;
            var top = ProjectLogResolver.OtherProjectLogs[0];
            await RunDiagnosisAsync(project, top.FilePath, true);
        }

        [RelayCommand(CanExecute = nameof(CanRevealActiveLog))]
        private void RevealActiveLog()
        {
            var path = ActiveLogPathForSource;
            // An empty or null active log path means there is nothing to show in Explorer.
            if (string.IsNullOrEmpty(path)) return;
            RevealPathInExplorer(path!);
        }

        [RelayCommand]
        private async Task OpenProjectAsync()
        {
            try
            {
                // The picked file must exist and be registered before the app navigates to
                // ProjectsPage. A registration error, a cancellation or any exception leaves the
                // current page as it is.
                var path = await Task.Run(() => FilePickerHelper.PickFile(
                    "选择 .uproject / .blueprint / .ubulkdata 文件", "Unreal|*.uproject;*.blueprint;*.ubulkdata|所有文件|*.*"));
                if (string.IsNullOrWhiteSpace(path)) return;
                if (!File.Exists(path)) return;
                if (!ProjectRegistrationService.TryRegister(path, out _, out var error))
                {
                    return;
                }
                MessagesController.Navigate(typeof(ProjectsPage));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private void BackToProjects() => MessagesController.Navigate(typeof(ProjectsPage));

        [RelayCommand]
        private void GoToErrorDoctor() => MessagesController.ShowErrorDoctorPageForCurrentProject();

        /// <summary>
        /// Does the same as GoToErrorDoctor.
        /// </summary>
        [RelayCommand]
        private void OpenInErrorDoctor() => MessagesController.ShowErrorDoctorPageForCurrentProject();

        [RelayCommand]
        private void CopySteps(DiagnosisMatchItem? item)
        {
            // Takes the first fix step with non-blank text and falls back to Suggested. For steps
            // ["", "Run X"], the result is "Run X". With no usable step and no suggestion, nothing
            // is copied.
            var steps = item?.FixSteps?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Text))?.Text
                        ?? item?.Suggested;
            if (string.IsNullOrWhiteSpace(steps)) return;
            // A clipboard failure is ignored, so the command never throws from here.
            try { Clipboard.SetText(steps!); } catch { }
        }

        [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
        private async Task RestoreFixAsync(LastDiagnosisFixViewModel? fix)
        {
            var project = Project;
            var record = fix?.Record;
            if (project is null || record is null) return;

            // If the project is reported in use, the restore stops here with no message.
            var busy = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project));
            if (busy is not null)
            {
                return;
            }

            var outcome = await Task.Run(() => ErrorDoctorFixService.RestoreBackup(record, ProjectWindowsRoot));

            if (outcome.Success)
            {
                // After a successful restore, both stores are reloaded. LastFix takes the first
                // reloaded fix, or the first backup when that list is empty. The restore choices
                // are rebuilt from the reloaded fixes.
                var restored = await LoadStoredFixesAndRefreshStateAsync(project);
                var firstRestored = await LoadFirstBackupAsync(project);
                LastFix = ToViewModel(restored.FirstOrDefault() ?? firstRestored);
                LastFixRestoreOptions = restored.Select(r => new LastDiagnosisFixViewModel(r)).ToArray();
            }
        }

        /// <summary>
        /// Maps a null record to a null view model, so LastFix can be cleared.
        /// </summary>
        private static LastDiagnosisFixViewModel? ToViewModel(ImportBackupRecord? record) =>
            record is not null ? new LastDiagnosisFixViewModel(record) : null;

        [RelayCommand]
        private static void RevealPackageFolder(DiagnosisAssetGroupItem? group)
        {
            // The folder is worked out from the group's Count1Path. When it can't be resolved,
            // Explorer is not opened.
            var folder = ResolvePackageFolder(group?.Count1Path);
            if (folder is null) return;
            RevealPathInExplorer(folder);
        }

        [RelayCommand]
        private static void CopyGroupPaths(DiagnosisAssetGroupItem? group)
        {
            // A null group joins an empty array into "", which then returns without touching the
            // clipboard.
            var text = string.Join("\n", group?.Paths ?? []);
            if (string.IsNullOrWhiteSpace(text)) return;
            try { Clipboard.SetText(text); } catch { }
        }

        [RelayCommand]
        private static void CheckPackageImport(DiagnosisAssetGroupItem? group)
        {
            var name = group?.Tag.PackageName;
            // Package names containing this marker are skipped. A null name is still passed on to
            // CheckOne.
            if (name is not null && name.Contains("自动加载列表"))
                return;
            DiagnosisPackageImportResult.CheckOne(name);
        }

        [RelayCommand]
        private static void CopyRawError(DiagnosisRawErrorItem? item)
        {
            var text = item?.Line ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return;
            try { Clipboard.SetText(text); } catch { }
        }

        [RelayCommand]
        private static void SearchRawErrorInDoctor(DiagnosisRawErrorItem? item)
        {
            // Only a line that yields a search target sends a search request to the error doctor
            // page.
            var target = ExtractDoctorSearchTarget(item?.Line);
            if (target is null) return;
            DiagnosisMessages.RequestErrorDoctorSearch(target);
        }

        /// <summary>从原始报错行抽出可搜索的标识片段：优先取 Fortnite 资产路径 / 脚本路径，取不到退到首行里的引号片段。</summary>
        private static string? ExtractDoctorSearchTarget(string? line)
        {
            // Tries three patterns in order and returns the first hit. The first is an asset path
            // under /Game/Mods/Fortnite/, stopping at whitespace, a quote, } or ]. The second is a
            // Scripts/ path ending in .as or .cs. The third is the text of the first single- or
            // double-quoted span. For example, "load '/Game/Mods/Fortnite/A/B.B' failed" gives
            // /Game/Mods/Fortnite/A/B.B. Only the first quoted span is looked at, so if it is
            // empty the result is null.
            if (string.IsNullOrWhiteSpace(line)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(
                line, @"/Game/Mods/Fortnite/[^\s'""}\]]+");
            if (m.Success) return m.Value;
            m = System.Text.RegularExpressions.Regex.Match(
                line, @"Scripts/[^\s'""}\]]+\.(?:as|cs)");
            if (m.Success) return m.Value;
            m = System.Text.RegularExpressions.Regex.Match(line, @"'([^']*)'|""([^""]*)""");
            if (m.Success)
            {
                var quoted = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (quoted.Length > 0) return quoted;
            }
            return null;
        }

        private Task WarnProjectInUseAsync(GameProject project, string reason)
        {
            // Dispatcher.Invoke is synchronous, so the message box has already closed and the task
            // is complete when it is returned. Without an application dispatcher, the box is shown
            // on the calling thread.
            TaskCompletionSource tcs = new();
            void Show()
            {
                MessageBox.Show(reason, "修复与上次操作冲突", MessageBoxButton.OK, MessageBoxImage.Warning);
                tcs.TrySetResult();
            }
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null) Show();
            else d.Invoke(Show);
            return tcs.Task;
        }

        [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
        private async Task RunMatchActionAsync(DiagnosisMatchItem? item)
        {
            // CanRunFixOrRestore is checked again because a command can be executed without its
            // CanExecute being consulted. A package edit action takes precedence. The ini fix runs
            // only when the item has a fix path.
            if (item is null || !CanRunFixOrRestore()) return;
            if (TryRunPackageEditAction(item.PrimaryActionId))
                return;
            if (item.HasFixPath)
            {
                await ApplyProjectIniFixAsync(item.PrimaryActionId);
            }
        }

        [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
        private async Task MovePackageScriptsOutAsync(DiagnosisPackageFallbackItem? item)
        {
            if (item is null || !CanRunFixOrRestore()) return;
            var project = Project;
            if (project is null) return;
            var pkg = item.PackageName;
            string? busy = null;
            // The result is written to a captured local so the check runs off the UI thread.
            await Task.Run(() => busy = ErrorDoctorFixService.CheckProjectInUse(project));
            if (busy is not null)
            {
                await WarnProjectInUseAsync(project, busy);
                return;
            }
            ErrorDoctorScriptMoveOutPlan? plan = null;
            await Task.Run(() => plan = ErrorDoctorFixService.PlanRemovePackageScripts(project, pkg));
            if (plan is null) return;

            // With no dispatcher, no confirmation can be shown, so confirm stays null and nothing
            // is written. A blank answer from the dialog also cancels.
            string? confirm;
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null)
                confirm = null;
            else
            {
                confirm = await d.InvokeAsync(() => DiagnosisPackageImportResult.ShowScriptMoveOutConfirm(plan));
            }
            if (confirm is null || string.IsNullOrWhiteSpace(confirm)) return;

            // The write runs on a worker thread. The new diagnosis that follows is started but not
            // awaited.
            await Task.Run(async () => {
                await ErrorDoctorFixService.ApplyScriptMoveOutWriteAsync(
                    project, plan!, ProjectWindowsRoot).ConfigureAwait(false);
            });

            _ = RunDiagnosisAsync(project);
        }


        [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
        private async Task MoveAllProjectScriptsOutAsync()
        {
            if (!CanRunFixOrRestore()) return;
            var project = Project;
            if (project is null) return;
            // Packages come from the matched rules. The fallback items are used only when no rule
            // gives a package and fallback mode applies.
            var pkgs = AssocPluginCaution.AllPackageNamesForOneClickScriptMove(MatchedRules);
            if (pkgs.Count == 0 && FallbackItems.Count > 0 && ShouldUseFallbackPackageMode())
                pkgs = AssocPluginCaution.PackagesFromFallback(FallbackItems);
            if (pkgs.Count == 0) return;
            string? busy = null;
            await Task.Run(() => busy = ErrorDoctorFixService.CheckProjectInUse(project));
            if (busy is not null)
            {
                await WarnProjectInUseAsync(project, busy);
                return;
            }
            // This token is given only to Task.Run. It can keep the planning from starting, but
            // the loop itself never checks it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var preview = await Task.Run(() => {
                var list = new List<ErrorDoctorScriptMoveOutPlan>();
                for (var i = 0; i < pkgs.Count; i++)
                {
                    var p = ErrorDoctorFixService.PlanRemovePackageScripts(project, pkgs[i]);
                    // A plan with all three lists empty has nothing to do and is left out of the
                    // preview.
                    if (p.OnlyImportDllFiles.Count == 0 && p.ScriptFilesWritten.Count == 0 && p.SkippedByFilter.Count == 0)
                        continue;
                    list.Add(p);
                }
                return list;
            }, cts.Token);
            if (preview.Count == 0)
            {
                return;
            }
            string? confirmedBulk = null;
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null)
                confirmedBulk = null;
            else
            {
                // One plan reports its script count, and several report the plan count. For
                // example, three packages with two non-empty plans produce "3 个 · 模块化 … 数量 2。".
                var detail = preview.Count == 1
                    ? $"未模块化 · 预估将处理脚本数 {preview[0].ScriptFilesWritten.Count}。"
                    : $"模块化 为该插件在此工程中的脚本包数量 {preview.Count}";
                confirmedBulk = await d.InvokeAsync(
                    () => DiagnosisPackageImportResult.ShowInvokeScriptMoveOutBulkConfirm($"将把此项目在以下插件/准备加载的集合中 的脚本方法体移到 Engine\\Binaries\\Scripts（按匹配到的 项目 · 插件包 配置只处理那些 dll，未匹配的一律保留）…\n{int.Max(pkgs.Count, 1)} 个{(detail.Length > 0 ? " · " + detail + "。" : "。")}"));
            }
            if (confirmedBulk is null || string.IsNullOrWhiteSpace(confirmedBulk)) return;
            // Plans are applied one after another. An exception from one stops the rest, and the
            // final rescan is then not started.
            foreach (var plan in preview)
            {
                await ErrorDoctorFixService.ApplyScriptMoveOutWriteAsync(
                    project, plan, ProjectWindowsRoot);
            }
            _ = RunDiagnosisAsync(project);
        }

        [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
        private async Task MoveWholePackageOutAsync(DiagnosisPackageFallbackItem? item)
        {
            if (item is null || !CanRunFixOrRestore()) return;
            var project = Project;
            if (project is null) return;
            var pkg = item.PackageName;
            string? busy = null;
            await Task.Run(() => busy = ErrorDoctorFixService.CheckProjectInUse(project));
            if (busy is not null)
            {
                await WarnProjectInUseAsync(project, busy);
                return;
            }
            ErrorDoctorScriptMoveOutPlan? preview = null;
            // This plans a move of the whole package, using the item's root path hint. A null
            // plan, or one with all three lists empty, ends the command before any confirmation.
            await Task.Run(() => preview = ErrorDoctorFixService.PlanRemoveWholePluginOutOfEngineBinariesScripts(
                    project, pkg, PackageRootPathHint: item.RootPathHint));
            if (preview is null) return;
            if (preview.OnlyImportDllFiles.Count == 0 && preview.ScriptFilesWritten.Count == 0 && preview.SkippedByFilter.Count == 0)
            {
                return;
            }

            string? confirm;
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is null)
                confirm = null;
            else
            {
                confirm = await d.InvokeAsync(() => DiagnosisPackageImportResult.ShowInvokeScriptMoveOutConfirm(preview));
            }
            if (confirm is null || string.IsNullOrWhiteSpace(confirm)) return;

            // Unlike the single-package command, the write is awaited directly rather than through
            // Task.Run.
            await ErrorDoctorFixService.ApplyScriptMoveOutWriteAsync(
                project, preview, ProjectWindowsRoot);
            _ = RunDiagnosisAsync(project);
        }

        /// <summary>
        /// Opens Unity Hub through LaunchUnityHub.
        /// </summary>
        [RelayCommand]
        private void OpenUnityHub() => LaunchUnityHub();
    }
}
