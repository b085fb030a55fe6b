using BraroLio.Core.Cleanup;
using BraroLio.Core.Data;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

/// <summary>The backup store lives under the process-wide AppDataPaths root, set here per test.</summary>
public sealed class ImportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("import_").FullName;

    public ImportTests() => AppDataPaths.UseRoot(Path.Combine(_root, "data"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Moves what it is given into its own folder, as the Windows recycle bin would.</summary>
    private sealed class FolderRecycleBin(string binFolder) : IRecycleBin
    {
        /// <summary>
        /// The original paths are kept so a test can assert that nothing was recycled.
        /// </summary>
        public List<string> Recycled { get; } = [];

        public RecycleResult Recycle(string path)
        {
            Directory.CreateDirectory(binFolder);
            var destination = Path.Combine(binFolder, Guid.NewGuid().ToString("N"));
            if (Directory.Exists(path)) Directory.Move(path, destination);
            else File.Move(path, destination);
            Recycled.Add(path);
            return new RecycleResult(RecycleStatus.Recycled);
        }

        public string? CheckCanRecycle(string path, long sizeBytes) => null;
    }

    [Fact]
    public void RestoreLastImportPutsTheProjectBack()
    {
        var project = new UnityTestProject(_root);
        var game = ProjectInspector.Inspect(project.Root)!;
        var report = UnityImportChecker.Run(project.UpdatePackage(_root), project.Root);

        // The backup is taken before Unity writes into the project, so it holds the project's own
        // Shared.txt.
        var made = UnityImportService.Backup(report, game, "Pack");
        // What Unity then writes into the project.
        project.Write("Assets/Shared.txt", "theirs");
        project.Write("Assets/New.txt", "new");
        // A new file and its .meta did not exist before the import; restoring must remove both.
        project.Write("Assets/New.txt.meta", $"fileFormatVersion: 2\nguid: {UnityTestProject.NewGuid}\n");

        // The record is read back from disk, as the Projects page does.
        var record = Assert.Single(ImportBackupStore.List(project.Root));
        Assert.Equal((made.Id, "Pack", ImportBackupKinds.Import), (record.Id, record.PackageTitle, record.Kind));
        Assert.Contains("Assets/Shared.txt", record.BackedUpFiles);
        Assert.Empty(ImportBackupStore.FindMissingBackups(record));

        var bin = new FolderRecycleBin(Path.Combine(_root, "bin"));
        var result = ImportBackupStore.Restore(record, bin);

        Assert.True(result.Succeeded, string.Join("; ", result.Failures));
        Assert.Equal("mine", project.Read("Assets/Shared.txt"));
        Assert.False(project.Exists("Assets/New.txt"));
        Assert.False(project.Exists("Assets/New.txt.meta"));
        Assert.True(ImportBackupStore.Load(record.Folder)!.IsRestored);
        Assert.Equal(1, ImportBackupStore.Summarize().Count);
    }

    [Fact]
    public void FilesMovedAsideComeBackAfterTheProjectMoved()
    {
        var project = new UnityTestProject(_root);
        var record = ImportBackupStore.CreateForMoving(new ImportBackupRecord
        {
            Kind = ImportBackupKinds.PackageFallback,
            ProjectId = "p1",
            ProjectName = "Game",
            ProjectPath = project.Root,
        });
        // The file is moved out of its place into the record's folder, so it is gone from Assets.
        ImportBackupStore.MoveAside(record, "Assets/Shared.txt");
        ImportBackupStore.Save(record);
        Assert.False(project.Exists("Assets/Shared.txt"));
        // Unrestored files inside the project are never deleted by a clean-up.
        Assert.Equal(0, ImportBackupStore.DeleteAll());

        var moved = Path.Combine(_root, "Moved");
        Directory.Move(project.Root, moved);
        // Records are found by project id and rewritten to the new path; one record is moved.
        Assert.Equal(1, ImportBackupStore.MoveProject("p1", project.Root, moved));

        var reloaded = Assert.Single(ImportBackupStore.List(moved));
        // The moved-aside files moved along with the project, because they are kept inside it.
        Assert.StartsWith(moved + Path.DirectorySeparatorChar, reloaded.FilesFolder);
        var result = ImportBackupStore.Restore(reloaded, new FolderRecycleBin(Path.Combine(_root, "bin")));
        Assert.True(result.Succeeded, string.Join("; ", result.Failures));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(moved, "Assets", "Shared.txt")));
        // Once everything is restored, the folder holding moved files is removed.
        Assert.False(Directory.Exists(Path.Combine(moved, ImportBackupStore.UnityMovedRoot)));
    }

    [Fact]
    public void PruneKeepsTheNewestThreeWithinThirtyDays()
    {
        var project = new UnityTestProject(_root);
        var now = DateTime.Now;
        // Four backups of one project, made 4, 3, 2 and 1 hours ago.
        foreach (var hoursAgo in new[] { 4, 3, 2, 1 })
        {
            ImportBackupStore.Create(new ImportBackupRecord
            {
                ProjectPath = project.Root,
                ProjectName = "Game",
                CreatedAt = now.AddHours(-hoursAgo),
            }, ["Assets/Shared.txt"]);
        }

        // Only the three newest are listed, newest first; the fourth is already gone after
        // creation.
        Assert.Equal([1, 2, 3], ImportBackupStore.List(project.Root).Select(r => (int)Math.Round((now - r.CreatedAt).TotalHours)));
        // All three are within thirty days, so nothing is pruned.
        Assert.Equal(0, ImportBackupStore.Prune(now));
        Assert.Equal(3, ImportBackupStore.Prune(now.AddDays(31)));
        Assert.Empty(ImportBackupStore.List(project.Root));
    }

    [Fact]
    public void PathsThatLeaveTheProjectAreRefused()
    {
        var project = new UnityTestProject(_root);
        var top = ProjectPathGuard.UnityImportTopFolders;

        Assert.True(ProjectPathGuard.TryResolveSafeProjectPath(project.Root, "Assets\\Shared.txt", top, out var inside));
        Assert.Equal(Path.Combine(project.Root, "Assets", "Shared.txt"), inside);
        // ".." leading above the project root is refused.
        Assert.False(ProjectPathGuard.TryResolveSafeProjectPath(project.Root, "Assets/../../outside.txt", top, out _));
        // An absolute path outside the project is refused, even with an Assets folder in it.
        Assert.False(ProjectPathGuard.TryResolveSafeProjectPath(project.Root, Path.Combine(_root, "Assets", "x.txt"), top, out _));
        Assert.False(ProjectPathGuard.TryResolveSafeProjectPath(project.Root, "C:/Windows/x.txt", top, out _));
        // Library is not among the top folders an import may touch.
        Assert.False(ProjectPathGuard.TryResolveSafeProjectPath(project.Root, "Library/x.txt", top, out _));

        var outside = Directory.CreateDirectory(Path.Combine(_root, "outside")).FullName;
        try
        {
            Directory.CreateSymbolicLink(Path.Combine(project.Root, "Assets", "Link"), outside);
            // A link inside Assets that points outside is refused, even though the relative path
            // looks fine.
            Assert.False(ProjectPathGuard.TryResolveSafeProjectPath(project.Root, "Assets/Link/x.txt", top, out _));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Creating links needs a privilege on some Windows machines.
        }

        // A record holding an escaping path restores nothing at all.
        var record = ImportBackupStore.Create(new ImportBackupRecord { ProjectPath = project.Root, ProjectName = "Game" }, ["Assets/Shared.txt"]);
        // One escaping path makes the whole record fail: Shared.txt is not restored and nothing is
        // recycled.
        record.NewPaths.Add("Assets/../../outside");
        project.Write("Assets/Shared.txt", "changed");
        var bin = new FolderRecycleBin(Path.Combine(_root, "bin"));
        var result = ImportBackupStore.Restore(record, bin);
        Assert.False(result.Succeeded);
        Assert.Equal("changed", project.Read("Assets/Shared.txt"));
        Assert.Empty(bin.Recycled);
    }

    [Fact]
    public void OneFileWrittenTwoWaysIsBackedUpOnce()
    {
        var project = new UnityTestProject(_root);
        var game = ProjectInspector.Inspect(project.Root)!;
        var bin = new FolderRecycleBin(Path.Combine(_root, "bin"));

        // The double slash names the same file, so it is backed up and removed once, together with
        // its .meta.
        var removed = PipelineScripts.Remove(game, ["Assets/Shared.txt", "Assets//Shared.txt"], bin);

        Assert.Equal(["Assets/Shared.txt", "Assets/Shared.txt.meta"], removed.Record.BackedUpFiles);
        Assert.False(project.Exists("Assets/Shared.txt"));
        Assert.True(ImportBackupStore.Restore(removed.Record, bin).Succeeded);
        Assert.Equal("mine", project.Read("Assets/Shared.txt"));
    }

    [Fact]
    public void BackupSpaceAsksOnlyForLargeOrUnfittingBackups()
    {
        const long GiB = 1L << 30;
        BackupDecision Decide(long changedBytes, int count, long? free) =>
            ImportBackupSpace.Decide(changedBytes, count, changedBytes, "/backups", "/project", 0, _ => free).Decision;

        // Zero bytes are automatic even with zero free space.
        Assert.Equal(BackupDecision.Automatic, Decide(0, 0, 0));
        // Unknown free space (null) at exactly 1 GiB is still automatic.
        Assert.Equal(BackupDecision.Automatic, Decide(GiB, 3, null));
        // One byte over 1 GiB asks, however much space is free.
        Assert.Equal(BackupDecision.AskLarge, Decide(GiB + 1, 3, 100 * GiB));
        // 100 bytes do not fit in 1 GiB free, while 2 GiB is enough, so a margin beyond the bytes
        // themselves is required.
        Assert.Equal(BackupDecision.AskNoSpace, Decide(100, 3, GiB));
        Assert.Equal(BackupDecision.Automatic, Decide(100, 3, 2 * GiB));
    }
}
