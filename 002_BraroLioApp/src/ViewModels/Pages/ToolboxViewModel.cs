/*
 * Backs the toolbox page by loading and sorting local projects for a picker and navigating to tool
 * pages. Project-bound tools get Prepare with the chosen project id on their injected view model
 * before navigation, so the page opens on that project. Import check and cache cleanup are
 * prepared with nulls. The project load starts on navigation and is cached in _loading, so the
 * picker awaits the same task instead of querying again. IsDiscoverEnabled is re-announced
 * whenever the navigator's config changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.App.Views.Pages;
using BraroLio.Core.Discover;
using BraroLio.Core.Localization;
using BraroLio.Core.Projects;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// Toolbox home: a sorted picker of local projects and one-click entries
/// for the app's built-in tools. Project tools receive the chosen project id
/// before the page is opened.
/// </summary>
public sealed partial class ToolboxViewModel : ObservableObject, INavigationAware
{
    private readonly ProjectStore _store;
    private readonly INavigationService _navigation;
    private readonly MaterialRepairViewModel _materialRepair;
    private readonly PipelineSwitchViewModel _pipelineSwitch;
    private readonly CacheCleanupViewModel _cleanup;
    private readonly ImportCheckViewModel _importCheck;
    private readonly DiscoverNavigator _discoverNavigator;
    public bool IsDiscoverEnabled => _discoverNavigator.IsDiscoverEnabled;
    /// <summary>
    /// Holds the in-flight or finished project load. It is replaced on each navigation and cleared
    /// after a failure so the next request retries.
    /// </summary>
    private Task<List<GameProject>>? _loading;

    [ObservableProperty]
    private bool _showPickerHint;

    [ObservableProperty]
    private string _pickerHint = "";

    public ToolboxViewModel(
        ProjectStore store,
        INavigationService navigation,
        MaterialRepairViewModel materialRepair,
        PipelineSwitchViewModel pipelineSwitch,
        CacheCleanupViewModel cleanup,
        ImportCheckViewModel importCheck,
        DiscoverNavigator discoverNavigator)
    {
        _store = store;
        _navigation = navigation;
        _materialRepair = materialRepair;
        _pipelineSwitch = pipelineSwitch;
        _cleanup = cleanup;
        _importCheck = importCheck;
        _discoverNavigator = discoverNavigator;
        // Raising the change lets bindings re-read IsDiscoverEnabled after a config update.
        _discoverNavigator.ConfigUpdated += (_, _) => OnPropertyChanged(nameof(IsDiscoverEnabled));
    }

    public Task OnNavigatedToAsync()
    {
        // While NavigationHierarchy reports a parent transit, the existing cached load is kept.
        if (NavigationHierarchy.IsTransitingParent) return Task.CompletedTask;
        // The load is started but not awaited, so navigation completes immediately.
        _loading = LoadProjectsAsync();
        return Task.CompletedTask;
    }

    public Task OnNavigatedFromAsync() => Task.CompletedTask;

    /// <summary>Loads all projects off the UI thread, reusing the pending load if any.</summary>
    public async Task<List<GameProject>> GetProjectChoicesAsync()
    {
        try
        {
            // ??= starts a load only when none is cached. A finished task hands back the same list
            // without another store query.
            return await (_loading ??= LoadProjectsAsync());
        }
        catch (Exception)
        {
            // The exception is swallowed and an empty list returned. Clearing the cache makes the
            // next call start a fresh load.
            _loading = null;
            return [];
        }
    }

    private async Task<List<GameProject>> LoadProjectsAsync()
    {
        // Task.Run keeps the store query off the UI thread; the result is then put in picker
        // order.
        var projects = await Task.Run(() => _store.GetAllAsync());
        return ProjectPickerModel.Sort(projects);
    }

    /// <summary>Opens a project tool prepared for the chosen project.</summary>
    public void OpenTool(ProjectTool tool, GameProject project)
    {
        // Every value other than MaterialRepair falls through to the pipeline switch page.
        if (tool == ProjectTool.MaterialRepair)
        {
            _materialRepair.Prepare(project.Id);
            _navigation.NavigateWithHierarchy(typeof(MaterialRepairPage));
        }
        else
        {
            _pipelineSwitch.Prepare(project.Id);
            _navigation.NavigateWithHierarchy(typeof(PipelineSwitchPage));
        }
    }
    // ---- standalone tools available without any project ------------------------

    [RelayCommand]
    private void CheckImport()
    {
        // Nulls mean the check opens with no project context.
        _importCheck.Prepare(null, null, null);
        _navigation.NavigateWithHierarchy(typeof(ImportCheckPage));
    }

    [RelayCommand]
    private void CleanCaches()
    {
        _cleanup.Prepare(null);
        _navigation.NavigateWithHierarchy(typeof(CacheCleanupPage));
    }

    /// <summary>
    /// These tool pages are opened without any Prepare call from here.
    /// </summary>
    [RelayCommand]
    private void OpenTextureBatch() => _navigation.NavigateWithHierarchy(typeof(TextureBatchPage));

    [RelayCommand]
    private void OpenNormalFlip() => _navigation.NavigateWithHierarchy(typeof(NormalFlipPage));

    [RelayCommand]
    private void OpenPbrChannel() => _navigation.NavigateWithHierarchy(typeof(PbrChannelPage));

    [RelayCommand]
    private void OpenSingleImagePbr() => _navigation.NavigateWithHierarchy(typeof(SingleImagePbrPage));

    [RelayCommand]
    private void OpenTmpCharset() => _navigation.NavigateWithHierarchy(typeof(TmpCharsetPage));

    [RelayCommand]
    private void OpenIconGenerator() => _navigation.NavigateWithHierarchy(typeof(IconGeneratorPage));

    [RelayCommand]
    private void OpenSteamStoreAssets() => _navigation.NavigateWithHierarchy(typeof(SteamStoreAssetsPage));

    /// <summary>Opens the settings page.</summary>
    [RelayCommand]
    private void OpenDataBackup()
        => _navigation.Navigate(typeof(SettingsPage));

    /// <summary>
    /// Free-pack discovery is delegated to DiscoverNavigator rather than navigated here.
    /// </summary>
    [RelayCommand]
    private void OpenDiscoverFreePacks()
        => _discoverNavigator.OpenFreeMaterials();

    /// <summary>Navigates to the projects page.</summary>
    public void GoToProjects() => _navigation.Navigate(typeof(ProjectsPage));
}
