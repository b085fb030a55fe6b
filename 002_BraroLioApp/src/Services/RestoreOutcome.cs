namespace BraroLio.App.Services;

/// <summary>The result of a restore, carried as one value.</summary>
public readonly record struct RestoreOutcome(
    bool Succeeded,
    string Title,
    string Summary,
    Wpf.Ui.Controls.InfoBarSeverity Severity);
