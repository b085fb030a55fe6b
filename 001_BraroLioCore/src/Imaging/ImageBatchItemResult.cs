/*
 * Holds one file's batch outcome: its paths, status, and input and output byte sizes.
 */
namespace BraroLio.Core.Imaging;

public sealed record ImageBatchItemResult(
    string SourcePath,
    string OutputPath,
    BatchItemStatus Status,
    long InputBytes,
    long OutputBytes,
    string? Message = null);
