using System.Threading;

namespace BraroLio.App.Services;

/// <summary>
/// 一个字段只放“当前这一次”后台任务的取消令牌源：新的一次放进来时取消旧的，
/// 任务结束时只在字段仍是自己时才清空（令牌源由开启它的任务自己释放）。
/// </summary>
internal static class CancellationSlot
{
    /// <summary>放入新的令牌源（可为 null），并取消被换下来的那一个。</summary>
    public static void Replace(ref CancellationTokenSource? slot, CancellationTokenSource? next)
        => Interlocked.Exchange(ref slot, next)?.Cancel();

    /// <summary>字段仍是 <paramref name="owner"/> 时清空并返回 true；已被更新的一次替换时不动它，返回 false。</summary>
    public static bool Release(ref CancellationTokenSource? slot, CancellationTokenSource owner)
        => ReferenceEquals(Interlocked.CompareExchange(ref slot, null, owner), owner);

    /// <summary>取消并清空当前的令牌源。</summary>
    public static void Cancel(ref CancellationTokenSource? slot)
        => Interlocked.Exchange(ref slot, null)?.Cancel();
}
