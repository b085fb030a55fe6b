/*
 * Downloads free asset packs: DownloadAsync first asks the choose endpoint for a ticket with an
 * address, a hash and a size. It then streams the body into a ".part" file beside the target,
 * resuming with a Range header when bytes are already kept. Finally it hashes the result with
 * SHA-256 and renames it to the final name. StartOrResumeAsync registers one RunningDownload per
 * pack id in _running under _sync, so StopAsync and PauseAllAsync can cancel it and wait on its
 * Done task. Every state change goes through Report, which records the latest progress per pack in
 * _states before raising ProgressChanged. The caught network, file and JSON failures end as a
 * Failed report instead of an exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraroLio.Core.Services;

namespace BraroLio.Core.Discover;

/// <summary>
/// 免费素材包下载：向服务端要下载地址（chooseUrl），断点续传到 "文件名.part"，
/// 完成后按 SHA-256 校验再改为正式文件名。进度经 <see cref="ProgressChanged"/> 报告。
/// </summary>
public sealed class FreePackDownloadService
{
    public const string DefaultChooseUrl = "https://api.content-hub.example/api/discover/free-packs/choose";
    public const string PartialSuffix = ".part";

    /// <summary>
    /// Minimum gap between Downloading reports in CopyAsync, so a fast stream raises at most about
    /// four progress events a second.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Case-insensitive matching on top of the ticket's JsonPropertyName attributes when the choose
    /// response is parsed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _chooseUrl;
    private readonly string? _signingKeyPath;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Guards both dictionaries below; every read and write of _running and _states takes this
    /// lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// One entry per pack whose download is in progress; StartOrResumeAsync adds it and removes it
    /// in its finally block.
    /// </summary>
    private readonly Dictionary<long, RunningDownload> _running = new();
    /// <summary>
    /// Last reported or inspected progress per pack, kept after a download ends so later callers
    /// can still read the final state.
    /// </summary>
    private readonly Dictionary<long, FreePackDownloadProgress> _states = new();

    /// <param name="chooseUrl">Endpoint that hands out the download address of a pack.</param>
    /// <param name="signingKeyPath">
    /// Optional key file; when given, each address request is signed with HMAC-SHA256 over
    /// "{packId}\n{unixSeconds}" in the X-Signature and X-Signature-Timestamp headers.
    /// </param>
    public FreePackDownloadService(string? chooseUrl = null, string? signingKeyPath = null, HttpClient? httpClient = null)
    {
        _chooseUrl = string.IsNullOrWhiteSpace(chooseUrl) ? DefaultChooseUrl : chooseUrl.Trim();
        // A blank key path leaves _signingKeyPath null, and ChooseAsync then sends its requests
        // unsigned.
        _signingKeyPath = string.IsNullOrWhiteSpace(signingKeyPath) ? null : signingKeyPath;
        // Downloads read the body after the headers, so the timeout bounds only the wait for an answer.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Raised on whatever thread calls Report, which during a download is a thread-pool thread from
    /// Task.Run, so UI handlers have to marshal back themselves.
    /// </summary>
    public event EventHandler<FreePackDownloadProgress>? ProgressChanged;

    public string DefaultDownloadDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "BraroLio 免费素材");

    public bool IsAnyDownloading
    {
        get
        {
            lock (_sync) return _running.Count > 0;
        }
    }

    public FreePackDownloadProgress? GetCachedState(long packId)
    {
        lock (_sync) return _states.GetValueOrDefault(packId);
    }

    /// <summary>The saved file of the pack: its file name, or "{Title}.{FileFormat}".</summary>
    public static string GetTargetPath(FreePackItem pack, string downloadDirectory)
    {
        // Example: with no FileName, Title " Forest Kit " and FileFormat ".ZIP", the result is
        // "Forest Kit.zip". With no title and no format, Id 42 gives "pack-42.zip".
        var name = !string.IsNullOrWhiteSpace(pack.FileName)
            ? pack.FileName.Trim()
            : (string.IsNullOrWhiteSpace(pack.Title) ? $"pack-{pack.Id}" : pack.Title.Trim())
              + (string.IsNullOrWhiteSpace(pack.FileFormat) ? ".zip" : "." + pack.FileFormat.Trim().TrimStart('.').ToLowerInvariant());
        var safe = new StringBuilder(name.Length);
        // Path.GetFileName drops any directory part first, so the result stays a single file name
        // inside downloadDirectory.
        foreach (var c in Path.GetFileName(name))
        {
            // Besides the platform's own invalid characters, the Windows-reserved set is replaced
            // with '_' explicitly, so the same name comes out on every platform.
            safe.Append(Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c);
        }

        // An empty result, such as a name that ends in a separator, falls back to "pack-{Id}.zip".
        return Path.Combine(downloadDirectory, safe.Length == 0 ? $"pack-{pack.Id}.zip" : safe.ToString());
    }

    /// <summary>
    /// Runs the download to its end (completed, paused or failed; never throws). A second call
    /// for a pack that is already downloading just waits for it. restart drops kept bytes and an
    /// earlier file first.
    /// </summary>
    public async Task StartOrResumeAsync(FreePackItem pack, string downloadDirectory, bool restart = false)
    {
        RunningDownload? run = null;
        Task? existing = null;
        // Under the lock either the running entry is found and its Done task awaited, or a new
        // entry is registered, so only one DownloadAsync runs per pack id.
        lock (_sync)
        {
            if (_running.TryGetValue(pack.Id, out var current))
            {
                existing = current.Done.Task;
            }
            else
            {
                run = new RunningDownload();
                _running[pack.Id] = run;
            }
        }

        if (run is null)
        {
            // The second caller returns when the first download finishes, whatever its outcome;
            // its own directory and restart arguments are not used.
            await existing!;
            return;
        }

        try
        {
            // Task.Run moves the whole download, including the synchronous file and hashing work,
            // off the caller's thread.
            await Task.Run(() => DownloadAsync(pack, downloadDirectory, restart, run.Cancellation.Token));
        }
        finally
        {
            // The entry is removed before Done completes, so a caller woken by Done that starts
            // again gets a fresh entry. Disposing the token source last means StopAsync can no
            // longer find it by then.
            lock (_sync) _running.Remove(pack.Id);
            run.Done.TrySetResult();
            run.Cancellation.Dispose();
        }
    }

    /// <summary>Pauses the pack's download, keeping what arrived, and waits until it has stopped.</summary>
    public async Task StopAsync(long packId)
    {
        Task wait;
        lock (_sync)
        {
            if (!_running.TryGetValue(packId, out var run))
            {
                return;
            }

            // Cancel is called inside the lock, so the entry cannot be removed and its token
            // source disposed in between.
            run.Cancellation.Cancel();
            wait = run.Done.Task;
        }

        await wait;
    }

    /// <summary>Pauses every download and waits for them, at most the given time.</summary>
    public async Task PauseAllAsync(TimeSpan timeout)
    {
        List<Task> waits;
        lock (_sync)
        {
            foreach (var run in _running.Values) run.Cancellation.Cancel();
            waits = _running.Values.Select(run => run.Done.Task).ToList();
        }

        if (waits.Count > 0)
        {
            // Whichever finishes first ends the wait; downloads still running after the timeout
            // stay cancelled but are not awaited.
            await Task.WhenAny(Task.WhenAll(waits), Task.Delay(timeout));
        }
    }

    /// <summary>Deletes the kept bytes of a paused or failed download.</summary>
    public Task DiscardPartialAsync(FreePackItem pack, string downloadDirectory)
    {
        lock (_sync)
        {
            // A running download writes the .part file, so discarding does nothing while it runs.
            if (_running.ContainsKey(pack.Id))
            {
                return Task.CompletedTask;
            }
        }

        TryDelete(GetTargetPath(pack, downloadDirectory) + PartialSuffix);
        // Reporting Idle updates the cached state and listeners, so the pack no longer shows kept
        // progress.
        Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Idle, TotalBytes: KnownSize(pack)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// What is on disk for the pack: a finished file (Completed), kept bytes (Paused) or nothing
    /// (Idle). A running download reports its live state.
    /// </summary>
    public Task<FreePackDownloadProgress> InspectAsync(FreePackItem pack, string downloadDirectory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // Only a running pack with a reported state returns the live value; otherwise the disk
            // is checked.
            if (_running.ContainsKey(pack.Id) && _states.TryGetValue(pack.Id, out var live))
            {
                return Task.FromResult(live);
            }
        }

        var target = GetTargetPath(pack, downloadDirectory);
        var partial = target + PartialSuffix;
        FreePackDownloadProgress state;
        // A finished file counts only when its length matches the known size; with no known size
        // any existing file counts. Example: FileSizeBytes 1000 and a 900-byte file fall through
        // to the .part and Idle checks.
        if (File.Exists(target) && (pack.FileSizeBytes <= 0 || new FileInfo(target).Length == pack.FileSizeBytes))
        {
            var known = GetCachedState(pack.Id);
            // Sha256Verified is carried over only from a cached Completed state for the same path
            // (compared ignoring case); a file found without one reports not verified.
            var verified = known is { State: FreePackDownloadState.Completed } && string.Equals(known.TargetFilePath, target, StringComparison.OrdinalIgnoreCase)
                && known.Sha256Verified;
            state = new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Completed, new FileInfo(target).Length,
                KnownSize(pack), TargetFilePath: target, Sha256Verified: verified);
        }
        else if (File.Exists(partial))
        {
            state = new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Paused, new FileInfo(partial).Length, KnownSize(pack));
        }
        else
        {
            state = new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Idle, TotalBytes: KnownSize(pack));
        }

        // The inspected state replaces the cached one, so GetCachedState reflects the disk
        // afterwards.
        lock (_sync) _states[pack.Id] = state;
        return Task.FromResult(state);
    }

    private async Task DownloadAsync(FreePackItem pack, string downloadDirectory, bool restart, CancellationToken cancellationToken)
    {
        var target = GetTargetPath(pack, downloadDirectory);
        var partial = target + PartialSuffix;
        // Whether the pack has a usable backup address decides if failure reports suggest it.
        var suggestBackup = PromotionPlanner.IsSafeExternalHttpUrl(pack.BackupDriveUrl);
        long? total = KnownSize(pack);
        long received = 0;
        Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Checking, TotalBytes: total));
        try
        {
            var ticket = await ChooseAsync(pack, cancellationToken);
            // The ticket's size wins over the catalogue size when positive, and its hash over the
            // pack's when not blank.
            if (ticket.SizeBytes > 0) total = ticket.SizeBytes;
            var expectedHash = string.IsNullOrWhiteSpace(ticket.Sha256) ? pack.Sha256.Trim() : ticket.Sha256.Trim();

            Directory.CreateDirectory(downloadDirectory);
            // Restart deletes files only after the ticket was obtained, so a failed address
            // request leaves the kept bytes and the earlier file in place.
            if (restart)
            {
                TryDelete(partial);
                TryDelete(target);
            }

            received = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // Kept bytes beyond the expected size cannot be a prefix of this file, so they are
            // dropped and the download starts from zero.
            if (total is > 0 && received > total)
            {
                TryDelete(partial);
                received = 0;
            }

            // Free space is checked against the bytes still missing. Example: a 500 MB total with
            // 200 MB kept needs 300 MB, so 250 MB free fails before any request. When FreeSpaceOf
            // gives no number, the check is skipped.
            if (total is > 0 && Import.UnityImportChecker.FreeSpaceOf(downloadDirectory) is long free && free < total.Value - received)
            {
                Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Failed, received, total,
                    ErrorMessage: $"磁盘空间不足：还需要 {FreePackDownloadFormatters.FormatBytes(total.Value - received)}，请换一个保存文件夹。"));
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, ticket.Url);
            if (received > 0)
            {
                // An open-ended range asks the server for everything after the kept bytes.
                request.Headers.Range = new RangeHeaderValue(received, null);
            }

            // ResponseHeadersRead returns once the headers arrive, so CopyAsync streams the body
            // instead of it being buffered whole.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A 416 answer skips the copy and sends the existing .part straight to verification,
            // where a hash mismatch deletes it.
            if (response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                if (!response.IsSuccessStatusCode)
                {
                    Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Failed, received, total, SuggestBackupDrive: suggestBackup,
                        ErrorMessage: $"下载服务器拒绝了请求（HTTP {(int)response.StatusCode}），请稍后重试或改用备用网盘。"));
                    return;
                }

                // 200 instead of 206: the server ignored the range, so the file starts over.
                var append = received > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!append)
                {
                    received = 0;
                }

                // Content-Length counts only this response's bytes, so it is added to the kept
                // bytes. Example: 300 bytes kept and a 206 of length 700 give a total of 1000.
                if (response.Content.Headers.ContentLength is long length && length > 0)
                {
                    total = received + length;
                }

                received = await CopyAsync(pack.Id, response, partial, append, received, total, cancellationToken);
            }

            Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Verifying, received, total));
            string actualHash;
            await using (var stream = File.OpenRead(partial))
            {
                // Hashing uses CancellationToken.None, so a pause no longer stops the download
                // once verification has begun.
                actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, CancellationToken.None));
            }

            // With no expected hash, the file is accepted unverified and the Completed report
            // carries Sha256Verified false.
            var verified = expectedHash.Length > 0;
            if (verified && !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatched file is removed, so the next attempt starts from zero and 0 bytes
                // are reported.
                TryDelete(partial);
                Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Failed, 0, total, SuggestBackupDrive: suggestBackup,
                    ErrorMessage: "文件校验未通过（SHA-256 不一致），已删除损坏的文件，请重新下载。"));
                return;
            }

            File.Move(partial, target, overwrite: true);
            Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Completed, received, total,
                TargetFilePath: target, Sha256Verified: verified, StatusMessage: "下载完成"));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancel from this run's own token counts as a pause; any other cancellation,
            // such as the HttpClient timeout, reaches the Failed branch below.
            Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Paused, PartialLength(partial), total));
        }
        catch (FreePackUnavailableException ex)
        {
            Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Failed, PartialLength(partial), total,
                SuggestBackupDrive: suggestBackup, ErrorMessage: ex.Message));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            // The kept length is reported so a later call can resume. File errors get the folder
            // message; everything else, timeouts included, gets the network message.
            Report(new FreePackDownloadProgress(pack.Id, FreePackDownloadState.Failed, PartialLength(partial), total,
                SuggestBackupDrive: suggestBackup,
                ErrorMessage: ex is IOException or UnauthorizedAccessException
                    ? "无法写入保存文件夹，请检查磁盘或换一个文件夹。"
                    : "网络连接中断，已保留进度，可稍后继续下载或改用备用网盘。"));
        }
    }

    private async Task<long> CopyAsync(long packId, HttpResponseMessage response, string partial, bool append,
        long received, long? total, CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileShare.Read lets length checks read the file while it is written; Append continues
        // after kept bytes, while Create truncates them.
        await using var file = new FileStream(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        var buffer = new byte[81920];
        // Speed counts only this session's bytes, not those kept from earlier.
        var startBytes = received;
        var clock = Stopwatch.StartNew();
        // Starting one interval in the past makes the first chunk report at once.
        var lastReport = -ProgressInterval;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            if (clock.Elapsed - lastReport >= ProgressInterval)
            {
                lastReport = clock.Elapsed;
                var speed = clock.Elapsed.TotalSeconds > 0 ? (received - startBytes) / clock.Elapsed.TotalSeconds : 0;
                // Example: 1000 MB total, 400 MB received and 20 MB/s give 30 seconds left; an
                // unknown total or zero speed gives null.
                TimeSpan? remaining = total is > 0 && speed > 0 ? TimeSpan.FromSeconds((total.Value - received) / speed) : null;
                Report(new FreePackDownloadProgress(packId, FreePackDownloadState.Downloading, received, total, speed, remaining));
            }
        }

        return received;
    }

    /// <summary>Asks the server where the pack can be downloaded from.</summary>
    private async Task<FreePackDownloadTicket> ChooseAsync(FreePackItem pack, CancellationToken cancellationToken)
    {
        // The id is appended with & when the configured address already has a query.
        var separator = _chooseUrl.Contains('?') ? '&' : '?';
        using var request = new HttpRequestMessage(HttpMethod.Get,
            AppVersionService.ApplyDiagnosticQuery($"{_chooseUrl}{separator}id={pack.Id}"));
        if (_signingKeyPath is not null)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // The key file's raw bytes are read again on every request and used as the HMAC key;
            // the hex signature is lowercased.
            var signature = HMACSHA256.HashData(await File.ReadAllBytesAsync(_signingKeyPath, cancellationToken),
                Encoding.UTF8.GetBytes($"{pack.Id}\n{timestamp}"));
            request.Headers.Add("X-Signature-Timestamp", timestamp);
            request.Headers.Add("X-Signature", Convert.ToHexString(signature).ToLowerInvariant());
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        FreePackDownloadTicket? ticket = null;
        try
        {
            // An error body that is not JSON is tolerated only with a failure status; unparsable
            // JSON with a success status reaches DownloadAsync as a JsonException.
            ticket = JsonSerializer.Deserialize<FreePackDownloadTicket>(payload, JsonOptions);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
        }

        // Even a success status fails when the ticket is missing or its address is not absolute
        // http(s); the server's error text is shown when it has one.
        if (!response.IsSuccessStatusCode || ticket is null || !PromotionPlanner.IsSafeExternalHttpUrl(ticket.Url))
        {
            throw new FreePackUnavailableException(string.IsNullOrWhiteSpace(ticket?.Error)
                ? "暂时无法获取下载地址，请稍后重试或改用备用网盘。"
                : ticket.Error.Trim());
        }

        return ticket;
    }

    private void Report(FreePackDownloadProgress progress)
    {
        lock (_sync) _states[progress.PackId] = progress;
        // The event is raised after the lock is released, so slow handlers don't keep other
        // threads out of the state maps.
        ProgressChanged?.Invoke(this, progress);
    }

    /// <summary>
    /// Catalogue size, or null when it is zero or negative.
    /// </summary>
    private static long? KnownSize(FreePackItem pack) => pack.FileSizeBytes > 0 ? pack.FileSizeBytes : null;

    private static long PartialLength(string partial)
    {
        try
        {
            // Called from the pause and failure paths, so an I/O error yields 0 instead of
            // throwing out of a catch block.
            return File.Exists(partial) ? new FileInfo(partial).Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Locked or forbidden files are left in place without an error, and the caller carries
            // on.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class RunningDownload
    {
        public CancellationTokenSource Cancellation { get; } = new();
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Done does not run inline inside
        /// StartOrResumeAsync's finally block before the token source is disposed.
        /// </summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>The server's answer to a download-address request.</summary>
    private sealed class FreePackDownloadTicket
    {
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Its message is already meant for the user; DownloadAsync reports it as it is.
    /// </summary>
    private sealed class FreePackUnavailableException(string message) : Exception(message);
}

/// <summary>一次下载状态报告。</summary>
public sealed record FreePackDownloadProgress(
    long PackId,
    FreePackDownloadState State,
    long BytesDownloaded = 0,
    long? TotalBytes = null,
    double SpeedBytesPerSecond = 0,
    TimeSpan? EstimatedRemaining = null,
    string TargetFilePath = "",
    bool Sha256Verified = false,
    bool SuggestBackupDrive = false,
    string? StatusMessage = null,
    string? ErrorMessage = null);

/// <summary>下载进度文字。</summary>
public static class FreePackDownloadFormatters
{
    /// <summary>1536 gives "1.5 KB"; 0 gives "0 B".</summary>
    public static string FormatBytes(long bytes) => Cleanup.ByteSize.Format(bytes);

    /// <summary>
    /// Fractional bytes per second are truncated before formatting.
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond) => FormatBytes((long)bytesPerSecond) + "/s";

    /// <summary>"45 秒", "3 分 20 秒", "1 小时 5 分"; empty when unknown.</summary>
    public static string FormatRemaining(TimeSpan? remaining)
    {
        // Null, zero and negative spans all give an empty string.
        if (remaining is not { } value || value <= TimeSpan.Zero)
        {
            return string.Empty;
        }

        if (value.TotalHours >= 1)
        {
            // Hours are total hours, so 26 h 5 min gives "26 小时 5 分"; seconds are dropped.
            return $"{(int)value.TotalHours} 小时 {value.Minutes} 分";
        }

        return value.TotalMinutes >= 1
            ? $"{value.Minutes} 分 {value.Seconds} 秒"
            : $"{Math.Max(1, value.Seconds)} 秒";
    }
}
