using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsNotch.Services;

namespace WindowsNotch.Controls;

/// <summary>
/// A colour disc: the angle is the hue, the distance from the centre the saturation, always at full
/// brightness, which is what a glow can show.
/// </summary>
public sealed class ColorWheel : DragElement
{
    private const int DiscPixels = 160;
    private static BitmapSource? s_disc;
    private static readonly Pen s_ring = FrozenPen(Colors.White, 2);
    private static readonly Pen s_shade = FrozenPen(Color.FromArgb(0x80, 0, 0, 0), 4);

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(ColorWheel),
        new FrameworkPropertyMetadata(Colors.White,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var box = new Rect((ActualWidth - size) / 2, (ActualHeight - size) / 2, size, size);
        dc.DrawImage(s_disc ??= DrawDisc(), box);

        var (hue, saturation, _) = GlowPalette.ToHsv(Color);
        var angle = hue * Math.PI / 180;
        var at = new Point(box.X + size / 2 * (1 + saturation * Math.Cos(angle)),
                           box.Y + size / 2 * (1 - saturation * Math.Sin(angle)));
        dc.DrawEllipse(null, s_shade, at, 6, 6);
        dc.DrawEllipse(new SolidColorBrush(Color), s_ring, at, 6, 6);
    }

    /// <summary>A point past the rim picks the rim's colour in that direction.</summary>
    protected override void DragTo(Point p)
    {
        var radius = Math.Min(ActualWidth, ActualHeight) / 2;
        if (radius <= 0) return;
        var dx = (p.X - ActualWidth / 2) / radius;
        var dy = (p.Y - ActualHeight / 2) / radius;
        var hue = Math.Atan2(-dy, dx) * 180 / Math.PI;
        SetCurrentValue(ColorProperty, FromHue(hue < 0 ? hue + 360 : hue, Math.Min(1, Math.Sqrt(dx * dx + dy * dy))));
    }

    private static Color FromHue(double hue, double saturation)
    {
        // HSV at full value: each channel falls from 1 towards 1 - saturation around the circle.
        double Channel(double n)
        {
            var k = (n + hue / 60) % 6;
            return 1 - saturation * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
        }
        return Color.FromRgb((byte)Math.Round(255 * Channel(5)), (byte)Math.Round(255 * Channel(3)), (byte)Math.Round(255 * Channel(1)));
    }

    /// <summary>Drawn once and shared: every hue around, white at the centre.</summary>
    private static BitmapSource DrawDisc()
    {
        var pixels = new byte[DiscPixels * DiscPixels * 4];
        var half = DiscPixels / 2d;
        for (var y = 0; y < DiscPixels; y++)
        for (var x = 0; x < DiscPixels; x++)
        {
            double dx = (x + 0.5 - half) / half, dy = (y + 0.5 - half) / half;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // One pixel of soft edge keeps the rim from looking jagged.
            var alpha = Math.Clamp((1 - distance) * half, 0, 1);
            if (alpha <= 0) continue;
            var hue = Math.Atan2(-dy, dx) * 180 / Math.PI;
            var c = FromHue(hue < 0 ? hue + 360 : hue, Math.Min(1, distance));
            var i = (y * DiscPixels + x) * 4;
            // Premultiplied, as Pbgra32 expects.
            pixels[i] = (byte)Math.Round(c.B * alpha);
            pixels[i + 1] = (byte)Math.Round(c.G * alpha);
            pixels[i + 2] = (byte)Math.Round(c.R * alpha);
            pixels[i + 3] = (byte)Math.Round(255 * alpha);
        }
        var disc = BitmapSource.Create(DiscPixels, DiscPixels, 96, 96, PixelFormats.Pbgra32, null, pixels, DiscPixels * 4);
        disc.Freeze();
        return disc;
    }

    private static Pen FrozenPen(Color c, double thickness)
    {
        var pen = new Pen(new SolidColorBrush(c), thickness);
        pen.Freeze();
        return pen;
    }
}
