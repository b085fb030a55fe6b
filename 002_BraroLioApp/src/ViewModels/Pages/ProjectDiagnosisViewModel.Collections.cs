/*
 * Clears the diagnosis finding collections and the all-scripts fallback banner text, forgets the
 * last fallback report, then raises collection notifications so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class ProjectDiagnosisViewModel
{
    private void ClearFindings()
    {
        AttributedPackages.Clear();
        Matches.Clear();
        ApiHints.Clear();
        UnrecognizedErrors.Clear();
        PackageFallbacks.Clear();
        ShowAllScriptsFallback = false;
        AllScriptsFallbackTitle = "";
        AllScriptsFallbackSummary = "";
        AllScriptsIneligibleNote = "";
        _lastFallbackReport = null;
        NotifyCollectionProperties();
    }
}
