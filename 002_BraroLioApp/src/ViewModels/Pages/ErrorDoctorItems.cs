using System.Collections.Generic;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 一条命中结果的"展示层投影"。
///
/// 为什么不直接把 Core 层的命中结果模型绑给 XAML？
/// 1. Core 层模型不该知道"按钮文案怎么写"这种 UI 逻辑；
/// 2. XAML 绑定需要扁平的属性路径，嵌套集合的绑定路径写起来啰嗦。
/// </summary>
public sealed class ErrorDoctorMatchItem
{
    /// <summary>
    /// Every required member must be set in the object initializer or the code won't compile; only
    /// ActionParam may be left out.
    /// </summary>
    public required string Id { get; init; }
    public required string EngineLabel { get; init; }
    public required bool IsUnity { get; init; }
    public required string Category { get; init; }
    public required string Title { get; init; }
    public required string MatchBadge { get; init; }
    public required string Cause { get; init; }
    public required string VersionNote { get; init; }
    /// <summary>
    /// These flags are stored, not computed, so whoever builds the item must keep them in step with
    /// VersionNote, MatchedLinePreview and ActionKey.
    /// </summary>
    public required bool HasVersionNote { get; init; }
    public required string MatchedLinePreview { get; init; }
    public required bool HasMatchedPreview { get; init; }

    /// <summary>
    /// 步骤预拆成数组，交给 ItemsControl 逐项展示。
    /// </summary>
    public required IReadOnlyList<ErrorDoctorStepItem> Steps { get; init; }

    public required string ActionKey { get; init; }
    public required string ActionButtonText { get; init; }
    public required bool HasAction { get; init; }

    /// <summary>
    /// ActionKey 的参数，默认为空字符串。
    /// </summary>
    public string ActionParam { get; init; } = "";
}

/// <summary>
/// 单步说明的展示模型。
///
/// 用 record 而不是普通 class：这是**短生命周期的纯数据投影**，
/// 不参与继承；record 能自动生成值相等、解构和不可变语义，
/// 非常适合嵌套在正式 class 的集合属性里。
/// </summary>
public sealed record ErrorDoctorStepItem(int Number, string Text, bool IsLast);

/// <summary>
/// "点击按钮后回传的请求"。和 ErrorDoctorMatchItem 同层投影。
/// </summary>
/// <remarks>
/// ActionParam：action 需要的额外参数。
/// EngineFilter：工程引擎筛选条件。
/// PromptHint：附带的提示文本。
/// </remarks>
public sealed record ErrorDoctorActionPickRequest(
    string ActionKey,
    string ActionParam,
    string EngineFilter,
    string PromptHint);

/// <summary>
/// 项目 API 速查清单条目：旧 API、新 API、起始版本与备注。
/// </summary>
public sealed class ErrorDoctorApiHintItem
{
    public ErrorDoctorApiHintItem(string oldApi, string newApi, string sinceText, string note)
    {
        OldApi = oldApi;
        NewApi = newApi;
        SinceText = sinceText;
        Note = note;
    }

    public string OldApi { get; }
    public string NewApi { get; }
    public string SinceText { get; }
    /// <summary>
    /// Null and empty both count as absent, so sinceText "" gives HasSince false and hides the
    /// version part.
    /// </summary>
    public bool HasSince => !string.IsNullOrEmpty(SinceText);
    public string Note { get; }
    public bool HasNote => !string.IsNullOrEmpty(Note);
}
