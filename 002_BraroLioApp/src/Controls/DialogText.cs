using System.Windows;
using System.Windows.Controls;

namespace BraroLio.App.Controls;

/// <summary>对话框正文：自动换行，支持 <see cref="MarkupText"/> 的强调标记。</summary>
public static class DialogText
{
    /// <summary>
    /// A null maxWidth leaves MaxWidth unset, so wrapping follows the width the container gives.
    /// </summary>
    public static TextBlock Build(string text, double? maxWidth)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
        if (maxWidth is { } width) block.MaxWidth = width;
        MarkupText.SetText(block, text);
        return block;
    }
}
