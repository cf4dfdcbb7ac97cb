using System.Windows;
using System.Windows.Input;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

public partial class IslandWindow : Window
{
    /// <summary>
    /// Runs the fullscreen check, releases any unseen press and untucks before anything else, so a
    /// greeting always brings the island back into view. It then either restarts the intro or,
    /// failing that, brings the island home unless the dropdown is open, and finishes with a glance
    /// for the dot or a swirl of the glow for every other mode.
    /// </summary>
    public void Greet()
    {
        _fullscreen?.Check();
        LetGoUnseen();
        Untuck();
        // A hidden island stays hidden, and an intro already running is not restarted midway.
        if (_mode == Mode.Hidden || _intro is not null) return;

        // The intro replays only when the setting is on, no timer is running, nothing fullscreen
        // sits in front, and the island shows one of the four quiet modes; a HUD, bubble or open
        // panel is never interrupted by it.
        bool playIntro = _settings.PlayIntro && !_vm.Timer.IsActive && !FullscreenInFront
                         && _mode is Mode.Dot or Mode.Idle or Mode.Music or Mode.Lyrics;
        if (playIntro)
        {
            // Return motion and the come-back timer are stopped so neither moves the island while
            // the intro plays; _homeAfterIntro remembers whether the island was dragged away, for
            // use once the intro ends.
            StopReturning();
            _comeBackTimer.Stop();
            _comeBackDue = false;
            _homeAfterIntro = _away;
            StartIntroAgain();
            return;
        }

        if (!_expanded) ComeHome();

        if (_mode == Mode.Dot) Glance();
        else SwirlGlow();
    }

    /// <summary>
    /// Wakes the dot and clears the mid and bubble states. Resetting _idleSince restarts the idle
    /// clock, and UpdateMode recomputes the mode from these flags before the glow swirls.
    /// </summary>
    private void Glance()
    {
        _asleep = false;
        _mid = false;
        _glance = true;
        _bubbleActive = false;
        _idleSince = Now;
        UpdateMode();
        SwirlGlow();
    }

    private void SetDwell(double progress)
    {
        // Dwell is a 0..1 progress value; changes under 0.01 are ignored so small pointer-wait
        // ticks don't re-target the springs each time. For example, going from 0.500 to 0.505 does
        // nothing, while going to 0.52 re-applies the shape and glow.
        progress = Math.Clamp(progress, 0, 1);
        if (Math.Abs(progress - _dwell) < 0.01) return;
        _dwell = progress;
        ApplyTargets();
        ApplyGlowOpacity();
    }

    private void Sleep()
    {
        // With SleepWhenIdle off this does nothing, so the island never enters the asleep state
        // through here.
        if (!_settings.SleepWhenIdle) return;
        _asleep = true;
        _mid = false;
        _glance = false;
        UpdateMode();
    }

    // Timer, volume, track — `mustSee` brings a tucked island back
    // into plain view first.
    private void ShowHud(HudKind kind, string title = "", string detail = "",
        double seconds = 1.6, bool mustSee = false)
    {
        // While the dropdown is open a HUD is not shown and is not held either, so it is simply
        // lost.
        if (_expanded) return;
        if (mustSee) Untuck();
        // While pop-ups wait, the closure re-calls this method later with the same arguments; when
        // it does, mustSee untucks again.
        if (HoldHud(kind, () => ShowHud(kind, title, detail, seconds, mustSee))) return;
        _vm.Hud = kind;
        _vm.HudTitle = title;
        _vm.HudDetail = detail;
        _hudActive = true;
        // Stopping before setting the interval restarts the countdown, so each new HUD gets its
        // full duration rather than the remainder of the previous one.
        _hudTimer.Stop();
        _hudTimer.Interval = TimeSpan.FromSeconds(seconds);
        _hudTimer.Start();
        UpdateMode();
    }


    private void ShowNotificationBubble(IslandNotification notification)
    {
        // Like the HUD, a notification arriving while expanded is dropped; otherwise it shows for
        // 6 seconds and tints the glow by its icon.
        if (_expanded) return;
        if (HoldBubble(() => ShowNotificationBubble(notification))) return;
        _vm.SetBubble(notification.Icon);
        ShowBubble(notification: true, seconds: 6);
        TintForNotification(notification.Icon);
        SwirlGlow();
    }

