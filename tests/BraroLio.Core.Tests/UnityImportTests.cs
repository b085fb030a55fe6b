/*
 * Tests the Unity import path. UnityTestProject builds a minimal project: editor 2021.3.5f1, URP
 * in the package manifest, a custom render pipeline in graphics settings, and Assets/Shared.txt
 * with a fixed guid. Package writes .unitypackage archives for it. UnityImportChecker.Run compares
 * a package with the project and returns findings, counts, a verdict and a guide for the imported
 * content. UnityImportPlan, UnityPackageMerger and UnityImportService work from those reports or
 * packages. The service is given an editor list and a process-start callback, so no real editor
 * process runs.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

/// <summary>A small Unity project and .unitypackage files laid out in a temp folder.</summary>
internal sealed class UnityTestProject
{
    /// <summary>
    /// SharedGuid matches the guid in Assets/Shared.txt.meta, so a package entry carrying it is
    /// treated as an overwrite of that file.
    /// </summary>
    public const string SharedGuid = "11111111111111111111111111111111";
    public const string MaterialGuid = "22222222222222222222222222222222";
    public const string NewGuid = "33333333333333333333333333333333";
    /// <summary>
    /// The shader reference written into Red.mat, which the render-pipeline finding flags in this
    /// URP project.
    /// </summary>
    private const string BuiltInStandard = "{fileID: 46, guid: 0000000000000000f000000000000000, type: 0}";

    public UnityTestProject(string root)
    {
        Root = Path.Combine(root, "Game");
        // The editor version that the engine check compares against and that the fake Hub list in
        // the launch test must match.
        Write("ProjectSettings/ProjectVersion.txt", "m_EditorVersion: 2021.3.5f1\n");
        Write("Packages/manifest.json", """{ "dependencies": { "com.unity.render-pipelines.universal": "12.1.7" } }""");
        // Together with the URP entry in the manifest, this is the project setup that
        // report.Project.Pipeline is expected to read as Urp.
        Write("ProjectSettings/GraphicsSettings.asset",
            "%YAML 1.1\n--- !u!30 &1\nGraphicsSettings:\n  m_CustomRenderPipeline: {fileID: 11400000, guid: 44444444444444444444444444444444, type: 2}\n");
        Write("Assets/Shared.txt", "mine");
        // The project's .meta guid lets the checker pair package entries with existing files by
        // guid.
        Write("Assets/Shared.txt.meta", $"fileFormatVersion: 2\nguid: {SharedGuid}\n");
    }

    public string Root { get; }

    public void Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));

    public bool Exists(string relative) => File.Exists(Path.Combine(Root, relative));

    /// <summary>The package that changes Assets/Shared.txt and brings a Built-in material and a new file.</summary>
    public string UpdatePackage(string folder) => Package(Path.Combine(folder, "Pack_2022.3.1f1.unitypackage"),
        (SharedGuid, "Assets/Shared.txt", "theirs"),
        (MaterialGuid, "Assets/Red.mat", $"%YAML 1.1\n--- !u!21 &2100000\nMaterial:\n  m_Shader: {BuiltInStandard}\n"),
        (NewGuid, "Assets/New.txt", "new"));

    /// <summary>Writes a .unitypackage: a gzip tar with one &lt;guid&gt;/ folder (pathname, asset, asset.meta) an entry; null content is a folder.</summary>
    public static string Package(string path, params (string Guid, string Path, string? Content)[] entries)
    {
        // The using declarations dispose in reverse order (tar, then gzip, then file), so the tar
        // trailer and gzip footer are written before the file closes.
        using var file = File.Create(path);
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        using var tar = new TarWriter(gzip, TarEntryFormat.Ustar);
        void Add(string name, string text) =>
            tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        foreach (var (guid, entryPath, content) in entries)
        {
            // With null content no asset entry is written, only meta and pathname, and the entry
            // stands for a folder.
            if (content is not null) Add($"{guid}/asset", content);
            Add($"{guid}/asset.meta", $"fileFormatVersion: 2\nguid: {guid}\n");
            // A second line follows the path; the tests expect only the first line to be taken as
            // the entry path.
            Add($"{guid}/pathname", entryPath + "\n00");
        }

        return path;
    }
}

public sealed class UnityImportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("unityimport_").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void CheckFindsNewerEngineOtherPipelineAndOverwrite()
    {
        var project = new UnityTestProject(_root);

        // The update package is written into the same temp root as the project.
        var report = UnityImportChecker.Run(project.UpdatePackage(_root), project.Root);

        Assert.Equal(RenderPipelineKind.Urp, report.Project.Pipeline);
        var engine = report.Findings.Single(f => f.Key == "engine-version");
        Assert.Equal(FindingLevel.Warning, engine.Level);
        Assert.Contains("2022.3", engine.Title);
        var pipeline = report.Findings.Single(f => f.Key == "render-pipeline");
        Assert.Equal(FindingLevel.Warning, pipeline.Level);
        Assert.Equal(["Assets/Red.mat"], pipeline.FileList);
        var overwrite = report.Findings.Single(f => f.Key == "overwrite");
        Assert.Equal(FindingLevel.Warning, overwrite.Level);
        Assert.Equal(["Assets/Shared.txt"], overwrite.FileList);
        // One overwrite (Shared.txt) and two new files (Red.mat and New.txt).
        Assert.Equal((1, 2), (report.OverwriteCount, report.NewFileCount));
        // The verdict is expected to be Warning because the findings include warnings and no
        // problem.
        Assert.Equal(FindingLevel.Warning, report.Verdict);
        // Problems and warnings come before the findings that passed.
        Assert.Equal(report.Findings.OrderByDescending(f => f.Level).Select(f => f.Key), report.Findings.Select(f => f.Key));
    }

    [Fact]
    public void CleanPackageHasNoProblemAndUnsafePathsStayOut()
    {
        var project = new UnityTestProject(_root);
        // A folder entry, a file inside it, and an entry whose path climbs out of the project.
        var package = UnityTestProject.Package(Path.Combine(_root, "Tools.unitypackage"),
            ("55555555555555555555555555555555", "Assets/Tools", null),
            ("66666666666666666666666666666666", "Assets/Tools/Readme.txt", "read me"),
            ("77777777777777777777777777777777", "Assets/../../evil.txt", "escape"));

        var report = UnityImportChecker.Run(package, project.Root);

        // The escaping entry is left out of Entries without an exception, unlike the Unreal
        // checker, which throws.
        Assert.Equal(["Assets/Tools", "Assets/Tools/Readme.txt"], report.Package.Entries.Select(e => e.Path));
        // NewFileCount is 1: only Readme.txt counts, not the folder entry.
        Assert.Equal((0, 0, 1), (report.ProblemCount, report.WarningCount, report.NewFileCount));
        Assert.Equal(FindingLevel.Ok, report.Verdict);
        var plan = UnityImportPlan.From(report);
        // Only the .txt path is asserted, so any folder entry in FreshPaths does not matter.
        Assert.Equal(["Assets/Tools/Readme.txt"], plan.FreshPaths.Where(p => p.EndsWith(".txt")));
        Assert.Equal(0, plan.ChangedCount);
    }

    [Fact]
    public void GuidePointsAtTheDemoSceneAndTheReadme()
    {
        var project = new UnityTestProject(_root);
        // Two scenes are given; the one named Forest Demo, not Test Empty, is expected as the
        // start scene.
        var package = UnityTestProject.Package(Path.Combine(_root, "Forest.unitypackage"),
            ("b0000000000000000000000000000001", "Assets/Forest/Scenes/Test Empty.unity", "scene"),
            ("b0000000000000000000000000000002", "Assets/Forest/Scenes/Forest Demo.unity", "scene"),
            ("b0000000000000000000000000000003", "Assets/Forest/Prefabs/Tree.prefab", "prefab"),
            ("b0000000000000000000000000000004", "Assets/Forest/Prefabs/Rock.prefab", "prefab"),
            ("b0000000000000000000000000000005", "Assets/Forest/Documentation/Readme.pdf", "pdf"),
            ("b0000000000000000000000000000006", "Assets/Forest/License.txt", "license"));

        var guide = UnityImportChecker.Run(package, project.Root).Guide;

        // The scene name drops the .unity extension, and the location joins folders with ›.
        Assert.Equal("Forest Demo", guide.StartScene!.Name);
        Assert.Equal("Assets › Forest › Scenes", guide.StartScene.Location);
        var main = guide.Folders.First();
        Assert.True(main.IsMain);
        Assert.Equal("Assets › Forest", main.Name);
        Assert.Equal("预制体", guide.Folders.Single(f => f.Name == "Prefabs").Title);
        // The docs note lists the PDF under Documentation, while License.txt is not part of it.
        Assert.Equal(["Assets › Forest › Documentation › Readme.pdf"], guide.Notes.Single(n => n.Key == "docs").Items);
    }

    [Fact]
    public void ScriptsNeedingWhatTheProjectLacksAreFlagged()
    {
        var project = new UnityTestProject(_root);
        // The checker reads this setting into report.Project.ActiveInputHandler.
        project.Write("ProjectSettings/ProjectSettings.asset", "%YAML 1.1\nPlayerSettings:\n  activeInputHandler: 1\n");
        // Input.GetKey appears in Mover both in code and in a comment; Quiet has it only in a
        // comment. Only Mover is expected in the finding, so comment matches are ignored.
        var script = "using UnityEngine;\nusing UnityEngine.InputSystem;\n// Input.GetKey in a comment does not count\n" +
                     "public class Mover : MonoBehaviour { void Update() { if (Input.GetKey(KeyCode.W)) { } } }\n";
        var package = UnityTestProject.Package(Path.Combine(_root, "Mover.unitypackage"),
            ("99999999999999999999999999999999", "Assets/Mover.cs", script),
            ("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "Assets/Quiet.cs", "// Input.GetKey(KeyCode.W)\npublic class Quiet { }\n"));

        var report = UnityImportChecker.Run(package, project.Root);

        Assert.Equal(1, report.Project.ActiveInputHandler);
        var oldInput = report.Findings.Single(f => f.Key == "old-input");
        Assert.Equal(["Assets/Mover.cs"], oldInput.FileList);
        // The script uses UnityEngine.InputSystem while the manifest lists only URP, and the
        // dependencies finding is expected to name Input System.
        var dependencies = report.Findings.Single(f => f.Key == "dependencies");
        Assert.Equal(FindingLevel.Warning, dependencies.Level);
        Assert.Contains("Input System", dependencies.Title);
    }

    [Fact]
    public void BatchMergeKeepsTheLaterPackagesCopyOfAGuid()
    {
        var project = new UnityTestProject(_root);
        // Both packages carry SharedGuid with different content; the second has "second!".
        var first = UnityTestProject.Package(Path.Combine(_root, "First.unitypackage"),
            (UnityTestProject.SharedGuid, "Assets/Shared.txt", "first"),
            ("88888888888888888888888888888888", "Assets/OnlyFirst.txt", "a"));
        var second = UnityTestProject.Package(Path.Combine(_root, "Second.unitypackage"),
            (UnityTestProject.SharedGuid, "Assets/Shared.txt", "second!"));
        var folder = Path.Combine(_root, "merged");

        var merged = UnityPackageMerger.Merge([first, second], folder);

        var scan = UnityImportChecker.Run(merged, project.Root).Package;
        Assert.Equal(["Assets/OnlyFirst.txt", "Assets/Shared.txt"], scan.Entries.Select(e => e.Path));
        // The merged entry's size equals the second package's content length, so the later
        // package's copy wins.
        Assert.Equal("second!".Length, scan.Entries.Single(e => e.Path == "Assets/Shared.txt").Size);
        // With the injected function returning 1L << 30 for any argument, the merge is reported as
        // not fitting.
        Assert.False(UnityPackageMerger.CheckSpace([first, second], folder, _ => 1L << 30).Fits);
    }

    [Fact]
    public async Task ImportLaunchesTheProjectsEditorWithImportPackage()
    {
        var project = new UnityTestProject(_root);
        // A fake editor placed under a folder named for the project's editor version, which the
        // Hub list points to.
        var editorExe = Path.Combine(_root, "Hub", "2021.3.5f1", "Editor", "Unity.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(editorExe)!);
        File.WriteAllText(editorExe, "fake editor");
        var hubFile = Path.Combine(_root, "editors-v2.json");
        // A Hub-style editors file (schema v2) listing that version and its executable path.
        File.WriteAllText(hubFile, JsonSerializer.Serialize(new { schema_version = "v2", data = new[] { new { version = "2021.3.5f1", location = new[] { editorExe } } } }));
        var editors = InstalledEditors.Scan(new EditorLocatorOptions { UnityHubEditorsFile = hubFile });
        var started = new List<ProcessStartInfo>();
        // started.Add stands in for launching a process, so each ProcessStartInfo can be
        // inspected.
        var service = new UnityImportService(_ => Task.FromResult(editors), started.Add);
        var game = ProjectInspector.Inspect(project.Root)!;
        var package = project.UpdatePackage(_root);

        Assert.Equal(UnityImportMode.OpenProjectAndImport, UnityImportService.ModeFor(game));
        var result = await service.StartAsync(game, package, UnityImportMode.OpenProjectAndImport);

        Assert.True(result.Started);
        var start = Assert.Single(started);
        Assert.Equal(editorExe, start.FileName);
        // Arguments go through ArgumentList as separate items, so paths with spaces need no
        // quoting, and the package path is made absolute.
        Assert.Equal(["-projectPath", game.Path, "-importPackage", Path.GetFullPath(package)], start.ArgumentList);

        // Anything but a local .unitypackage is refused before a process is started.
        var refused = await service.StartAsync(game, Path.Combine(_root, "tool.exe"), UnityImportMode.OpenProjectAndImport);
        Assert.False(refused.Started);
        // Still exactly one recorded start: the refused request never reached the process
        // callback.
        Assert.Single(started);
    }
}
