using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WindowsNotch.Animation;
using WindowsNotch.Controls;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using Cursors = System.Windows.Input.Cursors;
using Vector = System.Windows.Vector;
using static WindowsNotch.Interop.Native;

namespace WindowsNotch;

public partial class IslandWindow : Window
{
    void InitShape()
    {
        var style = _settings.Style;
        bool pill = style == IslandStyle.Pill;
        // The pill and notch styles differ in width, height, corner radius and float.
        _w = new Spring(pill ? 160 : 186, 0.05);
        _h = new Spring(pill ? 36 : 32, 0.05);
        _r = new Spring(pill ? 18 : 13, 0.05);
        _y = new Spring(pill ? FloatOffset : 0, 0.05);
        _t = new Spring(pill ? 1.0 : 0, 0.002);

        ContentHost.Clip = _contentClip;
        ApplyGlowColor();
        ApplyShape();
    }

    /// <summary>
    /// The second stop of the spectrum. The halo itself is a conic gradient
    /// running round all the stops.
    /// </summary>
    Color HaloColor => _spectrum[1];

    /// <summary>
    /// The glow takes on the colour of what it is stood over.
    /// </summary>
    public void SetGlow(Color baseColor, double strength)
    {
        _spectrum = GlowPalette.Spectrum(baseColor, _settings.GlowColorSpread);
        _pastels = GlowPalette.Pastels(_spectrum);
        _vm.Settings.LiveGlowColours = _spectrum;
        RecolorBackdrop();
        _glowStrength = Math.Clamp(strength, 0, 1);
        ApplyGlowColor();
        ApplyShape();
        // The window is fitted to the glow as soon as a colour is known, unless
        // the frame loop is running and will fit it once it settles.
        if (_w != null && !_frameLoopRunning) FitCanvas();
    }

    void ApplyGlowColor()
    {
        var halo = new ImageBrush(GlowPalette.Conic(_spectrum, 192)) { Stretch = Stretch.Fill };
        halo.Freeze();
        var core = new ImageBrush(GlowPalette.Conic(_pastels, 192)) { Stretch = Stretch.Fill };
        core.Freeze();
        (HaloPath.Stroke, HaloPath.Fill) = (halo, halo);
        MidPath.Stroke = halo;
        (CorePath.Stroke, CorePath.Fill) = (core, core);
        // The rim is its own brush, left unfrozen so it can turn.
        var rim = new ImageBrush(GlowPalette.Conic(_pastels, 192)) { Stretch = Stretch.Fill };
        rim.RelativeTransform = new TransformGroup
        {
            // Large enough that the corners of the spun image are never seen.
            Children = { new ScaleTransform(1.45, 1.45, 0.5, 0.5), _rimRotate },
        };
        RimPath.Stroke = rim;
        // Backing for the band, tinted by the halo.
        var tint = HaloColor;
        // The band is nearly black with a faint hint of the halo. Each channel stays at or below
        // about 9–11.
        ShapePath.Fill = _settings.Glow
            ? Frozen(Color.FromRgb((byte)(3 + tint.R * 0.025), (byte)(3 + tint.G * 0.018), (byte)(4 + tint.B * 0.03)))
            : Brushes.Black;
    }

    static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>All three layers fall together when the backdrop behind the island is too bright for them to read.</summary>
    public double GlowLevel
    {
        get => (double)GetValue(GlowLevelProperty);
        set => SetValue(GlowLevelProperty, value);
    }

    void ApplyGlowOpacity()
    {
        // The share given to the ring is taken out of every layer.
        double level = GlowLevel * (1 - _ringShare);
        // Full while the island is lifted, half while it is only pressed.
        double held = _lifted ? 1 : _press != null ? 0.5 : 0;
        double boost = 1 + 0.2 * _swirl + 0.35 * _dwell + 0.3 * held;
        double floor = Math.Max(_introFloor * _introLight, HeldLight * held) * level;
        // The floor keeps the glow visible while the island is held or in the intro. The beat
        // flash is added on top, and the sum is clamped to 0..1.
        GlowHost.Opacity = Math.Clamp(Math.Max(_haloBase * level * _breath * boost * _introLight, floor) + 0.32 * _beatFlash * level, 0, 1);
        CoreHost.Opacity = Math.Clamp(Math.Max(_coreBase * level * boost * _introLight, floor) + 0.22 * _beatFlash * level, 0, 1);
        RimHost.Opacity = Math.Clamp(_rimBase * level * _introRim + 0.25 * _beatFlash * level, 0, 1);
    }

