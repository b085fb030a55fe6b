/*
 * Defines the block types that make up a discover article for display. An abstract observable base
 * has sealed subclasses for headings, paragraphs, callouts, lists, images, code and links. The
 * heading, paragraph, callout, list, code and link blocks are fixed at construction. Their flags
 * such as HasTitle, IsTip and IconSymbol are worked out from the stored values on each read. Only
 * the image block has change-notifying properties, which the ObservableProperty attribute
 * generates, so its local image can be supplied after creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// 知记发现文章中的块级阅读单元。
/// </summary>
public abstract class DiscoverBlockItem : ObservableObject
{
    protected DiscoverBlockItem()
    {
    }
}

/// <summary>
/// 文章小节的标题块。
/// </summary>
public sealed class DiscoverHeadingBlock : DiscoverBlockItem
{
    public DiscoverHeadingBlock(int level, string text)
    {
        Level = level;
        Text = text;
    }

    public int Level { get; }

    /// <summary>
    /// Any level other than 3 counts as level 2, so level 1 or 4 shows as level 2. Exactly one of
    /// IsLevel2 and IsLevel3 is true for any level.
    /// </summary>
    public bool IsLevel2 => Level != 3;

    public bool IsLevel3 => Level == 3;

    public string Text { get; }
}

/// <summary>
/// 文章正文段落块。
/// </summary>
public sealed class DiscoverParagraphBlock : DiscoverBlockItem
{
    public DiscoverParagraphBlock(string text)
    {
        Text = text;
    }

    public string Text { get; }
}

/// <summary>
/// 提示、警告或普通说明块。
/// </summary>
public sealed class DiscoverCalloutBlock : DiscoverBlockItem
{
    public DiscoverCalloutBlock(string tone, string? title, string text)
    {
        Tone = tone;
        Title = title;
        Text = text;
    }

    public string Tone { get; }

    public string? Title { get; }

    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);

    public string Text { get; }

    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// The tone comparisons are case-sensitive, so "Tip" sets neither flag and gets the info icon.
    /// </summary>
    public bool IsTip => Tone == "tip";

    public bool IsWarning => Tone == "warning";

    /// <summary>
    /// Any tone other than "tip" or "warning" falls back to the info icon.
    /// </summary>
    public SymbolRegular IconSymbol => Tone switch
    {
        "tip" => SymbolRegular.Lightbulb20,
        "warning" => SymbolRegular.Warning20,
        _ => SymbolRegular.Info20,
    };
}

/// <summary>
/// 文章中的一行列表项。
/// </summary>
public sealed record DiscoverListRow(string Prefix, string Text);

/// <summary>
/// 文章中的有序或无序列表块。
/// </summary>
public sealed class DiscoverListBlock : DiscoverBlockItem
{
    public DiscoverListBlock(bool ordered, IReadOnlyList<DiscoverListRow> rows)
    {
        Ordered = ordered;
        Rows = rows;
    }

    public bool Ordered { get; }

    public IReadOnlyList<DiscoverListRow> Rows { get; }
}

/// <summary>
/// 文章中的一张远程图片。
/// </summary>
public sealed partial class DiscoverImageBlock : DiscoverBlockItem
{
    public DiscoverImageBlock(string remoteUrl, string? caption, string? localImagePath)
    {
        RemoteUrl = remoteUrl;
        Caption = caption;
        // Computed once here. This cannot go stale because Caption has no setter.
        HasCaption = !string.IsNullOrWhiteSpace(caption);
        _localImagePath = localImagePath;
        // A null or empty path gives false, but a whitespace-only path counts as present, unlike
        // the caption check above. Later changes to LocalImagePath do not update this flag, so
        // code that sets one must also set the other.
        _hasLocalImage = !string.IsNullOrEmpty(localImagePath);
    }

    public string RemoteUrl { get; }

    public string? Caption { get; }

    public bool HasCaption { get; }

    /// <summary>
    /// The generated LocalImagePath property raises PropertyChanged, so a bound view picks up a
    /// path assigned after construction.
    /// </summary>
    [ObservableProperty]
    private string? _localImagePath;

    [ObservableProperty]
    private bool _hasLocalImage;
}

/// <summary>
/// 文章中的代码块。
/// </summary>
public sealed class DiscoverCodeBlock : DiscoverBlockItem
{
    public DiscoverCodeBlock(string? language, string text)
    {
        Language = language;
        Text = text;
    }

    public string? Language { get; }

    public bool HasLanguage => !string.IsNullOrWhiteSpace(Language);

    public string Text { get; }
}

/// <summary>
/// 文章中的一个外部链接。
/// </summary>
public sealed class DiscoverLinkBlock : DiscoverBlockItem
{
    public DiscoverLinkBlock(string text, string url)
    {
        Text = text;
        Url = url;
    }

    public string Text { get; }

    public string Url { get; }
}
