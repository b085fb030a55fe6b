/*
 * Defines the display models the project diagnosis page binds to: log-file candidates, errors
 * grouped by asset origin, rule matches with their fix actions, the last automatic fix, and
 * individual evidence lines. Most are built once from a Core result in their constructors and
 * expose get-only values, including disk-existence checks that are not re-run later.
 * DiagnosisMatchItem is the mutable one. Its observable fields track whether a fix has been
 * applied and whether its action can still be invoked, and two computed flags derive from them.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Import;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>日志文件候选列表里的一行。候选可能是本项目的日志，也可能属于其他项目或未标明项目。</summary>
public sealed class DiagnosisLogCandidateItem
{
    /// <summary>
    /// Kept so DisplayName can read the last write time and the manual-pick flag, which are not
    /// copied into properties.
    /// </summary>
    private readonly ProjectLogCandidate _candidate;

    public DiagnosisLogCandidateItem(ProjectLogCandidate candidate)
    {
        _candidate = candidate;
        FilePath = candidate.FilePath;
        FileName = candidate.FileName;
        KindLabel = candidate.KindLabel;
        Ownership = candidate.Ownership;
    }

    public string FilePath { get; }
    public string FileName { get; }
    public string KindLabel { get; }
    public ProjectLogOwnership Ownership { get; }

    public string DisplayName
    {
        get
        {
            // OtherProject always gets a suffix, but Unknown is left unmarked when the user picked
            // the file by hand.
            var suffix = Ownership switch
            {
                ProjectLogOwnership.OtherProject => "（其他项目）",
                ProjectLogOwnership.Unknown when !_candidate.IsManualPick => "（未标明项目）",
                _ => ""
            };

            // Renders as file name, kind, month-day and hour:minute of the last write, then the
            // ownership suffix if any.
            return $"{FileName} — {KindLabel} ({_candidate.LastWriteTime:MM-dd HH:mm}){suffix}";
        }
    }
}

/// <summary>每个资产来源一组：报错属于哪个导入包 / 哪个目录或包。</summary>
public sealed class DiagnosisAssetGroupItem
{
    public DiagnosisAssetGroupItem(AttributedAssetGroup group)
    {
        OwnerName = group.OwnerName;
        // Unity packages and UE plugins share one key but keep separate badges. Any unlisted origin falls
        // back to "root".
        OriginKindKey = group.OriginKind switch
        {
            AssetOriginKind.ImportedPackage => "imported",
            AssetOriginKind.UnityPackage or AssetOriginKind.UnrealPlugin => "package",
            AssetOriginKind.AssetFolder => "folder",
            _ => "root"
        };
        OriginBadge = group.OriginKind switch
        {
            AssetOriginKind.ImportedPackage => "技艺宝盒导入",
            AssetOriginKind.UnityPackage => "Unity 包",
            AssetOriginKind.UnrealPlugin => "UE 插件",
            AssetOriginKind.AssetFolder => "素材目录",
            _ => "项目文件"
        };

        // Folder, import time and list name are added only when present; with none of them the
        // detail line falls back to the owner key.
        var detailParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(group.AssetFolder))
        {
            detailParts.Add("目录：" + group.AssetFolder);
        }
        if (group.ImportedAt is { } importedAt)
        {
            detailParts.Add($"{importedAt.ToLocalTime():yyyy-MM-dd HH:mm} 导入");
        }
        if (!string.IsNullOrWhiteSpace(group.ListName))
        {
            detailParts.Add("清单：" + group.ListName);
        }
        DetailText = detailParts.Count > 0 ? string.Join("  ·  ", detailParts) : group.OwnerKey;

        // Worked example: a group of 7 files previews the first 4, sets HasOverflow and says 3
        // more files are involved; with exactly 4 files there is no overflow text.
        AllRawPaths = group.Files.Select(f => f.RawPath).ToList();
        FileCount = AllRawPaths.Count;
        PreviewPaths = AllRawPaths.Take(4).ToList();
        OverflowSummary = FileCount > 4 ? $"另有 {FileCount - 4} 个文件涉及（可点右侧复制全部路径）" : "";
        HasOverflow = FileCount > 4;

        PackagePath = group.PackagePath;
        // The package must both be named and exist on disk at construction time; the flag is not
        // rechecked later.
        CanCheckImport = !string.IsNullOrWhiteSpace(group.PackagePath) && File.Exists(group.PackagePath);

        // 资产在硬盘上的真实落点：把对应文件 / 目录在资源管理器里选中，只摸不改
        var revealing = group.Files
            .Select(f => f.DiskFilePath)
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && (File.Exists(p) || Directory.Exists(p)));
        // Prefers the first file path that exists on disk, then the package path even if it does
        // not exist, so CanReveal repeats the existence check on whatever was chosen.
        RevealTarget = revealing ?? group.PackagePath ?? "";
        CanReveal = !string.IsNullOrWhiteSpace(RevealTarget) && (File.Exists(RevealTarget) || Directory.Exists(RevealTarget));
    }

    public string OwnerName { get; }
    public string OriginKindKey { get; }
    public string OriginBadge { get; }
    public string DetailText { get; }
    public IReadOnlyList<string> AllRawPaths { get; }
    public IReadOnlyList<string> PreviewPaths { get; }
    public int FileCount { get; }
    public string OverflowSummary { get; }
    public bool HasOverflow { get; }
    public string? PackagePath { get; }
    public bool CanCheckImport { get; }
    public string RevealTarget { get; }
    public bool CanReveal { get; }
}

/// <summary>诊断结果里的一条命中：匹配到的规则、证据和可执行的修复动作。</summary>
public sealed partial class DiagnosisMatchItem : ObservableObject
{
    public required string Id { get; init; }
    public required string EngineLabel { get; init; }
    public required bool IsUnity { get; init; }
    public required string Category { get; init; }
    public required string Title { get; init; }
    public required string MatchBadge { get; init; }
    public bool IsConfigCheckMatch { get; init; }
    public required int HitCount { get; init; }
    public required string Cause { get; init; }

    /// <summary>
    /// Changing this raises change notifications for both computed action flags so bindings
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnresolvedAction), nameof(ShowResolvedCompletedBadge))]
    private bool _isResolvedInProject;

    /// <summary>本次匹配到的日志原文行。没有日志证据时为空。</summary>
    public IReadOnlyList<string> MatchedLogLines { get; init; } = Array.Empty<string>();

    public required string VersionNote { get; init; }
    public required bool HasVersionNote { get; init; }
    public required IReadOnlyList<ErrorDoctorStepItem> Steps { get; init; }

    public required IReadOnlyList<DiagnosisRulePackageTag> RelatedPackageTags { get; init; }
    public required bool HasRelatedPackages { get; init; }

    public required IReadOnlyList<DiagnosisSampleLineItem> SampleLines { get; init; }
    public required bool HasSampleLines { get; init; }

    public required string ActionKey { get; init; }
    public required string OriginalActionButtonText { get; init; }
    public required bool HasAction { get; init; }

    public string ActionParam { get; init; } = "";

    [ObservableProperty] private string _actionButtonText = "";
    [ObservableProperty] private string _resolvedBadgeText = "";
    [ObservableProperty] private string _resolvedDetailText = "";
    /// <summary>
    /// Defaults to true, so a match keeps its action button until this is explicitly cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnresolvedAction), nameof(ShowResolvedCompletedBadge))]
    private bool _canStillInvokeAction = true;

    public bool HasInlineFeedback => !string.IsNullOrWhiteSpace(InlineFeedbackText);
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasInlineFeedback))] private string _inlineFeedbackText = "";
    [ObservableProperty] private string _inlineFeedbackKind = "info";

    /// <summary>
    /// For a match with an action, exactly one of these two flags is true: resolved with no further
    /// action shows the completed badge, and every other combination keeps the action open. Both
    /// are false when HasAction is false.
    /// </summary>
    public bool HasUnresolvedAction => HasAction && (!IsResolvedInProject || CanStillInvokeAction);
    public bool ShowResolvedCompletedBadge => HasAction && IsResolvedInProject && !CanStillInvokeAction;
}

/// <summary>最近一次由本页完成的自动修复。</summary>
public sealed class LastDiagnosisFixViewModel
{
    public LastDiagnosisFixViewModel(ImportBackupRecord record)
    {
        Record = record;
    }

    public ImportBackupRecord Record { get; }

    /// <summary>
    /// A missing or whitespace package title falls back to a generic fix title.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Record.PackageTitle) ? "报错医生修复" : Record.PackageTitle!;

    public string Hint
    {
        get
        {
            var when = Record.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm");
            // The record kind is matched by exact string; any kind other than the two handled here
            // lists every backed-up file by name.
            if (Record.Kind == "script-removal")
            {
                return $"{when} · 移出了 {PipelineScripts.ScriptCount(Record)} 个脚本（可放回原处）";
            }
            if (Record.Kind == "package-fallback")
            {
                // Companion .meta files are not counted as package files; the count is floored at
                // 1, so a backup holding only .meta files still reads as one file.
                var files = Record.BackedUpFiles.Count(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase));
                return $"{when} · 移出了 {Math.Max(files, 1)} 个包文件（可一键放回）";
            }
            return $"{when} · 修改了 " + string.Join("、", Record.BackedUpFiles) + "（可还原）";
        }
    }
}

public sealed record DiagnosisRulePackageTag(string Label, bool IsImported);

/// <summary>一条日志原文证据。没有行号时表示来自工程配置。</summary>
public sealed class DiagnosisSampleLineItem
{
    public DiagnosisSampleLineItem(int lineNumber, string lineText, string? assetPath)
    {
        // A line number of 0 or less is labelled as coming from project configuration instead of a
        // log line.
        LineLabel = lineNumber > 0 ? $"第 {lineNumber} 行" : "工程配置";
        LineText = lineText;
        AssetPath = assetPath ?? "";
    }

    public string LineLabel { get; }
    public string LineText { get; }
    public string AssetPath { get; }
    public bool HasAssetPath => !string.IsNullOrWhiteSpace(AssetPath);
}

/// <summary>报错证据下的一条原始日志行，带行号、资产路径和所属来源。</summary>
public sealed class DiagnosisRawErrorItem
{
    public DiagnosisRawErrorItem(RawLogErrorLine raw)
    {
        LineNumber = raw.LineNumber;
        LineNumberText = $"第 {raw.LineNumber} 行";
        Text = raw.Text;
        AssetPath = raw.AssetPath;
        // Only imported-package owners get a prefix; an unattributed line leaves the owner label
        // empty, which makes HasOwner false.
        OwnerLabel = raw.Attribution is { } attribution
            ? attribution.OriginKind == AssetOriginKind.ImportedPackage ? "导入包：" + attribution.OwnerName : attribution.OwnerName
            : "";
    }

    public int LineNumber { get; }
    public string LineNumberText { get; }
    public string Text { get; }
    public string? AssetPath { get; }
    public bool HasAssetPath => !string.IsNullOrWhiteSpace(AssetPath);
    public string OwnerLabel { get; }
    public bool HasOwner => !string.IsNullOrWhiteSpace(OwnerLabel);
}
