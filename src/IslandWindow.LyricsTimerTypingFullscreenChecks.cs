using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WindowsNotch.Controls;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;

namespace WindowsNotch;

/// <summary>
/// The self-check's rounds for lyrics, the focus timer, typing and full-screen
/// apps, and the helpers that read the live lights and the drift back off the
/// screen.
/// </summary>
public partial class IslandWindow
{
    /// <summary>
    /// Live lyrics: the line in the pill, on the music card, and the dot when
    /// there are none or the music pauses.
    /// </summary>
    private async Task CheckLyricsAsync(MediaSnapshot song)
    {
        Section("Live lyrics");
        _settings.ShowLyrics = true;
        _vm.ApplyMedia(song);

        // A line being sung: the pill shows it.
        UseLyrics(song, "Neon lights are calling out my name");
        Sleep();
        ExpectMode("lyrics on, music playing, resting: the line being sung",
            Mode.Lyrics);
        await ExpectSettledAsync("lyrics");
        double narrow = _w.Target;

        // The next line is shorter (one word): the pill eases in somewhat.
        UseLyrics(song, "Oh-oh");
        // The target width is read straight after the line changes, before settling, so the check
        // measures where the pill is heading rather than where it has got to.
        Expect("a short line makes it narrower", _w.Target < narrow,
            $"{narrow:0} → {_w.Target:0}");
        await SettleAsync();

        // A click on the lyric is a click on the island: the music card, with
        // the line running along its bottom edge.
        ClickIsland();
        ExpectMode("click on the line: the music card", Mode.MusicCard);
        Expect("…which sings along too, a little taller to fit the lines",
            _vm.CardLyricsVisible
            && _vm.CardLyric == "Oh-oh"
            && Math.Abs(_h.Target - CardWithLyricsHeight) < 0.5,
            $"{(_vm.CardLyricsVisible ? "shows" : "hides")} '{_vm.CardLyric}', {_h.Target:0} tall");

        // Back to the dot: the card leaves, taking its line with it.
        await ExpectSettledAsync("music card with lyrics");
        Sleep();
        ExpectMode("resting again: the line", Mode.Lyrics);

        // A track nobody has lyrics for: the dot, once its brief note has run
        // out.
        _lyricsState = LyricsState.Missing;
        // The missing-lyrics note's deadline is put one second in the past, so the dot shows at
        // once instead of after the note runs out.
        _lyricsMissingUntil = DateTime.UtcNow.AddSeconds(-1);
        UpdateMode();
        ExpectMode("no lyrics for the song: the dot (after a brief note)", Mode.Dot);

        // While the lookup is in flight: loading, not missing.
        _lyricsState = LyricsState.Loading;
        UpdateMode();
        ExpectMode("looking them up: 'Finding lyrics…'", Mode.Lyrics);

        // And once the music pauses, the dot.
        _vm.ApplyMedia(song with { IsPlaying = false });
        UpdateMode();
        ExpectMode("music paused: the dot", Mode.Dot);

        ResetLyrics();
        _settings.ShowLyrics = false;
        _vm.ApplyMedia(song);

        // Off, the card has no lines and keeps its usual size.
        ClickIsland();
        Expect("lyrics off: the music card has no lines and its usual size",
            _mode == Mode.MusicCard && !_vm.CardLyricsVisible
                && Math.Abs(_h.Target - 140) < 0.5,
            $"{_mode}, {_h.Target:0} tall");
        Sleep();
        _vm.ApplyMedia(null);
        UpdateMode();
        await SettleAsync();
    }

