/*
 * Hosts the project diagnosis page. While it is loaded, each ResultHighlighted event from the view
 * model calls AttentionHighlight.ScrollAndPulse with this page, RecentFixesCard and
 * RoundBannerCard. The subscription is added on Loaded and removed on Unloaded.
 */
using System;
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using WpfFrameworkElement = System.Windows.FrameworkElement;

namespace BraroLio.App.Views.Pages
{
    public partial class ProjectDiagnosisPage
    {
        public ProjectDiagnosisPage(ProjectDiagnosisViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public ProjectDiagnosisViewModel ViewModel { get; }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unsubscribing first means repeated Loaded events leave only one handler attached.
            ViewModel.ResultHighlighted -= OnResultHighlighted;
            ViewModel.ResultHighlighted += OnResultHighlighted;
        }

        private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.ResultHighlighted -= OnResultHighlighted;
        }

        private void OnResultHighlighted(object? sender, EventArgs e)
        {
            AttentionHighlight.ScrollAndPulse(this, RecentFixesCard, RoundBannerCard);
        }
    }
}
