/*
 * Draws the whole dial in OnRender, which reruns whenever Value or Maximum changes because both
 * are registered to affect rendering. It paints a faint full-circle track first, then a white arc
 * whose sweep is Value as a share of Maximum. Both pens are built once, frozen, round-capped and
 * four units thick.
 */
using System.Windows;
using System.Windows.Media;

namespace WindowsNotch.Controls;

/// <summary>
/// A dial of minutes: a ring that fills clockwise from the top, a full turn at <see cref="Maximum"/>.
/// It only shows the value; the page turns the wheel over it into minutes.
/// </summary>
public sealed class RingDial : FrameworkElement
{
    private const double Thickness = 4;
    private static readonly Pen s_track = FrozenPen(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
    private static readonly Pen s_arc = FrozenPen(Colors.White);

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(RingDial),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(RingDial),
        new FrameworkPropertyMetadata(60d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= Thickness) return;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        // The radius is inset by half the pen's width so the stroke stays inside the square; a
        // size of 40 gives a radius of 18.
        var radius = (size - Thickness) / 2;
        // The transparent disc makes the whole dial, not only its ring, catch the wheel.
        dc.DrawEllipse(Brushes.Transparent, s_track, centre, radius, radius);

        // A Maximum of zero or less shows no arc at all, rather than dividing by it.
        var share = Maximum > 0 ? Math.Clamp(Value / Maximum, 0, 1) : 0;
        // A full share is drawn as a whole ellipse, because an arc that ends where it starts would
        // draw nothing.
        if (share >= 1)
        {
            dc.DrawEllipse(null, s_arc, centre, radius, radius);
            return;
        }
        if (share <= 0) return;

        // Example: Value 15 of 60 gives a quarter turn, ending at (centre.X + radius, centre.Y),
        // the three o'clock point.
        var angle = share * 2 * Math.PI;
        var start = new Point(centre.X, centre.Y - radius);
        var end = new Point(centre.X + radius * Math.Sin(angle), centre.Y - radius * Math.Cos(angle));
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(start, false, false);
            // The large-arc flag takes the longer way round past half a turn; without it a share
            // of 0.75 would draw only a quarter arc.
            g.ArcTo(end, new Size(radius, radius), 0, share > 0.5, SweepDirection.Clockwise, true, false);
        }
        arc.Freeze();
        dc.DrawGeometry(null, s_arc, arc);
    }

    private static Pen FrozenPen(Color c)
    {
        var pen = new Pen(new SolidColorBrush(c), Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }
}