    void SetGlowTarget(double target)
    {
        target = Math.Clamp(target, 0, 1);
        // Changes under 0.08 are ignored, so small flickers in backdrop luminance do not keep
        // restarting the fade.
        if (Math.Abs(target - _glowTarget) < 0.08) return;

        _glowTarget = target;
        // Brightening takes 1100 ms and dimming takes 750 ms.
        var fade = new DoubleAnimation(target, TimeSpan.FromMilliseconds(target > GlowLevel ? 1100 : 750))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        // Whether the glow animates depends on GlowLevel being above 0.05, so the decision is made
        // again once the fade has landed.
        fade.Completed += (_, _) => UpdateGlowAnimation();
        BeginAnimation(GlowLevelProperty, fade);
        // Also decided at once, because the target on its own may already start the animation.
        UpdateGlowAnimation();
    }

    void OnBackdropLuminance(double luminance)
    {
        _backdropLuminance = luminance;
        if (!_settings.AdaptiveGlow)
        {
            SetGlowTarget(1);
            return;
        }
        // Smoothstep from full glow on dark backdrops down to none on bright ones.
        double dark = Math.Clamp((0.62 - luminance) / 0.32, 0, 1);
        SetGlowTarget(dark * dark * (3 - 2 * dark));
    }

    void SwirlGlow()
    {
        if (!_settings.SwirlOnEvents || _intro != null) return;
        _swirl = 1;
        UpdateGlowAnimation();
    }

    bool GlowShown => _settings.Glow
        && (_mode != Mode.Hidden || _tuckFading)
        && (_mode != Mode.Dot || _settings.GlowWhenAsleep);

    bool MusicPulses => !_capturing && _settings.BeatGlow && _vm.IsPlaying
        && _mode is not (Mode.Hidden or Mode.Settings or Mode.Notes);

    void UpdateGlowAnimation()
    {
        bool animate = GlowShown && !RingHidesGlow && (GlowLevel > 0.05 || _glowTarget > 0.05) && _mode != Mode.Intro
            && (_swirl > 0 || (_settings.AnimateGlow && _mode != Mode.Dot) || MusicPulses);
        if (animate == _glowAnimating) return;

        _glowAnimating = animate;
        _glowTick ??= OnGlowTick;
        if (animate)
        {
            // Starts counting from the beats already heard, so an old beat does not flash when the
            // animation begins.
            _seenBeats = AudioPulse.Current?.BeatCount ?? 0;
            AmbientTicker.Add(_glowTick);
            return;
        }
        AmbientTicker.Remove(_glowTick);
        // When the animation stops, the neutral values are restored so the glow rests at its base
        // opacity.
        _breath = 1;
        _swirl = 0;
        _beatFlash = 0;
        ApplyGlowOpacity();
    }

