using BraroLio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroLio.App.Services;

/// <summary>「更新说明」对话框的内容：一个版本的说明，以及更早的版本。</summary>
public sealed class WhatsNewDialogModel
{
    public WhatsNewDialogModel(string dialogTitle, ReleaseNoteEntry entry, IReadOnlyList<ReleaseNoteEntry> earlier, bool showGoToStoreAction)
    {
        DialogTitle = dialogTitle;
        Entry = entry;
        EarlierHistory = earlier;
        ShowGoToStoreAction = showGoToStoreAction;
    }

    public string DialogTitle { get; }

    public ReleaseNoteEntry Entry { get; }

    public IReadOnlyList<ReleaseNoteEntry> EarlierHistory { get; }

    public bool HasEarlierHistory => EarlierHistory.Count > 0;

    /// <summary>有新版本可装时，对话框的主按钮是「前往下载」。</summary>
    public bool ShowGoToStoreAction { get; }
}

/// <summary>强制更新对话框的内容；<see cref="StatusHint"/> 显示上一次前往更新的结果。</summary>
public sealed partial class ForceUpdateDialogModel : ObservableObject
{
    public ForceUpdateDialogModel(string currentVersion, string latestVersion, string summary)
    {
        CurrentVersion = currentVersion;
        LatestVersion = latestVersion;
        Summary = summary;
    }

    public string CurrentVersion { get; }

    public string LatestVersion { get; }

    public string Summary { get; }

    public bool HasSummary => Summary.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusHint))]
    private string _statusHint = "";

    public bool HasStatusHint => StatusHint.Length > 0;
}

/// <summary>前往更新的结果。</summary>
public sealed record StoreUpdateOutcome(bool InstalledCompleted, bool UsedStoreInApp, string StatusMessage);
