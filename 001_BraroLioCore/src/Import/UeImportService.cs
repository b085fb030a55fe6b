/*
 * Copies checked Unreal assets into a project so the import can be undone. Backup runs first and
 * writes a record of the files to add and the folders that will be created. Copy then writes each
 * file that differs from the project. Before overwriting a project file, it moves the old one into
 * the record's backup folder, and it adds any new paths it meets along the way. Finish saves the
 * record if it changed. BlockReason returns a message for conditions that stop an import, or null.
 */
using BraroLio.Core.Cleanup;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

/// <summary>
/// 把体检过的 UE 素材直接复制进项目的 Content。先写导入记录，再复制；
/// 要替换的旧文件挪进项目的 Saved/BraroLio 里，还原时挪回去，新增的放进回收站。
/// </summary>
public static class UeImportService
{
    /// <summary>项目关联的引擎打不开素材里的某些文件（新版本保存的）。</summary>
    public static bool CannotOpen(UeImportCheckReport report)
        => report.Project.EngineVersion is { } engine
           && report.Entries.Any(e => e.Version is { Unversioned: false } v && !UeEngineVersions.CanOpen(engine, v));

    /// <summary>现在不能导入的原因；null = 可以导入。</summary>
    public static string? BlockReason(UeImportCheckReport report, GameProject project)
    {
        if (!Directory.Exists(project.Path))
            return "找不到项目文件夹了：可能被移动、改名或删掉了。";
        // An archive source must exist as a file, and an extracted source as a folder.
        if (report.Source.IsArchive ? !File.Exists(report.Source.Path) : !Directory.Exists(report.Source.Path))
            return "找不到这个素材了：可能被移动、改名或删掉了。重新选一次素材再体检。";
        if (CannotOpen(report))
            return "素材是用更新的 UE 版本保存的，这个项目打不开它们。先用新版本打开项目，再重新体检。";
        // An open editor matters only when existing files would be replaced; adding only new files
        // is not blocked.
        if (report.OverwriteCount > 0 && ProjectUsageChecker.FindInUseReason(project) != null)
            return "UE 编辑器开着这个项目，又有文件要被替换。先在 UE 里保存并关掉项目，再回来导入。";
        return null;
    }

    public static ImportBackupRecord Backup(UeImportCheckReport report, GameProject project, string packageTitle,
        CancellationToken cancellationToken = default)
        => Backup([report], project, packageTitle, null, [], cancellationToken);

