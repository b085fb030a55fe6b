/*
 * Turns one cleanup entry into display text. The title is split into a main name and a note taken
 * from its full-width parentheses. The outcome is mapped to a colour kind and a short result line,
 * and any unlisted outcome shows as an error.
 */
using BraroLio.Core.Cleanup;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>清理结果里的一条。正文里只说结果，原因只在细节里。</summary>
public sealed class CleanupResultViewModel
{
    public CleanupResultViewModel(CacheCleanupEntry entry)
    {
        Owner = entry.OwnerName;

        // 结果行是小字，名字里括号前的修饰塞进小括号里会把整句弄得很挤。拆成主名加注释，注释单独一行灰字。
        Title = entry.Item.Category.Title;
        // Example: "着色器缓存（Unity）" gives main "着色器缓存" and note "Unity". A title that starts with
        // the parenthesis stays whole. TrimEnd strips every trailing full-width closing
        // parenthesis.
        var openParen = Title.IndexOf('（');
        TitleMain = openParen > 0 ? Title[..openParen] : Title;
        TitleNote = openParen > 0 ? Title[(openParen + 1)..].TrimEnd('）') : "";

        // A null reason becomes an empty string, so HasReason is false. A Cleaned result with zero
        // freed bytes shows "已清理" rather than a zero size.
        Reason = entry.Reason ?? "";

        (Kind, OutcomeText) = entry.Outcome switch
        {
            CleanupOutcome.Cleaned => ("ok", entry.FreedBytes > 0 ? ByteSize.Format(entry.FreedBytes) : "已清理"),
            CleanupOutcome.PartlyCleaned => ("warn", "清理了一部分 · " + ByteSize.Format(entry.FreedBytes)),
            CleanupOutcome.Skipped => ("warn", "跳过了"),
            CleanupOutcome.Nothing => ("none", "没有动"),
            _ => ("error", "没删掉"),
        };
    }

    public string Owner { get; }

    public string Title { get; }

    public string TitleMain { get; }

    public string TitleNote { get; }

    public bool HasTitleNote => !string.IsNullOrEmpty(TitleNote);

    /// <summary>ok / warn / error / none，画面据此换颜色，文案无关。</summary>
    public string Kind { get; }

    public string OutcomeText { get; }

    public string Reason { get; }

    public bool HasReason => !string.IsNullOrEmpty(Reason);
}
