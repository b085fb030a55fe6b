/*
 * Code-behind for the cache cleanup page. It binds the injected view model, listens to its
 * PropertyChanged only while the page is loaded, and scrolls to the top once IsDone turns true. A
 * size handler moves CacheCard between a fixed-width right column and a full-width row under the
 * main content, switching at 760 px.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class CacheCleanupPage : Page, INavigableView<CacheCleanupViewModel>
{
    // 清理页的选清单 / 结果双栏断点（与 IconGeneratorPage 同套路）。
    private const double NarrowWidth = 760;
    /// <summary>
    /// Null until the first size event, so that event always applies a layout; after that, only
    /// crossing the breakpoint re-applies it.
    /// </summary>
    private bool? _isNarrow;

    public CacheCleanupPage(CacheCleanupViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can fire again on later navigations, so removing before adding keeps exactly one
        // subscription and a single scroll per change.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CacheCleanupViewModel.IsDone) && ViewModel.IsDone)
        {
            this.ScrollToTop();
        }
    }

    public CacheCleanupViewModel ViewModel { get; }

    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, 759 px gives narrow and 760 px gives wide; the breakpoint itself counts as
        // wide.
        var narrow = e.NewSize.Width < NarrowWidth;
        if (_isNarrow == narrow) return;
        _isNarrow = narrow;

        // 窄：改成单列——卡片移到下一行并取消固定宽度；
        // 宽：还原固定在右侧的卡片 + 可变主栏双栏。
        Grid.SetRow(CacheCard, narrow ? 1 : 0);
        Grid.SetColumn(CacheCard, narrow ? 0 : 1);
        // NaN is WPF's Auto width, so the card stretches across the single column instead of
        // staying 340 px.
        CacheCard.Width = narrow ? double.NaN : 340;
        CacheCard.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(16, 0, 0, 0);
    }
}
