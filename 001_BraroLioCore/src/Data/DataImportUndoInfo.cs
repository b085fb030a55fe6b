/*
 * Immutable undo details: snapshot folder and byte size, import time, file name, and previous
 * counts.
 */
namespace BraroLio.Core.Data;

public sealed record DataImportUndoInfo(
    string SnapshotDirectory,
    DateTimeOffset ImportedAt,
    string ImportedFileName,
    int PreviousAssetCount,
    int PreviousProjectCount,
    int PreviousScreenshotCount,
    int PreviousImageFileCount,
    long SnapshotBytes);
