/*
 * Tests the Unreal import flow against a temp project whose single asset, Content/Env/Rock.uasset,
 * holds "mine". UeImportChecker.Run reads a zip, maps its entries to project-relative target paths
 * and raises findings. UeImportService.Backup then records what is about to be overwritten, and
 * Copy writes the files. ImportBackupStore.Restore puts backed-up files back and removes newly
 * added ones through an IRecycleBin. Assets are synthetic byte arrays built by Asset with version
 * fields in their header, so the engine-version check is driven by the numbers each test passes.
 */
using System.IO.Compression;
using BraroLio.Core.Cleanup;
using BraroLio.Core.Data;
using BraroLio.Core.Import;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Tests;

public sealed class UeImportTests : IDisposable
{
    /// <summary>
    /// A fresh GUID keeps each instance's folder separate; the project, its backups and the zips
    /// all live under it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "brarolio-ue-" + Guid.NewGuid().ToString("N"));
    private readonly GameProject _project;

    public UeImportTests()
    {
        // Backups go under this data root, so they are removed together with _dir.
        AppDataPaths.UseRoot(Path.Combine(_dir, "data"));
        var root = Path.Combine(_dir, "Proj");
        Directory.CreateDirectory(Path.Combine(root, "Content", "Env"));
        // The 5.3 engine association is what asset header versions are checked against.
        File.WriteAllText(Path.Combine(root, "X.uproject"), "{ \"FileVersion\": 3, \"EngineAssociation\": \"5.3\" }");
        File.WriteAllBytes(Path.Combine(root, "Content", "Env", "Rock.uasset"), Asset(522, 1009, "mine"));
        _project = new GameProject { Name = "X", Path = root, Engine = "unreal" };
    }