    void OnGlowTick(double dt)
    {
        bool music = MusicPulses;
        _glowPending += dt;
        // Without a swirl or music the glow only needs a few updates a second.
        if (_swirl <= 0 && !music && _glowPending < 0.0625) return;

        // Time gathered across skipped ticks is used as one step, but it is capped at 0.15 s so a
        // long gap does not jump the breath or the rim.
        dt = Math.Min(_glowPending, 0.15);
        _glowPending = 0;
        double flow = 90 * Math.Clamp(_settings.FlowSpeed, 0, 1);
        // The rim turns at `flow` degrees a second, 90 at FlowSpeed 1. A swirl adds extra speed
        // that falls away with the square of _swirl.
        _rimRotate.Angle = (_rimRotate.Angle + dt * (flow + 520 * _swirl * _swirl)) % 360;
        // A full swirl of 1 fades to nothing over 1.1 s.
        _swirl = Math.Max(0, _swirl - dt / 1.1);

        if (music)
        {
            double level;
            var pulse = AudioPulse.Current;
            if (pulse != null && pulse.HasSignal)
            {
                int beats = pulse.BeatCount;
                if (beats != _seenBeats)
                {
                    _seenBeats = beats;
                    _beatFlash = 1;
                    _rimRotate.Angle = (_rimRotate.Angle + 16) % 360;
                }
                level = pulse.Bass;
            }
            else
            {
                level = Math.Pow(Math.Clamp(AudioService.Current?.PeakLevel ?? 0f, 0f, 1f), 0.8);
            }
            // Eases towards the level fast when rising (rate 16) and slowly when falling (rate 5),
            // so hits land sharply and tails decay gently.
            _pulse += (level - _pulse) * (1 - Math.Exp(-(level > _pulse ? 16 : 5) * dt));
            // A beat flash of 1 dies out in about 0.31 s.
            _beatFlash = Math.Max(0, _beatFlash - dt * 3.2);
            // Capped at 1.15 so loud music cannot drive the glow past that.
            _breath = Math.Min(1.15, 0.5 + 0.38 * _pulse + 0.3 * _beatFlash);
        }
        else if (_settings.AnimateGlow)
        {
            _beatFlash = 0;
            double depth = 0.28 * Math.Clamp(_settings.BreathDepth, 0, 1);
            _breathPhase = (_breathPhase + dt * 2 * Math.PI / 4.5) % (2 * Math.PI);
            // The breath swings between 1 − depth and 1 over a 4.5 s cycle. BreathDepth 1 gives a
            // range of 0.72 to 1.
            _breath = 1 - depth + depth * (0.5 + 0.5 * Math.Sin(_breathPhase));
        }
        ApplyGlowOpacity();

        // Once there is no swirl, no music and no breathing left to show, the tick takes itself
        // off the ticker.
        if (_swirl <= 0 && !music && (!_settings.AnimateGlow || _mode == Mode.Dot)) UpdateGlowAnimation();
    }

