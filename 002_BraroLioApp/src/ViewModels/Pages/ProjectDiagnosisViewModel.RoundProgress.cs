/*
 * Tracks fix-and-recheck rounds for the open project. Applying a fix records it in
 * ErrorDoctorRoundStore, and a stored session is turned into a round evaluation. That evaluation
 * is then mapped to the round number, flags, banner and history text the page binds to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.ErrorDoctor;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ProjectDiagnosisViewModel
{
    /// <summary>
    /// Records the fix against the last report, applies the returned session, then raises
    /// ResultHighlighted; it also counts an ok run.
    /// </summary>
    private void RecordFixAppliedAndRefreshRound(Core.Projects.GameProject project, string fixTitle)
    {
        _usage.TrackRun("project_diagnosis", "ok");
        var session = ErrorDoctorRoundStore.RecordFixApplied(project.Path, fixTitle, _lastReport);
        ApplyRoundSession(session);
        ResultHighlighted?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshRoundFromSession(string projectPath)
    {
        ApplyRoundSession(ErrorDoctorRoundStore.Load(projectPath));
    }

    private void ApplyRoundSession(ErrorDoctorRoundSession? session)
    {
        if (session is null)
        {
            ApplyRoundEvaluation(null);
            return;
        }

        // Remaining issues are matched rule ids plus unrecognized errors, so 3 rules and 2
        // unrecognized give 5. A stored session has no per-check deltas, so those are zeroed and
        // health is forced false, leaving only the awaiting-recheck and later-round banners
        // reachable.
        var continuedMatchCount = session.LastMatchedRuleIds.Count
            + session.LastUnrecognizedCount;
        var eval = new ErrorDoctorRoundEvaluation(
            session.RoundNumber,
            session.AwaitingRecheck,
            JustAdvancedRound: false,
            LogUnchangedSinceFix: false,
            ResolvedRuleCount: 0,
            NewRuleCount: 0,
            RemainingIssueCount: continuedMatchCount,
            CurrentRoundFixes: session.CurrentRoundFixes,
            History: session.History);

        ApplyRoundEvaluation(eval, false);
    }

    private void ApplyRoundEvaluation(ErrorDoctorRoundEvaluation? eval, bool? isHealthReport = null)
    {
        if (eval is null)
        {
            RoundNumber = 1;
            IsAwaitingRecheck = false;
            IsRoundHealthyCompleted = false;
            LogUnchangedWarning = false;
            RoundBannerTitle = "";
            RoundBannerBody = "";
            RoundHistorySummary = "";
            return;
        }

        // Health comes from the caller when given, otherwise from the last report finding no
        // errors. A clean first check with no history is not shown as a completed round.
        var healthy = isHealthReport ?? (_lastReport?.Status == ProjectLogStatus.NoErrorsFound);
        RoundNumber = eval.RoundNumber;
        IsAwaitingRecheck = eval.AwaitingRecheck;
        IsRoundHealthyCompleted = healthy && (eval.RoundNumber > 1 || eval.History.Count > 0);
        LogUnchangedWarning = eval.LogUnchangedSinceFix;

        var project = Project;
        var unreal = project is not null && string.Equals(project.Engine, "unreal", System.StringComparison.Ordinal);
        var openHint = unreal ? "用 UE 打开" : "用 Unity 打开";

        // Branches are tried in priority order: healthy, log unchanged, awaiting recheck, later
        // round. A first round matching none of them shows no banner.
        if (IsRoundHealthyCompleted)
        {
            RoundBannerTitle = $"第 {eval.RoundNumber} 次排查：日志里已经没有报错";
            RoundBannerBody = "验证通过。如果项目之后能正常打开运行，就处理完毕了。";
        }
        else if (eval.LogUnchangedSinceFix)
        {
            RoundBannerTitle = $"第 {eval.RoundNumber} 次修复已应用 · 等待打开引擎刷新日志";
            RoundBannerBody =
                $"你已执行「{string.Join("、", eval.CurrentRoundFixes.TakeLast(2))}」，项目配置已改动，但日志文件尚未更新。"
                + $"请先点击「{openHint}」启动一次项目，再回来点「重新检查日志」。";
        }
        else if (eval.AwaitingRecheck)
        {
            RoundBannerTitle = $"第 {eval.RoundNumber} 次修复已做好 · 下一步打开编辑器验证";
            RoundBannerBody = (unreal
                ? $"已应用：{string.Join("、", eval.CurrentRoundFixes.TakeLast(3))}。"
                  + $"请先点「{openHint}」看看是否还黄屏/崩溃，再回来点「重新检查日志」。"
                : $"已应用：{string.Join("、", eval.CurrentRoundFixes.TakeLast(3))}。"
                  + $"Unity 编译报错常是一层修好后才出现下一层：先点「{openHint}」让它再跑一遍，再回来点「重新检查日志」。");
        }
        else if (eval.RoundNumber > 1)
        {
            RoundBannerTitle = eval.JustAdvancedRound
                ? $"第 {eval.RoundNumber} 次排查：已解决 {eval.ResolvedRuleCount} 项，新发现 {eval.NewRuleCount} 项"
                : $"当前为第 {eval.RoundNumber} 次排查";
            RoundBannerBody = "继续按下方诊断或备选方案处理当前报错；每次处理前都会自动备份，可以一步步接着修。";
        }
        else
        {
            RoundBannerTitle = "";
            RoundBannerBody = "";
        }

        if (eval.History.Count > 0)
        {
            // Shows the last three history rounds, each with at most two fixes, e.g. 第1次(A+B) →
            // 第2次(C).
            RoundHistorySummary = "已处理：" + string.Join(
                " → ",
                eval.History.TakeLast(3).Select(h => $"第{h.RoundNumber}次({string.Join("+", h.AppliedFixes.Take(2))})"));
        }
        else
        {
            RoundHistorySummary = "";
        }
    }
}
