/*
 * Code-behind for a scrolling usage view: the wheel scrolls at half its delta, and the bottom edge
 * fades only while content remains below.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WindowsNotch.Views;

public partial class UsagePage : UserControl
{
    /// <summary>Solid at the top, fading out toward the bottom edge.</summary>
    private static readonly Brush s_fade = CreateFade();

    public UsagePage()
    {
        InitializeComponent();

        // Fading is on scrolling, not on sizes.
        Scroller.ScrollChanged += (_, _) => UpdateFade();
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Delta 120 scrolls up 60 px; marking it handled keeps the ScrollViewer from applying its
        // own wheel step too.
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - e.Delta * 0.5);
        e.Handled = true;
    }

    private void UpdateFade()
    {
        Scroller.OpacityMask = Scroller.ScrollableHeight - Scroller.VerticalOffset > 1 ? s_fade : null;
    }

    private static Brush CreateFade()
    {
        // Opaque over the top 78%, then fading to transparent at the bottom edge.
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Colors.Black, 0),
                new GradientStop(Colors.Black, 0.78),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        b.Freeze();
        return b;
    }
}
