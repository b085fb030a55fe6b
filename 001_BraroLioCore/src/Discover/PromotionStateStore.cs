/*
 * Keeps per-user promotion state in a JSON file: timed dismissals of single promotions or whole
 * placements, last-shown times per placement, and last click times used to throttle click
 * tracking. Each public method takes the lock and loads the state, which is read from the file
 * once and then cached. Most methods then prune expired entries against the given or current time
 * before reading, changing or saving the state. Read and write failures are swallowed, so the
 * store falls back to an empty or memory-only state.
 */
using System.Text.Json;
using BraroLio.Core.Data;
namespace BraroLio.Core.Discover;
public sealed class PromotionStateStore
{
    private readonly string _filePath;
    private readonly object _sync = new();
    private PromotionUserState? _cached;
    /// <summary>
    /// Reads AppDataPaths.Root when the store is built, so any UseRoot call must come first for the
    /// store to follow it.
    /// </summary>
    public PromotionStateStore() : this(Path.Combine(AppDataPaths.Root, "Cache", "Discover", "promo-state.json"))
    {}
    public PromotionStateStore(string filePath)
    {
        _filePath = filePath;
    }
    public PromotionUserState LoadSnapshot(DateTimeOffset? utcNow = null)
    {
        lock (_sync)
        {
            var s=Load();
            Prune(s,utcNow??DateTimeOffset.UtcNow);
            // Returns a deep copy, so callers cannot alter the cached state outside the lock.
            return Clone(s);
        }
    }
    /// <summary>从本机临时隐藏一条推广；不调用后端。</summary>
    public void DismissPromotion(long promotionId,TimeSpan? duration=null,DateTimeOffset? utcNow=null)
    {
        if(promotionId<=0)return;
        var now=utcNow??DateTimeOffset.UtcNow;
        var until=now+(duration??PromotionCooldowns.DefaultDismissDuration);
        lock (_sync)
        {
            var s=Load();
            Prune(s,now);
            // Prune drops this entry once now reaches the stored expiry time.
            s.DismissedPromotionUntilUtc[promotionId]=until;
            Save(s);
        }
    }
    /// <summary>从本机临时隐藏某一「位置」；不影响其它位置。</summary>
    public void DismissPlacement(string placement,TimeSpan? duration=null,DateTimeOffset? utcNow=null)
    {
        if(string.IsNullOrWhiteSpace(placement))return;
        // Keys are trimmed and lower-cased, so " Banner " and "banner" dismiss the same placement.
        var key=placement.Trim().ToLowerInvariant();
        var now=utcNow??DateTimeOffset.UtcNow;
        var until=now+(duration??PromotionCooldowns.DefaultDismissDuration);
        lock (_sync)
        {
            var s=Load();
            Prune(s,now);
            s.DismissedPlacementUntilUtc[key]=until;
            Save(s);
        }
    }
    public void RecordShown(string placement,IEnumerable<long> promotionIds,DateTimeOffset? utcNow=null)
    {
        if(string.IsNullOrWhiteSpace(placement))return;
        // Non-positive and repeated ids are dropped, for example [3, 0, 3, -1, 5] becomes [3, 5];
        // if none are left, nothing is written.
        var ids=promotionIds.Where(id=>id>0).Distinct().ToList();
        if(ids.Count==0)return;
        var key=placement.Trim().ToLowerInvariant();
        var now=utcNow??DateTimeOffset.UtcNow;
        lock (_sync)
        {
            var s=Load();
            Prune(s,now);
            // Each placement gets its own map of id to time, created on first use.
            if(!s.LastShownByPlacementUtc.TryGetValue(key,out var map))
            {
                map=new Dictionary<long,DateTimeOffset>();
                s.LastShownByPlacementUtc[key]=map;
            }
            foreach(var id in ids)
                map[id]=now;
            Save(s);
        }
    }
    public bool TryClaimClickTrack(long promotionId,DateTimeOffset? utcNow=null)
    {
        if(promotionId<=0)return false;
        var now=utcNow??DateTimeOffset.UtcNow;
        lock (_sync)
        {
            var s=Load();
            Prune(s,now);
            // A click inside the cooldown is refused without touching the stored time, so the
            // window runs from the last accepted click.
            if(s.LastClickUtc.TryGetValue(promotionId,out var prev)
                &&now-prev<PromotionCooldowns.ClickTrackCooldown)
            {
                return false;
            }
            s.LastClickUtc[promotionId]=now;
            Save(s);
            return true;
        }
    }
    /// <summary>清空临时隐藏名单（promotion 级 + placement 级）。</summary>
    public void ClearAllDismissals()
    {
        lock (_sync)
        {
            var s=Load();
            // Only the two dismissal maps are emptied; shown and click history are kept.
            s.DismissedPromotionUntilUtc.Clear();
            s.DismissedPlacementUntilUtc.Clear();
            Save(s);
        }
    }
    public bool HasActiveDismissals(DateTimeOffset? utcNow=null)
    {
        var now=utcNow??DateTimeOffset.UtcNow;
        lock (_sync)
        {
            var s=Load();
            // Pruning first means expired dismissals do not count; the pruned state stays in the
            // cache but is not saved here.
            Prune(s,now);
            return s.DismissedPromotionUntilUtc.Count>0||s.DismissedPlacementUntilUtc.Count>0;
        }
    }
    private PromotionUserState Load()
    {
        // Once the cache is set it is the only source, so later changes to the file are not seen.
        if(_cached!=null)return _cached;
        try
        {
            if(File.Exists(_filePath))
            {
                var json=File.ReadAllText(_filePath);
                var state=JsonSerializer.Deserialize<PromotionUserState>(json,JsonOptions);
                if(state!=null)
                {
                    state.DismissedPromotionUntilUtc??=new Dictionary<long,DateTimeOffset>();
                    // The string-keyed maps are rebuilt with a case-insensitive comparer, and
                    // missing maps in older or partial JSON become empty ones.
                    state.DismissedPlacementUntilUtc=new Dictionary<string,DateTimeOffset>(
                        state.DismissedPlacementUntilUtc??new Dictionary<string,DateTimeOffset>(),
                        StringComparer.OrdinalIgnoreCase);
                    state.LastShownByPlacementUtc=new Dictionary<string,Dictionary<long,DateTimeOffset>>(
                        state.LastShownByPlacementUtc??new Dictionary<string,Dictionary<long,DateTimeOffset>>(),
                        StringComparer.OrdinalIgnoreCase);
                    state.LastClickUtc??=new Dictionary<long,DateTimeOffset>();
                    _cached=state;
                    return _cached;
                }
            }
        }
        catch
        {
            // 推广状态文件损坏或版本过旧时静默重建，避免影响主启动。
        }
        // Reached when the file is missing, holds null or fails to parse; this empty state is
        // cached, and the next Save replaces the file.
        _cached=new PromotionUserState();
        return _cached;
    }
    private static void Prune(PromotionUserState s,DateTimeOffset now)
    {
        // Dismissals expire when their time is at or before now.
        foreach(var id in s.DismissedPromotionUntilUtc.Where(kv=>kv.Value<=now).Select(kv=>kv.Key).ToList())
            s.DismissedPromotionUntilUtc.Remove(id);
        foreach(var key in s.DismissedPlacementUntilUtc.Where(kv=>kv.Value<=now).Select(kv=>kv.Key).ToList())
            s.DismissedPlacementUntilUtc.Remove(key);
        // Shown entries older than 7 days and click entries older than 10 minutes are removed;
        // empty placement maps are left in place.
        foreach(var (_,shown) in s.LastShownByPlacementUtc)
            foreach(var id in shown.Where(kv=>now-kv.Value>TimeSpan.FromDays(7)).Select(kv=>kv.Key).ToList())
                shown.Remove(id);
        foreach(var id in s.LastClickUtc.Where(kv=>now-kv.Value>TimeSpan.FromMinutes(10)).Select(kv=>kv.Key).ToList())
            s.LastClickUtc.Remove(id);
    }
    private void Save(PromotionUserState s)
    {
        try
        {
            var dir=Path.GetDirectoryName(_filePath);
            if(!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Writing to a uniquely named temp file first means a failed write leaves the existing
            // state file untouched until the move replaces it.
            var tmp=_filePath+$".{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tmp,JsonSerializer.Serialize(s,JsonOptions));
                File.Move(tmp,_filePath,overwrite:true);
            }
            finally
            {
                // Removes the temp file when the move did not happen; errors during this cleanup
                // are ignored.
                try
                {
                    if(File.Exists(tmp))File.Delete(tmp);
                }
                catch
                {}
            }
        }
        catch
        {
            // 本地状态为「减打扰」增强项，写盘失败不应影响推广展示或主程序运行。
        }
    }
    private static PromotionUserState Clone(PromotionUserState s)
    {
        var c=new PromotionUserState
        {
            DismissedPromotionUntilUtc=new Dictionary<long,DateTimeOffset>(s.DismissedPromotionUntilUtc),
            DismissedPlacementUntilUtc=new Dictionary<string,DateTimeOffset>(s.DismissedPlacementUntilUtc,StringComparer.OrdinalIgnoreCase),
            LastShownByPlacementUtc=new Dictionary<string,Dictionary<long,DateTimeOffset>>(StringComparer.OrdinalIgnoreCase),
            LastClickUtc=new Dictionary<long,DateTimeOffset>(s.LastClickUtc)
        };
        // The nested per-placement maps are copied one by one, because the outer dictionary was
        // created empty and sharing them would expose the cache.
        foreach(var (k,v) in s.LastShownByPlacementUtc)
            c.LastShownByPlacementUtc[k]=new Dictionary<long,DateTimeOffset>(v);
        return c;
    }
    /// <summary>
    /// Indented output keeps the state file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new() { WriteIndented = true };
}
