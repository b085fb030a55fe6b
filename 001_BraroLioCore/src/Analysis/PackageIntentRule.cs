namespace BraroLio.Core.Analysis;

/// <summary>
/// 一条「规则路由」记录：若译文与原文中**任一**出现命中 <see cref="EvidencePhrases"/> 的子串，
/// 则把中英**两侧**都注入对应的标签行。两端可分别为空（例如仅加中文标签、英文标签放在另一条规则中）。
/// </summary>
public sealed record PackageIntentRule(
    string Id,
    string[] EvidencePhrases,
    string[] ZhTags,
    string[] EnTags,
    string Category);
