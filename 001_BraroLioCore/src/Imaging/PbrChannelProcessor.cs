/*
 * Holds the PBR texture workshop engine, which packs up to four greyscale sources into one RGBA
 * map, remaps or inverts channels between engine conventions, and splits a map into per-channel
 * greyscale files. Each workflow has three parts: a preset describer for the UI, a Build*Plan step
 * that predicts sizes, bit depth, alpha loss and output paths from metadata alone, and an executor
 * that loads pixels and saves. All pixel work goes through per-channel float arrays normalized to
 * [0,1]. These arrays are read from and written to ImageBuffer channels, so 8-bit and 16-bit
 * sources share one code path. Filename heuristics at the top feed automatic slot assignment and
 * suggested output names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace BraroLio.Core.Imaging;

/// <summary>
/// PBR 贴图工坊核心引擎。
///
/// 提供三大核心能力：
/// <list type="number">
///   <item><description><b>通道打包 (Channel Pack)</b>：把最多 4 张独立灰度贴图（例如 AO / Roughness / Metallic）
///     组合成单一 RGBA 合图，并内置 UE ORM、Unity URP / HDRP Mask Map 等行业标准预设。</description></item>
///   <item><description><b>像素图与通道互转 (Map Conversion)</b>：无损重排/反转 RGBA 四通道，支持 UE ↔ Unity 材质通道互转及粗糙度 ↔ 光滑度反转。</description></item>
///   <item><description><b>通道分离 (Channel Split)</b>：把任意贴图的 R/G/B/A 四个通道拆分为独立灰度输出。</description></item>
/// </list>
///
/// 格式约定：打包与互转一律在引擎内部统一到 <see cref="ImageBuffer"/>（RGBA，优先保留 16bit），再由
/// <see cref="ImageService.Save"/> 按目标格式编码，以保证 16bit 精度不丢失。
/// </summary>
public static class PbrChannelProcessor
{
    #region 预设元数据

    /// <summary>按预设类型返回完整的打包预设元数据（含四个槽位语义说明）。</summary>
    public static PbrPackPresetInfo GetPackPresetInfo(PbrPackPresetKind preset)
    {
        // Any value not matched above, including Custom, falls to the last arm, which reports
        // itself as Custom. In each slot entry the arguments run: slot index, channel letter,
        // title, hint, role, default value, then a flag. The flag is false only on the UE ORM
        // alpha slot and the two unused Unity standard slots. The boolean after the file suffix is
        // false only for UE ORM. This matches BuildPackPlan and BuildComposedBuffer, which force
        // alpha off for UeOrm and on for both Unity presets.
        return preset switch
        {
            PbrPackPresetKind.UeOrm => new PbrPackPresetInfo(
                PbrPackPresetKind.UeOrm,
                "UE ORM（给虚幻引擎 UE4 / UE5 用）",
                "UE ORM",
                "虚幻引擎最常用的合图：红(R)=AO阴影，绿(G)=粗糙度，蓝(B)=金属度（不带透明层，省显存）。",
                "_ORM",
                false,
                new[]
                {
                    new PbrSlotPresetMetadata(0, "R", "环境光遮蔽 (AO)", "缝隙和角落的阴影图（越黑阴影越重；没有这张图留空默认 1 全白）", PbrChannelRole.AmbientOcclusion, 1f, true),
                    new PbrSlotPresetMetadata(1, "G", "粗糙度 (Roughness)", "决定表面多磨砂（黑像镜子、白像磨砂；若手里是光滑度图，选好后勾「黑白反转」）", PbrChannelRole.Roughness, 0.5f, true),
                    new PbrSlotPresetMetadata(2, "B", "金属度 (Metallic)", "哪里像金属（越白越金属；石头/木头等非金属留空默认 0 全黑即可）", PbrChannelRole.Metallic, 0f, true),
                    new PbrSlotPresetMetadata(3, "A", "不使用（固定不透明）", "UE ORM 不含透明通道", PbrChannelRole.UnusedOpaque, 1f, false),
                }),

            PbrPackPresetKind.UnityHdrpMaskMap => new PbrPackPresetInfo(
                PbrPackPresetKind.UnityHdrpMaskMap,
                "Unity HDRP Mask Map（高清渲染管线专用）",
                "HDRP Mask Map",
                "Unity HDRP 规范：红(R)=金属度，绿(G)=AO，蓝(B)=细节遮罩（没有就保持 0 黑），透明(A)=光滑度。",
                "_MaskMap",
                true,
                new[]
                {
                    new PbrSlotPresetMetadata(0, "R", "金属度 (Metallic)", "哪里像金属（非金属材质留空默认 0 全黑即可）", PbrChannelRole.Metallic, 0f, true),
                    new PbrSlotPresetMetadata(1, "G", "环境光遮蔽 (AO)", "缝隙和角落的阴影图（没有这张图留空默认 1 全白即可）", PbrChannelRole.AmbientOcclusion, 1f, true),
                    new PbrSlotPresetMetadata(2, "B", "细节遮罩 (Detail Mask)", "控制局部细节贴图（一般用不到，留空默认 0 全黑即可）", PbrChannelRole.DetailMask, 0f, true),
                    new PbrSlotPresetMetadata(3, "A", "光滑度 (Smoothness)", "决定表面多光滑（白像镜子、黑像磨砂；若手里是粗糙度图，选好后勾「黑白反转」）", PbrChannelRole.Smoothness, 0.5f, true),
                }),

            PbrPackPresetKind.UnityStandardMetallic => new PbrPackPresetInfo(
                PbrPackPresetKind.UnityStandardMetallic,
                "Unity 标准 / URP（拖进 Metallic 槽）",
                "Unity 金属/光滑度",
                "Unity Built-in / URP 规范：红(R)=金属度，透明(A)=光滑度；绿/蓝层不用（可勾选同步金属度方便看黑白图）。",
                "_MetallicSmoothness",
                true,
                new[]
                {
                    new PbrSlotPresetMetadata(0, "R", "金属度 (Metallic)", "哪里像金属（非金属材质留空默认 0 全黑即可）", PbrChannelRole.Metallic, 0f, true),
                    new PbrSlotPresetMetadata(1, "G", "不使用（默认 0）", "Unity 不读这层，第 2 步可勾选“同步金属度”方便看黑白预览", PbrChannelRole.UnusedOpaque, 0f, false),
                    new PbrSlotPresetMetadata(2, "B", "不使用（默认 0）", "Unity 不读这层，第 2 步可勾选“同步金属度”方便看黑白预览", PbrChannelRole.UnusedOpaque, 0f, false),
                    new PbrSlotPresetMetadata(3, "A", "光滑度 (Smoothness)", "决定表面多光滑（若手里是粗糙度图，选好后勾「黑白反转」）", PbrChannelRole.Smoothness, 0.5f, true),
                }),

            _ => new PbrPackPresetInfo(
                PbrPackPresetKind.Custom,
                "自定义 RGBA 四层合图",
                "自定义 RGBA",
                "自由指定红(R)/绿(G)/蓝(B)/透明(A)四层分别装入哪张图、是否黑白反转以及默认值。",
                "_Packed",
                true,
                new[]
                {
                    new PbrSlotPresetMetadata(0, "R", "红色层 (R)", "自由选择源图与提取通道", PbrChannelRole.Unknown, 0f, true),
                    new PbrSlotPresetMetadata(1, "G", "绿色层 (G)", "自由选择源图与提取通道", PbrChannelRole.Unknown, 0f, true),
                    new PbrSlotPresetMetadata(2, "B", "蓝色层 (B)", "自由选择源图与提取通道", PbrChannelRole.Unknown, 0f, true),
                    new PbrSlotPresetMetadata(3, "A", "透明层 (A)", "不需要透明层时可在第 2 步取消导出 Alpha", PbrChannelRole.Unknown, 1f, true),
                }),
        };
    }

    /// <summary>按预设类型返回完整的互转预设元数据。</summary>
    public static PbrConvertPresetInfo GetConvertPresetInfo(PbrConvertPresetKind preset)
    {
        // MappingLines are display text only; the actual remapping is hard-coded in the
        // ConvertBuffer switch, so the two must be edited together. RequiresSourceAlpha marks
        // presets that read smoothness from source A; BuildConvertPlan counts sources without
        // alpha for these presets. ProducesAlpha decides whether ConvertBuffer allocates an alpha
        // channel and whether BuildConvertPlan flags target formats that cannot store it. The last
        // arm covers InvertRoughnessSmoothness and any unlisted value, passing the requested
        // preset through unchanged.
        return preset switch
        {
            PbrConvertPresetKind.UeOrmToUnityHdrpMask => new PbrConvertPresetInfo(
                preset,
                "UE ORM → Unity HDRP Mask Map",
                "把 UE 的 ORM（AO/粗糙/金属）重排为 Unity HDRP Mask Map，并自动把粗糙度反转为光滑度。",
                "_MaskMap",
                RequiresSourceAlpha: false,
                ProducesAlpha: true,
                MappingLines: new[]
                {
                    "原 B（金属度）→ 新 R（金属度）",
                    "原 R（AO）→ 新 G（AO）",
                    "新 B（细节遮罩）← 填充 0",
                    "原 G（粗糙度）→ 反转 (1 - 值) → 新 A（光滑度）",
                },
                ChannelLegend: "R=金属度 · G=AO · B=细节(0) · A=光滑度"),

            PbrConvertPresetKind.UeOrmToUnityStandard => new PbrConvertPresetInfo(
                preset,
                "UE ORM → Unity 标准 / URP（金属度 + 光滑度）",
                "把 UE ORM 的金属度放到 R、粗糙度反转为光滑度放到 A（注：Unity 标准图不含 AO，需单独挂 AO 槽）。",
                "_MetallicSmoothness",
                RequiresSourceAlpha: false,
                ProducesAlpha: true,
                MappingLines: new[]
                {
                    "原 B（金属度）→ 新 R（金属度）",
                    "新 G / B ← 填充 0（或勾选同步金属度）",
                    "原 G（粗糙度）→ 反转 (1 - 值) → 新 A（光滑度）",
                },
                ChannelLegend: "R=金属度 · A=光滑度"),

            PbrConvertPresetKind.UnityHdrpMaskToUeOrm => new PbrConvertPresetInfo(
                preset,
                "Unity HDRP Mask Map → UE ORM",
                "把 Unity HDRP Mask Map 重排为 UE ORM，自动把 A 通道光滑度反转为 G 通道粗糙度。",
                "_ORM",
                RequiresSourceAlpha: true,
                ProducesAlpha: false,
                MappingLines: new[]
                {
                    "原 G（AO）→ 新 R（AO）",
                    "原 A（光滑度）→ 反转 (1 - 值) → 新 G（粗糙度）",
                    "原 R（金属度）→ 新 B（金属度）",
                    "不输出透明通道（A 固定 255）",
                },
                ChannelLegend: "R=AO · G=粗糙度 · B=金属度"),

            PbrConvertPresetKind.UnityStandardToUeOrm => new PbrConvertPresetInfo(
                preset,
                "Unity 标准 / URP → UE ORM",
                "把 Unity 金属度/光滑度图转为 UE ORM；标准图本身不含 AO，R 通道将填充全白 1.0（无遮蔽）。",
                "_ORM",
                RequiresSourceAlpha: true,
                ProducesAlpha: false,
                MappingLines: new[]
                {
                    "新 R（AO）← 填充 1.0（标准图不含 AO）",
                    "原 A（光滑度）→ 反转 (1 - 值) → 新 G（粗糙度）",
                    "原 R（金属度）→ 新 B（金属度）",
                    "不输出透明通道（A 固定 255）",
                },
                ChannelLegend: "R=AO(白) · G=粗糙度 · B=金属度"),

            PbrConvertPresetKind.UnityStandardToHdrpMask => new PbrConvertPresetInfo(
                preset,
                "Unity 标准 / URP → Unity HDRP Mask Map",
                "将标准金属度/光滑度图升级为 HDRP Mask Map（补全 AO=1.0 白、Detail=0 黑）。",
                "_MaskMap",
                RequiresSourceAlpha: true,
                ProducesAlpha: true,
                MappingLines: new[]
                {
                    "原 R（金属度）→ 新 R（金属度）",
                    "新 G（AO）← 填充 1.0（全白）",
                    "新 B（细节遮罩）← 填充 0",
                    "原 A（光滑度）→ 新 A（光滑度）",
                },
                ChannelLegend: "R=金属度 · G=AO(白) · B=细节(0) · A=光滑度"),

            PbrConvertPresetKind.UnityHdrpMaskToStandard => new PbrConvertPresetInfo(
                preset,
                "Unity HDRP Mask Map → Unity 标准 / URP",
                "从 HDRP Mask Map 提取金属度与光滑度转为标准/URP 贴图。",
                "_MetallicSmoothness",
                RequiresSourceAlpha: true,
                ProducesAlpha: true,
                MappingLines: new[]
                {
                    "原 R（金属度）→ 新 R（金属度）",
                    "新 G / B ← 填充 0（或勾选同步金属度）",
                    "原 A（光滑度）→ 新 A（光滑度）",
                },
                ChannelLegend: "R=金属度 · A=光滑度"),

            _ => new PbrConvertPresetInfo(
                preset,
                "粗糙度 ↔ 光滑度互转（1 - 值）",
                "把单张贴图的 RGB 通道整体反转（1 - 值），在 Roughness 与 Smoothness 贴图间互转，透明通道原样保留。",
                "_inverted",
                RequiresSourceAlpha: false,
                ProducesAlpha: false,
                MappingLines: new[]
                {
                    "新 R = 1 - 原 R",
                    "新 G = 1 - 原 G",
                    "新 B = 1 - 原 B",
                    "原 A 通道原样保留",
                },
                ChannelLegend: "RGB 已反转（1 - 值）"),
        };
    }

    /// <summary>按预设类型返回通道分离的输出描述。</summary>
    public static PbrSplitPresetInfo GetSplitPresetInfo(PbrSplitPresetKind preset)
    {
        // The first array lists the standard outputs and the second lists optional extras whose
        // Invert flag is true, producing the opposite quantity from the same channel, such as
        // smoothness from inverted G. Constructor order is source channel index, suffix, invert
        // flag, display name, as the rebuild in ExecuteSplitAsync also shows. The generic RGBA arm
        // has no extras.
        return preset switch
        {
            PbrSplitPresetKind.UeOrm => new PbrSplitPresetInfo(
                preset,
                "UE ORM（R=AO, G=粗糙度, B=金属度）",
                "把 UE ORM 拆为独立的灰度贴图，并可顺带把粗糙度反转为光滑度。",
                new[]
                {
                    new PbrSplitChannelOutput(0, "_ao", false, "AO（R 通道）"),
                    new PbrSplitChannelOutput(1, "_roughness", false, "粗糙度（G 通道）"),
                    new PbrSplitChannelOutput(2, "_metallic", false, "金属度（B 通道）"),
                },
                new[] { new PbrSplitChannelOutput(1, "_smoothness", true, "光滑度（G 通道反转）") }),

            PbrSplitPresetKind.UnityHdrpMaskMap => new PbrSplitPresetInfo(
                preset,
                "Unity HDRP Mask Map（RGBA）",
                "把 HDRP Mask Map 拆出金属度、AO、细节遮罩与光滑度（可顺带反转为粗糙度）。",
                new[]
                {
                    new PbrSplitChannelOutput(0, "_metallic", false, "金属度（R 通道）"),
                    new PbrSplitChannelOutput(1, "_ao", false, "AO（G 通道）"),
                    new PbrSplitChannelOutput(2, "_detail", false, "细节遮罩（B 通道）"),
                    new PbrSplitChannelOutput(3, "_smoothness", false, "光滑度（A 通道）"),
                },
                new[] { new PbrSplitChannelOutput(3, "_roughness", true, "粗糙度（A 通道反转）") }),

            PbrSplitPresetKind.UnityStandardMetallic => new PbrSplitPresetInfo(
                preset,
                "Unity 标准 / URP（R=金属度, A=光滑度）",
                "从 Unity 标准贴图拆出金属度（R）和光滑度（A），可顺带反转为粗糙度。",
                new[]
                {
                    new PbrSplitChannelOutput(0, "_metallic", false, "金属度（R 通道）"),
                    new PbrSplitChannelOutput(3, "_smoothness", false, "光滑度（A 通道）"),
                },
                new[] { new PbrSplitChannelOutput(3, "_roughness", true, "粗糙度（A 通道反转）") }),

            _ => new PbrSplitPresetInfo(
                preset,
                "通用 RGBA 四通道",
                "把任意贴图的 R / G / B / A 四个通道分别拆成独立灰度图。",
                new[]
                {
                    new PbrSplitChannelOutput(0, "_R", false, "R 通道"),
                    new PbrSplitChannelOutput(1, "_G", false, "G 通道"),
                    new PbrSplitChannelOutput(2, "_B", false, "B 通道"),
                    new PbrSplitChannelOutput(3, "_A", false, "A 通道"),
                },
                Array.Empty<PbrSplitChannelOutput>()),
        };
    }

    #endregion

    #region 自动识别与名称建议

    /// <summary>根据文件名自动猜测通道语义（AO / 粗糙度 / 光滑度 / 金属度 / 细节遮罩）。</summary>
    /// <remarks>按整个文件名词段识别（例如 <c>rust_ao.png</c>、<c>rock_roughness_01.exr</c>），先看末尾词段，再看全部词段：
    /// <list type="bullet">
    ///   <item><description><b>环境光遮蔽 (AO)</b>：<c>ao</c>、<c>occlusion</c>、<c>occ</c>、<c>ambientocclusion</c>，或同时出现 <c>ambient</c> 与 <c>occlusion</c>。</description></item>
    ///   <item><description><b>粗糙度 (Roughness)</b>：<c>rough</c>、<c>roughness</c>、<c>rgh</c>。</description></item>
    ///   <item><description><b>光滑度 (Smoothness)</b>：<c>smooth</c>、<c>smoothness</c>、<c>gloss</c>、<c>glossiness</c>、<c>gls</c>。</description></item>
    ///   <item><description><b>金属度 (Metallic)</b>：<c>metal</c>、<c>metallic</c>、<c>metalness</c>、<c>metallicness</c>、<c>met</c>。</description></item>
    ///   <item><description><b>细节遮罩 (Detail Mask)</b>：<c>detail</c>、<c>detailmask</c>。</description></item>
    /// </list>
    /// 合图文件（例如 <c>Name_MaskMap.png</c>、<c>Name_ORM.png</c>、<c>Name_MetallicSmoothness.png</c>）以及同时含金属度与粗糙度/光滑度的名称一律不属于单通道，保留为 <see cref="PbrChannelRole.Unknown"/>。
    /// </remarks>
    public static PbrChannelRole IdentifyChannelRoleFromFileName(string filePath)
    {
        // Only the file name without extension is examined, so folder names never influence the
        // result; a null path yields null here, which the next check turns into Unknown.
        var name = Path.GetFileNameWithoutExtension(filePath);
        if (string.IsNullOrWhiteSpace(name))
        {
            return PbrChannelRole.Unknown;
        }

        // Tokens are lower-cased words split on every non-alphanumeric character and at
        // lower-to-upper camelCase boundaries. For example, T_03_MetallicSmoothnessMap becomes t,
        // 03, metallic, smoothness, map.
        var allTokens = SplitNameIntoTokens(name);
        if (allTokens.Count == 0)
        {
            return PbrChannelRole.Unknown;
        }

        // Leaf is the last token and previous the one before it, or empty for single-token names;
        // both drive the fast exclusion and leaf-match checks before the whole-name scan.
        var leaf = allTokens[^1];
        var previous = allTokens.Count >= 2 ? allTokens[^2] : string.Empty;

        // 合图关键词一律排除。
        if (leaf is "orm" or "arm" or "rma" or "mra" or "mrao" or "maskmap" or "metallicsmoothness")
        {
            return PbrChannelRole.Unknown;
        }

        // 打包/合图组分（Mask Map、Metallic+Smoothness 等）不是单张图的通道语义；
        // 仅匹配合图核心词会漏掉 T_03_MetallicSmoothnessMap 这类带 Map 后缀的命名。
        var multiPackComponent = previous == "mask" && leaf == "map";
        // Rock_Mask_Map yields previous mask and leaf map and is excluded here.
        // T_03_MetallicSmoothnessMap has previous smoothness and leaf map, so it passes both
        // checks. The whole-name scan below then rejects it because it holds both metal and smooth
        // tokens.
        if (!multiPackComponent)
        {
            multiPackComponent = previous is "metal" or "metallic" or "metalness"
                && leaf is "smooth" or "smoothness" or "rough" or "roughness";
        }

        if (multiPackComponent)
        {
            return PbrChannelRole.Unknown;
        }

        // A recognised leaf wins over anything earlier in the name: rust_metal_ao returns
        // AmbientOcclusion even though metal appears, because the combined-map check above only
        // fires for metal followed by rough or smooth.
        var leafRole = MapSingleToken(leaf);
        if (leafRole != PbrChannelRole.Unknown)
        {
            return leafRole;
        }

        // These flags scan every token, which handles names whose role word is not last, such as
        // rock_roughness_01 where the leaf 01 matches nothing. The vocabularies mirror
        // MapSingleToken, plus the ambient-and-occlusion pair.
        var hasMetal = allTokens.Any(t => t is "metal" or "metallic" or "metalness" or "metallicness" or "met");
        var hasRough = allTokens.Any(t => t is "rough" or "roughness" or "rgh");
        var hasSmooth = allTokens.Any(t => t is "smooth" or "smoothness" or "gloss" or "glossiness" or "gls");
        var hasAo = allTokens.Any(t => t is "ao" or "occlusion" or "occ" or "ambientocclusion")
                    || (allTokens.Contains("ambient") && allTokens.Contains("occlusion"));
        var hasDetail = allTokens.Any(t => t is "detail" or "detailmask");
        var hasPack = allTokens.Any(t => t is
            "orm" or "arm" or "rma" or "mra" or "mrao" or "maskmap" or "metallicsmoothness");

        // Since && binds tighter than ||, this reads as any pack token, or metal with rough, or
        // metal with smooth; any of these marks the name as a combined map and returns Unknown.
        if (hasPack || hasMetal && hasRough || hasMetal && hasSmooth)
        {
            return PbrChannelRole.Unknown;
        }

        // The checks below fix a priority of AO, then roughness, smoothness, metallic and detail.
        // For example, wood_ao_rough_01 resolves to AmbientOcclusion even though it also names
        // roughness.
        if (hasAo)
        {
            return PbrChannelRole.AmbientOcclusion;
        }

        if (hasRough)
        {
            return PbrChannelRole.Roughness;
        }

        if (hasSmooth)
        {
            return PbrChannelRole.Smoothness;
        }

        if (hasMetal)
        {
            return PbrChannelRole.Metallic;
        }

        if (hasDetail)
        {
            return PbrChannelRole.DetailMask;
        }

        return PbrChannelRole.Unknown;
    }

    /// <summary>
    /// Exact match against a lower-case token; callers pass tokens already lowered by PushToken, so
    /// no case folding is needed here.
    /// </summary>
    private static PbrChannelRole MapSingleToken(string token)
    {
        return token switch
        {
            "ao" or "occlusion" or "occ" or "ambientocclusion" => PbrChannelRole.AmbientOcclusion,
            "roughness" or "rgh" or "rough" => PbrChannelRole.Roughness,
            "gls" or "gloss" or "smooth" or "smoothness" or "glossiness" => PbrChannelRole.Smoothness,
            "metalness" or "met" or "metal" or "metallic" or "metallicness" => PbrChannelRole.Metallic,
            "detail" or "detailmask" => PbrChannelRole.DetailMask,
            _ => PbrChannelRole.Unknown,
        };
    }

    /// <summary>常见 PBR 通道图与合图的后缀词表。仅用于命名推导时忽略，不改变业务文件名。</summary>
    private static readonly string[] KnownTextureSuffixTokens =
    [
        "ambientocclusion", "ambient_occlusion", "occlusion", "ao", "occ",
        "roughness", "rough", "rgh",
        "smoothness", "smooth", "glossiness", "gloss", "gls",
        "metalness", "metallic", "metallicness", "metal", "met",
        "detailmask", "detail_mask", "detail",
        "maskmap", "mask_map", "mask",
        "metallicsmoothness", "metallic_smoothness",
        "orm", "arm", "rma", "mra", "mrao",
    ];

    /// <summary>基于多份源图的公共文件名前缀，建议合图输出文件名（不含扩展名）。</summary>
    /// <remarks>会剥离每个主名末尾的一个常见贴图后缀（如 <c>_ambient_occlusion</c>、<c>_metallic_smoothness</c>、<c>_roughness</c>），
    /// 在剥离后的主名上再应用各预设默认后缀（例如 UE ORM → <c>XXX_ORM</c>，HDRP Mask Map → <c>XXX_MaskMap</c>）。</remarks>
    public static string SuggestPackOutputFileStem(IEnumerable<string> sourcePaths, PbrPackPresetKind preset)
    {
        // The preset's suffix is appended to the shared stem. For example, Rock_AO.png and
        // Rock_Roughness.png both strip to Rock and yield Rock_ORM under UE ORM.
        var defaultSuffix = GetPackPresetInfo(preset).DefaultFileSuffix;
        var stems = new List<string>();
        foreach (var p in sourcePaths)
        {
            // Blank paths and paths whose file name is blank are skipped, so they cannot shorten
            // the common prefix to nothing.
            if (string.IsNullOrWhiteSpace(p))
            {
                continue;
            }

            var baseName = Path.GetFileNameWithoutExtension(p);
            if (!string.IsNullOrWhiteSpace(baseName))
            {
                stems.Add(StripTrailingKnownTextureSuffixes(baseName));
            }
        }

        // With no usable names the result is PBR plus the suffix, for example PBR_MaskMap.
        if (stems.Count == 0)
        {
            return "PBR" + defaultSuffix;
        }

        // The prefix is folded pairwise across all stems, so its casing comes from the first stem.
        // For example, Brick_A and Brick_B reduce to Brick_, which the trim below turns into
        // Brick.
        var prefix = stems[0];
        for (var i = 1; i < stems.Count; i++)
        {
            prefix = CommonPrefix(prefix, stems[i]);
        }

        prefix = prefix.TrimEnd('_', '-', '.', ' ');

        // A prefix under two characters is treated as unrelated names, and the first stem wins
        // instead. For example, A and B share nothing, so A is used; input order therefore decides
        // the fallback.
        if (string.IsNullOrWhiteSpace(prefix) || prefix.Length < 2)
        {
            prefix = stems[0].TrimEnd('_', '-', '.', ' ');
        }

        // Reached when even the first stem is only separators, so the result never starts with the
        // suffix alone.
        if (string.IsNullOrWhiteSpace(prefix))
        {
            prefix = "PBR";
        }

        return prefix + defaultSuffix;
    }

    /// <summary>从主名末尾剥离第一个匹配到的已知后缀（不区分大小写，带 <c>_</c> / <c>-</c> / <c>.</c> 分隔符）。</summary>
    private static string StripTrailingKnownTextureSuffixes(string baseName)
    {
        // Only the lower-cased copy is compared, while the cut is taken from the original string,
        // so the caller's casing is kept: Rock_AO becomes Rock.
        var lower = baseName.ToLowerInvariant();
        // The first match in array order wins and only one suffix is removed. Array order matters:
        // rock_ambient_occlusion hits ambient_occlusion before occlusion and becomes rock rather
        // than rock_ambient.
        foreach (var suffix in KnownTextureSuffixTokens)
        {
            foreach (var sep in new[] { "_", "-", "." })
            {
                var withSep = sep + suffix;
                // The length check stops a name that is nothing but a suffix, such as _ao, from
                // being stripped to an empty string.
                if (lower.EndsWith(withSep, StringComparison.Ordinal) && baseName.Length > withSep.Length)
                {
                    return baseName[..^withSep.Length];
                }
            }
        }

        return baseName;
    }

    /// <summary>返回两个字符串不区分大小写的公共前缀（取自第一个字符串）。</summary>
    private static string CommonPrefix(string first, string second)
    {
        // Comparison stops at the shorter length or the first case-insensitive difference; the
        // returned slice comes from the first argument, so ROCK against rocky gives ROCK.
        var length = Math.Min(first.Length, second.Length);
        var i = 0;
        while (i < length && char.ToLowerInvariant(first[i]) == char.ToLowerInvariant(second[i]))
        {
            i++;
        }

        return first[..i];
    }

    private static List<string> SplitNameIntoTokens(string name)
    {
        var list = new List<string>();
        var current = new StringBuilder();
        // Digits join the current word and never start a new one, so Rough2 stays rough2 and no
        // longer matches the role vocabularies.
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (!char.IsLetterOrDigit(c))
            {
                PushToken(list, current);
                continue;
            }

            // 在 camelCase 边界（小写→大写）切词。
            if (char.IsUpper(c) && current.Length > 0 && char.IsLower(name[i - 1]))
            {
                PushToken(list, current);
            }

            current.Append(c);
        }

        // Flushes the final word, since the loop only pushes when it meets a separator or a
        // camelCase boundary.
        PushToken(list, current);

        return list;
    }

    private static void PushToken(List<string> list, StringBuilder current)
    {
        // Empty buffers are ignored, so runs of separators like a__b or a trailing dot produce no
        // empty tokens.
        if (current.Length > 0)
        {
            list.Add(current.ToString().ToLowerInvariant());
            current.Clear();
        }
    }

    #endregion

    #region 合图打包

    /// <summary>根据选项与各源图元数据生成打包计划（预估最终尺寸与覆盖统计）。</summary>
    public static PbrPackPlan BuildPackPlan(PbrPackOptions options, IReadOnlyDictionary<string, ImageMetadata> metadataByPath)
    {
        // Builds the plan from metadata only, with no pixel loading. A slot whose path is missing
        // from metadataByPath is silently left out of both the size calculation and the source
        // count.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(metadataByPath);

        // The four slots come back in fixed R, G, B, A order with indices 0 to 3.
        var channels = GetChannelSlots(options);

        var metas = new List<(int slot, ImageMetadata meta)>();
        foreach (var (index, slot) in channels)
        {
            if (!string.IsNullOrWhiteSpace(slot.SourcePath) && metadataByPath.TryGetValue(slot.SourcePath, out var meta))
            {
                metas.Add((index, meta));
            }
        }

        // Uses the same alignment rule as BuildComposedBuffer so the predicted size matches the
        // real output; with no known sources it reports 0 by 0.
        var (finalWidth, finalHeight, sizeMismatch) = ComputeAlignedSize(metas, options.SizeAlignment);
        var anyHigh = metas.Any(m => m.meta.BitsPerChannel > 8);
        var is16Target = ImageFormatHelper.Supports16BitOutput(options.TargetFormat);
        // willPreserve16 and willDowngrade are mutually exclusive, and both are false when every
        // source is 8-bit or less.
        var willPreserve16 = anyHigh && options.Preserve16Bit && is16Target;
        var willDowngrade = anyHigh && !(options.Preserve16Bit && is16Target);
        // This switch must stay identical to the one in BuildComposedBuffer: UE ORM never carries
        // alpha, both Unity presets always do, and only Custom honours the user's checkbox.
        var includeAlpha = options.Preset switch
        {
            PbrPackPresetKind.UeOrm => false,
            PbrPackPresetKind.UnityHdrpMaskMap or PbrPackPresetKind.UnityStandardMetallic => true,
            _ => options.IncludeAlphaChannel,
        };
        // Flags when alpha is wanted but the chosen format cannot store it, so the UI can warn
        // that the A channel will be lost.
        var alphaFallsBackToOpaque = includeAlpha && !ImageFormatHelper.SupportsAlpha(options.TargetFormat);

        // OverwriteExistingWithBackup doubles as permission to overwrite. When it is off, the path
        // is already moved to a free _N name, so willOverwrite below can only be true when
        // overwriting is allowed.
        var resolvedOutputPath = ResolvePackOutputPath(
            options.OutputFilePath,
            options.TargetFormat,
            options.OverwriteExistingWithBackup);
        var willOverwrite = !string.IsNullOrWhiteSpace(resolvedOutputPath) && File.Exists(resolvedOutputPath);

        return new PbrPackPlan(
            finalWidth,
            finalHeight,
            sizeMismatch,
            metas.Count,
            willPreserve16,
            willDowngrade,
            includeAlpha,
            alphaFallsBackToOpaque,
            resolvedOutputPath,
            willOverwrite);
    }

    /// <summary>构建合图的缩小预览（长边不超过 <paramref name="maxPreviewEdge"/>）。</summary>
    public static ImageBuffer RenderPackPreview(ImageService imageService, PbrPackOptions options, int maxPreviewEdge = 1024, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageService);
        ArgumentNullException.ThrowIfNull(options);
        // Passes isPreview so the result is downscaled, always 8-bit, skips the memory guard and
        // is never saved.
        return BuildComposedBuffer(imageService, options, maxPreviewEdge, isPreview: true, ct);
    }

    /// <summary>执行通道打包任务，生成合图并保存到目标文件。</summary>
    public static Task<PbrPackResult> ExecutePackAsync(ImageService imageService, PbrPackOptions options, IProgress<ImageBatchProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageService);
        ArgumentNullException.ThrowIfNull(options);

        // Because ct is also handed to Task.Run, a token cancelled before the work starts yields a
        // cancelled task rather than a failed PbrPackResult.
        return Task.Run(() =>
        {
            // The scope is held for the whole job, covering composition and saving.
            using var scope = ImageDecoderHost.BeginProcessScope();

            ToolBackupBatch? backupBatch = null;
            try
            {
                ct.ThrowIfCancellationRequested();
                // Progress runs in three steps: reading and aligning, saving, done.
                progress?.Report(new ImageBatchProgress(1, 3, "读取并对齐各通道贴图"));

                // Missing files, empty slot sets, memory-budget failures and load errors all throw
                // here and reach the general catch below, which returns them as a failed result
                // instead of faulting the task.
                var composed = BuildComposedBuffer(imageService, options, null, isPreview: false, ct);
                ct.ThrowIfCancellationRequested();

                // The path is resolved again at run time rather than taken from the plan, so a
                // file created since planning is moved to a new _N name when overwriting is off.
                var resolvedPath = ResolvePackOutputPath(options.OutputFilePath, options.TargetFormat, options.OverwriteExistingWithBackup);
                if (string.IsNullOrWhiteSpace(resolvedPath))
                {
                    throw new InvalidOperationException("请先指定有效的输出文件路径。");
                }

                // A backup is taken only when overwriting an existing file. If backing up fails,
                // the empty session is aborted and the exception is rethrown, so the save below is
                // never attempted.
                if (options.OverwriteExistingWithBackup && File.Exists(resolvedPath))
                {
                    var session = ToolBackupService.BeginSession("pbr-pack", "PBR 通道打包");
                    try
                    {
                        session.BackupIfExists(resolvedPath);
                        backupBatch = session.Commit();
                    }
                    catch
                    {
                        session.AbortIfEmpty();
                        throw;
                    }
                }

                progress?.Report(new ImageBatchProgress(2, 3, Path.GetFileName(resolvedPath)));

                // Alpha background is black and JPEG quality is fixed at 95; the same settings are
                // used by the convert and split executors.
                var saveOptions = new ImageSaveOptions
                {
                    Format = options.TargetFormat,
                    JpgQuality = 95,
                    TgaUseRle = options.TgaUseRle,
                    Preserve16Bit = options.Preserve16Bit,
                    AlphaBackgroundR = 0,
                    AlphaBackgroundG = 0,
                    AlphaBackgroundB = 0,
                };
                imageService.Save(composed, resolvedPath, saveOptions);

                progress?.Report(new ImageBatchProgress(3, 3, Path.GetFileName(resolvedPath)));

                // Output size falls back to 0 if the file is not found after saving, instead of
                // throwing from FileInfo.
                var outputSize = File.Exists(resolvedPath) ? new FileInfo(resolvedPath).Length : 0;
                return new PbrPackResult(
                    Succeeded: true,
                    OutputPath: resolvedPath,
                    OutputBytes: outputSize,
                    Width: composed.Width,
                    Height: composed.Height,
                    BitsPerChannel: composed.BitsPerChannel,
                    BackupBatch: backupBatch,
                    ErrorMessage: null);
            }
            catch (OperationCanceledException)
            {
                // Failed results report 0 by 0, 8 bits and no output path. The backup batch is
                // still returned, so a backup made before the failure is not lost to the caller.
                return new PbrPackResult(false, null, 0, 0, 0, 8, backupBatch, "已取消打包。");
            }
            catch (Exception ex)
            {
                return new PbrPackResult(false, null, 0, 0, 0, 8, backupBatch, ex.Message);
            }
        }, ct);
    }

    #endregion

    #region 像素图与通道互转

    /// <summary>根据源图列表与预设规则生成互转计划。</summary>
    public static PbrConvertPlan BuildConvertPlan(IReadOnlyList<TextureSourceInfo> sources, PbrConvertOptions options)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);

        var presetInfo = GetConvertPresetInfo(options.Preset);
        // The common parent folder is computed only when new files go into an explicit output
        // directory with the folder structure kept; otherwise GetOutputPath gets null for the
        // layout root.
        var sourcesRootForLayout = options.OutputMode == ToolOutputMode.SaveAsNewFile
                                    && !string.IsNullOrWhiteSpace(options.OutputDirectory)
                                    && options.PreserveFolderStructure
            ? TextureConversionSupport.GetCommonParentDirectory(sources.Select(s => s.FilePath))
            : null;

        // One set serves the whole batch and is passed to every GetOutputPath call, so paths
        // reserved by earlier items are visible to later ones. Comparison ignores case.
        var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var itemPlans = new List<PbrConvertItemPlan>(sources.Count);
        var backupTargets = new List<string>();
        var backupTargetSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var preserveCount = 0;
        var downgradeCount = 0;
        var alphaMissingCount = 0;
        var alphaLossCount = 0;

        foreach (var source in sources)
        {
            var meta = source.Metadata;
            // Metadata that could not name the format falls back to guessing from the file
            // extension.
            var srcFormat = meta.Format == ImageFileFormat.Unknown
                ? ImageFormatHelper.FromExtension(source.FilePath)
                : meta.Format;
            var targetFormat = TextureConversionSupport.ResolveOutputFormat(srcFormat, options.TargetFormat);

            var srcHigh = meta.BitsPerChannel > 8;
            // A source above 8 bits keeps 16-bit output only if the option is on and the target
            // format can store it. The two counters below count such sources only, so 8-bit files
            // add to neither.
            var willDowngrade = srcHigh && (!options.Preserve16Bit || !ImageFormatHelper.Supports16BitOutput(targetFormat));
            if (srcHigh)
            {
                if (willDowngrade)
                {
                    downgradeCount++;
                }
                else
                {
                    preserveCount++;
                }
            }

            // Counted only for presets that read source alpha. ConvertBuffer still runs for these
            // files, so this count exists to warn the user.
            var missingAlpha = presetInfo.RequiresSourceAlpha && !meta.HasAlpha;
            if (missingAlpha)
            {
                alphaMissingCount++;
            }

            // Marks files whose converted alpha cannot be stored by the resolved target format.
            var alphaLoss = presetInfo.ProducesAlpha && !ImageFormatHelper.SupportsAlpha(targetFormat);
            if (alphaLoss)
            {
                alphaLossCount++;
            }

            var outputPath = TextureConversionSupport.GetOutputPath(
                source.FilePath,
                options.OutputMode,
                options.OutputDirectory,
                options.FileNameSuffix,
                presetInfo.DefaultSuffix,
                options.PreserveFolderStructure,
                targetFormat,
                sourcesRootForLayout,
                reservedPaths);

            // Files that exist at planning time are listed for backup. The case-insensitive set
            // makes Add return false on repeats, so each target appears once even if several
            // sources map to it.
            if (options.OutputMode == ToolOutputMode.OverwriteOriginalWithBackup
                && File.Exists(outputPath)
                && backupTargetSet.Add(outputPath))
            {
                backupTargets.Add(outputPath);
            }

            // One item per source, in source order; duplicate source paths each get an item, but
            // ExecuteConvertAsync keeps only the first.
            itemPlans.Add(new PbrConvertItemPlan(
                SourcePath: source.FilePath,
                OutputPath: outputPath,
                SourceFormat: srcFormat,
                TargetFormat: targetFormat,
                Is16BitSource: srcHigh,
                WillDowngrade16Bit: willDowngrade,
                MissingExpectedAlpha: missingAlpha,
                TargetDropsAlpha: alphaLoss));
        }

        return new PbrConvertPlan(
            itemPlans,
            TotalCount: sources.Count,
            SixteenBitPreservedCount: preserveCount,
            Downgrade16BitCount: downgradeCount,
            MissingAlphaCount: alphaMissingCount,
            TargetDropsAlphaCount: alphaLossCount,
            FilesToOverwrite: backupTargets);
    }

    /// <summary>对单份缓冲区执行互转（返回新缓冲区；16bit 保留精度）。</summary>
    public static ImageBuffer ConvertBuffer(ImageBuffer source, PbrConvertOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        // Every float array below has exactly this many elements, one normalized value per pixel.
        var totalPixels = source.PixelCount;
        var presetInfo = GetConvertPresetInfo(options.Preset);

        // InvertRoughnessSmoothness flips RGB in place on a clone via ImageBuffer.FlipChannel; alpha stays untouched.
        if (options.Preset == PbrConvertPresetKind.InvertRoughnessSmoothness)
        {
            // The clone keeps the source bit depth, so this path does not consult Preserve16Bit or
            // ProducesAlpha.
            var shortcut = source.Clone();
            shortcut.FlipChannel((int)PbrChannelSourceKind.Red);
            shortcut.FlipChannel((int)PbrChannelSourceKind.Green);
            shortcut.FlipChannel((int)PbrChannelSourceKind.Blue);
            return shortcut;
        }

        // 16-bit output needs both a 16-bit source and the option on; otherwise the result is
        // 8-bit.
        var useHighBitDepth = source.Is16Bit && options.Preserve16Bit;

        // An alpha channel is allocated only for presets that produce alpha, so ORM targets come
        // out without transparency.
        var destination = useHighBitDepth
            ? ImageBuffer.Create16Bit(source.Width, source.Height, hasAlpha: presetInfo.ProducesAlpha)
            : ImageBuffer.Create8Bit(source.Width, source.Height, hasAlpha: presetInfo.ProducesAlpha);

        // invR, invG and invB hold the source R, G and B values as read, not inverted; inversion
        // happens only where InvertInto is called below.
        var invR = new float[totalPixels];
        var invG = new float[totalPixels];
        var invB = new float[totalPixels];
        var alphaSource = new float[totalPixels];

        source.ExtractChannelNormalized((int)PbrChannelSourceKind.Red, invR);
        source.ExtractChannelNormalized((int)PbrChannelSourceKind.Green, invG);
        source.ExtractChannelNormalized((int)PbrChannelSourceKind.Blue, invB);
        // Presets that read alphaSource still run when the source has no alpha. BuildConvertPlan
        // only counts such files as MissingExpectedAlpha.
        source.ExtractChannelNormalized((int)PbrChannelSourceKind.Alpha, alphaSource);

        // The destination arrays start at zero, so any channel a case does not write ends up
        // black. For example, G and B in the standard targets stay 0 unless metallic mirroring is
        // on.
        var rDest = new float[totalPixels];
        var gDest = new float[totalPixels];
        var bDest = new float[totalPixels];
        var aDest = new float[totalPixels];

        // Worked example for UeOrmToUnityHdrpMask: a UE pixel with R = 0.8 AO, G = 0.3 roughness
        // and B = 1 metallic becomes R = 1, G = 0.8, B = 0 and A = 0.7.
        switch (options.Preset)
        {
            case PbrConvertPresetKind.UeOrmToUnityHdrpMask:
                // UE ORM: R=AO, G=Rough, B=Metallic
                // Unity: R=Metallic, G=AO, B=Detail(0), A=Smooth
                Array.Copy(invB, rDest, totalPixels);                                       // R = Metallic
                Array.Copy(invR, gDest, totalPixels);                                       // G = AO
                Array.Clear(bDest);                                                          // B = Detail = 0
                InvertInto(invG, aDest);                                                     // A = 1 - Rough (Smoothness)
                break;

            case PbrConvertPresetKind.UeOrmToUnityStandard:
                Array.Copy(invB, rDest, totalPixels);                                        // R = Metallic
                // With mirroring on, metallic is copied into G and B too so the result previews as
                // a greyscale image; Unity does not read these channels.
                if (options.UnityStandardMirrorRgbMetallic)
                {
                    Array.Copy(invB, gDest, totalPixels);
                    Array.Copy(invB, bDest, totalPixels);
                }

                InvertInto(invG, aDest);                                                      // A = 1 - Rough (Smoothness)
                break;

            case PbrConvertPresetKind.UnityHdrpMaskToUeOrm:
                // HDRP: R=Metallic, G=AO, A=Smooth
                // UE:   R=AO, G=Rough, B=Metallic
                Array.Copy(invG, rDest, totalPixels);                                         // R = AO
                // Smoothness comes from source alpha, so a source without alpha gives whatever
                // ExtractChannelNormalized returns for that channel, inverted.
                InvertInto(alphaSource, gDest);                                               // G = 1 - Smooth (Roughness)
                Array.Copy(invR, bDest, totalPixels);                                          // B = Metallic
                Array.Fill(aDest, 1f);                                                        // A = opaque
                break;

            case PbrConvertPresetKind.UnityStandardToUeOrm:
                Array.Fill(rDest, 1f);                                                       // R = AO = 1 (full white)
                InvertInto(alphaSource, gDest);                                               // G = 1 - Smooth (Roughness)
                Array.Copy(invR, bDest, totalPixels);                                          // B = Metallic
                Array.Fill(aDest, 1f);                                                        // A = opaque
                break;

            case PbrConvertPresetKind.UnityStandardToHdrpMask:
                Array.Copy(invR, rDest, totalPixels);                                           // R = Metallic
                Array.Fill(gDest, 1f);                                                          // G = AO = 1 (full white)
                Array.Clear(bDest);                                                            // B = Detail = 0
                Array.Copy(alphaSource, aDest, totalPixels);                                    // A = Smoothness
                break;

            case PbrConvertPresetKind.UnityHdrpMaskToStandard:
                Array.Copy(invR, rDest, totalPixels);                                           // R = Metallic
                if (options.UnityStandardMirrorRgbMetallic)
                {
                    Array.Copy(invR, gDest, totalPixels);
                    Array.Copy(invR, bDest, totalPixels);
                }

                Array.Copy(alphaSource, aDest, totalPixels);                                    // A = Smoothness
                break;
        }

        // All four arrays are written back in R, G, B, A order for every preset.
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Red, rDest);
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Green, gDest);
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Blue, bDest);
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Alpha, aDest);

        return destination;
    }

    /// <summary>执行互转批量任务。</summary>
    public static Task<ImageBatchResult> ExecuteConvertAsync(
        ImageService imageService,
        IReadOnlyList<TextureSourceInfo> sources,
        PbrConvertOptions options,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageService);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);

        // The plan is built once up front, so the output paths, target formats and collision
        // handling match what the caller saw in BuildConvertPlan.
        var plan = BuildConvertPlan(sources, options);
        // Lookups ignore case. TryAdd keeps the first plan item for a path listed twice, so
        // repeated sources resolve to the first item's output path.
        var planBySource = new Dictionary<string, PbrConvertItemPlan>(plan.Items.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan.Items)
        {
            planBySource.TryAdd(item.SourcePath, item);
        }
        // Cached metadata lets the preflight step estimate memory without inspecting files again;
        // paths missing from it are inspected on demand.
        var metaBySource = new Dictionary<string, ImageMetadata>(sources.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            metaBySource.TryAdd(source.FilePath, source.Metadata);
        }

        var sourcePaths = sources.Select(s => s.FilePath).ToList();

        // The batch runner receives callbacks: the output path from the plan, a per-image
        // converter that returns the converted buffer and save options using the planned target
        // format, and a preflight memory check run before each load.
        return imageService.RunBatchAsync(
            sourcePaths,
            toolId: "pbr-convert",
            toolDisplayName: "PBR 通道互转",
            outputMode: options.OutputMode,
            resolveOutputPath: sourcePath => planBySource[sourcePath].OutputPath,
            processItem: (image, sourcePath) =>
            {
                var plannedItem = planBySource[sourcePath];
                var converted = ConvertBuffer(image, options);
                var saveOptions = new ImageSaveOptions
                {
                    Format = plannedItem.TargetFormat,
                    JpgQuality = 95,
                    TgaUseRle = options.TgaUseRle,
                    Preserve16Bit = options.Preserve16Bit,
                    AlphaBackgroundR = 0,
                    AlphaBackgroundG = 0,
                    AlphaBackgroundB = 0,
                };
                return (converted, saveOptions, null);
            },
            progress: progress,
            ct: ct,
            preflightBeforeLoad: sourcePath =>
            {
                var meta = metaBySource.TryGetValue(sourcePath, out var m)
                    ? m
                    : imageService.Inspect(sourcePath);
                // The 16-bit estimate looks only at source depth and Preserve16Bit, not at whether
                // the target format can store 16 bits.
                var will16Out = meta.BitsPerChannel > 8 && options.Preserve16Bit;
                ImageMemoryGuard.EnsureWithinBudget(
                    ImageMemoryGuard.EstimatePbrConvertPeakBytes(meta, will16Out),
                    "PBR 通道互转",
                    Path.GetFileName(sourcePath));
            });
    }

    #endregion

    #region 通道分离

    /// <summary>根据源图列表与拆分选项生成通道分离计划。</summary>
    public static PbrSplitPlan BuildSplitPlan(IReadOnlyList<TextureSourceInfo> sources, PbrSplitOptions options)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);

        // Unlike BuildConvertPlan there is no output-mode check, since split outputs are always
        // written as new files.
        var sourcesRootForLayout = !string.IsNullOrWhiteSpace(options.OutputDirectory) && options.PreserveFolderStructure
            ? TextureConversionSupport.GetCommonParentDirectory(sources.Select(s => s.FilePath))
            : null;

        var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var itemPlans = new List<PbrSplitItemPlan>(sources.Count);

        var totalOutputs = 0;
        var downgradeCount = 0;
        var alphaMissingCount = 0;

        foreach (var source in sources)
        {
            var meta = source.Metadata;
            var srcFormat = meta.Format == ImageFileFormat.Unknown
                ? ImageFormatHelper.FromExtension(source.FilePath)
                : meta.Format;
            var targetFormat = TextureConversionSupport.ResolveOutputFormat(srcFormat, options.TargetFormat);

            var srcHigh = meta.BitsPerChannel > 8;
            // Only downgrades are counted here, with no preserved count. The rule matches
            // BuildConvertPlan: both the option and a 16-bit-capable target are needed.
            var willDowngrade = srcHigh && (!options.Preserve16Bit || !ImageFormatHelper.Supports16BitOutput(targetFormat));
            if (willDowngrade)
            {
                downgradeCount++;
            }

            // The requested channel list depends only on options, so every source gets the same
            // missing-alpha check: it fails when channel 3 is requested and the file has no alpha.
            var channelIndices = options.Channels.Select(c => c.SourceChannel).ToList();
            var missingAlpha = channelIndices.Any(i => i == (int)PbrChannelSourceKind.Alpha) && !meta.HasAlpha;
            if (missingAlpha)
            {
                alphaMissingCount++;
            }

            var outputs = new List<PbrSplitOutputPlan>(options.Channels.Count);
            foreach (var channel in options.Channels)
            {
                // A blank suffix becomes _ch plus the channel index, for example _ch2 for blue.
                // The suffix is passed as both the custom and the default suffix, so it is applied
                // whatever GetOutputPath prefers.
                var suffix = string.IsNullOrWhiteSpace(channel.Suffix) ? $"_ch{channel.SourceChannel}" : channel.Suffix.Trim();
                // A single reservedPaths set spans every output of every source, so outputs
                // planned earlier are visible when later paths are chosen.
                var outputPath = TextureConversionSupport.GetOutputPath(
                    source.FilePath,
                    ToolOutputMode.SaveAsNewFile,
                    options.OutputDirectory,
                    suffix,
                    suffix,
                    options.PreserveFolderStructure,
                    targetFormat,
                    sourcesRootForLayout,
                    reservedPaths);

                outputs.Add(new PbrSplitOutputPlan(channel.SourceChannel, channel.DisplayName, outputPath, channel.Invert));
                totalOutputs++;
            }

            itemPlans.Add(new PbrSplitItemPlan(
                SourcePath: source.FilePath,
                TargetFormat: targetFormat,
                Is16BitSource: srcHigh,
                WillDowngrade16Bit: willDowngrade,
                MissingAlphaSource: missingAlpha,
                Outputs: outputs));
        }

        return new PbrSplitPlan(
            itemPlans,
            SourceCount: sources.Count,
            TotalOutputCount: totalOutputs,
            Downgrade16BitCount: downgradeCount,
            MissingAlphaCount: alphaMissingCount);
    }

    /// <summary>将指定通道分离为单通道灰度 <see cref="ImageBuffer"/>。</summary>
    public static ImageBuffer SplitChannelBuffer(ImageBuffer source, PbrSplitChannelOutput channel, bool preserve16Bit = true)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(channel);

        var values = new float[source.PixelCount];
        // The index is clamped to 0 to 3, so an out-of-range value such as 5 reads alpha.
        // Luminance is not handled here; ExtractNormalizedChannel is the entry point that supports
        // it.
        source.ExtractChannelNormalized(Math.Clamp(channel.SourceChannel, 0, 3), values);
        if (channel.Invert)
        {
            InvertInPlace(values);
        }

        // Grey output stays 16-bit only when the source is 16-bit and the caller allows it; the
        // buffer is created without alpha.
        var destination = source.Is16Bit && preserve16Bit
            ? ImageBuffer.Create16Bit(source.Width, source.Height, hasAlpha: false)
            : ImageBuffer.Create8Bit(source.Width, source.Height, hasAlpha: false);

        // The same values go into R, G and B, so each output is a neutral grey image of the chosen
        // channel.
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Red, values);
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Green, values);
        destination.ApplyChannelNormalized((int)PbrChannelSourceKind.Blue, values);
        // The buffer is laid out with four components per pixel even without alpha, so the alpha
        // slots are set to full opacity here rather than left at their initial value.
        FillOpaqueAlpha(destination);
        return destination;
    }

    /// <summary>执行通道分离批量任务。</summary>
    public static Task<ImageBatchResult> ExecuteSplitAsync(
        ImageService imageService,
        IReadOnlyList<TextureSourceInfo> sources,
        PbrSplitOptions options,
        IProgress<ImageBatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(imageService);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);

        // Output paths and the per-source output lists come from the plan, so the executor never
        // recomputes names.
        var plan = BuildSplitPlan(sources, options);
        var metaBySource = new Dictionary<string, ImageMetadata>(sources.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            metaBySource.TryAdd(source.FilePath, source.Metadata);
        }

        return Task.Run(() =>
        {
            using var scope = ImageDecoderHost.BeginProcessScope();

            var results = new List<ImageBatchItemResult>(plan.TotalOutputCount);
            var cancelled = false;
            var processed = 0;
            // The total is clamped to at least 1, so progress never reports a total of zero when
            // the plan has no outputs.
            var total = Math.Max(1, plan.TotalOutputCount);

            for (var i = 0; i < plan.Items.Count; i++)
            {
                // Cancellation is checked before each source and each output. Stopping returns the
                // partial result list with the cancelled flag set rather than throwing.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                var item = plan.Items[i];
                var sourcePath = item.SourcePath;
                // A missing source adds one Failed entry for the whole source, not one per planned
                // output.
                if (!File.Exists(sourcePath))
                {
                    results.Add(new ImageBatchItemResult(sourcePath, null, BatchItemStatus.Failed, 0, 0, "找不到原文件"));
                    continue;
                }

                var originalSize = new FileInfo(sourcePath).Length;

                ImageBuffer source;
                try
                {
                    // The memory check runs before loading, and its exception is caught with load
                    // errors, so an over-budget image is reported as a read failure and skipped.
                    var meta = metaBySource.TryGetValue(sourcePath, out var m)
                        ? m
                        : imageService.Inspect(sourcePath);
                    var will16 = meta.BitsPerChannel > 8 && options.Preserve16Bit;
                    ImageMemoryGuard.EnsureWithinBudget(
                        ImageMemoryGuard.EstimatePbrSplitPeakBytes(meta, will16),
                        "PBR 通道拆分",
                        Path.GetFileName(sourcePath));
                    source = imageService.Load(sourcePath);
                }
                catch (Exception ex)
                {
                    results.Add(new ImageBatchItemResult(sourcePath, null, BatchItemStatus.Failed, originalSize, 0, "读取失败：" + ex.Message));
                    continue;
                }

                // Each output is saved on its own; an exception in one is recorded and the
                // remaining channels of the same source still run.
                foreach (var output in item.Outputs)
                {
                    if (ct.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }

                    // The counter is advanced before saving, so the progress report names the
                    // output about to be written.
                    processed++;
                    progress?.Report(new ImageBatchProgress(processed, total, Path.GetFileName(output.OutputPath)));

                    try
                    {
                        // The rebuilt descriptor carries an empty suffix because
                        // SplitChannelBuffer reads only the channel index and the invert flag.
                        var channelCfg = new PbrSplitChannelOutput(output.SourceChannel, string.Empty, output.Invert, output.DisplayName);
                        var channelBuffer = SplitChannelBuffer(source, channelCfg, options.Preserve16Bit);

                        var saveOptions = new ImageSaveOptions
                        {
                            Format = item.TargetFormat,
                            JpgQuality = 95,
                            TgaUseRle = options.TgaUseRle,
                            Preserve16Bit = options.Preserve16Bit,
                            AlphaBackgroundR = 0,
                            AlphaBackgroundG = 0,
                            AlphaBackgroundB = 0,
                        };
                        imageService.Save(channelBuffer, output.OutputPath, saveOptions);

                        var outputSize = File.Exists(output.OutputPath) ? new FileInfo(output.OutputPath).Length : 0;
                        results.Add(new ImageBatchItemResult(sourcePath, output.OutputPath, BatchItemStatus.Succeeded, originalSize, outputSize, output.DisplayName));
                    }
                    catch (Exception ex)
                    {
                        results.Add(new ImageBatchItemResult(sourcePath, output.OutputPath, BatchItemStatus.Failed, originalSize, 0, ex.Message));
                    }
                }

                // Carries an inner-loop cancellation out to the source loop so no further files
                // are loaded.
                if (cancelled)
                {
                    break;
                }
            }

            // Results hold one entry per saved or failed output plus one per unreadable source.
            return new ImageBatchResult(results, null, cancelled);
        }, ct);
    }

    #endregion

    #region 只读预览渲染

    /// <summary>将贴图渲染为对比预览位图（原图 / 不透明 RGB / 通道灰度），供工坊只读预览面板显示。</summary>
    public static ImageBuffer RenderPreviewView(ImageBuffer source, PbrPreviewViewMode mode)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (mode == PbrPreviewViewMode.FullRgba)
        {
            // Returns an 8-bit copy in every case, so the caller can never modify the source
            // buffer through the preview.
            return source.Is16Bit ? source.To8Bit() : source.Clone();
        }

        var pixels = source.PixelCount;
        var destination = ImageBuffer.Create8Bit(source.Width, source.Height, hasAlpha: false);

        // A 16-bit source is converted once to 8-bit; both buffers are read as interleaved RGBA
        // with four bytes per pixel, hence the i * 4 indexing.
        var src = (source.Is16Bit ? source.To8Bit() : source).GetReadOnlyBytes8();
        var dst = destination.GetBytes8();

        // Copies RGB and forces alpha to 255, showing colour that transparency would otherwise
        // hide.
        if (mode == PbrPreviewViewMode.OpaqueRgb)
        {
            for (var i = 0; i < pixels; i++)
            {
                var p = i * 4;
                dst[p] = src[p];
                dst[p + 1] = src[p + 1];
                dst[p + 2] = src[p + 2];
                dst[p + 3] = 255;
            }

            return destination;
        }

        // ChannelA and any other unlisted mode fall to index 3, so they show alpha as grey.
        var channelIndex = mode switch
        {
            PbrPreviewViewMode.ChannelR => 0,
            PbrPreviewViewMode.ChannelG => 1,
            PbrPreviewViewMode.ChannelB => 2,
            _ => 3,
        };

        // Copies one channel into R, G and B with opaque alpha. For example, a green value of 128
        // becomes the grey pixel 128, 128, 128, 255.
        for (var i = 0; i < pixels; i++)
        {
            var p = i * 4;
            var v = src[p + channelIndex];
            dst[p] = v;
            dst[p + 1] = v;
            dst[p + 2] = v;
            dst[p + 3] = 255;
        }

        return destination;
    }

    #endregion

    #region 通用像素操作 Helpers

    /// <summary>从 <see cref="ImageBuffer"/> 抽取指定通道并归一化到 [0,1]；亮度模式使用 BT.709 加权。</summary>
    public static void ExtractNormalizedChannel(ImageBuffer source, PbrChannelSourceKind sourceKind, bool invert, Span<float> destination)
    {
        ArgumentNullException.ThrowIfNull(source);

        var total = source.PixelCount;
        // The destination may be longer than the pixel count; only the first total entries are
        // written and inverted.
        if (destination.Length < total)
        {
            throw new ArgumentException($"目标数组长度不足，需要 {total}。", nameof(destination));
        }

        // Every kind except Luminance maps straight onto a channel index and is delegated to the
        // buffer.
        if (sourceKind != PbrChannelSourceKind.Luminance)
        {
            source.ExtractChannelNormalized((int)sourceKind, destination);
        }
        else if (source.Is16Bit)
        {
            var s16 = source.GetReadOnlyShorts16();
            var destIndex = 0;
            var srcIndex = 0;
            while (destIndex < total)
            {
                // BT.709 weights sum to 1, so pure white maps to 1.0. For example, 16-bit pure red
                // gives 0.2126 times 65535 divided by 65535, which is 0.2126; alpha is skipped by
                // the stride of 4.
                destination[destIndex] = (0.2126f * s16[srcIndex] + 0.7152f * s16[srcIndex + 1] + 0.0722f * s16[srcIndex + 2]) / 65535f;
                destIndex++;
                srcIndex += 4;
            }
        }
        else
        {
            var s8 = source.GetReadOnlyBytes8();
            var destIndex = 0;
            var srcIndex = 0;
            while (destIndex < total)
            {
                // Same weighting on 8-bit data divided by 255: the grey pixel 128, 128, 128 gives
                // 128 / 255, about 0.502.
                destination[destIndex] = (0.2126f * s8[srcIndex] + 0.7152f * s8[srcIndex + 1] + 0.0722f * s8[srcIndex + 2]) / 255f;
                destIndex++;
                srcIndex += 4;
            }
        }

        if (invert)
        {
            // Inversion is applied after extraction, so it works the same for raw channels and
            // luminance.
            InvertInPlace(destination[..total]);
        }
    }

    /// <summary>根据选项解析打包合图的最终输出文件路径；不允许覆盖且目标已存在时追加 <c>_1</c>、<c>_2</c>… 序号避让。</summary>
    /// <remarks>扩展名一律替换为目标格式的默认扩展名（未知格式按 PNG 处理）。</remarks>
    public static string ResolvePackOutputPath(string? rawOutputFilePath, ImageFileFormat targetFormat, bool allowOverwriteExisting)
    {
        if (string.IsNullOrWhiteSpace(rawOutputFilePath))
        {
            // An empty result means no path was given; ExecutePackAsync rejects it and
            // BuildPackPlan reports no overwrite.
            return string.Empty;
        }

        // A relative path resolves against the current directory, and surrounding spaces are
        // trimmed first.
        var fullOutput = Path.GetFullPath(rawOutputFilePath.Trim());
        var directory = Path.GetDirectoryName(fullOutput) ?? Environment.CurrentDirectory;
        // Only the last extension is dropped, so Rock.final.tga keeps the stem Rock.final before
        // the target format's default extension is added.
        var stem = Path.GetFileNameWithoutExtension(fullOutput);
        if (string.IsNullOrWhiteSpace(stem))
        {
            stem = "PBR_Packed";
        }

        var effectiveFormat = targetFormat == ImageFileFormat.Unknown ? ImageFileFormat.Png : targetFormat;
        var ext = ImageFormatHelper.GetDefaultExtension(effectiveFormat);
        var primaryPath = Path.Combine(directory, stem + ext);
        // When overwriting is allowed, the primary path is returned even if the file exists; the
        // backup step in ExecutePackAsync handles that case.
        if (allowOverwriteExisting || !File.Exists(primaryPath))
        {
            return primaryPath;
        }

        // Tries Rock_1 up to Rock_9999 and takes the first free name; the check and the later
        // write are separate steps.
        for (var i = 1; i < 10_000; i++)
        {
            var candidate = Path.Combine(directory, $"{stem}_{i}{ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        // If every numbered name is taken, six hex characters from a new GUID make the name
        // unique.
        return Path.Combine(directory, stem + "_" + Guid.NewGuid().ToString("N")[..6] + ext);
    }

    #endregion

    #region 私有：核心合成 / 对齐 / 原始写入

    private static ImageBuffer BuildComposedBuffer(ImageService imageService, PbrPackOptions options, int? maxPreviewEdge, bool isPreview, CancellationToken ct)
    {
        // Composition has three steps: inspect and size every filled slot, optionally shrink for
        // preview, then fill the output channel by channel in R, G, B, A order.
        var channels = GetChannelSlots(options);

        var metas = new List<(int slot, ImageMetadata meta)>();
        foreach (var (index, slot) in channels)
        {
            if (string.IsNullOrWhiteSpace(slot.SourcePath))
            {
                continue;
            }

            if (!File.Exists(slot.SourcePath))
            {
                // Every slot with a path is checked, including an alpha slot that the preset will
                // later ignore, and such slots also count toward size alignment.
                throw new FileNotFoundException("找不到通道贴图：" + slot.SourcePath, slot.SourcePath);
            }

            metas.Add((index, imageService.Inspect(slot.SourcePath)));
        }

        if (metas.Count == 0)
        {
            throw new InvalidOperationException("请至少为其中一个通道选择源图片。");
        }

        // Uses the same alignment rule as BuildPackPlan, so the saved size matches the planned
        // size.
        var (targetW, targetH, _) = ComputeAlignedSize(metas, options.SizeAlignment);

        // 预览模式下将长边收至 maxPreviewEdge 内（保持比例）。
        if (isPreview && maxPreviewEdge.HasValue && maxPreviewEdge.Value > 0 && Math.Max(targetW, targetH) > maxPreviewEdge.Value)
        {
            // Example: 4096 by 2048 with a 1024 limit gives a scale of 0.25 and a 1024 by 512
            // preview. The Math.Max(1, ...) calls keep very thin images at least one pixel wide.
            var scale = (double)maxPreviewEdge.Value / Math.Max(targetW, targetH);
            targetW = Math.Max(1, (int)Math.Round(targetW * scale));
            targetH = Math.Max(1, (int)Math.Round(targetH * scale));
        }

        // Must match the switch in BuildPackPlan; otherwise the plan would report a different
        // alpha decision from the one actually used.
        var includeAlpha = options.Preset switch
        {
            PbrPackPresetKind.UeOrm => false,
            PbrPackPresetKind.UnityHdrpMaskMap or PbrPackPresetKind.UnityStandardMetallic => true,
            _ => options.IncludeAlphaChannel,
        };
        // 16-bit output requires a real run, the option on, a target format that can store it and
        // at least one source above 8 bits; previews are always 8-bit.
        var is16Out = !isPreview && options.Preserve16Bit && ImageFormatHelper.Supports16BitOutput(options.TargetFormat)
                      && metas.Any(m => m.meta.BitsPerChannel > 8);

        // The budget check runs before any pixel loading, so an oversized job fails early with
        // nothing allocated.
        if (!isPreview)
        {
            var estimatedPeak = ImageMemoryGuard.EstimatePbrPackPeakBytes(
                targetW,
                targetH,
                is16Out,
                metas.Select(m => m.meta).ToList());
            ImageMemoryGuard.EnsureWithinBudget(estimatedPeak, "PBR 通道打包");
        }

        // 记录每个源文件最后一次被使用的槽位序号。
        var channelIndexBySource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only slots that will really load their file are recorded, using the same skip rules as
        // the main loop. The stored value is the last slot index per full path. For example, one
        // file in R and G maps to index 1.
        for (var i = 0; i < channels.Length; i++)
        {
            var (slotIndex, slot) = channels[i];
            if (!includeAlpha && slotIndex == (int)PbrChannelSourceKind.Alpha)
            {
                continue;
            }

            if (options.Preset == PbrPackPresetKind.UnityStandardMetallic
                && slotIndex is (int)PbrChannelSourceKind.Green or (int)PbrChannelSourceKind.Blue
                && options.UnityStandardMirrorRgbMetallic)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(slot.SourcePath))
            {
                continue;
            }

            channelIndexBySource[Path.GetFullPath(slot.SourcePath)] = i;
        }

        var output = is16Out
            ? ImageBuffer.Create16Bit(targetW, targetH, hasAlpha: includeAlpha)
            : ImageBuffer.Create8Bit(targetW, targetH, hasAlpha: includeAlpha);

        // One scratch array is reused for every slot; checked makes a width-times-height overflow
        // throw instead of allocating a wrong-sized array.
        var scratch = new float[checked(targetW * targetH)];
        var conversionCache = new Dictionary<string, ImageBuffer>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < channels.Length; i++)
        {
            ct.ThrowIfCancellationRequested();

            var (slotIndex, slot) = channels[i];
            if (!includeAlpha && slotIndex == (int)PbrChannelSourceKind.Alpha)
            {
                // An excluded alpha slot is written as fully opaque rather than left at the
                // buffer's initial value.
                Array.Fill(scratch, 1f);
                output.ApplyChannelNormalized((int)PbrChannelSourceKind.Alpha, scratch);
                continue;
            }

            if (options.Preset == PbrPackPresetKind.UnityStandardMetallic
                && slotIndex is (int)PbrChannelSourceKind.Green or (int)PbrChannelSourceKind.Blue
                && options.UnityStandardMirrorRgbMetallic)
            {
                // This copies the red channel already written to the output, so it relies on slot
                // 0 being processed before G and B, which the fixed order from GetChannelSlots
                // guarantees.
                output.ExtractChannelNormalized((int)PbrChannelSourceKind.Red, scratch);
                output.ApplyChannelNormalized(slotIndex, scratch);
                continue;
            }

            if (string.IsNullOrWhiteSpace(slot.SourcePath))
            {
                // An empty slot becomes a constant clamped to [0,1] and then optionally inverted.
                // For example, a default of 1 with invert set fills 0.
                var constant = Math.Clamp(slot.DefaultValue, 0f, 1f);
                Array.Fill(scratch, slot.Invert ? 1f - constant : constant);
                output.ApplyChannelNormalized(slotIndex, scratch);
                continue;
            }

            var sourceFullPath = Path.GetFullPath(slot.SourcePath);
            // With one file in R and G, the R pass sees recorded index 1, which is greater than 0,
            // and caches the aligned image. The G pass sees 1, which is not greater than 1, so it
            // uses the cached image and then drops it; each file is loaded and resized once.
            var sharedWithLaterSlot = channelIndexBySource.TryGetValue(sourceFullPath, out var seenIndex) && seenIndex > i;
            if (!conversionCache.TryGetValue(sourceFullPath, out var aligned))
            {
                // Preview loads ask for an image sized to the target's long edge, while real runs
                // load full resolution.
                var raw = isPreview
                    ? imageService.LoadPreview(sourceFullPath, Math.Max(targetW, targetH))
                    : imageService.Load(sourceFullPath);
                ct.ThrowIfCancellationRequested();
                // Only Resize when dimensions differ from the target.
                aligned = raw.Width == targetW && raw.Height == targetH
                    ? raw
                    : imageService.Resize(raw, targetW, targetH, options.ResampleFilter);
                // Cache only while a later slot still needs this source.
                if (sharedWithLaterSlot)
                {
                    conversionCache[sourceFullPath] = aligned;
                }
            }

            // Each slot can pick any source channel, including luminance, and its own invert flag,
            // even when it shares a file with another slot.
            ExtractNormalizedChannel(aligned, slot.SourceChannel, slot.Invert, scratch);
            output.ApplyChannelNormalized(slotIndex, scratch);

            // Dropping the cache entry after the last use frees the aligned image before the next
            // slot loads.
            if (!sharedWithLaterSlot)
            {
                conversionCache.Remove(sourceFullPath);
            }
        }

        return output;
    }

    private static (int slotIndex, PbrChannelSlotConfig slot)[] GetChannelSlots(PbrPackOptions options)
    {
        // The slot indices are compared directly with PbrChannelSourceKind values cast to int and
        // passed to ApplyChannelNormalized as channel indices, so this order and numbering must
        // stay as they are.
        return new[]
        {
            (0, options.Red),
            (1, options.Green),
            (2, options.Blue),
            (3, options.Alpha),
        };
    }

    private static (int width, int height, bool mismatch) ComputeAlignedSize(IReadOnlyList<(int slot, ImageMetadata meta)> metas, PbrSizeAlignment alignment)
    {
        // With no sources the size is 0 by 0 and no mismatch is reported.
        if (metas.Count == 0)
        {
            return (0, 0, false);
        }

        var firstW = metas[0].meta.Width;
        var firstH = metas[0].meta.Height;

        var maxW = firstW;
        var maxH = firstH;
        var minW = firstW;
        var minH = firstH;
        var mismatch = false;

        // Mismatch means any source differs from the first in either dimension. Minimum and
        // maximum are tracked per dimension independently, so the result can match no single
        // source: 2048 by 1024 and 1024 by 2048 give 2048 by 2048 on the largest rule.
        for (var i = 1; i < metas.Count; i++)
        {
            var meta = metas[i].meta;
            if (meta.Width != firstW || meta.Height != firstH)
            {
                mismatch = true;
            }

            maxW = Math.Max(maxW, meta.Width);
            maxH = Math.Max(maxH, meta.Height);
            minW = Math.Min(minW, meta.Width);
            minH = Math.Min(minH, meta.Height);
        }

        // Every alignment other than MatchSmallest and MatchFirst falls to the per-dimension
        // maximum.
        return alignment switch
        {
            PbrSizeAlignment.MatchSmallest => (minW, minH, mismatch),
            PbrSizeAlignment.MatchFirst => (firstW, firstH, mismatch),
            _ => (maxW, maxH, mismatch),
        };
    }

    /// <summary>
    /// Loops over the source length, so the destination must be at least as long. Values are not
    /// clamped: an input of 0.3 yields 0.7.
    /// </summary>
    private static void InvertInto(ReadOnlySpan<float> source, Span<float> destination)
    {
        for (var i = 0; i < source.Length; i++)
        {
            destination[i] = 1f - source[i];
        }
    }

    /// <summary>
    /// Same 1 - v mapping as InvertInto, but it overwrites the input span, so callers must not need
    /// the original values afterwards.
    /// </summary>
    private static void InvertInPlace(Span<float> values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = 1f - values[i];
        }
    }

    /// <summary>将分离产物的 Alpha 通道强制置为不透明（RGB 拆出单灰度图时不应继承 Alpha）。</summary>
    private static void FillOpaqueAlpha(ImageBuffer image)
    {
        // Assumes four interleaved components per pixel, so every fourth element from index 3 is
        // alpha; the 16-bit maximum is 65535 and the 8-bit maximum is 255.
        if (image.Is16Bit)
        {
            var span = image.GetShorts16();
            for (var i = 3; i < span.Length; i += 4)
            {
                span[i] = 65535;
            }
        }
        else
        {
            var span = image.GetBytes8();
            for (var i = 3; i < span.Length; i += 4)
            {
                span[i] = 255;
            }
        }
    }

    #endregion
}
