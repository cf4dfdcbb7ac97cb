using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WindowsNotch.Controls;

/// <summary>
/// A slider drawn as one pill: the filled part is the value, its rounded end the thumb. It works
/// over 0..1; the view models turn that into their own units.
/// </summary>
public sealed class PillSlider : DragElement
{
    private static readonly Brush s_track = Frozen(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
    private static readonly Brush s_fill = Frozen(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(PillSlider),
        new FrameworkPropertyMetadata(0d,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>How far one notch of the wheel moves the value; a stepped setting gives its own step
    /// so that a notch is always one step.</summary>
    public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
        nameof(Step), typeof(double), typeof(PillSlider), new PropertyMetadata(0.05));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Step
    {
        get => (double)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(0, 12);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, r = h / 2;
        if (w <= 0 || h <= 0) return;
        dc.DrawRoundedRectangle(s_track, null, new Rect(0, 0, w, h), r, r);
        // The fill is never narrower than the pill is tall, so at 0 it still shows a round thumb.
        var filled = h + Math.Clamp(Value, 0, 1) * Math.Max(0, w - h);
        dc.DrawRoundedRectangle(s_fill, null, new Rect(0, 0, filled, h), r, r);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // In proportion to the delta, so a touchpad's small nudges add up to what a notch of 120 does.
        SetCurrentValue(ValueProperty, Math.Clamp(Value + e.Delta / 120d * Step, 0, 1));
        e.Handled = true;
    }

    /// <summary>The thumb's centre follows the pointer, so the ends are reached half a pill in.</summary>
    protected override void DragTo(Point p)
    {
        double h = ActualHeight, span = ActualWidth - h;
        if (span <= 0) return;
        SetCurrentValue(ValueProperty, Math.Clamp((p.X - h / 2) / span, 0, 1));
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
