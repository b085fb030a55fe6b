// Stand-in for the product's content server (api.content-hub.example) and usage server
// (api.usage-stats.example). It serves the endpoints that the core's RemoteContentService,
// AppVersionService, FeatureUsageTracker, DiscoverService and FreePackDownloadService call, from the
// JSON and files under data/, and keeps what is posted (feedback, events, usage, reports, clicks,
// download-access counts) in memory, so every answer is computed from the requests.
// Start: dotnet run --project stubs/ContentServer --urls http://127.0.0.1:5080
// Optional: --SigningKeyPath <file> makes the free-pack address endpoint check the client's HMAC.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
var signingKeyPath = app.Configuration["SigningKeyPath"];
var posts = new PostStore();
var featureId = new Regex("^[a-z0-9][a-z0-9_.-]{0,47}$");
string[] usageActions = ["open", "select", "run", "click"];

JsonNode Load(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, name)))!;
JsonArray LoadArray(string name) => Load(name).AsArray();
JsonObject Settings() => Load("settings.json").AsObject();
string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

// ---- content hub: news, assets, tutorials, FAQs ----

app.MapGet("/api/news", (HttpRequest request) =>
{
    var target = request.Query["app"].ToString().Trim();
    var items = LoadArray("news.json")
        .Where(n => Str(n?["app"]).Length == 0 || target.Length == 0 || Str(n?["app"]).Equals(target, StringComparison.OrdinalIgnoreCase))
        .Select(n => Absolutize(n!.DeepClone(), Base(request), "link_url"));
    return Results.Json(items);
});

MapContentList("/api/assets", "assets.json", ["title", "summary"]);
MapContentList("/api/tutorials", "tutorials.json", ["title", "summary"]);
MapContentList("/api/faqs", "faqs.json", ["title", "answer"]);

app.MapPost("/api/feedback", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    if (body is null) return Error(400, "请求格式不正确。");
    var settings = Settings();
    var type = Str(body["feedback_type"]);
    if (!settings["feedback_types"]!.AsArray().Any(t => Str(t) == type))
        return Error(400, $"unsupported feedback_type: {type}");
    if (Str(body["content"]).Trim().Length < 5) return Error(400, "反馈内容太短，请至少写 5 个字。");
    if (Str(body["title"]).Length > 80) return Error(400, "标题太长，请控制在 80 字以内。");
    var installId = Str(body["install_id"]);
    if (posts.CountToday("feedback", installId) >= (int)settings["feedback_daily_limit"]!)
        return Error(429, "今天提交反馈过于频繁，请明天再试。");
    return Results.Json(new { id = posts.Add("feedback", installId, body) }, statusCode: 201);
});
app.MapGet("/api/feedback", () => Results.Json(posts.List("feedback")));

app.MapPost("/api/events", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    if (body is null || Str(body["install_id"]).Length == 0 || Str(body["event"]).Length == 0)
        return Error(400, "install_id 和 event 不能为空。");
    return Results.Json(new { id = posts.Add("events", Str(body["install_id"]), body) }, statusCode: 201);
});
app.MapGet("/api/events", () => Results.Json(posts.List("events")));

app.MapPost("/api/download-access", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    if (body is null) return Message(400, "请求格式不正确。");
    var file = Str(body["content_type"]) switch { "asset" => "assets.json", "tutorial" => "tutorials.json", _ => null };
    if (file is null) return Message(400, "不支持的内容类型。");
    var item = LoadArray(file).FirstOrDefault(i => (long?)i?["id"] == (long?)body["content_id"]);
    if (item is null) return Message(404, "内容不存在或已下线。");
    var installId = Str(body["install_id"]);
    var limit = (int)Settings()["download_daily_limit"]!;
    var used = posts.CountToday("download-access", installId);
    if (used >= limit)
        return Results.Json(new { message = $"今日下载次数已用完（{used}/{limit}），明天再来吧。", limit, used }, statusCode: 429);
    posts.Add("download-access", installId, body);
    return Results.Json(new { download_url = Absolute(Str(item["url"]), Base(request)), limit, used = used + 1 });
});

