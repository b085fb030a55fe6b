/*
 * Loads a bitmap for an Image or ImageBrush from an attached path and decode width, applying a
 * cached bitmap at once and decoding any other in the background. Every change to either property
 * bumps a per-object version number. Each stage of a load compares that number with the one it
 * started with, so only the latest request can reach the target.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BraroLio.App.Controls;

/// <summary>
/// Binds a file path to an image (or an <see cref="ImageBrush"/>) off the UI thread.
/// </summary>
public static class AsyncImage
{
    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached("DecodeWidth", typeof(int), typeof(AsyncImage),
            new PropertyMetadata(0, OnChanged));

    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached("Path", typeof(string), typeof(AsyncImage),
            new PropertyMetadata(null, OnChanged));

    /// <summary>Leave the old image in place until the new one decodes.</summary>
    public static readonly DependencyProperty KeepPreviousProperty =
        DependencyProperty.RegisterAttached("KeepPrevious", typeof(bool), typeof(AsyncImage),
            new PropertyMetadata(false));

    /// <summary>A monotonic stamp per bound object.</summary>
    private sealed class RequestStamp
    {
        public int Version;
    }

    /// <summary>
    /// Weakly keyed, so a stamp lives only as long as its bound object and never needs removing.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, RequestStamp> Stamps = new();

    public static int GetDecodeWidth(DependencyObject d) => (int)d.GetValue(DecodeWidthProperty);

    public static void SetDecodeWidth(DependencyObject d, int value) => d.SetValue(DecodeWidthProperty, value);

    public static string? GetPath(DependencyObject d) => (string?)d.GetValue(PathProperty);

    public static void SetPath(DependencyObject d, string? value) => d.SetValue(PathProperty, value);

    public static bool GetKeepPrevious(DependencyObject d) => (bool)d.GetValue(KeepPreviousProperty);

    public static void SetKeepPrevious(DependencyObject d, bool value) => d.SetValue(KeepPreviousProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        RequestStamp stamp = Stamps.GetOrCreateValue(d);
        // Incremented before any early return so that an older load still in flight sees a
        // mismatch and drops its result, even when the new path is empty or cached.
        int version = Interlocked.Increment(ref stamp.Version);
        string? path = GetPath(d);
        int width = GetDecodeWidth(d);

        if (string.IsNullOrWhiteSpace(path))
        {
            SetTarget(d, null);
            return;
        }

        BitmapSource? cached = ImagePathConverter.TryGetCached(path, width);
        if (cached is not null)
        {
            SetTarget(d, cached);
            return;
        }

        // Without KeepPrevious the old picture is cleared now, so it is not shown while the new
        // one decodes.
        if (!GetKeepPrevious(d))
            SetTarget(d, null);

        _ = LoadAsync(d, stamp, version, path, width);
    }

    private static async Task LoadAsync(DependencyObject d, RequestStamp stamp, int expectedVersion, string path, int width)
    {
        // The lambda reports whether a newer request has replaced this one, for the loader to
        // check.
        BitmapSource? image = await ImagePathConverter
            .LoadAsync(path, width, () => Volatile.Read(ref stamp.Version) != expectedVersion)
            .ConfigureAwait(false);

        if (Volatile.Read(ref stamp.Version) != expectedVersion)
            return;

        // Target properties must be set on the object's dispatcher thread. The version is checked
        // again there because another change may have arrived while this call was queued.
        await d.Dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(ref stamp.Version) != expectedVersion)
                return;
            // The live path, compared without regard to case, and the width must still match the
            // inputs this load used.
            if (!string.Equals(GetPath(d), path, StringComparison.OrdinalIgnoreCase) || GetDecodeWidth(d) != width)
                return;
            SetTarget(d, image);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void SetTarget(DependencyObject d, ImageSource? image)
    {
        switch (d)
        {
            // A frozen brush cannot be changed, so it is skipped, as are objects of any other
            // type.
            case ImageBrush brush when !brush.IsFrozen:
                brush.ImageSource = image;
                break;
            case Image img:
                img.Source = image;
                break;
        }
    }
}
