using BraroLio.Core.Import;
using BraroLio.Core.Projects;
using Wpf.Ui.Controls;

namespace BraroLio.App.Services;

/// <summary>
/// 打开工程计划（不直接改 ViewModel，便于快捷栏与工程库共用）。
/// </summary>
public readonly record struct OpenProjectOutcome(
    InfoBarSeverity Severity,
    string Title,
    string Message,
    Core.Projects.EditorProblem? Problem = null);

/// <summary>
/// Unity 导入补齐监视的单次进度更新。
/// </summary>
public readonly record struct UnityImportWatchUpdate(
    UnityImportWatchState State,
    UnityImportProgress Progress);
