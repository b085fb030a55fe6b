/*
 * Runs a first-run wizard in three steps, tracked by CurrentStep: privacy consent, gathering game
 * project candidates, and a ready summary. If onboarding was already completed, the wizard is
 * being reopened, so it only shows consent and finishes once the user accepts. Candidates come
 * from automatic discovery or picked folders and are deduplicated by normalized path. Selected
 * candidates are saved to the project store before the ready step. Settings are saved at consent,
 * at legacy import or skip, at finish, and when the window closes past the consent step. The view
 * closes on CloseRequested and then reads Finished for the outcome.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Data;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels;

/// <summary>
/// 初次使用向导的状态。流程：用户协议 -&gt; 找到项目 -&gt; 开始使用。
///
/// 重新打开（查看隐私政策）时只显示用户协议这一步。
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    private readonly AppSettingsService _settings;
    private readonly ProjectStore _projectStore;
    private readonly IDialogService _dialogs;
    private readonly IDesktopShortcutService _desktopShortcuts;

    /// <summary>只看隐私（重新打开向导的时候）。</summary>
    private readonly bool _privacyOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrivacyStep), nameof(IsProjectsStep), nameof(IsReadyStep))]
    private OnboardingStep _currentStep;

    /// <summary>
    /// Raising this refreshes CanExecute on the four gated commands, so they are disabled during
    /// async work. SkipLegacyImport, SkipProjects and the consent and finish commands stay enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FindProjectsCommand), nameof(AddFoldersCommand),
        nameof(NextFromProjectsCommand), nameof(ImportLegacyCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasSearched;

    [ObservableProperty]
    private bool _showLegacyImport;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLegacyImportButtons))]
    private bool _legacyImportDone;

    /// <summary>
    /// Changes to this collection raise no change events for HasCandidates or ShowNoProjectsFound,
    /// so RefreshCandidateState must follow each change.
    /// </summary>
    public ObservableCollection<ProjectCandidateItem> Candidates { get; } = new();

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _legacyImportText = "";
    [ObservableProperty] private string _legacyImportResult = "";
    [ObservableProperty] private string _readySummary = "";

    [ObservableProperty] private bool _createDesktopShortcut = true;

    public OnboardingViewModel(
        AppSettingsService settings, ProjectStore projectStore, IDialogService dialogs,
        IDesktopShortcutService desktopShortcuts)
    {
        _settings = settings;
        _projectStore = projectStore;
        _dialogs = dialogs;
        _desktopShortcuts = desktopShortcuts;
        // Read once here. When true, Finish leaves settings alone and the step bar is hidden.
        _privacyOnly = settings.Current.OnboardingCompleted;

        Steps = new ObservableCollection<OnboardingStepItem>
        {
            new(1, "同意用户协议", OnboardingStep.Privacy),
            new(2, "找到项目", OnboardingStep.Projects),
            new(3, "进入我的项目", OnboardingStep.Ready),
        };

        // 已经同意过当前版本（4）隐私政策的人，不用再看一遍。
        if (!_privacyOnly && settings.Current.PrivacyConsentVersion >= 4)
        {
            // This assigns the backing field, which raises no notification. UpdateSteps right
            // below then marks the consent item as done.
            _currentStep = OnboardingStep.Projects;
        }

        UpdateSteps();

        // 旧版目录里有素材库、它不是当前数据目录、也还没导入或跳过时，才提供导入。
        var legacy = LegacyDataService.Detect(AppPaths.LegacyDataDirectory);
        // The real directories are compared ignoring case, so a legacy path that resolves to the
        // current data directory is not offered as an import source into itself.
        if (legacy.Exists && !settings.Current.LegacyImportHandled && !string.Equals(
                AppPaths.ResolveRealDirectory(AppPaths.LegacyDataDirectory),
                AppPaths.ResolveRealDirectory(AppPaths.DataDirectory), StringComparison.OrdinalIgnoreCase))
        {
            ShowLegacyImport = true;
            LegacyImportText = $"在旧版的数据目录里找到 {legacy.AssetCardCount} 张素材卡、{legacy.ImageFileCount} 张图片。"
                               + "导入会把它们复制到当前的数据目录，旧版的数据不会被改动。";
        }
    }

    public ObservableCollection<OnboardingStepItem> Steps { get; }

    public bool ShowStepBar => !_privacyOnly;

    /// <summary>走完（或直接关掉窗口）之后为 true。</summary>
    public bool Finished { get; private set; }

    public event EventHandler? CloseRequested;

    public bool IsPrivacyStep => CurrentStep == OnboardingStep.Privacy;
    public bool IsProjectsStep => CurrentStep == OnboardingStep.Projects;
    public bool IsReadyStep => CurrentStep == OnboardingStep.Ready;
    public bool ShowLegacyImportButtons => !LegacyImportDone;

    public bool HasCandidates => Candidates.Count > 0;

    /// <summary>
    /// HasSearched is set only after a discovery that did not throw, so a failed first search does
    /// not show the empty-result hint.
    /// </summary>
    public bool ShowNoProjectsFound => HasSearched && Candidates.Count == 0;

    // ---- 用户协议 ----

    [RelayCommand]
    private void AcceptPrivacy()
    {
        // This is saved at once, so consent survives even if the window is later closed partway
        // through.
        _settings.Current.PrivacyConsentVersion = 4;
        _settings.Save();

        if (_privacyOnly)
        {
            Finish();
            return;
        }

        CurrentStep = OnboardingStep.Projects;
        UpdateSteps();
    }

    [RelayCommand]
    private void DeclinePrivacy()
    {
        // Nothing is saved here, so an earlier run's consent and completion flags stay as they
        // were.
        Finished = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // ---- 找到项目 ----

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task FindProjectsAsync()
    {
        IsBusy = true;
        StatusMessage = "正在读取 Unity Hub 和 UE 编辑器记录的项目列表…";
        try
        {
            IReadOnlyList<GameProject> found = await ProjectDiscoveryService.DiscoverAsync(ProjectDiscoveryOptions.Default());
            int added = AddCandidates(found);
            HasSearched = true;
            // An empty result leaves the status blank so the no-projects hint can show. For
            // example, 5 found with 3 added gives "5 found, 2 already in the list".
            StatusMessage = found.Count == 0
                ? ""
                : added == found.Count
                    ? $"找到 {found.Count} 个项目，默认全部勾选，不需要的可以取消。"
                    : $"找到 {found.Count} 个项目，其中 {found.Count - added} 个已经在列表里。";
        }
        catch (Exception ex)
        {
            StatusMessage = "读取项目列表时出错：" + ex.Message + "。可以改用手动选择项目文件夹。";
        }
        finally
        {
            IsBusy = false;
            // This runs after failures too, so the view re-reads the candidate flags after any
            // partial adds.
            RefreshCandidateState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private void AddFolders()
    {
        IReadOnlyList<string> folders = _dialogs.PickFolders("选择 Unity 或 UE 项目文件夹（可以多选）");
        // A cancelled picker returns an empty list. The method then leaves without changing the
        // status.
        if (folders.Count == 0)
        {
            return;
        }

        var accepted = new List<GameProject>();
        var rejected = new List<string>();
        foreach (string folder in folders)
        {
            GameProject? project = ProjectInspector.Inspect(folder);
            if (project is null)
            {
                // Trimming the trailing backslash keeps GetFileName from returning an empty name
                // for a path like D:\Game\.
                rejected.Add(Path.GetFileName(folder.TrimEnd('\\')));
            }
            else
            {
                project.Source = "manual";
                accepted.Add(project);
            }
        }

        int added = AddCandidates(accepted);
        // If any folder is rejected, only the rejected names are reported, although the accepted
        // ones were still added above.
        StatusMessage = rejected.Count == 0
            ? added > 0 ? $"已添加 {added} 个项目。" : "这些项目已经在列表里了。"
            : "“" + string.Join("”“", rejected) + "”不像 Unity 或 UE 项目："
              + "Unity 项目里应该有 Assets 和 ProjectSettings 文件夹，UE 项目里应该有 .uproject 文件。";
        RefreshCandidateState();
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task ImportLegacyAsync()
    {
        IsBusy = true;
        LegacyImportResult = "正在复制旧版素材库…";
        try
        {
            // The copy runs on the thread pool so the window stays responsive. It writes into
            // AppDataPaths.Root.
            LegacyImportResult importResult = await Task.Run(() =>
                LegacyDataService.ImportCopy(AppPaths.LegacyDataDirectory, AppDataPaths.Root));

            // This is set only after a successful copy. On failure the import offer stays
            // available.
            _settings.Current.LegacyImportHandled = true;
            if (string.IsNullOrWhiteSpace(_settings.Current.LastSeenWhatsNewVersion))
            {
                // This fills the version only when it is empty, never overwriting one already
                // stored. Finish applies the same rule.
                _settings.Current.LastSeenWhatsNewVersion = "1.18.22";
            }
            _settings.Save();

            // This hides the import buttons through ShowLegacyImportButtons, while
            // ShowLegacyImport is left as it is.
            LegacyImportDone = true;
            LegacyImportResult = $"已导入 {importResult.AssetCardCount} 张素材卡、复制 {importResult.CopiedImageCount} 张图片。"
                                 + "确认数据没问题后，可以卸载旧版。";
        }
        catch (Exception ex)
        {
            LegacyImportResult = "导入没有完成：" + ex.Message + $"。旧版的数据没有被改动，可以稍后再试。";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SkipLegacyImport()
    {
        _settings.Current.LegacyImportHandled = true;
        _settings.Save();
        ShowLegacyImport = false;
    }

    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task NextFromProjectsAsync()
    {
        // Only checked candidates are saved. Unchecked ones are dropped when the wizard moves on.
        List<GameProject> selected = Candidates.Where(c => c.IsSelected).Select(c => c.Project).ToList();
        var lines = new List<string>();

        if (selected.Count > 0)
        {
            IsBusy = true;
            try
            {
                int added = await _projectStore.AddOrUpdateAsync(selected);
                // The store returns how many entries were new. For example, 4 selected and 3 new
                // reports 3 added and 1 added before.
                lines.Add(added == selected.Count
                    ? $"已添加 {added} 个项目，在“我的项目”里可以看到。"
                    : $"已添加 {added} 个新项目，另外 {selected.Count - added} 个之前就加过了。");
            }
            catch (Exception ex)
            {
                // 没保存成就不往下走了。
                StatusMessage = "保存项目时出错：" + ex.Message;
                // On failure the wizard stays on the projects step with the error shown, and the
                // busy flag is cleared so the user can retry.
                IsBusy = false;
                return;
            }
            IsBusy = false;
        }
        else
        {
            // Nothing was checked, so no store call is made and the summary says no projects were
            // added.
            lines.Add("还没有添加项目。以后随时可以在“我的项目”里添加。");
        }

        AppendDataNotes(lines);
        GoToReady(lines);
    }

    [RelayCommand]
    private void SkipProjects()
    {
        var lines = new List<string> { "还没有添加项目。以后随时可以在“我的项目”里添加。" };
        AppendDataNotes(lines);
        GoToReady(lines);
    }

    // ---- 开始使用 ----

    [RelayCommand]
    private void EnterProjects()
    {
        // 只有“开始使用”按钮才真的创建，避免取消向导却写了桌面文件。
        if (!_privacyOnly && CreateDesktopShortcut)
        {
            // The result of the attempt is not checked, and the wizard finishes either way.
            _desktopShortcuts.TryCreateOrUpdate();
        }

        Finish();
    }

    /// <summary>向导窗口关闭时调用：还停在用户协议这一步的什么都不写（下次还会询问）。</summary>
    public void OnWindowClosing()
    {
        // Closing during consent writes nothing, so the wizard asks again next launch. After
        // Finish, nothing is written twice.
        if (Finished || IsPrivacyStep)
        {
            return;
        }
        // 中途关掉向导，也算走完了第一次启动引导——否则明天还会蹦出来。
        Finished = true;
        _settings.Current.OnboardingCompleted = true;
        _settings.Save();
    }

    // ---- 内部 ----

    private bool CanWork() => !IsBusy;

    /// <summary>加入候选列表，顺便去掉和已有项目重复路径的。</summary>
    private int AddCandidates(IEnumerable<GameProject> projects)
    {
        // The set is seeded from the current candidates. HashSet.Add returns false for a repeated
        // path, so duplicates inside one incoming batch are skipped too.
        var existing = Candidates.Select(c => ProjectStore.NormalizePathKey(c.Path)).ToHashSet();
        int added = 0;
        foreach (GameProject project in projects)
        {
            if (existing.Add(ProjectStore.NormalizePathKey(project.Path)))
            {
                Candidates.Add(new ProjectCandidateItem(project));
                added++;
            }
        }
        return added;
    }

    private void RefreshCandidateState()
    {
        OnPropertyChanged(nameof(HasCandidates));
        OnPropertyChanged(nameof(ShowNoProjectsFound));
    }

    private void AppendDataNotes(List<string> lines)
    {
        if (!string.IsNullOrWhiteSpace(_settings.Current.LegacyDatabaseBackupPath))
        {
            lines.Add("检测到旧版素材库，升级前已经自动备份到：" + _settings.Current.LegacyDatabaseBackupPath);
        }
    }

    private void GoToReady(List<string> lines)
    {
        // Summary lines are joined with the platform newline in the order they were added, project
        // result first and backup note last.
        ReadySummary = string.Join(Environment.NewLine, lines);
        CurrentStep = OnboardingStep.Ready;
        UpdateSteps();
    }

    private void Finish()
    {
        Finished = true;
        // In reopened mode no settings are written here, because AcceptPrivacy has already saved
        // consent.
        if (!_privacyOnly)
        {
            _settings.Current.OnboardingCompleted = true;
            if (!string.IsNullOrWhiteSpace(_settings.Current.LegacyDatabaseBackupPath)
                && string.IsNullOrWhiteSpace(_settings.Current.LastSeenWhatsNewVersion))
            {
                _settings.Current.LastSeenWhatsNewVersion = "1.18.22";
            }
            _settings.Save();
        }
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateSteps()
    {
        foreach (OnboardingStepItem step in Steps)
        {
            step.IsCurrent = step.Step == CurrentStep;
            // This compares the enums' numeric values and so requires them to rise in step order.
            // At Ready, for example, both the consent and projects items are marked done.
            step.IsDone = (int)step.Step < (int)CurrentStep;
        }
    }
}
