/*
 * Polls a Unity import every three seconds and reports its state through a callback until the
 * import measures complete, the project goes from in use to free, a picked-backup import stops
 * changing for 45 seconds, the caller cancels, or two hours pass. Giving up or cancelling ends the
 * watch without a final report. The file also formats progress text, names the editor from the
 * engine field, and opens a project only when no in-use reason is found, turning each launch
 * result or exception into an info-bar outcome.
 */
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.App.Services;

/// <summary>
/// Tracks a picked import until it is complete, the editor lets go of the project, or the watch gives up.
/// </summary>
public static class ImportFollowUp
{
    /// <summary>
    /// Delay between polls; each poll measures progress and checks in-use state on a pool thread.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PickedSettle = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(2);

    public static async Task WatchUnityAsync(ImportBackupRecord record, GameProject project,
        bool dialogMode, Action<UnityImportWatchUpdate> report, CancellationToken cancellationToken)
    {
        var start = DateTime.Now;
        var everLocked = false;
        // -1 differs from any count of zero or more, so the first poll always counts as a change
        // and resets lastChanged.
        var lastWritten = -1;
        var lastChanged = DateTime.Now;

        // When the loop ends by time or cancellation, nothing more is reported, so the last update
        // seen was Writing or Waiting.
        while (DateTime.Now - start < GiveUpAfter)
        {
            try { await Task.Delay(Interval, cancellationToken); }
            catch (OperationCanceledException) { break; }

            UnityImportProgress progress;
            bool locked;
            try
            {
                (progress, locked) = await Task.Run(() =>
                    (UnityImportWatch.Measure(record), ProjectUsageChecker.FindInUseReason(project) != null),
                    cancellationToken);
            }
            catch (OperationCanceledException) { break; }
            // The token given to Task.Run only stops the work from starting; this drops a result
            // that finished after cancellation.
            if (cancellationToken.IsCancellationRequested) break;

            // Stays true once any poll has seen the project in use.
            everLocked |= locked;
            if (progress.Written != lastWritten)
            {
                lastWritten = progress.Written;
                lastChanged = DateTime.Now;
            }

            if (progress.Complete)
            {
                report(new UnityImportWatchUpdate(UnityImportWatchState.Done, progress));
                return;
            }
            // Closed means the editor held the project at some point and has released it before
            // the import measured complete.
            if (everLocked && !locked)
            {
                report(new UnityImportWatchUpdate(UnityImportWatchState.Closed, progress));
                return;
            }
            // A picked backup never takes a lock; once writing has settled for 45 s, it is final.
            if (dialogMode && progress.Written > 0 && DateTime.Now - lastChanged >= PickedSettle)
            {
                report(new UnityImportWatchUpdate(UnityImportWatchState.Done, progress));
                return;
            }
            // Waiting until at least one item is written, Writing after that.
            report(new UnityImportWatchUpdate(
                progress.Written > 0 ? UnityImportWatchState.Writing : UnityImportWatchState.Waiting, progress));
        }
    }

    /// <summary>
    /// Only Waiting has its own text; Writing, Done and Closed all read like "Restoring… 12 of 40."
    /// </summary>
    public static string ProgressText(UnityImportWatchUpdate update, bool dialogMode) =>
        update.State switch
        {
            UnityImportWatchState.Waiting => dialogMode ? "Restoring…" : "Waiting for Unity to open your project… put it back where it was, then open it in Unity; the restore finishes there",
            _ => $"Restoring… {update.Progress.Written} of {update.Progress.Total}.",
        };

    /// <summary>
    /// Any engine other than "unity" is the Unreal Editor.
    /// </summary>
    public static string EditorName(GameProject project) =>
        project.Engine == "unity" ? "Unity" : "Unreal Editor";

    /// <summary>The editor's own check, then launch.</summary>
    public static async Task<OpenProjectOutcome> OpenProjectAsync(
        ProjectLauncher launcher, GameProject project, string? alreadyOpenHint = null)
    {
        var editor = EditorName(project);
        // Any non-null reason blocks the launch.
        var reason = await Task.Run(() => ProjectUsageChecker.FindInUseReason(project));
        if (reason != null)
            return new OpenProjectOutcome(Wpf.Ui.Controls.InfoBarSeverity.Informational,
                editor + " is already in use",
                alreadyOpenHint ?? (project.Engine == "unity" ? "Switch to Unity Hub." : "Switch to Unreal Editor."), null);
        try
        {
            var result = await launcher.LaunchAsync(project);
            // A failed launch passes its Problem as the outcome's fourth value; the success and
            // in-use outcomes pass null there.
            if (!result.Succeeded)
                return new OpenProjectOutcome(Wpf.Ui.Controls.InfoBarSeverity.Warning, "Not started", "Not started", result.Problem);
            return new OpenProjectOutcome(Wpf.Ui.Controls.InfoBarSeverity.Success,
                $"Opening in {result.EditorLabel}: {project.Name}.", "The project will open shortly.", null);
        }
        catch (Exception error)
        {
            // Exceptions from the launch become an Error outcome carrying their message instead of
            // propagating.
            return new OpenProjectOutcome(Wpf.Ui.Controls.InfoBarSeverity.Error, "Could not open the project", "Could not open the project: " + error.Message, null);
        }
    }
}