    /// <summary>
    /// The focus timer and lock-in sessions: the ring around the dot, the
    /// page's panel when it's open, and its pop-ups.
    /// </summary>
    private async Task CheckTimerAsync(MediaSnapshot song)
    {
        Section("Focus timer");

        _vm.Timer.Start(TimeSpan.FromSeconds(4));
        Expect("a timer runs: a ring of light around the dot",
            RingHost.Visibility == Visibility.Visible && RingHost.Opacity > 0.5,
            $"{RingHost.Visibility}, opacity {RingHost.Opacity:0.00}");
        Expect("…orange (a focus timer, not a lock-in)",
            !_ringIsLockIn && !_vm.Timer.IsLockInActive);
        Expect("…and only the ring glows: the island's own light steps aside",
            RingHidesGlow && GlowHost.Visibility == Visibility.Collapsed,
            $"ring share {_ringShare:0.00}, light {GlowHost.Visibility}");

        Expand(IslandTab.Home);
        await SettleAsync();
        Expect("the ring fades away while the panel is open",
            RingHost.Visibility == Visibility.Collapsed || RingHost.Opacity < 0.05,
            $"opacity {RingHost.Opacity:0.00}");
        Expect("…and the island's own light is back there",
            _ringShare < 0.01 && GlowHost.Visibility == Visibility.Visible
                && GlowHost.Opacity > 0.05,
            $"ring share {_ringShare:0.00}, light {GlowHost.Visibility} at {GlowHost.Opacity:0.00}");

        Collapse();
        await SettleAsync();
        Expect("closed again: the ring takes over once more",
            RingHidesGlow && GlowHost.Visibility == Visibility.Collapsed,
            $"ring share {_ringShare:0.00}, light {GlowHost.Visibility}");

        // A second collapse while already collapsed is expected to change nothing.
        Collapse();

        // It runs out: a pop-up saying so.
        await WaitUntilAsync(() => !_vm.Timer.IsActive, 5000);
        ExpectMode("time's up: a pop-up", Mode.Hud);
        Expect("…saying so", _vm.HudTitle == "Time's up", _vm.HudTitle);
        Expect("…while the ring flashes", RingHost.Visibility == Visibility.Visible);
        // The pop-up timer is shortened to 150 ms so the 500 ms wait is enough for it to close.
        _hudTimer.Interval = TimeSpan.FromMilliseconds(150);
        await Task.Delay(500);
        ExpectMode("then it rests", Mode.Dot);
        // The ring fades back out after the pop-up.
        await Task.Delay(2600);
        Expect("the ring is gone after its flash", RingHost.Visibility == Visibility.Collapsed);
        Expect("…and the island's own light is back",
            _ringShare == 0 && GlowHost.Visibility == Visibility.Visible,
            $"ring share {_ringShare:0.00}, light {GlowHost.Visibility}");
        await ExpectQuietAsync("after the timer");

        Section("Lock-in (its guard and Do Not Disturb stay off in this check)");

        // A lock-in runs, with a red ring of its own.
        _vm.Timer.StartLockIn(TimeSpan.FromSeconds(2.5));
        Expect("a lock-in runs, with a red ring",
            _vm.Timer.IsLockInActive && _ringIsLockIn
                && RingHost.Visibility == Visibility.Visible);
        Expect("…the only light on the island",
            RingHidesGlow && GlowHost.Visibility == Visibility.Collapsed);

        // Nothing here can undo it.
        _vm.Timer.PauseResumeCommand.Execute(null); // no-op while one runs
        Expect("…that can't be paused", _vm.Timer.IsRunning);
        _vm.Timer.StartCommand.Execute("25"); // no-op while one runs
        Expect("…or swapped for a focus timer", _vm.Timer.IsLockInActive);

        // During a lock-in, notifications still *land* in the Alerts list (so
        // they're there after) — but shouldn't *appear* (no bubble, still the
        // dot).
        int before = _vm.Notifications.Count;
        // Each demo notification gets its own id, so this one isn't treated as a repeat of an
        // earlier one.
        OnNotificationArrived(
            this, CreateDemoNotification(0xFFFF_FFF0, "Messages", "Alex Morgan", "Lunch?", 0));
        Expect("notifications stay quiet (they still land in Alerts)",
            _mode == Mode.Dot && !_bubbleActive
                && _vm.Notifications.Count == before + 1,
            $"{_mode}");

        // And a line sung during one shows no lyrics either.
        _settings.ShowLyrics = true;
        _vm.ApplyMedia(song);
        UseLyrics(song, "Neon lights are calling out my name");
        ExpectMode("no lyrics while locked in: the dot", Mode.Dot);
        ResetLyrics();
        _settings.ShowLyrics = false;
        _vm.ApplyMedia(null);
        UpdateMode();

        // While one is running, the Focus page is its own panel at a fixed
        // height.
        Expand(IslandTab.Focus);
        ExpectHeight("the Focus page during a lock-in", FocusHeight);

        await WaitUntilAsync(() => !_vm.Timer.IsActive, 5000);
        // Once the lock-in ends, the Focus page goes back to its choosing layout, 284 tall,
        // instead of the fixed lock-in height.
        Expect("lock-in over: the Focus page is back to choosing (taller)",
            _mode == Mode.Expanded && Math.Abs(_h.Target - 284) < 0.5,
            $"{_mode} {_h.Target:0}");
        Collapse();

        // Completion pops out while resting.
        _vm.Timer.StartLockIn(TimeSpan.FromSeconds(1.2));
        await WaitUntilAsync(() => !_vm.Timer.IsActive, 5000);
        ExpectMode("lock-in complete while resting: a pop-up", Mode.Hud);
        Expect("…saying so", _vm.HudTitle == "Lock-in complete", _vm.HudTitle);
        _hudTimer.Interval = TimeSpan.FromMilliseconds(150);
        await Task.Delay(500);

        // After a lock-in, notifications pop out again.
        OnNotificationArrived(
            this, CreateDemoNotification(0xFFFF_FFF1, "Messages", "Alex Morgan", "Lunch?", 0));
        ExpectMode("after it, notifications pop out again", Mode.Bubble);
        // Shortening the bubble timer lets the three-second wait outlast the bubble, so the checks
        // after this start from rest.
        _bubbleTimer.Interval = TimeSpan.FromMilliseconds(150);
        await Task.Delay(3000);

        // Switch the lock-in off again for the checks after this one.
        _vm.LockIn.ShowLockIn = false;
        await ExpectQuietAsync("after the lock-in");
    }

