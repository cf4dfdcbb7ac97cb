using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WindowsNotch.Controls;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

public partial class IslandWindow
{
    /// <summary>
    /// Completes when the current intro ends; already complete when none has been started.
    /// </summary>
    public Task IntroFinished => _introDone?.Task ?? Task.CompletedTask;

    /// <summary>How far the intro is right now; 0 before the run has started or when there is none.</summary>
    internal double IntroMs => _intro is { Started: true } r
        ? (_introClockFromCheck ? r.Offset + (_clockSkew - r.Skew0).TotalMilliseconds : r.Ms)
        : 0;
    /// <summary>
    /// A check can force reduced motion; otherwise it follows the system's client area animation
    /// setting.
    /// </summary>
    private bool ReduceMotion => _reduceMotionForCheck ?? !SystemParameters.ClientAreaAnimation;
    /// <summary>
    /// Whether a fullscreen app is in front; a check can override it.
    /// </summary>
    private bool FullscreenInFront => _fullscreenForCheck
        ?? (_fullscreen?.IsFullscreen ?? false);

    private void InitIntro()
    {
        // The watchdog skips an intro that runs too long.
        _introWatchdog = new DispatcherTimer { Interval = IntroWatchdogAfter };
        _introWatchdog.Tick += (_, _) => { _introWatchdog.Stop(); EndIntro(IntroEnd.Skipped); };
        _vm.Settings.IntroPreviewRequested += (_, _) => PreviewIntro();
        Closed += (_, _) => ReleaseIntro();
    }

    /// <summary>
    /// Sets up the first-launch intro: the run is created now and begins once the window
    /// is loaded or has rendered its content.
    /// </summary>
    public void PrepareIntro(IntroKind kind)
    {
        // When an intro is already set or playing, the startup greeting doesn't replace it.
        if (!_settings.PlayIntro || _intro is not null) return;   // a play already underway wins over a hello
        var run = NewIntro(kind, atStartup: true);
        // Once loaded, the start is posted to the dispatcher so it runs after the current work
        // instead of inside this call.
        if (IsLoaded) Dispatcher.BeginInvoke(() => _ = BeginIntroAsync(run));
        else ContentRendered += (_, _) => _ = BeginIntroAsync(run);
    }

    private IntroRun NewIntro(IntroKind kind, bool atStartup = false)
    {
        // Read before ReleaseIntro, which can change the mode.
        var armed = _mode == Mode.Intro;   // the window is already showing
        ReleaseIntro();
        var run = new IntroRun(kind) { AtStartup = atStartup };
        _intro = run;
        _introDone = new TaskCompletionSource();
        _swirl = 0;
        _introLight = _introRim = _introRingBack = 0;
        _introBloom = LookAt(0, false).Bloom;
        UpdateMode();
        if (armed) ShowIntroIsland();
        SnapSprings();
        StartIntroWatchdog();
        return run;
    }

    private async Task BeginIntroAsync(IntroRun run)
    {
        try
        {
            // Fullscreen in front (a game, a video): no intro.
            _fullscreen?.Check();
            // Each await can let another intro take over; a run that is no longer current stops
            // without touching the window.
            if (!ReferenceEquals(_intro, run)) return;
            if (FullscreenInFront) { DropIntro(); return; }
            // Give the wallpaper a moment to show first, but don't wait on it for long.
            var first = _wallpaperFirstLook;
            if (first is not null)
                await Task.WhenAny(first, Task.Delay(IntroWallpaperWait));
            if (!ReferenceEquals(_intro, run)) return;
            _sampler?.Sample();
            // Clearing the animation first lets the direct set of GlowLevel take effect.
            BeginAnimation(GlowLevelProperty, null);   // any leftover glow animation yields to the intro
            GlowLevel = _glowTarget;
            var smooth = await (_scene = new IntroScene(WaitForSmoothFramesAsync(IntroWaitAtLeast, IntroWaitAtMost))).DesktopReady;
            if (!ReferenceEquals(_intro, run)) return;   // something else took the timeline
            // The full animation only plays when frames came smoothly and motion isn't reduced;
            // otherwise the calm form plays.
            if (FullscreenInFront) { DropIntro(); return; }
            // Calm runs when motion is reduced or frames never came smoothly.
            run.Calm = ReduceMotion || !smooth;
            StartIntroClock(run);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("starting the intro", ex);
            if (ReferenceEquals(_intro, run)) DropIntro();
        }
    }

