/*
 * Tracks a set of watched folders and reports, for each one, the files that are neither library
 * sources nor marked seen. Scans run on the thread pool and are started by a one-shot timer.
 * Start, Add, file-system events, watcher errors and scan outcomes all set that timer. Only one
 * scan runs at a time; a timer tick during a scan sets a flag that schedules another once it ends.
 * Per-folder status is shared under one lock, and Changed is raised on the application dispatcher
 * after Add, Remove, MarkSeen and each scan that is not cancelled.
 */
using System.IO;
using System.Windows;

using BraroLio.Core.Library;

namespace BraroLio.App.Services;

/// <summary>Watches folders and reports new assets once their files have settled.</summary>
public sealed class WatchedFolderMonitor : IDisposable
{
    private readonly AssetLibraryStore _library;
    private readonly WatchedFolderStore _store;
    /// <summary>
    /// Holds a watcher only for folders that were present at their last scan and could be watched.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _timer;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Replaced as a whole by MarkSeen and updated per folder by Publish; always accessed under
    /// _gate.
    /// </summary>
    private Dictionary<string, WatchedFolderStatus> _status = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The UTC time the timer is set to fire, or null when nothing is scheduled.
    /// </summary>
    private DateTime? _dueAt;
    private bool _scanning;
    /// <summary>
    /// Set when the timer fires during a scan, so the finally block schedules a follow-up.
    /// </summary>
    private bool _again;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Wait after the last file event, or after a skipped tick, before scanning.
    /// </summary>
    private static readonly TimeSpan QuietDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Re-check interval while any folder has files still settling.
    /// </summary>
    private static readonly TimeSpan PendingDelay = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Re-check interval when a folder is missing or cannot be watched.
    /// </summary>
    private static readonly TimeSpan MissingDelay = TimeSpan.FromMinutes(10);

    public WatchedFolderMonitor(AssetLibraryStore library)
        : this(library, new WatchedFolderStore(Path.Combine(AppPaths.DataDirectory, WatchedFolderStore.DataFileName)))
    {
    }

    public event EventHandler? Changed;

    public IReadOnlyList<WatchedFolderStatus> Folders
    {
        get
        {
            lock (_gate)
                return _store.Folders.Select(Describe).ToList();
        }
    }

    /// <summary>Everything currently waiting, across all watched folders.</summary>
    public IReadOnlyList<string> NewItems => Folders.SelectMany(status => status.New).ToList();

    public bool IsScanning
    {
        get { lock (_gate) return _scanning; }
    }

