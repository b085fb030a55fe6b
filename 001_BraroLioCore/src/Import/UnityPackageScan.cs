/*
 * Holds what one read of a .unitypackage yields, as filled in by UnityPackageScanner.Scan. This
 * covers each entry's state against the project, plus the materials, shaders, namespaces, assembly
 * references, editor version, store info and feature uses that later checks read. Every optional
 * collection defaults to empty, so a kind the scan found nothing of can be read without null
 * checks. Uses and FilesUsing answer from Features, and an unknown feature gives false or an empty
 * list.
 */
using BraroLio.Core.Import.Unity;
using BraroLio.Core.Library;

namespace BraroLio.Core.Import;

/// <summary>
/// 读一遍 .unitypackage 得到的东西：每一项和项目比起来的情况，以及后面检查要用的材质、着色器、
/// 脚本用到的命名空间和老写法。
/// </summary>
public sealed class UnityPackageScan
{
    /// <summary>
    /// The path of the package file this scan was read from.
    /// </summary>
    public required string PackagePath { get; init; }

    /// <summary>全部条目（文件和文件夹），按路径排好。</summary>
    public required IReadOnlyList<UnityPackageEntry> Entries { get; init; }

    /// <summary>只有文件的那些条目。</summary>
    public IReadOnlyList<UnityPackageEntry> Files => _files ??= Entries.Where(e => !e.IsFolder).ToList();

    /// <summary>
    /// Cache for Files, filled on first read. Because Entries is init-only, the folder filter runs
    /// once per scan instead of on every access.
    /// </summary>
    private IReadOnlyList<UnityPackageEntry>? _files;

    /// <summary>包里套着的 .unitypackage。</summary>
    public IReadOnlyList<string> NestedPackages { get; init; } = [];

    /// <summary>包里带着的 ProjectSettings 文件。</summary>
    public IReadOnlyList<string> ProjectSettingsFiles { get; init; } = [];

    /// <summary>包声明的 Unity 包依赖（包名 → 版本）。</summary>
    public IReadOnlyDictionary<string, string> ManifestDependencies { get; init; } = new Dictionary<string, string>();

    /// <summary>每个材质引用的着色器。</summary>
    public IReadOnlyList<MaterialShaderReference> MaterialShaders { get; init; } = [];

    /// <summary>包里自带的着色器：guid → 管线。</summary>
    public IReadOnlyDictionary<string, ShaderPipeline> PackageShaders { get; init; } = new Dictionary<string, ShaderPipeline>();

    /// <summary>脚本 using 的命名空间 → 用到它的脚本。</summary>
    public Dictionary<string, List<string>> UsedNamespaces { get; init; } = new(StringComparer.Ordinal);

    /// <summary>程序集定义引用的程序集名 → 引用它的 .asmdef。</summary>
    public Dictionary<string, List<string>> ReferencedAssemblies { get; init; } = new(StringComparer.Ordinal);

    /// <summary>包里脚本自己声明的命名空间。</summary>
    public IReadOnlySet<string> DeclaredNamespaces { get; init; } = new HashSet<string>();

    /// <summary>包里 ProjectSettings/ProjectVersion.txt 写的编辑器版本。</summary>
    public string? EmbeddedEditorVersion { get; init; }

    /// <summary>Asset Store 下载的包在 gzip 头里带着的商店信息。</summary>
    public AssetStoreInfo? StoreInfo { get; init; }

    /// <summary>最长的条目路径；空包是 null。</summary>
    public string? LongestPath => Entries.Count == 0 ? null : Entries.MaxBy(e => e.Path.Length)!.Path;

    /// <summary>老写法、要注意的用法（见 LegacyFeatureIds）→ 用到它的文件。</summary>
    public IReadOnlyDictionary<string, List<string>> Features { get; init; } = new Dictionary<string, List<string>>();

    /// <summary>包里有没有文件用到这种写法。</summary>
    public bool Uses(string feature) => Features.TryGetValue(feature, out var files) && files.Count > 0;

    /// <summary>用到这种写法的文件。</summary>
    public IReadOnlyList<string> FilesUsing(string feature) => Features.TryGetValue(feature, out var files) ? files : [];
}
