using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using BraroLio.Core.Import.Unity;

namespace BraroLio.Core.Import;

/// <summary>What a shader looks like, from two sides. The two can disagree (the smart-watch robot is a
/// transparency-test card whose own shader says opaque); both the editor's shader-family panel and the
/// plain look-guess program we run on the template side read from here.</summary>
public sealed record MaterialLook(
    GuessedLighting Lighting,
    GuessedSurface? Surface,
    double? Smoothness = null,
    bool Particle = false);

/// <summary>Guesses a <see cref="MaterialLook"/> for a material this editor has not seen before, from
/// whatever files the folder carries.</summary>
public static class MaterialLookGuess
{
    // The lighting word: does the shader take part in lighting? The picture's own tags say so, whatever
    // package it came from (vendored copies of SRP packages carry no manifest at all, so tags it is);
    // built-in shaders have none, but their own names give the answer.
    private static readonly Regex LitSigns = new(
        """#pragma\s+surface\b|"LightMode"\s*=\s*"(ForwardBase|ForwardAdd|Deferred|GBuffer|Forward)"|\b(GetMainLight|UniversalFragmentPBR|UniversalFragmentBlinnPhong|_LightColor0|LightLoop)\b|Lighting\.hlsl|Lit\.hlsl|UnityPBSLighting\.cginc""",
        RegexOptions.Compiled);

    /// <summary>The surface word when the source says one plainly: a Blend line outside a pass's parameter
    /// list, or a "Queue" tag. Opaque gets no word of its own (it is the absence of one). A Blend inside
    /// square brackets is a property's own list of options, never what the shader does.</summary>
    private static readonly Regex BlendRegex =
        new(@"\bBlend\s+(\[?\w+\]?)\s+(\[?\w+\]?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex QueueRegex =
        new("\"Queue\"\\s*=\\s*\"(\\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The look, read off a shader's own words. Used when the shader was compiled from source whose
    /// surface keyword is present; a folder that only carries the shader's own data and files (a cleaned-up
    /// repack) answers from <see cref="GraphDocument"/> instead.</summary>
    public static MaterialLook FromShaderSource(string source)
    {
        // Comments first, or the option names a spelled-out surface keyword makes look like other
        // options (in a kept-words cginc these are spelled-out names of real constants, so the words
        // below would each read as a setting that is on).
        string text = Regex.Replace(source, @"//[^\n]*|/\*.*?\*/", "", RegexOptions.Singleline);
        // A single lighting sign anywhere in the stripped text makes the shader Lit.
        GuessedLighting lighting = LitSigns.IsMatch(text) ? GuessedLighting.Lit : GuessedLighting.Unlit;
        GuessedSurface? surface = null;
        Match blend = BlendRegex.Match(text);
        // The bracketed form is a real Unity ShaderLab property option list, nowhere else: a surface
        // shader's "Blend [_SrcBlend] [_DstBlend]" outcome variant is the same textual shape but means
        // per platform, not this shader.
        bool isPropertyList = blend.Success && blend.Groups[1].Value.StartsWith('[');
        // Only the first Blend line counts. "Blend Off" leaves the surface unset so the queue can
        // decide, and "One Zero" reads as Opaque.
        if (blend.Success && !isPropertyList)
        {
            string factor = blend.Groups[1].Value.ToLowerInvariant();
            // A bracketed destination alone, such as "One [_DstBlend]", is not a property list
            // here and falls to Fade.
            string dst = blend.Groups[2].Value.ToLowerInvariant();
            surface = factor == "off"
                ? null
                : dst == "one" ? GuessedSurface.Additive
                : dst == "zero" ? GuessedSurface.Opaque
                : GuessedSurface.Fade;
        }
        // A property-list Blend also blocks the queue fallback, so such a shader keeps no surface
        // word.
        if (surface is null && !isPropertyList)
        {
            var queue = QueueRegex.Match(text);
            if (queue.Success)
            {
                // Only Transparent and AlphaTest carry a word; Geometry and any other queue stay
                // null, since opaque is the absence of one.
                surface = queue.Groups[1].Value.ToLowerInvariant() switch
                {
                    "transparent" => GuessedSurface.Fade,
                    "alphatest" => GuessedSurface.Cutout,
                    _ => null,
                };
            }
        }

        return new MaterialLook(lighting, surface);
    }

    /// <summary>The look from the imported shader itself: its data and names alone know every --Unity
    /// copy-- of URP Lit, so no source is ever needed to read the two words on it.</summary>
    internal static MaterialLook FromData(GraphDocument data)
    {
        // A target with a Lit or Unlit SubTarget is preferred over the first active one; with no active targets the
        // look is Lit with no surface.
        GraphTarget? pass = data.ActiveTargets.FirstOrDefault(pass => GraphDocument.SubTargetKind(pass) is not null)
            ?? data.ActiveTargets.FirstOrDefault();
        if (pass is null)
            return new MaterialLook(GuessedLighting.Lit, null);
        GuessedLighting lighting = GraphDocument.SubTargetKind(pass) == SubTargetLighting.Lit ? GuessedLighting.Lit : GuessedLighting.Unlit;
        GraphSettings targetData = data.Settings(pass);
        // When materials may override the target, the surface belongs to each material, so none is
        // guessed here.
        if (targetData.AllowMaterialOverride)
            return new MaterialLook(lighting, null);
        // SurfaceType 1 gives Additive when AlphaMode is 2 and Fade otherwise; any other
        // SurfaceType gives Cutout with alpha clip and Opaque without.
        GuessedSurface surface =
            targetData.SurfaceType == 1 ? (targetData.AlphaMode == 2 ? GuessedSurface.Additive : GuessedSurface.Fade) :
            targetData.AlphaClip ? GuessedSurface.Cutout : GuessedSurface.Opaque;
        return new MaterialLook(lighting, surface);
    }

    /// <summary>The one shader a folder does not carry, but whose every word is right there in the material:
    /// URP's Unlit ships only as source, so recognising ours by its file id is the whole story.</summary>
    internal static MaterialLook? FromKnownGuid(string guid) => guid.ToLowerInvariant() switch
    {
        // Both copies of Unlit: Unity's, and a repack's kept word inside its shader's own name.
        "650dd9526735d5b46b79224bc6e94025" or "c4edd00ff2db5b24391a4fcb1762e459" =>
            new MaterialLook(GuessedLighting.Unlit, null),
        "0406db5a14f94604a8c57ccfbc9f3b46" => new MaterialLook(GuessedLighting.Unlit, null),
        // The two copies of Lit, Unity's own and its repack's.
        "b7839dad95683814aa64166edc107ae2" or "8516d7a69675844a7a0b7095af7c46af" =>
            new MaterialLook(GuessedLighting.Lit, null),
        _ => null,
    };
}

/// <summary>
/// Free space that cannot be read counts as fitting, and a known figure must leave 1 GiB beyond the
/// need, so 500 MiB needed fits only with at least 1.5 GiB free.
/// </summary>
public sealed record MergeSpaceCheck(long NeededBytes, long? FreeBytes, string? DriveName)
{
    // A plan that would leave the source drive (or the output's) nearly full is one the first use can
    // break outright (a save has nowhere to write at all).
    public bool Fits => FreeBytes is not { } free || free >= NeededBytes + 1024L * 1024 * 1024;
}
