namespace BraroLio.Core.Import.Unity;

/// <summary>Which render pipeline a material's shader belongs to.</summary>
internal static class MaterialShaderPipeline
{
    /// <summary>
    /// Shaders known without reading (built-in, URP and HDRP package shaders) come first, then the
    /// package's own shaders. A shader found in neither sets <paramref name="unresolved"/>. Neutral
    /// shaders, and shaders that fit more than one pipeline, give Unknown.
    /// </summary>
    internal static RenderPipelineKind Resolve(string guid, long fileId, IReadOnlyDictionary<string, ShaderPipeline> packageShaders, out bool unresolved)
    {
        unresolved = false;
        if (MaterialShader.TryRead(guid, fileId, out var known))
        {
            return PinkMaterialScanner.BackPipeline(known);
        }

        if (packageShaders.TryGetValue(guid, out var own))
        {
            return PinkMaterialScanner.BackPipeline(own);
        }

        unresolved = true;
        return RenderPipelineKind.Unknown;
    }
}
