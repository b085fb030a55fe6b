/*
 * Immutable summary of an import: item counts, the backup's creation time, and undo details.
 */
namespace BraroLio.Core.Data;

public sealed record DataImportResult(
    int AssetCount,
    int ProjectCount,
    int ScreenshotCount,
    int ImageFileCount,
    DateTimeOffset BackupCreatedAt,
    DataImportUndoInfo UndoInfo);