// The encrypted feature library: served only when data/semantic-features.hex exists (it does not
// ship; the client has no key either), with an ETag so a repeat sync answers 304.
app.MapGet("/api/content", (HttpRequest request) =>
{
    var path = Path.Combine(dataDir, "semantic-features.hex");
    if (!File.Exists(path)) return Results.NotFound();
    var text = File.ReadAllText(path);
    var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16] + "\"";
    if (request.Headers.IfNoneMatch.ToString().Contains(etag)) return Results.StatusCode(304);
    request.HttpContext.Response.Headers.ETag = etag;
    return Results.Text(text);
});

// ---- usage statistics ----

app.MapPost("/api/usage/features", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var entries = body?["entries"] as JsonArray;
    if (body is null || !Str(body["install_id"]).StartsWith("inst_") || entries is null || entries.Count is 0 or > 80)
        return Error(400, "invalid usage batch");
    foreach (var entry in entries)
    {
        var count = (int?)entry?["count"] ?? 0;
        if (!featureId.IsMatch(Str(entry?["feature"])) || !usageActions.Contains(Str(entry?["action"])) || count is < 1 or > 500)
            return Error(400, "invalid usage entry");
    }

    foreach (var entry in entries)
        posts.Increment("usage", $"{Str(entry?["feature"])}|{Str(entry?["action"])}|{Str(entry?["result"])}", (int)entry!["count"]!);
    posts.Add("usage-batches", Str(body["install_id"]), body);
    return Results.Json(new { accepted = entries.Count });
});
app.MapGet("/api/usage/features", () => Results.Json(posts.Counters("usage")));

// ---- app versions ----

app.MapGet("/api/app/latest", (string? channel) =>
{
    var wanted = string.IsNullOrWhiteSpace(channel) ? "direct" : channel.Trim();
    var latest = LoadArray("releases.json")
        .Where(r => r?["channels"] is not JsonArray channels || channels.Any(c => Str(c) == wanted))
        .OrderByDescending(r => ParseVersion(Str(r?["version"])))
        .FirstOrDefault();
    if (latest is null) return Error(404, "没有这个渠道的版本。");
    var result = latest.DeepClone().AsObject();
    result.Remove("channels");
    return Results.Json(result);
});

app.MapGet("/api/app/changelog", () => Results.Json(LoadArray("releases.json")
    .OrderByDescending(r => ParseVersion(Str(r?["version"])))
    .Select(r => new { version = Str(r?["version"]), published_at = Str(r?["published_at"]), release_notes = Str(r?["release_notes"]) })));

// ---- Discover ----

app.MapGet("/api/discover/config", () => Results.Json(Load("discover-config.json")));

