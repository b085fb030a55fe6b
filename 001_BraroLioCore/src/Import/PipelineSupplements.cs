/*
 * Finds, for each asset folder that holds pink materials, the .unitypackage whose file name names
 * the project's render pipeline. Find keeps packages that PipelineOf maps to the project pipeline
 * and sets aside those that ImportedPackages shows were already imported. It groups the rest by
 * AssetFolderOf and keeps only folders that also contain a pink material. In each folder, the
 * major version read from the file name is compared with the project's render-pipeline package
 * version. One package is picked, and the other packages in that folder travel with it as
 * alternatives.
 */
using System.Text.RegularExpressions;

namespace BraroLio.Core.Import;

/// <summary>
/// 素材作者随包带的「别的管线版本」补充包（.unitypackage）：按素材文件夹找出来，和这个文件夹里粉了的材质对上。
/// </summary>
public static class PipelineSupplements
{
    /// <summary>文件名里说明是给哪条管线做的词。</summary>
    private static readonly Regex UrpWords = new(@"(?<![a-z])(urp|lwrp|universal)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds refuse matches glued to other letters, but digits and separators next to the
    /// word are allowed, so 'HDRP14' and 'Toon_HDRP' both match.
    /// </summary>
    private static readonly Regex HdrpWords = new(@"(?<![a-z])(hdrp|high[ _-]?definition)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The optional separator lets 'BuiltIn', 'Built_In', 'built-in' and 'built in' all count.
    /// </summary>
    private static readonly Regex BuiltInWords = new(@"(?<![a-z])(built[ _-]?in|birp|standard[ _-]?rp)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>紧跟管线词的版本号，例如 "URP 12"、"URP_v14"、"HDRP14"。</summary>
    private static readonly Regex VersionAfterWord = new(@"(?:urp|lwrp|universal|hdrp|definition)[ _-]?v?(\d{1,2})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 一个项目内路径所属的素材文件夹：Assets 下第一层（"Assets/Toon/Scripts/A.cs" → "Assets/Toon"），
    /// 直接放在根下的文件就是根本身（"Assets/A.cs" → "Assets"）。
    /// </summary>
    public static string AssetFolderOf(string path)
    {
        // Backslashes become slashes and empty segments are dropped, so 'Assets//Toon/' splits the
        // same as 'Assets/Toon'.
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Two or fewer segments means the file sits directly in the root, so the first segment is
        // returned; an empty path gives an empty string.
        return parts.Length <= 2 ? parts.FirstOrDefault() ?? "" : parts[0] + "/" + parts[1];
    }

    /// <summary>
    /// 粉了的材质所在的素材文件夹里，给项目管线做的补充包。已经导入过的（有导入备份记录）记进 Installed，不再让人导。
    /// </summary>
    public static SupplementReport Find(string projectRoot, PinkMaterialReport report,
        IProgress<PinkScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var pipeline = report.ProjectPipeline;
        // Only the three known pipelines have supplements to look for; an Unknown project pipeline
        // or a report without packages ends here.
        if (report.UnityPackages.Count == 0 || pipeline is not (RenderPipelineKind.BuiltIn or RenderPipelineKind.Urp or RenderPipelineKind.Hdrp))
            return SupplementReport.Empty;
        progress?.Report(new PinkScanProgress("正在找作者带的补充包", 0, 0));

        // PipelineOf sees only the file name without extension, so folder names in the path never
        // decide the pipeline.
        var candidates = report.UnityPackages.Where(p => PipelineOf(Path.GetFileNameWithoutExtension(p)) == pipeline).ToList();
        if (candidates.Count == 0)
            return SupplementReport.Empty;

        var imported = ImportedPackages(projectRoot);
        // Backup records hold full paths, so each candidate is resolved against the project root
        // before the case-insensitive lookup.
        var installed = candidates.Where(p => imported.Contains(Path.GetFullPath(Path.Combine(projectRoot, p)))).ToList();
        var profile = UnityProjectProfile.Read(projectRoot);
        // HDRP projects read the high-definition package version and every other pipeline reads
        // the universal one; MajorOf turns a missing or non-numeric version into null.
        int? projectVersion = MajorOf(profile.PackageVersionOf(pipeline == RenderPipelineKind.Hdrp
            ? "com.unity.render-pipelines.high-definition" : "com.unity.render-pipelines.universal"));
        // A Built-in project has no pipeline package, so any universal version just read is
        // discarded and no package is filtered by version.
        if (pipeline == RenderPipelineKind.BuiltIn) projectVersion = null;

        var groups = new List<SupplementGroup>();
        // Installed packages are removed before grouping, so a folder whose matching packages were
        // all imported produces no group.
        foreach (var folder in candidates.Except(installed).GroupBy(AssetFolderOf, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Material paths are reduced to their asset folder the same way as package paths, so
            // 'Assets/Toon/Mat/A.mat' matches packages under 'Assets/Toon'.
            var pink = report.Materials.Where(m => string.Equals(AssetFolderOf(m.MaterialPath), folder.Key, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.MaterialPath).ToList();
            if (pink.Count == 0)
                continue;
            // The version comes only from digits right after a pipeline word: 'Toon_URP_v14' gives
            // 14, while a name with no such digits gives null.
            var packages = folder.Select(p => (Path: p, Version: MajorOf(VersionAfterWord.Match(Path.GetFileNameWithoutExtension(p)) is { Success: true } v ? v.Groups[1].Value : null)))
                .ToList();
            // 有版本号的按项目的版本挑：不高于项目版本里最新的那个；项目版本不知道或都更高时挑最新的
            var pick = packages.Where(p => projectVersion is null || p.Version is null || p.Version <= projectVersion)
                .OrderByDescending(p => p.Version ?? -1).FirstOrDefault();
            // FirstOrDefault on an empty sequence yields a tuple with a null Path. Example: with
            // project version 13 and packages v12, v14 and one unversioned, v12 wins because null
            // sorts as -1. With only v14 and v16, nothing passes the filter and v16 is taken here.
            if (pick.Path is null)
                pick = packages.OrderByDescending(p => p.Version ?? -1).First();
            // Unpicked packages are told apart from the pick by exact path.
            var others = packages.Where(p => p.Path != pick.Path).Select(p => p.Path).ToList();
            // Each group carries exactly one supplement; its size becomes 0 when the file is
            // missing or unreadable.
            groups.Add(new SupplementGroup(folder.Key,
                [new PipelineSupplement(pick.Path, SizeOf(Path.Combine(projectRoot, pick.Path)), pick.Version, others)],
                pink));
        }

        // Groups are sorted by folder, ignoring case, so the result order does not follow package
        // order; Installed keeps the report's order.
        return new SupplementReport
        {
            Groups = groups.OrderBy(g => g.AssetFolder, StringComparer.OrdinalIgnoreCase).ToList(),
            Installed = installed,
            Pipeline = pipeline,
            PipelineVersion = projectVersion,
        };
    }

    /// <summary>文件名说的是哪条管线；一个都没说或说了好几条的不算补充包。</summary>
    internal static RenderPipelineKind PipelineOf(string fileName)
    {
        var urp = UrpWords.IsMatch(fileName);
        var hdrp = HdrpWords.IsMatch(fileName);
        var builtIn = BuiltInWords.IsMatch(fileName);
        // A name that mentions two pipelines, for example both 'URP' and 'HDRP', maps to Unknown
        // and is not treated as a supplement.
        return (urp, hdrp, builtIn) switch
        {
            (true, false, false) => RenderPipelineKind.Urp,
            (false, true, false) => RenderPipelineKind.Hdrp,
            (false, false, true) => RenderPipelineKind.BuiltIn,
            _ => RenderPipelineKind.Unknown,
        };
    }

    /// <summary>"12.1.7" → 12；读不出来为 null。</summary>
    private static int? MajorOf(string? version)
    {
        // Only leading digits count: '12.1.7' gives '12', while 'v14' gives an empty string and
        // therefore null.
        var digits = version is null ? "" : new string(version.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var major) ? major : null;
    }

    private static long SizeOf(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>导入备份记录里出现过的包（完整路径）。</summary>
    private static HashSet<string> ImportedPackages(string projectRoot)
    {
        // Case-insensitive, matching how Find looks paths up.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only import records that are not yet restored count; for each, the batch list and
            // the single package path are both collected, and empty entries are skipped.
            foreach (var record in ImportBackupStore.List(projectRoot).Where(r => !r.IsRestored && ImportBackupKinds.IsImport(r)))
                foreach (var path in record.PackagePaths.Append(record.PackagePath))
                    if (!string.IsNullOrEmpty(path))
                        set.Add(Path.GetFullPath(path));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // If the backup store cannot be read, whatever was gathered so far is returned, possibly
        // nothing, and then every candidate is offered again.
        return set;
    }
}
