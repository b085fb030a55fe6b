/*
 * Holds the settings used when writing an image and the mappings between file extensions,
 * ImageFileFormat values, display names and format capabilities. ImageSaveOptions is an immutable
 * record with defaults: PNG output, JPG quality 90, RLE-compressed TGA, 16-bit data kept, and a
 * white background. ImageFormatHelper is stateless. Its IsSupportedInputFile routes through
 * FromExtension, so a file counts as input only if its extension maps to a known format.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BraroLio.Core.Imaging;

public sealed record ImageSaveOptions
{
    public ImageFileFormat Format { get; init; } = ImageFileFormat.Png;
    /// <summary>
    /// No range is enforced here, and any int can be set through init.
    /// </summary>
    public int JpgQuality { get; init; } = 90;
    public bool TgaUseRle { get; init; } = true;
    public bool Preserve16Bit { get; init; } = true;
    /// <summary>
    /// The three channels together give the background colour, white (255, 255, 255) by default.
    /// </summary>
    public byte AlphaBackgroundR { get; init; } = 255;
    public byte AlphaBackgroundG { get; init; } = 255;
    public byte AlphaBackgroundB { get; init; } = 255;
}

public static class ImageFormatHelper
{
    /// <summary>
    /// FromExtension also recognises ".tpic" and ".dib", which this list and the dialog filter do
    /// not include. IsSupportedInputFile still accepts files with those extensions.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedInputExtensions =
        [".png", ".jpg", ".jpeg", ".tga", ".bmp", ".tif", ".tiff", ".ico"];

    /// <summary>
    /// Uses the file-dialog filter syntax of alternating description|pattern pairs. The first pair
    /// groups the common formats, and the last pair adds .tif, .tiff and .ico.
    /// </summary>
    public const string InputFileDialogFilter =
        "常见贴图文件 (*.png;*.jpg;*.jpeg;*.tga;*.bmp)|*.png;*.jpg;*.jpeg;*.tga;*.bmp|" +
        "PNG 图片 (*.png)|*.png|JPG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|TGA 贴图 (*.tga)|*.tga|BMP 位图 (*.bmp)|*.bmp|" +
        "所有支持图片 (*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico)|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.ico";

    public static ImageFileFormat FromExtension(string? pathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(pathOrExtension)) return ImageFileFormat.Unknown;
        // Input that already starts with '.' is used as the extension itself. Anything else goes
        // through Path.GetExtension, so "dir/a.JPEG" yields ".JPEG", which lowercases to Jpg. A
        // name with no extension yields "" and therefore Unknown.
        string ext = pathOrExtension.StartsWith('.')
            ? pathOrExtension
            : Path.GetExtension(pathOrExtension);

        return ext.ToLowerInvariant() switch
        {
            ".png" => ImageFileFormat.Png,
            ".jpg" or ".jpeg" => ImageFileFormat.Jpg,
            ".tga" or ".tpic" => ImageFileFormat.Tga,
            ".bmp" or ".dib" => ImageFileFormat.Bmp,
            ".ico" => ImageFileFormat.Ico,
            ".tif" or ".tiff" => ImageFileFormat.Tiff,
            _ => ImageFileFormat.Unknown
        };
    }

    /// <summary>
    /// Dds and Unknown have no extension of their own here and fall back to ".png".
    /// </summary>
    public static string GetDefaultExtension(ImageFileFormat format) => format switch
    {
        ImageFileFormat.Png => ".png",
        ImageFileFormat.Jpg => ".jpg",
        ImageFileFormat.Tga => ".tga",
        ImageFileFormat.Bmp => ".bmp",
        ImageFileFormat.Ico => ".ico",
        ImageFileFormat.Tiff => ".tif",
        _ => ".png"
    };

    public static string GetDisplayName(ImageFileFormat format) => format switch
    {
        ImageFileFormat.Png => "PNG",
        ImageFileFormat.Jpg => "JPG",
        ImageFileFormat.Tga => "TGA",
        ImageFileFormat.Bmp => "BMP",
        ImageFileFormat.Ico => "ICO",
        ImageFileFormat.Tiff => "TIFF",
        ImageFileFormat.Dds => "DDS",
        _ => "未知"
    };

    public static bool SupportsAlpha(ImageFileFormat format) => format is
        ImageFileFormat.Png or ImageFileFormat.Tga or ImageFileFormat.Ico or ImageFileFormat.Tiff or ImageFileFormat.Bmp;

    /// <summary>
    /// Only PNG reports support for 16 bits per channel, so a caller checking this writes other
    /// formats at 8 bits.
    /// </summary>
    public static bool Supports16BitOutput(ImageFileFormat format) => format == ImageFileFormat.Png;

    public static bool IsSupportedInputFile(string path) => FromExtension(path) != ImageFileFormat.Unknown;
}
