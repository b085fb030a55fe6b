using System.Text.RegularExpressions;

namespace BraroLio.Core.Import;

/// <summary>
/// 材质（.mat 的 YAML）引用的着色器，以及不用读文件就认得出来的着色器：
/// Unity 内置的，和 URP、HDRP 包里自带的那几个。
/// </summary>
public static class MaterialShader
{
    /// <summary>内置着色器都在这两份内置资源里，按 fileID 区分。</summary>
    private const string BuiltInExtra = "0000000000000000f000000000000000";
    private const string BuiltInDefault = "0000000000000000e000000000000000";

    private static readonly Regex ShaderLine = new(
        @"m_Shader:\s*\{\s*fileID:\s*(-?\d+)\s*(?:,\s*guid:\s*([0-9a-fA-F]{32}))?", RegexOptions.CultureInvariant);

    /// <summary>内置着色器里不分管线的：精灵、UI、无光照、天空盒、字体。</summary>
    private static readonly HashSet<long> NeutralBuiltIns =
    [
        10753, // Sprites/Default
        10770, // UI/Default
        10782, // GUI/Text Shader
        10750, // Unlit/Transparent
        10751, // Unlit/Transparent Cutout
        10752, // Unlit/Texture
        10755, // Unlit/Color
        104, 105, 106, 108, // Skybox/*
    ];

    /// <summary>URP、HDRP 包自带着色器的 guid。</summary>
    private static readonly Dictionary<string, ShaderPipeline> PackageShaders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["933532a4fcc9baf4fa0491de14d08ed7"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Lit
        ["8d2bb70cbf9db8d4da26e15b26e74248"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Simple Lit
        ["650dd9526735d5b46b79224bc6e94025"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Unlit
        ["0ca6dca7396eb48e5849247ffd444914"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Baked Lit
        ["b7839dad95683814aa64166edc107ae2"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Particles/Lit
        ["0406db5a14f94604a8c57ccfbc9f3b46"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Particles/Unlit
        ["69c1f799e772cb6438f56c23efccb782"] = ShaderPipeline.Urp,  // Universal Render Pipeline/Terrain/Lit
        ["6e4ae4064600d784cac1e41a9e6f2e59"] = ShaderPipeline.Hdrp, // HDRP/Lit
        ["c4edd00ff2db5b24391a4fcb1762e459"] = ShaderPipeline.Hdrp, // HDRP/Unlit
    };

    /// <summary>
    /// 材质引用的着色器 (guid, fileID)。着色器引用是空的（fileID 0）或没有 guid 时是 null。
    /// </summary>
    public static (string Guid, long FileId)? Reference(string materialText)
    {
        var match = ShaderLine.Match(materialText);
        if (!match.Success || !match.Groups[2].Success || !long.TryParse(match.Groups[1].Value, out var fileId) || fileId == 0)
        {
            return null;
        }

        return (match.Groups[2].Value.ToLowerInvariant(), fileId);
    }

    /// <summary>
    /// 不用读文件就认得出的着色器：内置的给 BuiltIn 或 Neutral，URP、HDRP 自带的给它的管线。
    /// 认不出时返回 false。
    /// </summary>
    public static bool TryRead(string guid, long fileId, out ShaderPipeline pipeline)
    {
        if (guid.Equals(BuiltInExtra, StringComparison.OrdinalIgnoreCase) || guid.Equals(BuiltInDefault, StringComparison.OrdinalIgnoreCase))
        {
            pipeline = NeutralBuiltIns.Contains(fileId) ? ShaderPipeline.Neutral : ShaderPipeline.BuiltIn;
            return true;
        }

        return PackageShaders.TryGetValue(guid, out pipeline);
    }
}
