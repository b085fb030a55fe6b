/*
 * Lists which maps to write for one target pipeline and output format, each with its role key,
 * suffix, format, bit depth, normal convention and engine hint. It also cleans the material name
 * used in file names. The export planner and the exporter both call RoleSpecBuilder with the same
 * options and format. The exporter then pairs its entries with plan items by role key, and within
 * any one pipeline's list no role key repeats.
 */
using System.Buffers;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 「单图生成 PBR」导出规格：每个贴图角色对应的后缀、显示名、格式、位深、法线朝向与引擎使用提示，
/// 以及材质名的文件名清理。
/// </summary>
public static partial class SingleImagePbrProcessor
{
    /// <summary>
    /// 一张待导出贴图的规格。
    /// </summary>
    internal sealed record ExportItemSpec(
        string RoleKey,            // "baseColor"、"ao"、"metallic" ... 用于按角色匹配导出项。
        string DisplayName,
        string Suffix,
        ImageFileFormat Format,
        bool Is16Bit,
        PbrNormalConvention NormalConvention,
        string EngineUsageHint);

    /// <summary>
    /// 按「目标管线 + 导出格式 + 各角色开关」列出要导出的贴图规格：几张图、各自的文件名后缀 / 格式，
    /// 以及在引擎里该连到哪个槽。
    /// </summary>
    internal static List<ExportItemSpec> RoleSpecBuilder(PbrPipelineExportOptions opts, ImageFileFormat finalFormat)
    {
        // Order is base colour, normal, then packed or separate data maps, then height; plan items
        // and progress steps follow this order.
        var items = new List<ExportItemSpec>(6);

        // 需要 Alpha 通道的打包贴图，若目标格式不支持透明通道则改用 PNG。
        ImageFileFormat alphaFormat = ImageFormatHelper.SupportsAlpha(finalFormat) ? finalFormat : ImageFileFormat.Png;

        if (opts.IncludeBaseColor)
        {
            (string suffix, string name, string hint) = opts.Pipeline switch
            {
                PbrTargetPipeline.UnityStandardMetallic => ("_Albedo", "基础色 (Albedo)", "连到 Unity 材质「Albedo / Base Map」槽（保持 sRGB 勾选）"),
                PbrTargetPipeline.UnityHdrpMaskMap => ("_BaseMap", "基础色 (BaseMap)", "连到 HDRP 材质「Base Map」槽（保持 sRGB 勾选）"),
                _ => ("_BaseColor", "基础色 (BaseColor)", "连到材质「Base Color」槽（保持 sRGB 勾选）")
            };
            items.Add(new ExportItemSpec("baseColor", name, suffix, finalFormat, false,
                PbrNormalConvention.OpenGL, hint));
        }

        if (opts.IncludeNormal)
        {
            // Unity pipelines force OpenGL and Unreal forces DirectX; only the generic pipeline
            // honours StandardMapsNormalConvention.
            PbrNormalConvention nc = opts.Pipeline switch
            {
                PbrTargetPipeline.UnityStandardMetallic => PbrNormalConvention.OpenGL,
                PbrTargetPipeline.UnityHdrpMaskMap => PbrNormalConvention.OpenGL,
                PbrTargetPipeline.UnrealOrm => PbrNormalConvention.DirectX,
                _ => opts.StandardMapsNormalConvention
            };
            items.Add(new ExportItemSpec("normal", "法线贴图 (Normal)", "_Normal", finalFormat, false,
                nc, nc == PbrNormalConvention.OpenGL
                    ? "连到材质「Normal Map」槽（Unity 纹理类型设为 Normal map）"
                    : "连到材质「Normal」槽（UE 已按 DirectX -Y 朝向生成，纹理压缩选 Normalmap）"));
        }

        if (opts.IncludePbrMaps)
        {
            switch (opts.Pipeline)
            {
                case PbrTargetPipeline.UnityStandardMetallic:
                    items.Add(new ExportItemSpec("metallicSmoothness", "金属度+光滑度 (MetallicSmoothness)", "_MetallicSmoothness", alphaFormat, false,
                        PbrNormalConvention.OpenGL, "连到 Unity 材质「Metallic」槽，并取消勾选贴图属性里的 sRGB"));
                    items.Add(new ExportItemSpec("ao", "环境光遮蔽 (Occlusion)", "_Occlusion", finalFormat, false,
                        PbrNormalConvention.OpenGL, "连到 Unity 材质「Occlusion」槽，并取消勾选 sRGB"));
                    break;
                case PbrTargetPipeline.UnityHdrpMaskMap:
                    items.Add(new ExportItemSpec("maskMap", "HDRP 遮罩图 (MaskMap)", "_MaskMap", alphaFormat, false,
                        PbrNormalConvention.OpenGL, "连到 HDRP 材质「Mask Map」槽（R金属/G阴影/B细节0/A光滑），取消勾选 sRGB"));
                    break;
                case PbrTargetPipeline.UnrealOrm:
                    items.Add(new ExportItemSpec("orm", "虚幻复合图 (ORM)", "_ORM", finalFormat, false,
                        PbrNormalConvention.DirectX, "连到 UE 材质 R→AO、G→Roughness、B→Metallic，并在贴图编辑器取消勾选 sRGB"));
                    break;
                default: // 独立全套：AO、粗糙度、金属度分别输出。
                    items.Add(new ExportItemSpec("ao", "环境光遮蔽 (AO)", "_AO", finalFormat, false, PbrNormalConvention.OpenGL, "连到材质 AO 槽（取消勾选 sRGB）"));
                    items.Add(new ExportItemSpec("roughness", "粗糙度 (Roughness)", "_Roughness", finalFormat, false, PbrNormalConvention.OpenGL, "连到材质 Roughness 槽（取消勾选 sRGB）"));
                    items.Add(new ExportItemSpec("metallic", "金属度 (Metallic)", "_Metallic", finalFormat, false, PbrNormalConvention.OpenGL, "连到材质 Metallic 槽（取消勾选 sRGB）"));
                    break;
            }
        }

        if (opts.IncludeHeight)
        {
            // 16-bit is requested only when the option is on and the format can store it;
            // otherwise Is16Bit is false.
            bool sixteen = opts.Height16Bit && ImageFormatHelper.Supports16BitOutput(finalFormat);
            items.Add(new ExportItemSpec("height", "高度 / 置换图 (Height)", "_Height", finalFormat, sixteen,
                PbrNormalConvention.OpenGL, "连到材质 Height / Parallax / Displacement 槽（取消勾选 sRGB）"));
        }

        return items;
    }

    /// <summary>
    /// Returns a file-name-safe material name. Blank input gives "Material", each character in
    /// Path.GetInvalidFileNameChars becomes '_', and leading or trailing dots and spaces are
    /// removed. Example: "a/b. " becomes "a/b.", then "a_b.", then "a_b". A name left empty after
    /// trimming also becomes "Material".
    /// </summary>
    private static string SanitizeMaterialName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Material";
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new(name.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        cleaned = cleaned.Trim('.', ' ');
        return string.IsNullOrWhiteSpace(cleaned) ? "Material" : cleaned;
    }
}
