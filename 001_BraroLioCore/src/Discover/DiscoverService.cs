/*
 * Fetches the Discover page's config, item lists, item details and promotions over HTTP, and posts
 * reports and promotion clicks. Every GET goes through FetchAsync. On success it stores the reply
 * in the shared DiscoverCacheStore under a per-request key. On a network error, timeout, 5xx or
 * unreadable body it answers from that same key, marked as an offline fallback. The Peek methods
 * read those keys without any request, so a page can show saved data first and then refresh.
 * Images are downloaded into the store's images folder through a temp file that is moved into
 * place only when complete.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraroLio.Core.Services;

namespace BraroLio.Core.Discover;

/// <summary>
/// 发现页客户端：功能开关、内容列表与详情、推广、举报和图片缓存。
/// 每次成功的请求都写入 <see cref="DiscoverCacheStore"/>；断网或服务端 5xx 时改用缓存（IsOfflineFallback）。
/// </summary>
public sealed class DiscoverService
{
    public const string DefaultIndexUrl = "https://api.content-hub.example/api/discover";

    private const string ConfigKey = "config";
    private const string PromotionsKey = "promotions";
    /// <summary>
    /// List and detail keys share these prefixes, which lets PeekCachedDiscoverDetail find every
    /// saved list page with one ReadAll.
    /// </summary>
    private const string ListKeyPrefix = "list-";
    private const string DetailKeyPrefix = "detail-";
    /// <summary>
    /// 10 MiB (10,485,760 bytes), checked against both the announced length and the bytes actually
    /// read.
    /// </summary>
    private const long MaxImageBytes = 10 * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly string _indexUrl;

    public DiscoverService(DiscoverCacheStore cache, string? indexUrl = null, HttpClient? httpClient = null)
    {
        Cache = cache;
        // Trailing slashes are removed so that each path, such as /config, is appended after
        // exactly one slash.
        _indexUrl = (string.IsNullOrWhiteSpace(indexUrl) ? DefaultIndexUrl : indexUrl.Trim()).TrimEnd('/');
        // A 15-second timeout surfaces as a cancellation the caller did not request, which
        // IsOffline treats as offline.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public DiscoverCacheStore Cache { get; }

    public DiscoverFetchResult<DiscoverFeatureConfig>? PeekCachedConfig() => Peek<DiscoverFeatureConfig>(ConfigKey);

    /// <summary>Without network and cache the result carries <see cref="DiscoverFeatureConfig.Default"/>.</summary>
    public Task<DiscoverFetchResult<DiscoverFeatureConfig>> GetFeatureConfigAsync(CancellationToken cancellationToken = default)
        => FetchAsync($"{_indexUrl}/config", ConfigKey, DiscoverFeatureConfig.Default, cancellationToken);

    public DiscoverFetchResult<DiscoverListResponse>? PeekCachedDiscoverList(DiscoverQuery query)
        => Peek<DiscoverListResponse>(ListKey(query.Normalize()));

    public Task<DiscoverFetchResult<DiscoverListResponse>> GetDiscoverListAsync(DiscoverQuery query, CancellationToken cancellationToken = default)
    {
        // The query is normalized once, and that copy feeds both the URL and ListKey.
        // PeekCachedDiscoverList normalizes too, so a peek and a fetch of the same query hit the
        // same cache file.
        var q = query.Normalize();
        var url = new StringBuilder(_indexUrl).Append("/items?page=").Append(q.Page).Append("&page_size=").Append(q.PageSize);
        if (!string.IsNullOrEmpty(q.Category)) url.Append("&category=").Append(Uri.EscapeDataString(q.Category));
        // The scope is added without escaping and only when it is not all; the free-text fields go
        // through EscapeDataString.
        if (q.EngineScope != DiscoverEngineScopes.All) url.Append("&engine_scope=").Append(q.EngineScope);
        if (q.PinnedOnly) url.Append("&pinned=1");
        if (!string.IsNullOrEmpty(q.Search)) url.Append("&q=").Append(Uri.EscapeDataString(q.Search));
        return FetchAsync(url.ToString(), ListKey(q), new DiscoverListResponse(), cancellationToken);
    }

    /// <summary>
    /// The saved detail, or else the item's summary from a saved list (marked IsSummaryOnly).
    /// </summary>
    public DiscoverFetchResult<DiscoverItem?>? PeekCachedDiscoverDetail(long id)
    {
        if (Cache.Read<DiscoverItem>(DetailKeyPrefix + id) is { Value: not null } detail)
        {
            return new DiscoverFetchResult<DiscoverItem?>(detail.Value, true, true, false, detail.CachedAtUtc);
        }

        // Searches every saved list page, newest first, and takes the first one containing the id.
        // For example, if pages cached at 10:00 and 11:00 both hold the item, the 11:00 copy is
        // used.
        var summary = Cache.ReadAll<DiscoverListResponse>(ListKeyPrefix)
            .Where(entry => entry.Value is not null)
            .OrderByDescending(entry => entry.CachedAtUtc)
            .Select(entry => (Item: entry.Value.Items.FirstOrDefault(item => item.Id == id), entry.CachedAtUtc))
            .FirstOrDefault(found => found.Item is not null);
        if (summary.Item is null)
        {
            return null;
        }

        // The flag is set only on this freshly read copy. Because the property is JsonIgnore, the
        // flag never reaches the cache file.
        summary.Item.IsSummaryOnly = true;
        return new DiscoverFetchResult<DiscoverItem?>(summary.Item, true, true, false, summary.CachedAtUtc);
    }

    /// <summary>
    /// A 404 gives no data and no offline flag (the item is gone). Offline, the saved detail or
    /// summary is returned as an offline fallback.
    /// </summary>
    public async Task<DiscoverFetchResult<DiscoverItem?>> GetDiscoverDetailAsync(long id, CancellationToken cancellationToken = default)
    {
        // The fallback inside FetchAsync reads only the detail key, so when no detail was ever
        // saved it yields null data.
        var result = await FetchAsync<DiscoverItem?>($"{_indexUrl}/items/{id}", DetailKeyPrefix + id, null, cancellationToken);
        // Only a real offline fallback looks for a summary. A 404 or any other 4xx comes back with
        // IsOfflineFallback false and keeps its null data.
        if (result.IsOfflineFallback && result.Data is null && PeekCachedDiscoverDetail(id) is { Data: not null } summary)
        {
            // The peek result is marked as not offline, so the flag is set here and the fetch's
            // error text is carried over.
            return summary with { IsOfflineFallback = true, ErrorMessage = result.ErrorMessage };
        }

        return result;
    }

    public DiscoverFetchResult<PromotionListResponse>? PeekCachedPromotions() => Peek<PromotionListResponse>(PromotionsKey);

    public Task<DiscoverFetchResult<PromotionListResponse>> GetPromotionsAsync(CancellationToken cancellationToken = default)
        => FetchAsync($"{_indexUrl}/promotions", PromotionsKey, new PromotionListResponse { Enabled = false }, cancellationToken);

    /// <summary>Counts a click on the server. Failures are reported as false, never thrown.</summary>
    public async Task<bool> TrackPromotionClickAsync(long promotionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { install_id = FeatureUsageTracker.GetOrCreateInstallId() });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(
                AppVersionService.ApplyDiagnosticQuery($"{_indexUrl}/promotions/{promotionId}/click"), content, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<DiscoverReportResult> SubmitReportAsync(DiscoverReportRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.InstallId))
        {
            // Writes the id into the caller's request object, which is then serialized whole.
            request.InstallId = FeatureUsageTracker.GetOrCreateInstallId();
        }

        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(
                AppVersionService.ApplyDiagnosticQuery($"{_indexUrl}/report"), content, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return new DiscoverReportResult(true);
            }

            // The server's own error text wins. Without one, a 429 gives the too-frequent message
            // and any other failure gives the generic one.
            var message = await RemoteContentService.ReadRemoteErrorAsync(response, cancellationToken);
            return new DiscoverReportResult(false, message ?? (response.StatusCode == HttpStatusCode.TooManyRequests
                ? "提交太频繁了，请稍后再试。"
                : "服务器暂时无法受理，请稍后再试。"));
        }
        catch (Exception ex) when (IsOffline(ex, cancellationToken))
        {
            return new DiscoverReportResult(false, "网络连接失败，请检查网络后再试。");
        }
    }

    /// <summary>
    /// The local copy of an http(s) image, downloading it first when needed; null when it cannot
    /// be had.
    /// </summary>
    public async Task<string?> ResolveOrDownloadImageAsync(string? url, CancellationToken cancellationToken = default)
    {
        var cached = Cache.TryGetCachedImagePath(url);
        if (cached.Length > 0)
        {
            return cached;
        }

        // A URL that the PromotionPlanner check rejects gets null without any request being made.
        if (!PromotionPlanner.IsSafeExternalHttpUrl(url))
        {
            return null;
        }

        var target = Cache.GetImagePath(url!);
        // A fresh temp name per call keeps concurrent downloads of the same URL from writing to
        // one file.
        var temp = target + $".{Guid.NewGuid():N}.tmp";
        try
        {
            // Reading headers only lets the announced length be checked before the body is
            // fetched. A missing length compares false, which leaves the byte count to stop large
            // bodies.
            using var response = await _httpClient.GetAsync(url!.Trim(), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxImageBytes)
            {
                return null;
            }

            Directory.CreateDirectory(Cache.ImagesDirectory);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var file = File.Create(temp))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > MaxImageBytes)
                    {
                        // Returning here closes both streams, and then the finally block deletes
                        // the partial temp file.
                        return null;
                    }

                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                // An empty body is rejected, matching TryGetCachedImagePath, which ignores
                // zero-length files.
                if (total == 0)
                {
                    return null;
                }
            }

            // Runs after the using block has closed the temp file; overwrite replaces any copy
            // another download may have placed meanwhile.
            File.Move(temp, target, overwrite: true);
            return target;
        }
        catch (Exception ex) when (IsOffline(ex, cancellationToken) || ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            try
            {
                // Best-effort cleanup: after a successful move the temp file no longer exists, and
                // an IO error here is ignored so it cannot replace the result.
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (IOException)
            {
            }
        }
    }

    private DiscoverFetchResult<T>? Peek<T>(string key)
    {
        return Cache.Read<T>(key) is { Value: not null } entry
            ? new DiscoverFetchResult<T>(entry.Value, true, true, false, entry.CachedAtUtc)
            : null;
    }

    /// <summary>
    /// GET and cache. A 4xx answer is a plain failure; a network error, timeout or 5xx answer
    /// falls back to the cache. Only the caller's own cancellation is thrown.
    /// </summary>
    private async Task<DiscoverFetchResult<T>> FetchAsync<T>(string url, string cacheKey, T emptyValue, CancellationToken cancellationToken)
    {
        string? failure;
        try
        {
            using var response = await _httpClient.GetAsync(AppVersionService.ApplyDiagnosticQuery(url), cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var payload = await response.Content.ReadAsStringAsync(cancellationToken);
                var value = JsonSerializer.Deserialize<T>(payload, JsonOptions);
                // A body of JSON null deserializes to null and is treated like unreadable content,
                // so it falls through to the cache.
                if (value is not null)
                {
                    var now = DateTimeOffset.UtcNow;
                    Cache.Write(cacheKey, value, now);
                    return new DiscoverFetchResult<T>(value, true, false, false, now);
                }

                failure = "服务器返回的内容无法识别。";
            }
            else if ((int)response.StatusCode < 500)
            {
                var message = response.StatusCode == HttpStatusCode.NotFound ? null : await RemoteContentService.ReadRemoteErrorAsync(response, cancellationToken);
                return new DiscoverFetchResult<T>(emptyValue, false, false, false, null, message);
            }
            else
            {
                failure = "服务器暂时不可用，请稍后再试。";
            }
        }
        catch (Exception ex) when (IsOffline(ex, cancellationToken) || ex is JsonException)
        {
            // Network failures leave the message null for the caller to word; malformed JSON gets
            // the unreadable-content text.
            failure = ex is JsonException ? "服务器返回的内容无法识别。" : null;
        }

        var cached = Cache.Read<T>(cacheKey);
        // Example: a 503 when a list was saved an hour ago returns that list with its old cache
        // time, the offline flag and the unavailable message. With nothing saved, the empty value
        // is returned with the same flag.
        return cached is { Value: not null }
            ? new DiscoverFetchResult<T>(cached.Value, true, true, true, cached.CachedAtUtc, failure)
            : new DiscoverFetchResult<T>(emptyValue, false, false, true, null, failure);
    }

    /// <summary>
    /// HttpClient timeouts arrive as OperationCanceledException while the caller's token is
    /// untouched, so they count as offline; a cancellation the caller requested does not.
    /// </summary>
    private static bool IsOffline(Exception ex, CancellationToken cancellationToken)
        => ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    private static string ListKey(DiscoverQuery normalized)
    {
        // Every normalized field goes into the key, so each filter, search and page is cached
        // separately.
        var text = $"{normalized.Category}|{normalized.EngineScope}|{normalized.PinnedOnly}|{normalized.Search}|{normalized.Page}|{normalized.PageSize}";
        // The key is the list- prefix followed by 24 hex characters (12 bytes) of the SHA-256,
        // lower-cased; SafeKey leaves such a key unchanged.
        return ListKeyPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24].ToLowerInvariant();
    }
}
