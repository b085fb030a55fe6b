/*
 * Chooses which of two image sources to show, and derives the read-only values the view binds to.
 * A change to PreviewImage, OriginalImage or ShowOriginal runs RefreshState, which recomputes the
 * active image, the empty-state flag, whether comparison is possible and the toggle label all
 * together. Caption changes update HasCaption on their own path.
 */
using Wpf.Ui.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;

namespace BraroLio.App.Controls;

public partial class ImagePreviewCanvas : UserControl
{
    /// <summary>
    /// PreviewImage, OriginalImage and ShowOriginal share OnImageSourceChanged, so every derived
    /// value reflects all three inputs at once.
    /// </summary>
    public static readonly DependencyProperty PreviewImageProperty = DependencyProperty.Register(
        nameof(PreviewImage),
        typeof(ImageSource),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(null, OnImageSourceChanged));

    public static readonly DependencyProperty OriginalImageProperty = DependencyProperty.Register(
        nameof(OriginalImage),
        typeof(ImageSource),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(null, OnImageSourceChanged));

    public static readonly DependencyProperty ShowOriginalProperty = DependencyProperty.Register(
        nameof(ShowOriginal),
        typeof(bool),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(false, OnImageSourceChanged));

    /// <summary>
    /// HasCaption is set only when Caption changes; with the empty default, its own default of
    /// false already matches.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption),
        typeof(string),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(string.Empty, OnCaptionChanged));

    /// <summary>
    /// This is placeholder text; it has no callback because nothing is derived from it.
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty = DependencyProperty.Register(
        nameof(EmptyText),
        typeof(string),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata("选择图片后这里显示效果预览"));

    /// <summary>
    /// The read-only keys are private, so only this class can write these values; other code reads
    /// them through the public DependencyProperty fields below.
    /// </summary>
    private static readonly DependencyPropertyKey ActiveImagePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(ActiveImage),
        typeof(ImageSource),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(null));

    /// <summary>
    /// The default of true matches the state where no image is set.
    /// </summary>
    private static readonly DependencyPropertyKey ShowEmptyStatePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(ShowEmptyState),
        typeof(bool),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(true));

    private static readonly DependencyPropertyKey CanCompareOriginalPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(CanCompareOriginal),
        typeof(bool),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(false));

    private static readonly DependencyPropertyKey HasCaptionPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(HasCaption),
        typeof(bool),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata(false));

    private static readonly DependencyPropertyKey CompareToggleTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(CompareToggleText),
        typeof(string),
        typeof(ImagePreviewCanvas),
        new PropertyMetadata("对比原图"));

    public static readonly DependencyProperty ActiveImageProperty = ActiveImagePropertyKey.DependencyProperty;

    public static readonly DependencyProperty ShowEmptyStateProperty = ShowEmptyStatePropertyKey.DependencyProperty;

    public static readonly DependencyProperty CanCompareOriginalProperty = CanCompareOriginalPropertyKey.DependencyProperty;

    public static readonly DependencyProperty HasCaptionProperty = HasCaptionPropertyKey.DependencyProperty;

    public static readonly DependencyProperty CompareToggleTextProperty = CompareToggleTextPropertyKey.DependencyProperty;

    public ImagePreviewCanvas()
    {
        InitializeComponent();
        // This brings the derived values into line with whatever inputs exist at construction.
        RefreshState();
    }

    public ImageSource? PreviewImage
    {
        get => (ImageSource?)GetValue(PreviewImageProperty);
        set => SetValue(PreviewImageProperty, value);
    }

    public ImageSource? OriginalImage
    {
        get => (ImageSource?)GetValue(OriginalImageProperty);
        set => SetValue(OriginalImageProperty, value);
    }

    public bool ShowOriginal
    {
        get => (bool)GetValue(ShowOriginalProperty);
        set => SetValue(ShowOriginalProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public ImageSource? ActiveImage => (ImageSource?)GetValue(ActiveImageProperty);

    public bool ShowEmptyState => (bool)GetValue(ShowEmptyStateProperty);

    public bool CanCompareOriginal => (bool)GetValue(CanCompareOriginalProperty);

    public bool HasCaption => (bool)GetValue(HasCaptionProperty);

    public string CompareToggleText => (string)GetValue(CompareToggleTextProperty);

    private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ImagePreviewCanvas)d).RefreshState();

    private static void OnCaptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (ImagePreviewCanvas)d;
        control.SetValue(HasCaptionPropertyKey, !string.IsNullOrWhiteSpace(control.Caption));
    }

    private void RefreshState()
    {
        // Traces: ShowOriginal true with both images set shows the original. ShowOriginal true
        // with OriginalImage null falls back to the preview. With both images null the result is
        // null, which turns on the empty state.
        var active = ShowOriginal && OriginalImage != null
            ? OriginalImage
            : PreviewImage ?? OriginalImage;

        SetValue(ActiveImagePropertyKey, active);
        SetValue(ShowEmptyStatePropertyKey, active == null);
        // Comparing needs both images, whatever ShowOriginal is set to.
        SetValue(CanCompareOriginalPropertyKey, PreviewImage != null && OriginalImage != null);
        // The label depends on ShowOriginal alone, so it can read as showing the original even
        // while the preview is displayed because no original exists.
        SetValue(CompareToggleTextPropertyKey, ShowOriginal ? "正在看：原图" : "对比原图");
    }
}
