/*
 * Opens the feedback dialog for a page, pre-filled with a diagnostic summary and a sanitized
 * title. A success toast is shown when the dialog reports true. Initialize must run first, or
 * OpenAsync returns without doing anything.
 */
using System;
using System.Threading.Tasks;
using BraroLio.App.ViewModels;
using BraroLio.Core.Localization;
using BraroLio.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BraroLio.App.Services;

public static class AppFeedback
{
    /// <summary>
    /// Null until Initialize is called.
    /// </summary>
    private static IServiceProvider? _services;

    public static void Initialize(IServiceProvider services) => _services = services;

    public static async Task OpenAsync(
        string pageName,
        string initialType = "bug",
        string? initialTitle = null,
        string? issueSummary = null)
    {
        if (_services is null)
            return;
        var dialogs = _services.GetRequiredService<IDialogService>();
        var remote = _services.GetRequiredService<BraroLio.Core.Services.RemoteContentService>();
        var usage = _services.GetRequiredService<FeatureUsageTracker>();
        var summary = DiagnosticContextRecorder.BuildSummary(pageName, issueSummary);
        // A null title becomes empty before sanitizing. The summary combines the page name with
        // the optional issue text.
        var model = new FeedbackDialogViewModel(
            remote,
            usage,
            initialType,
            DiagnosticContextRecorder.Sanitize(initialTitle ?? string.Empty),
            string.Empty,
            summary);
        // A false result, such as a cancelled dialog, shows no toast.
        if (await dialogs.ShowFeedbackAsync(model))
            AppNotification.ShowToast(Wpf.Ui.Controls.InfoBarSeverity.Success, mr.alz.LR(), mr.alz.Lr(), true);
    }
}
