/*
 * Models the scripts proposed for removal, each with an owner, a reason and a default selection.
 */
namespace BraroLio.Core.ErrorDoctor;

public sealed class ScriptRemovalCandidate
{
    public required string RelativePath { get; init; }
    public required string OwnerName { get; init; }
    public required string Reason { get; init; }
    public bool IsLikelyUserScript { get; init; }
    public bool IsSelectedByDefault { get; init; }
}

public sealed class ScriptRemovalPlan
{
    public IReadOnlyList<ScriptRemovalCandidate> Candidates { get; init; } = [];
    public string? BlockedReason { get; init; }
    /// <summary>
    /// Applies only when there is no blocked reason and at least one candidate; an empty list
    /// blocks it.
    /// </summary>
    public bool CanApply => string.IsNullOrEmpty(BlockedReason) && Candidates.Count > 0;
}
