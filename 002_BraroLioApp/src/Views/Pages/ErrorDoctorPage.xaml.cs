/*
 * Opens a shared project picker by two routes: the top button with no engine filter, or a
 * view-model request that carries an engine filter and a hint. The request waits in
 * _pendingActionRequest from opening until a project is picked, then goes to OpenProjectLogsAsync
 * with that project. Each path that starts a plain pick or leaves for the projects page clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraroLio.App.ViewModels.Pages;
using BraroLio.Core.Projects;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.Views.Pages;

public partial class ErrorDoctorPage : Page, INavigableView<ErrorDoctorViewModel>
{
    // 等项目挑选器做出决定的日志请求（只在「挑一个项目」这一跳里挂着）。
    private ErrorDoctorActionPickRequest? _pendingActionRequest;

    public ErrorDoctorPage(ErrorDoctorViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        ViewModel.ActionProjectPickRequested += OnActionProjectPickRequested;
    }

    public ErrorDoctorViewModel ViewModel { get; }

    // 顶部的「选一个项目」：不带引擎约束，下面是全部本地项目。
    private void OnPickProjectLogClick(object sender, RoutedEventArgs e)
    {
        // Drops any leftover action request, so a pick from this button opens logs with a null
        // request.
        _pendingActionRequest = null;
        ViewModel.PickerHint = "选一个项目，分析它的引擎和崩溃日志。";
        _ = OpenPickerAsync(PickProjectLogButton, engineFilter: null, alignRight: true);
    }

    // 某个动作按钮发来的认领请求：只列那个引擎的项目，挑选器弹在键盘焦点所在处。
    private void OnActionProjectPickRequested(
        object? sender,
        ErrorDoctorActionPickRequest request)
    {
        _pendingActionRequest = request;
        ViewModel.PickerHint = request.PromptHint;

        // Falls back to the top button when focus is not on a FrameworkElement; right alignment
        // applies only when anchored to that button.
        var anchor = Keyboard.FocusedElement as FrameworkElement ?? PickProjectLogButton;
        _ = OpenPickerAsync(anchor, request.EngineFilter, alignRight: anchor == PickProjectLogButton);
    }

    private async Task OpenPickerAsync(
        FrameworkElement opener,
        string? engineFilter,
        bool alignRight)
    {
        // The list is fetched before the picker opens; with zero projects the picker still opens,
        // but the hint bar stays hidden.
        var projects = await ViewModel.GetProjectChoicesAsync(engineFilter);

        // 有可选项目时才显示提示条。
        ViewModel.ShowPickerHint = projects.Count > 0;
        ProjectPicker.Open(opener, projects, null, alignRight);
    }

    private void OnProjectPicked(object? sender, GameProject project)
    {
        // Read and clear before the async call, so a request serves exactly one pick.
        var request = _pendingActionRequest;
        _pendingActionRequest = null;
        _ = ViewModel.OpenProjectLogsAsync(project, request);
    }

    private void OnPickerGoToProjects(object? sender, EventArgs e)
    {
        _pendingActionRequest = null;
        ViewModel.GoToProjects();
    }
}
