using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using Point = System.Windows.Point;
using WindowsNotch.Animation;
using WindowsNotch.Controls;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using static WindowsNotch.Interop.Native;

namespace WindowsNotch;

public partial class IslandWindow
{
    private readonly ScaleTransform _driftScale = new();
    private readonly TranslateTransform _driftMove = new();
    private readonly List<((BitmapSource, int, int), BitmapSource)> _adjusted = new();
    private Task _backdropWork = Task.CompletedTask;
    private readonly AudioPulse _listener = new();
    /// <summary>
    /// int.MinValue means no lyric line has been shown yet, so the next tick always counts as a
    /// change.
    /// </summary>
    private int _lyricsIndex = int.MinValue;
    private readonly OverlayViewModel _overlayVm = new();
    private DateTime _idleSince = DateTime.UtcNow;
    private double _introLight = 1;
    private double _introRim = 1;
    private double _introBloom = 1;
    private double _introRingBack = 1;
    private readonly List<(System.Windows.Shapes.Ellipse, ScaleTransform, TranslateTransform, IslandWallpapers.LiveBlob, int)> _liveBlobs = new();
    private double _liveClock = 4;
    private string _liveMotionShown = "drift";
    private double _liveGlide = 1;
    private (double, double, double, double)[] _liveFrom = Array.Empty<(double, double, double, double)>();
    private Mode _mode = Mode.Idle;
    private readonly Spring _ox = new(0, 0.2);
    private readonly Spring _oy = new(0, 0.2);
    private double _homeScale = 1;
    private Rect _displayBounds = Rect.Empty;
    private Rect _displayWork = Rect.Empty;
    private readonly RectangleGeometry _contentClip = new();
    private Color[] _spectrum = GlowPalette.Spectrum(GlowPalette.BaseFor(GlowTheme.Violet), 0.5);
    private Color[] _pastels = GlowPalette.Pastels(GlowPalette.Spectrum(GlowPalette.BaseFor(GlowTheme.Violet), 0.5));
    private double _glowStrength = 1;
    private readonly RotateTransform _rimRotate = new(0, 0.5, 0.5);
    private double _haloBase = 1;
    private double _coreBase = 1;
    private double _rimBase = 1;
    private double _glowTarget = 1;
    /// <summary>
    /// Stays -1 until the first luminance sample arrives.
    /// </summary>
    private double _backdropLuminance = -1;
    private double _breath = 1;
    private readonly List<string> _report = new();
    private string _checkFolder = "";
    private readonly DateTime _startedAt = DateTime.UtcNow;

