/*
 * Declares internal types for Unity project handling: render pipeline flags, identifiers for
 * legacy features, shader families, a lighting model and a six-element inline buffer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace BraroLio.Core.Platform;

/// <summary>
/// Each member is one bit, so values combine with |; for example, Urp | Hdrp is 2 | 4 = 6. None is
/// 0, which HasFlag reports as set on any value.
/// </summary>
[Flags]
internal enum RenderPipelines {
	None = 0,
	BuiltIn = 1 << 0,
	Urp = 1 << 1,
	Hdrp = 1 << 2,
	Neutral = 1 << 3,
}

internal static class LegacyFeatureIds {
	public const string OldInput = "old-input";
	public const string OnRenderImage = "on-render-image";
	public const string GuiText = "gui-text";
	public const string CrossPlatformInput = "cross-platform-input";
	public const string PostProcessingV1 = "post-processing-v1";
	public const string PostProcessingV2 = "post-processing-v2";
	public const string NavMeshComponents = "navmesh-components";
	public const string SplatPrototype = "splat-prototype";
	public const string OldRenderFeature = "old-render-feature";
	public const string ProBuilder2 = "probuilder2";
	public const string Experimental2DLights = "experimental-2d";
	public const string Lwrp = "lwrp";
	public const string NewtonsoftDll = "newtonsoft-dll";
}

internal enum ShaderFamily {
	Lit,
	LitFade,
	LitCutout,
	Unlit,
	ParticleBlend,
	ParticleLit,
	Terrain,
	Tree,
	TreeLeaves,
	SpeedTree7,
	SpeedTree7Billboard,
	SpeedTree8,
	Ui,
	Sprite,
}

internal enum LightingModel { Lit, Unlit, }

/// <summary>
/// InlineArray(6) repeats the single field six times in place, giving fixed storage for six T
/// without a heap array. The struct must keep exactly one instance field.
/// </summary>
[StructLayout (LayoutKind.Auto)]
[InlineArray (6)]
internal struct InlineArray6<T> {
	private T _element0;
}
