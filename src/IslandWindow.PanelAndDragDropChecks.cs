using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WindowsNotch.Animation;
using WindowsNotch.Controls;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
 
namespace WindowsNotch;
 
public partial class IslandWindow : Window
{
    /// <summary>
    /// Walks every expanded page and checks height, clipping, settings, background options, sliders
    /// and the mixer; it starts from the dot and must end there.
    /// </summary>
    private async Task CheckPanelAsync()
    {
        Section("The full panel: every page");
        Expand(IslandTab.Home);
        // Each page sets its own height, and in no case is a control cut off.
        foreach (var (tab, height) in new[] { (IslandTab.Home, 214), (IslandTab.Shelf, 214),
            (IslandTab.Notes, 316), (IslandTab.Controls, 244), (IslandTab.Usage, 268),
            (IslandTab.Alerts, 252), (IslandTab.Settings, 372) })
        {
            // The height target is checked right away, before settling, so the page must set its
            // height when the tab changes and not after layout.
            _vm.ActiveTab = tab; ExpectHeight(tab.ToString(), height);
            // ExpectNothingCut measures real layout, so the panel has to reach its height first.
            await SettleAsync();
            ExpectNothingCut(tab.ToString());
        }

        // The lock-in switch: ticked, the Focus page grows to make room, and goes back when
        // the switch goes.
        _vm.LockIn.ShowLockIn = false; _vm.ActiveTab = IslandTab.Focus;
        // FocusHeight is used as a named value; the lock-in and timer heights below are fixed
        // numbers measured against it.
        ExpectHeight("Focus: the timer", FocusHeight);
        await SettleAsync();
        ExpectNothingCut("Focus: the timer");
        _vm.LockIn.ShowLockIn = true;
        ExpectHeight("Focus: choosing what a lock-in keeps away", 284);
        await ExpectSettledAsync("lock-in setup");
        // While a timer runs the page is one line taller.
        _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(15.5));
        // A running timer adds one line, 20 pixels: 284 plus 20 gives 304.
        ExpectHeight("Focus: choosing a lock-in while a focus timer runs (one more line)", 304);
        await ExpectSettledAsync("lock-in setup, timer running");
        // Stopping the timer must take the extra line away at once, even while the lock-in setup
        // is still showing.
        _vm.Timer.Stop(); ExpectHeight("…the timer stops: one line shorter again", 284);
        _vm.LockIn.ShowLockIn = false; ExpectHeight("Focus: back to the timer", FocusHeight);

        // The Settings page: ten switches in five rows.
        _vm.ActiveTab = IslandTab.Settings; _vm.Settings.Section = "Island";
        // The Island section is checked at 356 here, while the Settings tab alone was 372 in the
        // page loop.
        await ExpectSettingsPageAsync("Island", 356);
        var islandSwitches = ExpandedLayer.SettingsTab.IslandSwitches;
        var visible = islandSwitches.Children.OfType<FrameworkElement>().Count(c => c.Visibility == Visibility.Visible);
        // Ten visible switches in two columns make five rows of 26 pixels, so the panel is 130
        // tall. The half-pixel tolerance absorbs layout rounding.
        Expect("Settings › Island: ten switches in five rows, the intro's beside Start with Windows (Update automatically is in the footer)",
            visible == 10 && Math.Abs(islandSwitches.ActualHeight - 5 * 26) < 0.5,
            $"{visible} switches, {islandSwitches.ActualHeight:0} tall");

        // "Update automatically" stays put whatever the version button says, and the footer
        // fits in every state.
        var link = ExpandedLayer.SettingsTab.AutoUpdateRow;
        // Records the row's left edge in each updater state. Only the spread between the largest
        // and smallest value is checked, not the values themselves.
        var widths = new List<(UpdateState State, double Left)>();
        var cutOff = new List<string>();
        bool stayed = true;
        foreach (var (state, version) in new (UpdateState, string?)[] { (UpdateState.UpToDate, null), (UpdateState.Checking, null),
                     (UpdateState.Downloading, null), (UpdateState.Ready, "1.0.5") })
        {
            // Fakes each updater state with its version text, so the footer's widest button label
            // is measured too.
            _vm.Settings.UpdaterForChecks = (state, version);
            // TranslatePoint and FindCutOff read the layout, so layout has to be updated after
            // each state change.
            UpdateLayout();
            stayed &= link.IsVisible;
            widths.Add((state, link.TranslatePoint(new Point(), ExpandedLayer.SettingsTab).X));
            cutOff.AddRange(FindCutOff().Select(c => $"{state}: {c}"));
        }
        // Clears the fake updater state so later pages see the real one.
        _vm.Settings.UpdaterForChecks = null;
        Expect("Settings › Island, as an installed copy: Update automatically stays put whatever the version button says",
            stayed && widths.Max(s => s.Left) - widths.Min(s => s.Left) < 0.5,
            (stayed ? "" : "not shown; ") + string.Join(", ", widths.Select(s => $"{s.State} at {s.Left:0}")));
        Expect("…and the footer fits each time: nothing is cut off", cutOff.Count == 0, string.Join("; ", cutOff.Take(4)));

