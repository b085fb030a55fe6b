/*
 * Lets the user re-point a project's recorded Unreal Engine version at one of the engines
 * installed on this machine. ApplyUeEngineAssociationEdit asks ErrorDoctorFixService for a plan
 * off the UI thread and shows the plan's options as radio choices in a confirmation dialog. It
 * then turns the chosen version key into an edit plan and only after that writes the file, again
 * off the UI thread. Each early exit either shows a feedback bar or, after a cancel or an empty
 * choice, returns silently.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Projects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.IO;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ProjectDiagnosisViewModel : ObservableObject, INavigationAware
{
    internal async Task ApplyUeEngineAssociationEdit(GameProject project)
    {
        // 先读出当前关联 + 本机已安装版本，再让用户挑一个已安装版本。
        // 这个设置没法写路径，所以做成"选一个值"的选项（和上面两处选项风格统一），
        // 底下 radio 带一行可执行文件路径，用户心里有底。
        var plan = await Task.Run(() => ErrorDoctorFixService.PlanUeEngineAssociation(project));
        // A blocked plan stops before any dialog opens, using the plan's own reason when it gives
        // one.
        if (!plan.CanApply)
        {
            // 本机一个可用版本都没找到——给一句人话引导去装，不弹不可点的选项
            ReportActionFeedback(InfoBarSeverity.Warning, "没法切换 UE 版本", plan.BlockedReason ?? "本机没有可用的 UE 版本。", scrollToTop: true);
            return;
        }

        // A blank or whitespace association is shown as "not specified" rather than as an empty
        // string in the intro text.
        var currentLabel = string.IsNullOrWhiteSpace(plan.CurrentAssociation) ? "未写明" : plan.CurrentAssociation;
        var confirmation = new ErrorDoctorFixConfirmation
        {
            IntroText = $"选择要关联到本机已安装的哪一版 Unreal Engine（当前项目记录为 {currentLabel}）。",
            CountText = $"找到 {plan.Options.Count} 个版本",
            FilePath = plan.RelativeFilePath ?? Path.GetFileName(plan.ProjectFilePath ?? "Project.uproject"),
            RadioSectionTitle = "选择目标 UE 版本",
            Notes =
            [
                "改之前会自动备份 .uproject 文件，随时可以还原。",
                "如果是 C++ 工程或带预编译插件，跨大版本切换后用 UE 打开会提示重新编译模块。"
            ]
        };

        // The recommended option starts selected, and with none recommended the first option does;
        // keys are compared ignoring case when marking it.
        var preferred = plan.Options.FirstOrDefault(o => o.IsRecommended) ?? plan.Options[0];
        foreach (var option in plan.Options)
        {
            confirmation.RadioOptions.Add(new ErrorDoctorRadioOption
            {
                Key = option.VersionKey,
                Title = option.DisplayName,
                Subtitle = option.ExecutablePath,
                Badge = option.IsRecommended ? "推荐" : "",
                IsSelected = string.Equals(option.VersionKey, preferred.VersionKey, StringComparison.OrdinalIgnoreCase)
            });
        }

        confirmation.AttachHandlers();
        var confirmed = await _dialogs.ConfirmAsync(
            "切换 UE 引擎版本",
            confirmation,
            primaryText: "切换版本",
            closeText: "取消");

        // A confirm that lands while the app is closing is treated like a cancel, so nothing is
        // written during shutdown.
        if (!confirmed || ActiveWorkGuard.IsClosing)
        {
            return;
        }

        var chosenKey = confirmation.SelectedRadioKey;
        // A confirmed dialog with no selected key also exits without any message.
        if (string.IsNullOrWhiteSpace(chosenKey))
        {
            return;
        }

        var editPlan = ErrorDoctorFixService.BuildUeEngineAssociationEdit(plan, chosenKey);

        // 用户选的版本和当前写明的是同一个：给一句"不用改"就退出，别让他以为动了文件
        if (editPlan.AlreadySatisfied)
        {
            // The resolution state is refreshed even though no file is touched, so the page
            // catches up with a file that already matches.
            await RefreshResolutionStatesAsync(project);
            ReportActionFeedback(
                InfoBarSeverity.Informational,
                "不用修改",
                editPlan.AlreadySatisfiedReason ?? "当前已经关联了这个版本。",
                scrollToTop: true);
            return;
        }

        if (!editPlan.CanApply)
        {
            ReportActionFeedback(InfoBarSeverity.Warning, "没法修改 .uproject", editPlan.BlockedReason ?? "修改条件不满足。", scrollToTop: true);
            return;
        }

        // Only the write runs on a worker thread; its result goes to the shared text-edit handler
        // together with a success message naming the chosen key.
        var result = await Task.Run(() => ErrorDoctorFixService.Apply(project.Path, editPlan));

        await HandleTextEditApplyResultAsync(
            project,
            "切换 UE 引擎版本",
            result,
            successMessage: $"已把 {editPlan.RelativeFilePath} 的引擎关联改为 {chosenKey}，现在可以用 UE 打开验证。");
    }
}
