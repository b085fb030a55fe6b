/*
 * Two small parsers that turn text conditions into yes or no and lean toward true when the input
 * can't be read. IntRange checks a version string against a minimum version or an interval whose (
 * ) ends are exclusive and [ ] ends inclusive. Expr evaluates a preprocessor condition by
 * recursive descent, and PreprocessorBranches.Prepare calls it for each #if and #elif.
 */
using System.Text.RegularExpressions;

namespace SpineScanner.Analysis;

/// <summary>
/// version 区间匹配：( )/[ ] 两端开闭；不带括号时为最低版本。
/// </summary>
internal static class IntRange
{
    /// 版本字符串中不规范的段退回数值 0。
    private static int[] Version(string v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Only the first run of dot-separated digits counts, and the result is padded to three
        // cells, so "v1.2-beta" gives [1, 2, 0].
        var match = Regex.Match(v, @"\d+(?:\.\d+)*");
        if (!match.Success)
        {
            return null;
        }

        var cells = match.Value.Split('.')
            .Select(s => int.TryParse(s, out var n) ? n : 0)
            .ToList();
        while (cells.Count < 3)
        {
            cells.Add(0);
        }

        return cells.ToArray();
    }

    /// <summary>
    /// Compares cell by cell and treats missing cells as 0, so [1, 2, 0] equals [1, 2].
    /// </summary>
    private static int Cmp(int[] a, int[] b)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }

        return 0;
    }

    /// <summary>
    /// x is the range expression and version is the value tested. An empty range or an unreadable
    /// version counts as a match.
    /// </summary>
    public static bool Matches(string x, string version)
    {
        x = x.Trim();
        if (x.Length == 0)
        {
            return true;
        }

        var v = Version(version);
        if (v == null)
        {
            return true;
        }

        var head = x[0];
        // Without brackets x is a minimum, so "1.5" matches version 1.5 and anything higher.
        if (head is not ('(' or '['))
        {
            var single = Version(x);
            return single == null || Cmp(v, single) >= 0;
        }

        var tail = x[^1];
        // An opening bracket with no closing bracket is treated as matching everything.
        if (tail is not (')' or ']'))
        {
            return true;
        }

        var inner = x[1..^1];
        var comma = inner.IndexOf(',');
        // A single version in brackets, such as [1.2], requires an exact match.
        if (comma < 0)
        {
            var single = Version(inner);
            return single == null || Cmp(v, single) == 0;
        }

        var lo = Version(inner[..comma]);
        var hi = Version(inner[(comma + 1)..]);
        // An empty or unreadable side leaves that end open. For [1.0,2.0), version 2.0 passes the
        // lower check but fails the upper one because ) excludes 2.0, while 1.5 matches.
        if (lo != null && (head == '[' ? Cmp(v, lo) < 0 : Cmp(v, lo) <= 0))
        {
            return false;
        }

        if (hi != null)
        {
            return tail == ']' ? Cmp(v, hi) <= 0 : Cmp(v, hi) < 0;
        }

        return true;
    }
}

/// <summary>
/// AND / OR / NOT / 相等 / 括号表达式，标识符按宏符号求值。
/// </summary>
internal static class Expr
{
    /// <summary>
    /// Characters outside identifiers and these operators, such as digits, are dropped without
    /// error.
    /// </summary>
    private static IReadOnlyList<string> Tokens(string source) =>
        Regex.Matches(source, @"[A-Za-z_]\w*|&&|\|\||==|!=|!|\(|\)")
            .Select(m => m.Value)
            .ToList();

    public static bool Evaluate(string source, Func<string, bool> isDefined)
    {
        var tokens = Tokens(source);
        var pos = 0;
        try
        {
            var value = Or(tokens, ref pos, isDefined);
            // Leftover tokens, or a FormatException from malformed input, make the whole condition
            // true. An empty expression is also true, because Unary throws on it.
            return pos == tokens.Count ? value : true;
        }
        catch (FormatException)
        {
            return true;
        }
    }

    private static string Peek(IReadOnlyList<string> t, int pos) =>
        pos < t.Count ? t[pos] : null;

    /// <summary>
    /// Precedence from loosest to tightest is ||, &amp;&amp;, then == and !=, then ! and
    /// parentheses. |= and &amp;= do not short-circuit, so both operands are always evaluated.
    /// </summary>
    private static bool Or(IReadOnlyList<string> t, ref int pos, Func<string, bool> isDefined)
    {
        var value = And(t, ref pos, isDefined);
        while (Peek(t, pos) == "||")
        {
            pos++;
            value |= And(t, ref pos, isDefined);
        }

        return value;
    }

    private static bool And(IReadOnlyList<string> t, ref int pos, Func<string, bool> isDefined)
    {
        var value = Equality(t, ref pos, isDefined);
        while (Peek(t, pos) == "&&")
        {
            pos++;
            value &= Equality(t, ref pos, isDefined);
        }

        return value;
    }

    /// <summary>
    /// Compares boolean results, so A == B is true when both symbols are defined or both are
    /// undefined.
    /// </summary>
    private static bool Equality(IReadOnlyList<string> t, ref int pos, Func<string, bool> isDefined)
    {
        var value = Unary(t, ref pos, isDefined);
        while (Peek(t, pos) is "==" or "!=")
        {
            var op = t[pos++];
            var right = Unary(t, ref pos, isDefined);
            value = op == "==" ? value == right : value != right;
        }

        return value;
    }

    private static bool Unary(IReadOnlyList<string> t, ref int pos, Func<string, bool> isDefined)
    {
        // Running out of tokens where an operand is expected, as in "A &&", throws
        // FormatException, which Evaluate turns into true.
        var token = Peek(t, pos) ?? throw new FormatException();
        pos++;
        switch (token)
        {
            case "!":
                return !Unary(t, ref pos, isDefined);
            case "(":
            {
                var value = Or(t, ref pos, isDefined);
                if (Peek(t, pos) != ")")
                {
                    throw new FormatException();
                }

                pos++;
                return value;
            }
            case "true":
                return true;
            case "false":
                return false;
            // An operator or closing parenthesis in operand position is malformed.
            case "&&" or "||" or "==" or "!=" or ")":
                throw new FormatException();
            default:
                // 标识符默认用宏符号表求真。
                return isDefined(token);
        }
    }
}
