/*
 * Exercises project inspection, editor lookup, discovery, launching and relocation against fake
 * editor installs and project folders built under one temporary directory per test instance.
 * Helpers write the editor list and project layout that InstalledEditors.Scan and
 * ProjectInspector.Inspect read. The tests then compare the resulting launch plan, discovered list
 * or relocation result with exact paths and arguments. Launch tests use a ProjectStore backed by a
 * SQLite file in the same root, plus a delegate that records or refuses each ProcessStartInfo, so
 * no real process starts.
 */
using System.Diagnostics;
using System.Text.Json;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

public sealed class ProjectsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own fresh directory, and every
    /// path the tests compare is rooted here.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("projects_").FullName;

    /// <summary>
    /// Removes the whole tree after each test, including the fake editors and any SQLite file.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes text to a path relative to the root and returns the absolute path, so assertions can
    /// compare against it.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        // Parent folders are created first; the path always has a parent because it is combined
        // with the root.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A Unity project folder as the editor leaves it: Assets plus ProjectVersion.txt.</summary>
    private string UnityProject(string name, string version)
    {
        Directory.CreateDirectory(Path.Combine(_root, name, "Assets"));
        // The file carries the plain version and one with a revision suffix; the launch test
        // expects the plain value, such as 2022.3.10f1, to be read back as EngineVersion.
        Write(Path.Combine(name, "ProjectSettings", "ProjectVersion.txt"), $"m_EditorVersion: {version}\nm_EditorVersionWithRevision: {version} (abc)\n");
        return Path.Combine(_root, name);
    }

    /// <summary>Fake Unity Hub editors-v2.json listing the given versions; only those in <paramref name="installed"/> get an executable on disk.</summary>
    private EditorLocatorOptions UnityHub(string[] listed, string[] installed)
    {
        // Every listed version points at Hub/<version>/Editor/Unity.exe whether or not that file
        // exists, so a listed but uninstalled version shows whether Scan checks the disk.
        var records = listed.Select(v => new { version = v, location = new[] { Path.Combine(_root, "Hub", v, "Editor", "Unity.exe") } });
        foreach (var version in installed)
        {
            Write(Path.Combine("Hub", version, "Editor", "Unity.exe"), "fake editor");
        }

        // Anonymous-type property names become the JSON keys unchanged, giving the schema_version
        // and data layout of the editors file.
        var file = Write(Path.Combine("UnityHub", "editors-v2.json"), JsonSerializer.Serialize(new { schema_version = "v2", data = records }));
        return new EditorLocatorOptions { UnityHubEditorsFile = file };
    }

    [Fact]
    public void UnityProjectResolvesToItsExactEditorOnly()
    {
        // 2021.3.5f1 is listed but gets no executable, so Scan is expected to drop it.
        var editors = InstalledEditors.Scan(UnityHub(["2022.3.10f1", "2021.3.5f1"], ["2022.3.10f1"]));

        Assert.Equal(["2022.3.10f1"], editors.Unity.Select(e => e.Version));
        var project = ProjectInspector.Inspect(UnityProject("Game", "2022.3.10f1"))!;
        var plan = editors.Resolve(project);
        Assert.True(plan.CanLaunch);
        Assert.Equal(Path.Combine(_root, "Hub", "2022.3.10f1", "Editor", "Unity.exe"), plan.ExecutablePath);
        // The plan passes the project folder, not a file, after -projectPath.
        Assert.Equal(["-projectPath", project.Path], plan.Arguments);

        // Another patch of the same line is only suggested, never substituted.
        project.EngineVersion = "2022.3.20f1";
        // 2022.3.20f1 has no install, so CanLaunch is false; the installed 2022.3.10f1 on the same
        // 2022.3 line appears only as the Alternative.
        var missing = editors.Resolve(project);
        Assert.False(missing.CanLaunch);
        Assert.Contains("2022.3.10f1", missing.Problem!.Alternative);
        // Here 2022.3.10f1 and 2022.3.20f1 count as the same line, while 2021.3.5f1 does not.
        Assert.True(InstalledEditors.MatchesSameLine("2022.3.10f1", "2022.3.20f1"));
        Assert.False(InstalledEditors.MatchesSameLine("2022.3.10f1", "2021.3.5f1"));
    }

    [Fact]
    public void UnrealProjectResolvesThroughTheLauncherList()
    {
        var engineRoot = Path.Combine(_root, "Epic", "UE_5.3");
        // Only the UE_5.3 entry gets an editor binary; the second launcher entry points at a
        // folder that is never created.
        Write(Path.Combine("Epic", "UE_5.3", "Engine", "Binaries", "Win64", "UnrealEditor.exe"), "fake editor");
        var launcherFile = Write("LauncherInstalled.dat", JsonSerializer.Serialize(new
        {
            InstallationList = new object[]
            {
                new { InstallLocation = engineRoot, AppName = "UE_5.3" },
                new { InstallLocation = Path.Combine(_root, "Fortnite"), AppName = "Fortnite" },
            },
        }));
        // The trailing comma makes this lenient JSON; the plan below only launches if
        // EngineAssociation 5.3 is still read from it.
        var uproject = Write(Path.Combine("Shooter", "Shooter.uproject"), "{ \"EngineAssociation\": \"5.3\", }");

        var editors = InstalledEditors.Scan(new EditorLocatorOptions { UnrealLauncherInstalledFile = launcherFile });
        // Inspect is given the folder and finds the .uproject inside it; the plan's only argument
        // is that file's path.
        var project = ProjectInspector.Inspect(Path.Combine(_root, "Shooter"))!;
        var plan = editors.Resolve(project);

        Assert.Equal("unreal", project.Engine);
        Assert.True(plan.CanLaunch);
        Assert.Equal([uproject], plan.Arguments);
        // A full patch version, 5.3.2, still finds the 5.3 install.
        Assert.NotNull(editors.FindUnreal("5.3.2"));
        // Version is expected to give the same value for a braced upper-case association and its
        // bare lower-case form.
        Assert.Equal(InstalledEditors.Version("{ABC-1}"), InstalledEditors.Version("abc-1"));

        // 5.4 isn't installed, so the 5.3 install is offered as the Alternative.
        project.EngineVersion = "5.4";
        Assert.Contains("5.3", editors.Resolve(project).Problem!.Alternative);
    }

    [Fact]
    public void DiscoveryReadsUnityHubAndUnrealListsOncePerProject()
    {
        var game = UnityProject("Game", "2022.3.10f1");
        // Entries are keyed by path; the Gone entry points at a folder that doesn't exist and is
        // expected to be left out.
        var hubFile = Write(Path.Combine("UnityHub", "projects-v1.json"), JsonSerializer.Serialize(new
        {
            schema_version = "v1",
            data = new Dictionary<string, object>
            {
                [game] = new { path = game, title = "My Game", version = "2022.3.10f1" },
                [Path.Combine(_root, "Gone")] = new { path = Path.Combine(_root, "Gone"), title = "Gone" },
            },
        }));
        var uproject = Write(Path.Combine("Shooter", "Shooter.uproject"), "{ \"EngineAssociation\": \"5.3\" }");
        // The recent-projects entry stores the path with forward slashes, so backslashes are
        // converted before writing it.
        var recent = $"RecentlyOpenedProjectFiles=(ProjectName=\"{uproject.Replace('\\', '/')}\",LastOpenTime=2024.01.01-00.00.00)";
        // The settings file sits under a version folder of UnrealConfigRoot.
        Write(Path.Combine("UE", "5.3", "Saved", "Config", "WindowsEditor", "EditorSettings.ini"), $"[/Script/UnrealEd.EditorSettings]\n{recent}\n");

        // UnrealDefaultProjectsDirectory names a folder that is never created, so only the two
        // lists contribute.
        var found = ProjectDiscoveryService.Discover(new ProjectDiscoveryOptions
        {
            UnityHubProjectsFile = hubFile,
            UnrealConfigRoot = Path.Combine(_root, "UE"),
            UnrealDefaultProjectsDirectory = Path.Combine(_root, "Missing"),
        });

        // Exactly two results, Unity first; the Gone entry is absent.
        Assert.Equal(["unity", "unreal"], found.Select(p => p.Engine));
        // The name comes from the Hub title rather than the folder name Game.
        Assert.Equal(("My Game", "unity_hub", "2022.3.10f1"), (found[0].Name, found[0].Source, found[0].EngineVersion));
        Assert.Equal(("Shooter", "unreal_editor", uproject), (found[1].Name, found[1].Source, found[1].ProjectFile));
    }

    [Fact]
    public async Task LaunchRereadsTheVersionAndStartsTheMatchingEditor()
    {
        // Both versions are installed, so the result shows which one the launcher picks.
        var options = UnityHub(["2021.3.5f1", "2022.3.10f1"], ["2021.3.5f1", "2022.3.10f1"]);
        var store = new ProjectStore(Path.Combine(_root, "projects.sqlite3"));
        var project = ProjectInspector.Inspect(UnityProject("Game", "2022.3.10f1"))!;
        project.EngineVersion = "2021.3.5f1";          // registered before the project was upgraded
        await store.AddOrUpdateAsync([project]);
        // Reloaded from the store so the launch starts from the stored, stale 2021.3.5f1.
        project = (await store.GetAllAsync()).Single();
        var started = new List<ProcessStartInfo>();
        // The starter delegate is started.Add, so each ProcessStartInfo is captured instead of
        // started.
        var launcher = new ProjectLauncher(store, ct => InstalledEditors.ScanAsync(options, ct), started.Add);

        var result = await launcher.LaunchAsync(project);

        Assert.True(result.Succeeded);
        // The launcher re-reads ProjectVersion.txt and picks 2022.3.10f1, not the stored version.
        Assert.Equal("Unity 2022.3.10f1", result.EditorLabel);
        var start = Assert.Single(started);
        Assert.Equal(Path.Combine(_root, "Hub", "2022.3.10f1", "Editor", "Unity.exe"), start.FileName);
        Assert.Equal(["-projectPath", project.Path], start.ArgumentList);
        // Expected false, so the arguments travel as a list with no shell involved.
        Assert.False(start.UseShellExecute);
        // After a successful start, the corrected version and a last-opened time are written back.
        var saved = (await store.GetAllAsync()).Single();
        Assert.Equal("2022.3.10f1", saved.EngineVersion);
        Assert.NotNull(saved.LastOpenedAt);
    }

    [Fact]
    public async Task LaunchReportsARefusedStartAndAMissingFolder()
    {
        var options = UnityHub(["2022.3.10f1"], ["2022.3.10f1"]);
        var store = new ProjectStore(Path.Combine(_root, "projects.sqlite3"));
        await store.AddOrUpdateAsync([ProjectInspector.Inspect(UnityProject("Game", "2022.3.10f1"))!]);
        var project = (await store.GetAllAsync()).Single();
        // The starter throws Win32Exception, as Process.Start does when the OS refuses to start a
        // file.
        var launcher = new ProjectLauncher(store, ct => InstalledEditors.ScanAsync(options, ct),
            _ => throw new System.ComponentModel.Win32Exception("blocked"));

        var refused = await launcher.LaunchAsync(project);

        Assert.False(refused.Succeeded);
        Assert.Contains("blocked", refused.Problem!.Why);
        // A refused start carries the exception text in Why and leaves LastOpenedAt unset.
        Assert.Null((await store.GetAllAsync()).Single().LastOpenedAt);

        // A folder that doesn't exist yields a problem that offers picking a new location.
        project.Path = Path.Combine(_root, "Moved away");
        var missing = await launcher.LaunchAsync(project);
        Assert.True(missing.Problem!.OffersNewLocation);
    }

    [Fact]
    public void MovedProjectIsFoundByNameInTheChosenFolders()
    {
        // The old path is never created, so FindMissing lists its Id.
        var old = new GameProject { Id = "p1", Name = "Game", Path = Path.Combine(_root, "Old", "Game"), Engine = "unity", EngineVersion = "2022.3.10f1" };
        var moved = UnityProject(Path.Combine("Disk", "Work", "Game"), "2022.3.10f1");
        // A second project named Other under the same search root should not match by name.
        UnityProject(Path.Combine("Disk", "Other"), "2022.3.10f1");
        var known = new HashSet<string>();

        Assert.Equal(["p1"], ProjectRelocation.FindMissing([old]));
        // The search starts at Disk and reaches Work/Game two levels down; Found maps the project
        // Id to the located project.
        var result = ProjectRelocation.FindInFolders([MissingProject.From(old)], [Path.Combine(_root, "Disk")], known);

        Assert.False(result.Stopped);
        Assert.Equal(moved, Assert.Single(result.Found).Value.Path);
        Assert.Equal("p1", result.Found.Keys.Single());

        using var cts = new CancellationTokenSource();
        // With an already-cancelled token, the search reports Stopped and finds nothing instead of
        // throwing.
        cts.Cancel();
        var stopped = ProjectRelocation.FindInFolders([MissingProject.From(old)], [Path.Combine(_root, "Disk")], known, null, cts.Token);
        Assert.True(stopped.Stopped);
        Assert.Empty(stopped.Found);
    }
}
