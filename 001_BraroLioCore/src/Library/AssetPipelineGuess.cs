/*
 * Guesses render pipelines from text. KindsIn runs three independent regexes over one string.
 * Guess unions those results over the names and over the directories and selected file names of
 * package paths. Combine turns the resulting set into null, one pipeline code, or "multi".
 */
using BraroLio.Core.Import;

namespace BraroLio.Core.Library;

/// <summary>
/// 从材料/着色器名字和包内路径里看出渲染管线（URP / HDRP / 内置）。看出两种以上就写 <c>multi</c>。
/// </summary>
public static class AssetPipelineGuess
{
    /// <summary>一个 token/路径片段里能看出哪些色——<c>null</c> 或空串 = 什么都看不出来。</summary>
    public static HashSet<RenderPipelineKind> KindsIn(string? name)
    {
        HashSet<RenderPipelineKind> found = [];
        if (string.IsNullOrWhiteSpace(name)) return found;
        // The checks are independent, so "URP_HDRP_Shaders" yields both Urp and Hdrp.
        if (Urp.IsMatch(name)) found.Add(RenderPipelineKind.Urp);
        if (Hdrp.IsMatch(name)) found.Add(RenderPipelineKind.Hdrp);
        if (BuiltIn.IsMatch(name)) found.Add(RenderPipelineKind.BuiltIn);
        return found;
    }

    /// <summary>一组材料名 + 包内路径一一看过之后算出来的结论。</summary>
    public static string? Guess(IEnumerable<string> names, IEnumerable<string>? packagePaths = null)
    {
        HashSet<RenderPipelineKind> kinds = [];
        foreach (var name in names) kinds.UnionWith(KindsIn(name));
        if (packagePaths is not null)
        {
            // Each directory is scanned once, however many files sit in it.
            HashSet<string> seenDirs = new(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in packagePaths)
            {
                var path = raw.Replace('\\', '/');
                // Skips editor, script and docs folders as well as code or document files, so
                // "Pack/Editor/URPTools.cs" adds nothing.
                if (IgnoredPath.IsMatch(path)) continue;
                // 包内的目录名，以及包/材质/压缩包的文件名，也参与判色。
                var slash = path.LastIndexOf('/');
                // slash > 0 leaves out paths with no folder part. The whole directory string is
                // checked, so "Pack/URP/Materials/a.png" finds Urp.
                if (slash > 0 && seenDirs.Add(path[..slash]))
                    kinds.UnionWith(KindsIn(path[..slash]));
                // Only package, material and zip file names count; other files contribute only
                // through their folder.
                var ext = Path.GetExtension(path);
                if (ext.Equals(".unitypackage", StringComparison.OrdinalIgnoreCase)
                 || ext.Equals(".mat",          StringComparison.OrdinalIgnoreCase)
                 || ext.Equals(".zip",          StringComparison.OrdinalIgnoreCase))
                    kinds.UnionWith(KindsIn(Path.GetFileNameWithoutExtension(path)));
            }
        }
        return Combine(kinds);
    }

    /// <summary>判出来的集合 → 项目记录上那一格的写法：一种是它的代码，两种以上就是 <c>multi</c>，没有就是 <c>null</c>。</summary>
    internal static string? Combine(ICollection<RenderPipelineKind> kinds) => kinds.Count switch
    {
        0 => null,
        1 => Projects.RenderPipelineCodes.From(kinds.First()),
        _ => "multi",
    };

    /// <summary>
    /// Upper-case URP or LWRP may not follow a capital letter. Mixed-case urp must stand clear of
    /// other letters, so "burp" does not match. Spelled-out Universal RP or Universal Render
    /// Pipeline accepts space, underscore or hyphen separators.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Urp =
        new(@"(?<![A-Z])(?:URP|LWRP)(?![a-z]|[A-Z]{2})|(?<![A-Za-z])(?:[Uu]rp|[Ll]wrp)(?![a-z])|[Uu]niversal[\s_\-]?(?:RP|Rp|rp|[Rr]ender[\s_\-]?[Pp]ipeline)(?![a-z])",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex Hdrp =
        new(@"(?<![A-Z])HDRP(?![a-z]|[A-Z]{2})|(?<![A-Za-z])[Hh]drp(?![a-z])|[Hh]igh[\s_\-]?[Dd]efinition[\s_\-]?(?:RP|Rp|rp|[Rr]ender[\s_\-]?[Pp]ipeline)(?![a-z])",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex BuiltIn =
        new(@"(?<![A-Za-z])(?:BUILT|[Bb]uilt)[\s_\-]?(?:IN|[Ii]n)(?:[\s_\-]?(?:RP|Rp|rp|[Rr]ender[\s_\-]?[Pp]ipeline|[Pp]ipeline))?(?![A-Za-z])|(?<![A-Za-z])(?:BIRP|BRP|[Bb]irp)(?![A-Za-z])|[Ss]tandard[\s_\-]?(?:RP|[Rr]ender[\s_\-]?[Pp]ipeline|[Pp]ipeline)(?![a-z])",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matching is case-insensitive here, unlike the three pipeline patterns, which spell out their
    /// allowed casings.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IgnoredPath =
        new(@"(^|/)(editor|scripts?|documentation|docs?)(/|$)|\.(cs|dll|txt|md|pdf|html?|json|asmdef)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
