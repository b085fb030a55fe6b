namespace BraroLio.Core.Import;

/// <summary>一个对象上的缺失材质计数:缺失的引用数与空槽数</summary>
public sealed record MissingMaterialObject(string Name, int Missing, int Empty);

/// <summary>一份被扫描过的文件里缺失材质的明细</summary>
public sealed record MissingMaterialFile(string Path, int ObjectCount, int Missing, int Empty, IReadOnlyList<MissingMaterialObject> Objects)
{
    // 以 .unity 结尾的是场景文件
    public bool IsScene => Path.EndsWith(".unity", StringComparison.OrdinalIgnoreCase);
}