    /// <summary>
    /// 复制前写下导入记录：要新增的文件和要新建的文件夹。要替换的文件在复制时才挪进记录的备份目录。
    /// </summary>
    public static ImportBackupRecord Backup(IReadOnlyList<UeImportCheckReport> reports, GameProject project,
        string title, string? listName, IReadOnlyList<string> packageTitles, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Entries of several reports are merged; a target that more than one report adds is
        // recorded once, ignoring case.
        var newPaths = reports.SelectMany(r => r.Entries)
            .Where(e => e.Status == PackageEntryStatus.New)
            .Select(e => e.File.TargetPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only the outermost missing folder of each path is recorded, since it contains every
        // deeper one.
        var createdFolders = newPaths
            .Select(p => OutermostMissingFolder(project.Path, p))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        cancellationToken.ThrowIfCancellationRequested();

        // PackagePaths is filled only for a batch with titles; a single import keeps only
        // PackagePath, the first report's source.
        var record = ImportBackupStore.CreateForMoving(new ImportBackupRecord
        {
            Engine = "unreal",
            ProjectId = project.Id,
            ProjectName = project.Name,
            ProjectPath = project.Path,
            PackagePath = reports.Count > 0 ? reports[0].Source.Path : "",
            PackageTitle = title,
            ListName = listName,
            PackageTitles = packageTitles.ToList(),
            PackagePaths = packageTitles.Count > 0 ? reports.Select(r => r.Source.Path).ToList() : [],
            CreatedAt = DateTime.Now,
            NewPaths = newPaths,
            CreatedFolders = createdFolders,
        });
        // 还原要求挪出目录已经在；只新增文件时没有东西挪进去，所以先建好。
        Directory.CreateDirectory(record.FilesFolder!);
        return record;
    }

    /// <summary>
    /// 按报告复制要写的文件（和项目里一样的不动）。<paramref name="written"/> 在一批导入里共用：
    /// 这一批已经写过的文件再被覆盖时不再备份。停下或出错不抛出，记在结果里。
    /// </summary>
    public static UeImportResult Copy(UeImportCheckReport report, ImportBackupRecord record,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default,
        HashSet<string>? written = null)
    {
        // Without a shared set, each call counts only its own writes.
        written ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var root = record.ProjectPath;
        // Identical entries are skipped; the set is keyed by source path because files are matched
        // by their source path as the source is walked.
        var toWrite = report.Entries.Where(e => e.Status != PackageEntryStatus.Identical)
            .Select(e => e.File.SourcePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // At least 1 avoids dividing by zero when nothing needs writing.
        var total = Math.Max(report.BytesToWrite, 1);
        var copied = 0;
        long copiedBytes = 0;
        var recordChanged = false;

        try
        {
            report.Source.ForEachFile((file, stream) =>
            {
                if (!toWrite.Contains(file.SourcePath))
                {
                    return;
                }
                // Each target is resolved right before writing, refusing links and paths outside
                // the Unreal top folders; a refusal throws and ends the whole copy through the
                // catch below.
                if (!ProjectPathGuard.TryResolveSafeProjectPath(
                        root, file.TargetPath, ProjectPathGuard.UeImportTopFolders, out var target, true))
                {
                    throw new ImportCheckException("检测到异常文件夹链接或超出项目范围的路径：" + file.TargetPath);
                }

                if (File.Exists(target))
                {
                    // 项目里原有的文件先挪走留底；这一批刚写进去的直接覆盖。
                    if (!written.Contains(file.TargetPath)
                        && !record.BackedUpFiles.Contains(file.TargetPath, StringComparer.OrdinalIgnoreCase))
                    {
                        ImportBackupStore.MoveAside(record, file.TargetPath);
                        // The record is saved after each move, so the file on disk stays in step
                        // with what has been moved aside.
                        ImportBackupStore.Save(record);
                    }
                }
                else if (!record.NewPaths.Contains(file.TargetPath, StringComparer.OrdinalIgnoreCase))
                {
                    // A target that is absent now but was not listed as new is still recorded as
                    // new; Finish saves this later.
                    record.NewPaths.Add(file.TargetPath);
                    recordChanged = true;
                }

                var folder = Path.GetDirectoryName(target)!;
                // The missing folder is looked up before CreateDirectory, because afterwards every
                // level exists and nothing would be found.
                if (OutermostMissingFolder(root, file.TargetPath) is { } created
                    && !record.CreatedFolders.Contains(created, StringComparer.OrdinalIgnoreCase))
                {
                    record.CreatedFolders.Add(created);
                    recordChanged = true;
                }
                Directory.CreateDirectory(folder);

                // 先写到临时文件，写完再换上，停在半路不会留下半个资源。
                var temp = target + ".brarolio-tmp";
                try
                {
                    using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked after every chunk, so a large file can stop
                            // mid-copy and the catch below deletes the temporary file.
                            cancellationToken.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, n);
                            copiedBytes += n;
                            // Progress is measured in bytes across the report: for example, 40960
                            // of 163840 bytes reports 0.25, capped at 1 if the estimate is low.
                            progress?.Report(Math.Min(1.0, (double)copiedBytes / total));
                        }
                    }
                    // overwrite: true lets the move replace a file already written earlier in this
                    // batch.
                    File.Move(temp, target, overwrite: true);
                }
                catch
                {
                    // The exception is rethrown to the outer catch, which turns it into a result.
                    ImportBackupStore.TryDeleteFile(temp);
                    throw;
                }

                // Stored by target path, so a later report in the same batch that overwrites this
                // file skips the backup.
                written.Add(file.TargetPath);
                copied++;
            }, null, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the result instead of being thrown.
            return Finish(record, recordChanged, new UeImportResult(copied, copiedBytes, Cancelled: true));
        }
        catch (Exception ex)
        {
            // 读盘、压缩包损坏、路径被拒：都停在这里，已经复制的按记录可以还原。
            return Finish(record, recordChanged, new UeImportResult(copied, copiedBytes, Error: ex.Message));
        }

        progress?.Report(1.0);
        return Finish(record, recordChanged, new UeImportResult(copied, copiedBytes));
    }

    /// <summary>复制中补记的新路径写回记录；写不下时作为错误报出来。</summary>
    private static UeImportResult Finish(ImportBackupRecord record, bool recordChanged, UeImportResult result)
    {
        // Moves were already saved as they happened, so there is nothing more to save when no path
        // was added during the copy.
        if (!recordChanged)
        {
            return result;
        }
        try
        {
            ImportBackupStore.Save(record);
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An earlier error is kept; a save failure is reported only when the copy had none,
            // and this makes Succeeded false.
            return result with { Error = result.Error ?? "没能更新导入记录：" + ex.Message };
        }
    }

    /// <summary>"Content/Env/Rock/A.uasset" 的父文件夹里最外层还不存在的那个；都在就是 null。</summary>
    private static string? OutermostMissingFolder(string root, string relative)
    {
        // Each parent prefix is tested from the outside in; i stops before the last segment, which
        // is the file name.
        var parts = relative.Split('/');
        for (var i = 1; i < parts.Length; i++)
        {
            var folder = string.Join('/', parts.Take(i));
            // The first missing prefix wins: with 'Content/Env/Rock/A.uasset' and only 'Content'
            // present, the result is 'Content/Env'.
            if (!Directory.Exists(Path.Combine(root, folder.Replace('/', Path.DirectorySeparatorChar))))
            {
                return folder;
            }
        }
        // A file whose parent folders all exist, or a single-segment path, gives null.
        return null;
    }
}
