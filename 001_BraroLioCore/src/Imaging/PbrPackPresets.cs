using System.Collections.Generic;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 单个 PBR 槽位的预设元数据快照（方便 UI 直接渲染，或供上层按预设初始化）。
/// </summary>
public sealed record PbrSlotPresetMetadata(
    int ChannelIndex,          // 0..3：R/G/B/A
    string ChannelTag,         // "R" / "G" / "B" / "A"
    string RoleTitle,          // 角色中文名，如 "Roughness / 粗糙度"
    string Hint,               // 自动检测线索文本，如 "*_R / *_rough / *_roughness"
    PbrChannelRole ExpectedRole, // 该通道在该预设下的推荐角色（NormalGL/Metallic 等）
    float DefaultValue,        // 未启用或从其他位图复用时的默认常数（0~1）
    bool IsActive);            // 是否该预设默认启用（alpha 等可选槽会为 false）

/// <summary>
/// 一个预设的完整信息：用于 UI 渲染下拉项、判断是否需要 5.0 alpha 等。
/// </summary>
public sealed record PbrPackPresetInfo(
    PbrPackPresetKind Preset,              // 预设枚举
    string Title,                          // 中文标题
    string ShortTitle,                     // 紧凑标题
    string Description,                    // 用途/来源说明
    string DefaultFileSuffix,              // 推荐后缀
    bool IncludeAlpha,                     // 是否包含 5.0 alpha 单独贴图
    IReadOnlyList<PbrSlotPresetMetadata> Slots);

/// <summary>
/// 单个 PBR 反向转换预设：用于 UI 显示与 alpha 识别默认规则。
/// </summary>
public sealed record PbrConvertPresetInfo(
    PbrConvertPresetKind Preset,        // 预设枚举
    string Title,                       // 中文标题
    string Description,                 // 用途/来源说明
    string DefaultSuffix,               // 推荐后缀（OutputNaming 中应生成的 *_PBR 后缀）
    bool RequiresSourceAlpha,           // 必须提供 5.0 alpha 贴图
    bool ProducesAlpha,                 // 输出会生成 alpha 通道
    IReadOnlyList<string> MappingLines, // 通道映射人类可读描述
    string ChannelLegend);              // 输出图右下角的 R/G/B/A 语义标注
