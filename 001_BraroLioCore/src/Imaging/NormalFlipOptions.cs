namespace BraroLio.Core.Imaging;

/// <summary>为什么要翻转 Y：G 通道在 DirectX / OpenGL / Unreal / Godot 中方向相反。</summary>
public sealed record NormalFlipOptions
{
    public TextureTargetFormat TargetFormat { get; init; }

    /// <summary>保存 TGA 时是否启用 RLE（关闭则为非 RLE TGA）。</summary>
    public bool TgaUseRle { get; init; } = true;

    /// <summary>保持原图像素格式（16-bit per channel / 灰度）尽量不被降到 8-bit。</summary>
    public bool Preserve16Bit { get; init; } = true;

    /// <summary>
    /// With no initializer, OutputMode starts at the enum's zero value unless a caller sets it
    /// explicitly.
    /// </summary>
    public ToolOutputMode OutputMode { get; init; }
    public string? OutputDirectory { get; init; }
    public string FileNameSuffix { get; init; } = "_gl";

    /// <summary>批量操作递归遍历文件夹时是否按相对路径保留子目录结构导出（仅 SaveAsNewFile）。</summary>
    public bool PreserveFolderStructure { get; init; } = true;
}
