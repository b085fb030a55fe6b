namespace BraroLio.Core.ErrorDoctor;

/// <summary>One match plus its related package groups.</summary>
public sealed class LogDiagnosedMatch
{
    /// <summary>The original match, retained verbatim.</summary>
    public required ErrorDoctorMatch Match { get; init; }

    /// <summary>
    /// Asset paths grouped by package. Empty when the match has no related packages.
    /// </summary>
    public IReadOnlyList<AttributedAssetGroup> RelatedPackages { get; init; } = [];
}
