/*
 * Hosts the pipeline switch page and, while it is loaded, watches the view model for IsDone
 * becoming true. When it does, the page calls AttentionHighlight.ScrollAndPulse with HeaderCard.
 * The handler is attached on Loaded and detached on Unloaded.
 */
using BraroLio.App.Controls;
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;
using WpfFrameworkElement = System.Windows.FrameworkElement;

namespace BraroLio.App.Views.Pages
{
    public partial class PipelineSwitchPage : INavigableView<PipelineSwitchViewModel>
    {
        public PipelineSwitchPage(PipelineSwitchViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public PipelineSwitchViewModel ViewModel { get; }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removing the handler first keeps one subscription when Loaded fires again for the
            // same page.
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Detaching stops the view model's event from holding a reference to the page while it
            // is off screen.
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to true triggers the call, so IsDone turning false and other
            // properties are ignored.
            if (e.PropertyName == nameof(PipelineSwitchViewModel.IsDone) && ViewModel.IsDone)
            {
                AttentionHighlight.ScrollAndPulse(this, HeaderCard);
            }
        }
    }
}
