/*
 * Turns a PackageGuide into ready-to-show text and visibility flags for the package-opening guide
 * panel. The constructor builds every label once, from the guide and a pipeline-mismatch flag.
 * Each Has* property then shows or hides its block by checking whether a string or list is empty.
 * GuideFolderRow wraps one guide folder for the folder list. The records are dropdown options,
 * each pairing an imaging preset, alignment or channel enum with its label.
 */
namespace BraroLio.App.ViewModels.Pages;

using BraroLio.App.Controls;
using BraroLio.Core.Imaging;
using BraroLio.Core.Import;

/// <summary>
/// 「素材包打开指南」整块的展示模型。
/// 每一块可能有，也可能没有，没有就整块不显示。
/// </summary>
public sealed class PackageGuideViewModel
{
    // 「其他场景」最多列几个，剩下的收成一句「还有 N 个」。
    private const int MaxOtherScenes = 8;

    public PackageGuideViewModel(PackageGuide guide, bool pipelineMismatch)
    {
        Guide = guide;

        var scene = guide.StartScene;
        var unreal = guide.IsUnreal;
        // The label depends on two things: whether the scene is a demo, and whether the guide is
        // Unreal ("level" wording) or not ("scene" wording). With no start scene it stays empty.
        SceneLabel = scene is null ? ""
            : scene.IsDemo ? (unreal ? "先打开演示关卡，看看效果" : "先打开演示场景，看看效果")
            : unreal ? "先打开这个关卡，看看效果" : "先打开这个场景，看看效果";
        SceneName = scene?.Name ?? "";
        SceneLocation = scene?.Location ?? "";
        // Steps are numbered from 1, and only the final step gets IsLast. For example, three steps
        // give 1, 2, 3, with IsLast set on 3.
        OpenSteps = guide.OpenSteps
            .Select((text, i) => new ProblemStep(i + 1, text,
                ShowNumber: true, IsLast: i == guide.OpenSteps.Count - 1))
            .ToList();
        // The pink-material hint appears only when the pipelines mismatch and a start scene
        // exists.
        PinkHint = pipelineMismatch && scene is not null
            ? "如果打开后东西是粉色的，是材质和项目的渲染管线对不上，不是素材坏了：先按上面“渲染管线”那一条处理。"
            : "";

        // Skip(1) leaves out the first scene in Scenes. Only the remaining scenes are listed and
        // counted as others.
        var others = guide.Scenes.Skip(1).ToList();
        OtherScenes = others.Take(MaxOtherScenes).ToList();
        // The title shows the full count of other scenes, even when the list is cut to
        // MaxOtherScenes.
        OtherScenesTitle = others.Count == 0 ? ""
            : unreal ? $"其他关卡（{others.Count} 个）" : $"其他场景（{others.Count} 个）";
        // With 11 other scenes, 8 are listed and this reads "还有 3 个". With 8 or fewer it stays
        // empty, so HasMoreScenes is false.
        MoreScenesText = others.Count > MaxOtherScenes
            ? $"还有 {others.Count - MaxOtherScenes} 个"
            : "";

        Folders = guide.Folders.Select(f => new GuideFolderRow(f)).ToList();
        // Text is produced only when the hidden-folder count is positive.
        HiddenFoldersText = guide.HiddenFolderCount > 0
            ? $"还有 {guide.HiddenFolderCount} 个文件夹没有列出来。"
            : "";
        FoldersHint = unreal ? "导入后在 UE 的内容浏览器里能看到这些文件夹。"
            : "导入后在 Unity 的 Project 窗口里能看到这些文件夹。";

        Notes = guide.Notes;
    }

    public PackageGuide Guide { get; }

    public bool HasStartScene => Guide.StartScene is not null;
    public bool NoStartScene => Guide.StartScene is null;

    public string SceneLabel { get; }
    public string SceneName { get; }
    public string SceneLocation { get; }
    public IReadOnlyList<ProblemStep> OpenSteps { get; }
    public string OpenWarning => Guide.OpenWarning;

    public string PinkHint { get; }
    /// <summary>
    /// Visibility flags test the string length, so an empty string hides the block.
    /// </summary>
    public bool HasPinkHint => PinkHint.Length > 0;

    /// <summary>包里没有场景时显示的这句话。</summary>
    public string NoSceneTitle => Guide.IsUnreal ? "素材里没有关卡" : "包里没有场景";

    public string UsageHint => Guide.UsageHint;

    // ── 其他场景 ──

    public IReadOnlyList<PackageGuideScene> OtherScenes { get; }
    public bool HasOtherScenes => OtherScenes.Count > 0;
    public string OtherScenesTitle { get; }
    public string MoreScenesText { get; }
    public bool HasMoreScenes => MoreScenesText.Length > 0;

    // ── 建议放在这些文件夹 ──

    public IReadOnlyList<GuideFolderRow> Folders { get; }
    public bool HasFolders => Folders.Count > 0;
    public string FoldersHint { get; }
    public string HiddenFoldersText { get; }
    public bool HasHiddenFolders => HiddenFoldersText.Length > 0;

    // ── 包里讲了 ──

    public IReadOnlyList<PackageGuideNote> Notes { get; }
    public bool HasNotes => Notes.Count > 0;
}

/// <summary>「建议放在这些文件夹」里的一行。</summary>
public sealed class GuideFolderRow
{
    public GuideFolderRow(PackageGuideFolder folder) => Folder = folder;

    public PackageGuideFolder Folder { get; }

    public string Name => Folder.Name;
    public string Location => Folder.Location;

    /// <summary>是不是子文件夹。</summary>
    public bool IsChild => Folder.Level > 0;

    public bool IsMain => Folder.IsMain;
    public string Title => Folder.Title;
    public bool HasTitle => Folder.Title.Length > 0;
    public string Text => Folder.Text;
    public bool HasText => Folder.Text.Length > 0;
    public string Counts => Folder.Counts;
}

/// <summary>下拉里的一个选项：贴图通道重排预设。</summary>
public sealed record PbrPackPresetOptionItem(PbrPackPresetKind Preset, string Label);

/// <summary>下拉里的一个选项：简易 PBR 贴图预设。</summary>
public sealed record PbrConvertPresetOptionItem(PbrConvertPresetKind Preset, string Label);

/// <summary>下拉里的一个选项：贴图通道拆分预设。</summary>
public sealed record PbrSplitPresetOptionItem(PbrSplitPresetKind Preset, string Label);

/// <summary>下拉里的一个选项：多张 PBR 贴图统一尺寸对齐方式。</summary>
public sealed record PbrSizeAlignmentOptionItem(PbrSizeAlignment Alignment, string Label);

/// <summary>下拉里的一个选项：拆分贴图里的一个通道写往哪张贴图。</summary>
public sealed record PbrSourceChannelOptionItem(PbrChannelSourceKind Kind, string Label);