    // What you are listening to — the album art, for a moment, then
    // back to following it.
    private void ShowSongBubble(System.Windows.Media.ImageSource art)
    {
        // Album art shows for 3.5 seconds, and unlike a notification it neither tints nor swirls
        // the glow.
        if (_expanded) return;
        if (HoldBubble(() => ShowSongBubble(art))) return;
        _vm.SetBubble(art, isArt: true);
        ShowBubble(notification: false, seconds: 3.5);
    }

    // Pop-ups wait while the intro plays or the island is tucked away.
    private bool PopUpsWait => _intro is not null || _tucked;

    // The one held pop-up is always the latest — an older one held up
    // behind it would only go stale. Volume, brightness, an app's volume
    // and a running timer's popups are dropped rather than held.
    private bool HoldHud(HudKind kind, Action show)
    {
        // When nothing blocks pop-ups, false tells the caller to show its pop-up right away.
        if (!PopUpsWait) return false;
        // The other kinds overwrite any held HUD, so only the latest waits. Volume, brightness, app
        // volume and timer still return true and are dropped.
        if (kind is not (HudKind.Volume or HudKind.Brightness or HudKind.AppVolume or HudKind.Timer or HudKind.TimerBreak))
            _heldHud = show;
        return true;
    }

    /// <summary>
    /// Only one bubble is held; a newer one replaces the closure of any older one.
    /// </summary>
    private bool HoldBubble(Action show)
    {
        if (!PopUpsWait) return false;
        _heldBubble = show;
        return true;
    }

    private void ReleasePopUps()
    {
        // Still blocked: the held pop-ups keep waiting for a later call.
        if (PopUpsWait) return;

        Action? held = _heldHud;
        Action? heldBubble = _heldBubble;
        // Both slots are cleared before either closure runs, so a pop-up that gets held again
        // while running is kept rather than wiped. The HUD runs first and the bubble second, so
        // the bubble's UpdateMode is the last one applied.
        _heldHud = _heldBubble = null;
        held?.Invoke();
        heldBubble?.Invoke();
    }

    private void ShowBubble(bool notification, double seconds)
    {
        // A bubble replaces any banner, and restarting its timer with the new interval gives it
        // its full time.
        _bubbleIsNotification = notification;
        _bubbleActive = true;
        _bannerActive = false;
        _bubbleTimer.Stop();
        _bubbleTimer.Interval = TimeSpan.FromSeconds(seconds);
        _bubbleTimer.Start();
        UpdateMode();
    }

    private void ShowBanner()
    {
        // A banner replaces the bubble. Its timer is restarted with whatever interval it already
        // has, since no interval is set here.
        if (_expanded) return;
        _bubbleActive = false;
        _bubbleTimer.Stop();
        _bannerActive = true;
        _bannerTimer.Stop();
        _bannerTimer.Start();
        UpdateMode();
    }

    private void DismissBanner()
    {
        _bannerTimer.Stop();
        _bannerActive = false;
        UpdateMode();
    }

    // ── The expanded dropdown ──────────────────────────────────────

    private void Expand(IslandTab? tab = null)
    {
        // An unseen press is released first. A tucked island is untucked; otherwise any
        // return-home motion is stopped, so the dropdown opens where the island is.
        LetGoUnseen();
        if (_tucked) Untuck();
        else StopReturning();

        // With no tab given, the last active tab stays selected.
        if (tab is { } t) _vm.ActiveTab = t;
        // Whether the panel was already open is captured before _expanded is set, for the swirl
        // check at the end.
        bool wasExpanded = _expanded;
        _expanded = true;
        // Opening the panel cancels every transient pop-up and the asleep and glance states, so
        // UpdateMode lands on the expanded mode.
        _hudActive = _bannerActive = _bubbleActive = false;
        _asleep = false;
        _glance = false;
        _vm.TickClock();
        _vm.TickProgress();
        _vm.OnPanelOpened();
        _outsideSince = null;
        UpdateProgressTimer();
        UpdateMode();

        // Only opening the dropdown spins the island — switching tabs
        // within it needs no announcement.
        if (!wasExpanded) SwirlGlow();
    }

    private void Collapse()
    {
        // Typing ends first and the keyboard is given back, before the panel's state is torn down.
        EndTyping(giveKeyboardBack: true);
        _expanded = false;
        _dragOver = false;
        _vm.OnPanelClosed();
        _vm.IsDropTarget = false;
        // The Settings tab does not persist, so the next plain open starts on Home.
        if (_vm.ActiveTab == IslandTab.Settings) _vm.ActiveTab = IslandTab.Home;
        _vm.Controls.IsMixerOpen = false;
        _mid = false;
        _glance = false;
        // After closing, the island goes back to sleep only when the sleep setting is on.
        _asleep = _settings.SleepWhenIdle;
        UpdateProgressTimer();
        UpdateMode();
    }

