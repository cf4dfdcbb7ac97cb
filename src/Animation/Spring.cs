namespace WindowsNotch.Animation;

/// <summary>
/// A damped spring that carries one value towards its target, the way the island's size, radius,
/// drop, shadow and offsets move. It is stepped by the caller's frame loop and worked out exactly
/// for each step, so a long or uneven frame cannot make it overshoot more than it should.
/// </summary>
public sealed class Spring
{
    /// <summary>Within this of the target, and moving too slowly to carry further than it, the spring has arrived.</summary>
    private readonly double _tolerance;
    private double _velocity;
    /// <summary>Seconds for one undamped swing: the angular frequency is 2π over it.</summary>
    private double _response = 0.3;
    /// <summary>The damping ratio: 1 comes to rest without overshooting, lower values bounce.</summary>
    private double _damping = 1;

    /// <param name="start">Where the value starts, already at rest.</param>
    /// <param name="tolerance">How close counts as there, in the value's own units.</param>
    public Spring(double start, double tolerance)
    {
        Value = Target = start;
        _tolerance = tolerance;
    }

    public double Value { get; private set; }

    public double Target { get; private set; }

    private double Omega => 2 * Math.PI / _response;

    /// <summary>At the target and as good as still: the distance its speed would still carry it is under the tolerance.</summary>
    public bool IsSettled => Math.Abs(Value - Target) <= _tolerance && Math.Abs(_velocity) / Omega <= _tolerance;

    /// <summary>
    /// Heads for a new target from wherever the value is, keeping its speed.
    /// </summary>
    /// <param name="sec">The response: seconds for one swing, so smaller is quicker.</param>
    /// <param name="bounce">The damping ratio, 1 for no overshoot at all; lower lets it bounce. Values above 1 count as 1.</param>
    public void SetTarget(double target, double sec, double bounce)
    {
        Target = target;
        _response = sec;
        _damping = Math.Min(bounce, 1);
    }

    /// <summary>Puts the value straight at <paramref name="value"/>, at rest, with that as its target.</summary>
    public void Snap(double value)
    {
        Value = Target = value;
        _velocity = 0;
    }

    /// <summary>Moves the value to <paramref name="value"/> at rest, to travel from there to the target it already has.</summary>
    public void StartFrom(double value)
    {
        Value = value;
        _velocity = 0;
    }

    /// <summary>Sets the value moving at <paramref name="velocity"/> units a second, as a throw does.</summary>
    public void Kick(double velocity) => _velocity = velocity;

    public void Step(double dt)
    {
        if (!IsSettled && dt > 0)
        {
            double x = Value - Target, v = _velocity, w = Omega, z = _damping;
            if (z >= 1 - 1e-6)
            {
                // Critically damped: x(t) = (x0 + (v0 + ωx0)t)·e^(−ωt).
                double decay = Math.Exp(-w * dt), b = v + w * x;
                x = (x + b * dt) * decay;
                v = (v - w * b * dt) * decay;
            }
            else
            {
                // Under-damped: a decaying swing at the damped frequency ωd = ω√(1−ζ²).
                double wd = w * Math.Sqrt(1 - z * z), decay = Math.Exp(-z * w * dt);
                double cos = Math.Cos(wd * dt), sin = Math.Sin(wd * dt);
                (x, v) = (decay * (x * cos + (v + z * w * x) / wd * sin),
                          decay * (v * cos - (w * w * x + z * w * v) / wd * sin));
            }
            Value = Target + x;
            _velocity = v;
        }
        // Once it has arrived it lands exactly on the target, so settled values compare equal and
        // a last flutter doesn't keep the frame loop running.
        if (IsSettled)
        {
            Value = Target;
            _velocity = 0;
        }
    }
}
