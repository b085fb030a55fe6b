namespace BraroLio.Core.Import;

/// <summary>
/// A mismatched material -- one whose shader pipeline contradicts the
/// project's render pipeline.  "Pink" is Unity's own word for these:
/// rendered with a Standard shader in a URP project they come out bright
/// magenta.
/// </summary>
/// <param name="MaterialPath">project-relative path of the .mat asset</param>
/// <param name="Reason">why the shader deduction landed on that verdict</param>
/// <param name="ShaderPipeline">the pipeline the referenced shader targets</param>
/// <param name="ShaderPath">project-relative path of the referenced .shader</param>
/// <param name="ShaderGuid">the referenced shader's GUID</param>
/// <param name="ShaderFileId">the referenced shader's file id</param>
public sealed record PinkMaterial(
    string MaterialPath,
    PinkReason Reason,
    RenderPipelineKind ShaderPipeline,
    string? ShaderPath,
    string ShaderGuid,
    long ShaderFileId);

/// <summary>A progress tick from a project scan.</summary>
public sealed record PinkScanProgress(string Stage, int Done, int Total, string? CurrentPath = null);

/// <summary>
/// The result of a pink-material scan: what the project is, and which of its
/// materials render pink in it.
/// </summary>
public sealed class PinkMaterialReport
{
    /// <summary>The pipeline the project actually uses.</summary>
    public RenderPipelineKind ProjectPipeline { get; init; }

    /// <summary>A second SRP package sits inactive in Packages/ (exactly one is active).</summary>
    public bool HasInactiveSrpPackage { get; init; }

    /// <summary>Materials found on disk, pink or not.</summary>
    public int MaterialCount { get; init; }

    /// <summary>Materials that could not be read.</summary>
    public int UnreadableCount { get; init; }

    /// <summary>Whether the project has a package cache.</summary>
    public bool HasPackageCache { get; init; }

    /// <summary>Materials in a pink verdict (mismatched shader).</summary>
    public int PinkCount => Materials.Count;

    /// <summary>
    /// This report, with the members of <paramref name="materials"/> dropped
    /// from <see cref="Materials"/>.
    /// </summary>
    public PinkMaterialReport Without(IReadOnlySet<string> materials)
        => materials.Count == 0 ? this : new PinkMaterialReport
        {
            ProjectPipeline = ProjectPipeline,
            HasInactiveSrpPackage = HasInactiveSrpPackage,
            MaterialCount = MaterialCount,
            Materials = Materials.Where(m => !materials.Contains(m.MaterialPath)).ToList(),
            UncertainMaterials = UncertainMaterials,
            UnreadableCount = UnreadableCount,
            HasPackageCache = HasPackageCache,
            UnityPackages = UnityPackages,
            BrokenScripts = BrokenScripts,
            MissingMaterials = MissingMaterials,
        };

    /// <summary>Materials whose shader pipeline contradicts the project's.</summary>
    public IReadOnlyList<PinkMaterial> Materials { get; init; } = Array.Empty<PinkMaterial>();

    /// <summary>Materials the scanner read but could not classify.</summary>
    public IReadOnlyList<string> UncertainMaterials { get; init; } = Array.Empty<string>();

    /// <summary>
    /// .unitypackage blobs sitting in the project folder -- unextracted assets
    /// the scanner cannot see from the materials on disk.
    /// </summary>
    public IReadOnlyList<string> UnityPackages { get; init; } = Array.Empty<string>();

    /// <summary>Broken scripts found in the project.</summary>
    public IReadOnlyList<BrokenScript> BrokenScripts { get; init; } = Array.Empty<BrokenScript>();

    /// <summary>Package code the project references but does not include.</summary>
    public MissingMaterialReport MissingMaterials { get; init; } = MissingMaterialReport.Empty;
}
