using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WindowsNotch.Animation;
using WindowsNotch.Controls;
using static WindowsNotch.Interop.Native;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using WindowsNotch.Views;

namespace WindowsNotch;

public partial class IslandWindow
{
    /// <summary>
    /// Runs the island's states in a state-check instance against demo music, with a few assertions per
    /// state; the result goes to statecheck.txt in the folder, and the number of failures is returned.
    /// </summary>
    public async Task<int> RunStateCheckAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        _checkFolder = folder;
        var clock = Stopwatch.StartNew();
        // The cursor is stubbed on this instance, so the poll would walk the tree over nothing every frame.
        _cursorTimer.Stop();
        // From here on the live inputs are cut off (cursor listener, sampler, volume, device,
        // power and notification events), so only the check's own calls change the island's state
        // and each expectation sees a state nobody else touched.
        _capturing = true;
        _listener.Stop();
        if (_sampler != null) _sampler.Enabled = false;
        _audio.VolumeChanged -= OnVolumeChanged;
        _audio.DeviceChanged -= OnAudioDeviceChanged;
        _power.Changed -= OnPowerChanged;
        _notifications.Arrived -= OnNotificationArrived;
        // Lyrics are not written to the disk cache, so a run leaves nothing behind for the app to
        // read later.
        LyricsService.DiskCache = false;
        // Fullscreen hiding is turned off and the state is refreshed at once, so a fullscreen
        // window that happens to be open can't hide the island while the sections run.
        _settings.HideInFullscreen = false;
        _fullscreenForCheck = false;
        RefreshFullscreenState();
        _introClockFromCheck = true;
        // A ten-minute interval keeps the intro watchdog from firing during a run that lasts far
        // less than that.
        _introWatchdog.Interval = TimeSpan.FromMinutes(10);
        // The half-second wait lets the changes above take effect before the first expectation is
        // checked.
        await Task.Delay(500);
        // The simulated cursor starts away from the island, so the first section begins with
        // nothing hovering.
        _simCursor = OffIsland();
        Info($"{_settings.Style} style; rests after {_settings.SleepDelaySeconds:0.#} s; " +
             $"resting the cursor {_settings.HoverOpenSeconds:0.#} s on the dot opens it; " +
             $"moved aside it comes back after {_settings.ComeBackSeconds:0} s");
        var song = CreateDemoSnapshot();

        // The sections run in this order and share one instance, and each one ends at rest (the
        // dot, no media, no hold), which is where the next one expects to begin.
        await RunSection(CheckRestingAsync);
        await RunSection(CheckClicksAsync);
        await RunSection(() => CheckMusicAsync(song));
        await RunSection(CheckNotificationsAsync);
        await RunSection(() => CheckPopUpsAsync(song));
        await RunSection(CheckPanelAsync);
        await RunSection(CheckDragDropAsync);
        await RunSection(() => CheckMoveAsideAsync(song));
        await RunSection(() => CheckLyricsAsync(song));
        await RunSection(() => CheckTimerAsync(song));
        await RunSection(CheckTypingAsync);
        await RunSection(CheckFullscreenAsync);
        await RunSection(() => CheckBackgroundAsync(song));
        await RunSection(() => CheckSettingsAsync(song));
        await RunSection(() => CheckIntroAsync(song));

