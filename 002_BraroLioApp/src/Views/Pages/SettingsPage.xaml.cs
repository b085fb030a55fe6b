/*
 * Hosts the settings page, exposing its view model both as ViewModel and as the DataContext used
 * by bindings.
 */
using BraroLio.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages
{
    public partial class SettingsPage : INavigableView<SettingsViewModel>
    {
        public SettingsPage(SettingsViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
        }

        public SettingsViewModel ViewModel { get; }
    }
}
