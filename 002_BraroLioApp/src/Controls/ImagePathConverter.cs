/*
 * Turns a path string, plus an optional width parameter, into a frozen bitmap that is scaled down
 * for display, and keeps a static cache shared by every instance and caller. Convert and Load
 * decode on the calling thread when the cache misses, and LoadAsync does the same work on the
 * thread pool. Every change to the weak table, the recency list, its index and the byte total
 * happens while holding the lock on Cache; Touch and PruneDeadWeakReferences rely on their callers
 * already holding that lock. Keys combine the path and the decode width, so one file at two widths
 * makes two entries. Forget drops entries by prefix and ClearCache drops all of them.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BraroLio.App.Controls;

/// <summary>
/// 把缩略图的磁盘路径转成 WPF 位图。
///
/// 1. 解码前先探测源图尺寸。文件过大、宽高或像素数超限时直接放弃。
///    调用方给了解码宽度时，先把宽度限制在源图宽度以内（不上采样），
///    按宽高比换算出的高度超过 <see cref="MaxScaledHeight"/> 就改为约束高度，否则约束宽度。
///
/// 2. 缓存是<b>弱引用表 + 固定大小强引用环</b>：强引用环留住最近
///    <see cref="RecentCapacity"/> 张（总量不超过 MaxRecentBytes，单张过大的不进环），
///    命中时刷新它在环里的位置，更老的交给 GC 回收。
///
/// 3. LoadAsync 在进信号量之前、拿到解码位之后以及解码线程开始时都会检查 isStale，
///    让已经过期的请求不再占用 DecodeSlots 里限制的 2 个解码位。
/// </summary>
public sealed class ImagePathConverter : IValueConverter
{
    /// <summary>
    /// It stores the byte estimate made at insertion, so eviction subtracts from _recentBytes
    /// exactly what was added.
    /// </summary>
    private sealed record CacheEntry(string Key, BitmapSource Image, long EstimatedBytes);

    // 弱引用表只是一张「快速命中索引」，实际保命由 Recent 环负责。
    private static readonly Dictionary<string, WeakReference<BitmapSource>> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The most recently touched entry sits at First and eviction takes from Last; RecentIndex maps
    /// a key to its node so a repeat touch can unlink it directly.
    /// </summary>
    private static readonly LinkedList<CacheEntry> Recent = new();
    private static readonly Dictionary<string, LinkedListNode<CacheEntry>> RecentIndex =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the sum of EstimatedBytes over the entries in Recent, and it is changed only under
    /// the lock on Cache.
    /// </summary>
    private static long _recentBytes;
    /// <summary>
    /// Only LoadAsync waits on these slots; the synchronous Convert and Load paths never do.
    /// </summary>
    private static readonly SemaphoreSlim DecodeSlots = new(2);
    private const int RecentCapacity = 240;
    private const long MaxRecentBytes = 96L * 1024 * 1024;
    private const long MaxSingleEntryBytes = 16L * 1024 * 1024;
    /// <summary>
    /// When the weak table grows past this count, the next successful Decode sweeps out the dead
    /// references.
    /// </summary>
    private const int WeakPruneThreshold = 512;
    private const long MaxImageFileBytes = 64L * 1024 * 1024;
    private const int MaxImageDimension = 16_384;
    private const long MaxImagePixels = 64_000_000;
    private const int MaxScaledHeight = 4096;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-string or blank values give null, which leaves the bound target empty.
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // The parameter may be an int or numeric text, so ConverterParameter="320" gives 320;
        // anything else gives 0, and Decode applies no scaling to any width of 0 or below.
        var decodeWidth = parameter switch
        {
            int fixedWidth => fixedWidth,
            string text when int.TryParse(text, out var parsedWidth) => parsedWidth,
            _ => 0
        };
        return Load(path, decodeWidth);
    }

    /// <summary>
    /// A key looks like C:\a.jpg|320, and both dictionaries compare keys ignoring case, so
    /// differences in path casing do not split entries.
    /// </summary>
    private static string Key(string path, int decodeWidth) => $"{path}|{decodeWidth}";

    private static long EstimateBytes(BitmapSource image)
    {
        // The estimate assumes 4 bytes per pixel, so 320×240 gives 307,200; a zero side counts as
        // 1 and a floor of 4096 applies.
        var pixels = (long)Math.Max(1, image.PixelWidth) * Math.Max(1, image.PixelHeight);
        return Math.Max(4096, pixels * 4);
    }

    /// <summary>
    /// 缓存命中（弱引用仍然存活）时返回位图，并刷新它在强引用环里的位置。
    /// </summary>
    public static BitmapSource? TryGetCached(string path, int decodeWidth)
    {
        var key = Key(path, decodeWidth);
        // The same lock guards Recent and RecentIndex, because a hit calls Touch and Touch changes
        // both.
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var reference) &&
                reference.TryGetTarget(out var image))
            {
                // 命中后重新放进固定大小的强引用环，保证「切回来第一帧就能出图」。
                Touch(key, image);
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// 缓存命中优先，否则在当前线程同步解码。
    /// </summary>
    public static BitmapSource? Load(string path, int decodeWidth)
    {
        return TryGetCached(path, decodeWidth) ?? Decode(path, decodeWidth);
    }

    /// <summary>
    /// 在线程池上解码，同时最多占用 2 个解码位；已经命中缓存时直接返回。
    /// </summary>
    public static Task<BitmapSource?> LoadAsync(string path, int decodeWidth)
    {
        return LoadAsync(path, decodeWidth, null);
    }

    /// <summary>
    /// isStale 返回 true 时，旧图不能在等待信号量时仍然占用
    /// 2 个解码位置。解码已经开始后只能继续跑完，由调用方丢弃结果。
    /// </summary>
    public static async Task<BitmapSource?> LoadAsync(
        string path,
        int decodeWidth,
        Func<bool>? isStale)
    {
        // A request that is already stale skips even the cache lookup.
        if (isStale?.Invoke() ?? false)
        {
            return null;
        }
        // 先查缓存，命中时不必排队等待解码位。
        var cached = TryGetCached(path, decodeWidth);
        if (cached != null)
        {
            return cached;
        }

        // This waits for one of the two slots, and the continuation is not forced back onto the
        // caller's context.
        await DecodeSlots.WaitAsync().ConfigureAwait(false);
        try
        {
            if (isStale?.Invoke() ?? false)
            {
                return null;
            }

            // The slot stays held until this pool-thread work returns, so a request that turns
            // stale mid-decode still occupies it.
            return await Task.Run(() =>
            {
                if (isStale?.Invoke() ?? false)
                {
                    return null;
                }
                // The cache is checked again because another request for the same key may have
                // finished decoding while this one waited.
                return TryGetCached(path, decodeWidth) ?? Decode(path, decodeWidth);
            }).ConfigureAwait(false);
        }
        finally
        {
            DecodeSlots.Release();
        }
    }

    private static BitmapSource? Decode(string path, int decodeWidth)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var info = new FileInfo(path);
            // Empty files and files over 64 MiB are rejected before any bytes are read.
            if (!info.Exists || info.Length <= 0 || info.Length > MaxImageFileBytes)
            {
                return null;
            }

            // 整个文件先读进内存：探测尺寸和正式解码都用这份字节，位图也不会占着文件句柄。
            var bytes = File.ReadAllBytes(path);
            // Oversized or unreadable images stop here, before the full decode.
            if (!TryProbeSafeDimensions(bytes, out var sourceWidth, out var sourceHeight))
            {
                return null;
            }

            using var memoryStream = new MemoryStream(bytes, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad pulls the pixels in during EndInit, so disposing memoryStream at the end of
            // this method does not affect the bitmap.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.StreamSource = memoryStream;
            if (decodeWidth > 0)
            {
                // 宽度不超过源图宽度；换算后的高度过大时改为约束高度。
                var fitWidth = Math.Min(decodeWidth, sourceWidth);
                // Traces: 4000×3000 at width 800 gives fitHeight 600, so DecodePixelWidth becomes
                // 800. 1000×8000 at width 600 gives fitHeight 4800, so DecodePixelHeight becomes
                // 4096. 500×400 at width 800 has fitWidth equal to the source width, so it decodes
                // at full size.
                var fitHeight = (long)sourceHeight * fitWidth / Math.Max(1, sourceWidth);
                if (fitHeight > MaxScaledHeight)
                {
                    bitmap.DecodePixelHeight = MaxScaledHeight;
                }
                else if (fitWidth < sourceWidth)
                {
                    bitmap.DecodePixelWidth = fitWidth;
                }
            }
            bitmap.EndInit();
            // A frozen bitmap can be read from any thread, which lets LoadAsync hand back an image
            // built on a pool thread.
            bitmap.Freeze();

            var key = Key(path, decodeWidth);
            lock (Cache)
            {
                // This replaces any earlier weak entry for the same key.
                Cache[key] = new WeakReference<BitmapSource>(bitmap);
                Touch(key, bitmap);
                if (Cache.Count > WeakPruneThreshold)
                {
                    PruneDeadWeakReferences();
                }
            }
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryProbeSafeDimensions(byte[] bytes, out int width, out int height)
    {
        width = height = 0;
        try
        {
            using var probeStream = new MemoryStream(bytes, writable: false);
            // This probe reads only the first frame's size; the pixels are decoded later in Decode
            // from the same bytes.
            var decoder = BitmapDecoder.Create(
                probeStream,
                BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            var frame = decoder.Frames.FirstOrDefault();
            if (frame == null)
            {
                return false;
            }
            width = frame.PixelWidth;
            height = frame.PixelHeight;
            if (width <= 0 || height <= 0 || width > MaxImageDimension || height > MaxImageDimension)
            {
                return false;
            }
            // For example, 10,000×8,000 is 80 million pixels, so it fails even though each side is
            // under 16,384.
            return (long)width * height <= MaxImagePixels;
        }
        catch
        {
            return false;
        }
    }

    private static void Touch(string key, BitmapSource image)
    {
        var estimatedBytes = EstimateBytes(image);
        // The old node is unlinked and its bytes subtracted first, so a re-touch moves the entry
        // to the front without counting it twice.
        if (RecentIndex.TryGetValue(key, out var existing))
        {
            _recentBytes = Math.Max(0, _recentBytes - existing.Value.EstimatedBytes);
            Recent.Remove(existing);
            RecentIndex.Remove(key);
        }

        // 2048×2048 estimates exactly 16 MiB and still enters the ring, while 2049×2048 does not;
        // such images stay only in the weak table, and any earlier ring entry was already removed
        // above.
        if (estimatedBytes > MaxSingleEntryBytes)
        {
            return;
        }

        var node = Recent.AddFirst(new CacheEntry(key, image, estimatedBytes));
        RecentIndex[key] = node;
        _recentBytes += estimatedBytes;
        // Entries are evicted from the back until the ring holds at most 240 entries and 96 MiB. A
        // new entry is at most 16 MiB, so it is never evicted by its own insertion.
        while (Recent.Last != null &&
               (Recent.Count > RecentCapacity || _recentBytes > MaxRecentBytes))
        {
            var removed = Recent.Last;
            Recent.RemoveLast();
            RecentIndex.Remove(removed.Value.Key);
            _recentBytes = Math.Max(0, _recentBytes - removed.Value.EstimatedBytes);
        }
    }

    /// <summary>
    /// 已经被回收的 WeakReference 对象照旧留在字典里（只是 TryGetTarget 返回 false），
    /// 长会话可能堆积。写入后条目数超过阈值时触发一次清扫。
    /// </summary>
    private static void PruneDeadWeakReferences()
    {
        List<string>? stale = null;
        foreach (var pair in Cache)
        {
            if (!pair.Value.TryGetTarget(out _))
            {
                (stale ??= new List<string>()).Add(pair.Key);
            }
        }
        if (stale == null)
        {
            return;
        }
        foreach (var key in stale)
        {
            Cache.Remove(key);
        }
    }

    /// <summary>
    /// This only drops references; bitmaps already handed out stay usable.
    /// </summary>
    public static void ClearCache()
    {
        lock (Cache)
        {
            Cache.Clear();
            Recent.Clear();
            RecentIndex.Clear();
            _recentBytes = 0;
        }
    }

    public static void Forget(string folder)
    {
        lock (Cache)
        {
            // The match is a plain case-insensitive prefix on the whole key, so every width of
            // every matching path goes. The keys are copied with ToList before any removal.
            foreach (var key in Cache.Keys.Where(k => k.StartsWith(folder, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Cache.Remove(key);
            }
            // 强引用环里的对应条目也要清掉，否则这些位图仍然被留住、占着内存。
            for (var node = Recent.First; node != null;)
            {
                // Next is captured before Remove, because a node that has been removed no longer
                // links to its neighbour.
                var next = node.Next;
                if (node.Value.Key.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    _recentBytes = Math.Max(0, _recentBytes - node.Value.EstimatedBytes);
                    RecentIndex.Remove(node.Value.Key);
                    Recent.Remove(node);
                }
                node = next;
            }
        }
    }

    /// <summary>
    /// Conversion works one way only; binding back to a path is refused.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