    /// <summary>
    /// Typing in the island: the notes page takes the keyboard for good (sticky),
    /// so moving the mouse away doesn't close it; what stops it is Escape, a
    /// click somewhere else, another app, or switching page.
    /// </summary>
    private async Task CheckTypingAsync()
    {
        Section("Typing in the island (notes, lock-in words, minutes)");
        Expand(IslandTab.Notes);
        await SettleAsync();

        StartTypingForCheck();
        // Typing is sticky: moving the mouse well away does not close it.
        CursorFor(OffIsland, 3.0, hold: false);
        ExpectMode("typing: moving the mouse away doesn't close it", Mode.Expanded);
        // Switching tabs is done through the view model, the same way the page switcher would
        // change it.
        _vm.ActiveTab = IslandTab.Home; // switching page stops typing
        Expect("switching page stops typing; it can't take focus again",
            !_editingNotes && NoActivate);

        _vm.ActiveTab = IslandTab.Notes;
        StartTypingForCheck();
        OnDeactivated(EventArgs.Empty); // clicking another app
        Expect("clicking another app stops typing, the panel stays",
            !_editingNotes && NoActivate && _mode == Mode.Expanded);

        StartTypingForCheck();
        DismissFromTyping(); // Escape
        ExpectMode("Escape while typing: closes", Mode.Dot);
        Expect("…and stops typing", !_editingNotes && NoActivate);

        // A click away from the open panel closes it (even while typing).
        Expand(IslandTab.Notes);
        StartTypingForCheck();
        // The first move takes the cursor off the island without a click; the second counts as the
        // click somewhere else.
        CursorFor(OffIsland, 0.05, hold: false);
        CursorFor(OffIsland, 0.05, hold: true); // the click
        ExpectMode("a click somewhere else while typing: closes", Mode.Dot);
        Expect("…and stops typing", !_editingNotes && NoActivate);
        await SettleAsync();
    }

