using WindowsNotch.Animation;

namespace WindowsNotch.Tests;

public sealed class SpringTests
{
    /// <summary>Steps as the frame loop does, at 60 Hz with the odd stalled frame, until settled or out of time.</summary>
    static (double Highest, double Lowest, double Seconds) Run(Spring spring, double most = 3)
    {
        double highest = spring.Value, lowest = spring.Value, seconds = 0;
        for (int frame = 0; !spring.IsSettled && seconds < most; frame++)
        {
            double dt = frame % 7 == 3 ? 0.05 : 1.0 / 60;
            spring.Step(dt);
            seconds += dt;
            highest = Math.Max(highest, spring.Value);
            lowest = Math.Min(lowest, spring.Value);
        }
        return (highest, lowest, seconds);
    }

    [Fact]
    public void A_hard_throw_at_the_edge_glides_up_to_it_and_never_past()
    {
        // The island's toss: a 5000 DIP/s throw 100 DIPs short of the edge, its speed capped at
        // 2π/response × distance as PutDown does, with no bounce.
        var offset = new Spring(0, 0.2);
        offset.Kick(Math.Min(5000, 2 * Math.PI / 0.32 * 100));
        offset.SetTarget(100, 0.32, 1);

        var (highest, _, seconds) = Run(offset);

        Assert.True(highest <= 100, $"got to {highest}");
        Assert.True(offset.IsSettled && seconds < 1.5, $"settled {offset.IsSettled} after {seconds:0.00} s");
        Assert.Equal(100, offset.Value);
    }

    [Fact]
    public void A_bouncy_change_overshoots_then_lands_exactly_on_its_target()
    {
        // The dot growing into the clock with the growing timing (0.4 s, bounce 0.74).
        var width = new Spring(14, 0.05);
        width.SetTarget(160, 0.4, 0.74);
        Assert.False(width.IsSettled);

        var (highest, _, seconds) = Run(width);

        Assert.True(highest > 160.5, $"never passed 160: {highest}");
        Assert.True(width.IsSettled && seconds < 2, $"settled {width.IsSettled} after {seconds:0.00} s");
        Assert.Equal(160, width.Value);
    }

    [Fact]
    public void Untucking_slides_down_from_above_to_the_target_it_already_had()
    {
        // Untuck: the size snaps, and the drop starts 16 above the island's height.
        var drop = new Spring(10, 0.05);
        drop.SetTarget(10, 0.34, 0.9);
        drop.StartFrom(-(36 + 16));
        Assert.Equal(10, drop.Target);
        Assert.False(drop.IsSettled);

        var (_, lowest, _) = Run(drop);

        Assert.Equal(-52, lowest);
        Assert.Equal(10, drop.Value);

        drop.Snap(4);
        Assert.True(drop.IsSettled);
        Assert.Equal((4.0, 4.0), (drop.Value, drop.Target));
    }
}
