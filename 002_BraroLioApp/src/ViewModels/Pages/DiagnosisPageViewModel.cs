/*
 * Turns a PackageFallbackOption into the text and visibility flags for one fallback package card.
 * The constructor computes the fixed strings once: the script count, the whole-package size, up to
 * eight effect scripts and the recommendation. The Show* and IsUnknown* flags are recomputed on
 * every read from Option.Category and two mutable fields, ChosenIntent and TemplateArtUnlocked.
 * SelectArtIntent, SelectFunctionIntent and RevealArtOnlyForTemplate set those fields, and the
 * generated change notifications tell bound views to re-read every dependent flag. For the Unknown
 * category, no move action is offered until the user picks an intent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.ErrorDoctor;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>
/// One inline row in the effect-script list, copied from the option's effect scripts.
/// </summary>
public sealed record FallbackEffectScriptItem(string RelativePath, string EffectHint);

/// <summary>备用包某一项的展示模型</summary>
public sealed partial class DiagnosisPackageFallbackItem : ObservableObject
{
    public DiagnosisPackageFallbackItem(PackageFallbackOption option)
    {
        Option = option;
        OwnerName = option.OwnerName;
        // A null folder becomes an empty string, so HasAssetFolder reports false instead of
        // failing on null.
        AssetFolder = option.AssetFolder ?? "";
        CategoryLabel = option.CategoryLabel;
        CategoryReason = option.CategoryReason;
        SupportedVersionText = option.SupportedVersionSummary;
        ScriptCountText = option.ScriptPaths.Count > 0
            ? $"含 {option.ScriptPaths.Count} 个代码文件"
            : "未检出 C# 代码";
        // Filled only when the whole package can be moved, otherwise empty; N0 adds group
        // separators to the file count, and the byte size goes through FormatBytes.
        WholePackageSummary = option.CanMoveWholePackage
            ? $"整个包共 {option.TotalPackageFileCount:N0} 个文件 · {FormatBytes(option.WholePackageBytes)}"
            : "";
        // Only the first eight scripts are listed inline; for example, 11 effect scripts give 8
        // rows here and an overflow line mentioning the other 3.
        EffectScripts = option.EffectScripts
            .Take(8)
            .Select(s => new FallbackEffectScriptItem(s.RelativePath, s.EffectHint))
            .ToList();
        OverflowEffectScriptText = option.EffectScripts.Count > 8
            ? $"其余还有 {option.EffectScripts.Count - 8} 个相关脚本会在确认框列出。"
            : "";
        RecommendationText = BuildRecommendationText(option);
    }

    public PackageFallbackOption Option { get; }
    public string OwnerName { get; }
    public string AssetFolder { get; }
    public bool HasAssetFolder => !string.IsNullOrWhiteSpace(AssetFolder);
    public string CategoryLabel { get; }
    public string CategoryReason { get; }
    public string SupportedVersionText { get; }
    public bool HasSupportedVersionText => !string.IsNullOrWhiteSpace(SupportedVersionText);
    public string ScriptCountText { get; }
    public string WholePackageSummary { get; }
    public IReadOnlyList<FallbackEffectScriptItem> EffectScripts { get; }
    public bool HasEffectScripts => EffectScripts.Count > 0;
    public string OverflowEffectScriptText { get; }
    public bool HasOverflowEffectScripts => !string.IsNullOrWhiteSpace(OverflowEffectScriptText);
    public string RecommendationText { get; }

    /// <summary>作者类型还没判断出来时等用户选</summary>
    public bool IsUnknownPending => Option.Category == FallbackPackageCategory.Unknown && string.IsNullOrEmpty(ChosenIntent);

    /// <summary>用户在 Unknown 状态下主动选了"只要美术"</summary>
    public bool IsUnknownArtChosen => Option.Category == FallbackPackageCategory.Unknown && ChosenIntent == "art";

    /// <summary>用户在 Unknown 状态下主动选了"老环境要用它自己的脚本"</summary>
    public bool IsUnknownFuncChosen => Option.Category == FallbackPackageCategory.Unknown && ChosenIntent == "func";

    /// <summary>
    /// Only RevealArtOnlyForTemplate sets this, and only to true; for a template with scripts it
    /// hides the toggle and shows the art-only action in one step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowArtOnlyAction), nameof(ShowTemplateArtToggle))]
    private bool _templateArtUnlocked;

    /// <summary>
    /// Empty means no choice yet; "art" and "func" come from the two select methods, and any other
    /// value counts as neither; every flag that reads this field is listed for notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsUnknownPending), nameof(IsUnknownArtChosen), nameof(IsUnknownFuncChosen),
        nameof(ShowArtOnlyAction), nameof(ShowWholePackageAction), nameof(ShowEffectWarning),
        nameof(ShowTemplateGuide), nameof(ShowTemplateArtToggle)
    )]
    private string _chosenIntent = "";

    public bool ShowEffectWarning => Option.Category == FallbackPackageCategory.VfxAndEnvironmentEffects && Option.HasScripts;

    public bool ShowTemplateGuide =>
        Option.Category == FallbackPackageCategory.GameOrDemoTemplate || IsUnknownFuncChosen;

    public bool ShowTemplateArtToggle =>
        Option.Category == FallbackPackageCategory.GameOrDemoTemplate && Option.HasScripts && !TemplateArtUnlocked;

    public bool ShowArtOnlyAction
    {
        get
        {
            // A package without scripts has no code to strip, so art-only is never offered for it,
            // whatever its category.
            if (!Option.HasScripts)
            {
                return false;
            }
            // Art and VFX packages always qualify; templates only after the reveal; Unknown only
            // after the art choice; ToolOrPlugin never does.
            return Option.Category is FallbackPackageCategory.ArtAndModels or FallbackPackageCategory.VfxAndEnvironmentEffects
                   || (Option.Category == FallbackPackageCategory.GameOrDemoTemplate && TemplateArtUnlocked)
                   || IsUnknownArtChosen;
        }
    }

    /// <summary>
    /// Known categories get the action whenever the package can be moved; Unknown waits until
    /// either intent is chosen.
    /// </summary>
    public bool ShowWholePackageAction =>
        Option.CanMoveWholePackage && (Option.Category != FallbackPackageCategory.Unknown || IsUnknownFuncChosen || IsUnknownArtChosen);

    public string WholePackageActionLabel =>
        Option.Category == FallbackPackageCategory.ToolOrPlugin ? "把整个包移出项目（推荐）" : "把整个包移出项目";

    public string ArtOnlyActionLabel =>
        Option.Category == FallbackPackageCategory.VfxAndEnvironmentEffects ? "只留美术素材（效果可能会变）" : "只留美术素材（移出代码）";

    /// <summary>
    /// Style key for the category badge; Unknown and any unlisted category fall through to "none".
    /// </summary>
    public string BadgeKind => Option.Category switch
    {
        FallbackPackageCategory.ArtAndModels => "ok",
        FallbackPackageCategory.VfxAndEnvironmentEffects => "warn",
        FallbackPackageCategory.ToolOrPlugin => "warn",
        FallbackPackageCategory.GameOrDemoTemplate => "info",
        _ => "none"
    };

    public void SelectArtIntent()
    {
        ChosenIntent = "art";
    }

    public void SelectFunctionIntent()
    {
        ChosenIntent = "func";
    }

    /// <summary>Template 分类专用 —— 用户确认后才显示"只留美术素材"</summary>
    public void RevealArtOnlyForTemplate()
    {
        TemplateArtUnlocked = true;
    }

    private static string BuildRecommendationText(PackageFallbackOption option) => option.Category switch
    {
        FallbackPackageCategory.ArtAndModels =>
            "这类资源主要是模型、贴图和动作。通常“只留美术素材”就能解决脚本编译报错，同时不影响场景里的美术资源。",
        FallbackPackageCategory.VfxAndEnvironmentEffects =>
            "这类资源通常有程序驱动效果。可以“只留美术素材”，但效果可能会变，下面列出了跟效果相关的脚本给你参考。",
        FallbackPackageCategory.ToolOrPlugin =>
            "功能插件和工具去掉代码就没法用，不建议只留美术。要么改用作者支持的 Unity 版本，要么把整个包先移出项目。",
        FallbackPackageCategory.GameOrDemoTemplate =>
            "完整模板和官方示例经常牵涉整套工程配置和大量脚本，首选按作者推荐的 Unity 版本单独建新项目打开。",
        _ => "目前看不准你导入这个包主要是想要里面的美术素材，还是需要它的脚本功能，先选一下再给你合适办法。"
    };

    /// <summary>
    /// Picks the largest unit the value reaches: 1,572,864 bytes gives "1.5 MB". The KB branch is
    /// floored at 1, so 0 or 500 bytes still read "1 KB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L)
        {
            return $"{bytes / (1024d * 1024d * 1024d):0.##} GB";
        }
        if (bytes >= 1024L * 1024L)
        {
            return $"{bytes / (1024d * 1024d):0.#} MB";
        }
        return $"{Math.Max(1d, bytes / 1024d):0.#} KB";
    }
}