        // The summary line goes in at index 0 after all sections have run, so it heads the file
        // and carries the totals and the elapsed time from the stopwatch started at the top.
        _report.Insert(0, $"{_passed} passed, {_failed} failed ({clock.Elapsed.TotalSeconds:0} s)");
        await File.WriteAllLinesAsync(Path.Combine(folder, "statecheck.txt"), _report);
        return _failed;
    }

    private async Task CheckRestingAsync()
    {
        Section("Resting and waking (nothing playing)");
        ExpectMode("just launched, it's awake", Mode.Idle);
        // The intro runs in the app, not here.
        Expect("no intro plays by itself in the check", _intro == null && !_introHooked, null);
        await ExpectSettledAsync("clock capsule at launch");

        CursorFor(OnIsland, 6, hold: false);
        ExpectMode("cursor resting on the capsule for 6 s keeps it awake", Mode.Idle);
        Expect("under the cursor it takes clicks", !_clickThrough);

        // Half a second short of the sleep delay it must still be awake, and the 1 s after it is
        // the first point past the delay: with a 5 s delay that is 4.5 s, then 5.5 s in total.
        CursorFor(OffIsland, SleepDelay.TotalSeconds - 0.5, hold: false);
        ExpectMode($"cursor away for {SleepDelay.TotalSeconds - 0.5:0.#} s: still awake", Mode.Idle);
        Expect("away from it, clicks pass through to the desktop", _clickThrough);

        CursorFor(OffIsland, 1, hold: false);
        ExpectMode($"after {SleepDelay.TotalSeconds:0.#} s it rests", Mode.Dot);
        await ExpectSettledAsync("dot");
        await ExpectQuietAsync("dot at rest");

        Section("Resting the cursor on the dot");
        CursorFor(OnIsland, 0.5);
        ExpectMode("resting on it for 0.5 s: still the dot", Mode.Dot);
        Expect("…which swells and brightens while you rest on it", _dwell > 0.3, $"swell {_dwell:0.00}");
        // Past the delay it opens on its own, to the glance (date & time) while nothing plays.
        CursorFor(OnIsland, 0.6);
        ExpectMode("after 1 s: date & time", Mode.Idle);
        Expect("…as a glance, not the click (mid) state", _glance && !_mid);
        await ExpectSettledAsync("date & time");
        CursorFor(OffIsland, SleepDelay.TotalSeconds + 0.5);
        ExpectMode("cursor away: back", Mode.Dot);

        // Passing over it, or a sweep that brushes it, isn't what the dwell asks for.
        CursorFor(OnIsland, 0.4); CursorFor(OffIsland, 0.2); CursorFor(OnIsland, 0.8);
        ExpectMode("passing over it (0.4 s, then 0.8 s) never opens it", Mode.Dot);
        CursorFor(OffIsland, 0.1);
        Expect("the swell goes when the cursor leaves", _dwell == 0, $"swell {_dwell:0.00}");
    }

    private async Task CheckClicksAsync()
    {
        Section("Clicking (nothing playing)");
        // A click on the dot opens its mid state, not the panel.
        ClickIsland();
        ExpectMode("click on the dot: its mid state (date & time while nothing plays)", Mode.Idle);
        Expect("…opened by the click, not the full panel", _mid && !_expanded);
        await ExpectSettledAsync("mid state");
        // The second click on it is the full panel.
        ClickIsland();
        ExpectMode("click again: the full panel", Mode.Expanded);
        Expect("…on Home", _vm.ActiveTab == IslandTab.Home, $"on {_vm.ActiveTab}");
        await ExpectSettledAsync("panel");

        // The cursor away closes the panel after a beat.
        CursorFor(OnIsland, 5);
        ExpectMode("cursor on the panel for 5 s: stays open", Mode.Expanded);
        // 1 s away and then another 0.4 s puts the close delay between those two points. The
        // message below calls it 1.2 s.
        CursorFor(OffIsland, 1);
        ExpectMode("moved away for 1 s: still open", Mode.Expanded);
        CursorFor(OffIsland, 0.4);
        ExpectMode("after 1.2 s away it closes and rests", Mode.Dot);
        await SettleAsync();

        ClickIsland(true);
        ExpectMode("double-click on the dot: straight to the full panel", Mode.Expanded);
        await SettleAsync();
        // The click away ends the panel by itself. The step after it only moves the cursor off
        // too, so the hover state matches a real cursor that has left.
        CursorFor(OffIsland, hold: true);               // Any click away ends it…
        CursorFor(OffIsland);                           // …and leaving afterwards matches it.
        ExpectMode("a click somewhere else closes it at once", Mode.Dot);
        await SettleAsync();

        // Moving away doesn't close a panel that has a menu or a picker open over it.
        _vm.HoldOpen(true);
        ClickIsland(true);
        CursorFor(OffIsland, 3);
        ExpectMode("with one of its menus open, moving away doesn't close it", Mode.Expanded);
        _vm.HoldOpen(false);
        CursorFor(OffIsland, 1.3);
        ExpectMode("menu closed: now it does", Mode.Dot);

        RightClickIsland();
        ExpectMode("right-click: the panel", Mode.Expanded);
        Expect("…on Settings", _vm.ActiveTab == IslandTab.Settings, $"on {_vm.ActiveTab}");
        await ExpectSettledAsync("settings");
        Collapse();   // What a click elsewhere does.
        ExpectMode("closed", Mode.Dot);
        // Next time it opens, it's the home screen.
        Expect("next time it opens on Home, not Settings", _vm.ActiveTab == IslandTab.Home, $"on {_vm.ActiveTab}");
    }

    private async Task CheckMusicAsync(MediaSnapshot song)
    {
        Section("Music");
        _vm.ApplyMedia(song);
        UpdateMode();
        // It rests, so music isn't a reason to stay.
        ExpectMode("music starts while it rests: it stays a dot", Mode.Dot);
        await SettleAsync();

        ClickIsland();
        ExpectMode("click on the dot: the music card", Mode.MusicCard);
        await ExpectSettledAsync("music card");
        Expect("its bars move while it shows", Visualizer.ActiveCount > 0, $"{Visualizer.ActiveCount} running");

        ClickOn(MusicCardLayer.Progress);             // A seek, not a mode switch...
        ExpectMode("a click on its progress bar seeks, without opening the panel", Mode.MusicCard);
        ClickOn(MusicCardLayer);
        ExpectMode("a click elsewhere on the card opens the full panel", Mode.Expanded);
        Collapse();
        ClickIsland();                                // back to the music card
        await SettleAsync();

        CursorFor(OffIsland, SleepDelay.TotalSeconds + 0.5);
        ExpectMode("left alone it rests again", Mode.Dot);
        await SettleAsync();
        Expect("…and no bars keep running behind the dot", Visualizer.ActiveCount == 0, $"{Visualizer.ActiveCount} running");

        ClickIsland();
        ClickIsland();
        ExpectMode("click, click: the card, then the full panel", Mode.Expanded);
        Collapse();
        ExpectMode("closing the panel: back to the dot, music still playing", Mode.Dot);
        await SettleAsync();

        CursorFor(OnIsland, _settings.HoverOpenSeconds + 0.1);
        ExpectMode("resting on the dot while music plays: date & time, not the card", Mode.Idle);

        CursorFor(OffIsland, SleepDelay.TotalSeconds + 0.5);
        ExpectMode("…then it rests", Mode.Dot);

        _settings.SleepWhenIdle = false;
        // Clearing _asleep as well as the setting makes UpdateMode choose the slim player now,
        // without waiting for a wake-up.
        _asleep = false;
        UpdateMode();
        ExpectMode("with resting off: the slim player", Mode.Music);
        await ExpectSettledAsync("slim player");
        // The width target for the normal title is saved so the long title below can be compared
        // with it. 430 is the widest the slim player may get.
        double narrow = _w.Target;
        CursorFor(OffIsland, SleepDelay.TotalSeconds + 1);
        ExpectMode("…which stays", Mode.Music);

        var longTitle = song with { Title = "An Extraordinarily Long Song Title (Extended Club Mix)" };
        _vm.ApplyMedia(longTitle);
        UpdateMode();
        Expect("a long title makes the slim player wider, up to 430",
               _w.Target > narrow && _w.Target <= 430, $"{narrow:0} → {_w.Target:0}");
        _vm.ApplyMedia(song);
        UpdateMode();

        ClickIsland();
        ExpectMode("click on the slim player: the full panel", Mode.Expanded);
        Collapse();
        ExpectMode("closing: back to the slim player", Mode.Music);
        _settings.SleepWhenIdle = true;
        Sleep();
        ExpectMode("resting back on", Mode.Dot);

        // A new song while it rests: the dot grows into artwork.
        Section("A new song while it rests");
        ShowSongBubble(song.Art);
        ExpectMode("its artwork pops out of the dot", Mode.Bubble);
        Expect("…as artwork (not a notification logo)", !_bubbleIsNotification && _vm.BubbleIsArt);
        await ExpectSettledAsync("song bubble");

        // Its click is the music card (the dot's would be the mid state above it).
        ClickIsland();
        ExpectMode("click on the artwork: the music card", Mode.MusicCard);
        Sleep();
        ShowSongBubble(song.Art);
        CursorFor(OnIsland, _settings.HoverOpenSeconds + 0.1);
        ExpectMode("resting on the artwork: date & time", Mode.Idle);
        Sleep();
        ShowSongBubble(song.Art);
        CursorFor(OffIsland, 0.05);
        // The bubble timer is already running, so the shorter interval only cuts the time that is
        // left. The 600 ms wait below covers 250 ms with room to spare.
        _bubbleTimer.Interval = TimeSpan.FromMilliseconds(250);   // It's counting, so shorten what's left.
        await Task.Delay(600);
        ExpectMode("left alone, it goes back into the dot", Mode.Dot);
        _vm.ApplyMedia(null);
        UpdateMode();
    }

    /// <summary>A volume change pops it out as a pop-up; each kind of pop-up must fit its content.</summary>
    private async Task CheckPopUpsAsync(MediaSnapshot song)
    {
        Section("Pop-ups");
        ShowHud(HudKind.Volume, "", "", 4);

        ExpectMode("volume changed while it rests: the volume pop-up", Mode.Hud);
        await ExpectSettledAsync("volume pop-up");
        // …and it goes back into the dot when the clock runs out.
        _hudTimer.Interval = TimeSpan.FromMilliseconds(150);
        await Task.Delay(500);
        ExpectMode("…then it rests again", Mode.Dot);

        // Same over music, and back to the card when it happens while the card is up.
        _vm.ApplyMedia(song);
        UpdateMode();
        ClickIsland();
        ShowHud(HudKind.Volume, "", "", 0.25);
        ExpectMode("volume changed on the music card: the pop-up", Mode.Hud);
        await Task.Delay(600);
        ExpectMode("…then back to the card", Mode.MusicCard);

        // A volume change with the panel open is no reason to throw it.
        ClickIsland();
        ShowHud(HudKind.Volume, "", "", 1.6);
        ExpectMode("volume changed with the panel open: no pop-up", Mode.Expanded);
        Collapse();
        _vm.ApplyMedia(null);
        UpdateMode();

        // Each kind, measured against the width the island gives it.
        _vm.Controls.Mixer.ShowDemo(DemoMixerApps(1));      // HudView's measure wants `HudApp`
        _vm.HudApp = _vm.Controls.Mixer.Apps.FirstOrDefault();
        foreach (var (kind, title, detail) in new[]
        {
            (HudKind.Volume, "", ""),
            (HudKind.Brightness, "", ""),
            (HudKind.AppVolume, "", ""),
            (HudKind.Device, "Speakers (High Definition Audio Device)", "Now playing here"),
            (HudKind.Power, "Charging", ""),
            (HudKind.Timer, "Time's up", "25 min of focus"),
            (HudKind.LockIn, "Instagram can wait", "31:12 to go"),
        })
        {
            ShowHud(kind, title, detail, 5);
            UpdateLayout();
            // The measured content is rounded up and 36 is added for padding. The check passes
            // when this fits within the target width with half a pixel to spare and the target
            // stays between 150 and 440. Content over 440 is reported as cut off.
            double content = Math.Ceiling(HudLayer.MeasureContentWidth(kind)) + 36;
            Expect($"{kind}: {_w.Target:0} wide for {content:0} of content",
                   _mode == Mode.Hud && _w.Target is >= 150 and <= 440 && content <= _w.Target + 0.5,
                   content > 440 ? "content is wider than the island gets: cut off" : $"{_mode}, {_w.Target:0}");
        }
        await ExpectSettledAsync("pop-up");
        // The last pop-up was shown for 5 s. A 100 ms interval with a 400 ms wait lets it time out
        // before the dot is checked.
        _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
        await Task.Delay(400);
        _vm.Controls.Mixer.EndDemo();
        _vm.HudApp = null;
        ExpectMode("pop-ups over: it rests", Mode.Dot);
    }
}
