/*
 * Plans the outputs of a batch texture conversion: which file format to write, where each output
 * file goes, and which directory the inputs share. GetCommonParentDirectory supplies the root that
 * GetOutputPath mirrors when it keeps relative subfolders. GetOutputPath builds a target directory
 * and a suffixed file name, then searches for a free name. The optional reservedOutputs set is
 * shared across calls so that files in the same batch do not receive the same path. Each path it
 * returns, or accepts for overwriting, is added to that set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraroLio.Core.Imaging;

internal static class TextureConversionSupport
{
    public static ImageFileFormat ResolveOutputFormat(ImageFileFormat sourceFormat, TextureTargetFormat targetFormat)
    {
        // KeepOriginal keeps only PNG, JPG, TGA, BMP and TIFF sources. ICO, Unknown and any other
        // source or target value resolve to PNG.
        return targetFormat switch
        {
            TextureTargetFormat.Png => ImageFileFormat.Png,
            TextureTargetFormat.Jpg => ImageFileFormat.Jpg,
            TextureTargetFormat.Tga => ImageFileFormat.Tga,
            TextureTargetFormat.Bmp => ImageFileFormat.Bmp,
            TextureTargetFormat.KeepOriginal when sourceFormat is
                ImageFileFormat.Png or ImageFileFormat.Jpg or ImageFileFormat.Tga or ImageFileFormat.Bmp or ImageFileFormat.Tiff
                => sourceFormat,
            _ => ImageFileFormat.Png
        };
    }

    public static string GetOutputPath(
        string inputPath,
        ToolOutputMode outputMode,
        string? outputDirectory,
        string fileNameSuffix,
        string defaultSuffix,
        bool preserveRelativeSubfolders,
        ImageFileFormat outputFormat,
        string? commonSourceRoot = null,
        HashSet<string>? reservedOutputs = null)
    {
        string fullInput = Path.GetFullPath(inputPath);
        string sourceDirectory = Path.GetDirectoryName(fullInput) ?? Environment.CurrentDirectory;
        string baseName = Path.GetFileNameWithoutExtension(fullInput);
        string outputExtension = ImageFormatHelper.GetDefaultExtension(outputFormat);

        if (outputMode == ToolOutputMode.OverwriteOriginalWithBackup)
        {
            // When the format does not change, the input path itself is the output. It is reserved
            // but not checked against other reservations.
            if (ImageFormatHelper.FromExtension(fullInput) == outputFormat)
            {
                reservedOutputs?.Add(fullInput);
                return fullInput;
            }

            string convertedPath = Path.Combine(sourceDirectory, baseName + outputExtension);
            // When the format changes, the sibling file with the new extension is used only if
            // nothing exists or is reserved there. Otherwise control falls through to the suffixed
            // naming below.
            if (!File.Exists(convertedPath) && (reservedOutputs is null || !reservedOutputs.Contains(convertedPath)))
            {
                reservedOutputs?.Add(convertedPath);
                return convertedPath;
            }
        }

        bool useExplicitOutputDirectory = !string.IsNullOrWhiteSpace(outputDirectory);
        string targetDirectory;
        if (!useExplicitOutputDirectory)
        {
            targetDirectory = sourceDirectory;
        }
        else
        {
            string explicitDirectory = Path.GetFullPath(outputDirectory!);
            if (preserveRelativeSubfolders && !string.IsNullOrEmpty(commonSourceRoot))
            {
                // Mirrors the input's position under the common root. For root "C:\t" and source
                // "C:\t\a\b", the output goes to "<output>\a\b". The root itself yields "." and
                // maps to the output directory directly.
                string relative = Path.GetRelativePath(commonSourceRoot, sourceDirectory);
                targetDirectory = string.IsNullOrEmpty(relative) || relative == "."
                    ? explicitDirectory
                    : Path.Combine(explicitDirectory, relative);
            }
            else
            {
                targetDirectory = explicitDirectory;
            }
        }

        // A blank suffix means the default suffix when writing beside the source, and no suffix
        // when an explicit output directory is given.
        string effectiveSuffix = string.IsNullOrWhiteSpace(fileNameSuffix)
            ? (useExplicitOutputDirectory ? string.Empty : defaultSuffix)
            : fileNameSuffix.Trim();

        // Forces the default suffix when the output would otherwise have the input's directory,
        // name and extension. An explicit output directory equal to the source folder falls under
        // this case too.
        if (string.IsNullOrEmpty(effectiveSuffix) &&
            string.Equals(targetDirectory, sourceDirectory, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(outputExtension, Path.GetExtension(fullInput), StringComparison.OrdinalIgnoreCase))
        {
            effectiveSuffix = defaultSuffix;
        }

        string candidate = Path.Combine(targetDirectory, baseName + effectiveSuffix + outputExtension);
        if (IsOutputPathAvailable(candidate, fullInput, reservedOutputs))
        {
            reservedOutputs?.Add(candidate);
            return candidate;
        }

        // Tries numbered names from _1 to _9999. For "tex_small.png" taken, the next candidate is
        // "tex_small_1.png".
        for (int duplicateIndex = 1; duplicateIndex < 10000; duplicateIndex++)
        {
            string duplicateCandidate = Path.Combine(targetDirectory, $"{baseName}{effectiveSuffix}_{duplicateIndex}{outputExtension}");
            if (IsOutputPathAvailable(duplicateCandidate, fullInput, reservedOutputs))
            {
                reservedOutputs?.Add(duplicateCandidate);
                return duplicateCandidate;
            }
        }

        // After 9999 collisions, six hex characters from a new GUID are used without checking
        // whether the file exists.
        string guidCandidate = Path.Combine(
            targetDirectory,
            $"{baseName}{effectiveSuffix}_{Guid.NewGuid().ToString("N")[..6]}{outputExtension}");
        reservedOutputs?.Add(guidCandidate);
        return guidCandidate;
    }

    /// <summary>
    /// Returns null for an empty sequence, for a path without a directory, and for paths on
    /// different roots. For "C:\t\a\x.png" and "C:\t\b\y.png" the segments [t, a] and [t, b] narrow
    /// to [t], giving "C:\t".
    /// </summary>
    public static string? GetCommonParentDirectory(IEnumerable<string> filePaths)
    {
        string[]? commonSegments = null;
        string? commonRoot = null;

        foreach (string path in filePaths)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(directory)) return null;

            string? pathRoot = Path.GetPathRoot(directory);
            if (commonRoot is null)
            {
                commonRoot = pathRoot;
                commonSegments = GetRelativeSegments(directory, pathRoot);
                continue;
            }

            if (!string.Equals(commonRoot, pathRoot, StringComparison.OrdinalIgnoreCase))
                return null;

            var segments = GetRelativeSegments(directory, pathRoot);
            int sharedCount = Math.Min(commonSegments!.Length, segments.Length);
            int matchCount = 0;
            while (matchCount < sharedCount &&
                   string.Equals(commonSegments[matchCount], segments[matchCount], StringComparison.OrdinalIgnoreCase))
            {
                matchCount++;
            }

            // Keeps only the shared leading segments, so the common list can only shorten as more
            // paths are read.
            commonSegments = commonSegments[..matchCount];
        }

        if (commonRoot is null || commonSegments is null) return null;
        return commonSegments.Length == 0 ? commonRoot : Path.Combine([commonRoot, .. commonSegments]);
    }

    private static bool IsOutputPathAvailable(
        string candidate,
        string originalInput,
        HashSet<string>? reservedOutputs) =>
        !string.Equals(candidate, originalInput, StringComparison.OrdinalIgnoreCase) &&
        !File.Exists(candidate) &&
        (reservedOutputs is null || !reservedOutputs.Contains(candidate));

    private static string[] GetRelativeSegments(string directory, string? root)
    {
        // Strips the root by its length, which relies on the directory starting with that exact
        // root string as returned by Path.GetPathRoot.
        string relative = string.IsNullOrEmpty(root)
            ? directory
            : directory[root.Length..];

        return relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
    }
}
