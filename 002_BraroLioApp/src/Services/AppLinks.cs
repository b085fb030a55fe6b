namespace BraroLio.App.Services;

/// <summary>按发行渠道给出的更新入口文字。</summary>
public static class AppLinks
{
    /// <summary>
    /// Store builds point to the store, and every other build points to the website download.
    /// </summary>
    public static string UpdateActionButtonText => AppChannel.IsStore ? "前往商店更新" : "前往官网下载";
}
