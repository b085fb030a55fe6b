/*
 * Models the plugins offered for disabling in a project file, with each plugin's status, whether
 * it is missing or mentioned in a log, and its default selection.
 */
namespace BraroLio.Core.ErrorDoctor;

public sealed class UePluginCandidate
{
    public required string Name { get; init; }
    public required string StatusText { get; init; }
    public bool IsMissing { get; init; }
    public bool MentionedInLog { get; init; }
    public bool IsSelectedByDefault { get; init; }
}

public sealed class UeDisablePluginsPlan
{
    public string? ProjectFilePath { get; init; }
    public string? RelativeFilePath { get; init; }
    public string OriginalText { get; init; } = "";
    public IReadOnlyList<UePluginCandidate> Plugins { get; init; } = [];
    public bool HasBom { get; init; }
    public string? BlockedReason { get; init; }
    /// <summary>
    /// Applies only when there is no blocked reason and the plugin list is not empty.
    /// </summary>
    public bool CanApply => string.IsNullOrEmpty(BlockedReason) && Plugins.Count > 0;
}
