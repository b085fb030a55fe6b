/*
 * Runs the fallback actions offered when a project's errors trace back to imported asset packages.
 * These cover showing per-package and all-scripts options, and moving a package's scripts, all
 * package scripts or a whole package out of the project. Each move holds a project write session,
 * plans on a worker thread, checks the folder and editor use, and confirms in a dialog. It then
 * activates the session, sets IsFixing, applies the change and refreshes last fixes, resolution
 * states and round progress. Script moves share RunFallbackScriptMoveAsync, while the
 * whole-package move runs its own copy of these steps. Smaller commands copy text, hand an error
 * to the error doctor, open Unity Hub or jump to the import check.
 */
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ProjectDiagnosisViewModel
{
    /// <summary>
    /// Loads the asset library on a worker thread and maps each entry to package metadata. Tested
    /// versions keep only non-blank versions whose status is exactly 推荐版本 or 正常, trimmed and
    /// de-duplicated ignoring case, so " 2021.3 " and "2021.3" yield one "2021.3". Any exception
    /// yields an empty list instead of failing the caller.
    /// </summary>
    private async Task<IReadOnlyList<PackageLibraryMetadata>> LoadLibraryMetadataAsync()
    {
        try
        {
            var entries = await Task.Run(() => _assetLibrary.LoadAsync());
            return entries
                .Select(entry => new PackageLibraryMetadata(
                    entry.Card.Title,
                    entry.Card.AssetType,
                    entry.Card.SoftwareType,
                    entry.Card.SoftwareVersion,
                    entry.Extras.StoreCategory,
                    entry.Card.MainDirs,
                    entry.VersionTests
                        .Where(t => !string.IsNullOrWhiteSpace(t.SoftwareVersion)
                            && (string.Equals(t.Status, "推荐版本", StringComparison.Ordinal)
                                || string.Equals(t.Status, "正常", StringComparison.Ordinal)))
                        .Select(t => t.SoftwareVersion.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    entry.Card.LocalPath))
                .ToList();
        }
        catch
        {
            return Array.Empty<PackageLibraryMetadata>();
        }
    }

    /// <summary>
    /// Resets all fallback state first, so a null report or one with fewer packages leaves no stale
    /// cards or banner text. The all-scripts banner appears only when the report marks it eligible,
    /// and its summary names at most four covered packages. The ineligible reason appears only
    /// alongside at least one package card. This method does not store the report in
    /// _lastFallbackReport.
    /// </summary>
    private void ApplyFallbackReport(ErrorDoctorFallbackReport? fallback)
    {
        PackageFallbacks.Clear();
        ShowAllScriptsFallback = false;
        AllScriptsFallbackTitle = "";
        AllScriptsFallbackSummary = "";
        AllScriptsIneligibleNote = "";

        if (fallback is null)
        {
            return;
        }

        foreach (var package in fallback.Packages)
        {
            PackageFallbacks.Add(new DiagnosisPackageFallbackItem(package));
        }

        var all = fallback.AllProjectScripts;
        if (all.IsEligible)
        {
            ShowAllScriptsFallback = true;
            AllScriptsFallbackTitle = $"备选方案：移出项目内全部素材脚本（共 {all.PackageScriptPaths.Count} 个）";
            AllScriptsFallbackSummary =
                $"检测显示脚本全部来自素材包（{string.Join("、", all.CoveredPackageNames.Take(4))}），未发现自写代码目录。"
                + "若只要模型和贴图且多包互相卡死，可一次性移出（可一键还原）。";
        }
        else if (!string.IsNullOrWhiteSpace(all.IneligibleReason) && PackageFallbacks.Count > 0)
        {
            AllScriptsIneligibleNote = all.IneligibleReason;
        }
    }

    [RelayCommand]
    private void CheckPackageImport(DiagnosisAssetGroupItem? group)
    {
        // Any missing input, including a null group or no open project, ends in the same
        // package-missing warning instead of navigating.
        if (group is null || Project is not { } project
            || string.IsNullOrWhiteSpace(group.PackagePath) || !File.Exists(group.PackagePath))
        {
            ShowStatus(InfoBarSeverity.Warning, "原素材包文件已经不在了", "原安装包可能已被移动或删掉，只留有历史导入目录记录。");
            return;
        }

        _importCheck.Prepare(group.PackagePath, group.OwnerName, project.Id);
        _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
    }

    [RelayCommand]
    private void CopyRawError(DiagnosisRawErrorItem? item)
    {
        if (item is null)
        {
            return;
        }

        // The success notice depends on the clipboard write reporting success; a failed copy stays
        // silent here.
        if (_dialogs.CopyText(item.Text))
        {
            ShowStatus(InfoBarSeverity.Success, "已复制报错原文", $"已复制第 {item.LineNumber} 行的报错内容。");
        }
    }

    [RelayCommand]
    private void SearchRawErrorInDoctor(DiagnosisRawErrorItem? item)
    {
        if (item is null)
        {
            return;
        }

        // GetRequiredService throws if the error doctor view model isn't registered; the engine
        // passed along is null when no project is open.
        var doctor = _services.GetRequiredService<ErrorDoctorViewModel>();
        doctor.OpenSearch(item.Text, Project?.Engine);
        _navigation.Navigate(typeof(ErrorDoctorPage));
    }

    [RelayCommand]
    private void ChooseFallbackArtIntent(DiagnosisPackageFallbackItem? item) => item?.SelectArtIntent();

    [RelayCommand]
    private void ChooseFallbackFuncIntent(DiagnosisPackageFallbackItem? item) => item?.SelectFunctionIntent();

    [RelayCommand]
    private void EnableTemplateArtFallback(DiagnosisPackageFallbackItem? item) => item?.RevealArtOnlyForTemplate();

    [RelayCommand]
    private void CopyTemplateGuide(DiagnosisPackageFallbackItem? item)
    {
        if (item is null)
        {
            return;
        }

        // Supported versions are joined with " / ", so ["2021.3", "2022.3"] becomes "2021.3 /
        // 2022.3"; with none listed, a generic recommended-version phrase is used.
        var version = item.Option.SupportedUnityVersions.Count > 0
            ? string.Join(" / ", item.Option.SupportedUnityVersions)
            : "作者标注的推荐版本";
        var text =
            $"建议用 Unity {version} 在新项目里打开「{item.OwnerName}」；若只想拿里面的美术资源，"
            + "也可在本页展开“我只要美术素材”后只留美术文件。";
        if (_dialogs.CopyText(text))
        {
            ShowStatus(InfoBarSeverity.Success, "已复制版本与新建项目建议", text);
        }
    }

    [RelayCommand]
    private void OpenUnityHub()
    {
        // A launch exception is swallowed and falls through to the same not-found warning as a
        // missing path; only a successful start returns early.
        var hubPath = InstalledEditors.FindUnityHubExecutable();
        if (!string.IsNullOrWhiteSpace(hubPath))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(hubPath) { UseShellExecute = true });
                ShowStatus(InfoBarSeverity.Informational, "正在打开 Unity Hub",
                    "请在 Unity Hub 中使用作者推荐的 Unity 版本新建空白项目后再导入。");
                return;
            }
            catch
            {
            }
        }

        ShowStatus(InfoBarSeverity.Warning, "没找到 Unity Hub", "请先安装或手动打开 Unity Hub，再按推荐版本新建空白项目。");
    }

    [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
    private async Task MovePackageScriptsOutAsync(DiagnosisPackageFallbackItem? item)
    {
        // A null card, no open project or a fix already running ends the command without a
        // message.
        if (item is null || Project is not { } project || IsFixing)
        {
            return;
        }

        // A null write session means the project could not be claimed; TryHoldAsync has shown a
        // notice and the command stops. The session is held through the dialog and the apply step.
        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path);
        if (projectWrite is null)
        {
            return;
        }

        // The plan is built while the session is held but before the folder and editor-use checks,
        // which run inside RunFallbackScriptMoveAsync.
        var plan = await Task.Run(() => ErrorDoctorFallbackService.PlanMovePackageScriptsOut(project, item.Option));
        // Wording follows ShowEffectWarning: effect packages warn that visuals may change, others
        // that interaction stops. Up to three effect script file names are listed only when the
        // card also has effect scripts.
        var extra = item.ShowEffectWarning
            ? $"把「{item.OwnerName}」里的代码文件移到回收站，只留下模型、贴图、Prefab、Shader 和材质等美术内容。"
              + "注意：这类素材去掉脚本后，动态效果可能会变化。"
            : $"把「{item.OwnerName}」里的代码文件移到回收站，只留下美术素材。";
        var after = item.ShowEffectWarning
            ? "移出后部分效果可能会变或失效"
            : "移出代码后功能、演示场景的交互会失效";
        var consequence = item.ShowEffectWarning && item.HasEffectScripts
            ? $"挂过这些脚本的对象会提示脚本丢失（Missing Script），水/天气/植被/特效的动态控制会停用；效果相关脚本"
              + $"（{string.Join("、", item.EffectScripts.Take(3).Select(s => Path.GetFileName(s.RelativePath)))}）都会一起备份，随时可以一键放回。"
            : "素材自带的交互控制、演示逻辑和菜单入口会失效，相关 Prefab 会提示脚本丢失（Missing Script）；"
              + "移出前已备份，随时可在上方「最近修复」一键放回。";

        // The held session is passed on so the shared routine activates it just before applying.
        await RunFallbackScriptMoveAsync(
            projectWrite,
            project,
            $"只留「{item.OwnerName}」美术素材（移出代码）",
            $"已只留「{item.OwnerName}」美术素材",
            plan,
            extra,
            after,
            consequence,
            "移出脚本并只留美术");
    }

    [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
    private async Task MoveAllProjectScriptsOutAsync()
    {
        // Runs only when the most recent fallback report marked the all-scripts option eligible;
        // the pattern binds that option for planning.
        if (Project is not { } project || IsFixing || _lastFallbackReport?.AllProjectScripts is not { IsEligible: true } all)
        {
            return;
        }

        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path);
        if (projectWrite is null)
        {
            return;
        }

        var plan = await Task.Run(() => ErrorDoctorFallbackService.PlanMoveAllProjectScriptsOut(project, all));
        var packageNames = string.Join("、", all.CoveredPackageNames.Take(4));

        await RunFallbackScriptMoveAsync(
            projectWrite,
            project,
            "移出项目里全部素材脚本（只留美术）",
            "已移出项目里全部素材包代码",
            plan,
            $"检测未发现自写代码目录，将把归属素材包（{packageNames}）内的所有脚本连同 .meta 移到回收站。",
            "项目内所有素材功能脚本都会停用",
            "只保留模型、贴图、Shader、动画和场景美术资产，所有素材交互和脚本功能都会失效并提示脚本丢失（Missing Script）；随时可在上方「最近修复」一键放回。",
            "全部移出（可还原）");
    }

    [RelayCommand(CanExecute = nameof(CanRunFixOrRestore))]
    private async Task MoveWholePackageOutAsync(DiagnosisPackageFallbackItem? item)
    {
        if (item is null || Project is not { } project || IsFixing)
        {
            return;
        }

        using var projectWrite = await ProjectWorkReservation.TryHoldAsync(project.Path);
        if (projectWrite is null)
        {
            return;
        }

        // Here the folder and editor-use checks come before planning, so a plan is built only
        // after both pass.
        if (!Directory.Exists(project.Path))
        {
            ShowStatus(InfoBarSeverity.Warning, "项目文件夹不存在", "找不到这个项目的磁盘目录，请回到“我的项目”重新定位。");
            return;
        }

        var inUse = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project));
        if (!string.IsNullOrWhiteSpace(inUse))
        {
            ShowStatus(InfoBarSeverity.Warning, "先关掉编辑器", inUse);
            return;
        }

        // The plan gets the recycle bin service and chooses between a same-drive move-aside and
        // the recycle bin. A plan that can't apply shows its blocked reason or a default.
        var plan = await Task.Run(() => ErrorDoctorFallbackService.PlanMoveWholePackageOut(project, item.Option, _recycleBin));
        if (!plan.CanApply)
        {
            ShowStatus(InfoBarSeverity.Warning, "暂时没法移出这个包", plan.BlockedReason ?? "没有定位到包里的文件。");
            return;
        }

        // The after label and second note follow UseMoveAside; FilePath falls back to the owner
        // name when no asset folder was found.
        var moveMode = plan.UseMoveAside ? "暂存到同盘备份目录（不占额外空间，随时可一键放回）" : "移入 Windows 回收站（同时备份，可在上方「最近修复」一键放回）";
        var confirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = $"把整个「{item.OwnerName}」从项目里移走，看看项目里的其他内容能不能顺利编过。",
            CountText = $"{plan.FileCount:N0} 个文件 · {FormatBytes(plan.TotalBytes)}",
            FilePath = plan.AssetFolder ?? item.OwnerName,
            BeforeLabel = $"当前在项目中：{plan.FileCount:N0} 个文件（{FormatBytes(plan.TotalBytes)}）",
            AfterLabel = moveMode,
            ConsequenceTitle = "依赖这个包的场景和资源会暂时找不到它",
            ConsequenceText = "项目里引用了这个包资产的场景或 Prefab 会提示材质/预制体/脚本丢失；要还原时点上方「最近修复」里的「还原」即可放回原位。",
            Notes =
            [
                string.IsNullOrWhiteSpace(item.SupportedVersionText)
                    ? "如果是版本或管线不兼容的工具包，通常移出整个包比只删代码更安全。"
                    : $"支持版本：{item.SupportedVersionText}。也可以用对应版本的 Unity 单独开新项目。",
                plan.UseMoveAside
                    ? "这个包体积较大，先同盘挪到备份目录，不占额外硬盘空间，还原秒完成。"
                    : "已同步做可还原备份，想换回原状点一下「还原」即可。"
            ]
        };
        if (!await _dialogs.ConfirmAsync($"把整个「{item.OwnerName}」移出项目", confirmation, "确认移出整个包", "取消"))
        {
            return;
        }

        if (ActiveWorkGuard.IsClosing)
        {
            return;
        }

        // From here IsFixing blocks re-entry, and finally clears it even if the apply throws; the
        // busy toast is disposed when the method exits.
        projectWrite.Activate();
        IsFixing = true;
        using var busyToast = AppNotification.BeginBusy($"正在把「{item.OwnerName}」移出项目并备份…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        try
        {
            var result = await Task.Run(() => ErrorDoctorFallbackService.ApplyMoveWholePackageOut(project, plan, _recycleBin));
            // Last fixes are refreshed before the success check so the list reflects whatever the
            // apply recorded, even on failure.
            RefreshLastFixes(project.Path);
            if (!result.Succeeded)
            {
                _usage.TrackRun("project_diagnosis", "fail");
                // At most two failures are shown, joined by "；"; with none listed, a generic
                // file-in-use message is used.
                var failure = result.Failures.Count > 0 ? string.Join("；", result.Failures.Take(2)) : "部分文件可能正被占用。";
                ShowStatus(InfoBarSeverity.Warning, "移出没完全成功", failure);
                return;
            }

            // On success the open problem is closed, the fix is recorded for the current round,
            // and resolution states are refreshed before the notice.
            OpenProblem = null;
            RecordFixAppliedAndRefreshRound(project, $"移出整个包「{item.OwnerName}」");
            await RefreshResolutionStatesAsync(project);
            ShowStatus(InfoBarSeverity.Success, $"已把「{item.OwnerName}」移出项目（共 {result.MovedCount:N0} 个文件）",
                "已做备份，可在上方“最近修复”一键放回；现在请用 Unity 重新打开看看有没有下一轮报错。", true);
        }
        finally
        {
            IsFixing = false;
        }
    }

    /// <summary>
    /// Shared confirm-and-apply routine for both script moves. It checks the folder and editor use,
    /// refuses an empty plan, and lists each candidate as a checkbox. It applies only the keys left
    /// checked.
    /// </summary>
    private async Task RunFallbackScriptMoveAsync(
        ProjectWorkReservation.Session projectWrite,
        GameProject project,
        string dialogTitle,
        string fixRecordTitle,
        ScriptRemovalPlan plan,
        string introText,
        string consequenceTitle,
        string consequenceText,
        string confirmButtonText)
    {
        if (!Directory.Exists(project.Path))
        {
            ShowStatus(InfoBarSeverity.Warning, "项目文件夹不存在", "找不到这个项目的磁盘目录，请回到“我的项目”重新定位。");
            return;
        }

        var inUse = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project));
        if (!string.IsNullOrWhiteSpace(inUse))
        {
            ShowStatus(InfoBarSeverity.Warning, "先关掉编辑器", inUse);
            return;
        }

        if (!plan.CanApply)
        {
            ShowStatus(InfoBarSeverity.Informational, "没找到可移出的脚本", plan.BlockedReason ?? "目标目录里当前没有可移出的脚本文件。");
            return;
        }

        var confirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = introText,
            CountText = $"共 {plan.Candidates.Count} 个脚本文件",
            CheckSectionTitle = "将移出的脚本文件（连同配套 .meta 一起移出）",
            ConsequenceTitle = consequenceTitle,
            ConsequenceText = consequenceText,
            Notes =
            [
                "移出后原代码内容不会丢失，在上方「最近修复」里点「还原」就能按原路径放回。",
                "若还有别处代码引用这些脚本，Unity 下次打开会报新的编译错，回到本页点「重新检查日志」继续处理即可。"
            ]
        };
        // Items are keyed by relative path, so GetSelectedCheckKeys returns relative paths. Likely
        // user scripts get a warning badge instead of the owner name, and the initial check state
        // comes from the plan.
        foreach (var candidate in plan.Candidates)
        {
            confirmation.CheckItems.Add(new ErrorDoctorCheckItem
            {
                Key = candidate.RelativePath,
                Title = candidate.RelativePath,
                Subtitle = candidate.Reason,
                Badge = candidate.IsLikelyUserScript ? "可能自写" : candidate.OwnerName,
                IsWarningBadge = candidate.IsLikelyUserScript,
                IsChecked = candidate.IsSelectedByDefault
            });
        }

        confirmation.AttachHandlers();
        if (!await _dialogs.ConfirmAsync(dialogTitle, confirmation, confirmButtonText, "取消"))
        {
            return;
        }

        // A confirmed dialog must still pass the data mutation guard; a false result ends the
        // command.
        if (!await ActiveWorkGuard.EnsureCanRunDataMutationAsync())
        {
            return;
        }

        // Unchecking every item leaves nothing to move, so the command ends silently.
        var selected = confirmation.GetSelectedCheckKeys();
        if (selected.Count == 0)
        {
            return;
        }

        // 确认期间用户可能已经打开了编辑器，真正改动项目文件之前再检查一次
        var inUseAfterDialog = await Task.Run(() => ErrorDoctorFixService.CheckProjectInUse(project));
        if (!string.IsNullOrWhiteSpace(inUseAfterDialog))
        {
            ShowStatus(InfoBarSeverity.Warning, "先关掉编辑器", inUseAfterDialog);
            return;
        }

        if (ActiveWorkGuard.IsClosing)
        {
            return;
        }

        projectWrite.Activate();
        IsFixing = true;
        using var busyToast = AppNotification.BeginBusy("正在备份并移出代码文件…", "请稍候，处理完成前请不要进行其他操作或关闭软件。");
        try
        {
            var result = await Task.Run(() => ErrorDoctorFallbackService.ApplyMoveScriptsFallback(project, fixRecordTitle, selected, _recycleBin));
            RefreshLastFixes(project.Path);
            // Zero removed counts as failure even with no failures reported, and round progress is
            // not advanced.
            if (result.Removed == 0)
            {
                _usage.TrackRun("project_diagnosis", "fail");
                var failure = result.Failures.Count > 0 ? string.Join("；", result.Failures.Take(2)) : "目标脚本已经不在目录里。";
                ShowStatus(InfoBarSeverity.Warning, "没有脚本被移出", failure);
                return;
            }

            OpenProblem = null;
            RecordFixAppliedAndRefreshRound(project, fixRecordTitle);
            await RefreshResolutionStatesAsync(project);
            // A partial success is still recorded as a fix, but the notice becomes a warning with
            // the first two failures.
            if (result.Failures.Count > 0)
            {
                ShowStatus(InfoBarSeverity.Warning, $"已移出 {result.Removed} 个脚本（部分未移出）",
                    string.Join("；", result.Failures.Take(2)), true);
            }
            else
            {
                ShowStatus(InfoBarSeverity.Success, $"{fixRecordTitle}：已移出 {result.Removed} 个文件",
                    "请用编辑器打开项目重新编译验证。", true);
            }
        }
        finally
        {
            IsFixing = false;
        }
    }
}
