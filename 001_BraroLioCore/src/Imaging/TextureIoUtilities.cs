/*
 * Helps with file output and image analysis for textures: it cleans path segments, picks output
 * directories, detects transparency, estimates a background colour that contrasts with the image,
 * and blends colours into 8-bit pixels. The pixel helpers assume interleaved four-channel RGBA
 * data, with alpha at every fourth element starting at index 3.
 */
using System;
using System.IO;
using System.Linq;

namespace BraroLio.Core.Imaging;

internal static class TextureIoUtilities
{
    public static string ToSafePathSegment(string? input, string fallback, string invalidFallback)
    {
        string baseValue = string.IsNullOrWhiteSpace(input) ? fallback : input.Trim();
        char[] invalidChars = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(baseValue.Length);
        foreach (char ch in baseValue)
            builder.Append(invalidChars.Contains(ch) ? '_' : ch);

        // Trimming leading and trailing dots and spaces happens after replacement. For " ..a/b. "
        // the result is "a_b". If nothing remains, invalidFallback is returned instead of
        // fallback.
        string sanitized = builder.ToString().Trim(' ', '.');
        if (string.IsNullOrEmpty(sanitized))
            return invalidFallback;

        return sanitized;
    }

    public static string BuildAvailableDirectory(string parent, string baseName, bool strictFileDestination)
    {
        string candidate = Path.Combine(parent, baseName);
        if (!strictFileDestination)
            return candidate;

        // In strict mode a folder counts as available if it is missing or empty. Otherwise _2, _3
        // and so on are tried.
        if (!Directory.Exists(candidate) || !Directory.EnumerateFileSystemEntries(candidate).Any())
            return candidate;

        for (int index = 2; index < 10000; index++)
        {
            candidate = Path.Combine(parent, $"{baseName}_{index}");
            if (!Directory.Exists(candidate) || !Directory.EnumerateFileSystemEntries(candidate).Any())
                return candidate;
        }

        // When every candidate up to _9999 holds entries, the base path is returned even though it
        // is not empty.
        return Path.Combine(parent, baseName);
    }

    public static bool HasMeaningfulTransparency(ImageBuffer buffer)
    {
        if (!buffer.HasAlpha)
            return false;

        if (buffer.Is16Bit)
        {
            var shorts = buffer.GetReadOnlyShorts16();
            for (int index = 3; index < shorts.Length; index += 4)
                if (shorts[index] < 64500)
                    return true;
            return false;
        }

        var bytes = buffer.GetReadOnlyBytes8();
        for (int index = 3; index < bytes.Length; index += 4)
            if (bytes[index] < 250)
                return true;
        return false;
    }

    public static RgbColor GetBackgroundTone(ImageBuffer buffer)
    {
        var normalized = buffer.Is16Bit ? buffer.To8Bit() : buffer;
        var span = normalized.GetReadOnlyBytes8();
        int width = normalized.Width;
        int height = normalized.Height;

        long sumR = 0, sumG = 0, sumB = 0, weight = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Samples a two-pixel border, with alpha of at least 180. For a 64x64 image that
                // is 496 pixels.
                bool edge = x <= 1 || x >= width - 2 || y <= 1 || y >= height - 2;
                if (!edge)
                    continue;

                int offset = (y * width + x) * 4;
                if (span[offset + 3] < 180)
                    continue;

                sumR += span[offset];
                sumG += span[offset + 1];
                sumB += span[offset + 2];
                weight++;
            }
        }

        // At least max(4, (width + height) / 4) opaque border samples are required, which is 32
        // for 64x64. Otherwise the border is treated as unreliable.
        if (weight >= Math.Max(4, (width + height) / 4))
            return new RgbColor((byte)(sumR / weight), (byte)(sumG / weight), (byte)(sumB / weight));

        double sumLum = 0;
        long sampleCount = 0;
        for (int offset = 0; offset < span.Length; offset += 4)
        {
            if (span[offset + 3] < 96)
                continue;

            double luminance = 0.299 * span[offset] + 0.587 * span[offset + 1] + 0.114 * span[offset + 2];
            sumLum += luminance;
            sampleCount++;
        }

        // The fallback picks a contrasting tone: near-black when the mean luma of pixels with
        // alpha of at least 96 exceeds 195, and white otherwise, which includes images with no
        // such pixels.
        bool bright = sampleCount > 0 && sumLum / sampleCount > 195;
        return bright
            ? new RgbColor(24, 24, 28)
            : new RgbColor(255, 255, 255);
    }

    /// <summary>
    /// Linear mix toward the given colour. alpha 0 keeps the pixel, and 1 replaces it. Channel 200
    /// with colour 100 at alpha 0.25 becomes 150 + 25 = 175. The alpha byte at offset + 3 is not
    /// changed.
    /// </summary>
    public static void BlendPixel(Span<byte> span, int offset, byte red, byte green, byte blue, double alpha)
    {
        double inverse = 1.0 - alpha;
        span[offset] = (byte)Math.Clamp(Math.Round(span[offset] * inverse + red * alpha), 0, 255);
        span[offset + 1] = (byte)Math.Clamp(Math.Round(span[offset + 1] * inverse + green * alpha), 0, 255);
        span[offset + 2] = (byte)Math.Clamp(Math.Round(span[offset + 2] * inverse + blue * alpha), 0, 255);
    }
}
