/*
 * Holds the observable state of the diagnosis page view model, plus a few helpers that reset or
 * report that state. The CommunityToolkit source generator turns each `[ObservableProperty]` field
 * into a public property. Changing that property also raises change notifications for the computed
 * properties named in `NotifyPropertyChangedFor`, and re-queries `CanExecute` on the commands
 * named in `NotifyCanExecuteChangedFor`. Because of this, the bindings and button enablement stay
 * in step with the busy, unavailable and round flags. `ShowUnavailable` clears the project,
 * report, fixes and findings in one pass, and `ShowStatus` forwards messages to the app-wide
 * notification service.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.App.Services;
using BraroLio.Core.Diagnostics;
using BraroLio.Core.Games;
using BraroLio.Core.Projects;
using WpfUi = Wpf.Ui;
using WpfIo = System.IO;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 「诊断日志」页面：扫描项目依赖包中的脚本，分析报错日志，定位问题源并一键处理。
/// </summary>
public sealed partial class ProjectDiagnosisViewModel
{
    // ── 可观察状态 ─────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectName))]
    [NotifyPropertyChangedFor(nameof(ProjectSubtitle))]
    [NotifyPropertyChangedFor(nameof(ProjectPath))]
    [NotifyPropertyChangedFor(nameof(ProjectPipeline))]
    [NotifyPropertyChangedFor(nameof(OpenProjectButtonText))]
    [NotifyCanExecuteChangedFor(nameof(OpenProjectCommand))]
    [NotifyCanExecuteChangedFor(nameof(PickLogFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand))]
    private GameProject? _project;

    /// <summary>
    /// While a scan runs, this flag re-evaluates nearly every command's `CanExecute`, so rescan,
    /// log picking and all fix actions lock together. A new command that must not run mid-scan has
    /// to be listed here as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProjectCard))]
    [NotifyPropertyChangedFor(nameof(ShowRescanButton))]
    [NotifyPropertyChangedFor(nameof(ShowContentArea))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    [NotifyPropertyChangedFor(nameof(IsBusyWorking))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand))]
    [NotifyCanExecuteChangedFor(nameof(PickLogFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ForceAnalyzeOtherProjectCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecheckNextRoundCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunMatchActionCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreFixCommand))]
    [NotifyCanExecuteChangedFor(nameof(MovePackageScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveAllProjectScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveWholePackageOutCommand))]
    private bool _isScanning;

    /// <summary>
    /// Drives the same four visibility properties as `IsScanning` but no commands, so the layout
    /// switches while command enablement is left to the other flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProjectCard))]
    [NotifyPropertyChangedFor(nameof(ShowRescanButton))]
    [NotifyPropertyChangedFor(nameof(ShowContentArea))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    private bool _isUnavailable;

    [ObservableProperty]
    private bool _isStopped;

    [ObservableProperty]
    private bool _isOpeningProject;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorDoctorNavButtonText))]
    [NotifyPropertyChangedFor(nameof(ErrorDoctorNavToolTip))]
    private bool _fromErrorDoctor;

    /// <summary>
    /// Feeds `IsBusyWorking` together with `IsScanning`, but only gates the fix-related commands.
    /// Rescan and log picking stay governed by `IsScanning`.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusyWorking))]
    [NotifyCanExecuteChangedFor(nameof(RunMatchActionCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreFixCommand))]
    [NotifyCanExecuteChangedFor(nameof(MovePackageScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveAllProjectScriptsOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveWholePackageOutCommand))]
    private bool _isFixing;

    [ObservableProperty]
    private string _headerKind;

    [ObservableProperty]
    private string _headerTitle;

    [ObservableProperty]
    private string _headerSummary;

    [ObservableProperty]
    private string _scanDetail;

    [ObservableProperty]
    private WpfUi.Controls.SymbolRegular _unavailableSymbol;

    [ObservableProperty]
    private string _unavailableTitle;

    [ObservableProperty]
    private string _unavailableText;

    [ObservableProperty]
    private bool _isStatusOpen;

    [ObservableProperty]
    private WpfUi.Controls.InfoBarSeverity _statusSeverity;

    [ObservableProperty]
    private string _statusTitle;

    [ObservableProperty]
    private string _statusMessage;

    /// <summary>
    /// `HasOpenProblem` is computed from this value, so it is re-announced whenever the problem
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenProblem))]
    private EditorProblem? _openProblem;

    /// <summary>
    /// Changing the selected log also re-evaluates whether `RevealActiveLogCommand` can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveLog))]
    [NotifyCanExecuteChangedFor(nameof(RevealActiveLogCommand))]
    private DiagnosisLogCandidateItem? _selectedCandidate;

    [ObservableProperty]
    private bool _isOtherProjectNotice;

    [ObservableProperty]
    private string _otherProjectNoticeText;

    [ObservableProperty]
    private bool _isNoLogFound;

    [ObservableProperty]
    private bool _isHealthyResult;

    /// <summary>
    /// The round number feeds the badge text, badge and banner visibility, and the next-round
    /// button caption, so all four refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundBadgeText))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBadge))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    [NotifyPropertyChangedFor(nameof(NextRoundButtonText))]
    private int _roundNumber;

    /// <summary>
    /// Both the badge and the banner visibility depend on whether a recheck is pending.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRoundBadge))]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    private bool _isAwaitingRecheck;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRoundBanner))]
    private bool _isRoundHealthyCompleted;

    [ObservableProperty]
    private bool _logUnchangedWarning;

    [ObservableProperty]
    private string _roundBannerTitle;

    [ObservableProperty]
    private string _roundBannerBody;

    [ObservableProperty]
    private string _roundHistorySummary;

    /// <summary>
    /// `HasFallbackSection` depends on this flag, so it is re-announced whenever the flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFallbackSection))]
    private bool _showAllScriptsFallback;

    [ObservableProperty]
    private string _allScriptsFallbackTitle;

    [ObservableProperty]
    private string _allScriptsFallbackSummary;

    /// <summary>
    /// The `Has*` properties are computed from collections, and the generator cannot see collection
    /// edits. Call this after filling or clearing findings so the bound sections show or hide.
    /// </summary>
    private void NotifyCollectionProperties()
    {
        OnPropertyChanged(nameof(HasAttributedPackages));
        OnPropertyChanged(nameof(HasMatches));
        OnPropertyChanged(nameof(HasApiHints));
        OnPropertyChanged(nameof(HasUnrecognizedErrors));
        OnPropertyChanged(nameof(HasPackageFallbacks));
        OnPropertyChanged(nameof(HasFallbackSection));
    }

    // ── 进行中（扫描 / 重新扫描）────────────────────────────────────────

    private void CancelScan() => CancellationTokenSourceExtensions.Dispose(ref _scanCts);

    /// <summary>
    /// Setting `Project` to null first lets its generated notifications refresh the project card
    /// texts and disable the project-bound commands.
    /// </summary>
    private void ShowUnavailable(WpfUi.Controls.SymbolRegular symbol, string title, string text)
    {
        Project = null;
        _lastReport = null;
        // `Clear` alone does not notify the computed `HasLastFixes`, so it is raised by hand on
        // the next line.
        LastFixes.Clear();
        OnPropertyChanged(nameof(HasLastFixes));
        // Passes null so the round state is evaluated with no report.
        ApplyRoundEvaluation(null);
        // Clearing `IsScanning` before setting `IsUnavailable` drops the busy state and re-enables
        // commands before the unavailable view appears.
        IsScanning = false;
        IsUnavailable = true;
        UnavailableSymbol = symbol;
        UnavailableTitle = title;
        UnavailableText = text;
        ClearFindings();
    }

    // ── 通用 ───────────────────────────────────────────────────────────

    private void ShowStatus(WpfUi.Controls.InfoBarSeverity severity, string title, string message,
        bool scrollToTop = false)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        // The title, message and severity are kept on the view model, but the inline bar stays
        // closed and display goes through `AppNotification`.
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    private void CloseStatus() => IsStatusOpen = false;

    /// <summary>
    /// Uses 1024-based units and caps at MB. For example, 1023 gives "1023 B", 1536 gives "1.5 KB",
    /// and 3 GiB gives "3072.0 MB". `F1` formatting uses the current culture's decimal separator.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
