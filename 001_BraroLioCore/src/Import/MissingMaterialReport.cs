/*
 * Holds one scan's result: confirmed missing materials in Files, and possible ones from files not
 * readable this round in Uncertain, kept apart. ObjectCount and UncertainCount each sum
 * ObjectCount over their own list.
 */
namespace BraroLio.Core.Import;

/// <summary>扫描结果。本轮能读的那部分缺失材质写入 <see cref="Files"/>,本轮读不了的写入 <see cref="Uncertain"/></summary>
public sealed class MissingMaterialReport
{
    /// <summary>读到的文件数</summary>
    public int FileCount { get; init; }

    /// <summary>是否只剩空槽</summary>
    public bool OnlyEmptySlots { get; init; }

    /// <summary>本轮能读的文件里有多少处缺失材质</summary>
    public int ObjectCount => Files.Sum(c => c.ObjectCount);

    /// <summary>本轮读不了的文件里「可能缺失」的材质个数</summary>
    public int UncertainCount => Uncertain.Sum(c => c.ObjectCount);
    /// <summary>能读的文件里的缺失情况</summary>
    public IReadOnlyList<MissingMaterialFile> Files { get; init; } = Array.Empty<MissingMaterialFile>();

    /// <summary>读不了的文件里「可能缺失」的材质,分开存放,不冒充已确认的缺失</summary>
    public IReadOnlyList<MissingMaterialFile> Uncertain { get; init; } = Array.Empty<MissingMaterialFile>();

    /// <summary>结构没读懂的文件</summary>
    public IReadOnlyList<string> Unreadable { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to an empty set rather than null.
    /// </summary>
    public IReadOnlySet<string> MissingGuids { get; init; } = new HashSet<string>();

    /// <summary>
    /// Shared instance with every list empty, so both counts are zero.
    /// </summary>
    public static readonly MissingMaterialReport Empty = new();
}