    public IslandWindow(IslandViewModel vm, AppSettings settings, MediaService media, AudioService audio,
                        PowerService power, NotificationService notifications)
    {
        _vm = vm;
        _settings = settings;
        _media = media;
        _audio = audio;
        _power = power;
        _notifications = notifications;
        InitializeComponent();
        DataContext = vm;

        _clockTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _clockTimer.Tick += (_, _) =>
        {
            _vm.TickClock();
            // Restacks the window every second so other topmost windows don't stay above it.
            KeepOnTop();
            if (s_diagnostics) WriteDiagnostics();
        };
        _clockTimer.Start();

        _progressTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _progressTimer.Tick += (_, _) => _vm.TickProgress();

        InitModes();
        InitShape();
        ApplyBackdrop();
        InitInput();
        InitMoveAside();
        InitExtras();
        InitLockIn();
        InitGaming();
        InitIntro();
        // Switches from Hidden into the starting mode so the first layer comes in through the
        // normal transition.
        SwitchLayers(Mode.Hidden, _mode);

        _media.Changed += OnMediaChanged;
        _audio.VolumeChanged += OnVolumeChanged;
        _audio.DeviceChanged += OnAudioDeviceChanged;
        _power.Changed += OnPowerChanged;
        _notifications.Arrived += OnNotificationArrived;
        _notifications.Removed += (_, id) => _vm.OnNotificationRemoved(id);

        _vm.Weather.PropertyChanged += (_, e) =>
        {
            // Weather only changes the layout in Idle mode, which is the mode that shows it.
            if (_mode == Mode.Idle && e.PropertyName is "HasWeather" or "TempText") ApplyTargets();
        };
        _vm.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "Section") UpdateMode();
        };
        _vm.Settings.Changed += (_, change) =>
        {
            if (change == SettingsChange.Glow) ApplyGlowTheme();
            else if (change == SettingsChange.Backdrop) { ApplyBackdrop(); UpdateMode(); }
            else ApplySettings();
            UpdateGlowAnimation();
        };
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != "ActiveTab") return;
            // Leaving the Controls tab always closes the mixer, so it doesn't reopen on its own
            // later.
            if (_vm.ActiveTab != IslandTab.Controls) _vm.Controls.IsMixerOpen = false;
            EndTyping(true);
            UpdateMode();
        };
        Deactivated += (_, _) => EndTyping(false);
        _vm.Controls.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsMixerOpen") UpdateMode();
        };
        _vm.Controls.Mixer.AppsChanged += (_, _) =>
        {
            // A change in the app list only resizes the island while the mixer is open.
            if (_vm.Controls.IsMixerOpen) UpdateMode();
        };

        SourceInitialized += OnSourceInitialized;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // SystemEvents is static and keeps its handlers alive, so the window must unsubscribe on
        // close or it is never released.
        Closed += (_, _) =>
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _fullscreen?.Dispose();
            _wallpaper?.Dispose();
            _sampler?.Dispose();
            _clockTimer.Stop();
            _progressTimer.Stop();
        };
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;

        // GWL_EXSTYLE: add WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, drop WS_EX_APPWINDOW.
        long style = GetWindowLongPtr(_hwnd, GWL_EXSTYLE);
        // 0x08000080 sets WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, and 0x00040000 is
        // WS_EX_APPWINDOW. Together they keep the island out of the taskbar and Alt+Tab, and stop
        // a click on it from taking focus away from the app in front.
        style |= 0x08000080L;
        style &= ~0x00040000L;
        SetWindowLongPtr(_hwnd, GWL_EXSTYLE, new IntPtr(style));
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);

        WatchDisplayPower();
        // The overlay hotkey is only registered when the window isn't offscreen.
        if (!_offscreen) RegisterOverlayHotkey();
        // Placement runs after the style change and the hook are in place, so the window is
        // positioned with its final styles.
        PlaceOnDisplay();

        _fullscreen = new FullscreenWatcher(Dispatcher, () => _hwnd, () => _monitor);
        _fullscreen.Changed += (_, _) => RefreshFullscreenState();

        _wallpaper = new WallpaperService(Dispatcher, () => _monitor);
        _wallpaper.Changed += (_, _) =>
        {
            if (_settings.GlowTheme != GlowTheme.Wallpaper) return;
            // A wallpaper change during a running intro only sets _introHeldGlow, so the intro's
            // colours aren't swapped halfway through.
            if (_intro is { Started: true })
            {
                _introHeldGlow = true;
                return;
            }
            ApplyGlowTheme();
        };
        // The first wallpaper read is kept as a task, and ApplyGlowTheme runs straight after
        // without waiting for it.
        _wallpaperFirstLook = _wallpaper.RefreshAsync(true);
        ApplyGlowTheme();

        _sampler = new ScreenSampler(Dispatcher,
            () => _mode == Mode.Hidden || !_settings.Glow ? Rect.Empty : IslandScreenRect(),
            () =>
            {
                var m = GetMonitorInfo(_monitor).rcMonitor;
                // Gives an empty rect while no monitor has been picked yet.
                return _monitor != IntPtr.Zero ? new Rect(m.Left, m.Top, m.Width, m.Height) : Rect.Empty;
            },
            () => GetMonitorScale(_monitor));
        _sampler.Sampled += (_, luminance) => OnBackdropLuminance(luminance);

        UpdateMode();
    }

    // --- self-check -------------------------------------------------------------------------

    private void Expect(string what, bool ok, string? why = null)
    {
        if (ok) _passed++; else _failed++;
        // Only a failed line shows its reason in brackets, and only when one was given.
        _report.Add((ok ? "  ok  " : "  FAIL") + "  " + what + (ok || string.IsNullOrEmpty(why) ? "" : "   [" + why + "]"));
    }

    private void ExpectMode(string what, Mode expected)
        => Expect($"{what} ({expected})", _mode == expected, $"is {_mode}");

    private void ExpectHeight(string what, double height)
        => Expect($"{what}: {height:0} tall",
            _mode == Mode.Expanded && Math.Abs(_h.Target - height) < 0.5
                                   && Math.Abs(ExpandedLayer.Height - height) < 0.5,
            $"{_mode}, {_h.Target:0} (page {ExpandedLayer.Height:0})");

    /// <summary>A Settings page is fitted to its content, nothing on it is cut off, and it
    /// needs no scrolling.</summary>
    private async Task ExpectSettingsPageAsync(string what, double height)
    {
        ExpectHeight("Settings › " + what + ": fitted to its content", height);
        // Waits for the transition to end before checking for clipping, so a half-drawn layout
        // isn't mistaken for cut-off content.
        await SettleAsync();
        ExpectNothingCut("Settings › " + what);

        // A ScrollableHeight of 1 px or more means part of the page can only be reached by
        // scrolling.
        var hidden = ExpandedLayer.SettingsTab.Scroller.ScrollableHeight;
        Expect("Settings › " + what + ": fits without scrolling", hidden < 1,
               $"{hidden:0} px more than the panel shows");
    }

    /// <summary>
    /// Adds 16 DIPs when there is a streak to show.
    /// </summary>
    private double FocusHeight => _vm.LockIn.HasStreak ? 242 : 226;

    /// <summary>Every layer the window can show.</summary>
    private FrameworkElement[] Layers => new FrameworkElement[]
    { IdleLayer, BubbleLayer, MusicLayer, LyricsLayer, MusicCardLayer, HudLayer, NotificationLayer, ExpandedLayer, IntroLayer };

    /// <summary>Runs the full transition so it can't leak into the next check.</summary>
    private async Task ExpectSettledAsync(string what)
    {
        await SettleAsync();
        double w = _w.Target, h = _h.Target;
        Expect(what + $": settles at {w:0}×{h:0} and stops animating",
            !_frameLoopRunning && Math.Abs(_w.Value - w) < .5 && Math.Abs(_h.Value - h) < .5
            && Math.Abs(IslandHost.ActualHeight - h) < 0.8,
            $"at {_w.Value:0.0}×{_h.Value:0.0}, drawn {IslandHost.ActualWidth:0}×{IslandHost.ActualHeight:0}, frame loop {(_frameLoopRunning ? "running" : "stopped")}");

        // The window is just big enough for the island and the glow that belongs in actual pixels:
        // the shadow falls off over roughly 16 dips and a stronger Glow Size pushes the halo out
        // to 28 dips × (0.45 + 1.1 × Glow Size), so the clipping starts at 16 + 28 × 1.55.
        double glowRoom = 16 + 28 * (0.45 + 1.1 * Math.Clamp(_settings.GlowSize, 0, 1));
        // Picks the smallest fixed canvas height that holds the island, the float offset and the
        // glow, and falls back to TallCanvasHeight when none does. At Glow Size 0 the glow room is
        // 16 + 28 × 0.45 = 28.6 dips, and at Glow Size 1 it is 16 + 28 × 1.55 = 59.4 dips.
        double needed = CanvasHeights.FirstOrDefault(c => c >= h + FloatOffset + glowRoom, TallCanvasHeight);
        Expect($"{what}: the window is only as tall as it needs ({needed:0})",
               Math.Abs(Height - needed) < .5, "is " + Height.ToString("0"));

        var own = LayerFor(_mode);
        var others = Layers.Where(l => l != own && (l.Visibility == Visibility.Visible || l.IsHitTestVisible))
                           .Select(l => l.Name).ToList();
        // A mode with no layer of its own counts as showing its content.
        bool ownShowing = own is null || own.Visibility == Visibility.Visible && own.IsHitTestVisible && own.Opacity > .97;

        var problems = new List<string>();
        if (others.Count > 0) problems.Add("also showing " + string.Join(", ", others));
        if (!ownShowing) problems.Add($"{own!.Name} at opacity {own.Opacity:0.00}, {own.Visibility}");
        // In Hidden mode the island is meant to be transparent, so its opacity is only checked in
        // other modes.
        if (_mode != Mode.Hidden && Root.Opacity < .97) problems.Add($"island at opacity {Root.Opacity:0.00}");
        Expect(what + ": only its own content shows", problems.Count == 0, string.Join("; ", problems));

        ExpectNothingCut(what);
    }

    /// <summary>Nothing may keep the loop from parking — what an idle machine pays for.</summary>
    private async Task ExpectQuietAsync(string what)
    {
        // Waits 1.5 s so short-lived animations can finish before checking that nothing is still
        // running.
        await Task.Delay(1500);
        Expect(what + ": nothing keeps animating",
               !_frameLoopRunning && AmbientTicker.Count == 0 && !_introHooked && !_carrying && !_comeBackTimer.IsEnabled,
               $"frame loop {_frameLoopRunning}, ambient clock {AmbientTicker.Count} (glow {_glowAnimating}, bars {Visualizer.ActiveCount}, " +
               $"ring flash {_ringCelebrate > 0}), intro clock {(_introHooked ? "running" : "stopped")}, " +
               $"carrying {_carrying}, time away {(_comeBackTimer.IsEnabled ? "counting" : "stopped")}");
    }

    // --- the startup reveal ----------------------------------------------------------------

    /// <summary>Opens on Settings, starts the intro preview and runs <paramref name="then"/> right
    /// after. Returns the island's opacity from just before the intro took over.</summary>
    private async Task<double> PreviewIntroAsync(Action then, bool waitForIt = true)
    {
        Expand(IslandTab.Settings);
        _vm.Settings.Section = "Island";
        await SettleAsync();

        _vm.Settings.PreviewIntroCommand.Execute(null);
        then();

        var showing = Root.Opacity;
        if (!waitForIt) return showing;
        // Keeps recording the opacity until the intro exists, so the returned value is the last
        // one before the intro took over. It gives up after 2 s.
        await WaitUntilAsync(() => { if (_intro is not null) return true; showing = Root.Opacity; return false; }, 2000);
        return showing;
    }

    /// <summary>Steps the intro's clock forward by <paramref name="ms"/> past its length, then
    /// gives the window a moment to draw.</summary>
    private async Task AdvanceIntroAsync(double ms)
    {
        // Only the part of ms past IntroMs is added to the skew. Any ms up to IntroMs adds
        // nothing.
        _clockSkew += TimeSpan.FromMilliseconds(Math.Max(0, ms - IntroMs));
        await Task.Delay(60);
    }

    private static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs)
    {
        var waited = Stopwatch.StartNew();
        while (!condition() && waited.ElapsedMilliseconds < timeoutMs) await Task.Delay(25);
    }

    /// <summary>Waits for the transition and whatever it left in flight — the pulse at its end.</summary>
    private async Task SettleAsync()
    {
        var waited = Stopwatch.StartNew();
        // Without this short wait, a transition that has only just been set off may not have
        // started the frame loop yet, and the loop below would exit at once.
        await Task.Delay(60); // let a just-finished steady detect itself
        while (_frameLoopRunning && waited.ElapsedMilliseconds < 3000) await Task.Delay(25);
        await Task.Delay(340); // and the pulse that follows it
        // The layout pass brings the actual sizes up to date, so the checks read what is on
        // screen.
        UpdateLayout(); // apply the final stack, so the checks read what is on screen
    }

    /// <summary>A point the cursor can rest at while the check waits on the island.</summary>
    private POINT OnIsland()
    {
        UpdateLayout();
        var r = IslandScreenRect();
        return new POINT((int)(r.Left + r.Width / 2), (int)(r.Top + r.Height / 2));
    }

    /// <summary>A point off the island, with a margin so it never counts as being on it.</summary>
    private POINT OffIsland()
    {
        var r = IslandScreenRect();
        // The 600 px margin keeps the point well clear of the island's hit area.
        return new POINT((int)(r.Right + 600), (int)(r.Bottom + 600));
    }

    /// <summary>Leaves the cursor at <paramref name="where"/> for <paramref name="seconds"/>, the
    /// way a pointer parked on the screen would, in 50 ms ticks of the check's clock.</summary>
    private void CursorFor(Func<POINT> where, double seconds = 0.05, bool hold = false)
    {
        // Takes at least one step. For example, 1 s gives 20 ticks of 50 ms and 0.02 s gives 1.
        int steps = Math.Max(1, (int)Math.Round(seconds / 0.05));
        for (int i = 0; i < steps; i++)
        {
            _clockSkew += TimeSpan.FromMilliseconds(50);
            var p = where();
            _simCursor = p;
            TrackCursor(p, Now, hold);
        }
    }

    /// <summary>A mouse button event with the given click count.</summary>
    private static MouseButtonEventArgs Press(RoutedEvent routedEvent, int clicks, MouseButton button = MouseButton.Left)
    {
        var e = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, button) { RoutedEvent = routedEvent };
        // ClickCount has no public setter, so it is set by reflection to fake a double click.
        typeof(MouseButtonEventArgs).GetProperty("ClickCount")!.SetValue(e, clicks);
        return e;
    }

    /// <summary>One left click on the island, or two in a row with the second counted as a
    /// double click.</summary>
    private void ClickIsland(bool twice = false)
    {
        _simCursor = OnIsland();
        OnIslandMouseDown(IslandHost, Press(UIElement.MouseLeftButtonDownEvent, 1));
        OnIslandMouseUp(IslandHost, Press(UIElement.MouseLeftButtonUpEvent, 1));
        if (!twice) return;

        OnIslandMouseDown(IslandHost, Press(UIElement.MouseLeftButtonDownEvent, 2));
        OnIslandMouseUp(IslandHost, Press(UIElement.MouseLeftButtonUpEvent, 2));
    }

    /// <summary>A right click on the island.</summary>
    private void RightClickIsland()
        => IslandHost.RaiseEvent(Press(UIElement.MouseRightButtonUpEvent, 1, MouseButton.Right));

    // The island's whole transformation, straight from the two values it produces.
    private Vector MovedBy => new(_ox.Value, _oy.Value);
    private static bool Near(Vector v, double x, double y) => Math.Abs(v.X - x) < 1 && Math.Abs(v.Y - y) < 1;

    // The check works in the window's physical pixels, while window sizes inside the layout are
    // measured in DIPs, so those are scaled by the display's factor.
    private int Px(double dips) => (int)Math.Round(dips * _homeScale);

    private (int left, int top) WindowPos() { GetWindowRect(_hwnd, out var r); return (r.Left, r.Top); }
    private int WindowBottom() { GetWindowRect(_hwnd, out var r); return r.Bottom; }

    /// <summary>True when a window rectangle fits inside the display's working area.</summary>
    private bool OnDisplay(Rect r) => !r.IsEmpty
        && r.Left >= _displayWork.Left - 1 && r.Right <= _displayWork.Right + 1
        && r.Top >= _displayWork.Top - 1 && r.Bottom <= _displayWork.Bottom + 1;

    /// <summary>A point at the home position: half the window's width across and 22 DIPs down.</summary>
    private POINT HomeSpot() => new(_home.left + Px(Width / 2), _home.top + Px(22));

    /// <summary>Puts the cursor on the island and presses the left button there.</summary>
    private void PressIsland()
    {
        _simCursor = OnIsland();
        OnIslandMouseDown(IslandHost, Press(UIElement.MouseLeftButtonDownEvent, 1));
    }

    /// <summary>Holds the drag at a point, clamped to the display as the live cursor is.</summary>
    private void MoveHeld(POINT p)
    {
        // Right and Bottom are exclusive edges, so the point is clamped to one pixel inside them.
        if (!_displayBounds.IsEmpty)
            p = new POINT((int)Math.Clamp(p.X, _displayBounds.Left, _displayBounds.Right - 1),
                          (int)Math.Clamp(p.Y, _displayBounds.Top, _displayBounds.Bottom - 1));
        _simCursor = p;
        TrackPress(p, Now);
    }

    private void ReleaseIsland()
        => OnIslandMouseUp(IslandHost, Press(UIElement.MouseLeftButtonUpEvent, 1));

    /// <summary>Presses the island, moves the cursor by <paramref name="dx"/>, <paramref name="dy"/>
    /// DIPs in 60 steps a second over <paramref name="seconds"/>, holds still for
    /// <paramref name="rest"/> and lets go unless told not to.</summary>
    private void DragIsland(double dx, double dy, double seconds = .3, double rest = .15, bool release = true)
    {
        PressIsland();
        var start = _simCursor!.Value;
        // For example, 0.3 s gives 18 steps. There is always at least one step.
        int steps = Math.Max(1, (int)Math.Round(seconds * 60));
        for (int i = 1; i <= steps; i++)
        {
            _clockSkew += TimeSpan.FromSeconds(seconds / steps);
            // Each step is measured from the start point rather than the last one, so rounding in
            // Px doesn't build up over the drag.
            MoveHeld(new POINT(start.X + Px(dx * i / steps), start.Y + Px(dy * i / steps)));
        }
        // Moves the clock forward and then reports the same point again, so the hold is seen as
        // time spent standing still.
        if (rest > 0) { _clockSkew += TimeSpan.FromSeconds(rest); MoveHeld(_simCursor!.Value); }
        if (release) ReleaseIsland();
    }

    /// <summary>Sets the time away the check pretends to, stops the running count and parks the
    /// cursor off the island for one tick.</summary>
    private void ComeBackIn(double seconds)
    {
        _comeBackForCheck = TimeSpan.FromSeconds(seconds);
        _comeBackTimer.Stop();
        _comeBackDue = false;
        CursorFor(OffIsland, 0.05);
    }

    /// <summary>Waits out one frame of the render pass.</summary>
    private static Task NextFrameAsync()
    {
        // Continuations run asynchronously so an awaiting check doesn't resume inside the
        // Rendering handler.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CompositionTarget.Rendering += OnNext;
        return tcs.Task;

        void OnNext(object? _, EventArgs? __)
        {
            // Unsubscribes on the first frame, so each call waits exactly one frame and leaves no
            // handler behind.
            CompositionTarget.Rendering -= OnNext;
            tcs.TrySetResult();
        }
    }

    /// <summary>A left press and release on an element.</summary>
    private static void ClickOn(UIElement element)
    {
        element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Mouse.MouseDownEvent });
        element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Mouse.MouseUpEvent });
    }

    /// <summary>Drag-and-drop event data over the island, or null when it can't be built.</summary>
    private DragEventArgs? Drag(RoutedEvent routedEvent, IDataObject? data)
    {
        // DragEventArgs has no public constructor, so the internal one is found by reflection.
        var ctor = typeof(DragEventArgs).GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                      .FirstOrDefault(c => c.GetParameters().Length == 5);
        // Returns null when no internal constructor with five parameters is found.
        if (ctor == null) return null;
        var e = (DragEventArgs)ctor.Invoke(new object[] { data!, DragDropKeyStates.LeftMouseButton, DragDropEffects.Copy | DragDropEffects.Move, IslandHost, new Point(20, 10) });
        e.RoutedEvent = routedEvent;
        return e;
    }

    private void StartTypingForCheck()
    {
        _editingNotes = true;
        // Typing needs keyboard focus, so the no-activate style is dropped while notes are being
        // edited.
        SetNoActivate(false);
    }

    private bool NoActivate
        => (GetWindowLongPtr(_hwnd, GWL_EXSTYLE) & WS_EX_NOACTIVATE) != 0;
    private void UseLyrics(MediaSnapshot song, string line)
    {
        _lyricsTrack = song.TrackKey;
        _lyrics = new[] { new LyricLine(TimeSpan.Zero, line) };
        _lyricsState = LyricsState.Ready;
        // Resets to the sentinel so TickLyrics treats the single new line as fresh and shows it,
        // even if the index would otherwise match.
        _lyricsIndex = int.MinValue;
        TickLyrics(false);
        UpdateMode();
    }

    private static (string name, ImageSource? icon, double level, double peak, bool playing, bool muted)[] DemoMixerApps(int count)
        => Enumerable.Range(0, count)
            .Select(i => ($"App {i + 1}", (ImageSource?)DemoArt.CreateIcon((uint)i), 0.5, 0.2, i == 0, false))
            .ToArray();

    /// <summary>Registers for display on/off notifications on the main window, and drops the
    /// registration when the window closes.</summary>
    private void WatchDisplayPower()
    {
        // Needs a handle first, and skips the call if a registration already exists so it isn't
        // registered twice.
        if (_hwnd == IntPtr.Zero || _displayNotification != IntPtr.Zero) return;
        _displayNotification = RegisterPowerSettingNotification(_hwnd, ref s_displayState, 0);
        Closed += (_, _) =>
        {
            if (_displayNotification != IntPtr.Zero) UnregisterPowerSettingNotification(_displayNotification);
            _displayNotification = IntPtr.Zero;
        };
    }

    private void OnPowerBroadcast(nint wParam, nint lParam)
    {
        // PBT_POWERSETTINGCHANGE
        if (wParam.ToInt64() != 0x8013 || lParam == IntPtr.Zero) return;

        // POWERBROADCAST_SETTING: GUID (16 bytes), DataLength (4), Data (...). The display's state
        // is a DWORD at offset 20 — 0 off, 1 on, 2 dimmed.
        var guid = Marshal.PtrToStructure<Guid>(lParam);
        if (guid != s_displayState) return;
        int state = Marshal.ReadInt32(lParam, 0x14);
        // Only 0 counts as off, so a dimmed display (2) still counts as on.
        _vm.Usage.Tracker?.SetDisplayOn(state != 0);
    }

    /// <summary>True for the first three seconds after launch, and while an intro that runs at
    /// startup is under way.</summary>
    private bool InStartupGrace
        => DateTime.UtcNow - _startedAt < TimeSpan.FromSeconds(3) || _intro is { AtStartup: true };
}
