/*
 * The missing-texture result grouped by asset folder, with the pipeline kind and version.
 * WaitingMaterials and PackageCount are recomputed from Groups on every read, and WaitingMaterials
 * merges names that differ only by case.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 还差贴图的结果，按资源文件夹分组。
/// </summary>
public sealed class SupplementReport
{
    public static readonly SupplementReport Empty = new();

    public IReadOnlyList<SupplementGroup> Groups { get; init; } = Array.Empty<SupplementGroup>();

    public IReadOnlyList<string> Installed { get; init; } = Array.Empty<string>();

    public RenderPipelineKind Pipeline { get; init; }
    public int? PipelineVersion { get; init; }

    /// 还没补齐、需要走补齐流程的材质资源名全集。
    public IReadOnlySet<string> WaitingMaterials =>
        Groups.SelectMany(c => c.PinkMaterials).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public int PackageCount => Groups.Sum(c => c.Packages.Count);
}
