/*
 * Classifies a tag as allowed or not allowed to be a primary tag for a given asset type, and gives
 * each tag a priority number. Two case-insensitive lookup tables, one keyed by Chinese name and
 * one by English name, are built once from the rule array. TryGetRule picks one table through the
 * isEnglish flag. CanBePrimary applies the rule's flag and its asset-type lists, and
 * GetPrimaryPriority combines both results into one number.
 */
using System.Linq;

namespace BraroLio.Core.Analysis;

/// <summary>
/// One tag in both languages. CanBePrimary is a hard gate checked before either asset-type list. An
/// empty AllowedAssetTypes array means any asset type passes, while BlockedAssetTypes overrides the
/// allowed list.
/// </summary>
public sealed record ProfessionalTagRule(
    string Zh,
    string En,
    string Category,
    bool CanBePrimary,
    int PrimaryPriority,
    string[] AllowedAssetTypes,
    string[] BlockedAssetTypes);

public static class ProfessionalTagDictionary
{
    /// <summary>
    /// Only the two VDB entries set CanBePrimary to true, with priorities 5 and 6, and no entry
    /// lists blocked asset types. For every other known tag, CanBePrimary returns false and
    /// GetPrimaryPriority returns 90. For those tags, their own PrimaryPriority and
    /// AllowedAssetTypes are never reached.
    /// </summary>
    private static readonly ProfessionalTagRule[] Rules =
    [
        new("场景", "scene", "结构词", false, 90, [], []),
        new("地图", "map", "结构词", false, 90, [], []),
        new("关卡", "level", "结构词", false, 90, [], []),
        new("模型", "model", "结构词", false, 90, [], []),
        new("网格", "mesh", "结构词", false, 90, [], []),
        new("静态网格", "static mesh", "结构词", false, 90, [], []),
        new("骨骼网格", "skeletal mesh", "结构词", false, 90, [], []),
        new("贴图", "texture", "结构词", false, 90, [], []),
        new("材质", "material", "结构词", false, 90, [], []),
        new("材质实例", "material instance", "结构词", false, 90, [], []),
        new("预制体", "prefab", "结构词", false, 90, [], []),
        new("代码", "code", "结构词", false, 90, [], []),
        new("脚本", "script", "结构词", false, 90, [], []),
        new("蓝图", "blueprint", "结构词", false, 90, [], []),
        new("着色器", "shader", "结构词", false, 85, [], []),
        new("Unity", "unity", "软件", false, 95, [], []),
        new("UE", "unreal engine", "软件", false, 95, [], []),
        new("3D 模型", "3d model", "软件", false, 95, [], []),
        new("Unity 资源", "unity assets", "软件", false, 95, [], []),
        new("演示场景", "demo scene", "示例", false, 95, [], []),
        new("演示", "demo", "示例", false, 95, [], []),
        new("示例", "example", "示例", false, 95, [], []),
        new("文档", "documentation", "文档", false, 95, [], []),
        new("说明文档", "readme", "文档", false, 95, [], []),
        new("README / 文档", "readme / documentation", "文档", false, 95, [], []),
        new("角色", "character", "资源大类", false, 60, ["角色模型"], []),
        new("特效", "vfx", "资源大类", false, 60, ["特效包", "UI资源"], []),
        new("环境", "environment", "资源大类", false, 60, ["场景环境"], []),
        new("动作", "animation", "资源大类", false, 60, ["动作库", "角色模型"], []),
        new("动作 / 动画", "animation", "检测内容", false, 60, ["动作库", "角色模型"], []),
        new("功能插件", "plugin", "资源大类", false, 60, ["功能插件"], []),
        new("游戏模板", "game template", "资源大类", false, 60, ["游戏模板"], []),
        new("UI", "ui", "资源大类", false, 60, ["UI资源"], []),
        new("界面", "interface", "资源大类", false, 60, ["UI资源"], []),
        new("载具", "vehicle", "资源大类", false, 60, ["车辆模型"], []),
        new("瀑布 VDB", "waterfall vdb", "专业特效", true, 5, ["特效包"], []),
        new("VDB 特效", "vdb vfx", "专业特效", true, 6, ["特效包"], []),
        new("颜色贴图", "color", "贴图通道", false, 85, ["材质贴图"], []),
        new("法线贴图", "normal", "贴图通道", false, 85, ["材质贴图"], []),
        new("环境遮蔽贴图", "ambient occlusion", "贴图通道", false, 85, ["材质贴图"], []),
        new("基础色贴图", "base color", "贴图通道", false, 85, ["材质贴图"], []),
        new("漫反射贴图", "diffuse", "贴图通道", false, 85, ["材质贴图"], []),
        new("透明度贴图", "opacity", "贴图通道", false, 85, ["材质贴图"], []),
        new("遮罩贴图", "mask", "贴图通道", false, 85, ["材质贴图"], []),
        new("反照率贴图", "albedo", "贴图通道", false, 85, ["材质贴图"], []),
        new("金属度贴图", "metallic", "贴图通道", false, 85, ["材质贴图"], []),
        new("粗糙度贴图", "roughness", "贴图通道", false, 85, ["材质贴图"], []),
        new("高度贴图", "height", "贴图通道", false, 85, ["材质贴图"], []),
        new("置换贴图", "displacement", "贴图通道", false, 85, ["材质贴图"], []),
        new("自发光贴图", "emission", "贴图通道", false, 85, ["材质贴图"], [])
    ];

    /// <summary>
    /// Grouping before ToDictionary avoids a duplicate-key exception, and the earliest rule in
    /// table order wins. For example, English "animation" appears on two entries, so ByEn keeps the
    /// first of them.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, ProfessionalTagRule> ByZh = Rules
        .GroupBy(r => r.Zh, System.StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, ProfessionalTagRule> ByEn = Rules
        .GroupBy(r => r.En, System.StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// On a miss, rule is null despite its non-nullable type, so callers must check the return
    /// value before using it.
    /// </summary>
    public static bool TryGetRule(string tag, bool isEnglish, out ProfessionalTagRule rule)
        => (isEnglish ? ByEn : ByZh).TryGetValue(tag, out rule!);

    /// <summary>
    /// A tag with no rule counts as eligible. A rule whose flag is false always fails. Otherwise
    /// the blocked list is checked first, then the allowed list, both ignoring case.
    /// </summary>
    public static bool CanBePrimary(string tag, string assetType, bool isEnglish)
    {
        if (!TryGetRule(tag, isEnglish, out var rule))
        {
            return true;
        }

        if (!rule.CanBePrimary)
        {
            return false;
        }

        if (rule.BlockedAssetTypes.Contains(assetType, System.StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return rule.AllowedAssetTypes.Length == 0
               || rule.AllowedAssetTypes.Contains(assetType, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unknown tags get 20, eligible known tags get their own priority, and ineligible known tags
    /// get 90. For example, "瀑布 VDB" gives 5 with asset type "特效包", but 90 with any other type.
    /// CanBePrimary repeats the lookup already done here.
    /// </summary>
    public static int GetPrimaryPriority(string tag, string assetType, bool isEnglish)
    {
        if (!TryGetRule(tag, isEnglish, out var rule))
        {
            return 20;
        }

        return CanBePrimary(tag, assetType, isEnglish) ? rule.PrimaryPriority : 90;
    }
}