    void StartFrameLoop()
    {
        if (_frameLoopRunning) return;
        _frameLoopRunning = true;
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    void StopFrameLoop()
    {
        if (!_frameLoopRunning) return;
        _frameLoopRunning = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    bool SpringsSettled => _w.IsSettled && _h.IsSettled && _r.IsSettled && _y.IsSettled && _t.IsSettled && _ox.IsSettled && _oy.IsSettled;

    void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same RenderingTime. Repeats are skipped so the
        // springs are not stepped twice for one frame.
        if (now == _lastFrame) return;

        // The first frame after the loop starts has no previous time, so a nominal 1/60 s is used.
        // Later gaps are capped at 0.05 s so that a stalled frame cannot fling the springs in one
        // large step.
        double dt = _lastFrame == TimeSpan.Zero ? 1.0 / 60 : Math.Min((now - _lastFrame).TotalSeconds, 0.05);
        _lastFrame = now;
        FrameCount++;

        var before = (_w.Value, _h.Value, _r.Value, _y.Value, _t.Value, _yFloor, _tuckFading);
        _w.Step(dt);
        _h.Step(dt);
        _r.Step(dt);
        _y.Step(dt);
        _t.Step(dt);
        _ox.Step(dt);
        _oy.Step(dt);

        if (_tuckFading && (Root.Opacity < 0.02 || SpringsSettled)) EndTuckFade();

        bool moved = AfterSprings();
        if (_shapeStale || before != (_w.Value, _h.Value, _r.Value, _y.Value, _t.Value, _yFloor, _tuckFading))
            ApplyShape();
        else if (moved)
            KeepFramesComing();

        if (SpringsSettled)
        {
            StopFrameLoop();
            FitCanvas();
            KeepOnScreen();
        }
    }

    void RefreshShape()
    {
        if (_frameLoopRunning)
        {
            _shapeStale = true;
            return;
        }
        ApplyShape();
    }

    void FitCanvas()
    {
        // The glow allowance runs from 28.6 at GlowSize 0 to 59.4 at GlowSize 1.
        double glow = 16 + 28 * (0.45 + 1.1 * Math.Clamp(_settings.GlowSize, 0, 1));
        // Uses the larger of the current and target height, so a growing island is never clipped
        // on its way up.
        double needed = Math.Max(_h.Value, _h.Target) + FloatOffset + glow;
        // Picks the smallest canvas height that fits. Anything taller than every entry, or a
        // pinned canvas, uses TallCanvasHeight.
        double height = _pinTallCanvas ? TallCanvasHeight : CanvasHeights.FirstOrDefault(c => c >= needed, TallCanvasHeight);
        if (Math.Abs(Height - height) > 0.5) Height = height;
    }

    void TrackHeldPress(DateTime now, bool buttonDown)
    {
        var press = _press;
        if (press == null) return;

        // The button may have come up where the island never heard it; let go
        // once it has stayed up for a moment.
        if (!buttonDown && (_offscreen || Mouse.LeftButton != MouseButtonState.Pressed))
        {
            _pressUpSince ??= now;
            // The button has to stay up for 300 ms before the press is given up.
            if (now - _pressUpSince.Value >= TimeSpan.FromMilliseconds(300)) LetGoUnseen();
            return;
        }

        _pressUpSince = null;
        // A press held for HoldToLift becomes a lift, and only once.
        if (!press.Lifted && now - press.Started >= HoldToLift) Lift(press);
    }

    PressState? TakePress()
    {
        var press = _press;
        if (press == null) return null;

        _press = null;
        _pressUpSince = null;
        StopCarrying();
        if (IslandHost.IsMouseCaptured) IslandHost.ReleaseMouseCapture();
        if (!_offscreen) Mouse.OverrideCursor = null;
        ApplyGlowOpacity();
        return press;
    }

    void LetGoUnseen()
    {
        var press = TakePress();
        if (press == null) return;

        if (press.Lifted)
        {
            PutDown(press, CursorPoint(), Now);
            return;
        }
        KeepOnScreen();
    }

    void PutDown(PressState press, POINT p, DateTime now)
    {
        press.Samples.Add((now, new Point(p.X, p.Y)));
        var velocity = IslandPlacement.ReleaseVelocity(press.Samples, now, _homeScale);
        _lifted = false;
        _justDragged = true;
        _noDwellUntilLeave = true;
        ApplyGlowOpacity();

        var at = new Vector(_ox.Value, _oy.Value);
        // A firm flick upwards, a pull past the top edge, or a pinned island let
        // go near home tucks it away.
        if ((velocity.Y <= -TuckFlick && -velocity.Y > 1.5 * Math.Abs(velocity.X))
            || press.PulledPastTop >= 24
            || (press.PinnedSince.HasValue && NearHome(at)))
        {
            Tuck(velocity);
            return;
        }

        _awayAt = at;
        ApplyTargets();
        var thrown = at + velocity * ThrowTime;
        var landing = IslandPlacement.Clamp(thrown, OffsetLimits());
        // Both the thrown point and its clamped landing are checked, so a throw that is stopped by
        // an edge near home still goes home.
        if (NearHome(landing) || NearHome(thrown))
        {
            ComeHome();
            return;
        }

        _awayAt = landing;
        _landing = true;
        // The kick is given before the new target so the island carries on in the direction it was
        // thrown.
        _ox.Kick(Toward(velocity.X, landing.X - at.X, 0.32));
        _oy.Kick(Toward(velocity.Y, landing.Y - at.Y, 0.32));
        _ox.SetTarget(landing.X, 0.32, 1);
        _oy.SetTarget(landing.Y, 0.32, 1);
        StartFrameLoop();
    }

    /// <summary>The part of a throw's speed that heads towards the target, no more than the spring could carry.</summary>
    static double Toward(double speed, double distance, double response)
    {
        // A throw heading away from the target adds nothing. A zero distance also gives zero,
        // because its sign is 0.
        if (Math.Sign(speed) != Math.Sign(distance)) return 0;
        // Caps the speed at 2π/response × distance. With response 0.32 and a distance of 100, the
        // cap is about 1963, so a hard throw over a short distance cannot carry the spring far
        // past its target.
        return Math.Sign(speed) * Math.Min(Math.Abs(speed), 2 * Math.PI / response * Math.Abs(distance));
    }

    static bool NearHome(Vector offset) => Math.Abs(offset.X) < DockX && Math.Abs(offset.Y) < 24;

    void StartCarrying()
    {
        if (_carrying) return;
        _carrying = true;
        CompositionTarget.Rendering += OnCarryFrame;
    }

    void StopCarrying()
    {
        if (!_carrying) return;
        _carrying = false;
        CompositionTarget.Rendering -= OnCarryFrame;
    }

    void OnCarryFrame(object? sender, EventArgs e)
    {
        var time = ((RenderingEventArgs)e).RenderingTime;
        // Skips repeated Rendering calls that carry the same RenderingTime, as the frame loop
        // does.
        if (time == _carryFrame) return;
        _carryFrame = time;

        var press = _press;
        if (press != null && press.Lifted && press.PinnedSince.HasValue)
            Follow(press, press.Last, Now);
        MoveWindow();
        KeepFramesComing();
    }

    /// <summary>Nudges <see cref="FramePulse"/> so another frame is rendered.</summary>
    void KeepFramesComing()
    {
        // Flips between 1 and 0.5 so the value really changes on every call. Setting the same
        // value again would not count as a change.
        FramePulse.Opacity = FramePulse.Opacity < 1 ? 1 : 0.5;
    }

    void Tuck(Vector velocity)
    {
        _tucked = _tuckFading = true;
        _away = _returning = _landing = _comeBackDue = false;
        // A floor of −400 lets the shape leave through the top edge. AfterSprings resets it once
        // the island is back down.
        _yFloor = -400;
        // The tuck never pushes the island downwards. An island below home only travels up to 0.
        double top = Math.Min(_oy.Value, 0);
        _oy.Kick(Toward(velocity.Y, top - _oy.Value, 0.28));
        _oy.SetTarget(top, 0.28, 1);
        UpdateMode();
        StartFrameLoop();
    }

    void EndTuckFade()
    {
        _tuckFading = false;
        UpdateGlowAnimation();
    }

    void Untuck()
    {
        if (!_tucked) return;
        _tucked = _tuckFading = _comeBackDue = false;
        _comeBackTimer.Stop();
        // Whether the island is wholly above the top edge.
        bool revealsHere = _y.Value + _h.Value <= 0;
        _ox.Snap(0);
        _oy.Snap(0);
        MoveWindow();
        _asleep = _settings.SleepWhenIdle;
        // A fresh pull-down is a fresh reason for the cursor to be here, not a
        // leftover one, so the island opens on the hover under the cursor.
        _mid = _glance = false;
        _noDwellUntilLeave = true;
        UpdateMode();
        // Open at full size and slide down from above the top edge.
        if (revealsHere && _mode != Mode.Hidden)
        {
            _w.Snap(_w.Target);
            _h.Snap(_h.Target);
            _r.Snap(_r.Target);
            // Starts 16 above its own height, so the island is wholly hidden at the first frame.
            _y.StartFrom(-(_h.Target + 16));
            StartFrameLoop();
        }
        // Everything that was around the island while it was away comes back on
        // cue with it.
        ReleasePopUps();
    }

    /// <summary>
    /// Brings the island back home to the top of the screen.
    /// </summary>
    void ComeHome()
    {
        if (_tucked) { Untuck(); return; }
        // A second call while already returning only makes sure the loop is running.
        if (_returning && _away) { StartFrameLoop(); return; }   // already coming back — nothing to add
        if (!_away) return;

        _returning = true;
        _landing = false;
        _comeBackDue = false;
        _comeBackTimer.Stop();
        _awayAt = default;
        _ox.SetTarget(0, 0.5, 0.9);
        _oy.SetTarget(0, 0.5, 0.9);
        StartFrameLoop();
    }

    /// <summary>Keeps the island where it is, unless it was on its way back.</summary>
    void StopReturning()
    {
        if (!_returning) return;
        _returning = false;
        // Derived from the offset the island has reached rather than from its
        // velocity, which a settling spring leaves behind.
        _awayAt = new Vector(_ox.Value, _oy.Value);
        _ox.SetTarget(_ox.Value, 0.25, 1);
        _oy.SetTarget(_oy.Value, 0.25, 1);
    }

    /// <summary>Once the island has made it home it is simply at home.</summary>
    void Docked()
    {
        _returning = _away = false;
        _noDwellUntilLeave = true;            // it is on the strip — do not open on the spot
        ApplyTargets();
    }

    /// <summary>Puts the island back where it lives, for when this display turns the island down.</summary>
    void SnapHome()
    {
        bool tucked = _tucked;
        _lifted = false;
        TakePress();
        _away = _tucked = _tuckFading = _returning = _landing = _justDragged = _comeBackDue = _homeAfterIntro = false;
        _comeBackTimer.Stop();
        _awayAt = default;
        _yFloor = 0;
        _ox.Snap(0);
        _oy.Snap(0);
        if (tucked)
        {
            // Deferred at background priority so the pop-ups come back after the reset has been
            // laid out.
            Dispatcher.BeginInvoke(new Action(ReleasePopUps), DispatcherPriority.Background);
        }
    }

    void TrackAway(POINT p)
    {
        // There is nothing to bring home while the island is at home.
        if (!_away && !_tucked || _returning) return;

        // Something is holding the island where it is, so the cursor being off it
        // says nothing about whether it is wanted back; wait until that is over and
        // judge again from where everything has come to.
        if (IslandInUse)
        {
            _comeBackTimer.Stop();
            _comeBackDue = false;
            return;
        }

        // With the island let go over whatever the cursor is on, walking off it is
        // what brings it back.
        if (!_settings.DragAside) _comeBackDue = true;

        if (_comeBackDue)
        {
            if (!CursorAtHome(p)) ComeHome();
        }
        else if (!_comeBackTimer.IsEnabled)
        {
            // A delay set for a check overrides ComeBackDelay.
            _comeBackTimer.Interval = _comeBackForCheck ?? ComeBackDelay;
            _comeBackTimer.Start();
        }
    }

    /// <summary>The island has been away long enough; come back as soon as the cursor allows.</summary>
    void OnComeBackTime()
    {
        _comeBackTimer.Stop();
        if ((!_away && !_tucked) || _returning || IslandInUse) return;

        _comeBackDue = true;
        if (!CursorAtHome(CursorPoint())) ComeHome();
    }

    /// <summary>
    /// Whether the cursor is over the island's home — its resting width when on the
    /// screen, and up to where it floats below it.
    /// </summary>
    bool CursorAtHome(POINT p)
    {
        double scale = _homeScale;
        // A tucked island has no size, so the minimum width and a height of 36 set the home area.
        double width = _tucked ? 0 : _w.Target;
        double height = _tucked ? 0 : _h.Target;
        double half = (Math.Max(width, 160) / 2 + 24) * scale;
        double left = _home.Item1 + Width * scale / 2;            // the window's centre is the island's
        double bottom = _home.Item2 + (FloatOffset + Math.Max(height, 36) + 24) * scale;
        return Math.Abs(p.X - left) <= half
            && p.Y >= _home.Item2 - 2 * scale
            && p.Y <= bottom;
    }

    void KeepOnScreen()
    {
        if (!(_away && !_returning && !_tucked) || _press?.Lifted == true) return;   // mid-drag wins

        var aim = IslandPlacement.Clamp(_awayAt, OffsetLimits());
        // Already heading there within half a pixel, so nothing restarts.
        if (Math.Abs(aim.X - _ox.Target) < 0.5 && Math.Abs(aim.Y - _oy.Target) < 0.5) return;

        // A recovery: start easing towards where the island should be.
        _landing = false;
        _ox.SetTarget(aim.X, 0.4, 0.92);
        _oy.SetTarget(aim.Y, 0.4, 0.92);
        StartFrameLoop();
    }

    /// <summary>How far the island may go from home on its display.</summary>
    (Vector Ox, Vector Oy) OffsetLimits() => _displayWork.IsEmpty
        ? default
        : IslandPlacement.Limits(_displayWork, _displayBounds, new Point(_home.Item1, _home.Item2), _homeScale, Width, Height, _w.Target, _h.Target,
            Math.Max(_y.Target, 0), 4, RoomBesideBody);

    /// <summary>The island's display and its work area.</summary>
    (Rect Monitor, Rect Work) DisplayRects()
    {
        Rect monitor, work;
        if (_displayForCheck is { } frozen)
            (monitor, work) = frozen;
        else
        {
            var info = Native.GetMonitorInfo(_monitor);
            monitor = new Rect(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Width, info.rcMonitor.Height);
            work = new Rect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Width, info.rcWork.Height);
        }
        // The shift is also applied to frozen rects so that every path reports the same
        // coordinates.
        monitor.Offset(_offscreenShift);
        work.Offset(_offscreenShift);
        return (monitor, work);
    }

