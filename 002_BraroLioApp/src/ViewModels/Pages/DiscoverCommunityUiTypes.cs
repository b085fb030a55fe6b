/*
 * Builds the view models for the discover pages: two read-only rows for the credit lines and
 * downloadable files, and a report dialog model. Each row copies its item's fields once in the
 * constructor. A source URL is kept, trimmed, only when DiscoverActionRouter.IsSafeHttpUrl accepts
 * it, and is otherwise an empty string. The Has flags tell the view whether to show each field. In
 * the report dialog, editing Detail recomputes the validation message and raises
 * CanConfirmChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BraroLio.App.Services;
using BraroLio.Core.Discover;

namespace BraroLio.App.ViewModels.Pages;

/// <summary>欢迎页底部署名行。</summary>
public sealed class DiscoverPackLicenseRow
{
    public DiscoverPackLicenseRow(PackLicenseItem item)
    {
        Name = item.Name;
        Author = item.Author;
        License = item.License;
        // A rejected URL becomes empty rather than null, which is why HasSourceUrl only checks for
        // empty.
        SourceUrl = DiscoverActionRouter.IsSafeHttpUrl(item.SourceUrl) ? item.SourceUrl.Trim() : string.Empty;
        Note = item.Note;
    }

    public string Name { get; }
    public string Author { get; }
    public bool HasAuthor => !string.IsNullOrWhiteSpace(Author);
    public string License { get; }
    public string SourceUrl { get; }
    public bool HasSourceUrl => !string.IsNullOrEmpty(SourceUrl);
    public string Note { get; }
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

/// <summary>详情页可下载文件行（含审核用版权字段）。</summary>
public sealed class DiscoverAssetEntryViewModel
{
    public DiscoverAssetEntryViewModel(DiscoverAssetEntry entry)
    {
        Title = entry.Title;
        Author = entry.Author;
        License = entry.License;
        SourceUrl = DiscoverActionRouter.IsSafeHttpUrl(entry.SourceUrl) ? entry.SourceUrl.Trim() : string.Empty;
        Note = entry.Note;
    }

    public string Title { get; }
    public string Author { get; }
    public bool HasAuthor => !string.IsNullOrWhiteSpace(Author);
    public string License { get; }
    public bool HasLicense => !string.IsNullOrWhiteSpace(License);
    public string SourceUrl { get; }
    public bool HasSourceUrl => !string.IsNullOrEmpty(SourceUrl);
    public string Note { get; }
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

/// <summary>举报原因选项（与社区服务端约定的 reason 码）。</summary>
public sealed record DiscoverReportReasonOption(string Value, string Label);

/// <summary>作品详情页底部「举报」入口的对话框模型。</summary>
public sealed partial class DiscoverReportConfirmation : ObservableObject, IConfirmationValidatable
{
    public IReadOnlyList<DiscoverReportReasonOption> ReasonOptions { get; } =
    [
        new("copyright", "版权或授权范围有疑问"),
        new("license_mismatch", "协议标注与原页面不一致"),
        new("broken_link", "链接打不开或文件失效"),
        new("other", "其他内容问题"),
    ];

    [ObservableProperty]
    private string _reason = "copyright";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidationError), nameof(CanConfirm))]
    private string _detail = string.Empty;

    [ObservableProperty]
    private string _contact = string.Empty;

    public DiscoverReportConfirmation(long targetId, string targetTitle)
    {
        TargetId = targetId;
        TargetTitle = targetTitle;
    }

    public long TargetId { get; }
    public string TargetTitle { get; }

    /// <summary>
    /// Whitespace-only input counts as missing: a Detail of "  " yields the message, and CanConfirm
    /// is false.
    /// </summary>
    public string? ValidationError =>
        string.IsNullOrWhiteSpace(Detail) ? "请简单说明哪里有问题，方便核查处理。" : null;

    public bool CanConfirm => ValidationError is null;

    public event EventHandler? CanConfirmChanged;

    /// <summary>
    /// Runs after Detail changes, so a subscriber can re-read CanConfirm.
    /// </summary>
    partial void OnDetailChanged(string value)
    {
        CanConfirmChanged?.Invoke(this, EventArgs.Empty);
    }
}