    public WatchedFolderMonitor(AssetLibraryStore library, WatchedFolderStore store)
    {
        _library = library;
        _store = store;
        // Created unarmed, with infinite due time and period; each Change arms it for a single
        // firing.
        _timer = new System.Threading.Timer(_ => ScanNow(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>Begins watching; existing folders are scanned after a short delay.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
                return;
            _started = true;
        }

        // With no folders there is nothing to scan yet; Add schedules a scan when one arrives.
        if (_store.Folders.Count > 0)
            RequestScan(TimeSpan.FromSeconds(4));
    }

    /// <summary>Schedules a scan after the given delay, unless one is already due sooner.</summary>
    public void RequestScan(TimeSpan? delay = null)
    {
        TimeSpan wait = delay ?? TimeSpan.Zero;
        lock (_gate)
        {
            if (_disposed)
                return;

            DateTime requested = DateTime.UtcNow + wait;
            // Keeps the earlier request. A scan due in 2 s stays when 8 s is asked for, but a
            // request for 0 s replaces it and fires at once.
            if (_dueAt is { } existing && existing <= requested)
                return;
            _dueAt = requested;
            _timer.Change(wait, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>What a folder holds, without taking anything.</summary>
    public async System.Threading.Tasks.Task<WatchedScanResult> PreviewAsync(
        string folder,
        CancellationToken cancellationToken = default)
    {
        folder = AssetIntakeService.NormalizePath(folder);

        // A folder that is already watched, or is nested inside a watched one, is rejected before
        // any disk work.
        if (_store.Folders.Any(watched => watched.Equals(folder, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Already watching that folder.");

        string? parent = _store.WatchingParentOf(folder);
        if (parent is not null)
            throw new InvalidOperationException($"Already inside watched folder {Path.GetFileName(parent)}.");

        string? reject = await System.Threading.Tasks.Task.Run(
            () => WatchedFolderScanner.RejectReason(folder),
            cancellationToken).ConfigureAwait(false);
        if (reject is not null)
            throw new InvalidOperationException(reject);

        List<string> sources = await System.Threading.Tasks.Task.Run(
            _library.LoadSourcePathsAsync, cancellationToken).ConfigureAwait(false);
        LibrarySourceIndex index = new(sources);

        // Only library sources count as known here, and nothing is written to the store.
        return await System.Threading.Tasks.Task.Run(
            () => WatchedFolderScanner.Scan(folder, index.Contains, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    public WatchedFolderAddResult Add(string folder, IEnumerable<string> seen)
    {
        WatchedFolderAddResult result = _store.Add(folder, seen);
        // Only a real addition notifies listeners and scans at once; other results return without
        // either.
        if (result == WatchedFolderAddResult.Added)
        {
            FireChanged();
            RequestScan();
        }
        return result;
    }

    public void Remove(string folder)
    {
        if (!_store.Remove(folder))
            return;

        lock (_gate)
        {
            // Normalized to match the keys that scans use, so that no stale status or watcher
            // remains.
            _status.Remove(AssetIntakeService.NormalizePath(folder));
            if (_watchers.Remove(AssetIntakeService.NormalizePath(folder), out FileSystemWatcher? watcher))
                watcher.Dispose();
        }
        FireChanged();
    }

    public void MarkSeen(IReadOnlyCollection<string> paths)
    {
        if (paths.Count == 0)
            return;

        _store.MarkSeen(paths);
        HashSet<string> done = new(paths.Select(AssetIntakeService.NormalizePath), StringComparer.OrdinalIgnoreCase);

        lock (_gate)
        {
            // Each status is copied with the marked paths removed from its New list. A folder
            // listing a.png and b.png lists only a.png after b.png is marked.
            _status = _status.ToDictionary(
                pair => pair.Key,
                pair => pair.Value with { New = pair.Value.New.Where(path => !done.Contains(path)).ToList() },
                StringComparer.OrdinalIgnoreCase);
        }
        FireChanged();
    }

    private void ScanNow()
    {
        lock (_gate)
        {
            // Cleared first so that any later RequestScan can arm the timer again.
            _dueAt = null;
            if (_disposed)
                return;
            if (_scanning)
            {
                // Recorded instead of starting a second scan alongside the running one.
                _again = true;
                return;
            }
            _scanning = true;
        }

        _ = System.Threading.Tasks.Task.Run(ScanAsync);
    }

    private async System.Threading.Tasks.Task ScanAsync()
    {
        bool anyPending = false;
        bool anyMissing = false;

        try
        {
            CancellationToken token = _cts.Token;
            List<string> paths = await _library.LoadSourcePathsAsync();
            LibrarySourceIndex index = new(paths);

            foreach (string folder in _store.Folders)
            {
                token.ThrowIfCancellationRequested();

                // A file is known if it is marked seen or is already a library source.
                HashSet<string> seen = _store.SeenOf(folder);
                WatchedScanResult result = WatchedFolderScanner.Scan(
                    folder,
                    path => seen.Contains(path) || index.Contains(path),
                    token);

                if (result.Missing)
                {
                    anyMissing = true;
                    // Stop watching a vanished folder; keep the entry for when it comes back.
                    Unwatch(folder);
                    Publish(folder, new WatchedFolderStatus(folder, [], Missing: true, Scanned: true));
                    continue;
                }

                WatchFolder(folder);
                // Passes the present files, then the non-asset files together with those known
                // files that are library sources.
                _store.ApplyScan(folder, result.Present, result.NotAssets.Concat(result.Known.Where(index.Contains)));

                anyPending |= result.HasPending;
                // Filtered against the store's seen state as it stands after ApplyScan.
                List<string> newItems = result.New.Where(IsUnseen).ToList();
                Publish(folder, new WatchedFolderStatus(folder, newItems, Missing: false, Scanned: true));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes only from Dispose. It skips FireChanged and the follow-up
            // scheduling, though finally still runs.
            return;
        }
        catch (Exception exception)
        {
            // Any other failure is logged and ends the loop, but the method then carries on to
            // notify listeners and schedule follow-ups.
            App.WriteErrorLog(exception);
        }
        finally
        {
            bool again;
            lock (_gate)
            {
                _scanning = false;
                again = _again;
                _again = false;
            }

            // A tick skipped during the scan is answered with a scan after the quiet delay.
            if (again)
                RequestScan(QuietDelay);
        }

        FireChanged();

        // Pending files settle on their own, and a missing folder can reappear; re-check both.
        if (anyPending)
            RequestScan(PendingDelay);
        else if (anyMissing)
            RequestScan(MissingDelay);
    }

    /// <summary>Status for a folder that may not have been scanned yet.</summary>
    private WatchedFolderStatus Describe(string folder)
        => _status.TryGetValue(folder, out WatchedFolderStatus? status) ? status : new WatchedFolderStatus(folder, [], false, false);

    private void Publish(string folder, WatchedFolderStatus status)
    {
        lock (_gate)
        {
            // The folder may have been removed while the scan was running; don't resurrect it.
            if (_store.Folders.Any(f => f.Equals(folder, StringComparison.OrdinalIgnoreCase)))
                _status[folder] = status;
        }
    }

    private bool IsUnseen(string path) => !_store.IsSeen(path);

    private void WatchFolder(string folder)
    {
        lock (_gate)
        {
            // Repeated scans create at most one watcher per folder.
            if (_disposed || _watchers.ContainsKey(folder))
                return;

            try
            {
                // Watches the whole subtree for name, size and write changes, with a 64 KB event
                // buffer.
                FileSystemWatcher watcher = new(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                watcher.Created += OnChanged;
                watcher.Deleted += OnChanged;
                watcher.Renamed += OnChanged;
                watcher.Changed += OnChanged;
                // On a watcher error, such as a buffer overflow, the watcher is dropped, and the
                // next scan creates a fresh one.
                watcher.Error += (_, _) =>
                {
                    Unwatch(folder);
                    RequestScan(QuietDelay);
                };
                watcher.EnableRaisingEvents = true;
                _watchers[folder] = watcher;
            }
            catch
            {
                // Unwatchable folders: a later scan still covers them.
                RequestScan(MissingDelay);
            }
        }
    }

    private void Unwatch(string folder)
    {
        lock (_gate)
        {
            if (_watchers.Remove(folder, out FileSystemWatcher? watcher))
                watcher.Dispose();
        }
    }

    /// <summary>Restarting the quiet period on every event is the whole structure of the thing.</summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _dueAt = DateTime.UtcNow + QuietDelay;
            // Unlike RequestScan, this always moves the due time later. A burst of events gives a
            // single scan 3 s after the last one.
            _timer.Change(QuietDelay, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void FireChanged()
    {
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // No event is raised after Dispose, or when there is no application dispatcher.
        if (dispatcher is null || _disposed)
            return;
        dispatcher.BeginInvoke((Action)(() => Changed?.Invoke(this, EventArgs.Empty)));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (FileSystemWatcher watcher in _watchers.Values)
                watcher.Dispose();
            _watchers.Clear();
        }
        // Cancelled outside the lock; a running scan stops at the check before its next folder.
        _cts.Cancel();
        _timer.Dispose();
    }
}
