using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media;
using Windows.Media.Control;
using PlaybackStatus = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;
using Session = Windows.Media.Control.GlobalSystemMediaTransportControlsSession;

namespace WindowsNotch.Services;

/// <summary>
/// Now playing, through the media sessions Windows shows in its own volume flyout. Follows the
/// current session, keeps a snapshot of it and drives it. Windows raises its events on worker
/// threads, so every read and every Changed happens on the dispatcher.
/// </summary>
public sealed class MediaService : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private Session? _session;
    /// <summary>
    /// Title, artist and art of the current session, read again only when its media properties
    /// change. Playback and timeline changes, which come far more often, reuse it.
    /// </summary>
    private Track? _track;
    /// <summary>Counts track reads, so a slow read that a newer one overtook drops its result.</summary>
    private int _trackReads;

    private sealed record Track(string Title, string Artist, string AppName, BitmapSource? Art, Color Accent);

    public MediaService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public MediaSnapshot? Current { get; private set; }

    /// <summary>Raised on the dispatcher whenever Current changes.</summary>
    public event EventHandler? Changed;

    public async Task InitializeAsync()
    {
        if (_manager != null) return;
        try
        {
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        }
        catch (Exception)
        {
            // Without the media session manager the island simply never shows music.
            return;
        }
        _manager.CurrentSessionChanged += OnCurrentSessionChanged;
        Follow(_manager.GetCurrentSession());
        await ReadTrackAsync();
    }

    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args) =>
        _dispatcher.BeginInvoke(new Action(() =>
        {
            if (_manager == null) return;
            Follow(_manager.GetCurrentSession());
            _ = ReadTrackAsync();
        }));

    private void Follow(Session? session)
    {
        if (_session != null)
        {
            _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
            _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            _session.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;
        }
        _session = session;
        // The old session's track must not be published under the new one while its own is read.
        _track = null;
        if (session != null)
        {
            session.MediaPropertiesChanged += OnMediaPropertiesChanged;
            session.PlaybackInfoChanged += OnPlaybackInfoChanged;
            session.TimelinePropertiesChanged += OnTimelinePropertiesChanged;
        }
    }

    // An event from a session just left may still arrive; it only reads the current one again.
    private void OnMediaPropertiesChanged(Session sender, MediaPropertiesChangedEventArgs args) =>
        _dispatcher.BeginInvoke(new Action(() => _ = ReadTrackAsync()));

    private void OnPlaybackInfoChanged(Session sender, PlaybackInfoChangedEventArgs args) =>
        _dispatcher.BeginInvoke(new Action(Publish));

    private void OnTimelinePropertiesChanged(Session sender, TimelinePropertiesChangedEventArgs args) =>
        _dispatcher.BeginInvoke(new Action(Publish));

    private async Task ReadTrackAsync()
    {
        var session = _session;
        var read = ++_trackReads;
        Track? track = null;
        if (session != null)
        {
            try
            {
                track = await LoadTrackAsync(session);
            }
            catch (Exception)
            {
                // The session went away mid-read; the manager's next event brings the new state.
                return;
            }
        }
        if (read != _trackReads || session != _session) return;
        _track = track;
        Publish();
    }

    private async Task<Track> LoadTrackAsync(Session session)
    {
        var props = await session.TryGetMediaPropertiesAsync();
        var appId = session.SourceAppUserModelId ?? string.Empty;
        var appName = AppNameOf(appId);

        BitmapSource? art = null;
        var accent = Colors.White;
        try
        {
            if (props?.Thumbnail is { } thumbnail)
            {
                using var stream = await thumbnail.OpenReadAsync();
                using var managed = stream.AsStreamForRead();
                var buffer = new MemoryStream();
                await managed.CopyToAsync(buffer);
                // Decoding and colour picking run off the UI thread; the frozen image can then
                // be used anywhere.
                (art, accent) = await Task.Run(() =>
                {
                    buffer.Position = 0;
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = buffer;
                    image.EndInit();
                    image.Freeze();
                    return (image, ArtColors.Vibrant(image));
                });
            }
        }
        catch (Exception)
        {
            // Art that can't be read leaves the track without it rather than unknown.
            art = null;
            accent = Colors.White;
        }

        return new Track(props?.Title ?? string.Empty, props?.Artist ?? string.Empty, appName, art, accent);
    }

    /// <summary>Builds the snapshot from the current track and the session's live playback state.</summary>
    private void Publish()
    {
        var session = _session;
        // A new session is published once its track has been read.
        if (session != null && _track == null) return;

        MediaSnapshot? snapshot = null;
        if (session != null && _track is { } track)
        {
            try
            {
                var playback = session.GetPlaybackInfo();
                var timeline = session.GetTimelineProperties();
                var controls = playback.Controls;
                snapshot = new MediaSnapshot(
                    track.Title,
                    track.Artist,
                    track.AppName,
                    playback.PlaybackStatus == PlaybackStatus.Playing,
                    controls.IsPlayPauseToggleEnabled || controls.IsPlayEnabled || controls.IsPauseEnabled,
                    controls.IsNextEnabled,
                    controls.IsPreviousEnabled,
                    controls.IsPlaybackPositionEnabled,
                    timeline.Position - timeline.StartTime,
                    timeline.EndTime - timeline.StartTime,
                    timeline.LastUpdatedTime,
                    track.Art,
                    track.Accent,
                    controls.IsShuffleEnabled,
                    playback.IsShuffleActive ?? false,
                    controls.IsRepeatEnabled,
                    (int)(playback.AutoRepeatMode ?? MediaPlaybackAutoRepeatMode.None),
                    session.SourceAppUserModelId ?? string.Empty);
            }
            catch (Exception)
            {
                // A session closing under us throws; the manager's next event brings the new state.
                return;
            }
        }

        if (Equals(snapshot, Current)) return;
        Current = snapshot;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A short name to show for a media app id: "Spotify.exe" → "Spotify", "MSEdge" → "Edge",
    /// Firefox's id → "Firefox", and a packaged "Package_hash!App" id → its app or package name.
    /// </summary>
    private static string AppNameOf(string appId)
    {
        var bang = appId.IndexOf('!');
        if (bang >= 0)
        {
            // Many packages call their app just "App"; the package name says more then.
            var app = appId[(bang + 1)..];
            var package = appId[..bang].Split('_')[0];
            var name = app == "App" || app.EndsWith(".App", StringComparison.Ordinal) ? package : app;
            return name[(name.LastIndexOf('.') + 1)..];
        }

        var id = appId.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? appId[..^4] : appId;
        if (id.Equals("MSEdge", StringComparison.OrdinalIgnoreCase)) return "Edge";
        return id == "308046B0AF4A39CB" ? "Firefox" : id;
    }

    public async Task TogglePlayPauseAsync()
    {
        if (_session is not { } session) return;
        // Play or pause by state, for the apps that enable those but not the toggle.
        if (session.GetPlaybackInfo().PlaybackStatus == PlaybackStatus.Playing)
            await session.TryPauseAsync();
        else
            await session.TryPlayAsync();
    }

    public async Task NextAsync()
    {
        if (_session is { } session) await session.TrySkipNextAsync();
    }

    public async Task PreviousAsync()
    {
        if (_session is { } session) await session.TrySkipPreviousAsync();
    }

    /// <summary>Seeks to a position measured from the track's start, as the snapshot reports it.</summary>
    public async Task SeekAsync(TimeSpan position)
    {
        if (_session is not { } session) return;
        var start = session.GetTimelineProperties().StartTime;
        await session.TryChangePlaybackPositionAsync((start + position).Ticks);
    }

    public async Task ToggleShuffleAsync()
    {
        if (_session is not { } session) return;
        await session.TryChangeShuffleActiveAsync(!(session.GetPlaybackInfo().IsShuffleActive ?? false));
    }

    /// <summary>Off → the whole list → this track → off, as the players' own buttons go.</summary>
    public async Task CycleRepeatAsync()
    {
        if (_session is not { } session) return;
        var next = (session.GetPlaybackInfo().AutoRepeatMode ?? MediaPlaybackAutoRepeatMode.None) switch
        {
            MediaPlaybackAutoRepeatMode.None => MediaPlaybackAutoRepeatMode.List,
            MediaPlaybackAutoRepeatMode.List => MediaPlaybackAutoRepeatMode.Track,
            _ => MediaPlaybackAutoRepeatMode.None,
        };
        await session.TryChangeAutoRepeatModeAsync(next);
    }

    /// <summary>
    /// Pauses every playing session whose title and app id match, whichever is current, and
    /// returns how many paused.
    /// </summary>
    public async Task<int> PauseWhereAsync(Func<string, string, bool> match)
    {
        if (_manager == null) return 0;
        var paused = 0;
        foreach (var session in _manager.GetSessions())
        {
            if (session.GetPlaybackInfo().PlaybackStatus != PlaybackStatus.Playing) continue;
            var props = await session.TryGetMediaPropertiesAsync();
            if (!match(props?.Title ?? string.Empty, session.SourceAppUserModelId ?? string.Empty)) continue;
            if (await session.TryPauseAsync()) paused++;
        }
        return paused;
    }

    public void Dispose()
    {
        if (_manager != null) _manager.CurrentSessionChanged -= OnCurrentSessionChanged;
        _manager = null;
        Follow(null);
    }
}
