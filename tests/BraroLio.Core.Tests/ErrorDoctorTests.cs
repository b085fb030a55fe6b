/*
 * Tests the error diagnosis and repair flow on throwaway Unity and Unreal projects built in a
 * temporary root. UnityProject writes a project and an editor log whose command line names a
 * project path. ProjectLogDiagnosticService reads that log, checks that it belongs to the project,
 * and attributes compile errors to packages using import records. ErrorDoctorFallbackService and
 * ErrorDoctorFixService then plan and apply repairs. The repairs move scripts out, edit .uproject
 * or settings files, and recycle cache folders through FolderRecycleBin, and recorded backups are
 * restored to check that each edit can be reversed. App data is pointed into the test root in the
 * constructor, so round history and fix backups stay inside it.
 */
using BraroLio.Core.Cleanup;
using BraroLio.Core.Data;
using BraroLio.Core.ErrorDoctor;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

public sealed class ErrorDoctorTests : IDisposable
{
    /// <summary>
    /// A Unity compiler line in path(line,col): error CSxxxx form. The path lies under
    /// Assets/CoolPack, which CoolPackImport records as imported, so this error can be traced to
    /// that package.
    /// </summary>
    private const string Cs0246Line =
        "Assets/CoolPack/Scripts/Spinner.cs(1,7): error CS0246: The type or namespace name 'DG' could not be found (are you missing a using directive or an assembly reference?)";

    /// <summary>
    /// Both editor lists are empty, so no editors installed on the machine affect the plans or the
    /// log lookup.
    /// </summary>
    private static readonly InstalledEditors NoEditors = new([], []);

    private readonly string _root = Path.Combine(Path.GetTempPath(), "brarolio-errdoc-" + Guid.NewGuid().ToString("N"));

    public ErrorDoctorTests()
    {
        Directory.CreateDirectory(_root);
        // Redirects app data, such as stored rounds and fix backups, into this test's own folder.
        AppDataPaths.UseRoot(Path.Combine(_root, "data"));
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void EditorLogOfTheProjectIsFoundAndItsCs0246IsAttributedToTheImportedPackage()
    {
        // The log's -projectPath equals the project path, so ownership is Matched and the CS0246
        // line is read as an issue of this project.
        var (project, options) = UnityProject(Cs0246Line);
        var records = new[] { CoolPackImport(project) };

        // Passing the import records directly lets attribution use the Cool Pack record, which
        // lists Spinner.cs among its new paths.
        var report = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([]))
            .DiagnoseProject(project, options, importRecordsOverride: records);

        Assert.Equal(ProjectLogOwnership.Matched, report.ActiveLog!.Ownership);
        Assert.Equal(ProjectLogStatus.DiagnosedWithIssues, report.Status);
        var error = Assert.Single(report.UnrecognizedErrors);
        Assert.Equal(AssetOriginKind.ImportedPackage, error.Attribution!.OriginKind);
        Assert.Equal("Cool Pack", error.Attribution.OwnerName);

        // The fallback analysis groups the attributed errors by package. Cool Pack's only
        // offending script is Spinner.cs, so one package with one script path comes back.
        var fallback = ErrorDoctorFallbackService.Analyze(project, report, null, records, NoEditors);
        var package = Assert.Single(fallback.Packages);
        Assert.Equal("Cool Pack", package.OwnerName);
        Assert.Equal(["Assets/CoolPack/Scripts/Spinner.cs"], package.ScriptPaths);
    }

    [Fact]
    public void EditorLogOfAnotherProjectIsNotDiagnosed()
    {
        // The log names a different project folder, so the service stops at OtherProjectLog and
        // reports no errors from it.
        var (project, options) = UnityProject(Cs0246Line, logProjectPath: Path.Combine(_root, "SomeoneElse"));

        var report = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([])).DiagnoseProject(project, options);

