/*
 * Defines the license record and a fixed catalogue of license kinds keyed by lower-case code
 * strings. Find trims a code and compares it case-insensitively against the catalogue, returning
 * null for blank or unknown input instead of throwing. Effective applies Find to the license text
 * stored on an asset's extras.
 */
namespace BraroLio.Core.Library;

/// <summary>一种资源授权（协议）。它跟<see cref="AssetLicenses"/> 里那些代码一一对应。</summary>
/// <param name="Code">项目里存着的字母代码（<c>"asset-store"</c>…），也是它的稳定主键。</param>
/// <param name="Label">给人看的名字。</param>
/// <param name="CreditsName">它常用的英文名。</param>
/// <param name="Summary">一句说清这份授权怎么用。</param>
/// <param name="NeedsAttribution">要不要署名。</param>
/// <param name="NonCommercial">只限非商用。</param>
public sealed record LicenseKind(string Code, string Label, string CreditsName, string Summary, bool NeedsAttribution, bool NonCommercial);

/// <summary>
/// 素材怎么用才算合法：出厂的授权词表（CC0/CC-BY/商店/Fab/开源等），以及按代码查找。
/// </summary>
public static class AssetLicenses
{
    /// <summary>目录里存着的代码。</summary>
    public const string AssetStore = "asset-store";
    /// <summary>
    /// Each constant is both the Code of one catalogue entry and the text stored on assets, so
    /// changing a value stops Find from resolving codes that were already saved.
    /// </summary>
    public const string Fab = "fab";
    /// <summary>
    /// Find trims and ignores case, so a stored " CC0 " still resolves to this entry.
    /// </summary>
    public const string Cc0 = "cc0";
    public const string CcBy = "cc-by";
    public const string CcBySa = "cc-by-sa";
    /// <summary>
    /// Together with the next code and personal-only, this is one of the three entries flagged
    /// NonCommercial.
    /// </summary>
    public const string CcByNc = "cc-by-nc";
    public const string CcByNcSa = "cc-by-nc-sa";
    /// <summary>
    /// Flagged NeedsAttribution, as are the four cc-by codes and other, making six such entries in
    /// all.
    /// </summary>
    public const string OpenSource = "open-source";
    /// <summary>
    /// Own has both flags false, the same as asset-store, fab and cc0.
    /// </summary>
    public const string Own = "own";
    /// <summary>
    /// Flagged as non-commercial but without the attribution flag.
    /// </summary>
    public const string PersonalOnly = "personal-only";
    /// <summary>
    /// The catch-all entry still sets NeedsAttribution, so the flag reads true for assets marked
    /// other.
    /// </summary>
    public const string Other = "other";

    /// <summary>按代码取一份授权；认不出就是 <c>null</c>——读项目文件时绝不抛错。</summary>
    public static LicenseKind? Find(string? code)
        => string.IsNullOrWhiteSpace(code)
            ? null
            : All.FirstOrDefault(l => l.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>素材上填的那份授权；没填或认不出就是 <c>null</c>。</summary>
    public static LicenseKind? Effective(AssetExtras extras)
        => Find(extras.License);

    /// <summary>出厂的授权词表。</summary>
    public static IReadOnlyList<LicenseKind> All { get; } =
    [
        new(AssetStore,   "Asset Store 标准授权", "Unity Asset Store EULA",
            "可以用在商业游戏里，不用署名；不能把素材本身转卖或公开分享。", NeedsAttribution: false, NonCommercial: false),
        new(Fab,          "Fab 标准授权",         "Fab Standard License",
            "Fab（原虚幻商城）的素材可以用在商业游戏里，不用署名；不能把素材本身转卖或公开分享。", NeedsAttribution: false, NonCommercial: false),
        new(Cc0,          "CC0",                  "CC0",
            "公共领域：随便用，可以商用，不用署名。", NeedsAttribution: false, NonCommercial: false),
        new(CcBy,         "CC BY",                "CC BY",
            "署名：可以商用，要在制作人员名单里写上作者。", NeedsAttribution: true, NonCommercial: false),
        new(CcBySa,       "CC BY-SA",             "CC BY-SA",
            "署名、相同方式共享：可以商用，要写上作者；改过的素材再分享时要用同样的协议。", NeedsAttribution: true, NonCommercial: false),
        new(CcByNc,       "CC BY-NC",             "CC BY-NC",
            "署名、非商业：只能用在不卖钱、不带广告的项目里，用的时候要写上作者。", NeedsAttribution: true, NonCommercial: true),
        new(CcByNcSa,     "CC BY-NC-SA",          "CC BY-NC-SA",
            "署名、非商业、相同方式共享：只能用在不卖钱、不带广告的项目里，要写上作者；改过的素材再分享时要用同样的协议。", NeedsAttribution: true, NonCommercial: true),
        new(OpenSource,   "MIT 等开源协议",       "MIT / open source",
            "一般可以商用，要保留作者的版权声明。", NeedsAttribution: true, NonCommercial: false),
        new(Own,          "自己做的 / 买断",      "Own work",
            "自己做的或者已经买断版权，怎么用都行。", NeedsAttribution: false, NonCommercial: false),
        new(PersonalOnly, "只限个人学习",         "Personal use only",
            "只能自己学习、练手，不能用在要发布的项目里。", NeedsAttribution: false, NonCommercial: true),
        new(Other,        "其他",                 "Other",
            "按作者的说明来，要点可以写在备注里。", NeedsAttribution: true, NonCommercial: false),
    ];
}
