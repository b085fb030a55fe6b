/*
 * Holds the asset library page's command handlers and the observable state they drive: import
 * progress and summary, corner toasts, the compare-project picker, filters, search,
 * multi-selection and adding a single card to a game project. Most handlers write bound properties
 * inside UiThread.Enqueue and push heavy library work (folder scans, preview rebuilds, project
 * imports) onto Task.Run. Changes to the filter mode, type, sort, search text and compare project
 * all end in ApplyFilter, so the visible card set is recomputed in one place. Import commands set
 * IsUiBusy inside try/finally, so the busy overlay clears even when a step throws.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Assets;
using BraroLio.Core.Projects;
using WpfMessageBox = Wpf.Ui.Controls.MessageBox;
using WpfMessageBoxButton = Wpf.Ui.Controls.MessageBoxButton;
using WpfMessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class AssetLibraryViewModel : ObservableObject, Wpf.Ui.Abstractions.Controls.INavigationAware, IDisposable
{
    /// <summary>
    /// Opens the toast in one UI-thread step that writes title, message and severity together and
    /// then sets the open flag. After a fixed four-second delay it closes the toast in a second
    /// UI-thread step. Callers that await this method therefore resume only after the toast has
    /// closed.
    /// </summary>
    private async Task ShowStatusToastAsync(string title, string message, Wpf.Ui.Controls.InfoBarSeverity severity, Wpf.Ui.Controls.ControlAppearance appearance)
    {
        await UiThread.Enqueue(() =>
        {
            StatusTitle = title;
            StatusMessage = message;
            StatusSeverity = severity;
            IsStatusOpen = true;
        });

        await Task.Delay(TimeSpan.FromSeconds(4));
        await UiThread.Enqueue(() => IsStatusOpen = false);
    }

    /// <summary>
    /// Error-severity toast with the danger-muted appearance. The compare-project, intake and
    /// single-card import paths below use it for refusals and empty results.
    /// </summary>
    private async Task ShowErrorToastAsync(string title, string message)
    {
        await ShowStatusToastAsync(title, message, Wpf.Ui.Controls.InfoBarSeverity.Error, Wpf.Ui.Controls.ControlAppearance.DangerMuted);
    }

    [ObservableProperty]
    private int intakeTotal;

    [ObservableProperty]
    private string intakeName = "";

    /// <summary>
    /// StopIntake overwrites this headline with the paused wording.
    /// </summary>
    [ObservableProperty]
    private string intakeHeadline = "正在准备";

    [ObservableProperty]
    private double intakeProgress = -1;

    /// <summary>
    /// Each computed property listed here is raised again whenever this flag changes, so bindings
    /// to those Show* flags re-evaluate together with it.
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
    private bool isIntakeSummaryOpen;

    /// <summary>
    /// Uses the same notification list as the summary flag. StopIntake sets it; ResumeIntakeAsync
    /// and OpenIntakeSummary clear it.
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
    private bool isIntakePaused;

    [ObservableProperty]
    private string intakeSummaryTitle = "";

    [ObservableProperty]
    private string intakeSummaryDetail = "";

    [ObservableProperty]
    private string intakeSummaryTone = "素材已加入资料库";

    [ObservableProperty]
    private bool hasIntakeFailures;

    [ObservableProperty]
    private bool hasIntakeNotes;

    // 导入反馈改走屏幕右上角的 Toast（与竞速资料库等页面一致）：旧的 InfoBar
    // 横幅只渲染在 ViewModel.Content 区域里，而内容区固定缩进到 1576 以内
    // （见 XAML Content 的注释），导致横幅挤在画面正中、实际在内容区左侧，
    // 是用户看到的"提示条在屏幕中间"。整页的"导入失败"空状态会替换掉该横幅，
    // 进一步掩盖了问题。
    [ObservableProperty]
    private bool isStatusOpen;

    [ObservableProperty]
    private string statusTitle = "";

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private Wpf.Ui.Controls.InfoBarSeverity statusSeverity =
        Wpf.Ui.Controls.InfoBarSeverity.Informational;

    /// <summary>
    /// OnFilterChanged sets this to null whenever the mode leaves List. Its change handler also
    /// refreshes RemoveFromActiveListText and the list's project binding.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListChipText))]
    [NotifyPropertyChangedFor(nameof(ListChipCount))]
    [NotifyPropertyChangedFor(nameof(HasActiveList))]
    private AssetListViewModel? activeList;

    [ObservableProperty]
    private bool isCardDragging;

    [ObservableProperty]
    private string cardDragText = "松开鼠标放到“清单”筛选上，加入该清单";

    /// <summary>
    /// ShowWatchHint is derived from this count, so it is raised here too. For example, 0 hides the
    /// hint and 3 shows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWatchHint))]
    private int watchNewCount;

    [ObservableProperty]
    private string watchHintText = "";
    public bool ShowWatchHint => WatchNewCount > 0;

    /// <summary>
    /// 对比方案：列表选方案、设置里也选方案，两处绑定同一个值、保存同一份设置
    ///（AssetCompatProjectId）。改动后（无论来自哪一侧）重算兼容列且重解读筛选态。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCompareHint))]
    [NotifyPropertyChangedFor(nameof(CompatTooltip))]
    [NotifyPropertyChangedFor(nameof(CompatPickerSubtitle))]
    private GameProject? compatProject;

    /// <summary>
    /// Order matters here. Picker rows are notified first, then compatibility is recomputed for
    /// every card, and ApplyFilter runs last, so the compatibility-based filtering reads the
    /// recomputed values.
    /// </summary>
    partial void OnCompatProjectChanged(GameProject? value)
    {
        NotifyPickerRows();
        RefreshCompatAll();
        ApplyFilter();
    }

    /// <summary>「只显示兼容」——只在选了对比方案时有意义。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HideIncompatibleHint))]
    [NotifyPropertyChangedFor(nameof(CompatTooltip))]
    private bool hideIncompatible;

    /// <summary>
    /// Every toggle is written to settings and saved at once, before the filter runs. The stored
    /// value is a single flag, not a per-project one.
    /// </summary>
    partial void OnHideIncompatibleChanged(bool value)
    {
        _settings.Current.AssetHideIncompatible = value;
        _settings.Save();
        ApplyFilter();
    }

    /// <summary>项目显隐弹窗（与加入清单的 ProjectPickerPopup 同款卡片）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompatPickerOverlayVisible))]
    [NotifyPropertyChangedFor(nameof(CompatPickerInteractive))]
    private bool isCompatPicker;

    /// <summary>
    /// Opening or closing the picker raises the row bindings again, so row state matches the
    /// current compare project.
    /// </summary>
    partial void OnIsCompatPickerChanged(bool value) => NotifyPickerRows();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompatPickerOverlayVisible))]
    private bool isCompatPickerClosing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CompatPickerOverlayVisible))]
    [NotifyPropertyChangedFor(nameof(CompatPickerInteractive))]
    private bool isCompatPickerEntering;

    /// <summary>
    /// The overlay stays visible while the picker is open and also during the entering and closing
    /// phases. For example, IsCompatPickerClosing = true with IsCompatPicker = false still shows
    /// it.
    /// </summary>
    public bool CompatPickerOverlayVisible =>
        IsCompatPicker || IsCompatPickerClosing || IsCompatPickerEntering;

    /// <summary>
    /// Input is accepted only when the picker is open and not closing. The entering flag is not
    /// checked, so Entering with IsCompatPicker true still counts as interactive.
    /// </summary>
    public bool CompatPickerInteractive => IsCompatPicker && !IsCompatPickerClosing;

    [ObservableProperty]
    private AssetFilter filter = AssetFilter.All;

    [ObservableProperty]
    private string selectedType = "全部类型";

    [ObservableProperty]
    private string selectedSort = "最近使用";

    partial void OnFilterChanged(AssetFilter value)
    {
        // 切走清单筛选时丢弃清单上下文，回到普通的按类型/搜索筛选。
        if (value != AssetFilter.List)
        {
            ActiveList = null;
        }

        // 筛选按钮的外观绑定在这里手动通知——它们的语义是
        // "Filter == 该按钮代表的档位"，而不是独立属性的取反。
        OnPropertyChanged(nameof(IsListFilter));
        // Runs after ActiveList may have been cleared, so the new mode filters without the old
        // list context.
        ApplyFilter();
    }

    /// <summary>
    /// Type and sort changes filter immediately with no debounce, unlike search text.
    /// </summary>
    partial void OnSelectedTypeChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedSortChanged(string value)
    {
        ApplyFilter();
    }

    [ObservableProperty]
    private string searchText = "";

    // 语义搜索：标题匹配（瞬时）与全文命中（FTS）一次算出，每张卡片的相关度分
    // 就在这里一次写完，此后排序/分组/筛选都只读值、不再做正则。
    private readonly Dictionary<string, int>? _titleScores = new(StringComparer.OrdinalIgnoreCase);
    // 作用域命中：全文命中且关键词贴在标题/标签字段里，命中类型徽标。
    private readonly HashSet<string> _insideMatches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the query that the current scores belong to. It is emptied together with them when the
    /// search box goes blank.
    /// </summary>
    private string _scoredQuery = "";
    partial void OnSearchTextChanged(string value)
    {
        // Every keystroke stops the debounce timer first, so a blank value also drops a pending
        // tick. A non-blank value restarts the timer from zero below.
        _searchTimer.Stop();
        // For blank or whitespace-only text, any in-flight search is cancelled, the title scores
        // and scoped hits are wiped, and the unscored filter runs right away without waiting for
        // the timer.
        if (string.IsNullOrWhiteSpace(value))
        {
            _searchCts?.Cancel();
            _scoredQuery = "";
            _titleScores?.Clear();
            _insideMatches?.Clear();
            IsSearching = false;
            ApplyFilter();
            return;
        }

        // 停敲后才跑一次搜索；搜索期间保留上一次结果，避免每个键都气泡。
        IsSearching = true;
        _searchTimer.Start();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOldCardsHint))]
    private int oldCardsWithoutPreview;

    partial void OnOldCardsWithoutPreviewChanged(int value)
    {
        OnPropertyChanged(nameof(ShowOldCardsHint));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOldCardsHint))]
    private bool isOldCardsHintDismissed;

    partial void OnIsOldCardsHintDismissedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowOldCardsHint));
    }

    [ObservableProperty]
    private AssetItemViewModel? selected;

    // —— 多选（框选 + Ctrl 点击）————————————————————————————

    /// <summary>多选集合；与详情窗口（Selected）并行，互不抢占。</summary>
    public ObservableCollection<AssetItemViewModel> SelectedItems { get; } = [];

    /// <summary>
    /// Kept in step with SelectedItems by hand; ClearMultiSelection zeroes both together. For
    /// example, 2 shows "已选 2 个" and the multi-select bar, while 1 hides the bar.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionCountText))]
    [NotifyPropertyChangedFor(nameof(MultiSelectionBarVisible))]
    private int selectedCount;

    /// <summary>标题栏的「已选 N 个」小标。</summary>
    public string SelectionCountText => $"已选 {SelectedCount} 个";

    /// <summary>工具条显隐：选中 2 个及以上才出现。</summary>
    public bool MultiSelectionBarVisible => SelectedCount >= 2;

    partial void OnSelectedChanged(AssetItemViewModel? oldValue, AssetItemViewModel? newValue)
    {
        // 切换前把旧详情卡里没敲回车的批注与偏好写回数据库；未改动时是零成本空操作。
        oldValue?.FlushNoteAsync();
        // FlushNoteAsync above is not awaited, so switching cards does not wait for the note write
        // to finish.
        RefreshSelectedLists();
        // Every inline editor is reset, so a half-typed title, tag or record from the previous
        // card is not carried over to the new one.
        IsEditingTitle = false;
        IsAddingTag = false;
        IsAddingRecord = false;
        NewTagText = "";

        // A null selection skips the detail load; the resets above still run for it.
        if (newValue is not null)
        {
            LoadDetailsAsync(newValue);
        }
    }

    partial void OnActiveListChanged(AssetListViewModel? value)
    {
        OnPropertyChanged(nameof(RemoveFromActiveListText));
        NotifyListProject();
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void PickCompatProject(GameProject? parameter)
    {
        IReadOnlyList<GameProject> projects = await UiThread.Enqueue(() =>
        {
            IsCompatPicker = true;
            NotifyPickerRows();
            SearchPickerProjects();
            RefreshSharedRootProjects();
            ApplyPickerProjectUi();
            return PickerProjects;
        });
        // A null list and an empty list both count as having no projects.
        if (projects is null or { Count: 0 })
        {
            await ShowErrorToastAsync("暂无项目", "请先在项目页创建方案");
            return;
        }

        // The type pattern also rebinds the parameter as a non-null local.
        if (parameter is not GameProject id)
        {
            return;
        }

        await UiThread.Enqueue(() =>
        {
            CompatProject = id;
            IsCompatPicker = false;
        });
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void ClearCompatProject()
    {
        // A null value goes through the same change handler, so compatibility and the filter are
        // recomputed without a compare project.
        CompatProject = null;
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void ClearMultiSelection()
    {
        // With nothing selected, the method returns before making the UI-thread hop.
        if (SelectedItems.Count == 0)
        {
            return;
        }

        await UiThread.Enqueue(() =>
        {
            SelectedItems.Clear();
            SelectedCount = 0;
        });
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void SearchInDiscover()
    {
        // On the UI thread this picks the clip's own source site first. Otherwise it takes the
        // filter URL of the first platform guide for the clip's asset type. Navigation to the
        // discover page happens only when this yields a non-blank value.
        var target = await UiThread.Enqueue(() =>
        {
            string? pick = Selected?.Clip.SourceSiteUrl;
            if (string.IsNullOrWhiteSpace(pick))
            {
                pick = ClipPlatformGuide.PlatformsForAssetType(Selected?.Clip.AssetType).FirstOrDefault()?.FilterUrl;
            }

            return pick;
        });
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        _navigation.Navigate(AppNavKeys.CrawlDiscover);
    }

    /// <summary>
    /// 素材库空状态的主入口：打开截图抓取页，去用户最常用的平台搜免费素材。
    /// crawl 是"程序外攒到 BraroLio"的入口，和"去官网搜图"是同一件事，
    /// 详情页与其他空状况已经各自提供了去官网搜图的入口，这里只收通用空库。
    /// </summary>
    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void OpenDiscoverFreePacks() => _navigation.Navigate(AppNavKeys.CrawlDiscover);

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void ClearSearch()
    {
        await UiThread.Enqueue(() =>
        {
            // Setting the text to empty already cancels the search and clears scores through
            // OnSearchTextChanged. The timer stop and filter run that follow happen in the same
            // UI-thread step.
            SearchText = "";
            _searchTimer.Stop();
            ApplyFilter();
        });
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void ClearFilters()
    {
        await UiThread.Enqueue(() =>
        {
            // Each of these assignments, when it changes the value, runs ApplyFilter through its
            // change handler. The search reset at the end may run it once more.
            SelectedType = "全部类型";
            SelectedSort = "最近使用";
            // 清掉标签多选；旧版只会清按钮，联动栏却还留着选过的标签。
            foreach (var tl in _subTagLines)
            {
                tl.ClearSelection();
            }

            SearchText = "";
        });
        // 只清类型/排序/搜索，不改变 Filter：七种模式是正交维度，
        // 在「自选」上点「清空筛选」不该把筛选模式本身也抹掉。
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void SelectImage(GalleryImage? image)
    {
        if (image is null)
        {
            return;
        }

        await UiThread.Enqueue(() =>
        {
            foreach (GalleryImage g in GalleryImages)
            {
                // Paths are compared ignoring case. Every gallery entry whose path equals the
                // chosen one is marked selected, and every other entry is unmarked.
                g.IsSelected = string.Equals(g.Path, image.Path, StringComparison.OrdinalIgnoreCase);
            }
        });
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async Task AddFilesAsync()
    {
        // OpenFileDialog 本就模态阻塞，和加入清单弹窗一样用 try/finally——
        // 不走 UiThread.Enqueue：队列一堵就死等。
        IsUiBusy = true;
        try
        {
            // The first filter entry groups images, models and audio under one label. The second
            // lets any file through, so IntakeAsync receives whatever the user picks.
            var dialog = new FileBrowserDialog
            {
                Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tga;*.dds;*.webp;*.tif;*.tiff;*.psd;*.fbx;*.obj;*.mp3;*.wav)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tga;*.dds;*.webp;*.tif;*.tiff;*.psd;*.fbx;*.obj;*.mp3;*.wav|所有文件 (*.*)|*.*",
                Multiselect = true
            };

            // ShowDialog returns bool?, and only true imports. Cancelling or closing the dialog
            // leaves the busy flag to the finally block.
            if (dialog.ShowDialog() == true)
            {
                await IntakeAsync(dialog.FileNames);
            }
        }
        finally
        {
            IsUiBusy = false;
        }
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async Task AddFolderAsync()
    {
        IsUiBusy = true;
        try
        {
            // This uses the WinForms folder dialog. UseDescriptionForTitle puts the description
            // text in the title bar.
            var picker = new System.Windows.Forms.FolderBrowserDialog { Description = "选择整理好的素材素材包目录", UseDescriptionForTitle = true };
            if (picker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // 递归收集所选目录下所有受支持的素材文件，统一走导入流程。
                IEnumerable<string> files = Directory.EnumerateFiles(picker.SelectedPath, "*.*", SearchOption.AllDirectories)
                    .Where(path => ClipAssetService.IsSupportedAssetFile(Path.GetFileName(path)));
                // EnumerateFiles with Where is lazy, so the recursive walk happens as IntakeAsync
                // consumes the sequence, still inside the busy window.
                await IntakeAsync(files);
            }
        }
        finally
        {
            IsUiBusy = false;
        }
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async Task FindLocalAssetsAsync()
    {
        // Waits for the FPS probe to finish before flagging busy. The whole scan then runs on a
        // pool thread, and the finally clears busy even if the scan throws.
        await ScheduleAfterFpsProbeAsync();
        await UiThread.Enqueue(() => IsUiBusy = true);
        try
        {
            await Task.Run(async () =>
            {
                // 这次导入的目录既是本次扫描的目标，也和之后的"重试使用最近导入的目录"共用。
                var target = await UiThread.Enqueue(PathHelper.LocalDir);
                // The target is stored in the current settings before ImportOnce runs, so the scan
                // and any later retry read the same directory.
                _settings.Current.ScanTargetDirectory = target;
                int hits = _clipLibrary.ImportOnce(target, AssetSource.Folder, "由内置规则扫描");
                await UiThread.Enqueue(() =>
                {
                    SearchText = "";
                    ApplyFilter();
                    // For example, hits = 12 opens the success summary. hits = 0 skips it and
                    // falls through to the error toast below, but the search has already been
                    // cleared and the filter rerun.
                    if (hits > 0)
                    {
                        OpenIntakeSummary(StatusMessageBar.Success, "素材已加入资料库", "可继续添加素材或搜索", hasNotes: false);
                    }
                });
                if (hits <= 0)
                {
                    await ShowErrorToastAsync("导入失败", "没在指定位置找到素材，换个文件夹试试");
                }
            });
        }
        finally
        {
            await UiThread.Enqueue(() => IsUiBusy = false);
        }
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async Task RefreshOldCardsAsync()
    {
        // Counts cards without previews off the UI thread and publishes the count before deciding
        // anything. A count of 0 (or less) ends with a toast.
        await ScheduleAfterFpsProbeAsync();
        int total = await Task.Run(_clipLibrary.OldCardsWithoutPreview);
        await UiThread.Enqueue(() => OldCardsWithoutPreview = total);
        if (total <= 0)
        {
            await ShowErrorToastAsync("暂无需要补预览的资料", "现有卡片都已生成图片预览");
            return;
        }

        // Previews are rebuilt and every thumbnail is invalidated on a pool thread. After that,
        // the detail window is closed and the selection cleared before the refresh starts.
        await Task.Run(() =>
        {
            _clipLibrary.RebuildPreviewsForOldCards();
            _clipLibrary.InvalidateAllThumbnails();
        });
        _windowHost.Close<AssetDetailWindow>();
        await UiThread.Enqueue(() =>
        {
            Selected = null;
            // The refresh is started without being awaited, so the completion toast below can
            // appear while the list is still reloading.
            _ = RefreshAsync();
        });
        // Reports the count read earlier; for example, total = 7 gives "修复 7 张卡片的图片显示".
        await ShowStatusToastAsync("补预览完成", $"修复 {total} 张卡片的图片显示", Wpf.Ui.Controls.InfoBarSeverity.Success, Wpf.Ui.Controls.ControlAppearance.Success);
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void DismissOldCardsHint()
    {
        IsOldCardsHintDismissed = true;
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void StopIntake()
    {
        // Cancels the intake token if one exists; the cancelled work is not awaited here. The
        // paused flag and headline change at once.
        _intakeCts?.Cancel();
        IsIntakePaused = true;
        IntakeHeadline = "已暂停";
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async Task ResumeIntakeAsync()
    {
        // Clears the paused flag and the summary, then reloads the library through RefreshAsync
        // rather than restarting the cancelled intake.
        IsIntakePaused = false;
        IsIntakeSummaryOpen = false;
        await RefreshAsync();
    }

    /// <summary>已带标题与正文的总览。</summary>
    private void OpenIntakeSummary(string title, string detail, string tone, bool hasNotes)
    {
        IntakeSummaryTitle = title;
        IntakeSummaryDetail = detail;
        IntakeSummaryTone = tone;
        // The failures flag is cleared on every call, while notes follow the caller's hasNotes.
        HasIntakeFailures = false;
        HasIntakeNotes = hasNotes;
        IsIntakeSummaryOpen = true;
        // Opening a summary also ends the paused state, and both flags raise the same list of
        // Show* properties.
        IsIntakePaused = false;
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void CloseIntakeSummary() => IsIntakeSummaryOpen = false;

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void OpenDetail(AssetItemViewModel? item) => Selected = item;

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async Task ToggleFavoriteAsync(AssetItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        await UiThread.Enqueue(() => SetFlash($"收藏状态已更新：{item.Title}"));
        _clipLibrary.ToggleFavorite(item.Id);

        // 收藏会改变卡片状态，列表与详情两边都要同步。
        if (ReferenceEquals(Selected, item))
        {
            item.IsFavorite = !item.IsFavorite;
            RebuildDetailTags(item);
        }

        // 刷新放到后台，避免整库重读阻塞 UI。
        _ = Task.Run(RefreshAsync);
    }

    /// <summary>
    /// 把单张卡片手动加进目标项目：和 <see cref="ImportClip"/> 共用 ImportToProject，
    /// 别单写一份 TriggerImport——契约不一样（只认候选、不自动选中），
    /// 返回值用来管 Busy 状态，和整页的 IsBusy 相互独立，避免卡片一动就上遮罩。
    /// </summary>
    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private async void ImportToProject(AssetItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // 未就绪时竞态已判断过「已连同步」；弹窗里能再次确认时再判一次，免得判错。
        if (item.ProjectPickerNeedsStatusCheck
            && ProjectImportHelper.IsSyncActiveFor(_rootSync, item.Clip.ProjectId))
        {
            await ShowErrorToastAsync("导入失败", "正在同步或写入项目配置，请稍后再试");
            return;
        }

        // 项目状态在弹窗列表里已由 item.Projects 逐行判灰；仅在弹窗外直接调用
        // ImportToProject 时（单线程 UI 下概率极低）再兜底一次。
        //
        // 只接受「绝对路径且存在」的项目目录：右键卡片时弹窗正在异步解析项目元数据，
        // 此刻绑过来的 TargetDirectory 可能还是相对路径——把相对路径拿去导入，
        // Import 落的目录和列表解析不一致，对比一路是 miss、提示一直弹。
        // 直接从库里取标准化的 ProjectPath（和列表对比用的是同一份值），并同步到
        // item 上让弹窗的行对照也用对。
        GameProject[] snapshot = [.. State.GameProjects];
        var hit = ProjectImportHelper.FindByDirectory(
            snapshot, item.TargetDirectory, GameProject.SameProjectDirectory);
        // When nothing matches, the target is an empty string. Directory.Exists returns false for
        // it, so the method routes to the picker.
        string target = hit?.ProjectPath ?? "";
        if (hit is not null)
        {
            item.TargetDirectory = hit.ProjectPath;
        }

        if (!Directory.Exists(target))
        {
            // 同一条素材上丢得快也防止叠两个窗。
            if (!PickerPopup.GuardedAcquire(ref item.PickerTimer))
            {
                return;
            }

            // The clip is reset to the manual project before the picker opens, and the filter
            // reruns with that reset value.
            item.Clip.MatchedProject = "";
            item.Clip.ProjectId = ClipManifestParser.Manual;
            item.RefreshProject();
            ApplyFilter();
            await UiThread.Enqueue(() =>
            {
                item.ProjectPickerItems.Clear();
                foreach (GameProject project in State.GameProjects)
                {
                    item.ProjectPickerItems.Add(new PickerPopupItem
                    {
                        Project = project,
                        // 按入口清单的兼容性结果显示对/红 ✕；列清单时不带兼容信息。
                        CompatChecks = ProjectImportCompatHelper.BuildCompatChecksOrNull(
                            item.Clip,
                            project,
                            item.ListHostContext())
                    });
                }

                // This flag is derived from the rows just added, so zero projects gives false.
                item.ProjectPickerHasProjects = item.ProjectPickerItems.Count > 0;
                item.ProjectPickerCurrentId = ClipManifestParser.Manual;
                item.RefreshProject();
                item.ProjectPickerOpen = true;
            });
            return;
        }

        var clip = item.Clip;
        // The id is captured so the card can be found again in Items after the background import,
        // matching by id rather than by reference.
        int clipId = clip.Id;

        // Passed to the import helper as onAdded. It handles only the first snapshot project whose
        // path equals the target, ignoring case. When CanonicalizeForRootSync returns true, the
        // catalog save is queued on the write lock with a 1500 ms delay. When the project has
        // import roots, a rescan is queued without awaiting it.
        void TriggerRootSyncAfterImport()
        {
            foreach (GameProject project in snapshot)
            {
                if (!string.Equals(project.ProjectPathOnly, target, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (project.CanonicalizeForRootSync())
                {
                    _dataWriteLock.Enqueue(() => _catalog.Save(), delayMs: 1500);
                }

                ProjectRoot[] roots = project.GetImportRoots();
                if (roots.Length > 0)
                {
                    // Task 已在后台线程；就地调用会在首个 await 前占住导入链。
                    _ = _rootSync.QueueRescanAsync(project.Id, roots);
                }

                return;
            }
        }

        await UiThread.Enqueue(() => IsUiBusy = true);
        try
        {
            var outcome = await Task.Run(() =>
                ProjectImportHelper.ImportToProject(_rootSync, _clipLibrary, clip, target, onAdded: TriggerRootSyncAfterImport));

            // AlreadyIncluded and ProjectMissing each end with an error toast. Any other outcome
            // continues as a successful import.
            if (outcome.Outcome == ProjectImportOutcome.AlreadyIncluded)
            {
                await ShowErrorToastAsync("已在清单中", "这条资料已经在当前项目清单中");
                return;
            }

            if (outcome.Outcome == ProjectImportOutcome.ProjectMissing)
            {
                await ShowErrorToastAsync("导入失败", "目标项目已经找不到清单，请刷新或选择其他项目");
                return;
            }

            // The project is looked up again by path in the live State list, not in the earlier
            // snapshot. If none matches, PickCompatProject below receives null.
            GameProject? imported = State.GameProjects
                .FirstOrDefault(project => string.Equals(project.ProjectPathOnly, target, StringComparison.OrdinalIgnoreCase));

            AssetItemViewModel? changed = Items.FirstOrDefault(x => x.Id == clipId);
            await UiThread.Enqueue(() =>
            {
                // A matching project becomes the compare project through PickCompatProject. A null
                // argument only reopens the picker.
                PickCompatProject(imported);
                changed?.RefreshProject();
                ApplyFilter();
            });

            // If outcome.Project is null, the interpolation renders the name slot empty.
            await ShowStatusToastAsync("已加入项目", $"{clip.Title} 已加入「{outcome.Project?.Name}」", Wpf.Ui.Controls.InfoBarSeverity.Success, Wpf.Ui.Controls.ControlAppearance.Success);
        }
        finally
        {
            await UiThread.Enqueue(() => IsUiBusy = false);
        }
    }

    [RelayCommand]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Generated by CommunityToolkit.Mvvm as instance command handler.")]
    private void Reveal(AssetItemViewModel? item)
    {
        // A null item and a missing folder get the same flash. Otherwise the platform file manager
        // opens the clip's storage directory, and the flash names both the path and the title.
        if (item is null || !Directory.Exists(item.Clip.StorageDirectory))
        {
            SetFlash("原始文件夹不在了，可能被移动或删除");
            return;
        }

        PlatformServices.Env.OpenInFileManager(item.Clip.StorageDirectory);
        SetFlash($"已在资源管理器（{item.Clip.StorageDirectory}）中打开「{item.Title}」的文件夹");
    }
}
