namespace BraroLio.Core.Imaging;

/// <summary>
/// 单通道槽位配置：来源图路径 + 取哪个通道 + 是否反转 + 缺省值。
/// </summary>
public sealed record PbrChannelSlotConfig
{
    /// <summary>来源图绝对路径；null/空白 = 不取通道（用 DefaultValue 填充）。</summary>
    public string? SourcePath { get; init; }

    /// <summary>从来源图的哪个通道取。</summary>
    public PbrChannelSourceKind SourceChannel { get; init; }

    /// <summary>是否反转（1 - value）。</summary>
    public bool Invert { get; init; }

    /// <summary>无来源图时的填充值（归一化）。</summary>
    public float DefaultValue { get; init; }
}

/// <summary>
/// PBR 合并打包的整体参数。
///
/// 支持游戏预设：
/// - UnityStandardMirrorRgbMetallic：当 R/G/B 共用同一张图时，自动按 Unity Standard 规则把 R 镜像到 G、Alpha 设为 1。
/// - 后处理：通道反转（如 Unity glTF 把 Roughness/Metallic = 1 - Smoothness 存储）。
/// </summary>
public sealed record PbrPackOptions
{
    /// <summary>目标预设；非 Custom 时会按预设规则覆盖 Red/Green/Blue/Alpha。</summary>
    public PbrPackPresetKind Preset { get; init; }

    /// <summary>
    /// Each slot default is used only while its SourcePath is null or blank. A missing red source
    /// fills with 1, which is full intensity in normalised terms.
    /// </summary>
    public PbrChannelSlotConfig Red { get; init; } = new() { DefaultValue = 1f };
    /// <summary>
    /// A missing green source fills with mid-grey 0.5 rather than an extreme.
    /// </summary>
    public PbrChannelSlotConfig Green { get; init; } = new() { DefaultValue = 0.5f };
    public PbrChannelSlotConfig Blue { get; init; } = new() { DefaultValue = 0f };
    /// <summary>
    /// A missing alpha source fills with 1, meaning fully opaque. This slot is read only when
    /// IncludeAlphaChannel is true.
    /// </summary>
    public PbrChannelSlotConfig Alpha { get; init; } = new() { DefaultValue = 1f };

    /// <summary>true = 输出 4 通道（含 Alpha）；false = 输出 3 通道 RGB（PNG ColorType 2，TGA 24bpp）。</summary>
    public bool IncludeAlphaChannel { get; init; } = false;

    /// <summary>Unity Standard：当启用且 R/G/B 共用同一源图时，把 R 镜像到 G（Alpha=1）。</summary>
    public bool UnityStandardMirrorRgbMetallic { get; init; } = false;

    /// <summary>
    /// There is no initializer, so this starts at the enum's zero value. It matters only when
    /// source sizes differ.
    /// </summary>
    public PbrSizeAlignment SizeAlignment { get; init; }

    /// <summary>
    /// The filter applies only when a source has to be scaled to the target size.
    /// </summary>
    public ImageResampleFilter ResampleFilter { get; init; } = ImageResampleFilter.HighQuality;

    /// <summary>
    /// PNG is the default, and it is the only target that keeps Preserve16Bit in effect.
    /// </summary>
    public ImageFileFormat TargetFormat { get; init; } = ImageFileFormat.Png;

    /// <summary>仅 TargetFormat=Tga 时生效；true 用游戏常用 32 位 RLE TGA。</summary>
    public bool TgaUseRle { get; init; } = true;

    /// <summary>
    /// 是否尽量保 16-bit：当所有来源图都是 16bpc（Format48bppRgb / Format64bppArgb 等）且目标是 PNG 时，
    /// 直接输出 16-bit 通道（PNG IHDR BitDepth=16）。其余格式（TGA / JPEG / WebP）会自动降到 8-bit。
    /// </summary>
    public bool Preserve16Bit { get; init; } = true;

    /// <summary>输出文件路径；空 = 自动生成（与源图同目录，文件名 = "{baseName}-pbr.{ext}"）。</summary>
    public string OutputFilePath { get; init; } = string.Empty;

    /// <summary>目标已存在时是否备份再覆盖。</summary>
    public bool OverwriteExistingWithBackup { get; init; }
}

/// <summary>PBR Pack 预检查结果（执行前的只读视图）。</summary>
/// <param name="TargetWidth">目标宽度（像素）。</param>
/// <param name="TargetHeight">目标高度（像素）。</param>
/// <param name="HasSizeMismatch">所有启用通道的源图尺寸是否一致；false 时需要对齐到目标尺寸（有缩放）。</param>
/// <param name="ActiveSlotCount">启用通道数（取决于 IncludeAlphaChannel）。</param>
/// <param name="WillPreserve16Bit">是否会以 16-bit 写出（保护精度提示）。</param>
/// <param name="WillDowngrade16Bit">是否会发生 16-bit → 8-bit 降精度。</param>
/// <param name="HasAlphaChannel">是否启用 Alpha 通道。</param>
/// <param name="AlphaFormatWarning">启用 Alpha 但目标格式不支持（TGA RGB 24bpp 等）的警告。</param>
/// <param name="ResolvedOutputPath">实际输出路径。</param>
/// <param name="TargetAlreadyExists">输出路径已存在（点执行时会弹覆盖确认）。</param>
public sealed record PbrPackPlan(
    int TargetWidth,
    int TargetHeight,
    bool HasSizeMismatch,
    int ActiveSlotCount,
    bool WillPreserve16Bit,
    bool WillDowngrade16Bit,
    bool HasAlphaChannel,
    bool AlphaFormatWarning,
    string ResolvedOutputPath,
    bool TargetAlreadyExists);
