/*
 * Normalises free text: Clean drops characters below code 32, code 127 and U+FFFD, turns
 * backslashes into forward slashes and trims, so a tab inside a name vanishes; null or blank input
 * gives an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace BraroLio.Core.Models;

public static class TextCleaner
{
    public static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var cleaned = new string(value
            .Where(ch => ch >= 32 && ch != 127 && ch != '\uFFFD')
            .ToArray());

        cleaned = cleaned.Replace("\\", "/");

        return cleaned.Trim();
    }

    /// <summary>
    /// Cleans each value, drops those left empty and removes duplicates ignoring case, keeping the
    /// first spelling: Tree, tree and a blank give just Tree.
    /// </summary>
    public static List<string> CleanList(IEnumerable<string> values)
    {
        return values
            .Select(Clean)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
