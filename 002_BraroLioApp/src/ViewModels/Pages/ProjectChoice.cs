/*
 * Presents one stored GameProject as a selectable row. It derives display strings for the version,
 * engine badge and dates from the record and an optional folder creation time, and it builds a
 * normalized search key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Projects;
using BraroLio.Core.Search;
using System;
using System.Linq;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>同一个项目目录（按全路径算）。 列表直接读工程库，不靠翻磁盘；再检测一次**更新**这个值，但**不会**把旧的记录挤掉或改时间—— 第一次发现它的那一刻已经记下了，复查只更新当前信息。</summary>
public sealed partial class ProjectChoice : ObservableObject
{
    public ProjectChoice(GameProject project, DateTime? folderCreated = null)
    {
        _folderCreated = folderCreated;
        Project = project;
        // The project name, path and engine version are normalized into one key at construction.
        SearchKey = SearchText.Normalize($"{project.Name} {project.Path} {project.EngineVersion}");
    }

    /// <summary>背后那条工程库记录。 新发现的项目，这里用的是库里现成的那一行，不是另外拼一份。</summary>
    public GameProject Project { get; }

    /// <summary>固定排最前（没有"清掉"，取消固定就是删掉这一条）。</summary>
    public bool IsPinned => Project.IsPinned;

    private readonly DateTime? _folderCreated;
    public string CreatedText => _folderCreated is DateTime c ? $"创建于 {c:yyyy-MM-dd}" : "";
    public string LastOpenedText => ProjectItemViewModel.FormatLastOpened(Project.LastOpenedAt);
    /// <summary>
    /// Empty parts are dropped, so with neither date the result is an empty string.
    /// </summary>
    public string DatesText => string.Join("  ·  ", new[]{ CreatedText, LastOpenedText }.Where(s => s.Length > 0));

    [ObservableProperty] private bool _isSelected;

    public string Name => Project.Name;
    public string Path => Project.Path;

    /// <summary>
    /// Only "unreal" is checked, and every other engine reads as Unity. A version starting with '{'
    /// shows "UE 源码版", "5.3" shows "UE 5.3", and a blank version shows just "UE".
    /// </summary>
    public string VersionText => Project.Engine == "unreal"
        ? (string.IsNullOrWhiteSpace(Project.EngineVersion) ? "UE" : (Project.EngineVersion.StartsWith('{') ? "UE 源码版" : "UE " + Project.EngineVersion))
        : (string.IsNullOrWhiteSpace(Project.EngineVersion) ? "Unity" : "Unity " + Project.EngineVersion);

    public string Badge => Project.Engine == "unreal" ? "UE" : "Unity";

    /// <summary>工程库里记下的渲染管线（URP/HDRP/Universal 之类），原样给出。</summary>
    public string RenderPipeline => Project.RenderPipeline;

    internal string SearchKey { get; }
}
