/*
 * Immutable models for one planned text-file edit, which holds the original and new text plus
 * flags that decide whether it may be applied, and for the outcome of applying it.
 */
using BraroLio.Core.Import;

namespace BraroLio.Core.ErrorDoctor;

public sealed class ErrorDoctorTextEditPlan
{
    public required string ActionKey { get; init; }
    public required string Title { get; init; }
    public required string BackupTitle { get; init; }
    public required string RelativeFilePath { get; init; }
    public required string Summary { get; init; }
    public required string BeforeLabel { get; init; }
    public required string AfterLabel { get; init; }
    public required string OriginalText { get; init; }
    public required string NewText { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    public bool HasBom { get; init; }
    public bool AlreadySatisfied { get; init; }
    public string? AlreadySatisfiedReason { get; init; }
    public string? BlockedReason { get; init; }
    public string? UpdatedUeAssociation { get; init; }
    /// <summary>
    /// Applies only when the edit is not already in place and no blocked reason is set; a null or
    /// empty reason both count as unset.
    /// </summary>
    public bool CanApply => !AlreadySatisfied && string.IsNullOrEmpty(BlockedReason);
}

public sealed record ErrorDoctorFixApplyResult(
    ImportBackupRecord? Record,
    bool ChangedSincePlan,
    string? Failure,
    string? UpdatedUeAssociation = null)
{
    /// <summary>
    /// Succeeds only with a backup record, no change since planning, and a null or empty failure
    /// message.
    /// </summary>
    public bool Succeeded => Record is not null && !ChangedSincePlan && string.IsNullOrEmpty(Failure);
}
