using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsNotch.Interop;
using WindowsNotch.Services;

namespace WindowsNotch;

public partial class IslandWindow
{
    private void FillGreeting(IntroRun run, DateTime at)
    {
        // Only a known greeting shows the clock and the weather.
        var (line, known) = GreetingFor(run.Kind, at);

        (string time, string date) = ViewModels.IslandViewModel.ClockText(at);
        // Weather appears only when the greeting is known and weather data is present.
        bool weather = known && _vm.Weather.HasWeather;
        IntroLayer.Set(line, known ? time : null, known ? date : null,
            weather ? _vm.Weather.Icon : null, weather ? _vm.Weather.TempText : null);

        // The running opacity animation is cleared first, because a held WPF animation overrides
        // the local value set below.
        IntroLayer.BeginAnimation(OpacityProperty, null);
        IntroLayer.Opacity = 0;
        IntroLayer.Effect = null;
        IntroLayer.IsHitTestVisible = false;
        IntroLayer.Visibility = Visibility.Visible;

        // Width is the measured text plus 44 of padding, kept between 168 and 400. A text
        // 150.2 wide gives ceil 151 + 44 = 195, and a text 100 wide is raised to 168.
        run.Width = Math.Clamp(Math.Ceiling(IntroLayer.MeasureContentWidth()) + 44,
            168, 400);
    }

    private void ShowGreetingNow()
    {
        IntroLayer.BeginAnimation(OpacityProperty, null);

        // the pop may have left the scale part way, and a layer left there paints nothing
        var scale = EnsureScale(IntroLayer);
        // The animations are cleared before setting the scale, for the same reason as opacity.
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        scale.ScaleX = scale.ScaleY = 1;

        IntroLayer.Effect = null;
        IntroLayer.Opacity = 1;
        IntroLayer.Visibility = Visibility.Visible;
        IntroLayer.IsHitTestVisible = true;
    }

    private void ShowIntroIsland()
    {
        Root.IsHitTestVisible = true;
        Root.BeginAnimation(OpacityProperty, null);
        // A repeat run shows the island at full opacity at once, and every other kind starts
        // invisible.
        Root.Opacity = _intro?.Kind is IntroKind.Again ? 1 : 0;
    }

    private void EndIntro(IntroEnd how)
    {
        // An end with no run under way is ignored.
        if (_intro is not { } run) return;

        // a run that finished under the cursor opens as a glance instead of going to sleep
        bool shy = how == IntroEnd.Finished && _hovering && _settings.SleepWhenIdle;

        // This clears _intro before UpdateMode, so ResolveMode no longer returns Mode.Intro.
        ReleaseIntro();

        _mid = false;
        _glance = shy;
        _asleep = _settings.SleepWhenIdle && !shy;
        _idleSince = Now;
        UpdateMode();

        if (run.Calm) SnapSprings();
        AfterIntro();
    }

    internal void DropIntro() => EndIntro(IntroEnd.Skipped);

    private void CancelIntro()
    {
        ReleaseIntro();

        // once the current pass is done, so the layers have settled first
        Dispatcher.BeginInvoke(new Action(AfterIntro), DispatcherPriority.Background);
    }

    private void ReleaseIntro()
    {
        // This makes a second release do nothing, so the watchdog, the layers and _introDone are
        // only touched once per run.
        if (_intro is null) return;
        _intro = null;
        UnhookIntro();

        _introWatchdog.Stop();
        _introLight = _introRim = _introBloom = _introRingBack = 1;
        _introFloor = _introTrace = _introSettle = 0;
        IntroHost.Visibility = Visibility.Collapsed;
        IntroTrace.Data = null;
        ShapePath.Opacity = 1;
        ApplyGlowOpacity();
        RefreshShape();

        // TrySetResult is used so that a waiter already completed does not throw.
        _introDone?.TrySetResult();
    }

