using System;

namespace BraroLio.Core.Models;

/// <summary>
/// Picture attached to a card. IsCover marks it, but nothing here limits a card to one cover.
/// </summary>
public sealed class AssetImage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string AssetCardId { get; set; } = "";

    // 限制只能是：技利盒封面图、技利盒图库、资产内部预览图、原项目证据图。
    public string ImagePath { get; set; } = "";

    // 例如：
    // Scene
    // ProjectSettings
    // 错误截图
    // 插件界面
    // 粒子效果
    public string ImageType { get; set; } = "其他图片";

    public string Caption { get; set; } = "";

    public bool IsCover { get; set; }

    /// <summary>Display order among a card's images, starting at 0.</summary>
    public int SortOrder { get; set; }

    /// <summary>True when ImagePath is a link to a file the library does not hold.</summary>
    public bool IsExternalLink { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
