/*
 * One candidate package found while filling in missing textures, with its size, version and other
 * available versions.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 贴图补齐时找到的一个候选包。
/// </summary>
public sealed record PipelineSupplement(
    string PackagePath,
    long Size,
    int? Version,
    IReadOnlyList<string> OtherVersions)
{
    public string FileName => Path.GetFileName(PackagePath);
}