    /// <summary>
    /// True once enough frames in a row are rendered smoothly; false when the longest wait
    /// passes first. The first frames are warm-up and aren't counted.
    /// </summary>
    private static async Task<bool> WaitForSmoothFramesAsync(int atLeastMs, int atMostMs)
    {
        var smooth = new TaskCompletionSource<bool>();
        var waited = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        double quickest = double.MaxValue;
        int inARow = 0;
        void OnRendering(object? s, EventArgs e)
        {
            var t = ((RenderingEventArgs)e).RenderingTime;
            // A repaint of the same frame has the same rendering time and isn't counted again.
            if (t == last) return;
            // The first frame is taken as 1/60 s; gaps are capped at 50 ms so a single stall
            // doesn't dominate.
            var dt = last == TimeSpan.Zero ? 1000d / 60 : Math.Min((t - last).TotalMilliseconds, 50);
            last = t;
            if (waited.ElapsedMilliseconds < atLeastMs) return;   // let the window settle first
            quickest = Math.Min(quickest, dt);
            // One slow frame resets the streak.
            inARow = dt < SmoothFrameMs ? inARow + 1 : 0;
            // Smooth is a streak of IntroSmoothFrames fast frames, or any single frame at half
            // SmoothFrameMs or less.
            if (inARow >= IntroSmoothFrames || quickest <= SmoothFrameMs / 2) smooth.TrySetResult(true);
        }
        CompositionTarget.Rendering += OnRendering;
        // The handler is removed whether the wait succeeds, times out or throws.
        try { return await Task.WhenAny(smooth.Task, Task.Delay(atMostMs)) == smooth.Task; }
        finally { CompositionTarget.Rendering -= OnRendering; }
    }

    /// <summary>
    /// Puts the greeting into the run and starts its clock.
    /// </summary>
    private void StartIntroClock(IntroRun run)
    {
        FillGreeting(run, _introTimeForPictures ?? DateTime.Now);
        run.Started = true;
        run.Skew0 = _clockSkew;
        // Key -1 starts the calm form hidden and raised; 0 starts the full form with a circle
        // forming.
        run.Key = run.Calm ? -1 : 0;
        ApplyTargets();
        HookIntro();
        StartIntroWatchdog();
    }

    /// <summary>
    /// Runs the intro now. Whatever was playing is dropped first, so asking again starts
    /// again.
    /// </summary>
    internal void PlayIntroNow(IntroKind kind, bool calm = false)
    {
        var run = NewIntro(kind);
        run.Calm = calm;
        StartIntroClock(run);
    }

    /// <summary>
    /// Plays the sequence again from where the island is, without waiting: the full form
    /// starts past the opening, the calm form from the start.
    /// </summary>
    private void StartIntroAgain()
    {
        var calm = ReduceMotion;
        // Full form starts at IntroOpenAt, skipping the opening; key -2 keeps the calm form at the
        // island's real shape.
        var run = new IntroRun(IntroKind.Again)
        {
            Calm = calm,
            Started = true,
            Offset = calm ? 0 : IntroOpenAt,
            Key = calm ? -2 : 1,
            Skew0 = _clockSkew,
        };
        _intro = run;
        _introDone = new TaskCompletionSource();
        _swirl = 0;
        // Light, rim and bloom start at full, since the island is already showing.
        _introLight = _introRim = _introBloom = 1;
        _introFloor = 0;
        FillGreeting(run, _introTimeForPictures ?? DateTime.Now);
        UpdateMode();
        HookIntro();
        StartIntroWatchdog();
    }

