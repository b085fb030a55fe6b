using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using BraroLio.App.ViewModels;
using BraroLio.Core.Projects;

namespace BraroLio.App.Controls;

public partial class ProjectPickerPopup : UserControl
{
    private const double ShadowMargin = 10;
    private const double PanelWidth = 400;

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(ProjectPickerPopup), new PropertyMetadata(null));

    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(ProjectPickerPopup), new PropertyMetadata(null));

    private readonly ProjectPickerModel _model = new();
    private FrameworkElement _opener;

    public ProjectPickerPopup()
    {
        InitializeComponent();
        Body.DataContext = _model;
    }

    public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
    public bool IsOpen { get => Popup.IsOpen; set => Popup.IsOpen = value; }

    public event EventHandler<GameProject> ProjectPicked;
    public event EventHandler GoToProjectsRequested;

    /// <summary>
    /// Load the model before opening, because OnOpened reads the list and SearchBox visibility as
    /// soon as the popup shows.
    /// </summary>
    public void Open(FrameworkElement opener, IReadOnlyList<GameProject> choices, GameProject linked = null, bool alignRight = true)
    {
        _opener = opener;
        _model.Load(choices, linked);
        Popup.PlacementTarget = opener;
        // Right-aligned puts the panel's right edge at the opener's right edge, less the shadow
        // margin; e.g. opener width 120 gives 120 - 400 + 10 = -270. Left-aligned shifts left by
        // the margin only.
        Popup.HorizontalOffset = alignRight
            ? opener.ActualWidth - PanelWidth + ShadowMargin
            : -ShadowMargin;
        Popup.IsOpen = true;
    }

    private void OnOpened(object sender, EventArgs e)
    {
        // With no selection, Down starts at item 0 (Math.Max(0, -1)), and Enter cannot pick a
        // selection left over from the last opening.
        List.SelectedIndex = -1;
        // The Popup's root visual isn't in a focusable state on the same dispatcher frame
        // it's opened, so focusing synchronously is a no-op — defer until the frame settles.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (SearchBox.IsVisible)
            {
                SearchBox.Focus();
                return;
            }
            // The container can still be null if the list hasn't generated it yet, so the focus
            // call is skipped.
            if (List.IsVisible && List.Items.Count > 0)
            {
                (List.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Escape closes; Enter picks; Down arrow hands focus from the search box to the list so the
    /// user can keep navigating without moving the mouse. Registered as a preview
    /// tunnel on the internal card so keys bubbling up from SearchBox/List (which
    /// already consume Key.Down/Key.Enter in their own handlers) still reach us.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Popup.IsOpen = false;
                // Return focus to the opener so keyboard focus isn't left inside a closed popup.
                _opener?.Focus();
                e.Handled = true;
                break;
            case Key.Down when SearchBox.IsKeyboardFocusWithin && List.Items.Count > 0:
                List.SelectedIndex = Math.Max(0, List.SelectedIndex);
                List.ScrollIntoView(List.SelectedItem);
                (List.ItemContainerGenerator.ContainerFromIndex(List.SelectedIndex) as ListBoxItem)?.Focus();
                e.Handled = true;
                break;
            case Key.Enter:
                // Precedence: the focused row, then the selected row, then the first row only
                // while typing in the search box. If nothing matches, Enter is left unhandled.
                var focusedItem = (Keyboard.FocusedElement as ListBoxItem)?.DataContext as ProjectPickItem;
                var pick = focusedItem
                           ?? List.SelectedItem as ProjectPickItem
                           ?? (SearchBox.IsKeyboardFocusWithin ? List.Items.OfType<ProjectPickItem>().FirstOrDefault() : null);
                if (pick != null)
                {
                    Pick(pick);
                    e.Handled = true;
                }
                break;
        }
    }

    // A custom ControlTemplate-driven
    // ListBoxItem inside a Popup doesn't get a reliable SelectionChanged
    // from a bare mouse-click on this WPF version (PreviewMouseLeftButtonUp
    // on the containing ListBox fires, but SelectionChanged doesn't), so
    // we resolve the clicked item directly and pick it ourselves.
    private void OnListClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: ProjectPickItem pick })
        {
            Pick(pick);
        }
    }

    /// <summary>
    /// Close before raising the event, so a handler that reopens the popup isn't closed again
    /// afterwards.
    /// </summary>
    private void Pick(ProjectPickItem pick)
    {
        Popup.IsOpen = false;
        ProjectPicked?.Invoke(this, pick.Project);
    }

    private void OnGoToProjects(object sender, RoutedEventArgs e)
    {
        Popup.IsOpen = false;
        GoToProjectsRequested?.Invoke(this, EventArgs.Empty);
    }
}
