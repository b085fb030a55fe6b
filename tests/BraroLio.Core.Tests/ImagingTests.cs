using BraroLio.Core.Imaging;

namespace BraroLio.Core.Tests;

public sealed class ImagingTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "braro-img-" + Guid.NewGuid().ToString("N"));
    private readonly ImageService _images = new();

    public ImagingTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>An 8-bit image whose pixel (x, y) is (x*40, y*40, 200, alpha).</summary>
    internal static ImageBuffer Gradient(int w, int h, bool hasAlpha, byte alpha = 255)
    {
        var img = ImageBuffer.Create8Bit(w, h, hasAlpha);
        var px = img.GetBytes8();
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Always 4 bytes per pixel, even when hasAlpha is false.
            int o = (y * w + x) * 4;
            // The byte cast wraps from x = 7 on: 7×40 = 280 becomes 24.
            px[o] = (byte)(x * 40);
            px[o + 1] = (byte)(y * 40);
            px[o + 2] = 200;
            px[o + 3] = hasAlpha ? alpha : (byte)255;
        }
        return img;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Tga_round_trip_keeps_pixels_and_alpha(bool rle)
    {
        var src = Gradient(5, 3, hasAlpha: true, alpha: 100);
        // A run of equal pixels in one row exercises the RLE repeat packet.
        src.GetBytes8()[4..8].CopyTo(src.GetBytes8()[8..12]);
        string path = Path.Combine(_dir, $"rt_{rle}.tga");

        _images.Save(src, path, new ImageSaveOptions { Format = ImageFileFormat.Unknown, TgaUseRle = rle });
        var back = _images.Load(path);

        Assert.Equal((5, 3), (back.Width, back.Height));
        Assert.True(back.HasAlpha);
        Assert.Equal(src.GetReadOnlyBytes8().ToArray(), back.GetReadOnlyBytes8().ToArray());
        // No temp file may be left next to the saved image.
        Assert.Empty(Directory.GetFiles(_dir, "*.tmp"));
    }

    [Fact]
    public void Inspect_reads_tga_header_and_opaque_tga_has_three_channels()
    {
        string path = Path.Combine(_dir, "opaque.tga");
        _images.Save(Gradient(4, 2, hasAlpha: false), path, new ImageSaveOptions { Format = ImageFileFormat.Tga });

        var meta = _images.Inspect(path);

        // An opaque TGA reports 3 channels at 8 bits, with the file size as its length.
        Assert.Equal(new ImageMetadata(4, 2, 8, 3, false, ImageFileFormat.Tga, new FileInfo(path).Length), meta);
        // Byte 2 is blue (200): the loaded buffer is RGBA whatever the order on disk.
        Assert.Equal(200, _images.Load(path).GetReadOnlyBytes8()[2]);

        // A 16-bit greyscale TGA stores grey, then alpha, for each pixel.
        string grey = Path.Combine(_dir, "grey.tga");
        File.WriteAllBytes(grey, [0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 16, 0x28, 200, 128]);
        // The grey value is copied into red, green and blue, and alpha is kept.
        Assert.Equal([200, 200, 200, 128], _images.Load(grey).GetReadOnlyBytes8().ToArray());
    }

    [Fact]
    public void Resize_16bit_goes_through_managed_resampler()
    {
        var src = ImageBuffer.Create16Bit(4, 4, hasAlpha: false);
        var s = src.GetShorts16();
        // Left half 0, right half 65535 in the red channel.
        for (int y = 0; y < 4; y++)
        for (int x = 0; x < 4; x++)
            s[(y * 4 + x) * 4] = x < 2 ? (ushort)0 : (ushort)65535;

        // Each output pixel of the 4 to 2 downscale covers two equal source columns, so 0 and
        // 65535 come out unblended.
        var half = _images.Resize(src, 2, 2, ImageResampleFilter.HighQuality);
        var nearest = _images.Resize(src, 8, 8, ImageResampleFilter.NearestNeighbor);

        Assert.True(half.Is16Bit);
        Assert.Equal(new ushort[] { 0, 65535 }, new[] { half.GetReadOnlyShorts16()[0], half.GetReadOnlyShorts16()[4] });
        // With 4 to 8 nearest, output x = 4 reads source x = 2 (65535) and x = 3 reads source x =
        // 1 (0).
        Assert.Equal(65535, nearest.GetReadOnlyShorts16()[(8 * 1 + 4) * 4]);
        Assert.Equal(0, nearest.GetReadOnlyShorts16()[(8 * 1 + 3) * 4]);
    }

    [Fact]
    public void Load_rejects_empty_path_and_missing_file()
    {
        // A whitespace-only path is an argument error, not a missing file.
        Assert.Throws<ArgumentException>(() => _images.Load(" "));
        Assert.Throws<FileNotFoundException>(() => _images.Load(Path.Combine(_dir, "missing.tga")));
        Assert.Throws<FileNotFoundException>(() => _images.Inspect(Path.Combine(_dir, "missing.png")));
    }

    [Fact]
    public void Sixteen_bit_image_is_narrowed_when_saved_as_tga()
    {
        var src = ImageBuffer.Create16Bit(2, 1, hasAlpha: false);
        // 32768 narrows to the 8-bit value 128.
        src.GetShorts16()[0] = 32768;
        string path = Path.Combine(_dir, "deep.tga");

        _images.Save(src, path, new ImageSaveOptions { Format = ImageFileFormat.Tga });

        var back = _images.Load(path);
        Assert.False(back.Is16Bit);
        Assert.Equal(128, back.GetReadOnlyBytes8()[0]);
    }
}
