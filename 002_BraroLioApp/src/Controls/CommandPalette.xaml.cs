/*
 * Code-behind for a searchable command palette that passes keyboard and mouse input to its
 * CommandPaletteViewModel. When the palette becomes visible, it remembers the focused element and
 * moves focus to the search box. When hidden, it restores that focus unless the view model reports
 * it closed because an entry was executed. Arrow keys move the selection, Escape and backdrop
 * clicks close the palette, and Enter or a row click runs an entry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BraroLio.App.ViewModels;

namespace BraroLio.App.Controls;

public partial class CommandPalette : UserControl
{
    private IInputElement? _previousFocus;

    public CommandPalette()
    {
        InitializeComponent();
        IsVisibleChanged += OnVisibleChanged;
    }

    private CommandPaletteViewModel? ViewModel => DataContext as CommandPaletteViewModel;

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            _previousFocus = Keyboard.FocusedElement;
            // Focusing is queued at Input priority instead of done inside the visibility change
            // handler itself.
            Dispatcher.BeginInvoke(() =>
            {
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            // Focus goes back to the previous element only when the palette was not
            // closed by executing an entry.
            if (ViewModel is { ClosedByExecute: false } && _previousFocus is UIElement element &&
                element.IsVisible)
            {
                element.Focus();
            }
            _previousFocus = null;
        }
    }

    /// <summary>
    /// This is async void because it is an event handler; exceptions from ExecuteAsync are not
    /// caught here.
    /// </summary>
    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel == null) return;
        switch (e.Key)
        {
            case Key.Down:
                ViewModel.MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                ViewModel.MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Escape:
                ViewModel.Close();
                e.Handled = true;
                break;
            case Key.Enter:
                // Handled is set before the await so that the key is marked handled while the
                // event is still being routed.
                e.Handled = true;
                // Enter passes no explicit entry, unlike a row click, and passes whether Ctrl is
                // held as the second argument.
                await ViewModel.ExecuteAsync(null, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
                break;
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ResultList.SelectedItem != null)
        {
            // Keeps the selection moved by the arrow keys in view.
            ResultList.ScrollIntoView(ResultList.SelectedItem);
        }
    }

    private async void OnItemClicked(object sender, MouseButtonEventArgs e)
    {
        // Clicks on a button inside the row are left to that button.
        if (e.OriginalSource is DependencyObject source &&
            FindParent<ButtonBase>(source) != null)
        {
            return;
        }
        if (sender is ListBoxItem { DataContext: PaletteItem item } && ViewModel is { } vm)
        {
            e.Handled = true;
            await vm.ExecuteAsync(item, false);
        }
    }

    private void OnBackdropClicked(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.Close();
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var current = child;
        while (current != null)
        {
            if (current is T match) return match;
            // The search stops at the row container, so a button above the row does not count as
            // being clicked inside it.
            if (current is ListBoxItem) return null;
            // VisualTreeHelper excludes content without its own Visual (Run, Span, Inline),
            // which is what button text is composed of.
            current = current is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
