using System.Windows;
using System.Windows.Input;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

public partial class IslandWindow : Window
{
    /// <summary>
    /// Hover to open: when the cursor sits still over the resting island for the set time,
    /// the island advances from rest.
    /// </summary>
    private void TrackDwell(Interop.Native.POINT p, DateTime now, bool buttonDown)
    {
        // Dwell only counts while nothing else claims the island: no button held, no press
        // underway, not held open, and the cursor within 6 DIPs of its bounds.
        var still = _settings.HoverToOpen
            && _mode is Mode.Dot or Mode.Bubble
            && !buttonDown && !_vm.IsHeldOpen && _press == null && !_noDwellUntilLeave
            && IsPointOverIsland(p, 6);
        if (!still)
        {
            // Leaving resets the dwell fully, so coming back starts the wait again from zero.
            if (_dwellSince is not null) { _dwellSince = null; SetDwell(0); }
            return;
        }
        _dwellSince ??= now;
        // The setting is kept between 0.3 and 3 seconds; with 1.5 s, a cursor still for 0.75 s
        // shows a fraction of 0.5.
        var seconds = Math.Clamp(_settings.HoverOpenSeconds, 0.3, 3);
        var fraction = (now - _dwellSince.Value).TotalSeconds / seconds;
        // Below 1 only the progress is shown; the island advances once the fraction reaches 1.
        if (fraction < 1) { SetDwell(fraction); return; }
        // Long enough: reset and advance once.
        _dwellSince = null;
        SetDwell(0);
        AdvanceFromRest();
    }

    private void AdvanceFromRest()
    {
        // A bubble that carries a notification opens as its banner; anything else only glances,
        // where a click wakes it fully.
        if (_mode == Mode.Bubble && _bubbleIsNotification) ShowBanner(); else Glance();
    }
    private void AdvanceFromClick()
    {
        if (_mode == Mode.Bubble && _bubbleIsNotification) ShowBanner(); else Wake();
    }

    /// <summary>
    /// Makes the whole window transparent to hit-testing so clicks land on whatever is
    /// underneath, or turns that off again.
    /// </summary>
    private void SetClickThrough(bool enable)
    {
        // Skipping an unchanged state avoids rewriting the extended style on every call.
        if (enable == _clickThrough) return;
        _clickThrough = enable;
        // Only the transparent flag is toggled; the other extended style bits are read back and
        // kept.
        long style = Interop.Native.GetWindowLongPtr(_hwnd, Interop.Native.GWL_EXSTYLE);
        style = enable ? style | Interop.Native.WS_EX_TRANSPARENT
                       : style & ~Interop.Native.WS_EX_TRANSPARENT;
        Interop.Native.SetWindowLongPtr(_hwnd, Interop.Native.GWL_EXSTYLE, new IntPtr(style));
    }

    private Rect IslandScreenRect()
    {
        // A hidden or not yet measured island has no area, so nothing counts as over it.
        if (!IsVisible || IslandHost.ActualWidth <= 0) return Rect.Empty;
        var tl = IslandHost.PointToScreen(new Point(0, 0));
        var br = IslandHost.PointToScreen(new Point(IslandHost.ActualWidth, IslandHost.ActualHeight));
        // PointToScreen yields device pixels, matching the cursor position it is compared with.
        return new Rect(tl, br);   // physical pixels
    }

    private bool IsPointOverIsland(Interop.Native.POINT p, double margin)
    {
        var r = IslandScreenRect();
        if (r.IsEmpty) return false;
        // DIPs → physical pixels
        var s = Interop.Native.GetMonitorScale(_monitor) * margin;
        return p.X >= r.Left - s && p.X <= r.Right + s && p.Y >= r.Top - s && p.Y <= r.Bottom + s;
    }

    // ---- interaction ------------------------------------------------------

    private void OnIslandMouseDown(object sender, MouseButtonEventArgs e)
    {
        _suppressNextUp = false;
        if (_expanded) return;

        // A single click during the intro skips it; a double-click expands straight away.
        var count = _justDragged ? 1 : e.ClickCount;
        _justDragged = false;
        // Capture is taken so the matching mouse-up comes back here and is swallowed by the
        // suppress flag.
        if (_intro is not null && count < 2)
        {
            _suppressNextUp = true;
            if (!_offscreen) IslandHost.CaptureMouse();
            EndIntro(IntroEnd.Skipped);
            e.Handled = true;
            return;
        }

        // A double-click on a notification bubble or banner opens straight to the alerts tab.
        if (count >= 2)
        {
            LetGoUnseen();
            _suppressNextUp = true;
            Expand(_bubbleIsNotification && _mode is Mode.Bubble or Mode.Notification
                ? IslandTab.Alerts : null);
            e.Handled = true;
            return;
        }

        var resting = _mode is Mode.Dot or Mode.Bubble or Mode.Lyrics;

        // When the island can be dragged aside, the decision waits for mouse-up: a lift puts it
        // down, a short click advances.
        if (CanDragAside)
        {
            if (resting) { _dwellSince = null; SetDwell(0); }
            BeginPress(CursorPoint(), Now);
            e.Handled = true;
        }
        else if (resting)
        {
            // Without drag aside the island advances on the press, and the release that follows is
            // swallowed.
            _suppressNextUp = true;
            _dwellSince = null; SetDwell(0);
            AdvanceFromClick();
            e.Handled = true;
        }
    }

