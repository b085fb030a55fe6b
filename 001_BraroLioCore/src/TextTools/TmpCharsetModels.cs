/*
 * Holds the options, progress and result shapes for scanning project files for characters and
 * composing a final charset text from selected sources. Scan options choose paths, extensions and
 * size limits; progress and scan results report files, counts, warnings and the Hanzi and other
 * characters found; compose options choose which sets to include and how to sort them; and the
 * build result reports the final text with counts per source. The types contain only init-only
 * properties with defaults, with no behavior.
 */
namespace BraroLio.Core.TextTools;

public sealed class TmpCharsetScanOptions
{
    /// <summary>
    /// Compared ignoring case, so ".TXT" matches ".txt"; entries include the leading dot.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".txt",
        ".csv",
        ".tsv",
        ".json",
        ".xml",
        ".yaml",
        ".yml",
        ".asset",
        ".prefab",
        ".unity",
        ".cs",
        ".ini",
        ".cfg",
        ".toml",
        ".md",
        ".po",
        ".strings",
        ".resx",
        ".lua",
        ".uss",
        ".uxml"
    };

    /// <summary>
    /// Matched by directory name alone, ignoring case, so "library" and "Library" are treated
    /// alike.
    /// </summary>
    public static readonly IReadOnlySet<string> IgnoredDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Library",
        "Temp",
        "Obj",
        "Logs",
        ".git",
        ".svn",
        ".vs",
        ".idea",
        "DerivedDataCache",
        "Intermediate",
        "Saved",
        "Binaries",
        "Build",
        "Builds",
        "node_modules"
    };

    public IReadOnlyList<string> SourcePaths { get; init; } = Array.Empty<string>();

    public bool IncludeSubdirectories { get; init; } = true;

    public bool IgnoreCodeComments { get; init; } = true;

    /// <summary>
    /// 20 * 1024 * 1024 is 20,971,520 bytes; the property is a long, so larger limits can be set.
    /// </summary>
    public long MaxFileBytes { get; init; } = 20 * 1024 * 1024;

    /// <summary>
    /// Null by default, while DefaultExtensions is a static set shared by every instance.
    /// </summary>
    public IReadOnlySet<string>? CustomExtensions { get; init; }
}

/// <summary>
/// As a positional record it compares by value across all four fields.
/// </summary>
public sealed record TmpCharsetScanProgress(
    int ScannedFiles,
    int TotalCandidateFiles,
    string CurrentFile,
    int FoundHanziCount);

public sealed record TmpCharsetFileContribution(
    string DisplayPath,
    string FullPath,
    int TotalHanziCount,
    int ExtraOutside3500Count,
    string ExtraPreview);

public sealed class TmpCharsetScanResult
{
    public string ProjectHanzi { get; init; } = string.Empty;

    public string ProjectOtherChars { get; init; } = string.Empty;

    public IReadOnlyList<TmpCharsetFileContribution> TopFiles { get; init; } = Array.Empty<TmpCharsetFileContribution>();

    /// <summary>
    /// Keyed by int, the same code-point form that Common3500RuneSet uses.
    /// </summary>
    public IReadOnlyDictionary<int, string> CharFirstSourceMap { get; init; } = new Dictionary<int, string>();

    /// <summary>
    /// The collection defaults are empty instances, so a result that never sets them still yields
    /// no null lists or maps.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public int CandidateFileCount { get; init; }

    public int ScannedFileCount { get; init; }

    public int SkippedBinaryCount { get; init; }

    public int SkippedOversizedCount { get; init; }

    public int SkippedDirectoryCount { get; init; }

    public bool WasCancelled { get; init; }
}

public sealed class TmpCharsetComposeOptions
{
    public bool IncludeCommon3500 { get; init; } = true;

    public bool IncludeAscii { get; init; } = true;

    public bool IncludeChinesePunctuation { get; init; } = true;

    public bool IncludeProjectHanzi { get; init; } = true;

    /// <summary>
    /// Unlike the other Include flags, this one defaults to false.
    /// </summary>
    public bool IncludeProjectOtherSymbols { get; init; }

    /// <summary>
    /// With no initializer, this holds the enum's zero value.
    /// </summary>
    public TmpCharsetSortMode SortMode { get; init; }

    public string CustomText { get; init; } = string.Empty;
}

public sealed class TmpCharsetBuildResult
{
    public string FinalText { get; init; } = string.Empty;

    public int TotalCharCount { get; init; }

    public int Common3500Count { get; init; }

    public int ProjectMatchedHanziCount { get; init; }

    /// <summary>
    /// Named apart from ProjectMatchedHanziCount, with the extra characters themselves kept in
    /// ProjectExtraHanzi.
    /// </summary>
    public int ProjectExtraHanziCount { get; init; }

    public int CustomExtraCount { get; init; }

    public int AsciiCount { get; init; }

    public int PunctuationAndOtherCount { get; init; }

    public string ProjectExtraHanzi { get; init; } = string.Empty;
}
