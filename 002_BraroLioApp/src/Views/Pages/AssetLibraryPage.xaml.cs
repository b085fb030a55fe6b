/*
 * Code-behind for the asset library page, covering file drag-and-drop, dragging asset cards onto
 * lists in the sidebar, grid selection and keyboard handling, context and drop-down menus built in
 * code, responsive layout, and the watch-folder, project-picker and detail-pane handlers.
 * Page-level drag handlers are registered with handledEventsToo, so they also see events that the
 * screenshot box in the details has handled. The shared _screenshotArgs field lets them skip that
 * same event instance. Card drags use a private data format, which keeps them apart from external
 * file drops. Most actions are forwarded to commands on AssetLibraryViewModel, and the page mainly
 * translates mouse, keyboard and size events into those calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using Grid = System.Windows.Controls.Grid;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Page = System.Windows.Controls.Page;
using Panel = System.Windows.Controls.Panel;
using TextBox = Wpf.Ui.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace BraroLio.App.Views.Pages;

public partial class AssetLibraryPage : System.Windows.Controls.Page,
    Wpf.Ui.Abstractions.Controls.INavigableView<AssetLibraryViewModel>
{
    /// <summary>卡片拖过时，侧栏里指针下的那一行清单是否高亮（样式的触发器靠它）。</summary>
    public static readonly DependencyProperty IsDropHoverProperty =
        DependencyProperty.RegisterAttached(
            "IsDropHover",
            typeof(bool),
            typeof(AssetLibraryPage),
            new PropertyMetadata(false));

    /// <summary>
    /// Bumped on every DragEnter or DragOver. OnDragLeave compares its captured copy later, so a
    /// leave that is quickly followed by another over event does not reset the drag state.
    /// </summary>
    private int _dragSerial;
    /// <summary>
    /// Assets carried by the current card drag, in list order. It is replaced at the start of each
    /// drag, which is why OnCardDrop copies it before deferring work.
    /// </summary>
    private List<AssetItemViewModel> _dragItems = new();
    /// <summary>
    /// The last event instance that the screenshot box accepted. The page handlers see that same
    /// object again while it bubbles up and return early on a reference match.
    /// </summary>
    private DragEventArgs? _screenshotArgs;
    /// <summary>
    /// Custom data format for internal card drags. Its payload is an array of asset Ids, not file
    /// paths.
    /// </summary>
    private const string CardDragFormat = "BraroLio.AssetCards";

    public AssetLibraryPage(AssetLibraryViewModel viewModel)
    {
        // ViewModel and DataContext are set before InitializeComponent, so bindings in the XAML
        // resolve against the view model as soon as they are created.
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        // ContextMenu 不进视觉树，靠按钮的 Tag 找到 ViewModel。
        MoreButton.Tag = viewModel;
        // 项目选择器的头尾放在弹出框里，继承不到页面的 DataContext。
        PickerHeader.DataContext = viewModel;
        // Both picker parts get the view model directly, because content inside the popup does not
        // inherit the page's DataContext.
        PickerFooter.DataContext = viewModel;

        // 子控件已经处理过的拖放事件，页面也要收到。
        AddHandler(DragEnterEvent, new DragEventHandler(OnDragOver), handledEventsToo: true);
        // Enter and Over share one handler, so entering the page and moving within it apply the
        // same state rules.
        AddHandler(DragOverEvent, new DragEventHandler(OnDragOver), handledEventsToo: true);
        AddHandler(DragLeaveEvent, new DragEventHandler(OnDragLeave), handledEventsToo: true);
        // Drop is handled here even when a child control already handled it. OnDrop depends on the
        // _screenshotArgs check to avoid adding screenshot files a second time.
        AddHandler(DropEvent, new DragEventHandler(OnDrop), handledEventsToo: true);

        // 换了选中的素材，详情滚回顶部。
        viewModel.PropertyChanged += (_, e) =>
        {
            // This fires for every Selected change, including ones made by the view model, not
            // only clicks in the grid.
            if (e.PropertyName == nameof(AssetLibraryViewModel.Selected)) DetailScroll.ScrollToTop();
        };
        // ViewModel 清掉多选时，列表里只留下当前选中的那一个。
        viewModel.ClearMultiSelectionRequested += () =>
        {
            // The current Selected is captured before UnselectAll, because clearing the grid
            // raises SelectionChanged, which reports an empty set through UpdateMultiSelection.
            var keep = ViewModel.Selected;
            AssetGrid.UnselectAll();
            // The item is only reselected if the grid still contains it, for example when a filter
            // has removed it from view.
            if (keep is not null && AssetGrid.Items.Contains(keep))
                AssetGrid.SelectedItem = keep;
        };
    }

    public AssetLibraryViewModel ViewModel { get; }

    // 多选集合每次整体交给 ViewModel，不是一个个增删。
    private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ViewModel.UpdateMultiSelection(AssetGrid.SelectedItems.OfType<AssetItemViewModel>());

    /// <summary>Enter 打开详情，Delete 移除选中的素材，Esc 退出多选。</summary>
    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        // Enter only opens details when exactly one item is selected. During multi-select it falls
        // through, and because it is not marked handled the grid keeps its default behavior.
        if (e.Key == Key.Enter && !ViewModel.IsMultiSelect && ViewModel.Selected is { } selected)
        {
            ViewModel.OpenDetailCommand.Execute(selected);
            e.Handled = true;
            return;
        }
        // Delete works for both single and multiple selection, since RemoveSelectedCommand acts on
        // whatever HasSelection reports.
        if (e.Key == Key.Delete && ViewModel.HasSelection)
        {
            ViewModel.RemoveSelectedCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Escape is left unhandled outside multi-select, so it can still reach other handlers.
        if (e.Key == Key.Escape && ViewModel.IsMultiSelect)
        {
            ViewModel.ClearMultiSelectionCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The incoming size constraint is passed through FillHeightPage.Constrain before the base
    /// measure runs.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) =>
        base.MeasureOverride(FillHeightPage.Constrain(this, constraint));

    /// <summary>
    /// Returns null when no file list is present or when the data is not a string array. Callers
    /// treat null like an empty drop.
    /// </summary>
    private static string[]? DroppedPaths(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

    /// <summary>
    /// Null or empty path lists count as not only images, so an empty drop never takes the
    /// screenshot path.
    /// </summary>
    private static bool OnlyImages(string[]? paths) =>
        paths is { Length: > 0 } && paths.All(AssetLibraryViewModel.IsScreenshotFile);

    /// <summary>
    /// 文件或卡片拖过页面时更新拖放状态。只有图片、又选中了素材时，交给详情里的截图框去接。
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // The serial is incremented before the screenshot check, so a pending leave is still
        // cancelled while the pointer is over the screenshot box.
        _dragSerial++;
        // The screenshot box has already set effects and flags for this event, and the page must
        // not overwrite them.
        if (ReferenceEquals(e, _screenshotArgs)) return;

        // Card drags take their own path and never touch the file-drop flags on the view model.
        if (IsCardDrag(e))
        {
            OnCardDragOver(e);
            return;
        }

        // Example: dragging a .png and a .zip gives hasFiles true and onlyImages false, so the
        // effect is Copy and the drop adds both files as assets.
        var paths = DroppedPaths(e);
        var hasFiles = paths is { Length: > 0 };
        var onlyImages = OnlyImages(paths);

        // Cleared on every page-level over event. OnScreenshotDragOver sets it again only while
        // the pointer is actually inside the box.
        ViewModel.IsScreenshotDragOver = false;
        if (onlyImages && ViewModel.HasSelection)
        {
            // 截图只能落在截图框里，页面其余地方不接，只提示截图框就在旁边。
            e.Effects = DragDropEffects.None;
            ViewModel.IsDragOver = false;
            ViewModel.IsScreenshotDragNearby = true;
        }
        else
        {
            // When everything is an image but nothing is selected, this yields None, and
            // IsDragOnlyImages lets the view react to that case.
            e.Effects = hasFiles && !onlyImages ? DragDropEffects.Copy : DragDropEffects.None;
            ViewModel.IsDragOnlyImages = onlyImages;
            ViewModel.IsScreenshotDragNearby = false;
            ViewModel.IsDragOver = hasFiles;
        }
        // The event is marked handled so that controls further up do not change the effect chosen
        // here.
        e.Handled = true;
    }

    /// <summary>
    /// 拖着离开了。先记一个序号，等后台空闲时若没有新的 Over 再把状态收掉，
    /// 这样在子控件之间移动时不会闪。
    /// </summary>
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // The serial is captured now and compared at Background priority. Any DragOver arriving in
        // between changes _dragSerial, and EndDrag is then skipped.
        var serial = _dragSerial;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (serial == _dragSerial) EndDrag();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// 落到页面上的文件作为素材添加；全是图片时不在这里收，截图框已经处理过的那一下也跳过。
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        // The screenshot box's drop bubbles up as the same object, so it is skipped here after
        // OnScreenshotDrop has consumed it.
        if (ReferenceEquals(e, _screenshotArgs)) return;

        if (IsCardDrag(e))
        {
            // Card drops never reach EndDrag here. Their cleanup happens in StartCardDrag's
            // finally block once DoDragDrop returns.
            OnCardDrop(e);
            return;
        }

        // The overlay state is cleared for any file drop, even one this handler then ignores, such
        // as an all-image drop with nothing selected.
        EndDrag();
        var paths = DroppedPaths(e);
        // A mixed drop passes every path, images included, to AddPathsAsync. Only drops made up
        // entirely of images are left out.
        if (paths is { Length: > 0 } && !OnlyImages(paths))
        {
            e.Handled = true;
            // async void is used because this is an event handler; Handled is set before the await
            // so the event has finished routing by the time it resumes.
            await ViewModel.AddPathsAsync(paths);
        }
    }

    /// <summary>
    /// 详情里的截图框：选中了素材、拖的全是图片时才接。记下这次的事件，页面的处理器看到同一个就跳过。
    /// </summary>
    private void OnScreenshotDragOver(object sender, DragEventArgs e)
    {
        // When the box refuses the drag, it neither records the event nor marks it handled, so the
        // page's OnDragOver treats the drag normally.
        if (!ViewModel.HasSelection || !OnlyImages(DroppedPaths(e))) return;

        // Recording the instance is what makes the page's OnDragOver and OnDrop return early for
        // this event.
        _screenshotArgs = e;
        e.Effects = DragDropEffects.Copy;
        ViewModel.IsDragOver = false;
        ViewModel.IsScreenshotDragNearby = false;
        ViewModel.IsScreenshotDragOver = true;
        e.Handled = true;
    }

    private async void OnScreenshotDrop(object sender, DragEventArgs e)
    {
        var paths = DroppedPaths(e);
        // The same conditions as OnScreenshotDragOver are checked again at drop time, since the
        // selection may have changed during the drag.
        if (!ViewModel.HasSelection || !OnlyImages(paths)) return;

        _screenshotArgs = e;
        e.Handled = true;
        EndDrag();
        // The null-forgiving operator relies on OnlyImages, which only returns true for a
        // non-empty array.
        await ViewModel.AddScreenshotFilesAsync(paths!);
    }

    /// <summary>
    /// Resets all three overlay flags together, hides the card ghost and removes any list
    /// highlight. It is called from both the file and the screenshot paths.
    /// </summary>
    private void EndDrag()
    {
        ViewModel.IsDragOver = false;
        ViewModel.IsScreenshotDragOver = false;
        ViewModel.IsScreenshotDragNearby = false;
        // The ghost is only hidden here. It is removed from the adorner layer in StartCardDrag's
        // finally block.
        _ghost?.Hide();
        SetDropHover(null);
    }

    /// <summary>
    /// Standard accessors for the attached property, which SetDropHover uses to toggle highlighting
    /// on a row.
    /// </summary>
    public static bool GetIsDropHover(DependencyObject element) =>
        (bool)element.GetValue(IsDropHoverProperty);

    public static void SetIsDropHover(DependencyObject element, bool value) =>
        element.SetValue(IsDropHoverProperty, value);

    #region 卡片拖动

    /// <summary>
    /// 内部拖动和外面拖进来的文件用不同的格式，否则本页的拖放处理器会把卡片当成文件来收。
    /// </summary>
    private static bool IsCardDrag(DragEventArgs e) => e.Data.GetDataPresent(CardDragFormat);

    /// <summary>
    /// Walks the visual parent for Visual or Visual3D nodes and the logical parent otherwise, for
    /// example a Run inside a TextBlock. The walk stops before stopAt, so stopAt itself is never
    /// returned, and the method returns null if no match is found.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node, DependencyObject? stopAt = null) where T : DependencyObject
    {
        while (node is not null && !ReferenceEquals(node, stopAt))
        {
            // The starting node itself is tested first, so a click directly on a ListBoxItem
            // matches it.
            if (node is T match) return match;
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>
    /// 按在已多选的卡片上时，等松手再只选它：按下去就改选择，多选的几张就没法一起拖走了。
    /// </summary>
    private System.Windows.Point _pressPoint;
    /// <summary>
    /// The card under the last press, kept until the pointer moves far enough to start a drag or
    /// the button is released. While it is null, OnGridPreviewMouseMove does nothing.
    /// </summary>
    private AssetItemViewModel? _pressItem;
    /// <summary>
    /// A cell whose selection collapse waits for mouse up. It is cleared if a drag begins, so the
    /// whole multi-selection is dragged instead.
    /// </summary>
    private System.Windows.Controls.ListBoxItem? _deferredSelect;

    private void OnGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Both fields are reset on every press, so state left over from an earlier press cannot
        // start a drag.
        _pressItem = null;
        _deferredSelect = null;

        // Presses on buttons inside a card, or on the grid's scrollbar, neither arm a drag nor
        // change deferred selection.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject, AssetGrid) is not null) return;
        if (FindAncestor<ScrollBar>(e.OriginalSource as DependencyObject, AssetGrid) is not null) return;

        var cell = FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject, AssetGrid);
        if (cell?.DataContext is not AssetItemViewModel item) return;

        // The press point is measured relative to AssetGrid, the same frame OnGridPreviewMouseMove
        // uses to compute the movement delta.
        _pressPoint = e.GetPosition(AssetGrid);
        _pressItem = item;

        // 第二下是冲着打开详情去的，选择不用动。
        if (e.ClickCount >= 2)
        {
            // The item stays armed, so a double press followed by a move can still start a drag.
            _deferredSelect = null;
            return;
        }

        // 已经多选了几个再按其中一个，改选择推迟到松手。
        if (cell.IsSelected && AssetGrid.SelectedItems.Count > 1
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Setting Handled keeps the ListBox from collapsing the selection on press. Presses
            // with Ctrl or Shift are let through so the ListBox can extend or toggle the
            // selection.
            _deferredSelect = cell;
            cell.Focus();
            e.Handled = true;
        }
    }

    /// <summary>双击卡片直接进详情页。</summary>
    private void OnGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only left double-clicks open details. Right and middle double-clicks fall through.
        if (e.ChangedButton != MouseButton.Left) return;
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject, AssetGrid) is not null) return;
        if (FindAncestor<ScrollBar>(e.OriginalSource as DependencyObject, AssetGrid) is not null) return;

        var cell = FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject, AssetGrid);
        if (cell?.DataContext is not AssetItemViewModel item) return;

        // Clearing both fields keeps the matching mouse up from collapsing the selection, and
        // stops a later move from starting a drag.
        _deferredSelect = null;
        _pressItem = null;
        e.Handled = true; // 不然两下按键的选择逻辑会把 ListBoxItem 又处理一遍

        ViewModel.OpenDetailCommand.Execute(item);
    }

    private void OnGridPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // This only runs when the pointer was released without starting a drag, because
        // OnGridPreviewMouseMove clears _deferredSelect when a drag begins.
        if (_deferredSelect?.DataContext is AssetItemViewModel item)
        {
            // The other items are gathered into a list before removing them, because SelectedItems
            // cannot be changed while it is being enumerated.
            var others = AssetGrid.SelectedItems.Cast<object>().Where(o => o != (object)item).ToList();
            foreach (var o in others) AssetGrid.SelectedItems.Remove(o);
            AssetGrid.SelectedItem = item;
        }
        _deferredSelect = null;
        _pressItem = null;
    }

    private void OnGridPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Needs an armed press and the left button still held. A press that was released without
        // being handled leaves _pressItem set, but this check stops a drag without the button
        // down.
        if (_pressItem is null || e.LeftButton != MouseButtonState.Pressed) return;

        var delta = e.GetPosition(AssetGrid) - _pressPoint;
        // The drag only starts once either axis reaches the system drag distance. For example,
        // with a 4-pixel threshold, a move of (3, 3) is ignored and a move of (5, 0) starts the
        // drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // The press state is cleared before the drag begins, because DoDragDrop runs a nested loop
        // that keeps delivering mouse events.
        var item = _pressItem;
        _pressItem = null;
        _deferredSelect = null;
        StartCardDrag(item);
    }

    private BraroLio.App.Controls.DragGhostAdorner? _ghost;

    /// <summary>
    /// 带走的就是点中的那一张；它恰好已经选着了，就带走所有选中的。
    /// 自己画一个顺着指针走的幽灵在页面上。
    /// </summary>
    private void StartCardDrag(AssetItemViewModel item)
    {
        // A set is used so that the Contains filter below is a quick lookup for each asset.
        var selected = AssetGrid.SelectedItems.OfType<AssetItemViewModel>().ToHashSet();

        // 按列表里的顺序带走。
        _dragItems = selected.Contains(item) ? ViewModel.Assets.Where(selected.Contains).ToList() : [item];

        // 拖动前先释放鼠标捕获。
        Mouse.Capture(null);

        // The view model is notified before the drag loop, and EndCardDrag in the finally block
        // always pairs with this call.
        ViewModel.BeginCardDrag(_dragItems);

        // Without an adorner layer, the drag goes ahead with no ghost, and OnCardDragOver's
        // _ghost?.MoveTo does nothing.
        var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(this);
        if (layer is not null)
        {
            // Example: a single card shows its title, while 1234 cards show "1,234 个素材".
            _ghost = new DragGhostAdorner(this,
                _dragItems.Count == 1 ? _dragItems[0].Title : $"{_dragItems.Count:N0} 个素材");
            layer.Add(_ghost);
        }

        try
        {
            var data = new DataObject(CardDragFormat, _dragItems.Select(i => i.Id).ToArray());
            // DoDragDrop blocks until the drop or cancel. OnCardDragOver and OnCardDrop run inside
            // it, through the page handlers, before this call returns.
            DragDrop.DoDragDrop(AssetGrid, data, DragDropEffects.Move);
        }
        finally
        {
            // Runs whether the drag was dropped, cancelled or threw, so the ghost and the view
            // model's drag state are never left behind.
            if (_ghost is not null)
            {
                layer?.Remove(_ghost);
                _ghost = null;
            }
            SetDropHover(null);
            ViewModel.EndCardDrag();
        }
    }

    /// <summary>
    /// The one row currently marked with IsDropHover, so SetDropHover can unmark it when the
    /// pointer moves elsewhere.
    /// </summary>
    private FrameworkElement? _hoverTarget;

    /// <summary>
    /// 从事件源往上找侧栏里的清单行或“新建清单”那一行；已经装满的清单不接。
    /// </summary>
    private static FrameworkElement? DropTargetAt(DragEventArgs e)
    {
        // Unlike FindAncestor, this has no stop element. It walks to the root of the tree and only
        // checks Visual, not Visual3D, when choosing the visual parent.
        for (var node = e.OriginalSource as DependencyObject; node is not null;
             node = node is System.Windows.Media.Visual
                 ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                 : LogicalTreeHelper.GetParent(node))
        {
            // The new-list row accepts any drag and is returned before any fullness check.
            if (node is FrameworkElement { Tag: "NewListDropTarget" } createRow) return createRow;
            // A row tagged as a list whose DataContext is not a list view model is skipped, and
            // the walk keeps going upward.
            if (node is FrameworkElement { Tag: "ListDropTarget" } row &&
                row.DataContext is AssetListViewModel list)
                return list.IsDragFull ? null : row;
        }
        return null;
    }

    /// <summary>拖到清单栏上下边缘时自动滚动。</summary>
    private void AutoScrollDropList(DragEventArgs e)
    {
        // Returns early when the list cannot scroll or the pointer is to the left or right of it.
        if (DropListScroll.ScrollableHeight <= 0) return;
        var point = e.GetPosition(DropListScroll);
        if (point.X < 0 || point.X > DropListScroll.ActualWidth) return;
        // Each DragOver within 36 pixels of the top or bottom edge scrolls 8 pixels, so the speed
        // follows the rate of over events.
        const double Margin = 36, Speed = 8;
        if (point.Y >= 0 && point.Y < Margin)
            DropListScroll.ScrollToVerticalOffset(DropListScroll.VerticalOffset - Speed);
        else if (point.Y > DropListScroll.ActualHeight - Margin && point.Y <= DropListScroll.ActualHeight)
            DropListScroll.ScrollToVerticalOffset(DropListScroll.VerticalOffset + Speed);
    }

    /// <summary>只高亮指针下的那一个落点。</summary>
    private void SetDropHover(FrameworkElement? target)
    {
        // Nothing changes while the pointer stays on the same row, which avoids redundant property
        // writes on every DragOver.
        if (ReferenceEquals(_hoverTarget, target)) return;
        if (_hoverTarget is not null) SetIsDropHover(_hoverTarget, false);
        _hoverTarget = target;
        if (target is not null) SetIsDropHover(target, true);
    }

    private void OnCardDragOver(DragEventArgs e)
    {
        // A null target covers the grid, empty space and full lists. The effect then becomes None
        // and no row is highlighted.
        var target = DropTargetAt(e);
        SetDropHover(target);
        e.Effects = target is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
        // The ghost position is taken relative to the page, the element the adorner was created
        // for.
        _ghost?.MoveTo(e.GetPosition(this));
        // Auto-scroll runs even when nothing is under the pointer, so that targets further down
        // the list can be reached.
        AutoScrollDropList(e);
    }

    private void OnCardDrop(DragEventArgs e)
    {
        var target = DropTargetAt(e);
        // Handled is set before the null check, so the page does not treat a card dropped on an
        // invalid spot as a file drop.
        e.Handled = true;
        if (target is null)
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        e.Effects = DragDropEffects.Move;

        // For the new-list row, this cast may give null. isNew then forces null to be passed in
        // any case.
        var list = target.DataContext as AssetListViewModel;
        var isNew = target is { Tag: "NewListDropTarget" };
        // The copy stays valid even after a later StartCardDrag replaces _dragItems.
        var items = _dragItems.ToList(); // 先复制一份，后面异步执行时不受下一次拖动影响

        // 排进调度器，等 DoDragDrop 返回之后再改清单。
        Dispatcher.InvokeAsync(() => ViewModel.DropOnListAsync(isNew ? null : list, items));
    }
    #endregion

    #region 右键菜单

    private void OnGridContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The menu is rebuilt on every opening, so labels and checks always show the current
        // selection and lists.
        e.Handled = true; // 否则会再弹一份 ListBox 的空白菜单
        var cell = FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject, AssetGrid);
        if (cell?.DataContext is not AssetItemViewModel item) return;

        // 右键点在没选中的卡片上时先选中它；点在多选里的一张上就对整个多选操作。
        if (!cell.IsSelected) AssetGrid.SelectedItem = item;
        // Focusing the cell moves keyboard focus onto the right-clicked card before the menu
        // opens.
        cell.Focus();
        // multi is read after the possible reselection. Right-clicking an unselected card while
        // others are selected therefore gives a single-item menu.
        var multi = AssetGrid.SelectedItems.Count > 1;

        var vm = ViewModel;
        var menu = new ContextMenu();

        // 多选时不显示“查看详情”。
        if (!multi)
        {
            // The item variable is captured here, and "view details" always opens the
            // right-clicked card.
            menu.Items.Add(CommandItem("查看详情", SymbolRegular.Open24, () => vm.OpenDetailCommand.Execute(item)));
            menu.Items.Add(new System.Windows.Controls.Separator());
        }

        var addTo = new MenuItem
        {
            Header = "加到清单",
            Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = SymbolRegular.TextBulletListAdd24 }
        };
        // The same entries as the drop-down "add to list" menu, built with the same multi flag.
        foreach (var entry in AddToListItems(multi)) addTo.Items.Add(entry);
        menu.Items.Add(addTo);

        // The remove entry only appears while a list is being viewed, and its label shows that
        // list's name.
        var active = vm.ActiveList;
        if (active is not null)
        {
            menu.Items.Add(CommandItem($"从“{active.Name}”里拿掉", SymbolRegular.Dismiss24,
                multi
                    ? () => vm.RemoveMultiFromActiveListCommand.Execute(null)
                    : () => vm.RemoveSelectedFromListCommand.Execute(active)));
        }
        // The remove-from-library entries always end up after this separator.
        menu.Items.Add(new System.Windows.Controls.Separator());

        if (!multi)
        {
            menu.Items.Add(CommandItem(item.IsFavorite ? "取消收藏" : "收藏",
                SymbolRegular.Star24,
                () => vm.ToggleFavoriteCommand.Execute(item)));
            menu.Items.Add(CommandItem("在文件夹中显示", SymbolRegular.FolderOpen24, () => vm.RevealCommand.Execute(item)));
            menu.Items.Add(new System.Windows.Controls.Separator());
            // Single selection removes the clicked item by reference. The multi branch below
            // removes whatever is selected.
            menu.Items.Add(CommandItem("从“我的素材”移除", SymbolRegular.Delete24, () => vm.RemoveCommand.Execute(item)));
        }
        else
        {
            menu.Items.Add(CommandItem($"从“我的素材”移除这 {AssetGrid.SelectedItems.Count:N0} 个",
                SymbolRegular.Delete24, () => vm.RemoveSelectedCommand.Execute(null)));
        }

        // MousePoint places the menu at the cursor, with the card as its target for focus and
        // ownership.
        menu.PlacementTarget = cell;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }
    #endregion

    #region 窗口宽度

    /// <summary>
    /// The content-width threshold. OnPageSizeChanged subtracts the 72 pixels of page padding
    /// before comparing.
    /// </summary>
    private const double NarrowWidth = 780;
    /// <summary>
    /// Null until the first size change, so the layout is always applied once even if the page
    /// starts out wide.
    /// </summary>
    private bool? _isNarrow;

    /// <summary>
    /// 窄的时候排序那一组换到下一行占满整行，详情栏也收窄一些。宽度先减去页面左右各 36 的内边距。
    /// </summary>
    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: a page 850 wide leaves 778 of content, which is below 780 and counts as narrow.
        // A page 852 wide leaves exactly 780 and counts as wide.
        var narrow = e.NewSize.Width - 72 < NarrowWidth;
        // The grid is only rearranged when the narrow or wide state flips, not on every resize.
        if (_isNarrow == narrow) return;
        _isNarrow = narrow;

        // When narrow, SortGroup moves to row 1, spans all three columns and sits at the left.
        // When wide, it stays in row 0, column 2.
        Grid.SetRow(SortGroup, narrow ? 1 : 0);
        Grid.SetColumn(SortGroup, narrow ? 0 : 2);
        Grid.SetColumnSpan(SortGroup, narrow ? 3 : 1);
        SortGroup.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        SortGroup.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        // The details column is 300 when narrow and 340 when wide.
        DetailColumn.Width = new GridLength(narrow ? 300 : 340);
    }

    /// <summary>
    /// 卡片宽度按列表的实际宽度算：MinTileWidth 是底线，多出来的空地平分进每一列。
    /// </summary>
    private const double MinTileWidth = 168;
    /// <summary>
    /// Tile height is fixed, and only the width follows the grid size.
    /// </summary>
    private const double TileHeight = 180;

    /// <summary>
    /// Set when the panel is loaded. Until then, UpdateTileSize does nothing.
    /// </summary>
    private Wpf.Ui.Controls.VirtualizingWrapPanel? _wrapPanel;

    private void OnWrapPanelLoaded(object sender, RoutedEventArgs e)
    {
        _wrapPanel = sender as Wpf.Ui.Controls.VirtualizingWrapPanel;
        UpdateTileSize();
    }

    private void OnGridSizeChanged(object sender, SizeChangedEventArgs e) => UpdateTileSize();

    private void UpdateTileSize()
    {
        // Also skipped before layout, while ActualWidth is still zero.
        if (_wrapPanel is null || AssetGrid.ActualWidth <= 0) return;

        // 固定留出 12 像素给滚动条，列数不随滚动条出没来回跳。
        var available = Math.Max(MinTileWidth, AssetGrid.ActualWidth - 12);
        // Example: a grid 700 wide leaves 688, which gives floor(688 / 168) = 4 columns and
        // floor(688 / 4) = 172 per tile. A grid narrower than 180 still gives one 168-wide column.
        int columns = Math.Max(1, (int)Math.Floor(available / MinTileWidth));
        double width = Math.Floor(available / columns);

        var size = new System.Windows.Size(width, TileHeight);
        // ItemSize and Tag are only written when the size actually changes, so repeated size
        // events with the same result do not trigger layout again.
        if (_wrapPanel.ItemSize != size)
        {
            _wrapPanel.ItemSize = size;
            // Tag 留给样式里按卡片宽度对齐用。
            AssetGrid.Tag = width;
        }
    }
    #endregion

    #region 分类条/清单选择器的菜单

    // 下拉菜单一律挂在触发它的那个控件底下、宽度不小于它。

    private void OnListChipMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Opening the list menu on mouse down, not on click, keeps the chip from becoming the
        // checked filter.
        e.Handled = true; // 不让 RadioButton 自己切换选中
        OpenMenu(BuildFilterListMenu(), ListChip);
    }

    private void OnListChipKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
        {
            e.Handled = true;
            // Enter and Space open the same menu for keyboard users, and the default toggle is
            // suppressed here too.
            OpenMenu(BuildFilterListMenu(), ListChip);
        }
    }

    /// <summary>
    /// Single-selection add-to-list is anchored to the detail pane's button, and the multi version
    /// to the multi-select bar's button.
    /// </summary>
    private void OnAddToListClick(object sender, RoutedEventArgs e) =>
        OpenMenu(BuildAddToListMenu(multi: false), AddToListButton);

    private void OnMultiAddToListClick(object sender, RoutedEventArgs e) =>
        OpenMenu(BuildAddToListMenu(multi: true), MultiAddToListButton);

    private static void OpenMenu(ContextMenu menu, FrameworkElement target)
    {
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Bottom;
        // Example: a 120-wide chip gives a 220-wide menu, and a 300-wide button gives a 300-wide
        // menu.
        menu.MinWidth = Math.Max(220, target.ActualWidth);
        menu.IsOpen = true;
    }

    /// <summary>分类条右端的清单菜单：切到某个清单、新建清单，以及对当前清单的操作。</summary>
    private ContextMenu BuildFilterListMenu()
    {
        var vm = ViewModel;
        var menu = new ContextMenu();

        // With no lists at all, the explanation row stands in for the list entries, and "new list"
        // follows without a separator.
        if (vm.Lists.Count == 0) menu.Items.Add(ExplainItem());
        // Each row shows the list's item count, and a check marks the active list. Choosing a row
        // shows that list.
        foreach (var list in vm.Lists)
            menu.Items.Add(ListItem(list, list.Count.ToString("N0"), list == vm.ActiveList,
                () => vm.ShowListCommand.Execute(list)));

        // The separator only appears when list rows are present above it.
        if (vm.Lists.Count > 0) menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(CommandItem("新建清单…", SymbolRegular.Add24, () => vm.CreateListCommand.Execute(null)));

        // 正在看某个清单时才有的三条。
        if (vm.ActiveList is { } active)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(CommandItem("生成制作人员名单…", SymbolRegular.DocumentTextAdd24,
                () => vm.ShowListCreditsCommand.Execute(active)));
            menu.Items.Add(CommandItem("给这个清单改名…", SymbolRegular.Rename24,
                () => vm.RenameListCommand.Execute(active)));
            menu.Items.Add(CommandItem("删除这个清单…", SymbolRegular.Delete24,
                () => vm.DeleteListCommand.Execute(active)));
        }

        // The menu is built fresh on each call and is not cached.
        return menu;
    }

    /// <summary>“加到清单”菜单：单选时点一下就是放进去/拿掉，多选时把所有选中的放进去。</summary>
    private ContextMenu BuildAddToListMenu(bool multi)
    {
        var menu = new ContextMenu();
        // The same entries as the "add to list" submenu in the right-click menu.
        foreach (var entry in AddToListItems(multi)) menu.Items.Add(entry);
        return menu;
    }

    private System.Collections.Generic.List<object> AddToListItems(bool multi)
    {
        var vm = ViewModel;
        var entries = new System.Collections.Generic.List<object>();

        if (vm.Lists.Count == 0) entries.Add(ExplainItem());

        // A single selection with nothing selected gives an empty set, so no list row is checked.
        var items = multi ? AssetGrid.SelectedItems.OfType<AssetItemViewModel>().ToList()
                          : vm.Selected is { } selected ? [selected] : [];
        foreach (var list in vm.Lists)
        {
            // has is the number of chosen items already in this list. Example: with five selected
            // and two in the list, the row is unchecked and reads "已有 2 个". With all five in the
            // list, it is checked with no note. With none in the list, it is unchecked with no
            // note.
            var has = items.Count(list.Contains);
            // 有几个已经在清单里就标出来、再选就是把还不在的补齐
            entries.Add(ListItem(list,
                multi && has > 0 && has != items.Count ? $"已有 {has:N0} 个" : "",
                isChecked: items.Count > 0 && has == items.Count,
                click: multi ? () => vm.AddMultiToListCommand.Execute(list)
                             : () => vm.ToggleSelectedInListCommand.Execute(list)));
        }

        // As in the filter menu, the separator is only added when list rows exist.
        if (vm.Lists.Count > 0) entries.Add(new System.Windows.Controls.Separator());
        // This uses AddToNewListCommand, not CreateListCommand, so the new list takes in the
        // current selection.
        entries.Add(CommandItem("新建清单…", SymbolRegular.Add24, () => vm.AddToNewListCommand.Execute(null)));
        return entries;
    }

    /// <summary>没有清单时菜单里给一段说明。</summary>
    private static MenuItem ExplainItem() => NoteItem(
        "还没有清单。\n按用途把素材挑出来，例如“RPG 项目要用的”“买前对比”。一个素材可以放进好几个清单。");

    /// <summary>不能点的说明行。</summary>
    private static MenuItem NoteItem(string note)
    {
        var text = new System.Windows.Controls.TextBlock
        {
            // 固定宽度而不是 MaxWidth：最长的那行要真的把菜单撑到 250。
            Text = note, Width = 250, FontSize = 12, LineHeight = 19,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextWrapping = TextWrapping.Wrap
        };
        // A resource reference keeps the brush following theme changes, unlike a one-time lookup.
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var item = new MenuItem { Header = text };
        // The row is not hit-testable and not focusable, so neither the mouse nor keyboard
        // navigation can select it.
        item.IsHitTestVisible = false; // 不能点，也不能获得焦点
        item.Focusable = false;
        return item;
    }

    /// <summary>
    /// 清单的勾用图标画在菜单行里。读屏软件读到的名称会带上“（已勾选）”。
    /// </summary>
    private static MenuItem ListItem(AssetListViewModel list, string note, bool isChecked, Action click)
    {
        // The checkbox icon is the only visual sign of membership. IsChecked on the MenuItem is
        // not used.
        var item = NamedItem(list.Name, note,
            isChecked ? SymbolRegular.CheckboxChecked24 : SymbolRegular.CheckboxUnchecked24);
        // The accessible name adds a checked marker, because the icon alone is not announced.
        System.Windows.Automation.AutomationProperties.SetName(item, isChecked ? $"{list.Name}（已勾选）" : list.Name);
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>清单名在左，右边一行说明。</summary>
    private static MenuItem NamedItem(string name, string note, SymbolRegular symbol)
    {
        // Column 0 stretches and gets the name. Column 1 sizes to its content and gets the note.
        var row = new Grid { MinWidth = 160 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Long names are cut off with an ellipsis at 240 pixels.
        row.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = name, MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });

        // An empty note adds no second text block, so the row holds only the name.
        if (note.Length > 0)
        {
            var count = new System.Windows.Controls.TextBlock
            {
                Text = note, Margin = new Thickness(16, 0, 0, 0),
                FontSize = 12, VerticalAlignment = VerticalAlignment.Center
            };
            count.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            Grid.SetColumn(count, 1);
            row.Children.Add(count);
        }

        // The icon goes in the MenuItem's icon slot, separate from the name-and-note row.
        return new MenuItem { Header = row, Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = symbol } };
    }

    private static MenuItem CommandItem(string header, SymbolRegular symbol, Action click)
    {
        // Used for every action row. The click runs the given delegate, and each one captures the
        // view model and any target item.
        var item = new MenuItem { Header = header, Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = symbol } };
        item.Click += (_, _) => click();
        return item;
    }
    #endregion

    #region 监视文件夹

    /// <summary>弹出框右边和按钮右边对齐；开着的时候不显示按钮的提示。</summary>
    private void OnWatchClick(object sender, RoutedEventArgs e)
    {
        // Example: a 40-wide button gives an offset of 40 - 400 + 10 = -350, which shifts the
        // popup left of the button.
        WatchPopup.HorizontalOffset = WatchButton.ActualWidth - 400 + 10;
        ToolTipService.SetIsEnabled(WatchButton, false);
        // Removing before adding ensures only one Closed subscription remains, however many times
        // the button is clicked.
        WatchPopup.Closed -= OnWatchPopupClosed;
        WatchPopup.Closed += OnWatchPopupClosed;
        WatchPopup.IsOpen = true;
    }

    /// <summary>
    /// Re-enables the tooltip that OnWatchClick turned off while the popup was open.
    /// </summary>
    private void OnWatchPopupClosed(object? sender, EventArgs e) =>
        ToolTipService.SetIsEnabled(WatchButton, true);

    /// <summary>
    /// Focus is queued at Input priority so that it runs after the popup's opening has been
    /// processed.
    /// </summary>
    private void OnWatchPopupOpened(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Func<bool>(() => WatchAddButton.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);

    private void OnWatchPopupKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            WatchPopup.IsOpen = false;
            // Focus goes back to the button that opened the popup, so the keyboard user is not
            // left without focus.
            WatchButton.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Any row action inside the popup closes it.
    /// </summary>
    private void OnWatchRowAction(object sender, RoutedEventArgs e) => WatchPopup.IsOpen = false;
    #endregion

    #region 项目选择器

    private void OnListProjectClick(object sender, RoutedEventArgs e) =>
        OpenProjectPicker(ListProjectButton, forCompat: false);

    private void OnCompatClick(object sender, RoutedEventArgs e) =>
        OpenProjectPicker(CompatButton, forCompat: true);

    private void OpenProjectPicker(FrameworkElement opener, bool forCompat)
    {
        // The view model is told which mode the picker is in, and OnProjectPicked later branches
        // on IsCompatPicker to send the choice to the matching command.
        var current = ViewModel.PrepareProjectPicker(forCompat);
        ProjectPicker.Open(opener, ViewModel.ProjectChoices, current, true);
    }

    private void OnProjectPicked(object sender, GameProject project)
    {
        // Compatibility mode sets the compat project. Otherwise the picked project is linked to
        // the list.
        if (ViewModel.IsCompatPicker)
        {
            ViewModel.PickCompatProjectCommand.Execute(project);
            return;
        }
        ViewModel.LinkListProjectCommand.Execute(project);
    }

    private void OnPickerClearCompat(object sender, RoutedEventArgs e)
    {
        // The picker is closed before the command runs, for both clear and unlink.
        ProjectPicker.IsOpen = false;
        ViewModel.ClearCompatProjectCommand.Execute(null);
    }

    private void OnPickerUnlink(object sender, RoutedEventArgs e)
    {
        ProjectPicker.IsOpen = false;
        ViewModel.UnlinkListProjectCommand.Execute(null);
    }

    /// <summary>
    /// Navigation to projects is handed straight to the view model.
    /// </summary>
    private void OnPickerGoToProjects(object sender, EventArgs e) =>
        ViewModel.GoToProjectsCommand.Execute(null);
    #endregion

    #region 详情

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        // The menu comes from the button's XAML. If none is defined, the click does nothing.
        var menu = MoreButton.ContextMenu;
        if (menu is null) return;
        menu.PlacementTarget = MoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>编辑框一出现就拿到焦点并全选。</summary>
    private void OnEditorVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reacts only when the editor becomes visible, not when it is hidden, and only for Control
        // senders.
        if (e.NewValue is not true || sender is not System.Windows.Controls.Control control) return;
        // Deferred to Input priority, because a control that has only just become visible may not
        // accept focus yet.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            control.Focus();
            // Both logical and keyboard focus are set, and text boxes then select all of their
            // content.
            Keyboard.Focus(control);
            if (control is System.Windows.Controls.TextBox box) box.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>标签框失焦：有内容就加上，然后收起；空的直接收起。</summary>
    private void OnTagEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Losing focus after the editor has already closed, for example through Enter or Escape,
        // does nothing.
        if (!ViewModel.IsAddingTag) return;
        if (string.IsNullOrWhiteSpace(ViewModel.NewTagText))
        {
            ViewModel.CancelAddTagCommand.Execute(null);
            return;
        }
        // Adds the typed tag and then closes the editor. Running the cancel command afterwards is
        // what hides the box.
        ViewModel.AddTagCommand.Execute(null);
        ViewModel.CancelAddTagCommand.Execute(null);
    }

    private async void OnNoteLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Flushes the note of whichever asset is selected when focus leaves the note box. If
        // nothing is selected, nothing is written.
        if (ViewModel.Selected is { } selected)
            await selected.FlushNoteAsync();
    }
    #endregion
}
