namespace BraroLio.App.ViewModels.Common;

/// <summary>
/// A field that holds the cancellation source of the run in progress. The run that creates a
/// source owns and disposes it; the slot only cancels the run it replaces and lets go of its own.
/// </summary>
public static class CancellationSlot
{
    /// <summary>Puts <paramref name="next"/> in the slot and cancels the run it replaces.</summary>
    public static void Replace(ref CancellationTokenSource? slot, CancellationTokenSource next)
        => CancelQuietly(Interlocked.Exchange(ref slot, next));

    /// <summary>Empties the slot if it still holds <paramref name="own"/>; a newer run's source stays.</summary>
    public static void Release(ref CancellationTokenSource? slot, CancellationTokenSource own)
        => Interlocked.CompareExchange(ref slot, null, own);

    /// <summary>Empties the slot and cancels the run it held.</summary>
    public static void Cancel(ref CancellationTokenSource? slot)
        => CancelQuietly(Interlocked.Exchange(ref slot, null));

    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Its run has already ended and disposed it.
        }
    }
}
