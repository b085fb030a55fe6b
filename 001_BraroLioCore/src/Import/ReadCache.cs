/*
 * Reuses file text read during a scan, so a repeated read of the same file with the same byte
 * limit returns the first result. Open makes a new cache current for the calling async flow and
 * remembers the previous one; Dispose restores it, so caches nest.
 */
namespace BraroLio.Core.Import;

/// <summary>
/// 一次扫描里同一份文件只读一遍：<see cref="Open"/> 之后，这个线程（和它的 async 延续）里
/// <see cref="UnityProjectProfile.BoundedRead"/> 读过的文字留着复用，Dispose 时丢掉。
/// </summary>
public sealed class ReadCache : IDisposable
{
    private static readonly AsyncLocal<ReadCache?> Active = new();

    /// <summary>
    /// Keyed by path and byte limit, so a different limit reads the file again; null results are
    /// cached too.
    /// </summary>
    private readonly Dictionary<(string Path, int MaxBytes), string?> _texts = new();
    private readonly ReadCache? _outer;

    private ReadCache(ReadCache? outer)
    {
        _outer = outer;
    }

    internal static ReadCache? Current => Active.Value;

    public static ReadCache Open()
    {
        var cache = new ReadCache(Active.Value);
        Active.Value = cache;
        return cache;
    }

    internal string? GetOrRead(string path, int maxBytes, Func<string?> read)
    {
        lock (_texts)
        {
            if (_texts.TryGetValue((path, maxBytes), out var text))
            {
                return text;
            }
        }

        // The read runs outside the lock, so two threads may both read the same key, and the later
        // store wins.
        var fresh = read();
        lock (_texts)
        {
            _texts[(path, maxBytes)] = fresh;
        }

        return fresh;
    }

    public void Dispose()
    {
        if (Active.Value == this)
        {
            Active.Value = _outer;
        }
    }
}
