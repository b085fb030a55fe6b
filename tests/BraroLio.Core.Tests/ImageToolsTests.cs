/*
 * Runs each image tool once on tiny TGA files written and read through ImageService, then checks
 * output paths, plan numbers and exact pixel bytes. Solid and ImagingTests.Gradient make the
 * inputs, WriteTga saves them, Source pairs a path with its inspected metadata as the processors
 * expect, and FirstPixel reads back RGB. Outputs are written next to the sources or into a folder
 * named in the options, all under one temporary directory per instance. Pixel buffers are handled
 * as 4 bytes per pixel in R, G, B, A order.
 */
using BraroLio.Core.Imaging;

namespace BraroLio.Core.Tests;

/// <summary>
/// One run per image tool on small TGA files. Steps that need an 8-bit resize or PNG/JPG encoding
/// go through WIC and run only on Windows; those tools are checked up to their plans here.
/// </summary>
public sealed class ImageToolsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "braro-tools-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One ImageService serves both the setup writes and the checks, so input and output go through
    /// the same TGA codec.
    /// </summary>
    private readonly ImageService _images = new();

    public ImageToolsTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string WriteTga(string relative, ImageBuffer image)
    {
        string path = Path.Combine(_dir, relative);
        // Always saves as TGA, because the tools are checked here on TGA input and output.
        _images.Save(image, path, new ImageSaveOptions { Format = ImageFileFormat.Tga });
        return path;
    }

    private static ImageBuffer Solid(int w, int h, byte r, byte g, byte b)
    {
        // The buffer is created without alpha but still holds 4 bytes per pixel, and every pixel's
        // fourth byte is set to 255.
        var img = ImageBuffer.Create8Bit(w, h, hasAlpha: false);
        var px = img.GetBytes8();
        for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 1], px[i + 2], px[i + 3]) = (r, g, b, 255);
        return img;
    }

    /// <summary>
    /// Processors take a path together with its metadata, so each file is inspected once here.
    /// </summary>
    private TextureSourceInfo Source(string path) => new(path, _images.Inspect(path));

    private (byte R, byte G, byte B) FirstPixel(string path)
    {
        // Only the first three bytes are returned. Alpha is left out so assertions compare colour
        // only.
        var px = _images.Load(path).GetReadOnlyBytes8();
        return (px[0], px[1], px[2]);
    }

    [Fact]
    public async Task Texture_batch_rewrites_sources_into_mirrored_output_folders()
    {
        string a = WriteTga(Path.Combine("src", "a", "wall.tga"), ImagingTests.Gradient(4, 4, hasAlpha: true, alpha: 90));
        string b = WriteTga(Path.Combine("src", "b", "wall.tga"), Solid(4, 4, 10, 20, 30));
        string outDir = Path.Combine(_dir, "out");
        // SkipUnchanged is off so identical TGA to TGA files are still rewritten. The empty suffix
        // keeps the file name, and the two wall.tga files land in out/a and out/b, mirroring their
        // subfolders under src.
        var options = new TextureBatchOptions
        {
            TargetFormat = TextureTargetFormat.Tga,
            SkipUnchanged = false,
            OutputDirectory = outDir,
            FileNameSuffix = "",
        };

        var result = await TextureBatchProcessor.ExecuteAsync(_images, [Source(a), Source(b)], options);

        Assert.Equal(2, result.SucceededCount);
        string outA = Path.Combine(outDir, "a", "wall.tga");
        // The gradient with alpha 90 must come back byte for byte, alpha included, which shows a
        // plain rewrite changes no pixel.
        Assert.Equal(_images.Load(a).GetReadOnlyBytes8().ToArray(), _images.Load(outA).GetReadOnlyBytes8().ToArray());
        Assert.Equal((10, 20, 30), FirstPixel(Path.Combine(outDir, "b", "wall.tga")));
    }

    [Fact]
    public void Texture_batch_plan_snaps_to_power_of_two_and_skips_unchanged_files()
    {
        // big.tga is never written. BuildPlan works from the given metadata alone, so a 300×200
        // entry can be planned without a file.
        string big = Path.Combine(_dir, "big.tga");
        string same = WriteTga("same.tga", Solid(2, 2, 1, 2, 3));
        var sources = new[]
        {
            new TextureSourceInfo(big, new ImageMetadata(300, 200, 8, 3, false, ImageFileFormat.Tga, 1000)),
            Source(same),
        };

        var plan = TextureBatchProcessor.BuildPlan(sources, new TextureBatchOptions { MaxEdge = 100, SnapToPowerOfTwo = true });

        // 300×200 scaled to a 100 edge is 100×67; snapping rounds each side down to 64.
        Assert.Equal((64, 64, true), (plan.Items[0].TargetWidth, plan.Items[0].TargetHeight, plan.Items[0].WillResize));
        // The 2×2 source already fits under the 100 edge, so the plan marks it skipped. This gives
        // one item to process and one to skip.
        Assert.True(plan.Items[1].WillSkip);
        Assert.Equal((1, 1), (plan.ProcessCount, plan.SkipCount));
    }

    [Fact]
    public async Task Normal_flip_inverts_green_only()
    {
        var img = Solid(2, 1, 128, 0, 255);
        // Byte 5 is the second pixel's green. Both pixels start as (128, 0, 255, 255) and the
        // second becomes (128, 200, 255, 255).
        img.GetBytes8()[5] = 200;
        string src = WriteTga("n.tga", img);

        var result = await NormalMapProcessor.ExecuteAsync(_images, [Source(src)], new NormalFlipOptions());

        // Default options write the result next to the source with a _gl suffix.
        var outPx = _images.Load(Path.Combine(_dir, "n_gl.tga")).GetReadOnlyBytes8();
        Assert.Equal(1, result.SucceededCount);
        // Flipping green gives 255 - 0 = 255 and 255 - 200 = 55. Red, blue and alpha are
        // unchanged.
        Assert.Equal(new byte[] { 128, 255, 255, 255, 128, 55, 255, 255 }, outPx.ToArray());
    }

    [Fact]
    public async Task Pbr_pack_joins_three_grey_maps_and_split_takes_them_apart()
    {
        string ao = WriteTga("rock_ao.tga", Solid(3, 3, 50, 50, 50));
        string rough = WriteTga("rock_rough.tga", Solid(3, 3, 100, 100, 100));
        string metal = WriteTga("rock_metal.tga", Solid(3, 3, 150, 150, 150));
        // The UeOrm preset takes AO into red, roughness into green and metallic into blue. Here
        // that is 50, 100 and 150.
        var pack = new PbrPackOptions
        {
            Preset = PbrPackPresetKind.UeOrm,
            Red = new() { SourcePath = ao },
            Green = new() { SourcePath = rough },
            Blue = new() { SourcePath = metal },
            TargetFormat = ImageFileFormat.Tga,
            OutputFilePath = Path.Combine(_dir, "rock_orm.tga"),
        };

        var packed = await PbrChannelProcessor.ExecutePackAsync(_images, pack);

        Assert.True(packed.Succeeded, packed.ErrorMessage);
        Assert.Equal((50, 100, 150), FirstPixel(packed.OutputPath));
        // Three grey sources give a packed file with no alpha channel.
        Assert.False(_images.Inspect(packed.OutputPath).HasAlpha);

        // Splitting with the preset's default channels writes one file per channel, named after
        // the packed file plus a channel suffix. Three channels give three files.
        var split = new PbrSplitOptions
        {
            Preset = PbrSplitPresetKind.UeOrm,
            Channels = PbrChannelProcessor.GetSplitPresetInfo(PbrSplitPresetKind.UeOrm).DefaultChannels,
        };
        var splitResult = await PbrChannelProcessor.ExecuteSplitAsync(_images, [Source(packed.OutputPath)], split);

        Assert.Equal(3, splitResult.SucceededCount);
        Assert.Equal((100, 100, 100), FirstPixel(Path.Combine(_dir, "rock_orm_roughness.tga")));
        Assert.Equal((150, 150, 150), FirstPixel(Path.Combine(_dir, "rock_orm_metallic.tga")));
    }

    [Fact]
    public async Task Pbr_convert_moves_ue_orm_channels_into_hdrp_mask_layout()
    {
        // The source pixel reads AO 200 in red, roughness 60 in green and metallic 255 in blue.
        string orm = WriteTga("m_orm.tga", Solid(2, 2, 200, 60, 255));
        var options = new PbrConvertOptions { Preset = PbrConvertPresetKind.UeOrmToUnityHdrpMask, TargetFormat = TextureTargetFormat.Tga };

        var result = await PbrChannelProcessor.ExecuteConvertAsync(_images, [Source(orm)], options);

        // The converted file takes the source name plus _hdrp.
        var outImage = _images.Load(Path.Combine(_dir, "m_orm_hdrp.tga"));
        var px = outImage.GetReadOnlyBytes8();
        Assert.Equal(1, result.SucceededCount);
        // R = metallic (old B), G = AO (old R), B = 0, A = smoothness = 1 - roughness (old G).
        Assert.Equal(new byte[] { 255, 200, 0, 195 }, px[..4].ToArray());
    }

    [Fact]
    public async Task Single_image_pbr_writes_unreal_map_set()
    {
        string src = WriteTga("brick.tga", ImagingTests.Gradient(6, 6, hasAlpha: false));
        var export = new PbrPipelineExportOptions
        {
            Pipeline = PbrTargetPipeline.UnrealOrm,
            OutputDirectory = Path.Combine(_dir, "pbr"),
            MaterialName = "Brick",
            TargetFormat = ImageFileFormat.Tga,
        };

        // With the Unreal ORM pipeline, a single source yields four maps named by role, all at the
        // source's 6×6 size.
        var result = await SingleImagePbrProcessor.ExportAsync(_images, src, new SingleImagePbrOptions(), export);

        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal(["baseColor", "height", "normal", "orm"], result.Files.Select(f => f.MapRoleKey).Order(StringComparer.Ordinal));
        Assert.All(result.Files, f => Assert.Equal((6, 6), (_images.Inspect(f.FilePath).Width, _images.Inspect(f.FilePath).Height)));
        // Base color keeps the source pixels.
        Assert.Equal(FirstPixel(src), FirstPixel(result.Files.Single(f => f.MapRoleKey == "baseColor").FilePath));
    }

    [Fact]
    public void Steam_plan_lists_spec_sizes_and_picks_a_new_folder_when_one_is_taken()
    {
        string src = WriteTga("key.tga", Solid(4, 4, 1, 1, 1));
        // The processor writes into a Demo_SteamAssets folder next to the source. That folder
        // exists here and holds a file.
        var processor = new SteamStoreAssetsProcessor(_images);
        var options = new SteamStoreAssetsOptions
        {
            SelectedSlots = [SteamAssetSlot.HeaderCapsule, SteamAssetSlot.LibraryCapsule],
            PackagePrefix = "Demo",
            ConflictMode = SteamExistingConflictMode.CreateUniqueSubfolder,
        };
        Directory.CreateDirectory(Path.Combine(_dir, "Demo_SteamAssets"));
        File.WriteAllText(Path.Combine(_dir, "Demo_SteamAssets", "old.txt"), "x");

        var plan = processor.BuildPlan(src, options);

        // In unique-subfolder mode the taken folder is left alone and _2 is picked. The header and
        // library capsules are planned at 920×430 and 600×900, in the order they were selected.
        Assert.Equal(Path.Combine(_dir, "Demo_SteamAssets_2"), plan.TargetRootFolder);
        Assert.Equal([(920, 430), (600, 900)], plan.Files.Select(f => (f.Spec.Width, f.Spec.Height)));
        // Overwrite-with-backup keeps the existing folder as the target.
        var overwrite = processor.BuildPlan(src, options with { ConflictMode = SteamExistingConflictMode.OverwriteWithBackup });
        Assert.Equal(Path.Combine(_dir, "Demo_SteamAssets"), overwrite.TargetRootFolder);
    }

    [Fact]
    public void Steam_and_icon_inspection_warn_about_small_sources()
    {
        // Metadata says 200×100, which is wider than tall and not square. The notice being looked
        // for is raised for it by both inspections.
        var meta = new ImageMetadata(200, 100, 8, 4, true, ImageFileFormat.Png, 10);
        // The preview's alpha of 0 is what makes transparency count as usable.
        var preview = ImagingTests.Gradient(4, 2, hasAlpha: true, alpha: 0);

        var steam = SteamStoreAssetsProcessor.InspectSourceBuffer(meta, preview);
        var icon = IconGeneratorProcessor.InspectSourceBuffer(meta, preview);

        Assert.True(steam.IsLandscape);
        Assert.True(steam.HasUsableTransparency);
        Assert.Contains(steam.Notices, n => n.Contains("分辨率偏低"));
        Assert.False(icon.IsSquare);
        Assert.Contains(icon.Notices, n => n.Contains("分辨率偏低"));
    }

    [Fact]
    public async Task Icon_plan_follows_conflict_mode_and_a_run_needs_a_platform()
    {
        string src = WriteTga("logo.tga", Solid(4, 4, 9, 9, 9));
        var processor = new IconGeneratorProcessor(_images);
        // The slash in the name becomes an underscore in folder and file names. Android and iOS
        // are off, so only the Windows .ico is planned.
        var options = new IconGeneratorOptions { IconName = "My/Game", GenerateAndroid = false, GenerateIos = false };
        string taken = Path.Combine(_dir, "My_Game_Icons", "Windows");
        Directory.CreateDirectory(taken);
        File.WriteAllText(Path.Combine(taken, "My_Game.ico"), "old");

        var unique = processor.BuildPlan(src, options);
        var overwrite = processor.BuildPlan(src, options with { ConflictMode = IconExistingConflictMode.OverwriteWithBackup });

        // In unique mode the plan moves to My_Game_Icons_2, so the old .ico is no conflict.
        // Overwrite mode keeps the folder and counts that file as one conflict.
        Assert.Equal(Path.Combine(_dir, "My_Game_Icons_2"), unique.TargetRootFolder);
        Assert.Equal((1, 0), (unique.WindowsFileCount, unique.ExistingConflictCount));
        Assert.Equal(1, overwrite.ExistingConflictCount);
        // With Windows also turned off no platform is left, and generation throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            processor.GenerateAsync(src, options with { GenerateWindowsIco = false }));
    }

    [Fact]
    public void Ico_codec_writes_a_directory_entry_per_size()
    {
        var frames = new[] { ImagingTests.Gradient(16, 16, hasAlpha: true, alpha: 0), Solid(256, 256, 1, 2, 3) };
        using var ms = new MemoryStream();

        IcoCodec.Encode(frames, ms);

        var ico = ms.ToArray();
        // ICO header: two reserved zero bytes, type 1 for icon, then an image count of 2.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 2, 0 }, ico[..6]);
        // Each directory entry is 16 bytes, starting at offset 6. The width byte holds 16 for the
        // first frame and 0 for the second, which ICO uses for 256.
        Assert.Equal((16, 0), (ico[6], ico[22]));
        // Within an entry, the data size is at +8 and the data offset at +12. The second image
        // starts where the first ends, and the last ends at the file's end.
        int offset16 = BitConverter.ToInt32(ico, 6 + 12);
        int size16 = BitConverter.ToInt32(ico, 6 + 8);
        Assert.Equal(offset16 + size16, BitConverter.ToInt32(ico, 22 + 12));
        Assert.Equal(ico.Length, BitConverter.ToInt32(ico, 22 + 12) + BitConverter.ToInt32(ico, 22 + 8));
        // The 16 px frame is fully transparent, so every bit of its AND mask is set.
        Assert.Equal(0xFF, ico[offset16 + 40 + 16 * 16 * 4]);
        // 300 px is larger than ICO's 256 limit, so encoding is refused.
        Assert.Throws<ArgumentException>(() => IcoCodec.Encode([Solid(300, 300, 0, 0, 0)], new MemoryStream()));
    }

    [Fact]
    public void Memory_guard_rejects_an_estimate_over_the_limit()
    {
        // One 16-bit, 4-channel copy of 60000×60000 pixels is already 60000 × 60000 × 8 = 28.8e9
        // bytes, so the estimate is over budget.
        var huge = new ImageMetadata(60000, 60000, 16, 4, true, ImageFileFormat.Png, 1);

        // The thrown message names the file passed as the last argument.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            ImageMemoryGuard.EnsureWithinBudget(ImageMemoryGuard.EstimateNormalFlipPeakBytes(huge), "法线贴图翻转", "huge.png"));

        Assert.Contains("huge.png", ex.Message);
        // The same shape at 64×64 fits, and the call returns without throwing even without a file
        // name.
        ImageMemoryGuard.EnsureWithinBudget(ImageMemoryGuard.EstimateNormalFlipPeakBytes(huge with { Width = 64, Height = 64 }), "法线贴图翻转");
    }
}
