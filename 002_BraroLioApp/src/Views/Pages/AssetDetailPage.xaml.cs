/*
 * Shows one asset and binds it to AssetDetailViewModel, re-syncing from the library on each
 * Loaded. It switches two two-column grids to a stacked layout when the page is narrow. Title,
 * version and note are saved when their editors lose focus. An add-to-list menu is built on
 * demand, and dropped screenshot files are accepted onto the preview. Most actions go to
 * ViewModel.Library commands; the page itself keeps only the layout state.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BraroLio.App.ViewModels.Pages;
using Grid = System.Windows.Controls.Grid;
using WpfControl = System.Windows.Controls.Control;
using WpfTextBox = System.Windows.Controls.TextBox;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace BraroLio.App.Views.Pages;

public partial class AssetDetailPage : INavigableView<AssetDetailViewModel>
{
    public AssetDetailPage(AssetDetailViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        // Loaded can fire again each time the page is re-entered, so the sync runs on every visit,
        // not only once.
        Loaded += (_, _) => ViewModel.SyncFromLibrary();
    }

    public AssetDetailViewModel ViewModel { get; }

    /// <summary>
    /// Width below which both grids stack, compared after 72 is subtracted from the page width.
    /// </summary>
    private const double StackThreshold = 820;
    /// <summary>
    /// Null until the first size change, so the first call always applies a layout; after that, an
    /// unchanged value skips the rebuild.
    /// </summary>
    private bool? _isStacked;

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a page width of 880 gives 808 < 820, so the page stacks; 900 gives 828 and
        // stays side by side.
        var stacked = e.NewSize.Width - 72 < StackThreshold;
        if (_isStacked == stacked)
        {
            return;
        }

        _isStacked = stacked;
        // In the stacked layout the left column takes the full width, the gap and right columns
        // collapse to zero, and each right pane moves to row 1, column 0 with a 14 top margin.
        if (stacked)
        {
            HeroLeftColumn.Width = new GridLength(1, GridUnitType.Star);
            HeroLeftColumn.MinWidth = 0;
            HeroGapColumn.Width = new GridLength(0);
            HeroRightColumn.Width = new GridLength(0);
            HeroRightColumn.MinWidth = 0;
            HeroRightPane.Margin = new Thickness(0, 14, 0, 0);
            Grid.SetRow(HeroRightPane, 1);
            Grid.SetColumn(HeroRightPane, 0);

            ManageLeftColumn.Width = new GridLength(1, GridUnitType.Star);
            ManageLeftColumn.MinWidth = 0;
            ManageGapColumn.Width = new GridLength(0);
            ManageRightColumn.Width = new GridLength(0);
            ManageRightColumn.MinWidth = 0;
            ManageRightPane.Margin = new Thickness(0, 14, 0, 0);
            Grid.SetRow(ManageRightPane, 1);
            Grid.SetColumn(ManageRightPane, 0);
        }
        else
        {
            // Side by side restores the 5:6 hero and 1:1 manage star splits, with minimum widths
            // and a 14 gap, and returns each right pane to row 0, column 2.
            HeroLeftColumn.Width = new GridLength(5, GridUnitType.Star);
            HeroLeftColumn.MinWidth = 340;
            HeroGapColumn.Width = new GridLength(14);
            HeroRightColumn.Width = new GridLength(6, GridUnitType.Star);
            HeroRightColumn.MinWidth = 380;
            HeroRightPane.Margin = new Thickness(0);
            Grid.SetRow(HeroRightPane, 0);
            Grid.SetColumn(HeroRightPane, 2);

            ManageLeftColumn.Width = new GridLength(1, GridUnitType.Star);
            ManageLeftColumn.MinWidth = 320;
            ManageGapColumn.Width = new GridLength(14);
            ManageRightColumn.Width = new GridLength(1, GridUnitType.Star);
            ManageRightColumn.MinWidth = 320;
            ManageRightPane.Margin = new Thickness(0);
            Grid.SetRow(ManageRightPane, 0);
            Grid.SetColumn(ManageRightPane, 2);
        }
    }

    // 失焦保存：标题、版本。

    private async void OnDetailTitleLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Fires on each focus loss, whether or not the title changed.
        await ViewModel.SaveTitleCommand.ExecuteAsync(null);
    }

    private async void OnDetailVersionLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        await ViewModel.SaveVersionCommand.ExecuteAsync(null);
    }

    private async void OnNoteLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // With no item there is nothing to flush; otherwise the item flushes its own note.
        if (ViewModel.Item is { } item)
        {
            await item.FlushNoteAsync();
        }
    }

    /// <summary>编辑器实时出现时立刻聚焦，免去多点一下。</summary>
    private void OnEditorVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Acts only when the control becomes visible; hiding, or a sender that is not a Control,
        // is ignored.
        if (e.NewValue is not true || sender is not System.Windows.Controls.Control ctrl)
        {
            return;
        }

        // Deferred at Input priority so focus is taken after pending layout and render work. Both
        // logical and keyboard focus are set, and a text box selects its contents so typing
        // replaces them.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            ctrl.Focus();
            Keyboard.Focus(ctrl);
            if (ctrl is WpfTextBox box)
            {
                box.SelectAll();
            }
        });
    }

    // 标签行内新增编辑器的失焦逻辑：

    private void OnTagEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var library = ViewModel.Library;
        // Focus loss is ignored when no tag is being added.
        if (!library.IsAddingTag)
        {
            return;
        }

        // Blank text just cancels; non-blank text is added first and then the editor is cancelled.
        if (string.IsNullOrWhiteSpace(library.NewTagText))
        {
            library.CancelAddTagCommand.Execute(null);
            return;
        }

        library.AddTagCommand.Execute(null);
        library.CancelAddTagCommand.Execute(null);
    }

    private void OnAddToListClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var library = ViewModel.Library;
        // The menu is rebuilt on each click so its icons match current list membership; its width
        // is at least 220 or the button's width.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = DetailAddToListButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = System.Math.Max(220, DetailAddToListButton.ActualWidth),
        };

        var item = ViewModel.Item;
        foreach (var list in library.Lists)
        {
            // Shows a checkmark if the current item is already in the list and Add otherwise; with
            // no item, every entry shows Add. Clicking passes the list to the toggle command.
            var contains = item is not null && list.Contains(item);
            var entry = new System.Windows.Controls.MenuItem
            {
                Header = list.Name,
                Icon = new SymbolIcon
                {
                    Symbol = contains ? SymbolRegular.Checkmark24 : SymbolRegular.Add24,
                },
            };
            entry.Click += (_, _) => library.ToggleSelectedInListCommand.Execute(list);
            menu.Items.Add(entry);
        }

        if (library.Lists.Count > 0)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
        }

        var create = new System.Windows.Controls.MenuItem
        {
            Header = "新建清单…",
            Icon = new SymbolIcon { Symbol = SymbolRegular.FolderAdd24 },
        };
        create.Click += (_, _) => library.AddToNewListCommand.Execute(null);
        menu.Items.Add(create);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Returns the paths only if every dropped file passes IsScreenshotFile; non-file data, an
    /// empty drop or any mixed set gives null.
    /// </summary>
    private static string[]? DroppedImages(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] files
            || files.Length == 0
            || !files.All(AssetLibraryViewModel.IsScreenshotFile))
        {
            return null;
        }

        return files;
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        var files = DroppedImages(e);
        // The overlay appears only for an acceptable drop; Handled keeps the chosen Copy or None
        // effect from being replaced.
        e.Effects = files is null ? DragDropEffects.None : DragDropEffects.Copy;
        PreviewDragOverlay.Visibility = files is null ? Visibility.Collapsed : Visibility.Visible;
        e.Handled = true;
    }

    private void OnPreviewDragLeave(object sender, DragEventArgs e)
    {
        PreviewDragOverlay.Visibility = Visibility.Collapsed;
    }

    private async void OnPreviewDrop(object sender, DragEventArgs e)
    {
        // Hidden first so the overlay clears even when the drop is rejected.
        PreviewDragOverlay.Visibility = Visibility.Collapsed;
        var files = DroppedImages(e);
        if (files is null)
        {
            return;
        }

        e.Handled = true;
        await ViewModel.Library.AddScreenshotFilesAsync(files);
    }
}
