/*
 * Collects anonymous usage counts per feature, action and result in a concurrent in-memory queue,
 * and sends them in batches as JSON over HTTP POST. Counting starts only after EnableAndStart, and
 * only while remote analytics consent stays on. Track merges events into keys of the form
 * "feature|action|result", each capped at 500. FlushWhenReadyAsync drains those keys in batches of
 * up to 80, serialized by a semaphore, and it is driven by the timer, by shutdown or by callers. A
 * JSON cache file holds unsent counts between runs: it is loaded in the constructor, rewritten
 * after every send attempt, and deleted when the queue empties or consent is withdrawn.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Text.RegularExpressions;
using BraroLio.Core.Data;
using BraroLio.Core.IO;

namespace BraroLio.Core.Services;

/// <summary>
/// 匿名功能使用统计：批量上报 (feature, action) 次数，不含用户路径、游戏名、实例名。
/// 默认关闭。
/// </summary>
public sealed class FeatureUsageTracker : IDisposable
{
    /// <summary>
    /// Used whenever the constructor's apiUrl is null or whitespace.
    /// </summary>
    public const string DefaultUsageApiUrl = "https://api.usage-stats.example/api/usage/features";
    public const string DefaultAppVersion = "2.0.0";

    /// <summary>
    /// Timer period for background flushes; a zero or negative interval passed to the constructor
    /// disables the timer entirely.
    /// </summary>
    public static readonly TimeSpan DefaultAutoFlushInterval = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Feature ids are lower-case only, 1 to 48 characters, and cannot contain '|', so the
    /// "feature|action|result" key always splits back into exactly three parts.
    /// </summary>
    private static readonly Regex FeatureIdRegex = new(
        "^[a-z0-9][a-z0-9_.-]{0,47}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Events whose action falls outside this set are dropped, not rewritten.
    /// </summary>
    private static readonly HashSet<string> AllowedActions = new(StringComparer.Ordinal)
    {
        "open", "select", "run", "click"
    };

    /// <summary>
    /// Unknown results are not rejected; Track and the cache loader replace them with the empty
    /// string, which is sent as a missing result.
    /// </summary>
    private static readonly HashSet<string> AllowedResults = new(StringComparer.Ordinal)
    {
        "", "ok", "fail", "cancel"
    };

    /// <summary>
    /// The null naming policy leaves the explicit JsonPropertyName snake_case names in charge, and
    /// null Result values are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Guards a single-slot cache shared by every instance: one install id for one normalized root,
    /// replaced whenever a different root is asked for.
    /// </summary>
    private static readonly object InstallIdLock = new();
    private static string? s_cachedInstallId;
    private static string? s_cachedInstallIdRoot;

    /// <summary>
    /// Maps "feature|action|result" to the pending count, with ordinal comparison so keys match
    /// exactly after lower-casing.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _pending = new(StringComparer.Ordinal);
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Allows at most one flush at a time; Dispose also takes it so persisting the queue does not
    /// race a running flush.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    /// <summary>
    /// Serializes every read, write and delete of the queue cache file within this instance.
    /// </summary>
    private readonly object _queueFileLock = new();
    private readonly string _apiUrl;
    private readonly string _channel;
    private readonly string _appVersion;
    private readonly string _queueFilePath;
    private readonly string? _installIdOverride;
    private readonly TimeSpan _autoFlushInterval;

    private Timer? _flushTimer;
    /// <summary>
    /// Written by EnableAndStart and read from timer and caller threads without a lock, hence
    /// volatile.
    /// </summary>
    private volatile bool _isEnabled;
    private volatile bool _remoteAnalyticsEnabled = true;
    private bool _disposed;

    public FeatureUsageTracker(
        string channel = "direct",
        string appVersion = DefaultAppVersion,
        HttpClient? httpClient = null,
        string? apiUrl = null,
        string? queueFilePath = null,
        TimeSpan? autoFlushInterval = null,
        bool startEnabled = false,
        string? installIdOverride = null)
    {
        // Values other than store and portable collapse to direct, so the server only ever sees
        // three channel values.
        _channel = SanitizeChannel(channel);
        _appVersion = string.IsNullOrWhiteSpace(appVersion) ? DefaultAppVersion : appVersion.Trim();
        _apiUrl = string.IsNullOrWhiteSpace(apiUrl) ? DefaultUsageApiUrl : apiUrl.Trim();
        _queueFilePath = string.IsNullOrWhiteSpace(queueFilePath)
            ? Path.Combine(AppDataPaths.Root, "Cache", "usage-queue.json")
            : queueFilePath;
        // A malformed override is ignored silently, and flushes then fall back to the install id
        // stored under AppDataPaths.Root.
        _installIdOverride = IsValidInstallId(installIdOverride) ? installIdOverride! : null;
        _autoFlushInterval = autoFlushInterval ?? DefaultAutoFlushInterval;

        // A client the tracker creates itself is disposed in Dispose; a client passed in stays
        // owned by the caller.
        if (httpClient is null)
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _ownsHttpClient = true;
        }
        else
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
        }

        // Runs before any tracking, so counts restored from the previous run merge with new events
        // under the same keys.
        LoadPendingQueueFromDisk();

        if (startEnabled)
            EnableAndStart();
    }

    public string Channel => _channel;
    public string AppVersion => _appVersion;

    /// <summary>遥测管线是否工作（已初始化且用户同意共享）。</summary>
    public bool IsEnabled => _isEnabled && _remoteAnalyticsEnabled;

    /// <summary>用户是否同意向服务器发送匿名功能统计（可通过 <see cref="SetRemoteAnalyticsEnabled"/> 修改）。</summary>
    public bool RemoteAnalyticsEnabled => _remoteAnalyticsEnabled;

    public int PendingEntryCount => _pending.Count;

    /// <summary>同意时允许上报；拒绝时清空内存队列与本地缓存文件。</summary>
    public void SetRemoteAnalyticsEnabled(bool enabled)
    {
        // Turning consent back on does not restore anything; the queue and cache cleared on
        // refusal are gone.
        _remoteAnalyticsEnabled = enabled;
        if (!enabled)
        {
            // The queue is cleared before the file is deleted, so a persist that runs afterwards
            // finds an empty queue and deletes the file again rather than writing it back.
            _pending.Clear();
            lock (_queueFileLock)
            {
                try
                {
                    if (File.Exists(_queueFilePath))
                        File.Delete(_queueFilePath);
                }
                catch
                {
                    /* ignore */
                }
            }
        }
    }

    /// <summary>
    /// 启动统计与定时上报。
    /// 本实例生命周期内仅生效一次（重复调用忽略）。
    /// </summary>
    public void EnableAndStart()
    {
        // Because _isEnabled is never reset, calling this after a stop has no effect, and it never
        // starts after Dispose.
        if (_disposed || _isEnabled)
            return;

        _isEnabled = true;
        if (_autoFlushInterval > TimeSpan.Zero && _flushTimer is null)
        {
            // The callback discards the task; FlushAsync does not wait for the lock, so a tick
            // that overlaps a running flush simply returns false.
            _flushTimer = new Timer(
                _ => _ = FlushAsync(),
                null,
                _autoFlushInterval,
                _autoFlushInterval);
        }
    }

    /// <summary>
    /// 读取或生成数据目录下 install-id.txt 中的安装 ID。
    /// </summary>
    public static string GetOrCreateInstallId()
    {
        return GetOrCreateInstallIdForRoot(AppDataPaths.Root);
    }

    /// <summary>指定数据目录解析 install_id（按根目录缓存）。</summary>
    public static string GetOrCreateInstallIdForRoot(string rootDirectory)
    {
        // Normalizing to a full path makes relative and absolute spellings of the same folder
        // share one cache entry.
        var normalizedRoot = Path.GetFullPath(rootDirectory);
        // Lock-free fast path, checked again under the lock so that two threads racing on first
        // use do not both create a file.
        if (!string.IsNullOrEmpty(s_cachedInstallId)
            && string.Equals(s_cachedInstallIdRoot, normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return s_cachedInstallId!;
        }

        lock (InstallIdLock)
        {
            if (!string.IsNullOrEmpty(s_cachedInstallId)
                && string.Equals(s_cachedInstallIdRoot, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return s_cachedInstallId!;
            }

            try
            {
                var path = Path.Combine(normalizedRoot, "install-id.txt");
                if (File.Exists(path))
                {
                    var existing = File.ReadAllText(path).Trim();
                    // A file that cannot be read as a valid id is not trusted; a new id is written
                    // over it below.
                    if (IsValidInstallId(existing))
                    {
                        s_cachedInstallId = existing;
                        s_cachedInstallIdRoot = normalizedRoot;
                        return existing;
                    }
                }

                Directory.CreateDirectory(normalizedRoot);
                var id = $"inst_{Guid.NewGuid():N}";
                // Written atomically so a crash cannot leave a half-written id that would fail
                // IsValidInstallId on the next start.
                AtomicFileWriter.WriteAllText(path, id);
                s_cachedInstallId = id;
                s_cachedInstallIdRoot = normalizedRoot;
                return id;
            }
            catch
            {
                // If reading or writing fails, the id exists only in memory for this process and
                // this root; a later run creates another id.
                var id = $"inst_{Guid.NewGuid():N}";
                s_cachedInstallId = id;
                s_cachedInstallIdRoot = normalizedRoot;
                return id;
            }
        }
    }

    public static bool IsValidInstallId(string? value)
    {
        // 37 = the 5-character "inst_" prefix plus 32 hex digits, which is what Guid's "N" format
        // produces.
        if (string.IsNullOrWhiteSpace(value) || value.Length != 37)
            return false;

        if (!value.StartsWith("inst_", StringComparison.Ordinal))
            return false;

        for (var i = 5; i < value.Length; i++)
        {
            var c = value[i];
            // Only lower-case hex passes, matching the lower-case "N" format used to generate ids.
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')))
                return false;
        }

        return true;
    }

    public static bool IsValidFeatureId(string? feature)
    {
        if (string.IsNullOrWhiteSpace(feature))
            return false;

        // Only whitespace is trimmed here and the case is kept, so "Foo" fails the regex; Track
        // lower-cases first, so "Foo" is counted as "foo".
        var trimmed = feature!.Trim();
        return FeatureIdRegex.IsMatch(trimmed);
    }

    public void TrackOpen(string feature) => Track(feature, "open");

    public void TrackSelect(string feature) => Track(feature, "select");

    public void TrackRun(string feature, string result = "ok") => Track(feature, "run", result);

    public void TrackClick(string cardFeature) => Track(cardFeature, "click");

    /// <summary>发现页卡片点击（card.discover.{itemId}）。</summary>
    public void TrackDiscoverCardClick(long itemId)
    {
        // Ids of zero or below are skipped, so a card without an id is never counted.
        if (itemId <= 0)
            return;

        TrackClick($"card.discover.{itemId}");
    }

    /// <summary>推广卡片点击（card.promo.{promoId}）。</summary>
    public void TrackPromotionCardClick(long promoId)
    {
        if (promoId <= 0)
            return;

        TrackClick($"card.promo.{promoId}");
    }

    public void Track(string feature, string action, string result = "", int count = 1)
    {
        // Cheap gate first: nothing is counted before EnableAndStart, after Dispose, without
        // consent, or for a non-positive count.
        if (_disposed || !_isEnabled || !_remoteAnalyticsEnabled || count <= 0)
            return;

        // Null inputs become empty strings, so a null feature fails validation instead of
        // throwing.
        var normalizedFeature = (feature ?? "").Trim().ToLowerInvariant();
        var normalizedAction = (action ?? "").Trim().ToLowerInvariant();
        var normalizedResult = (result ?? "").Trim().ToLowerInvariant();

        if (!IsValidFeatureId(normalizedFeature) || !AllowedActions.Contains(normalizedAction))
            return;

        if (!AllowedResults.Contains(normalizedResult))
            normalizedResult = "";

        var key = $"{normalizedFeature}|{normalizedAction}|{normalizedResult}";
        // Saturates at 500 per key. With 480 pending, a call with count 30 stores min(500, 510) =
        // 500, and a first call with count 900 stores 500.
        _pending.AddOrUpdate(key, Math.Min(500, count), (_, existing) => Math.Min(500, existing + count));
    }

    public Task<bool> FlushAsync(CancellationToken cancellationToken = default)
        => FlushWhenReadyAsync(waitForLock: false, cancellationToken);

    /// <summary>退出时最多等锁 + 上报，超时后仍落盘队列。</summary>
    public async Task<bool> FlushForShutdownAsync(TimeSpan timeout)
    {
        // Returns true when nothing needs sending, which callers treat as a clean shutdown.
        if (_disposed || !_isEnabled || !_remoteAnalyticsEnabled || _pending.IsEmpty)
            return true;

        // A zero or negative timeout becomes a 2-second budget, so shutdown always has a bounded
        // wait.
        var budget = timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(2) : timeout;
        using var cts = new CancellationTokenSource(budget);
        try
        {
            return await FlushWhenReadyAsync(waitForLock: true, cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // Errors and the budget running out both end as false; whatever was not sent stays in
            // the queue.
            return false;
        }
        finally
        {
            // Runs whatever the outcome, so counts left over by a timeout or failure reach the
            // cache file before the process exits.
            PersistPendingQueue();
        }
    }

    /// <summary>强制将内存队列写入本地缓存（崩溃/强杀前调用）。</summary>
    public void PersistPendingQueue()
    {
        // Swallows all errors so callers running during a crash or a forced exit never see an
        // exception.
        try
        {
            PersistPendingQueueToDisk();
        }
        catch
        {
            /* best-effort */
        }
    }

    private async Task<bool> FlushWhenReadyAsync(bool waitForLock, CancellationToken cancellationToken)
    {
        // Returns false, not true, so callers can tell a disabled tracker apart from an empty
        // queue.
        if (_disposed || !_isEnabled || !_remoteAnalyticsEnabled)
            return false;

        if (_pending.IsEmpty)
            return true;

        var lockAcquired = false;
        try
        {
            if (waitForLock)
            {
                await _flushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                lockAcquired = true;
            }
            else
            {
                // A zero timeout tries once and does not wait: if another flush holds the lock,
                // this call returns at once.
                lockAcquired = await _flushLock.WaitAsync(0, cancellationToken).ConfigureAwait(false);
                if (!lockAcquired)
                    return false;
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        try
        {
            // Sends at most 5 batches of 80 keys, so one call sends up to 400 keys; anything
            // beyond that waits for the next flush. Disposal or withdrawn consent stops the loop
            // between batches.
            for (var attempt = 0;
                 attempt < 5 && !_pending.IsEmpty && !_disposed && _remoteAnalyticsEnabled;
                 attempt++)
            {
                var entries = new List<FeatureUsageEntry>();
                var taken = new List<(string Key, int Count)>();
                foreach (var kv in _pending.ToArray())
                {
                    if (entries.Count >= 80)
                        break;

                    // TryRemove takes the key out atomically, so events tracked during the send
                    // start a new count under the same key rather than being lost or sent twice.
                    if (!_pending.TryRemove(kv.Key, out var drain) || drain <= 0)
                        continue;

                    var parts = kv.Key.Split('|');
                    if (parts.Length != 3)
                        continue;

                    taken.Add((kv.Key, drain));
                    entries.Add(new FeatureUsageEntry
                    {
                        Feature = parts[0],
                        Action = parts[1],
                        Result = string.IsNullOrEmpty(parts[2]) ? null : parts[2],
                        Count = drain,
                    });
                }

                // Can happen when other threads emptied the queue after the IsEmpty check; that
                // counts as success.
                if (entries.Count == 0)
                    return true;

                try
                {
                    // A valid override wins; otherwise the shared per-root install id is used, and
                    // it may be created on disk here.
                    var installId = _installIdOverride ?? GetOrCreateInstallId();
                    var payload = new FeatureUsageBatchRequest
                    {
                        InstallId = installId,
                        Channel = _channel,
                        AppVersion = _appVersion,
                        Os = Environment.OSVersion.VersionString,
                        AnalyticsEnabled = true,
                        Entries = entries,
                    };

                    var json = JsonSerializer.Serialize(payload, JsonOptions);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var url = AppVersionService.AppendPlatformQuery(_apiUrl);
                    using var response = await _httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);

                    // Each successful batch rewrites the cache so the file no longer holds counts
                    // that were already sent, then the loop takes the next batch.
                    if (response.IsSuccessStatusCode)
                    {
                        PersistPendingQueueToDisk();
                        continue;
                    }

                    // Server errors and 429 are treated as temporary: the batch goes back into the
                    // queue for a later flush.
                    if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        RestoreTakenEntries(taken);
                        PersistPendingQueueToDisk();
                    }
                    else
                    {
                        // 4xx：丢弃本批，避免反复重试坏数据
                        PersistPendingQueueToDisk();
                    }

                    // Any failed status ends this flush, so a server that is failing is not hit
                    // with the remaining batches.
                    return false;
                }
                catch
                {
                    // Network errors, timeouts and cancellation all put the batch back into the
                    // queue.
                    RestoreTakenEntries(taken);
                    PersistPendingQueueToDisk();
                    return false;
                }
            }

            return true;
        }
        finally
        {
            if (lockAcquired)
                _flushLock.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before taking the lock so a running flush loop stops after its current batch, and
        // new Track calls are ignored.
        _disposed = true;
        _flushTimer?.Dispose();

        try
        {
            // Waits up to 500 ms for a running flush to finish; if it does not, the queue is
            // persisted anyway without the lock.
            if (_flushLock.Wait(500))
            {
                try
                {
                    PersistPendingQueue();
                }
                finally
                {
                    _flushLock.Release();
                }
            }
            else
            {
                PersistPendingQueue();
            }
        }
        catch
        {
            /* ignore */
        }

        // A flush still waiting on the semaphore after this gets ObjectDisposedException, which
        // FlushWhenReadyAsync turns into false.
        _flushLock.Dispose();
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }

    private void RestoreTakenEntries(List<(string Key, int Count)> taken)
    {
        foreach (var (key, count) in taken)
        {
            // Merges with any count tracked for the same key during the failed send, capped at 500
            // as in Track.
            _pending.AddOrUpdate(key, count, (_, existing) => Math.Min(500, existing + count));
        }
    }

    private void LoadPendingQueueFromDisk()
    {
        lock (_queueFileLock)
        {
            try
            {
                if (!File.Exists(_queueFilePath))
                    return;

                var json = File.ReadAllText(_queueFilePath);
                var entries = JsonSerializer.Deserialize<List<FeatureUsageEntry>>(json, JsonOptions);
                if (entries is null)
                    return;

                // Reads only the first 80 entries, the same limit that PersistPendingQueueToDisk
                // writes.
                foreach (var entry in entries.Take(80))
                {
                    // Entries from the file are checked again with the same rules as Track, so an
                    // edited or corrupt file cannot put invalid keys into the queue.
                    if (entry.Count <= 0)
                        continue;

                    var normalizedFeature = (entry.Feature ?? "").Trim().ToLowerInvariant();
                    var normalizedAction = (entry.Action ?? "").Trim().ToLowerInvariant();
                    var normalizedResult = (entry.Result ?? "").Trim().ToLowerInvariant();
                    if (!IsValidFeatureId(normalizedFeature) || !AllowedActions.Contains(normalizedAction))
                        continue;

                    if (!AllowedResults.Contains(normalizedResult))
                        normalizedResult = "";

                    var key = $"{normalizedFeature}|{normalizedAction}|{normalizedResult}";
                    _pending.AddOrUpdate(key, Math.Min(500, entry.Count), (_, existing) => Math.Min(500, existing + entry.Count));
                }
            }
            catch
            {
                /* ignore corrupt cache */
            }
        }
    }

    private void PersistPendingQueueToDisk()
    {
        lock (_queueFileLock)
        {
            try
            {
                // An empty queue or withdrawn consent removes the file rather than writing an
                // empty list.
                if (_pending.IsEmpty || !_remoteAnalyticsEnabled)
                {
                    if (File.Exists(_queueFilePath))
                        File.Delete(_queueFilePath);
                    return;
                }

                var dir = Path.GetDirectoryName(_queueFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var entries = new List<FeatureUsageEntry>();
                foreach (var kv in _pending.ToArray())
                {
                    // Writes at most 80 entries; on a queue with more keys, the rest exist only in
                    // memory until they are sent.
                    if (entries.Count >= 80)
                        break;

                    var parts = kv.Key.Split('|');
                    if (parts.Length != 3 || kv.Value <= 0)
                        continue;

                    entries.Add(new FeatureUsageEntry
                    {
                        Feature = parts[0],
                        Action = parts[1],
                        Result = string.IsNullOrEmpty(parts[2]) ? null : parts[2],
                        Count = Math.Min(500, kv.Value),
                    });
                }

                // Writing to a temporary file and then moving it over the target means readers see
                // either the old file or the new one, never a partly written file.
                var tempPath = _queueFilePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, JsonOptions));
                File.Move(tempPath, _queueFilePath, overwrite: true);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    private static string SanitizeChannel(string? channel)
    {
        var normalized = (channel ?? "").Trim().ToLowerInvariant();
        // Matching is case-insensitive and ignores surrounding spaces: " Store " becomes "store",
        // while null and unknown values become "direct".
        return normalized switch
        {
            "store" => "store",
            "portable" => "portable",
            _ => "direct",
        };
    }
}

/// <summary>
/// Request body for one batch; the names are fixed by the JsonPropertyName attributes, and
/// FlushWhenReadyAsync always sets AnalyticsEnabled to true.
/// </summary>
public sealed class FeatureUsageBatchRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("install_id")]
    public string InstallId { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string Channel { get; set; } = "direct";

    [System.Text.Json.Serialization.JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = FeatureUsageTracker.DefaultAppVersion;

    [System.Text.Json.Serialization.JsonPropertyName("os")]
    public string Os { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("analytics_enabled")]
    public bool AnalyticsEnabled { get; set; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("entries")]
    public List<FeatureUsageEntry> Entries { get; set; } = [];
}

/// <summary>
/// Used both as a batch item on the wire and as a record in the cache file; a null Result is left
/// out of the JSON.
/// </summary>
public sealed class FeatureUsageEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("feature")]
    public string Feature { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("action")]
    public string Action { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public string? Result { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("count")]
    public int Count { get; set; } = 1;
}
