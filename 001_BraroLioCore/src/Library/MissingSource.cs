namespace BraroLio.Core.Library;

/// <summary>素材原始来源在磁盘上已经找不着的那一份。</summary>
/// <param name="Source">记录下来的原始路径。</param>
/// <param name="Size">当初记下的大小。</param>
/// <param name="IsFolder">当初是文件夹（否则是单个文件）。</param>
public sealed record MissingSource(string Source, long Size, bool IsFolder)
{
    /// <summary>路径最后一段的名字（文件夹末尾的斜杠不算）。</summary>
    public string Name => Path.GetFileName(Source.TrimEnd('\\', '/'));
}
