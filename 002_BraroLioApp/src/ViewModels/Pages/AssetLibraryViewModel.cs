/*
 * Holds the state of the asset library page's view model: injected services, timers and
 * cancellation sources for background work, and observable properties that the view binds to.
 * Changing a source property such as TotalCount or IsIntaking also raises change notifications for
 * the computed flags listed beside it, so bindings on those flags refresh. The compatibility part
 * keeps one chosen project. It comes from a user pick saved in settings, from settings restored
 * once, or from the active list's linked project. RefreshCompat then stores an AssetCompatibility
 * result on each item for that project's engine, engine version and render pipeline.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetLibraryViewModel : ObservableObject, INavigationAware, IDisposable
{
    /// <summary>筛选栏的“全部类型”选项</summary>
    public const string AllTypes = "全部类型";

    private readonly AssetLibraryStore _store;
    private readonly AssetIntakeService _intake;
    private readonly AssetPreviewService _previews;
    private readonly IDialogService _dialogs;
    private readonly AppSettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly ImportCheckViewModel _importCheck;
    private readonly ListCheckViewModel _listCheck;
    private readonly ProjectStore _projects;
    private readonly DiscoverNavigator _discoverNavigator;
    private readonly FeatureUsageTracker _usage;

    /// <summary>
    /// DispatcherTimer ticks run on the dispatcher thread, so their handlers can touch bound
    /// properties directly.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;
    private readonly DispatcherTimer _statusTimer;
    private CancellationTokenSource? _intakeCts;
    private CancellationTokenSource? _searchCts;
    private bool _intakeRunning;
    private bool _isActive;
    private bool _loaded;
    private string? _pendingSelectId;
    private bool _pendingRecognizeWatched;

    // **** Top bar

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(ShowLibrary))]
    private bool _isLoaded;

    /// <summary>
    /// A change to the count also re-evaluates the empty state, the library view, the summary text
    /// and the source notice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(ShowLibrary), nameof(LibrarySummary), nameof(ShowSourceNotice))]
    private int _totalCount;

    /// <summary>
    /// This is a plain field rather than an observable property, so changing it raises no change
    /// notification.
    /// </summary>
    private long _totalFileSize;

    [ObservableProperty]
    private int _unityCount;

    [ObservableProperty]
    private int _unrealCount;

    [ObservableProperty]
    private int _otherCount;

    [ObservableProperty]
    private int _favoriteCount;

    [ObservableProperty]
    private AssetFilter _filter = AssetFilter.All;

    [ObservableProperty]
    private bool _isSearching;

    /// <summary>筛出了 0 个：搜索没命中，或者当前类型 / 标签筛空了</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDiscoverSearchPrompt), nameof(ShowDiscoverFilterPrompt))]
    private bool _showNoResult;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOldCardsHint))]
    private int _oldCardsWithoutPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOldCardsHint))]
    private bool _isOldCardsHintDismissed;

    /// <summary>适合项目：按这个项目的引擎版本和渲染管线标出素材能不能用</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCompatProject), nameof(CompatButtonText), nameof(CompatButtonToolTip))]
    private GameProject? _compatProject;

    [ObservableProperty]
    private bool _hideIncompatible;

    [ObservableProperty]
    private bool _isCompatPicker;
    /// <summary>
    /// Holds the project id of the active list that FollowListProject last acted on, so a list's
    /// project overrides CompatProject only once. A later manual pick stays in place until the list
    /// links a different project.
    /// </summary>
    private string? _followedListProjectId;
    /// <summary>
    /// Makes only the first RestoreCompatProject call read the saved id from settings; later calls
    /// only re-match the current project by Id.
    /// </summary>
    private bool _compatRestored;

    public bool HasCompatProject => CompatProject != null;
    /// <summary>
    /// For a project named "Demo" the button reads "适合 Demo"; with no project it shows the generic
    /// label.
    /// </summary>
    public string CompatButtonText => CompatProject is { } p ? $"适合 {p.Name}" : "适合项目";
    public string CompatButtonToolTip => CompatProject is { } p
        ? $"正在按“{p.Name}”（{ProjectItemViewModel.EngineTextFor(p)}）看素材能不能用，点一下换项目"
        : "选一个项目，标出和它的引擎版本不兼容、渲染管线不同的素材";

    /// <summary>
    /// The clear row appears only in compat-picker mode with a project chosen, and the unlink row
    /// appears only outside that mode when a list project is active.
    /// </summary>
    public bool ShowCompatClear => IsCompatPicker && HasCompatProject;
    public bool ShowListUnlink => !IsCompatPicker && HasActiveListProject;

    /// <summary>
    /// The two row flags are computed without NotifyPropertyChangedFor, so this has to be called
    /// whenever IsCompatPicker, CompatProject or the active list project changes.
    /// </summary>
    private void NotifyPickerRows()
    {
        OnPropertyChanged(nameof(ShowCompatClear));
        OnPropertyChanged(nameof(ShowListUnlink));
    }

    /// <summary>把上次那个药丸也带回来——“记得你用”只做一半等于没做</summary>
    private void RestoreCompatProject()
    {
        if (!_compatRestored)
        {
            _compatRestored = true;
            var savedId = _settings.Current.AssetCompatProjectId;
            if (savedId is not null)
                CompatProject = ProjectChoices.FirstOrDefault(p => p.Id == savedId);
            return;
        }
        // 从项目页回来：项目可能被删了或改名了，按 Id 对回去，对不上就真的不再按这个筛
        if (CompatProject is { } current)
            CompatProject = ProjectChoices.FirstOrDefault(p => p.Id == current.Id);
    }

    private void FollowListProject()
    {
        // Returns early when no list project is active, or when it is the same project already
        // followed, so repeated calls don't undo a manual pick.
        if (ActiveListProject is not { } project || project.Id == _followedListProjectId)
            return;

        _followedListProjectId = project.Id;
        // Reassigns only when the id differs, so an equal project already chosen keeps its current
        // instance.
        if (CompatProject?.Id != project.Id)
            CompatProject = project;
    }

    [RelayCommand]
    private void PickCompatProject(GameProject? project)
    {
        // A null argument is ignored and the current choice is left as it is.
        if (project is null)
            return;
        CompatProject = project;
        // Only a manual pick is saved, so RestoreCompatProject brings it back next time; a project
        // followed from a list is not saved.
        _settings.Current.AssetCompatProjectId = project.Id;
        _settings.Save();
    }

    [RelayCommand]
    private void ClearCompatProject()
    {
        // Clearing also writes null to settings, so a later restore starts with no compat project.
        CompatProject = null;
        _settings.Current.AssetCompatProjectId = null;
        _settings.Save();
    }

    /// <summary>
    /// Each item keeps its own Compat value, so this has to run after CompatProject changes for the
    /// marks to match the new project.
    /// </summary>
    private void RefreshCompatAll()
    {
        foreach (var item in _all)
            RefreshCompat(item);
    }

    /// <summary>
    /// With no project chosen, Compat becomes null. Otherwise Evaluate compares the card's software
    /// type and version, its version tests, its file name and its pipeline against the project's
    /// engine, engine version and render pipeline.
    /// </summary>
    private void RefreshCompat(AssetItemViewModel item)
        => item.Compat = CompatProject is { } p
            ? AssetCompatibility.Evaluate(item.Card.SoftwareType, item.Card.SoftwareVersion,
                item.VersionTests, p.Engine, p.EngineVersion, item.Card.OriginalFileName,
                item.Pipeline, p.RenderPipeline)
            : null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSourceNotice))]
    private bool _isSourceNoticeDismissed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint), nameof(HasMissing))]
    private int _missingCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint))]
    private bool _isMissingHintDismissed;

    /// <summary>正在重新定位丢失素材</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMissingHint))]
    private bool _isLocating;
    /// <summary>
    /// Separate sources let locating missing assets and the missing-asset work each be cancelled
    /// without touching the other.
    /// </summary>
    private CancellationTokenSource? _locateCts;
    private CancellationTokenSource? _missingCts;

    /// <summary>
    /// 当前选中的个数。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMultiSelect), nameof(ShowDetail), nameof(NoSelection))]
    private int _selectedCount;

    [ObservableProperty]
    private bool _isDragOver;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScreenshotDropVisible))]
    private bool _isScreenshotDragOver;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScreenshotDropVisible))]
    private bool _isScreenshotDragNearby;

    [ObservableProperty]
    private bool _isDragOnlyImages;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(NoSelection), nameof(ShowDetail))]
    private AssetItemViewModel? _selected;

    // **** 标签内编辑

    [ObservableProperty]
    private bool _isEditingTitle;

    [ObservableProperty]
    private bool _isAddingTag;

    [ObservableProperty]
    private bool _isAddingRecord;

    /// <summary>
    /// IsIntaking, IsIntakeSummaryOpen and IsIntakePaused notify the same set of dependent flags,
    /// so any one of them switching updates every intake-related panel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIntakeVisible), nameof(ShowEmptyState), nameof(ShowLibrary), nameof(ShowOldCardsHint), nameof(ShowIntakeSummary), nameof(ShowIntakePaused), nameof(ShowSourceNotice), nameof(ShowMissingHint))]
    private bool _isIntaking;

    [ObservableProperty]
    private bool _isPreparing;

    [ObservableProperty]
    private int _intakeIndex;

    [ObservableProperty]
    private int _intakeTotal;

    [ObservableProperty]
    private double _intakeProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIntakeVisible), nameof(ShowEmptyState), nameof(ShowLibrary), nameof(ShowOldCardsHint), nameof(ShowIntakeSummary), nameof(ShowIntakePaused), nameof(ShowSourceNotice), nameof(ShowMissingHint))]
    private bool _isIntakeSummaryOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIntakeVisible), nameof(ShowEmptyState), nameof(ShowLibrary), nameof(ShowOldCardsHint), nameof(ShowIntakeSummary), nameof(ShowIntakePaused), nameof(ShowSourceNotice), nameof(ShowMissingHint))]
    private bool _isIntakePaused;

    [ObservableProperty]
    private bool _hasIntakeFailures;

    [ObservableProperty]
    private bool _hasIntakeNotes;
    /// <summary>
    /// These per-run counters are plain fields and raise no notification when they change.
    /// </summary>
    private int _addedCount;
    private int _updatedCount;
    private int _skippedCount;
    private int _relinkedCount;
    private bool _wasStopped;

    [ObservableProperty]
    private bool _isStatusOpen;

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity _statusSeverity;

    // ******* 辅助
    private const string PackageFilter = "素材包|*.unitypackage;*.zip;*.rar;*.7z;*.fbx;*.obj;*.glb;*.gltf;*.blend|所有文件|*.*";
    /// <summary>
    /// Uses the file-dialog filter syntax of label and pattern pairs separated by "|", with
    /// patterns within a pair separated by ";".
    /// </summary>
    private const string ScreenshotFilter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.webp";

    public const string ListProjectExplain = "关联“我的项目”里的一个项目，就能整个清单一起体检、一起导入。";

    public const string ListExplain = "按用途把素材挑出来，例如“RPG 项目要用的”“买前对比”。一个素材可以放进好几个清单。";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListChipText), nameof(ListChipCount), nameof(HasActiveList))]
    private AssetListViewModel? _activeList;

    /// <summary>
    /// Plain field that raises no change notification, unlike ActiveList.
    /// </summary>
    private string? _pendingListId;

    [ObservableProperty] private bool _isCardDragging;

    /// <summary>
    /// Null until a watched-folder monitor is assigned.
    /// </summary>
    private BraroLio.App.Services.WatchedFolderMonitor? _watch;

    /// <summary>落在监视目录里、还没整理的条数</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWatchHint))]
    private int _watchNewCount;
}
