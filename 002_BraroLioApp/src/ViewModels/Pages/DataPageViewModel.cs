/*
 * Turns backup and project data into ready-made display text for the data page.
 * DataImportConfirmation reads a DataBackupInspection once in its constructor and keeps fixed
 * strings for a confirmation view. SinglePbrProjectChoice and SinglePbrFormatChoice wrap a project
 * or image format with the label shown for it.
 */
using System.IO;
using BraroLio.Core.Data;
using BraroLio.Core.Imaging;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;

namespace BraroLio.App.ViewModels.Pages;

public sealed class DataImportConfirmation
{
    public DataImportConfirmation(DataBackupInspection inspection)
    {
        FilePath = inspection.FilePath;
        FileName = Path.GetFileName(inspection.FilePath);
        ArchiveSizeText = "备份包 " + AssetCard.FormatSize(inspection.ArchiveBytes);
        // The timestamp is converted to local time before formatting.
        BackupTimeText = $"备份时间：{inspection.CreatedAt.LocalDateTime:yyyy年MM月dd日 HH:mm}";
        AssetCountText = inspection.AssetCount.ToString("N0");
        ProjectCountText = inspection.ProjectCount.ToString("N0");
        ScreenshotCountText = inspection.ScreenshotCount.ToString("N0");
        // Image files beyond the screenshot count are reported as previews: 12 image files and 10
        // screenshots adds a note of 2.
        ScreenshotLabel = inspection.ImageFileCount > inspection.ScreenshotCount
            ? $"张截图（另含 {inspection.ImageFileCount - inspection.ScreenshotCount:N0} 张预览图）"
            : "张截图";
    }

    public string FilePath { get; }
    public string FileName { get; }
    public string ArchiveSizeText { get; }
    public string BackupTimeText { get; }
    public string AssetCountText { get; }
    public string ProjectCountText { get; }
    public string ScreenshotCountText { get; }
    public string ScreenshotLabel { get; }
}

public sealed class SinglePbrProjectChoice
{
    public SinglePbrProjectChoice(GameProject project)
    {
        Project = project;
    }

    public GameProject Project { get; }
    public string Id => Project.Id;
    /// <summary>
    /// Any engine other than "unreal" counts as Unity; an unrecognized normalized pipeline falls
    /// back to plain "Unity".
    /// </summary>
    public string DisplayName => $"{Project.Name}（{(Project.Engine == "unreal" ? "UE" : RenderPipelineCodes.Normalize(Project.RenderPipeline) switch { "hdrp" => "Unity HDRP", "urp" => "Unity URP", "builtin" => "Unity 内置", _ => "Unity" })}）";
}

public sealed record SinglePbrFormatChoice(ImageFileFormat Format, string Label);
