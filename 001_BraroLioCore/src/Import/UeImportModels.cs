/*
 * Holds the version rules and data shapes used by the Unreal import check. UeEngineVersions maps
 * asset format numbers from a package header to the engine minors that can read them, using two
 * ascending tables, and answers whether an engine can open an asset or a package saved by another
 * version. UeProjectProfile reads the engine association from the project's .uproject,
 * UeImportEntry carries one file's results, and UeImportCheckReport bundles entries and findings
 * with counts computed on each access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Import;

// ---- 引擎版本(UAsset 头记录的资产格式版本,据此决定能不能打开)----------------

/// <summary>UE 资产 ↔ 引擎版本对照。</summary>
public static class UeEngineVersions
{
    /// <summary>
    /// 每个 UE5 小版本能读的资产格式版本号上限——新版本追加,不可改动已有条目。
    /// </summary>
    private static readonly SortedDictionary<int, int> Ue5Max = new()
    {
        [0] = 1004, [1] = 1008, [2] = 1009, [3] = 1009, [4] = 1012, [5] = 1013, [6] = 1017, [7] = 1018, [8] = 1018
    };

    /// <summary>每个 UE4 小版本能读的资产格式版本号上限(4.27 为 522)。</summary>
    private static readonly SortedDictionary<int, int> Ue4Max = new()
    {
        [0] = 342, [1] = 352, [2] = 363, [3] = 382, [4] = 385, [5] = 401, [6] = 413, [7] = 434, [8] = 451, [9] = 482,
        [10] = 482, [11] = 498, [12] = 504, [13] = 505, [14] = 508, [15] = 510, [16] = 513, [17] = 513, [18] = 514,
        [19] = 516, [20] = 516, [21] = 517, [22] = 517, [23] = 517, [24] = 518, [25] = 518, [26] = 520, [27] = 522
    };

    /// <summary>解析 .uproject 的 EngineAssociation(5.3 / 4.27 / {guid}),只取主·次小版本;自定义引擎 guid 返回 null。</summary>
    public static (int Major, int Minor)? ParseAssociation(string? association)
    {
        // Only the leading major.minor digits are taken: 5.3 gives (5, 3), 4.27.2 gives (4, 27),
        // and a braced identifier or null gives null.
        var m = VersionRegex.Match(association?.Trim() ?? "");
        return m.Success ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null;
    }

    private static readonly Regex VersionRegex = new(@"^(\d+)\.(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// 这个引擎版本能否**打开**下面的资产(游戏跑在项目关联的那个版本上)。
    /// Unversioned:任何版本都视为能读。
    /// </summary>
    public static bool CanOpen((int Major, int Minor) engine, UeAssetVersion asset)
    {
        if (asset.Unversioned) { return true; }
        // Engines past the last UE5 entry, such as 5.9, read everything; for a UE5 engine an asset
        // with UE5 number zero opens, otherwise it must not exceed the cap, so 1010 fails on 5.3
        // (cap 1009) and opens on 5.4 (cap 1012).
        if (engine.Major >= 6 || (engine.Major == 5 && engine.Minor > Ue5Max.Keys.Max())) { return true; }
        if (engine.Major == 5) { return asset.Ue5 <= Ue5Max[engine.Minor] || asset.Ue5 == 0; }
        // A UE4 engine needs an asset with no UE5 number whose UE4 number fits that minor's cap,
        // with 522 used for minors missing from the table.
        return engine.Major != 4 || (asset.Ue5 == 0 && asset.Ue4 <= Ue4Max.GetValueOrDefault(engine.Minor, 522));
    }

    /// <summary>资产至少需要的引擎版本(按 UE5 属性优先),用于在提示里给出「需 UE 5.6 以上」这样的话。</summary>
    public static (int Major, int Minor) Minimum(UeAssetVersion asset)
    {
        if (asset.Ue5 > 0)
        {
            // Ue5Max is sorted, so the loop returns the lowest minor that can read the asset; a
            // number past every cap, such as 1020, yields one minor beyond the table, 5.9.
            foreach (var (minor, max) in Ue5Max) { if (asset.Ue5 <= max) { return (5, minor); } }
            return (5, Ue5Max.Keys.Max() + 1);
        }

        // UE4 numbers past every cap fall back to 4.27.
        foreach (var (minor, max) in Ue4Max) { if (asset.Ue4 <= max) { return (4, minor); } }
        return (4, 27);
    }

    /// <summary>
    /// 能否**解析**:包保存于 <paramref name="savedBy"/>、用 <paramref name="engine"/> 打开——
    /// 保存版本比引擎新时,只有同一大版本且两者的资产格式上限不高于引擎的才算可读。
    /// </summary>
    public static bool CanOpenSavedBy((int Major, int Minor) engine, (int Major, int Minor) savedBy)
    {
        // Tuples compare major then minor, so a save not newer than the engine passes; a newer
        // save in the same major passes only if its cap is no higher: saved 5.3 opens in 5.2 since
        // both caps are 1009, saved 5.4 does not.
        if (savedBy.CompareTo(engine) <= 0) { return true; }
        if (savedBy.Major != engine.Major) { return false; }

        var map = engine.Major == 4 ? Ue4Max : engine.Major == 5 ? Ue5Max : null;
        return map is not null && map.TryGetValue(engine.Minor, out var engineMax)
               && map.TryGetValue(savedBy.Minor, out var savedMax) && savedMax <= engineMax;
    }

    /// <summary>给用户看的版本文本。</summary>
    public static string Text((int Major, int Minor) version) => $"UE {version.Major}.{version.Minor}";
}

/// <summary>一个要导入的源文件和它的体检结果。</summary>
public sealed class UeImportEntry(UeSourceFile file)
{
    public UeSourceFile File { get; } = file;
    /// <summary>
    /// Status, Version and IsRedirector start at their defaults and are filled in by Probe; Version
    /// stays null for files other than .uasset and .umap.
    /// </summary>
    public PackageEntryStatus Status { get; set; }
    public UeAssetVersion? Version { get; set; }
    public bool IsRedirector { get; set; }
}

/// <summary>目标工程根目录里的 .uproject。</summary>
public sealed class UeProjectProfile
{
    public required string Root { get; init; }
    public string? ProjectFile { get; init; }

    /// <summary>EngineAssociation 原文(".uproject" 里写的)。</summary>
    public string? Association { get; init; }

    /// <summary>关联的引擎版本;null = 没有/无法比较(自定义引擎、读不到 .uproject)。</summary>
    public (int Major, int Minor)? EngineVersion => UeEngineVersions.ParseAssociation(Association);

    public static UeProjectProfile Read(GameProject project)
    {
        var file = project.ProjectFile;
        // A blank or missing registered .uproject path falls back to the first .uproject in the
        // project folder; an I/O error there leaves no file.
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            // 没登记 .uproject 时到工程目录里找
            try { file = Directory.EnumerateFiles(project.Path, "*.uproject").FirstOrDefault(); }
            catch (IOException) { file = null; }
        }

        // The registered value survives when the file is absent, unreadable or malformed, or lacks
        // a string EngineAssociation.
        var association = project.EngineVersion;    // 先用项目登记的引擎版本,读到 .uproject 再覆盖
        if (file is not null)
        {
            try
            {
                // Trailing commas and comments are accepted when parsing.
                using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
                if (doc.RootElement.TryGetProperty("EngineAssociation", out var node) && node.ValueKind == JsonValueKind.String)
                {
                    association = node.GetString();
                }
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        }

        return new UeProjectProfile { Root = project.Path, ProjectFile = file, Association = association };
    }
}

/// <summary>UE 资产导入前的体检报告。</summary>
public sealed class UeImportCheckReport : IImportCheckReport
{
    public required UeAssetSource Source { get; init; }
    public required UeProjectProfile Project { get; init; }

    /// <summary>要导入的文件及其状态。</summary>
    public required IReadOnlyList<UeImportEntry> Entries { get; init; }

    /// <summary>检查发现的问题和警告。</summary>
    public required IReadOnlyList<ImportFinding> Findings { get; init; }

    public required PackageGuide Guide { get; init; }

    /// <summary>
    /// These counts are recomputed from Findings and Entries on every access; BytesToWrite uses the
    /// same rule as the disk finding and skips identical files.
    /// </summary>
    public int ProblemCount => Findings.Count(c => c.Level == FindingLevel.Problem);
    public int WarningCount => Findings.Count(c => c.Level == FindingLevel.Warning);
    public int NewFileCount => Entries.Count(c => c.Status == PackageEntryStatus.New);
    public int OverwriteCount => Entries.Count(c => c.Status == PackageEntryStatus.Changed);
    public int IdenticalCount => Entries.Count(c => c.Status == PackageEntryStatus.Identical);
    public long BytesToWrite => Entries.Where(c => c.Status != PackageEntryStatus.Identical).Sum(c => c.File.Size);
}
