/*
 * Analyzes the third-party asset packages that a log diagnosis blamed in a Unity project, then
 * plans and carries out their removal without touching the project's own scripts. Analyze builds
 * one PackageFallbackOption per attributed group: it collects the group's files, classifies the
 * package (library metadata first, file mix second), gathers supported Unity versions, matches
 * them to installed editors and flags effect scripts. DetectAllProjectScriptsFallback separately
 * checks whether every code file under Assets can be credited to some package. Each Plan method
 * turns that read-only data into a list of files that still exist, or a blocked reason. Each Apply
 * method creates an ImportBackupStore record before recycling or moving anything aside, and
 * discards the record when nothing was removed.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;

namespace BraroLio.Core.ErrorDoctor;

/// <summary>
/// 「边界兜底」两件事（都只在 Unity 项目、都不碰项目自身的脚本）：
/// <para>1. <see cref="Analyze"/> 扫出真正的罪魁祸首包、判断它是什么类型（素材库优先 + 文件结构兜底）、
///    它支持哪些 / 本机装了哪些 Unity 版本、里面疑似带效果的脚本；</para>
/// <para>2. 「就想移出这个包 / 这个项目里的所有素材包代码」时创建备份并把那些文件挪进回收站
///    （只碰素材包归属的文件和空目录，项目自己写的代码、项目非 Unity 时直接拒绝）；另提供
///    「移出素材包代码」（<see cref="ApplyMoveScriptsFallback"/>）。</para>
/// </summary>
public static class ErrorDoctorFallbackService
{
    /// <summary>「移出整个素材包」的备份阈值：包整体大小超过 256MB 时改为逐个把文件挪进随附备份，
    /// 而不是先复制进备份再把目录整体送进回收站——把几 GB 的大包复制进备份或塞进系统回收站都可能
    /// 耗光磁盘。</summary>
    private const long DirectRecycleBackupThresholdBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Upper bound passed to UnityProjectProfile.ReadTextPrefix when DetectEffectScripts scans a
    /// script's text for effect tokens (256 × 1024 = 262,144).
    /// </summary>
    private const int MaxScriptInspectionBytes = 256 * 1024;
    /// <summary>
    /// Used twice: as the prefix limit for readme or changelog text, and as a hard size cap that
    /// makes CollectSupportedUnityVersions skip any package.json larger than 65,536 bytes instead
    /// of parsing it.
    /// </summary>
    private const int MaxReadmeInspectionBytes = 64 * 1024;

    #region 找出兜底脚本（只读）

    /// <summary>分析：先收待复核包与「整个项目的所有素材包代码」的只读信息（只读不写、不碰
    /// 任何自有脚本）。</summary>
    /// <param name="cancellationToken">用户取消的话中断扫描（兜底只读，无需清理）。</param>
    public static ErrorDoctorFallbackReport Analyze(
        GameProject project,
        ProjectLogDiagnosisReport report,
        IReadOnlyList<PackageLibraryMetadata>? libraryMetadata = null,
        IReadOnlyList<ImportBackupRecord>? importRecordsOverride = null,
        InstalledEditors? editorsOverride = null,
        CancellationToken cancellationToken = default)
    {
        // A non-Unity engine or a missing project folder yields a report with no package options
        // and a project-wide fallback marked ineligible, so callers can bind to it without null
        // checks.
        if (!string.Equals(project.Engine, "unity", StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(project.Path))
        {
            return new ErrorDoctorFallbackReport { AllProjectScripts = new ProjectAllScriptsFallback { IsEligible = false } };
        }

        // The overrides, when given, replace the import-record load and the installed-editor scan.
        // Without library metadata, classification and version lookup rely only on file structure
        // and package files.
        var records = importRecordsOverride ?? LoadImportRecords(project.Path);
        var installed = editorsOverride ?? InstalledEditors.Scan(EditorLocatorOptions.Default());
        var metadata = libraryMetadata ?? Array.Empty<PackageLibraryMetadata>();
        var options = new List<PackageFallbackOption>();
        foreach (var group in report.AttributedPackages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only imported packages and owned asset folders are examined; other groups are
            // ignored, and so is a folder of the project's own code (IsFirstPartyOwnedPath).
            if (group.OriginKind is AssetOriginKind.ImportedPackage
                || (group.OriginKind is AssetOriginKind.AssetFolder && !IsFirstPartyOwnedPath(group.AssetFolder, group.AssetFolder)))
            {
                // A null option means the group has no files left on disk. Options are also
                // dropped when they have no scripts and cannot be moved as a whole package, so the
                // report lists only actionable packages.
                var option = BuildPackageFallback(project, group, records, metadata, installed, cancellationToken);
                if (option is not null && (option.HasScripts || option.CanMoveWholePackage))
                {
                    options.Add(option);
                }
            }
        }

        // The project-wide check reads the whole Assets tree and does not depend on which packages
        // the log report attributed.
        var allScripts = DetectAllProjectScriptsFallback(project, records, metadata, cancellationToken);
        return new ErrorDoctorFallbackReport { Packages = options, AllProjectScripts = allScripts };
    }

    /// <summary>「整个项目的所有素材包代码」兜底判定：只在以下全部满足才 <c>IsEligible</c>：
    /// 找到了属于素材包的代码，且扫完项目没有放在素材包目录之外的 .cs 脚本
    /// （Assets 根目录 / Scripts 等）。只读、不创建备份；既不碰自有脚本也不碰边界外脚本。</summary>
    internal static ProjectAllScriptsFallback DetectAllProjectScriptsFallback(
        GameProject project,
        IReadOnlyList<ImportBackupRecord> importRecords,
        IReadOnlyList<PackageLibraryMetadata> libraryMetadata,
        CancellationToken cancellationToken)
    {
        // Scripts outside Assets (such as Packages) are never considered, and a project without an
        // Assets folder is simply ineligible.
        var assetsRoot = Path.Combine(project.Path, "Assets");
        if (!Directory.Exists(assetsRoot))
        {
            return new ProjectAllScriptsFallback { IsEligible = false };
        }

        // 1. 收集导入记录里的素材包文件路径，以及记录创建 / 所在的顶层目录。
        var recordOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // recordOwners holds exact project-relative file paths claimed by import records.
        // recordEmptyDirs pairs folders with the package name that claims them, so a script under
        // a folder can be credited even when its exact path is not recorded.
        var recordEmptyDirs = new List<(string Path, string PackageName)>();
        foreach (var record in importRecords)
        {
            // The display name falls back from the record's title to the .unitypackage file name
            // without extension, then to a fixed generic label, so each folder entry carries a
            // non-empty name.
            var packageName = string.IsNullOrWhiteSpace(record.PackageTitle)
                ? Path.GetFileNameWithoutExtension(record.PackagePath)
                : record.PackageTitle;
            if (string.IsNullOrWhiteSpace(packageName))
            {
                packageName = "已导入素材包";
            }

            // BackedUpFiles are counted as package-owned as well, because the import overwrote
            // them. Backslashes become slashes and leading slashes are removed, so entries compare
            // equal to the slash-separated relative paths built during the scan.
            foreach (var rel in record.NewPaths.Concat(record.FreshPaths).Concat(record.BackedUpFiles))
            {
                if (string.IsNullOrWhiteSpace(rel))
                {
                    continue;
                }

                var normalized = rel.Replace('\\', '/').TrimStart('/');
                recordOwners.Add(normalized);
            }

            foreach (var createdDir in record.CreatedFolders)
            {
                if (string.IsNullOrWhiteSpace(createdDir))
                {
                    continue;
                }

                // Both ends are trimmed. The prefix test later appends its own "/", so a trailing
                // slash here would make it fail. The bare "Assets" folder is skipped so it cannot
                // claim every file in the project.
                var normalized = createdDir.Replace('\\', '/').Trim('/');
                if (!normalized.Equals("Assets", StringComparison.OrdinalIgnoreCase))
                {
                    recordEmptyDirs.Add((normalized, packageName));
                }
            }

            // 顶层文件夹
            foreach (var path in record.NewPaths.Concat(record.FreshPaths))
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                var normalized = path.Replace('\\', '/').TrimStart('/');
                // Along with folders the import created, the top-level asset folder of every new
                // or fresh file is also recorded, so a package that went into an existing folder
                // still claims that folder.
                var ownerFolder = AssetPackageAttribution.GetAssetFolder(normalized);
                if (!string.IsNullOrWhiteSpace(ownerFolder)
                    && !ownerFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase))
                {
                    recordEmptyDirs.Add((ownerFolder, packageName));
                }
            }
        }

        // 2. 素材库 meta.json 的 mainDirs / title（主脚本目录富化判定）
        var knownOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Titles are stored as normalized keys (lowercase letters and digits only), so "Stylized
        // Water 2" later matches a folder named StylizedWater2.
        var metadataTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var meta in libraryMetadata)
        {
            if (!string.IsNullOrWhiteSpace(meta.Title))
            {
                metadataTitles.Add(NormalizeMatchKey(meta.Title));
            }
            foreach (var dir in meta.MainDirs)
            {
                var normalized = dir.Replace('\\', '/').Trim('/');
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    knownOwners.Add(normalized);
                }
            }
        }

        var packageScripts = new List<string>();
        var unattributedScripts = new List<string>();
        var coveredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Reparse points (symlinks, junctions) are skipped so the walk cannot leave the project or
        // loop. Folders that cannot be read are passed over instead of aborting the scan.
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        // Only .cs, .asmdef and .asmref files pass the extension filter. Each rule below ends with
        // continue, so the first rule that matches decides the file.
        foreach (var absolutePath in Directory.EnumerateFiles(assetsRoot, "*", enumerationOptions))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var ext = Path.GetExtension(absolutePath);
            if (!CodeExtensions.Contains(ext))
            {
                continue;
            }
            var rel = Path.GetRelativePath(project.Path, absolutePath).Replace('\\', '/');

            // 3. 排除项目自有脚本：Assets 根与 Scripts/Code 等常见自写代码目录，绝不纳入一键移出。
            var ownerFolder = AssetPackageAttribution.GetAssetFolder(rel);
            // First-party folders are checked before import records, so a script an import placed
            // under Assets/Scripts still counts as the user's. Only .cs files there block
            // eligibility; .asmdef and .asmref files there are just skipped.
            if (IsFirstPartyOwnedPath(rel, ownerFolder))
            {
                if (ext.Equals(".cs", StringComparison.OrdinalIgnoreCase))
                {
                    unattributedScripts.Add(rel);
                }
                continue;
            }

            // 4. 导入记录命中 → 素材包脚本
            if (recordOwners.Contains(rel))
            {
                // An exact hit in the import record's file list; the covered name is the top-level
                // folder, not the package title.
                packageScripts.Add(rel);
                if (!string.IsNullOrWhiteSpace(ownerFolder))
                {
                    coveredNames.Add(ownerFolder);
                }
                continue;
            }

            // 5. 位于导入记录的目录内 → 归入该素材包
            var recordMatch = recordEmptyDirs
                .OrderByDescending(t => t.Path.Length)
                .FirstOrDefault(t => rel.StartsWith(t.Path + "/", StringComparison.OrdinalIgnoreCase));
            // Candidates are sorted by descending path length, so the most specific folder wins.
            // With entries "Assets/Pack" and "Assets/Pack/Sub", the file "Assets/Pack/Sub/A.cs" is
            // credited to the package that owns "Assets/Pack/Sub". A default tuple has a null
            // Path, which this check rejects.
            if (!string.IsNullOrEmpty(recordMatch.Path))
            {
                packageScripts.Add(rel);
                coveredNames.Add(recordMatch.PackageName);
                continue;
            }

            // 6. 第三方容器目录 / 素材库元数据命中 → 素材包脚本
            if (IsThirdPartyContainerPath(rel)
                || IsFlatPackageFolder(rel, ownerFolder, knownOwners, metadataTitles))
            {
                // Files with no import record are still credited if they sit under a third-party
                // container folder, or under a folder that library metadata names in mainDirs or
                // whose name matches a metadata title.
                packageScripts.Add(rel);
                if (!string.IsNullOrWhiteSpace(ownerFolder))
                {
                    coveredNames.Add(ownerFolder);
                }
                continue;
            }

            // 7. 都不命中：只有 .cs 算需要警惕的「边界外自写代码」
            if (ext.Equals(".cs", StringComparison.OrdinalIgnoreCase))
            {
                // Only a .cs file left uncredited blocks eligibility. .asmdef and .asmref files
                // that no rule credits are ignored.
                unattributedScripts.Add(rel);
            }
        }

        // A single uncredited .cs file makes the whole-project option ineligible. The message
        // names the count and at most two example paths. The credited script list is still
        // returned here, unsorted, for display.
        if (unattributedScripts.Count > 0)
        {
            var preview = string.Join("、", unattributedScripts.Take(2));
            return new ProjectAllScriptsFallback
            {
                IsEligible = false,
                IneligibleReason = $"项目里还有 {unattributedScripts.Count} 个不属于已知素材包的脚本（如 {preview}），"
                    + "为保护你的自写代码，不提供“移出整个项目的所有代码”。",
                PackageScriptPaths = packageScripts,
                CoveredPackageNames = coveredNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                UnattributedScripts = unattributedScripts,
            };
        }

        // With no uncredited scripts, the option is eligible only if at least one package script
        // was found. Both lists are sorted case-insensitively.
        return new ProjectAllScriptsFallback
        {
            IsEligible = packageScripts.Count > 0,
            PackageScriptPaths = packageScripts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            CoveredPackageNames = coveredNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
            UnattributedScripts = Array.Empty<string>(),
        };
    }

    #endregion

    #region 移出素材包代码（创建备份并把代码挪进回收站）

    /// <summary>「移出这个包的代码」预览：列出包里仍在项目中的代码文件（.cs / .asmdef 等），
    /// 效果相关脚本在原因里标出它的作用。</summary>
    public static ScriptRemovalPlan PlanMovePackageScriptsOut(
        GameProject project,
        PackageFallbackOption package)
    {
        // Only scripts still on disk are offered, with duplicates removed case-insensitively, so a
        // second plan after a partial removal shows just what remains.
        var selected = package.ScriptPaths
            .Where(path => File.Exists(CombineUnderProject(project.Path, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selected.Count == 0)
        {
            return new ScriptRemovalPlan
            {
                BlockedReason = "「" + package.OwnerName + "」里没有需要移出的 .cs / .asmdef 代码文件了。",
            };
        }

        // Effect scripts are looked up by relative path, ignoring case, so their reason can carry
        // the effect hint.
        var effectMap = package.EffectScripts.ToDictionary(
            effect => effect.RelativePath,
            effect => effect.EffectHint,
            StringComparer.OrdinalIgnoreCase);
        var candidates = selected
            .Select(rel =>
            {
                // Effect scripts get an effect-specific reason and every other script gets a
                // generic ownership reason. All candidates are preselected and marked as not user
                // scripts, because the option only lists package-owned files.
                var reason = effectMap.TryGetValue(rel, out var hint)
                    ? "效果相关脚本：" + hint
                    : "属于素材包「" + package.OwnerName + "」的代码文件";
                return new ScriptRemovalCandidate
                {
                    RelativePath = rel,
                    OwnerName = package.OwnerName,
                    Reason = reason,
                    IsLikelyUserScript = false,
                    IsSelectedByDefault = true,
                };
            })
            .ToList();

        return new ScriptRemovalPlan { Candidates = candidates };
    }

    /// <summary>创建备份并把选中的素材包代码文件及其 .meta 挪进回收站。单个文件没能放进回收站时
    /// 只跳过该文件（其余继续并报告）；一个都没挪成时丢弃备份。</summary>
    /// <param name="progress">挪动进度（每条落盘后上报已挪数）。</param>
    /// <param name="cancellationToken">用户取消的话中断备份创建。</param>
    public static ScriptRemovalResult ApplyMoveScriptsFallback(
        GameProject project,
        string backupTitle,
        IReadOnlyList<string> selectedRelativePaths,
        IRecycleBin recycleBin,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = project.Path;
        // Blank paths and files no longer on disk are dropped and duplicates merged. The count of
        // what was dropped is reported as the last value of the result.
        var selected = selectedRelativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(CombineUnderProject(root, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The backup copies each script and its .meta when present, so restoring puts back the
        // GUID that Unity uses to link assets to the script.
        var copySources = selected
            .SelectMany(path => new[] { path, path + ".meta" })
            .Where(path => File.Exists(CombineUnderProject(root, path)))
            .ToList();

        // The backup is written before any file is recycled. The cancellation token reaches only
        // backup creation; once the recycling loop starts it runs to the end.
        var record = ImportBackupStore.Create(new ImportBackupRecord
        {
            Kind = "package-fallback",
            Engine = project.Engine,
            ProjectId = project.Id,
            ProjectName = project.Name,
            ProjectPath = root,
            PackageTitle = backupTitle,
        }, copySources, cancellationToken);

        var errors = new List<string>();
        var removed = 0;
        foreach (var path in selected)
        {
            // A script counts as removed only if the script and its existing .meta were both
            // recycled. When one half fails the other may already be gone, and each failure is
            // listed separately.
            var fileOk = true;
            foreach (var extra in new[] { path, path + ".meta" })
            {
                var absolute = CombineUnderProject(root, extra);
                if (!File.Exists(absolute))
                {
                    continue;
                }

                // Each file goes through the injected IRecycleBin. Any status other than Recycled
                // is a failure, reported with the bin's own error text or a generic message.
                var scriptRecycle = recycleBin.Recycle(absolute);
                if (scriptRecycle.Status != RecycleStatus.Recycled)
                {
                    fileOk = false;
                    errors.Add(extra + "：" + (scriptRecycle.Error ?? "没能放进回收站"));
                }
            }

            if (fileOk)
            {
                removed++;
                progress?.Report(removed);
            }
        }

        // With nothing removed, the backup would only duplicate files still in place, so it is
        // discarded. The record is still returned in the result.
        if (removed == 0)
        {
            ImportBackupStore.Discard(record);
        }

        // Skipped count = requested paths minus those kept. With 5 requested, one duplicate and
        // one already deleted, the result reports 2 skipped.
        return new ScriptRemovalResult(record, removed, errors, selectedRelativePaths.Count - selected.Count);
    }

    /// <summary>「移出整个素材包」预览：收这个包的全部文件（连顶层素材文件夹的 .meta）作删除单位并
    /// 统计大小。超过备份阈值（<see cref="DirectRecycleBackupThresholdBytes"/>）、备份空间估算不通过
    /// 或回收站放不下时，改为逐文件挪进随附备份。</summary>
    public static WholePackageMovePlan? PlanMoveWholePackageOut(
        GameProject project,
        PackageFallbackOption package,
        IRecycleBin recycleBin,
        Func<string, long?>? freeSpaceOverride = null,
        CancellationToken cancellationToken = default)
    {
        var root = project.Path;
        // A missing project folder yields a blocked plan that carries only the owner name and the
        // reason.
        if (!Directory.Exists(root))
        {
            return new WholePackageMovePlan { OwnerName = package.OwnerName, BlockedReason = $"找不到项目文件夹：{root}" };
        }

        // seen removes duplicate paths case-insensitively and keeps only files that exist, so
        // totalBytes counts each file once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalBytes = 0L;
        foreach (var rel in package.AllPackageFilePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var absolute = CombineUnderProject(root, rel);
            if (File.Exists(absolute) && seen.Add(rel))
            {
                totalBytes += new FileInfo(absolute).Length;
            }
        }

        // 顶层素材文件夹自己的 .meta 一起收进删除单位。
        if (!string.IsNullOrWhiteSpace(package.AssetFolder)
            && !package.AssetFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase)
            && !package.AssetFolder.Equals("Assets 根目录", StringComparison.OrdinalIgnoreCase))
        {
            // The top-level folder's own .meta sits beside the folder, not inside it, so it is
            // added here by hand. Both "Assets" and the display label for root-level files are
            // excluded, because neither names a real package folder.
            var folderMeta = package.AssetFolder.TrimEnd('/') + ".meta";
            var metaAbsolute = CombineUnderProject(root, folderMeta);
            if (File.Exists(metaAbsolute) && seen.Add(folderMeta))
            {
                totalBytes += new FileInfo(metaAbsolute).Length;
            }
        }

        // If none of the listed files exist anymore there is nothing to remove, and the plan is
        // blocked.
        if (seen.Count == 0)
        {
            return new WholePackageMovePlan
            {
                OwnerName = package.OwnerName,
                AssetFolder = package.AssetFolder,
                BlockedReason = $"「{package.OwnerName}」的文件已经不在项目目录里了。",
            };
        }

        // Move-aside is chosen when the package exceeds 268,435,456 bytes or when the space check
        // returns anything but Automatic. Copy-then-recycle runs only if that check and the
        // recycle-bin check below both allow it.
        var useMoveAside = totalBytes > DirectRecycleBackupThresholdBytes
            || ImportBackupSpace.ForFiles(totalBytes, seen.Count, root, freeSpaceOverride).Decision
                != BackupDecision.Automatic;
        // Only when copy-then-recycle is still allowed is the bin asked whether it can take the
        // whole folder. A non-null answer from CheckCanRecycle switches to move-aside. For a 300
        // MB package the size test already chose move-aside, so neither the space estimate nor the
        // bin check runs.
        if (!useMoveAside && !string.IsNullOrWhiteSpace(package.AssetFolder))
        {
            var folderPath = CombineUnderProject(root, package.AssetFolder);
            if (Directory.Exists(folderPath) && recycleBin.CheckCanRecycle(folderPath, totalBytes) is not null)
            {
                useMoveAside = true;
            }
        }

        // RelativeFiles includes .meta files, but FileCount counts only non-.meta files, so the
        // count shown to the user matches the asset count.
        return new WholePackageMovePlan
        {
            OwnerName = package.OwnerName,
            AssetFolder = package.AssetFolder,
            RelativeFiles = seen.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList(),
            TotalBytes = totalBytes,
            FileCount = seen.Count(path => !path.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)),
            UseMoveAside = useMoveAside,
        };
    }

    /// <summary>建备份后把选中包整个挪出去。包小时先复制进随附备份，再把顶层素材文件夹整体送进回收站
    /// （文件夹内容与预览不一致时改为逐个文件送出）；需要时改为逐文件挪进随附备份，不把几 GB 复制进
    /// 备份也不塞系统回收站。项目正被占用时不写。挪动结果如实报告。</summary>
    public static WholePackageMoveResult ApplyMoveWholePackageOut(
        GameProject project,
        WholePackageMovePlan plan,
        IRecycleBin recycleBin,
        Func<GameProject, string?>? inUseCheck = null,
        CancellationToken cancellationToken = default)
    {
        // A plan that cannot be applied returns its own blocked reason and writes nothing, not
        // even a backup.
        if (!plan.CanApply)
        {
            return new WholePackageMoveResult(
                null, 0, new[] { plan.BlockedReason ?? "当前没法移出这个包。" });
        }

        // The in-use check runs before any backup is created, so a project open in the editor is
        // left untouched.
        var inUse = ErrorDoctorFixService.CheckProjectInUse(project, inUseCheck);
        if (inUse is not null)
        {
            return new WholePackageMoveResult(null, 0, new[] { inUse });
        }

        var root = project.Path;
        var backupTitle = $"移出整个素材包「{plan.OwnerName}」";
        var errors = new List<string>();
        // Move-aside mode moves each file into the backup instead of copying it, so disk use does
        // not double and the system bin is never used.
        if (plan.UseMoveAside)
        {
            var quarantine = ImportBackupStore.CreateForMoving(new ImportBackupRecord
            {
                Kind = "package-fallback",
                Engine = project.Engine,
                ProjectId = project.Id,
                ProjectName = project.Name,
                ProjectPath = root,
                PackageTitle = backupTitle,
            });

            var moved = 0;
            foreach (var rel in plan.RelativeFiles)
            {
                // On cancellation the quarantine is saved if it already holds moved files, so they
                // stay restorable, or discarded if it is empty. Only then is the exception thrown.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (moved == 0)
                    {
                        ImportBackupStore.Discard(quarantine);
                    }
                    else
                    {
                        ImportBackupStore.Save(quarantine);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (!File.Exists(CombineUnderProject(root, rel)))
                {
                    continue;
                }

                try
                {
                    // IO and access errors on one file are recorded and the loop continues, so one
                    // locked file does not stop the rest of the package from moving.
                    ImportBackupStore.MoveAside(quarantine, rel);
                    moved++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    errors.Add($"{rel}：{ex.Message}");
                }
            }

            // With nothing moved, the empty quarantine is discarded and the result has no record.
            // If there were no errors, a generic message is used so the caller always sees a
            // reason.
            if (moved == 0)
            {
                ImportBackupStore.Discard(quarantine);
                return new WholePackageMoveResult(null, 0, errors.Count > 0 ? errors : new[] { "没有找到可移出的文件。" });
            }

            // The record is saved before empty folders are removed, so a failure during the
            // best-effort cleanup cannot lose the list of moved files.
            ImportBackupStore.Save(quarantine);
            RemoveEmptyDirectoriesUnder(root, plan.AssetFolder);
            return new WholePackageMoveResult(quarantine, moved, errors);
        }

        // 复制式随附备份，之后再把文件送进回收站。
        var record = ImportBackupStore.Create(new ImportBackupRecord
        {
            Kind = "package-fallback",
            Engine = project.Engine,
            ProjectId = project.Id,
            ProjectName = project.Name,
            ProjectPath = root,
            PackageTitle = backupTitle,
        }, plan.RelativeFiles, cancellationToken);

        // In copy mode the backup above already holds a copy of every planned file, so the
        // recycling below can be undone from it.
        var removed = 0;
        // The whole folder is recycled in one move only if it exists, is not Assets, and holds no
        // file missing from the plan. A file added after planning would otherwise be recycled
        // without a backup copy.
        if (!string.IsNullOrWhiteSpace(plan.AssetFolder)
            && !plan.AssetFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(CombineUnderProject(root, plan.AssetFolder))
            && VerifyUnitUnchanged(root, plan.AssetFolder, plan.RelativeFiles)
            && plan.AssetFolder is { } assetFolder)
        {
            // 整个包所在的顶层素材文件夹（连它的 .meta）一起收 —— 单个物理目录的回收站移动。
            var folderPath = CombineUnderProject(root, assetFolder);
            // Recycling the folder moves everything inside it in one step. Its .meta sits outside
            // the folder and is recycled separately below.
            var folderRecycle = recycleBin.Recycle(folderPath);
            if (folderRecycle.Status == RecycleStatus.Recycled)
            {
                // After a successful folder recycle, every planned file except the folder's .meta
                // counts as removed. The .meta adds one more only if its own recycle succeeds.
                removed = plan.RelativeFiles.Count(path => !path.Equals(assetFolder + ".meta", StringComparison.OrdinalIgnoreCase));
                var folderMeta = folderPath + ".meta";
                if (File.Exists(folderMeta))
                {
                    var metaRecycle = recycleBin.Recycle(folderMeta);
                    if (metaRecycle.Status == RecycleStatus.Recycled)
                    {
                        removed++;
                    }
                    else
                    {
                        errors.Add($"{assetFolder}.meta：{metaRecycle.Error ?? "没能放进回收站"}");
                    }
                }
            }
            else
            {
                errors.Add($"{assetFolder}：{folderRecycle.Error ?? "没能放进回收站"}");
            }
        }
        else
        {
            // Per-file fallback, used when the folder changed, is missing, or there is no usable
            // top folder. Each file is recycled on its own, and files already gone are skipped
            // silently.
            foreach (var rel in plan.RelativeFiles)
            {
                var absolute = CombineUnderProject(root, rel);
                if (!File.Exists(absolute))
                {
                    continue;
                }

                var result = recycleBin.Recycle(absolute);
                if (result.Status == RecycleStatus.Recycled)
                {
                    removed++;
                }
                else
                {
                    errors.Add($"{rel}：{result.Error ?? "没能放进回收站"}");
                }
            }

            // Removing files one by one leaves a tree of empty folders, which this cleans up
            // inside the package folder only.
            RemoveEmptyDirectoriesUnder(root, plan.AssetFolder);
        }

        // When nothing reached the bin the backup is discarded and the result has no record, with
        // either the collected errors or a single generic reason.
        if (removed == 0)
        {
            ImportBackupStore.Discard(record);
            return new WholePackageMoveResult(null, 0, errors.Count > 0 ? errors : new[] { "没有文件被移入回收站。" });
        }

        return new WholePackageMoveResult(record, removed, errors);
    }

    /// <summary>「移出整个项目的所有素材包代码」预览：把 PackageScriptPaths 转成 ScriptRemovalPlan，
    /// 应用时复用 <see cref="ApplyMoveScriptsFallback"/>。</summary>
    public static ScriptRemovalPlan PlanMoveAllProjectScriptsOut(
        GameProject project,
        ProjectAllScriptsFallback allScripts)
    {
        // An ineligible project gives a blocked plan that reuses the scan's explanation when there
        // is one, so the user sees which script kept the option off.
        if (!allScripts.IsEligible)
        {
            return new ScriptRemovalPlan
            {
                BlockedReason = string.IsNullOrWhiteSpace(allScripts.IneligibleReason)
                    ? "当前项目不满足整项目移出代码的条件。"
                    : allScripts.IneligibleReason,
            };
        }

        var root = project.Path;
        // The scan's path list is checked again against the disk, because files may have been
        // removed since Analyze ran.
        var selected = allScripts.PackageScriptPaths
            .Where(path => File.Exists(CombineUnderProject(root, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selected.Count == 0)
        {
            return new ScriptRemovalPlan { BlockedReason = "项目里已经没有可移出的素材包脚本了。" };
        }

        var candidates = selected
            .Select(rel =>
            {
                // Each candidate is labelled by its top-level asset folder; when no folder can be
                // found the label falls back to "Assets".
                var owner = AssetPackageAttribution.GetAssetFolder(rel) ?? "Assets";
                return new ScriptRemovalCandidate
                {
                    RelativePath = rel,
                    OwnerName = owner,
                    Reason = $"位于素材包目录 {owner}",
                    IsLikelyUserScript = false,
                    IsSelectedByDefault = true,
                };
            })
            .ToList();

        return new ScriptRemovalPlan { Candidates = candidates };
    }

    #endregion

    #region Package classification

    /// <summary>
    /// Rules are tried in a fixed order and the first that applies wins: library assetType, then
    /// template, effects, tool, code-only and art rules based on file counts, then Unknown. The
    /// returned reason is shown next to the category label.
    /// </summary>
    private static (FallbackPackageCategory Category, string Reason) ClassifyPackage(
        string root,
        AttributedAssetGroup group,
        IReadOnlyList<(string RelativePath, long Bytes)> nonMetaFiles,
        PackageLibraryMetadata? meta,
        CancellationToken cancellationToken)
    {
        // 1. 素材库 assetType 优先
        var nameParts = new List<string?>
        {
            group.OwnerName,
        };
        if (!string.IsNullOrWhiteSpace(group.AssetFolder))
        {
            nameParts.Add(group.AssetFolder);
        }
        if (meta is not null)
        {
            nameParts.Add(meta.Title);
            nameParts.Add(meta.StoreCategory);
        }

        // The haystack joins the owner name, asset folder, and the metadata title and store
        // category when present. It is lowercased here because ContainsAny compares it with
        // lowercased tokens ordinally.
        var haystack = string.Join(" ", nameParts)
            .ToLowerInvariant();

        // Library types decide directly. Model and scene types are moved to the effects category
        // if the haystack names water, weather, foliage or VFX. An unrecognized assetType falls
        // through to the file-structure rules.
        if (meta is not null && !string.IsNullOrWhiteSpace(meta.AssetType))
        {
            switch (meta.AssetType)
            {
                case "游戏模板":
                case "完整工程":
                    return (FallbackPackageCategory.GameOrDemoTemplate, $"素材库记录的类型是「{meta.AssetType}」");
                case "功能插件":
                case "蓝图系统":
                    return (FallbackPackageCategory.ToolOrPlugin, $"素材库记录的类型是「{meta.AssetType}」");
                case "特效包":
                    return (FallbackPackageCategory.VfxAndEnvironmentEffects, "素材库记录的类型是「特效包」");
                case "角色模型":
                case "建筑模型":
                case "车辆模型":
                case "道具模型":
                case "UI资源":
                case "模型资源":
                case "动作库":
                    if (ContainsAny(haystack, VfxWaterWeatherTokens))
                    {
                        return (FallbackPackageCategory.VfxAndEnvironmentEffects, "包含特效 / 水 / 天气 / 植被相关内容");
                    }
                    return (FallbackPackageCategory.ArtAndModels, $"素材库记录的类型是「{meta.AssetType}」");
                case "场景环境":
                    if (ContainsAny(haystack, VfxWaterWeatherTokens))
                    {
                        return (FallbackPackageCategory.VfxAndEnvironmentEffects, "场景环境中包含水 / 天气 / 植被等效果脚本");
                    }
                    return (FallbackPackageCategory.ArtAndModels, "素材库记录的类型是「场景环境」");
            }
        }

        // 2. 没有元数据时的文件结构 fallback
        var codeFileCount = 0;
        var editorCodeCount = 0;
        var modelFileCount = 0;
        var textureFileCount = 0;
        var animationFileCount = 0;
        var materialFileCount = 0;
        var prefabFileCount = 0;
        var sceneFileCount = 0;
        var shaderGraphOrVfxFileCount = 0;
        var dllCount = 0;

        // Each non-.meta file adds to one counter, chosen by extension. Any extension not listed
        // is ignored.
        foreach (var (relativePath, _) in nonMetaFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var ext = Path.GetExtension(relativePath);
            if (ext.Equals(".cs", StringComparison.OrdinalIgnoreCase))
            {
                codeFileCount++;
                // Editor scripts are those with an /Editor/ segment inside the path. They raise
                // the editor-heavy signal used by the tool rule.
                if (relativePath.Contains("/Editor/", StringComparison.OrdinalIgnoreCase))
                {
                    editorCodeCount++;
                }
            }
            else if (ModelExtensions.Contains(ext))
            {
                modelFileCount++;
            }
            else if (TextureExtensions.Contains(ext))
            {
                textureFileCount++;
            }
            else if (AnimationExtensions.Contains(ext))
            {
                animationFileCount++;
            }
            else if (ext.Equals(".mat", StringComparison.OrdinalIgnoreCase))
            {
                materialFileCount++;
            }
            else if (ext.Equals(".prefab", StringComparison.OrdinalIgnoreCase))
            {
                prefabFileCount++;
            }
            else if (ext.Equals(".unity", StringComparison.OrdinalIgnoreCase))
            {
                sceneFileCount++;
            }
            else if (ext.Equals(".vfx", StringComparison.OrdinalIgnoreCase)
                     || ext.Equals(".shadergraph", StringComparison.OrdinalIgnoreCase))
            {
                shaderGraphOrVfxFileCount++;
            }
            else if (ext.Equals(".dll", StringComparison.OrdinalIgnoreCase))
            {
                dllCount++;
            }
        }

        // contentFileCount adds up models, textures, animations, materials and prefabs. Scenes,
        // shader graphs and DLLs are kept separate because other rules test them on their own.
        var contentFileCount = modelFileCount + textureFileCount + animationFileCount
            + materialFileCount + prefabFileCount;

        // 2b. 演示模板 / 完整游戏工程优先于效果包 / 工具型
        if (ContainsAny(haystack, TemplateTokens)
            && codeFileCount >= 8
            && sceneFileCount >= 1)
        {
            // A template needs a template token in its name, at least 8 C# files and at least one
            // scene. This rule runs before the effects and tool rules, so a water demo game still
            // counts as a template.
            return (FallbackPackageCategory.GameOrDemoTemplate, "包名与结构显示这是演示模板或完整游戏模板");
        }

        // 3. 效果类素材包：只要包名涉及特效、水、天气、植被，且带脚本 / 特效资源就归这一类。优先级
        //    高于「工具型」，因为这类包同时含 Editor 扩展（偏工具型特征）和大量脚本。
        if (ContainsAny(haystack, VfxWaterWeatherTokens))
        {
            // A name token alone is not enough: the package must also ship code, a .vfx or
            // .shadergraph file, or a file path containing one of the listed effect words.
            if (codeFileCount > 0 || shaderGraphOrVfxFileCount > 0
                || ContainsAny(string.Join(" ", nonMetaFiles.Select(t => t.RelativePath)).ToLowerInvariant(),
                              new[] { "water", "weather", "wind", "foliage", "vfx", "particle" }))
            {
                return (FallbackPackageCategory.VfxAndEnvironmentEffects, "包名或脚本涉及特效 / 水 / 天气 / 植被效果");
            }
        }

        // 4. 工具 / 插件型：包名含 plugin / editor / toolkit / inspector / utility 等，
        //    或带 dll、或 Editor 脚本占多数，且几乎没有美术资源。
        if (ContainsAny(haystack, ToolPluginTokens) || dllCount > 0
            || (codeFileCount >= 5 && editorCodeCount >= codeFileCount / 2))
        {
            // The tool signal counts only if art is sparse: at most 12 content files and no
            // scenes. Editor-heavy means at least half of at least 5 scripts, using integer
            // division; with 7 scripts and 3 in Editor folders, 7/2 = 3, so it qualifies.
            if (contentFileCount <= 12 && sceneFileCount == 0)
            {
                return (FallbackPackageCategory.ToolOrPlugin, "以编辑器扩展或功能代码为主，属于功能插件/工具");
            }
        }

        // Code with no content files and no scenes is treated as a tool, even when the name gave
        // no hint.
        if (codeFileCount > 0 && contentFileCount == 0 && sceneFileCount == 0)
        {
            return (FallbackPackageCategory.ToolOrPlugin, "目录里几乎都是代码脚本，没有模型和贴图");
        }

        // 5. 美术 / 模型 / 角色 / 动作类
        if (contentFileCount >= 6)
        {
            // Art needs at least 6 content files plus an art name token or at least 2 models or 2
            // animations. It also needs no tool or template token and a script count within
            // max(12, content/2); with 40 content files that limit is 20.
            if (ContainsAny(haystack, ArtModelTokens)
                || modelFileCount >= 2 || animationFileCount >= 2)
            {
                if (!ContainsAny(haystack, ToolPluginTokens) && !ContainsAny(haystack, TemplateTokens) && codeFileCount <= Math.Max(12, contentFileCount / 2))
                {
                    return (FallbackPackageCategory.ArtAndModels, "主要是模型、贴图、动作或场景资源");
                }
            }
        }

        // Every path that no rule claims ends here, including packages with mixed code and art and
        // small packages without a clear signal.
        return (FallbackPackageCategory.Unknown, "这个包同时带有美术资源和代码，类型拿不准");
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Builds a package option: files, then metadata, category, versions and editor matches, then
    /// scripts. Effect detection, which may read script text, runs only for packages classified as
    /// effects.
    /// </summary>
    private static PackageFallbackOption? BuildPackageFallback(
        GameProject project,
        AttributedAssetGroup group,
        IReadOnlyList<ImportBackupRecord> records,
        IReadOnlyList<PackageLibraryMetadata> metadata,
        InstalledEditors installed,
        CancellationToken cancellationToken)
    {
        // The import record is found by id, ignoring case. Without an id the file list comes only
        // from the asset folder on disk.
        var record = string.IsNullOrWhiteSpace(group.ImportRecordId)
            ? null
            : records.FirstOrDefault(r => string.Equals(r.Id, group.ImportRecordId, StringComparison.OrdinalIgnoreCase));

        // 这个包的全部文件（含 .meta）；分类、版本与脚本判定只看其中的非 .meta 文件。
        var allFiles = CollectAllNonMetaFiles(project.Path, group, record, cancellationToken);
        // A group with no files left on disk gets no option; Analyze skips the null.
        if (allFiles.Count == 0)
        {
            return null;
        }

        var nonMetaFiles = allFiles
            .Where(f => !f.RelativePath.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var meta = ResolveMetadata(group, metadata);
        var (category, categoryReason) = ClassifyPackage(project.Path, group, nonMetaFiles, meta, cancellationToken);
        var supportedVersions = CollectSupportedUnityVersions(project.Path, group, nonMetaFiles, meta);
        var (installedMatches, summary) = MatchInstalledVersions(supportedVersions, installed);
        var scripts = nonMetaFiles
            .Where(f => IsScriptLike(f.RelativePath))
            .Select(f => f.RelativePath)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Other categories get an empty effect list, so effect hints appear only in plans for
        // effect packages.
        var effects = category == FallbackPackageCategory.VfxAndEnvironmentEffects
            ? DetectEffectScripts(project.Path, scripts, cancellationToken)
            : new List<FallbackEffectScript>();

        return new PackageFallbackOption
        {
            OwnerKey = group.OwnerKey,
            OwnerName = group.OwnerName,
            OriginKind = group.OriginKind,
            AssetFolder = group.AssetFolder,
            PackagePath = group.PackagePath,
            ImportRecordId = group.ImportRecordId,
            Category = category,
            CategoryLabel = LabelFor(category),
            CategoryReason = categoryReason,
            SupportedUnityVersions = supportedVersions,
            InstalledMatchingEditors = installedMatches,
            SupportedVersionSummary = summary,
            ScriptPaths = scripts,
            EffectScripts = effects,
            AllPackageFilePaths = allFiles
                .Select(f => f.RelativePath)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            WholePackageBytes = allFiles.Sum(f => f.Bytes),
            TotalPackageFileCount = nonMetaFiles.Count,
        };
    }

    /// <summary>
    /// Only import records not yet restored are kept, newest first. An IO or access error while
    /// listing yields an empty list, so analysis still runs on disk structure alone.
    /// </summary>
    private static IReadOnlyList<ImportBackupRecord> LoadImportRecords(string projectPath)
    {
        try
        {
            return ImportBackupStore.List(projectPath)
                .Where(record => ImportBackupKinds.IsImport(record) && !record.IsRestored)
                .OrderByDescending(record => record.CreatedAt)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<ImportBackupRecord>();
        }
    }

    /// <summary>
    /// Relative paths are stored with forward slashes, so they are converted to the platform
    /// separator before being joined under the project root.
    /// </summary>
    private static string CombineUnderProject(string projectPath, string relativePath)
    {
        return Path.Combine(projectPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>扫素材包的全部文件（含 .meta）与大小：优先取包的顶层素材文件夹；那里什么都没有时
    /// 退回导入记录的 NewPaths/FreshPaths/BackedUpFiles（连同各自的 .meta）。</summary>
    private static List<(string RelativePath, long Bytes)> CollectAllNonMetaFiles(
        string projectPath,
        AttributedAssetGroup group,
        ImportBackupRecord? record,
        CancellationToken cancellationToken)
    {
        // Keyed case-insensitively, so a path first seen on disk is not counted again from the
        // record. A file whose size cannot be read, such as one deleted mid-scan, is left out.
        var seen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        void Add(string absolute, string relative)
        {
            if (seen.ContainsKey(relative))
            {
                return;
            }
            try
            {
                seen[relative] = new FileInfo(absolute).Length;
            }
            catch
            {
                // 路径已失效——跳过。
            }
        }

        // The asset folder is scanned first. Assets and the root-level display label are excluded,
        // because a scan there would take in the whole project.
        if (!string.IsNullOrWhiteSpace(group.AssetFolder)
            && !group.AssetFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase)
            && !group.AssetFolder.Equals("Assets 根目录", StringComparison.OrdinalIgnoreCase))
        {
            var folderPath = CombineUnderProject(projectPath, group.AssetFolder);
            if (Directory.Exists(folderPath))
            {
                var enumerationOptions = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                };
                foreach (var absolute in Directory.EnumerateFiles(folderPath, "*", enumerationOptions))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(projectPath, absolute).Replace('\\', '/');
                    Add(absolute, relative);
                }
            }
        }

        // Import record paths are used only when the folder scan found nothing, for packages whose
        // files are spread across shared folders. Each recorded file's .meta is added too.
        if (seen.Count == 0 && record is not null)
        {
            foreach (var rel in record.NewPaths.Concat(record.FreshPaths).Concat(record.BackedUpFiles))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(rel))
                {
                    continue;
                }
                var normalized = rel.Replace('\\', '/').TrimStart('/');
                var absolute = CombineUnderProject(projectPath, normalized);
                if (File.Exists(absolute))
                {
                    Add(absolute, normalized);
                }
                var metaRel = normalized + ".meta";
                var metaAbsolute = CombineUnderProject(projectPath, metaRel);
                if (File.Exists(metaAbsolute))
                {
                    Add(metaAbsolute, metaRel);
                }
            }
        }

        // The result includes both .meta and non-.meta entries; callers filter out the .meta files
        // where needed.
        return seen.Select(p => (p.Key, p.Value)).ToList();
    }

    /// <summary>
    /// Matching order: exact LocalPath against the group's package file, then for each candidate in
    /// list order a mainDirs entry equal to the asset folder, then a title key equal to the owner
    /// name key or to the folder's last segment. The first match wins.
    /// </summary>
    private static PackageLibraryMetadata? ResolveMetadata(
        AttributedAssetGroup group,
        IReadOnlyList<PackageLibraryMetadata> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(group.PackagePath))
        {
            var byPath = candidates.FirstOrDefault(m =>
                !string.IsNullOrWhiteSpace(m.LocalPath)
                && string.Equals(m.LocalPath, group.PackagePath, StringComparison.OrdinalIgnoreCase));
            if (byPath is not null)
            {
                return byPath;
            }
        }

        // Keys keep only lowercase letters and digits, so the owner "Top-Down Engine!" and the
        // title "Top Down Engine" both become "topdownengine".
        var titleKey = NormalizeMatchKey(group.OwnerName);
        var folderBase = string.IsNullOrWhiteSpace(group.AssetFolder)
            ? ""
            : NormalizeMatchKey(System.IO.Path.GetFileName(group.AssetFolder.TrimEnd('/')));

        foreach (var meta in candidates)
        {
            // mainDirs entries are normalized to slash separators without outer slashes before
            // comparison, so "Assets\\Crest\\" and "Assets/Crest" match.
            if (meta.MainDirs.Any(dir => !string.IsNullOrWhiteSpace(group.AssetFolder)
                && dir.Replace('\\', '/').Trim('/').Equals(group.AssetFolder.Trim('/'), StringComparison.OrdinalIgnoreCase)))
            {
                return meta;
            }

            var metaTitleKey = NormalizeMatchKey(meta.Title);
            if (string.IsNullOrEmpty(metaTitleKey))
            {
                continue;
            }
            if (metaTitleKey == titleKey || (!string.IsNullOrEmpty(folderBase) && metaTitleKey == folderBase))
            {
                return meta;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true for no top folder, for Assets itself, for a top folder listed in
    /// LikelyUserScriptFolders, or for a path under any listed folder. "Assets/Scripts/Player.cs"
    /// hits the last test.
    /// </summary>
    private static bool IsFirstPartyOwnedPath(string relativePath, string? topFolder)
    {
        // Assets 根与 Scripts/Code/Game 等常被用户当作自写脚本容器的目录一律视为项目自有
        // （保护自己代码优先于假阳性）。
        if (string.IsNullOrWhiteSpace(topFolder) || topFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (LikelyUserScriptFolders.Contains(topFolder))
        {
            return true;
        }

        // "Assets" is skipped in the prefix loop because every project-relative path starts with
        // "Assets/", which would mark every file as first-party.
        foreach (var known in LikelyUserScriptFolders)
        {
            if (!known.Equals("Assets", StringComparison.OrdinalIgnoreCase)
                && relativePath.StartsWith(known + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The second path segment must be a container name. "Assets/Vendor/Pkg/A.cs" splits into four
    /// segments with "Vendor" second and matches. "Assets/Vendor/A.cs" has three segments and also
    /// matches.
    /// </summary>
    private static bool IsThirdPartyContainerPath(string relativePath)
    {
        var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 3 && ThirdPartyContainerSegments.Contains(segments[1]);
    }

    /// <summary>
    /// A path belongs to a library-known package if its top folder equals a mainDirs entry, sits
    /// under one, or has a last segment whose normalized key equals a metadata title.
    /// </summary>
    private static bool IsFlatPackageFolder(
        string relativePath,
        string? topFolder,
        HashSet<string> knownOwners,
        HashSet<string> metadataTitles)
    {
        if (string.IsNullOrWhiteSpace(topFolder))
        {
            return false;
        }

        // 素材库元数据里的 mainDirs / 标题命中
        if (knownOwners.Any(o => topFolder.Equals(o, StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith(o + "/", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Only the folder's last segment is compared, so "Assets/Art/StylizedWater2" matches the
        // title "Stylized Water 2" through the key "stylizedwater2".
        var metaFolderKey = NormalizeMatchKey(System.IO.Path.GetFileName(topFolder.TrimEnd('/')));
        if (!string.IsNullOrEmpty(metaFolderKey) && metadataTitles.Contains(metaFolderKey))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false as soon as the folder holds a file missing from the expected list. Listed
    /// files that have already vanished do not cause a false result.
    /// </summary>
    private static bool VerifyUnitUnchanged(
        string projectPath,
        string topFolder,
        IReadOnlyCollection<string> expectedFiles)
    {
        var expected = new HashSet<string>(expectedFiles, StringComparer.OrdinalIgnoreCase);
        var folderPath = CombineUnderProject(projectPath, topFolder);
        foreach (var absolute in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(projectPath, absolute).Replace('\\', '/');
            if (!expected.Contains(relative))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>移出素材包文件后收掉空目录，但只在这个包的顶层素材文件夹内收手（不扫
    /// Assets 全域，不碰 Assets 根）。</summary>
    private static void RemoveEmptyDirectoriesUnder(string projectPath, string? topFolder)
    {
        if (string.IsNullOrWhiteSpace(topFolder) || topFolder.Equals("Assets", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var folderPath = CombineUnderProject(projectPath, topFolder);
        if (!Directory.Exists(folderPath))
        {
            return;
        }

        try
        {
            // Longest paths come first, so children are checked before their parents. A folder
            // emptied by deleting its last subfolder is then found empty when its turn comes.
            // Deletion is never recursive.
            foreach (var directory in Directory.EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory, recursive: false);
                }
            }

            if (!Directory.EnumerateFileSystemEntries(folderPath).Any())
            {
                Directory.Delete(folderPath, recursive: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 空目录清理是尽力而为；少删几个不影响结果。
        }
    }

    /// <summary>
    /// Files treated as code: for the project scan, the planned script lists and IsScriptLike. Only
    /// .cs counts toward the eligibility check and the classification's code count.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs",
        ".asmdef",
        ".asmref",
    };

    /// <summary>
    /// Extension sets for the classification counters. They are case-insensitive, so ".FBX" and
    /// ".overrideController" written in any case still match.
    /// </summary>
    private static readonly HashSet<string> ModelExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fbx", ".obj", ".blend", ".dae", ".3ds", ".max", ".ma", ".mb", ".gltf", ".glb",
    };

    private static readonly HashSet<string> TextureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".psd", ".tif", ".tiff", ".exr", ".hdr", ".dds",
    };

    private static readonly HashSet<string> AnimationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".anim", ".controller", ".overrideController", ".mask", ".playable",
    };

    // 项目自写脚本常放的目录：位于这些目录（或 Assets 根）的代码不会被兜底认领为素材包脚本。
    private static readonly HashSet<string> LikelyUserScriptFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Assets",
        "Assets/Scripts",
        "Assets/Script",
        "Assets/Code",
        "Assets/Codes",
        "Assets/Src",
        "Assets/Game",
        "Assets/Gameplay",
        "Assets/MyScripts",
        "Assets/Project",
        "Assets/App",
        "Assets/Player",
    };

    // Unity 项目里的「第三方资源容器」顶层文件夹名（Vendor / External / ThirdParty 等）。
    // 位于「Assets/<它们>/<package>/...」三层及以上的代码文件不应被边界兜底当作「项目自己的脚本」
    // 处理 —— 它们很可能是没导入记录也没素材库元数据的第三方素材包。
    private static readonly HashSet<string> ThirdPartyContainerSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "ThirdParty", "Third-Party", "Third_Party", "Vendor", "Vendors", "External",
        "StoreAssets", "AssetStore", "Imported", "ImportedAssets",
    };

    /// <summary>
    /// Effect, water, weather and foliage name tokens checked against the lowercased name haystack.
    /// ContainsAny lowercases each token, so mixed-case entries such as "StylizedWater" still
    /// match. Matching is plain substring search.
    /// </summary>
    private static readonly string[] VfxWaterWeatherTokens = new[]
    {
        "water", "ocean", "river", "sea", "lake", "buoyancy", "wave", "foam", "caustic",
        "weather", "rain", "snow", "storm", "lightning", "sky", "cloud", "fog", "atmosphere", "timeofday",
        "wind", "foliage", "vegetation", "flora", "grass", "meadow", "tree", "leaf", "leaves",
        "vfx", "particle", "particles", "aura", "volumetric", "postprocess", "postprocessing",
        "crest", "enviro", "microsplat", "StylizedWater", "AmplifyColor", "Feel",
    };

    /// <summary>
    /// Name tokens that mark editor extensions, frameworks and middleware for the tool rule. They
    /// also stop the art rule from matching a name that contains one.
    /// </summary>
    private static readonly string[] ToolPluginTokens = new[]
    {
        "plugin", "plugins", "editor", "toolkit", "inspector", "utility", "utilities",
        "odin", "dotween", "bakery", "easysave", "playmaker", "behavior", "behaviour",
        "dialogue", "inventory", "localization", "serializer", "debugger", "profiler",
        "pathfinding", "astar", "navmesh", "photon", "mirror", "netcode", "fishnet",
        "fmod", "wwise", "cinemachine", "sdk", "framework", "manager", "console",
    };

    /// <summary>
    /// Template tokens. Entries with spaces also match their joined form through ContainsAny, so
    /// "complete project" hits "CompleteProject".
    /// </summary>
    private static readonly string[] TemplateTokens = new[]
    {
        "template", "complete project", "complete game", "starter kit", "game kit",
        "rpg kit", "fps kit", "platformer kit", "survival kit", "match3", "match 3",
        "demo project", "full game", "endless runner", "top down engine", "corgi engine",
        "rpg engine", "fps engine", "ufps", "invectorshooter", "game creator",
    };

    /// <summary>
    /// Art name tokens, used only by the art rule and only after its content-count threshold is
    /// met.
    /// </summary>
    private static readonly string[] ArtModelTokens = new[]
    {
        "model", "models", "mesh", "meshes", "character", "characters", "hero", "monster",
        "creature", "npc", "prop", "props", "building", "buildings", "architecture",
        "house", "village", "town", "city", "dungeon", "castle", "temple", "forest",
        "nature", "environment", "furniture", "weapon", "weapons", "sword", "gun",
        "vehicle", "car", "anim", "animation", "animations", "mocap", "pose",
        "modular", "lowpoly", "low poly", "stylized", "dungeon", "interior", "exterior",
        "pbr", "texture", "textures", "ui", "icon", "icons",
    };

    /// <summary>
    /// Captures a version that follows a phrase such as "Unity version:", "Requires Unity" or the
    /// Chinese equivalents. "Requires Unity 2021.3.5f1" yields "2021.3.5f1", "Unity 2020.3 LTS"
    /// yields "2020.3 LTS", and "Unity 6" is captured as is.
    /// </summary>
    private static readonly Regex ReadmeUnityVersionRegex = new Regex(
        @"(?:Unity(?:\s*Editor)?\s*(?:version|v)?\s*[:：]?\s*|Supported\s+Unity\s*[:：]?\s*|Requires\s+Unity\s*|Compatible\s+with\s+Unity\s*|支持\s*Unity\s*[:：]?\s*|推荐\s*Unity\s*[:：]?\s*)" +
        @"(?<ver>(?:20\d{2}|6000|5)\.\d+(?:\.\d+[a-z]\d+|\s*LTS)?|Unity\s*6)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Bare years 2017–2029 or 6000 with a minor part and an optional patch tag, such as
    /// "2019.4.40f1". It is used only when no prefixed version was found.
    /// </summary>
    private static readonly Regex BareUnityVersionRegex = new Regex(
        @"\b(?<ver>(?:201[7-9]|202[0-9]|6000)\.\d+(?:\.\d+[a-z]\d+)?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Rules are checked in order and the first hit gives the hint, so a path containing both
    /// "water" and "particle" gets the water hint. Tokens are already lowercase and are compared
    /// directly with lowercased paths or text.
    /// </summary>
    private static readonly (string[] Tokens, string Hint)[] EffectScriptRules = new[]
    {
        (new[] { "water", "ocean", "river", "wave", "buoyancy", "foam", "caustic", "planar", "reflection" },
         "驱动水面波浪、浮力或水下反射"),
        (new[] { "weather", "rain", "snow", "storm", "lightning", "sky", "cloud", "timeofday", "sun", "moon", "atmosphere", "fog" },
         "控制天气、天空、昼夜或雾效"),
        (new[] { "wind", "foliage", "vegetation", "grass", "tree", "flora", "bend", "interact" },
         "控制风力或植被摆动交互"),
        (new[] { "vfx", "particle", "trail", "visualeffect", "shockwave", "explosion" },
         "控制粒子或特效播放"),
        (new[] { "renderfeature", "renderpass", "scriptablerender", "volume",
                  "postprocess", "bloom", "blur", "outline", "shader", "setglobal", "propertytoid" },
         "向管线注入渲染特性或控制 Shader 参数"),
    };

    /// <summary>
    /// .asmdef and .asmref files count as script-like too, so the removal plans list assembly
    /// definitions along with the .cs files.
    /// </summary>
    private static bool IsScriptLike(string relativePath)
    {
        return CodeExtensions.Contains(Path.GetExtension(relativePath));
    }

    /// <summary>
    /// Trims the value and adds it unless a case-insensitive duplicate exists. " 2021.3 " and
    /// "2021.3" give one entry, and blank values are ignored.
    /// </summary>
    private static void AddVersionIfMissing(string? value, ref List<string> versions)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var trimmed = value.Trim();
        if (!versions.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            versions.Add(trimmed);
        }
    }

    private static string LabelFor(FallbackPackageCategory category)
    {
        return category switch
        {
            FallbackPackageCategory.ArtAndModels => "场景 / 模型 / 角色 / 动作类",
            FallbackPackageCategory.VfxAndEnvironmentEffects => "特效 / 水 / 天气 / 植被类",
            FallbackPackageCategory.ToolOrPlugin => "功能插件 / 编辑器工具",
            FallbackPackageCategory.GameOrDemoTemplate => "演示模板 / 完整游戏模板",
            _ => "类型拿不准",
        };
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly; null becomes an empty key. CJK
    /// letters count as letters and are kept.
    /// </summary>
    private static string NormalizeMatchKey(string? value)
    {
        return new string((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// A token matches on a plain substring test against the haystack, which callers must already
    /// have lowercased.
    /// </summary>
    private static bool ContainsAny(string haystack, IEnumerable<string> tokens)
    {
        var haystackKey = NormalizeMatchKey(haystack);
        foreach (var token in tokens)
        {
            var lowerToken = token.ToLowerInvariant();
            if (haystack.Contains(lowerToken, StringComparison.Ordinal))
            {
                return true;
            }

            // Tokens with spaces are also compared as compacted keys against the compacted
            // haystack. The key must be at least 5 characters, so short phrases cannot match by
            // accident.
            if (lowerToken.Contains(' '))
            {
                var tokenKey = NormalizeMatchKey(lowerToken);
                if (tokenKey.Length >= 5 && haystackKey.Contains(tokenKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }


    /// <summary>
    /// Sources are read in order: library recommended versions, library software version, Asset
    /// Store info from the package file, package.json, then up to three readme-like files. Earlier
    /// sources come first in the list, and the summary shows only the first three.
    /// </summary>
    private static List<string> CollectSupportedUnityVersions(
        string projectPath,
        AttributedAssetGroup group,
        IReadOnlyList<(string RelativePath, long Bytes)> nonMetaFiles,
        PackageLibraryMetadata? meta)
    {
        var versions = new List<string>();

        if (meta is not null)
        {
            foreach (var v in meta.RecommendedTestVersions)
            {
                AddVersionIfMissing(v, ref versions);
            }

            AddVersionIfMissing(meta.SoftwareVersion, ref versions);
        }

        if (!string.IsNullOrWhiteSpace(group.PackagePath) && File.Exists(group.PackagePath))
        {
            var store = AssetStoreInfo.TryRead(group.PackagePath);
            AddVersionIfMissing(store?.UnityVersion, ref versions);
        }

        // Only the first package.json among the package's files is read, with a default tuple when
        // there is none. Parse errors are swallowed, so a broken manifest only costs this source.
        var packageJsonRel = nonMetaFiles
            .FirstOrDefault(f => System.IO.Path.GetFileName(f.RelativePath).Equals("package.json", StringComparison.OrdinalIgnoreCase))
            .RelativePath;
        if (!string.IsNullOrEmpty(packageJsonRel))
        {
            try
            {
                var packageJsonPath = CombineUnderProject(projectPath, packageJsonRel);
                if (File.Exists(packageJsonPath) && new System.IO.FileInfo(packageJsonPath).Length <= MaxReadmeInspectionBytes)
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(packageJsonPath));
                    if (doc.RootElement.TryGetProperty("unity", out var unityProp) && unityProp.ValueKind == JsonValueKind.String)
                    {
                        var unitySystem = unityProp.GetString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(unitySystem))
                        {
                            // The release is appended when present, so "unity": "2021.3" with
                            // "unityRelease": "0f1" yields "2021.3.0f1". A blank "unity" value is
                            // dropped by AddVersionIfMissing.
                            if (doc.RootElement.TryGetProperty("unityRelease", out var releaseProp)
                                && releaseProp.ValueKind == JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(releaseProp.GetString()))
                            {
                                unitySystem = unitySystem + "." + releaseProp.GetString()!.Trim();
                            }
                        }

                        AddVersionIfMissing(unitySystem, ref versions);
                    }
                }
            }
            catch
            {
                // 单文件解析失败静默跳过。
            }
        }

        // Text is read only from .txt or .md files whose names contain readme, doc, changelog or
        // version, and only from the first three of those, to keep file reads bounded.
        var readme = nonMetaFiles
            .Where(f =>
            {
                var ext = System.IO.Path.GetExtension(f.RelativePath);
                if (!ext.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".md", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                var fileName = System.IO.Path.GetFileName(f.RelativePath);
                return fileName.Contains("readme", StringComparison.OrdinalIgnoreCase)
                    || fileName.Contains("doc", StringComparison.OrdinalIgnoreCase)
                    || fileName.Contains("changelog", StringComparison.OrdinalIgnoreCase)
                    || fileName.Contains("version", StringComparison.OrdinalIgnoreCase);
            })
            .Take(3)
            .Select(f => f.RelativePath)
            .ToList();

        foreach (var relPath in readme)
        {
            var text = UnityProjectProfile.ReadTextPrefix(CombineUnderProject(projectPath, relPath), MaxReadmeInspectionBytes);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            foreach (Match match in ReadmeUnityVersionRegex.Matches(text))
            {
                AddVersionIfMissing(match.Groups["ver"].Value, ref versions);
            }

            // The bare-version scan runs only while no version has been found at all and the text
            // mentions Unity. It stops once the list reaches three.
            if (versions.Count == 0 && text.Contains("Unity", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Match match in BareUnityVersionRegex.Matches(text))
                {
                    AddVersionIfMissing(match.Groups["ver"].Value, ref versions);
                    if (versions.Count >= 3)
                    {
                        break;
                    }
                }
            }
        }

        return versions;
    }

    /// <summary>
    /// With no known versions, a hint to check the store page is returned. Otherwise each installed
    /// match is listed once, and the summary shows the first three supported versions and first two
    /// installed ones.
    /// </summary>
    private static (IReadOnlyList<string> InstalledMatches, string Summary) MatchInstalledVersions(
        IReadOnlyList<string> supportedVersions,
        InstalledEditors installed)
    {
        if (supportedVersions.Count == 0)
        {
            return (Array.Empty<string>(), "本地包内未记录作者支持的 Unity 版本，可在素材原下载页或商店详情确认。");
        }

        // 精确命中优先；否则收本机已安装的同系列版本。
        var matches = new List<string>();
        foreach (var version in supportedVersions)
        {
            // An exact match from FindUnity is preferred. If it returns nothing, or an editor
            // already listed, every installed Unity on the same release line is added instead.
            var editor = installed.FindUnity(version);
            if (editor is not null && !matches.Contains(editor.Version, StringComparer.OrdinalIgnoreCase))
            {
                matches.Add(editor.Version);
                continue;
            }

            foreach (var candidate in installed.Unity)
            {
                if (InstalledEditors.MatchesSameLine(candidate.Version, version)
                    && !matches.Contains(candidate.Version, StringComparer.OrdinalIgnoreCase))
                {
                    matches.Add(candidate.Version);
                }
            }
        }

        var supportedSummary = string.Join("、", supportedVersions.Take(3));
        var summary = matches.Count > 0
            ? $"作者支持 / 打包版本：{supportedSummary}（本机已安装：{string.Join("、", matches.Take(2))}）"
            : $"作者支持 / 打包版本：{supportedSummary}（本机暂未检测到同系列 Unity，可在 Unity Hub 安装）";
        return (matches, summary);
    }

    /// <summary>
    /// Returns a hint for each runtime script that looks effect-related. Scripts under an Editor
    /// folder are skipped because they run only in the editor.
    /// </summary>
    private static List<FallbackEffectScript> DetectEffectScripts(
        string projectPath,
        IReadOnlyList<string> scriptRelativePaths,
        CancellationToken cancellationToken)
    {
        var results = new List<FallbackEffectScript>();
        foreach (var rel in scriptRelativePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // 跳过 Editor 脚本（它们不会在运行时驱动效果）。
            if (rel.Contains("/Editor/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The path is checked first, since it costs no file read. The file text is opened only
            // when no rule matches the path.
            var pathLower = rel.ToLowerInvariant();
            string? matchedHint = null;
            foreach (var (tokens, hint) in EffectScriptRules)
            {
                if (tokens.Any(token => pathLower.Contains(token, StringComparison.Ordinal)))
                {
                    matchedHint = hint;
                    break;
                }
            }

            if (matchedHint is null)
            {
                // Only the first 262,144 characters are read. Matching is plain substring search
                // on the lowercased text, so a token inside an identifier or comment also counts.
                var text = UnityProjectProfile.ReadTextPrefix(CombineUnderProject(projectPath, rel), MaxScriptInspectionBytes);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var lower = text.ToLowerInvariant();
                    foreach (var (tokens, hint) in EffectScriptRules)
                    {
                        if (tokens.Any(token => lower.Contains(token, StringComparison.Ordinal)))
                        {
                            matchedHint = hint;
                            break;
                        }
                    }
                }
            }

            if (matchedHint is not null)
            {
                results.Add(new FallbackEffectScript(rel, matchedHint));
            }
        }

        return results;
    }


    #endregion
}
