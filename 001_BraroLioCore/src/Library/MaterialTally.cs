using BraroLio.Core.Import;
using BraroLio.Core.Import.Unity;

namespace BraroLio.Core.Library;

/// <summary>
/// 从一个 Unity .mat 文件判断它用的渲染管线：先看它引用的着色器（内置着色器、URP/HDRP 自带着色器、
/// 包里已认出管线的着色器），认不出时再看材质属性名。
/// </summary>
public static class MaterialTally
{
    /// <summary>Larger files are not materials worth reading.</summary>
    private const long MaxMaterialBytes = 1024 * 1024;

    /// <param name="materialPath">.mat 文件的完整路径。</param>
    /// <param name="size">文件大小；过大或为 0 的不读。</param>
    /// <param name="shaders">包里着色器的 GUID 或名字 → 它的管线。</param>
    /// <param name="shaderGuid">材质引用的着色器 GUID，读不出时为 null。</param>
    public static RenderPipelineKind ByMaterialFile(string materialPath, long size, IReadOnlyDictionary<string, ShaderPipeline> shaders, out string? shaderGuid)
    {
        shaderGuid = null;
        if (size <= 0 || size > MaxMaterialBytes)
        {
            return RenderPipelineKind.Unknown;
        }

        string text;
        try
        {
            text = File.ReadAllText(materialPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return RenderPipelineKind.Unknown;
        }

        if (MaterialShader.Reference(text) is { } reference)
        {
            // Unity's built-in shaders and those that ship with URP and HDRP are known without a
            // file; the neutral built-ins (sprites, UI, unlit, skybox) name no pipeline.
            shaderGuid = reference.Guid;
            var kind = MaterialShaderPipeline.Resolve(reference.Guid, reference.FileId, shaders, out _);
            if (kind != RenderPipelineKind.Unknown)
            {
                return kind;
            }
        }

        // Property names tell the families apart when the shader is a custom one.
        if (text.Contains("_HdrpVersion", StringComparison.Ordinal) || text.Contains("_BaseColorMap", StringComparison.Ordinal))
        {
            return RenderPipelineKind.Hdrp;
        }

        if (text.Contains("_BaseMap", StringComparison.Ordinal) && text.Contains("_Surface", StringComparison.Ordinal))
        {
            return RenderPipelineKind.Urp;
        }

        return text.Contains("_MainTex", StringComparison.Ordinal) && text.Contains("_Glossiness", StringComparison.Ordinal)
            ? RenderPipelineKind.BuiltIn
            : RenderPipelineKind.Unknown;
    }
}
