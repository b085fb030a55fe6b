/*
 * Code-behind for the discover page: it binds the view model, asks it to load on every Loaded,
 * passes each new layout width to the view model, and runs the search command when Enter is
 * pressed in the search box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class DiscoverPage : Page, INavigableView<DiscoverViewModel>
{
    public DiscoverPage(DiscoverViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        Loaded += async (_, _) => await ViewModel.EnsureLoadedAsync();
    }

    public DiscoverViewModel ViewModel { get; }

    private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ViewModel.UpdateLayoutWidth(e.NewSize.Width);
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Handling Enter stops it from bubbling further; the search task is discarded, so the
            // key handler returns without waiting.
            e.Handled = true;
            _ = ViewModel.SearchCommand.ExecuteAsync(null);
        }
    }
}
