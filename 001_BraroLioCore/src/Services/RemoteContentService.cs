/*
 * Fetches and submits app content over HTTP through one HttpClient: news, assets, tutorials and
 * FAQs are read as JSON lists or pages, and feedback, events and download-access requests are
 * posted as JSON. Every endpoint URL first passes through AppVersionService.ApplyDiagnosticQuery.
 * Paged calls then add paging and filter parameters in BuildPageUrl, and DeserializePage accepts
 * either a bare array or a page envelope. Loaded items with blank titles are dropped and the rest
 * are reordered locally. A separate path downloads an encrypted feature library as hex text,
 * throttled by the sync time and ETag that FeatureLibraryLoader stores, and stops reading bodies
 * once they pass a byte cap.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Data;
using System.Text;
using System.Text.Json;
using BraroLio.Core.Analysis;

namespace BraroLio.Core.Services;

public sealed class RemoteContentService
{
    public const string DefaultNewsApiUrl = "https://api.content-hub.example/api/news";
    public const string DefaultV2NewsApiUrl = "https://api.content-hub.example/api/news?app=v2";
    public const string DefaultAssetsApiUrl = "https://api.content-hub.example/api/assets";
    public const string DefaultTutorialsApiUrl = "https://api.content-hub.example/api/tutorials";
    public const string DefaultFaqsApiUrl = "https://api.content-hub.example/api/faqs";
    public const string DefaultFeedbackApiUrl = "https://api.content-hub.example/api/feedback";
    public const string DefaultEventsApiUrl = "https://api.content-hub.example/api/events";
    public const string DefaultDownloadAccessApiUrl = "https://api.content-hub.example/api/download-access";
    public const string DefaultSemanticFeaturesApiUrl = "https://api.content-hub.example/api/content";
    /// <summary>
    /// Used by SyncSemanticFeaturesIfDueAsync when the caller gives no interval, so an unforced
    /// sync with a local cache contacts the server at most once per six hours.
    /// </summary>
    private static readonly TimeSpan DefaultSemanticFeaturesSyncInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Cap on the feature-library body, 3 * 1024 * 1024 = 3,145,728 bytes. It is checked both
    /// against the declared Content-Length and while streaming, because a server may omit the
    /// header.
    /// </summary>
    private const int MaxSemanticFeaturesPayloadBytes = 3 * 1024 * 1024;
    /// <summary>
    /// Case-insensitive matching lets camelCase or PascalCase JSON property names bind to the same
    /// models. All serialize and deserialize calls here share this instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient _httpClient;

    public RemoteContentService()
        : this(null)
    {
    }

    public RemoteContentService(HttpClient? httpClient)
    {
        // When no client is injected, the service creates its own with a 30-second timeout. An
        // injected client keeps its own timeout and handler settings.
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// The diagnostic query is applied first, and the app filter is appended only when a target is
    /// given and no app parameter is already present. For example, a base URL with no query and a
    /// target of " V2 " becomes base + "?app=v2", while the default v2 URL is returned unchanged.
    /// </summary>
    public static string BuildNewsUrl(string apiUrl = DefaultNewsApiUrl, string? appTarget = null)
    {
        var url = AppVersionService.ApplyDiagnosticQuery(apiUrl);
        if (string.IsNullOrWhiteSpace(appTarget))
        {
            return url;
        }

        // This check stops a second app parameter from being appended when the URL already carries
        // one, as the v2 default does.
        if (url.Contains("app=", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        var separator = url.Contains('?') ? '&' : '?';
        // The target is trimmed, lower-cased and escaped, so differently typed targets give the
        // same query value.
        return $"{url}{separator}app={Uri.EscapeDataString(appTarget.Trim().ToLowerInvariant())}";
    }

    /// <summary>
    /// Returns news items that have a non-blank title, newest first. CreatedAt is compared as a
    /// plain ordinal string, and ties are broken by the higher Id. A null JSON body yields an empty
    /// list, while a non-success status throws from EnsureSuccessStatusCode.
    /// </summary>
    public async Task<List<RemoteNewsItem>> LoadNewsAsync(
        string apiUrl = DefaultNewsApiUrl,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, AppVersionService.ApplyDiagnosticQuery(apiUrl));
        // The no-cache request header asks caches along the way to revalidate with the server, so
        // a freshly published item is not hidden by a cached copy.
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true
        };

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
        // straight into the deserializer instead of being buffered first.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var items = await JsonSerializer.DeserializeAsync<List<RemoteNewsItem>>(
            stream,
            JsonOptions,
            cancellationToken);
        return (items ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .OrderByDescending(item => item.CreatedAt, StringComparer.Ordinal)
            .ThenByDescending(item => item.Id)
            .ToList();
    }

    /// <summary>
    /// Combines BuildNewsUrl and LoadNewsAsync. Because LoadNewsAsync applies the diagnostic query
    /// again, the URL passes through ApplyDiagnosticQuery twice.
    /// </summary>
    public Task<List<RemoteNewsItem>> LoadNewsForAppAsync(
        string appTarget,
        string apiUrl = DefaultNewsApiUrl,
        CancellationToken cancellationToken = default)
    {
        return LoadNewsAsync(BuildNewsUrl(apiUrl, appTarget), cancellationToken);
    }

    /// <summary>
    /// Unpaged asset list. Items are ordered by ascending SortOrder, and within the same SortOrder
    /// the newest CreatedAt string comes first.
    /// </summary>
    public async Task<List<RemoteCloudAssetItem>> LoadAssetsAsync(
        string apiUrl = DefaultAssetsApiUrl,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(AppVersionService.ApplyDiagnosticQuery(apiUrl), cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var items = await JsonSerializer.DeserializeAsync<List<RemoteCloudAssetItem>>(
            stream,
            JsonOptions,
            cancellationToken);
        return (items ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .OrderBy(item => item.SortOrder)
            .ThenByDescending(item => item.CreatedAt, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The whole body is read as a string, not streamed, because DeserializePage has to check
    /// whether it starts with an array or an object before choosing a model.
    /// </summary>
    public async Task<RemotePage<RemoteCloudAssetItem>> LoadAssetsPageAsync(
        string search = "",
        int page = 1,
        int pageSize = 24,
        string softwareType = "",
        string apiUrl = DefaultAssetsApiUrl,
        CancellationToken cancellationToken = default)
    {
        var url = BuildPageUrl(
            AppVersionService.ApplyDiagnosticQuery(apiUrl),
            search,
            page,
            pageSize,
            softwareType);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        var pageResult = DeserializePage<RemoteCloudAssetItem>(payload, page);
        var items = pageResult.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .OrderBy(item => item.SortOrder)
            .ThenByDescending(item => item.CreatedAt, StringComparer.Ordinal)
            .ToList();
        // The blank-title filter runs after paging, so a page may hold fewer items than pageSize.
        // The total is raised to at least the kept count, so it never falls below what is shown.
        return new RemotePage<RemoteCloudAssetItem>(items, pageResult.Page, pageResult.TotalPages, Math.Max(items.Count, pageResult.Total));
    }

    public async Task<List<RemoteTutorialItem>> LoadTutorialsAsync(
        string apiUrl = DefaultTutorialsApiUrl,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(AppVersionService.ApplyDiagnosticQuery(apiUrl), cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var items = await JsonSerializer.DeserializeAsync<List<RemoteTutorialItem>>(
            stream,
            JsonOptions,
            cancellationToken);
        return (items ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .OrderBy(item => item.SortOrder)
            .ThenByDescending(item => item.CreatedAt, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Same flow as LoadAssetsPageAsync, but against the tutorials endpoint and model.
    /// </summary>
    public async Task<RemotePage<RemoteTutorialItem>> LoadTutorialsPageAsync(
        string search = "",
        int page = 1,
        int pageSize = 24,
        string softwareType = "",
        string apiUrl = DefaultTutorialsApiUrl,
        CancellationToken cancellationToken = default)
    {
        var url = BuildPageUrl(
            AppVersionService.ApplyDiagnosticQuery(apiUrl),
            search,
            page,
            pageSize,
            softwareType);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        var pageResult = DeserializePage<RemoteTutorialItem>(payload, page);
        var items = pageResult.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .OrderBy(item => item.SortOrder)
            .ThenByDescending(item => item.CreatedAt, StringComparer.Ordinal)
            .ToList();
        return new RemotePage<RemoteTutorialItem>(items, pageResult.Page, pageResult.TotalPages, Math.Max(items.Count, pageResult.Total));
    }

    /// <summary>
    /// Same flow as the other paged loaders; FAQ items are filtered and ordered by the same rules.
    /// </summary>
    public async Task<RemotePage<RemoteFaqItem>> LoadFaqsPageAsync(
        string search = "",
        int page = 1,
        int pageSize = 24,
        string softwareType = "",
        string apiUrl = DefaultFaqsApiUrl,
        CancellationToken cancellationToken = default)
    {
        var url = BuildPageUrl(
            AppVersionService.ApplyDiagnosticQuery(apiUrl),
            search,
            page,
            pageSize,
            softwareType);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        var pageResult = DeserializePage<RemoteFaqItem>(payload, page);
        var items = pageResult.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Title))
            .OrderBy(item => item.SortOrder)
            .ThenByDescending(item => item.CreatedAt, StringComparer.Ordinal)
            .ToList();
        return new RemotePage<RemoteFaqItem>(items, pageResult.Page, pageResult.TotalPages, Math.Max(items.Count, pageResult.Total));
    }

    /// <summary>
    /// Unlike the other calls, failure here raises RemoteFeedbackException with the HTTP status, so
    /// callers can show a message instead of a generic HTTP error.
    /// </summary>
    public async Task SubmitFeedbackAsync(
        RemoteFeedbackRequest request,
        string apiUrl = DefaultFeedbackApiUrl,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(request, JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(AppVersionService.ApplyDiagnosticQuery(apiUrl), content, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            var serverMessage = await ReadRemoteErrorAsync(response, cancellationToken);
            // A message from the server body wins whenever one can be read. Otherwise 429 gets its
            // own message, any other 4xx gets a message asking the user to revise the submission,
            // and 5xx or any other status gets a message that the service is unavailable.
            var fallback = status is >= 400 and < 500
                ? status == 429 ? "今天提交反馈过于频繁，请稍后或明天再试。" : "提交的内容未能通过检查，请精简或修改后再试。"
                : "反馈服务暂时不可用，请稍后再试或发邮件联系我们。";
            throw new RemoteFeedbackException(serverMessage ?? fallback, status);
        }
    }

    /// <summary>
    /// Fire-and-report event post: any non-success status throws HttpRequestException, and the
    /// response body is ignored.
    /// </summary>
    public async Task SubmitEventAsync(
        RemoteEventRequest request,
        string apiUrl = DefaultEventsApiUrl,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(request, JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(AppVersionService.ApplyDiagnosticQuery(apiUrl), content, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The body is read and deserialized before the status is checked, so the server's message,
    /// limit and used counts can fill the exception. Every non-success status, not only quota
    /// errors, is reported as RemoteDownloadQuotaException.
    /// </summary>
    public async Task<RemoteDownloadAccess> RequestDownloadAccessAsync(
        string installId,
        string contentType,
        int contentId,
        string apiUrl = DefaultDownloadAccessApiUrl,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(
            new RemoteDownloadAccessRequest
            {
                InstallId = installId,
                ContentType = contentType,
                ContentId = contentId
            },
            JsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(AppVersionService.ApplyDiagnosticQuery(apiUrl), content, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        // A JSON null body becomes a default access object, so the Message fallback below still
        // works. A body that is not valid JSON throws JsonException before the status is checked.
        var access = JsonSerializer.Deserialize<RemoteDownloadAccess>(payload, JsonOptions) ?? new RemoteDownloadAccess();
        if (!response.IsSuccessStatusCode)
        {
            throw new RemoteDownloadQuotaException(
                access.Message ?? "今日下载次数已用完。",
                access.Limit,
                access.Used);
        }

        return access;
    }

    /// <summary>
    /// Returns true only when a new library was downloaded and FeatureLibraryLoader accepted it.
    /// Every other outcome, including exceptions from the network, hex decoding or decryption,
    /// returns false, so callers see a skipped sync rather than an error.
    /// </summary>
    public async Task<bool> SyncSemanticFeaturesIfDueAsync(
        TimeSpan? minInterval = null,
        bool force = false,
        string apiUrl = DefaultSemanticFeaturesApiUrl,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var appSecret = FeatureLibraryLoader.ActiveAppSecret;
            var salt = FeatureLibraryLoader.ActiveSalt;
            // Without both the active secret and salt from FeatureLibraryLoader, nothing could be
            // decrypted, so no request is made.
            if (string.IsNullOrWhiteSpace(appSecret) || string.IsNullOrWhiteSpace(salt))
            {
                return false;
            }

            var interval = minInterval ?? DefaultSemanticFeaturesSyncInterval;
            var state = FeatureLibraryLoader.TryReadSyncState();
            var hasLocalCache = FeatureLibraryLoader.HasRemoteCache;
            // The sync is skipped only when all of these hold: not forced, a cached library
            // exists, the interval is positive, a last-sync time is recorded, and that time is
            // newer than the interval. For example, with the 6-hour default and a sync 2 hours ago
            // it skips, while a sync 7 hours ago proceeds. Without a cache it always fetches.
            if (!force
                && hasLocalCache
                && interval > TimeSpan.Zero
                && state?.LastSyncUtc is { } lastSync
                && DateTimeOffset.UtcNow - lastSync < interval)
            {
                return false;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, AppVersionService.ApplyDiagnosticQuery(apiUrl));
            // The stored ETag is sent only when a cached library exists. Without a cache, a 304
            // reply would leave nothing loaded.
            if (hasLocalCache && !string.IsNullOrWhiteSpace(state?.ETag))
            {
                if (EntityTagHeaderValue.TryParse(state.ETag, out var entityTag))
                {
                    request.Headers.IfNoneMatch.Add(entityTag);
                }
                else
                {
                    // An ETag string that EntityTagHeaderValue cannot parse, such as one without
                    // quotes, is still sent as a raw header so revalidation keeps working.
                    request.Headers.TryAddWithoutValidation("If-None-Match", state.ETag);
                }
            }

            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // 304 means the cached library is current. The sync time is refreshed to restart
                // the interval, and the old ETag is kept when the reply carries none.
                FeatureLibraryLoader.SaveSyncState(new FeatureLibraryLoader.FeatureSyncState(
                    DateTimeOffset.UtcNow,
                    response.Headers.ETag?.Tag ?? state?.ETag));
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            // Rejects an oversized body from its declared length before any of it is read. Bodies
            // without a length are capped by ReadStringWithLimitAsync.
            if (response.Content.Headers.ContentLength is long declaredLength
                && declaredLength > MaxSemanticFeaturesPayloadBytes)
            {
                return false;
            }

            var payload = await ReadStringWithLimitAsync(
                response.Content,
                MaxSemanticFeaturesPayloadBytes,
                cancellationToken);
            // A null return from the capped read, meaning the body was too large, ends here along
            // with empty bodies.
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            // The payload is hex text. An odd length or a non-hex character throws
            // FormatException, which the catch below turns into false.
            var data = Convert.FromHexString(payload.Trim());
            // Sync state is saved only after a successful load, so a rejected or undecryptable
            // payload leaves the old timestamp, and the next call retries instead of waiting a
            // full interval.
            if (FeatureLibraryLoader.LoadFromEncrypted(data, appSecret) is not null)
            {
                FeatureLibraryLoader.SaveSyncState(new FeatureLibraryLoader.FeatureSyncState(
                    DateTimeOffset.UtcNow,
                    response.Headers.ETag?.Tag));
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Forced refresh: TimeSpan.Zero and force bypass the interval check, but the ETag is still
    /// sent, so an unchanged library returns false through the 304 path.
    /// </summary>
    public Task<bool> UpdateSemanticFeaturesAsync(
        string apiUrl = DefaultSemanticFeaturesApiUrl,
        CancellationToken cancellationToken = default)
    {
        return SyncSemanticFeaturesIfDueAsync(
            TimeSpan.Zero,
            force: true,
            apiUrl: apiUrl,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns the body decoded as UTF-8, or null as soon as more than maxBytes have arrived. The
    /// count is checked before each write, so exactly maxBytes is accepted and at most one 16 KB
    /// chunk past the limit is read.
    /// </summary>
    private static async Task<string?> ReadStringWithLimitAsync(
        HttpContent content,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        var total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                return null;
            }
            ms.Write(buffer, 0, read);
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Page numbers below 1 become 1, and the page size is clamped to 6 through 50. For example,
    /// page 0 with size 100 gives "page=1&amp;page_size=50", and size 3 gives "page_size=6". Search
    /// and software type are trimmed and escaped, and they are added only when not blank.
    /// </summary>
    private static string BuildPageUrl(string apiUrl, string? search, int page, int pageSize, string softwareType = "")
    {
        var separator = apiUrl.Contains('?') ? '&' : '?';
        var query = new StringBuilder(apiUrl)
            .Append(separator)
            .Append("page=")
            .Append(Math.Max(1, page))
            .Append("&page_size=")
            .Append(Math.Clamp(pageSize, 6, 50));
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Append("&q=").Append(Uri.EscapeDataString(search.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(softwareType))
        {
            query.Append("&software_type=").Append(Uri.EscapeDataString(softwareType.Trim()));
        }

        return query.ToString();
    }

    /// <summary>
    /// Two shapes are accepted. A bare JSON array is treated as the only page, with total pages 1
    /// and total equal to its length. An object is read as a page envelope, with missing fields
    /// falling back to the requested page, 1 page and the item count. Page and page count are
    /// always at least 1.
    /// </summary>
    private static RemotePage<T> DeserializePage<T>(string payload, int requestedPage)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return new RemotePage<T>([], Math.Max(1, requestedPage), 1, 0);
        }

        // Only leading whitespace is skipped before checking for '[', so any other body is parsed
        // as an envelope object.
        if (payload.TrimStart().StartsWith("[", StringComparison.Ordinal))
        {
            var list = JsonSerializer.Deserialize<List<T>>(payload, JsonOptions) ?? [];
            return new RemotePage<T>(list, Math.Max(1, requestedPage), 1, list.Count);
        }

        var response = JsonSerializer.Deserialize<RemotePageResponse<T>>(payload, JsonOptions);
        var items = response?.Items ?? [];
        return new RemotePage<T>(
            items,
            Math.Max(1, response?.Page ?? requestedPage),
            Math.Max(1, response?.TotalPages ?? 1),
            Math.Max(items.Count, response?.Total ?? items.Count));
    }

    /// <summary>
    /// Reads at most 4096 bytes of an error body and returns a trimmed "error" string property, or
    /// else a trimmed "message" property. Non-object JSON, invalid JSON, blank values, a body over
    /// the cap or any read failure yield null, so the caller can fall back to its own text.
    /// </summary>
    internal static async Task<string?> ReadRemoteErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var payload = await ReadStringWithLimitAsync(response.Content, 4096, cancellationToken);
            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.String)
                {
                    var errorText = error.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(errorText))
                    {
                        return errorText;
                    }
                }

                if (document.RootElement.TryGetProperty("message", out var message)
                    && message.ValueKind == JsonValueKind.String)
                {
                    var messageText = message.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(messageText))
                    {
                        return messageText;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }

}
