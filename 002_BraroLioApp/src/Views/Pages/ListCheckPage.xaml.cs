/*
 * Code-behind for the list check page. It binds the view model, scrolls to the top when a backup
 * appears or a restore is reported, and scrolls a given item into view when the view model raises
 * ScrollToItemRequested. PropertyChanged is tied to Loaded and Unloaded, while the item-scroll
 * event stays subscribed for the page's lifetime.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class ListCheckPage : Page, INavigableView<ListCheckViewModel>
{
    public ListCheckPage(ListCheckViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        // Subscribed once in the constructor, not per load, so it is never attached twice.
        viewModel.ScrollToItemRequested += ScrollToItem;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        // Parsed as (name is Backup or IsRestored) && (Backup not null or restored), so either
        // state scrolls.
        if (e.PropertyName is nameof(ListCheckViewModel.Backup)
            or nameof(ListCheckViewModel.IsRestored)
            && (ViewModel.Backup is not null || ViewModel.IsRestored))
        {
            this.ScrollToTop();
        }
    }

    private void ScrollToItem(ListCheckItem item)
    {
        // 等 ItemsControl 把新生成的条目排出来再滚，否则 BringIntoView 目标为空。
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            // A null container, for an item not in ItemList or not yet generated, skips the scroll
            // silently.
            if (ItemList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
            {
                // 留顶部余量，把条目完整框进视口。
                var height = Math.Min(container.ActualHeight, 120);
                container.BringIntoView(new Rect(0, -60, container.ActualWidth, height + 120));
            }
        });
    }

    public ListCheckViewModel ViewModel { get; }
}
