/*
 * Converts an ImageBuffer into a frozen Bgra32 BitmapSource at 96 DPI. A 16-bit buffer is first
 * converted to 8 bits. RGBA bytes are reordered into BGRA, and alpha is forced to 255 when the
 * buffer has none.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraroLio.Core.Imaging;

namespace BraroLio.App.Services;

/// <summary>Core 层归一化图像缓冲 ↔ WPF BitmapSource 的桥接。</summary>
public static class ImageBufferExtensions
{
    /// <summary>
    /// 把 <see cref="ImageBuffer"/>（当前唯一一份归一化 RGBA）转成可显示 / 可保存的 <see cref="BitmapSource"/>。
    /// 16 位图先下转 8 位用于显示；输出为 Bgra32 冻结位图。
    /// </summary>
    public static BitmapSource ToBitmapSource(this ImageBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        var source = buffer.Is16Bit ? buffer.To8Bit() : buffer;
        var rgba = source.GetReadOnlyBytes8();

        // RGBA → BGRA
        var bgra = new byte[rgba.Length];
        // Steps one 4-byte pixel at a time, so an RGBA pixel (10,20,30,40) becomes BGRA
        // (30,20,10,40).
        for (var i = 0; i < rgba.Length; i += 4)
        {
            bgra[i] = rgba[i + 2];
            bgra[i + 1] = rgba[i + 1];
            bgra[i + 2] = rgba[i];
            bgra[i + 3] = source.HasAlpha ? rgba[i + 3] : (byte)255;
        }

        // Rows are packed with no padding, so a 100-pixel-wide image has a 400-byte stride.
        var stride = source.Width * 4;
        var bitmap = BitmapSource.Create(
            source.Width,
            source.Height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            bgra,
            stride);

        // A frozen Freezable is read-only and can be used from threads other than the one that
        // created it.
        bitmap.Freeze();
        return bitmap;
    }
}