    /// <summary>A full-screen app hides the island, and its clicks go to that app.</summary>
    private async Task CheckFullscreenAsync()
    {
        Section("Full-screen apps");

        // The full-screen flag is set directly, so this round doesn't depend on a real full-screen
        // app being open.
        _hiddenForFullscreen = true;
        UpdateMode();
        ExpectMode("a full-screen app in front: it hides", Mode.Hidden);
        await SettleAsync();
        CursorFor(OnIsland, 0.2, hold: false);
        Expect("…and every click goes to the app", _clickThrough
            && !Root.IsHitTestVisible && Root.Opacity < 0.03, $"opacity {Root.Opacity:0.00}");

        OnNotificationArrived(
            this, CreateDemoNotification(0xFFFF_FFF2, "Messages", "Alex Morgan", "Lunch?", 0));
        ExpectMode("a notification meanwhile: still hidden", Mode.Hidden);

        _hiddenForFullscreen = false;
        UpdateMode();
        // A notification that arrives while hidden is held, and shows as a bubble once the island
        // comes back.
        ExpectMode("back from full screen: the logo it held", Mode.Bubble);
        await ExpectSettledAsync("back");

        _bubbleTimer.Interval = TimeSpan.FromMilliseconds(150);
        // The cursor is kept off the island, because hovering would hold the bubble open past its
        // expiry.
        CursorFor(OffIsland, 0.05, hold: false); // don't hover the expiry
        await Task.Delay(400);
        ExpectMode("then it rests", Mode.Dot);
    }

    /// <summary>The brush of the first live light, or null when there are none.</summary>
    private RadialGradientBrush FirstLight()
    {
        // Returns null rather than throwing when there are no live lights yet.
        if (_liveBlobs.Count <= 0)
            return null;
        return _liveBlobs[0].Item1.Fill as RadialGradientBrush;
    }

    /// <summary>How far each live light has been moved off its place.</summary>
    private (double X, double Y)[] LightOffsets() =>
        _liveBlobs.Select(l => (l.Item3.X, l.Item3.Y)).ToArray();

    /// <summary>The colour of every live light, then the backdrop's.</summary>
    private Color[] LightColours()
    {
        List<Color> colours = new();
        colours.AddRange(_liveBlobs.Select(l =>
            (l.Item1.Fill as RadialGradientBrush)?.GradientStops.FirstOrDefault()?.Color
                ?? Colors.Transparent));
        colours.Add((BackdropImage.Fill as SolidColorBrush)?.Color ?? Colors.Transparent);
        return colours.ToArray();
    }

    private static string Hexes(IEnumerable<Color> colours) =>
        string.Join(" ", colours.Select(c => GlowPalette.ToHex(c)));

    /// <summary>
    /// The farthest any light went between two readings, in x, y or radius;
    /// 99 when there was nothing to compare.
    /// </summary>
    private static double Moved((double, double, double)[] from, (double, double, double)[] to) =>
        from.Zip(to, (a, b) => Math.Max(
                Math.Max(Math.Abs(a.Item1 - b.Item1), Math.Abs(a.Item2 - b.Item2)),
                Math.Abs(a.Item3 - b.Item3)))
            .DefaultIfEmpty(99)
            .Max();

    /// <summary>
    /// Empty when the settings page shows the glow that is on screen: its three
    /// chips the first three lights, its swatch running from the first to the
    /// third. Otherwise what differs.
    /// </summary>
    private string PageGlowDiffers(Color[] glow)
    {
        Color[] chips = _vm.Settings.LiveChips.Select(c => (c.Swatch as SolidColorBrush)?.Color ?? Colors.Transparent).ToArray();
        Color[] swatch = (_vm.Settings.GlowSwatch as LinearGradientBrush)?.GradientStops
            .Select(s => s.Color).ToArray() ?? Array.Empty<Color>();

        // The first three chips must match the first three lights, and the two-stop swatch must
        // run from the first light to the third; this needs glow to hold at least three colours.
        bool matches = chips.Length == 3
            && Enumerable.Range(0, 3).All(i => SameColour(chips[i], glow[i]))
            && swatch.Length == 2
            && SameColour(swatch[0], glow[0])
            && SameColour(swatch[1], glow[2]);
        if (!matches)
            return $"chips {Hexes(chips)}, swatch {Hexes(swatch)}; the glow on screen {Hexes(glow.Take(3))}";
        return "";
    }

