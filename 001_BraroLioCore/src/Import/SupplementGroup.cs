namespace BraroLio.Core.Import;

/// <summary>
/// 还缺贴图的一个资源目录分组。
/// </summary>
public sealed record SupplementGroup(
    string AssetFolder,
    IReadOnlyList<PipelineSupplement> Packages,
    IReadOnlyList<string> PinkMaterials)
{
    /// 去掉第一段路径前缀后的文件夹名。
    public string FolderName =>
        AssetFolder.Contains('/') ? AssetFolder[(AssetFolder.IndexOf('/') + 1)..] : AssetFolder;
}
