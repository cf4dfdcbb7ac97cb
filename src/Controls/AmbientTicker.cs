using System.Windows.Media;

namespace WindowsNotch.Controls;

/// <summary>
/// One frame clock shared by everything that animates on its own (the glow's breath, the ring's
/// celebration, the bars). It listens to CompositionTarget.Rendering only while something is
/// registered, so an idle island asks WPF for no frames at all.
/// </summary>
public static class AmbientTicker
{
    private static readonly List<Action<double>> s_ticks = [];
    /// <summary>The ticks as they were at the last change, walked each frame without allocating.</summary>
    private static Action<double>[] s_snapshot = [];
    private static TimeSpan s_lastFrame;

    public static int Count => s_ticks.Count;

    /// <summary>Calls <paramref name="tick"/> every frame with the seconds since the last one; adding it twice does nothing.</summary>
    public static void Add(Action<double> tick)
    {
        if (s_ticks.Contains(tick)) return;
        s_ticks.Add(tick);
        s_snapshot = [.. s_ticks];
        if (s_ticks.Count == 1)
        {
            s_lastFrame = TimeSpan.Zero;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    /// <summary>Stops calling <paramref name="tick"/>; it may be called from inside a tick.</summary>
    public static void Remove(Action<double> tick)
    {
        if (!s_ticks.Remove(tick)) return;
        s_snapshot = [.. s_ticks];
        if (s_ticks.Count == 0) CompositionTarget.Rendering -= OnRendering;
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same frame; each tick gets one call a frame.
        if (now == s_lastFrame) return;

        // The first frame has nothing before it, so it counts as a nominal 1/60 s. Later gaps are
        // passed on whole: the ticks decide for themselves how much of a long gap to use.
        double dt = s_lastFrame == TimeSpan.Zero ? 1.0 / 60 : (now - s_lastFrame).TotalSeconds;
        s_lastFrame = now;
        foreach (var tick in s_snapshot)
        {
            // A tick removed by an earlier one in this frame is not called again.
            if (s_ticks.Contains(tick)) tick(dt);
        }
    }
}
