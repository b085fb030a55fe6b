/*
 * Describes one stored asset package: paths and identity, detected software and asset type,
 * Chinese and English tag lists, scan counts and content flags, plus its items, images, version
 * tests and issues. Most other members are text and colour values derived on every read from those
 * fields. Members marked [JsonIgnore] stay out of System.Text.Json output. RecommendedVersion
 * prefers RecommendedVersionCache whenever it is set, and HasIssueText falls back to
 * UnresolvedIssuesCount when Issues is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using BraroLio.Core.Services;

namespace BraroLio.Core.Models;

public sealed class AssetCard
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string LocalPath { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string PackageCode { get; set; } = "";
    public string Title { get; set; } = "";
    public string SoftwareType { get; set; } = "Unknown";
    public string SoftwareVersion { get; set; } = "";
    public string AssetType { get; set; } = "不确定";
    public string Summary { get; set; } = "";
    public string Note { get; set; } = "";

    public List<string> ZhTags { get; set; } = new();
    public List<string> EnTags { get; set; } = new();
    
    // --- 新增加的扫描标签 ---
    public List<string> PrimaryZhTags { get; set; } = new();
    public List<string> PrimaryEnTags { get; set; } = new();
    public List<string> SecondaryZhTags { get; set; } = new();
    public List<string> SecondaryEnTags { get; set; } = new();
    public List<string> DetectedZhTags { get; set; } = new();
    public List<string> DetectedEnTags { get; set; } = new();
    // --- 新增加的扫描标签结束 ---

    public string CoverImagePath { get; set; } = "";

    /// <summary>Package folder below a moved source root, with '/' separators; null when not recorded.</summary>
    public string? FolderRelativePath { get; set; }

    /// <summary>
    /// Status drives both category colour getters; its default 未测试 is also the value they assume
    /// when Status is null.
    /// </summary>
    public string Status { get; set; } = "未测试";
    public double Confidence { get; set; }

    public int FileCount { get; set; }
    public int FolderCount { get; set; }
    public long TotalSize { get; set; }
    public long PackageFileSize { get; set; }

    public Dictionary<string, int> MainFileTypes { get; set; } = new();
    public List<string> MainDirs { get; set; } = new();

    public bool HasScene { get; set; }
    public bool HasModel { get; set; }
    public bool HasTexture { get; set; }
    public bool HasMaterial { get; set; }
    public bool HasScriptOrBlueprint { get; set; }
    public bool HasPlugin { get; set; }
    public bool HasAnimation { get; set; }
    public bool HasVfx { get; set; }
    public bool HasUi { get; set; }
    public bool HasReadme { get; set; }

    [JsonIgnore]
    public string CategoryBgColor
    {
        get
        {
            // Null becomes 未测试 and spaces are trimmed, so " 有问题 " still gets the preset red pair;
            // the dictionary's comparer ignores case.
            string curStatus = Status?.Trim() ?? "未测试";
            if (PresetColors.TryGetValue(curStatus, out var colors)) return colors.bg;
            // Statuses without a preset use the hash made non-negative, modulo six, to pick a
            // MorandiColors pair; both getters compute the same index, so background and text
            // always come from one pair.
            int hash = Math.Abs(curStatus.GetHashCode());
            return MorandiColors[hash % MorandiColors.Length].bg;
        }
    }

    [JsonIgnore]
    public string CategoryTextColor
    {
        get
        {
            string curStatus = Status?.Trim() ?? "未测试";
            if (PresetColors.TryGetValue(curStatus, out var colors)) return colors.text;
            int hash = Math.Abs(curStatus.GetHashCode());
            return MorandiColors[hash % MorandiColors.Length].text;
        }
    }

    [JsonIgnore]
    public string CreatedAtDisplayText => TimeHelper.FormatBeijingTime(CreatedAt, "yyyy-MM-dd HH:mm");

    [JsonIgnore]
    public string UpdatedAtDisplayText => TimeHelper.FormatBeijingTime(UpdatedAt, "yyyy-MM-dd HH:mm");

    public DateTime? LastViewedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Kept only in memory; BatchAnalysisRow.CanSave refuses a card whose value here is non-empty.
    /// </summary>
    [JsonIgnore]
    public string? AnalysisError { get; set; }

    /// <summary>
    /// An empty or whitespace note shows an em dash, which NoteTextColor pairs with the muted grey
    /// #A1B5B8 instead of the dark #2C3E50.
    /// </summary>
    [JsonIgnore]
    public string NoteDisplayText => string.IsNullOrWhiteSpace(Note) ? "—" : Note;

    [JsonIgnore]
    public string NoteTextColor => string.IsNullOrWhiteSpace(Note) ? "#A1B5B8" : "#2C3E50";

    public List<AssetItem> Items { get; set; } = new();
    public List<AssetImage> Images { get; set; } = new();
    public List<VersionTest> VersionTests { get; set; } = new();
    public List<AssetIssue> Issues { get; set; } = new();

    // --- 新增显示属性 ---
    public string ZhTagsText => string.Join("、", ZhTags);
    public string EnTagsText => string.Join(", ", EnTags);
    
    /// <summary>
    /// With no primary tags this falls back to every ZhTags entry, while PrimaryEnTagsText falls
    /// back to only the first six EnTags.
    /// </summary>
    public string PrimaryZhTagsText => string.Join("、", PrimaryZhTags.Count > 0 ? PrimaryZhTags : ZhTags);
    [JsonIgnore]
    public string AllTagsToolTip
    {
        get
        {
            // Uses the same primary fallback; secondary tags have none, and each line shows 无 for
            // an empty list. AppendLine puts Environment.NewLine between the two lines and nothing
            // after the second.
            var primary = PrimaryZhTags.Count > 0 ? PrimaryZhTags : ZhTags;
            var secondary = SecondaryZhTags;
            
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"⭐ 主要标签：{(primary.Count > 0 ? string.Join("、", primary) : "无")}");
            sb.Append($"🏷️ 辅助标签：{(secondary.Count > 0 ? string.Join("、", secondary) : "无")}");
            
            return sb.ToString();
        }
    }
    public string PrimaryEnTagsText => string.Join(", ", PrimaryEnTags.Count > 0 ? PrimaryEnTags : EnTags.Take(6));
    
    public string SecondaryZhTagsText => string.Join("、", SecondaryZhTags);
    public string SecondaryEnTagsText => string.Join(", ", SecondaryEnTags);
    
    public string DetectedZhTagsText => string.Join("、", DetectedZhTags);
    public string DetectedEnTagsText => string.Join(", ", DetectedEnTags);
    // --- 新增显示属性结束 ---

    public string MainFileTypesText => string.Join(" / ", MainFileTypes
        .OrderByDescending(x => x.Value)
        .Take(8)
        .Select(x => $"{x.Key}:{x.Value}"));

    /// <summary>
    /// Only the first eight directories, in list order, are shown.
    /// </summary>
    public string MainDirsText => string.Join(" / ", MainDirs.Take(8));
    public string SizeText => FormatSize(TotalSize);
    public string FileCountText => FileCount.ToString("N0");
    public string FolderCountText => FolderCount.ToString("N0");
    /// <summary>
    /// P0 scales by 100 and rounds to a whole number, so 0.856 shows as 86 with a percent sign
    /// placed by the current culture.
    /// </summary>
    public string ConfidenceText => $"{Confidence:P0}";
    public string SoftwareDisplayText
    {
        get
        {
            // The match is exact and case-sensitive: Unity and UnrealEngine add the version in
            // brackets when one is recorded, and any other value, including the default Unknown,
            // shows 不确定.
            return SoftwareType switch
            {
                "Unity" => string.IsNullOrEmpty(SoftwareVersion) ? "Unity" : $"Unity ({SoftwareVersion})",
                "UnrealEngine" => string.IsNullOrEmpty(SoftwareVersion) ? "UE" : $"UE ({SoftwareVersion})",
                "ThreeD" => "3D",
                "Texture" => "贴图",
                _ => "不确定"
            };
        }
    }

    public string SearchReason { get; set; } = "";

    [JsonIgnore]
    public List<AssetCard> SubCards { get; set; } = new();

    [JsonIgnore]
    public string? RecommendedVersionCache { get; set; }

    [JsonIgnore]
    public int UnresolvedIssuesCount { get; set; }

    /// <summary>
    /// A non-empty cache wins; otherwise the first test in list order whose Status is exactly 推荐版本
    /// or 正常 supplies its SoftwareVersion, and 未记录 appears when none matches or that version is
    /// null.
    /// </summary>
    public string RecommendedVersion => string.IsNullOrEmpty(RecommendedVersionCache) 
        ? VersionTests.FirstOrDefault(x => x.Status == "推荐版本" || x.Status == "正常")?.SoftwareVersion ?? "未记录"
        : RecommendedVersionCache;

    /// <summary>
    /// Once Issues holds entries, only their IsResolved flags count and UnresolvedIssuesCount is
    /// ignored; with an empty list, a count above zero still gives 有问题.
    /// </summary>
    public string HasIssueText =>
        (Issues.Count > 0 ? Issues.Any(x => !x.IsResolved) : UnresolvedIssuesCount > 0) ? "有问题" : "无未解决";

    /// <summary>
    /// A cover path alone is enough for 有, even with no AssetImage entries.
    /// </summary>
    public string HasImageText => (Images.Count > 0 || !string.IsNullOrWhiteSpace(CoverImagePath)) ? "有" : "无";
    public string SearchReasonText => string.IsNullOrWhiteSpace(SearchReason) ? "" : SearchReason;

    /// <summary>
    /// Background and text hex pairs for known status words; several words share a pair, such as
    /// 正常可用 and 已分析.
    /// </summary>
    private static readonly Dictionary<string, (string bg, string text)> PresetColors =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "未测试", ("#F3F4F6", "#4B5563") },
            { "正常可用", ("#DCFCE7", "#15803D") },
            { "已分析", ("#DCFCE7", "#15803D") },
            { "有问题", ("#FEE2E2", "#B91C1C") },
            { "常用推荐", ("#FEF3C7", "#B45309") },
            { "常用", ("#FEF3C7", "#B45309") },
            { "无法使用", ("#EDE9FE", "#6D28D9") },
            { "不兼容", ("#EDE9FE", "#6D28D9") }
        };

    private static readonly (string bg, string text)[] MorandiColors =
    {
        ("#E0F2FE", "#0369A1"), ("#E2F8F0", "#0D9488"), ("#FCE7F3", "#BE185D"),
        ("#F3E8FF", "#7E22CE"), ("#E0E7FF", "#4338CA"), ("#ECFCCB", "#4D7C0F")
    };

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB, then prints up to two
    /// decimals: 1536 gives 1.5 KB and 1048576 gives 1 MB. A negative size stays in B, and the
    /// decimal separator follows the current culture.
    /// </summary>
    public static string FormatSize(long size)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = size;
        int unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }
        return $"{value:0.##} {units[unitIndex]}";
    }
}
