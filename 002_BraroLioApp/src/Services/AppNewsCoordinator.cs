using System.Net.Http;
using BraroLio.Core.Services;
using Wpf.Ui.Controls;

namespace BraroLio.App.Services;

/// <summary>
/// 公告：启动时拉取 v2 的公告，项目页横幅显示最要紧的一条（紧急的优先），
/// 标记了弹窗的公告本次运行弹一次。
/// </summary>
public sealed class AppNewsCoordinator
{
    private readonly RemoteContentService _remote;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Both sets live only for this run, so a dismissed banner or a shown popup returns after a
    /// restart.
    /// </summary>
    private readonly HashSet<long> _dismissed = new();
    private readonly HashSet<long> _popupShown = new();
    private IReadOnlyList<RemoteNewsItem> _items = [];

    public AppNewsCoordinator(RemoteContentService remote, IDialogService dialogs)
    {
        _remote = remote;
        _dialogs = dialogs;
    }

    public event EventHandler? StateChanged;

    /// <summary>
    /// The sort is stable: urgent items come first, and among equal urgency the server's order
    /// decides which one shows.
    /// </summary>
    private RemoteNewsItem? ActiveBanner =>
        _items.Where(item => !_dismissed.Contains(item.Id)).OrderByDescending(item => item.IsUrgent).FirstOrDefault();

    public bool ShouldShowProjectBanner => ActiveBanner is not null;
    public bool IsUrgentBanner => ActiveBanner?.IsUrgent ?? false;
    public string BannerHeadline => ActiveBanner?.Title ?? "";
    public string BannerSummary => ActiveBanner?.Summary ?? "";
    public string BannerBadgeText => ActiveBanner is { } item
        ? string.IsNullOrWhiteSpace(item.Badge) ? (item.IsUrgent ? "重要" : "公告") : item.Badge
        : "";

    /// <summary>拉取公告；连不上时保留上一次的结果。</summary>
    public async Task RefreshAsync()
    {
        try
        {
            _items = await _remote.LoadNewsForAppAsync("v2");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // On a network, timeout or parse failure, _items and StateChanged stay untouched.
            // Other exceptions propagate.
            return;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>弹出还没弹过的弹窗公告（一次只弹一条）。</summary>
    public async Task ShowPendingPopupIfNeededAsync()
    {
        // The id is recorded before the dialog is awaited, so a call made while the dialog is open
        // moves on to the next item.
        var item = _items.FirstOrDefault(news => news.ShowPopup && !_popupShown.Contains(news.Id));
        if (item is null) return;
        _popupShown.Add(item.Id);
        await ShowDetailAsync(item);
    }

    public Task ShowActiveBannerDetailAsync() =>
        ActiveBanner is { } item ? ShowDetailAsync(item) : Task.CompletedTask;

    public void DismissBanner()
    {
        if (ActiveBanner is not { } item) return;
        // Only the current banner is hidden. The next undismissed item, if any, takes its place.
        _dismissed.Add(item.Id);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task ShowDetailAsync(RemoteNewsItem item)
    {
        // A blank Content falls back to Summary.
        var body = string.IsNullOrWhiteSpace(item.Content) ? item.Summary : item.Content;
        if (string.IsNullOrWhiteSpace(item.LinkUrl))
        {
            await DialogService.ShowNoticeAsync(item.Title, body, "知道了",
                item.IsUrgent ? InfoBarSeverity.Warning : InfoBarSeverity.Informational);
            return;
        }
        // With a link the dialog becomes a confirmation, and the URL opens only when the user
        // picks 查看详情.
        if (await _dialogs.ConfirmAsync(item.Title, body, "查看详情", "关闭"))
            _dialogs.OpenUrl(item.LinkUrl);
    }
}
