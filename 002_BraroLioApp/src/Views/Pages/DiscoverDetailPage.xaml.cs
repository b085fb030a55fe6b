/*
 * Code-behind that makes the injected detail view model the DataContext and asks it to load each
 * time the page raises Loaded.
 */
using System.Windows.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class DiscoverDetailPage : Page, INavigableView<DiscoverDetailViewModel>
{
    public DiscoverDetailPage(DiscoverDetailViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        // The async lambda is async void, so Loaded does not wait for it and a thrown exception
        // surfaces on the dispatcher.
        Loaded += async (_, _) => await ViewModel.EnsureLoadedAsync();
    }

    public DiscoverDetailViewModel ViewModel { get; }
}
