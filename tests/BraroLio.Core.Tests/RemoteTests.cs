/*
 * Tests the remote-content, discover, free-pack download, version, promotion and local-profile
 * services against an HttpClient whose handler is a stub, so each request is answered in memory
 * and kept for inspection. Each test builds a StubHandler with a response function, hands the
 * client to a service and calls it. It then checks both the parsed result and the URI, header or
 * body the service sent. Files and the SQLite database live under one per-instance temp folder,
 * which Dispose removes after clearing the connection pools.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BraroLio.Core.Data;
using BraroLio.Core.Discover;
using BraroLio.Core.Models;
using BraroLio.Core.Projects;
using BraroLio.Core.Services;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Tests;

public sealed class RemoteTests : IDisposable
{
    /// <summary>
    /// The Guid in N format keeps the folder name unique per test instance.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "brarolio-remote-" + Guid.NewGuid().ToString("N"));

    public RemoteTests() => Directory.CreateDirectory(_temp);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so pools are cleared before
        // deleting; an IOException during deletion is swallowed.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_temp, true); } catch (IOException) { }
    }

    /// <summary>Answers each request with the given function and keeps the requests.</summary>
    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// Every request the service sent, in order; the tests read index 0 or 1 to check query
        /// strings and Range headers.
        /// </summary>
        public List<HttpRequestMessage> Requests { get; } = [];

        public List<string> Bodies { get; } = [];

        public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = respond;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // The body is read synchronously with .Result while the request is still live; a
            // request without content records an empty string.
            Bodies.Add(request.Content?.ReadAsStringAsync(cancellationToken).Result ?? "");
            // Respond runs synchronously, so an exception it throws escapes SendAsync directly,
            // which is how the offline case simulates a network failure.
            return Task.FromResult(Respond(request));
        }
    }

    /// <summary>
    /// Builds a UTF-8 application/json response with status 200 unless another status is given.
    /// </summary>
    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task News_are_newest_first_and_untitled_ones_dropped()
    {
        // Entry 2 has a whitespace-only title and should be dropped; 3 and 4 share a created_at
        // and are expected as 4 then 3.
        var handler = new StubHandler(_ => Json("""
            [{"id":1,"title":"旧公告","created_at":"2026-01-01T00:00:00Z"},
             {"id":2,"title":"  ","created_at":"2026-03-01T00:00:00Z"},
             {"id":3,"title":"新公告","created_at":"2026-02-01T00:00:00Z"},
             {"id":4,"title":"同日较新","created_at":"2026-02-01T00:00:00Z"}]
            """));
        var service = new RemoteContentService(new HttpClient(handler));

        var news = await service.LoadNewsForAppAsync("V2", "http://content.test/api/news");

        Assert.Equal([4L, 3L, 1L], news.Select(n => n.Id));
        // The app name V2 is expected to be sent lower-cased as app=v2.
        Assert.Contains("app=v2", handler.Requests[0].RequestUri!.Query);
    }

    [Fact]
    public async Task Pages_parse_from_an_envelope_and_from_a_bare_array()
    {
        // The faqs path answers with an items envelope carrying paging numbers; every other path
        // gets a bare array.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath.EndsWith("faqs")
            ? Json("""{"items":[{"id":7,"title":"怎么导入？","sort_order":2},{"id":8,"title":"","sort_order":1}],"page":2,"total_pages":3,"total":13}""")
            : Json("""[{"id":1,"title":"B","sort_order":2},{"id":2,"title":"A","sort_order":1}]"""));
        var service = new RemoteContentService(new HttpClient(handler));

        // pageSize 100 is expected to be capped to page_size=50, and the query text to be trimmed.
        var faqs = await service.LoadFaqsPageAsync(" 导入 ", page: 2, pageSize: 100, apiUrl: "http://content.test/api/faqs");
        var tutorials = await service.LoadTutorialsPageAsync(apiUrl: "http://content.test/api/tutorials");

        Assert.Equal((2, 3, 13), (faqs.Page, faqs.TotalPages, faqs.Total));
        // Item 8 has an empty title and is dropped, leaving 7.
        Assert.Equal([7L], faqs.Items.Select(i => i.Id));
        // Unescaped because the search term is percent-encoded in the URI.
        var query = Uri.UnescapeDataString(handler.Requests[0].RequestUri!.Query);
        Assert.Contains("page=2&page_size=50&q=导入", query);
        // A bare array has no paging fields, so the result is page 1 of 1 with total equal to the
        // item count, 2.
        Assert.Equal((1, 1, 2), (tutorials.Page, tutorials.TotalPages, tutorials.Total));
        // Items are ordered by sort_order, so A (1) comes before B (2).
        Assert.Equal(["A", "B"], tutorials.Items.Select(i => i.Title));
    }

    [Theory]
    [InlineData(400, """{"error":"标题包含不允许的内容"}""", "标题包含不允许的内容")]
    [InlineData(429, "", "今天提交反馈过于频繁，请稍后或明天再试。")]
    [InlineData(503, "<html>down</html>", "反馈服务暂时不可用，请稍后再试或发邮件联系我们。")]
    public async Task Feedback_failure_carries_the_server_text_or_a_fallback(int status, string body, string expected)
    {
        // For 400 the JSON error text becomes the message; for an empty 429 and a non-JSON 503 a
        // fixed fallback text per status is expected.
        var handler = new StubHandler(_ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
        var service = new RemoteContentService(new HttpClient(handler));

        var error = await Assert.ThrowsAsync<RemoteFeedbackException>(() => service.SubmitFeedbackAsync(
            new RemoteFeedbackRequest { InstallId = "inst_x", FeedbackType = "bug", Title = "t", Content = "内容内容" },
            "http://content.test/api/feedback"));

        Assert.Equal(expected, error.Message);
        Assert.Equal(status, error.StatusCode);
        // The request body uses snake_case property names such as feedback_type.
        Assert.Contains("\"feedback_type\":\"bug\"", handler.Bodies[0]);
    }

    [Fact]
    public async Task Used_up_download_quota_throws_with_limit_and_count()
    {
        // A 429 whose JSON carries message, limit and used becomes RemoteDownloadQuotaException
        // holding those three values.
        var handler = new StubHandler(_ => Json("""{"message":"今日下载次数已达上限","limit":5,"used":5}""", HttpStatusCode.TooManyRequests));
        var service = new RemoteContentService(new HttpClient(handler));

        var error = await Assert.ThrowsAsync<RemoteDownloadQuotaException>(
            () => service.RequestDownloadAccessAsync("inst_x", "asset", 9, "http://content.test/api/download-access"));

        Assert.Equal(("今日下载次数已达上限", 5, 5), (error.Message, error.Limit, error.Used));
    }

    [Fact]
    public async Task Discover_serves_the_cache_when_offline()
    {
        // The handler closure reads online on each call, so setting it to false makes every later
        // request throw HttpRequestException.
        var online = true;
        var handler = new StubHandler(request =>
        {
            if (!online) throw new HttpRequestException("offline");
            // Only the list path answers; detail requests fall to the 404 branch.
            return request.RequestUri!.AbsolutePath switch
            {
                "/api/discover/items" => Json("""{"enabled":true,"items":[{"id":11,"title":"免费草地贴图","summary":"一套草地"}],"page":1,"total_pages":1,"total":1}"""),
                _ => Json("""{"error":"not found"}""", HttpStatusCode.NotFound),
            };
        });
        var service = new DiscoverService(new DiscoverCacheStore(_temp), "http://content.test/api/discover", new HttpClient(handler));
        // Category free-pack and engine Unreal are expected in the query as free_pack and ue.
        var query = new DiscoverQuery("free-pack", "Unreal", Page: 1);

        var fresh = await service.GetDiscoverListAsync(query);
        // Detail 12 gets a 404 while online, which is a plain failure with no data, not an offline
        // fallback.
        var gone = await service.GetDiscoverDetailAsync(12);
        online = false;
        // The same query offline is served from the cache written by the first online call.
        var offline = await service.GetDiscoverListAsync(query);
        // Detail 11 was never fetched, yet offline it comes back as summary-only, which can only
        // come from list item 11 cached above.
        var summary = await service.GetDiscoverDetailAsync(11);
        // Page 2 was never cached, so the result is a failure marked as offline fallback, with an
        // empty item list rather than null Data.
        var missing = await service.GetDiscoverListAsync(query with { Page = 2 });

        Assert.Contains("category=free_pack&engine_scope=ue", handler.Requests[0].RequestUri!.Query);
        Assert.True(fresh.IsSuccess && !fresh.IsFromCache);
        Assert.True(!gone.IsSuccess && !gone.IsOfflineFallback && gone.Data is null);
        Assert.True(offline.IsSuccess && offline.IsFromCache && offline.IsOfflineFallback);
        Assert.Equal("免费草地贴图", Assert.Single(offline.Data.Items).Title);
        Assert.True(summary.IsOfflineFallback && summary.Data!.IsSummaryOnly);
        Assert.True(!missing.IsSuccess && missing.IsOfflineFallback && missing.Data.Items.Count == 0);
    }

    [Fact]
    public async Task Free_pack_download_resumes_and_rejects_a_wrong_sha256()
    {
        // 300,000 bytes; their SHA-256 hex is what the choose endpoint announces at first.
        var content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        var goodHash = Convert.ToHexString(SHA256.HashData(content));
        // The closure reads announcedHash on each call, so changing it later changes what /choose
        // returns.
        var announcedHash = goodHash;
        var handler = new StubHandler(request =>
        {
            // Paths ending in /choose return the url, hash and size; every other request is
            // treated as the file download.
            if (request.RequestUri!.AbsolutePath.EndsWith("/choose"))
                return Json($$"""{"url":"http://files.test/pack.zip","sha256":"{{announcedHash}}","size_bytes":{{content.Length}}}""");
            // Only the start of the first range is honoured: from 100,000 the reply is status 206
            // with the remaining 200,000 bytes.
            var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(content[from..])
            };
            return response;
        });
        var service = new FreePackDownloadService("http://content.test/api/discover/free-packs/choose", null, new HttpClient(handler));
        var pack = new FreePackItem { Id = 5, Title = "草地", FileFormat = "zip", FileSizeBytes = content.Length, HasR2Download = true };
        var target = FreePackDownloadService.GetTargetPath(pack, _temp);
        // A partial file holding the first 100,000 bytes makes the download look interrupted, so
        // InspectAsync reports Paused.
        await File.WriteAllBytesAsync(target + FreePackDownloadService.PartialSuffix, content[..100_000]);

        Assert.Equal(FreePackDownloadState.Paused, (await service.InspectAsync(pack, _temp)).State);
        await service.StartOrResumeAsync(pack, _temp);

        var done = service.GetCachedState(5)!;
        // Request 0 went to /choose; request 1 resumed at byte 100000.
        Assert.Equal("bytes=100000-", handler.Requests[1].Headers.Range!.ToString());
        Assert.True(done.State == FreePackDownloadState.Completed && done.Sha256Verified);
        Assert.Equal(content, await File.ReadAllBytesAsync(target));

        // A hash different from the real one forces verification to fail.
        announcedHash = new string('0', 64);
        // restart: true downloads again even though the finished file exists.
        await service.StartOrResumeAsync(pack, _temp, restart: true);

        var failed = service.GetCachedState(5)!;
        Assert.Equal(FreePackDownloadState.Failed, failed.State);
        // After the mismatch, both the target and the partial file are expected to be deleted.
        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + FreePackDownloadService.PartialSuffix));
    }

    /// <summary>
    /// Missing parts count as zero (1.2 equals 1.2.0), and a leading v is ignored. Parts compare as
    /// numbers (10 beats 9), a pre-release sorts below its release, pre-release tags compare by
    /// their number, and an empty string sorts lowest.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("v2.0.0.0", "2.0.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("2.0.0-beta.1", "2.0.0", -1)]
    [InlineData("2.0.0-beta.2", "2.0.0-beta.1", 1)]
    [InlineData("", "0.0.1", -1)]
    public void Versions_compare_by_number(string left, string right, int expected)
    {
        Assert.Equal(expected, AppVersionService.CompareVersions(left, right));
        // Swapping the arguments must negate the result in every case.
        Assert.Equal(-expected, AppVersionService.CompareVersions(right, left));
    }

    [Fact]
    public async Task Update_check_reports_a_newer_and_a_required_version()
    {
        // The server reports v2.1 with a minimum of 2.0.1.
        var handler = new StubHandler(_ => Json("""{"version":"v2.1","download_url":"https://d.test/x.zip","sha256":"ab","minimum_version":"2.0.1"}"""));
        var service = new AppVersionService(new HttpClient(handler));

        var result = await service.CheckForUpdateAsync("2.0.0", "store", "http://content.test/api/app/latest");

        // v2.1 is normalized to 2.1.0; the current 2.0.0 is older (update) and below the minimum
        // 2.0.1 (forced).
        Assert.Equal(("2.1.0", true, true), (result.Latest.Version, result.HasUpdate, result.IsForceUpdate));
        Assert.Contains("channel=store", handler.Requests[0].RequestUri!.Query);
    }

    [Fact]
    public void Promotions_skip_hidden_expired_and_foreign_ones_and_rotate()
    {
        var now = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
        // Each promo from this factory defaults to the project_top placement, scope all and no end
        // time.
        PromotionItem Promo(long id, string scope = "all", DateTimeOffset? ends = null) => new()
        {
            Id = id, Placement = "project_top", Title = "P" + id, TargetUrl = "https://shop.test/" + id, EngineScope = scope, EndsAt = ends,
        };
        // Promo 3 is ue-only, 4 ended a minute ago, 6 is another placement and 7 has a javascript:
        // target; all four are expected to be skipped.
        var response = new PromotionListResponse
        {
            Items =
            [
                Promo(1), Promo(2), Promo(3, "ue"), Promo(4, ends: now.AddMinutes(-1)), Promo(5),
                new PromotionItem { Id = 6, Placement = "discover_feed", Title = "P6", TargetUrl = "https://shop.test/6" },
                new PromotionItem { Id = 7, Placement = "project_top", Title = "P7", TargetUrl = "javascript:alert(1)" },
            ],
        };
        var state = new PromotionUserState();
        // Promo 5 is dismissed until a day later.
        state.DismissedPromotionUntilUtc[5] = now.AddDays(1);
        // Promo 1 was shown five minutes ago, so it rotates behind 2, which has no shown time.
        state.LastShownByPlacementUtc["project_top"] = new Dictionary<long, DateTimeOffset> { [1] = now.AddMinutes(-5) };

        // The placement differs in case from the items' project_top, so matching is expected to
        // ignore case; the unity context excludes the ue-only promo 3.
        var picked = PromotionPlanner.Select(response, DiscoverFeatureConfig.Default, null, state,
            new PromotionSelectionContext("Project_Top", MaxCount: 5, ContextEngineScope: "unity"), now);
        // Dismissing the whole placement for an hour hides every promo in it.
        state.DismissedPlacementUntilUtc["project_top"] = now.AddHours(1);
        var hidden = PromotionPlanner.Select(response, DiscoverFeatureConfig.Default, null, state,
            new PromotionSelectionContext("project_top", MaxCount: 5), now);

        // Of the candidates, only 1 and 2 remain, with 2 first.
        Assert.Equal([2L, 1L], picked.Select(p => p.Item.Id));
        Assert.Empty(hidden);
    }

    [Fact]
    public async Task Local_profile_counts_assets_projects_and_engines()
    {
        var database = new LocalDatabase(_temp);
        await database.InitializeAsync();
        await database.UpsertAssetCardAsync(new AssetCard { Title = "Rocks", SoftwareType = "Unity", AssetType = "场景", EnTags = ["Rock"] });
        // Tags Rock and rock are expected to merge into one term counted twice.
        await database.UpsertAssetCardAsync(new AssetCard { Title = "Trees", SoftwareType = "Unity", AssetType = "场景", EnTags = ["rock", "tree"] });
        // The project store opens the same database file, so the profile counts this project too.
        await new ProjectStore(database.DatabasePath).AddOrUpdateAsync(
            [new GameProject { Name = "Game", Path = Path.Combine(_temp, "Game"), Engine = "unreal", Source = "manual" }]);

        var profile = await PromotionPlanner.LoadLocalProfileAsync(database);

        // The two Unity assets give UnityWeight 2, and the one unreal project gives UnrealWeight
        // 1.
        Assert.Equal((2, 1, 2, 1), (profile!.TotalAssets, profile.TotalProjects, profile.UnityWeight, profile.UnrealWeight));
        // Unity outweighs unreal, so unity is the preferred scope.
        Assert.Equal("unity", profile.PreferredEngineScope);
        // Both assets share the same AssetType, so that bucket counts 2.
        Assert.Equal(2, profile.BucketWeights["场景"]);
        Assert.Equal(2, profile.RawTermWeights["rock"]);
    }
}
