using System.Text.Json;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

public sealed class ProjectsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("projects_").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A Unity project folder as the editor leaves it: Assets plus ProjectVersion.txt.</summary>
    private string UnityProject(string name, string version)
    {
        Directory.CreateDirectory(Path.Combine(_root, name, "Assets"));
        Write(Path.Combine(name, "ProjectSettings", "ProjectVersion.txt"), $"m_EditorVersion: {version}\nm_EditorVersionWithRevision: {version} (abc)\n");
        return Path.Combine(_root, name);
    }

    /// <summary>Fake Unity Hub editors-v2.json listing the given versions; only those in <paramref name="installed"/> get an executable on disk.</summary>
    private EditorLocatorOptions UnityHub(string[] listed, string[] installed)
    {
        var records = listed.Select(v => new { version = v, location = new[] { Path.Combine(_root, "Hub", v, "Editor", "Unity.exe") } });
        foreach (var version in installed)
        {
            Write(Path.Combine("Hub", version, "Editor", "Unity.exe"), "fake editor");
        }

        var file = Write(Path.Combine("UnityHub", "editors-v2.json"), JsonSerializer.Serialize(new { schema_version = "v2", data = records }));
        return new EditorLocatorOptions { UnityHubEditorsFile = file };
    }

    [Fact]
    public void UnityProjectResolvesToItsExactEditorOnly()
    {
        var editors = InstalledEditors.Scan(UnityHub(["2022.3.10f1", "2021.3.5f1"], ["2022.3.10f1"]));

        Assert.Equal(["2022.3.10f1"], editors.Unity.Select(e => e.Version));
        var project = ProjectInspector.Inspect(UnityProject("Game", "2022.3.10f1"))!;
        var plan = editors.Resolve(project);
        Assert.True(plan.CanLaunch);
        Assert.Equal(Path.Combine(_root, "Hub", "2022.3.10f1", "Editor", "Unity.exe"), plan.ExecutablePath);
        Assert.Equal(["-projectPath", project.Path], plan.Arguments);

        // Another patch of the same line is only suggested, never substituted.
        project.EngineVersion = "2022.3.20f1";
        var missing = editors.Resolve(project);
        Assert.False(missing.CanLaunch);
        Assert.Contains("2022.3.10f1", missing.Problem!.Alternative);
        Assert.True(InstalledEditors.MatchesSameLine("2022.3.10f1", "2022.3.20f1"));
        Assert.False(InstalledEditors.MatchesSameLine("2022.3.10f1", "2021.3.5f1"));
    }

    [Fact]
    public void UnrealProjectResolvesThroughTheLauncherList()
    {
        var engineRoot = Path.Combine(_root, "Epic", "UE_5.3");
        Write(Path.Combine("Epic", "UE_5.3", "Engine", "Binaries", "Win64", "UnrealEditor.exe"), "fake editor");
        var launcherFile = Write("LauncherInstalled.dat", JsonSerializer.Serialize(new
        {
            InstallationList = new object[]
            {
                new { InstallLocation = engineRoot, AppName = "UE_5.3" },
                new { InstallLocation = Path.Combine(_root, "Fortnite"), AppName = "Fortnite" },
            },
        }));
        var uproject = Write(Path.Combine("Shooter", "Shooter.uproject"), "{ \"EngineAssociation\": \"5.3\", }");

        var editors = InstalledEditors.Scan(new EditorLocatorOptions { UnrealLauncherInstalledFile = launcherFile });
        var project = ProjectInspector.Inspect(Path.Combine(_root, "Shooter"))!;
        var plan = editors.Resolve(project);

        Assert.Equal("unreal", project.Engine);
        Assert.True(plan.CanLaunch);
        Assert.Equal([uproject], plan.Arguments);
        Assert.NotNull(editors.FindUnreal("5.3.2"));
        Assert.Equal(InstalledEditors.Version("{ABC-1}"), InstalledEditors.Version("abc-1"));

        project.EngineVersion = "5.4";
        Assert.Contains("5.3", editors.Resolve(project).Problem!.Alternative);
    }
}
