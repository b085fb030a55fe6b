/*
 * Immutable records carry the inputs and outputs of data backup and import: options and a result
 * for creating a backup archive, an inspection summary read before importing, which also holds a
 * space check for the target, import options, and a progress snapshot whose Ratio reports
 * completion.
 */
using System;

namespace BraroLio.Core.Data;

/// <summary>
/// 数据迁移进度
/// </summary>
public sealed record DataTransferProgress(string Phase, int ProcessedFiles, int TotalFiles, long ProcessedBytes, long TotalBytes)
{
    /// <summary>
    /// Byte counts take priority and file counts are the fallback, with 0 when both totals are
    /// zero; clamping keeps the value between 0 and 1. For example, 0 total bytes with 3 of 4 files
    /// gives 0.75, and 150 of 100 bytes gives 1.
    /// </summary>
    public double Ratio => TotalBytes > 0 ? Math.Clamp((double)ProcessedBytes / TotalBytes, 0, 1)
        : TotalFiles > 0 ? Math.Clamp((double)ProcessedFiles / TotalFiles, 0, 1)
        : 0;
}

/// <summary>
/// 创建备份包的选项
/// </summary>
public sealed record DataBackupCreateOptions(
    string RootDirectory,
    string OutputFilePath,
    string? AppVersion = null,
    string? RealImagesDirectory = null);

/// <summary>
/// 创建备份包的结果
/// </summary>
public sealed record DataBackupCreateResult(
    string OutputFilePath,
    long ArchiveBytes,
    DateTimeOffset CreatedAt,
    int AssetCount,
    int ProjectCount,
    int ScreenshotCount,
    int ImageFileCount);

/// <summary>
/// 备份包信息，用于导入前检查
/// </summary>
public sealed record DataBackupInspection(
    string FilePath,
    long ArchiveBytes,
    long UncompressedBytes,
    DateTimeOffset CreatedAt,
    int FormatVersion,
    string AppVersion,
    int AssetCount,
    int ProjectCount,
    int ScreenshotCount,
    int ImageFileCount,
    bool HasDatabase,
    DestinationSpaceCheck TargetSpace);


/// <summary>
/// 导入选项
/// </summary>
public sealed record DataImportOptions(
    string BackupFilePath,
    string TargetRootDirectory,
    string? TargetRealImagesDirectory = null);
