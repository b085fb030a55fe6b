/*
 * Maps render-pipeline kinds to the stored string codes and filters stored codes down to the four
 * known values.
 */
namespace BraroLio.Core.Projects;

/// <summary>
/// 项目选用的渲染管线的字符串编码。
/// </summary>
public static class RenderPipelineCodes
{
    public const string BuiltIn = "builtin";
    public const string Urp = "urp";
    public const string Hdrp = "hdrp";
    public const string Multi = "multi";

    /// <summary>
    /// Kinds without a listed code map to null. Multi has no kind mapping here.
    /// </summary>
    public static string? From(BraroLio.Core.Import.RenderPipelineKind kind) => kind switch
    {
        BraroLio.Core.Import.RenderPipelineKind.BuiltIn => BuiltIn,
        BraroLio.Core.Import.RenderPipelineKind.Urp => Urp,
        BraroLio.Core.Import.RenderPipelineKind.Hdrp => Hdrp,
        _ => null,
    };

    /// <summary>
    /// Exact, case-sensitive match; "URP", null or unknown codes become null.
    /// </summary>
    public static string? Normalize(string? code) => code is
        BuiltIn or Urp or Hdrp or Multi
            ? code
            : null;
}
