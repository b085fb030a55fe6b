/*
 * Shows one notification card at a time, either styled by severity or as a busy indicator, and
 * animates it in and out. Show and ShowBusy both bump a generation counter, stop the auto-hide
 * timer, set the icon, brushes and text, then call ShowAnimated. Only Show can start the timer,
 * whose tick calls Hide. Hide fades the card and collapses the host only if no newer Show or
 * ShowBusy ran during the fade. Hovering pauses the timer, and leaving restarts it with a shorter
 * interval when the current toast allows auto-hide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace BraroLio.App.Controls;

/// <summary>
/// 全局浮动通知（Fluent 通用质感）：承载提示框，带进退场动画。
/// </summary>
public partial class FloatingToastHost
{
    private readonly DispatcherTimer _autoHideTimer;
    /// <summary>
    /// Lets Show skip starting the timer while the pointer is already over the card.
    /// </summary>
    private bool _isPointerOver;
    /// <summary>
    /// Holds the last Show's autoHide argument; ShowBusy sets it false so that mouse leave never
    /// schedules a hide for a busy toast.
    /// </summary>
    private bool _autoHideEnabled = true;
    /// <summary>用于 <see cref="Hide"/> 内的「退场」回调，避免快速替换时误隐藏。</summary>
    private int _showGeneration;

    public FloatingToastHost()
    {
        InitializeComponent();
        // This 4.5 s is only a starting value; Show and mouse leave set Interval again before each
        // Start.
        _autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
        _autoHideTimer.Tick += (_, _) =>
        {
            // Stopping first makes each Start produce a single Hide rather than a repeating tick.
            _autoHideTimer.Stop();
            Hide();
        };
    }

    /// <summary>显示一条提示。<paramref name="autoHide"/> 为 <c>false</c> 时不自动关闭（用于倒计时或确认类长文案）。</summary>
    public void Show(
        InfoBarSeverity severity,
        string? title,
        string? message,
        bool autoHide = true)
    {
        // A newer generation makes any pending fade completion from an earlier Hide do nothing, so
        // a toast that replaces a fading one stays visible.
        _showGeneration++;
        _autoHideTimer.Stop();
        _autoHideEnabled = autoHide;

        BusyRing.Visibility = Visibility.Collapsed;
        StatusIcon.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;

        ApplySeverityVisuals(severity);

        // An empty title falls back to the message. With title "Saved" and message " Saved", the
        // trimmed texts match, so hasMsg is false and only the title line shows.
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? message : title;

        var hasMsg = !string.IsNullOrWhiteSpace(message)
            && !string.Equals(title?.Trim(), message.Trim(), StringComparison.Ordinal);
        MessageText.Text = hasMsg ? message : "";
        MessageText.Visibility = hasMsg ? Visibility.Visible : Visibility.Collapsed;

        ShowAnimated();

        // If the pointer is over the card, no timer starts here; leaving the card starts it at 2.5
        // s.
        if (autoHide && !_isPointerOver)
        {
            // Errors and warnings stay 6 s, and every other severity stays 4.5 s.
            _autoHideTimer.Interval = TimeSpan.FromSeconds(severity is InfoBarSeverity.Error or InfoBarSeverity.Warning ? 6.0 : 4.5);
            _autoHideTimer.Start();
        }
    }

    /// <summary>显示忙碌状态提示框（不自动关闭）。</summary>
    public void ShowBusy(string? title, string? message)
    {
        _showGeneration++;
        _autoHideTimer.Stop();
        _autoHideEnabled = false;

        StatusIcon.Visibility = Visibility.Collapsed;
        BusyRing.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Collapsed;

        // StatusIcon is left unchanged because it is collapsed; only the badge and border take
        // attention and accent brushes.
        IconBadge.SetResourceReference(BackgroundProperty, "SystemFillColorAttentionBackgroundBrush");
        ToastCard.SetResourceReference(BorderBrushProperty, "AccentFillColorDefaultBrush");

        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "正在处理中…" : title;

        var hasMsg = !string.IsNullOrWhiteSpace(message);
        MessageText.Text = hasMsg ? message : "";
        MessageText.Visibility = hasMsg ? Visibility.Visible : Visibility.Collapsed;

        ShowAnimated();
    }

    private void ShowAnimated()
    {
        // The host must be visible before the animations start, or nothing would be seen.
        Visibility = Visibility.Visible;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        // Above 0.2 opacity the fade-in continues from the current value, so a visible or
        // half-faded card does not flash to zero.
        ToastCard.BeginAnimation(OpacityProperty, new DoubleAnimation
        {
            From = ToastCard.Opacity > 0.2 ? ToastCard.Opacity : 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = ease
        });

        // The 14 px slide-down plays only when the card was nearly invisible; otherwise Y animates
        // from 0, which gives no movement.
        CardTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
        {
            From = ToastCard.Opacity > 0.2 ? 0 : -14,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = ease
        });
    }

    /// <summary>主动隐藏。</summary>
    public void Hide()
    {
        _autoHideTimer.Stop();
        // A collapsed host has nothing to animate, so only the timer stop matters.
        if (Visibility != Visibility.Visible)
            return;

        // Captured so the completion handler can tell whether a newer toast was shown during the
        // 160 ms fade.
        var gen = _showGeneration;
        // With no From, the fade starts at whatever opacity the card currently has.
        var fade = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(160), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        fade.Completed += (_, _) =>
        {
            if (_showGeneration == gen)
                Visibility = Visibility.Collapsed;
        };
        ToastCard.BeginAnimation(OpacityProperty, fade);

        CardTranslate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
        {
            To = -10,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        });
    }

    private void ApplySeverityVisuals(InfoBarSeverity severity)
    {
        // Any severity other than Success, Warning and Error uses the info icon, accent foreground
        // and neutral border.
        switch (severity)
        {
            case InfoBarSeverity.Success:
                StatusIcon.Symbol = SymbolRegular.CheckmarkCircle24;
                StatusIcon.SetResourceReference(ForegroundProperty, "SystemFillColorSuccessBrush");
                IconBadge.SetResourceReference(BackgroundProperty, "SystemFillColorSuccessBackgroundBrush");
                ToastCard.SetResourceReference(BorderBrushProperty, "SystemFillColorSuccessBrush");
                break;
            case InfoBarSeverity.Warning:
                StatusIcon.Symbol = SymbolRegular.Warning24;
                StatusIcon.SetResourceReference(ForegroundProperty, "SystemFillColorCautionBrush");
                IconBadge.SetResourceReference(BackgroundProperty, "SystemFillColorCautionBackgroundBrush");
                ToastCard.SetResourceReference(BorderBrushProperty, "SystemFillColorCautionBrush");
                break;
            case InfoBarSeverity.Error:
                StatusIcon.Symbol = SymbolRegular.ErrorCircle24;
                StatusIcon.SetResourceReference(ForegroundProperty, "SystemFillColorCriticalBrush");
                IconBadge.SetResourceReference(BackgroundProperty, "SystemFillColorCriticalBackgroundBrush");
                ToastCard.SetResourceReference(BorderBrushProperty, "SystemFillColorCriticalBrush");
                break;
            default:
                StatusIcon.Symbol = SymbolRegular.Info24;
                StatusIcon.SetResourceReference(ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                IconBadge.SetResourceReference(BackgroundProperty, "SystemFillColorAttentionBackgroundBrush");
                ToastCard.SetResourceReference(BorderBrushProperty, "ControlStrokeColorDefaultBrush");
                break;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();

    private void OnToastMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _isPointerOver = true;
        // Stops the countdown so the toast cannot vanish while being read.
        _autoHideTimer.Stop();
    }

    private void OnToastMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _isPointerOver = false;
        // The restart is skipped for busy or non-auto-hide toasts and for a host that is already
        // hidden.
        if (_autoHideEnabled && Visibility == Visibility.Visible)
        {
            _autoHideTimer.Interval = TimeSpan.FromSeconds(2.5);
            _autoHideTimer.Start();
        }
    }
}