    private void OnIslandMouseUp(object sender, MouseButtonEventArgs e)
    {
        var press = TakePress();
        if (press is not null)
        {
            // A press that was lifted is put down; a short click on a resting island advances it.
            e.Handled = true;
            // A lifted press ends as a put-down, never as a click.
            if (press.Lifted) { PutDown(press, CursorPoint(), Now); return; }
            if (_expanded) return;
            if (_mode is Mode.Dot or Mode.Bubble or Mode.Lyrics)
            {
                AdvanceFromClick();
                return;
            }
        }
        else if (_suppressNextUp)
        {
            _suppressNextUp = false;
            if (IslandHost.IsMouseCaptured) IslandHost.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        if (_expanded) return;

        // Clicking a banner opens its notification and then dismisses it.
        if (_mode == Mode.Notification)
        {
            _vm.OpenBannerNotification();
            DismissBanner();
            e.Handled = true;
            return;
        }

        Expand(null);
        e.Handled = true;
    }

    /// <summary>
    /// Scrolling over the island turns the volume up and down; with Shift it changes the
    /// brightness, with Ctrl the volume of the app that's playing.
    /// </summary>
    private void OnIslandWheel(object sender, MouseWheelEventArgs e)
    {
        if (_intro is not null) EndIntro(IntroEnd.Skipped);
        // One standard wheel notch is 120 units, so one notch changes brightness or app volume by
        // 0.04 and system volume by 0.02.
        var notches = e.Delta / 120d;
        // Shift + scroll: brightness.
        if (_settings.ScrollGestures && (GetAsyncKeyState(0x10) & 0x8000) != 0 && _vm.Controls.HasBrightness)
        {
            _vm.Controls.Brightness += notches * 0.04;
            ShowHud(ViewModels.HudKind.Brightness, "", "", 1.6);
            e.Handled = true;
            return;
        }
        // Ctrl + scroll: the volume of the app that's playing.
        if (_settings.ScrollGestures && (GetAsyncKeyState(0x11) & 0x8000) != 0)
        {
            var app = _vm.Controls.Mixer.FindApp(_vm.Snapshot?.SourceAppId);
            if (app is not null)
            {
                app.Volume += notches * 0.04;
                _vm.HudApp = app;
                ShowHud(ViewModels.HudKind.AppVolume, "", "", 1.6);
                e.Handled = true;
                return;
            }
        }
        if (!_settings.ScrollToChangeVolume) return;
        _audio.Nudge((float)(e.Delta / 120d * 0.02));
        e.Handled = true;
    }

    // ---- drag and drop ----------------------------------------------------

    // A file goes to the shelf, text dragged out of another app goes to a note, and nothing
    // else is taken.

    private static bool HasFiles(DragEventArgs e) => e.Data.GetDataPresent(DataFormats.FileDrop);
    /// <summary>
    /// Text is taken only when no files come with it, so a drag that carries both goes to the
    /// shelf.
    /// </summary>
    private static bool HasText(DragEventArgs e) =>
        !HasFiles(e) && e.Data.GetDataPresent(DataFormats.UnicodeText);

    /// <summary>A drag of our own is never taken as a drop.</summary>
    private bool CanTake(DragEventArgs e) => !_vm.IsDraggingOut && (HasFiles(e) || HasText(e));

    private void OnIslandDragEnter(object sender, DragEventArgs e)
    {
        if (!CanTake(e)) { e.Effects = DragDropEffects.None; e.Handled = true; return; }
        _dragLeaveTimer.Stop();
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        // Drag enter can fire again as the cursor crosses child elements; the mode is set up only
        // once per drag.
        if (_dragOver) return;
        StopReturning();   // a drag and a restless glance don't mix

        _dragOver = true;
        _asleep = false;
        _vm.IsDropTarget = true;
        // Notes for text, the shelf for files, so the island opens to where the drop will go.
        _vm.ActiveTab = HasText(e) ? IslandTab.Notes : IslandTab.Shelf;
        // The HUD, bubble and banner are cleared so the drop target view takes over the mode.
        _hudActive = false;
        _bubbleActive = false;
        _bannerActive = false;
        UpdateMode();
    }

    private void OnIslandDragOver(object sender, DragEventArgs e)
    {
        e.Effects = CanTake(e) ? DragDropEffects.Copy : DragDropEffects.None;
        _dragLeaveTimer.Stop();
        e.Handled = true;
    }

    private void OnIslandDragLeave(object sender, DragEventArgs e)
    {
        // Leaving is delayed by a timer because drag over or drop on a child stops it; only a real
        // leave lets it run out.
        _dragLeaveTimer.Start();
    }

    private void OnIslandDrop(object sender, DragEventArgs e)
    {
        _dragLeaveTimer.Stop();
        e.Handled = true;
        if (_vm.IsDraggingOut) return;   // a drag of our own isn't a drop

        // Text that is blank after trimming isn't made into a note, and the drop then checks for
        // files.
        if (HasText(e) && e.Data.GetData(DataFormats.UnicodeText) is string text
            && text.Trim().Length > 0)
        {
            _dragOver = false;
            _vm.IsDropTarget = false;
            Expand(IslandTab.Notes);
            _vm.Notes.NewNote(text.Trim());
            return;
        }
        // Anything that isn't a file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        _vm.AddToShelf(paths);
        _dragOver = false;
        _vm.IsDropTarget = false;
        Expand(IslandTab.Shelf);
    }
}
