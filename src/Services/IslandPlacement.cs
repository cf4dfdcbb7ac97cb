using System.Windows;

namespace WindowsNotch.Services;

/// <summary>
/// The rules for moving the island aside: how far from home it may go on its display, what a drag
/// is worth when let go, and how much it gives when pushed into the top edge. Offsets are in DIPs
/// from home; display rects and pointer samples are in physical pixels.
/// </summary>
public static class IslandPlacement
{
    /// <summary>Only the pointer's last moves before letting go count towards a throw; older ones are a hold, not a flick.</summary>
    private static readonly TimeSpan ThrowWindow = TimeSpan.FromMilliseconds(100);

    /// <summary>The most the island goes into the top edge, however hard it is pushed.</summary>
    private const double RubberReach = 18;

    /// <summary>
    /// The offset moved inside the limits. Where the limits cross (a display too small for the
    /// island), the lower one wins, so the island keeps to the left and below the top edge.
    /// </summary>
    public static Vector Clamp(Vector offset, (Vector Min, Vector Max) limits) => new(
        Math.Max(limits.Min.X, Math.Min(limits.Max.X, offset.X)),
        Math.Max(limits.Min.Y, Math.Min(limits.Max.Y, offset.Y)));

    /// <summary>
    /// How far the island may be moved from home. Its body keeps <paramref name="margin"/> inside
    /// the work area (and <paramref name="roomBeside"/> more at each side), and the window under it
    /// never hangs past the bottom of the display. Home itself may lie outside, as when a taskbar
    /// sits along the top.
    /// </summary>
    /// <param name="work">The display's work area.</param>
    /// <param name="monitor">The whole display.</param>
    /// <param name="home">The window's top-left corner at home.</param>
    /// <param name="scale">Physical pixels per DIP on that display.</param>
    /// <param name="winW">The window's width in DIPs; the island is centred across it.</param>
    /// <param name="winH">The window's height in DIPs.</param>
    /// <param name="w">The island's width in DIPs.</param>
    /// <param name="h">The island's height in DIPs.</param>
    /// <param name="drop">How far below the window's top the island hangs, in DIPs.</param>
    public static (Vector Min, Vector Max) Limits(Rect work, Rect monitor, Point home, double scale,
        double winW, double winH, double w, double h, double drop, double margin, double roomBeside)
    {
        // The work area's edges and the display's bottom, as offsets from home.
        double left = (work.Left - home.X) / scale, right = (work.Right - home.X) / scale;
        double top = (work.Top - home.Y) / scale, bottom = (work.Bottom - home.Y) / scale;
        double floor = (monitor.Bottom - home.Y) / scale;
        double body = (winW - w) / 2;   // the island's left edge in the window
        double side = margin + roomBeside;
        return (new Vector(left + side - body, top + margin - drop),
                new Vector(right - side - body - w, Math.Min(bottom - margin - drop - h, floor - winH)));
    }

    /// <summary>
    /// The pointer's speed in DIPs a second as it let go: the distance covered by the samples taken
    /// in the last 100 ms before <paramref name="now"/>, over the time between them. Nothing when
    /// the pointer had been still for longer than that.
    /// </summary>
    public static Vector ReleaseVelocity(IReadOnlyList<(DateTime At, Point Position)> samples, DateTime now, double scale)
    {
        // Samples are in time order; walk back to the oldest one still inside the window.
        int first = samples.Count;
        while (first > 0 && now - samples[first - 1].At <= ThrowWindow) first--;
        if (samples.Count - first < 2) return default;

        var (fromAt, from) = samples[first];
        var (toAt, to) = samples[^1];
        double seconds = (toAt - fromAt).TotalSeconds;
        return seconds > 0 ? (to - from) / seconds / scale : default;
    }

    /// <summary>
    /// How far the island goes into the top edge when pulled <paramref name="pull"/> DIPs past it:
    /// at first half as far as the pull, then less and less, never more than 18.
    /// </summary>
    public static double Rubber(double pull) => RubberReach * (1 - Math.Exp(-pull / (2 * RubberReach)));
}
