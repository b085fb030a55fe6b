/*
 * Turns one texture source's read-only metadata into display strings for a list row, computing
 * them once in the constructor. The row also holds two observable plan fields, which stay at their
 * defaults until UpdatePlan maps a computed TextureItemPlan onto them. The three records pair an
 * enum value or optional edge limit with a label for combo-box binding.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.ViewModels;
using BraroLio.App.ViewModels.Pages;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Imaging;
using Wpf.Ui.Controls;
using SysPath = System.IO.Path;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>纹理管线单条目，封装只读源元数据与计划预估。</summary>
public sealed partial class TextureSourceItemViewModel : ObservableObject
{
    /// <summary>初始化纹理条目并缓存展示字符串。</summary>
    public TextureSourceItemViewModel(TextureSourceInfo source)
    {
        Source = source;
        FileName = SysPath.GetFileName(source.FilePath);
        // GetDirectoryName can return null, for example for a root path, so the row falls back to
        // an empty string.
        DirectoryHint = SysPath.GetDirectoryName(source.FilePath) ?? string.Empty;
        ResolutionText = $"{source.Metadata.Width}×{source.Metadata.Height}";
        FormatText = ImageFormatHelper.GetDisplayName(source.Metadata.Format);
        ChannelText = BuildChannelText(source.Metadata);
        SizeText = ByteSize.Format(source.Metadata.FileSizeBytes);
        IsPowerOfTwo = source.Metadata.IsPowerOfTwo;
        // The warning text is empty for power-of-two textures, and HasPotWarning controls whether
        // the badge is shown.
        PotWarningText = IsPowerOfTwo ? string.Empty : "非 2 的幂";
    }

    /// <summary>底层只读源路径。</summary>
    public TextureSourceInfo Source { get; }

    /// <summary>完整路径，复用 Source 避免分配。</summary>
    public string FilePath => Source.FilePath;

    /// <summary>文件名。</summary>
    public string FileName { get; }

    /// <summary>目录提示。</summary>
    public string DirectoryHint { get; }

    /// <summary>分辨率展示，如 1024×1024。</summary>
    public string ResolutionText { get; }

    /// <summary>格式展示，如 PNG。</summary>
    public string FormatText { get; }

    /// <summary>通道展示，如 RGBA 8位。</summary>
    public string ChannelText { get; }

    /// <summary>体积展示。</summary>
    public string SizeText { get; }

    /// <summary>是否为 2 的幂。</summary>
    public bool IsPowerOfTwo { get; }

    /// <summary>非 2 的幂时的提示文案，否则为空。</summary>
    public string PotWarningText { get; }

    /// <summary>是否展示非 PoT 徽章。</summary>
    public bool HasPotWarning => !IsPowerOfTwo;

    /// <summary>计划视图中的将变更摘要；开始处理前为空。</summary>
    [ObservableProperty]
    private string _plannedChangeText = string.Empty;

    /// <summary>计划视图中的跳过标记；开始处理前为假。</summary>
    [ObservableProperty]
    private bool _willSkip;

    /// <summary>把计划结果映射到行内展示。</summary>
    public void UpdatePlan(TextureItemPlan plan)
    {
        WillSkip = plan.WillSkip;
        // A skipped row shows fixed text and returns early, so it never shows a size estimate.
        if (plan.WillSkip)
        {
            PlannedChangeText = "跳过（无变化）";
            return;
        }

        var parts = new List<string>();
        if (plan.WillResize)
            parts.Add($"{plan.TargetWidth}×{plan.TargetHeight}");
        // A DDS target is listed even when WillChangeFormat is false, so the row always says the
        // output is DDS.
        if (plan.WillChangeFormat || plan.TargetFormat == ImageFileFormat.Dds)
            parts.Add(ImageFormatHelper.GetDisplayName(plan.TargetFormat));
        parts.Add($"约 {ByteSize.Format(plan.EstimatedOutputBytes)}");
        // For example, a resize to 512×512 with a DDS target joins to "512×512 · DDS · 约 <size>".
        // The size estimate is always the last part.
        PlannedChangeText = string.Join(" · ", parts);
    }

    private static string BuildChannelText(ImageMetadata meta)
    {
        // Channel count 1 maps to grayscale and 4 to RGBA. Any other count, such as 2 or 3, uses
        // HasAlpha to choose between RGBA and RGB.
        var type = meta.ChannelCount switch
        {
            1 => "灰度",
            4 => "RGBA",
            _ => meta.HasAlpha ? "RGBA" : "RGB",
        };
        // Bit depth is added only above 8. A 16-bit RGB image reads "RGB · 16位", while an 8-bit
        // one reads just "RGB".
        return meta.BitsPerChannel > 8 ? $"{type} · {meta.BitsPerChannel}位" : type;
    }
}

/// <summary>目标格式选项，封装组合框绑定值。</summary>
public sealed record class TargetFormatOptionItem(TextureTargetFormat Format, string Label);

/// <summary>重采样滤波器选项，封装组合框绑定值。</summary>
public sealed record class ResampleFilterOptionItem(ImageResampleFilter Filter, string Label);

/// <summary>最长边限制选项，MaxEdge 为空表示不限制。</summary>
public sealed record class MaxEdgeOptionItem(string Key, string Label, int? MaxEdge);
