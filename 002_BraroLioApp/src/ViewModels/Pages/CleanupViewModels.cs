/*
 * Init-only data shapes for the cleanup confirmation dialog. Rows are grouped per game or shared
 * folder, each with category chips and a size. Cautions are kept separate from the rows, and the
 * Has flags tell the view which optional parts to show.
 */
#pragma warning disable CA1819 // 只是喂给画面的数据，读取者就是 XAML 绑定。

namespace BraroLio.App.ViewModels.Pages;

/// <summary>确认清理时给人看的，按游戏归好组，语言也是自己的。</summary>
public sealed class CleanupConfirmation
{
    public required IReadOnlyList<CleanupConfirmRow> Rows { get; init; }

    /// <summary>跟上面的各行分开单独说明的提醒。</summary>
    public required IReadOnlyList<CleanupConfirmCaution> Cautions { get; init; }

    public required string TotalText { get; init; }

    /// <summary>
    /// Optional; when it is null or empty, HasTotalNote hides it.
    /// </summary>
    public string? TotalNote { get; init; }

    public bool HasCautions => Cautions.Count > 0;

    public bool HasTotalNote => !string.IsNullOrEmpty(TotalNote);

    /// <summary>
    /// Example: two rows with three and one chips give "2 个位置 · 4 类缓存".
    /// </summary>
    public string CountText => $"{Rows.Count} 个位置 · {Rows.Sum(r => r.Chips.Count)} 类缓存";
}

/// <summary>确认框里一个游戏、或者一个放在共用位置的公共目录。</summary>
public sealed class CleanupConfirmRow
{
    public required string Title { get; init; }

    public required string Badge { get; init; }

    public required IReadOnlyList<string> Chips { get; init; }

    public required string SizeText { get; init; }

    /// <summary>这一行是不是被跳过、不会清理。</summary>
    public bool IsSkipped { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a row built without notes has HasNotes false.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    public bool HasNotes => Notes.Count > 0;
}

/// <summary>确认框里单独列出的一条提醒：在哪里，说什么。</summary>
public sealed class CleanupConfirmCaution
{
    public required string Where { get; init; }

    public required string Text { get; init; }
}
