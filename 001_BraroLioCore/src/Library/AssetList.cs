/*
 * Holds a named list of card ids, tied to one project through ProjectId or to none, and checks a
 * proposed name against other lists before a caller uses it.
 */
namespace BraroLio.Core.Library;

/// <summary>
/// 一张素材清单；<see cref="ProjectId"/> 非空时只属于某个项目，为 null 时不属于任何项目。
/// </summary>
public sealed class AssetList {
    /// <summary>清单名的硬上限。</summary>
    public const int MaxNameLength = 30;

    /// <summary>
    /// Each new list gets a fresh guid with 32 hex digits and no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>显示名称。</summary>
    public string Name { get; set; } = "";
    /// <summary>创建时间。</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>非空表示属于某个项目。</summary>
    public string? ProjectId { get; set; }
    /// <summary>本清单下已登记的条目 id。</summary>
    public HashSet<string> CardIds { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 校验清单名：不能为空、不能超长、不能与其他清单重名。
    /// 通过时返回 null，否则返回提示文字。
    /// </summary>
    public static string? ValidateName(
        string? name,
        IEnumerable<AssetList> existing,
        AssetList? current = null) {
        // Null counts as empty, and surrounding spaces do not count toward the length.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) {
            return "写个名字，例如“RPG 项目要用的”";
        }

        // The length is counted in UTF-16 characters after trimming.
        if (trimmed.Length > MaxNameLength) {
            return $"名字最多 {MaxNameLength} 个字";
        }

        // Excluding current by reference lets a list keep its own name; other names are compared
        // untrimmed, using current-culture rules and ignoring case.
        var duplicate = existing.Any(c => !ReferenceEquals(c, current)
            && c.Name.Equals(trimmed, StringComparison.CurrentCultureIgnoreCase));
        if (duplicate) {
            return "已经有叫“" + trimmed + "”的清单了";
        }

        return null;
    }
}