    private void AfterIntro()
    {
        // CancelIntro queues this call, so a new run may have started in between, and then nothing
        // is undone.
        if (_intro is not null) return;

        if (_introHeldGlow)
        {
            _introHeldGlow = false;
            ApplyGlowTheme();
            SwirlGlow();
        }

        if (_homeAfterIntro)
        {
            _homeAfterIntro = false;
            if (!_expanded && !_dragOver && _press is null) ComeHome();
        }

        ReleasePopUps();
    }

    private void SnapSprings()
    {
        // The size springs settle before FitCanvas and KeepOnScreen, and the offset springs settle
        // after them.
        foreach (var s in new[] { _w, _h, _r, _y, _t }) s.Snap(s.Target);
        FitCanvas();
        KeepOnScreen();
        _ox.Snap(_ox.Target);
        _oy.Snap(_oy.Target);
        StopFrameLoop();
        ApplyShape();
        AfterSprings();
    }

    // review only. Winds the intro on to a given time and leaves the island where the real
    // one would have been at that moment
    internal void PoseIntro(double ms, IntroKind kind, DateTime at)
    {
        var run = NewIntro(kind, false);
        _introWatchdog.Stop();

        run.Started = true;

        FillGreeting(run, at);

        // steps to a new key only when one is crossed
        run.Key = 0;
        ApplyTargets();
        // The springs step at 240 Hz, so 1000 ms is 240 steps, and targets change only when a key
        // boundary is crossed.
        for (double t = 0; t < ms; t += 1000.0 / 240)
        {
            int key = KeyAt(t);
            if (key != run.Key) { run.Key = key; ApplyTargets(); }
            foreach (var s in new[] { _w, _h, _r, _y, _t }) s.Step(1.0 / 240);
        }
        StopFrameLoop();

        run.Ms = ms;
        run.GreetingShown = ms >= IntroGreetAt;

        var look = LookAt(ms, kind == IntroKind.Again);
        ApplyIntroLook(run, look, 0);
        ApplyShape();

        // every layer is reset, so none left over from an earlier review stays on top
        foreach (var layer in new FrameworkElement[]
        {
            IdleLayer, BubbleLayer, MusicLayer, LyricsLayer, MusicCardLayer,
            HudLayer, NotificationLayer, ExpandedLayer, IntroLayer
        })
        {
            bool show = layer == IntroLayer;

            layer.BeginAnimation(OpacityProperty, null);
            // The greeting fades in over 1150 ms from IntroGreetAt and stays at 0 before it.
            layer.Opacity = show && ms >= IntroGreetAt ? EaseOut(Seg(ms, IntroGreetAt, 1150)) : 0;
            layer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            layer.IsHitTestVisible = show;
            layer.Effect = null;

            // the pop may leave the scale part way through too, and a layer left
            // there paints nothing
            if (layer.RenderTransform is System.Windows.Media.ScaleTransform sc)
            {
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
                sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
                sc.ScaleX = sc.ScaleY = 1;
            }
        }

        Root.BeginAnimation(OpacityProperty, null);
        Root.Opacity = look.Root;
        Root.UpdateLayout();
    }
    private bool LiveWallpaper => _settings.Wallpaper == "live";

    private LiveLook Live => _settings.Live;

    /// <summary>
    /// The colours the backdrop builds from: the typed-in ones when the source is custom,
    /// otherwise the spectrum's.
    /// </summary>
    private System.Windows.Media.Color[] LivePalette =>
        Live.ColorSource == "custom" ? IslandWallpapers.ParseColors(Live.Colors) : _spectrum;

    // A still backdrop that does not follow the music has nothing to move
    private bool LiveMoves =>
        Live.Motion != "still" ||
        (Live.WithMusic && _vm.IsPlaying);

    // Looks at the levels only when they could matter
    private bool LiveListens => LiveWallpaper && Live.WithMusic && _backdropShown;

