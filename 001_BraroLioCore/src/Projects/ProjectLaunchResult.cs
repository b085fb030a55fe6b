namespace BraroLio.Core.Projects;

/// <summary>
/// Outcome of an editor launch attempt.
/// </summary>
public sealed record ProjectLaunchResult(string EditorLabel, EditorProblem Problem)
{
    /// <summary>Whether the editor process started.</summary>
    public bool Succeeded => Problem == null;
}
