/*
 * Hosts the onboarding view model in a Fluent window: it closes when the view model raises
 * CloseRequested, exposes the model's Finished flag, and tells the model before the window closes.
 */
using System.ComponentModel;
using BraroLio.App.ViewModels;
using Wpf.Ui.Controls;

namespace BraroLio.App.Views;

public partial class OnboardingWindow : FluentWindow
{
    private readonly OnboardingViewModel _viewModel;

    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        viewModel.CloseRequested += (_, _) => Close();
    }

    public bool Finished => _viewModel.Finished;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Runs on every close, including the Close call that CloseRequested triggers.
        _viewModel.OnWindowClosing();
        base.OnClosing(e);
    }
}
