/*
 * Collects materials and shaders reported per scope (a slash-separated folder key, with "" as the
 * root) and decides which render pipelines each scope uses. The feeding methods fill two
 * collections. PipelineFor tallies a scope's materials through MaterialTally.ByMaterialFile
 * against the shaders visible from that scope, optionally adds nested scopes, and reduces the
 * result with AssetPipelineGuess.Combine. Every entry point takes the same lock, so feeding and
 * querying may interleave.
 */
using BraroLio.Core.Import;
using BraroLio.Core.Library;
using BraroLio.Core.Projects;

namespace BraroLio.Core.Library;

/// <summary>
/// 把扫盘途中喂进来的材质和着色器按范围（子目录）收起来，再判出每个范围用的渲染管线。
/// 这个类只负责聚合出那张清单；枚举和扩展名判定归 <c>AssetGlobalIndex</c>。
/// </summary>
public sealed class AssetPipelineCollector
{
    // ---------- 由 AssetGlobalIndex 在扫盘途中喂料 ----------

    internal void AddMaterial(string scope, string dir, long size) { lock (_lock) GetScope(scope).Materials.Add((dir, size)); }

    /// <summary>
    /// Reporting the same shader name again in a scope, ignoring case, replaces its earlier
    /// pipeline.
    /// </summary>
    internal void AddShader(string scope, string name, ShaderPipeline pipeline) { lock (_lock) GetScope(scope).Shaders[name] = pipeline; }

    internal void NoteNested(string scope) { lock (_lock) _nested.Add(NormalizeScope(scope)); }

    // ---------- 查询 ----------

    /// <summary>素材树视图的那格图标。</summary>
    /// <returns><c>urp</c> / <c>hdrp</c> / <c>birp</c> / <c>multi</c>；没救就是 <c>null</c>。</returns>
    public string? PipelineFor(string scope, bool includeNested = true)
    {
        lock (_lock)
        {
            var key = NormalizeScope(scope);
            var kinds = new HashSet<RenderPipelineKind>(DecideScope(key));
            // The root key "" takes every nested scope; otherwise only scopes strictly below the
            // key count, so "Art" picks up "Art/Pack" but not "Artwork" and not "Art" itself.
            if (includeNested)
                foreach (var nested in _nested.Where(p => key.Length == 0
                    || p.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    // 下级子项目自己判不出来时，就看它的文件夹名里有没有管线名。
                    var scripts = DecideScope(nested);
                    // A nested scope whose materials decide nothing falls back to its last path
                    // segment, so "Packs/Forest_URP" yields Urp.
                    kinds.UnionWith(scripts.Count > 0 ? scripts : AssetPipelineGuess.KindsIn(Path.GetFileNameWithoutExtension(nested)));
                }
            return AssetPipelineGuess.Combine(kinds);
        }
    }

    private List<RenderPipelineKind> DecideScope(string key)
    {
        if (!_scopes.TryGetValue(key, out var scope)) return [];
        var shaders = VisibleShaders(key);

        // 票数最多的那种一定算；其余的至少两份、且占到四分之一才算。
        var counts = new Dictionary<RenderPipelineKind, int>();
        foreach (var (dir, size) in scope.Materials)
        {
            var kind = MaterialTally.ByMaterialFile(dir, size, shaders, out _);
            if (kind != RenderPipelineKind.Unknown) counts[kind] = counts.GetValueOrDefault(kind) + 1;
        }
        if (counts.Count == 0) return [];
        var total = counts.Values.Sum();
        var max = counts.Values.Max();
        // && binds before ||. Example: Urp 6, BuiltIn 3 and Hdrp 1 give a total of 10 and a max of
        // 6. Urp stays as the max, BuiltIn stays because 3 ≥ 2 and 12 ≥ 10, and Hdrp drops, giving
        // two kinds.
        return counts
                .Where(kv => kv.Value == max || kv.Value >= 2 && kv.Value * 4 >= total)
                .Select(kv => kv.Key)
                .ToList();
    }

    /// <summary>这一级能看到的着色器。</summary>
    private Dictionary<string, ShaderPipeline> VisibleShaders(string key)
    {
        var merged = new Dictionary<string, ShaderPipeline>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first non-covering scope enumerated for each name; covering scopes
        // overwrite these afterwards.
        foreach (var (name, scope) in _scopes)   // 不覆盖这一级的范围只当兜底，先到先得
            if (!Covers(name, key))
                foreach (var (shader, pipe) in scope.Shaders)
                    merged.TryAdd(shader, pipe);
        // 覆盖这一级的范围从根往下排，近的盖远的。
        foreach (var (name, scope) in _scopes.Where(p => Covers(p.Key, key)).OrderBy(p => p.Key.Length))
            foreach (var (shader, pipe) in scope.Shaders)
                merged[shader] = pipe;
        return merged;
    }

    /// <param name="scope"><c>""</c> = 根，覆盖所有范围。</param>
    private static bool Covers(string scope, string key) =>
        scope.Length == 0 || scope.Equals(key, StringComparison.OrdinalIgnoreCase) || key.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase);

    // ---------- 内部 ----------

    private CollectorScope GetScope(string scope)
    {
        var key = NormalizeScope(scope);
        if (!_scopes.TryGetValue(key, out var scopeObj))
            _scopes[key] = scopeObj = new CollectorScope();
        return scopeObj;
    }

    /// <summary>
    /// Example: "\\Art\\Trees\\" becomes "Art/Trees", so keys made with either slash style match.
    /// </summary>
    private static string NormalizeScope(string scope) => scope.Replace('\\', '/').Trim('/');

    private readonly object _lock = new();
    /// <summary>"" = 根。只在锁里改。</summary>
    private readonly Dictionary<string, CollectorScope> _scopes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _nested = new(StringComparer.OrdinalIgnoreCase);

    private sealed class CollectorScope
    {
        public List<(string Dir, long Size)> Materials { get; } = [];
        public Dictionary<string, ShaderPipeline> Shaders { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
