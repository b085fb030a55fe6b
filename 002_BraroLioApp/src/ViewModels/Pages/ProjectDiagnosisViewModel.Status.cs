using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// The page's shared helpers (status, unavailable state, scan cancel) and the rescan commands that
/// the other pieces of this view model call.
/// </summary>
public sealed partial class ProjectDiagnosisViewModel
{
    [RelayCommand(CanExecute = nameof(CanRescan))]
    private async Task RescanAsync()
    {
        var project = Project;
        if (project is null)
        {
            return;
        }

        // The selected log is read again; a log that belongs to another project keeps the
        // other-project fallback allowed.
        await RunDiagnosisAsync(project, SelectedCandidate?.FilePath,
            SelectedCandidate?.Ownership == ProjectLogOwnership.OtherProject, false, true);
    }

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RecheckNextRoundAsync() => RescanAsync();

    /// <summary>
    /// A log picked from the candidate list is diagnosed at once; a selection set from code while
    /// ApplyReport fills the list is not.
    /// </summary>
    partial void OnSelectedCandidateChanged(DiagnosisLogCandidateItem? value)
    {
        if (_updatingCandidate || value is null || Project is null || IsScanning)
        {
            return;
        }

        _ = RunDiagnosisAsync(Project, value.FilePath, true, false, false);
    }

    partial void OnRoundHistorySummaryChanged(string value) => OnPropertyChanged(nameof(HasRoundHistorySummary));

    partial void OnAllScriptsIneligibleNoteChanged(string value) => OnPropertyChanged(nameof(HasAllScriptsIneligibleNote));

    /// <summary>
    /// The .uproject edit that points the project at the installed engine the plan recommends.
    /// Without a recommended engine nothing can be proposed.
    /// </summary>
    private static Task<UeVersionMismatchPlan> ResolveUeVersionMismatchPlanAsync(GameProject project) => Task.Run(() =>
    {
        var plan = ErrorDoctorFixService.PlanUeEngineAssociation(project);
        var proposed = plan.Options.FirstOrDefault(o => o.IsRecommended);
        if (!plan.CanApply || proposed is null)
        {
            return new UeVersionMismatchPlan(null, null, plan.BlockedReason, plan.RelativeFilePath ?? "");
        }

        var edit = ErrorDoctorFixService.BuildUeEngineAssociationEdit(plan, proposed.VersionKey);
        return new UeVersionMismatchPlan(edit, proposed.VersionKey,
            edit.AlreadySatisfied ? edit.AlreadySatisfiedReason : edit.BlockedReason, edit.RelativeFilePath);
    });

    private sealed record UeVersionMismatchPlan(ErrorDoctorTextEditPlan? Edit, string? ProposedAssociation, string? BlockedReason, string RelativeFilePath)
    {
        public bool CanApply => Edit is { CanApply: true };
        public string Title => Edit?.Title ?? "";
        public string Summary => Edit?.Summary ?? "";
        public string BeforeLabel => Edit?.BeforeLabel ?? "";
        public string AfterLabel => Edit?.AfterLabel ?? "";
    }

    /// <summary>
    /// These flags are computed from the collections, so they are raised by hand after the
    /// collections are refilled or cleared.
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

    /// <summary>The running scan owns its source and disposes it; this only cancels it.</summary>
    private void CancelScan() => _scanCts?.Cancel();

    /// <summary>
    /// Puts the page in its unavailable state and drops the project, the last report and the
    /// recorded fixes, so nothing from the earlier project stays usable.
    /// </summary>
    private void ShowUnavailable(SymbolRegular symbol, string title, string text)
    {
        CancelScan();
        Project = null;
        _lastReport = null;
        LastFixes.Clear();
        OnPropertyChanged(nameof(HasLastFixes));
        ApplyRoundEvaluation(null);
        IsScanning = false;
        IsUnavailable = true;
        UnavailableSymbol = symbol;
        UnavailableTitle = title;
        UnavailableText = text;
        ClearFindings();
    }

    /// <summary>
    /// Keeps the last status on the page and shows it through the app-wide notification, which
    /// closes by itself; the inline bar stays closed.
    /// </summary>
    private void ShowStatus(InfoBarSeverity severity, string title, string message, bool autoClear = false)
    {
        StatusSeverity = severity;
        StatusTitle = title;
        StatusMessage = message;
        IsStatusOpen = false;
        AppNotification.ShowStatus(severity, title, message);
    }

    private void CloseStatus() => IsStatusOpen = false;

    /// <summary>Same units as the fallback cards: 1,572,864 bytes gives "1.5 MB", 200 bytes "1 KB".</summary>
    private static string FormatBytes(long bytes) => DiagnosisPackageFallbackItem.FormatBytes(bytes);
}
