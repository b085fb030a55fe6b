using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BraroLio.Core.Projects;

public static class ProjectRelocation
{
    /// <summary>
    /// Multiline lets ^ and $ match per line. The lazy group with \s*$ leaves trailing spaces and
    /// \r out of the name.
    /// </summary>
    private static readonly Regex ProductNameRegex = new(
        @"^\s*productName:\s*(.+?)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Matches e.g. "My project", "My project (1)", "New Unity Project 3" and "untitled".
    /// </summary>
    private static readonly Regex GenericNameRegex = new(
        @"^(my\s*project|new\s*unity\s*project|untitled)\s*(\(\d+\)|\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly HashSet<string> SkippedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData",
        "System Volume Information", "node_modules", ".git", ".svn", ".vs",
    };

    /// <summary>
    /// Which persisted entries are no longer at their remembered path. Drive roots are
    /// probed once per drive, so entries on a missing drive are reported without touching
    /// their folders.
    /// </summary>
    public static HashSet<string> FindMissing(IEnumerable<GameProject> projects)
    {
        var missing = new HashSet<string>(StringComparer.Ordinal);
        // Case-insensitive keys let "C:\" and "c:\" share a single drive probe.
        var rootExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var project in projects)
        {
            if (!Exists(project.Path, rootExists))
            {
                missing.Add(project.Id);
            }
        }

        return missing;
    }

