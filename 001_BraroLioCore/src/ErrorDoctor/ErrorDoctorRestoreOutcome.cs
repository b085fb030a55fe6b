/*
 * Records that pair a restore result with an optional updated association, and that describe an
 * action's resolved state and display texts.
 */
namespace BraroLio.Core.ErrorDoctor;

public sealed record ErrorDoctorRestoreOutcome(
    BraroLio.Core.Import.ImportRestoreResult RestoreResult,
    string? UpdatedUeAssociation = null);

public sealed record ErrorDoctorActionResolution(
    bool IsResolvedInProject,
    string? BadgeText,
    string? DetailText,
    string? ButtonText,
    bool CanStillInvoke);
