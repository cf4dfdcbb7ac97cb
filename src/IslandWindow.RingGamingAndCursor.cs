/*
 * Loads synced lyrics and shows the current line, draws the focus-timer progress ring around the
 * island shape, and decides when the audio listener runs and which colour the glow takes. It also
 * walks the visual tree to report clipped or trimmed content, runs a gaming overlay from a
 * one-second timer, and polls the cursor every 50 ms. The cursor poll drives click-through, hover,
 * idle sleep and collapsing. Ring drawing hangs off timer events and a shared ambient ticker.
 * Lyrics work is gated by the _lyricsState, _lyricsTrack and _lyricsIndex fields that the other
 * methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsNotch.Controls;
using WindowsNotch.Interop;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using WindowsNotch.Views;

namespace WindowsNotch;

public partial class IslandWindow
{
    async Task LoadLyricsAsync(MediaSnapshot s)
    {
        // The token source is stored in _lyricsCts before awaiting. After the await, a cancelled
        // token or a _lyricsTrack that no longer matches s.TrackKey drops the result, so a slow
        // lookup for an earlier song cannot overwrite the current one.
        var cts = _lyricsCts = new CancellationTokenSource();
        LyricLine[]? lines;
        try
        {
            lines = await LyricsService.FindAsync(s.Title, s.Artist, s.AppName, s.Duration, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // Any failure other than cancellation is treated like "no lyrics found", so the user
            // sees the missing status instead of an exception.
            lines = null;
        }
        if (cts.IsCancellationRequested || _lyricsTrack != s.TrackKey) return;

        _lyrics = lines;
        // Resetting to a value that is not a line index makes the next TickLyrics see a change and
        // show the line for the current position.
        _lyricsIndex = int.MinValue;
        if (lines == null)
        {
            _lyricsState = LyricsState.Missing;
            // The status counts as current for 2.5 s. UpdateMode is re-run 100 ms after that
            // window ends, so the mode can move away from lyrics once the message has expired.
            _lyricsMissingUntil = DateTime.UtcNow.AddSeconds(2.5);
            LyricsLayer.ShowStatus("No synced lyrics for this song", _mode == Mode.Lyrics);
            _ = AfterDelay(2600, UpdateMode);
        }
        else
        {
            _lyricsState = LyricsState.Ready;
            TickLyrics(_mode == Mode.Lyrics);
        }
        UpdateCardLyrics();
        if (_mode == Mode.Lyrics) ApplyTargets();
        UpdateMode();
        UpdateLyricsTicker();
    }

    /// <summary>
    /// When started from the UI thread, the await resumes on the dispatcher, so the action runs
    /// there. Callers discard the task.
    /// </summary>
    static async Task AfterDelay(int milliseconds, Action action)
    {
        await Task.Delay(milliseconds);
        action();
    }

    void TickLyrics(bool animate = true)
    {
        // This does nothing unless lyrics are loaded and a media snapshot exists.
        if (_lyricsState != LyricsState.Ready || _lyrics == null || _vm.Snapshot is not { } snapshot) return;

        // Looking ahead by LyricsLead lets a line appear slightly before it is sung. A negative
        // index (before the first line) is shown as empty text.
        var index = LyricsService.IndexAt(_lyrics, snapshot.LivePosition + LyricsLead);
        // Redraws happen only when the line changes, so frequent ticks within one line cost
        // nothing.
        if (index == _lyricsIndex) return;
        _lyricsIndex = index;
        LyricsLayer.ShowLine(index >= 0 ? _lyrics[index].Text : string.Empty, animate && _mode == Mode.Lyrics);
        UpdateCardLyrics();
        if (_mode == Mode.Lyrics) ApplyTargets();
    }

    void UpdateLyricsTicker()
    {
        // The ticker runs only while lyrics are ready, media is playing, lyrics are enabled and no
        // capture is in progress. The IsEnabled checks make repeated calls harmless.
        var run = _lyricsState == LyricsState.Ready && _vm.IsPlaying && _settings.ShowLyrics && !_capturing;
        if (run && !_lyricsTimer.IsEnabled)
        {
            _lyricsTimer.Start();
            return;
        }
        if (!run && _lyricsTimer.IsEnabled) _lyricsTimer.Stop();
    }

    void OnTimerChanged()
    {
        ApplyRing();
        // In idle mode the ring is the only moving part, so the targets are re-applied to follow
        // it.
        if (_mode == Mode.Idle) ApplyTargets();
    }

    void OnTimerFinished()
    {
        if (_settings.TimerChime && !_capturing) FocusTimer.PlayChime();

        // The rounded total is used, e.g. 24.6 minutes gives "25 min locked in" or "25 min of
        // focus".
        var minutes = $"{Math.Round(_vm.Timer.Total.TotalMinutes):0} min";
        if (_vm.Timer.IsLockIn)
            ShowHud(HudKind.Timer, "Lock-in complete", minutes + " locked in", 5, true);
        else
            ShowHud(HudKind.Timer, "Time's up", minutes + " of focus", 5, true);

        SwirlGlow();
        // The celebration starts at full strength and falls linearly as _ringClock grows, reaching
        // zero at 2.6: e.g. at 1.3 it is 0.5.
        _ringCelebrate = 1;
        _ringClock = 0;
        // The handler is created once and reused, so the same delegate instance that is added can
        // later be removed from AmbientTicker.
        _ringTick ??= dt =>
        {
            _ringClock += dt;
            _ringCelebrate = Math.Max(0, 1 - _ringClock / 2.6);
            ApplyRing();
            if (_ringCelebrate <= 0) AmbientTicker.Remove(_ringTick);
        };
        AmbientTicker.Add(_ringTick);
    }

    bool RingHidesGlow => _ringShare >= RingTakesOver;

    /// <summary>
    /// Parsed as (inactive and not celebrating) or hidden, so a finished timer keeps its ring only
    /// while the celebration is fading.
    /// </summary>
    double RingShare(double h)
    {
        var timer = _vm.Timer;
        if (!timer.IsActive && !(_ringCelebrate > 0) || _mode == Mode.Hidden) return 0;
        var shown = RingShown(h);
        // Values under 0.02 snap to zero so a barely visible ring does not count as present.
        if (shown < 0.02) return 0;
        return shown * (timer.IsActive ? 1 : _ringCelebrate);
    }

    /// <summary>
    /// This is an inverted smoothstep over heights 46 to 82. At h ≤ 46 it is full, at h ≥ 82 it is
    /// zero, and at h = 64 it gives t = 0.5, so 0.5 × _introRingBack.
    /// </summary>
    double RingShown(double h)
    {
        var t = Math.Clamp((h - 46) / 36, 0, 1);
        return (1 - t * t * (3 - 2 * t)) * _introRingBack;
    }

    void ApplyRing()
    {
        var share = RingShare(_shapeH);
        // The share is only stored when it moves by more than 0.002, or when it drops to zero, so
        // small jitter does not re-apply glow opacity.
        if (Math.Abs(share - _ringShare) > 0.002 || share == 0 && _ringShare != 0)
        {
            // If this change crosses RingTakesOver, the glow's visibility must flip. ApplyShape is
            // then called and nothing is drawn here; _ringShare is left unchanged by this method.
            if (share >= RingTakesOver != RingHidesGlow)
            {
                ApplyShape();
                return;
            }
            _ringShare = share;
            ApplyGlowOpacity();
        }

        var timer = _vm.Timer;
        double w = _shapeW, h = _shapeH, r = _shapeR, ear = _shapeEar;
        var shown = RingShown(h);
        var celebrating = _ringCelebrate > 0;
        // w < 4 guards against drawing a ring around a shape that has collapsed to almost nothing.
        if (!(timer.IsActive || celebrating) || _mode == Mode.Hidden || shown < 0.02 || w < 4)
        {
            if (RingHost.Visibility != Visibility.Collapsed) RingHost.Visibility = Visibility.Collapsed;
            return;
        }

        var lockIn = timer.IsLockIn;
        // The stroke brush is rebuilt only when the lock-in flag flips or no brush exists yet,
        // with a separate colour for lock-in.
        if (_ringIsLockIn != lockIn || RingPath.Stroke == null)
        {
            _ringIsLockIn = lockIn;
            RingPath.Stroke = Frozen(lockIn ? Color.FromRgb(255, 122, 112) : Color.FromRgb(255, 181, 71));
        }

        // The ring sits gap px outside the shape on every side, shifted right by ear. Example: w =
        // 200, h = 32, r = 16, ear = 10 gives left 6.8, top −3.2, size 206.4 × 38.4 and radius
        // 19.2.
        var gap = h < 30 ? 3.6 : 3.2;
        var left = ear - gap;
        var top = -gap;
        var width = w + 2 * gap;
        var height = h + 2 * gap;
        var radius = r + gap;
        RingTrack.Data = RingGeometry.Outline(left, top, width, height, radius, 1);
        // The track is always the full outline. The progress path follows timer.Fraction, or is
        // full while celebrating.
        RingPath.Data = RingGeometry.Outline(left, top, width, height, radius, celebrating ? 1 : timer.Fraction);
        var thickness = h < 30 ? 1.8 : 2.1;
        RingPath.StrokeThickness = RingTrack.StrokeThickness = thickness;
        // While celebrating, the opacity oscillates between 0.3 and 1 at 1.6 cycles per unit of
        // _ringClock, scaled by the fading strength. A paused timer shows the ring at 45%.
        var pulse = celebrating
            ? _ringCelebrate * (0.3 + 0.7 * (0.5 + 0.5 * Math.Cos(_ringClock * 2 * Math.PI * 1.6)))
            : 1;
        RingHost.Opacity = shown * pulse * (timer.IsPaused ? 0.45 : 1);
        RingHost.Visibility = Visibility.Visible;
    }

    void UpdateAudioPulse()
    {
        var musicMode = _mode is Mode.Music or Mode.Lyrics or Mode.Visualizer;
        // Beat glow counts only when the glow is on screen, not displaced by the ring, and the
        // mode is not hidden, notification or HUD.
        var beatGlow = _settings.BeatGlow && GlowShown && !RingHidesGlow
            && _mode is not (Mode.Hidden or Mode.Notification or Mode.Hud);
        var live = LiveListens;
        // The listener runs only while playing, not capturing, and at least one consumer wants
        // audio levels.
        if (!_capturing && _vm.IsPlaying && (musicMode || beatGlow || live))
        {
            _listener.Start();
            return;
        }
        _listener.Stop();
    }

    Color? AlbumGlowColor()
    {
        // The album colour is used only when album glow is on, something is playing and artwork
        // exists.
        if (!_settings.AlbumGlow || !_vm.IsPlaying || !_vm.HasArt) return null;
        var accent = _vm.AccentBrush.Color;
        if (!IsColourful(accent)) return null;
        return accent;
    }

    static bool IsColourful(Color c)
    {
        var (_, saturation, value) = GlowPalette.ToHsv(c);
        // Washed-out or dark colours are rejected: pure grey has saturation 0 and fails, as does
        // any colour with value below 0.35.
        return saturation >= 0.25 && value >= 0.35;
    }

    void RefreshGlowSource()
    {
        // While the intro is running, a changed source is not applied. _introHeldGlow is set
        // instead, marking that it is still pending.
        if (_intro is { Started: true })
        {
            if ((_glowOverride ?? AlbumGlowColor()) != _glowSource) _introHeldGlow = true;
            return;
        }
        // A notification override takes precedence over the album colour. The theme is reapplied
        // and swirled only when the chosen colour differs from _glowSource.
        if ((_glowOverride ?? AlbumGlowColor()) == _glowSource) return;
        ApplyGlowTheme();
        SwirlGlow();
    }

    void TintForNotification(ImageSource icon)
    {
        // Only bitmap icons can be sampled, so any other image source leaves the glow as it is.
        if (!_settings.BrandGlow || icon is not BitmapSource bitmap) return;
        var vibrant = ArtColors.Vibrant(bitmap);
        if (!IsColourful(vibrant)) return;
        _glowOverride = vibrant;
        RefreshGlowSource();
    }

    internal List<string> FindCutOff()
    {
        var found = new List<string>();
        // Layout is forced first so that ActualWidth, ActualHeight and transforms reflect the
        // current state.
        UpdateLayout();
        var layer = LayerFor(_mode);
        if (layer == null || layer.Visibility != Visibility.Visible
            || ContentHost.ActualWidth < 1 || ContentHost.ActualHeight < 1)
            return found;

        // The starting region is the content host's bounds, narrowed by any clip on the active
        // layer.
        var visible = new Rect(0, 0, ContentHost.ActualWidth, ContentHost.ActualHeight);
        if (ClipOf(layer) is { } clip) visible.Intersect(clip);
        Walk(layer, visible, found);
        return found;
    }

    /// <summary>
    /// The area narrows at each clip on the way down, so nested clips accumulate. Content that is
    /// cut off is reported once and not descended into. Content that fits is still checked for text
    /// trimming and then walked.
    /// </summary>
    void Walk(DependencyObject node, Rect visible, List<string> found)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            if (VisualTreeHelper.GetChild(node, i) is not FrameworkElement child
                || child.Visibility != Visibility.Visible || child.Opacity < 0.05
                || child.ActualWidth < 0.5 || child.ActualHeight < 0.5)
                continue;

            var area = visible;
            if (ClipOf(child) is { } clip) area.Intersect(clip);

            if (IsContent(child))
            {
                var box = child.TransformToAncestor(ContentHost).TransformBounds(new Rect(child.RenderSize));
                if (!Fits(box, area))
                {
                    found.Add(Describe(child, box, area));
                    continue;
                }
                if (child is TextBlock text && Trimmed(text) is { } trimmed) found.Add(trimmed);
            }

            // A scroll viewer that can actually scroll is meant to overflow, so its content is not
            // checked.
            if (child is ScrollContentPresenter && child.TemplatedParent is ScrollViewer viewer
                && (viewer.ScrollableHeight > 0.5 || viewer.ScrollableWidth > 0.5))
                continue;

            Walk(child, area, found);
        }
    }

    /// <summary>
    /// Up to three clips (layout clip, explicit Clip, ClipToBounds) are each mapped to content-host
    /// coordinates and intersected. An empty geometry yields an empty rect, which empties the
    /// result. Null means the element has no clip. Each clip is approximated by its bounding box.
    /// </summary>
    Rect? ClipOf(FrameworkElement e)
    {
        Rect? result = null;
        foreach (var geometry in new Geometry?[]
                 {
                     LayoutInformation.GetLayoutClip(e),
                     e.Clip,
                     e.ClipToBounds ? new RectangleGeometry(new Rect(e.RenderSize)) : null,
                 })
        {
            if (geometry == null) continue;
            var bounds = geometry.IsEmpty()
                ? Rect.Empty
                : e.TransformToAncestor(ContentHost).TransformBounds(geometry.Bounds);
            if (result is { } previous)
            {
                previous.Intersect(bounds);
                bounds = previous;
            }
            result = bounds;
        }
        return result;
    }

    static bool IsContent(FrameworkElement e)
    {
        // Text counts only when it has visible characters, including text held in inlines.
        if (e is TextBlock text) return !string.IsNullOrWhiteSpace(TextOf(text));
        return e is ButtonBase or TextBoxBase or Image
            or PillSlider or SmoothBar or RingDial or ColorWheel or PictureFramer;
    }

    string? Trimmed(TextBlock t)
    {
        // Nothing is reported when trimming is off or the element is marked as allowed to trim.
        if (t.TextTrimming == TextTrimming.None || Fit.GetMayTrim(t)) return null;

        var text = TextOf(t);
        // The probe copies the font and layout properties that affect size, but has no trimming,
        // so its measure gives the full size the text needs.
        var probe = new TextBlock
        {
            Text = text,
            FontFamily = t.FontFamily,
            FontSize = t.FontSize,
            FontStyle = t.FontStyle,
            FontWeight = t.FontWeight,
            FontStretch = t.FontStretch,
            Padding = t.Padding,
            FlowDirection = t.FlowDirection,
            TextWrapping = t.TextWrapping,
            LineHeight = t.LineHeight,
            LineStackingStrategy = t.LineStackingStrategy,
            TextTrimming = TextTrimming.None,
        };
        TextOptions.SetTextFormattingMode(probe, TextOptions.GetTextFormattingMode(t));
        Typography.SetNumeralAlignment(probe, Typography.GetNumeralAlignment(t));
        Typography.SetNumeralStyle(probe, Typography.GetNumeralStyle(t));
        Typography.SetCapitals(probe, Typography.GetCapitals(t));

        // Single-line text is measured at unlimited width. Example: it needs 120.4 px but has 110,
        // which exceeds the 1 px tolerance, so it is reported.
        if (t.TextWrapping == TextWrapping.NoWrap)
        {
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var needed = probe.DesiredSize.Width;
            if (!(needed > t.ActualWidth + 1)) return null;
            return $"\"{Short(text)}\" on {PageOf(t)} is trimmed: it needs {needed:0.#} px and has {t.ActualWidth:0.#}";
        }

        // Wrapping text is measured at the real width, and the height it needs is compared with
        // the height it has.
        probe.Measure(new Size(t.ActualWidth, double.PositiveInfinity));
        var neededHeight = probe.DesiredSize.Height;
        if (!(neededHeight > t.ActualHeight + 1)) return null;
        return $"\"{Short(text)}\" on {PageOf(t)} is trimmed: it needs {neededHeight:0.#} px of height and has {t.ActualHeight:0.#}";
    }

    static string TextOf(TextBlock t)
    {
        // When Text is empty but the block holds inlines, their text is gathered through a
        // TextRange.
        if (t.Text.Length <= 0 && LogicalTreeHelper.GetChildren(t).OfType<Inline>().Any())
            return new TextRange(t.ContentStart, t.ContentEnd).Text;
        return t.Text;
    }

    /// <summary>
    /// This climbs visual parents. A user control in the settings namespace is named by its type
    /// without a trailing "Page" or "View", e.g. "NotesView" gives "Notes".
    /// </summary>
    string PageOf(DependencyObject element)
    {
        for (var node = element; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is SettingsPage) return "Settings › " + _vm.Settings.Section;
            if (node is UserControl control && control.GetType().Namespace == typeof(SettingsPage).Namespace)
            {
                var name = control.GetType().Name;
                foreach (var suffix in new[] { "Page", "View" })
                {
                    if (name.EndsWith(suffix, StringComparison.Ordinal))
                        name = name.Substring(0, name.Length - suffix.Length);
                }
                return name;
            }
        }
        return "the island";
    }

    /// <summary>
    /// Each edge has a 1 px tolerance, and an empty area never fits.
    /// </summary>
    static bool Fits(Rect box, Rect area) =>
        !area.IsEmpty && box.Left >= area.Left - 1 && box.Top >= area.Top - 1
        && box.Right <= area.Right + 1 && box.Bottom <= area.Bottom + 1;

    static string Describe(FrameworkElement e, Rect box, Rect area)
    {
        var name = e is TextBlock text
            ? "\"" + Short(TextOf(text)) + "\""
            : e.GetType().Name + LabelNear(e);
        if (area.IsEmpty) return name + ": hidden";

        var sides = new List<string>();
        // Every side that overflows by more than 1 px is listed. E.g. box bottom 105 against area
        // bottom 100 gives "5 px at the bottom cut off".
        if (box.Bottom > area.Bottom + 1) sides.Add($"{box.Bottom - area.Bottom:0} px at the bottom");
        if (box.Top < area.Top - 1) sides.Add($"{area.Top - box.Top:0} px at the top");
        if (box.Right > area.Right + 1) sides.Add($"{box.Right - area.Right:0} px on the right");
        if (box.Left < area.Left - 1) sides.Add($"{area.Left - box.Left:0} px on the left");
        return name + ": " + string.Join(", ", sides) + " cut off";
    }

    /// <summary>
    /// If the element has no text of its own, the search moves to its parent, which can pick up a
    /// sibling's text.
    /// </summary>
    static string LabelNear(FrameworkElement e)
    {
        var label = FirstText(e);
        if (label == null)
        {
            var parent = VisualTreeHelper.GetParent(e);
            label = parent != null ? FirstText(parent) : null;
        }
        return label != null ? " (" + Short(label) + ")" : "";
    }

    /// <summary>
    /// This is a breadth-first search, so the nearest text wins. It reads Text directly, so blocks
    /// whose text lives only in inlines are passed over.
    /// </summary>
    static string? FirstText(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>(new[] { root });
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            if (node is TextBlock text && !string.IsNullOrWhiteSpace(text.Text)) return text.Text;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return null;
    }

    static string Short(string s)
    {
        s = s.ReplaceLineEndings(" ").Trim();
        // Long strings keep their first 37 characters plus an ellipsis, 38 characters in all.
        return s.Length > 40 ? s.Substring(0, 37) + "…" : s;
    }

    void ExpectNothingCut(string what)
    {
        var cut = FindCutOff();
        // At most four findings are quoted. E.g. six findings list four and add "; and 2 more".
        Expect(what + ": nothing is cut off", cut.Count == 0,
            string.Join("; ", cut.Take(4)) + (cut.Count > 4 ? $"; and {cut.Count - 4} more" : ""));
    }

    void InitGaming()
    {
        // A one-second tick at background priority keeps game detection from competing with input
        // and rendering.
        _gameTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _gameTimer.Tick += (_, _) => GameTick();
        _gameTimer.Start();
        // Closing the window stops the timer, releases the hotkey and disposes whatever overlay,
        // counters and stats were created lazily.
        Closed += (_, _) =>
        {
            _gameTimer.Stop();
            if (_hwnd != IntPtr.Zero) UnregisterHotKey(_hwnd, HotkeyId);
            _overlay?.Close();
            _frames?.Dispose();
            _stats?.Dispose();
        };
    }

    // Ctrl+Alt, without auto-repeat.
    void RegisterOverlayHotkey() => RegisterHotKey(_hwnd, HotkeyId, 0x4003u, VK_G);

    void OnOverlayHotkey()
    {
        // The tick runs immediately, so toggling by hand shows or hides the overlay without
        // waiting up to a second.
        _overlayByHand = !_overlayByHand;
        GameTick();
    }

    void GameTick()
    {
        if (_capturing || _offscreen) return;

        var window = Native.GetForegroundWindow();
        Native.GetWindowThreadProcessId(window, out uint processId);
        var sampledGpu = false;
        var isGame = false;
        if (_settings.GamingOverlay && LooksLikeGame(window))
        {
            _stats ??= new SystemStats();
            _stats.SampleGpuOnly();
            sampledGpu = true;
            // A window already identified as the game stays one. Otherwise it needs at least 5%
            // GPU use for its process or a positive frame rate. When no frame counter exists yet,
            // the frame test is false.
            isGame = window == _game
                || _stats.GpuPercentFor(processId) >= 5
                || _frames?.FramesPerSecond((int)processId) > 0;
        }

        _game = isGame ? window : IntPtr.Zero;
        // The overlay stays up without a detected game only when it was toggled on by hand. In
        // that case it is shown on whatever window is in the foreground.
        if (!isGame && !_overlayByHand)
        {
            HideOverlay();
            return;
        }

        _stats ??= new SystemStats();
        // When the GPU was already sampled this tick, false is passed.
        _stats.Sample(!sampledGpu);
        _frames ??= new FrameCounter();
        if (_frames.State == FrameCounterState.Off) _frames.Start();
        _overlayVm.Update(_stats, _frames.FramesPerSecond((int)processId));
        _overlay ??= new OverlayWindow(_overlayVm);
        _overlay.ShowOn(window, _settings.OverlayCorner);
    }

    void HideOverlay()
    {
        if (_overlay is { IsVisible: true }) _overlay.Hide();
        // The frame counter is stopped only when running, so the next tick's Off check can start
        // it again.
        if (_frames is { State: FrameCounterState.Running }) _frames.Stop();
    }

    bool LooksLikeGame(IntPtr window)
    {
        // The island's own window and the overlay are never treated as games. The app must fill
        // the screen and must not be a browser or a listed non-game.
        if (window == IntPtr.Zero || window == _hwnd || _overlay != null && window == _overlay.Handle) return false;
        if (!UsageTracker.FillsScreen(window)) return false;
        var app = UsageTracker.AppIn(window);
        return app != null && !DistractionGuard.IsBrowser(app.Exe) && !s_notGames.Contains(app.Exe);
    }

    internal FrameCounterState FrameCounterStatus => _frames?.State ?? FrameCounterState.Off;

    /// <summary>
    /// The delay is clamped to 1–60 s, e.g. a setting of 0 gives 1 s and 300 gives 60 s.
    /// </summary>
    TimeSpan SleepDelay => TimeSpan.FromSeconds(Math.Clamp(_settings.SleepDelaySeconds, 1, 60));

    bool LeftButtonDown
    {
        get
        {
            // With swapped buttons the primary button is the right one's virtual key.
            var key = (_swappedForCheck ?? SystemParameters.SwapButtons) ? 2 : 1;
            // An injected key reader wins when set. Otherwise the high bit of GetAsyncKeyState
            // means the key is down now.
            return _keysForCheck?.Invoke(key) ?? (GetAsyncKeyState(key) & 0x8000) != 0;
        }
    }

    void InitInput()
    {
        // The cursor is polled every 50 ms at input priority, because hover and click-through must
        // be decided before the window receives mouse input.
        _cursorTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(50) };
        _cursorTimer.Tick += (_, _) => TrackCursor();
        _cursorTimer.Start();

        _dragLeaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // When the 220 ms timer fires, the drop-target state is cleared and the mode re-evaluated.
        _dragLeaveTimer.Tick += (_, _) =>
        {
            _dragLeaveTimer.Stop();
            _dragOver = false;
            _vm.IsDropTarget = false;
            UpdateMode();
        };

        IslandHost.MouseLeftButtonDown += OnIslandMouseDown;
        IslandHost.MouseLeftButtonUp += OnIslandMouseUp;
        IslandHost.MouseRightButtonUp += (_, e) =>
        {
            // Right-click opens settings only while the island is collapsed.
            if (_expanded) return;
            OpenSettings();
            e.Handled = true;
        };
        IslandHost.MouseWheel += OnIslandWheel;
        IslandHost.DragEnter += OnIslandDragEnter;
        IslandHost.DragOver += OnIslandDragOver;
        IslandHost.DragLeave += OnIslandDragLeave;
        IslandHost.Drop += OnIslandDrop;
    }

    /// <summary>
    /// All time-based decisions in cursor tracking go through this, so _clockSkew shifts them
    /// together.
    /// </summary>
    DateTime Now => DateTime.UtcNow + _clockSkew;

    void TrackCursor()
    {
        if (_hwnd == IntPtr.Zero || !Native.GetCursorPos(out Native.POINT point)) return;
        TrackCursor(point, Now, LeftButtonDown);
    }

    void TrackCursor(Native.POINT p, DateTime now, bool buttonDown)
    {
        // The island is not hoverable while hidden or while an intro exists but has not started.
        // The hover margin grows to 10 px when expanded or peeking.
        var hoverable = _mode != Mode.Hidden && _intro is not { Started: false };
        var padding = _mode is Mode.Expanded or Mode.Peek ? 10 : 4;
        var over = hoverable && IsPointOverIsland(p, padding);
        var pressed = _press != null;
        // Click-through stays off while a press is tracked, so a drag that leaves the island still
        // delivers its mouse events.
        SetClickThrough(!(over || pressed));
        _hovering = over || pressed;
        if (pressed) TrackHeldPress(now, buttonDown);
        if (!over) _noDwellUntilLeave = false;

        TrackAway(p);
        TrackDwell(p, now, buttonDown);

        // Releasing the button during a drag with no leave timer pending ends the drag state.
        if (_dragOver && !buttonDown && !_dragLeaveTimer.IsEnabled)
        {
            _dragOver = false;
            _vm.IsDropTarget = false;
            UpdateMode();
        }

        if (_mode is Mode.Idle or Mode.Music or Mode.Lyrics)
        {
            // The idle clock restarts while hovering, held open or with sleep disabled. Otherwise
            // the island sleeps once SleepDelay passes.
            if (!_settings.SleepWhenIdle || _hovering || _vm.IsHeldOpen)
                _idleSince = now;
            else if (now - _idleSince > SleepDelay)
                Sleep();
        }
        else if (_mode == Mode.Expanded && !_vm.IsHeldOpen && !_dragOver)
        {
            var near = IsPointOverIsland(p, 10);
            // A fresh press (down now, up at the previous poll) outside the 10 px margin collapses
            // at once.
            if (!near && buttonDown && !_wasButtonDown)
            {
                Collapse();
            }
            else if (near || _editingNotes)
            {
                _outsideSince = null;
            }
            else
            {
                // Leaving starts a clock that is kept across polls. The island collapses once it
                // exceeds LeaveCloseDelay, unless the cursor returns or notes are being edited.
                _outsideSince ??= now;
                if (now - _outsideSince.Value > LeaveCloseDelay) Collapse();
            }
        }

        // This is stored last, so the next poll compares against this one for press detection.
        _wasButtonDown = buttonDown;
    }
}
