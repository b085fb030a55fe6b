/*
 * Holds an 8-bit RGB colour and converts it to and from six-digit hex text. ToHex always writes
 * the '#' prefix followed by uppercase digits.
 */
using System.Globalization;

namespace BraroLio.Core.Imaging;

/// <summary>8 位 RGB 颜色（底色、建议背景色）。十六进制写作 #RRGGBB。</summary>
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>接受 "#RRGGBB" 或 "RRGGBB"（大小写均可，前后空白忽略）。</summary>
    public static bool TryParseHex(string? value, out RgbColor color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (text.StartsWith('#')) text = text[1..];
        if (text.Length != 6 || !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return false;
        // Shifting splits the 24-bit value. For "1A2B3C", rgb is 0x1A2B3C, and the byte casts keep
        // R 0x1A, G 0x2B and B 0x3C.
        color = new RgbColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }
}
