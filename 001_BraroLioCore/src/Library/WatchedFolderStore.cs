using System.Text.Json;

namespace BraroLio.Core.Library;

/// <summary>
/// Serialized as-is into the store file, so the property names are the JSON keys.
/// </summary>
public sealed class WatchedFolder
{
    public string Path { get; set; } = "";
    public DateTime AddedAt { get; set; }
    public List<string> Seen { get; set; } = new();
}

/// <summary>
/// The watched folders and the paths already seen in each, kept in one JSON file.
/// </summary>
public sealed class WatchedFolderStore
{
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    readonly string _filePath;
    readonly List<WatchedFolder> _folders;
    /// <summary>
    /// Guards _folders and every Seen list; each public member takes it before touching either.
    /// </summary>
    readonly object _gate = new();

    /// <summary>The store file's name inside the data folder.</summary>
    public const string DataFileName = "watched-folders.json";

    public WatchedFolderStore(string filePath)
    {
        _filePath = filePath;
        _folders = Load(filePath);
    }

    public IReadOnlyList<string> Folders
    {
        // Returns a copy so callers can enumerate it outside the lock.
        get { lock (_gate) return _folders.Select(f => f.Path).ToList(); }
    }

    /// <summary>What's already been seen in <paramref name="folder"/>, case-insensitive.</summary>
    public HashSet<string> SeenOf(string folder)
    {
        // A fresh set on each call; an unwatched folder gives an empty set.
        lock (_gate) return new HashSet<string>(Find(folder)?.Seen ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
    }

    public bool IsSeen(string path)
    {
        lock (_gate)
        {
            // Add keeps watched folders from nesting, so at most one can contain the path.
            var watched = Containing(path);
            return watched?.Seen.Contains(path, StringComparer.OrdinalIgnoreCase) == true;
        }
    }

    public WatchedFolderAddResult Add(string folder, IEnumerable<string> seen)
    {
        folder = AssetIntakeService.NormalizePath(folder);
        lock (_gate)
        {
            // An exact match is reported before the nesting checks.
            if (Find(folder) != null) return WatchedFolderAddResult.AlreadyWatched;

            // A folder inside one already watched is covered by that one.
            if (_folders.Any(f => IsInside(folder, f.Path))) return WatchedFolderAddResult.InsideWatched;

            // Watched folders inside the new one are folded into it, seen paths included.
            var carry = new HashSet<string>(seen.Select(AssetIntakeService.NormalizePath), StringComparer.OrdinalIgnoreCase);
            // ToList snapshots the children so removing them does not disturb the enumeration.
            // Example: with D:\A\B and D:\A\C watched, adding D:\A removes both and keeps their
            // seen paths under D:\A.
            foreach (var child in _folders.Where(f => IsInside(f.Path, folder)).ToList())
            {
                carry.UnionWith(child.Seen);
                _folders.Remove(child);
            }

            _folders.Add(new WatchedFolder
            {
                Path = folder,
                AddedAt = DateTime.Now,
                Seen = carry.ToList(),
            });
            // Saved inside the lock so two writers never interleave file writes.
            Save();
            return WatchedFolderAddResult.Added;
        }
    }

    /// <summary>The watched folder that contains <paramref name="folder"/>, if any.</summary>
    public string? WatchingParentOf(string folder)
    {
        folder = AssetIntakeService.NormalizePath(folder);
        lock (_gate) return _folders.FirstOrDefault(f => IsInside(folder, f.Path))?.Path;
    }

    public bool Remove(string folder)
    {
        lock (_gate)
        {
            var folders = Find(folder);
            if (folders == null) return false;
            _folders.Remove(folders);
            Save();
            return true;
        }
    }

    /// <summary>
    /// Remember that these paths are already in the library, so the next scan
    /// doesn't import them again.
    /// </summary>
    public void MarkSeen(IEnumerable<string> paths)
    {
        lock (_gate)
        {
            var changed = false;
            // Paths are normalized before matching; any path outside every watched folder is
            // ignored.
            foreach (var path in paths.Select(AssetIntakeService.NormalizePath))
            {
                var folder = Containing(path);
                if (folder == null || folder.Seen.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                folder.Seen.Add(path);
                changed = true;
            }
            if (changed) Save();
        }
    }

    /// <summary>
    /// Drops seen paths that are no longer present, adds <paramref name="alsoSeen"/>,
    /// and saves only when the set changed.
    /// </summary>
    public void ApplyScan(string folder, IReadOnlyCollection<string> present, IEnumerable<string> alsoSeen)
    {
        lock (_gate)
        {
            var watched = Find(folder);
            if (watched == null) return;

            // A HashSet passed in is used with its own comparer; anything else is copied into a
            // case-insensitive set.
            var keep = present as HashSet<string> ?? new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
            // Seen paths no longer present are dropped, so a file deleted and downloaded again
            // later shows up as new.
            var kept = new HashSet<string>(watched.Seen.Where(keep.Contains), StringComparer.OrdinalIgnoreCase);
            kept.UnionWith(alsoSeen);
            // The cheap count check comes first; an unchanged set skips the disk write.
            if (kept.Count == watched.Seen.Count && kept.SetEquals(watched.Seen)) return;
            // Sorted so the saved file stays in a stable order.
            watched.Seen = kept.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            Save();
        }
    }

    /// <summary>Whether <paramref name="path"/> is inside <paramref name="folder"/> — what decides "already watched".</summary>
    public static bool IsInside(string path, string folder)
    {
        // "D:\A" and "D:\A\" both become "D:\A\", so the folder itself is not inside itself and
        // "D:\AB\x" is not inside "D:\A".
        var root = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    WatchedFolder? Find(string folder)
    {
        var normalized = AssetIntakeService.NormalizePath(folder);
        return _folders.FirstOrDefault(f => f.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    WatchedFolder? Containing(string path) => _folders.FirstOrDefault(f => IsInside(path, f.Path));

    void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // Written to a side file and moved over, so a failure mid-write leaves the previous
            // file intact.
            var temp = _filePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new StoreFile { Folders = _folders }, JsonOptions));
            File.Move(temp, _filePath, overwrite: true);
        }
        catch
        {
            // The in-memory list still holds.
        }
    }

    sealed class StoreFile
    {
        public int Version { get; set; } = 1;
        public List<WatchedFolder> Folders { get; set; } = new();
    }

    static List<WatchedFolder> Load(string path)
    {
        try
        {
            // Entries with a blank Path are dropped. Unreadable or invalid JSON yields an empty
            // list, which the next Save writes over the file.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(path), JsonOptions)?
                    .Folders.Where(f => !string.IsNullOrWhiteSpace(f.Path)).ToList() ?? new();
        }
        catch { }
        return new List<WatchedFolder>();
    }
}