    public void OpenSettings() => Expand(IslandTab.Settings);

    // ── Presenting the current mode ────────────────────────────────

    private void ApplyTargets()
    {
        // The pill look applies either by setting or whenever the island has been dragged away.
        // Each mode sets width, height, corner radius, vertical offset and shadow target; the
        // values are then grown for a carried island, compared with the current targets, and
        // handed to the springs with a per-mode timing.
        bool pill = _settings.Style == IslandStyle.Pill || _away;
        double w, h, r;
        double y = pill ? FloatOffset : 0;
        double shadow = pill ? 1 : 0;
        switch (_mode)
        {
            // Tucked behind the top edge, just out of sight.
            case Mode.Hidden when _tucked:
                // The current size is kept and the island is moved above the top edge by its own
                // height plus 16. For example, a height of 32 gives y = -48.
                w = _w.Target;
                h = _h.Target;
                r = _r.Target;
                y = -(h + 16);
                shadow = 1;
                break;
            // Collapsed — the dot, which `_dwell` grows as the pointer
            // waits.
            case Mode.Dot:
                // A smoothstep curve (3d² − 2d³) scales the growth, so it starts and ends gently.
                // At dwell 0.5 extra is 7 × 0.25 × 2 = 3.5, giving a 17.5 dot; at 1 it reaches 21.
                // r stays half the width, so the dot stays round.
                double extra = 7 * _dwell * _dwell * (3 - 2 * _dwell);
                w = 14 + extra;
                h = 14 + extra;
                r = 7 + extra / 2;
                y = 5;
                shadow = 1;
                break;

            // Just the artwork, growing a little as the pointer waits.
            case Mode.Bubble:
                // Same smoothstep as the dot, capped at 4 extra, so the art grows from 36 to at
                // most 40 and stays circular.
                double grow = 4 * _dwell * _dwell * (3 - 2 * _dwell);
                w = 36 + grow;
                h = 36 + grow;
                r = 18 + grow / 2;
                y = 5;
                shadow = 1;
                break;

            // Measured to the width its content needs.
            case Mode.Music:
                // The measured content width is rounded up, then kept between 260 and 430.
                w = Math.Clamp(Math.Ceiling(MusicLayer.MeasureContentWidth()), 260, 430);
                r = pill ? 18 : 15;
                h = 36;
                break;

            // The music card, taller when it shows lyrics.
            case Mode.MusicCard:
                // The lyrics flag is set before the height is chosen, and the card layer gets the
                // same height as the island.
                _vm.CardLyricsVisible = CardSings;
                r = pill ? 30 : 28;
                h = CardSings ? CardWithLyricsHeight : 140;
                w = 460;
                MusicCardLayer.Height = h;
                break;

            // Just the lyrics line.
            case Mode.Lyrics:
                w = Math.Clamp(Math.Ceiling(LyricsLayer.MeasureContentWidth()), 110, 640);
                r = pill ? 19 : 15;
                h = 38;
                break;

            // Volume and the timer: a thin bar at the island's height.
            case Mode.Hud:
                // Thirty-six is added to the measured HUD content before clamping to 150..440.
                w = Math.Clamp(
                    Math.Ceiling(HudLayer.MeasureContentWidth(_vm.Hud)) + 36, 150, 440);
                r = pill ? 18 : 13;
                h = pill ? 36 : 32;
                break;

            // Work that wants you back — the popup, measured down.
            case Mode.Notification:
                w = Math.Clamp(Math.Ceiling(NotificationLayer.MeasureContentWidth()),
                    280, 520);
                r = pill ? 30 : 26;
                h = 92;
                break;

            // The intro's frames set the shape.
            case Mode.Intro when _intro is { } run:
                // IntroShape returns the frame's shape targets as its first item and its timing as
                // its second, which is read again below.
                var introShape = IntroShape(run);
                w = introShape.Target.W;
                h = introShape.Target.H;
                r = introShape.Target.R;
                y = introShape.Target.Y;
                shadow = introShape.Target.T;
                break;

            // The panel sized for its tab.
            case Mode.Expanded:
                int expandedHeight;
                switch (_vm.ActiveTab)
                {
                    case IslandTab.Settings:
                        // Unknown settings sections fall back to 372, the same as Background when
                        // a background is set.
                        expandedHeight = _vm.Settings.Section switch
                        {
                            "Island" => 356,
                            "Background" when _vm.Settings.HasBackground => 372,
                            "Background" => 214,
                            "Extras" => 345,
                            "Gaming" => 346,
                            _ => 372,
                        };
                        break;
                    case IslandTab.Controls when _vm.Controls.IsMixerOpen:
                        // The mixer grows 38 per app from a base of 135, counting 1 to 6 apps. Two
                        // apps give 211, which is raised to 214; three give 249; six or more give
                        // 363, so the upper bound of 372 is never reached.
                        expandedHeight = Math.Clamp(
                            135 + 38 * Math.Clamp(_vm.Controls.Mixer.Apps.Count, 1, 6),
                            214,
                            372);
                        break;
                    case IslandTab.Controls:
                        expandedHeight = 244;
                        break;
                    case IslandTab.Notes:
                        expandedHeight = 316;
                        break;
                    case IslandTab.Focus:
                        {
                            // The Focus tab is taller once set up, and taller still while a plain
                            // timer runs. Before setup, a streak adds 16.
                            expandedHeight = _vm.LockIn.IsSetup
                                ? (_vm.Timer.IsPlainActive ? 304 : 284)
                                : (_vm.LockIn.HasStreak ? 242 : 226);
                            break;
                        }
                    case IslandTab.Usage:
                        expandedHeight = 268;   // chrome + chart + rows
                        break;
                    case IslandTab.Alerts:
                        expandedHeight = 252;
                        break;
                    default:
                        expandedHeight = 214;
                        break;
                }
                h = expandedHeight;
                r = pill ? 34 : 30;
                w = 660;
                // The expanded layer's height is kept in step with the island's.
                ExpandedLayer.Height = h;
                break;

            // Idle — one line, measured so short titles aren't boxed
            // into a fixed width.
            default:
                // Any mode not matched above, including Hidden when not tucked and Intro with no
                // intro running, takes the one-line idle shape: 36 added to the content width,
                // clamped to 140..380.
                w = Math.Clamp(Math.Ceiling(IdleLayer.MeasureContentWidth()) + 36, 140, 380);
                h = pill ? 36 : 32;
                r = pill ? 18 : 13;
                break;
        }

        // A carried island grows by the ring's thickness.
        bool glows = _lifted && _mode is not Mode.Hidden;
        // Idle and Bubble grow by 5 on each axis and 2.5 in radius. Every other carried mode grows
        // 6 wide, 3 tall and 1.5 in radius.
        if (glows)
        {
            bool small = _mode is Mode.Idle or Mode.Bubble;
            double ring = small ? 5 : 6;
            double ringHeight = small ? 5 : 3;
            r += small ? 2.5 : 1.5;
            h += ringHeight;
            w += ring;
        }

        // Unchanged targets would still start a tween per property
        if (Math.Abs(w - _w.Target) < 0.01 && Math.Abs(h - _h.Target) < 0.01
            && Math.Abs(r - _r.Target) < 0.01 && Math.Abs(y - _y.Target) < 0.01
            && Math.Abs(shadow - _t.Target) < 0.001) return;
        // Growing means width or height increases by more than half a pixel, which selects the
        // growing timing below.
        bool growing = w > _w.Target + 0.5 || h > _h.Target + 0.5;

        (double, double) timing;
        if (_mode == Mode.Intro && _intro is { } introRun)
        {
            // The intro's shape carries its own timing.
            timing = IntroShape(introRun).Item2;
        }
        else
        {
            // Each tuple is (seconds, bounce). The mode-specific entries win over the growing
            // test, so a Dot that grows still uses the Dot timing.
            timing = _mode switch
            {
                Mode.Hidden   => (0.3, 1.0),
                Mode.Dot      => (0.42, 0.86),
                Mode.Bubble   => (0.38, 0.8),
                Mode.Lyrics   => (0.5, 0.84),
                _ when growing => (0.4, 0.74),
                _             => (0.34, 0.9),
            };
        }
        double sec = timing.Item1;
        double bounce = timing.Item2;
        _w.SetTarget(w, sec: sec, bounce: bounce);
        _h.SetTarget(h, sec: sec, bounce: bounce);
        _r.SetTarget(r, sec: sec, bounce: bounce);
        // The vertical offset never gets a bounce below 0.8, and the shadow always uses 1.0.
        _y.SetTarget(y, sec: sec, bounce: Math.Max(bounce, 0.8));
        _t.SetTarget(shadow, sec: sec, bounce: 1.0);

        // The canvas is fitted and the window kept on screen after the targets are set, and only
        // then is the frame loop started to drive the springs.
        FitCanvas();
        KeepOnScreen();
        StartFrameLoop();
    }