        // The background page, for every kind of wallpaper and for Live in your own colours.
        foreach (var (label, id, custom, height) in new (string, string, bool, int)[] {
                     ("None", "none", false, 214), ("Live", "live", false, 372), ("Live in your colours", "live", true, 372), ("a picture", "aurora", false, 372) })
        {
            // None is expected to shrink the page to 214. Live, Live in custom colours and a
            // picture each show their options at 372.
            _settings.Wallpaper = id; _settings.Live.ColorSource = custom ? "custom" : "glow";
            ApplyBackdrop(); _vm.Settings.RefreshBackground();
            _vm.ActiveTab = IslandTab.Settings; _vm.Settings.Section = "Background"; UpdateMode();
            await ExpectSettingsPageAsync("Background, " + label, height);
        }

        // The Live tile is drawn again when the Live look is set from outside the page.
        var live = _vm.Settings.Wallpapers.First(w => w.IsLive);
        var shown = live.Thumb;
        // A Live look that differs from the default, so the redrawn thumbnail has to differ in its
        // pixels, not only be a new object.
        _settings.Live = new LiveLook { ColorSource = "custom", Colors = new() { "#FF7838", "#FF3C78", "#8C3CC8" }, Lights = 6 };
        _vm.Settings.RefreshBackground();
        var moved = live.Thumb;
        // Puts the default look back. The tile must match the first thumbnail pixel for pixel
        // again, which shows the redraw depends on the look.
        _settings.Live = new LiveLook();
        _vm.Settings.RefreshBackground();
        Expect("Settings › Background: the Live tile follows a Live look set from outside the page",
            !ReferenceEquals(moved, shown) && !SamePixels(moved, shown) && SamePixels(live.Thumb, shown),
            ReferenceEquals(moved, shown) ? "not drawn again" : SamePixels(live.Thumb, shown) ? "" : "not back to the look as it was");

