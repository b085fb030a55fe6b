/*
 * Decides whether a ShaderGraph document can go to a target render pipeline: it returns a
 * rejection reason, or null when compatible. The public Mismatch screens the active targets first.
 * The private recursive overload then checks pipeline-only node types, then custom function code
 * (inline, or loaded by GUID through the caller's readByGuid delegate), then subgraphs loaded and
 * parsed the same way, up to MaxDepth levels deep. Custom function code is classified by
 * IsOtherPipelineSpecific using the regexes below. The first failing check returns at once, so
 * only one reason is ever reported.
 */
using System.Text.RegularExpressions;
using BraroLio.Core.Import;
using BraroLio.Core.Import.Unity;

namespace BraroLio.Core.Services;

/// <summary>
/// ShaderGraph 装桶前的管线判定：图里启用的目标、节点、自定义函数和子图都要对得上目标管线。
/// </summary>
internal static class ShaderGraphRenderPipelineGuard
{
    /// <summary>
    /// Top graph is depth 0; the check runs inside the subgraph loop, so a graph at depth 8 is
    /// still checked for nodes and functions but is rejected only if it has subgraphs.
    /// </summary>
    private const int MaxDepth = 8;

    // URP 独有：URP 着色器的 HLSL 包在 Packages/com.unity.render-pipelines.universal 里，
    // 函数名也是 URP 独有的，正则直接认。
    private static readonly Regex UrpOnly = new(
        @"\b(GetMainLight|GetAdditionalLight|GetAdditionalLightsCount|GetAdditionalPerObjectLight|" +
        @"MainLightRealtimeShadow|AdditionalLightRealtimeShadow|TransformWorldToShadowCoord|" +
        @"GetShadowCoord|SampleSH|SampleSceneDepth|SampleSceneColor|SampleSceneNormals|" +
        @"UniversalFragmentPBR|UniversalFragmentBlinnPhong|LightingPhysicallyBased|LightingLambert|" +
        @"LightingSpecular|InitializeBRDFData|GetVertexPositionInputs|GetVertexNormalInputs|" +
        @"_MainLightPosition|_MainLightColor|_AdditionalLights\w*|MixRealtimeAndBakedGI|" +
        @"GlobalIllumination)\b|render-pipelines\.universal",
        RegexOptions.Compiled);

    // HDRP 独有：包在 Packages/com.unity.render-pipelines.high-definition 里。
    private static readonly Regex HdrpOnly = new(
        @"\b(GetCurrentExposureMultiplier|GetInverseCurrentExposureMultiplier|SampleCameraColor|" +
        @"SampleCustomColor|SampleCustomDepth|_ColorPyramidTexture|LOAD_TEXTURE2D_X|" +
        @"SAMPLE_TEXTURE2D_X|_DirectionalLightDatas|_DirectionalLightCount)\b|" +
        @"render-pipelines\.high-definition",
        RegexOptions.Compiled);

    // 内置独有：CGPROGRAM 里直接引 UnityCG.cginc 之类，正则认不到语义，只能认内置专属的名字。
    private static readonly Regex BuiltInOnly = new(
        @"\b(_LightColor0|_WorldSpaceLightPos0|ShadeSH9|UnityObjectToClipPos|UnityObjectToWorldNormal|" +
        @"UnityWorldSpaceLightDir|UNITY_LIGHT_ATTENUATION|LIGHT_ATTENUATION|SHADOW_ATTENUATION)\b|" +
        @"UnityCG\.cginc|Lighting\.cginc|AutoLight\.cginc|UnityPBSLighting\.cginc",
        RegexOptions.Compiled);

    // 自己按条件分支了的，就放它过。
    private static readonly Regex PipelineGuard = new(
        @"\b(BUILTIN_TARGET_API|UNIVERSAL_PIPELINE_CORE_INCLUDED|UNIVERSAL_LIGHTING_INCLUDED)\b",
        RegexOptions.Compiled);

