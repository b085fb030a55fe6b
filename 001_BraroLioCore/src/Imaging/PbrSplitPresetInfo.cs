using System.Collections.Generic;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 单张 PBR 通道拆分预设信息：用于 UI 展示。
/// </summary>
public sealed record PbrSplitPresetInfo(
    PbrSplitPresetKind Preset,    // 预设枚举
    string Title,                  // 标题
    string Description,            // 来源与用途
    IReadOnlyList<PbrSplitChannelOutput> DefaultChannels, // 默认输出通道
    IReadOnlyList<PbrSplitChannelOutput> OptionalExtraChannels); // 可选额外通道
