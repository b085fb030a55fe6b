/*
 * Describes one selectable package in the picker. It is built either from a bare path through
 * FromFile or with an AssetCard attached through init properties. Score ranks it against a search
 * query and falls back to substring matching on a normalized name key when there is no card-based
 * score. EngineOf and FromFile decide the engine string from the path. ShortPath and FileName
 * shorten paths for display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.Analysis;
using BraroLio.Core.Import;
using BraroLio.Core.Models;
using BraroLio.Core.Search;
using System;
using System.IO;
using System.Linq;
using Wpf.Ui.Controls;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>「想知道已经导入的素材里有没有它」的选择框里，可以勾的一个包。 这是唯一一个进「来源」的口子——拖一个还没来得及管起来的包进来也是一样的 （来源是"披露扩展"，不是主理由）。</summary>
public sealed partial class PackageChoice : ObservableObject
{
    public PackageChoice(string path, string title, long size, string engine)
    {
        _size = size;
        CoverPath = "";
        PlaceholderSymbol = SymbolRegular.Box24;
        EngineBadge = "";
        TypeText = "";
        Engine = engine;
        Path = path;
        Title = title;
        SourceHint = "";
        // The key combines the title and the file name without extension. It is normalized once
        // here and reused by every Score call.
        SearchKey = SearchText.Normalize(title + " " + System.IO.Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>背后那张素材卡。 一个身份认出来之前（直接选进来的）是 null ——那就没有封面、没有扫过的结果。</summary>
    public AssetCard? Card { get; init; }

    /// <summary>卡上的封面；没有就是没有，下面可以看一眼清单。</summary>
    public string CoverPath { get; init; }

    public bool HasCover => CoverPath.Length > 0;
    public bool NoCover => CoverPath.Length == 0;
    public SymbolRegular PlaceholderSymbol { get; init; }

    /// <summary>小角标字（"扩展"/"资源包"之类）；素材卡在品类名旁边也挂着它。</summary>
    public string EngineBadge { get; init; }

    public bool HasEngineBadge => EngineBadge.Length > 0;

    /// <summary>被识别到的渲染管线（"HDRP"/"URP"/"内置"）。 素材卡有它，Unity 下冲突判定要用；没扫过或不是 Unity 包就是空。</summary>
    public string Pipeline { get; init; }

    /// <summary>这一行右边那个小标签，不含管线——管线是它背后判冲突用的数据， 和"已安装资源包"、"应该放到"并列的语义，不是这一句话里的统计。</summary>
    public string TypeText { get; init; }

    /// <summary>列表里第二行那句：包里是什么 + 大小 + （直接选进来的）来源。</summary>
    public string Subtitle => string.Join(" · ",
        new[]{ Card is null ? "直接选的，不在“我的素材”里" : TypeText, SizeText, SourceHint }.Where(s => s.Length > 0));

    /// <summary>搜索命中度（0 不命中）。 身份还没认出来（直接选的）就退回到按名字匹配一下——是子串的话也算命中。</summary>
    public int Score(string query)
    {
        // Without a card the scorer is not called, so the fallback below is the only way to a
        // non-zero score.
        var score = Card is null ? 0 : AssetSearchScorer.Score(Card, query).Score;

        var tokens = SearchText.Tokenize(query);
        // Every query token must appear in SearchKey. An empty query yields no tokens, so the
        // fallback never scores it.
        if (score == 0 && tokens.Count > 0 && tokens.All(t => SearchKey.Contains(t, StringComparison.Ordinal)))
        {
            score = 1;
        }

        return score;
    }

    // 这一档怎么安装是它自己的事，不是游戏工程的：这一屏装哪个都一样。
    public string Engine { get; }

    public override string ToString() => Title;

    [ObservableProperty] private bool _isSelected;

    public string Path { get; }
    public string Title { get; }

    private readonly long _size;

    /// <summary>格式化好的大小；没查到就是空的。</summary>
    public string SizeText => _size > 0 ? AssetCard.FormatSize(_size) : "";

    /// <summary>光文件名，不带前面的目录——给导入结果卡那一行用（该 monospace 显示原文件名）。</summary>
    public string FileName => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));

    /// <summary>它为什么会在这里（那张素材"从哪个压缩包解出来的"），而不是它在盘上的哪儿。 只有组完才知道，所以不放在构造里；为空就不显示第二行。</summary>
    public string SourceHint { get; set; }

    /// <summary>够分辨就行的路径（上一级目录\文件名）。</summary>
    public static string ShortPath(string path)
    {
        // For example, "D:\assets\pack\demo.zip" gives "pack\demo.zip". A path with a single
        // segment is returned unchanged, and mixed separators are rejoined with a backslash.
        var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^2] + @"\" + parts[^1] : path;
    }

    internal string SearchKey { get; }

    /// <summary>上文件在磁盘上：什么时候存进库的那次不算，这里只读一下它的大小。</summary>
    public static PackageChoice FromFile(string path, string? title = null)
    {
        var size = 0L;
        // On an IO or access error the size stays 0, which SizeText shows as blank. Any other
        // exception still propagates.
        try { size = new FileInfo(path).Length; }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        // Anything that does not end in .unitypackage, folders included, is treated as "unreal".
        var engine = path.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase) ? "unity" : "unreal";
        // Trailing separators are trimmed first so a folder path yields its own name, and files
        // lose their extension. This name is used only when no non-blank title was passed.
        var folder = Directory.Exists(path) ? System.IO.Path.GetFileName(path.TrimEnd('\\', '/')) : System.IO.Path.GetFileNameWithoutExtension(path);

        return new PackageChoice(path, string.IsNullOrWhiteSpace(title) ? folder : title, size, engine);
    }

    /// <summary>这张素材卡是什么档（"unreal"/"unity"），认不出这两档就是 null—— 两档没有导入支持（格式没定、SDK 是空的）就不能勾。</summary>
    public static string EngineOf(AssetCard card)
    {
        var path = card.LocalPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
        // A .unitypackage extension alone decides "unity", whatever the card's SoftwareType says.
        if (path.EndsWith(".unitypackage", StringComparison.OrdinalIgnoreCase))
        {
            return "unity";
        }

        // Unreal needs both the "UnrealEngine" software type and a path that looks like an archive
        // or is an existing folder. Everything else returns null.
        if (card.SoftwareType == "UnrealEngine" && (UeAssetSource.LooksLikeArchive(path) || Directory.Exists(path)))
        {
            return "unreal";
        }

        return null;
    }
}