        Assert.Equal(ProjectLogStatus.OtherProjectLog, report.Status);
        Assert.Empty(report.UnrecognizedErrors);
    }

    [Fact]
    public void LogWithoutErrorsGivesTheCleanStatus()
    {
        // Neither line matches an error pattern, so the report says NoErrorsFound and offers no
        // actions.
        var (project, options) = UnityProject("Refreshing native plugins compatible for Editor in 12.3 ms, found 0 plugins.\nCompilation finished: 0 errors");

        var report = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([])).DiagnoseProject(project, options);

        Assert.Equal(ProjectLogStatus.NoErrorsFound, report.Status);
        Assert.False(report.HasActionableIssues);
    }

    [Fact]
    public void FixRoundAdvancesOnlyOnceTheRefreshedLogIsClean()
    {
        var (project, options) = UnityProject(Cs0246Line);
        var service = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([]));
        var rounds = Path.Combine(_root, "rounds");
        var before = service.DiagnoseProject(project, options);
        // The first evaluation stores the failing state. RecordFixApplied then marks that a fix
        // with this name was tried in round 1.
        ErrorDoctorRoundStore.EvaluateReport(project.Path, before, rootOverride: rounds);
        ErrorDoctorRoundStore.RecordFixApplied(project.Path, "移出报错脚本", before, rounds);

        // The log has not changed, so the same error is still present. The round waits for a
        // recheck and stays at 1.
        var stillFailing = ErrorDoctorRoundStore.EvaluateReport(project.Path, service.DiagnoseProject(project, options), rootOverride: rounds);

        Assert.True(stillFailing.AwaitingRecheck);
        Assert.Equal(1, stillFailing.RoundNumber);

        // The replacement log keeps the -projectPath line, so it still belongs to the project, and
        // it reports 0 errors.
        Write("editor-logs/Editor.log", $"\"Unity.exe\" -projectPath \"{project.Path}\"\nCompilation finished: 0 errors\n");
        // A clean log after a recorded fix advances to round 2. The history holds the finished
        // round with the one fix name.
        var clean = ErrorDoctorRoundStore.EvaluateReport(project.Path, service.DiagnoseProject(project, options), rootOverride: rounds);

        Assert.True(clean.JustAdvancedRound);
        Assert.Equal(2, clean.RoundNumber);
        Assert.Equal(["移出报错脚本"], Assert.Single(clean.History).AppliedFixes);
    }

    [Fact]
    public void MovingThePackageScriptsOutAndRestoringPutsThemBack()
    {
        var (project, options) = UnityProject(Cs0246Line);
        var records = new[] { CoolPackImport(project) };
        var report = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([]))
            .DiagnoseProject(project, options, importRecordsOverride: records);
        // The move fallback needs a package found through the import records, as in the first
        // test.
        var package = Assert.Single(ErrorDoctorFallbackService.Analyze(project, report, null, records, NoEditors).Packages);
        var script = Path.Combine(project.Path, "Assets", "CoolPack", "Scripts", "Spinner.cs");
        var original = File.ReadAllText(script);
        var bin = new FolderRecycleBin(Path.Combine(_root, "bin"));

        // The plan lists only script candidates, so the moved count is 1. Rock.fbx stays in
        // Assets/CoolPack/Models.
        var plan = ErrorDoctorFallbackService.PlanMovePackageScriptsOut(project, package);
        var moved = ErrorDoctorFallbackService.ApplyMoveScriptsFallback(
            project, "移出 Cool Pack 的代码", plan.Candidates.Select(c => c.RelativePath).ToList(), bin);

        Assert.Equal(1, moved.Removed);
        Assert.False(File.Exists(script));
        Assert.True(File.Exists(Path.Combine(project.Path, "Assets", "CoolPack", "Models", "Rock.fbx")));
        // The move is recorded as an open fix backup of the project, and that record drives the
        // restore below.
        Assert.Contains(ErrorDoctorFixService.ListOpenFixBackups(project.Path), r => r.Id == moved.Record.Id);

        // Restoring takes the script back out of the bin folder to its old path with identical
        // content.
        var restored = ErrorDoctorFixService.RestoreBackup(moved.Record, bin);

        Assert.True(restored.RestoreResult.Succeeded);
        Assert.Equal(original, File.ReadAllText(script));
    }

    [Fact]
    public void FallbackDoesNotOfferTheProjectsOwnScriptsFolder()
    {
        // Two CS0246 errors: one in Cool Pack and one in the project's own
        // Assets/Scripts/Player.cs. No import records are passed here.
        var (project, options) = UnityProject(Cs0246Line + "\n" + Cs0246Line.Replace("CoolPack/Scripts/Spinner", "Scripts/Player"));
        Write("Demo/Assets/Scripts/Player.cs", "using DG.Tweening;\npublic class Player { }\n");
        var report = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([])).DiagnoseProject(project, options);
        // The report does attribute a group to Assets/Scripts, yet the fallback offers only
        // Assets/CoolPack, so the project's own script folder is never proposed for moving.
        Assert.Contains(report.AttributedPackages, g => g.AssetFolder == "Assets/Scripts");

        var package = Assert.Single(ErrorDoctorFallbackService.Analyze(project, report, editorsOverride: NoEditors).Packages);

        Assert.Equal("Assets/CoolPack", package.AssetFolder);
    }

    [Fact]
    public void MissingUePluginNamedInTheLogIsDisabledWithABackupThatRestores()
    {
        var project = new GameProject { Name = "Shooter", Engine = "unreal", Path = Path.Combine(_root, "Shooter") };
        // The .uproject enables two plugins. Only FancyWeather is named as failing in the
        // project's Saved/Logs log.
        var uproject = Write("Shooter/Shooter.uproject",
            "{\n\t\"FileVersion\": 3,\n\t\"EngineAssociation\": \"5.3\",\n\t\"Plugins\": [\n"
            + "\t\t{ \"Name\": \"FancyWeather\", \"Enabled\": true },\n\t\t{ \"Name\": \"Paper2D\", \"Enabled\": true }\n\t]\n}\n");
        Write("Shooter/Saved/Logs/Shooter.log",
            "LogPluginManager: Error: Plugin 'FancyWeather' failed to load because module 'FancyWeather' could not be found.\n");
        var original = File.ReadAllText(uproject);

        var report = new ProjectLogDiagnosticService(new ErrorDoctorMatcher([]))
            .DiagnoseProject(project, new LogLocatorOptions { EditorsOverride = NoEditors });
        Assert.Contains(report.UnrecognizedErrors, e => e.Text.Contains("FancyWeather"));

        var plan = ErrorDoctorFixService.PlanUeDisablePlugins(project, null, NoEditors);
        // Only the plugin named in the failing log line is preselected. Paper2D is listed but not
        // selected by default.
        var missing = Assert.Single(plan.Plugins, p => p.IsSelectedByDefault);
        Assert.Equal("FancyWeather", missing.Name);

        // The edit built from the plan disables just the chosen name, and a new plan afterwards
        // lists only Paper2D.
        var applied = ErrorDoctorFixService.Apply(project.Path, ErrorDoctorFixService.BuildUeDisablePluginsEdit(plan, [missing.Name]));

        Assert.True(applied.Succeeded);
        var after = ErrorDoctorFixService.PlanUeDisablePlugins(project, null, NoEditors);
        Assert.Equal(["Paper2D"], after.Plugins.Select(p => p.Name));
        // Restoring the recorded backup gives back the .uproject byte for byte, including its tabs
        // and layout.
        Assert.True(ErrorDoctorFixService.RestoreBackup(applied.Record!, new FolderRecycleBin(Path.Combine(_root, "bin"))).RestoreResult.Succeeded);
        Assert.Equal(original, File.ReadAllText(uproject));
    }

    [Fact]
    public void EngineAssociationIsSwitchedToAnInstalledEngine()
    {
        var project = new GameProject { Name = "Shooter", Engine = "unreal", Path = Path.Combine(_root, "Shooter") };
        // The project asks for 5.1, but only a 5.4 Unreal editor is installed, so exactly one
        // switch option is offered.
        var uproject = Write("Shooter/Shooter.uproject", "{\n\t\"FileVersion\": 3,\n\t\"EngineAssociation\": \"5.1\"\n}\n");
        var editors = new InstalledEditors([], [new InstalledEditor("unreal", "5.4", Path.Combine(_root, "UE_5.4", "UnrealEditor.exe"))]);

        var plan = ErrorDoctorFixService.PlanUeEngineAssociation(project, editors);
        var option = Assert.Single(plan.Options);
        var applied = ErrorDoctorFixService.Apply(project.Path, ErrorDoctorFixService.BuildUeEngineAssociationEdit(plan, option.VersionKey));

        Assert.True(applied.Succeeded);
        Assert.Equal("5.4", applied.UpdatedUeAssociation);
        // The rewritten value keeps the "Key": "Value" spacing of the original JSON text.
        Assert.Contains("\"EngineAssociation\": \"5.4\"", File.ReadAllText(uproject));
    }

    [Fact]
    public void PackageCacheAndItsIndexGoToTheRecycleBin()
    {
        var project = new GameProject { Name = "Demo", Engine = "unity", Path = Path.Combine(_root, "Demo") };
        // The cache file holds 5 bytes and index.json holds 2, which gives the 7 freed bytes
        // asserted below.
        Write("Demo/Library/PackageCache/com.unity.x@1.0/a.cs", "12345");
        Write("Demo/Library/PackageManager/index.json", "{}");
        var bin = new FolderRecycleBin(Path.Combine(_root, "bin"));

        var plan = ErrorDoctorFixService.PlanDeleteUnityCacheFolder(project, UnityCacheFixTarget.PackageCache, bin);
        // Applying the PackageCache target also recycles Library/PackageManager, where the package
        // index lives, so both folders are gone afterwards.
        var result = ErrorDoctorFixService.ApplyDeleteUnityCacheFolder(project, plan, bin, _ => null);

        Assert.True(result.Succeeded);
        Assert.Equal(7, result.FreedBytes);
        Assert.False(Directory.Exists(Path.Combine(project.Path, "Library", "PackageCache")));
        Assert.False(Directory.Exists(Path.Combine(project.Path, "Library", "PackageManager")));
    }

    [Fact]
    public void TextEditIsRefusedWhenTheFileChangedAfterThePreview()
    {
        var project = new GameProject { Name = "Demo", Engine = "unity", Path = Path.Combine(_root, "Demo") };
        var settings = Write("Demo/ProjectSettings/ProjectSettings.asset",
            "%YAML 1.1\nPlayerSettings:\n  activeInputHandler: 1\n  companyName: Demo\n");
        // The plan is built from the settings text as it is now, with activeInputHandler: 1.
        var plan = ErrorDoctorFixService.PlanSetActiveInputBoth(project);
        // Changing the file after the preview makes the plan stale. Apply refuses it, keeps no
        // backup record and leaves the value at 1.
        File.AppendAllText(settings, "  productName: Changed\n");

        var refused = ErrorDoctorFixService.Apply(project.Path, plan);

        Assert.True(refused.ChangedSincePlan);
        Assert.Null(refused.Record);
        Assert.Contains("activeInputHandler: 1", File.ReadAllText(settings));

        // A plan built from the current text applies and sets the value to 2.
        var applied = ErrorDoctorFixService.Apply(project.Path, ErrorDoctorFixService.PlanSetActiveInputBoth(project));

        Assert.True(applied.Succeeded);
        Assert.Contains("activeInputHandler: 2", File.ReadAllText(settings));
    }

    [Fact]
    public void LibraryThatLinksOutsideTheProjectIsNotDeleted()
    {
        var project = new GameProject { Name = "Demo", Engine = "unity", Path = Path.Combine(_root, "Demo") };
        Write("elsewhere/keep.txt", "not the project's");
        Directory.CreateDirectory(project.Path);
        // Library is a symbolic link to a folder outside the project, so deleting through it would
        // reach files the project does not own.
        Directory.CreateSymbolicLink(Path.Combine(project.Path, "Library"), Path.Combine(_root, "elsewhere"));

        var plan = ErrorDoctorFixService.PlanDeleteUnityCacheFolder(project, UnityCacheFixTarget.Library, new FolderRecycleBin(Path.Combine(_root, "bin")));

        // The plan refuses to apply, and the file behind the link stays untouched.
        Assert.False(plan.CanApply);
        Assert.True(File.Exists(Path.Combine(_root, "elsewhere", "keep.txt")));
    }

    [Fact]
    public void PastedErrorWithoutCatalogueRulesGetsTheUnityFallbackSteps()
    {
        // With an empty rule catalogue nothing matches, so the matcher gives Unity fallback steps
        // instead of a rule-based answer.
        var result = new ErrorDoctorMatcher([]).Diagnose(Cs0246Line);

        Assert.True(result.UsedFallback);
        Assert.Contains("Unity", result.FallbackTitle);
        Assert.NotEmpty(result.FallbackSteps);
    }

    /// <summary>
    /// Writes a small Unity project and an Editor.log whose command line names logProjectPath, or
    /// the project itself when none is given. The options point the log locator at that log folder
    /// and use no installed editors.
    /// </summary>
    private (GameProject Project, LogLocatorOptions Options) UnityProject(string logBody, string? logProjectPath = null)
    {
        var project = new GameProject { Name = "Demo", Engine = "unity", Path = Path.Combine(_root, "Demo") };
        Write("Demo/ProjectSettings/ProjectVersion.txt", "m_EditorVersion: 2022.3.10f1\n");
        Write("Demo/Assets/CoolPack/Scripts/Spinner.cs", "using DG.Tweening;\npublic class Spinner { }\n");
        Write("Demo/Assets/CoolPack/Models/Rock.fbx", "fbx");
        Write("editor-logs/Editor.log",
            $"Command line arguments:\n\"Unity.exe\" -projectPath \"{logProjectPath ?? project.Path}\" -useHub\n{logBody}\n");
        return (project, new LogLocatorOptions { UnityEditorLogDir = Path.Combine(_root, "editor-logs"), EditorsOverride = NoEditors });
    }

    /// <summary>
    /// An import record that claims both Cool Pack files and creates the Assets/CoolPack folder.
    /// Attribution and the fallback's package folder come from this record.
    /// </summary>
    private static ImportBackupRecord CoolPackImport(GameProject project) => new()
    {
        Id = "20260101-120000-Demo",
        Kind = ImportBackupKinds.Import,
        ProjectPath = project.Path,
        PackageTitle = "Cool Pack",
        CreatedAt = DateTime.Now,
        NewPaths = ["Assets/CoolPack/Scripts/Spinner.cs", "Assets/CoolPack/Models/Rock.fbx"],
        CreatedFolders = ["Assets/CoolPack"],
    };

    /// <summary>
    /// Writes a file under the test root from a forward-slash relative path, creating parent
    /// folders, and returns its full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Test stand-in for the Windows recycle bin: moves the item into a folder.</summary>
    private sealed class FolderRecycleBin(string folder) : IRecycleBin
    {
        /// <summary>
        /// Raises no objection for any path or size, so plans never block on the bin.
        /// </summary>
        public string? CheckCanRecycle(string path, long sizeBytes) => null;

        public RecycleResult Recycle(string path)
        {
            Directory.CreateDirectory(folder);
            // The GUID prefix keeps items with the same name apart inside one bin folder. Moving
            // instead of copying makes the source vanish, so a later restore has to put it back.
            var target = Path.Combine(folder, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(path));
            if (Directory.Exists(path)) Directory.Move(path, target);
            else File.Move(path, target);
            return new RecycleResult(RecycleStatus.Recycled);
        }
    }
}
