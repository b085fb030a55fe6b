/*
 * Runs the asset library end to end against a real SQLite database and real files under a
 * temporary folder for each test instance. Each test builds Unity-style folders or archives on
 * disk and analyses them with AssetIntakeService. It saves the results through AssetLibraryStore
 * and reads them back, often through a second store on the same data folder, so the assertions
 * check what actually persisted. The folder is created in the constructor and deleted in Dispose.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using BraroLio.Core.Analysis;
using BraroLio.Core.Data;
using BraroLio.Core.Library;
using BraroLio.Core.Models;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Tests;

public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// The fixture's only material references this shader GUID, and the first test expects "urp"
    /// from PipelineSource.Materials, so the value must remain one the analyzer maps to that
    /// pipeline.
    /// </summary>
    private const string UrpLitGuid = "933532a4fcc9baf4fa0491de14d08ed7";
    /// <summary>
    /// xUnit builds a new instance for every test, so the random suffix gives each test its own
    /// database and files.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "brarolio-lib-" + Guid.NewGuid().ToString("N"));

    public LibraryTests() => Directory.CreateDirectory(_temp);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open; clearing them first lets the
        // recursive delete remove the data folder.
        SqliteConnection.ClearAllPools();
        // Only an IOException from cleanup is swallowed, so a leftover temp folder does not turn a
        // passing test into a failure.
        try { Directory.Delete(_temp, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call opens a new LocalDatabase on the same path, which is how the tests prove that
    /// state survives a reload.
    /// </summary>
    private AssetLibraryStore NewStore() => new(new LocalDatabase(Path.Combine(_temp, "data")));

    private string UnityFolder(string name)
    {
        // The folder name becomes the expected card title, for example "Forest Trees" or "Rocks
        // 100".
        var root = Path.Combine(_temp, "incoming", name);
        Directory.CreateDirectory(Path.Combine(root, "Assets", "Materials"));
        Directory.CreateDirectory(Path.Combine(root, "Assets", "Models"));
        Directory.CreateDirectory(Path.Combine(root, "ProjectSettings"));
        File.WriteAllText(Path.Combine(root, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: 2022.3.10f1\n");
        // The doubled braces escape to single literal braces, producing the YAML line "m_Shader:
        // {fileID: 4800000, guid: …, type: 3}".
        File.WriteAllText(Path.Combine(root, "Assets", "Materials", "Bark.mat"),
            $"Material:\n  m_Shader: {{fileID: 4800000, guid: {UrpLitGuid}, type: 3}}\n");
        // Two .fbx files give the card a model, which is what HasModel asserts.
        File.WriteAllBytes(Path.Combine(root, "Assets", "Models", "Tree.fbx"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(root, "Assets", "Models", "Pine.fbx"), [4, 5, 6]);
        return root;
    }

    private static async Task<LibraryEntry> IntakeAsync(AssetLibraryStore store, string path)
    {
        // Assert.Single fails the test if analysis splits the path into zero or several items.
        var result = await new AssetIntakeService().AnalyzeAsync(path);
        var item = Assert.Single(result.Items);
        // No previews are passed, and null! stands for "no existing entry", so the item is saved
        // as a new card.
        await store.SaveAnalyzedAsync(item.Card, item.Extras, [], null!);
        // Looks the card up by the id held on item.Card after saving, because the store may
        // contain cards from earlier intakes.
        return (await store.LoadAsync()).Single(entry => entry.Card.Id == item.Card.Id);
    }

    [Fact]
    public async Task FolderIntakeDetectsEngineVersionAndPipeline()
    {
        var store = NewStore();
        var entry = await IntakeAsync(store, UnityFolder("Forest Trees"));

        Assert.Equal("Unity", entry.Card.SoftwareType);
        Assert.Equal("2022.3.10f1", entry.Card.SoftwareVersion);
        Assert.Equal("urp", entry.Extras.RenderPipeline);
        Assert.Equal(PipelineSource.Materials, entry.Extras.PipelineSource);
        Assert.True(entry.Card.HasModel);

        var unity6 = UnityFolder("Rocks 100");
        // Overwrites the version file with a Unity 6 style string to check that a six-digit major
        // version is read verbatim.
        File.WriteAllText(Path.Combine(unity6, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: 6000.0.100f1\n");
        var card = (await IntakeAsync(store, unity6)).Card;
        Assert.Equal(("6000.0.100f1", "Rocks 100"), (card.SoftwareVersion, card.Title));
    }

    [Fact]
    public async Task UnityPackageIntakeReadsItsPathnames()
    {
        // A .unitypackage is a gzip-compressed tar in which each asset is a directory holding a
        // "pathname" entry and an "asset" entry.
        var package = Path.Combine(_temp, "Rocks.unitypackage");
        using (var file = File.Create(package))
        using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
        using (var tar = new TarWriter(gzip))
        {
            void Add(string name, string text)
            {
                // PaxTarEntry writes the in-memory text as the body of a regular file entry.
                var entry = new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) };
                tar.WriteEntry(entry);
            }

            // This pathname has a second line after the path; the test still expects two files in
            // total.
            Add("a1/pathname", "Assets/Rocks/Rock.fbx\n00");
            Add("a1/asset", "model");
            Add("b2/pathname", "Assets/Rocks/Rock.prefab");
            Add("b2/asset", "prefab");
        }

        var entry = await IntakeAsync(NewStore(), package);

        Assert.Equal("Unity", entry.Card.SoftwareType);
        // Two files come from the two asset directories, a1 and b2.
        Assert.Equal(2, entry.Card.FileCount);
        Assert.Equal("Rocks", entry.Card.Title);
    }

    [Fact]
    public async Task SearchFindsACardByTagAndBySynonym()
    {
        var entry = await IntakeAsync(NewStore(), UnityFolder("Tree Pack"));
        Assert.Contains("tree", entry.Card.EnTags, StringComparer.OrdinalIgnoreCase);
        // Whichever Chinese tag comes first is used, so the test does not depend on a particular
        // translation.
        var zh = entry.Card.ZhTags.First();

        Assert.Single(AssetSearchScorer.Search([entry.Card], "tree"));
        Assert.Single(AssetSearchScorer.Search([entry.Card], zh));
        // Checks that the Chinese tag expands back to the English synonym, so both languages reach
        // the same card.
        Assert.Contains("tree", AssetAnalyzer.ExpandSearchTerms(zh), StringComparer.OrdinalIgnoreCase);
        // An unrelated term must not match, which shows the scorer is not returning every card.
        Assert.Empty(AssetSearchScorer.Search([entry.Card], "spaceship"));
    }

    [Fact]
    public async Task FavouriteListsAndLinkedProjectSurviveAReload()
    {
        var store = NewStore();
        var first = await IntakeAsync(store, UnityFolder("One"));
        var second = await IntakeAsync(store, UnityFolder("Two"));
        await store.SetFavoriteAsync(first.Extras, true);
        var list = await store.CreateListAsync("RPG");
        // The renamed list contains non-ASCII characters, checking that Unicode text round-trips
        // through SQLite.
        await store.RenameAssetListAsync(list, "RPG 项目");
        // AddToListAsync returns how many cards were newly added: both the first time, and none
        // for the duplicate.
        Assert.Equal(2, await store.AddToListAsync(list, [first.Card.Id, second.Card.Id]));
        Assert.Equal(0, await store.AddToListAsync(list, [first.Card.Id]));
        // Passing the list removes the card from that list only; the card itself still loads in
        // the assertions below.
        await store.RemoveManyAsync([second.Card.Id], list);
        await store.SetListProjectAsync(list, "project-1");

        var reloaded = NewStore();
        var loaded = Assert.Single(await reloaded.LoadListsAsync());
        Assert.Equal("RPG 项目", loaded.Name);
        Assert.Equal("project-1", loaded.ProjectId);
        Assert.Equal([first.Card.Id], loaded.CardIds);
        var entries = await reloaded.LoadAsync();
        Assert.True(entries.Single(e => e.Card.Id == first.Card.Id).Extras.IsFavorite);
        Assert.False(entries.Single(e => e.Card.Id == second.Card.Id).Extras.IsFavorite);
    }

    [Fact]
    public async Task WatchedFolderReportsANewAssetOnce()
    {
        var watched = Path.Combine(_temp, "Downloads");
        Directory.CreateDirectory(watched);
        var folders = new WatchedFolderStore(Path.Combine(_temp, "data", WatchedFolderStore.DataFileName));
        Assert.Equal(WatchedFolderAddResult.Added, folders.Add(watched, []));
        // A path under an already watched folder is rejected as InsideWatched rather than added.
        Assert.Equal(WatchedFolderAddResult.InsideWatched, folders.Add(Path.Combine(watched, "sub"), []));
        var package = Path.Combine(watched, "Rocks.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            // The zip entry is opened and disposed immediately, leaving an empty Rock.fbx inside a
            // Rocks folder.
            zip.CreateEntry("Rocks/Rock.fbx").Open().Dispose();
        }

        // As the monitor does: known means seen in this folder or already a library source.
        var store = NewStore();
        // The scan receives a fixed clock one minute ahead instead of the real time.
        var later = DateTime.UtcNow.AddMinutes(1);
        async Task<WatchedScanResult> ScanAsync(WatchedFolderStore from)
        {
            // The source index is rebuilt on every scan, so a package taken into the library after
            // the first scan counts as known.
            var index = new LibrarySourceIndex(await store.LoadSourcePathsAsync());
            var seen = from.SeenOf(watched);
            return WatchedFolderScanner.Scan(watched, path => seen.Contains(path) || index.Contains(path), nowUtc: later);
        }

        var first = await ScanAsync(folders);
        // Paths are compared after NormalizePath, so the expected values must be normalised the
        // same way.
        Assert.Equal([AssetIntakeService.NormalizePath(package)], first.New);
        await IntakeAsync(store, package);

        // Reopening the store from the same data file checks that the watched folder list was
        // written to disk.
        var reopened = new WatchedFolderStore(Path.Combine(_temp, "data", WatchedFolderStore.DataFileName));
        Assert.Equal([AssetIntakeService.NormalizePath(watched)], reopened.Folders);
        var second = await ScanAsync(reopened);
        Assert.Empty(second.New);
        // After intake, the zip is reported once as known and not again as new.
        Assert.Single(second.Known);
    }

    [Fact]
    public async Task CreditsForAListNameItsAssetsAndLicences()
    {
        var store = NewStore();
        var first = await IntakeAsync(store, UnityFolder("Castle Kit"));
        var second = await IntakeAsync(store, UnityFolder("Mine"));
        first.Extras.License = AssetLicenses.CcBy;
        first.Extras.LicenseAuthor = "Ada";
        await store.SaveLicenseAsync(first.Extras);
        // The second card is marked as the user's own, and the final assertion expects it to be
        // left out of the credits.
        second.Extras.License = AssetLicenses.Own;
        await store.SaveLicenseAsync(second.Extras);
        var list = await store.CreateListAsync("Game");
        await store.AddToListAsync(list, [first.Card.Id, second.Card.Id]);

        // The list and the entries are read through fresh stores, so the credits come from
        // persisted licence data.
        var members = (await NewStore().LoadListsAsync()).Single().CardIds;
        var credits = (await NewStore().LoadAsync())
            .Where(entry => members.Contains(entry.Card.Id))
            .Select(entry => new CreditsEntry(entry.Card.Id, entry.Card.Title, AssetLicenses.Effective(entry.Extras), entry.Extras.LicenseAuthor, entry.Extras.LicenseSource));
        var text = CreditsBuilder.Build(credits, CreditsLanguage.English);

        Assert.Contains("Castle Kit", text);
        Assert.Contains("Ada", text);
        Assert.Contains(AssetLicenses.Find(AssetLicenses.CcBy)!.CreditsName, text);
        Assert.DoesNotContain("Mine", text);
    }

    [Fact]
    public async Task ReidentifyingKeepsTheCardAndLeavesAHiddenPreviewOut()
    {
        var store = NewStore();
        var root = UnityFolder("Rocks");
        // Both images sit in the project's Assets folder and become the two previews asserted on
        // below.
        File.WriteAllBytes(Path.Combine(root, "Assets", "preview.png"), [1]);
        File.WriteAllBytes(Path.Combine(root, "Assets", "screenshot.png"), [2]);
        // As SaveIntakeItemAsync: the stored card, its hidden previews left out, the rest written
        // to its preview folder as AssetPreviewService does, then SaveAnalyzedAsync.
        async Task<LibraryEntry> IdentifyAsync()
        {
            var item = Assert.Single((await new AssetIntakeService().AnalyzeAsync(root)).Items);
            // On the first pass nothing is stored yet, so the preview folder is keyed by the new
            // card's id.
            var existing = (await store.LoadAsync()).SingleOrDefault();
            var folder = Directory.CreateDirectory(store.PreviewFolderFor(existing?.Card.Id ?? item.Card.Id)).FullName;
            var saved = AssetLibraryStore.WithoutHidden(item.Previews, existing?.Extras.HiddenPreviews ?? [])
                .Select((preview, index) =>
                {
                    // Previews are renamed by position, as 00.png and 01.png, after the hidden
                    // ones are removed.
                    var file = Path.Combine(folder, $"{index:D2}.png");
                    File.WriteAllBytes(file, preview.Data);
                    return new SavedPreview(file, preview.SourcePath, preview.Kind);
                }).ToList();
            await store.SaveAnalyzedAsync(item.Card, item.Extras, saved, existing!);
            return Assert.Single(await store.LoadAsync());
        }

        var first = await IdentifyAsync();
        first.Card.Note = "试过，能用";
        await store.UpdateInfoAsync(first.Card);
        await store.SaveVersionTestAsync(new VersionTest { AssetCardId = first.Card.Id, SoftwareType = "Unity", SoftwareVersion = "2022.3" });
        Assert.Equal(2, first.Images.Count);
        // Hiding the first image records it in the card's extras, so WithoutHidden drops it on the
        // next identification.
        await store.HidePreviewAsync(first.Images[0], first.Extras);

        var again = await IdentifyAsync();
        // Re-analysing the same folder must update the existing card, keeping its id, note and
        // version test.
        Assert.Equal(first.Card.Id, again.Card.Id);
        Assert.Equal("试过，能用", again.Card.Note);
        Assert.Single(again.VersionTests);
        // Only the caption of the preview that was not hidden should remain.
        Assert.Equal([first.Images[1].Caption], again.Images.Select(image => image.Caption));
    }

    [Fact]
    public async Task RemoveDeletesTheCardItsImagesAndListMembership()
    {
        var store = NewStore();
        var entry = await IntakeAsync(store, UnityFolder("Doomed"));
        var shot = Path.Combine(_temp, "shot.png");
        File.WriteAllBytes(shot, [1, 2]);
        // The screenshot is copied under the library, and the test expects that copy's ImagePath
        // to be deleted on removal.
        var image = await store.AddScreenshotAsync(entry.Card.Id, shot);
        var list = await store.CreateListAsync("L");
        await store.AddToListAsync(list, [entry.Card.Id]);
        Assert.Equal(1, (await store.GetStatsAsync()).Screenshots);

        await store.RemoveAsync(entry.Card.Id);

        Assert.Empty(await store.LoadAsync());
        Assert.False(File.Exists(image.ImagePath));
        Assert.Empty(await store.LoadSourcePathsAsync());
        // The list itself remains after removal; only its membership of the removed card is gone.
        Assert.Empty((await store.LoadListsAsync()).Single().CardIds);
        Assert.Equal(0, (await store.GetStatsAsync()).Assets);
    }
}