    /// <summary>Where each live light is drawn: its centre and its radius.</summary>
    private (double X, double Y, double Radius)[] LightsOnScreen() =>
        _liveBlobs.Select(l => (
            Canvas.GetLeft(l.Item1) + l.Item1.Width / 2 + l.Item3.X,
            Canvas.GetTop(l.Item1) + l.Item1.Height / 2 + l.Item3.Y,
            l.Item1.Width / 2 * l.Item2.ScaleX)).ToArray();

    /// <summary>
    /// The widest gap the drift ever leaves between the backdrop and the
    /// painted image, over ten minutes of it in half-second steps: zero or less
    /// means it always covers. The drift is put back where it was after.
    /// </summary>
    private double DriftGap()
    {
        UpdateLayout();
        Rect viewport = new(BackdropHost.RenderSize);
        // The drift clock is saved here and restored after the sweep, so sampling ten minutes of
        // drift leaves the live drift exactly where it was.
        double clock = _driftClock;
        double worst = double.NegativeInfinity;
        // 600 seconds in half-second steps is 1200 samples, each placing the drift and reading
        // back the painted bounds.
        for (double t = 0; t < 600; t += 0.5)
        {
            _driftClock = t;
            PlaceDrift();
            Rect painted = Painted(BackdropImage, BackdropHost);
            // An empty painted rectangle counts as an infinite gap, so a drift step that clips the
            // image away entirely always fails the check instead of being skipped.
            worst = Math.Max(worst, painted.IsEmpty
                ? double.PositiveInfinity
                : Math.Max(Math.Max(painted.Left - viewport.Left, painted.Top - viewport.Top),
                    Math.Max(viewport.Right - painted.Right, viewport.Bottom - painted.Bottom)));
        }
        _driftClock = clock;
        PlaceDrift();
        return worst;
    }

    /// <summary>
    /// The part of <paramref name="element"/> that is actually painted, clips
    /// counted, in the space of <paramref name="ancestor"/>.
    /// </summary>
    private static Rect Painted(UIElement element, Visual ancestor)
    {
        Rect bounds = new(element.RenderSize);
        Visual node = element;
        // Walks up from the element, clipping at each level before transforming into the parent's
        // space, so a clip set on an intermediate panel is counted in that panel's own
        // coordinates.
        while (node != ancestor && !bounds.IsEmpty)
        {
            Geometry clip = VisualTreeHelper.GetClip(node);
            if (clip != null)
                bounds.Intersect(clip.Bounds);
            if (bounds.IsEmpty)
                break;
            // If the ancestor is never reached, the bounds returned are in the space of the
            // topmost visual found.
            if (VisualTreeHelper.GetParent(node) is not Visual parent)
                break;
            bounds = node.TransformToAncestor(parent).TransformBounds(bounds);
            node = parent;
        }
        return bounds;
    }

    /// <summary>
    /// Alpha is left out, so a colour and the same colour at another opacity count as the same.
    /// </summary>
    private static bool SameColour(Color a, Color b) =>
        a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>The red, green and blue of the image's middle pixel.</summary>
    private static (byte R, byte G, byte B) CentrePixel(BitmapSource image)
    {
        byte[] pixel = new byte[4];
        image.CopyPixels(new Int32Rect(image.PixelWidth / 2, image.PixelHeight / 2, 1, 1), pixel, 4, 0);
        // CopyPixels fills the bytes in the bitmap's own order; reading index 2, 1, 0 as red,
        // green, blue assumes a four-byte blue-green-red-alpha layout such as Bgra32 or Pbgra32,
        // and any other format gives wrong channels.
        return (pixel[2], pixel[1], pixel[0]);
    }

