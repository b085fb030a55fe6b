/*
 * Chooses whether an import's backup runs automatically, asks because it is large, or asks because
 * the backup drive lacks room. The ForUnity overloads and ForFiles gather sizes and a project root
 * and pass them to Decide, which reads free space through a replaceable probe that defaults to
 * DriveFree.
 */
using System;
using System.IO;

namespace BraroLio.Core.Import;

public sealed record BackupSpaceCheck(BackupDecision Decision, long BackupBytes, long? FreeBytes, string DriveName);

public static class ImportBackupSpace
{
    /// <summary>
    /// Changed bytes above 1 GiB turn an automatic backup into a question.
    /// </summary>
    public const long LargeBackupBytes = 1L << 30;
    /// <summary>
    /// 1 GiB kept free on top of the backup itself.
    /// </summary>
    public const long ReserveBytes = 1L << 30;

    public static string RecordDriveName { get => UnityImportChecker.DriveOf(ImportBackupStore.Root); }

    public static BackupSpaceCheck ForUnity(UnityImportPlan plan, ImportCheckReport report, Func<string, long?>? freeSpace = null) =>
        Decide(plan.BackupBytes, plan.ChangedCount, plan.ChangedBytes, ImportBackupStore.Root, report.Project.Root, report.BytesToWrite, freeSpace ?? DriveFree);

    public static BackupSpaceCheck ForUnity(UnityImportPlan plan, IReadOnlyList<ImportCheckReport> reports, Func<string, long?>? freeSpace = null) =>
        Decide(plan.BackupBytes, plan.ChangedCount, plan.ChangedBytes, ImportBackupStore.Root, reports[0].Project.Root, reports.Sum(r => r.BytesToWrite), freeSpace ?? DriveFree);

    public static BackupSpaceCheck ForFiles(long bytes, int count, string projectRoot, Func<string, long?>? freeSpace = null) =>
        Decide(bytes, count, bytes, ImportBackupStore.Root, projectRoot, 0, freeSpace ?? DriveFree);

    public static BackupSpaceCheck Decide(
        long backupBytes, int changedCount, long changedBytes, string backupFolder, string projectRoot, long importBytes, Func<string, long?> freeSpace)
    {
        var free = freeSpace(backupFolder);
        var drive = UnityImportChecker.DriveOf(backupFolder);
        // With nothing changed, the answer is Automatic whatever the free space.
        if (changedCount == 0) return new BackupSpaceCheck(BackupDecision.Automatic, backupBytes, free, drive);
        // Example: a 2 GiB backup and a 1 GiB import on one volume need 2 + 1 + 2×1 = 5 GiB.
        var needed = backupBytes + ReserveBytes + (SameVolume(backupFolder, projectRoot) ? importBytes * 2 : 0);
        // Null free space means unknown, so this check is skipped.
        if (free is long value && value < needed) return new BackupSpaceCheck(BackupDecision.AskNoSpace, backupBytes, free, drive);
        return new BackupSpaceCheck(changedBytes > LargeBackupBytes ? BackupDecision.AskLarge : BackupDecision.Automatic, backupBytes, free, drive);
    }

    internal static bool SameVolume(string a, string b)
    {
        try
        {
            // Only the path roots are compared, ignoring case, and any listed exception counts as
            // different volumes.
            return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return false; }
    }

    private static long? DriveFree(string folder)
    {
        try
        {
            var drive = Path.GetPathRoot(Path.GetFullPath(folder));
            // Null reports free space as unknown.
            return string.IsNullOrEmpty(drive) ? null : new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }
}