    /// <summary>A work area may have changed — a taskbar may have moved or appeared.</summary>
    void OnWorkAreaChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        => Dispatcher.BeginInvoke(() =>
        {
            if (_hwnd == IntPtr.Zero || _displayWork.IsEmpty) return;
            _displayWork = DisplayRects().Work;
            KeepOnScreen();
        }, DispatcherPriority.Background);

    bool MoveWindow()
    {
        if (_hwnd == IntPtr.Zero) return false;
        int x = _home.Item1 + (int)Math.Round(_ox.Value * _homeScale);
        int y = _home.Item2 + (int)Math.Round(_oy.Value * _homeScale);
        // An unchanged position is not sent to the OS, so the caller can tell whether the window
        // moved.
        if (_placed is { Item1: var lastX, Item2: var lastY } && lastX == x && lastY == y) return false;
        _placed = (x, y);
        _windowMoves++;
        Native.SetWindowPos(_hwnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        return true;
    }

    /// <summary>After the springs step, for when the window has been moved and not every frame moves it.</summary>
    /// <returns>Whether the window was moved.</returns>
    bool AfterSprings()
    {
        bool moved = MoveWindow();
        // Within 6 px of home in both directions counts as arrived.
        if (_returning && Math.Abs(_ox.Value) < 6 && Math.Abs(_oy.Value) < 6) Docked();

        // Once the island is back down after a tuck, the floor the tuck set is lifted.
        if (_yFloor < 0 && !_tucked && (_y.Value >= 0 || _y.IsSettled)) _yFloor = 0;
        // The landing ends once both offsets have settled, so that the flutter of an
        // almost-settled spring does not hold the render loop open.
        if (_landing && _ox.IsSettled && _oy.IsSettled) _landing = false;
        return moved;
    }

    internal void BeginTyping()
    {
        if (_hwnd == IntPtr.Zero) return;
        if (!_editingNotes)
        {
            _editingNotes = true;
            var foreground = Native.GetForegroundWindow();
            // The window that had the keyboard is remembered only on the first entry, and never
            // this window itself.
            if (foreground != _hwnd) _foregroundBeforeNotes = foreground;
            SetNoActivate(false);
        }
        // Activates again even while already editing, in case focus was lost in the meantime.
        if (Native.GetForegroundWindow() != _hwnd) Activate();
    }

    void EndTyping(bool giveKeyboardBack)
    {
        if (!_editingNotes) return;

        _editingNotes = false;
        Keyboard.ClearFocus();
        SetNoActivate(true);
        _vm.Notes.FinishEditing();
        // Focus is handed back only if this window still has it and the earlier window still
        // exists.
        if (giveKeyboardBack && Native.GetForegroundWindow() == _hwnd && _foregroundBeforeNotes != IntPtr.Zero && Native.IsWindow(_foregroundBeforeNotes))
            Native.SetForegroundWindow(_foregroundBeforeNotes);
        _foregroundBeforeNotes = IntPtr.Zero;
    }

    internal void DismissFromTyping() => Collapse();
    internal void FinishTyping() => EndTyping(giveKeyboardBack: true);

    void SetNoActivate(bool noActivate)
    {
        long style = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
        // Clearing WS_EX_NOACTIVATE is what lets the window take the keyboard while notes are
        // typed.
        style = noActivate ? style | Native.WS_EX_NOACTIVATE : style & ~Native.WS_EX_NOACTIVATE;
        Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, new IntPtr(style));
    }
}