    /// <summary>Whether two images are bitmaps of the same size with the same pixels.</summary>
    private static bool SamePixels(ImageSource a, ImageSource b)
    {
        static byte[] Read(BitmapSource source)
        {
            byte[] pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
            // Both images are converted to Pbgra32 before reading, so two bitmaps with the same
            // look but different pixel formats compare equal; the stride is width times four bytes
            // for that format.
            new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0)
                .CopyPixels(pixels, source.PixelWidth * 4, 0);
            return pixels;
        }

        // Anything that isn't a bitmap, or bitmaps of different sizes, counts as different without
        // reading a single pixel.
        if (a is not BitmapSource first || b is not BitmapSource second
            || first.PixelWidth != second.PixelWidth || first.PixelHeight != second.PixelHeight)
            return false;
        return Read(first).AsSpan().SequenceEqual(Read(second));
    }

    /// <summary>
    /// Which brush on the page is being animated, if any: one in its resources,
    /// or the background, foreground, border, fill or stroke of anything in
    /// it. Empty when none is.
    /// </summary>
    private static string AnimatedBrush(FrameworkElement root)
    {
        // Brushes in the page's resources are checked first, because an animated one there may not
        // be set on any element yet.
        if (root.Resources.Values.OfType<Brush>().Any(b => b.HasAnimatedProperties))
            return "a brush in the page's resources";

        Queue<DependencyObject> queue = new([root]);
        while (queue.Count > 0)
        {
            DependencyObject node = queue.Dequeue();
            // Only the brush properties listed here are looked at; an animated brush on any other
            // property is not found.
            Brush[] brushes = node switch
            {
                Border border => new[] { border.Background, border.BorderBrush },
                Panel panel => new[] { panel.Background },
                Control control => new[] { control.Background, control.Foreground, control.BorderBrush },
                TextBlock text => new[] { text.Background, text.Foreground },
                Shape shape => new[] { shape.Fill, shape.Stroke },
                _ => Array.Empty<Brush>(),
            };
            Brush animated = brushes.FirstOrDefault(b => b != null && b.HasAnimatedProperties);
            if (animated != null)
                return $"a {node.GetType().Name}'s {animated.GetType().Name} is animated";

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return "";
    }

    /// <summary>The first visible <typeparamref name="T"/> under <paramref name="root"/>, skipping hidden branches.</summary>
    private static T FirstVisible<T>(DependencyObject root) where T : FrameworkElement
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            // A collapsed or hidden child is skipped along with its whole branch.
            if (VisualTreeHelper.GetChild(root, i) is FrameworkElement child
                && child.Visibility == Visibility.Visible)
            {
                // The element's own visibility can be Visible while a hidden ancestor keeps
                // IsVisible false, so both are checked.
                if (child is T match && match.IsVisible)
                    return match;
                T deeper = FirstVisible<T>(child);
                if (deeper != null)
                    return deeper;
            }
        }
        return null;
    }

    /// <summary>The visible slider bound to the named setting, or null.</summary>
    private static PillSlider SliderFor(DependencyObject root, string setting)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (VisualTreeHelper.GetChild(root, i) is FrameworkElement child
                && child.Visibility == Visibility.Visible)
            {
                // Only a binding path equal to the setting name counts; a slider whose value is
                // set without a binding is never found.
                if (child is PillSlider slider
                    && BindingOperations.GetBinding(slider, PillSlider.ValueProperty)?.Path.Path == setting)
                    return slider;
                PillSlider deeper = SliderFor(child, setting);
                if (deeper != null)
                    return deeper;
            }
        }
        return null;
    }

    /// <summary>Turns the mouse wheel over an element.</summary>
    private static void WheelOn(UIElement element, int delta) =>
        element.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta)
        {
            RoutedEvent = Mouse.MouseWheelEvent,
        });
}
