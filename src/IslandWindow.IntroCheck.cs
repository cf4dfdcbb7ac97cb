using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

public partial class IslandWindow
{
    /// <summary>
    /// The intros against the real window: they play exactly as a release plays
    /// them (both looks of each, the light they hand over to it with, a press on it
    /// ending the hello one to the dot, the panel opening and dragging ending it, a
    /// song waiting for the artwork bubble, a preview taking its place and ending,
    /// the dot's light round it and the extra ring, and nothing surviving it).
    /// </summary>
    private async Task CheckIntroAsync(MediaSnapshot song)
    {
        Section("The intro (it never plays by itself here; played on purpose)");
        // Reduce-motion is forced off, so the full look plays regardless of the PC's animation
        // setting. The outer finally clears it back to null.
        _reduceMotionForCheck = false;
        // Notifications are forced on, because later steps rely on notifications being held during
        // the intro and then popping out.
        _settings.ShowNotifications = true;

        try
        {
            // With the intro switched off, preparing one must leave no intro and go straight to
            // the dot.
            _settings.PlayIntro = false;
            PrepareIntro(IntroKind.Hello);
            Expect("switched off: Islet starts as it always did, with no intro", _intro is null && _mode == Mode.Dot, $"{_mode}");

            _settings.PlayIntro = true;
            // The fixed date keeps the greeting independent of today. Hours 9, 13, 19 and 2 cover
            // morning, afternoon, evening and night, in that order.
            var moments = string.Join(", ", new[] { 9, 13, 19, 2 }.Select(h => GreetingFor(IntroKind.Hello, new DateTime(2026, 1, 1, h, 0, 0)).Text));
            Expect("it says good morning, afternoon or evening (hello at night), with the time",
                moments == "Good morning, Good afternoon, Good evening, Hello" && GreetingFor(IntroKind.Hello, DateTime.Now).TimeAware, moments);

            PrepareIntro(IntroKind.Hello);
            ExpectMode("as Islet starts, the intro waits", Mode.Intro);
            Expect("…unseen", Root.Opacity < 0.03, $"opacity {Root.Opacity:0.00}");
            // A cursor resting on the island while it waits unseen must not catch clicks.
            CursorFor(() => OnIsland(), 0.1, hold: false);
            Expect("…and clicks go through it", _clickThrough);

            // The desktop's frame rate decides which look plays, so wait for the
            // desktop to draw smoothly and then say what was measured.
            await WaitUntilAsync(() => _intro != null && _scene != null && _scene.DesktopReady.IsCompleted, 5000);
            Expect("it begins within 5 s, once the desktop draws smoothly", _intro is { Started: true },
                _intro is null ? "it ended" : "still waiting");
            // A PC that wasn't drawing smoothly starts the calm look. The full one is then forced,
            // so the timed checks below still apply.
            if (_intro is { Calm: true })
            {
                Info("this PC wasn't drawing smoothly just then, so it began calm; the rest plays the full one");
                PlayIntroNow(IntroKind.Hello);
            }
            else
                Info("this PC was drawing smoothly: the full intro began");

            await AdvanceIntroAsync(180);
            // The dot's width, 14, is where the bead of light forms.
            Expect("180 ms: a point of light, swelling into a bead of pure light where the dot rests",
                ShapePath.Opacity < 0.2 && CoreHost.Opacity > 0.5 && Math.Abs(_w.Target - 14) < 0.01,
                $"body {ShapePath.Opacity:0.00}, light {CoreHost.Opacity:0.00}, heading for {_w.Target:0} wide");
            await AdvanceIntroAsync(860);
            // The trace must reuse the rim's own stroke brush, so its colours match when it hands
            // over.
            Expect("860 ms: the capsule opens and the light runs round it, in the rim's own colours",
                IntroHost.Visibility == Visibility.Visible && 0.3 < _introTrace && _introTrace < 0.7
                && IntroTrace.Stroke == RimPath.Stroke && Math.Abs(_h.Target - 36) < 0.01,
                $"trace {IntroHost.Visibility} at {_introTrace:0.00}, heading for {_h.Target:0} tall");
            await AdvanceIntroAsync(1800);
            Expect("1.8 s: the greeting capsule", Math.Abs(_h.Target - 36) < 0.01 && _w.Target >= 168,
                $"heading for {_w.Target:0}×{_h.Target:0}");
            Info($"it says \"{IntroLayer.Said}\"");
            await ExpectSettledAsync("intro greeting");
            // The light round it is still the intro's trace here, easing towards
            // the rim's look.
            Expect("…the light round it is easing to the rim's own look (it is the outline until the intro ends)",
                IntroHost.Visibility == Visibility.Visible && _introRim == 0
                && 0.5 < _introSettle && _introSettle < 1,
                $"trace {IntroHost.Visibility}, rim at {_introRim:0.00}, eased {_introSettle:0.00} of the way");

            // A notification arriving during it is held: in Alerts at once, but
            // its logo waits for the intro to end.
            var notificationsBefore = _vm.Notifications.Count;
            // The id, app and text are sample values. Only the arrival during the intro matters
            // here.
            OnNotificationArrived(this, CreateDemoNotification(0xFFFFFF80u, "Messages", "Robin Hale", "Lunch?", 0));
            Expect("a notification meanwhile: the intro carries on, no logo yet, but it's in Alerts at once",
                _mode == Mode.Intro && !_bubbleActive && _vm.Notifications.Count == notificationsBefore + 1,
                $"{_mode}, {_vm.Notifications.Count - notificationsBefore} new in Alerts");

            // The cursor leaves it; once the intro ends, the logo that waited pops
            // out of the dot and the intro's light is gone.
            CursorFor(() => OffIsland(), 0.05, hold: false);
            await AdvanceIntroAsync(2600);
            ExpectMode("once it ends, the logo that waited pops out of the dot", Mode.Bubble);
            Expect("…and the intro's light has gone: body, light, rim and island as always, nothing on its clock",
                ShapePath.Opacity == 1 && _introLight == 1 && _introFloor == 0 && _introBloom == 1 && _introRim == 1
                && IntroHost.Visibility == Visibility.Collapsed && Root.Opacity >= 0.97 && !_introHooked,
                $"body {ShapePath.Opacity:0.00}, light {_introLight:0.00}, floor {_introFloor:0.00}, rim {_introRim:0.00}, trace {IntroHost.Visibility}, "
                + $"island {Root.Opacity:0.00}, clock {_introHooked}");
            // (The logo's own pop-out is cut a little short here.)
            _bubbleTimer.Interval = TimeSpan.FromMilliseconds(150);
            await Task.Delay(400);
            ExpectMode("…then it rests", Mode.Dot);
            await SettleAsync();

            // The light it hands over to the rim with, both with the island's own
            // light and without it.
            var (intensity, rimWidth) = (_settings.GlowIntensity, _settings.RimWidth);
            try
            {
                // The hand-over runs twice: once with the island's own light as configured, and
                // once with glow and rim width at zero. That way the ease is checked against both
                // rim looks.
                await CheckIntroHandOverAsync("the fixed look");

                // With the island's own light off, the last of it is the failsafe alone.
                (_settings.GlowIntensity, _settings.RimWidth) = (0, 0);
                ApplyShape();
                await CheckIntroHandOverAsync("the light as Islet ships");
            }
            finally
            {
                (_settings.GlowIntensity, _settings.RimWidth) = (intensity, rimWidth);
                // ApplyShape again, so the rim is redrawn from the restored settings, not the
                // zeroed ones.
                ApplyShape();
            }

            // A press on it hands the island to the cursor and ends the greeting:
            // one press, one path in (the dot), not a dead click.
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(1800);
            // The release happens off the island. The next steps prove that this lost release
            // doesn't leave a press swallowing the following click.
            OnIslandMouseDown(IslandHost, Press(MouseLeftButtonDownEvent, 1, MouseButton.Left));
            CursorFor(() => OffIsland(), 0.15, hold: true);
            CursorFor(() => OffIsland(), 0.1, hold: false);
            ExpectMode("a press during it skips to the dot, let go off the island too", Mode.Dot);
            CursorFor(() => OnIsland(), _settings.HoverOpenSeconds + 0.1, hold: false);
            ClickIsland();
            Expect("…then resting on the dot opens the date & time, and a click on that opens the panel: the lost release swallowed nothing",
                _mode == Mode.Expanded, $"{_mode}");
            Collapse();
            CursorFor(() => OffIsland(), 0.1, hold: false);
            await SettleAsync();

            // Pop-ups and bubbles arriving during it wait for it to end: then only
            // the newest of each shows.
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(600);
            _vm.Controls.Mixer.ShowDemo(DemoMixerApps(1));
            _vm.HudApp = _vm.Controls.Mixer.Apps.FirstOrDefault();
            // HUDs are queued oldest to newest. Only the last one, the device pop-up, should
            // survive, while the short volume, brightness and app-volume ones are dropped.
            ShowHud(HudKind.Power, "Charging", "", 3, false);
            ShowHud(HudKind.Device, "Speakers (High Definition Audio Device)", "Now playing here", 3, false);
            ShowHud(HudKind.Volume, "", "", 1.6, false);
            ShowHud(HudKind.Brightness, "", "", 1.6, false);
            ShowHud(HudKind.AppVolume, "", "", 1.6, false);
            // The song artwork arrives before the notification, so the notification is the newest
            // bubble and wins.
            ShowSongBubble(song.Art);
            OnNotificationArrived(this, CreateDemoNotification(0xFFFFFF81u, "Calendar", "Design review", "In 10 minutes", 0));
            Expect("pop-ups and bubbles during the intro wait: none shows yet",
                _mode == Mode.Intro && !_hudActive && !_bubbleActive, $"{_mode}");
            await AdvanceIntroAsync(2600);
            Expect("once it ends, the newest pop-up shows: the audio device (not the charger before it; volume, brightness and an app's volume are dropped)",
                _mode == Mode.Hud && _vm.Hud == HudKind.Device, $"{_mode}, {_vm.Hud}");
            Expect("…with the newest bubble behind it: the notification's logo, not the song's artwork", _bubbleActive && _bubbleIsNotification);
            // The HUD timer is shortened so the pop-up clears within 500 ms, before the
            // held bubble is checked.
            _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
            await Task.Delay(500);
            ExpectMode("…which pops out once the pop-up has gone", Mode.Bubble);
            _bubbleTimer.Interval = TimeSpan.FromMilliseconds(150);
            await Task.Delay(400);
            ExpectMode("…then it rests", Mode.Dot);
            _vm.Controls.Mixer.EndDemo();
            _vm.HudApp = null;
            await SettleAsync();

            // A click, a double-click and a right-click during it each end it
            // where they would lead on the dot.
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(700);
            ClickIsland();
            Expect("a click during it: straight to the dot", _mode == Mode.Dot && !_expanded && _intro is null, $"{_mode}");
            await SettleAsync();

            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(700);
            ClickIsland(true);
            Expect("a double-click during it: the full panel", _mode == Mode.Expanded && _intro is null, $"{_mode}");
            Collapse();

            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(700);
            RightClickIsland();
            Expect("a right-click during it: Settings",
                _mode == Mode.Expanded && _vm.ActiveTab == IslandTab.Settings && _intro is null, $"{_mode} on {_vm.ActiveTab}");
            Collapse();
            await SettleAsync();

            // The panel opening during it stops it: the drop animation has to read
            // its own island, not this greeting's.
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(900);
            // Expanding mid-intro must end it at once, so the drop animation reads the island's
            // real size.
            Expand(IslandTab.Home);
            Expect("the panel opening mid-way stops it: no trace, the light as always, nothing left on its clock",
                _mode == Mode.Expanded && _intro is null && !_introHooked && IntroHost.Visibility == Visibility.Collapsed
                && ShapePath.Opacity == 1 && _introLight == 1 && _introRim == 1 && _introBloom == 1,
                $"{_mode}, trace {IntroHost.Visibility}, body {ShapePath.Opacity:0.00}, light {_introLight:0.00}, clock {_introHooked}");
            await ExpectSettledAsync("panel, opened during the intro");
            Collapse();
            await SettleAsync();
            Expect("…closed again: the dot, with no late greeting", _mode == Mode.Dot && IntroLayer.Visibility == Visibility.Collapsed,
                $"{_mode}, greeting {IntroLayer.Visibility}");

            // A full-screen app in front as it starts: nothing to greet over, so no
            // intro at all: the dot goes in with nothing over it.
            _fullscreenForCheck = true;
            PrepareIntro(IntroKind.Hello);
            // The intro may be pending. Wait until it is resolved either way before checking that
            // none played.
            await WaitUntilAsync(() => _pendingIntro == null && _intro == null && _mode == Mode.Dot, 3000);
            Expect("starting with a full-screen app in front (the island set not to hide): no intro, straight to the dot",
                _intro is null && _mode == Mode.Dot && IntroLayer.Visibility == Visibility.Collapsed,
                $"{_mode}, greeting {IntroLayer.Visibility}");
            _fullscreenForCheck = false;
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(600);

            _fullscreenForCheck = true;             // one coming in front as it runs: it goes tidily
            // The refresh is needed for the flag change to reach the running intro.
            RefreshFullscreenState();
            Expect("one coming in front mid-way: the intro goes, the dot is there", _intro is null && _mode == Mode.Dot, $"{_mode}");
            _fullscreenForCheck = false;
            RefreshFullscreenState();
            await SettleAsync();

            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(600);
            // Setting the flag alone does nothing until UpdateMode re-evaluates the mode.
            _hiddenForFullscreen = true;            // one the island hides for, coming in (the hide/show are checked elsewhere)
            UpdateMode();
            Expect("one the island hides for, mid-way: hidden, and the intro has stopped", _mode == Mode.Hidden && _intro is null, $"{_mode}");
            _hiddenForFullscreen = false;
            UpdateMode();
            ExpectMode("…back from full screen: the dot, with no late greeting", Mode.Dot);
            await SettleAsync();

            // If the cursor is on it at the end, it stays awake, as the date &
            // time does.
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(1800);
            await SettleAsync();
            CursorFor(() => OnIsland(), 0.8, hold: false);
            await Task.Delay(60);
            ExpectMode("the cursor resting on it as it ends: it stays awake, as the date & time", Mode.Idle);
            // Wait one sleep delay plus 0.5 s off the island, so the idle timer has surely
            // expired.
            CursorFor(() => OffIsland(), SleepDelay.TotalSeconds + 0.5, hold: false);
            ExpectMode("…until the cursor moves away", Mode.Dot);
            await SettleAsync();

            // Music beginning during it plays on; the light doesn't change with it
            // until the intro has ended.
            _settings.AlbumGlow = true;
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(700);
            // The glow source is captured before the song arrives. It must not change until the
            // intro ends.
            var sourceAgain = _glowSource;
            _vm.ApplyMedia(song);
            UpdateMode();
            RefreshGlowSource();
            Expect("music starting mid-way: the light keeps its colour, and nothing but the intro animates it",
                _glowSource == sourceAgain && !_glowAnimating && _mode == Mode.Intro,
                $"{_mode}, glow {(_glowAnimating ? "animating" : "still")}");
            await AdvanceIntroAsync(2600);
            Expect("…the album's colours take over right after it, on the dot",
                _glowSource is { } now && now == AlbumGlowColor() && _mode == Mode.Dot, $"{_mode}, source {_glowSource}");
            _vm.ApplyMedia(null);
            UpdateMode();
            RefreshGlowSource();
            await SettleAsync();

            // The calm look: the greeting only fades out and back, without moving
            // the island or the light.
            PlayIntroNow(IntroKind.Hello, calm: true);
            await AdvanceIntroAsync(1000);
            Expect("calm: the greeting capsule is simply there, nothing moves and no light runs round",
                !_frameLoopRunning && IntroHost.Visibility == Visibility.Collapsed
                && Math.Abs(_h.Value - 36) < 0.01 && Root.Opacity > 0.97,
                $"frame loop {_frameLoopRunning}, trace {IntroHost.Visibility}, {_w.Value:0}×{_h.Value:0}, island {Root.Opacity:0.00}");
            await AdvanceIntroAsync(2400);
            Expect("…then it fades back in as the dot, still with nothing moving",
                _mode == Mode.Dot && !_frameLoopRunning && Math.Abs(_w.Value - 14) < 0.01,
                $"{_mode}, {_w.Value:0} wide, frame loop {_frameLoopRunning}");
            await SettleAsync();

            // Opened again while it rests: the short intro, beginning where it is,
            // with no fade-in.
            Greet();
            Expect("opened again while it rests: the short intro, from the dot as it is (no fade-in)",
                _intro is { Kind: IntroKind.Again } && _mode == Mode.Intro && Root.Opacity >= 0.97,
                $"{_mode}, island {Root.Opacity:0.00}");
            await AdvanceIntroAsync(2600);
            ExpectMode("…which ends as the dot", Mode.Dot);
            await SettleAsync();

            // With animation effects off the short intro is calm like the rest:
            // it fades out and back, and nothing moves.
            _reduceMotionForCheck = true;
            Greet();
            await AdvanceIntroAsync(IntroOpenAt);
            Expect("opened again with animation effects off: it fades out and back as the greeting, nothing moves",
                _intro is { Kind: IntroKind.Again, Calm: true } && !_frameLoopRunning && Math.Abs(_h.Value - 36) < 0.01,
                $"{_mode}, {_w.Value:0}×{_h.Value:0}");
            await AdvanceIntroAsync(2400);
            ExpectMode("…and ends as the dot", Mode.Dot);
            _reduceMotionForCheck = false;
            await SettleAsync();

            // A focus timer running keeps the glance instead, as it always has.
            _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(15.5));
            Greet();
            Expect("opened again while a focus timer runs: it glances at the date & time, as before", _mode == Mode.Idle && _intro is null, $"{_mode}");
            _vm.Timer.Stop();
            Sleep();
            await SettleAsync();

            // A full-screen app in front keeps the glance too, no intro over it.
            _fullscreenForCheck = true;
            Greet();
            Expect("opened again with a full-screen app in front (one the island doesn't hide for): no intro over it, it glances at the date & time",
                _mode == Mode.Idle && _intro is null, $"{_mode}{(_intro is null ? "" : ", an intro plays")}");
            _fullscreenForCheck = false;
            Sleep();
            await SettleAsync();

            // A song arriving during a preview: its artwork waits for the bubble
            // like any other, never drawn over the greeting.
            PlayIntroNow(IntroKind.Hello);
            await AdvanceIntroAsync(700);
            OnMedia(song with { Title = "Midnight Run" });
            Expect("a new song during a preview: its artwork waits for the intro",
                _mode == Mode.Intro && !_bubbleActive && _heldBubble is not null,
                $"{_mode}, {(_heldBubble is null ? "nothing waits" : "it waits")}");
            await AdvanceIntroAsync(2600);
            Expect("…and pops out of the dot once it ends", _mode == Mode.Bubble && _vm.BubbleIsArt, $"{_mode}");
            _bubbleTimer.Interval = TimeSpan.FromMilliseconds(150);
            await Task.Delay(400);
            ExpectMode("…then it rests", Mode.Dot);

            // A song arriving as Islet starts is different: nothing to continue from,
            // just what's playing, so its artwork doesn't wait for an intro.
            PrepareIntro(IntroKind.Hello);
            await WaitUntilAsync(() => _pendingIntro == null && _intro != null, 5000);
            OnMedia(song with { Title = "Daybreak" });
            Expect("a new song as Islet starts: just what's playing, nothing to announce",
                _intro is { AtStartup: true } && _heldBubble is null && !_bubbleActive,
                $"{_mode}, {(_heldBubble is null ? "nothing waits" : "its artwork waits")}");
            await AdvanceIntroAsync(2600);
            ExpectMode("…and the intro ends as the dot", Mode.Dot);
            OnMedia(null);
            await SettleAsync();

            // And the welcome one, when Islet starts on a first run instead.
            PlayIntroNow(IntroKind.Welcome);
            await AdvanceIntroAsync(1800);
            Expect("the first start after installing: \"Welcome to Islet\", without the time",
                IntroLayer.Said == "Welcome to Islet", IntroLayer.Said);
            await ExpectSettledAsync("intro welcome");
            await AdvanceIntroAsync(2600);
            ExpectMode("…then the dot", Mode.Dot);
            await SettleAsync();

            // A wallpaper that never sends a frame doesn't leave it hanging: it
            // ends by itself, where Islet was.
            PlayIntroNow(IntroKind.Hello);
            // The watchdog is shortened so the wait below outlasts it. The line after it and the
            // outer finally restore 10 minutes.
            _introWatchdog.Interval = TimeSpan.FromMilliseconds(300);
            await Task.Delay(IntroWallpaperWait);
            Expect("an intro whose frames never come ends by itself: the dot",
                _intro is null && _mode == Mode.Dot && !_introHooked, $"{_mode}");
            _introWatchdog.Interval = TimeSpan.FromMinutes(10);
            await SettleAsync();

            // Both resting places: the dot, and the clock capsule (sleeping off).
            // A preview from either fades it out first, and ends back where it was.
            foreach (var asleep in new[] { true, false })
            {
                _settings.SleepWhenIdle = asleep;
                var (into, rests) = asleep ? ("the dot", Mode.Dot) : ("the clock capsule (resting off)", Mode.Idle);
                var during = await PreviewIntroAsync(() => { }, waitForIt: true);
                Expect("…which fades out as it closes: nothing blinks out as the intro begins",
                    during < 0.05, $"the island was at {during:0.00} just before the intro took it");
                Expect("…and the intro plays", _intro is { Kind: IntroKind.Hello, Started: true } && _mode == Mode.Intro, $"{_mode}");
                await AdvanceIntroAsync(2600);
                ExpectMode($"…ending as {into}", rests);
                await SettleAsync();
            }
            // The sleep setting is restored to on after the loop, which ended with it off.
            _settings.SleepWhenIdle = true;
            Sleep();
            await SettleAsync();

            // A file dragged onto it while the preview waits: the drag opens the
            // shelf, and no intro plays under it.
            var file = new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, new[] { Environment.ProcessPath });
            var enter = Drag(System.Windows.DragDrop.DragEnterEvent, file);
            // Drag may return null, and then the drag check is skipped entirely.
            if (enter != null)
            {
                await PreviewIntroAsync(() => OnIslandDragEnter(IslandHost, enter), waitForIt: false);
                await Task.Delay(600);
                Expect("a file dragged onto it while the preview waits: the shelf opens for it, with no intro under it",
                    _mode == Mode.Expanded && _dragOver && _intro is null && Root.Opacity > 0.9,
                    $"{_mode}, island at {Root.Opacity:0.00}{(_intro is null ? "" : ", an intro plays")}");
                OnIslandDragLeave(IslandHost, Drag(System.Windows.DragDrop.DragLeaveEvent, file));
                // The wait lets the preview's delay pass after the drag leaves, so no late intro
                // slips in before Sleep.
                await Task.Delay(IntroPreviewAfter);
                Sleep();
                await SettleAsync();
            }