    /// <summary>
    /// Dot, Hidden and any other unlisted mode have no layer of their own.
    /// </summary>
    private FrameworkElement? LayerFor(Mode mode) => mode switch
    {
        Mode.Idle => IdleLayer,
        Mode.Bubble => BubbleLayer,
        Mode.Music => MusicLayer,
        Mode.Lyrics => LyricsLayer,
        Mode.MusicCard => MusicCardLayer,
        Mode.Hud => HudLayer,
        Mode.Notification => NotificationLayer,
        Mode.Expanded => ExpandedLayer,
        Mode.Intro => IntroLayer,
        _ => null,
    };

    private void SwitchLayers(Mode from, Mode to)
    {
        // Going into the intro needs no fresh layer: the intro shows its
        // own island.
        FrameworkElement? previous = LayerFor(from);
        FrameworkElement? next = LayerFor(to);

        // The old layer fades out only when it differs from the new one, so the same mode on both
        // sides keeps its layer steady.
        if (previous is not null && !ReferenceEquals(previous, next)) FadeOut(previous);
        if (to == Mode.Intro)
        {
            // Returning here skips the root opacity and hit-test step below, leaving them as they
            // were.
            ShowIntroIsland();
            return;
        }
        if (next is not null)
        {
            // The card and the dropdown fade in after 70 ms, and without blur; other layers fade
            // in after 40 ms, with blur.
            int delay = to == Mode.MusicCard || to == Mode.Expanded ? 70 : 40;
            FadeIn(next, delay, to is not (Mode.MusicCard or Mode.Expanded));
        }

        // Only Hidden fades the whole root out and stops it from taking the mouse.
        bool open = to != Mode.Hidden;
        Root.IsHitTestVisible = open;
        Root.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(open ? 1 : 0,
                TimeSpan.FromMilliseconds(open ? 220 : 160)));
    }

    /// <summary>
    /// An existing ScaleTransform is reused so running scale animations continue on it. A new one
    /// gets a top-centre origin, so layers scale from the top edge.
    /// </summary>
    private static System.Windows.Media.ScaleTransform EnsureScale(FrameworkElement layer)
    {
        if (layer.RenderTransform is System.Windows.Media.ScaleTransform existing) return existing;
        var scale = new System.Windows.Media.ScaleTransform(1, 1);
        layer.RenderTransform = scale;
        layer.RenderTransformOrigin = new Point(0.5, 0.0);
        return scale;
    }

    private static void FadeIn(FrameworkElement layer, int delayMs, bool blur = true)
    {
        // A layer that is visible and more than 0.4 opaque, such as one caught partway through a
        // fade-out, comes back with no delay, no scale restart from 0.92 and no blur.
        bool immediate = layer.Visibility == Visibility.Visible && layer.Opacity > 0.4;
        layer.Visibility = Visibility.Visible;
        layer.IsHitTestVisible = true;
        var begin = TimeSpan.FromMilliseconds(immediate ? 0 : delayMs);

        var opacity = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(210))
        {
            BeginTime = begin,
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
        };
        layer.BeginAnimation(OpacityProperty, opacity);

        var scale = EnsureScale(layer);
        // From is left null when immediate, so the scale animates from its current value rather
        // than jumping back down.
        var release = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(380))
        {
            From = immediate ? null : 0.92,
            EasingFunction = new System.Windows.Media.Animation.BackEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.22 },
        };
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, release);
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, release);

        // Already showing, or asked not to blur — nothing to bring into
        // focus.
        if (immediate || !blur) { layer.Effect = null; return; }

        var blurEffect = new System.Windows.Media.Effects.BlurEffect
        {
            Radius = 9, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
        };
        layer.Effect = blurEffect;
        var clear = new System.Windows.Media.Animation.DoubleAnimation(9, 0, TimeSpan.FromMilliseconds(230))
        {
            BeginTime = begin,
        };
        // The blur is removed on completion only if it is still the layer's effect, so a newer
        // fade's blur is left alone.
        clear.Completed += (_, _) =>
        {
            if (ReferenceEquals(layer.Effect, blurEffect)) layer.Effect = null;
        };
        blurEffect.BeginAnimation(System.Windows.Media.Effects.BlurEffect.RadiusProperty, clear);
    }

    private void FadeOut(FrameworkElement layer)
    {
        // Turning hit testing off first also serves as the marker checked when the fade ends. A
        // FadeIn started in the meantime turns it back on, so the layer is not collapsed under it.
        layer.IsHitTestVisible = false;

        // The dropdown and the card fade out without a blur.
        bool refined = ReferenceEquals(layer, ExpandedLayer) || ReferenceEquals(layer, MusicCardLayer);
        var opacity = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn },
        };
        opacity.Completed += (_, _) =>
        {
            if (!layer.IsHitTestVisible)
            {
                layer.Visibility = Visibility.Collapsed;
                layer.Effect = null; // so a still-running blur releases its time
            }
        };
        layer.BeginAnimation(OpacityProperty, opacity);

        var scale = EnsureScale(layer);
        var shrink = new System.Windows.Media.Animation.DoubleAnimation(0.94, TimeSpan.FromMilliseconds(150));
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, shrink);
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, shrink);

        if (refined) return;

        // Other layers blur from 0 to 8 over the same 120 ms as the opacity fade.
        var blurEffect = new System.Windows.Media.Effects.BlurEffect { Radius = 0,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        layer.Effect = blurEffect;
        blurEffect.BeginAnimation(System.Windows.Media.Effects.BlurEffect.RadiusProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 8, TimeSpan.FromMilliseconds(120)));
    }

    /// <summary>
    /// The setting is kept between 3 and 60 seconds; for example, 1 becomes 3 and 120 becomes 60.
    /// </summary>
    private TimeSpan ComeBackDelay =>
        TimeSpan.FromSeconds(Math.Clamp(_settings.ComeBackSeconds, 3, 60));

    /// <summary>
    /// Dragging aside needs the setting on, no fullscreen hiding and no tuck, and excludes the
    /// Hidden and Intro modes.
    /// </summary>
    private bool CanDragAside =>
        _settings.DragAside && !_hiddenForFullscreen && !_tucked && _mode is
            Mode.Dot or Mode.Idle or Mode.Bubble or Mode.Music or Mode.MusicCard or Mode.Lyrics
            or Mode.Hud or Mode.Notification or Mode.Expanded;

    private bool IslandInUse =>
        _hovering || _press is not null || _expanded || _dragOver || _vm.IsHeldOpen || _intro is not null;

    private double RoomBesideBody => 0;

    /// <summary>
    /// Wires pointer tracking to the host, creates the come-back timer at Background dispatcher
    /// priority and subscribes to system preference changes. SystemEvents is static, so the handler
    /// is removed when the window closes, along with stopping the timer and any carry.
    /// </summary>
    private void InitMoveAside()
    {
        IslandHost.MouseMove += (_, _) =>
        {
            // Moves are followed only during a press, and only when the island is not offscreen.
            if (_press is not null && !_offscreen) TrackPress(CursorPoint(), Now);
        };
        IslandHost.LostMouseCapture += (_, _) =>
        {
            // Losing mouse capture during a press ends the press.
            if (_press is not null && !_offscreen) LetGoUnseen();
        };

        _comeBackTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
        _comeBackTimer.Tick += (_, _) => OnComeBackTime();

        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnWorkAreaChanged;
        Closed += (_, _) =>
        {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnWorkAreaChanged;
            _comeBackTimer.Stop();
            StopCarrying();
        };
    }

    // Where the pointer is now — a simulated cursor stands in when set.
    private Native.POINT CursorPoint()
    {
        // A set simulated cursor wins; otherwise a failed GetCursorPos returns the last known
        // position.
        if (_simCursor is { } sim) return sim;
        if (Native.GetCursorPos(out Native.POINT p)) _lastCursor = p;
        return _lastCursor;
    }

    // Press bookkeeping.
    private void BeginPress(Native.POINT p, DateTime now)
    {
        // Grabbing a dragged-away island mid-return takes its current offset as the new away spot.
        // Snapping both springs to their current values stops any motion, so the drag starts from
        // where the island is seen.
        if (_away)
        {
            // Grabbing it on its way back takes it from where it is now.
            if (_returning || _landing)
                _awayAt = new Vector(_ox.Value, _oy.Value);
            _returning = _landing = false;
            _ox.Snap(_ox.Value);
            _oy.Snap(_oy.Value);
        }
        // The press records the starting pointer and island offset that Follow measures against,
        // plus the first velocity sample.
        _press = new PressState(p, new Vector(_ox.Value, _oy.Value), now);
        _press.Samples.Add((now, new Point(p.X, p.Y)));
        _pressUpSince = null;
        if (!_offscreen) IslandHost.CaptureMouse();
        ApplyGlowOpacity();
    }

    /// <summary>
    /// Samples older than SampleWindow are dropped from the front, since the list is kept in time
    /// order, and then the newest is added.
    /// </summary>
    private void TrackPress(Native.POINT p, DateTime now)
    {
        if (_press is not { } press) return;

        var samples = press.Samples;
        int drop = 0;
        while (drop < samples.Count && now - samples[drop].Item1 > SampleWindow) drop++;
        if (drop > 0) samples.RemoveRange(0, drop);
        samples.Add((now, new Point(p.X, p.Y)));

        press.Last = p;
        if (!press.Lifted)
        {
            // The thresholds measure what the move LOOKS like, so the
            // pointer's own travel is scaled back down first
            var move = new Vector(p.X - press.Start.X, p.Y - press.Start.Y) / _homeScale;
            // The lift threshold is at least 6, or the system drag distance if larger, measured in
            // island units. For example, with _homeScale 1.5 a 9-pixel move counts as 6.
            if (move.Length < Math.Max(6, SystemParameters.MinimumHorizontalDragDistance)) return;
            // Lift runs once per press, because it sets press.Lifted.
            Lift(press);
        }

        Follow(press, p, now);
    }

    // The island follows the pointer one for one, scaled back to the
    // island's own size.
    private void Follow(PressState press, Native.POINT p, DateTime now)
    {
        // Measured from where this carry began.
        Vector anchor = press.StartOffset;
        // The goal is the offset at press start plus the pointer's travel scaled down to island
        // units.
        Vector goal = anchor + new Vector(p.X - press.Start.X, p.Y - press.Start.Y) / _homeScale;
        var (least, most) = OffsetLimits();

        // Holding at the top edge pulls the island further past it over
        // time; a quick whip over the top doesn't.
        double sticks = Math.Min(least.Y, anchor.Y);
        // Pinning needs the goal at or above that limit, the pointer within a pixel of the
        // display's top, and upward travel since the press.
        bool atTheEdge = goal.Y <= sticks &&
            p.Y <= _displayBounds.Top + 1 && p.Y < press.Start.Y;
        press.PinnedSince = atTheEdge ? (press.PinnedSince ?? now) : null;
        double progress = press.PinnedSince is { } since
            ? Math.Clamp((now - since) / TuckHold, 0, 1) : 0;
        // The overshoot past the top plus up to 24 for time held. For example, 10 past with half
        // of TuckHold elapsed gives 10 + 12 = 22.
        press.PulledPastTop = Math.Max(0, sticks - goal.Y) + 24 * progress;

        // The horizontal range is widened to include the start offset, so a carry that begins
        // outside the limits doesn't jump.
        _ox.Snap(Math.Clamp(goal.X, Math.Min(least.X, anchor.X), Math.Max(most.X, anchor.X)));
        // Past the top, the rubber curve of the pull sets y; otherwise only the lower bound is
        // applied, since the upper side is covered by the pull branch.
        _oy.Snap(press.PulledPastTop > 0
            ? sticks - IslandPlacement.Rubber(press.PulledPastTop)
            : Math.Min(goal.Y, Math.Max(most.Y, anchor.Y)));
    }

    private void Lift(PressState press)
    {
        press.Lifted = true;

        // The work area is cached at lift time. The first lift sets _away and resets _awayAt to
        // zero, while a later lift keeps the existing away spot.
        _displayWork = DisplayRects().Work;
        if (!_away) { _away = true; _awayAt = default; }
        _lifted = true;
        _dwellSince = null;
        SetDwell(0);                       // the dwell growth resets

        if (!_offscreen) Mouse.OverrideCursor = Cursors.SizeAll;

        // Carrying starts before ApplyTargets, and with _lifted now set, the targets include the
        // ring growth.
        StartCarrying();
        ApplyTargets();
        ApplyGlowOpacity();
    }
}
