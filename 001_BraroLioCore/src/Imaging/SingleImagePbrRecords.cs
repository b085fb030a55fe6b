/*
 * Records the outcome of a PBR export: each written file's role, path, size and engine hint, plus
 * the run's overall status.
 */
namespace BraroLio.Core.Imaging;

public sealed record PbrExportedFileResult(
    string MapRoleKey,
    string DisplayName,
    string FilePath,
    long OutputBytes,
    string EngineUsageHint);

public sealed record PbrPipelineExportResult(
    bool Succeeded,
    IReadOnlyList<PbrExportedFileResult> Files,
    ToolBackupBatch BackupBatch,
    bool WasCancelled,
    string? ErrorMessage = null);
