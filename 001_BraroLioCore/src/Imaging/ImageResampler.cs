/*
 * Resamples a 16-bit RGBA image, stored as four ushorts per pixel, into a new buffer of the
 * requested size. ResampleRgba16 creates the destination with the source's alpha flag and no
 * Windows bitmap metadata. It then picks one of three paths: nearest-neighbour copying, area
 * averaging through ResampleHighQuality, or bilinear interpolation. Area averaging is used only
 * for the HighQuality filter when the image shrinks on at least one axis, so a HighQuality
 * enlargement takes the bilinear path. Every path walks destination pixels row by row and indexes
 * both buffers as (row * width + column) * 4 plus the channel.
 */
using System;

namespace BraroLio.Core.Imaging;

internal static class ImageResampler
{
    public static ImageBuffer ResampleRgba16(
        ImageBuffer source,
        int width,
        int height,
        ImageResampleFilter filter)
    {
        // The offsets below assume the source holds exactly four ushort channels per pixel, so the
        // source buffer must be 16-bit RGBA in that interleaved order.
        int srcWidth = source.Width;
        int srcHeight = source.Height;
        var srcShorts = source.GetReadOnlyShorts16();
        var dest = ImageBuffer.Create16Bit(width, height, source.HasAlpha, windowsBitmapMetadata: null);
        var destShorts = dest.GetShorts16();

        if (filter == ImageResampleFilter.NearestNeighbor)
        {
            for (int y = 0; y < height; y++)
            {
                // Maps the centre of the destination row to a source row. For srcHeight 4 and
                // height 2, y 0 gives (0.5 * 4) / 2 = 1 and y 1 gives 3. Math.Min keeps rounding
                // at the last row inside the image.
                int sy = Math.Min(srcHeight - 1, (int)(((y + 0.5) * srcHeight) / height));
                for (int x = 0; x < width; x++)
                {
                    int sx = Math.Min(srcWidth - 1, (int)(((x + 0.5) * srcWidth) / width));
                    int sourceOffset = (sy * srcWidth + sx) * 4;
                    int destOffset = (y * width + x) * 4;
                    destShorts[destOffset] = srcShorts[sourceOffset];
                    destShorts[destOffset + 1] = srcShorts[sourceOffset + 1];
                    destShorts[destOffset + 2] = srcShorts[sourceOffset + 2];
                    destShorts[destOffset + 3] = srcShorts[sourceOffset + 3];
                }
            }

            return dest;
        }

        // The box filter is chosen when either dimension shrinks, even if the other grows. A pure
        // enlargement falls through to the bilinear code below.
        if (filter == ImageResampleFilter.HighQuality &&
            (width < srcWidth ||
            height < srcHeight))
        {
            ResampleHighQuality(srcShorts, srcWidth, srcHeight, destShorts, width, height);
            return dest;
        }

        double scaleX = (double)srcWidth / width;
        double scaleY = (double)srcHeight / height;
        for (int y = 0; y < height; y++)
        {
            // Aligns pixel centres rather than corners. For srcWidth 4 and width 8 (scale 0.5), x
            // 0 gives srcX -0.25, which clamps to column 0 with weight 0, so the first output
            // pixel copies the first source pixel exactly.
            double srcY = (y + 0.5) * scaleY - 0.5;
            int y0 = Math.Clamp((int)Math.Floor(srcY), 0, srcHeight - 1);
            // At the last row or column y1 or x1 clamps onto y0 or x0, so the remaining weight
            // falls on the same edge pixel and nothing is read outside the image.
            int y1 = Math.Clamp(y0 + 1, 0, srcHeight - 1);
            double ty = Math.Clamp(srcY - y0, 0.0, 1.0);

            for (int x = 0; x < width; x++)
            {
                double srcX = (x + 0.5) * scaleX - 0.5;
                int x0 = Math.Clamp((int)Math.Floor(srcX), 0, srcWidth - 1);
                int x1 = Math.Clamp(x0 + 1, 0, srcWidth - 1);
                double txx = Math.Clamp(srcX - x0, 0.0, 1.0);

                int p00 = (y0 * srcWidth + x0) * 4;
                int p10 = (y0 * srcWidth + x1) * 4;
                int p01 = (y1 * srcWidth + x0) * 4;
                int p11 = (y1 * srcWidth + x1) * 4;
                int destOffset = (y * width + x) * 4;

                double w00 = (1.0 - txx) * (1.0 - ty);
                double w10 = txx * (1.0 - ty);
                double w01 = (1.0 - txx) * ty;
                double w11 = txx * ty;

                for (int channel = 0; channel < 4; channel++)
                {
                    double value =
                        srcShorts[p00 + channel] * w00 +
                        srcShorts[p10 + channel] * w10 +
                        srcShorts[p01 + channel] * w01 +
                        srcShorts[p11 + channel] * w11;
                    // The four weights sum to 1, so the value stays inside the range of the source
                    // samples. The clamp only guards the cast after rounding.
                    destShorts[destOffset + channel] = (ushort)Math.Clamp((int)Math.Round(value), 0, 65535);
                }
            }
        }

        return dest;
    }

