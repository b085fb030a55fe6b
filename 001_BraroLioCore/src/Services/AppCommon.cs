/*
 * Builds the in-app release notes view from a bundled history and optional remote changelog items,
 * and checks the running executable's names and metadata against expected brand values.
 * BuildViewForVersion passes remote items through ConvertRemoteItems, which turns each item's text
 * into bullets with ParseReleaseNotesLines. It keeps only releases at or below the running version
 * and falls back to the bundled History when no remote entry survives. ValidateBasicBrandIntegrity
 * reads the entry assembly and process path, compares them in ValidateAgainst, and merges the
 * result with AppBuildManifest.Validate issues.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroLio.Core.Services;

/// <summary>Release notes resolved for the running version and optional newer release.</summary>
public sealed record ReleaseNotesResolution(
    ReleaseNoteEntry CurrentEntry,
    IReadOnlyList<ReleaseNoteEntry> EarlierHistory,
    bool FromRemote);
/// <summary>Serialized app integrity check result.</summary>
public sealed record AppIntegrityResult(bool IsValid, string Message)
{
    /// <summary>
    /// Shared success instance with an empty message, so callers can compare against it or skip
    /// empty messages.
    /// </summary>
    public static AppIntegrityResult Valid { get; } = new(true, "");
}
/// <summary>Structured release entry for the in-app notes window.</summary>
public sealed record ReleaseNoteEntry(
    string Version,
    string ReleaseDate,
    string Title,
    IReadOnlyList<string> Highlights);
/// <summary>Structured release notes shipped with the app for in-app browsing.</summary>
public static partial class AppReleaseNotesCatalog
{
    /// <summary>
    /// Ordered newest first: GetForVersion and BuildViewForVersion use element 0 as the default, so
    /// new releases must be inserted at the top.
    /// </summary>
    public static IReadOnlyList<ReleaseNoteEntry> History { get; } =
    [
        new(
            "2.0.0",
            "2026-11-17",
            "技艺宝盒 V2.0 · 游戏开发工具箱",
            [
                "新增「我的项目」启动台：统一管理 Unity 与 UE 项目、备忘和待办，并支持清理 Library、DDC 等大缓存（放进回收站可还原）。",
                "「我的素材」升级：直接看包内预览图，支持 RAR / 7z 只读分析、监视文件夹自动入库、按项目建清单、管线标签以及制作人员名单导出。",
                "新增「导入前体检」「修复粉色材质」「切换渲染管线」：导入前提前检查管线、版本和覆盖风险，导入后也能一键备份并还原。",
                "新增「报错医生」：支持贴报错原文或大白话搜解决办法，也可读取项目日志定位出错的素材包并一键修复常见工程问题。",
                "新增「工具箱」与「发现」：包含贴图批量处理、法线翻转、PBR 通道打包与单图生成 PBR、TMP 中文字符集、应用图标生成，以及免费可商用素材直接下载。",
                "新增「数据一键备份与导入」：换电脑或重装系统前可打包带走项目、素材卡、备注和截图，导入前自动备份可撤回。"
            ]),
        new(
            "1.18.22",
            "2026-09-18",
            "V1.18.22 · 素材库稳定性与安全更新",
            [
                "优化大体积 UnityPackage 扫描性能，并强化本地词库加载校验。",
                "修复部分资源包中文标签去重异常与搜索排序抖动问题。",
                "完善版本检查与下载核验流程，降低异常网络环境下的重试失败率。"
            ]),
        new(
            "1.16.0",
            "2026-08-29",
            "V1.16.0 · 识别词库与检索增强",
            [
                "扩充场景、植被、UI 与动作类英文关键词的中文识别覆盖面。",
                "新增按软件类型、资源分类与版本测试状态筛选素材。"
            ]),
        new(
            "1.13.0",
            "2026-08-14",
            "V1.13.0 · 技艺宝盒首发版本",
            [
                "支持本地扫描 Unity / UE / 3D 素材包并自动生成中文素材卡与截图档案。",
                "提供版本兼容性测试记录、问题排查笔记与离线本地数据库存储。"
            ])
    ];

    /// <summary>Find the note for a specific app version (exact match, or the newest).</summary>
    public static ReleaseNoteEntry GetForVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return History[0];
        }

        foreach (var item in History)
        {
            // Matches with CompareVersions returning 0 rather than with string equality.
            if (AppVersionService.CompareVersions(item.Version, version) == 0)
            {
                return item;
            }
        }

        // An unlisted version falls back to the newest entry, e.g. "1.17.0" yields the 2.0.0 note.
        return History[0];
    }

    public static ReleaseNotesResolution BuildViewForVersion(
        IReadOnlyList<AppChangelogItem>? remoteItems,
        string? currentVersion)
    {
        // A blank running version is treated as the newest bundled version.
        var effectiveVersion = string.IsNullOrWhiteSpace(currentVersion)
            ? History[0].Version
            : AppVersionService.NormalizeVersion(currentVersion);

        var remoteEntries = ConvertRemoteItems(remoteItems);
        if (remoteEntries.Count == 0)
        {
            // Bundled-only path: the chosen entry may itself be the History[0] fallback when the
            // version is unlisted.
            var fallbackCurrent = GetForVersion(effectiveVersion);
            // Only strictly older entries go into history, e.g. running 1.16.0 gives [1.13.0].
            var fallbackHistory = History
                .Where(item => AppVersionService.CompareVersions(item.Version, fallbackCurrent.Version) < 0)
                .ToList();
            return new ReleaseNotesResolution(fallbackCurrent, fallbackHistory, FromRemote: false);
        }

        // Drops remote releases newer than the running version.
        var mergedRemote = remoteEntries
            .Where(item => AppVersionService.CompareVersions(item.Version, effectiveVersion) <= 0)
            .ToList();

        // Without an exact remote match, the bundled note is used. For example, running 1.17.0
        // with remote [1.18.22, 1.16.0] leaves merged [1.16.0], takes the bundled 2.0.0 entry as
        // current and keeps [1.16.0] as history.
        var currentEntry = mergedRemote
            .FirstOrDefault(item => AppVersionService.CompareVersions(item.Version, effectiveVersion) == 0)
            ?? GetForVersion(effectiveVersion);

        var earlierHistory = mergedRemote
            .Where(item => AppVersionService.CompareVersions(item.Version, currentEntry.Version) < 0)
            .ToList();

        // FromRemote is true whenever any remote entry converted, even if the current entry came
        // from History or mergedRemote is empty.
        return new ReleaseNotesResolution(currentEntry, earlierHistory, FromRemote: true);
    }

    public static IReadOnlyList<ReleaseNoteEntry> ConvertRemoteItems(
        IReadOnlyList<AppChangelogItem>? remoteItems)
    {
        if (remoteItems is null || remoteItems.Count == 0)
        {
            return [];
        }

        var entries = new List<ReleaseNoteEntry>();
        // The first item per normalized version wins, ignoring case.
        var seenVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in remoteItems)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Version))
            {
                continue;
            }

            var normalized = AppVersionService.NormalizeVersion(item.Version);
            // The version is recorded as seen before its notes are checked, so a later duplicate
            // that has notes is still dropped.
            if (string.IsNullOrWhiteSpace(normalized) || !seenVersions.Add(normalized))
            {
                continue;
            }

            var highlights = ParseReleaseNotesLines(item.ReleaseNotes);
            // Items whose notes yield no bullet lines are left out entirely.
            if (highlights.Count == 0)
            {
                continue;
            }

            entries.Add(new ReleaseNoteEntry(
                normalized,
                ReleaseDateFromPublishedAt(item.PublishedAt),
                "技艺宝盒 V" + normalized,
                highlights));
        }

        // Sorts descending (right compared to left) so remote entries are newest first, like
        // History.
        entries.Sort((left, right) =>
            AppVersionService.CompareVersions(right.Version, left.Version));
        return entries;
    }

    private static string ReleaseDateFromPublishedAt(string? rawDate)
    {
        if (string.IsNullOrWhiteSpace(rawDate))
        {
            return string.Empty;
        }

        var trimmed = rawDate.Trim();
        // ISO-like text such as "2026-09-18T10:00:00Z" is cut to "2026-09-18" without parsing, so
        // no time-zone conversion shifts the day.
        if (trimmed.Length >= 10 && trimmed[4] == '-' && trimmed[7] == '-')
        {
            return trimmed[..10];
        }

        // Other formats are parsed with the current culture and reformatted; unparseable text is
        // returned trimmed as is.
        if (DateTimeOffset.TryParse(trimmed, out var parsed))
        {
            return parsed.ToString("yyyy-MM-dd");
        }

        return trimmed;
    }

    /// <summary>Release notes are plain text with one bullet per line.</summary>
    public static IReadOnlyList<string> ParseReleaseNotesLines(string? rawNotes)
    {
        if (string.IsNullOrWhiteSpace(rawNotes))
        {
            return [];
        }

        // Removes a leading label such as "更新内容：", only at the very start of the text.
        var normalized = LeadingChangeLogLabelRegex().Replace(rawNotes.Trim(), string.Empty);
        normalized = normalized.Replace("\r\n", "\n").Replace('\r', '\n');
        // Splits numbered items written on one line, e.g. "修复A 2. 优化B" becomes "修复A\n2. 优化B"; the
        // lookahead keeps the number and only the whitespace is replaced.
        normalized = InlineNumberedItemBoundaryRegex().Replace(normalized, "\n");

        var lines = new List<string>();
        // Deduplication runs after prefix stripping, so "1. X" and "- X" collapse into one bullet.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rawLine in normalized.Split('\n'))
        {
            var line = StripListPrefix(rawLine.Trim());
            if (string.IsNullOrWhiteSpace(line) || !seen.Add(line))
            {
                continue;
            }

            lines.Add(line);
        }

        return lines;
    }

    /// <summary>Short teaser for the update sheet body, so users see there are release notes.</summary>
    public static string SummarizeReleaseNotes(string? rawNotes, int maxLength = 56)
    {
        var lines = ParseReleaseNotesLines(rawNotes);
        if (lines.Count == 0)
        {
            // Placeholder text when the notes hold no usable line.
            return "点击「更新说明」查看本次改进内容。";
        }

        var first = lines[0];
        // The 8 characters reserve room for the count suffix. With maxLength 56, a 40-character
        // first line and 3 lines gives "first（共 3 项改进）".
        if (lines.Count > 1 && first.Length + 8 < maxLength)
        {
            return $"{first}（共 {lines.Count} 项改进）";
        }

        if (first.Length <= maxLength)
        {
            return first;
        }

        // Keeps maxLength - 1 characters plus "…", e.g. a 70-character line with maxLength 56
        // becomes 55 characters and an ellipsis; Math.Max keeps at least one character when
        // maxLength is 1 or less.
        return first[..Math.Max(1, maxLength - 1)].TrimEnd() + "…";
    }

    [GeneratedRegex(@"^(本次更新|更新内容|更新说明)\s*[：:]\s*", RegexOptions.Compiled)]
    private static partial Regex LeadingChangeLogLabelRegex();

    [GeneratedRegex(@"\s+(?=\d{1,2}(?:\.\s+|、))", RegexOptions.Compiled)]
    private static partial Regex InlineNumberedItemBoundaryRegex();

    /// <summary>
    /// Strips "1. ", "1、", "1)" and bullets "•", "-", "*". A digit followed by a dot needs
    /// whitespace after it, so "1.5x" is kept.
    /// </summary>
    [GeneratedRegex(@"^(?:\d{1,2}(?:\.\s+|、|\)\s*)|[•\-\*]\s*)", RegexOptions.Compiled)]
    private static partial Regex ListPrefixRegex();

    private static string StripListPrefix(string line) =>
        ListPrefixRegex().Replace(line.Trim(), string.Empty).Trim();
}
/// <summary>Integrity checks for the official portable layout and build manifest.</summary>
public static class AppIntegrityService
{
    /// <summary>
    /// The V1 names are used only by the parameterless overload; the public V2 names are for
    /// callers passing them explicitly.
    /// </summary>
    private const string V1ExpectedExeName = "技艺宝盒.exe";
    private const string V1ExpectedAssemblyName = "技艺宝盒";

    public const string V2ExpectedExeName = "BraroLio.exe";
    public const string V2ExpectedAssemblyName = "BraroLio";

    private const string ExpectedCompany = "BraroLio";
    private const string ExpectedProduct = "技艺宝盒";

    public static AppIntegrityResult ValidateBasicBrandIntegrity()
    {
        return ValidateBasicBrandIntegrity(V1ExpectedExeName, V1ExpectedAssemblyName);
    }

    public static AppIntegrityResult ValidateBasicBrandIntegrity(string expectedExeName, string expectedAssemblyName)
    {
        // Falls back to the executing assembly when GetEntryAssembly returns null.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        var actualAssemblyName = assembly.GetName().Name ?? "";
        // A null ProcessPath yields an empty file name, which fails the exe-name check.
        var actualExeName = Path.GetFileName(Environment.ProcessPath ?? "");
        var actualProduct = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product ?? "";
        var actualCompany = assembly.GetCustomAttribute<System.Reflection.AssemblyCompanyAttribute>()?.Company ?? "";
        var brandResult = ValidateAgainst(
            actualExeName,
            actualAssemblyName,
            actualCompany,
            actualProduct,
            expectedExeName,
            expectedAssemblyName);

        // The manifest is checked even when the brand check passes, so both kinds of issue are
        // reported together.
        var manifestIssues = AppBuildManifest.Validate();
        if (brandResult.IsValid && manifestIssues.Count == 0)
        {
            return AppIntegrityResult.Valid;
        }

        // Combine both messages for the caller.
        var messages = new List<string>();
        if (!brandResult.IsValid && !string.IsNullOrWhiteSpace(brandResult.Message))
            messages.Add(brandResult.Message);
        // Manifest messages already present in the list are not added twice.
        foreach (var m in manifestIssues)
            if (!messages.Contains(m)) messages.Add(m);

        return new AppIntegrityResult(false, string.Join(Environment.NewLine, messages));
    }

    internal static AppIntegrityResult ValidateAgainst(
        string actualExeName,
        string actualAssemblyName,
        string actualCompany,
        string actualProduct,
        string expectedExeName,
        string expectedAssemblyName)
    {
        var failures = new List<string>();
        // Only the exe name is compared case-insensitively; the other three use ordinal
        // comparison.
        if (!string.Equals(actualExeName, expectedExeName, StringComparison.OrdinalIgnoreCase))
        {
            failures.Add("程序文件名不是官方发布名称。");
        }

        if (!string.Equals(actualAssemblyName, expectedAssemblyName, StringComparison.Ordinal))
        {
            failures.Add("程序内部名称不是官方发布名称。");
        }

        // Company and product are fixed values whichever expected names the caller passes.
        if (!string.Equals(actualCompany, ExpectedCompany, StringComparison.Ordinal))
        {
            failures.Add("发布者信息不是官方发布者。");
        }

        if (!string.Equals(actualProduct, ExpectedProduct, StringComparison.Ordinal))
        {
            failures.Add("产品名称不是官方产品名称。");
        }

        // Every mismatch is collected rather than stopping at the first, and they are joined one
        // per line.
        if (failures.Count > 0)
        {
            return new AppIntegrityResult(false, string.Join(Environment.NewLine, failures));
        }

        return AppIntegrityResult.Valid;
    }
}
