using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsNotch.Controls;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

/// <summary>
/// The background behind the island, the lyrics it sings, and what runs beside its modes.
/// </summary>
public partial class IslandWindow
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Starts what runs beside the modes: the lyrics' clock, the focus timer's ring and its end,
    /// the card's own lyrics switch, and the transforms a picture drifts on.
    /// </summary>
    private void InitExtras()
    {
        _lyricsTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _lyricsTimer.Tick += (_, _) => TickLyrics();

        // The timer changes on every tick of its countdown, and ends only when it runs out.
        _vm.Timer.StateChanged += (_, _) => OnTimerChanged();
        _vm.Timer.SessionEnded += (_, _) => OnTimerFinished();

        // The card's switch turns lyrics on or off without passing through Settings.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IslandViewModel.LyricsOn)) return;
            RefreshLyrics();
            UpdateMode();
        };

        // The picture grows from its top middle, where the island hangs.
        _driftScale.CenterX = IslandWallpapers.BackdropWidth / 2;
        BackdropImage.RenderTransform = new TransformGroup { Children = { _driftScale, _driftMove } };
    }

    /// <summary>What follows a change of mode besides the layers.</summary>
    private void OnModeChanged(Mode prev, Mode next)
    {
        // What takes the window from an intro (the panel, a drop, hiding for full screen) ends it.
        if (prev == Mode.Intro && _intro is not null) CancelIntro();

        // The colour a notification lent the glow lasts as long as its bubble or banner.
        if (_glowOverride is not null && next is not (Mode.Bubble or Mode.Notification))
        {
            _glowOverride = null;
            RefreshGlowSource();
        }
    }

    // --- the background ------------------------------------------------------------------------

    /// <summary>
    /// Puts the chosen background behind the island: nothing, the live lights, or a picture in
    /// its own look, dimmed so what is shown over it reads.
    /// </summary>
    private void ApplyBackdrop()
    {
        string id = _settings.Wallpaper;
        if (LiveWallpaper)
        {
            // A new motion eases on from where the lights stand.
            if (Live.Motion != _liveMotionShown) StartMotionGlide();
            EnsureLiveBlobs();
            RecolorLiveBackdrop();
        }
        else
        {
            // The lights go with the live background, so a later one is built afresh.
            LiveBackdrop.Children.Clear();
            _liveBlobs.Clear();
            ShowPicture(id == "none" ? null : IslandWallpapers.Get(id, _settings.CustomWallpaperPath), _settings.LookFor(id));
        }

        BackdropImage.Opacity = LiveBackdrop.Opacity = 1 - Math.Clamp(_settings.BackgroundDim, 0, 1);
        PlaceDrift();
        // The shape decides how much of the background shows at the island's size.
        RefreshShape();
    }

    /// <summary>
    /// The picture softened and framed as its look asks. Softening takes a moment, so it runs
    /// off the UI thread once per look and is kept; the background shows it when it is done.
    /// </summary>
    private void ShowPicture(BitmapSource? picture, PictureLook look)
    {
        if (picture is null)
        {
            BackdropImage.Fill = null;
            return;
        }

        var shown = picture;
        if (IslandWallpapers.NeedsAdjust(look))
        {
            var key = (picture, (int)Math.Round(look.Blur * 100), (int)Math.Round(look.Saturation * 100));
            var adjusted = _adjusted.FirstOrDefault(a => a.Item1 == key).Item2;
            if (adjusted is null)
            {
                // One softening at a time: when it lands, the background is applied again and
                // asks for whatever look is wanted by then.
                if (_backdropWork.IsCompleted) _backdropWork = AdjustAsync(key, look.Blur, look.Saturation);
                // Until then the picture stays as it was, or shows plain when there was none.
                if (BackdropImage.Fill is not null) return;
            }
            else shown = adjusted;
        }

        var crop = IslandWallpapers.CropFor((double)shown.PixelWidth / shown.PixelHeight,
            IslandWallpapers.ZoomTimes(look.Zoom), look.FocusX, look.FocusY);
        Brush fill = new ImageBrush(shown) { Viewbox = crop, Stretch = Stretch.Fill };
        if (look.Tint > 0.005)
        {
            // The tint lays the glow's own colour over the picture, so it changes with the glow.
            var area = new RectangleGeometry(new Rect(0, 0, IslandWallpapers.BackdropWidth, IslandWallpapers.BackdropHeight));
            var tint = new SolidColorBrush(HaloColor) { Opacity = 0.6 * look.Tint };
            fill = new DrawingBrush(new DrawingGroup
            {
                Children = { new GeometryDrawing(fill, null, area), new GeometryDrawing(tint, null, area) },
            });
        }
        fill.Freeze();
        BackdropImage.Fill = fill;
    }

    /// <summary>Softens the picture off the UI thread, keeps it, and puts the background up again.</summary>
    private async Task AdjustAsync((BitmapSource, int, int) key, double blur, double saturation)
    {
        var adjusted = await Task.Run(() => IslandWallpapers.Adjust(key.Item1, blur, saturation));
        _adjusted.Add((key, adjusted));
        // A few looks are kept, so moving a slider back and forth doesn't soften again.
        if (_adjusted.Count > 4) _adjusted.RemoveAt(0);
        ApplyBackdrop();
    }

    /// <summary>Repaints the background in the glow's new colours: the live lights, and a picture's tint.</summary>
    private void RecolorBackdrop()
    {
        if (LiveWallpaper) RecolorLiveBackdrop();
        else if (BackdropImage.Fill is not null && _settings.LookFor(_settings.Wallpaper).Tint > 0.005) ApplyBackdrop();
    }

    /// <summary>Whether the picture behind the island drifts.</summary>
    private bool PictureDrifts =>
        !LiveWallpaper && BackdropImage.Fill is not null && _settings.LookFor(_settings.Wallpaper).Drift;

    /// <summary>
    /// Keeps the background's own motion going only while it can be seen and has somewhere to
    /// go: the live lights, or a picture's drift.
    /// </summary>
    private void UpdateBackdropMotion(bool shown)
    {
        _backdropShown = shown;
        bool moves = shown && !_stillBackdrop && (LiveWallpaper ? LiveMoves || _liveGlide < 1 : PictureDrifts);
        _backdropTick ??= dt =>
        {
            if (LiveWallpaper) TickLive(dt);
            else
            {
                _driftClock += dt;
                PlaceDrift();
            }
        };
        if (moves) AmbientTicker.Add(_backdropTick);
        else AmbientTicker.Remove(_backdropTick);
    }

    /// <summary>
    /// Puts the picture where its drift has it at <see cref="_driftClock"/>: a little larger
    /// than the island, breathing and wandering within the room that leaves, so it always covers
    /// the island. Without a drift it sits still.
    /// </summary>
    private void PlaceDrift()
    {
        if (!PictureDrifts)
        {
            _driftScale.ScaleX = _driftScale.ScaleY = 1;
            _driftMove.X = _driftMove.Y = 0;
            return;
        }

        double t = _driftClock;
        // Between 1.06 and 1.14 times its size, over a little more than a minute.
        double scale = 1.1 + 0.04 * Math.Sin(2 * Math.PI * t / 67);
        _driftScale.ScaleX = _driftScale.ScaleY = scale;

        // Grown from its top middle, the picture reaches past the island on both sides and below
        // it; it wanders no further than that.
        Size view = BackdropHost.RenderSize;
        double roomX = Math.Max(0, IslandWallpapers.BackdropWidth * scale - view.Width) / 2;
        double roomY = Math.Max(0, IslandWallpapers.BackdropHeight * scale - view.Height);
        _driftMove.X = roomX * Math.Sin(2 * Math.PI * t / 53);
        _driftMove.Y = -roomY * (0.5 - 0.5 * Math.Cos(2 * Math.PI * t / 41));
    }

    // --- lyrics ------------------------------------------------------------------------------

    /// <summary>
    /// Whether the track playing has lyrics to show on the card: its lines, the lookup under way,
    /// or the brief note that there are none.
    /// </summary>
    private bool CardSings =>
        _settings.ShowLyrics && _lyricsTrack is not null && _lyricsTrack == _vm.Snapshot?.TrackKey
        && (_lyricsState != LyricsState.Missing || DateTime.UtcNow < _lyricsMissingUntil);

    /// <summary>Whether the resting island shows them: while the music plays, and never in a lock-in.</summary>
    private bool LyricsShown => CardSings && _vm.IsPlaying && !_vm.Timer.IsLockInActive;

    /// <summary>
    /// Follows the track: its lyrics are looked up once and kept while it stays, and dropped
    /// with it or when lyrics are switched off.
    /// </summary>
    private void RefreshLyrics()
    {
        var song = _vm.Snapshot;
        if (!_settings.ShowLyrics || song is null)
        {
            if (_lyricsTrack is not null) ResetLyrics();
        }
        else if (song.TrackKey != _lyricsTrack)
        {
            ResetLyrics(finding: true);
            _ = LoadLyricsAsync(song);
        }
        UpdateLyricsTicker();
    }

    /// <summary>
    /// Drops the lyrics in hand and any lookup under way. With <paramref name="finding"/> a
    /// lookup for the track playing starts from here, and the island says it is finding them.
    /// </summary>
    private void ResetLyrics(bool finding = false)
    {
        _lyricsCts?.Cancel();
        _lyricsCts = null;
        _lyrics = null;
        _lyricsIndex = int.MinValue;
        _lyricsState = LyricsState.Loading;
        _lyricsTrack = finding ? _vm.Snapshot?.TrackKey : null;
        if (finding) LyricsLayer.ShowStatus("Finding lyrics…", _mode == Mode.Lyrics);
        else LyricsLayer.ShowLine(string.Empty, false);
        UpdateCardLyrics();
        UpdateLyricsTicker();
    }

    /// <summary>The card's lines: the one being sung and the next, or what the lookup has to say instead.</summary>
    private void UpdateCardLyrics()
    {
        string line = "", next = "", status = "";
        if (CardSings)
        {
            switch (_lyricsState)
            {
                case LyricsState.Ready when _lyrics is { } lines:
                    // Before the first line the index is negative, and the first line is next.
                    int at = Math.Max(_lyricsIndex, -1);
                    if (at >= 0 && at < lines.Length) line = lines[at].Text;
                    if (at + 1 < lines.Length) next = lines[at + 1].Text;
                    break;
                case LyricsState.Loading:
                    status = "Finding lyrics…";
                    break;
                case LyricsState.Missing:
                    status = "No synced lyrics for this song";
                    break;
            }
        }
        _vm.CardLyric = line;
        _vm.CardLyricNext = next;
        _vm.CardLyricsStatus = status;
    }
}
