/*
 * Defines the JSON shapes exchanged with the Discover server: feature switches, list pages, items
 * with their content blocks, assets and linked packs, report requests and promotions. Every wire
 * member is mapped to a snake_case name by JsonPropertyName. Members marked JsonIgnore are
 * computed or client-only values that never reach the wire or the cache. The defaults set on the
 * properties are what stays in place when a reply omits a key, and DiscoverService caches these
 * objects exactly as deserialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BraroLio.Core.Services;

namespace BraroLio.Core.Discover;

/// <summary>
/// 发现页功能开关（服务端 /config）。缺少的键保持默认值，未知键保存在 <see cref="RawValues"/>。
/// </summary>
public sealed class DiscoverFeatureConfig
{
    /// <summary>
    /// Shared instance holding every default. DiscoverService returns it when there is neither a
    /// reply nor a cached config, so all tabs and promotions start enabled and analytics starts
    /// off.
    /// </summary>
    public static DiscoverFeatureConfig Default { get; } = new();

    [JsonPropertyName("discover_enabled")]
    public bool DiscoverEnabled { get; init; } = true;

    [JsonPropertyName("free_pack_tab_enabled")]
    public bool FreePackTabEnabled { get; init; } = true;

    [JsonPropertyName("limited_free_tab_enabled")]
    public bool LimitedFreeTabEnabled { get; init; } = true;

    [JsonPropertyName("tips_tab_enabled")]
    public bool TipsTabEnabled { get; init; } = true;

    [JsonPropertyName("tools_news_tab_enabled")]
    public bool ToolsNewsTabEnabled { get; init; } = true;

    [JsonPropertyName("promo_enabled")]
    public bool PromoEnabled { get; init; } = true;

    /// <summary>Whether the server accepts anonymous usage statistics at all.</summary>
    [JsonPropertyName("analytics_enabled")]
    public bool AnalyticsEnabled { get; init; }

    [JsonPropertyName("maintenance_mode")]
    public bool MaintenanceMode { get; init; }

    [JsonPropertyName("welcome_message")]
    public string WelcomeMessage { get; init; } = "";

    /// <summary>
    /// Reply keys that match no property above are gathered here instead of being dropped; the
    /// value is null when there are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? RawValues { get; init; }

    /// <summary>
    /// A tab is enabled only while Discover itself is. The empty key ("全部") and unknown keys
    /// follow Discover.
    /// </summary>
    public bool IsCategoryEnabled(string? category)
    {
        // The master switch is checked before the tab, so DiscoverEnabled false disables every
        // category, including the empty key.
        if (!DiscoverEnabled)
        {
            return false;
        }

        // Example: with Discover on and TipsTabEnabled false, " Tips " normalizes to tips and
        // gives false. "all" normalizes to the empty key and falls to the default arm, giving
        // true.
        return DiscoverCategories.Normalize(category) switch
        {
            DiscoverCategories.FreePack => FreePackTabEnabled,
            DiscoverCategories.LimitedFree => LimitedFreeTabEnabled,
            DiscoverCategories.Tips => TipsTabEnabled,
            DiscoverCategories.ToolsNews => ToolsNewsTabEnabled,
            _ => true,
        };
    }
}

/// <summary>发现页列表一页。</summary>
public sealed class DiscoverListResponse
{
    /// <summary>
    /// Defaults to true, so a list reply without the key counts as enabled.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>Per-tab switches the server sends with the list (free_pack, limited_free, tips, tools_news, promo).</summary>
    [JsonPropertyName("categories_enabled")]
    public Dictionary<string, bool> CategoriesEnabled { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("items")]
    public List<DiscoverItem> Items { get; set; } = [];

    /// <summary>
    /// Page and TotalPages default to 1, and Total to 0, when the reply leaves them out.
    /// </summary>
    [JsonPropertyName("page")]
    public int Page { get; set; } = 1;

    [JsonPropertyName("total_pages")]
    public int TotalPages { get; set; } = 1;

    [JsonPropertyName("total")]
    public int Total { get; set; }
}

/// <summary>发现页的一篇内容。列表中只带简介，详情带正文块。</summary>
public sealed class DiscoverItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    /// <summary>Shorter title for cards; the full title stands in when it is blank.</summary>
    [JsonPropertyName("card_title")]
    public string ShortTitle { get; set; } = "";

    /// <summary>
    /// Not serialized. Example: ShortTitle "  " and Title " Free Sprites " give "Free Sprites";
    /// whichever title is used is trimmed.
    /// </summary>
    [JsonIgnore]
    public string CardTitle => string.IsNullOrWhiteSpace(ShortTitle) ? Title.Trim() : ShortTitle.Trim();

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("content_code")]
    public string ContentCode { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    /// <summary>
    /// Display name of the normalized category; an unknown or empty category shows the generic 发现
    /// label.
    /// </summary>
    [JsonIgnore]
    public string CategoryDisplayName => DiscoverCategories.GetDisplayName(Category);

    /// <summary>
    /// Starts as "all" and is otherwise kept exactly as sent; DiscoverEngineScopes.Normalize maps
    /// other spellings when a canonical scope is needed.
    /// </summary>
    [JsonPropertyName("engine_scope")]
    public string EngineScope { get; set; } = DiscoverEngineScopes.All;

    [JsonPropertyName("pinned")]
    public bool Pinned { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];

    [JsonPropertyName("cover_image_url")]
    public string CoverImageUrl { get; set; } = "";

    [JsonPropertyName("external_url")]
    public string ExternalUrl { get; set; } = "";

    [JsonPropertyName("cta_text")]
    public string CtaText { get; set; } = "";

    [JsonPropertyName("action_target")]
    public string ActionTarget { get; set; } = "";

    /// <summary>
    /// Both times are nullable, and a null time makes its text property empty instead of formatting
    /// a default date.
    /// </summary>
    [JsonPropertyName("published_at")]
    public DateTimeOffset? PublishedAt { get; set; }

    [JsonPropertyName("deadline_at")]
    public DateTimeOffset? DeadlineAt { get; set; }

    /// <summary>Beijing time, "yyyy-MM-dd HH:mm"; empty when unknown.</summary>
    [JsonIgnore]
    public string PublishTimeText => FormatTime(PublishedAt);

    [JsonIgnore]
    public string DeadlineTimeText => FormatTime(DeadlineAt);

    [JsonPropertyName("content_blocks")]
    public List<DiscoverContentBlock> ContentBlocks { get; set; } = [];

    [JsonPropertyName("assets")]
    public List<DiscoverAssetEntry> Assets { get; set; } = [];

    /// <summary>
    /// Null when the item has no linked pack or the reply omits it.
    /// </summary>
    [JsonPropertyName("linked_pack")]
    public FreePackItem? LinkedPack { get; set; }

    /// <summary>Set when only the list summary of this item could be shown (offline, never opened).</summary>
    [JsonIgnore]
    public bool IsSummaryOnly { get; set; }

    /// <summary>
    /// Formats from the UTC instant, so the offset the server sent does not change the text; the
    /// zone conversion and pattern are applied by TimeHelper.FormatBeijingTime.
    /// </summary>
    private static string FormatTime(DateTimeOffset? value) => value.HasValue
        ? TimeHelper.FormatBeijingTime(value.Value.UtcDateTime, "yyyy-MM-dd HH:mm")
        : string.Empty;
}

/// <summary>
/// 正文块：heading（Text, Level）、paragraph（Text）、callout（Tone, Title, Text）、list（Items, Ordered）、
/// image（Url, Caption）、code（Language, Text）、link（Text, Url）。
/// </summary>
public sealed class DiscoverContentBlock
{
    /// <summary>
    /// Every block type shares this one flat shape. Type decides which fields matter, and the rest
    /// keep their empty defaults.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    /// <summary>
    /// Level and Ordered stay 0 and false when the reply omits them.
    /// </summary>
    [JsonPropertyName("level")]
    public int Level { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("tone")]
    public string Tone { get; set; } = "";

    [JsonPropertyName("items")]
    public List<string> Items { get; set; } = [];

    [JsonPropertyName("ordered")]
    public bool Ordered { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("caption")]
    public string Caption { get; set; } = "";

    [JsonPropertyName("language")]
    public string Language { get; set; } = "";
}

/// <summary>文内列出的单个可商用素材（含审核用版权字段）。</summary>
public sealed class DiscoverAssetEntry
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("author")]
    public string Author { get; set; } = "";

    [JsonPropertyName("license")]
    public string License { get; set; } = "";

    [JsonPropertyName("source_url")]
    public string SourceUrl { get; set; } = "";

    [JsonPropertyName("note")]
    public string Note { get; set; } = "";
}

/// <summary>文章关联的免费素材包。</summary>
public sealed class FreePackItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("content_code")]
    public string ContentCode { get; set; } = "";

    /// <summary>Saved file name; "{Title}.{FileFormat}" when blank.</summary>
    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("file_format")]
    public string FileFormat { get; set; } = "";

    /// <summary>
    /// Size in bytes as sent; 0 when the reply leaves it out.
    /// </summary>
    [JsonPropertyName("file_size_bytes")]
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Kept exactly as sent; empty when the reply has no digest.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("item_count")]
    public int ItemCount { get; set; }

    [JsonPropertyName("license_type")]
    public string LicenseType { get; set; } = "";

    [JsonPropertyName("license_summary")]
    public string LicenseSummary { get; set; } = "";

    [JsonPropertyName("source_name")]
    public string SourceName { get; set; } = "";

    [JsonPropertyName("source_url")]
    public string SourceUrl { get; set; } = "";

    [JsonPropertyName("attribution_text")]
    public string AttributionText { get; set; } = "";

    /// <summary>Whether the pack is stored on the content server for direct download.</summary>
    [JsonPropertyName("has_r2_download")]
    public bool HasR2Download { get; set; }

    /// <summary>
    /// Alternative download location and its access code, both empty when the pack offers none.
    /// </summary>
    [JsonPropertyName("backup_drive_url")]
    public string BackupDriveUrl { get; set; } = "";

    [JsonPropertyName("backup_drive_code")]
    public string BackupDriveCode { get; set; } = "";

    /// <summary>
    /// Per-asset license detail for the pack; an empty list when the reply has none.
    /// </summary>
    [JsonPropertyName("license_items")]
    public List<PackLicenseItem> LicenseItems { get; set; } = [];
}

/// <summary>素材包内单个素材的协议明细。</summary>
public sealed class PackLicenseItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("author")]
    public string Author { get; set; } = "";

    [JsonPropertyName("license")]
    public string License { get; set; } = "";

    [JsonPropertyName("source_url")]
    public string SourceUrl { get; set; } = "";

    [JsonPropertyName("note")]
    public string Note { get; set; } = "";
}

/// <summary>举报或反馈一篇内容。</summary>
public sealed class DiscoverReportRequest
{
    /// <summary>
    /// Callers may leave this blank, because DiscoverService.SubmitReportAsync fills in the install
    /// id before sending.
    /// </summary>
    [JsonPropertyName("install_id")]
    public string InstallId { get; set; } = "";

    [JsonPropertyName("target_type")]
    public string TargetType { get; set; } = "";

    /// <summary>
    /// Together with TargetType, this names what is reported; it stays 0 when not set.
    /// </summary>
    [JsonPropertyName("target_id")]
    public long TargetId { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("detail")]
    public string Detail { get; set; } = "";

    [JsonPropertyName("contact")]
    public string Contact { get; set; } = "";
}

/// <summary>
/// Either success with no message, or failure with a text ready to show. DiscoverService fills that
/// text from the server's error or from its own fallback wording.
/// </summary>
public sealed record DiscoverReportResult(bool Success, string? ErrorMessage = null);

/// <summary>一条推广（服务端 /promotions）。</summary>
public sealed class PromotionItem
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>One of <see cref="PromotionPlacements"/>.</summary>
    [JsonPropertyName("placement")]
    public string Placement { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("subtitle")]
    public string Subtitle { get; set; } = "";

    [JsonPropertyName("image_url")]
    public string ImageUrl { get; set; } = "";

    [JsonPropertyName("target_url")]
    public string TargetUrl { get; set; } = "";

    [JsonPropertyName("badge_text")]
    public string BadgeText { get; set; } = "";

    /// <summary>官方货源（商店商品）。</summary>
    [JsonPropertyName("official_shop")]
    public bool OfficialShop { get; set; }

    /// <summary>Third-party advertising, marked as such on the card.</summary>
    [JsonPropertyName("is_ad")]
    public bool IsAd { get; set; }

    [JsonPropertyName("engine_scope")]
    public string EngineScope { get; set; } = DiscoverEngineScopes.All;

    [JsonPropertyName("keywords")]
    public List<string> Keywords { get; set; } = [];

    /// <summary>Asset kinds the promotion suits, matched against the local library profile.</summary>
    [JsonPropertyName("buckets")]
    public List<string> Buckets { get; set; } = [];

    /// <summary>
    /// Weight defaults to 1 and Priority to 0 when absent; values in the reply are kept unchanged.
    /// </summary>
    [JsonPropertyName("weight")]
    public double Weight { get; set; } = 1;

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    /// <summary>
    /// StartsAt and EndsAt are null when the reply omits them.
    /// </summary>
    [JsonPropertyName("starts_at")]
    public DateTimeOffset? StartsAt { get; set; }

    [JsonPropertyName("ends_at")]
    public DateTimeOffset? EndsAt { get; set; }
}

public sealed class PromotionListResponse
{
    /// <summary>
    /// Defaults to true here, but the empty value DiscoverService uses when nothing can be fetched
    /// sets it to false, so no promotions show.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("items")]
    public List<PromotionItem> Items { get; set; } = [];
}
