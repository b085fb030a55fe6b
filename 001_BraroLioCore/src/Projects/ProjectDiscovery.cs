/*
 * Collects existing Unity and Unreal game projects from a fixed set of places: the Unity Hub
 * project list, the Unity editor's recent-project registry values, the recent-project entries in
 * Unreal's per-version editor settings, and the subfolders of the default Unreal projects folder.
 * Each source reader turns its data into candidate paths and swallows its own read errors. Add
 * then hands each candidate to ProjectInspector, which drops anything that is not a project, and
 * keys the survivors by normalized path so duplicates collapse. The result is sorted by engine and
 * then by name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraroLio.Core.Projects;

/// <summary>
/// Locations and switches for discovery; an empty or whitespace path makes its reader return
/// nothing.
/// </summary>
public sealed class ProjectDiscoveryOptions
{
    public string UnityHubProjectsFile { get; init; }

    public bool ReadUnityEditorRegistry { get; init; }

    public string UnrealConfigRoot { get; init; }

    public string UnrealDefaultProjectsDirectory { get; init; }

    /// <summary>
    /// Builds the per-user defaults: the Hub file under roaming AppData, the Unreal config root
    /// under local AppData, the projects folder under Documents, and registry reading switched on.
    /// </summary>
    public static ProjectDiscoveryOptions Default()
    {
        return new ProjectDiscoveryOptions
        {
            UnityHubProjectsFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "UnityHub",
                "projects-v1.json"),
            ReadUnityEditorRegistry = true,
            UnrealConfigRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "UnrealEngine"),
            UnrealDefaultProjectsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Unreal Projects"),
        };
    }
}

/// <summary>
/// Finds project folders that already exist. This intentionally does not
/// scan the whole disk.
/// </summary>
public static class ProjectDiscoveryService
{
    private const string UnityEditorRegistryKey = @"Software\Unity Technologies\Unity Editor 5.x";
    /// <summary>
    /// Allows an optional leading '+' before the key, matches the key in any case, and captures
    /// everything after '=' for further parsing.
    /// </summary>
    private static readonly Regex UnrealRecentProjectRegex = new(
        @"^\+?RecentlyOpenedProjectFiles\s*=\s*(.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Pulls the quoted ProjectName value out of a struct-style entry, so other fields in the same
    /// entry are ignored.
    /// </summary>
    private static readonly Regex UnrealProjectNameRegex = new(
        @"ProjectName\s*=\s*""([^""]+)""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Runs the synchronous scan on the thread pool; a token that is already cancelled stops the
    /// task before the scan starts.
    /// </summary>
    public static Task<IReadOnlyList<GameProject>> DiscoverAsync(
        ProjectDiscoveryOptions options,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Discover(options, cancellationToken), cancellationToken);
    }

    public static IReadOnlyList<GameProject> Discover(
        ProjectDiscoveryOptions options,
        CancellationToken cancellationToken = default)
    {
        // Case-insensitive keys stop paths that differ only by letter case from becoming separate
        // entries.
        var results = new Dictionary<string, GameProject>(StringComparer.OrdinalIgnoreCase);

        // Source order matters: Add keeps the first entry for a path, so a Hub entry and its title
        // hint win over the same project found later in the registry or in Unreal's settings.
        foreach (var (projectPath, titleHint) in ReadUnityHubProjects(options.UnityHubProjectsFile))
        {
            Add(projectPath, "unity_hub", titleHint, results, cancellationToken);
        }

        if (options.ReadUnityEditorRegistry)
        {
            foreach (var projectPath in ReadUnityEditorRegistryProjects())
            {
                Add(projectPath, "unity_editor", null, results, cancellationToken);
            }
        }

        foreach (var projectPath in ReadUnrealConfigProjects(options.UnrealConfigRoot))
        {
            Add(projectPath, "unreal_editor", null, results, cancellationToken);
        }

        foreach (var projectPath in ReadUnrealDefaultProjects(options.UnrealDefaultProjectsDirectory))
        {
            Add(projectPath, "unreal_default_folder", null, results, cancellationToken);
        }

        // Ordinal engine sort puts "unity" before "unreal", since 'i' sorts before 'r'; names then
        // sort by current culture, ignoring case.
        return results.Values
            .OrderBy(p => p.Engine, StringComparer.Ordinal)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns (path, title) pairs; title is null when the entry has no string title.
    /// </summary>
    internal static IEnumerable<(string Path, string TitleHint)> ReadUnityHubProjects(string file)
    {
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            return [];
        }

        var results = new List<(string Path, string TitleHint)>();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            // Accepts both a wrapped layout with an object under "data" and a flat object whose
            // properties are the projects.
            var data = root.TryGetProperty("data", out var nested) &&
                nested.ValueKind == JsonValueKind.Object
                ? nested
                : root;

            if (data.ValueKind != JsonValueKind.Object)
            {
                return [];
            }

            foreach (var property in data.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Falls back to the property name as the path when there is no string "path"
                // field, which fits a layout keyed by project path.
                var path = property.Value.TryGetProperty("path", out var pathElement) &&
                    pathElement.ValueKind == JsonValueKind.String
                    ? pathElement.GetString()
                    : property.Name;
                var title = property.Value.TryGetProperty("title", out var titleElement) &&
                    titleElement.ValueKind == JsonValueKind.String
                    ? titleElement.GetString()
                    : null;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    results.Add((path, title));
                }
            }
        }
        catch
        {
            // Corrupt or incompatible data should not stop scanning
            // other known sources.
        }

        // A failure partway through still returns the entries gathered before it.
        return results;
    }

    /// <summary>
    /// Reads the current user's Unity editor key; a missing key or any registry error gives an
    /// empty or partial list.
    /// </summary>
    private static IEnumerable<string> ReadUnityEditorRegistryProjects()
    {
        var results = new List<string>();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UnityEditorRegistryKey);
            if (key == null)
            {
                return results;
            }

            foreach (var name in key.GetValueNames())
            {
                // Only values whose names start with this prefix are read; every other value in
                // the key is skipped.
                if (!name.StartsWith("RecentlyUsedProjectPaths-", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var raw = key.GetValue(name);
                // Binary values are decoded as UTF-8 with trailing NUL characters removed; string
                // values pass through unchanged; any other kind is ignored.
                var value = raw switch
                {
                    byte[] bytes => System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0'),
                    string text => text,
                    _ => null,
                };
                if (!string.IsNullOrWhiteSpace(value))
                {
                    results.Add(value);
                }
            }
        }
        catch
        {
            // Registry access can be unavailable in restricted environments.
        }

        return results;
    }

    /// <summary>
    /// Treats each subfolder of the root as one engine version's config and checks both the Windows
    /// and WindowsEditor settings files in it.
    /// </summary>
    internal static IEnumerable<string> ReadUnrealConfigProjects(string configRoot)
    {
        if (string.IsNullOrWhiteSpace(configRoot) || !Directory.Exists(configRoot))
        {
            return [];
        }

        var results = new List<string>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(configRoot))
            {
                foreach (var platform in new[] { "Windows", "WindowsEditor" })
                {
                    var editorIni = Path.Combine(dir, "Saved", "Config", platform, "EditorSettings.ini");
                    if (File.Exists(editorIni))
                    {
                        results.AddRange(ParseUnrealRecentProjects(File.ReadAllLines(editorIni)));
                    }
                }
            }
        }
        catch
        {
            // Unreal stores per-version configs; partially readable configs are
            // still useful and shouldn't hide all projects.
        }

        // An exception ends the walk, but paths already parsed are kept.
        return results;
    }

    /// <summary>
    /// Example:
    /// +RecentlyOpenedProjectFiles=(ProjectName="C:/Games/Foo/Foo.uproject",LastOpenTime=...)
    /// yields C:\Games\Foo\Foo.uproject on Windows; a plain line such as
    /// RecentlyOpenedProjectFiles="D:/X/X.uproject" falls back to the whole value with its quotes
    /// stripped.
    /// </summary>
    internal static IEnumerable<string> ParseUnrealRecentProjects(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var match = UnrealRecentProjectRegex.Match(line.Trim());
            if (!match.Success)
            {
                continue;
            }

            var raw = match.Groups[1].Value.Trim();
            var nameMatch = UnrealProjectNameRegex.Match(raw);
            var appearsToBeProjectPath = nameMatch.Success
                ? nameMatch.Groups[1].Value
                : raw.Trim('"');

            // Skips any value that does not name a .uproject file.
            if (!appearsToBeProjectPath.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Converts forward slashes to the platform separator so the path matches paths found
            // by the other readers.
            yield return appearsToBeProjectPath.Replace('/', Path.DirectorySeparatorChar);
        }
    }

    private static IEnumerable<string> ReadUnrealDefaultProjects(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return [];
        }

        try
        {
            // Every immediate subfolder is a candidate, and Inspect filters out the ones that are
            // not projects; ToList forces the enumeration here so that errors are caught inside
            // this try.
            return Directory.EnumerateDirectories(directory).ToList();
        }
        catch
        {
            return [];
        }
    }

    private static void Add(
        string projectPath,
        string source,
        string titleHint,
        IDictionary<string, GameProject> results,
        CancellationToken cancellationToken)
    {
        // Checked once per candidate, so cancellation raises an OperationCanceledException between
        // inspections rather than in the middle of one.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return;
        }

        // Inspect returns null for paths that are missing, unreadable or not projects, so those
        // candidates are dropped without an error.
        var project = ProjectInspector.Inspect(projectPath);
        if (project == null)
        {
            return;
        }

        var key = ProjectStore.NormalizePathKey(project.Path);
        // The key comes from the inspected project's own path, not from the candidate, so a
        // .uproject file path and its folder collapse into one entry.
        if (results.ContainsKey(key))
        {
            return;
        }

        // Records which source found the project first; a non-blank hint replaces the
        // folder-derived name after trimming.
        project.Source = source;
        if (!string.IsNullOrWhiteSpace(titleHint))
        {
            project.Name = titleHint.Trim();
        }

        results[key] = project;
    }
}
