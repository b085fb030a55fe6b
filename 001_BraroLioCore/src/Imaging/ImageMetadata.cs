namespace BraroLio.Core.Imaging;

/// <summary>
/// 读图前的文件信息（ImageService.Inspect 的结果）。ChannelCount 为文件里的通道数：灰度 1，RGB 3，RGBA 4。
/// </summary>
public sealed record ImageMetadata(
    int Width,
    int Height,
    int BitsPerChannel,
    int ChannelCount,
    bool HasAlpha,
    ImageFileFormat Format,
    long FileSizeBytes)
{
    public bool IsPowerOfTwo => PowerOfTwoHelper.IsPowerOfTwo(Width) && PowerOfTwoHelper.IsPowerOfTwo(Height);
}
