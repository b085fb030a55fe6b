/*
 * Immutable view models for a page that lists supplement packages by folder, broken scripts by
 * folder, and the last repair. The group and row classes only hold the values passed to their
 * constructors. LastRepairViewModel derives all of its display text from one ImportBackupRecord.
 * It treats Kind "script-removal" as a script backup and anything else as a material backup,
 * counts the backed-up files by extension, and picks one of three summary sentences.
 */
using System.Collections.Generic;
using System.Linq;
using BraroLio.Core.Import;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>一个文件夹下发粉的包，带文件夹名和说明文字。</summary>
public sealed class SupplementGroupViewModel
{
    public SupplementGroupViewModel(
        string folderName,
        string pinkText,
        IReadOnlyList<SupplementPackageViewModel> packages)
    {
        FolderName = folderName;
        PinkText = pinkText;
        Packages = packages;
    }

    public string FolderName { get; }
    public string PinkText { get; }
    public IReadOnlyList<SupplementPackageViewModel> Packages { get; }
}

public sealed class SupplementPackageViewModel
{
    public SupplementPackageViewModel(string fileName, string fullPath, string relativePath, string detail)
    {
        FileName = fileName;
        FullPath = fullPath;
        RelativePath = relativePath;
        Detail = detail;
    }

    public string FileName { get; }
    public string FullPath { get; }
    public string RelativePath { get; }
    public string Detail { get; }
}

/// <summary>修复脚本要处理的脚本，按文件夹分组。</summary>
public sealed class BrokenScriptGroupViewModel
{
    /// <summary>
    /// Number of extra scripts reported only as text. Zero or a negative value leaves MoreText
    /// empty and HasMore false.
    /// </summary>
    private readonly int _more;

    public const int MaxRows = 8;

    public BrokenScriptGroupViewModel(
        string folderName,
        string countText,
        IReadOnlyList<BrokenScriptViewModel> scripts,
        int more)
    {
        _more = more;
        FolderName = folderName;
        CountText = countText;
        Scripts = scripts;
        // N0 formats with the current culture's group separators, so 1234 gives "1,234" under an
        // English culture.
        MoreText = _more > 0 ? $"另外 {_more:N0} 个脚本一起处理" : "";
    }

    public string FolderName { get; }
    public string CountText { get; }
    public IReadOnlyList<BrokenScriptViewModel> Scripts { get; }
    public bool HasMore => _more > 0;
    public string MoreText { get; }
}

public sealed class BrokenScriptViewModel
{
    public BrokenScriptViewModel(string fileName, string relativePath, string reason)
    {
        FileName = fileName;
        RelativePath = relativePath;
        Reason = reason;
    }

    public string FileName { get; }
    public string RelativePath { get; }
    public string Reason { get; }
}

/// <summary>
/// 上次修复的记录：改过什么、怎么还原。同时认材质和脚本两种备份，
/// 按 <see cref="ImportBackupRecord.Kind"/> 分开报。
/// </summary>
public sealed class LastRepairViewModel
{
    public LastRepairViewModel(ImportBackupRecord record)
    {
        Record = record;
        // The comparison is exact and case-sensitive. Any other Kind, including null, is reported
        // as a material backup.
        IsScripts = record.Kind == "script-removal";
    }

    public ImportBackupRecord Record { get; }
    public bool IsScripts { get; }

    /// <summary>
    /// For material backups, every backed-up file counts, including manifest.json and files with
    /// other extensions.
    /// </summary>
    public int Count => IsScripts
        ? PipelineScripts.ScriptCount(Record)
        : Record.BackedUpFiles.Count;

    /// <summary>
    /// The extension checks ignore case. Each of these properties enumerates BackedUpFiles again on
    /// every read.
    /// </summary>
    private int MaterialFiles => Record.BackedUpFiles.Count(f => f.EndsWith(".mat", System.StringComparison.OrdinalIgnoreCase));
    private int GraphFiles => Record.BackedUpFiles.Count(f => f.EndsWith(".shadergraph", System.StringComparison.OrdinalIgnoreCase));
    public int SceneFiles => Record.BackedUpFiles.Count(f =>
        f.EndsWith(".unity", System.StringComparison.OrdinalIgnoreCase) ||
        f.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is a whole-path match that ignores case, so a path written with backslashes or a
    /// leading folder does not match.
    /// </summary>
    public bool InstalledPackage => Record.BackedUpFiles.Any(f =>
        f.Equals("Packages/manifest.json", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>这次动了什么：材质、Shader Graph、场景和预制体。</summary>
    public string WhatChanged
    {
        get
        {
            var parts = new List<string>();
            if (MaterialFiles > 0) parts.Add($"{MaterialFiles:N0} 个材质");
            if (GraphFiles > 0) parts.Add($"{GraphFiles:N0} 个 Shader Graph");
            if (SceneFiles > 0) parts.Add($"{SceneFiles:N0} 个场景和预制体");
            // Three .mat files and one .prefab give "3 个材质、1 个场景和预制体". If nothing matches these
            // extensions, such as a backup holding only the manifest, it falls back to Count.
            return parts.Count > 0 ? string.Join("、", parts) : $"{Count:N0} 个文件";
        }
    }

    /// <summary>
    /// A material backup that touched no graph, scene, prefab or manifest is described as a shader
    /// swap on Count materials.
    /// </summary>
    public string Text => IsScripts
        ? $"上次修复：{Record.CreatedAt:M 月 d 日 HH:mm} 把 {Count:N0} 个编译不过的脚本放进了回收站"
        : GraphFiles > 0 || SceneFiles > 0 || InstalledPackage
            ? $"上次修复：{Record.CreatedAt:M 月 d 日 HH:mm} 改了 {WhatChanged}"
                + (InstalledPackage ? "，装了 Shader Graph 包" : "")
            : $"上次修复：{Record.CreatedAt:M 月 d 日 HH:mm} 换了 {Count:N0} 个材质的着色器";

    public string Hint => IsScripts
        ? "以后装了对应的渲染管线包、想要回这些脚本时，可以还原。"
        : "打开 Unity 看看材质还粉不粉，不对的话可以还原。";

    public string RestoreText => IsScripts ? "放回" : "还原";
    public string RestoreToolTip => IsScripts
        ? "把移走的脚本连同 .meta 放回原处"
        : "改过的文件放进回收站，原来的放回原处";
}
