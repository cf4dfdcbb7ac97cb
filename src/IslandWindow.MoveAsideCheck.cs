/*
 * Runs a scripted self-check of how the island is picked up, carried, thrown, tucked away and
 * brought home. It drives the window through simulated presses, cursor positions and a skewed
 * clock (`_simCursor`, `_clockSkew`). It then records each outcome with `Expect`/`ExpectMode` and
 * each measured fact with `Info`. The sections run in a fixed order, and most end with
 * `SettleAsync` or `ResetAsideAsync` so the next one starts from the dot at home. Settings a
 * section changes are saved to locals first and put back afterwards. Override fields such as
 * `_comeBackForCheck`, `_displayForCheck`, `_reduceMotionForCheck`, `_swappedForCheck` and
 * `_keysForCheck` are set to null when their section is done. The last sections measure
 * allocations per mouse report and the real window moves seen from a second thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WindowsNotch.Controls;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

public partial class IslandWindow
{
    /// <summary>
    /// Picks the island up and moves it out of the way: a wobble is still a click, a drag carries
    /// it, a toss glides on, a flick up tucks it away, and after its time away it glides home.
    /// Also what happens meanwhile (pop-ups, the hello, full screen, taskbar and display changes)
    /// and that carrying it is cheap and smooth.
    /// </summary>
    private async Task CheckMoveAsideAsync(MediaSnapshot song)
    {
        // Everything below runs in sequence on the window's thread; later sections rely on the
        // state earlier ones leave, so reordering them needs the resets moved with them.
        Section("Moving it out of the way");
        (int, int) home = WindowPos();
        // The configured return delay is kept in `back` so the timer interval can be checked
        // against it and the slider can be set back to it near the end.
        double back = _settings.ComeBackSeconds;
        // The taskbar figure is bounds height minus work-area height: a 1080-pixel display with a
        // 1032-pixel work area reports 48 px.
        Info($"its display here: {_displayBounds.Width:0} × {_displayBounds.Height:0} px at {_homeScale * 100:0}%, "
            + $"the taskbar takes {_displayBounds.Height - _displayWork.Height:0} px of it");
        // A 3 × 2 movement over 0.05 s that ends in a release. It is too small to lift the island,
        // so it must act as a plain click.
        DragIsland(3, 2, 0.05, 0, true);
        ExpectMode("press, a 3-pixel wobble, let go: still a click (date & time)", Mode.Idle);
        // Throughout the check, an offset shorter than 0.5 DIP counts as home.
        Expect("…and it stays home", !_away && !_lifted && MovedBy.Length < 0.5, $"moved {MovedBy}");
        // Putting it back to sleep and letting the springs settle returns it to the dot before the
        // next part.
        Sleep();
        await SettleAsync();

        // The lift threshold is probed directly: press, move 5 DIPs, read `_lifted`, then move to
        // 7 DIPs.
        PressIsland();
        Native.POINT pressed = _simCursor.Value;
        MoveHeld(new Native.POINT(pressed.X + Px(5), pressed.Y));
        // The flag is read between the two moves because the second move may lift it and overwrite
        // what the first left.
        bool liftedAtFive = _lifted;
        MoveHeld(new Native.POINT(pressed.X + Px(7), pressed.Y));
        // `Px` converts DIPs to device pixels, so the 5/7 threshold is tested at whatever scale
        // the display uses.
        Expect("held and moved 5 DIPs it's still a click; at 7 it lifts", !liftedAtFive && _lifted, liftedAtFive ? "lifted at 5" : "not lifted at 7");
        ReleaseIsland();
        // Released only 7 DIPs out, it either is already home or is gliding back. Either way the
        // mode stays the dot.
        Expect("…let go that close to home: it docks again at once, and nothing opens", (_returning || !_away) && _mode == Mode.Dot, $"{_mode}");
        await SettleAsync();

        // Glow intensity and rim width are saved and zeroed for the light measurement. They are
        // restored right after the drag, before any expectation runs, so a failed check can't
        // leave them at zero.
        double glow = _settings.GlowIntensity, rim = _settings.RimWidth;
        _settings.GlowIntensity = 0;
        _settings.RimWidth = 0;
        ApplyShape();
        (double Glow, double Core) atRest = (GlowHost.Opacity, CoreHost.Opacity);
        PressIsland();
        (double Glow, double Core) pressedLight = (GlowHost.Opacity, CoreHost.Opacity);
        TakePress();
        // A 260 × 160 DIP drag that is not released, so `carriedLight` is read while it is still
        // carried.
        DragIsland(260, 160, 0.3, 0.15, false);
        (double Glow, double Core) carriedLight = (GlowHost.Opacity, CoreHost.Opacity);
        _settings.GlowIntensity = glow;
        _settings.RimWidth = rim;
        ApplyShape();
        Expect("held and moved: it follows the cursor", Near(MovedBy, 260, 160), $"moved {MovedBy}");
        ExpectMode("…still the dot (grabbing it doesn't wake it)", Mode.Dot);
        // At rest the dot is 14 DIPs; lifted, both target sizes must exceed that.
        Expect("…lifted: a little bigger", _lifted && _w.Target > 14 && _h.Target > 14, $"{_w.Target:0}×{_h.Target:0}");
        Info($"in the light Islet ships with, its glow at rest / pressed / carried: {atRest.Glow:0.00} / {pressedLight.Glow:0.00} / {carriedLight.Glow:0.00}, "
            + $"its core {atRest.Core:0.00} / {pressedLight.Core:0.00} / {carriedLight.Core:0.00}");
        // The ratios are relative to rest. With a glow of 0.20 at rest, pressed needs at least
        // 0.28 and carried at least 0.50; the core follows the same rule.
        Expect("…and brighter, plainly so even in the light Islet ships with (pressed: a touch; carried: much more)",
            pressedLight.Glow >= 1.4 * atRest.Glow && pressedLight.Core >= 1.4 * atRest.Core
            && carriedLight.Glow >= 2.5 * atRest.Glow && carriedLight.Core >= 2.5 * atRest.Core,
            $"glow {atRest.Glow:0.00} → {pressedLight.Glow:0.00} → {carriedLight.Glow:0.00}, core {atRest.Core:0.00} → {pressedLight.Core:0.00} → {carriedLight.Core:0.00}");
        (int, int) movedBefore = WindowPos();
        // Two frames are awaited so the queued window move has surely been applied before the
        // second reading.
        await NextFrameAsync();
        await NextFrameAsync();
        Expect("…the window itself moved, on the next frame (not on every report of the mouse)",
            movedBefore == home && WindowPos() == (home.Item1 + Px(260), home.Item2 + Px(160)),
            $"{movedBefore} as it was moved, {WindowPos()} a frame later; home {home}");
        // Keeping the cursor where it already is for 0.1 s while held gives the hover and
        // click-through logic time to run.
        CursorFor(() => _simCursor.Value, 0.1, true);
        Expect("…and it keeps the mouse while held", !_clickThrough && _hovering, null);
        ReleaseIsland();
        // Once released it stays away, is no longer lifted, and keeps the 260 × 160 offset.
        Expect("let go: it stays there", _away && !_lifted && Near(MovedBy, 260, 160), $"moved {MovedBy}");
        ExpectMode("…as the dot (letting go isn't a click)", Mode.Dot);
        await ExpectSettledAsync("dot, moved aside");
        Expect("…the window too, and nothing follows the cursor any more",
            WindowPos() == (home.Item1 + Px(260), home.Item2 + Px(160)) && !_carrying, $"at {WindowPos()}, carrying {_carrying}");
        // Three seconds on the island after a drop. This exceeds the hover-to-open time, yet
        // nothing may open and the come-back timer must not start.
        CursorFor(OnIsland, 3, false);
        ExpectMode("the cursor left on it after the drop opens nothing", Mode.Dot);
        Expect("…and while the cursor is on it, it stays: its time away doesn't count", _away && !_returning && !_comeBackTimer.IsEnabled, null);
        CursorFor(OffIsland, 0.1, false);
        // The timer interval must match the setting within 0.01 s, and only one timer
        // (`_comeBackTimer`) is consulted.
        Expect($"cursor off it: its time away counts down, on one timer ({back:0} s, as set)",
            _comeBackTimer.IsEnabled && Math.Abs(_comeBackTimer.Interval.TotalSeconds - back) < 0.01,
            $"{(_comeBackTimer.IsEnabled ? "counting" : "not counting")}, {_comeBackTimer.Interval.TotalSeconds:0.#} s");

        // The time away is cut to 0.8 s for this check, and `freed` starts timing from that
        // moment.
        ComeBackIn(0.8);
        Stopwatch freed = Stopwatch.StartNew();
        // At 0.45 s, about half the shortened time, it must still be away.
        await Task.Delay(450);
        Expect("(its time away cut to 0.8 s here) 0.45 s later: still there", _away && !_returning, null);
        // Counters are snapshotted here and subtracted after the glide, so only the glide's draws
        // and window moves are counted.
        int draws = _shapeDraws, glideMoves = _windowMoves;
        HashSet<TimeSpan> glideFrames = new();
        // Rendering can fire more than once with the same `RenderingTime`. Collecting the times in
        // a set counts each frame once.
        EventHandler countGlideFrame = (_, e) => glideFrames.Add(((RenderingEventArgs)e).RenderingTime);
        CompositionTarget.Rendering += countGlideFrame;
        await WaitUntilAsync(() => _returning, 3000);
        // At least 700 ms rather than 800 ms leaves slack for timer granularity.
        Expect("…its time up, it heads home", _returning && freed.ElapsedMilliseconds >= 700, $"after {freed.ElapsedMilliseconds} ms");
        Stopwatch glide = Stopwatch.StartNew();
        await WaitUntilAsync(() => !_returning, 3000);
        double glideTook = glide.Elapsed.TotalSeconds;
        await SettleAsync();
        // The frame handler is removed only after settling, so the frame count covers the whole
        // glide.
        CompositionTarget.Rendering -= countGlideFrame;
        draws = _shapeDraws - draws;
        glideMoves = _windowMoves - glideMoves;
        Expect("…and lands home", !_away && MovedBy.Length < 0.5 && WindowPos() == home, $"moved {MovedBy}, at {WindowPos()}");
        // The frames-per-second figure divides by at least 0.001 s, so a zero-length glide can't
        // divide by zero.
        Info($"the glide home: {glideMoves} moves of the window in {glideFrames.Count} frames ({glideFrames.Count / Math.Max(glideTook, 0.001):0} a second), the island drawn {draws} times");
        Expect("…on its way home only the window moves: the island and its blurred light aren't drawn again each frame",
            glideMoves >= 10 && draws <= 2, $"{glideMoves} moves, drawn {draws} times");
        await ExpectQuietAsync("home again");

        // Moved aside again for the home-spot rules, released at the end of the drag.
        DragIsland(260, 160, 0.3, 0.15, true);
        await SettleAsync();
        ComeBackIn(0.8);
        // The cursor is parked on the island's home spot, so when the 0.8 s runs out it must wait
        // there with `_comeBackDue` set instead of landing under the cursor.
        CursorFor(HomeSpot, 0.05, false);
        await Task.Delay(1200);
        Expect("its time up with the cursor on its home spot: it waits (it never lands on your cursor)",
            _away && !_returning && _comeBackDue, _returning ? "heading home" : _comeBackDue ? "" : "not due");
        // Moving the cursor off is enough to start the return.
        CursorFor(OffIsland, 0.1, false);
        Expect("…the cursor moves off: it comes home", _returning, null);
        await SettleAsync();
        // A different offset, this time with the cursor on the island when the time runs out: the
        // come-back timer must be off, not merely paused.
        DragIsland(-180, 120, 0.3, 0.15, true);
        await SettleAsync();
        ComeBackIn(0.8);
        CursorFor(OnIsland, 0.05, false);
        await Task.Delay(1200);
        Expect("in use again before its time was up (the cursor on it): it stays, and its time away starts again", _away && !_returning && !_comeBackTimer.IsEnabled, null);
        // The first click opens the mid state; after the cursor leaves, the second click opens the
        // full panel. The expanded panel must also hold back the return.
        ClickIsland(false);
        CursorFor(OffIsland, 0.05, false);
        ClickIsland(false);
        await Task.Delay(1200);
        Expect("…with the panel open (the cursor off it), its time away doesn't count either", _away && !_returning && _mode == Mode.Expanded, $"{_mode}");
        Collapse();
        // Clears the shortened time away set up through `ComeBackIn` before the state is reset.
        _comeBackForCheck = null;
        await ResetAsideAsync();

        PressIsland();
        // Holding still for 0.7 s, past the 0.6 s hold, lifts it without any movement.
        CursorFor(() => _simCursor.Value, 0.7, true);
        Expect("held still a moment (0.6 s): it lifts", _lifted, null);
        ReleaseIsland();
        await SettleAsync();
        ExpectMode("let go there: nothing opens", Mode.Dot);
        Expect("…and it's home", !_away && MovedBy.Length < 0.5, $"moved {MovedBy}");
        // A toss of 150 DIPs in 0.08 s. `_awayAt`, read straight after release, is where the throw
        // will come to rest.
        DragIsland(150, 0, 0.08, 0, true);
        Vector thrownTo = _awayAt;
        await SettleAsync();
        // "Glides on" means it ends more than 200 DIPs out although the hand moved 150, and it
        // rests at the thrown-to point.
        Expect("a quick toss glides on a little, and stops where it was thrown",
            _away && MovedBy.X > 200 && Near(MovedBy, thrownTo.X, thrownTo.Y), $"moved {MovedBy}, thrown to {thrownTo}");
        // `OffsetLimits` gives the lowest and highest offsets allowed; `Item2.X` is the furthest
        // offset to the right.
        double right = OffsetLimits().Item2.X;
        // Carried to 280 DIPs short of the right edge, so the 0.03 s throw after it would
        // overshoot the edge if nothing stopped it.
        DragIsland(right - 280 - MovedBy.X, 0, 0.3, 0.15, true);
        // Letting it settle before the throw makes the throw start from a resting island 280 DIPs
        // short of the edge.
        await SettleAsync();
        // A 150-DIP throw in only 0.03 s. This is much faster than the toss above and would carry
        // it past the edge unclamped.
        DragIsland(150, 0, 0.03, 0, true);
        double furthest = MovedBy.X;
        Stopwatch waited = Stopwatch.StartNew();
        // The position is polled every 4 ms for up to 1.5 s. The loop keeps going at least 100 ms
        // so a frame loop that hasn't started yet isn't read as finished. `furthest` keeps the
        // peak so any overshoot-and-return is caught.
        while (waited.ElapsedMilliseconds < 1500 && (_frameLoopRunning || waited.ElapsedMilliseconds < 100))
        {
            furthest = Math.Max(furthest, MovedBy.X);
            await Task.Delay(4);
        }
        // Both the resting place and the peak must be within 0.5 DIP of the edge.
        Expect("a hard throw at the edge: it glides up to it and never past (not even a bounce)",
            Math.Abs(MovedBy.X - right) < 0.5 && furthest <= right + 0.5,
            $"the edge at {right:0.0}: it got to {furthest:0.0}, rests at {MovedBy.X:0.0}");
        // The come-back timer is stopped so it can't head home during the click checks that
        // follow.
        _comeBackTimer.Stop();
        Vector putThere = MovedBy;
        ClickIsland(false);
        // From the dot, a first click gives the mid state (date & time) in place.
        ExpectMode("click it while it's away: its mid state, there", Mode.Idle);
        Expect("…it doesn't go home", _away && !_returning, null);
        await SettleAsync();
        Info($"the dot put at {putThere.X:0}, {putThere.Y:0}; its clock shifted in to fit, at {MovedBy.X:0}, {MovedBy.Y:0}");
        ClickIsland(false);
        ExpectMode("click again: the full panel", Mode.Expanded);
        await SettleAsync();
        // The expected panel place is the put-down spot clamped into the limits. Requiring more
        // than 100 DIPs of shift proves the clamp actually moved it from near the right edge.
        Vector fitted = IslandPlacement.Clamp(putThere, OffsetLimits());
        Expect("the panel opens where it is, shifted only as far as it must to stay on its display",
            OnDisplay(IslandScreenRect()) && WindowBottom() <= _displayBounds.Bottom + 1 && Near(MovedBy, fitted.X, fitted.Y) && fitted.X < putThere.X - 100,
            $"island {IslandScreenRect()}, work area {_displayWork}; moved {MovedBy}, put at {putThere}");
        CursorFor(OffIsland, 1.5, false);
        ExpectMode("cursor gone: the panel closes as usual", Mode.Dot);
        await SettleAsync();
        // After the panel closes, `_awayAt` must still be the original put-down spot, not the
        // shifted place where the clock was clicked.
        Expect("…and the dot goes back where you put it (not where the clock, shifted in, was clicked)",
            _away && Near(MovedBy, putThere.X, putThere.Y) && Near(_awayAt, putThere.X, putThere.Y),
            $"moved {MovedBy}, put at {putThere}, keeps {_awayAt}");
        ClickIsland(true);
        Expect("a double-click while it's away: the full panel, where it is", _mode == Mode.Expanded && _away, $"{_mode}");
        Collapse();
        _comeBackTimer.Stop();
        await SettleAsync();
        // A 300-DIP toss to the left. Three frames later it is still gliding when the click
        // catches it.
        DragIsland(-300, 0, 0.08, 0, true);
        Vector tossedTo = _awayAt;
        await NextFrameAsync();
        await NextFrameAsync();
        await NextFrameAsync();
        ClickIsland(false);
        // `caught` is where the click found it. It must differ from the throw target by more than
        // 20 DIPs, proving the click landed mid-glide.
        Vector caught = MovedBy;
        await SettleAsync();
        _comeBackTimer.Stop();
        Expect("caught while it's still landing from a toss: a click leaves it where it was caught (its mid state there)",
            _mode == Mode.Idle && Math.Abs(tossedTo.X - caught.X) > 20 && Near(_awayAt, caught.X, caught.Y) && Near(MovedBy, caught.X, caught.Y),
            $"{_mode}; thrown to {tossedTo}, caught at {caught}, keeps {_awayAt}, now at {MovedBy}");
        await ResetAsideAsync();

        // With a song applied, the click below shows the music card, which the drag then carries.
        _vm.ApplyMedia(song);
        UpdateMode();
        ClickIsland(false);
        // `GlowSize` is set to its widest (1) while carried, to check the carried window keeps the
        // card canvas height (`CanvasHeights[1]`).
        double glowSize = _settings.GlowSize;
        _settings.GlowSize = 1;
        DragIsland(-240, 120, 0.3, 0.15, false);
        // The height is read while still held, before release changes the layout.
        double carriedHeight = Height;
        ReleaseIsland();
        _settings.GlowSize = glowSize;
        Expect("the music card drags too; letting go doesn't open the panel", _away && _mode == Mode.MusicCard, $"{_mode}");
        Expect("…carried, it swells but keeps its own canvas, even with the widest light (no 460-tall window to move)",
            Math.Abs(carriedHeight - CanvasHeights[1]) < 0.5, $"{carriedHeight:0} tall while carried");
        // A drag of 5000 × 5000 DIPs is far past any corner. Clamping must keep the island on its
        // display and the window above the display bottom.
        DragIsland(5000, 5000, 0.3, 0.15, true);
        await SettleAsync();
        Expect("dragged far past the corner: it stays on its display, clear of the taskbar",
            OnDisplay(IslandScreenRect()) && WindowBottom() <= _displayBounds.Bottom + 1,
            $"island {IslandScreenRect()}, window bottom {WindowBottom()}, work area {_displayWork}");
        Sleep();
        await SettleAsync();
        // The dot is dragged into the same corner. Each click then lets the larger card and panel
        // shift inward, and closing must return the dot to its corner spot.
        DragIsland(5000, 5000, 0.3, 0.15, true);
        await SettleAsync();
        _comeBackTimer.Stop();
        Vector dotPut = MovedBy;
        ClickIsland(false);
        await SettleAsync();
        // The card must sit more than 100 DIPs left of where the dot was put, showing it shifted
        // in to fit.
        Vector cardAt = MovedBy;
        ClickIsland(false);
        await SettleAsync();
        Collapse();
        await SettleAsync();
        _comeBackTimer.Stop();
        Expect("the dot put in the corner: its music card shifts in to fit, a click on the card opens the panel, and closed, the dot is back in the corner",
            _mode == Mode.Dot && cardAt.X < dotPut.X - 100 && Near(MovedBy, dotPut.X, dotPut.Y),
            $"{_mode}; put at {dotPut}, the card at {cardAt}, now at {MovedBy}");
        // The song is cleared and the island put to sleep so later sections start without media.
        _vm.ApplyMedia(null);
        Sleep();
        _comeBackTimer.Stop();
        await SettleAsync();

        DragIsland(-200, 150, 0.3, 0.15, true);
        _comeBackTimer.Stop();
        // A notification arriving while it is away shows as the app logo bubble in place.
        OnNotificationArrived(this, CreateDemoNotification(0xFFFF_FFE0u, "Messages", "Alex Morgan", "Lunch?", 0));
        ExpectMode("a notification while it's away: its logo, there", Mode.Bubble);
        Expect("…still away", _away, null);
        DragIsland(36, -30, 0.3, 0.15, true);
        Expect("the logo drags too, and letting go doesn't open the message", _away && _mode == Mode.Bubble, $"{_mode}");
        ClickIsland(false);
        ExpectMode("a click on the logo: the message, there", Mode.Notification);
        DragIsland(-40, 30, 0.3, 0.15, true);
        Expect("the message drags too, and letting go doesn't open it", _away && _mode == Mode.Notification, $"{_mode}");
        // The banner is ended by hand (timer stopped, flag cleared) so the volume pop-up below can
        // show without waiting.
        _bannerTimer.Stop();
        _bannerActive = false;
        // A volume pop-up at level 5, shown while away, which is then dragged like the others.
        ShowHud(HudKind.Volume, "", "", 5, false);
        DragIsland(30, 20, 0.3, 0.15, true);
        Expect("a pop-up drags too", _away && _mode == Mode.Hud, $"{_mode}");
        ClickIsland(false);
        ExpectMode("a click on a pop-up while it's away: the full panel, there", Mode.Expanded);
        Expect("…where it is", _away, null);
        Collapse();
        // The pop-up is ended by hand and the mode recomputed before the drop test.
        _hudTimer.Stop();
        _hudActive = false;
        UpdateMode();

        // A real file is written into the check folder so the drop carries an existing path.
        string dropped = Path.Combine(_checkFolder, "dropped-while-away.txt");
        await File.WriteAllTextAsync(dropped, "Dropped on the island while it was moved aside.");
        DataObject file = new(DataFormats.FileDrop, new[] { dropped });
        // The whole drop section runs only when `Drag` returns an event; otherwise it is skipped
        // and the state is just reset.
        DragEventArgs? enter = Drag(DragDrop.DragEnterEvent, file);
        if (enter != null)
        {
            OnIslandDragEnter(IslandHost, enter);
            Expect("a file dragged onto it while it's away: the shelf opens there",
                _mode == Mode.Expanded && _vm.ActiveTab == IslandTab.Shelf && _away, $"{_mode} on {_vm.ActiveTab}");
            // The shelf count is taken first, so the drop must add exactly one item.
            int shelved = _vm.ShelfItems.Count;
            OnIslandDrop(IslandHost, Drag(DragDrop.DropEvent, file));
            Expect("…and the file lands on the shelf", _vm.ShelfItems.Count == shelved + 1 && _away, null);
            Collapse();
            // A 0.3 s time away, so it starts home soon and the next drag-enter can catch it
            // mid-glide.
            ComeBackIn(0.3);
            await WaitUntilAsync(() => _returning, 3000);
            Expect("its time up, it heads home", _returning, null);
            OnIslandDragEnter(IslandHost, Drag(DragDrop.DragEnterEvent, file));
            Expect("a file dragged onto it on its way home: it stops and opens there", !_returning && _away && _mode == Mode.Expanded, $"{_mode}");
            OnIslandDragLeave(IslandHost, Drag(DragDrop.DragLeaveEvent, file));
            // The wait after the drag leaves gives any pending reaction to the leave time to run
            // before the override is cleared.
            await Task.Delay(450);
            _comeBackForCheck = null;
        }
        await ResetAsideAsync();

        // A 20 × 10 DIP drag ends close enough to home that it docks at once.
        DragIsland(20, 10, 0.3, 0.15, true);
        Expect("let go close to home: it docks at once", _returning || !_away, null);
        await SettleAsync();
        Expect("…home", !_away && MovedBy.Length < 0.5 && WindowPos() == home, $"moved {MovedBy}");

        // Notch style is tried awake: sleeping is turned off and `_asleep` cleared, so it stays as
        // the clock hanging from the edge. `_t` and `_y` at 0 mark that hanging state.
        _settings.Style = IslandStyle.Notch;
        _settings.SleepWhenIdle = false;
        _asleep = false;
        UpdateMode();
        await SettleAsync();
        Expect("Notch style at home: the clock hangs from the edge", _t.Target == 0 && _y.Target == 0, $"t {_t.Target} y {_y.Target}");
        DragIsland(200, 120, 0.3, 0.15, true);
        // Once pulled away, `_t` goes to 1 and `_y` to `FloatOffset`, within 0.01 DIP.
        Expect("pulled away, it lets go of the edge and floats", _t.Target == 1 && Math.Abs(_y.Target - FloatOffset) < 0.01, $"t {_t.Target} y {_y.Target}");
        ComeBackIn(0.3);
        await WaitUntilAsync(() => !_away, 3000);
        await SettleAsync();
        Expect("…home again, it hangs from the edge again", !_away && _t.Target == 0 && _y.Target == 0, $"t {_t.Target} y {_y.Target}");
        _comeBackForCheck = null;
        // Pill style and sleep-when-idle are set back before the next section.
        _settings.Style = IslandStyle.Pill;
        _settings.SleepWhenIdle = true;
        await ResetAsideAsync();

        // The drag is left held and no release is ever sent. Keeping the cursor still for 0.4 s
        // must end the press by itself.
        DragIsland(150, 80, 0.3, 0.15, false);
        CursorFor(() => _simCursor.Value, 0.4, false);
        Expect("a drag whose release never arrives ends by itself, where it is", _press == null && _away && !_lifted && !_carrying, null);
        ExpectMode("…without a click", Mode.Dot);
        DragIsland(-100, 60, 0.3, 0.15, true);
        // Right after a drag, a press and release reported with click count 2 must still act as
        // one click and open the mid state.
        _simCursor = OnIsland();
        OnIslandMouseDown(IslandHost, Press(UIElement.MouseLeftButtonDownEvent, 2, MouseButton.Left));
        OnIslandMouseUp(IslandHost, Press(UIElement.MouseLeftButtonUpEvent, 2, MouseButton.Left));
        ExpectMode("a click right after a drag is one click, not a double-click", Mode.Idle);
        await ResetAsideAsync();

        // A flick up: 140 DIPs upward in 0.08 s, released.
        DragIsland(0, -140, 0.08, 0, true);
        Expect("flicked up: it tucks away", _tucked, null);
        ExpectMode("…out of sight", Mode.Hidden);
        await NextFrameAsync();
        await NextFrameAsync();
        // Two frames in, the light must still be visible and the island above 5% opacity, so it
        // fades with the rise rather than vanishing at once.
        Expect("…its light rising and fading with it (it doesn't blink out first)",
            GlowHost.Visibility == Visibility.Visible && Root.Opacity > 0.05, $"light {GlowHost.Visibility}, island at {Root.Opacity:0.00}");
        await SettleAsync();
        // `_y + _h` below zero means the whole island has risen past the top edge.
        Expect("…risen past the top edge and faded, its light with it",
            _y.Value + _h.Value < 0 && Root.Opacity < 0.03 && GlowHost.Visibility == Visibility.Collapsed,
            $"y {_y.Value:0}, {_h.Value:0} tall, opacity {Root.Opacity:0.00}, light {GlowHost.Visibility}");
        CursorFor(HomeSpot, 0.2, false);
        // With the cursor on its home spot while tucked, the window must be click-through.
        Expect("…and clicks go straight through", _clickThrough, null);
        ComeBackIn(0.8);
        await Task.Delay(450);
        Expect("it stays away a while", _tucked, null);
        // The wait is for the tuck to end; the 0.8 s time away set just above is what ends it.
        await WaitUntilAsync(() => !_tucked, 3000);
        ExpectMode("its time up, it drops back in, resting", Mode.Dot);
        await ExpectSettledAsync("back from tucked away");
        Expect("…at home", MovedBy.Length < 0.5 && _y.Value >= 0 && WindowPos() == home, $"moved {MovedBy}, at {WindowPos()}");
        _comeBackForCheck = null;
        // It is moved 250 DIPs down first, so the flick up starts from lower down.
        DragIsland(0, 250, 0.3, 0.15, true);
        await SettleAsync();
        DragIsland(0, -200, 0.08, 0, true);
        Expect("flicked up from lower down: it tucks away too", _tucked, null);
        // Opening Settings from the tray must cancel the tuck and open the panel at home.
        OpenSettings();
        Expect("Settings from the tray while it's tucked away: the panel opens at home",
            !_tucked && _mode == Mode.Expanded && MovedBy.Length < 0.5, $"{_mode}, moved {MovedBy}");
        Collapse();
        await ResetAsideAsync();

        // 0.8 s as the drag time: slow enough not to count as a flick.
        DragIsland(0, -60, 0.8, 0.15, true);
        // A push of 60 DIPs into the top edge over 0.8 s, too slow to count as a flick.
        Expect("pushed into the top edge and let go: it tucks away", _tucked, null);
        await ResetAsideAsync();
        DragIsland(0, 250, 0.3, 0.15, true);
        await SettleAsync();
        _comeBackTimer.Stop();
        // From 250 DIPs down, a slow 150-DIP drag up ends at 100, short of the edge, so it must
        // simply move.
        DragIsland(0, -150, 0.8, 0.15, true);
        Expect("dragged up slowly, short of the edge: it just moves", _away && !_tucked && Math.Abs(MovedBy.Y - 100) < 1, $"moved {MovedBy}");
        await ResetAsideAsync();

        // Presses the island, pushes it up past the top edge slowly enough not to flick it, then
        // keeps the cursor still there for the given seconds before letting go; gives where it
        // stood as the cursor stopped and after the hold.
        (double Stopped, double Held) PushIntoTop(double seconds)
        {
            // Each step moves the held cursor 2 DIPs up and advances the simulated clock by one 60
            // Hz frame, so the push reads as slow, not as a flick.
            PressIsland();
            Native.POINT start = _simCursor.Value;
            // The step count covers the distance to the top limit plus 40 DIPs more. From Y 280
            // with the top at −10, that is ⌈(280 + 10 + 40) / 2⌉ = 165 steps.
            int steps = (int)Math.Ceiling((MovedBy.Y - OffsetLimits().Item1.Y + 40) / 2);
            for (int step = 1; step <= steps; step++)
            {
                _clockSkew += TimeSpan.FromSeconds(1 / 60d);
                MoveHeld(new Native.POINT(start.X, start.Y - Px(2 * step)));
            }
            // Where it stands the moment the cursor stops, before any hold.
            double stopped = MovedBy.Y;
            // Holding still is simulated one 60 Hz frame at a time: the clock advances and the
            // cursor is re-read each time.
            for (double held = 0; held < seconds; held += 1 / 60d)
            {
                _clockSkew += TimeSpan.FromSeconds(1 / 60d);
                TrackCursor();
            }
            double heldAt = MovedBy.Y;
            ReleaseIsland();
            return (stopped, heldAt);
        }

        // Far from home (600 DIPs left, 280 down), so pushing into the top can't be taken for a
        // flick from home.
        DragIsland(-600, 280, 0.3, 0.15, true);
        await SettleAsync();
        _comeBackTimer.Stop();
        PushIntoTop(0);
        await SettleAsync();
        _comeBackTimer.Stop();
        // The top limit, where the released island should rest.
        double top = OffsetLimits().Item1.Y;
        Expect("away from home, pushed up into the top edge and let go at once: it stays at the top (it isn't tucked away)",
            !_tucked && _away && Math.Abs(MovedBy.X + 600) < 1 && Math.Abs(MovedBy.Y - top) < 1,
            _tucked ? "tucked away" : $"moved {MovedBy}, the top at {top:0.#}");
        (double stoppedAt, double heldAt) = PushIntoTop(TuckHold.TotalSeconds + 0.05);
        // Held at the edge, it must give at least 2 DIPs further upward than where the cursor
        // stopped.
        Expect("…held against the top edge, it goes into it a little more for a moment", heldAt < stoppedAt - 2,
            $"{stoppedAt:0.#} as the cursor stopped, {heldAt:0.#} held");
        Expect("…and let go then, it tucks away", _tucked, null);
        await ResetAsideAsync();

        double hoverOpen = _settings.HoverOpenSeconds;
        // The hover-open time is set to 0.3 s so 0.35 s of resting opens the clock. The old value
        // is restored after the release.
        _settings.HoverOpenSeconds = 0.3;
        CursorFor(OnIsland, 0.35, false);
        Native.POINT rested = _simCursor.Value;
        Mode restedMode = _mode;
        // A press at the spot where the cursor rested, with click count 1.
        OnIslandMouseDown(IslandHost, Press(UIElement.MouseLeftButtonDownEvent, 1, MouseButton.Left));
        // Six 5-DIP steps, one simulated frame each, make 30 DIPs up in 0.1 s: a flick.
        for (int step = 1; step <= 6; step++)
        {
            _clockSkew += TimeSpan.FromSeconds(1 / 60d);
            MoveHeld(new Native.POINT(rested.X, rested.Y - Px(5 * step)));
        }
        ReleaseIsland();
        _settings.HoverOpenSeconds = hoverOpen;
        Expect("resting on the dot opens the clock (0.3 s, as Islet ships); held where the cursor rested and flicked up at home, the clock tucks away",
            restedMode == Mode.Idle && _tucked, $"rested on it: {restedMode}; {(_tucked ? "tucked away" : $"{_mode}, moved {MovedBy}")}");
        await ResetAsideAsync();

        // The music card is opened at home (song applied, then one click) before being flicked up;
        // a width over 400 DIPs confirms it was the card.
        _vm.ApplyMedia(song);
        UpdateMode();
        ClickIsland(false);
        DragIsland(0, -140, 0.08, 0, true);
        Expect("the music card, flicked up at home: it tucks away", _tucked && _w.Target > 400,
            $"{(_tucked ? "tucked away" : $"{_mode}")}, {_w.Target:0} wide");
        await SettleAsync();
        // A point 200 DIPs left of the window's horizontal centre and 22 DIPs down. It is inside
        // the card's width but outside the dot's home spot.
        Native.POINT besideHome = new(_home.Item1 + Px(Width / 2 - 200), _home.Item2 + Px(22));
        Expect("…it comes back as the dot, so its home spot is the dot's: a cursor 200 DIPs to one side doesn't keep it away", _tucked && !CursorAtHome(besideHome), null);
        ComeBackIn(0.3);
        await WaitUntilAsync(() => !_tucked, 3000);
        // A `_y` below zero at the moment the tuck ends shows it is entering from above the top
        // edge, already dot-sized.
        Expect("…its time up, it drops back in from the top edge as the dot (not as the wide card it left as)",
            _mode == Mode.Dot && _w.Value < 20 && _h.Value < 20 && _y.Value < 0, $"{_mode}, {_w.Value:0}×{_h.Value:0} at y {_y.Value:0}");
        await ExpectSettledAsync("the dot, back from tucked away as the music card");
        _vm.ApplyMedia(null);
        _comeBackForCheck = null;
        await ResetAsideAsync();

        DragIsland(0, -140, 0.08, 0, true);
        // The alert count is taken before the notification so it must grow by exactly one while
        // tucked.
        int alerts = _vm.Notifications.Count;
        // A one-app demo mixer gives the app-volume pop-up an app to name.
        _vm.Controls.Mixer.ShowDemo(DemoMixerApps(1));
        _vm.HudApp = _vm.Controls.Mixer.Apps.FirstOrDefault();
        // Pop-ups are queued oldest first: charger, audio device, then volume, brightness and app
        // volume. Then a song bubble and a notification.
        ShowHud(HudKind.Power, "Charging", "", 3, false);
        ShowHud(HudKind.Device, "Speakers (High Definition Audio Device)", "Now playing here", 3, false);
        ShowHud(HudKind.Volume, "", "", 1.6, false);
        ShowHud(HudKind.Brightness, "", "", 1.6, false);
        ShowHud(HudKind.AppVolume, "", "", 1.6, false);
        ShowSongBubble(song.Art);
        OnNotificationArrived(this, CreateDemoNotification(0xFFFF_FFE1u, "Calendar", "Design review", "In 10 minutes", 0));
        Expect("tucked away, pop-ups and bubbles wait: none shows, and the message is in Alerts at once",
            _tucked && _mode == Mode.Hidden && !_hudActive && !_bubbleActive && _vm.Notifications.Count == alerts + 1, $"{_mode}");
        ComeBackIn(0.3);
        await WaitUntilAsync(() => !_tucked, 3000);
        Expect("back, the newest pop-up shows: the audio device (not the charger before it; volume, brightness and an app's volume are dropped)",
            _mode == Mode.Hud && _vm.Hud == HudKind.Device, $"{_mode}, {_vm.Hud}");
        Expect("…with the newest bubble behind it: the notification's logo, not the song's artwork", _bubbleActive && _bubbleIsNotification, null);
        // The pop-up's timer is shortened to 100 ms so it is gone within the 500 ms wait and the
        // waiting bubble can show.
        _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
        await Task.Delay(500);
        ExpectMode("…which pops out once the pop-up has gone", Mode.Bubble);
        // Likewise the bubble's timer is cut to 150 ms so it ends within 400 ms.
        _bubbleTimer.Interval = TimeSpan.FromMilliseconds(150);
        await Task.Delay(400);
        ExpectMode("…then it rests", Mode.Dot);
        _vm.Controls.Mixer.EndDemo();
        _vm.HudApp = null;
        _comeBackForCheck = null;
        await ResetAsideAsync();

        DragIsland(0, -140, 0.08, 0, true);
        // A one-second timer; the wait for the pop-up allows up to 3 s.
        _vm.Timer.Start(TimeSpan.FromSeconds(1));
        await WaitUntilAsync(() => _mode == Mode.Hud, 3000);
        Expect("tucked away when the time's up: it comes straight back, at home, and says so",
            !_tucked && _mode == Mode.Hud && _vm.HudTitle == "Time's up" && MovedBy.Length < 0.5,
            _tucked ? "still tucked away" : $"{_mode}, \"{_vm.HudTitle}\"");
        // The pop-up is shortened and waited out so the reset starts with no pop-up.
        _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
        await WaitUntilAsync(() => !_hudActive, 3000);
        await ResetAsideAsync();

        DragIsland(0, -140, 0.08, 0, true);
        // A 1.2 s lock-in; the wait allows 5 s.
        _vm.Timer.StartLockIn(TimeSpan.FromSeconds(1.2));
        await WaitUntilAsync(() => _mode == Mode.Hud, 5000);
        Expect("…when a lock-in is done: the same",
            !_tucked && _mode == Mode.Hud && _vm.HudTitle == "Lock-in complete" && MovedBy.Length < 0.5,
            _tucked ? "still tucked away" : $"{_mode}, \"{_vm.HudTitle}\"");
        _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
        await WaitUntilAsync(() => !_hudActive, 3000);
        // The lock-in display is turned off so it doesn't carry into later sections.
        _vm.LockIn.ShowLockIn = false;
        await ResetAsideAsync();

        DragIsland(0, -140, 0.08, 0, true);
        // A low-battery power event raised directly while tucked.
        OnPowerChanged(this, PowerEvent.LowBattery);
        Expect("…when the battery runs low: the same",
            !_tucked && _mode == Mode.Hud && _vm.HudTitle == "Low battery" && MovedBy.Length < 0.5,
            _tucked ? "still tucked away" : $"{_mode}, \"{_vm.HudTitle}\"");
        _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
        await Task.Delay(300);
        await ResetAsideAsync();

        DragIsland(0, -140, 0.08, 0, true);
        // `Greet` plays the again-hello while it is tucked away.
        Greet();
        Expect("opened again while it's tucked away: it comes straight back, at home, and says hello there",
            !_tucked && _intro is { Kind: IntroKind.Again } && _mode == Mode.Intro && MovedBy.Length < 0.5, $"{_mode}, moved {MovedBy}");
        // The intro is advanced far enough that it ends, as the next expectation checks.
        await AdvanceIntroAsync(2600);
        ExpectMode("…then rests", Mode.Dot);
        await ResetAsideAsync();

        DragIsland(260, 160, 0.3, 0.15, true);
        // The come-back timer is stopped so any return seen later comes from the hello ending, not
        // from the timer.
        _comeBackTimer.Stop();
        Greet();
        Expect("opened again while it's moved aside: it says hello where it is (not on its way home yet)",
            _intro is { Kind: IntroKind.Again } && _away && !_returning && Near(MovedBy, 260, 160),
            $"{_mode}, moved {MovedBy}, {(_returning ? "on its way home" : "")}");
        await AdvanceIntroAsync(2600);
        Expect("…the intro over, it glides home", _intro == null && _returning, $"{_mode}, {(_returning ? "" : "not on its way home")}");
        await SettleAsync();
        Expect("…and lands there", !_away && MovedBy.Length < 0.5 && WindowPos() == home, $"moved {MovedBy}");
        await ResetAsideAsync();

        DragIsland(260, 160, 0.3, 0.15, true);
        await SettleAsync();
        // The time away is set to 0.3 s and the hello begins at once. After 700 ms the time would
        // have run out, yet the timer must be off and no return started.
        ComeBackIn(0.3);
        Greet();
        CursorFor(OffIsland, 0.1, false);
        await Task.Delay(700);
        Expect("opened again just as its time away runs out: the hello plays where it is, and its time away waits for it",
            _intro is { Kind: IntroKind.Again } && !_returning && Near(MovedBy, 260, 160) && !_comeBackTimer.IsEnabled,
            $"{(_intro == null ? "the hello is over" : "the hello plays")}, {(_returning ? "on its way home" : "")}, moved {MovedBy}");
        await AdvanceIntroAsync(2600);
        Expect("…the hello over, it glides home", _intro == null && _returning, $"{_mode}, {(_returning ? "" : "not on its way home")}");
        _comeBackForCheck = null;
        await ResetAsideAsync();

        // Reduced motion is forced on for this section and cleared at its end.
        _reduceMotionForCheck = true;
        // Pushed 5000 DIPs to the right, it rests clamped at the right edge.
        DragIsland(5000, 120, 0.3, 0.15, true);
        await SettleAsync();
        _comeBackTimer.Stop();
        Vector calmPut = MovedBy;
        Greet();
        // The intro is advanced to `IntroOpenAt`, where the greeting is open.
        await AdvanceIntroAsync(IntroOpenAt);
        // The expected place is the put-down spot clamped for the wider greeting; it must be more
        // than 30 DIPs left of where the dot was.
        Vector fits = IslandPlacement.Clamp(_awayAt, OffsetLimits());
        Expect("calm, opened again by the right edge: the greeting is simply there, fitted to the display (the window moved with it)",
            _intro is { Calm: true } && fits.X < calmPut.X - 30 && Near(MovedBy, fits.X, fits.Y)
            && WindowPos() == (home.Item1 + Px(MovedBy.X), home.Item2 + Px(MovedBy.Y)) && !_frameLoopRunning,
            $"{_intro?.Kind}{(_intro?.Calm ?? false ? " calm" : "")}; put at {calmPut}, fits at {fits}, at {MovedBy}, window at {WindowPos()}, frame loop {_frameLoopRunning}");
        await AdvanceIntroAsync(2280);
        Expect("…the calm hello over, it goes home", _intro == null && (_returning || !_away), $"{_mode}, moved {MovedBy}");
        await SettleAsync();
        _reduceMotionForCheck = null;
        await ResetAsideAsync();

        DragIsland(-300, 200, 0.3, 0.15, true);
        await SettleAsync();
        _comeBackTimer.Stop();
        // The glide home starts from about 360 DIPs out (√(300² + 200²) ≈ 360.6). After two frames
        // it must still be more than 50 DIPs out, and then snapping must land it.
        ComeHome();
        await NextFrameAsync();
        await NextFrameAsync();
        Vector partWay = MovedBy;
        SnapSprings();
        Expect("the springs snapped while it glides home (as a calm hello does): it lands home at once, nothing left half way",
            partWay.Length > 50 && !_returning && !_away && MovedBy.Length < 0.5 && WindowPos() == home && !_frameLoopRunning,
            $"part way at {partWay}; {(_returning ? "still on its way home" : "")}, moved {MovedBy}, at {WindowPos()}, frame loop {_frameLoopRunning}");
        await ResetAsideAsync();

        // With the intro off, `Greet` skips the hello and shows the date & time instead. The
        // setting is turned back on at the end.
        _settings.PlayIntro = false;
        DragIsland(260, 160, 0.3, 0.15, true);
        Greet();
        Expect("with the intro off: it glides straight home, as the date & time", _returning && _mode == Mode.Idle, $"{_mode}");
        await ResetAsideAsync();
        DragIsland(0, -140, 0.08, 0, true);
        Greet();
        Expect("…and from tucked away: straight back, at home, as the date & time", !_tucked && _mode == Mode.Idle && MovedBy.Length < 0.5, $"{_mode}");
        _settings.PlayIntro = true;
        await ResetAsideAsync();

        // The hello intro is played and advanced 1800 ms so it is mid-play when the press arrives.
        PlayIntroNow(IntroKind.Hello, false);
        await AdvanceIntroAsync(1800);
        Expect("during the intro it can't be picked up (only what's on the list can)", !CanDragAside, null);
        DragIsland(200, 100, 0.3, 0.15, true);
        Expect("…a press skips it, and nothing moves", _intro == null && _press == null && !_away && MovedBy.Length < 0.5, $"{_mode}, moved {MovedBy}");
        await ResetAsideAsync();

        DragIsland(200, 100, 0.3, 0.15, true);
        // The full-screen flag is set by hand and the mode recomputed. The island must hide and
        // its window return to home.
        _hiddenForFullscreen = true;
        UpdateMode();
        Expect("a full-screen app while it's away: it hides, and will come back at home", _mode == Mode.Hidden && !_away && WindowPos() == home, $"{_mode}, at {WindowPos()}");
        _hiddenForFullscreen = false;
        UpdateMode();
        await ResetAsideAsync();
        // Tucked by a flick and then given a held drag before full screen arrives; after full
        // screen it must be neither tucked nor away.
        DragIsland(0, -140, 0.08, 0, true);
        DragIsland(150, 80, 0.3, 0.15, false);
        _hiddenForFullscreen = true;
        UpdateMode();
        Expect("…tucked away: the same", _mode == Mode.Hidden && !_tucked && WindowPos() == home, $"{_mode}, at {WindowPos()}");
        _hiddenForFullscreen = false;
        UpdateMode();
        ExpectMode("…back from full screen: the dot, at home", Mode.Dot);
        await ResetAsideAsync();
        // Held but not released when full screen arrives: the press must be dropped and carrying
        // stopped.
        DragIsland(150, 80, 0.3, 0.15, false);
        _hiddenForFullscreen = true;
        UpdateMode();
        Expect("…held: it lets go, and the same", _mode == Mode.Hidden && _press == null && !_carrying && WindowPos() == home, $"{_mode}, at {WindowPos()}");
        _hiddenForFullscreen = false;
        UpdateMode();
        await ResetAsideAsync();

        double dwell = _settings.HoverOpenSeconds;
        // 0.35 s on the dot with a 0.3 s hover-open gives the clock. A press straight after must
        // carry the clock, not the dot.
        _settings.HoverOpenSeconds = 0.3;
        CursorFor(OnIsland, 0.35, false);
        ExpectMode("resting on the dot 0.3 s (as Islet ships): the date & time", Mode.Idle);
        DragIsland(-220, 140, 0.3, 0.15, true);
        Expect("…a press right after grabs the clock: it moves, as the clock", _away && _mode == Mode.Idle && Near(MovedBy, -220, 140), $"{_mode}, moved {MovedBy}");
        await ResetAsideAsync();
        CursorFor(OnIsland, 0.2, false);
        // After 0.2 s of hovering the swell is read. It must exceed 0.3, then drop to exactly 0
        // once the drag starts.
        double swelled = _dwell;
        DragIsland(-220, 140, 0.3, 0.15, true);
        Expect("pressed while the dot swells (0.2 s): the dot moves, the swell goes and nothing opens",
            swelled > 0.3 && _away && _mode == Mode.Dot && _dwell == 0, $"swelled {swelled:0.00}, {_mode}, swell {_dwell:0.00}");
        await SettleAsync();
        // One second on the dropped dot must open nothing, though it is longer than the hover-open
        // time.
        CursorFor(OnIsland, 1, false);
        ExpectMode("…and resting on it right after the drop opens nothing either", Mode.Dot);
        _settings.HoverOpenSeconds = dwell;
        await ResetAsideAsync();

        // Primary and secondary buttons are treated as swapped, and button state comes from
        // `_keysForCheck` reading the `down` set.
        _swappedForCheck = true;
        // 2: the right-hand button
        HashSet<int> down = new() { 2 };
        _keysForCheck = key => down.Contains(key);
        DragIsland(180, 90, 0.3, 0.15, false);
        // Ten 50 ms steps (0.5 s) with the right-hand button down must keep it carried.
        for (int i = 0; i < 10; i++)
        {
            _clockSkew += TimeSpan.FromMilliseconds(50);
            TrackCursor();
        }
        Expect("left-handed buttons: held with the right-hand button (the primary one there), it stays carried", _press is { Lifted: true } && _lifted && _carrying, null);
        // With no button down, eight 50 ms steps (0.4 s) must end the drag as a drop, with no
        // click.
        down.Clear();
        for (int i = 0; i < 8; i++)
        {
            _clockSkew += TimeSpan.FromMilliseconds(50);
            TrackCursor();
        }
        Expect("…let go (its release unheard): it lands where it is, without a click", _press == null && _away && !_lifted && _mode == Mode.Dot, $"{_mode}");
        _swappedForCheck = null;
        _keysForCheck = null;
        await ResetAsideAsync();

        // The real monitor's bounds and work area are read so the replacements below keep its size
        // and position.
        Native.MONITORINFOEX monitor = Native.GetMonitorInfo(_monitor);
        Rect realBounds = new(monitor.rcMonitor.Left, monitor.rcMonitor.Top, monitor.rcMonitor.Width, monitor.rcMonitor.Height);
        Rect realWork = new(monitor.rcWork.Left, monitor.rcWork.Top, monitor.rcWork.Width, monitor.rcWork.Height);
        DragIsland(-5000, 5000, 0.3, 0.15, true);
        await SettleAsync();
        Vector putAt = MovedBy;
        // A 200-DIP taskbar in device pixels; at 150% scale that is 300 px.
        double taskbar = 200 * _homeScale;
        // The bottom of the work area is cut by that height, as a taller bottom taskbar would do.
        _displayForCheck = (realBounds, new Rect(realWork.Left, realWork.Top, realWork.Width, realWork.Height - taskbar));
        // The work-area handler is fed a desktop-category preference change, standing for Windows
        // reporting the change.
        OnWorkAreaChanged(this, new UserPreferenceChangedEventArgs(UserPreferenceCategory.Desktop));
        await Task.Delay(100);
        await SettleAsync();
        Vector clear = IslandPlacement.Clamp(putAt, OffsetLimits());
        Expect("a taller taskbar arrives under it (a setting change in Windows): it moves up, just clear of it",
            OnDisplay(IslandScreenRect()) && MovedBy.Y < putAt.Y - 50 && Near(MovedBy, clear.X, clear.Y),
            $"moved {putAt} → {MovedBy}, clear at {clear}; island {IslandScreenRect()}, work area {_displayWork}");
        // The same height is moved to the left: the work area starts `taskbar` further right and
        // is that much narrower.
        _displayForCheck = (realBounds, new Rect(realWork.Left + taskbar, realWork.Top, realWork.Width - taskbar, realWork.Height));
        OnWorkAreaChanged(this, new UserPreferenceChangedEventArgs(UserPreferenceCategory.Desktop));
        await Task.Delay(100);
        await SettleAsync();
        Expect("…the taskbar moves to the left: it moves right, clear of it",
            OnDisplay(IslandScreenRect()) && MovedBy.X > putAt.X + 150 && Math.Abs(MovedBy.Y - putAt.Y) < 0.5,
            $"moved {MovedBy}; island {IslandScreenRect()}");
        // Clearing the override restores the real work area, and the island must return to its
        // put-down spot.
        _displayForCheck = null;
        OnWorkAreaChanged(this, new UserPreferenceChangedEventArgs(UserPreferenceCategory.Desktop));
        await Task.Delay(100);
        await SettleAsync();
        Expect("…the taskbar back as it was: it goes back where you put it", Near(MovedBy, putAt.X, putAt.Y), $"moved {MovedBy}, put at {putAt}");
        // The display bounds themselves shrink by 100 px while the work area stays real. That
        // counts as a display change and sends it home.
        _displayForCheck = (new Rect(realBounds.Left, realBounds.Top, realBounds.Width, realBounds.Height - 100), realWork);
        PlaceOnDisplay();
        Expect("the display itself changes (its size): it goes straight home", !_away && MovedBy.Length < 0.5 && WindowPos() == home, $"moved {MovedBy}, at {WindowPos()}");
        _displayForCheck = null;
        PlaceOnDisplay();
        DragIsland(280, 200, 0.3, 0.15, true);
        Vector where = MovedBy;
        // Notifications are switched off and back on before the frame, so `ApplySettings` runs
        // with a real change but nothing is left changed.
        bool showNotifications = _settings.ShowNotifications;
        _settings.ShowNotifications = false;
        ApplySettings();
        _settings.ShowNotifications = showNotifications;
        await NextFrameAsync();
        Expect("a setting changes while it's away (each one applies them all): it stays where you put it",
            _away && Near(MovedBy, where.X, where.Y) && WindowPos() == (home.Item1 + Px(where.X), home.Item2 + Px(where.Y)),
            $"moved {MovedBy}, at {WindowPos()}");
        await ResetAsideAsync();

        (Rect, Rect) smaller = (new Rect(realBounds.Left, realBounds.Top, realBounds.Width, realBounds.Height - 100), realWork);
        _settings.Style = IslandStyle.Notch;
        _settings.SleepWhenIdle = false;
        _asleep = false;
        UpdateMode();
        await SettleAsync();
        DragIsland(200, 120, 0.3, 0.15, true);
        await SettleAsync();
        _comeBackTimer.Stop();
        _displayForCheck = smaller;
        PlaceOnDisplay();
        Expect("Notch style, moved aside, and the display changes: home, it hangs from the edge again",
            !_away && _t.Target == 0 && _y.Target == 0, $"{(_away ? "still away, " : "")}t {_t.Target} y {_y.Target}");
        _displayForCheck = null;
        PlaceOnDisplay();
        _settings.Style = IslandStyle.Pill;
        _settings.SleepWhenIdle = true;
        await ResetAsideAsync();

        // The light is measured again with glow and rim zeroed, reusing the saved locals.
        glow = _settings.GlowIntensity;
        rim = _settings.RimWidth;
        _settings.GlowIntensity = 0;
        _settings.RimWidth = 0;
        ApplyShape();
        double lightAtRest = GlowHost.Opacity;
        // A held drag, not released, so `lightCarried` is the carried brightness when the display
        // changes.
        DragIsland(150, 80, 0.3, 0.15, false);
        double lightCarried = GlowHost.Opacity;
        _displayForCheck = smaller;
        PlaceOnDisplay();
        // After the change the press is gone, the size is back to 14 DIPs, and the light matches
        // its at-rest value within 0.01. The carried light must have been at least 0.1 brighter.
        Expect("…the display changes while it's carried: it's let go, at home, no longer bigger or brighter",
            _press == null && !_lifted && !_away && Math.Abs(_w.Target - 14) < 0.01 && lightCarried > lightAtRest + 0.1 && Math.Abs(GlowHost.Opacity - lightAtRest) < 0.01,
            $"{(_press == null ? "" : "still held, ")}{_w.Target:0} wide, light {lightAtRest:0.00} at rest, {lightCarried:0.00} carried, now {GlowHost.Opacity:0.00}");
        _displayForCheck = null;
        PlaceOnDisplay();
        _settings.GlowIntensity = glow;
        _settings.RimWidth = rim;
        ApplyShape();
        await ResetAsideAsync();

        // A 48-DIP top taskbar in whole device pixels; at 125% that is 60 px.
        double topTaskbar = Math.Round(48 * _homeScale);
        // The work area starts below that taskbar across the full width of the display.
        _displayForCheck = (realBounds, new Rect(realBounds.Left, realBounds.Top + topTaskbar, realBounds.Width, realBounds.Height - topTaskbar));
        PlaceOnDisplay();
        await ResetAsideAsync();
        // Held and dragged 200 DIPs left along the top, then read before release. It must stay
        // under the cursor with no vertical jump.
        DragIsland(-200, 0, 0.3, 0.15, false);
        Vector alongTop = MovedBy;
        ReleaseIsland();
        // `_tucked` is read right after the release, before settling, so a brief tuck would still
        // be caught.
        bool tuckedThen = _tucked;
        await SettleAsync();
        _comeBackTimer.Stop();
        // The top limit here is the offset just below the top taskbar.
        double belowTaskbar = OffsetLimits().Item1.Y;
        Expect("a taskbar at the top: held at home and dragged along the top, it stays under the cursor (it doesn't jump down)", Near(alongTop, -200, 0), $"moved {alongTop}");
        Expect("…let go, it isn't tucked away: it settles just below the taskbar", !tuckedThen && _away && Near(MovedBy, -200, belowTaskbar),
            tuckedThen ? "tucked away" : $"moved {MovedBy}, below the taskbar at {belowTaskbar:0.#}");
        await ResetAsideAsync();
        // A 15-DIP drag down from home is short enough to dock back rather than stay away.
        DragIsland(0, 15, 0.3, 0.15, true);
        bool tuckedNow = _tucked;
        await SettleAsync();
        Expect("…a short drag down from home: it docks back home", !tuckedNow && !_away && MovedBy.Length < 0.5, tuckedNow ? "tucked away" : $"moved {MovedBy}");
        DragIsland(0, -140, 0.08, 0, true);
        Expect("…flicked up from home: it tucks away", _tucked, null);
        _displayForCheck = null;
        PlaceOnDisplay();
        await ResetAsideAsync();

        // With drag-aside off, a press acts as a click and opens the date & time; nothing moves.
        _settings.DragAside = false;
        DragIsland(200, 100, 0.3, 0.15, true);
        Expect("dragging off: the dot answers on the press and doesn't move", !_away && _mode == Mode.Idle, $"{_mode}");
        Sleep();
        await SettleAsync();
        _settings.DragAside = true;
        // Moved aside while the setting is on, then switched off. Once the cursor leaves, it must
        // head home.
        DragIsland(200, 100, 0.3, 0.15, true);
        _settings.DragAside = false;
        CursorFor(OffIsland, 0.1, false);
        Expect("switched off while it's away: it comes home once you're done with it", _returning, null);
        _settings.DragAside = true;
        await SettleAsync();
        Expect("…home", !_away, null);
        await ResetAsideAsync();

        Expand(IslandTab.Settings);
        // The Island section of Settings is opened and laid out before its elements are measured.
        _vm.Settings.Section = "Island";
        await SettleAsync();
        var page = ExpandedLayer.SettingsTab;
        List<FrameworkElement> timings = page.IslandTimings.Children.OfType<FrameworkElement>().ToList();
        FrameworkElement switchRight = page.IslandSwitches.Children.OfType<FrameworkElement>().ElementAt(1);
        // The X of an element's top-left corner in the settings page's coordinates, used to
        // compare columns.
        double LeftOf(FrameworkElement element) => element.TransformToAncestor(page).Transform(new Point()).X;
        // Four timing cells are expected, 52 DIPs in all, with cells 1 and 3 (the right column)
        // lined up with the second switch.
        Expect("Settings › Island: the timings two to a row (\"Drag it out of the way\" and \"Comes back after\" among them), as tall as the two rows they replaced, the right column lined up with the switches above",
            timings.Count == 4 && Math.Abs(page.IslandTimings.ActualHeight - 52) < 0.5
            && Math.Abs(LeftOf(timings[1]) - LeftOf(switchRight)) < 0.5 && Math.Abs(LeftOf(timings[3]) - LeftOf(switchRight)) < 0.5,
            $"{timings.Count} cells, {page.IslandTimings.ActualHeight:0} tall; the right column at {LeftOf(timings[1]):0} and {LeftOf(timings[3]):0}, the switches' at {LeftOf(switchRight):0}");
        // The checks below index cells 1 and 3, so they run only when there are four cells.
        if (timings.Count == 4)
        {
            // Notifications are turned off while the toggles are flipped, and the dimmed opacities
            // are read while the options are off.
            bool notifications = _settings.ShowNotifications;
            _settings.ShowNotifications = false;
            _vm.Settings.DragAside = false;
            _vm.Settings.HoverToOpen = false;
            double comeBackOff = timings[3].Opacity;
            double restOff = timings[1].Opacity;
            _vm.Settings.DragAside = true;
            _vm.Settings.HoverToOpen = true;
            _settings.ShowNotifications = notifications;
            Expect("…\"Drag it out of the way\" or \"Rest on the dot\" off: the time that goes with it is dimmed, and bright again when it's on",
                comeBackOff < 0.5 && restOff < 0.5 && timings[3].Opacity > 0.6 && timings[1].Opacity > 0.6,
                $"Comes back after at {comeBackOff:0.00} off, {timings[3].Opacity:0.00} on; Open after resting at {restOff:0.00} off, {timings[1].Opacity:0.00} on");
            // The slider inside the fourth cell, which sets the time away.
            PillSlider slider = ((Panel)timings[3]).Children.OfType<PillSlider>().First();

            // Turns the wheel over the slider: the given delta, so many times.
            void Wheel(int delta, int times)
            {
                for (int i = 0; i < times; i++)
                {
                    // Each wheel event is raised directly on the slider with the given delta.
                    slider.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta) { RoutedEvent = UIElement.MouseWheelEvent });
                }
            }

            // Scroll-to-change-volume and scroll gestures are saved and turned off for the wheel
            // test, then restored after it.
            bool scrollVolume = _settings.ScrollToChangeVolume, scrollGestures = _settings.ScrollGestures;
            _settings.ScrollToChangeVolume = false;
            _settings.ScrollGestures = false;
            // A delay of 0 is the shortest; the expectation requires that to be 3 s.
            _vm.Settings.ComeBackDelay = 0;
            double shortest = _settings.ComeBackSeconds;
            // Six events of 120, six notches of a mouse wheel: 720 in all.
            Wheel(120, 6);
            double sixNotches = _settings.ComeBackSeconds;
            _vm.Settings.ComeBackDelay = 0;
            // Reset to the shortest, then 36 events of 20. That is the same 720 in the smaller
            // steps a touchpad sends.
            Wheel(20, 36);
            double touchpad = _settings.ComeBackSeconds;
            // The slider is set back to the saved time. This inverts seconds = 3 + 57·d², the
            // mapping the expectation relies on; for 30 s, d = √(27/57) ≈ 0.688.
            _vm.Settings.ComeBackDelay = Math.Sqrt((back - 3) / 57);
            _settings.ScrollToChangeVolume = scrollVolume;
            _settings.ScrollGestures = scrollGestures;
            Expect($"…\"Comes back after\" at its shortest ({shortest:0} s): six notches of the wheel turn it up, and so do a touchpad's smaller nudges",
                shortest == 3 && sixNotches >= 5 && touchpad >= 5 && _settings.ComeBackSeconds == back,
                $"{shortest:0} s; six notches: {sixNotches:0} s; a touchpad: {touchpad:0} s; back to {_settings.ComeBackSeconds:0} s");
        }
        Collapse();
        await ResetAsideAsync();

        PressIsland();
        Native.POINT grabbed = _simCursor.Value;

        // So many reports of the mouse while it's carried, each a little further along.
        void Carry(int reports)
        {
            // Each report moves the held cursor to `grabbed` + `Px(10)` + (i mod 100). Positions
            // keep changing while staying past the lift threshold.
            for (int i = 1; i <= reports; i++)
            {
                MoveHeld(new Native.POINT(grabbed.X + Px(10) + i % 100, grabbed.Y));
            }
        }

        // The first 220 reports are left out of the measurement, so the 200 counted ones show the
        // steady cost per report.
        Carry(220);
        // The measurement counts bytes allocated on this thread during the 200 reports; under 1000
        // bytes in all passes.
        long made = GC.GetAllocatedBytesForCurrentThread();
        Carry(200);
        made = GC.GetAllocatedBytesForCurrentThread() - made;
        Info($"carried, 200 reports of the mouse: {made} bytes made");
        Expect("carried, 200 reports of the mouse (a 1000 Hz mouse) make no garbage", _lifted && made < 1000, $"{made} bytes");
        ReleaseIsland();
        await ResetAsideAsync();

        PressIsland();
        Native.POINT from = _simCursor.Value;
        MoveHeld(new Native.POINT(from.X + Px(10), from.Y));
        // The watcher thread fills this queue with the window's left edge as Windows reports it.
        ConcurrentQueue<int> lefts = new();
        CancellationTokenSource stop = new();
        try
        {
            // The handle is copied into a local for the watcher thread to read.
            var hwnd = _hwnd;
            // The background thread polls `GetWindowRect` continuously, yielding with `Sleep(0)`
            // between reads, until `stop` is cancelled.
            Thread watcher = new(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    if (Native.GetWindowRect(hwnd, out var rect))
                    {
                        lefts.Enqueue(rect.Left);
                    }
                    Thread.Sleep(0);
                }
            }) { IsBackground = true };
            watcher.Start();
            HashSet<TimeSpan> frames = new();
            EventHandler countFrame = (_, e) => frames.Add(((RenderingEventArgs)e).RenderingTime);
            CompositionTarget.Rendering += countFrame;
            // Any opacity animation on `Root` is removed so the direct opacity writes below take
            // effect.
            Root.BeginAnimation(UIElement.OpacityProperty, null);
            int moves = _windowMoves;
            // Fifty frames, each with 16 mouse reports, like a fast mouse reporting many times per
            // frame.
            for (int f = 0; f < 50; f++)
            {
                for (int report = 1; report <= 16; report++)
                {
                    // X grows by one pixel per report (f·16 + report), so the window should only
                    // ever move right.
                    MoveHeld(new Native.POINT(from.X + Px(10) + f * 16 + report, from.Y));
                }
                // Alternating opacity between 0.999 and 1 changes what WPF draws each frame while
                // the window is being moved.
                Root.Opacity = f % 2 == 0 ? 0.999 : 1;
                await NextFrameAsync();
            }
            await NextFrameAsync();
            CompositionTarget.Rendering -= countFrame;
            // The watcher is cancelled and joined before its readings are copied, so the array is
            // complete.
            stop.Cancel();
            watcher.Join();
            Root.Opacity = 1;
            moves = _windowMoves - moves;
            int[] seen = lefts.ToArray();
            // Counts readings where the left edge decreased. Since the cursor only moves right,
            // any decrease is the window jumping back.
            int jumpsBack = Enumerable.Range(1, Math.Max(0, seen.Length - 1)).Count(i => seen[i] < seen[i - 1]);
            Info($"carried for real: {moves} window moves in {frames.Count} frames; {seen.Length} readings of where Windows had it, "
                + $"{seen.Distinct().Count()} different places, from {(seen.Length != 0 ? seen[0] : 0)} to {(seen.Length == 0 ? 0 : seen[^1])}");
            // At least 30 moves, but at most one per counted frame plus one.
            Expect("carried for real, 16 reports of the mouse a frame: the window moves once a frame, no more",
                moves >= 30 && moves <= frames.Count + 1, $"{moves} moves in {frames.Count} frames");
            // More than 100 readings are required so "no jumps back" rests on enough samples.
            Expect("…and never jumps back to where it was, whatever WPF draws meanwhile (Windows' own record of it, read all the time)",
                seen.Length > 100 && jumpsBack == 0, $"{jumpsBack} jumps back in {seen.Length} readings");
            ReleaseIsland();
            await ResetAsideAsync();
            await ExpectQuietAsync("after moving it around");
        }
        finally
        {
            // `stop` is disposed whether or not the checks above throw; in the normal path the
            // watcher has already been cancelled and joined.
            stop.Dispose();
        }
    }
}
