namespace BraroLio.Core.Imaging;

/// <summary>
/// 应用图标生成参数。默认值与图标生成页的初始状态一致；WindowsIcoSizes 为空时使用 16 ~ 256 的 7 个标准尺寸。
/// </summary>
public sealed record IconGeneratorOptions
{
    public bool GenerateWindowsIco { get; init; } = true;
    public IReadOnlyList<int>? WindowsIcoSizes { get; init; }
    public bool WindowsKeepAlpha { get; init; } = true;
    public bool GenerateAndroid { get; init; } = true;
    public int AndroidForegroundScalePercent { get; init; } = 62;
    public IconBackgroundMode AndroidBackgroundMode { get; init; } = IconBackgroundMode.SolidColor;
    public string? AndroidBackgroundImagePath { get; init; }
    public bool IncludeAndroidStoreAndXml { get; init; } = true;
    public bool GenerateIos { get; init; } = true;
    public int IosForegroundScalePercent { get; init; } = 100;
    public RgbColor BackgroundColor { get; init; } = new(255, 255, 255);
    public string? OutputDirectory { get; init; }
    public string? IconName { get; init; }
    public IconExistingConflictMode ConflictMode { get; init; } = IconExistingConflictMode.CreateUniqueSubfolder;
}

/// <summary>源图标检测结果：是否方图、是否有可用透明背景、建议底色与提示。</summary>
public sealed record IconSourceInspection(
    ImageMetadata Metadata,
    bool IsSquare,
    bool HasUsableTransparency,
    RgbColor SuggestedBackgroundColor,
    IReadOnlyList<string> Notices);
