/*
 * Backs a project picker. Load stores the candidate projects and the linked one, raises HasChoices
 * and ShowSearch, and rebuilds Items. Each change to Query reruns Refresh, which keeps projects
 * whose name, engine text or path contains the trimmed query (current culture, ignoring case) and
 * lists the linked project first. EmptyText is set when a typed query matches nothing. Sort is a
 * separate static helper: pinned projects first, then most recently opened, then natural name
 * order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.ViewModels.Pages;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels;

/// <summary>
/// 项目选择器：列表可按名字 / 引擎搜索。
///
/// 只在候选项多于 <see cref="SearchThreshold"/> 个时显示搜索框 —— 三五个项目，
/// 一眼就看完了，再摆个搜索框纯属添乱。
/// </summary>
public sealed partial class ProjectPickerModel : ObservableObject
{
    /// 候选超过这个数才出搜索框。
    public const int SearchThreshold = 8;

    private IReadOnlyList<GameProject> _choices = Array.Empty<GameProject>();
    private GameProject? _linked;

    public ObservableCollection<ProjectPickItem> Items { get; } = [];
    public bool HasChoices => _choices.Count > 0;
    /// <summary>
    /// The test is strictly greater than, so the search box appears only from nine candidates
    /// upward.
    /// </summary>
    public bool ShowSearch => _choices.Count > SearchThreshold;
    public bool HasEmptyText => EmptyText.Length > 0;

    public void Load(IReadOnlyList<GameProject> choices, GameProject? linked)
    {
        _choices = choices;
        _linked = linked;
        OnPropertyChanged(nameof(HasChoices));
        OnPropertyChanged(nameof(ShowSearch));
        // Assigning a different Query runs OnQueryChanged and so Refresh. The else branch is
        // needed because an already-empty Query gets no change notification and would leave Items
        // stale.
        if (Query.Length > 0) Query = "";   // 会触发 Refresh
        else Refresh();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEmptyText))]
    private string _emptyText = "";

    [ObservableProperty]
    private string _query = "";

    partial void OnQueryChanged(string value) => Refresh();

    private void Refresh()
    {
        // Trimming means a whitespace-only query counts as no filter and shows every choice.
        var query = Query.Trim();

        IEnumerable<GameProject> shown = _choices
            .Where(p => query.Length == 0 ||
                        p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                        ProjectItemViewModel.EngineTextFor(p).Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                        p.Path.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(p => p == _linked);

        Items.Clear();
        foreach (var project in shown)
            Items.Add(new ProjectPickItem(project, IsLinked: project == _linked));

        // EmptyText stays empty when there are no candidates at all and no query, so this message
        // is only for a failed search.
        EmptyText = Items.Count == 0 && query.Length > 0
            ? $"没有找到“{query}”。名字、引擎版本、路径都能搜。"
            : "";
    }

    /// 置顶的在前，剩下的按最近打开倒序。
    public static List<GameProject> Sort(IEnumerable<GameProject> projects) =>
        projects.OrderByDescending(p => p.IsPinned)
                .ThenByDescending(p => p.LastOpenedAt ?? DateTime.MinValue)
                .ThenBy(p => p.Name, NaturalNameComparer.Instance)
                .ToList();
}

/// <summary>
/// 项目选择器里的一项。
/// <para>
/// <see cref="ToString"/> 显示的是 <see cref="Name"/>，已关联的项目后面多一个「（已关联）」。</para>
/// </summary>
public sealed record ProjectPickItem(GameProject Project, bool IsLinked)
{
    public string Name => Project.Name;
    public string Engine => ProjectItemViewModel.ChipTextFor(Project);
    public string RenderPipeline => Project.RenderPipeline;
    public string Path => Project.Path;

    public override string ToString() => IsLinked ? $"{Name}（已关联）" : Name;
}
