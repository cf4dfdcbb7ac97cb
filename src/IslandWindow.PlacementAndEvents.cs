/*
 * Part of the island window that places it on the chosen monitor, picks its glow colour and
 * strength, and reacts to system events (window messages, display and DPI changes, media, volume,
 * audio device, power) by updating the view model and showing HUDs or bubbles. Placement keeps a
 * home point (top centre of the screen, in physical pixels) plus the current offset in
 * `_ox`/`_oy`, and re-runs when DPI or display settings change. `ApplySettings` re-runs placement,
 * notifications, lyrics, fullscreen state, mode and glow in sequence. When `s_diagnostics` is on,
 * `WriteDiagnostics` appends one state line per call to a log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WindowsNotch.Animation;
using WindowsNotch.Controls;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using WindowsNotch.Views;

namespace WindowsNotch;

public partial class IslandWindow : Window
{
    private static readonly TimeSpan LyricsLead = TimeSpan.FromMilliseconds(250.0);

    /// <summary>
    /// Uses the default case-sensitive comparer, so a name is only found if it is passed in the
    /// same lowercase form as these entries.
    /// </summary>
    private static readonly HashSet<string> s_notGames = new HashSet<string>
    {
        "vlc", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "potplayer", "potplayer64", "potplayermini", "potplayermini64", "mpv",
        "wmplayer", "microsoft.media.player", "video.ui", "kodi", "plex", "powerpnt", "obs64", "obs32"
    };

    private static readonly TimeSpan LeaveCloseDelay = TimeSpan.FromMilliseconds(1200.0);

    private static readonly TimeSpan IntroWatchdogAfter = TimeSpan.FromSeconds(12.0);

    private static readonly SolidColorBrush s_introWhite = Frozen(Color.FromArgb(230, 255, 255, 255));

    private static readonly TimeSpan HoldToLift = TimeSpan.FromSeconds(0.6);

    private static readonly TimeSpan TuckHold = TimeSpan.FromSeconds(0.3);

    private static readonly TimeSpan SampleWindow = TimeSpan.FromMilliseconds(150.0);

    /// <summary>
    /// Defaults to 1.0, and every change of the value calls ApplyGlowOpacity so the halo follows
    /// it.
    /// </summary>
    public static readonly DependencyProperty GlowLevelProperty = DependencyProperty.Register("GlowLevel", typeof(double), typeof(IslandWindow), new PropertyMetadata(1.0, (DependencyObject d, DependencyPropertyChangedEventArgs _) => ((IslandWindow)d).ApplyGlowOpacity()));

    private static readonly double[] CanvasHeights = new double[] { 150.0, 215.0, 460.0 };

    private static Guid s_displayState = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

    /// <summary>
    /// Only the exact value "1" turns diagnostics on; any other value, or none, leaves them off.
    /// </summary>
    private static readonly bool s_diagnostics = Environment.GetEnvironmentVariable("ISLET_DIAG") == "1";

    public (Color Color, double Strength) CurrentGlow
    {
        get
        {
            return (this.HaloColor, this._glowStrength);
        }
    }

    private void ApplyGlowTheme()
    {
        // Wallpaper theme uses the wallpaper's colour with strength raised to at least 0.7 (a
        // wallpaper strength of 0.4 gives 0.7), or the theme's base colour at 1.0 while no
        // wallpaper service exists. Custom parses the saved hex and falls back to the Violet base.
        // Every other theme uses its base colour at 1.0.
        var (color, strength) = ((_settings.GlowTheme == GlowTheme.Wallpaper) ? ((_wallpaper != null) ? (_wallpaper.GlowColor, Math.Max(0.7, _wallpaper.GlowStrength)) : (GlowPalette.BaseFor(_settings.GlowTheme), 1.0)) : ((_settings.GlowTheme != GlowTheme.Custom) ? (GlowPalette.BaseFor(_settings.GlowTheme), 1.0) : (GlowPalette.ParseHex(_settings.CustomGlowColor, GlowPalette.BaseFor(GlowTheme.Violet)), 1.0)));
        // An explicit override beats the album colour, and the chosen source is kept in
        // _glowSource.
        _glowSource = _glowOverride ?? AlbumGlowColor();
        // When a song colour exists it replaces the theme colour and forces full strength.
        if (_glowSource is { } song)
        {
            strength = 1.0;
            color = song;
        }
        SetGlow(color, strength);
    }

    private string PerfStep()
    {
        TimeSpan totalProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;
        // Processor seconds used since the previous call, times 100; 0.05 s of CPU time gives
        // "cpu=5.0%". Time on several cores adds up, so the figure can go over 100.
        double percent = (totalProcessorTime - _lastCpu).TotalSeconds * 100.0;
        _lastCpu = totalProcessorTime;
        return $"cpu={percent:0.0}%";
    }

    private void WriteDiagnostics()
    {
        string text = $"{DateTime.Now:HH:mm:ss} {PerfStep()} mode={_mode} frameLoop={_frameLoopRunning} frames/s={FrameCount} " + $"asleep={_asleep} hover={_hovering} clickThrough={_clickThrough} playing={_vm.IsPlaying} " + $"w={_w.Value:0.0}->{_w.Target:0.0} h={_h.Value:0.0}->{_h.Target:0.0} y={_y.Value:0.00} t={_t.Value:0.000} " + $"visualizers={Visualizer.ActiveCount} " + $"backdrop={_backdropLuminance:0.00} glow={GlowLevel:0.00} " + $"pulse={_listener.IsRunning}/{_listener.HasSignal} beats={_listener.BeatCount} bass={_listener.Bass:0.00} " + $"lyrics={_lyricsState} timer={_vm.Timer.IsActive} intro={_intro?.Kind}{((_intro?.Calm ?? false) ? "/calm" : "")} " + (_tucked ? "away=tucked" : (_away ? $"away={_ox.Value:0},{_oy.Value:0}{(_returning ? "/home" : "")}" : "away=home"));
        // Resetting here makes frames/s count only the frames drawn since the previous log line.
        FrameCount = 0;
        // Write failures are swallowed, so logging can never throw into the caller.
        try
        {
            File.AppendAllText(Path.Combine(SettingsStore.Folder, "diag.log"), text + Environment.NewLine);
        }
        catch
        {
        }
    }

    private void OnNotificationArrived(object sender, IslandNotification notification)
    {
        if (_vm.OnNotificationArrived(notification))
        {
            ShowNotificationBubble(notification);
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_MOUSEACTIVATE: replies MA_NOACTIVATE (3) so clicks do not take focus from other apps,
        // except while notes are being edited, when MA_ACTIVATE (1) lets the window take keyboard
        // focus.
        if (msg == 33)
        {
            handled = true;
            return new IntPtr((!_editingNotes) ? 3 : 1);
        }
        // WM_POWERBROADCAST and WM_HOTKEY are only observed; handled stays false, so default
        // processing still runs.
        if (msg == 536)
        {
            OnPowerBroadcast(wParam, lParam);
        }
        if (msg == 786 && wParam.ToInt32() == HotkeyId)
        {
            OnOverlayHotkey();
        }
        return IntPtr.Zero;
    }

    public void PlaceOnDisplay()
    {
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }
        System.Windows.Forms.Screen[] allScreens = System.Windows.Forms.Screen.AllScreens;
        // Screen choice falls back from the saved device name to the primary screen, then to the
        // first screen.
        System.Drawing.Rectangle bounds = ((allScreens.FirstOrDefault(s => s.DeviceName == _settings.DisplayDeviceName) ?? System.Windows.Forms.Screen.PrimaryScreen) ?? allScreens[0]).Bounds;
        // Looks up the monitor handle at the screen's centre, taking the nearest monitor
        // (MONITOR_DEFAULTTONEAREST).
        _monitor = Native.MonitorFromPoint(new Native.POINT(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2), 2u);
        double monitorScale = Native.GetMonitorScale(_monitor);
        // Width is in device-independent units and is turned into physical pixels. At scale 1.5 a
        // width of 400 is 600 px, so on a 1920 px screen home.left is (1920 - 600) / 2 = 660, at
        // the top edge.
        int width = (int)Math.Round(Width * monitorScale);
        (int left, int top) home = (bounds.Left + (bounds.Width - width) / 2, bounds.Top);
        // In offscreen mode _offscreenShift holds the distance from the real home to (-20000,
        // -20000), and that point becomes home.
        _offscreenShift = _offscreen ? new Vector(-20000 - home.left, -20000 - home.top) : default;
        if (_offscreen)
        {
            home = (-20000, -20000);
        }
        var (displayBounds, displayWork) = DisplayRects();
        // Captured before SnapHome runs, so it reflects the held or away state from before any
        // snapping.
        bool heldOrAway = _away || _tucked || _lifted || _press != null;
        bool homeChanged = home.left != _home.left || home.top != _home.top || displayBounds != _displayBounds || Math.Abs(monitorScale - _homeScale) > 0.001;
        if (homeChanged)
        {
            // SnapHome runs before the new home, scale and display rectangles replace the stored
            // ones.
            SnapHome();
        }
        (_home, _homeScale, _displayBounds, _displayWork) = (home, monitorScale, displayBounds, displayWork);
        // The current offset is in device-independent units, so it is scaled to pixels before
        // being added to home.
        int x = home.left + (int)Math.Round(_ox.Value * monitorScale);
        int y = home.top + (int)Math.Round(_oy.Value * monitorScale);
        _placed = (x, y);
        // SWP_NOSIZE | SWP_NOACTIVATE: moves the window and keeps it topmost without resizing it
        // or taking focus.
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, x, y, 0, 0, 17u);
        // The mode is recomputed only when home moved while the island was away, tucked, lifted or
        // pressed.
        if (homeChanged && heldOrAway)
        {
            UpdateMode();
        }
        KeepOnScreen();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Queued at Background priority, so placement runs after the base DPI handling and any
        // higher-priority dispatcher work.
        base.Dispatcher.BeginInvoke(new Action(PlaceOnDisplay), DispatcherPriority.Background);
    }

    private void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
        // Runs the refresh on the window's dispatcher at Background priority.
        Dispatcher.BeginInvoke(() =>
        {
            PlaceOnDisplay();
            _wallpaper?.RefreshAsync(force: true);
            _vm.Controls.InitializeBrightnessAsync();
        }, DispatcherPriority.Background);
    }

    private void KeepOnTop()
    {
        if (_hwnd != IntPtr.Zero)
        {
            // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE: only reasserts topmost z-order.
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, 19u);
        }
    }

    public void ApplySettings()
    {
        PlaceOnDisplay();
        _wallpaper?.RefreshAsync(force: true);
        if (_settings.ShowNotifications)
        {
            _notifications.Start();
        }
        else
        {
            _notifications.Stop();
        }
        ReconcileDnd();
        if (!_settings.SleepWhenIdle)
        {
            _asleep = false;
        }
        RefreshLyrics();
        RefreshFullscreenState();
        // The mode is worked out after lyrics and fullscreen state are refreshed, and glow and
        // backdrop come after it.
        UpdateMode();
        ApplyGlowTheme();
        ApplyBackdrop();
        // A negative luminance means none has been measured yet, so the glow target falls back to
        // full (1.0).
        if (_backdropLuminance >= 0.0)
        {
            OnBackdropLuminance(_backdropLuminance);
        }
        else
        {
            SetGlowTarget(1.0);
        }
        UpdateGlowAnimation();
    }

    private void RefreshFullscreenState()
    {
        // False while no fullscreen detector exists.
        _hiddenForFullscreen = _settings.HideInFullscreen && _fullscreen is { IsFullscreen: true };
        if (FullscreenInFront)
        {
            DropIntro();
        }
        UpdateMode();
    }

    private void OnMediaChanged(object sender, EventArgs e)
    {
        OnMedia(_media.Current);
    }

    private void OnMedia(MediaSnapshot snapshot)
    {
        _vm.ApplyMedia(snapshot);
        RefreshLyrics();
        // A new playing track becomes a pending bubble, except during startup grace.
        if (snapshot != null && snapshot.IsPlaying && snapshot.TrackKey != _lastTrackKey && !InStartupGrace)
        {
            _pendingSongBubble = snapshot.TrackKey;
        }
        if (snapshot != null)
        {
            _lastTrackKey = snapshot.TrackKey;
        }
        UpdateProgressTimer();
        UpdateMode();
        RefreshGlowSource();
        // The pending bubble waits until a snapshot of that same track carries art. Snapshots
        // without art, or from another track, leave it pending.
        if (_pendingSongBubble == null || snapshot == null || snapshot.Art == null || snapshot.TrackKey != _pendingSongBubble)
        {
            return;
        }
        _pendingSongBubble = null;
        // Lock-in mode suppresses song announcements entirely.
        bool announce = _settings.AnnounceSongs && !_vm.Timer.IsLockInActive;
        if (announce)
        {
            // The dot and the idle pill, or the intro, count as a visible pill; a tucked island
            // holds the bubble until it is back.
            announce = _mode is Mode.Dot or Mode.Idle or Mode.Intro || _tucked;
        }
        if (announce)
        {
            ShowSongBubble(snapshot.Art);
        }
    }

    private void OnVolumeChanged(object sender, EventArgs e)
    {
        _vm.ApplyVolume();
        // Volume changes during startup grace update the view model without showing a HUD.
        if (_settings.ShowVolumeHud && !InStartupGrace)
        {
            ShowHud(HudKind.Volume, "", "", 1.6, mustSee: false);
        }
    }

    private void OnAudioDeviceChanged(object sender, EventArgs e)
    {
        _vm.ApplyVolume();
        // A blank device name is shown as the generic "Audio device".
        string text = (string.IsNullOrWhiteSpace(_audio.DeviceName) ? "Audio device" : _audio.DeviceName);
        ShowHud(HudKind.Device, text, "Now playing here", 2.6, mustSee: false);
    }

    private void OnPowerChanged(object sender, PowerEvent kind)
    {
        _vm.ApplyPower();
        switch (kind)
        {
            case PowerEvent.PluggedIn:
                // Reads "Charging" when charging or below 100 %. At 100 % and not charging it
                // reads "Plugged in".
                ShowHud(HudKind.Power, (_power.IsCharging || _power.Percent < 100) ? "Charging" : "Plugged in", "", 3.0, mustSee: false);
                break;
            case PowerEvent.Unplugged:
                ShowHud(HudKind.Power, "On battery", "", 2.5, mustSee: false);
                break;
            case PowerEvent.LowBattery:
                // Low battery is the only power HUD with mustSee set, and it stays up longest (4
                // s). Power events not listed here only refresh the view model.
                ShowHud(HudKind.Power, "Low battery", "", 4.0, mustSee: true);
                break;
        }
    }

    private void UpdateProgressTimer()
    {
        // The timer ticks only while the island is expanded and playing media that has a timeline.
        // Starting or stopping only on a state change leaves a running timer undisturbed by
        // repeated calls.
        bool wanted = _expanded && _vm.IsPlaying && _vm.HasTimeline;
        if (wanted && !_progressTimer.IsEnabled)
        {
            _progressTimer.Start();
        }
        else if (!wanted && _progressTimer.IsEnabled)
        {
            _progressTimer.Stop();
        }
    }

    /// <summary>
    /// Mutable state for one intro run. Kind is fixed at construction, AtStartup can only be set in
    /// an initializer, and the rest changes while the run is in progress.
    /// </summary>
    private sealed class IntroRun
    {
        public IntroRun(IntroKind kind)
        {
            Kind = kind;
            // Key starts at -1 and Width at 168.0 until the run sets them.
            Key = -1;
            Width = 168.0;
        }

        public IntroKind Kind { get; }

        public bool AtStartup { get; init; }

        public bool Calm { get; set; }

        public bool Started { get; set; }

        public double Offset { get; set; }

        public int Key { get; set; }

        public double Width { get; set; }

        public bool GreetingShown { get; set; }

        public TimeSpan? T0 { get; set; }

        public TimeSpan LastFrame { get; set; }

        public TimeSpan Skew0 { get; set; }

        public double Ms { get; set; }
    }

    private readonly partial record struct IntroLook(double Root, double Body, double Light, double Rim, double Bloom, double Trace, double Spin, double Floor, double Settle, double Ring);
}
