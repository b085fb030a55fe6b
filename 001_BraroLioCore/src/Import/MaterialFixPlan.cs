using System;
using System.Collections.Generic;
using System.Linq;
using BraroLio.Core.Data;

namespace BraroLio.Core.Import;

/// <summary>
/// A plan of edits to the project's own content: .mat files, shader graphs, the package
/// manifest and scenes.
/// </summary>
public sealed class MaterialFixPlan
{
    public RenderPipelineKind Target { get; init; }

    /// <summary>Material files to rewrite, one entry each.</summary>
    public IReadOnlyList<MaterialFixItem> Items { get; init; } = Array.Empty<MaterialFixItem>();

    /// <summary>Shader graph files to rewrite, each with the materials that use it.</summary>
    public IReadOnlyList<GraphFixItem> Graphs { get; init; } = Array.Empty<GraphFixItem>();

    /// <summary>Files skipped, with the reason — shown in the plan, not swallowed.</summary>
    public IReadOnlyList<MaterialFixSkip> Skipped { get; init; } = Array.Empty<MaterialFixSkip>();

    /// <summary>
    /// Defaults to an empty set, so it is never null.
    /// </summary>
    public IReadOnlySet<string> MissingGuids { get; init; } = new HashSet<string>();

    /// <summary>The replacement package manifest, or null when it needs no change.</summary>
    public ManifestFix? Manifest { get; init; }

    /// <summary>
    /// Each graph adds every material that uses it. For example, 3 material items plus graphs used
    /// by 2 and 4 materials gives 9.
    /// </summary>
    public int MaterialCount => Items.Count + Graphs.Sum(d => d.Materials.Count);

    /// <summary>Scenes to rewrite.</summary>
    public IReadOnlyList<SceneFixItem> Scenes { get; init; } = Array.Empty<SceneFixItem>();

    /// <summary>
    /// Zero when the plan has no scenes.
    /// </summary>
    public int ObjectCount => Scenes.Sum(d => d.ObjectCount);
    /// <summary>
    /// Total scene length, summed as a long; zero when there are no scenes.
    /// </summary>
    public long SceneBytes => Scenes.Sum(d => d.Length);

    /// <summary>The same plan without the scene edits.</summary>
    public MaterialFixPlan WithoutScenes() => new MaterialFixPlan { Target = Target, Items = Items, Graphs = Graphs, Manifest = Manifest, Skipped = Skipped };

    /// <summary>
    /// LooksDifferent splits Items, so each item is in exactly one of Swapped or Guessed.
    /// </summary>
    public IReadOnlyList<MaterialFixItem> Swapped => Items.Where(d => !d.LooksDifferent).ToList();
    public IReadOnlyList<MaterialFixItem> Guessed => Items.Where(d => d.LooksDifferent).ToList();

    /// <summary>
    /// Every keyword the swap would drop, across the swapped materials, with how often it
    /// appears, most frequent first.
    /// </summary>
    public IReadOnlyList<(string Keyword, int Count)> NotCarried => Swapped
        .SelectMany(d => d.NotCarried)
        .GroupBy(d => d)
        .Select(d => (d.Key, d.Count()))
        .OrderByDescending(d => d.Item2)
        .ToList();

    /// <summary>
    /// Distinct names in first-seen order, which is what lists the shaders the swap moves to.
    /// </summary>
    public IReadOnlyList<string> TargetShaders => Swapped.Select(d => d.ToShader).Distinct().ToList();
    public IReadOnlyList<string> GuessedShaders => Guessed.Select(d => d.ToShader).Distinct().ToList();

    /// <summary>Every file the plan would rewrite, with its original and new text.</summary>
    internal IEnumerable<(string RepresentativeFile, string OriginalText, string NewText)> Edits =>
        Items.Select(d => (d.MaterialPath, d.OriginalText, d.NewText))
            .Concat(Graphs.Select(d => (d.GraphPath, d.OriginalText, d.NewText)))
            .Concat(Manifest == null ? Array.Empty<(string, string, string)>()
                : new[] { (ManifestPath, Manifest.OriginalText, Manifest.NewText) });

    /// <summary>
    /// Relative path that Edits reports as the manifest's file.
    /// </summary>
    public const string ManifestPath = "Packages/manifest.json";
}
