/*
 * Tests the charset tooling end to end. Scan walks a temp tree and splits project hanzi from other
 * characters, leaving out comments, a cache folder and binary files. Compose merges a scan result
 * with the built-in 3500 common list, custom text and ASCII under a sort mode. LookupCharacters
 * reports, for each character, whether it is included and where it came from. ExportAsync writes
 * the text and either backs up an existing file or writes beside it under a new name.
 */
using System.Text;
using BraroLio.Core.Data;
using BraroLio.Core.TextTools;

namespace BraroLio.Core.Tests;

[Collection("AppDataPaths")] // AppDataPaths.UseRoot is process-wide: tests that set it do not run side by side
public sealed class TmpCharsetTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tmpcharset_").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates any missing parent folders and writes UTF-8. It returns the full path, which the
    /// lookup test passes straight to Scan as a single-file source.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, Encoding.UTF8);
        return path;
    }

    [Fact]
    public void Common3500ResourceHoldsTheFirstLevelList()
    {
        var text = CommonChineseCharacters.Common3500;
        // Counts runes rather than chars, so the 3500 check still holds if a character lies
        // outside the BMP.
        Assert.Equal(3500, text.EnumerateRunes().Count());
        Assert.StartsWith("一乙二十丁", text);
        Assert.EndsWith("罐矗", text);
    }

    [Fact]
    public void ScanCollectsUsedCharactersAndSkipsCommentsCachesAndBinaries()
    {
        Write("Assets/Ui.cs", "// 注释里的鑫不算\nvar s = \"开始游戏\"; /* 犇也不算 */ var url = \"http://x\";");
        Write("Assets/items.json", "{\"name\":\"龘之剑\"}");
        Write("Assets/readme.txt", "开始 ①");
        // The Library folder is expected to be skipped as a whole (SkippedDirectoryCount 1), so 淼
        // never reaches the result.
        Write("Library/cache.txt", "淼");
        // A file containing a zero byte, expected to be counted in SkippedBinaryCount rather than
        // scanned.
        File.WriteAllBytes(Path.Combine(_root, "Assets", "blob.asset"), [0x41, 0x00, 0x42]);

        var result = TmpCharsetProcessor.Scan(new TmpCharsetScanOptions { SourcePaths = [_root] }, null, CancellationToken.None);

        // 开始 occurs in both Ui.cs and readme.txt but is expected only once, so ProjectHanzi holds
        // each character a single time. Order() makes the check independent of scan order.
        Assert.Equal("开始游戏龘之剑".Order(), result.ProjectHanzi.Order());
        Assert.DoesNotContain("鑫", result.ProjectHanzi);
        Assert.DoesNotContain("犇", result.ProjectHanzi);
        Assert.DoesNotContain("淼", result.ProjectHanzi);
        Assert.Contains("①", result.ProjectOtherChars);
        // Three files are scanned: Ui.cs, items.json and readme.txt. cache.txt sits in the skipped
        // folder and blob.asset is binary.
        Assert.Equal(3, result.ScannedFileCount);
        Assert.Equal(1, result.SkippedBinaryCount);
        Assert.Equal(1, result.SkippedDirectoryCount);
        var top = Assert.Single(result.TopFiles);
        Assert.EndsWith("items.json", top.FullPath);
        // The preview for items.json is expected to hold 龘 alone, not 之 or 剑; 龘 is also the
        // character that Compose later counts as a project extra.
        Assert.Equal("龘", top.ExtraPreview);
        // The map is keyed by code point, so ConvertToUtf32 turns the character into its key.
        Assert.Contains("items.json", result.CharFirstSourceMap[char.ConvertToUtf32("龘", 0)]);
    }

    [Fact]
    public void ScanStopsWhenCancelled()
    {
        Write("a.txt", "开始");
        using var cts = new CancellationTokenSource();
        // The token is cancelled before Scan starts, so no file is read, and the cancellation is
        // reported in the result rather than thrown.
        cts.Cancel();

        var result = TmpCharsetProcessor.Scan(new TmpCharsetScanOptions { SourcePaths = [_root] }, null, cts.Token);

        Assert.True(result.WasCancelled);
        Assert.Equal(0, result.ScannedFileCount);
    }

    [Fact]
    public void ComposeOrdersCommonCharactersFirstOrByCodePoint()
    {
        // A hand-built scan result keeps Compose independent of the file system.
        var scan = new TmpCharsetScanResult { ProjectHanzi = "龘开", ProjectOtherChars = "①" };

        var commonFirst = TmpCharsetProcessor.Compose(scan, new TmpCharsetComposeOptions
        {
            SortMode = TmpCharsetSortMode.CommonFirst3500,
            CustomText = "A犇",
        });

        // The common list comes first, unchanged. 开 is already in it and counts as matched, not
        // extra. 龘 starts the tail and 犇 ends it. A is not counted as a custom extra, and ① stays
        // out because other symbols were not asked for here.
        Assert.StartsWith(CommonChineseCharacters.Common3500, commonFirst.FinalText);
        var tail = commonFirst.FinalText[CommonChineseCharacters.Common3500.Length..];
        Assert.StartsWith("龘", tail);
        Assert.EndsWith("犇", tail);
        Assert.Equal(3500, commonFirst.Common3500Count);
        Assert.Equal(1, commonFirst.ProjectMatchedHanziCount);
        Assert.Equal(1, commonFirst.ProjectExtraHanziCount);
        Assert.Equal("龘", commonFirst.ProjectExtraHanzi);
        Assert.Equal(1, commonFirst.CustomExtraCount);
        Assert.Equal(95, commonFirst.AsciiCount);
        Assert.DoesNotContain("①", commonFirst.FinalText);
        // TotalCharCount must equal the rune count of the final text.
        Assert.Equal(commonFirst.TotalCharCount, commonFirst.FinalText.EnumerateRunes().Count());

        // With the common list off and other symbols on, the text holds only the scanned and ASCII
        // characters, sorted by ascending code point.
        var byCodePoint = TmpCharsetProcessor.Compose(scan, new TmpCharsetComposeOptions
        {
            IncludeCommon3500 = false,
            IncludeProjectOtherSymbols = true,
            SortMode = TmpCharsetSortMode.CodePointOrder,
        });
        var values = byCodePoint.FinalText.EnumerateRunes().Select(r => r.Value).ToList();
        Assert.Equal(values.Order(), values);
        Assert.Contains("①", byCodePoint.FinalText);
        Assert.Contains("开", byCodePoint.FinalText);
        Assert.Equal(0, byCodePoint.Common3500Count);
    }

    [Fact]
    public void LookupTellsWhereEachCharacterComesFrom()
    {
        var scan = TmpCharsetProcessor.Scan(new TmpCharsetScanOptions { SourcePaths = [Write("lines.txt", "龘")] }, null, CancellationToken.None);

        // The input contains 开 twice. The result keeps first-seen order with duplicates removed; 开
        // is included through the default common list, 龘 through the scanned file, and 犇 is not
        // included.
        var items = TmpCharsetProcessor.LookupCharacters("开龘犇开", scan, new TmpCharsetComposeOptions()).ToList();

        Assert.Equal(["开", "龘", "犇"], items.Select(i => i.CharText));
        Assert.Equal([true, true, false], items.Select(i => i.IsIncluded));
        Assert.Contains("lines.txt", items[1].SourceLabel);
    }

    [Fact]
    public async Task ExportWritesTheFileAndBacksUpTheOldOne()
    {
        // Points app data at the temp root so the backup batch is written there and deleted with
        // it.
        AppDataPaths.UseRoot(Path.Combine(_root, "data"));
        var target = Write("out/charset.txt", "旧内容");

        var overwritten = await TmpCharsetProcessor.ExportAsync(target, "新字符", overwriteWithBackup: true, CancellationToken.None);

        Assert.True(overwritten.Succeeded);
        Assert.True(overwritten.OverwroteExisting);
        Assert.Equal("新字符", File.ReadAllText(target));
        // Counts characters, not bytes: three characters even though UTF-8 needs more bytes.
        Assert.Equal(3, overwritten.WrittenCharCount);
        var entry = Assert.Single(overwritten.BackupBatch.Entries);
        Assert.Equal("旧内容", File.ReadAllText(Path.Combine(overwritten.BackupBatch.BatchDirectory, entry.BackupRelativePath)));

        // Without overwrite the existing file is left as it was, the new text goes to a name with
        // " (1)" added before the extension, and no backup is made.
        var kept = await TmpCharsetProcessor.ExportAsync(target, "另存", overwriteWithBackup: false, CancellationToken.None);

        Assert.True(kept.Succeeded);
        Assert.Equal(Path.Combine(_root, "out", "charset (1).txt"), kept.OutputPath);
        Assert.Equal("新字符", File.ReadAllText(target));
        Assert.Null(kept.BackupBatch);
    }
}
