/*
 * Small rounded badge, built as a Border around a TextBlock, that names a render pipeline from a
 * lower-case code. Each property change and the constructor call Update. Update maps the code to
 * its text, tooltip and brush suffix, or collapses the badge when the code is unknown. On images
 * it uses fixed brushes from a dictionary. Elsewhere it binds to resources named
 * JbPipeline{suffix}ForegroundBrush and JbPipeline{suffix}BackgroundBrush, which ApplyTheme
 * writes, so existing badges recolour when the theme changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraroLio.App.Controls;

/// <summary>
/// 渲染管线标签：显示素材所用的渲染管线（内置管线 / URP / HDRP / 多管线），
/// 颜色和文字一起表达。
/// </summary>
public sealed class PipelineTag : Border
{
    public static readonly DependencyProperty PipelineProperty =
        DependencyProperty.Register(
            nameof(Pipeline),
            typeof(string),
            typeof(PipelineTag),
            new PropertyMetadata(null, static (d, _) => ((PipelineTag)d).Update()));

    /// <summary>
    /// Border has no font size of its own, so this property forwards each new value to the inner
    /// TextBlock.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty =
        DependencyProperty.Register(
            nameof(FontSize),
            typeof(double),
            typeof(PipelineTag),
            new PropertyMetadata(12.0, static (d, e) => ((PipelineTag)d)._text.FontSize = (double)e.NewValue));

    /// <summary>
    /// 落在图片上时使用半透明的深色底和白色文字，内置管线只显示「内置」。
    /// </summary>
    public static readonly DependencyProperty OnImageProperty =
        DependencyProperty.Register(
            nameof(OnImage),
            typeof(bool),
            typeof(PipelineTag),
            new PropertyMetadata(false, static (d, _) => ((PipelineTag)d).Update()));

    public static readonly DependencyProperty ToolTipSuffixProperty =
        DependencyProperty.Register(
            nameof(ToolTipSuffix),
            typeof(string),
            typeof(PipelineTag),
            new PropertyMetadata(null, static (d, _) => ((PipelineTag)d).Update()));

    /// <summary>
    /// Keys match the capitalised suffix computed in Update, not the lower-case codes.
    /// </summary>
    private static readonly Dictionary<string, Brush> OnImageBrushes = new()
    {
        ["BuiltIn"] = Frozen(Color.FromArgb(230, 0x5A, 0x5A, 0x5A)),
        ["Urp"] = Frozen(Color.FromArgb(230, 0x0B, 0x5C, 0xB5)),
        ["Hdrp"] = Frozen(Color.FromArgb(230, 0x74, 0x37, 0xB3)),
        ["Multi"] = Frozen(Color.FromArgb(230, 0x06, 0x74, 0x6E)),
    };

    private readonly TextBlock _text;

    public PipelineTag()
    {
        // FontSize 12 here mirrors the property default, because the forwarding callback does not
        // run for a default value.
        _text = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.None };
        Child = _text;
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(7, 2, 7, 2);
        VerticalAlignment = VerticalAlignment.Center;
        SnapsToDevicePixels = true;
        // With Pipeline still null, this collapses the badge until a known code is set.
        Update();
    }

    public bool OnImage
    {
        get => (bool)GetValue(OnImageProperty);
        set => SetValue(OnImageProperty, value);
    }

    public string? ToolTipSuffix
    {
        get => (string?)GetValue(ToolTipSuffixProperty);
        set => SetValue(ToolTipSuffixProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public string? Pipeline
    {
        get => (string?)GetValue(PipelineProperty);
        set => SetValue(PipelineProperty, value);
    }

    /// <summary>
    /// Codes are matched exactly and case-sensitively; any other value, including null, gives null,
    /// which hides the badge.
    /// </summary>
    public static string? TextOf(string? code) => code switch
    {
        "builtin" => "内置管线",
        "urp" => "URP",
        "hdrp" => "HDRP",
        "multi" => "多管线",
        _ => null,
    };

    public static string? ToolTipOf(string? code) => code switch
    {
        "builtin" => "渲染管线：内置管线（Built-in）",
        "urp" => "渲染管线：URP（通用渲染管线）",
        "hdrp" => "渲染管线：HDRP（高清渲染管线）",
        "multi" => "包里同时带了几个渲染管线的版本",
        _ => null,
    };

    private void Update()
    {
        var code = Pipeline;
        // Only the on-image builtin case gets the short label; every other code goes through
        // TextOf.
        var text = OnImage && code == "builtin" ? "内置" : TextOf(code);
        if (text is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        // Past the null check the code is one of the four known values, so the fallback arm is
        // reached only for "builtin".
        var suffix = code switch
        {
            "urp" => "Urp",
            "hdrp" => "Hdrp",
            "multi" => "Multi",
            _ => "BuiltIn",
        };

        _text.Text = text;
        if (OnImage)
        {
            // A local value replaces any earlier resource reference; the else branch sets the
            // reference again when OnImage turns off.
            _text.Foreground = System.Windows.Media.Brushes.White;
            Background = OnImageBrushes[suffix];
        }
        else
        {
            _text.SetResourceReference(TextBlock.ForegroundProperty, "JbPipeline" + suffix + "ForegroundBrush");
            SetResourceReference(BackgroundProperty, "JbPipeline" + suffix + "BackgroundBrush");
        }

        // ToolTipOf is never null here, because the code is known; a null suffix just adds
        // nothing.
        ToolTip = ToolTipOf(code) + ToolTipSuffix;
        Visibility = Visibility.Visible;
    }

    /// <summary>主题切换时刷新标签的前景和背景画刷。</summary>
    public static void ApplyTheme(ResourceDictionary resources, bool dark)
    {
        // Each tuple holds a suffix with its light foreground, light background, dark foreground
        // and dark background. For example, dark with Urp stores the dark foreground under
        // "JbPipelineUrpForegroundBrush".
        foreach (var (suffix, lightFg, lightBg, darkFg, darkBg) in new[]
        {
            ("BuiltIn", Color.FromRgb(0x5A, 0x5A, 0x5A), Color.FromArgb(0x16, 0x00, 0x00, 0x00), Color.FromRgb(0xC4, 0xC4, 0xC4), Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
            ("Urp", Color.FromRgb(0x0B, 0x5C, 0xB5), Color.FromArgb(0x1C, 0x0F, 0x6C, 0xD6), Color.FromRgb(0x86, 0xBE, 0xFF), Color.FromArgb(0x2E, 0x4C, 0x9A, 0xFF)),
            ("Hdrp", Color.FromRgb(0x74, 0x37, 0xB3), Color.FromArgb(0x1C, 0x8A, 0x4F, 0xD0), Color.FromRgb(0xCD, 0xA8, 0xFF), Color.FromArgb(0x2E, 0xA2, 0x72, 0xFF)),
            ("Multi", Color.FromRgb(0x06, 0x74, 0x6E), Color.FromArgb(0x1C, 0x0E, 0x9A, 0x92), Color.FromRgb(0x63, 0xD6, 0xCC), Color.FromArgb(0x2E, 0x2F, 0xC4, 0xB8)),
        })
        {
            resources["JbPipeline" + suffix + "ForegroundBrush"] = Frozen(dark ? darkFg : lightFg);
            resources["JbPipeline" + suffix + "BackgroundBrush"] = Frozen(dark ? darkBg : lightBg);
        }
    }

    /// <summary>
    /// Freezing makes the brush read-only, so one instance can be shared by every badge.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
