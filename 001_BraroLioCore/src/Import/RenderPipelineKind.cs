/*
 * Names the render pipelines a project or asset can use and gives each a display label; Unknown
 * and any other value show as the unknown label.
 */
namespace BraroLio.Core.Import;

/// <summary>Unity 项目或素材用的渲染管线。</summary>
public enum RenderPipelineKind
{
    Unknown,
    BuiltIn,
    Urp,
    Hdrp,
}

public static class RenderPipelineNames
{
    /// <summary>给人看的名字：内置管线写中文，URP、HDRP 写缩写。</summary>
    public static string Of(RenderPipelineKind kind) => kind switch
    {
        RenderPipelineKind.BuiltIn => "内置管线",
        RenderPipelineKind.Urp => "URP",
        RenderPipelineKind.Hdrp => "HDRP",
        _ => "未知管线",
    };
}
