/*
 * Builds, from an import check report, the set of existing project files an overwrite import will
 * touch, plus counts, byte totals, GUIDs and paths to register, and folders the import will
 * create. From works in order: first the overwriting package entries, then ProjectSettings files,
 * then the two package manifests. Each path is normalized, resolved against the project root and
 * kept only if the file exists. Merge joins several plans by removing duplicate entries from each
 * list, ignoring case, then recomputes counts and sizes from disk under a given root.
 * SafeFileLength supplies every size and turns I/O errors into zero.
 */
using System.IO;

namespace BraroLio.Core.Import;

/// <summary>
/// 「导入并覆盖」的安全范围：只触及人工复核之后要改动的项目文件
/// ——被预览覆盖的文件及其 .meta、ProjectSettings 中已存在的文件，以及依赖清单。
/// </summary>
public sealed class UnityImportPlan
{
    /// <summary>将改动的全部项目相对路径（<c>/</c> 分隔），已去重，且只含项目里现有的文件。</summary>
    public required IReadOnlyList<string> FilesToBackUp { get; init; }

    /// <summary>新增条目的 asset GUID（入账登记用）。</summary>
    public required IReadOnlyList<string> NewGuids { get; init; }

    /// <summary>新增条目的资产相对路径（入账登记用）。</summary>
    public required IReadOnlyList<string> NewPaths { get; init; }

    /// <summary>本次会被正式覆盖的文件数。</summary>
    public int ReplacedCount { get; init; }

    /// <summary>须备份文件的总字节数。</summary>
    public long BackupBytes { get; init; }

    /// <summary>包内会覆盖项目里已有文件的条目数。</summary>
    public int ChangedCount { get; init; }

    /// <summary>上述条目（含 .meta）在项目中现有文件的总字节数。</summary>
    public long ChangedBytes { get; init; }