app.MapGet("/api/discover/items", (HttpRequest request) =>
{
    var config = Load("discover-config.json");
    var query = request.Query;
    var category = query["category"].ToString();
    var scope = query["engine_scope"].ToString();
    var q = query["q"].ToString().Trim();
    var items = LoadArray("discover-items.json")
        .Where(i => category.Length == 0 || Str(i?["category"]) == category)
        .Where(i => scope.Length == 0 || Str(i?["engine_scope"]) is "" or "all" || Str(i?["engine_scope"]) == scope)
        .Where(i => query["pinned"] != "1" || (bool?)i?["pinned"] == true)
        .Where(i => q.Length == 0 || Str(i?["title"]).Contains(q, StringComparison.OrdinalIgnoreCase)
            || Str(i?["summary"]).Contains(q, StringComparison.OrdinalIgnoreCase)
            || (i?["tags"] as JsonArray ?? []).Any(t => Str(t).Contains(q, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(i => (bool?)i?["pinned"] == true)
        .ThenByDescending(i => Str(i?["published_at"]), StringComparer.Ordinal)
        .ToList();
    var (page, size) = Paging(request, 20);
    var pageItems = items.Skip((page - 1) * size).Take(size).Select(i =>
    {
        var summary = PrepareItem(i!, Base(request));
        summary.Remove("content_blocks");
        return summary;
    }).ToList();
    return Results.Json(new
    {
        enabled = (bool?)config["discover_enabled"] ?? true,
        categories_enabled = new Dictionary<string, bool>
        {
            ["free_pack"] = (bool?)config["free_pack_tab_enabled"] ?? true,
            ["limited_free"] = (bool?)config["limited_free_tab_enabled"] ?? true,
            ["tips"] = (bool?)config["tips_tab_enabled"] ?? true,
            ["tools_news"] = (bool?)config["tools_news_tab_enabled"] ?? true,
            ["promo"] = (bool?)config["promo_enabled"] ?? true,
        },
        items = pageItems,
        page,
        total_pages = Math.Max(1, (items.Count + size - 1) / size),
        total = items.Count,
    });
});

app.MapGet("/api/discover/items/{id:long}", (long id, HttpRequest request) =>
{
    var item = LoadArray("discover-items.json").FirstOrDefault(i => (long?)i?["id"] == id);
    return item is null ? Error(404, "这篇内容已下线或不存在。") : Results.Json(PrepareItem(item, Base(request)));
});

app.MapPost("/api/discover/report", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    if (body is null) return Error(400, "请求格式不正确。");
    var settings = Settings();
    if (!LoadArray("discover-items.json").Any(i => (long?)i?["id"] == (long?)body["target_id"]))
        return Error(404, "要反馈的内容不存在。");
    if (!settings["report_reasons"]!.AsArray().Any(r => Str(r) == Str(body["reason"])))
        return Error(400, "请选择一个反馈原因。");
    if (Str(body["detail"]).Trim().Length == 0) return Error(400, "请简单说明哪里有问题。");
    var installId = Str(body["install_id"]);
    if (posts.CountToday("reports", installId) >= (int)settings["report_daily_limit"]!)
        return Error(429, "今天的反馈次数已达上限，请明天再试。");
    return Results.Json(new { id = posts.Add("reports", installId, body) });
});
app.MapGet("/api/discover/reports", () => Results.Json(posts.List("reports")));

app.MapGet("/api/discover/promotions", (HttpRequest request) =>
{
    var now = DateTimeOffset.UtcNow;
    var items = LoadArray("promotions.json")
        .Where(p => !DateTimeOffset.TryParse(Str(p?["ends_at"]), out var ends) || ends > now)
        .Select(p => Absolutize(p!.DeepClone(), Base(request), "image_url"));
    return Results.Json(new { enabled = (bool?)Load("discover-config.json")["promo_enabled"] ?? true, items });
});

app.MapPost("/api/discover/promotions/{id:long}/click", (long id) =>
    LoadArray("promotions.json").Any(p => (long?)p?["id"] == id)
        ? Results.Json(new { clicks = posts.Increment("promotion-clicks", id.ToString(), 1) })
        : Error(404, "推广不存在。"));

app.MapGet("/api/discover/free-packs/choose", (long id, HttpRequest request) =>
{
    if (signingKeyPath is not null && !SignatureValid(request, id, File.ReadAllBytes(signingKeyPath)))
        return Error(401, "签名无效。");
    var (pack, file) = FindPack(id);
    if (pack is null) return Error(404, "素材包不存在。");
    if (file is null) return Error(404, "该素材包暂不提供直接下载，请改用备用网盘。");
    return Results.Json(new { url = $"{Base(request)}/files/packs/{id}", sha256 = Sha256Of(file), size_bytes = new FileInfo(file).Length });
});

app.MapGet("/files/packs/{id:long}", (long id) =>
{
    var (_, file) = FindPack(id);
    if (file is null) return Results.NotFound();
    posts.Increment("pack-downloads", id.ToString(), 1);
    return Results.File(file, "application/zip", Path.GetFileName(file), enableRangeProcessing: true);
});

app.MapGet("/files/images/{name}", (string name) =>
{
    var path = Path.Combine(dataDir, "images", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
});

app.Run();

void MapContentList(string route, string file, string[] searchFields)
{
    // Without a page parameter the whole list is sent as a bare array, as the old clients expect.
    app.MapGet(route, (HttpRequest request) =>
    {
        var q = request.Query["q"].ToString().Trim();
        var type = request.Query["software_type"].ToString().Trim();
        var items = LoadArray(file)
            .Where(i => q.Length == 0 || searchFields.Any(f => Str(i?[f]).Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Where(i => type.Length == 0 || Str(i?["software_type"]).Equals(type, StringComparison.OrdinalIgnoreCase))
            .Select(i => Absolutize(i!.DeepClone(), Base(request), "url", "cover_url"))
            .ToList();
        if (!request.Query.ContainsKey("page")) return Results.Json(items);
        var (page, size) = Paging(request, 24);
        return Results.Json(new
        {
            items = items.Skip((page - 1) * size).Take(size),
            page,
            total_pages = Math.Max(1, (items.Count + size - 1) / size),
            total = items.Count,
        });
    });
}

(JsonNode? Pack, string? File) FindPack(long id)
{
    var pack = LoadArray("discover-items.json").Select(i => i?["linked_pack"]).FirstOrDefault(p => (long?)p?["id"] == id);
    var name = Str(pack?["file"]);
    var path = name.Length == 0 ? null : Path.Combine(dataDir, "packs", Path.GetFileName(name));
    return (pack, path is not null && File.Exists(path) ? path : null);
}

// Cover, image blocks and pack facts (size, SHA-256) are filled in from the files themselves.
JsonObject PrepareItem(JsonNode item, string baseUrl)
{
    var result = Absolutize(item.DeepClone(), baseUrl, "cover_image_url").AsObject();
    foreach (var block in result["content_blocks"] as JsonArray ?? [])
        Absolutize(block!, baseUrl, "url");
    if (result["linked_pack"] is JsonObject pack)
    {
        var (_, file) = FindPack((long?)pack["id"] ?? 0);
        pack["has_r2_download"] = file is not null;
        if (file is not null)
        {
            pack["file_size_bytes"] = new FileInfo(file).Length;
            pack["sha256"] = Sha256Of(file);
            pack["file_name"] = Path.GetFileName(file);
        }

        pack.Remove("file");
    }

    return result;
}

(int Page, int Size) Paging(HttpRequest request, int defaultSize)
{
    var page = int.TryParse(request.Query["page"], out var p) ? Math.Max(1, p) : 1;
    var size = int.TryParse(request.Query["page_size"], out var s) ? Math.Clamp(s, 1, 50) : defaultSize;
    return (page, size);
}

static JsonNode Absolutize(JsonNode node, string baseUrl, params string[] fields)
{
    foreach (var field in fields)
    {
        if (node[field] is JsonValue value && value.TryGetValue<string>(out var url))
            node[field] = Absolute(url, baseUrl);
    }

    return node;
}

static string Absolute(string url, string baseUrl) => url.StartsWith('/') ? baseUrl + url : url;

static string Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

static Version ParseVersion(string text)
    => Version.TryParse(text.TrimStart('v', 'V').Split('-', '+')[0], out var version) ? version : new Version(0, 0);

static string Sha256Of(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}

static bool SignatureValid(HttpRequest request, long id, byte[] key)
{
    var timestamp = request.Headers["X-Signature-Timestamp"].ToString();
    if (!long.TryParse(timestamp, out var seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
        return false;
    var expected = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{id}\n{timestamp}"))).ToLowerInvariant();
    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected),
        Encoding.UTF8.GetBytes(request.Headers["X-Signature"].ToString()));
}

static async Task<JsonObject?> ReadBody(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

/// <summary>What clients posted, kept in memory: per-kind lists with the day and install, and counters.</summary>
sealed class PostStore
{
    private readonly object _sync = new();
    private readonly Dictionary<string, List<(DateOnly Day, string InstallId, JsonNode Body)>> _posts = new();
    private readonly Dictionary<string, Dictionary<string, int>> _counters = new();

    public int Add(string kind, string installId, JsonNode body)
    {
        lock (_sync)
        {
            if (!_posts.TryGetValue(kind, out var list)) _posts[kind] = list = [];
            list.Add((DateOnly.FromDateTime(DateTime.UtcNow), installId, body));
            return list.Count;
        }
    }

    public int CountToday(string kind, string installId)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        lock (_sync)
            return _posts.TryGetValue(kind, out var list) ? list.Count(p => p.Day == today && p.InstallId == installId) : 0;
    }

    public List<JsonNode> List(string kind)
    {
        lock (_sync)
            return _posts.TryGetValue(kind, out var list) ? list.Select(p => p.Body.DeepClone()).ToList() : [];
    }

    public int Increment(string kind, string key, int by)
    {
        lock (_sync)
        {
            if (!_counters.TryGetValue(kind, out var counts)) _counters[kind] = counts = [];
            counts[key] = counts.GetValueOrDefault(key) + by;
            return counts[key];
        }
    }

    public Dictionary<string, int> Counters(string kind)
    {
        lock (_sync)
            return _counters.TryGetValue(kind, out var counts) ? new Dictionary<string, int>(counts) : [];
    }
}