    /// <summary>
    /// Box filter: each destination pixel covers a rectangle of source pixels of size scaleX by
    /// scaleY. Each source pixel contributes in proportion to how much of its area lies inside that
    /// rectangle, and the sum is divided by the total weight to give an area-weighted average.
    /// </summary>
    private static void ResampleHighQuality(
        ReadOnlySpan<ushort> src,
        int srcWidth,
        int srcHeight,
        Span<ushort> dest,
        int width,
        int height)
    {
        double scaleX = (double)srcWidth / width;
        double scaleY = (double)srcHeight / height;

        for (int y = 0; y < height; y++)
        {
            double y0f = y * scaleY;
            double y1f = (y + 1) * scaleY;
            int ys = Math.Max(0, (int)Math.Floor(y0f));
            // ys and ye are the first and last source rows touched by the span [y0f, y1f). The
            // Ceiling minus 1 leaves out a row that the span only reaches at its boundary.
            int ye = Math.Min(srcHeight - 1, (int)Math.Ceiling(y1f) - 1);

            for (int x = 0; x < width; x++)
            {
                double x0f = x * scaleX;
                double x1f = (x + 1) * scaleX;
                int xs = Math.Max(0, (int)Math.Floor(x0f));
                int xe = Math.Min(srcWidth - 1, (int)Math.Ceiling(x1f) - 1);

                double sumR = 0, sumG = 0, sumB = 0, sumA = 0, totalWeight = 0;

                for (int sy = ys; sy <= ye; sy++)
                {
                    // Fractional coverage of a source row. For scale 2.5, output 0 spans [0, 2.5),
                    // so rows 0 and 1 weigh 1 each, row 2 weighs 0.5, and the total is 2.5.
                    double overlapY = Math.Min(y1f, sy + 1.0) - Math.Max(y0f, sy);
                    if (overlapY <= 0) continue;

                    for (int sx = xs; sx <= xe; sx++)
                    {
                        double overlapX = Math.Min(x1f, sx + 1.0) - Math.Max(x0f, sx);
                        if (overlapX <= 0) continue;

                        double weight = overlapX * overlapY;
                        int offset = (sy * srcWidth + sx) * 4;
                        sumR += src[offset] * weight;
                        sumG += src[offset + 1] * weight;
                        sumB += src[offset + 2] * weight;
                        sumA += src[offset + 3] * weight;
                        totalWeight += weight;
                    }
                }

                int destOffset = (y * width + x) * 4;
                // If no source pixel overlapped, the destination pixel is not written and keeps
                // whatever Create16Bit put there.
                if (totalWeight > 0)
                {
                    dest[destOffset] = (ushort)Math.Clamp((int)Math.Round(sumR / totalWeight), 0, 65535);
                    dest[destOffset + 1] = (ushort)Math.Clamp((int)Math.Round(sumG / totalWeight), 0, 65535);
                    dest[destOffset + 2] = (ushort)Math.Clamp((int)Math.Round(sumB / totalWeight), 0, 65535);
                    dest[destOffset + 3] = (ushort)Math.Clamp((int)Math.Round(sumA / totalWeight), 0, 65535);
                }
            }
        }
    }
}
