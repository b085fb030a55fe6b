/*
 * Supplies the fixed character sets used to compose a charset: Hanzi read from an embedded text
 * resource, the printable ASCII range, and a built-in list of Chinese punctuation and symbols.
 * Each set is built once, on first access, through its own Lazy field. LoadCommon3500 uses IsHanzi
 * to keep only ideographs from the resource and drops repeats. IsHanzi and
 * IsIgnoredControlOrInvisible classify a single Rune by its code point value.
 */
using System.Reflection;
using System.Text;

namespace BraroLio.Core.TextTools;

public static class CommonChineseCharacters
{
    private const string Common3500ResourceName = "BraroLio.Core.TextTools.Data.common-3500.txt";

    /// <summary>
    /// Text and RuneCodes come from one load, so the string and the set hold the same runes; the
    /// string keeps their first-seen order.
    /// </summary>
    private static readonly Lazy<(string Text, HashSet<int> RuneCodes)> Common3500Lazy = new(LoadCommon3500);

    private static readonly Lazy<string> AsciiLazy = new(BuildAsciiPrintableCharacters);

    private static readonly Lazy<string> PunctuationLazy = new(BuildCommonChinesePunctuation);

    public static string Common3500 => Common3500Lazy.Value.Text;

    public static IReadOnlySet<int> Common3500RuneSet => Common3500Lazy.Value.RuneCodes;

    public static string AsciiPrintable => AsciiLazy.Value;

    public static string CommonChinesePunctuation => PunctuationLazy.Value;

    public static bool IsHanzi(Rune rune)
    {
        int value = rune.Value;
        // Covers the CJK Unified Ideographs and Extension A, the compatibility ideographs, and
        // supplementary-plane ranges up to 0x323AF, so characters outside the Basic Multilingual
        // Plane also count.
        return value is >= 0x4E00 and <= 0x9FFF
            || value is >= 0x3400 and <= 0x4DBF
            || value is >= 0xF900 and <= 0xFAFF
            || value is >= 0x20000 and <= 0x2CEAF
            || value is >= 0x2F800 and <= 0x2FA1F
            || value is >= 0x30000 and <= 0x323AF;
    }

    public static bool IsIgnoredControlOrInvisible(Rune rune)
    {
        int value = rune.Value;

        // Matches C0 and C1 controls, DEL, the byte order mark, the replacement character,
        // zero-width and direction marks, bidi embedding controls and invisible format characters.
        return value is < 0x20
            or 0x7F
            or >= 0x80 and <= 0x9F
            or 0xFEFF
            or 0xFFFD
            or >= 0x200B and <= 0x200F
            or >= 0x202A and <= 0x202E
            or >= 0x2060 and <= 0x206F;
    }

    /// <summary>
    /// If the resource is missing, the first read of Common3500 or Common3500RuneSet throws; Lazy
    /// caches that exception and rethrows it on later reads.
    /// </summary>
    private static (string Text, HashSet<int> RuneCodes) LoadCommon3500()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Common3500ResourceName)
            ?? throw new InvalidOperationException($"找不到内置 3500 常用字资源：{Common3500ResourceName}");

        using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string source = reader.ReadToEnd();

        StringBuilder builder = new(capacity: 3500);
        HashSet<int> runeCodes = new(capacity: 3500);

        // Enumerating runes keeps surrogate pairs whole, so U+20000 is tested as one rune, not two
        // chars.
        foreach (Rune rune in source.EnumerateRunes())
        {
            if (!IsHanzi(rune))
            {
                continue;
            }

            // Add returns false for a repeat, so only the first occurrence is appended; the result
            // may hold more or fewer than 3500 runes, since the capacity is only a hint.
            if (!runeCodes.Add(rune.Value))
            {
                continue;
            }

            builder.Append(rune.ToString());
        }

        return (builder.ToString(), runeCodes);
    }

    private static string BuildAsciiPrintableCharacters()
    {
        StringBuilder builder = new(capacity: 95);
        // Codes 32 to 126 run from space to tilde, 95 chars, which matches the capacity.
        for (int code = 32; code <= 126; code++)
        {
            builder.Append((char)code);
        }

        return builder.ToString();
    }

    private static string BuildCommonChinesePunctuation()
    {
        const string punctuation =
            "，。、；：？！“”‘’（）【】《》〈〉「」『』〔〕—…·～￥％＋－×÷＝°℃‰§№●○◆◇★☆";

        StringBuilder builder = new(punctuation.Length);
        HashSet<int> seen = new();

        foreach (Rune rune in punctuation.EnumerateRunes())
        {
            // Repeats in the literal are skipped, and the first-seen order is kept.
            if (!seen.Add(rune.Value))
            {
                continue;
            }

            builder.Append(rune.ToString());
        }

        return builder.ToString();
    }
}