    /// <summary>Whether the drive of the path is present; a path without a root counts as present.</summary>
    public static bool IsDrivePresent(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            return string.IsNullOrEmpty(root) || Directory.Exists(root);
        }
        catch
        {
            // A path whose root cannot be read counts as absent, which keeps it out of MatchAdded.
            return false;
        }
    }

    /// <summary>
    /// "My project" & co. match too many projects to be worth autofilling.
    /// </summary>
    public static bool IsGenericName(string name) => GenericNameRegex.IsMatch(name.Trim());

    /// <summary>
    /// How well candidate is the remembered project: 0 no, 2 same product name,
    /// 4 same container name (or .uproject file name), +1 same engine version. Unity
    /// projects carry the product name in ProjectSettings.asset, which is why the
    /// productName counts.
    /// </summary>
    public static int MatchScore(MissingProject missing, GameProject candidate, string? candidateProductName = null)
    {
        if (!string.Equals(missing.Engine, candidate.Engine, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Unreal compares .uproject file names, falling back to Name plus ".uproject" when none
        // was saved. Unity compares the folder name (4) and otherwise the productName (2).
        var score = missing.Engine == "unreal"
            ? ((missing.ProjectFileName ?? $"{missing.Name}.uproject")
                .Equals(string.IsNullOrEmpty(candidate.ProjectFile) ? "" : Path.GetFileName(candidate.ProjectFile),
                    StringComparison.OrdinalIgnoreCase) ? 4 : 0)
            : (Path.GetFileName(candidate.Path.TrimEnd('\\', '/')).Equals(missing.Name, StringComparison.OrdinalIgnoreCase)
                ? 4
                : !string.IsNullOrWhiteSpace(candidateProductName) &&
                  candidateProductName.Trim().Equals(missing.Name, StringComparison.OrdinalIgnoreCase)
                      ? 2 : 0);

        // The version bonus is added only on top of a name match, so a shared engine version alone
        // never scores.
        if (score > 0 && !string.IsNullOrWhiteSpace(missing.EngineVersion) &&
            string.Equals(missing.EngineVersion, candidate.EngineVersion, StringComparison.OrdinalIgnoreCase))
        {
            score++;
        }

        return score;
    }

    /// <summary>
    /// Matches missing entries against newly added projects. Only entries with a specific
    /// name, a known engine version and a present drive take part, and only matches that
    /// include the same engine version count.
    /// Neither side may claim another's best match: ties on either side stay unresolved.
    /// </summary>
    public static Dictionary<string, GameProject> MatchAdded(
        IReadOnlyList<MissingProject> missing, IReadOnlyList<GameProject> added)
    {
        var live = missing.Where(m => !IsGenericName(m.Name) && !string.IsNullOrWhiteSpace(m.EngineVersion) && IsDrivePresent(m.OldPath)).ToList();
        // The product name is read once per candidate rather than once per missing entry.
        var scored = added.Select(g => (Candidate: g, Product: g.Engine == "unity" ? ReadProductName(g.Path) : null)).ToList();
        var matchScores = new Dictionary<(string Id, GameProject Candidate), int>();
        foreach (var entry in live)
        {
            foreach (var (candidate, product) in scored)
            {
                var score = MatchScore(entry, candidate, product);
                // Scores are 2 or 4 for a name match, plus 1 for the same engine version, so an
                // odd score (3 or 5) means the version matched too.
                if (score % 2 == 1)
                {
                    matchScores[(entry.Id, candidate)] = score;
                }
            }
        }

        return OneToOne(matchScores);
    }

    /// <summary>
    /// Walks folders looking for <paramref name="missing"/> — projects that are no longer where
    /// the store remembered them. Folders whose path key is in <paramref name="knownPathKeys"/>
    /// are not offered as matches.
    /// </summary>
    public static ProjectSearchResult FindInFolders(
        IReadOnlyList<MissingProject> missing, IReadOnlyList<string> folders,
        IReadOnlySet<string> knownPathKeys, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var matchScores = new Dictionary<(string Id, GameProject Candidate), int>();
        var cancelled = false;
        // MinValue makes the first folder report at once. After that, reports come at most every
        // 150 ms.
        var lastReport = DateTime.MinValue;
        using var _ = LongPath.Enable();
        // The scope folders are reversed so the first one is popped first.
        var pending = new Stack<string>(folders.Reverse());
        var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (pending.Count > 0)
        {
            // Cancellation is checked only between folders. Matches gathered so far are still
            // resolved and returned.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            var folder = pending.Pop();
            string pathKey;
            try
            {
                pathKey = ProjectStore.NormalizePathKey(folder);
            }
            catch
            {
                // A folder whose path cannot be normalized is skipped rather than failing the
                // walk.
                continue;
            }

            if (!seenFolders.Add(pathKey))
            {
                continue;                     // same folder reached twice (overlapping scope folders)
            }

            if (progress != null && DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(150))
            {
                lastReport = DateTime.UtcNow;
                progress.Report(folder);
            }

            List<FileSystemInfo> entries;
            try
            {
                var options = new EnumerationOptions
                {
                    // A folder we may not read cannot be a project — skip it rather than fail the walk.
                    IgnoreInaccessible = true,
                    // The walk recurses on its own; reparse points are left out below.
                    RecurseSubdirectories = false,
                    AttributesToSkip = FileAttributes.System,
                };
                // ToList enumerates the folder here, so enumeration errors are caught below rather
                // than later in the walk.
                entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options).ToList();
            }
            catch
            {
                continue;
            }

            // A folder that qualifies as a project is never descended into: a package inside a
            // Unity project is not a project of its own.
            if (IsProjectFolder(entries))
            {
                // Known projects are not descended into either, because the continue below applies
                // to every project folder.
                if (!knownPathKeys.Contains(pathKey))
                {
                    var candidate = ProjectInspector.Inspect(folder);
                    if (candidate != null)
                    {
                        var product = candidate.Engine == "unity" ? ReadProductName(candidate.Path) : null;
                        foreach (var entry in missing)
                        {
                            var score = MatchScore(entry, candidate, product);
                            // Unlike MatchAdded, any name match counts here, even without a
                            // matching version.
                            if (score > 0)
                            {
                                matchScores[(entry.Id, candidate)] = score;
                            }
                        }
                    }
                }

                continue;
            }

            // Reparse points are skipped because following a junction or link would reach the same
            // folders under another path, which seenFolders cannot recognize.
            foreach (var child in entries.OfType<DirectoryInfo>()
                                         .Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                                         .Where(d => !d.Name.StartsWith('$') && !SkippedFolderNames.Contains(d.Name))
                                         .Select(d => d.FullName)
                                         .OrderByDescending(p => p, StringComparer.CurrentCultureIgnoreCase))
            {
                pending.Push(child);
            }
        }

        return new ProjectSearchResult(OneToOne(matchScores), cancelled);
    }

    /// <summary>
    /// Product name from ProjectSettings.asset. productName is at the top level, so the
    /// first 32KB are enough.
    /// </summary>
    public static string? ReadProductName(string projectPath)
    {
        try
        {
            var file = Path.Combine(projectPath, "ProjectSettings", "ProjectSettings.asset");
            if (!File.Exists(file))
            {
                return null;
            }

            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buffer = new byte[32 * 1024];
            var count = stream.Read(buffer, 0, buffer.Length);
            var match = ProductNameRegex.Match(Encoding.UTF8.GetString(buffer, 0, count));
            // Quotes are stripped because the value may be quoted, e.g. productName: 'Space Game'
            // gives Space Game.
            return match.Success ? match.Groups[1].Value.Trim().Trim('\'', '"') : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsProjectFolder(List<FileSystemInfo> entries)
    {
        var hasAssets = false;
        var hasSettings = false;
        foreach (var entry in entries)
        {
            // A .uproject file alone marks a project. A Unity project needs both Assets and
            // ProjectSettings.
            if (entry is FileInfo file && file.Extension.Equals(".uproject", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (entry is DirectoryInfo dir)
            {
                hasAssets |= dir.Name.Equals("Assets", StringComparison.OrdinalIgnoreCase);
                hasSettings |= dir.Name.Equals("ProjectSettings", StringComparison.OrdinalIgnoreCase);
            }
        }

        return hasAssets && hasSettings;
    }

    private static Dictionary<string, GameProject> OneToOne(
        Dictionary<(string Id, GameProject Candidate), int> scores)
    {
        var best = new Dictionary<string, (GameProject Candidate, int Score)>(StringComparer.Ordinal);
        // First pass: each entry keeps its highest-scoring candidate. An entry whose top two
        // scores tie is dropped rather than guessed.
        foreach (var ranked in scores.GroupBy(kv => kv.Key.Id))
        {
            var ordered = ranked.OrderByDescending(kv => kv.Value).ToList();
            // Only positive scores are stored, so every group here has at least one real match.
            if (ordered.Count > 1 && ordered[0].Value == ordered[1].Value)
            {
                continue;                              // ambiguous
            }

            best[ranked.Key] = (ordered[0].Key.Candidate, ordered[0].Value);
        }

        var resolved = new Dictionary<string, GameProject>(StringComparer.Ordinal);
        // Second pass: grouping is by normalized path key rather than by instance, so two
        // candidate objects for one folder count as one claim. A claimant that loses the folder is
        // not offered its next-best candidate.
        foreach (var claimed in best.GroupBy(kv => ProjectStore.NormalizePathKey(kv.Value.Candidate.Path)))
        {
            var ordered = claimed.OrderByDescending(kv => kv.Value.Score).ToList();
            if (ordered.Count > 1 && ordered[0].Value.Score == ordered[1].Value.Score)
            {
                continue;                              // two entries, one folder
            }

            resolved[ordered[0].Key] = ordered[0].Value.Candidate;
        }

        return resolved;
    }

    private static bool Exists(string path, Dictionary<string, bool> rootExists)
    {
        try
        {
            var root = Path.GetPathRoot(path) ?? "";
            if (root.Length > 0)
            {
                if (!rootExists.TryGetValue(root, out var drive))
                {
                    rootExists[root] = drive = Directory.Exists(root);
                }

                if (!drive)
                {
                    return false;
                }
            }

            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
