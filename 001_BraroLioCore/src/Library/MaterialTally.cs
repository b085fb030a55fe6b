using System.Text.RegularExpressions;
using BraroLio.Core.Import;

namespace BraroLio.Core.Library;

/// <summary>
/// 从一个 Unity .mat 文件判断它用的渲染管线：先看它引用的着色器（内置着色器、URP/HDRP 自带着色器、
/// 包里已认出管线的着色器），认不出时再看材质属性名。
/// </summary>
public static class MaterialTally
{
    /// <summary>Larger files are not materials worth reading.</summary>
    private const long MaxMaterialBytes = 1024 * 1024;

    private const string BuiltInShaderGuid = "0000000000000000f000000000000000";

    /// <summary>GUIDs of the shaders that ship with URP and HDRP (Lit, Simple Lit, Unlit…).</summary>
    private static readonly Dictionary<string, RenderPipelineKind> PackageShaderGuids = new(StringComparer.OrdinalIgnoreCase)
    {
        ["933532a4fcc9baf4fa0491de14d08ed7"] = RenderPipelineKind.Urp,
        ["8d2bb70cbf9db8d4da26e15b26e74248"] = RenderPipelineKind.Urp,
        ["650dd9526735d5b46b79224bc6e94025"] = RenderPipelineKind.Urp,
        ["0406db5a14f94604a8c57ccfbc9f3b46"] = RenderPipelineKind.Urp,
        ["6e4ae4064600d784cac1e41a9e6f2e59"] = RenderPipelineKind.Hdrp,
        ["c4edd00ff2db5b24391a4fcb1762e459"] = RenderPipelineKind.Hdrp,
    };

    private static readonly Regex ShaderReference = new(@"m_Shader:\s*\{[^}]*guid:\s*([0-9a-fA-F]{32})", RegexOptions.CultureInvariant);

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

        if (ShaderReference.Match(text) is { Success: true } match)
        {
            shaderGuid = match.Groups[1].Value;
            if (shaderGuid.Equals(BuiltInShaderGuid, StringComparison.OrdinalIgnoreCase))
            {
                return RenderPipelineKind.BuiltIn;
            }

            if (PackageShaderGuids.TryGetValue(shaderGuid, out var known))
            {
                return known;
            }

            if (shaders.TryGetValue(shaderGuid, out var pipeline) && Kind(pipeline) is var kind && kind != RenderPipelineKind.Unknown)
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

    /// <summary>A shader that serves exactly one pipeline names it; neutral or mixed ones name none.</summary>
    private static RenderPipelineKind Kind(ShaderPipeline pipeline) => pipeline switch
    {
        ShaderPipeline.BuiltIn => RenderPipelineKind.BuiltIn,
        ShaderPipeline.Urp => RenderPipelineKind.Urp,
        ShaderPipeline.Hdrp => RenderPipelineKind.Hdrp,
        _ => RenderPipelineKind.Unknown,
    };
}
