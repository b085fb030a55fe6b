/*
 * Holds the state of a fix confirmation dialog: init-only texts with Has* flags that hide empty
 * sections, an optional list of check items, and an optional group of radio options. The caller
 * fills both collections and then calls AttachHandlers. That call wires the item change events so
 * the counts, summary text, warning and CanConfirm are re-announced, and CanConfirmChanged is
 * raised for the dialog. The caller reads the chosen keys through SelectedRadioKey and
 * GetSelectedCheckKeys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 修复确认窗口的上下文：方块一句话、路径、前后对比文案、若干说明行、移出后果文案。
/// </summary>
public sealed class ErrorDoctorFixConfirmation : ObservableObject, IConfirmationValidatable
{
    /// <summary>
    /// Raised after every change to a check item's checked state and whenever a radio option
    /// becomes selected, but not when an option is deselected.
    /// </summary>
    public event EventHandler? CanConfirmChanged;

    public string IntroText { get; init; } = "";
    public string CountText { get; init; } = "";
    public string FilePath { get; init; } = "";
    public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);

    public string BeforeLabel { get; init; } = "";
    public string AfterLabel { get; init; } = "";
    public bool HasDiff => !string.IsNullOrWhiteSpace(BeforeLabel) || !string.IsNullOrWhiteSpace(AfterLabel);

    public string DiffNote { get; init; } = "";
    public bool HasDiffNote => !string.IsNullOrWhiteSpace(DiffNote);

    public string RadioSectionTitle { get; init; } = "";
    public ObservableCollection<ErrorDoctorRadioOption> RadioOptions { get; } = new();
    public bool HasRadioOptions => RadioOptions.Count > 0;

    public string CheckSectionTitle { get; init; } = "";
    public ObservableCollection<ErrorDoctorCheckItem> CheckItems { get; } = new();
    public bool HasCheckItems => CheckItems.Count > 0;
    /// <summary>
    /// Only warns when there are check items, so a dialog without a check list never shows the
    /// warning.
    /// </summary>
    public bool ShowEmptySelectionWarning => HasCheckItems && CheckedCount == 0;

    public string EmptySelectionWarning { get; init; } = "至少勾选 1 项后再执行。";

    /// <summary>
    /// This is recounted on every read, so it has no stored value that could fall out of sync.
    /// </summary>
    public int CheckedCount => CheckItems.Count(c => c.IsChecked);
    public string SelectionSummaryText => HasCheckItems ? $"已选 {CheckedCount} / {CheckItems.Count} 项" : "";

    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public bool HasNotes => Notes.Count > 0;

    public string ConsequenceTitle { get; init; } = "移出后会带来的影响";
    public string ConsequenceText { get; init; } = "";
    public bool HasConsequence => !string.IsNullOrWhiteSpace(ConsequenceText);

    /// <summary>
    /// The check rule is applied first, then the radio rule; for example, three unchecked items
    /// give false, and with no checks and no radios the result is true.
    /// </summary>
    public bool CanConfirm
    {
        get
        {
            if (HasCheckItems && CheckedCount == 0)
            {
                return false;
            }

            if (HasRadioOptions)
            {
                return RadioOptions.Any(r => r.IsSelected);
            }

            return true;
        }
    }

    public string? SelectedRadioKey => RadioOptions.FirstOrDefault(r => r.IsSelected)?.Key;

    public IReadOnlyList<string> GetSelectedCheckKeys() =>
        CheckItems.Where(c => c.IsChecked).Select(c => c.Key).ToList();

    /// <summary>
    /// Call this once, after both collections are filled; items added later are not wired, and a
    /// second call attaches duplicate handlers that raise every notification twice.
    /// </summary>
    public void AttachHandlers()
    {
        foreach (var item in CheckItems)
        {
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(ErrorDoctorCheckItem.IsChecked))
                {
                    return;
                }

                OnPropertyChanged(nameof(CheckedCount));
                OnPropertyChanged(nameof(SelectionSummaryText));
                OnPropertyChanged(nameof(ShowEmptySelectionWarning));
                OnPropertyChanged(nameof(CanConfirm));
                CanConfirmChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        foreach (var option in RadioOptions)
        {
            option.PropertyChanged += (_, e) =>
            {
                // Deselection events are ignored, so setting other options to false below does not
                // re-enter this logic.
                if (e.PropertyName != nameof(ErrorDoctorRadioOption.IsSelected)
                    || !option.IsSelected)
                {
                    return;
                }

                // Mutual exclusion is enforced here by clearing every other selected option when
                // one becomes selected.
                foreach (var other in RadioOptions)
                {
                    if (!ReferenceEquals(other, option) && other.IsSelected)
                    {
                        other.IsSelected = false;
                    }
                }

                OnPropertyChanged(nameof(SelectedRadioKey));
                OnPropertyChanged(nameof(CanConfirm));
                CanConfirmChanged?.Invoke(this, EventArgs.Empty);
            };
        }
    }
}

/// <summary>换版本修复窗口的单选行（互斥，同一时刻只有一行被选中）。</summary>
public sealed partial class ErrorDoctorRadioOption : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string Subtitle { get; init; } = "";
    public string Badge { get; init; } = "";

    /// <summary>
    /// Setting this alone does not clear the other options; that only happens once the owning
    /// confirmation has attached its handlers.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);
}

public sealed partial class ErrorDoctorCheckItem : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string Subtitle { get; init; } = "";
    public string Badge { get; init; } = "";
    public bool IsWarningBadge { get; init; }

    /// <summary>
    /// Changes to this are counted by the owning confirmation only after AttachHandlers has run.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
}
