/*
 * Outcome of starting an import; it counts as started only when Problem is null.
 */
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

public sealed record UnityImportStartResult(UnityImportMode Mode, string EditorLabel, EditorProblem? Problem)
{
    public bool Started => Problem == null;
}
