/*
 * Code-behind for the import check page. It binds the view model, listens to PropertyChanged only
 * while loaded, and scrolls to the top when a backup appears or a restore is reported. Two button
 * handlers scroll the guide into view or return the page's ScrollViewer to its top after layout
 * settles.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class ImportCheckPage : Page, INavigableView<ImportCheckViewModel>
{
    public ImportCheckPage(ImportCheckViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Remove-then-add keeps one subscription when Loaded fires more than once.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        // && is lower than the pattern, so this reads (name is Backup or IsRestored) && (...).
        // Either flag satisfies the check; for example, Backup set to null while IsRestored is
        // already true still scrolls.
        if (e.PropertyName is nameof(ImportCheckViewModel.Backup)
            or nameof(ImportCheckViewModel.IsRestored)
            && (ViewModel.Backup is not null || ViewModel.IsRestored))
        {
            this.ScrollToTop();
        }
    }

    public ImportCheckViewModel ViewModel { get; }

    private void OnShowGuide(object sender, RoutedEventArgs e)
    {
        // Height is capped at 400, so a tall guide is brought in from its top; a 900 px guide
        // targets only 0–400.
        GuideAfterFindings.BringIntoView(
            new Rect(0, 0, GuideAfterFindings.ActualWidth,
                     Math.Min(GuideAfterFindings.ActualHeight, 400)));
    }

    // 引导折叠：回到顶部看「选方式」那一栏，而不是让视口停在已经折掉的引导位置。
    // 等布局重排完（Loaded 优先级）再回顶。
    private void OnBackToChoose(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // 沿可视树向上找到承载页面的 ScrollViewer。
            for (DependencyObject? current = this; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ScrollViewer viewer)
                {
                    viewer.ScrollToTop();
                    return;
                }
            }
        });
    }
}