    /// <returns>拒收原因；兼容就回 null。</returns>
    /// <param name="readByGuid">GUID 读包内文件正文，读不到回 null。</param>
    public static string? Mismatch(GraphDocument document, RenderPipelineKind target,
        Func<string, string?> readByGuid)
    {
        // Null when there are no active targets, or when every active target is already on the
        // target pipeline. Only the first case is rejected.
        var other = document.ActiveTargets.FirstOrDefault(t => t.Pipeline != target);
        // If every active target is already on the target pipeline, the graph is accepted here,
        // and nodes, functions and subgraphs are never inspected.
        if (other == null)
            return document.ActiveTargets.Any() ? null : "图里没有启用任何目标";

        // Reached only when some active target is on another pipeline; if no active target maps to
        // a sub-target kind, the message names the sub-target of the first off-pipeline target.
        if (document.ActiveTargets.All(t => !GraphDocument.SubTargetKind(t).HasValue))
            return $"是{SubTargetLabel(other.SubTarget)}类型的图，{PipelineLabel(target)}里没有对应的";

        // Deep inspection starts at depth 0 on the top graph.
        return Mismatch(document, target, readByGuid, 0);
    }

    private static string? Mismatch(GraphDocument document, RenderPipelineKind target,
        Func<string, string?> readByGuid, int depth)
    {
        // Any entry at all rejects, and the first one is named in the message.
        var render = document.PipelineNodeTypes().FirstOrDefault();
        if (render != null)
            return $"用了只有 URP / HDRP 才有的节点（{render}）";

        foreach (var placement in document.CustomFunctions())
        {
            // The inline body is used unless the placement references a file.
            string? body = placement.Body;
            if (placement.FileGuid != null)
            {
                // An empty GUID counts as not found without calling the delegate; a non-null
                // FileGuid always replaces the inline body, so a missing file rejects even when
                // inline code exists.
                body = placement.FileGuid.Length == 0 ? null : readByGuid(placement.FileGuid);
                if (body == null) return "自定义函数引用的代码文件找不到";
            }
            // A placement with neither a file nor an inline body stays null and is skipped.
            if (body is not null && IsOtherPipelineSpecific(body, target))
                return "自定义函数里用了别的管线才有的光照、阴影函数";
        }

        foreach (var subguid in document.SubgraphGuids())
        {
            if (depth >= MaxDepth) return "子图套得太深";
            // A null read becomes a null subgraph without calling Parse.
            string? body = readByGuid(subguid);
            var subgraph = body is null ? null : GraphDocument.Parse(body);
            // A null body means the subgraph was not found. A body that Parse cannot read gets
            // the "too old" reason.
            if (subgraph is null)
                return body is null ? "用到的子图找不到" : "用到的子图格式太老，读不懂";

            // A subgraph's reason is passed up unchanged, so the message does not say which
            // subgraph failed.
            var verdict = Mismatch(subgraph, target, readByGuid, depth + 1);
            if (verdict != null) return verdict;
        }
        return null;
    }

    /// <summary>这段着色器源码独占了另一条管线的写法就是 true。</summary>
    internal static bool IsOtherPipelineSpecific(string hlsl, RenderPipelineKind target)
    {
        // Any guard macro name anywhere turns off every check, the HDRP one included.
        if (PipelineGuard.IsMatch(hlsl)) return false;

        // HDRP names reject for every target. Example: UnityObjectToClipPos is rejected for Urp
        // but not for BuiltIn. Any other target kind rejects all unguarded code.
        return HdrpOnly.IsMatch(hlsl) || target switch
        {
            RenderPipelineKind.BuiltIn => UrpOnly.IsMatch(hlsl),
            RenderPipelineKind.Urp => BuiltInOnly.IsMatch(hlsl),
            _ => true,
        };
    }

    /// <summary>
    /// Other kinds take RenderPipelineNames.Of with a trailing space appended.
    /// </summary>
    private static string PipelineLabel(RenderPipelineKind kind) =>
        kind == RenderPipelineKind.BuiltIn ? "内置管线" : RenderPipelineNames.Of(kind) + " ";

    /// <summary>
    /// Checks are ordinal, so case-sensitive, and run in order with the first hit winning: a name
    /// containing both Sprite and Decal gets the sprite label; no hit gives the generic label.
    /// </summary>
    private static string SubTargetLabel(string subTarget) =>
        subTarget.Contains("Sprite", StringComparison.Ordinal) ? "精灵"
        : subTarget.Contains("Decal", StringComparison.Ordinal) ? "贴花"
        : subTarget.Contains("Fullscreen", StringComparison.Ordinal) ? "全屏效果"
        : subTarget.Contains("Canvas", StringComparison.Ordinal) ? "界面"
        : subTarget.Contains("Terrain", StringComparison.Ordinal) ? "地形"
        : "特殊";
}
