/*
 * Holds the asset library page's bindable state as observable properties: library counts, filter,
 * sort and search inputs, result and hint text, drag and selection state, inline edit buffers and
 * intake flags. The toolkit's source generator supplies the backing storage and change
 * notification for each partial property. NotifyPropertyChangedFor attributes also raise
 * notifications for derived properties such as ShowMissingHint or ShowDetail, so bindings to them
 * refresh when an input changes. AllowNull lets bindings assign null to string setters declared
 * non-nullable.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.App.Naming;
using BraroLio.App.Stores;
using BraroLio.App.Thumbnails;
using BraroLio.Core.Engines;
using BraroLio.Core.Security;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetLibraryViewModel : ObservableObject, INavigationAware, IDisposable
{
    /// <summary>
    /// The four counts notify only their own bindings; none of them raises a notification for any
    /// derived property.
    /// </summary>
    [ObservableProperty]
    public partial int UnityCount { get; set; }

    [ObservableProperty]
    public partial int UnrealCount { get; set; }

    [ObservableProperty]
    public partial int OtherCount { get; set; }

    [ObservableProperty]
    public partial int FavoriteCount { get; set; }

    [ObservableProperty]
    public partial AssetFilter Filter { get; set; }

    /// <summary>
    /// SelectedType starts from a string literal, while SelectedSort starts from a GUIStrings
    /// constant; neither raises any dependent notification.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedType { get; set; } = "全部";

    [ObservableProperty]
    [AllowNull]
    public partial string SelectedSort { get; set; } = GUIStrings.Library.SortAlphabetical;

    [ObservableProperty]
    [AllowNull]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsSearching { get; set; }

    /// <summary>
    /// Flipping ShowNoResult also notifies ShowDiscoverSearchPrompt and ShowDiscoverFilterPrompt,
    /// so both prompts re-evaluate with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDiscoverSearchPrompt))]
    [NotifyPropertyChangedFor(nameof(ShowDiscoverFilterPrompt))]
    public partial bool ShowNoResult { get; set; }

    [ObservableProperty]
    [AllowNull]
    public partial string NoResultText { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string DiscoverSearchButtonText { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string ResultCountText { get; set; } = string.Empty;

    /// <summary>
    /// Changing OldCardsWithoutPreview or IsOldCardsHintDismissed raises no notification for
    /// ShowOldCardsHint; of the properties here, only IsIntaking notifies that hint.
    /// </summary>
    [ObservableProperty]
    public partial int OldCardsWithoutPreview { get; set; }

    [ObservableProperty]
    public partial bool IsOldCardsHintDismissed { get; set; }

    /// <summary>
    /// ShowSourceNotice is notified from here and from IsIntaking.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSourceNotice))]
    public partial bool IsSourceNoticeDismissed { get; set; }

    /// <summary>
    /// ShowMissingHint is notified by four inputs: MissingCount, IsMissingHintDismissed, IsLocating
    /// and IsIntaking. Only MissingCount also notifies HasMissing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint))]
    [NotifyPropertyChangedFor(nameof(HasMissing))]
    public partial int MissingCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint))]
    public partial bool IsMissingHintDismissed { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint))]
    public partial bool IsLocating { get; set; }

    [ObservableProperty]
    [AllowNull]
    public partial string LocateHeadline { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string LocateDetail { get; set; } = string.Empty;

    /// <summary>
    /// SelectedCount and Selected both notify ShowDetail and NoSelection, so either change
    /// re-evaluates them. IsMultiSelect is notified only by SelectedCount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMultiSelect))]
    [NotifyPropertyChangedFor(nameof(ShowDetail))]
    [NotifyPropertyChangedFor(nameof(NoSelection))]
    public partial int SelectedCount { get; set; }

    [ObservableProperty]
    [AllowNull]
    public partial string MultiSelectTitle { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string MultiSelectDetail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsDragOver { get; set; }

    /// <summary>
    /// IsScreenshotDropVisible is notified by both screenshot drag flags, so it updates when either
    /// one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScreenshotDropVisible))]
    public partial bool IsScreenshotDragOver { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScreenshotDropVisible))]
    public partial bool IsScreenshotDragNearby { get; set; }

    [ObservableProperty]
    public partial bool IsDragOnlyImages { get; set; }

    /// <summary>
    /// HasSelection is notified only from here, not by SelectedCount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(NoSelection))]
    [NotifyPropertyChangedFor(nameof(ShowDetail))]
    public partial AssetItemViewModel? Selected { get; set; }

    /// <summary>
    /// The title, tag and record buffers hold input still being edited. Each string starts empty,
    /// and each is paired with a flag that the generator notifies separately.
    /// </summary>
    [ObservableProperty]
    public partial bool IsEditingTitle { get; set; }

    [ObservableProperty]
    [AllowNull]
    public partial string EditTitleText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsAddingTag { get; set; }

    [ObservableProperty]
    [AllowNull]
    public partial string NewTagText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsAddingRecord { get; set; }

    [ObservableProperty]
    [AllowNull]
    public partial string NewRecordEngine { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string NewRecordVersion { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string NewRecordResult { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string NewRecordProblem { get; set; } = string.Empty;

    [ObservableProperty]
    [AllowNull]
    public partial string NewRecordSolution { get; set; } = string.Empty;

    /// <summary>
    /// IsIntaking notifies eight derived properties, more than any other property here, so toggling
    /// it refreshes the empty state, library view, intake panels and hints together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIntakeVisible))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    [NotifyPropertyChangedFor(nameof(ShowLibrary))]
    [NotifyPropertyChangedFor(nameof(ShowOldCardsHint))]
    [NotifyPropertyChangedFor(nameof(ShowIntakeSummary))]
    [NotifyPropertyChangedFor(nameof(ShowIntakePaused))]
    [NotifyPropertyChangedFor(nameof(ShowSourceNotice))]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint))]
    public partial bool IsIntaking { get; set; }

    /// <summary>
    /// IsPreparing and IntakeIndex raise notifications only for themselves.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPreparing { get; set; }

    [ObservableProperty]
    public partial int IntakeIndex { get; set; }
}
