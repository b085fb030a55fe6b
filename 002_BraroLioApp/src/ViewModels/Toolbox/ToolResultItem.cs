/*
 * Holds one row of a batch result list as fixed values set by the constructor. The Is* flags,
 * HasSizeSummary and StatusText are derived from Status and SizeSummary for binding.
 */
using BraroLio.Core.Imaging;

namespace BraroLio.App.ViewModels.Toolbox;

/// 跑完一批之后，结果列表里的一项：标题 + 一句说明 + 状态，一行一项。
public sealed class ToolResultItem
{
    public ToolResultItem(string title, string detail, BatchItemStatus status, string? sizeSummary = null, string? fullPath = null)
    {
        Title = title;
        Detail = detail;
        Status = status;
        // Null is stored as an empty string, so HasSizeSummary can test only the length.
        SizeSummary = sizeSummary ?? string.Empty;
        FullPath = fullPath;
    }

    /// 文件（或 WAD 条目）名
    public string Title { get; }
    /// 说明：输出位置 / 跳过原因
    public string Detail { get; }
    public BatchItemStatus Status { get; }
    /// 体积变化一行，形如 "320 KB → 47 KB（-85.4%）"；不涉及体积时（提取 WAD 条目）为空串
    public string SizeSummary { get; }
    /// 文件的完整路径，可能没有
    public string? FullPath { get; }
    public bool IsSucceeded => Status == BatchItemStatus.Succeeded;
    public bool IsSkipped => Status == BatchItemStatus.Skipped;
    /// <summary>
    /// Only Failed sets this, while StatusText's fallback shows 失败 for any status other than
    /// Succeeded or Skipped.
    /// </summary>
    public bool IsFailed => Status == BatchItemStatus.Failed;
    public bool HasSizeSummary => SizeSummary.Length > 0;

    /// 状态文字；跳过 / 失败都写出来，别只靠图标颜色分辨。
    public string StatusText => Status switch
    {
        BatchItemStatus.Succeeded => "成功",
        BatchItemStatus.Skipped => "已跳过",
        _ => "失败",
    };
}
