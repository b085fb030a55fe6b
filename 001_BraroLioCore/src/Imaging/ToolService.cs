/*
 * Immutable records grouping per-file entries with path, relative path and size under one batch
 * carrying tool identity and creation time.
 */
namespace BraroLio.Core.Imaging;

public sealed record ToolBackupEntry(string OriginalPath, string BackupRelativePath, long SizeBytes);

public sealed record ToolBackupBatch(
    string BatchId,
    string ToolId,
    string ToolDisplayName,
    DateTime CreatedAtUtc,
    string BatchDirectory,
    IReadOnlyList<ToolBackupEntry> Entries);