    /// <summary>
    /// A preview of the intro on the island where it is: the island fades out first, then
    /// the intro plays if the island is in a form it can play over.
    /// </summary>
    private async void PreviewIntro()
    {
        // The island goes first, and the intro starts only once it's actually off — so the
        // two don't overlap.
        Collapse();
        Root.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(IntroPreviewFade))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } });
        // The fade lasts 300 ms; the wait lets it finish before the intro starts.
        await Task.Delay(IntroPreviewAfter);
        if (_intro is not null) return;   // something else took over in the meantime — let it have the window

        // Something that came up in the meantime wins: bring the island back instead.
        if (_mode is not (Mode.Dot or Mode.Idle or Mode.Bubble or Mode.Hud or Mode.Lyrics or Mode.Notification
                          or Mode.Intro) || _mid || _glance)
        {
            // A default mode stays hidden rather than fading back.
            if (_mode != default)
                Root.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));   // back to the idle view instead
            return;
        }
        PlayIntroNow(IntroKind.Hello, ReduceMotion);
    }

    /// <summary>Restarts the watchdog that skips an intro that runs too long.</summary>
    private void StartIntroWatchdog()
    {
        // Stop then Start restarts the interval from now.
        _introWatchdog!.Stop();
        _introWatchdog.Start();
    }

    private void HookIntro()
    {
        // The flag keeps the frame handler from being added twice, which would advance the intro
        // twice per frame.
        if (_introHooked) return;
        _introHooked = true;
        CompositionTarget.Rendering += OnIntroFrame;
    }

    private void UnhookIntro()
    {
        if (!_introHooked) return;
        _introHooked = false;
        CompositionTarget.Rendering -= OnIntroFrame;
    }

    // ---- the sequence -----------------------------------------------------

    private void OnIntroFrame(object? sender, EventArgs e)
    {
        var run = _intro;
        if (run is not { Started: true }) return;
        // The clock counts a frame once: a repaint of the same frame isn't a new frame.
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == run.LastFrame) return;
        // The first frame counts as 1/60 s and later gaps are capped at 0.05 s, so a stall doesn't
        // jump the springs.
        var dt = run.LastFrame == TimeSpan.Zero ? 1d / 60 : Math.Min((now - run.LastFrame).TotalSeconds, 0.05);
        run.LastFrame = now;
        run.T0 ??= now;                        // the first frame is the start
        // The clock skew delta shifts the timeline; when a check drives the clock, elapsed frame
        // time is left out.
        run.Ms = run.Offset + (_introClockFromCheck ? 0 : (now - run.T0.Value).TotalMilliseconds)
               + (_clockSkew - run.Skew0).TotalMilliseconds;
        AdvanceIntro(run, run.Ms, dt);
    }

    private void AdvanceIntro(IntroRun run, double ms, double dt)
    {
        if (run.Calm)
        {
            // Calm form: snap to the settled shape and show the greeting at once; after that
            // only opacities change. The again form first fades out what was there.
            var snapAt = run.Kind == IntroKind.Again ? IntroCalmAgainAt : 0;
            // Key 3 marks the snap as done, so it happens once per run.
            if (ms >= snapAt && run.Key != 3)
            {
                run.Key = 3;
                ApplyTargets();
                SnapSprings();
                ShowGreetingNow();
                run.GreetingShown = true;
            }
            ApplyIntroLook(run, CalmLookAt(ms, snapAt), 0);
            if (ms >= IntroCalmEndAt) EndIntro(IntroEnd.Finished);
            return;
        }

        var key = KeyAt(ms);
        // Targets are applied only when the key changes, so the springs aren't retargeted every
        // frame.
        if (key != run.Key) { run.Key = key; ApplyTargets(); }
        ApplyIntroLook(run, LookAt(ms, run.Kind == IntroKind.Again), dt);
        if (ms >= IntroGreetAt && !run.GreetingShown) { run.GreetingShown = true; FadeIn(IntroLayer, 0, true); }
        if (ms >= IntroEndAt) EndIntro(IntroEnd.Finished);
    }

    /// <summary>
    /// 0 before opening, 1 until meeting, 2 until settling, 3 after.
    /// </summary>
    private static int KeyAt(double ms) => ms < IntroOpenAt ? 0 : ms < IntroMeetAt ? 1 : ms < IntroSettleAt ? 2 : 3;

    /// <summary>
    /// The shape the body is heading for and how its springs move, by the run's key.
    /// </summary>
    private ((double W, double H, double R, double Y, double T) Target, (double Sec, double Bounce)) IntroShape(IntroRun run)
    {
        switch (run.Key)
        {
            // Again calm heads for the island's current targets instead of an intro shape.
            case -2: return ((_w.Target, _h.Target, _r.Target, _y.Target, _t.Target), (0.3, 1));   // the real island
            case -1: return ((4, 4, 2, 10, 1), (0.3, 1));               // hidden and raised
            case 0:  return ((14, 14, 7, 5, 1), (0.32, 0.8));     // a circle forming off the top edge
            case 1:  return ((run.Width, 36, 18, FloatOffset, 1), (0.52, 0.72));
            case 2:  return ((run.Width + 10, 39, 19.5, FloatOffset, 1), (0.22, 0.5));
            default: return ((run.Width, 36, 18, FloatOffset, 1), (0.42, 0.78));   // settled
        }
    }

    /// <summary>
    /// Fraction of the way from `from` to `to`, clamped to 0..1; at ms 500 between 380 and 620 it
    /// is 0.5. Equal ends divide by zero.
    /// </summary>
    private static double Seg(double ms, double from, double to) => Math.Clamp((ms - from) / (to - from), 0, 1);
    /// <summary>
    /// Smoothstep: 0.5 maps to 0.5 and the slope is zero at both ends.
    /// </summary>
    private static double Smooth(double s) => s * s * (3 - 2 * s);
    private static double EaseOut(double s) => 1 - Math.Pow(1 - s, 3);
    private static double EaseInOut(double s) => s < 0.5 ? 4 * s * s * s : 1 - Math.Pow(2 - 2 * s, 3) / 2;
    private static double Lerp(double from, double to, double s) => from + (to - from) * s;

    /// <summary>The intro's look at a given moment.</summary>
    private static IntroLook LookAt(double ms, bool again)
        => new(
            Root:  again ? 1 : EaseOut(Seg(ms, 0, 140)),
            Body:  again ? 1 : Smooth(Seg(ms, 380, 620)),
            Bloom: ms < IntroOpenAt ? (again ? 1 : EaseOut(Seg(ms, 0, 160)))
                   : ms < IntroMeetAt ? Lerp(1, 0.4, Smooth(Seg(ms, IntroOpenAt, 640)))
                   : Lerp(0.4, 1, EaseOut(Seg(ms, IntroMeetAt, IntroSettleAt))),
            Floor: again ? 1 - Smooth(Seg(ms, IntroOpenAt, IntroTraceFrom)) : 0,
            Light: (again ? 1 : 1 + 0.45 * (1 - Smooth(Seg(ms, 200, 420))))
                   + 0.25 * Math.Sin(Math.PI * Seg(ms, IntroMeetAt, 1600)),
            Trace: EaseInOut(Seg(ms, IntroTraceFrom, IntroMeetAt)),
            Settle: Smooth(Seg(ms, IntroEaseFrom, IntroEaseTo)),
            Spin:  ms is > IntroOpenAt and < 1400
                   ? 520 * Math.Pow(Math.Sin(Math.PI * (ms - IntroOpenAt) / 1000), 2) : 0,
            Rim:   again ? 0 : 0.8 * (1 - Smooth(Seg(ms, IntroMeetAt, 1420))),
            Ring:  Smooth(Seg(ms, IntroRingBackFrom, IntroEndAt)));

    /// <summary>
    /// The calm form: the island fades in and later out, with nothing else moving. A
    /// positive `snapAt` first fades out what was showing and starts the fade-in there.
    /// </summary>
    private static IntroLook CalmLookAt(double ms, double snapAt)
        => new(
            Root: snapAt > 0 && ms < snapAt ? 1 - Smooth(Seg(ms, 0, snapAt))
                : ms < IntroCalmFadeOut ? Smooth(Seg(ms, snapAt, snapAt + IntroCalmFadeIn))
                : 1 - Smooth(Seg(ms, IntroCalmFadeOut, IntroCalmEndAt)),
            Ring: 1, Body: 1, Light: 1, Rim: 0, Trace: 0, Spin: 0, Floor: 1, Settle: 0, Bloom: 1);

    private void ApplyIntroLook(IntroRun run, IntroLook look, double dt)
    {
        Root.Opacity = look.Root;
        // The second test makes sure the ring lands exactly on 1 even when the last step is under
        // the threshold.
        if (Math.Abs(look.Ring - _introRingBack) > 0.002
            || (look.Ring == 1 && _introRingBack != 1))
        {
            // Written only when it changes — repainting the ring every frame for nothing
            // makes the animation stutter.
            _introRingBack = look.Ring;
            if (_vm.Timer.IsActive || _ringCelebrate > 0) ApplyRing();
        }
        // While the glow is shown, the body's shape is faded by how much of the glow is its own.
        var ringPart = GlowShown && !RingHidesGlow ? GlowLevel * (1 - _ringShare) : 0;
        // With Body 0 and ringPart 0.6 the shape sits at 0.4 opacity; with no glow it stays at 1.
        ShapePath.Opacity = 1 - (1 - look.Body) * ringPart;
        _introLight = look.Light;
        _introRim = look.Rim;
        _introFloor = look.Floor;
        _introTrace = look.Trace;
        _introSettle = look.Settle;
        // Each bloom change rebuilds the geometry, so small changes are skipped.
        if (Math.Abs(look.Bloom - _introBloom) > .004)   // the blur is baked into the geometry
        {
            _introBloom = look.Bloom;
            RefreshShape();
        }

        // The rim's colour flow turns at its usual speed plus the intro's extra spin;
        // the calm form doesn't turn it.
        if (!run.Calm)
        {
            // FlowSpeed is clamped to 0..1, giving up to 90 degrees per second before the intro's
            // extra spin.
            var onA = _settings.AnimateGlow ? 90 * Math.Clamp(_settings.FlowSpeed, 0.0, 1.0) : 0.0;
            // dt is in seconds, and the angle wraps at 360.
            _rimRotate.Angle = (_rimRotate.Angle + dt * (onA + look.Spin)) % 360;
        }
        ApplyGlowOpacity();
        ApplyIntroTrace();
    }

    /// <summary>
    /// The white trace drawn along the rim while the intro runs; it hands over to the rim's
    /// resting opacity as the intro settles.
    /// </summary>
    private void ApplyIntroTrace()
    {
        // At settle 0 the trace is fully opaque; at settle 1 it matches the rim's resting opacity.
        var fade = Lerp(1, RimRestingOpacity, _introSettle);

        if (_intro is { Started: true } && _introTrace > 0 && fade > 0.005)
        {
            // The rim path, unfurled as far as the trace has got, in the canvas the path is
            // drawn with, between the lift's margins.
            var (w, h, r, ear) = (_shapeW, _shapeH, _shapeR, _shapeEar);
            IntroTrace.Data = RingGeometry.Unfurl(ear, 0, w, h, r, _introTrace,
                new Rect(0, 0, w + 2 * ear, h));
            // With glow on, the trace uses the rim's own stroke so the handover doesn't change
            // colour.
            IntroTrace.Stroke = _settings.Glow ? RimPath.Stroke : s_introWhite;
            IntroTrace.StrokeThickness = RimThickness(h) + 0.7 * (1 - _introSettle);
            IntroHost.Opacity = fade;
            IntroHost.Visibility = Visibility.Visible;
        }
        else if (IntroHost.Visibility != Visibility.Collapsed)
        {
            IntroHost.Visibility = Visibility.Collapsed;
            // The geometry is dropped when hidden so it isn't kept while unused.
            IntroTrace.Data = null;
        }
    }

    /// <summary>
    /// The rim's resting opacity while the glow is shown.
    /// </summary>
    private double RimRestingOpacity
        => GlowShown && !RingHidesGlow ? Math.Clamp(_rimBase * GlowLevel * (1 - _ringShare), 0, 1) : 0;

    /// <summary>The greeting's text, and whether it depends on the time of day.</summary>
    private static (string Text, bool TimeAware) GreetingFor(IntroKind kind, DateTime at) =>
        kind == IntroKind.Welcome ? ("Welcome to Islet", false)
        : (at.Hour switch { >= 5 and < 12 => "Good morning", >= 12 and < 17 => "Good afternoon",
                            >= 17 => "Good evening", _ => "Hello" }, true);
}
