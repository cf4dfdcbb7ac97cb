using System.Windows;
using System.Windows.Media;
using WindowsNotch.Services;

namespace WindowsNotch.Controls;

/// <summary>
/// The bars beside a playing song. They follow the live audio bands while sound reaches the
/// capture, sway gently while a song plays that it cannot hear, and settle flat once nothing
/// plays. They take frames from the ambient clock only while they are loaded, on screen and
/// moving, so a hidden player costs nothing.
/// </summary>
public sealed class Visualizer : FrameworkElement
{
    private const int BarCount = 4;
    private const double BarWidth = 3;
    private const double BarGap = 2.5;
    private const double BarsHeight = 16;
    /// <summary>The share of the height a bar keeps at rest, so quiet bars still read as bars.</summary>
    private const double Floor = 0.2;

    /// <summary>One settled composition, the same every time, for snapshots.</summary>
    private static readonly double[] s_staticShape = [0.45, 0.85, 0.6, 0.3];

    public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register(
        nameof(IsPlaying), typeof(bool), typeof(Visualizer),
        new PropertyMetadata(false, (d, _) => ((Visualizer)d).UpdateRunning()));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(Visualizer),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly double[] _levels = new double[BarCount];
    private readonly Action<double> _tick;
    private double _clock;
    private bool _running;
    private bool _frozen;

    public Visualizer()
    {
        _tick = Tick;
        Loaded += (_, _) => UpdateRunning();
        Unloaded += (_, _) => UpdateRunning();
        IsVisibleChanged += (_, _) => UpdateRunning();
    }

    /// <summary>How many visualizers are animating right now.</summary>
    public static int ActiveCount { get; private set; }

    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>Stops for good and holds one fixed shape, so a snapshot never catches the bars mid-move.</summary>
    public void ShowStaticShape()
    {
        _frozen = true;
        Stop();
        s_staticShape.CopyTo(_levels, 0);
        InvalidateVisual();
    }

    private bool Settled
    {
        get
        {
            // A plain loop: this runs every frame, and a frame should allocate nothing.
            foreach (var level in _levels)
            {
                if (level > 0.005) return false;
            }
            return true;
        }
    }

    private void UpdateRunning()
    {
        // A stopped song keeps the clock until its bars have sunk, then lets it go.
        if (!_frozen && IsLoaded && IsVisible && (IsPlaying || !Settled)) Start();
        else Stop();
    }

    private void Start()
    {
        if (_running) return;
        _running = true;
        ActiveCount++;
        AmbientTicker.Add(_tick);
    }

    private void Stop()
    {
        if (!_running) return;
        _running = false;
        ActiveCount--;
        AmbientTicker.Remove(_tick);
    }

    private void Tick(double dt)
    {
        // A long gap (the window was busy) is taken as one ordinary step rather than a jump.
        dt = Math.Min(dt, 0.1);
        _clock += dt;
        var pulse = AudioPulse.Current;
        bool live = IsPlaying && pulse is { HasSignal: true };
        for (int i = 0; i < BarCount; i++)
        {
            double target = !IsPlaying ? 0
                : live ? pulse!.BarLevel(i, BarCount)
                // Each bar sways at its own pace and phase, so the idle motion never lines up.
                : 0.25 + 0.15 * Math.Sin(_clock * (2.1 + 0.6 * i) + i * 1.7);
            // Bars jump up fast and fall back slower, as a level meter does.
            double response = target > _levels[i] ? 0.05 : 0.12;
            _levels[i] += (target - _levels[i]) * (1 - Math.Exp(-dt / response));
        }
        if (!IsPlaying && Settled)
        {
            Array.Clear(_levels);
            Stop();
        }
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(BarCount * BarWidth + (BarCount - 1) * BarGap, BarsHeight);

    protected override void OnRender(DrawingContext dc)
    {
        double tall = Math.Min(ActualHeight, BarsHeight);
        for (int i = 0; i < BarCount; i++)
        {
            // Bars grow from the middle, both ways.
            double h = tall * (Floor + (1 - Floor) * Math.Clamp(_levels[i], 0, 1));
            var bar = new Rect(i * (BarWidth + BarGap), (ActualHeight - h) / 2, BarWidth, h);
            dc.DrawRoundedRectangle(Fill, null, bar, BarWidth / 2, BarWidth / 2);
        }
    }
}