    /// <summary>
    /// Builds the wanted count of lights once, while the count and the size stay the same.
    /// Everything after that only moves their transforms and nudges their opacity.
    /// </summary>
    private void EnsureLiveBlobs()
    {
        // Lights are kept between 2 and 7, so 0 builds 2 and 10 builds 7.
        int wanted = Math.Clamp(Live.Lights, 2, 7);
        // Rebuilding happens only when the count or the size changed, so colour and motion changes
        // keep the same ellipses.
        if (_liveBlobs.Count > 0 && _liveBuilt == (wanted, Live.Size)) return;

        // The captured radii are scale factors against the old fill. Multiplying by old factor /
        // new factor keeps their on-screen size once the ellipses are rebuilt at the new fill.
        if (_liveBlobs.Count > 0 && _liveGlide < 1)
        {
            // a glide under way keeps easing from where it was, rescaled to the new size
            double shrink = IslandWallpapers.LiveSizeFactor(_liveBuilt.Item2)
                          / IslandWallpapers.LiveSizeFactor(Live.Size);
            for (int i = 0; i < _liveFrom.Length; i++) _liveFrom[i].Item3 *= shrink;
        }

        _liveBuilt = (wanted, Live.Size);

        LiveBackdrop.Children.Clear();
        _liveBlobs.Clear();

        double w = LiveBackdrop.Width, h = LiveBackdrop.Height;
        double fill = Math.Max(w, h) * IslandWallpapers.LiveSizeFactor(Live.Size);

        foreach (int i in IslandWallpapers.LiveSet(wanted))
        {
            var blob = IslandWallpapers.LiveBlobs[i];
            double r = blob.Radius * fill;
            var scale = new ScaleTransform();
            var move = new TranslateTransform();
            var ellipse = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2, Height = r * 1.6,
                IsHitTestVisible = false,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new TransformGroup { Children = { scale, move } }
            };
            // centred on the light's own point
            Canvas.SetLeft(ellipse, blob.X * w - r);
            // The height is r * 1.6, so half of it is r * 0.8, which centres the ellipse
            // vertically on the point.
            Canvas.SetTop(ellipse, blob.Y * h - r * 0.8);
            LiveBackdrop.Children.Add(ellipse);
            _liveBlobs.Add((ellipse, scale, move, blob, i));
        }
    }

    /// <summary>
    /// Repaints the lights from the palette now in force.
    /// </summary>
    private void RecolorLiveBackdrop()
    {
        if (!LiveWallpaper || _liveBlobs.Count == 0) return;
        var palette = LivePalette;
        BackdropImage.Fill = Frozen(IslandWallpapers.LiveBase(palette));
        foreach (var (ellipse, _, _, blob, _) in _liveBlobs)
            ellipse.Fill = IslandWallpapers
                .BlobBrush(IslandWallpapers.LiveColor(blob, palette), Live.Softness, Live.Brightness);
        PlaceLiveBlobs();
    }

    /// <summary>
    /// Settles every light onto its current path and sizes it with the music's pulse.
    /// </summary>
    private void PlaceLiveBlobs()
    {
        double w = LiveBackdrop.Width, h = LiveBackdrop.Height;
        // how far the glide from the captured pose has come: see StartMotionGlide
        double eased = _liveGlide >= 1 ? 1 : _liveGlide * _liveGlide * (3 - 2 * _liveGlide);
        // The smoothstep easing maps a glide of 0.25 to 0.156 and 0.5 to 0.5, and never passes 1.
        for (int i = 0; i < _liveBlobs.Count; i++)
        {
            var (el, scale, move, blob, n) = _liveBlobs[i];
            var (x, y, radius, o) = IslandWallpapers.LiveMotion(blob, n, Live.Motion, _liveClock, w, h);

            if (eased < 1 && i < _liveFrom.Length)
            {
                var from = _liveFrom[i];
                x = from.Item1 + (x - from.Item1) * eased;
                y = from.Item2 + (y - from.Item2) * eased;
                radius = from.Item3 + (radius - from.Item3) * eased;
                o = from.Item4 + (o - from.Item4) * eased;
            }

            move.X = x;
            move.Y = y;
            // The pulse scales every light together. A pulse of 0.17 makes each one 17% larger
            // than its path radius.
            scale.ScaleX = scale.ScaleY = radius * (1 + _livePulse);
            el.Opacity = o;
        }
    }

    /// <summary>
    /// Captures where each light stands, how big and how opaque, so a change of motion
    /// eases from there instead of jumping to the new path.
    /// </summary>
    private void StartMotionGlide()
    {
        _liveMotionShown = Live.Motion;

        if (!_backdropShown || _stillBackdrop)
        {
            _liveGlide = 1;
            return;
        }

        // The radius is divided by (1 + pulse) to take out the music's swell, because
        // PlaceLiveBlobs multiplies it back in. Without this the glide would start from a pulsed
        // size.
        _liveFrom = _liveBlobs.Select(l => (
            X: l.Item3.X, Y: l.Item3.Y,
            Radius: l.Item2.ScaleX / (1 + _livePulse), Opacity: l.Item1.Opacity)).ToArray();
        // This restarts the glide from zero even if an earlier glide was part way.
        _liveGlide = 0;
    }

    private void TickLive(double dt)
    {
        if (Live.Motion != "still")
            _liveClock += dt * IslandWallpapers.LiveSpeedFactor(Live.Speed);

        // A glide lasts 0.8 s, and it is capped at 1 so eased never
        // overshoots.
        _liveGlide = Math.Min(1, _liveGlide + dt / 0.8);

        double musicBass = 0;
        if (Live.WithMusic && _vm.IsPlaying && _listener.HasSignal)
        {
            musicBass = _listener.Bass;

            // a new beat kicks the whole set
            int beats = _listener.BeatCount;
            // Only a change in the listener's beat count kicks, so a steady count adds nothing
            // after its first decay.
            if (beats != _liveSeenBeats) { _liveSeenBeats = beats; _liveBeat = 1; }
        }

        // Swelling quickly and falling back slowly reads as a pulse rather than a tremor
        _liveBass += (musicBass - _liveBass) * (1 - Math.Exp(-(musicBass > _liveBass ? 14.0 : 4.0) * dt));

        // A kick of 1 decays at 2.8 per second and is gone in about 0.36 s.
        _liveBeat = Math.Max(0, _liveBeat - 2.8 * dt);

        // At most 0.10 comes from bass at 1 and 0.07 from a fresh beat, which gives a largest
        // pulse of 0.17.
        _livePulse = 0.10 * _liveBass + 0.07 * _liveBeat;

        PlaceLiveBlobs();

        // Once the glide is finished and nothing moves, the frame work can stop.
        if (_liveGlide >= 1 && !LiveMoves) UpdateBackdropMotion(_backdropShown);
    }

    // Set only when this app itself turned Do Not Disturb on, and kept in the settings
    // so a relaunch still knows it has something to take back
    private bool DndOwned
    {
        get => _dndByLockIn;
        set
        {
            if (_dndByLockIn == value) return;
            _dndByLockIn = value;
            // The value is saved on every change, so a crash or relaunch still finds ownership
            // recorded.
            _settings.LockInOwnsDnd = value;
            SettingsStore.Save(_settings);
        }
    }

    // The lock-in trace, written to its own log file
    private static void GuardLog(string line)
    {
        try
        {
            File.AppendAllText(Path.Combine(SettingsStore.Folder, "diag.log"),
                $"{DateTime.Now:HH:mm:ss.f} [lock-in] {line}{Environment.NewLine}");
        }
        catch
        {
            // a trace that cannot be written is not worth a crash in the distraction guard
        }
    }

    private void InitLockIn()
    {
        _guard = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(250) };
        _guard.Tick += (_, _) => GuardTick();

        _vm.Timer.StateChanged += (_, _) =>
        {
            OnLockInChanged();

            // the countdown on the island follows the timer while the focus tab is active
            if (_vm.ActiveTab == ViewModels.IslandTab.Focus) UpdateMode();
        };
        _vm.Timer.SessionEnded += (_, e) =>
        {
            if (e.LockIn) _vm.LockIn.Record(e.Focused);
        };
        _vm.LockIn.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "IsSetup" or "HasStreak")
                UpdateMode();
        };

        // a locked desktop holds off restoring Do Not Disturb until the session is back
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;

        // Ownership carried over from an earlier run is restored before anything else can read it.
        if (_settings.LockInOwnsDnd)
        {
            _dndByLockIn = true;

            // left on by an earlier run: give it back once Windows has settled
            AfterDelay(8000, () => { if (DndRestorePending) _ = SilenceWindowsAsync(false); });
        }

        // the switch is not touched until Windows has settled after start
        AfterDelay(8000, () => { _dndReady = true; ReconcileDnd(); });

        Closed += (_, _) =>
        {
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            _dndRetry?.Stop();

            // only a click that went through is given back
            if (_dndByLockIn)
            {
                var restore = Services.QuickSettings.SetAsync("DoNotDisturbButton", false,
                    Services.WindowsFlyout.NotificationCenter);
                // Closing waits at most 3 s. A null result means the toggle was not
                // found, so ownership stays saved for the next launch.
                if (restore.Wait(3000) && restore.Result.HasValue)
                    DndOwned = false;
            }
        };
    }

    private void OnSessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // SystemEvents raises this on its own thread, so the state is changed on the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLock
                  or Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect
                  or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect:
                    _sessionLocked = true;
                    break;

                case Microsoft.Win32.SessionSwitchReason.SessionUnlock
                  or Microsoft.Win32.SessionSwitchReason.ConsoleConnect
                  or Microsoft.Win32.SessionSwitchReason.RemoteConnect:
                    _sessionLocked = false;
                    // The restore waits 2.5 s after the session returns and checks again, in case
                    // the reason came back meanwhile.
                    if (DndRestorePending)
                        AfterDelay(2500, () => { if (DndRestorePending) _ = SilenceWindowsAsync(false); });
                    break;
            }
        });
    }

    // Once per start, and once per end - not once per guard sweep
    private void OnLockInChanged()
    {
        bool active = _vm.Timer.IsLockInActive;
        // Guard sweeps and timer ticks can repeat a state, and only a real start or end gets past
        // here.
        if (active == _lockInRunning) return;
        _lockInRunning = active;

        if (s_diagnostics)
            GuardLog(active ? $"started ({_vm.Timer.Total.TotalMinutes:0} min)" : "ended");

        if (active)
        {
            // a new session treats every app as new
            _lastSentAway = IntPtr.Zero;
            // A pending restore is dropped because the new session may want Do Not Disturb held
            // again.
            _dndRetry?.Stop();

            if (!_capturing)
            {
                _guard.Start();
                Collapse();
            }
            SwirlGlow();
        }
        else _guard.Stop();

        ReconcileDnd();
        UpdateMode();
        ApplyRing();
    }

    // Presses Windows' Do Not Disturb toggle. A restore is held while the session is locked
    // and retried when the toggle cannot be found
    private async Task SilenceWindowsAsync(bool silence)
    {
        // The toggle cannot be pressed on a locked desktop, so the restore waits for the retry
        // timer.
        if (!silence && _sessionLocked)
        {
            ScheduleDndRetry();
            return;
        }

        bool? state = await Services.QuickSettings.SetAsync("DoNotDisturbButton", silence,
            Services.WindowsFlyout.NotificationCenter);
        if (s_diagnostics)
            GuardLog("Do Not Disturb " + (silence ? "on" : "off")
                                       + ": " + (state is null ? "toggle not found" : "was " + (state.Value ? "on" : "off")));
        if (!silence)
        {
            // Ownership stays set when the toggle is missing, so the retry still has something to
            // give back.
            if (state is null) { ScheduleDndRetry(); return; }
            DndOwned = false;
            _dndRetry?.Stop();
            return;
        }

        // owned only when this press is what turned it on, or it already was owned
        DndOwned = DndOwned || state == false;

        // the reason may have gone while the press was under way
        if (DndOwned && !DndWanted) await SilenceWindowsAsync(false);
    }

    internal bool DndWanted =>
        (_vm.Timer.IsLockInActive && _settings.LockInMuteWindows)
        || (_settings.NotificationsOnlyOnIsland && _settings.ShowNotifications);

    /// <summary>
    /// Holds Windows' own notifications silent exactly while this app has a reason to:
    /// lock-in's mute, or notifications shown only on the island.
    /// </summary>
    private void ReconcileDnd()
    {
        if (!_dndReady) return;

        bool wanted = DndWanted;
        // This acts only when the wish flips. A change skipped below is not tried again until the
        // wish flips once more.
        if (wanted == _dndWantedBefore) return;
        _dndWantedBefore = wanted;

        // This runs after the new wish is recorded, so a capture, offscreen or read-only state
        // swallows this change.
        if (_capturing || _offscreen || SettingsStore.ReadOnly) return;

        if (wanted)
        {
            _dndRetry?.Stop();
            _ = SilenceWindowsAsync(true);
        }
        else if (_dndByLockIn) _ = SilenceWindowsAsync(false);
    }

    private bool DndRestorePending => _dndByLockIn && !DndWanted;

    // Retries a restore once a minute, giving up after five attempts with a notice
    private void ScheduleDndRetry()
    {
        if (_dndRetry is null)
        {
            // The retry timer is created once and reused for every later restore.
            _dndRetry = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _dndRetry.Tick += (_, _) =>
            {
                // A reason that came back ends the retries without giving anything back.
                if (!DndRestorePending) { _dndRetry.Stop(); return; }

                // nothing to press while the session is locked
                if (_sessionLocked) return;

                // The sixth tick gives up, about six minutes after the first press failed.
                // Ownership is dropped so the app stops trying.
                if (++_dndAttempts > 5)
                {
                    _dndRetry.Stop();

                    DndOwned = false;
                    ShowHud(ViewModels.HudKind.LockIn, "Do Not Disturb is still on",
                        "Turn it off in Windows' notifications", 6);
                    return;
                }

                _ = SilenceWindowsAsync(false);
            };
        }
        // A timer that is already running keeps its attempt count, so repeated failures do not
        // reset it.
        if (_dndRetry.IsEnabled) return;

        _dndAttempts = 0;
        _dndRetry.Start();
    }

    /// <summary>
    /// Sends a distracting app back the way it came, and names it on the way.
    /// The same app coming back is pushed away again but not counted a second time.
    /// </summary>
    private void GuardTick()
    {
        // The guard stops itself if lock-in ended without a state change reaching OnLockInChanged.
        if (!_vm.Timer.IsLockInActive) { _guard.Stop(); return; }

        // every eighth pass also looks for distractions playing in the background
        if (++_guardTicks % 8 == 0)
            _ = PauseDistractionsAsync(Services.DistractionGuard.ScanWindows(
                    _vm.LockIn.EnabledPresets, _vm.LockIn.EnabledExtras));

        nint front = Native.GetForegroundWindow();
        // The island's own window and an empty foreground are never treated as distractions.
        if (front == _hwnd || front == IntPtr.Zero) return;

        var hit = Services.DistractionGuard.MatchWindow(front,
            _vm.LockIn.EnabledPresets, _vm.LockIn.EnabledExtras);
        if (s_diagnostics && front != _lastGuardFront)
        {
            _lastGuardFront = front;
            GuardLog($"front {Services.DistractionGuard.Describe(front)} → {hit?.Label ?? "fine"}"
                     + $" (keeping away {_vm.LockIn.EnabledPresets.Count} presets + {_vm.LockIn.EnabledExtras.Count} own)");
        }
        if (hit is null) return;

        // the same window just sent away is given a moment before it is sent again
        if (front == _lastSentAway && DateTime.UtcNow - _lastSentAwayAt < TimeSpan.FromMilliseconds(500))
            return;
        // A return after the 500 ms grace is pushed away again but is not counted as a new block.
        bool again = front == _lastSentAway;
        _lastSentAway = front;
        _lastSentAwayAt = DateTime.UtcNow;

        _ = PauseDistractionsAsync([hit]);

        Services.DistractionGuard.Minimize(front);
        if (s_diagnostics)
            GuardLog($"sent away {hit.Label}; minimized now: {Native.IsIconic(front)}");
        // Each distinct window is counted once per run of returns, until a different window is
        // sent away.
        if (!again) _vm.LockIn.CountBlocked();

        ShowHud(ViewModels.HudKind.LockIn, hit.Label + " can wait", _vm.Timer.RemainingText + " to go", 2.6);
        SwirlGlow();
    }

    // One request at a time
    private async Task PauseDistractionsAsync(IReadOnlyList<Services.Sighting> sightings)
    {
        // A request that overlaps one under way is dropped rather than queued. The background scan
        // catches it on a later pass.
        if (sightings.Count == 0 || _pausing) return;
        _pausing = true;
        try
        {
            int paused = await _media.PauseWhereAsync((title, appId) =>
                sightings.Any(s => s.IsPlaying(title, appId)));
            if (s_diagnostics && paused > 0)
                GuardLog($"paused {paused} playing in {string.Join(", ", sightings.Select(s => s.Label).Distinct())}");
        }
        catch (Exception)
        {
            // a media session that refuses is not worth a crash in the guard
        }
        finally { _pausing = false; }
    }

    private void InitModes()
    {
        _hudTimer = new DispatcherTimer();
        _hudTimer.Tick += (_, _) => { _hudTimer.Stop(); _hudActive = false; UpdateMode(); };

        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _bannerTimer.Tick += (_, _) =>
        {
            // A hovered banner stays up, and the timer checks again every 6 s.
            if (_hovering && _mode == Mode.Notification) return;
            _bannerTimer.Stop();
            _bannerActive = false;
            UpdateMode();
        };

        _bubbleTimer = new DispatcherTimer();
        _bubbleTimer.Tick += (_, _) =>
        {
            if (_hovering && _mode == Mode.Bubble) return;
            _bubbleTimer.Stop();
            _bubbleActive = false;
            UpdateMode();
        };
    }

    private bool MusicShown => _settings.ShowMusicActivity && _vm.IsPlaying;

    private Mode ResolveMode()
    {
        // The order is precedence. Hidden beats expanded, the intro beats any transient view, and
        // sleep beats music.
        if (_hiddenForFullscreen) return Mode.Hidden;
        if (_tucked)              return Mode.Hidden;
        if (_expanded || _dragOver) return Mode.Expanded;
        if (_intro is not null)   return Mode.Intro;
        if (_hudActive)           return Mode.Hud;
        if (_bannerActive)        return Mode.Notification;
        if (_bubbleActive)        return Mode.Bubble;

        // asleep shows only the dot, unless lyrics are showing
        if (_asleep && _settings.SleepWhenIdle) return LyricsShown ? Mode.Lyrics : Mode.Dot;

        // a glance is the same idle card, so it yields to every mode above exactly the way Idle does
        if (_glance) return Mode.Idle;

        if (MusicShown)
        {
            if (_mid) return Mode.MusicCard;
            return LyricsShown ? Mode.Lyrics : Mode.Music;
        }
        return Mode.Idle;
    }

    private void UpdateMode()
    {
        // hidden for fullscreen, the island goes back to its home seat
        if (_hiddenForFullscreen && (_away || _tucked || _press != null))
        {
            SnapHome();
            MoveWindow();
        }

        var next = ResolveMode();
        if (next != _mode)
        {
            var prev = _mode;
            _mode = next;
            // The idle clock restarts only on entering a resting view, so transient views do not
            // reset it.
            if (next is Mode.Idle or Mode.Music or Mode.Lyrics) _idleSince = Now;
            OnModeChanged(prev, next);
            SwitchLayers(prev, next);
        }
        ApplyTargets();

        // last, because what it attaches reads settled geometry and the mode just chosen
        UpdateGlowAnimation();
        UpdateAudioPulse();
        UpdateBackdropMotion(_backdropShown);
    }

    private void Wake()
    {
        _asleep = false;
        _mid = true;
        _glance = false;
        _bubbleActive = false;
        _idleSince = Now;
        UpdateMode();

        // waking is an event as well as a condition, and gets the glow's answer
        SwirlGlow();
    }
}
