/*
 * Rewrites C# source so that only lines in active #if/#elif/#else branches keep their text, with
 * comments and the contents of string and char literals turned into spaces. Prepare walks the
 * source line by line and evaluates each condition through Expr.Evaluate. Symbols from #define and
 * #undef seen so far override the caller's isDefined. Blank then clears comments and literals
 * inside the kept lines. Every input line produces exactly one newline, and kept lines keep their
 * length, so line and column positions still match the input.
 */
using System.Text;

namespace SpineScanner.Analysis;

/// <summary>
/// C# 预处理分支求值：表达式分支（!/&amp;&amp;/||/==/括号）。局部宏在此重算。
/// </summary>
internal static class PreprocessorBranches
{
    public static string Prepare(string source, Func<string, bool> isDefined)
    {
        var local = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Each open #if pushes the enclosing emitting state and whether any branch of this group
        // has been taken. #elif and #else use these so that at most one branch is enabled, and
        // #endif restores the enclosing state.
        var stack = new Stack<(bool Emitting, bool Matched, bool TakenElif)>();
        var emitting = true;
        var output = new StringBuilder(source.Length);
        var inBlock = false;
        var lines = source.Split('\n');
        foreach (var raw in lines)
        {
            var trimmed = raw.TrimEnd('\r');
            var head = trimmed.TrimStart();
            if (!inBlock && head.StartsWith('#'))
            {
                var body = head[1..].TrimStart();
                var name = new string(body.TakeWhile(char.IsLetter).ToArray());
                // The directive name is the leading letters, and the rest, minus any // comment,
                // is the expression. For example, "#elif A && B // note" gives the name elif and
                // the expression "A && B".
                var expr = StripComment(body[name.Length..]).Trim();
                switch (name)
                {
                    case "if":
                    {
                        // Inside an inactive region the condition is not evaluated and the whole
                        // group stays off. Names defined or undefined earlier in this source take
                        // priority over isDefined.
                        var value = emitting && Expr.Evaluate(expr,
                            key => local.TryGetValue(key, out var v) ? v : isDefined(key));
                        stack.Push((emitting, value, value));
                        emitting = value;
                        break;
                    }
                    case "elif":
                        // An #elif, #else or #endif with no open #if is ignored.
                        if (stack.Count > 0)
                        {
                            var (parent, matched, _) = stack.Pop();
                            // #elif turns on only if the parent is emitting and no earlier branch
                            // matched. For example, with #if A then #elif B and both A and B true,
                            // only the #if branch is kept.
                            var value = parent && !matched && Expr.Evaluate(expr,
                                key => local.TryGetValue(key, out var v) ? v : isDefined(key));
                            stack.Push((parent, matched || value, value));
                            emitting = value;
                        }
                        break;
                    case "else":
                        if (stack.Count > 0)
                        {
                            var (parent, matched, _) = stack.Pop();
                            var value = parent && !matched;
                            stack.Push((parent, true, value));
                            emitting = value;
                        }
                        break;
                    case "endif":
                        if (stack.Count > 0)
                        {
                            emitting = stack.Pop().Emitting;
                        }
                        break;
                    case "define":
                        // #define and #undef take effect only in active regions, and the whole
                        // remaining text is used as the symbol name.
                        if (emitting)
                        {
                            local[expr] = true;
                        }
                        break;
                    case "undef":
                        if (emitting)
                        {
                            local[expr] = false;
                        }
                        break;
                }

                // Every directive line becomes an empty line, including directives not handled
                // above such as #region.
                output.Append('\n');
                continue;
            }

            // Lines in an inactive branch become empty lines, so the line count is unchanged.
            if (emitting)
            {
                output.Append(Blank(trimmed, ref inBlock));
            }

            output.Append('\n');
        }

        return output.ToString();
    }

    private static string StripComment(string expr)
    {
        var i = expr.IndexOf("//", StringComparison.Ordinal);
        return i >= 0 ? expr[..i] : expr;
    }

    /// <summary>
    /// Replaces comment text, comment markers and the contents of string and char literals with
    /// spaces. Quotes and all other characters stay in place, so the length is unchanged, and
    /// inBlock carries an open block comment into and out of the call. For example, var s = "a//b";
    /// // x becomes var s = "    ";     with the same length.
    /// </summary>
    private static string Blank(string text, ref bool inBlock)
    {
        var characters = text.ToCharArray();
        var i = 0;
        while (i < characters.Length)
        {
            if (inBlock)
            {
                if (characters[i] == '*' && i + 1 < characters.Length && characters[i + 1] == '/')
                {
                    characters[i] = characters[i + 1] = ' ';
                    i += 2;
                    inBlock = false;
                }
                else
                {
                    characters[i++] = ' ';
                }

                continue;
            }

            var ch = characters[i];
            var next = i + 1 < characters.Length ? characters[i + 1] : '\0';
            if (ch == '/' && next == '/')
            {
                for (var k = i; k < characters.Length; k++)
                {
                    characters[k] = ' ';
                }

                break;
            }

            if (ch == '/' && next == '*')
            {
                characters[i] = characters[i + 1] = ' ';
                i += 2;
                inBlock = true;
                continue;
            }

            if (ch is '"' or '\'')
            {
                // A double quote right after @ or @$ starts a verbatim string. In a verbatim
                // string a backslash is not an escape, and a doubled quote stands for one quote.
                var verbatim = ch == '"' && i > 0 && (characters[i - 1] == '@'
                    || (characters[i - 1] == '$' && i > 1 && characters[i - 2] == '@'));
                var j = i + 1;
                while (j < characters.Length)
                {
                    // Outside verbatim strings a backslash skips the next character, so an escaped
                    // quote does not end the literal.
                    if (!verbatim && characters[j] == '\\')
                    {
                        j += 2;
                        continue;
                    }

                    if (characters[j] == ch)
                    {
                        if (verbatim && j + 1 < characters.Length && characters[j + 1] == '"')
                        {
                            j += 2;
                            continue;
                        }

                        break;
                    }

                    j++;
                }

                // 抹掉字面量内部，免得其中的 // 或 /* 被当成注释。
                for (var k = i + 1; k < Math.Min(j, characters.Length); k++)
                {
                    characters[k] = ' ';
                }

                // If no closing quote is found on the line, j is past the end, so the rest of the
                // line has been blanked and the loop stops.
                i = j + 1;
                continue;
            }

            i++;
        }

        return new string(characters);
    }
}
