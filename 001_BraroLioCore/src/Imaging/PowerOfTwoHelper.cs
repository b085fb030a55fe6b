/*
 * Provides integer power-of-two helpers and computes shrink-only target dimensions, optionally
 * snapped down to a power of two. Results of CalculateShrinkDimensions are never larger than the
 * source on either axis and never smaller than 1.
 */
using System;

namespace BraroLio.Core.Imaging;

public static class PowerOfTwoHelper
{
    public static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

    public static int FloorPowerOfTwo(int value)
    {
        if (value <= 1) return 1;
        int result = 1;
        while (result <= value / 2) result <<= 1;
        return result;
    }

    public static int NearestPowerOfTwo(int value, int maxCap = int.MaxValue)
    {
        if (value <= 1) return 1;
        int floor = FloorPowerOfTwo(value);
        int ceil = floor <= int.MaxValue / 2 ? floor << 1 : floor;
        // When the cap is below the floor, the cap itself is returned even if it is not a power of
        // two.
        if (ceil > maxCap) return Math.Min(floor, maxCap);
        // Ties go up. For 100, floor 64 and ceil 128 give 36 >= 28, so the result is 128. For 96
        // both distances are 32, so the result is also 128.
        return value - floor >= ceil - value ? ceil : floor;
    }

    public static (int Width, int Height) CalculateShrinkDimensions(
        int sourceWidth,
        int sourceHeight,
        int? maxEdge,
        bool snapToPowerOfTwo,
        bool keepAspectRatio = true)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), "图片宽高必须大于 0。");

        int width = sourceWidth;
        int height = sourceHeight;

        if (maxEdge is > 0)
        {
            int largestEdge = Math.Max(width, height);
            if (largestEdge > maxEdge.Value)
            {
                if (keepAspectRatio)
                {
                    // For 3000x1500 with maxEdge 1024, the scale is 0.3413, giving 1024x512.
                    // Without aspect preservation each side is capped on its own at 1024.
                    double scale = maxEdge.Value / (double)largestEdge;
                    width = Math.Max(1, (int)Math.Round(width * scale));
                    height = Math.Max(1, (int)Math.Round(height * scale));
                }
                else
                {
                    width = Math.Min(width, maxEdge.Value);
                    height = Math.Min(height, maxEdge.Value);
                }
            }
        }

        if (snapToPowerOfTwo)
        {
            // Snapping always rounds down, so it can only shrink further, for example 1000x500 to
            // 512x256.
            width = Math.Min(sourceWidth, FloorPowerOfTwo(width));
            height = Math.Min(sourceHeight, FloorPowerOfTwo(height));
        }

        width = Math.Min(sourceWidth, Math.Max(1, width));
        height = Math.Min(sourceHeight, Math.Max(1, height));
        return (width, height);
    }
}
