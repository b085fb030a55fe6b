/*
 * Turns a string into the runs of a TextBlock, showing text wrapped in 「」 as SemiBold runs and
 * dropping the brackets. Setting the attached Text property on a TextBlock clears its inlines and
 * calls Fill, which other controls can also call to append runs to an inline collection they
 * already own. A thin space is added at either edge of an emphasized part only when the
 * neighbouring character is a letter-like one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BraroLio.App.Controls;

/// <summary>
/// 把说明文字里用「」标记的词变成轻度加粗（SemiBold）。
///
/// 用法：
///   <TextBlock local:MarkupText.Text="修复素材「ヘアスタイル」里的日文名"/>
///
/// 设计约定：
///   - 只做字重，前景用主文字色，不加底色。
///   - 「」只是标记，永不进视觉。
///   - 直接放 Run 进 InlineCollection，不额外包一层 Span 节点。
/// </summary>
public static class MarkupText
{
    /// <summary>细空格，隔开强调片段与相邻文字。</summary>
    private const string ThinSpace = "\u2009";

    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text",
        typeof(string),
        typeof(MarkupText),
        new PropertyMetadata(null, OnTextChanged));

    /// <summary>
    /// Returns null when the property was never set, since the metadata default is null.
    /// </summary>
    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property is ignored on anything that is not a TextBlock.
        if (d is not TextBlock tb)
        {
            return;
        }

        // Clearing first makes each new value replace the old runs; a null or empty value leaves
        // the block empty.
        tb.Inlines.Clear();
        Fill(tb.Inlines, e.NewValue as string);
    }

    /// <summary>
    /// 把带「」标记的文本填进 InlineCollection。给外部要直接拼 Run 的地方用
    /// （例如 ProblemCard 的 AlternativeText，Run 必须是它的直接子节点）。
    /// </summary>
    public static void Fill(InlineCollection inlines, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var rest = text.AsSpan();
        // Each pass peels off one 「…」 pair and moves on to the text after it.
        while (!rest.IsEmpty)
        {
            var open = rest.IndexOf('「');
            // close is counted from the character after 「, so it is also the length of the
            // emphasized part; an empty pair gives close 0 and an empty emphasized run.
            var close = open < 0 ? -1 : rest[(open + 1)..].IndexOf('」');
            // With no 「, or a 「 that is never closed, the rest is added as one plain run with any
            // bracket left in it.
            if (open < 0 || close < 0)
            {
                inlines.Add(new Run(rest.ToString()));
                return;
            }

            var before = open > 0 ? rest[..open].ToString() : "";
            // Adding 2 skips both brackets. For "修复素材「ヘアスタイル」里的日文名", open is 4 and close is 6, so
            // after starts at index 12: "里的日文名".
            var after = rest[(open + close + 2)..];
            var emphasized = rest.Slice(open + 1, close).ToString();

            // 「」外的相邻文字需要间隔时，补一个细空格避免粘连。
            if (before.Length > 0)
            {
                inlines.Add(new Run(NeedsGap(before[^1]) ? before + ThinSpace : before));
            }

            var run = new Run(after.IsEmpty || !NeedsGap(after[0]) ? emphasized : emphasized + ThinSpace)
            {
                FontWeight = FontWeights.SemiBold,
            };
            // A resource reference, not a fixed brush, so the colour follows theme changes.
            run.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
            inlines.Add(run);
            rest = after;
        }
    }

    /// <summary>
    /// The check for U+203A comes first, because that character would otherwise fail the
    /// punctuation test and get no gap.
    /// </summary>
    private static bool NeedsGap(char c) => c == '\u203A' || (!char.IsWhiteSpace(c) && !char.IsPunctuation(c) && !char.IsSymbol(c));
}