    public void Dispose()
    {
        // An IOException is swallowed so a file still held open cannot fail teardown.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>UE 资产头：魔数、legacy -8、UE3 版本、UE4、UE5，后面跟内容。</summary>
    private static byte[] Asset(int ue4, int ue5, string body)
    {
        var head = new List<byte>();
        // unchecked is needed because the magic constant exceeds int.MaxValue. BitConverter writes
        // each of the six ints as 4 bytes in machine byte order, giving a 24-byte head before the
        // body.
        foreach (var value in new[] { unchecked((int)0x9E2A83C1), -8, 864, ue4, ue5, 0 })
        {
            head.AddRange(BitConverter.GetBytes(value));
        }
        head.AddRange(System.Text.Encoding.UTF8.GetBytes(body));
        return head.ToArray();
    }

    /// <summary>
    /// Opening a zip in Create mode fails if the file already exists, so tests that build two
    /// archives give them different names.
    /// </summary>
    private string Zip(params (string Name, byte[] Data)[] entries) => Zip("Pack.zip", entries);

    private string Zip(string fileName, params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(_dir, fileName);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            // Each entry stream is disposed before the next CreateEntry, because Create mode
            // allows only one open entry stream at a time.
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
        return path;
    }

    /// <summary>
    /// Deletes for real instead of recycling, and reports Recycled for every path. This lets
    /// Restore's removal of new files be checked on disk.
    /// </summary>
    private sealed class DeletingBin : IRecycleBin
    {
        public RecycleResult Recycle(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
            return new RecycleResult(RecycleStatus.Recycled);
        }

        public string? CheckCanRecycle(string path, long sizeBytes) => null;
    }

    [Fact]
    public void CheckImportAndRestore_ZipPack()
    {
        // The leading Pack/ folder is expected to be stripped so targets start at Content.
        // readme.txt, outside Content, does not appear in Entries.
        var zip = Zip(("Pack/Content/Env/Rock.uasset", Asset(522, 1009, "pack rock")),
            ("Pack/Content/Env/Trees/Oak.uasset", Asset(522, 1009, "oak")),
            ("Pack/readme.txt", "hi"u8.ToArray()));

        var report = UeImportChecker.Run(zip, _project);

        Assert.Equal(["Content/Env/Rock.uasset", "Content/Env/Trees/Oak.uasset"], report.Entries.Select(e => e.File.TargetPath));
        // Rock already exists in the project, so it counts as an overwrite; Oak is new.
        Assert.Equal(1, report.NewFileCount);
        Assert.Equal(1, report.OverwriteCount);
        Assert.Contains(report.Findings, f => f.Key == "overwrite" && f.Level == FindingLevel.Warning);
        Assert.Contains(report.Findings, f => f.Key == "engine-version" && f.Level == FindingLevel.Ok);
        Assert.Null(UeImportService.BlockReason(report, _project));

        // Backup must run before Copy, or the project's own Rock would be lost before it was
        // saved.
        var record = UeImportService.Backup(report, _project, "Pack");
        var result = UeImportService.Copy(report, record);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(2, result.Copied);
        var rock = Path.Combine(_project.Path, "Content", "Env", "Rock.uasset");
        var oak = Path.Combine(_project.Path, "Content", "Env", "Trees", "Oak.uasset");
        Assert.Equal(Asset(522, 1009, "pack rock"), File.ReadAllBytes(rock));
        Assert.True(File.Exists(oak));
        // Only the file that existed before is backed up; the new Oak is not.
        Assert.Equal(["Content/Env/Rock.uasset"], record.BackedUpFiles);

        var restored = ImportBackupStore.Restore(record, new DeletingBin());

        Assert.Empty(restored.Failures);
        Assert.Equal(Asset(522, 1009, "mine"), File.ReadAllBytes(rock));
        // Restore puts Rock back to "mine", deletes Oak and also removes the Trees folder that the
        // import created.
        Assert.False(Directory.Exists(Path.GetDirectoryName(oak)));
    }

    [Fact]
    public void Batch_LaterPackOverwritingEarlierOne_IsNotBackedUp()
    {
        // These zips have no top folder, so the entries map straight to Content paths.
        var firstReport = UeImportChecker.Run(Zip("A.zip", ("Content/Trees/Oak.uasset", Asset(522, 1009, "oak 1"))), _project);
        var secondReport = UeImportChecker.Run(Zip("B.zip", ("Content/Trees/Oak.uasset", Asset(522, 1009, "oak 2"))), _project);
        // Two packs writing one path overlap even when the files are the same size.
        var overlap = Assert.Single(ImportOverlaps.Find([ImportOverlaps.WritesOf(firstReport), ImportOverlaps.WritesOf(secondReport)]));
        // First and Second are positions in the list of writes; Count is the number of shared
        // target paths.
        Assert.Equal((0, 1, 1), (overlap.First, overlap.Second, overlap.Count));

        var record = UeImportService.Backup([firstReport, secondReport], _project, "2 个素材", "清单", ["A", "B"]);
        // The shared set tells the second Copy that Oak was written earlier in this batch. So the
        // pack's Oak is not backed up, BackedUpFiles stays empty, and Restore simply deletes the
        // file.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Assert.True(UeImportService.Copy(firstReport, record, null, default, written).Succeeded);
        Assert.True(UeImportService.Copy(secondReport, record, null, default, written).Succeeded);

        var oak = Path.Combine(_project.Path, "Content", "Trees", "Oak.uasset");
        Assert.Equal(Asset(522, 1009, "oak 2"), File.ReadAllBytes(oak));
        Assert.Empty(record.BackedUpFiles);

        var restored = ImportBackupStore.Restore(record, new DeletingBin());

        Assert.Empty(restored.Failures);
        Assert.False(File.Exists(oak));
    }

    [Fact]
    public void Check_RefusesEntryThatEscapes()
    {
        var zip = Zip(("Pack/Content/A.uasset", Asset(522, 1009, "a")),
            ("Pack/../../Evil.uasset", Asset(522, 1009, "evil")));

        // One escaping entry makes the whole check throw rather than skipping that entry, and the
        // message names the entry.
        var refused = Assert.Throws<ImportCheckException>(() => UeImportChecker.Run(zip, _project));
        Assert.Contains("Pack/../../Evil.uasset", refused.Message);
    }

    [Fact]
    public void NewerEngineAsset_CannotOpenAndBlocksImport()
    {
        // 1017 只有 UE 5.6 起才读得了，项目是 5.3。
        var zip = Zip(("Content/Props/Chair.uasset", Asset(522, 1017, "chair")));

        var report = UeImportChecker.Run(zip, _project);

        Assert.Equal("Content/Props/Chair.uasset", Assert.Single(report.Entries).File.TargetPath);
        Assert.Contains(report.Findings, f => f.Key == "engine-version" && f.Level == FindingLevel.Problem);
        // CannotOpen is expected to be true, and BlockReason turns that into a reason to stop the
        // import.
        Assert.True(UeImportService.CannotOpen(report));
        Assert.NotNull(UeImportService.BlockReason(report, _project));
    }
}
