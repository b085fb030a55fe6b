/*
 * Decides whether a path is a Unity or an Unreal project by reading only files already on disk,
 * and builds a GameProject from them. Inspect accepts a .uproject file or a folder. It tests for a
 * Unity layout first and then falls back to the first .uproject file at the top of the folder. It
 * then fills in the version and pipeline through the private readers. Every failure comes back as
 * null instead of an exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroLio.Core.Import;

namespace BraroLio.Core.Projects;

/// <summary>
/// Reads only metadata already present on disk.
/// </summary>
public static class ProjectInspector
{
    /// <summary>
    /// Captures the rest of the m_EditorVersion line in ProjectVersion.txt, which is trimmed
    /// afterwards.
    /// </summary>
    private static readonly Regex UnityVersionRegex = new(
        @"m_EditorVersion:\s*([^\r\n]+)",
        RegexOptions.Compiled);

    public static GameProject? Inspect(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // Strips surrounding whitespace and quotes first, so a pasted value like
            // "\"C:\\Games\\Foo\"" resolves to C:\Games\Foo.
            var fullPath = Path.GetFullPath(path.Trim().Trim('"'));
            if (File.Exists(fullPath) &&
                fullPath.EndsWith(".uproject", StringComparison.OrdinalIgnoreCase))
            {
                return InspectUnreal(fullPath);
            }

            if (!Directory.Exists(fullPath))
            {
                return null;
            }

            var unityVersionFile = Path.Combine(fullPath, "ProjectSettings", "ProjectVersion.txt");
            // A folder counts as Unity only if it has both ProjectSettings/ProjectVersion.txt and
            // an Assets folder.
            if (File.Exists(unityVersionFile) &&
                Directory.Exists(Path.Combine(fullPath, "Assets")))
            {
                return new GameProject
                {
                    Name = new DirectoryInfo(fullPath).Name,
                    Path = fullPath,
                    Engine = "unity",
                    EngineVersion = ReadUnityProjectVersion(unityVersionFile),
                    RenderPipeline = ReadUnityPipeline(fullPath),
                };
            }

            // When a folder holds several .uproject files, the alphabetically first one, ignoring
            // case, is picked so the result does not change between runs.
            var uproject = Directory.EnumerateFiles(
                fullPath,
                "*.uproject",
                SearchOption.TopDirectoryOnly)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            return uproject == null ? null : InspectUnreal(uproject);
        }
        catch
        {
            // Import activity must be able to degrade gracefully, especially if
            // the user picked a partially deleted or renamed project.
            return null;
        }
    }

    /// <summary>
    /// The project's Path is the folder that holds the .uproject file; the file itself goes in
    /// ProjectFile.
    /// </summary>
    private static GameProject InspectUnreal(string uproject)
    {
        return new GameProject
        {
            Name = Path.GetFileNameWithoutExtension(uproject),
            Path = Path.GetDirectoryName(uproject)!,
            ProjectFile = uproject,
            Engine = "unreal",
            EngineVersion = ReadUnrealEngineAssociation(uproject),
        };
    }

    private static string? ReadUnityProjectVersion(string file)
    {
        var match = UnityVersionRegex.Match(File.ReadAllText(file));
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    public static string? ReadUnityPipeline(string projectRoot)
    {
        try
        {
            // Any exception from reading the profile or mapping its pipeline gives null, so the
            // rest of the project is still returned.
            return RenderPipelineCodes.From(UnityProjectProfile.Read(projectRoot).Pipeline);
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadUnrealEngineAssociation(string uproject)
    {
        try
        {
            // The parse skips comments and allows trailing commas, so hand-edited .uproject files
            // still parse.
            using var document = JsonDocument.Parse(File.ReadAllText(uproject), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });

            // A missing or non-string EngineAssociation gives null, and so does a blank string.
            return document.RootElement.TryGetProperty(
                "EngineAssociation",
                out var association) &&
                association.ValueKind == JsonValueKind.String
                ? ClassifyUnrealEngineAssociation(association.GetString())
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ClassifyUnrealEngineAssociation(string? association)
    {
        // Empty means "not recorded".
        return string.IsNullOrWhiteSpace(association) ? null : association.Trim();
    }
}
