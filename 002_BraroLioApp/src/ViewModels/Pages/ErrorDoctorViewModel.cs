/*
 * Turns the text a user pastes, plus an optional engine filter, into a list of possible causes for
 * an error. Changing the query or the engine reruns RunDiagnosis, and so does an update to
 * ErrorDoctorCatalog. RunDiagnosis asks the catalog's current matcher for a result and rebuilds
 * the bound collections and flags from it. Each match row can carry an action key: RunAction
 * either opens a tool page directly or raises ActionProjectPickRequested, and after a project is
 * chosen, OpenProjectLogsAsync routes it. Usage telemetry for a diagnosis is debounced on a
 * background task, through a shared cancellation slot and the signature of the last tracked
 * result.
 */
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Views.Pages;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using System.Windows;
using BraroLio.App.Services;
using Wpf.Ui;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ErrorDoctorViewModel : ObservableObject
{
    private readonly INavigationService navigation;
    private readonly ProjectStore projectStore;
    private readonly ProjectDiagnosisViewModel projectDiagnosis;
    private readonly CacheCleanupViewModel cleanup;
    private readonly ImportCheckViewModel importCheck;
    private readonly MaterialRepairViewModel materialRepair;
    private readonly PipelineSwitchViewModel pipelineSwitch;
    private readonly IDialogService _dialogs;
    private readonly RemoteContentService _remoteContent;
    private readonly FeatureUsageTracker usage;
    /// <summary>
    /// Holds the cancellation source of the pending debounced usage report. It is shared between
    /// UI-thread calls and the background task that releases it.
    /// </summary>
    private CancellationTokenSource? _usageDebounceCts;
    /// <summary>
    /// Signature of the last diagnosis that was actually reported, so an identical result is not
    /// reported twice. The background task writes it, and an empty result resets it to null.
    /// </summary>
    private string? _lastTrackedDiagnosisSignature;
    /// <summary>
    /// Sample queries shown when no engine is selected. SampleQueries picks one of these three
    /// lists from SelectedEngine.
    /// </summary>
    private readonly static IReadOnlyList<string> AllSampleQueries = new[]
    {
        "材质变粉",
        "中文变方块",
        "输入报错",
        "CS0246",
        "UE 资源版本太新",
        "ExitCode=25"
    };

    private readonly static IReadOnlyList<string> UnitySampleQueries = new[]
    {
        "材质变粉",
        "中文变方块",
        "输入报错",
        "CS0246",
        "安全模式",
        "法线反了"
    };

    private readonly static IReadOnlyList<string> UnrealSampleQueries = new[]
    {
        "UE 资源版本太新",
        "ExitCode=25",
        "缺少插件",
        "蓝图编译报错",
        "贴图模糊",
        "D3D Device Removed"
    };

    /// <summary>
    /// Any change reruns RunDiagnosis through OnQueryTextChanged, and it also raises a change
    /// notification for HasQuery.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuery))]
    private string _queryText = "";

    /// <summary>
    /// Holds "", "unity" or "unreal" once it has passed through NormalizeEngine. The empty string
    /// means all engines and is passed to the matcher as null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllEngine))]
    [NotifyPropertyChangedFor(nameof(IsUnityEngine))]
    [NotifyPropertyChangedFor(nameof(IsUnrealEngine))]
    [NotifyPropertyChangedFor(nameof(SampleQueries))]
    private string _selectedEngine = "";

    [ObservableProperty]
    private bool _isRecognized;

    [ObservableProperty]
    private bool _usedFallback;

    [ObservableProperty]
    private bool _isEmptyState = true;

    [ObservableProperty]
    private bool _hasMatches;

    [ObservableProperty]
    private bool _hasApiHints;

    [ObservableProperty]
    private bool _hasExtractedPaths;

    [ObservableProperty]
    private bool _hasCopyFeedback;

    [ObservableProperty]
    private string _resultSummaryText = "";

    [ObservableProperty]
    private string _fallbackTitle = "";

    [ObservableProperty]
    private string _copyFeedbackText = "";

    /// <summary>
    /// Fixed default prompt for the project picker.
    /// </summary>
    [ObservableProperty]
    private string _pickerHint = "选一个项目，分析它的引擎和崩溃日志。";

    [ObservableProperty]
    private bool _showPickerHint;

    /// <summary>
    /// Set while RunDiagnosis runs. A call that arrives meanwhile returns at once, whether it comes
    /// from a change handler or from a catalog refresh.
    /// </summary>
    private bool _isDiagnosing;

    public ObservableCollection<ErrorDoctorMatchItem> Matches { get; } = new();

    public ObservableCollection<ErrorDoctorApiHintItem> ApiHints { get; } = new();

    public ObservableCollection<ErrorDoctorStepItem> FallbackSteps { get; } = new();

    public ObservableCollection<string> ExtractedPaths { get; } = new();

    public ErrorDoctorViewModel(
        INavigationService navigation,
        ProjectStore projectStore,
        ProjectDiagnosisViewModel projectDiagnosis,
        CacheCleanupViewModel cleanup,
        ImportCheckViewModel importCheck,
        MaterialRepairViewModel materialRepair,
        PipelineSwitchViewModel pipelineSwitch,
        IDialogService dialogs,
        RemoteContentService remoteContent,
        FeatureUsageTracker usage)
    {
        this.navigation = navigation;
        this.projectStore = projectStore;
        this.projectDiagnosis = projectDiagnosis;
        this.cleanup = cleanup;
        this.importCheck = importCheck;
        this.materialRepair = materialRepair;
        this.pipelineSwitch = pipelineSwitch;
        _dialogs = dialogs;
        _remoteContent = remoteContent;
        this.usage = usage;

        // Subscribes to a static event, so a catalog update reruns whatever search is currently
        // shown.
        ErrorDoctorCatalog.Updated += OnCatalogUpdated;
    }

    private void OnCatalogUpdated(object? sender, EventArgs e)
    {
        // The catalog event may fire off the UI thread. Bound collections must be changed on the
        // dispatcher's thread, so the refresh runs inline only when there is no dispatcher or the
        // caller already has access.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshSearchResultsFromCatalog();
            return;
        }

        dispatcher.BeginInvoke(RefreshSearchResultsFromCatalog);
    }

    private void RefreshSearchResultsFromCatalog()
    {
        // Skips the refresh when the box is empty or blank, because there is no shown result to
        // update, and also while a diagnosis is already running.
        if (!HasQuery || _isDiagnosing)
        {
            return;
        }

        RunDiagnosis();
    }

    public bool HasQuery => !string.IsNullOrWhiteSpace(QueryText);

    public bool IsAllEngine => SelectedEngine == "";

    public bool IsUnityEngine => SelectedEngine == "unity";

    public bool IsUnrealEngine => SelectedEngine == "unreal";

    public IReadOnlyList<string> SampleQueries => SelectedEngine switch
    {
        "unity" => UnitySampleQueries,
        "unreal" => UnrealSampleQueries,
        _ => AllSampleQueries
    };

    public event EventHandler<ErrorDoctorActionPickRequest>? ActionProjectPickRequested;

    public async Task<IReadOnlyList<GameProject>> GetProjectChoicesAsync(string? engineFilter = null)
    {
        // Loads every stored project, then keeps only those whose Engine equals the filter
        // ignoring case. A null or blank filter keeps all of them.
        var all = await projectStore.GetAllAsync(default);
        if (!string.IsNullOrWhiteSpace(engineFilter))
        {
            all = all.Where(p => string.Equals(p.Engine, engineFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return ProjectPickerModel.Sort(all);
    }

    public Task OpenProjectLogsAsync(GameProject project, ErrorDoctorActionPickRequest? pendingAction = null)
    {
        // The pink-material and pipeline-switch actions skip log reading: the chosen project is
        // prepared on its tool page, and the app navigates straight there.
        if (pendingAction?.ActionKey == "unity.fixPinkMaterials")
        {
            materialRepair.Prepare(project.Id);
            navigation.NavigateWithHierarchy(typeof(MaterialRepairPage));
            return Task.CompletedTask;
        }

        if (pendingAction?.ActionKey == "unity.switchPipeline")
        {
            pipelineSwitch.Prepare(project.Id);
            navigation.NavigateWithHierarchy(typeof(PipelineSwitchPage));
            return Task.CompletedTask;
        }

        // Every other case, including a null pendingAction, goes through project diagnosis with
        // the action key and parameter (both may be null), flagged as coming from here.
        return projectDiagnosis.ConfirmReadLogsAndNavigateAsync(
            project.Id,
            pendingAction?.ActionKey,
            pendingAction?.ActionParam,
            fromErrorDoctor: true);
    }

    public void GoToProjects()
    {
        navigation.Navigate(typeof(ProjectsPage));
    }

    partial void OnQueryTextChanged(string value)
    {
        RunDiagnosis();
    }

    partial void OnSelectedEngineChanged(string value)
    {
        RunDiagnosis();
    }

    public void OpenSearch(string query, string? engine = null)
    {
        if (engine is not null)
        {
            // A null engine leaves the current filter alone, while any other value is normalized,
            // so an unknown name becomes "" (all engines).
            SelectedEngine = NormalizeEngine(engine);
        }

        QueryText = query;
        // The generated QueryText setter only fires its change handler when the value differs, so
        // this explicit call makes sure the same query is still diagnosed again.
        RunDiagnosis();
    }

    [RelayCommand]
    private void SetEngine(string engine)
    {
        SelectedEngine = NormalizeEngine(engine);
    }

    [RelayCommand]
    private void ApplySample(string sample)
    {
        // Blank samples are ignored, so the current query is kept.
        if (!string.IsNullOrWhiteSpace(sample))
        {
            QueryText = sample;
        }
    }

    [RelayCommand]
    private void ClearQuery()
    {
        QueryText = "";
        // Clearing the text also hides any earlier copy message; the diagnosis that follows resets
        // the results to the empty state.
        HasCopyFeedback = false;
    }

    [RelayCommand]
    private void CopyCompactError()
    {
        // An empty engine is sent as null. If the sanitizer returns blank text, nothing is copied
        // and no message is shown.
        var text = FeedbackSanitizer.BuildCompactErrorSummary(
            QueryText,
            string.IsNullOrEmpty(SelectedEngine) ? null : SelectedEngine);

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Clipboard.SetText can throw when another process holds the clipboard. Any exception is
        // caught and shown as a busy-clipboard message instead.
        try
        {
            Clipboard.SetText(text);
            CopyFeedbackText = "已复制精简报错信息";
            HasCopyFeedback = true;
        }
        catch
        {
            CopyFeedbackText = "剪贴板暂时被其他程序占用，没复制成功";
            HasCopyFeedback = true;
        }
    }

    [RelayCommand]
    private async Task SubmitUnrecognizedErrorAsync()
    {
        // The query is sanitized before it goes into the feedback draft's title and body. The body
        // starts with an engine header line, but stays empty when the sanitized text is blank.
        var sanitized = FeedbackSanitizer.SanitizeForErrorReport(QueryText);
        var title = FeedbackSanitizer.BuildErrorRuleTitle(sanitized);
        var engineLabel = SelectedEngine switch
        {
            "unity" => "Unity",
            "unreal" => "Unreal Engine",
            _ => "未指定引擎"
        };
        var content = string.IsNullOrWhiteSpace(sanitized)
            ? string.Empty
            : $"[引擎] {engineLabel}\n\n{sanitized}";

        var draft = new FeedbackDialogViewModel(_remoteContent, usage, "error_rule", title, content);
        // The thank-you notice is shown only when the dialog reports that the feedback was
        // submitted.
        var submitted = await _dialogs.ShowFeedbackAsync(draft);
        if (submitted)
        {
            await DialogService.ShowNoticeAsync(
                "已收到报错补充",
                "感谢提交，补充解决方案后会自动更新到报错医生。");
        }
    }

    [RelayCommand]
    private void CopySummary(ErrorDoctorMatchItem? item)
    {
        if (item is null)
        {
            return;
        }

        // Builds a plain-text summary: a header with engine, category, title and rule id, then the
        // cause, then one numbered line per step, joined with the platform newline.
        var lines = new List<string>
        {
            $"[{item.EngineLabel} · {item.Category}] {item.Title}（{item.Id}）",
            $"原因：{item.Cause}",
            "怎么解决："
        };

        foreach (var step in item.Steps)
        {
            lines.Add($"{step.Number}. {step.Text}");
        }

        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            CopyFeedbackText = $"已复制“{item.Title}”的处理步骤";
            HasCopyFeedback = true;
        }
        catch
        {
            CopyFeedbackText = "剪贴板暂时被其他程序占用，没复制成功";
            HasCopyFeedback = true;
        }
    }

    [RelayCommand]
    private void RunAction(ErrorDoctorMatchItem? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.ActionKey))
        {
            return;
        }

        // Tool actions navigate without needing a project. Project-specific actions raise
        // ActionProjectPickRequested, with an engine filter ("unity" or "unreal") and a prompt
        // that embeds the rule title.
        switch (item.ActionKey)
        {
            case "import.check":
                importCheck.Prepare(null, null, null);
                navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
                break;
            case "tool.cacheCleanup":
                cleanup.Prepare(null);
                navigation.NavigateWithHierarchy(typeof(CacheCleanupPage));
                break;
            case "tool.normalFlip":
                navigation.NavigateWithHierarchy(typeof(NormalFlipPage));
                break;
            case "unity.fixPinkMaterials":
                ActionProjectPickRequested?.Invoke(
                    this,
                    new ErrorDoctorActionPickRequest(item.ActionKey, item.ActionParam, "unity", $"选一个 Unity 项目，直接前往修复「{item.Title}」"));
                break;
            case "unity.switchPipeline":
                ActionProjectPickRequested?.Invoke(
                    this,
                    new ErrorDoctorActionPickRequest(item.ActionKey, item.ActionParam, "unity", "选一个 Unity 项目，直接前往切换渲染管线"));
                break;
            case "unity.setActiveInputHandling.both":
            case "unity.addMissingPackage":
            case "unity.movePackageScriptsOut":
            case "unity.deleteLibrary":
            case "unity.deletePackageCache":
                ActionProjectPickRequested?.Invoke(
                    this,
                    new ErrorDoctorActionPickRequest(item.ActionKey, item.ActionParam, "unity", $"选一个 Unity 项目，再预览并处理「{item.Title}」"));
                break;
            case "ue.setEngineAssociation":
            case "ue.disableMissingPlugin":
                ActionProjectPickRequested?.Invoke(
                    this,
                    new ErrorDoctorActionPickRequest(item.ActionKey, item.ActionParam, "unreal", $"选一个 UE 项目，再预览并处理「{item.Title}」"));
                break;
            default:
                // An unknown key returns here, so no usage is recorded for it.
                return;
        }
        // Reached only after one of the known keys was handled.
        usage.TrackRun("error_doctor.action", "ok");
    }

    private void RunDiagnosis()
    {
        if (_isDiagnosing)
        {
            return;
        }

        _isDiagnosing = true;
        try
        {
            HasCopyFeedback = false;
            // The matcher is read from the catalog on each run, so results always come from the
            // latest catalog.
            var engine = string.IsNullOrEmpty(SelectedEngine) ? null : SelectedEngine;
            var result = ErrorDoctorCatalog.CurrentMatcher.Diagnose(QueryText, engine);

            // All four collections are emptied before the result is looked at, so nothing is left
            // over from the previous query.
            Matches.Clear();
            ApiHints.Clear();
            FallbackSteps.Clear();
            ExtractedPaths.Clear();

            if (result.IsEmpty)
            {
                // An empty result cancels any pending usage report and forgets the last signature.
                // A later non-empty query is then reported even if it matches the one reported
                // before.
                _usageDebounceCts?.Cancel();
                _lastTrackedDiagnosisSignature = null;
                IsEmptyState = true;
                IsRecognized = false;
                UsedFallback = false;
                HasMatches = false;
                HasApiHints = false;
                HasExtractedPaths = false;
                ResultSummaryText = "";
                FallbackTitle = "";
                return;
            }

            IsEmptyState = false;
            // Shows at most the first five paths the matcher extracted.
            foreach (var path in result.ExtractedPaths.Take(5))
            {
                ExtractedPaths.Add(path);
            }

            HasExtractedPaths = ExtractedPaths.Count > 0;

            foreach (var hint in result.ApiHints)
            {
                ApiHints.Add(new ErrorDoctorApiHintItem(
                    hint.OldApi,
                    hint.NewApi,
                    string.IsNullOrWhiteSpace(hint.SinceVersion) ? "" : $"自 Unity {hint.SinceVersion} 起",
                    hint.Note ?? ""));
            }

            HasApiHints = ApiHints.Count > 0;

            foreach (var match in result.Matches)
            {
                Matches.Add(CreateMatchItem(match));
            }

            HasMatches = Matches.Count > 0;
            IsRecognized = result.IsRecognized;
            UsedFallback = result.UsedFallback;

            if (result.UsedFallback)
            {
                // If the matcher gives no fallback title, a default "not recognized yet" title is
                // used.
                FallbackTitle = string.IsNullOrWhiteSpace(result.FallbackTitle)
                    ? "这条报错暂时没认出来"
                    : result.FallbackTitle;
                // Fallback steps are numbered from 1, and only the final one is flagged as last.
                // With three steps, the numbers are 1, 2, 3 and only step 3 is flagged.
                for (var i = 0; i < result.FallbackSteps.Count; i++)
                {
                    FallbackSteps.Add(new ErrorDoctorStepItem(
                        i + 1,
                        result.FallbackSteps[i],
                        i == result.FallbackSteps.Count - 1));
                }

                ResultSummaryText = "暂时没认出这条报错";
            }
            else
            {
                FallbackTitle = "";
                // The summary depends on which lists have items. For example, 2 matches and 0
                // hints gives the "possible causes" text with 2; when both are empty, the summary
                // is blank.
                ResultSummaryText = (HasMatches, HasApiHints) switch
                {
                    (true, true) => $"找到 {Matches.Count} 条可能原因，以及 {ApiHints.Count} 处旧版接口对照",
                    (true, false) => $"找到 {Matches.Count} 条可能原因",
                    (false, true) => $"找到 {ApiHints.Count} 处旧版接口对照",
                    _ => ""
                };
            }

            // The query is trimmed before it is passed on, so surrounding whitespace does not
            // change the signature's length field.
            ScheduleDiagnosisUsageTrack(
                SelectedEngine,
                QueryText.Trim(),
                result.UsedFallback,
                Matches.Count,
                ApiHints.Count);
        }
        finally
        {
            // Cleared in finally, so an exception from the matcher cannot leave later diagnoses
            // blocked.
            _isDiagnosing = false;
        }
    }

    private void ScheduleDiagnosisUsageTrack(
        string engine,
        string query,
        bool usedFallback,
        int matchCount,
        int apiHintCount)
    {
        // The signature holds the query's length, not its text. For example, engine "unity", query
        // "CS0246", no fallback, 2 matches and 0 hints give "unity:6:1:2:0"; here 1 means fallback
        // was not used.
        var signature = $"{engine}:{query.Length}:{(usedFallback ? 0 : 1)}:{matchCount}:{apiHintCount}";
        if (string.Equals(signature, _lastTrackedDiagnosisSignature, StringComparison.Ordinal))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        // The new source goes into the shared slot through CancellationSlot.Replace, so each new
        // diagnosis takes over the debounce.
        CancellationSlot.Replace(ref _usageDebounceCts, cts);
        var ct = cts.Token;

        // The report waits 1200 ms. If the token is cancelled first, Task.Delay throws
        // OperationCanceledException, which is swallowed, so only results that stay on screen for
        // the full delay are recorded.
        _ = Task.Run(async () =>
        {
            // This task owns the source and disposes it on exit. The finally block releases the
            // shared slot only through CancellationSlot.Release with this task's own source.
            using var _ = cts;
            try
            {
                await Task.Delay(1200, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                _lastTrackedDiagnosisSignature = signature;
                usage.TrackSelect("error_doctor");
                // A fallback result is recorded as "fail" and a recognized one as "ok".
                usage.TrackRun("error_doctor", usedFallback ? "fail" : "ok");
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                CancellationSlot.Release(ref _usageDebounceCts, cts);
            }
        });
    }

    private static ErrorDoctorMatchItem CreateMatchItem(ErrorDoctorMatch match)
    {
        var rule = match.Rule;
        // Copies the rule's steps into items numbered from 1, flagging the final step so the view
        // can treat it differently.
        var steps = new List<ErrorDoctorStepItem>(rule.Steps.Count);
        for (var i = 0; i < rule.Steps.Count; i++)
        {
            steps.Add(new ErrorDoctorStepItem(i + 1, rule.Steps[i], i == rule.Steps.Count - 1));
        }

        // The badge comes from MatchKind. Any kind other than LogPattern or ApiUpgrade gets the
        // symptom-match badge.
        var matchBadge = match.MatchKind switch
        {
            ErrorMatchKind.LogPattern => "匹配到报错",
            ErrorMatchKind.ApiUpgrade => "旧版接口对照",
            _ => "按现象匹配"
        };

        var matchedPreview = "";
        // The preview shows up to two matched lines, each prefixed with its line number when that
        // number is positive. When no lines matched, a LogPattern match instead shows up to three
        // fragments joined with the ideographic enumeration comma; otherwise the preview stays
        // empty.
        if (match.MatchedLines.Count > 0)
        {
            matchedPreview = string.Join(Environment.NewLine,
                match.MatchedLines.Take(2).Select(l =>
                    l.LineNumber > 0 ? $"第 {l.LineNumber} 行：{l.LineText}" : l.LineText));
        }
        else if (match.MatchKind == ErrorMatchKind.LogPattern && match.MatchedFragments.Count > 0)
        {
            matchedPreview = "匹配内容：" + string.Join("、", match.MatchedFragments.Take(3));
        }

        var versionNote = FormatVersionRange(rule.Versions);
        // An action key the app does not recognize comes back as an empty key, so HasAction is
        // false and no button is offered.
        var (actionKey, actionButtonText) = ResolveAvailableAction(rule.Action, rule.ActionLabel);

        return new ErrorDoctorMatchItem
        {
            Id = rule.Id,
            EngineLabel = string.Equals(rule.Engine, "unreal", StringComparison.OrdinalIgnoreCase) ? "UE" : "Unity",
            IsUnity = !string.Equals(rule.Engine, "unreal", StringComparison.OrdinalIgnoreCase),
            Category = rule.Category,
            Title = rule.Title,
            MatchBadge = matchBadge,
            Cause = rule.Cause,
            VersionNote = versionNote,
            HasVersionNote = !string.IsNullOrEmpty(versionNote),
            MatchedLinePreview = matchedPreview,
            HasMatchedPreview = !string.IsNullOrEmpty(matchedPreview),
            Steps = steps,
            ActionKey = actionKey,
            ActionParam = rule.ActionParam ?? "",
            ActionButtonText = actionButtonText,
            HasAction = !string.IsNullOrEmpty(actionKey)
        };
    }

    private static (string ActionKey, string ActionText) ResolveAvailableAction(string? action, string? recommendedLabel)
    {
        // Uses the rule's label when it is given, otherwise the fallback. The project-picking
        // prefix is added unless the label already contains it, so it is never doubled.
        string WithProject(string fallback)
        {
            var label = string.IsNullOrWhiteSpace(recommendedLabel) ? fallback : recommendedLabel;
            return label.Contains("选项目", StringComparison.Ordinal) ? label : $"选项目：{label}";
        }

        switch (action)
        {
            // The three tool actions need no project and get no prefix. The rule label is used as
            // given, or a default text when it is blank.
            case "import.check":
                return (action, string.IsNullOrWhiteSpace(recommendedLabel) ? "打开导入前体检" : recommendedLabel);
            case "tool.cacheCleanup":
                return (action, string.IsNullOrWhiteSpace(recommendedLabel) ? "去清理缓存" : recommendedLabel);
            case "tool.normalFlip":
                return (action, string.IsNullOrWhiteSpace(recommendedLabel) ? "去翻转法线凹凸方向" : recommendedLabel);
            // For example, "unity.deleteLibrary" with no label becomes its fallback text with the
            // project prefix in front.
            case "unity.fixPinkMaterials":
                return (action, WithProject("修复粉色材质"));
            case "unity.switchPipeline":
                return (action, WithProject("切换渲染管线"));
            case "unity.setActiveInputHandling.both":
                return (action, WithProject("开启新旧输入兼容"));
            case "unity.addMissingPackage":
                return (action, WithProject("补装缺失官方包"));
            case "unity.movePackageScriptsOut":
                return (action, WithProject("移出报错脚本"));
            case "unity.deleteLibrary":
                return (action, WithProject("清理项目缓存"));
            case "unity.deletePackageCache":
                return (action, WithProject("清理扩展包缓存"));
            case "ue.setEngineAssociation":
                return (action, WithProject("切换 UE 版本"));
            case "ue.disableMissingPlugin":
                return (action, WithProject("禁用缺失插件"));
            // Null or unknown actions give an empty key and empty button text.
            default:
                return ("", "");
        }
    }

    private static string FormatVersionRange(ErrorVersionRange? versions)
    {
        if (versions is null)
        {
            return "";
        }

        // Blank bounds count as missing. From "2021.3" with no To gives the "2021.3 and above"
        // wording, and two blank bounds give "".
        var hasFrom = !string.IsNullOrWhiteSpace(versions.From);
        var hasTo = !string.IsNullOrWhiteSpace(versions.To);
        return (hasFrom, hasTo) switch
        {
            (true, true) => $"常见于 {versions.From} ～ {versions.To}",
            (true, false) => $"常见于 {versions.From} 及以上版本",
            (false, true) => $"常见于 {versions.To} 及以下版本",
            _ => ""
        };
    }

    private static string NormalizeEngine(string? engine)
    {
        // Trims and lowercases the name, so " UE " and "Unreal" both map to "unreal". Null or
        // anything unrecognized maps to "", which means all engines.
        return engine?.Trim().ToLowerInvariant() switch
        {
            "unity" => "unity",
            "unreal" or "ue" => "unreal",
            _ => ""
        };
    }
}
