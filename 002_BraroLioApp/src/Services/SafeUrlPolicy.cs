using BraroLio.Core.Discover;

namespace BraroLio.App.Services;

/// <summary>
/// 交给系统浏览器打开前的网址过滤。规则只有一处：核心的 <see cref="PromotionPlanner.IsSafeExternalHttpUrl"/>
///（绝对 http/https、有主机、不带用户信息）。
/// </summary>
public static class SafeUrlPolicy
{
    /// <summary>网址可以打开时返回 true，并给出规范化（去空白、绝对形式）的网址；否则 normalized 为空。</summary>
    public static bool TryNormalizeExternalUrl(string? url, out string normalized)
    {
        normalized = string.Empty;
        if (!PromotionPlanner.IsSafeExternalHttpUrl(url)) return false;
        normalized = new Uri(url!.Trim(), UriKind.Absolute).AbsoluteUri;
        return true;
    }
}
