/*
 * Reads a Unity project's settings from disk into a record: the editor version from
 * ProjectVersion.txt, package dependencies from Packages/manifest.json, the input handler from
 * ProjectSettings.asset, and the render pipeline from GraphicsSettings.asset and
 * QualitySettings.asset. Read does all the file work and builds the record. A pipeline asset may
 * be referenced when both SRP packages or neither are installed, and then Pipeline stays Unknown
 * until ResolveSettings is called with an asset index. That call reads the asset and sets Pipeline
 * in place. Whole-file reads go through BoundedRead, which goes through ReadCache.Current when one
 * is set. The caught I/O errors become null, so a missing or unreadable file leaves that part at
 * its default.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BraroLio.Core.Import;

/// <summary>
/// 一个 Unity 项目的设置：编辑器版本（ProjectSettings/ProjectVersion.txt）、装了哪些包
/// （Packages/manifest.json）、渲染管线（GraphicsSettings / QualitySettings）和输入处理方式
/// （ProjectSettings.asset）。只读，不改项目。
/// </summary>
public sealed record UnityProjectProfile
{
    /// <summary>
    /// Both names are looked up in Packages, whose keys compare case-insensitively by default and
    /// when built by Read.
    /// </summary>
    public const string UrpPackage = "com.unity.render-pipelines.universal";
    public const string HdrpPackage = "com.unity.render-pipelines.high-definition";

    /// <summary>
    /// Captures the rest of the line, so "m_EditorVersion: 2022.3.10f1" gives "2022.3.10f1"; Read
    /// trims it.
    /// </summary>
    private static readonly Regex EditorVersionLine = new(@"m_EditorVersion:\s*([^\r\n]+)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the fileID, which may be negative, and group 2 is an optional 32-hex guid;
    /// "{fileID: 0}" matches without a guid, and callers treat that as no asset.
    /// </summary>
    private static readonly Regex PipelineReference = new(@"(?:m_CustomRenderPipeline|customRenderPipeline):\s*\{fileID:\s*(-?\d+)(?:,\s*guid:\s*([0-9a-fA-F]{32}))?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Multiline lets ^ match at every line start; only the first match is used.
    /// </summary>
    private static readonly Regex InputHandler = new(@"^\s*activeInputHandler:\s*(\d+)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same as InputHandler: the first line-start match supplies the active quality index.
    /// </summary>
    private static readonly Regex CurrentQuality = new(@"^\s*m_CurrentQuality:\s*(\d+)", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>项目根目录。</summary>
    public string Root { get; init; } = "";

    /// <summary>项目用的渲染管线；读不出设置时是 Unknown。</summary>
    public RenderPipelineKind Pipeline { get; set; }

    /// <summary>设置里指定的渲染管线资产的 guid；内置管线没有。</summary>
    public string? PipelineAssetGuid { get; init; }

    /// <summary>
    /// Parsed from the same trimmed text as EditorVersionText; null when that text is missing or
    /// does not parse.
    /// </summary>
    public UnityVersionNumber? EditorVersion { get; init; }

    /// <summary>ProjectVersion.txt 里写的编辑器版本，例如「2022.3.10f1」；读不出是空串。</summary>
    public string EditorVersionText { get; init; } = "";

    /// <summary>manifest.json 里的依赖：包名 → 版本。</summary>
    public IReadOnlyDictionary<string, string> Packages { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Player 设置里的 Active Input Handling：0 旧输入，1 新输入系统，2 两个都开；没写是 null。</summary>
    public int? ActiveInputHandler { get; init; }

    /// <summary>
    /// The lookup uses the dictionary's own comparer.
    /// </summary>
    public bool HasPackage(string name) => Packages.ContainsKey(name);

    /// <summary>
    /// Returns the version string exactly as stored from the manifest, or null when the package is
    /// not listed.
    /// </summary>
    public string? PackageVersionOf(string name) => Packages.TryGetValue(name, out var version) ? version : null;

    /// <summary>装了 URP 或 HDRP 包，实际用的却是内置管线。</summary>
    public bool HasInactiveSrpPackage =>
        Pipeline == RenderPipelineKind.BuiltIn && (HasPackage(UrpPackage) || HasPackage(HdrpPackage));

    /// <summary>项目里有 TextMesh Pro：单独的包，或 Unity 6 起并进去的 uGUI 2.x。</summary>
    public bool HasTextMeshPro =>
        HasPackage("com.unity.textmeshpro")
        || (PackageVersionOf("com.unity.ugui") is { } ugui && ugui.Length > 0 && ugui[0] >= '2' && ugui[0] <= '9');

    /// <summary>
    /// Each part falls back on its own: a missing file gives an empty version, no packages, a null
    /// input handler or an Unknown pipeline, and nothing here throws for an absent file.
    /// </summary>
    public static UnityProjectProfile Read(string projectRoot)
    {
        var settings = Path.Combine(projectRoot, "ProjectSettings");

        // Capped at 64 KiB; a larger file reads as null, leaving the version empty.
        var versionText = BoundedRead(Path.Combine(settings, "ProjectVersion.txt"), 64 * 1024);
        var rawVersion = versionText is null ? null : EditorVersionLine.Match(versionText) is { Success: true } m ? m.Groups[1].Value.Trim() : null;

        var packages = ReadPackages(Path.Combine(projectRoot, "Packages", "manifest.json"));

        int? inputHandler = null;
        // Capped at 4 MiB; a larger or missing file leaves ActiveInputHandler null.
        if (BoundedRead(Path.Combine(settings, "ProjectSettings.asset"), 4 * 1024 * 1024) is { } playerSettings
            && InputHandler.Match(playerSettings) is { Success: true } input)
        {
            // The regex group holds only digits.
            inputHandler = int.Parse(input.Groups[1].Value);
        }

        // The pipeline is read after the packages because its guess depends on which SRP packages
        // are listed.
        var (pipeline, assetGuid) = ReadPipeline(settings, packages);

        return new UnityProjectProfile
        {
            Root = projectRoot,
            Pipeline = pipeline,
            PipelineAssetGuid = assetGuid,
            EditorVersion = UnityVersionNumber.Parse(rawVersion),
            EditorVersionText = rawVersion ?? "",
            Packages = packages,
            ActiveInputHandler = inputHandler,
        };
    }

    /// <summary>
    /// 指定了管线资产、却没法只从包判断是哪条管线时，在 <paramref name="index"/> 里找到这份资产，
    /// 按它的内容认出 URP 或 HDRP。
    /// </summary>
    public void ResolveSettings(UnityAssetIndex index)
    {
        // It only acts when Pipeline is still Unknown, a guid was found and the index maps it to a
        // path; BuiltIn carries no guid, and a second call after a match does nothing.
        if (Pipeline != RenderPipelineKind.Unknown
            || PipelineAssetGuid is not { } guid
            || !index.TryGetPath(guid, out var path))
        {
            return;
        }

        // Relative index paths use forward slashes and are taken from Root.
        var full = Path.IsPathRooted(path) ? path : Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
        // Only the first 256 KiB is scanned; a marker past that point is not seen, and Pipeline
        // stays Unknown.
        var text = ReadTextPrefix(full, 256 * 1024);
        if (text is null)
        {
            return;
        }

        // URP assets list their renderers; HDRP assets keep one big settings block.
        if (text.Contains("m_RendererDataList", StringComparison.Ordinal))
        {
            // Tested first, so an asset holding both strings counts as URP.
            Pipeline = RenderPipelineKind.Urp;
        }
        else if (text.Contains("m_RenderPipelineSettings", StringComparison.Ordinal))
        {
            // If neither string is found, Pipeline stays Unknown.
            Pipeline = RenderPipelineKind.Hdrp;
        }
    }

    /// <summary>整份读成文字；文件不在、读不了，或比 <paramref name="maxBytes"/> 大时是 null。</summary>
    public static string? BoundedRead(string path, int maxBytes)
    {
        // With a cache present, the direct read is passed to it as a delegate; otherwise the file
        // is read directly.
        return ReadCache.Current is { } cache ? cache.GetOrRead(path, maxBytes, () => ReadBounded(path, maxBytes)) : ReadBounded(path, maxBytes);
    }

    private static string? ReadBounded(string path, int maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before opening, so an oversized file gives null rather than cut
            // text; the limit counts bytes, not characters.
            if (!info.Exists || info.Length > maxBytes)
            {
                return null;
            }

            // These share flags let the file be read while another process holds it open for
            // writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // UTF-8 unless a byte order mark names another encoding.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>只读开头最多 <paramref name="maxBytes"/> 个字节；文件不在或读不了时是 null。</summary>
    public static string? ReadTextPrefix(string path, int maxBytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The buffer is the smaller of maxBytes and the file length: a 1 MiB file with a 256
            // KiB cap gives a 262144-byte buffer.
            var buffer = new byte[(int)Math.Min(maxBytes, Math.Max(stream.Length, 0))];
            // With throwOnEndOfStream false, a file that shrank yields fewer bytes, and only the
            // count actually read is decoded.
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            using var reader = new StreamReader(new MemoryStream(buffer, 0, read), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing or oversized manifest gives an empty dictionary. Because keys ignore case, a later
    /// entry that differs only in case replaces an earlier one.
    /// </summary>
    private static Dictionary<string, string> ReadPackages(string manifestPath)
    {
        var packages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (BoundedRead(manifestPath, 4 * 1024 * 1024) is not { } text)
        {
            return packages;
        }

        foreach (var (name, version) in UnityPackageScanner.Dependencies(text))
        {
            packages[name] = version;
        }

        return packages;
    }

    /// <summary>
    /// 渲染管线：GraphicsSettings 里的默认管线资产，当前画质档另设了就用画质档的。
    /// 没有管线资产是内置管线；设置读不出（不存在或二进制格式）是 Unknown。
    /// 有管线资产时先按装了哪个包猜，两个都装或都没装就留给 <see cref="ResolveSettings"/>。
    /// </summary>
    private static (RenderPipelineKind Pipeline, string? AssetGuid) ReadPipeline(string settings, IReadOnlyDictionary<string, string> packages)
    {
        var graphics = BoundedRead(Path.Combine(settings, "GraphicsSettings.asset"), 4 * 1024 * 1024);
        // A text-serialized asset starts with "%YAML"; anything else, such as binary settings,
        // gives Unknown with no guid.
        if (graphics is null || !graphics.StartsWith("%YAML", StringComparison.Ordinal))
        {
            return (RenderPipelineKind.Unknown, null);
        }

        // A guid is kept only when the reference has one and its fileID is not "0". It is
        // lowercased so that both sources yield the same form.
        var guid = PipelineReference.Match(graphics) is { Success: true } match && match.Groups[2].Success && match.Groups[1].Value != "0"
            ? match.Groups[2].Value.ToLowerInvariant()
            : null;
        // A guid from the current quality level overrides the graphics default; when that level
        // has none, the default is kept.
        guid = QualityPipeline(BoundedRead(Path.Combine(settings, "QualitySettings.asset"), 4 * 1024 * 1024)) ?? guid;
        // No asset reference in either file means the built-in pipeline.
        if (guid is null)
        {
            return (RenderPipelineKind.BuiltIn, null);
        }

        var urp = packages.ContainsKey(UrpPackage);
        var hdrp = packages.ContainsKey(HdrpPackage);
        // Only URP installed gives Urp and only HDRP gives Hdrp. Both or neither give Unknown,
        // which ResolveSettings settles later.
        var pipeline = urp == hdrp ? RenderPipelineKind.Unknown : urp ? RenderPipelineKind.Urp : RenderPipelineKind.Hdrp;
        return (pipeline, guid);
    }

    /// <summary>当前画质档自己指定的管线资产 guid；没有就是 null。</summary>
    private static string? QualityPipeline(string? quality)
    {
        // A missing file or a missing m_CurrentQuality line gives null, so the graphics default
        // stands.
        if (quality is null || CurrentQuality.Match(quality) is not { Success: true } current)
        {
            return null;
        }

        // Each quality level starts with "- serializedVersion:" inside m_QualitySettings.
        var list = quality.IndexOf("m_QualitySettings:", StringComparison.Ordinal);
        // Without the quality list, no level can be picked.
        if (list < 0)
        {
            return null;
        }

        // Splitting on each "- serializedVersion:" entry and dropping the text before the first
        // one makes levels[i] the block of quality level i. With m_CurrentQuality: 2 and three
        // entries, the third block is used.
        var levels = Regex.Split(quality[list..], @"\n\s*- serializedVersion:").Skip(1).ToList();
        var wanted = int.Parse(current.Groups[1].Value);
        // An index past the last level gives null.
        if (wanted >= levels.Count)
        {
            return null;
        }

        // The same rule as for GraphicsSettings: a guid counts only with a non-zero fileID.
        return PipelineReference.Match(levels[wanted]) is { Success: true } match && match.Groups[2].Success && match.Groups[1].Value != "0"
            ? match.Groups[2].Value.ToLowerInvariant()
            : null;
    }
}
