/*
 * Maps the pointer's position on a round pad to a light direction: the angle around the centre
 * sets the azimuth and the distance from the centre sets the elevation. Both values are written
 * with SetCurrentValue so that two-way bindings pick them up. Any change to either angle, from a
 * drag or from a binding, calls UpdateVisualPosition, which runs the inverse mapping to place the
 * knob and the end of the ray. The mouse stays captured from press to release, and _isDragging
 * limits moves to that span.
 */
using Wpf.Ui.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Panel = System.Windows.Controls.Panel;

namespace BraroLio.App.Controls;

public partial class LightDirectionPad : UserControl
{
    public static readonly DependencyProperty AzimuthDegreesProperty =
        DependencyProperty.Register(
            nameof(AzimuthDegrees), typeof(double), typeof(LightDirectionPad),
            new FrameworkPropertyMetadata(90.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAnglePropertyChanged));

    public static readonly DependencyProperty ElevationDegreesProperty =
        DependencyProperty.Register(
            nameof(ElevationDegrees), typeof(double), typeof(LightDirectionPad),
            new FrameworkPropertyMetadata(48.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAnglePropertyChanged));

    /// <summary>
    /// These are canvas units: the centre is at (44,44) and the knob travels at most 34 from it.
    /// </summary>
    private const double PadCenter = 44.0;
    private const double MaxKnobRadius = 34.0;
    private const double MinElevation = 15.0;
    private const double MaxElevation = 85.0;
    private bool _isDragging;

    public LightDirectionPad()
    {
        InitializeComponent();
        UpdateVisualPosition();
    }

    public double AzimuthDegrees
    {
        get => (double)GetValue(AzimuthDegreesProperty);
        set => SetValue(AzimuthDegreesProperty, value);
    }

    public double ElevationDegrees
    {
        get => (double)GetValue(ElevationDegreesProperty);
        set => SetValue(ElevationDegreesProperty, value);
    }

    private static void OnAnglePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LightDirectionPad pad)
            pad.UpdateVisualPosition();
    }

    private void OnPadMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _isDragging = true;
        // Capturing the mouse lets moves and the release still reach these handlers when the
        // pointer leaves the pad.
        PadCanvas.CaptureMouse();
        UpdateFromPointer(e.GetPosition(PadCanvas));
        e.Handled = true;
    }

    private void OnPadMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Moves count only during a drag that started on the pad, and only while the left button
        // is still down.
        if (!_isDragging || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;
        UpdateFromPointer(e.GetPosition(PadCanvas));
    }

    private void OnPadMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isDragging)
            return;
        _isDragging = false;
        PadCanvas.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void UpdateFromPointer(Point pt)
    {
        var dx = pt.X - PadCenter;
        var dy = pt.Y - PadCenter;
        var radius = Math.Sqrt(dx * dx + dy * dy);

        // 距中心 ≤ 1.5px 时保持上一次的方位角（微小手抖不会让光方向急转）。
        // 距离按 MaxKnobRadius 归一化并夹到 0..1。
        var clamped = Math.Clamp(radius / MaxKnobRadius, 0.0, 1.0);

        // WPF Canvas Y 轴往下为正；带 -y 把它翻回右手系，保证 0° = 光从正右、90°
        // = 正上、180° = 正左、270° = 正下。
        if (radius > 1.5)
        {
            // With dy negated, a pointer at (44,10) gives Atan2(34,0) = 90° and a pointer at
            // (10,44) gives 180°.
            var az = Math.Atan2(-dy, dx) * 180.0 / Math.PI;
            // Atan2 returns -180..180, so negative angles shift into 0..360; for example -90
            // becomes 270.
            if (az < 0) az += 360.0;
            SetCurrentValue(AzimuthDegreesProperty, Math.Round(az));
        }

        // 仰角由距中心的距离决定：中心 = 85°（几乎正顶），边界 = 15°。
        var elevation = MaxElevation - (clamped * (MaxElevation - MinElevation));
        // Traces: a distance of 17 gives clamped 0.5 and an elevation of 85 - 35 = 50, and any
        // distance of 34 or more gives 15.
        SetCurrentValue(ElevationDegreesProperty, Math.Round(elevation));
    }

    private void UpdateVisualPosition()
    {
        // This returns early while the named canvas elements do not yet exist.
        if (LightKnob == null || RayLine == null)
            return;

        // This inverts the elevation mapping: 50° gives (85-50)/70 = 0.5, or 17 from the centre.
        // Values outside 15..85 are clamped to the rim or the centre.
        var elevationRad = Math.Clamp((MaxElevation - ElevationDegrees) / (MaxElevation - MinElevation), 0.0, 1.0)
                           * MaxKnobRadius;
        var azimuthRad = AzimuthDegrees * Math.PI / 180.0;

        // 取反 y 把右手系（数学）换回左手系（WPF 屏幕）。
        var kx = PadCenter + elevationRad * Math.Cos(azimuthRad);
        var ky = PadCenter - elevationRad * Math.Sin(azimuthRad);

        // The knob is offset by half its size so that its centre sits on the computed point.
        Canvas.SetLeft(LightKnob, kx - LightKnob.Width * 0.5);
        Canvas.SetTop(LightKnob, ky - LightKnob.Height * 0.5);
        RayLine.X2 = kx;
        RayLine.Y2 = ky;
    }
}
