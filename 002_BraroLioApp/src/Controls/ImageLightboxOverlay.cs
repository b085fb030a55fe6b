using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraroLio.App.Services;

namespace BraroLio.App.Controls;

/// <summary>
/// 全窗口的看大图层：深色遮罩上放一张图和说明，左右切换，点空白处或按 Esc 关闭。
/// </summary>
public sealed class ImageLightboxOverlay : UserControl
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform, Margin = new Thickness(72, 48, 72, 72) };
    private readonly TextBlock _caption = new()
    {
        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap,
    };
    private readonly Button _previous = new() { Content = "‹", Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(12, 0, 0, 0) };
    private readonly Button _next = new() { Content = "›", Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 12, 0) };
    /// <summary>
    /// _index is only read while _items is non-empty. Show refuses an empty list, so Render never
    /// indexes one.
    /// </summary>
    private IReadOnlyList<ImageLightboxItem> _items = Array.Empty<ImageLightboxItem>();
    private int _index;

    public ImageLightboxOverlay()
    {
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromArgb(0xD8, 0, 0, 0));
        var close = new Button { Content = "✕", Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12) };
        close.Click += (_, _) => Close();
        _previous.Click += (_, _) => Move(-1);
        _next.Click += (_, _) => Move(1);
        // The transparent background makes the empty area hit-testable, so clicks there arrive
        // with the grid as their source.
        var grid = new Grid { Background = Brushes.Transparent };
        foreach (var child in new UIElement[] { _image, _caption, _previous, _next, close })
            grid.Children.Add(child);
        Content = grid;
        // A click on the dark area closes; clicks on the picture or the buttons do not.
        MouseLeftButtonUp += (_, e) => { if (e.OriginalSource == grid) Close(); };
        // Key presses arrive only while the overlay holds focus, which Show takes.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left) Move(-1);
            else if (e.Key == Key.Right) Move(1);
        };
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    /// <summary>打开或关闭时触发，参数为是否打开。</summary>
    public event Action<bool>? OpenChanged;

    public void Show(IReadOnlyList<ImageLightboxItem> items, int index)
    {
        if (items.Count == 0) return;
        _items = items;
        // An out-of-range index is clamped: index 7 with 3 items shows the third image.
        _index = Math.Clamp(index, 0, items.Count - 1);
        Render();
        // Calling Show while already open swaps the images without raising OpenChanged a second
        // time.
        var wasOpen = IsOpen;
        Visibility = Visibility.Visible;
        // Focus only succeeds on a focusable element, and the key handler needs focus.
        Focusable = true;
        Focus();
        if (!wasOpen) OpenChanged?.Invoke(true);
    }

    public void Close()
    {
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        // Dropping the source lets the bitmap go while hidden. The next Show loads it again
        // through Render.
        _image.Source = null;
        OpenChanged?.Invoke(false);
    }

    private void Move(int step)
    {
        if (_items.Count < 2) return;
        // Adding Count before the modulo keeps the result non-negative: index 0, step -1, 3 items
        // gives (0 - 1 + 3) % 3 = 2.
        _index = (_index + step + _items.Count) % _items.Count;
        Render();
    }

    private void Render()
    {
        var item = _items[_index];
        _image.Source = Load(item.Path);
        // The 1-based counter shows only with several images, e.g. "Cat  (2/5)".
        _caption.Text = _items.Count > 1 ? $"{item.Caption}  ({_index + 1}/{_items.Count})" : item.Caption;
        _previous.Visibility = _next.Visibility = _items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns null for a missing, unreadable or malformed path. The image then shows empty while
    /// the caption still appears.
    /// </summary>
    private static ImageSource? Load(string path)
    {
        try
        {
            // OnLoad reads the file now, so the file is not kept locked while the picture shows.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
