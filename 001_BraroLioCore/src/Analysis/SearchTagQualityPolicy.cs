/*
 * Judges how much weight a search tag deserves, using fixed Chinese and English tag lists, the
 * asset's type and evidence in its title. The low-value check looks for matching words in a
 * normalized title first, then for asset-type exemptions, and only then consults the list of weak
 * tags. The high-risk check looks at the card's primary Chinese tags and title instead. All title
 * checks go through NormalizeForSearch, and every pattern match on a tag is exact and
 * case-sensitive.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BraroLio.Core.Models;

namespace BraroLio.Core.Analysis;

public static class SearchTagQualityPolicy
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Character" or a tag with extra spaces is not
    /// broad. The Chinese list is not a word-for-word copy of the English one.
    /// </summary>
    public static bool IsBroadRoleTag(string tag, bool isEnglish) => isEnglish
        ? tag is "character" or "animation" or "vfx" or "scene" or "chair" or "table" or "bench" or "couch" or "window" or "door" or "wall" or "lamp" or "cabinet" or "cupboard" or "sofa" or "game template" or "plugin" or "texture" or "material" or "environment" or "ui" or "vehicle"
        : tag is "角色" or "特效" or "场景" or "动作" or "椅子" or "桌子" or "长椅" or "窗户" or "门" or "墙体" or "灯具" or "橱柜" or "柜子" or "沙发" or "游戏模板" or "功能插件" or "贴图" or "材质" or "环境" or "UI" or "载具";

    /// <summary>
    /// Only the isEnglish flag picks the branch. The tag is not checked for which language it is
    /// actually in.
    /// </summary>
    public static bool IsLowValueSearchTag(string tag, string assetType, string title, bool isEnglish)
        => isEnglish
            ? IsLowValueEnglishTag(tag, assetType, title)
            : IsLowValueZhTag(tag, assetType, title);

    /// <summary>
    /// Only Chinese tags are listed, so an English tag always returns false.
    /// </summary>
    public static bool IsGenericPrimaryTag(string tag) => tag is
        "树" or "岩石" or "草地" or "道具" or "道路" or "贴花" or "粒子" or "天空" or "环境" or "房子" or "建筑" or "城镇" or "村庄" or "角色" or "动作" or "载具" or "水";

    /// <summary>
    /// Returns true when a loose tag lacks support. The first four tags are always risky, and the
    /// sky, particle and water tags become safe once a related primary tag or a matching title word
    /// is present. The decal tag is safe for the material-texture type or when any primary tag
    /// contains the decal word as a substring. Unlisted tags are never risky.
    /// </summary>
    public static bool IsHighRiskLooseTag(AssetCard card, string tag) => tag switch
    {
        "墙体" or "椅子" or "桌子" or "长椅" => true,
        "水" => IsWaterLikeCard(card),
        "天空" => !HasAnyPrimary(card, "HDRI 天空", "HDRI 贴图", "天空盒", "环境光照") && !HasTitleEvidenceForLowValueZhTag(tag, card.Title),
        "粒子" => card.AssetType != "特效包" && !HasAnyPrimary(card, "粒子特效", "血液粒子") && !HasTitleEvidenceForLowValueZhTag(tag, card.Title),
        "贴花" => card.AssetType != "材质贴图" && !card.PrimaryZhTags.Any(c => c.Contains("贴花", StringComparison.Ordinal)),
        "血液特效" => !HasAnyPrimary(card, "血液特效包", "血迹贴花", "血液粒子"),
        "HDRI 天空" => !HasAnyPrimary(card, "HDRI 贴图", "天空盒", "环境光照"),
        "军事" or "战争" => !HasAnyPrimary(card, "卡通军事", "卡通战争", "军事场景", "战争道具", "军事载具"),
        _ => false
    };

    public static bool IsSceneOnlyTag(string tag) => tag is
        "森林" or "沙漠" or "城市" or "室内场景" or "建筑" or "办公室" or "城镇" or "村庄";

    public static bool IsEffectOnlyTag(string tag) => tag is
        "粒子" or "爆炸" or "烟雾" or "火焰特效" or "血液特效" or "Niagara 特效";

    /// <summary>
    /// The Chinese tags are matched against English words in the normalized title. Only the
    /// building tag also searches the raw title for its own Chinese text, because none of the
    /// English phrases would find it. Unlisted tags always yield false.
    /// </summary>
    public static bool HasTitleEvidenceForLowValueZhTag(string tag, string title)
    {
        var normalizedTitle = NormalizeForSearch(title);
        return tag switch
        {
            "树" => ContainsAny(normalizedTitle, " tree ", " trees ", " forest "),
            "岩石" => ContainsAny(normalizedTitle, " rock ", " rocks ", " stone "),
            "草地" => ContainsAny(normalizedTitle, " grass ", " grasses "),
            "贴花" => ContainsAny(normalizedTitle, " decal ", " decals "),
            "粒子" => ContainsAny(normalizedTitle, " particle ", " particles "),
            "天空" => ContainsAny(normalizedTitle, " sky ", " skies "),
            "水" => ContainsAny(normalizedTitle, " water ", " river ", " ocean ", " lake "),
            "地形" => ContainsAny(normalizedTitle, " terrain "),
            "建筑" => title.Contains("建筑", StringComparison.OrdinalIgnoreCase) || ContainsAny(normalizedTitle, " architecture ", " building "),
            "房子" => ContainsAny(normalizedTitle, " house ", " home "),
            "道路" => ContainsAny(normalizedTitle, " road ", " roads "),
            "城镇" => ContainsAny(normalizedTitle, " town ", " city "),
            "村庄" => ContainsAny(normalizedTitle, " village "),
            "植被" => ContainsAny(normalizedTitle, " foliage ", " vegetation "),
            "汽车" => ContainsAny(normalizedTitle, " car ", " cars "),
            _ => false
        };
    }

    /// <summary>
    /// The order matters because title evidence exempts a tag even when it is on the weak list. For
    /// example, a "树" tag with the title "Pine_Trees" is not low value.
    /// </summary>
    private static bool IsLowValueZhTag(string tag, string assetType, string title)
    {
        if (HasTitleEvidenceForLowValueZhTag(tag, title))
        {
            return false;
        }

        if (assetType == "动作库" && (tag is "跑步" or "走路" or "待机" or "攻击动作"))
        {
            return false;
        }

        if (assetType == "特效包" && (tag is "粒子" or "烟雾" or "爆炸" or "火焰"))
        {
            return false;
        }

        if (assetType == "材质贴图" && (tag is "贴花" or "水坑" or "天空盒"))
        {
            return false;
        }

        // A tag that reaches this point and is not in this list is not low value, whatever the
        // asset type.
        return tag is "岩石" or "草地" or "道具" or "道路" or "树" or "贴花" or "粒子" or "天空" or "房子" or "建筑" or "城镇" or "村庄" or "植被" or "地形" or "模板" or "汽车" or "铺地" or "藤蔓" or "武器道具" or "水" or "后处理" or "桥";
    }

    /// <summary>
    /// Same sequence as the Chinese check, but with English tag spellings. The asset-type names
    /// being compared stay in Chinese.
    /// </summary>
    private static bool IsLowValueEnglishTag(string tag, string assetType, string title)
    {
        if (HasTitleEvidenceForLowValueEnglishTag(tag, title))
        {
            return false;
        }

        if (assetType == "动作库" && (tag is "run" or "walk" or "idle" or "attack"))
        {
            return false;
        }

        if (assetType == "特效包" && (tag is "particle" or "smoke" or "explosion" or "fire"))
        {
            return false;
        }

        if (assetType == "材质贴图" && (tag is "decal" or "decals" or "puddle" or "skybox"))
        {
            return false;
        }

        return tag is "tree" or "rock" or "grass" or "prop" or "props" or "road" or "decal" or "decals" or "particle" or "sky" or "house" or "building" or "town" or "village" or "terrain" or "weapon" or "foliage" or "template" or "car" or "paving" or "vine" or "water" or "post process" or "bridge";
    }

    /// <summary>
    /// Unlike the Chinese version, "building" matches only English words here, and tags such as
    /// "prop" or "weapon" have no title evidence at all.
    /// </summary>
    public static bool HasTitleEvidenceForLowValueEnglishTag(string tag, string title)
    {
        var normalizedTitle = NormalizeForSearch(title);
        return tag switch
        {
            "tree" => ContainsAny(normalizedTitle, " tree ", " trees ", " forest "),
            "rock" => ContainsAny(normalizedTitle, " rock ", " rocks ", " stone "),
            "grass" => ContainsAny(normalizedTitle, " grass ", " grasses "),
            "decal" or "decals" => ContainsAny(normalizedTitle, " decal ", " decals "),
            "particle" => ContainsAny(normalizedTitle, " particle ", " particles "),
            "sky" => ContainsAny(normalizedTitle, " sky ", " skies "),
            "water" => ContainsAny(normalizedTitle, " water ", " river ", " ocean ", " lake "),
            "terrain" => ContainsAny(normalizedTitle, " terrain "),
            "building" => ContainsAny(normalizedTitle, " building ", " architecture "),
            "house" => ContainsAny(normalizedTitle, " house ", " home "),
            "road" => ContainsAny(normalizedTitle, " road ", " roads "),
            "town" => ContainsAny(normalizedTitle, " town ", " city "),
            "village" => ContainsAny(normalizedTitle, " village "),
            "foliage" => ContainsAny(normalizedTitle, " foliage ", " vegetation "),
            "car" => ContainsAny(normalizedTitle, " car ", " cars "),
            _ => false
        };
    }

    /// <summary>
    /// Returns true, meaning risky, when neither a water-related primary tag nor a water word in
    /// the title backs the tag.
    /// </summary>
    private static bool IsWaterLikeCard(AssetCard card)
    {
        if (HasAnyPrimary(card, "海洋", "河流", "湖泊", "水面", "瀑布", "水体", "水体插件", "水坑", "雨水特效", "游泳动作", "水生动物"))
        {
            return false;
        }

        return !HasTitleEvidenceForLowValueZhTag("水", card.Title);
    }

    /// <summary>
    /// Membership depends on how PrimaryZhTags.Contains compares strings. No normalization is
    /// applied to either side.
    /// </summary>
    private static bool HasAnyPrimary(AssetCard card, params string[] tags) => tags.Any(card.PrimaryZhTags.Contains);

    private static bool ContainsAny(string text, params string[] phrases)
    {
        return phrases.Any(phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Padding both ends with spaces lets phrases such as " tree " match whole words, including at
    /// the start or end of the title.
    /// </summary>
    private static string NormalizeForSearch(string value)
    {
        // Splits only at a lowercase-to-uppercase boundary. "MossyRocks" becomes "Mossy Rocks",
        // but "HDRISky" stays one word and so does not match " sky ".
        var normalized = Regex.Replace(value, "([a-z])([A-Z])", "$1 $2");
        // Keeps letters, digits and CJK ideographs and turns every other run into one space.
        // Digits stay attached, so "Trees2" becomes " trees2 " and misses " trees ".
        normalized = Regex.Replace(normalized, "[^A-Za-z0-9\\u4e00-\\u9fff]+", " ");
        return " " + Regex.Replace(normalized.ToLowerInvariant(), "\\s+", " ").Trim() + " ";
    }
}