            // A focus timer running: the timer's ring steps aside while the intro
            // plays, and takes the light back as it ends.
            _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(15.5));
            await PreviewIntroAsync(() => { }, waitForIt: true);
            await AdvanceIntroAsync(180);
            Expect("a preview while a focus timer runs: a point of light as always, and the timer's ring steps aside",
                _intro is { Started: true } && CoreHost.Visibility == Visibility.Visible
                && CoreHost.Opacity > 0.5 && ShapePath.Opacity < 0.2 && !RingHidesGlow,
                $"light {CoreHost.Visibility} at {CoreHost.Opacity:0.00}, body {ShapePath.Opacity:0.00}, ring {RingHost.Visibility} at {RingHost.Opacity:0.00}");
            await AdvanceIntroAsync(860);
            Expect("…the light runs round the capsule with no ring outside it",
                IntroHost.Visibility == Visibility.Visible && !RingHidesGlow, $"trace {IntroHost.Visibility}, ring {RingHost.Visibility} at {RingHost.Opacity:0.00}");
            // 860 + 2370 = 3230 ms, which lands mid-way through the ring's cross-fade back, so
            // both shares read between 0.3 and 0.7.
            await AdvanceIntroAsync(2370);
            Expect("…as it ends, the ring takes the light back while the greeting shows: the two cross-fade",
                RingHost.Visibility == Visibility.Visible && 0.3 < RingHost.Opacity && RingHost.Opacity < 0.7
                && 0.3 < _ringShare && _ringShare < 0.7,
                $"ring {RingHost.Visibility} at {RingHost.Opacity:0.00}, its share of the light {_ringShare:0.00}");
            await AdvanceIntroAsync(2600);
            Expect("…and it rests as the dot, the ring its only light",
                _mode == Mode.Dot && RingHidesGlow && RingHost.Visibility == Visibility.Visible && RingHost.Opacity > 0.9 && GlowHost.Visibility == Visibility.Collapsed,
                $"{_mode}, ring {RingHost.Visibility} at {RingHost.Opacity:0.00}, light {GlowHost.Visibility}");
            _vm.Timer.Stop();
            await SettleAsync();

            // Leaves everything spotless behind.
            await ExpectQuietAsync("after the intros");
        }
        finally
        {
            // The finally restores the check overrides even when a step throws. null hands
            // reduce-motion back to the system setting.
            _reduceMotionForCheck = null;
            _fullscreenForCheck = false;
            // The watchdog interval is restored here too, in case the step that shortens it fails
            // before putting it back.
            _introWatchdog.Interval = TimeSpan.FromMinutes(10);
        }
    }

    /// <summary>
    /// The light the intro hands over to the rim with: as bright as while it ran
    /// when the island lights up, then one slow ease to the rim's look, ending as
    /// thick and as bright as the rim, so nothing changes as the rim takes over.
    /// </summary>
    private async Task CheckIntroHandOverAsync(string look)
    {
        PlayIntroNow(IntroKind.Hello);
        await AdvanceIntroAsync(1100);
        await SettleAsync();
        // The brightness while the trace runs, taken after settling at 1.1 s. It serves as the
        // reference for both the lit-up check and the total ease.
        var running = OutlineLight();
        await AdvanceIntroAsync(IntroSettleAt);
        var litUp = OutlineLight();
        var biggestStep = 0.0;
        var last = litUp;
        // Steps run from 1350 ms to 2500 ms in 50 ms strides, which makes 24 samples. A fall in
        // the outline bigger than a sixth of the whole ease at any one stride counts as a jump,
        // not a slow ease. A rise is never counted, because only last minus now is kept.
        for (var ms = 1350.0; ms <= 2500; ms += 50)
        {
            await AdvanceIntroAsync(ms);
            var now = OutlineLight();
            biggestStep = Math.Max(biggestStep, last - now);
            last = now;
        }
        // These are measured before EndIntro, while the trace still stands in for the rim. At the
        // end of the ease it must match the rim's width at the current height and its resting
        // opacity to within 0.01.
        var thicker = IntroTrace.StrokeThickness - RimThickness(_shapeH);
        var brighter = IntroHost.Opacity - RimRestingOpacity;
        // Visibility is captured before EndIntro collapses the trace. If it has already gone by
        // 2.5 s, the width and brightness comparison means nothing, and the report says so.
        var stillShowing = IntroHost.Visibility == Visibility.Visible;
        EndIntro(IntroEnd.Finished);
        // This is read right after the hand-over. It must stay within 2% of the last eased value,
        // or the rim taking over would show as a visible jump.
        var hereAfter = OutlineLight();
        // The total drop from the running brightness to the end of the ease. It must be above
        // 0.01, so that a flat line can't pass the one-step test with a biggest step of zero.
        var eased = running - last;

        // 2% slack allows for frame timing. The light must not yet have started fading when the
        // island lights up at IntroSettleAt.
        Expect($"{look}: as the island lights up (1.3 s), the light round it is still as bright as while it ran", litUp >= 0.98 * running,
            $"{running:0.00} while it ran, {litUp:0.00} at 1.3 s");
        Expect($"{look}: …then it eases to the rim's look in one slow ease (no 50 ms step more than a sixth of the way)",
            eased > 0.01 && biggestStep <= eased / 6,
            $"{running:0.00} → {last:0.00}, the biggest step {biggestStep:0.00}");
        Expect($"{look}: …ending as thick and as bright as the rim", stillShowing && Math.Abs(thicker) < 0.01 && Math.Abs(brighter) < 0.01,
            stillShowing ? $"{thicker:+0.00;-0.00;0} px thicker, {brighter:+0.00;-0.00;0} brighter" : "the light round it has gone");
        Expect($"{look}: …so nothing changes as the rim takes over", Math.Abs(hereAfter - last) <= 0.02 * last,
            $"{last:0.000} just before, {hereAfter:0.000} just after");
        await SettleAsync();
    }

    /// <summary>The light round the bubble as it reads: whichever of the intro's trace and the rim is showing, at its own brightness and width.</summary>
    private double OutlineLight()
    {
        var fromIntro = IntroHost.Visibility == Visibility.Visible ? IntroHost.Opacity : 0;
        var fromRim = RimHost.Visibility == Visibility.Visible ? RimHost.Opacity : 0;
        // A layer's stroke width counts only while that layer is lit. A hidden rim's width can't
        // inflate the reading while the trace alone shows.
        var thickness = Math.Max(fromIntro > 0 ? IntroTrace.StrokeThickness : 0,
                                 fromRim > 0 ? RimPath.StrokeThickness : 0);
        // The two layers are combined as overlapping coverage, 1 - (1 - a)(1 - b), and then scaled
        // by the thicker stroke that is lit. With trace 0.6 and rim 0.5 that gives 0.8 coverage,
        // so a 2 px stroke reads 1.6. A hidden layer adds nothing, whatever its opacity.
        return (1 - (1 - fromIntro) * (1 - fromRim)) * thickness;
    }

    private void Section(string title)
    {
        _report.Add(Environment.NewLine + "== " + title + " ==");
    }

    private void Info(string line)
    {
        _report.Add("        " + line);
    }
}