    /// <summary>「须备份」集合里除去 <see cref="ChangedFiles"/> 的部分。</summary>
    public IReadOnlyList<string> FilesToBackUpWithoutChanged => FilesToBackUp.Where(a => !ChangedFiles.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>被预览判为 <c>New</c> 的相对路径（不含 ProjectSettings 下的）。</summary>
    public IReadOnlyList<string> FreshPaths { get; init; } = Array.Empty<string>();

    /// <summary>本次导入将新建的目录（导入前在项目里尚不存在）。</summary>
    public IReadOnlyList<string> CreatedFolders { get; init; } = Array.Empty<string>();

    /// <summary>本次会被正式覆盖、且在项目里现有的文件的相对路径。</summary>
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 按检查报告现场建导入计划。<paramref name="report"/> 只用来拿项目根与条目信息。
    /// </summary>
    public static UnityImportPlan From(ImportCheckReport report)
    {
        var root = report.Project.Root;
        var filesToBackUp = new List<string>();
        var newPaths = new List<string>();
        var replaced = 0;

        // Local helper for the byte totals: a path that fails the project-root check counts as 0
        // bytes instead of throwing.
        long LengthOf(string relative) =>
            ProjectPathGuard.TryResolveSafeProjectPath(root, relative, ProjectPathGuard.UnityImportTopFolders, out var full, true)
                ? SafeFileLength(full)
                : 0;

        // Each entry that passes both checks adds the asset and its .meta file. For example,
        // Assets/A.png adds Assets/A.png and Assets/A.png.meta, and replaced goes up by one.
        foreach (var item in report.Package.Files.Where(e => e.OverwritesProjectFile && e.ProjectPath != null))
        {
            // An entry whose path cannot be normalized, or that resolves outside the allowed top
            // folders, is skipped and not counted.
            if (!ProjectPathGuard.TryNormalizeUnityPackagePath(item.ProjectPath, out var normalized))
            {
                continue;
            }

            if (!ProjectPathGuard.TryResolveSafeProjectPath(root, normalized, ProjectPathGuard.UnityImportTopFolders, out _, true))
            {
                continue;
            }

            newPaths.Add(normalized);
            newPaths.Add(normalized + ".meta");
            replaced++;
        }

        // Snapshot taken before settings files are added, so ChangedCount covers only package
        // entries while ReplacedCount also counts settings files.
        var changedReplaced = replaced;

        filesToBackUp.AddRange(newPaths);
        foreach (var path in report.Package.ProjectSettingsFiles)
        {
            // Settings paths are checked against the ProjectSettings folder alone and are counted
            // only when the file already exists.
            if (ProjectPathGuard.TryResolveSafeProjectPath(root, path, new[] { "ProjectSettings" }, out var full, true) &&
                File.Exists(full))
            {
                filesToBackUp.Add(path);
                replaced++;
            }
        }

        // Both manifest files are always proposed; the filter below drops either one if it is
        // absent.
        filesToBackUp.Add("Packages/manifest.json");
        filesToBackUp.Add("Packages/packages-lock.json");

        // Final backup list: normalized, duplicates removed ignoring case in first-seen order,
        // resolved within the allowed top folders, and existing on disk.
        var files = filesToBackUp.Select(p => ProjectPathGuard.TryNormalizeUnityPackagePath(p, out var n) ? n : null)
            .Where(p => p != null).Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => ProjectPathGuard.TryResolveSafeProjectPath(root, p, ProjectPathGuard.UnityImportTopFolders, out var full, true) &&
                        File.Exists(full))
            .ToList();

        // Entries marked New or PathTaken outside ProjectSettings feed the GUID and path
        // registration lists; FreshPaths later keeps only the New ones.
        var fresh = report.Package.Entries
            .Where(e => e.Status is PackageEntryStatus.New or PackageEntryStatus.PathTaken)
            .Where(e => ProjectPathGuard.TryNormalizeUnityPackagePath(e.Path, out var p) &&
                        !p.StartsWith("ProjectSettings/", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A folder that is itself a package entry is left out of CreatedFolders.
        var managedPaths = new HashSet<string>(
            report.Package.Entries.Select(e => e.Path),
            StringComparer.OrdinalIgnoreCase);

        var guids = fresh.Select(e => e.Guid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var paths = fresh.Select(e => e.Path).ToList();

        var visitedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var createdFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in report.Package.Entries)
        {
            if (!ProjectPathGuard.TryNormalizeUnityPackagePath(entry.Path, out var entryPath))
            {
                continue;
            }

            // Walks ancestors from nearest to top. For example, Assets/X/Y/f.cs checks Assets/X/Y
            // and then Assets/X. The walk stops at a single-segment folder such as Assets, a
            // folder already visited, one failing the path check, or one that already exists.
            var slash = entryPath.LastIndexOf('/');
            while (slash > 0)
            {
                var folder = entryPath.Substring(0, slash);
                if (!folder.Contains('/') || !visitedFolders.Add(folder) ||
                    !ProjectPathGuard.TryResolveSafeProjectPath(root, folder, ProjectPathGuard.UnityImportTopFolders, out var folderFull, true) ||
                    Directory.Exists(folderFull))
                {
                    break;
                }

                if (!managedPaths.Contains(folder))
                {
                    createdFolders.Add(folder);
                }

                // Searching before the current slash moves up one level; a result of -1 or 0 ends
                // the loop.
                slash = entryPath.LastIndexOf('/', slash - 1);
            }
        }

        // CreatedFolders is sorted ignoring case, and ChangedBytes sums the de-duplicated
        // overwrite targets, with missing files adding 0.
        return new UnityImportPlan
        {
            CreatedFolders = createdFolders.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            FilesToBackUp = files,
            NewGuids = guids,
            NewPaths = paths,
            FreshPaths = fresh.Where(e => e.Status == PackageEntryStatus.New).Select(e => e.Path).ToList(),
            ReplacedCount = replaced,
            BackupBytes = files.Sum(LengthOf),
            ChangedFiles = newPaths.Where(files.Contains).ToList(),
            ChangedCount = changedReplaced,
            ChangedBytes = newPaths.Distinct(StringComparer.OrdinalIgnoreCase).Sum(LengthOf)
        };
    }

    /// <summary>把几份导入计划合并成一份。</summary>
    public static UnityImportPlan Merge(IReadOnlyList<UnityImportPlan> plans, string projectRoot)
    {
        // A single plan is returned as is, without re-reading sizes from disk.
        if (plans.Count == 1)
        {
            return plans[0];
        }

        var comparer = StringComparer.OrdinalIgnoreCase;

        var files = plans.SelectMany(p => p.FilesToBackUp).Distinct(comparer).ToList();
        var changedFiles = plans.SelectMany(p => p.ChangedFiles).Distinct(comparer).ToList();
        // Merged counts come from the de-duplicated lists: ChangedCount is the number of changed
        // non-.meta files, and ReplacedCount adds the backup files under ProjectSettings.
        var changedCount = changedFiles.Count(c => !c.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
        var settingsCount = files.Count(c => c.StartsWith("ProjectSettings/", StringComparison.OrdinalIgnoreCase));

        // Sizes are read again by joining projectRoot with each path converted to the platform
        // separator.
        return new UnityImportPlan
        {
            FilesToBackUp = files,
            NewGuids = plans.SelectMany(p => p.NewGuids).Distinct(comparer).ToList(),
            NewPaths = plans.SelectMany(p => p.NewPaths).Distinct(comparer).ToList(),
            FreshPaths = plans.SelectMany(p => p.FreshPaths).Distinct(comparer).ToList(),
            CreatedFolders = plans.SelectMany(p => p.CreatedFolders).Distinct(comparer).OrderBy(p => p, comparer).ToList(),
            ReplacedCount = changedCount + settingsCount,
            BackupBytes = files.Sum(c => SafeFileLength(Path.Combine(projectRoot, c.Replace('/', Path.DirectorySeparatorChar)))),
            ChangedFiles = changedFiles,
            ChangedCount = changedCount,
            ChangedBytes = changedFiles.Sum(c => SafeFileLength(Path.Combine(projectRoot, c.Replace('/', Path.DirectorySeparatorChar))))
        };
    }

    /// <summary>
    /// Returns the file size, or 0 when FileInfo raises an IOException, such as for a missing file.
    /// </summary>
    private static long SafeFileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }
}
