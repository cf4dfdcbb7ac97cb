using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WindowsNotch.Controls;

/// <summary>
/// A thin progress bar that glides to each new value instead of jumping, so a value that is only
/// updated every half second still reads as moving.
/// </summary>
public sealed class SmoothBar : FrameworkElement
{
    private static readonly Duration s_glide = new(TimeSpan.FromMilliseconds(500));
    private static readonly Brush s_track = Frozen(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(SmoothBar),
        new PropertyMetadata(0d, (d, e) => ((SmoothBar)d).GlideTo((double)e.NewValue)));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(SmoothBar),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>What is drawn: the value on its way.</summary>
    private static readonly DependencyProperty ShownProperty = DependencyProperty.Register(
        "Shown", typeof(double), typeof(SmoothBar),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>0..1; anything outside is drawn at the nearest end.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    private void GlideTo(double value)
    {
        // Linear over the half second between updates, so steady progress moves at a steady pace.
        BeginAnimation(ShownProperty, new DoubleAnimation(Math.Clamp(value, 0, 1), s_glide));
    }

    protected override Size MeasureOverride(Size availableSize) => new(0, 4);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, r = h / 2;
        if (w <= 0 || h <= 0) return;
        dc.DrawRoundedRectangle(s_track, null, new Rect(0, 0, w, h), r, r);
        var filled = Math.Clamp((double)GetValue(ShownProperty), 0, 1) * w;
        if (filled > 0) dc.DrawRoundedRectangle(Fill, null, new Rect(0, 0, filled, h), r, r);
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
