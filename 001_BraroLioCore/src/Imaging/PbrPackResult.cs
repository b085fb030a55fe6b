/*
 * Immutable outcome of a PBR pack: success, output file, size, dimensions, bit depth, backup batch
 * and optional error.
 */
namespace BraroLio.Core.Imaging;

public sealed record PbrPackResult(
    bool Succeeded,
    string OutputPath,
    long OutputBytes,
    int Width,
    int Height,
    int BitsPerChannel,
    ToolBackupBatch BackupBatch,
    string? ErrorMessage = null);
