using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>归档里的一条项目</summary>
public sealed partial class ProjectItemViewModel : ObservableObject
{
    /// <summary>
    /// Receives this item and the current note text; the owner decides how and where it is stored.
    /// </summary>
    private readonly Func<ProjectItemViewModel, string, Task> _saveNote;

    private readonly DispatcherTimer _noteTimer;

    /// <summary>
    /// Set by every Note change and cleared just before saving, so a flush with nothing pending
    /// does nothing.
    /// </summary>
    private bool _notePending;

    [ObservableProperty]
    private bool _hasLinkedLists;

    [ObservableProperty]
    private bool _hasImportRecords;

    [ObservableProperty]
    private bool _isPinned;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenTodos), nameof(OpenTodoText))]
    private int _openTodoCount;

    public ObservableCollection<TodoItemViewModel> Todos { get; } = new();

    public ObservableCollection<LinkedListItem> LinkedLists { get; } = new();

    public ObservableCollection<ImportRecordItem> ImportRecords { get; } = new();

    [ObservableProperty]
    private string _note;

    [ObservableProperty]
    private string _lastOpenedText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEditorWarning))]
    private bool _canOpen = true;

    [ObservableProperty]
    private string _openButtonText = "打开";

    [ObservableProperty]
    private string _editorStatusText = "正在查找编辑器…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEditorWarning))]
    private bool _isEditorChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem), nameof(CanRelocate))]
    private EditorProblem _editorProblem;

    [ObservableProperty]
    private bool _isFolderMissing;

    public ProjectItemViewModel(GameProject project, Func<ProjectItemViewModel, string, Task> saveNote)
    {
        Project = project;
        _saveNote = saveNote;
        // Writing the backing fields skips change notification and OnNoteChanged, so loading a
        // project never schedules a save.
        _isPinned = project.IsPinned;
        _note = project.Note ?? "";
        _noteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The flush stops the timer first, so one pause in typing produces exactly one save.
        _noteTimer.Tick += async (_, _) => await FlushNoteAsync();
    }

    public GameProject Project { get; }

    public string Id => Project.Id;

    public string Name => Project.Name;

    public string Path => Project.Path;

    public bool IsUnity => Project.Engine == "unity";

    public string EngineBadge => BadgeFor(Project);

    public string EngineText => EngineTextFor(Project);

    public string EngineChipText => ChipTextFor(Project);

    /// <summary>
    /// Any engine other than unreal or unity shows "?".
    /// </summary>
    public static string BadgeFor(GameProject project) =>
        project.Engine == "unreal" ? "UE" : project.Engine == "unity" ? "Unity" : "?";

    /// <summary>归档卡片用 —— 通用引擎字段没区分渲染管线</summary>
    public string RenderPipeline
    {
        get => Project.RenderPipeline;
        set
        {
            // The ordinal comparison skips assignments that change nothing, so no notification is
            // raised for them.
            if (!string.Equals(Project.RenderPipeline, value, StringComparison.Ordinal))
            {
                Project.RenderPipeline = value;
                OnPropertyChanged();
            }
        }
    }

    public void UpdateEngineVersion(string engineVersion)
    {
        if (!string.Equals(Project.EngineVersion, engineVersion, StringComparison.Ordinal))
        {
            Project.EngineVersion = engineVersion;
            // Both labels derive from EngineVersion, so both are raised; EngineBadge depends only
            // on Engine and stays as it is.
            OnPropertyChanged(nameof(EngineText));
            OnPropertyChanged(nameof(EngineChipText));
        }
    }

    public static string EngineTextFor(GameProject project)
    {
        if (string.IsNullOrWhiteSpace(project.EngineVersion))
        {
            return project.EngineDisplayName;
        }
        // An Unreal version starting with '{' gets the source-build label instead of being
        // printed.
        if (project.Engine == "unreal" && project.EngineVersion.StartsWith('{'))
        {
            return "Unreal Engine 源码版";
        }
        return $"{project.EngineDisplayName} {project.EngineVersion}";
    }

    public static string ChipTextFor(GameProject project)
    {
        // Unreal gets a shorter chip such as "UE " plus the version; every other engine reuses the
        // full engine text.
        if (project.Engine == "unreal")
        {
            if (string.IsNullOrWhiteSpace(project.EngineVersion))
            {
                return "UE";
            }
            return project.EngineVersion.StartsWith('{') ? "UE 源码版" : $"UE {project.EngineVersion}";
        }
        return EngineTextFor(project);
    }

    public bool HasOpenTodos => OpenTodoCount > 0;

    public string OpenTodoText => $"{OpenTodoCount} 条待办";

    /// <summary>已查过编辑器且项目打不开时显示提示</summary>
    public bool HasEditorWarning => IsEditorChecked && !CanOpen;

    public bool HasProblem => EditorProblem != null;

    public bool CanRelocate => EditorProblem?.OffersNewLocation == true;

    public void ApplyEditorPlan(bool folderExists, EditorLaunchPlan plan)
    {
        IsEditorChecked = true;
        IsFolderMissing = !folderExists;
        // 放在 plan 之前算 —— 文件夹没了的话问题是找不到文件夹，而不是编辑器
        if (!folderExists)
        {
            CanOpen = false;
            OpenButtonText = "打开";
            EditorProblem = EditorProblem.FolderMissing(Path);
            EditorStatusText = EditorProblem.ShortText;
            return;
        }
        // With a null plan, CanOpen is false, the button reads "打开", there is no problem and the
        // status is empty.
        CanOpen = plan is { CanLaunch: true };
        OpenButtonText = string.IsNullOrEmpty(plan?.EditorLabel) ? "打开" : "用 " + plan.EditorLabel + " 打开";
        EditorProblem = plan?.Problem;
        EditorStatusText = plan is null ? "" : plan.CanLaunch ? "会用这个编辑器打开：" + plan.ExecutablePath : plan.Problem.ShortText;
    }

    /// <summary>
    /// Only the problem is replaced; CanOpen, button text and status text keep their last values.
    /// </summary>
    public void ShowLaunchProblem(EditorProblem problem)
    {
        EditorProblem = problem;
    }

    public void RefreshLastOpened()
    {
        LastOpenedText = FormatLastOpened(Project.LastOpenedAt);
    }

    public async Task FlushNoteAsync()
    {
        // Stopping first means a manual flush cancels a tick that is still pending.
        _noteTimer.Stop();
        if (!_notePending)
        {
            return;
        }
        // The flag is cleared before the await, so an edit made during the save marks the note
        // again and schedules another save.
        _notePending = false;
        await _saveNote(this, Note);
    }

    internal static string FormatLastOpened(DateTime? time)
    {
        if (!time.HasValue)
        {
            return "还没在这里打开过";
        }
        var t = time.Value;
        // Counts calendar days, not elapsed hours: opened yesterday at 23:50 and viewed today at
        // 00:10 gives 1, which shows "昨天". A future date gives a negative count, which also falls
        // into the "今天" case.
        var days = (DateTime.Today - t.Date).Days;
        if (days <= 0)
        {
            return $"今天 {t:HH:mm} 打开过";
        }
        if (days == 1)
        {
            return $"昨天 {t:HH:mm} 打开过";
        }
        if (days < 30)
        {
            return $"{days} 天前打开过";
        }
        // Thirty days or more shows the full date instead of a day count.
        return $"{t:yyyy-MM-dd} 打开过";
    }

    partial void OnNoteChanged(string value)
    {
        // Restarting the timer on every keystroke delays the save until input has been quiet for
        // 600 ms.
        _notePending = true;
        _noteTimer.Stop();
        _noteTimer.Start();
    }
}
