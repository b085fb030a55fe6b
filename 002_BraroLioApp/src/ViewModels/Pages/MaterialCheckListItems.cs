/*
 * View model for one row of an asset checklist that is checked and then imported into a game
 * project, plus two init-only data classes for a material-fix confirmation. Create decides up
 * front whether the asset is blocked, either by the asset's own import blocker or by an engine
 * mismatch with the project. A blocked row starts as Blocked and any other as Waiting. The owner
 * then moves each row through StartChecking, then SetReport or SetFailed, and Reset returns it to
 * Waiting. StateText, StateKind and DetailText are derived from ImportedMark, State, Report and
 * Problem. CheckedChanged is raised whenever IsChecked changes, so the owner can recount
 * selections.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;
namespace BraroLio.App.ViewModels.Pages;
public sealed partial class ListCheckItem : ObservableObject
{
    [ObservableProperty] private bool _isChecked;
    /// <summary>
    /// CanCheck reads IsLocked, so a lock change must notify CanCheck too.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanCheck))] private bool _isLocked;
    /// <summary>
    /// Taken from the report by ImportOverlaps.WritesOf, and emptied again by Reset and SetFailed.
    /// </summary>
    public IReadOnlyList<ImportWrite> Writes { get; private set; } = Array.Empty<ImportWrite>();
    public ObservableCollection<FindingViewModel> Issues { get; } = new();
    public string PassedText { get; private set; } = "";

    private ListCheckItem(LibraryEntry entry, EditorProblem? blocker)
    {
        Card = entry.Card;
        // Stored local paths use forward slashes, and they are rewritten to the platform's
        // directory separator.
        Path = entry.Card.LocalPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
        Title = AssetItemViewModel.DisplayTitle(entry.Card);
        CoverPath = AssetItemViewModel.ListCover(entry);
        PlaceholderSymbol = AssetItemViewModel.SymbolForType(AssetItemViewModel.TypeOf(entry.Card), entry.Card);
        EngineBadge = AssetItemViewModel.EngineBadgeOf(entry.Card);
        // Only a card whose SoftwareType is exactly "Unity" shows a render pipeline, and every
        // other card gets null.
        Pipeline = entry.Card.SoftwareType == "Unity" ? entry.Extras.RenderPipeline : null;
        IsNonCommercial = AssetLicenses.Effective(entry.Extras)?.NonCommercial == true;
        // Prefers the package size from extras and falls back to the card's total size. When both
        // are zero or less, SizeText is empty.
        var size = entry.Extras.PackageSize > 0 ? entry.Extras.PackageSize : entry.Card.TotalSize;
        SizeText = size > 0 ? "素材包 " + AssetCard.FormatSize(size) : "";
        Problem = blocker;
        IsBlocked = blocker is not null;
        // Writes the backing field directly, so construction raises no change notifications.
        _state = IsBlocked ? ListCheckState.Blocked : ListCheckState.Waiting;
    }

    public static ListCheckItem Create(LibraryEntry entry, GameProject project, bool missing)
    {
        // A temporary item view model with a no-op callback, built only to reuse its ImportBlocker
        // rules. It carries the missing flag so that a missing asset can be reported as the
        // blocker.
        var item = new AssetItemViewModel(entry, _ => Task.CompletedTask) { IsMissing = missing };
        var blocker = item.ImportBlocker();
        if (blocker is null)
        {
            var engine = PackageChoice.EngineOf(entry.Card);
            // The engine is compared only when nothing else blocks the asset, and an asset with no
            // detectable engine is never blocked on this ground.
            if (engine is not null && engine != project.Engine)
            {
                // Any engine other than "unreal" is worded as Unity. For example, an "unreal"
                // asset bound for a Unity project yields here = "UE" and there = "Unity".
                var (here, there) = engine == "unreal" ? ("UE", "Unity") : ("Unity", "UE");
                blocker = new EditorProblem(
                    $"这是 {here} 素材，项目是 {there} 的",
                    $"“{item.Title}”只能导入到 {here} 项目，“{project.Name}”是 {there} 项目。",
                    new[] { "把它移出这个清单", "放进另一个用在 " + here + " 项目上的清单" },
                    null,
                    here + " 素材，项目是 " + there + " 的");
            }
        }
        return new ListCheckItem(entry, blocker);
    }

    public AssetCard Card { get; }
    public string Path { get; }
    public string Title { get; }
    public string CoverPath { get; }
    public bool HasCover => CoverPath.Length > 0;
    public bool NoCover => CoverPath.Length == 0;
    public SymbolRegular PlaceholderSymbol { get; }
    public string EngineBadge { get; }
    public bool HasEngineBadge => EngineBadge.Length > 0;
    public string? Pipeline { get; }
    public bool IsNonCommercial { get; }
    public bool IsBlocked { get; }
    public string SizeText { get; }
    public event Action<ListCheckItem>? CheckedChanged;

    /// 能不能照现在的账本往真实项目里放：体检报没问题，而且至少有一个文件要放。
    public bool CanImport
    {
        get
        {
            // Needs a report, a checked state of Ok, Warn or Problem, and at least one new or
            // overwritten file. A report with 0 new, 0 overwritten and 7 identical files is not
            // importable.
            if (Report is not { } report || State is not (ListCheckState.Ok or ListCheckState.Warn or ListCheckState.Problem) || report.NewFileCount + report.OverwriteCount <= 0) return false;
            // UE reports also need UeImportService.CannotOpen to be false.
            return report is not UeImportCheckReport ue || !UeImportService.CannotOpen(ue);
        }
    }
    public bool CanCheck => CanImport && !IsLocked;
    public override string ToString() => $"{Title}，{StateText}，{DetailText}";
    public bool IsWorking => State == ListCheckState.Checking;
    public IImportCheckReport? Report { get; private set; }
    /// <summary>
    /// A non-empty mark replaces the state wording in StateText and also decides StateKind.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(StateText), nameof(StateKind))] private string _importedMark = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(StateText), nameof(StateKind), nameof(DetailText), nameof(IsWorking))] private ListCheckState _state;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DetailText))] private string _progressText = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasProblem), nameof(CanExpand))] private EditorProblem? _problem;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isLastOpened;
    public bool HasProblem => Problem is not null;
    public bool HasReport => Report is not null;
    public bool CanExpand => HasReport || HasProblem;
    public bool HasIssues => Issues.Count > 0;
    public bool HasPassedText => PassedText.Length > 0;
    public string StateText => ImportedMark.Length > 0 ? ImportedMark : State switch
    {
        ListCheckState.Waiting => "等待体检",
        ListCheckState.Checking => "体检中",
        ListCheckState.Ok => "可以导入",
        ListCheckState.Warn => $"{Report?.WarningCount ?? 0} 处要注意",
        ListCheckState.Problem => $"{Report?.ProblemCount ?? 0} 个问题",
        ListCheckState.Imported => "已导入过",
        ListCheckState.Blocked => "不能导入",
        _ => "没读出来"
    };
    /// <summary>
    /// For marks, "导入了一部分" maps to warn, "已还原" and "导入中" map to none, and any other non-empty mark
    /// maps to ok.
    /// </summary>
    public string StateKind => ImportedMark.Length > 0
        ? ImportedMark switch { "导入了一部分" => "warn", "已还原" or "导入中" => "none", _ => "ok" }
        : State switch
        {
            ListCheckState.Ok => "ok",
            ListCheckState.Warn => "warn",
            ListCheckState.Problem or ListCheckState.Failed => "error",
            _ => "none"
        };
    /// <summary>
    /// Ignores ImportedMark. Blocked, Failed and reportless states fall through to the problem's
    /// short text, or to an empty string.
    /// </summary>
    public string DetailText => State switch
    {
        ListCheckState.Waiting => SizeText,
        ListCheckState.Checking => ProgressText.Length > 0 ? ProgressText : "正在读素材包",
        ListCheckState.Ok or ListCheckState.Warn when Report is { } report => CountsText(report),
        ListCheckState.Problem when Report is { } findingReport =>
            findingReport.Findings.FirstOrDefault(f => f.Level == FindingLevel.Problem)?.Title ?? CountsText(findingReport),
        ListCheckState.Imported when Report is { } identical => $"{identical.IdenticalCount:N0} 个文件项目里都有，内容也一样",
        _ => Problem?.ShortText ?? ""
    };

    /// <summary>
    /// Example: 3 new, 2 overwritten and 0 bytes gives "新增 3 个文件 · 替换 2 个". The word for files is
    /// dropped from the second phrase when a first phrase already precedes it.
    /// </summary>
    private static string CountsText(IImportCheckReport report)
    {
        var numbers = new List<string>();
        if (report.NewFileCount > 0) numbers.Add($"新增 {report.NewFileCount:N0} 个文件");
        if (report.OverwriteCount > 0) numbers.Add(numbers.Count == 0 ? $"替换 {report.OverwriteCount:N0} 个文件" : $"替换 {report.OverwriteCount:N0} 个");
        if (report.BytesToWrite > 0) numbers.Add("约 " + AssetCard.FormatSize(report.BytesToWrite));
        return numbers.Count == 0 ? "没有要写进项目的文件" : string.Join(" · ", numbers);
    }

    internal void StartChecking()
    {
        ProgressText = "";
        State = ListCheckState.Checking;
    }

    internal void Reset()
    {
        Report = null;
        Writes = Array.Empty<ImportWrite>();
        Problem = null;
        Issues.Clear();
        PassedText = "";
        IsExpanded = false;
        ProgressText = "";
        ImportedMark = "";
        State = ListCheckState.Waiting;
        IsChecked = false;
        // Report, PassedText and the collection-based flags are plain properties, so their
        // bindings are refreshed by hand here.
        NotifyDetails();
    }

    internal void SetReport(IImportCheckReport report)
    {
        Report = report;
        Writes = ImportOverlaps.WritesOf(report);
        Problem = null;
        Issues.Clear();
        // Only non-Ok findings become visible issues, and Ok findings are just counted for
        // PassedText.
        foreach (var finding in report.Findings.Where(f => f.Level != FindingLevel.Ok))
            Issues.Add(new FindingViewModel(finding));
        var passed = report.Findings.Count(f => f.Level == FindingLevel.Ok);
        // With 5 Ok findings and no issues the text is "5 项都没问题". With at least one issue it
        // becomes "另外 5 项都没问题", and with no Ok findings it is empty.
        PassedText = passed == 0 ? "" : Issues.Count == 0 ? $"{passed} 项都没问题" : $"另外 {passed} 项都没问题";
        var allCurrent = report.NewFileCount == 0 && report.OverwriteCount == 0 && report.IdenticalCount > 0;
        // Precedence is problems, then all-current, then warnings, then Ok. For example, 0 new, 0
        // overwritten, 4 identical and no problems gives Imported, even when warnings exist.
        State = (report.ProblemCount > 0 ? ListCheckState.Problem : allCurrent ? ListCheckState.Imported : report.WarningCount > 0 ? ListCheckState.Warn : ListCheckState.Ok);
        NotifyDetails();
        // Parsed as CanImport && (State is Ok or Warn). A Problem row can still be importable, but
        // it is not pre-checked.
        IsChecked = CanImport && State is ListCheckState.Ok or ListCheckState.Warn;
    }

    internal void SetFailed(string title, string message)
    {
        Report = null;
        Writes = Array.Empty<ImportWrite>();
        Issues.Clear();
        PassedText = "";
        // A failure carries no suggested actions.
        Problem = new EditorProblem(title, message, Array.Empty<string>());
        State = ListCheckState.Failed;
        IsChecked = false;
        NotifyDetails();
    }

    private void NotifyDetails()
    {
        OnPropertyChanged(nameof(HasReport));
        OnPropertyChanged(nameof(CanExpand));
        OnPropertyChanged(nameof(HasIssues));
        OnPropertyChanged(nameof(PassedText));
        OnPropertyChanged(nameof(HasPassedText));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanCheck));
    }

    /// <summary>
    /// Also raised by the programmatic changes made in SetReport, Reset and SetFailed, not only by
    /// user clicks.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => CheckedChanged?.Invoke(this);
}

/// <summary>
/// Immutable content for a fix confirmation. When no accessible name is given, ToString falls back
/// to "修复 " followed by CountText.
/// </summary>
public sealed class MaterialFixConfirmation
{
    public required string IntroText { get; init; }
    public required string CountText { get; init; }
    public required IReadOnlyList<MaterialFixConfirmRow> Rows { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public bool HasNotes => Notes.Count > 0;
    public string? AccessibleName { get; init; }
    public override string ToString() => AccessibleName ?? "修复 " + CountText;
}

/// <summary>
/// One line of the confirmation. LooksDifferent is an optional flag that defaults to false, and
/// every other field is required.
/// </summary>
public sealed class MaterialFixConfirmRow
{
    public required string Tag { get; init; }
    public bool LooksDifferent { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string CountText { get; init; }
}
