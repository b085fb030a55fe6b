/*
 * Backs the display of one free pack and its download: the constructor copies the pack's fields
 * into fixed display properties, and the download-related observable properties change over time.
 * Link fields are kept only when the URL check accepts them, and the format, size and item count
 * are joined into a single meta line. A caller feeds each download progress snapshot to
 * ApplyProgress, which stores the raw values and then calls RefreshDerivedState. That method
 * recomputes every flag, button label, badge and progress text from the current state, byte counts
 * and whether the pack offers a direct download.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroLio.App.Services;
using BraroLio.Core.Discover;

namespace BraroLio.App.ViewModels.Pages;

public sealed partial class DiscoverLinkedPackViewModel : ObservableObject
{
    public DiscoverLinkedPackViewModel(FreePackItem pack, string downloadDirectory)
    {
        RawPack = pack;
        Id = pack.Id;
        Title = pack.Title;
        Summary = pack.Summary;
        HasSummary = !string.IsNullOrWhiteSpace(pack.Summary);

        // Only the present parts are joined, so a format " zip ", a known size and 12 items give
        // "ZIP · <size> · 含 12 个素材"; with none of them MetaText is empty and HasMeta is false.
        var metaParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(pack.FileFormat))
        {
            metaParts.Add(pack.FileFormat.Trim().ToUpperInvariant());
        }

        if (pack.FileSizeBytes > 0)
        {
            metaParts.Add(DiscoverDetailViewModel.FormatFileSize(pack.FileSizeBytes));
        }

        if (pack.ItemCount > 0)
        {
            metaParts.Add($"含 {pack.ItemCount} 个素材");
        }

        MetaText = string.Join(" · ", metaParts);
        HasMeta = metaParts.Count > 0;

        LicenseType = pack.LicenseType;
        HasLicenseType = !string.IsNullOrWhiteSpace(pack.LicenseType);
        LicenseSummary = pack.LicenseSummary;
        HasLicenseSummary = !string.IsNullOrWhiteSpace(pack.LicenseSummary);

        SourceName = pack.SourceName;
        // A source link the URL check rejects becomes an empty string, so HasSourceUrl is false
        // and the view has no link to open; a source name alone still makes HasSource true.
        SourceUrl = DiscoverActionRouter.IsSafeHttpUrl(pack.SourceUrl) ? pack.SourceUrl.Trim() : string.Empty;
        HasSourceUrl = !string.IsNullOrEmpty(SourceUrl);
        HasSource = !string.IsNullOrWhiteSpace(SourceName) || HasSourceUrl;

        AttributionText = pack.AttributionText;
        HasAttribution = !string.IsNullOrWhiteSpace(pack.AttributionText);

        HasR2Download = pack.HasR2Download;
        // The backup drive URL is checked and trimmed the same way, and every drive flag below
        // depends on the result.
        BackupDriveUrl = DiscoverActionRouter.IsSafeHttpUrl(pack.BackupDriveUrl) ? pack.BackupDriveUrl.Trim() : string.Empty;
        HasBackupDriveUrl = !string.IsNullOrEmpty(BackupDriveUrl);
        BackupDriveCode = pack.BackupDriveCode;
        HasBackupDriveCode = !string.IsNullOrWhiteSpace(pack.BackupDriveCode);
        // A pack counts as drive-only when it has no direct download but does have an accepted
        // drive URL; when it has neither, HasNoDownloadMethod is set instead.
        IsDriveOnlyDelivery = !HasR2Download && HasBackupDriveUrl;
        DriveOnlyNoticeText = HasBackupDriveCode
            ? "该素材包体积较大，已托管在国内网盘以保证下载速度。请点击下方按钮前往下载，可一键复制提取码。"
            : "该素材包体积较大，已托管在国内网盘以保证下载速度。请点击下方按钮前往网盘下载。";
        // The tooltip changes with the drive's role: a fallback when a direct download exists,
        // otherwise the only route.
        BackupDriveToolTip = HasR2Download
            ? "直接下载较慢或失败时，可改用备用网盘下载"
            : "打开浏览器前往国内网盘下载此素材包";
        HasNoDownloadMethod = !HasR2Download && !HasBackupDriveUrl;

        // This writes the backing field directly, so no property-changed event is raised. That is
        // harmless here because nothing can be listening yet during construction.
        _downloadDirectory = downloadDirectory;
        // A non-positive pack size leaves TotalBytes null, which later makes an active download
        // show an indeterminate bar.
        TotalBytes = pack.FileSizeBytes > 0 ? pack.FileSizeBytes : null;

        foreach (var item in pack.LicenseItems)
        {
            // License entries with a blank name are skipped, so the count shown on the expand
            // button covers only named rows.
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                continue;
            }

            LicenseItems.Add(new DiscoverPackLicenseRow(item));
        }

        HasLicenseItems = LicenseItems.Count > 0;
        // Running the refresh once here makes the derived flags and texts match the field's
        // default download state before any progress arrives.
        RefreshDerivedState();
    }

    public FreePackItem RawPack { get; }

    public ObservableCollection<DiscoverPackLicenseRow> LicenseItems { get; } = new();

    public long Id { get; }

    public string Title { get; }

    public string Summary { get; }

    public bool HasSummary { get; }

    public string MetaText { get; }

    public bool HasMeta { get; }

    public string LicenseType { get; }

    public bool HasLicenseType { get; }

    public string LicenseSummary { get; }

    public bool HasLicenseSummary { get; }

    public string SourceName { get; }

    public string SourceUrl { get; }

    public bool HasSourceUrl { get; }

    public bool HasSource { get; }

    public string AttributionText { get; }

    public bool HasAttribution { get; }

    public bool HasR2Download { get; }

    public string BackupDriveUrl { get; }

    public bool HasBackupDriveUrl { get; }

    public string BackupDriveCode { get; }

    /// <summary>
    /// The label is rebuilt on each read; it needs no change notification because BackupDriveCode
    /// is fixed after construction.
    /// </summary>
    public string CopyBackupCodeButtonText => "复制提取码：" + BackupDriveCode;

    public bool HasBackupDriveCode { get; }

    public bool IsDriveOnlyDelivery { get; }

    public string DriveOnlyNoticeText { get; }

    public string BackupDriveToolTip { get; }

    public bool HasNoDownloadMethod { get; }

    public bool HasLicenseItems { get; }

    /// <summary>
    /// Flipping the expanded flag also raises a change for LicenseItemsButtonText, so the button
    /// label switches between the collapse text and the item-count text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenseItemsButtonText))]
    private bool _isLicenseItemsExpanded;

    public string LicenseItemsButtonText => IsLicenseItemsExpanded
        ? "收起素材协议明细"
        : $"查看包内素材协议（{LicenseItems.Count} 项）";

    [ObservableProperty]
    private string _downloadDirectory = string.Empty;

    [ObservableProperty]
    private FreePackDownloadState _downloadState;

    [ObservableProperty]
    private long _bytesDownloaded;

    [ObservableProperty]
    private long? _totalBytes;

    [ObservableProperty]
    private double _speedBytesPerSecond;

    [ObservableProperty]
    private TimeSpan? _estimatedRemaining;

    [ObservableProperty]
    private string _savedFilePath = string.Empty;

    [ObservableProperty]
    private bool _sha256Verified;

    [ObservableProperty]
    private bool _suggestBackupDrive;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private bool _isProgressIndeterminate;

    [ObservableProperty]
    private bool _isStatusBoxVisible;

    [ObservableProperty]
    private bool _isProgressBarVisible;

    [ObservableProperty]
    private bool _isBusyDownloading;

    [ObservableProperty]
    private bool _canStop;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _isFailed;

    [ObservableProperty]
    private bool _hasPartialBytes;

    [ObservableProperty]
    private bool _canStartOrResume;

    [ObservableProperty]
    private bool _canRestart;

    [ObservableProperty]
    private bool _canDiscardPartial;

    [ObservableProperty]
    private bool _canChangeDirectory;

    [ObservableProperty]
    private bool _backupDriveIsPrimary;

    [ObservableProperty]
    private string _primaryDownloadButtonText = "下载素材包";

    [ObservableProperty]
    private string _backupDriveButtonText = "前往网盘下载";

    [ObservableProperty]
    private string _progressHeadline = string.Empty;

    [ObservableProperty]
    private string _progressDetail = string.Empty;

    [ObservableProperty]
    private string _statusBadgeText = string.Empty;

    [ObservableProperty]
    private bool _hasStatusBadge;

    [ObservableProperty]
    private bool _isSuccessBadge;

    [ObservableProperty]
    private bool _isWarningBadge;

    [ObservableProperty]
    private bool _isErrorBadge;

    /// <summary>
    /// Every raw field is assigned before RefreshDerivedState runs, because the refresh reads them
    /// all. A missing total falls back to the pack's size when that size is positive. The saved
    /// path is kept only in the Completed state, and null messages become empty strings so the
    /// blank checks in the refresh work.
    /// </summary>
    public void ApplyProgress(FreePackDownloadProgress progress)
    {
        DownloadState = progress.State;
        BytesDownloaded = progress.BytesDownloaded;
        TotalBytes = progress.TotalBytes ?? (RawPack.FileSizeBytes > 0 ? RawPack.FileSizeBytes : null);
        SpeedBytesPerSecond = progress.SpeedBytesPerSecond;
        EstimatedRemaining = progress.EstimatedRemaining;
        SavedFilePath = progress.State == FreePackDownloadState.Completed
            ? progress.TargetFilePath
            : string.Empty;
        Sha256Verified = progress.Sha256Verified;
        SuggestBackupDrive = progress.SuggestBackupDrive;
        StatusMessage = progress.StatusMessage ?? string.Empty;
        ErrorMessage = progress.ErrorMessage ?? string.Empty;
        RefreshDerivedState();
    }

    private void RefreshDerivedState()
    {
        // Checking, Downloading and Verifying all count as busy, but CanStop covers only the first
        // two, so verification cannot be stopped.
        IsBusyDownloading = DownloadState is FreePackDownloadState.Checking
            or FreePackDownloadState.Downloading or FreePackDownloadState.Verifying;
        CanStop = DownloadState is FreePackDownloadState.Checking or FreePackDownloadState.Downloading;
        IsCompleted = DownloadState == FreePackDownloadState.Completed;
        IsPaused = DownloadState == FreePackDownloadState.Paused;
        IsFailed = DownloadState == FreePackDownloadState.Failed;
        // Downloaded bytes count as kept progress only when the download is paused or failed. For
        // example, a failure at 0 bytes has no partial bytes and falls into the retry wording and
        // the error badge.
        HasPartialBytes = BytesDownloaded > 0 && (IsPaused || IsFailed);

        // Each direct-download action requires HasR2Download, so drive-only packs never enable
        // them. Start or resume is also blocked while busy and after completion.
        CanStartOrResume = HasR2Download && !IsBusyDownloading && !IsCompleted;
        CanRestart = HasR2Download && !IsBusyDownloading && (IsCompleted || HasPartialBytes);
        CanDiscardPartial = HasR2Download && !IsBusyDownloading && HasPartialBytes;
        CanChangeDirectory = HasR2Download && !IsBusyDownloading;

        IsStatusBoxVisible = DownloadState != FreePackDownloadState.Idle;
        // The bar stays visible while paused and after a failure that kept bytes, so the saved
        // progress remains on screen; a failure from zero hides it.
        IsProgressBarVisible = DownloadState is FreePackDownloadState.Checking or FreePackDownloadState.Downloading
            or FreePackDownloadState.Verifying
            or FreePackDownloadState.Paused
            || (IsFailed && HasPartialBytes);

        // The bar is indeterminate during checking and verifying, and during downloading when no
        // positive total is known.
        IsProgressIndeterminate = DownloadState is FreePackDownloadState.Checking or FreePackDownloadState.Verifying
            || (DownloadState == FreePackDownloadState.Downloading && (!TotalBytes.HasValue || TotalBytes.Value <= 0));

        // The percent is bytes over total, times 100. For example, 250 of 1000 bytes gives 25, and
        // the clamp caps any overshoot at 100. Without a positive total the percent is 100 when
        // completed and 0 otherwise.
        ProgressPercent = TotalBytes.HasValue && TotalBytes.Value > 0
            ? Math.Clamp(BytesDownloaded / (double)TotalBytes.Value * 100d, 0, 100)
            : IsCompleted ? 100 : 0;

        // A pause, or a failure that kept bytes, offers to continue; a failure from zero offers a
        // retry; every other state shows the plain download label.
        PrimaryDownloadButtonText = DownloadState switch
        {
            FreePackDownloadState.Paused => "继续下载",
            FreePackDownloadState.Failed when HasPartialBytes => "继续下载",
            FreePackDownloadState.Failed => "重试下载",
            _ => "下载素材包",
        };

        // The drive button becomes the main action when there is no direct download, or when a
        // failed attempt came with SuggestBackupDrive set by the progress snapshot.
        BackupDriveIsPrimary = HasBackupDriveUrl && (!HasR2Download || (IsFailed && SuggestBackupDrive));
        BackupDriveButtonText = HasR2Download ? "备用网盘下载" : "前往网盘下载";

        // The three badge flags never overlap: success needs Completed, and a failure is split by
        // HasPartialBytes into warning or error. HasStatusBadge is therefore set only in the
        // Completed, Paused and Failed states.
        IsSuccessBadge = IsCompleted;
        IsWarningBadge = IsPaused || (IsFailed && HasPartialBytes);
        IsErrorBadge = IsFailed && !HasPartialBytes;
        HasStatusBadge = IsSuccessBadge || IsWarningBadge || IsErrorBadge;
        StatusBadgeText = DownloadState switch
        {
            FreePackDownloadState.Completed => "文件校验通过",
            FreePackDownloadState.Paused => "已暂停",
            FreePackDownloadState.Failed when HasPartialBytes => "已中断",
            FreePackDownloadState.Failed => "下载失败",
            _ => string.Empty,
        };

        // A non-blank StatusMessage replaces the default detail while checking or paused and
        // replaces the headline when completed; a non-blank ErrorMessage replaces the detail after
        // a failure.
        switch (DownloadState)
        {
            case FreePackDownloadState.Checking:
                ProgressHeadline = "正在准备下载…";
                ProgressDetail = string.IsNullOrWhiteSpace(StatusMessage)
                    ? "正在检查本地文件与磁盘空间…"
                    : StatusMessage;
                break;

            case FreePackDownloadState.Downloading:
            {
                // The percent appears in the headline only when a positive total is known, which
                // matches when ProgressPercent above can be non-zero.
                ProgressHeadline = TotalBytes is > 0
                    ? $"正在下载 · {ProgressPercent:0}%"
                    : "正在下载…";

                var parts = new List<string>
                {
                    TotalBytes is > 0
                        ? $"{FreePackDownloadFormatters.FormatBytes(BytesDownloaded)} / {FreePackDownloadFormatters.FormatBytes(TotalBytes.Value)}"
                        : FreePackDownloadFormatters.FormatBytes(BytesDownloaded),
                };

                // Speed is listed only above 1 byte per second, and the time left only when the
                // formatter returns text, so early or stalled samples show just the byte counts.
                if (SpeedBytesPerSecond > 1)
                {
                    parts.Add(FreePackDownloadFormatters.FormatSpeed(SpeedBytesPerSecond));
                }

                var remaining = FreePackDownloadFormatters.FormatRemaining(EstimatedRemaining);
                if (!string.IsNullOrEmpty(remaining))
                {
                    parts.Add("预计还需约 " + remaining);
                }

                ProgressDetail = string.Join(" · ", parts);
                break;
            }

            case FreePackDownloadState.Verifying:
                ProgressHeadline = "正在校验文件完整性…";
                ProgressDetail = "正在检查文件是否完整可用，请稍候…";
                break;

            case FreePackDownloadState.Paused:
                ProgressHeadline = TotalBytes is > 0
                    ? $"已暂停 · {ProgressPercent:0}%"
                    : "已暂停";
                ProgressDetail = string.IsNullOrWhiteSpace(StatusMessage)
                    ? "已保留 " + FreePackDownloadFormatters.FormatBytes(BytesDownloaded) + " 进度，随时可点击「继续下载」。"
                    : StatusMessage;
                break;

            case FreePackDownloadState.Completed:
                ProgressHeadline = string.IsNullOrWhiteSpace(StatusMessage)
                    ? "下载完成"
                    : StatusMessage;
                ProgressDetail = string.IsNullOrWhiteSpace(SavedFilePath)
                    ? string.Empty
                    : "保存位置：" + SavedFilePath;
                break;

            case FreePackDownloadState.Failed:
                // The headline tells the user whether progress was kept, which matches the warning
                // versus error badge chosen above.
                ProgressHeadline = HasPartialBytes ? "下载中断（已保留进度）" : "下载失败";
                ProgressDetail = string.IsNullOrWhiteSpace(ErrorMessage)
                    ? "连接失败，请重试或改用备用网盘。"
                    : ErrorMessage;
                break;

            // Idle and any other state clear both texts, which the status box hides anyway, since
            // it is visible only outside Idle.
            default:
                ProgressHeadline = string.Empty;
                ProgressDetail = string.Empty;
                break;
        }
    }

    /// <summary>
    /// The toolkit attribute generates a ToggleLicenseItemsCommand for the view to bind, and it
    /// runs this method.
    /// </summary>
    [RelayCommand]
    private void ToggleLicenseItems()
    {
        IsLicenseItemsExpanded = !IsLicenseItemsExpanded;
    }
}
