/*
 * Wraps a GameProject as a checkable candidate and derives its display text on each get from the
 * wrapped project. Only IsSelected raises change notifications, and it starts checked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels;

/// <summary>
/// 候选项目复选框项：把核心库的 <see cref="GameProject"/> 包装成可绑定对象，附带引擎/来源文案。
/// IsSelected 默认勾选。
/// </summary>
public sealed partial class ProjectCandidateItem : ObservableObject
{
    public ProjectCandidateItem(GameProject project)
    {
        Project = project;
    }

    public GameProject Project { get; }

    public string Name => Project.Name;

    public string Path => Project.Path;

    /// <summary>
    /// The version is appended only when non-blank; for example, display name "X" with version
    /// "5.4" yields "X 5.4".
    /// </summary>
    public string EngineText => string.IsNullOrWhiteSpace(Project.EngineVersion)
        ? Project.EngineDisplayName
        : $"{Project.EngineDisplayName} {Project.EngineVersion}";

    /// <summary>
    /// Any unrecognised or null source falls through to the manual-add text.
    /// </summary>
    public string SourceText => Project.Source switch
    {
        "unity_hub" => "来自 Unity Hub",
        "unity_editor" => "来自 Unity 编辑器",
        "unreal_editor" => "来自 UE 编辑器",
        "unreal_default_folder" => "来自 UE 默认项目文件夹",
        _ => "手动添加",
    };

    [ObservableProperty]
    private bool _isSelected = true;
}
