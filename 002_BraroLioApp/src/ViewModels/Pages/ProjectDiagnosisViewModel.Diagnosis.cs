/*
 * Runs one log diagnosis for a game project and puts the result into the page's bound collections,
 * header and stat chips. RunDiagnosisAsync starts a cancellable scan tagged with a new version
 * number. It does the editor scan, diagnosis, fallback analysis, round evaluation and fix-state
 * evaluation inside one Task.Run, then hands the tuple to ApplyReport on the UI thread.
 * ApplyReport fills the collections before BuildHeaderAndStats derives the title, summary and
 * chips from them. The shared _scanVersion counter and the _isActive flag make stale or off-page
 * scans drop their results. RefreshResolutionStatesAsync later re-evaluates fix states and
 * rebuilds the header from the stored report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Projects;
using Microsoft.Win32;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// “项目日志诊断”页的 ViewModel。
///
/// 工作流程：定位并分析当前项目的引擎日志（Unity 共用同一个 Editor.log，可能记录的是别的项目；
/// UE 用项目自己的 Saved\Logs 和 Saved\Crashes）。能归因到素材包的报错单列出来，
/// 常见问题带分步修复说明和一键按钮。
/// </summary>
public sealed partial class ProjectDiagnosisViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// A null or blank preferredLogPath leaves log location to the diagnostic service;
    /// forceAdvanceRound is passed on to the round evaluation; isManualRecheck enables the
    /// status-bar reset and the two recheck banners at the end.
    /// </summary>
    private async Task RunDiagnosisAsync(GameProject project, string? preferredLogPath,
        bool allowOtherProjectFallback, bool forceAdvanceRound = false, bool isManualRecheck = false)
    {
        var cts = new CancellationTokenSource();
        // Publishing the source lets Stop cancel it. The finally block clears the field only while
        // it still points to this source, so a newer scan's source is never wiped by an older one.
        _scanCts = cts;
        var ct = cts.Token;
        // Example: the first scan takes version 1 and a second click takes version 2; when the
        // first scan's await returns, 1 != 2, so it leaves the UI to the second scan.
        var version = ++_scanVersion;

        // These flags are reset so that only the flag chosen by BuildHeaderAndStats for this run
        // ends up true.
        IsScanning = true;
        IsStopped = false;
        IsOtherProjectNotice = false;
        IsNoLogFound = false;
        IsHealthyResult = false;

        // 手动“重新检查日志”是一次显式的重判：清掉上一轮残留在界面上的状态条 / 上一次点的卡片详情，避免上一轮的结果误导用户。
        if (isManualRecheck)
        {
            CloseStatus();
            OpenProblem = null;
        }

        // Old findings are cleared before the busy header appears, so cards from the previous run
        // never sit under the "analysing" title.
        ClearFindings();
        HeaderKind = "busy";
        HeaderTitle = "正在读取并分析项目日志…";
        HeaderSummary = "正在定位并分析项目的引擎和崩溃日志…";
        // With a chosen file such as C:\Logs\Editor.log, Path.GetFileName yields just "Editor.log"
        // for the detail line.
        ScanDetail = string.IsNullOrWhiteSpace(preferredLogPath)
            ? "正在定位最近的引擎日志与项目日志…"
            : $"正在读取 {Path.GetFileName(preferredLogPath)}…";
        Stats.Clear();

        try
        {
            // The library metadata is loaded before the background work starts, and it is only
            // consumed by the fallback analysis.
            var library = await LoadLibraryMetadataAsync();
            var (report, fallback, roundEval, precomputedResolutions) = await Task.Run(() =>
            {
                // 扫描已安装的编辑器放进 Task.Run，避免在 UI 线程上阻塞。
                var editors = InstalledEditors.Scan(EditorLocatorOptions.Default());
                // Passing the scanned editors as EditorsOverride makes log location use the same
                // editor snapshot that the fix-state evaluation below receives.
                var r = _diagnosticService.DiagnoseProject(project, new LogLocatorOptions { EditorsOverride = editors }, preferredLogPath,
                    allowOtherProjectFallback, null, ct);
                ErrorDoctorFallbackReport? fb = null;
                // Fallback analysis only runs when the status is DiagnosedWithIssues and at least
                // one of the three finding lists is non-empty; otherwise fb stays null, and
                // ApplyFallbackReport receives null.
                if (r.Status == ProjectLogStatus.DiagnosedWithIssues && (r.AttributedPackages.Count > 0 || r.Matches.Count > 0 || r.UnrecognizedErrors.Count > 0))
                {
                    fb = ErrorDoctorFallbackService.Analyze(project, r, library, null, null, ct);
                }

                // The round evaluation supplies CurrentRoundFixes for the fix evaluation and
                // LogUnchangedSinceFix for the recheck banners after ApplyReport.
                var rEval = ErrorDoctorRoundStore.EvaluateReport(project.Path, r, forceAdvanceRound);

                // 在后台线程预先评估每条诊断的修复状态，回到 UI 线程再应用，避免界面卡顿；也确保和上面读到的是同一个 editors 快照。
                var resolutions = EvaluateResolutionsCore(r.Project, r.Matches, editors, rEval.CurrentRoundFixes);
                return (r, fb, rEval, resolutions);
            }, ct);
            // A superseded scan or one finishing after the page went inactive returns here without
            // touching the UI; the finally block still runs.
            if (version != _scanVersion || !_isActive) return;

            // After the await this runs on the captured UI context, which ApplyReport requires.
            ApplyReport(report, fallback, roundEval, precomputedResolutions);

            // 手动重新检查、且日志自上次修复后没有变化时：若日志里的问题都已在项目中修复，
            // 提示只差重新打开项目验证；否则提醒先重新打开项目刷新日志。
            if (isManualRecheck
                && roundEval.LogUnchangedSinceFix
                && Matches.Count > 0
                && Matches.All(m => m.IsResolvedInProject)
                && UnrecognizedErrors.Count == 0
                && ApiHints.Count == 0)
            {
                ShowStatus(InfoBarSeverity.Success, "项目配置已经改好了",
                    $"尚未重新打开项目，日志文件还未刷新。现在可以直接点击「{OpenProjectButtonText}」验证。",
                    autoClear: true);
            }
            else if (isManualRecheck && roundEval.LogUnchangedSinceFix)
            {
                ShowStatus(InfoBarSeverity.Informational, "日志文件还没有新变化",
                    $"请先点击「{OpenProjectButtonText}」让引擎重新跑一遍刷新日志，再回来点「重新检查日志」。",
                    autoClear: true);
            }
        }
        catch (OperationCanceledException)
        {
            if (version == _scanVersion && _isActive)
            {
                IsStopped = true;
                HeaderKind = "stopped";
                HeaderTitle = "已停止分析";
                HeaderSummary = "可以点击右上角「重新检查日志」，或选择其他日志文件。";
                ScanDetail = "";
            }
        }
        catch (Exception ex)
        {
            if (version == _scanVersion && _isActive)
            {
                HeaderKind = "error";
                HeaderTitle = "分析日志时出了意外";
                HeaderSummary = ex.Message;
                ScanDetail = "";
            }
        }
        finally
        {
            // Clearing only this scan's own source keeps a newer scan stoppable.
            if (ReferenceEquals(_scanCts, cts)) _scanCts = null;
            // Only the current version turns IsScanning off, so a superseded scan finishing late
            // cannot hide the busy state of the scan that replaced it.
            if (version == _scanVersion) IsScanning = false;
            cts.Dispose();
        }
    }

    /// <summary>把一次诊断结果应用到界面上（必须在 UI 线程调用）。</summary>
    private void ApplyReport(ProjectLogDiagnosisReport report, ErrorDoctorFallbackReport? fallback,
        ErrorDoctorRoundEvaluation roundEval,
        IReadOnlyList<ErrorDoctorActionResolution>? precomputedResolutions = null)
    {
        // The report is kept so RefreshResolutionStatesAsync can rebuild the header later without
        // rescanning.
        _lastReport = report;
        _lastFallbackReport = fallback;

        // 日志来源列表
        _updatingCandidate = true;
        try
        {
            Candidates.Clear();
            foreach (var candidate in report.Candidates)
            {
                Candidates.Add(new DiagnosisLogCandidateItem(candidate));
            }
            OnPropertyChanged(nameof(HasCandidates));
            // The active log is found again by case-insensitive file path; with no active log, or
            // no candidate with that path, nothing is selected.
            SelectedCandidate = report.ActiveLog == null
                ? null
                : Candidates.FirstOrDefault(x => string.Equals(x.FilePath, report.ActiveLog.FilePath, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _updatingCandidate = false;
        }

        // 归因到素材包的报错
        foreach (var group in report.AttributedPackages)
        {
            AttributedPackages.Add(new DiagnosisAssetGroupItem(group));
        }

        // 常见问题匹配。precomputedResolutions 是后台线程预先评估好的修复状态；没传时不回写修复状态。
        for (var i = 0; i < report.Matches.Count; i++)
        {
            // Each card gets its precomputed fix state by index; when the list is missing or
            // shorter, the card keeps its unresolved defaults.
            var matchItem = BuildMatchItem(report.Project, report.Matches[i]);
            if (precomputedResolutions != null && i < precomputedResolutions.Count)
            {
                ApplyResolutionToMatchItem(matchItem, precomputedResolutions[i]);
            }
            Matches.Add(matchItem);
        }

        // 旧版 Unity API
        foreach (var hint in report.ApiHints)
        {
            // A SinceVersion such as "2020.1" becomes "自 Unity 2020.1 起"; a blank one gives an
            // empty label.
            ApiHints.Add(new ErrorDoctorApiHintItem(
                hint.OldApi,
                hint.NewApi,
                string.IsNullOrWhiteSpace(hint.SinceVersion) ? "" : $"自 Unity {hint.SinceVersion} 起",
                hint.Note ?? ""));
        }

        // 未识别的报错
        foreach (var error in report.UnrecognizedErrors)
        {
            UnrecognizedErrors.Add(new DiagnosisRawErrorItem(error));
        }

        // 工具侧兜底
        ApplyFallbackReport(fallback);

        // The header is built only after every collection is filled, because BuildHeaderAndStats
        // counts Matches, ApiHints, UnrecognizedErrors and AttributedPackages rather than the
        // report.
        NotifyCollectionProperties();
        BuildHeaderAndStats(report);

        // 应用本轮修复的评估结果
        ApplyRoundEvaluation(roundEval);
        _usage.TrackSelect("project_diagnosis");
    }

    /// <summary>根据诊断状态生成标题、摘要和统计标签。</summary>
    private void BuildHeaderAndStats(ProjectLogDiagnosisReport report)
    {
        // Clearing first matters because this method runs again from RefreshResolutionStatesAsync
        // on the same page state.
        Stats.Clear();
        // ActiveLog is null when findings come only from checking project files, hence the
        // fallback name.
        var logName = report.ActiveLog?.FileName ?? "项目配置文件";
        var sizeText = FormatBytes(report.FileSizeBytes);

        switch (report.Status)
        {
            case ProjectLogStatus.NoLogFound:
                IsNoLogFound = true;
                HeaderKind = "warn";
                HeaderTitle = "本地还没找到这个项目的日志文件";
                HeaderSummary = string.Equals(report.Project.Engine, "unreal", StringComparison.OrdinalIgnoreCase)
                    ? "没有在项目的 Saved\\Logs 或 Saved\\Crashes 里看到日志。用 UE 打开一次项目后就会生成，或者点右边「手动选日志文件」。"
                    : "没有在 Unity 默认日志目录或项目 Logs 里找到日志。用 Unity 打开一次后就会生成，或者点右边「手动选日志文件」。";
                Stats.Add(new CleanupStat("未找到日志", "warn"));
                break;

            case ProjectLogStatus.OtherProjectLog:
                IsOtherProjectNotice = true;
                var detected = report.ActiveLog?.DetectedProjectPath;
                // TrimEnd stops a path ending in a separator, such as D:\Projects\Demo\, from
                // giving an empty name instead of "Demo".
                var detectedName = string.IsNullOrWhiteSpace(detected) ? "另一个项目" : Path.GetFileName(detected.TrimEnd('\\', '/'));
                OtherProjectNoticeText = string.IsNullOrWhiteSpace(detected)
                    ? "Unity 共用同一个 Editor.log，当前里面记录的是另一个项目，所以先不把它算作当前项目的报错，免得误诊。"
                    : $"Unity 共用同一个 Editor.log，当前里面记录的是「{detectedName}」（{detected}），所以先不拿它的报错来套当前项目。";
                HeaderKind = "warn";
                HeaderTitle = "最新的 Unity Editor.log 属于另一个项目";
                HeaderSummary = "如果你想看刚才别的窗口留下的报错，可以点下方「仍然分析这份日志」，或右上角「手动选日志文件」。";
                Stats.Add(new CleanupStat($"{logName} · {sizeText}", "none"));
                Stats.Add(new CleanupStat("归属其他项目", "warn"));
                break;

            case ProjectLogStatus.Error:
                HeaderKind = "error";
                HeaderTitle = "没能读取这份日志文件";
                HeaderSummary = report.ErrorMessage ?? "读取日志时出现权限或文件系统错误。";
                Stats.Add(new CleanupStat("读取失败", "error"));
                break;

            case ProjectLogStatus.NoErrorsFound:
                IsHealthyResult = true;
                HeaderKind = "ok";
                HeaderTitle = "这份日志里没有发现明显报错";
                // The truncated wording tells the user that only the head and tail were read, with
                // the original file size alongside the line count.
                HeaderSummary = report.WasTruncated
                    ? $"已分析「{logName}」的开头与末尾（共 {report.TotalLinesRead:N0} 行，原文件 {sizeText}），没有发现报错或异常。如果报错在别的日志里，可以在上方切换日志文件。"
                    : $"已分析「{logName}」（共 {report.TotalLinesRead:N0} 行，{sizeText}），没有发现报错或异常。";
                Stats.Add(new CleanupStat($"{report.TotalLinesRead:N0} 行已检查", "ok"));
                Stats.Add(new CleanupStat("0 条报错", "ok"));
                break;

            case ProjectLogStatus.DiagnosedWithIssues:
            {
                // All counts come from the cards, so a fix state updated by
                // RefreshResolutionStatesAsync changes the header without a new scan.
                var totalHits = Matches.Sum(m => m.HitCount);
                var resolvedCount = Matches.Count(m => m.IsResolvedInProject);
                var unresolvedCount = Matches.Count - resolvedCount;
                var configCheckHit = Matches.Any(m => m.IsConfigCheckMatch);
                var hasAnyApiHint = ApiHints.Count > 0;
                var hasAnyUnrecognizedError = UnrecognizedErrors.Count > 0;

                // 日志里的问题都已在项目中修复、只差重新打开项目验证时，优先显示这一状态。
                if (Matches.Count > 0 && unresolvedCount == 0 && !hasAnyUnrecognizedError && !hasAnyApiHint)
                {
                    HeaderKind = "ok";
                    HeaderTitle = $"日志中的 {Matches.Count} 类问题均已在项目中修复";
                    HeaderSummary = report.ActiveLog != null
                        ? $"项目配置已修改完成。当前日志「{logName}」是上次启动时留下的旧记录，点击「{OpenProjectButtonText}」验证后就会刷新。"
                        : $"项目配置已修改完成，点击「{OpenProjectButtonText}」验证即可。";
                    Stats.Add(new CleanupStat($"{Matches.Count} 类已在项目中修复", "ok"));
                    Stats.Add(new CleanupStat("待打开项目验证", "none"));
                }
                else
                {
                    // Example: 3 cards with 2 resolved gives "已修复 2 / 3 类问题，还有 1 类待处理". With
                    // unresolvedCount 0 here, what remains are raw errors or API hints, hence the
                    // second wording.
                    if (resolvedCount > 0)
                    {
                        HeaderKind = "warn";
                        HeaderTitle = unresolvedCount > 0
                            ? $"已修复 {resolvedCount} / {Matches.Count} 类问题，还有 {unresolvedCount} 类待处理"
                            : $"已修复 {resolvedCount} 类常见问题，仍有其他异常待查看";
                    }
                    else
                    {
                        // In this branch nothing is resolved; a run with only API hints is treated
                        // as a warning, while cards or raw errors make it an error.
                        var hasUnresolvedMatch = Matches.Count > 0 || UnrecognizedErrors.Count > 0;
                        HeaderKind = hasUnresolvedMatch ? "error" : "warn";
                        // The title names the most specific finding type present, in the order
                        // rule cards, then raw errors, then API hints.
                        HeaderTitle = Matches.Count > 0
                            ? $"找到 {Matches.Count} 类常见问题（共 {totalHits} 处）"
                            : UnrecognizedErrors.Count > 0
                                ? $"找到 {UnrecognizedErrors.Count} 条暂未识别的报错"
                                : $"发现 {ApiHints.Count} 处旧版 Unity 接口用法";
                    }

                    var summary = new StringBuilder();
                    if (report.ActiveLog != null)
                    {
                        summary.Append($"已读取「{logName}」（{report.TotalLinesRead:N0} 行，{sizeText}");
                        if (report.WasTruncated)
                        {
                            summary.Append("；原日志超过 8 MB，已采样开头和末尾 8 MB");
                        }
                        summary.Append("）。");
                        if (configCheckHit)
                        {
                            summary.Append(" 同时已核对项目配置文件当前状态。");
                        }
                        // This note appears when the user forced analysis of a log that was
                        // detected as another project's.
                        if (report.ActiveLog.Ownership == ProjectLogOwnership.OtherProject)
                        {
                            summary.Append(" 注意：你选择了查看归属于其他 Unity 项目的日志。");
                        }
                    }
                    else
                    {
                        // Without an active log, these findings can only come from checking the
                        // .uproject file directly, as the text says.
                        summary.Append("当前还没有生成引擎日志，以下问题是通过直接检查项目配置文件（.uproject）发现的。");
                    }
                    HeaderSummary = summary.ToString();

                    // Each chip is added only when its count is non-zero, so a run with only raw
                    // errors shows only that chip.
                    if (resolvedCount > 0)
                    {
                        Stats.Add(new CleanupStat($"{resolvedCount} 类已在项目中修复", "ok"));
                    }
                    if (unresolvedCount > 0)
                    {
                        Stats.Add(new CleanupStat($"{unresolvedCount} 类待处理", "error"));
                    }
                    if (AttributedPackages.Count > 0)
                    {
                        Stats.Add(new CleanupStat($"关联 {AttributedPackages.Count} 个素材包/目录", "warn"));
                    }
                    if (ApiHints.Count > 0)
                    {
                        Stats.Add(new CleanupStat($"{ApiHints.Count} 处旧版接口提示", "warn"));
                    }
                    if (UnrecognizedErrors.Count > 0)
                    {
                        Stats.Add(new CleanupStat($"{UnrecognizedErrors.Count} 条未识别报错", "warn"));
                    }
                }
                break;
            }
        }
    }

    /// <summary>把一条诊断结果做成界面卡片项，修复动作按当前项目的引擎解析。</summary>
    private DiagnosisMatchItem BuildMatchItem(GameProject project, LogDiagnosedMatch diagnosed)
    {
        var match = diagnosed.Match;
        var rule = match.Rule;
        // Any engine string other than "unity" is labelled UE.
        var ruleEngineIsUnity = string.Equals(rule.Engine, "unity", StringComparison.OrdinalIgnoreCase);
        var steps = new List<ErrorDoctorStepItem>(rule.Steps.Count);
        for (var i = 0; i < rule.Steps.Count; i++)
        {
            // Steps are numbered from 1, and the final one is flagged so the view can treat it as
            // the last step.
            steps.Add(new ErrorDoctorStepItem(i + 1, rule.Steps[i], i == rule.Steps.Count - 1));
        }

        // The action is checked against the project's engine, not the rule's; a mismatch gives an
        // empty action and the card shows text only.
        var (resolvedAction, resolvedButton) = ResolveActionForProject(project, rule.Action, rule.ActionLabel);

        var versionNote = FormatVersionRange(rule.Versions);

        // A match with no hit line numbers whose matched lines all have non-positive line numbers
        // came from a project-file check, not the log; with no matched lines at all, All is true,
        // so the empty hit list alone decides.
        var configCheckMatch = match.HitLineNumbers.Count == 0
            && match.MatchedLines.All(l => l.LineNumber <= 0);
        // Example: HitCount 4 gives "出现 4 次", while a single hit reads "日志发现".
        var badgeText = configCheckMatch
            ? "项目配置发现"
            : match.HitCount > 1 ? $"出现 {match.HitCount} 次" : "日志发现";

        // Only the first three matched lines are shown as samples.
        var sampleLines = match.MatchedLines.Take(3).Select(l => new DiagnosisSampleLineItem(l.LineNumber, l.LineText, l.AssetPath)).ToList();
        // Line texts and asset paths are merged, blanks dropped and exact duplicates removed, in
        // the same way as EvaluateResolutionsCore, so initial and later evaluations see the same
        // inputs.
        var matchedLogLines = match.MatchedLines.Select(l => l.LineText)
            .Concat(match.AllAssetPaths)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Tags for imported packages get a prefix and a flag so the view can tell them from plain
        // folders.
        var relatedPackageTags = diagnosed.RelatedPackages.Select(g => new DiagnosisRulePackageTag(
            g.OriginKind == AssetOriginKind.ImportedPackage ? $"导入包：{g.OwnerName}" : g.OwnerName,
            g.OriginKind == AssetOriginKind.ImportedPackage)).ToList();

        return new DiagnosisMatchItem
        {
            Id = rule.Id,
            EngineLabel = ruleEngineIsUnity ? "Unity" : "UE",
            IsUnity = ruleEngineIsUnity,
            Category = rule.Category,
            Title = rule.Title,
            MatchBadge = badgeText,
            IsConfigCheckMatch = configCheckMatch,
            HitCount = match.HitCount,
            Cause = rule.Cause,
            VersionNote = versionNote,
            HasVersionNote = !string.IsNullOrEmpty(versionNote),
            Steps = steps,
            RelatedPackageTags = relatedPackageTags,
            HasRelatedPackages = relatedPackageTags.Count > 0,
            SampleLines = sampleLines,
            HasSampleLines = sampleLines.Count > 0,
            MatchedLogLines = matchedLogLines,
            ActionKey = resolvedAction,
            ActionParam = rule.ActionParam ?? "",
            OriginalActionButtonText = resolvedButton,
            ActionButtonText = resolvedButton,
            HasAction = !string.IsNullOrEmpty(resolvedAction),
        };
    }

    /// <summary>批量评估一组诊断项的修复状态；纯计算版本，可以脱离 UI 线程调用。</summary>
    private static List<ErrorDoctorActionResolution> EvaluateResolutionsCore(
        GameProject project,
        IReadOnlyList<LogDiagnosedMatch> matches,
        InstalledEditors? editors,
        IReadOnlyList<string>? currentRoundFixes)
    {
        // The result has exactly one entry per match, in order, which the index pairing in
        // ApplyReport depends on.
        var result = new List<ErrorDoctorActionResolution>(matches.Count);
        foreach (var diagnosed in matches)
        {
            var action = diagnosed.Match.Rule.Action;
            // A rule without an action is recorded as unresolved with empty texts, and
            // CanStillInvoke is kept true.
            if (string.IsNullOrWhiteSpace(action))
            {
                // 规则没有修复动作时记为未修复
                result.Add(new ErrorDoctorActionResolution(false, "", "", "", CanStillInvoke: true));
                continue;
            }

            var matchedLogLines = diagnosed.Match.MatchedLines.Select(l => l.LineText)
                .Concat(diagnosed.Match.AllAssetPaths)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Here the rule's raw action is evaluated, not the engine-filtered one that the card
            // stores.
            result.Add(ErrorDoctorFixService.EvaluateActionResolution(
                project,
                action,
                diagnosed.Match.Rule.ActionParam,
                matchedLogLines,
                editors,
                currentRoundFixes));
        }
        return result;
    }

    /// <summary>在后台线程评估所有诊断项的修复状态后，把结果应用回 UI 线程（必须在 UI 线程调用）。</summary>
    private async Task RefreshResolutionStatesAsync(GameProject project)
    {
        // 在 UI 线程取快照，避免 await 后跨线程访问集合导致逻辑竞态
        var snapshot = Matches.Select(m => (m.HasAction, m.ActionKey, m.ActionParam, m.MatchedLogLines)).ToList();

        var results = await Task.Run(() =>
        {
            // Editors are rescanned and the round fixes reloaded, so a fix made since the scan is
            // reflected; a missing round store gives null fixes.
            var editors = InstalledEditors.Scan(EditorLocatorOptions.Default());
            var roundFixes = ErrorDoctorRoundStore.Load(project.Path)?.CurrentRoundFixes;
            var list = new List<ErrorDoctorActionResolution>(snapshot.Count);
            foreach (var (hasAction, actionKey, actionValue, matchedLogLines) in snapshot)
            {
                // HasAction is false when the action was dropped for the project's engine, so such
                // cards get the unresolved placeholder.
                if (!hasAction)
                {
                    list.Add(new ErrorDoctorActionResolution(false, "", "", "", CanStillInvoke: true));
                    continue;
                }
                list.Add(ErrorDoctorFixService.EvaluateActionResolution(project, actionKey, actionValue, matchedLogLines, editors, roundFixes));
            }
            return list;
        });

        // Bounding by both counts keeps the loop in range if Matches changed while the evaluation
        // ran.
        for (var i = 0; i < Matches.Count && i < results.Count; i++)
        {
            ApplyResolutionToMatchItem(Matches[i], results[i]);
        }

        // 状态横幅的标题 / 统计也要跟着重算一次，否则横幅摘要可能与卡片显示打架。
        if (_lastReport != null)
        {
            // Rebuilding from the stored report recounts resolved cards, so the banner agrees with
            // the updated cards.
            BuildHeaderAndStats(_lastReport);
        }
    }

    /// <summary>把单条修复评估结果回写卡片项（必须在 UI 线程调用）。</summary>
    private static void ApplyResolutionToMatchItem(DiagnosisMatchItem item, ErrorDoctorActionResolution resolution)
    {
        item.IsResolvedInProject = resolution.IsResolvedInProject;
        item.ResolvedBadgeText = resolution.BadgeText;
        item.ResolvedDetailText = resolution.DetailText;
        item.CanStillInvokeAction = resolution.CanStillInvoke;
        // A resolution's own button text wins; otherwise an unresolved card goes back to its
        // original text, and a resolved card without text keeps its current text.
        if (!string.IsNullOrWhiteSpace(resolution.ButtonText))
        {
            item.ActionButtonText = resolution.ButtonText;
        }
        else if (!resolution.IsResolvedInProject)
        {
            item.ActionButtonText = item.OriginalActionButtonText;
        }
    }

    /// <summary>
    /// 只保留适用于当前项目引擎的修复动作：引擎不匹配时清空动作（只显示文字说明），与引擎无关的动作始终保留。
    /// </summary>
    private static (string Action, string Button) ResolveActionForProject(GameProject project, string action, string? recommendedLabel)
    {
        // 规则自带标签时优先用它，没带标签时才退到固定文案。
        static string Label(string? ruleLabel, string fallback) =>
            string.IsNullOrWhiteSpace(ruleLabel) ? fallback : ruleLabel;
        // A project whose engine is neither "unity" nor "unreal" gets no engine-specific action at
        // all.
        var unity = string.Equals(project.Engine, "unity", StringComparison.OrdinalIgnoreCase);
        var unreal = string.Equals(project.Engine, "unreal", StringComparison.OrdinalIgnoreCase);
        switch (action)
        {
            case "unity.fixPinkMaterials":
                return unity ? (action, Label(recommendedLabel, "去修复粉色材质")) : ("", "");
            case "unity.switchPipeline":
                return unity ? (action, Label(recommendedLabel, "去切换渲染管线")) : ("", "");
            case "unity.setActiveInputHandling.both":
                return unity ? (action, Label(recommendedLabel, "开启新旧输入兼容")) : ("", "");
            case "unity.addMissingPackage":
                return unity ? (action, Label(recommendedLabel, "补装缺失官方包")) : ("", "");
            case "unity.movePackageScriptsOut":
                return unity ? (action, Label(recommendedLabel, "预览并移出报错脚本")) : ("", "");
            case "unity.deleteLibrary":
                return unity ? (action, Label(recommendedLabel, "清理项目缓存（Library）")) : ("", "");
            case "unity.deletePackageCache":
                return unity ? (action, Label(recommendedLabel, "清理包缓存（PackageCache）")) : ("", "");
            case "ue.setEngineAssociation":
                return unreal ? (action, Label(recommendedLabel, "切换 UE 版本")) : ("", "");
            case "ue.disableMissingPlugin":
                return unreal ? (action, Label(recommendedLabel, "预览并禁用缺失插件")) : ("", "");
            // These three tool actions are kept for every engine.
            case "import.check":
                return (action, Label(recommendedLabel, "打开导入前体检"));
            case "tool.cacheCleanup":
                return (action, Label(recommendedLabel, "去清理项目缓存"));
            case "tool.normalFlip":
                return (action, Label(recommendedLabel, "去翻转法线凹凸方向"));
            // Unknown action keys give an empty action, so the card has no button.
            default:
                return ("", "");
        }
    }

    /// <summary>把版本范围格式化成一句人话（如“常见于 2021 ～ 2023”）。</summary>
    private static string FormatVersionRange(ErrorVersionRange? versions)
    {
        // Example: From "2021" with a blank To gives "常见于 2021 及以上版本"; both blank gives "", so the
        // card hides the note.
        if (versions is null)
        {
            return "";
        }
        var hasFrom = !string.IsNullOrWhiteSpace(versions.From);
        var hasTo = !string.IsNullOrWhiteSpace(versions.To);
        if (hasFrom && hasTo)
        {
            return $"常见于 {versions.From} ～ {versions.To}";
        }
        if (hasFrom)
        {
            return $"常见于 {versions.From} 及以上版本";
        }
        if (hasTo)
        {
            return $"常见于 {versions.To} 及以下版本";
        }
        return "";
    }

    /// <summary>
    /// Cancelling the current token makes RunDiagnosisAsync end in its cancellation branch, which
    /// shows the stopped header.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        CancelScan();
    }

    /// <summary>
    /// The command is enabled only while a scan is marked as running.
    /// </summary>
    private bool CanStop() => IsScanning;
}
