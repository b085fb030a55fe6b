/*
 * Turns Unity version text into a comparable three-part number, either from a plain version string
 * with Parse or from a version found inside a file name with FromFileName. Both build the value
 * through From. Order and equality use only Major, Minor and Patch, so release suffixes never
 * affect a comparison.
 */
using System.Text.RegularExpressions;

namespace BraroLio.Core.Import;

/// <summary>
/// Unity 编辑器版本号的前三段，例如 2022.3.10f1 记作 2022.3.10；后面的 f1、p2 之类不参与比较。
/// </summary>
public readonly record struct UnityVersionNumber(int Major, int Minor, int Patch) : IComparable<UnityVersionNumber>
{
    /// <summary>
    /// Anchored at the start and open at the end: "2019.4" gives 2019.4.0 and "6000.0.23f1" gives
    /// 6000.0.23, and the suffix goes unmatched.
    /// </summary>
    private static readonly Regex Full = new(@"^\s*(\d{1,4})\.(\d{1,3})(?:\.(\d{1,4}))?", RegexOptions.CultureInvariant);

    // In a file name only a year-style major (2017–2029) or 6000 counts, so "v3.0" is not taken
    // for a Unity version.
    private static readonly Regex InName = new(@"(?<![\d.])(20[12]\d|6000)\.(\d{1,2})(?:\.(\d{1,3}))?(?![\d.])", RegexOptions.CultureInvariant);

    /// <summary>同一条发布线，例如 2022.3，Unity 6 是 6000.0、6000.1……</summary>
    public string StreamText => $"{Major}.{Minor}";

    /// <summary>主版本号和次版本号都一样：同一条发布线里的素材可以互相用。</summary>
    public bool SameStream(UnityVersionNumber other) => Major == other.Major && Minor == other.Minor;

    /// <summary>读 "2022.3.10f1"、"2019.4"、"6000.0.23f1" 这样的文字；读不出就是 null。</summary>
    public static UnityVersionNumber? Parse(string? text)
    {
        // Null, empty or whitespace-only text gives null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Text that does not begin with digits, a dot and digits, such as "abc", gives null.
        var match = Full.Match(text);
        return match.Success ? From(match) : null;
    }

    /// <summary>从文件名里找制作版本，例如 "StarterAssets_v3.0_2020.3.27f1" 里的 2020.3.27。</summary>
    public static UnityVersionNumber? FromFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // The InName lookarounds refuse a digit or dot on either side, so
        // "StarterAssets_v3.0_2020.3.27f1" yields 2020.3.27, while a four-part "2020.3.1.5" is not
        // taken.
        var match = InName.Match(name);
        return match.Success ? From(match) : null;
    }

    /// <summary>
    /// A missing patch becomes 0, so "2019.4" equals 2019.4.0.
    /// </summary>
    private static UnityVersionNumber From(Match match) => new(
        int.Parse(match.Groups[1].Value),
        int.Parse(match.Groups[2].Value),
        match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0);

    /// <summary>
    /// Tuples compare field by field: 2022.3.10 is less than 2023.1.0, and 2022.3.10f1 equals
    /// 2022.3.10p2.
    /// </summary>
    public int CompareTo(UnityVersionNumber other) => (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

    public static bool operator <(UnityVersionNumber left, UnityVersionNumber right) => left.CompareTo(right) < 0;

    public static bool operator >(UnityVersionNumber left, UnityVersionNumber right) => left.CompareTo(right) > 0;

    public static bool operator <=(UnityVersionNumber left, UnityVersionNumber right) => left.CompareTo(right) <= 0;

    public static bool operator >=(UnityVersionNumber left, UnityVersionNumber right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Always three parts: "2019.4" prints as "2019.4.0".
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