        // Holding a slider fades the backings by their own opacity; letting go brings them back.
        var page = ExpandedLayer.SettingsTab;
        var glass = page.Glass.Where(g => g.IsVisible).ToList();
        var slider = FirstVisible<PillSlider>(page.BackgroundSection);
        double held = -1, letGo = -1;
        string animated = "";
        if (glass.Count > 0 && slider != null)
        {
            // Raises the routed events the slider listens for directly, so no real mouse or
            // capture is needed.
            slider.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                { RoutedEvent = Mouse.PreviewMouseDownEvent });
            // Waits one fade length before reading opacity, so the fade-out has finished.
            await Task.Delay(300);
            held = glass.Max(g => g.Opacity);
            animated = AnimatedBrush(page);
            slider.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = Mouse.LostMouseCaptureEvent });
            await Task.Delay(400);
            letGo = glass.Min(g => g.Opacity);
        }
        // Three backings are expected on this page. Below 0.2 counts as faded and above 0.75 as
        // back.
        Expect("Settings › Background: holding a slider fades the backing of every tile on show, letting go brings them back",
            glass.Count == 3 && held >= 0 && held < 0.2 && letGo > 0.75,
            slider == null ? "no slider" : $"{glass.Count} backings on show; {held:0.00} held, {letGo:0.00} let go");
        // The fade must go through each element's Opacity. AnimatedBrush lists any brush found
        // animating, and an empty result passes.
        Expect("…by their own opacity: no brush is animated",
            glass.Count > 0 && animated.Length == 0, animated);

        // A wheel notch, then a held press: the backings stay clear until the press lets go.
        double rolled = -1, dragged = -1;
        if (glass.Count > 0 && slider != null)
        {
            // 120 is one standard wheel notch.
            slider.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
                { RoutedEvent = Mouse.PreviewMouseWheelEvent });
            slider.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                { RoutedEvent = Mouse.PreviewMouseDownEvent });
            // Waits a full second after the wheel so any delay tied to the wheel has run out. The
            // held press alone must keep the backings clear.
            await Task.Delay(1000);
            rolled = glass.Max(g => g.Opacity);
            slider.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = Mouse.LostMouseCaptureEvent });
            await Task.Delay(400);
            dragged = glass.Min(g => g.Opacity);
        }
        Expect("…scrolling one, then holding one: they stay clear until you let go",
            rolled >= 0 && rolled < 0.2 && dragged > 0.75,
            $"{rolled:0.00} still holding a second later, {dragged:0.00} let go");

        // The framer: nothing to drag while the picture is shown whole, a drag pans it once zoomed in.
        var framer = ExpandedLayer.SettingsTab.Framer;
        // LookFor is read back separately below, after the framer has written to the look.
        var picture = _settings.EditLook("aurora");               // same object the page edits; what the framer writes through
        picture.FocusX = 0.2; picture.FocusY = 0.8;
        _vm.Settings.RefreshBackground(); UpdateLayout();
        // With the picture shown whole there is no room to pan, so the drag must leave the 0.2 ×
        // 0.8 focus as it was.
        framer.MoveTo(new Point(1, 1));                            // a drag over a picture shown whole
        Expect("Settings › Background › a picture shown whole: nothing to drag until it's zoomed in, and the spot chosen stays",
            !framer.CanMove && framer.Cursor == Cursors.Arrow
                && ExpandedLayer.SettingsTab.FramerCaption.Text == "Zoom in to choose what shows."
                && picture.FocusX == 0.2 && picture.FocusY == 0.8,
            $"{(framer.CanMove ? "can move" : "can't move")}, cursor {framer.Cursor}, \"{ExpandedLayer.SettingsTab.FramerCaption.Text}\", spot {picture.FocusX:0.##} × {picture.FocusY:0.##}");
        // A zoom of 2/3 shows two-thirds of the picture, the 2× named in the check below.
        _vm.Settings.PictureZoom = 2.0 / 3.0;
        UpdateLayout();
        // Once zoomed, the drag to (1,1) is expected to move the focus to about 0 × 0.
        framer.MoveTo(new Point(1, 1));                            // the same drag, now the panning
        var after = _settings.LookFor("aurora");
        Expect("…zoomed in 2×: a drag moves it",
            framer.CanMove && framer.Cursor == Cursors.SizeAll
                && ExpandedLayer.SettingsTab.FramerCaption.Text == "Drag to choose the part that shows."
                && after.FocusX < 0.01 && after.FocusY < 0.01,
            $"{(framer.CanMove ? "can move" : "can't move")}, cursor {framer.Cursor}, \"{ExpandedLayer.SettingsTab.FramerCaption.Text}\", spot {after.FocusX:0.##} × {after.FocusY:0.##}");
        // Drops the edited picture looks so later checks start from the defaults.
        _settings.PictureLooks.Clear();

        // Live's Lights slider follows the mouse wheel, one light per notch.
        _settings.Wallpaper = "live";
        // A fresh LiveLook starts at four lights, the starting count the wheel check below
        // expects.
        _settings.Live = new LiveLook();
        ApplyBackdrop(); _vm.Settings.RefreshBackground(); UpdateLayout();
        var lights = SliderFor(page.BackgroundSection, "LiveLights");
        int rising = -1, fell = -1;
        if (lights != null)
        {
            WheelOn(lights, 120); rising = _settings.Live.Lights;      // four lights at rest, five after one notch
            WheelOn(lights, -120); WheelOn(lights, -120); fell = _settings.Live.Lights;  // three after two down
        }
        Expect("Settings › Background › Live: a notch of the wheel on Lights adds a light, two notches back take two away",
            rising == 5 && fell == 3, lights == null ? "no Lights slider" : $"4 → {rising} → {fell}");

        // A picture you added from its file; then that file gone from disk.
        var yours = Path.Combine(_checkFolder, "your-picture.png");
        SavePng(DemoArt.Create(), yours);
        _settings.CustomWallpaperPath = yours;
        _settings.Wallpaper = "custom";
        ApplyBackdrop(); _vm.Settings.RefreshWallpaperChoices(); UpdateMode();
        await ExpectSettingsPageAsync("Background, your picture", 372);

        // Collapsing first means the file is deleted while the page is closed. Expand rebuilds the
        // page and has to find the file gone.
        Collapse();
        System.IO.File.Delete(yours);
        Expand(IslandTab.Settings);
        // A missing custom file must be treated as None, with the smaller height of 214.
        await ExpectSettingsPageAsync("Background, your picture gone from disk: as None", 214);
        var tiles = _vm.Settings.Wallpapers;
        string Tiles() => string.Join(" ", tiles.Where(w => w.IsSelected || w.Id == "custom").Select(w => w.Id));
        Expect("…its tile goes, None is ringed and the island lets go of the picture",
            !tiles.Any(t => t.Id == "custom")
            && tiles.SingleOrDefault(t => t.IsSelected)?.Id == "none" && BackdropImage.Fill == null,
            "tiles " + Tiles() + "; background " + (BackdropImage.Fill == null ? "gone" : "still there"));

        SavePng(DemoArt.Create(), yours);
        // Section changes to another section and back, so the Background page is built again and
        // notices the file has returned.
        _vm.Settings.Section = "Island";               // something else open, so the page is built again
        _vm.Settings.Section = "Background";
        await ExpectSettingsPageAsync("Background, your picture back on disk", 372);
        Expect("…its tile is back, ringed, and so is the picture",
            tiles.SingleOrDefault(w => w.IsSelected)?.Id == "custom"
            && BackdropImage.Fill is ImageBrush,
            "tiles " + Tiles());
        // Deleted while the options are open. Nothing looks at the disk until a setting is
        // touched.
        System.IO.File.Delete(yours);
        // When the picture is gone while its options are showing, the first touch of those
        // options is what notices.
        _vm.Settings.PictureBlur = 0.30;
        await ExpectSettingsPageAsync("Background, your picture gone while its options show: as None at the first touch", 214);
        Expect("…the touch changes nothing, and the island lets go of the picture",
            _settings.LookFor("custom").Blur == 0
            && tiles.SingleOrDefault(w => w.IsSelected)?.Id == "none" && BackdropImage.Fill == null,
            $"blur {_settings.LookFor("custom").Blur:0.##}; " +
            $"tiles {Tiles()}; " +
            $"background {(BackdropImage.Fill == null ? "gone" : "still there")}");
        // Clears the custom picture and the Live look so the later pages and checks start from
        // None.
        _settings.CustomWallpaperPath = null; _vm.Settings.RefreshWallpaperChoices();
        _settings.Wallpaper = "none";
        _settings.Live = new LiveLook();
        ApplyBackdrop(); _vm.Settings.RefreshBackground();

        foreach (var (page2, height2) in new (string, int)[] { ("Extras", 345), ("Gaming", 346), ("Glow", 372) })
        {
            _vm.ActiveTab = IslandTab.Settings; _vm.Settings.Section = page2;
            await ExpectSettingsPageAsync(page2, height2);
        }

        // Volume per app: a row per audible app, scrolled past six.
        _vm.ActiveTab = IslandTab.Controls; _vm.Controls.Mixer.ShowDemo(DemoMixerApps(3)); _vm.Controls.IsMixerOpen = true;
        ExpectHeight("volume per app, 3 apps", 249);
        _vm.Controls.Mixer.ShowDemo(DemoMixerApps(9));
        ExpectHeight("…9 apps: six rows, then it scrolls", 363);
        await ExpectSettledAsync("mixer");
        _vm.Controls.Mixer.ShowDemo(DemoMixerApps(1)); ExpectHeight("…1 app", 214);
        // Leaving Controls must close the mixer and put the height target back to 214.
        _vm.ActiveTab = IslandTab.Home; Expect("another page closes the mixer", !_vm.Controls.IsMixerOpen && Math.Abs(_h.Target - 214) < 0.5);
        _vm.ActiveTab = IslandTab.Controls; _vm.Controls.IsMixerOpen = true;
        Collapse();
        Expect("closing the panel closes the mixer too (Controls opens on its main page)", !_vm.Controls.IsMixerOpen);
        // Ends the demo data so the mixer shows real audio sessions again.
        _vm.Controls.Mixer.EndDemo();                      // hands the real panel back
        // This check ends at the dot.
        ExpectMode("closed", Mode.Dot);
        // SettleAsync lets the close animation finish before the next check begins.
        await SettleAsync();
    }
    private async Task CheckDragDropAsync()
    {
        Section("Drag & drop");

        // A drag of text over the island opens it on the page the drop goes to.
        var text = new DataObject(DataFormats.UnicodeText, "Call the dentist on Monday");
        // Drag returns null when the drag event can't be created; the whole drag-and-drop check is
        // then skipped instead of failing.
        var entered = Drag(DragDrop.DragEnterEvent, text);
        if (entered == null) { Info("can't simulate a drag on this version of .NET: skipped"); return; }

        // The handlers are called directly with made-up event args. No real OLE drag takes place.
        OnIslandDragEnter(IslandHost, entered);
        ExpectMode("dragging text onto the dot: it opens", Mode.Expanded);
        Expect("…on Notes, ready for the drop", _vm.ActiveTab == IslandTab.Notes && _vm.IsDropTarget,
            $"{_vm.ActiveTab}, drop target {_vm.IsDropTarget}");
        int before = _vm.Notes.Notes.Count;
        // DragOver comes before Drop, as in a real drag, so the drop target state is set up.
        OnIslandDragOver(IslandHost, Drag(DragDrop.DragOverEvent, text));
        OnIslandDrop(IslandHost, Drag(DragDrop.DropEvent, text));
        Expect("dropped text becomes a new note, open on Notes",
            _vm.Notes.Notes.Count == before + 1 && _vm.Notes.Selected?.Text == "Call the dentist on Monday"
            && _mode == Mode.Expanded && _vm.ActiveTab == IslandTab.Notes,
            $"{before} → {_vm.Notes.Notes.Count} notes, {_mode}, {_vm.ActiveTab}");
        Expect("…and the drop highlight goes", !_vm.IsDropTarget && !_dragOver);
        Collapse();

        // A dragged file lands on the shelf.
        var file = new DataObject(DataFormats.FileDrop, new[] { Environment.ProcessPath });
        OnIslandDragEnter(IslandHost, Drag(DragDrop.DragEnterEvent, file));
        ExpectMode("dragging a file onto it: it opens", Mode.Expanded);
        Expect("…on the shelf", _vm.ActiveTab == IslandTab.Shelf, $"on {_vm.ActiveTab}");

        // The wander-off: the drag goes elsewhere, with no drop here, and the panel closes.
        CursorFor(OffIsland, 2.0, true);
        ExpectMode("it waits while the drag goes on elsewhere", Mode.Expanded);
        OnIslandDragLeave(IslandHost, Drag(DragDrop.DragLeaveEvent, file));
        // Waits long enough for the close to happen after DragLeave.
        await Task.Delay(450);
        Expect("dragged away again: it closes", _mode != Mode.Expanded && !_vm.IsDropTarget,
            $"is {_mode}");

        // Then a real drop on the shelf: it adds the item and keeps the panel open.
        int items = _vm.ShelfItems.Count;
        OnIslandDragEnter(IslandHost, Drag(DragDrop.DragEnterEvent, file));
        OnIslandDrop(IslandHost, Drag(DragDrop.DropEvent, file));
        Expect("a dropped file lands on the shelf, open on the shelf",
            _vm.ShelfItems.Count == items + 1 && _mode == Mode.Expanded
            && _vm.ActiveTab == IslandTab.Shelf, $"{items} → {_vm.ShelfItems.Count} items, {_mode}, {_vm.ActiveTab}");
        Collapse();

        // A drag that enters and then leaves without a drop.
        OnIslandDragEnter(IslandHost, Drag(DragDrop.DragEnterEvent, file));
        // A short time off the island with no drag in progress must close the panel left open by
        // the DragEnter.
        CursorFor(OffIsland, 0.1, false);
        Expect("a drag that vanished without a drop doesn't keep it open",
            _mode != Mode.Expanded && !_dragOver, $"is {_mode}");

        // Leaves the island in its sleep state for the checks that follow.
        Sleep();
        await SettleAsync();
    }
}
