/*
 * Code-behind for the material repair page: it binds the view model, listens to PropertyChanged
 * only between Loaded and Unloaded, and when IsDone turns true calls ScrollAndPulse on HeaderCard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class MaterialRepairPage : Page, INavigableView<MaterialRepairViewModel>
{
    public MaterialRepairPage(MaterialRepairViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public MaterialRepairViewModel ViewModel { get; }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Removing first keeps one subscription across repeated Loaded events, so completion
        // triggers a single pulse.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        // 完成后回到顶部，头部卡片闪一下让眼睛有个落点。
        if (e.PropertyName == nameof(MaterialRepairViewModel.IsDone) && ViewModel.IsDone)
        {
            this.ScrollAndPulse(HeaderCard);
        }
    }
}
