/*
 * Lists choices for changing a project file's association, keeping its original text, its current
 * association and whether it had a BOM.
 */
namespace BraroLio.Core.ErrorDoctor;

public sealed record UeAssociationOption(string VersionKey, string DisplayName, string ExecutablePath, bool IsRecommended);

public sealed class UeAssociationPlan
{
    public string? ProjectFilePath { get; init; }
    public string? RelativeFilePath { get; init; }
    public string OriginalText { get; init; } = "";
    public string CurrentAssociation { get; init; } = "";
    public IReadOnlyList<UeAssociationOption> Options { get; init; } = [];
    public bool HasBom { get; init; }
    public string? BlockedReason { get; init; }
    /// <summary>
    /// Applies only when there is at least one option and no blocked reason.
    /// </summary>
    public bool CanApply => string.IsNullOrEmpty(BlockedReason) && Options.Count > 0;
}
