using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsNotch.Infrastructure;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// The per-app volume mixer: the audio sessions of the default output device, grouped by the
/// app they belong to (every Chrome process is one Chrome), with the system sounds last. It is
/// read on demand; only while live (the mixer is open) are the levels sampled and the list
/// re-read on a timer.
/// </summary>
public sealed class AppMixer : ObservableObject, IDisposable
{
    private const double SampleSeconds = 0.05;
    // The session list is re-read every 20th level sample, once a second.
    private const int TicksPerRefresh = 20;

    private readonly DispatcherTimer _timer;
    private IReadOnlyList<MixerApp> _apps = [];
    private bool _live;
    private bool _demo;
    private int _ticks;

    public AppMixer(Dispatcher dispatcher)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(SampleSeconds) };
        _timer.Tick += (_, _) => Tick();
    }

    public IReadOnlyList<MixerApp> Apps { get => _apps; private set => Set(ref _apps, value); }

    /// <summary>Raised when apps come or go (not when a volume or level moves).</summary>
    public event EventHandler? AppsChanged;

    public bool IsLive
    {
        get => _live;
        set
        {
            if (!Set(ref _live, value)) return;
            if (value)
            {
                Refresh();
                _timer.Start();
            }
            else _timer.Stop();
        }
    }

    /// <summary>
    /// Re-reads the sessions. An app already listed keeps its MixerApp (a row being dragged or
    /// the HUD's app stays the same object) and takes its new sessions; the list is only
    /// replaced when apps came or went. Nothing is read while demo apps are shown.
    /// </summary>
    public void Refresh()
    {
        if (_demo) return;

        var apps = new List<MixerApp>();
        foreach (var (key, found) in ReadSessions())
        {
            var app = _apps.FirstOrDefault(a => a.Key == key) ?? found.Create(key);
            app.Take(found.Sessions);
            apps.Add(app);
        }
        foreach (var gone in _apps.Except(apps)) gone.Take([]);

        apps = apps.OrderBy(a => a.IsSystem).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (apps.SequenceEqual(_apps)) return;
        Publish(apps);
    }

    /// <summary>
    /// The app a media session's id (SourceAppUserModelId) belongs to, or null. A closed mixer
    /// is not live, so the list is read afresh first and an app that started since is found.
    /// </summary>
    public MixerApp? FindApp(string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return null;
        if (!_live) Refresh();
        return _apps.FirstOrDefault(a => Matches(a, appId));
    }

    /// <summary>
    /// Whether a media id names this app: a packaged app id ("Family_hash!App") against the
    /// app's own, or an exe name with or without ".exe" ("Spotify.exe", and the bare "Chrome" or
    /// "MSEdge" that browsers report). The system sounds belong to no player.
    /// </summary>
    public static bool Matches(MixerApp app, string appId) => !app.IsSystem && Matches(app.AppId, app.ExeName, appId);

    /// <summary>Whether a media id names the app with this packaged id and exe name, as above; the usage tracker asks it too.</summary>
    public static bool Matches(string? ownAppId, string exeName, string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return false;
        if (ownAppId != null && ownAppId.Equals(appId, StringComparison.OrdinalIgnoreCase)) return true;
        return exeName.Length > 0 && Bare(exeName).Equals(Bare(appId), StringComparison.OrdinalIgnoreCase);
    }

    private static string Bare(string exe) =>
        exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;

    /// <summary>
    /// Poses fixed apps for the checks and the snapshot, each as (name, icon, volume, level,
    /// playing, muted); the real sessions are let go until EndDemo.
    /// </summary>
    public void ShowDemo(IEnumerable<(string Name, ImageSource? Icon, double Volume, double Level, bool Playing, bool Muted)> apps)
    {
        _demo = true;
        foreach (var app in _apps) app.Take([]);
        Publish(apps.Select((a, i) => MixerApp.Demo($"demo:{i}", a.Name, a.Icon, a.Volume, a.Level, a.Playing, a.Muted)).ToList());
    }

    /// <summary>Drops the demo apps and reads the real sessions again.</summary>
    public void EndDemo()
    {
        if (!_demo) return;
        _demo = false;
        Refresh();
    }

    private void Publish(IReadOnlyList<MixerApp> apps)
    {
        Apps = apps;
        AppsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Tick()
    {
        if (_demo) return;
        if (++_ticks % TicksPerRefresh == 0) Refresh();
        foreach (var app in _apps) app.SampleLevel(SampleSeconds);
    }

    /// <summary>The sessions of the default output device, grouped by app key.</summary>
    private static Dictionary<string, Found> ReadSessions()
    {
        var groups = new Dictionary<string, Found>();
        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        IAudioSessionManager2? manager = null;
        IAudioSessionEnumerator? sessions = null;
        try
        {
            enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
            // The same endpoint AudioService follows for the system volume.
            if (enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out device) != 0 || device == null)
                return groups;
            var iid = typeof(IAudioSessionManager2).GUID;
            if (device.Activate(ref iid, CoreAudioConstants.CLSCTX_ALL, IntPtr.Zero, out var raw) != 0 || raw == null)
                return groups;
            manager = (IAudioSessionManager2)raw;
            if (manager.GetSessionEnumerator(out sessions) != 0 || sessions == null || sessions.GetCount(out var count) != 0)
                return groups;

            for (int i = 0; i < count; i++)
            {
                if (sessions.GetSession(i, out var item) != 0 || item == null) continue;
                // Expired sessions belong to streams that are gone.
                if (item is not IAudioSessionControl2 session
                    || session.GetState(out var state) != 0 || state == AudioSessionState.Expired)
                {
                    Marshal.ReleaseComObject(item);
                    continue;
                }

                var (key, found) = Identify(session);
                if (groups.TryGetValue(key, out var group)) group.Sessions.Add(session);
                else
                {
                    found.Sessions.Add(session);
                    groups[key] = found;
                }
            }
        }
        catch (Exception)
        {
            // No audio service or device: whatever was read so far is the list.
        }
        finally
        {
            foreach (var com in new object?[] { sessions, manager, device, enumerator })
                if (com != null) Marshal.ReleaseComObject(com);
        }
        return groups;
    }

    /// <summary>
    /// Whose session it is: the system sounds, a packaged app (by its app id, so all of its
    /// processes are one app), or a desktop app (by its exe path).
    /// </summary>
    private static (string Key, Found Found) Identify(IAudioSessionControl2 session)
    {
        if (session.IsSystemSoundsSession() == 0)
            return ("system", new Found("System sounds", "", null, true, null, 0));

        // A session shared by several processes still reports one of them (AUDCLNT_S_NO_SINGLE_PROCESS).
        session.GetProcessId(out var pid);
        var (path, appId) = Native.DescribeProcess(pid);
        // An app may name its session itself; "@…" names are resource references, not text.
        var display = session.GetDisplayName(out var name) == 0 && !string.IsNullOrWhiteSpace(name) && !name.StartsWith('@') ? name : null;
        var key = appId ?? path?.ToLowerInvariant() ?? $"pid:{pid}";
        return (key, new Found(display, path == null ? "" : Path.GetFileName(path), appId, false, path, pid));
    }

    /// <summary>
    /// The exe's own description ("Google Chrome" for chrome.exe), else its product name, when it
    /// has one; null too for an exe that can't be opened.
    /// </summary>
    internal static string? Describe(string? path)
    {
        if (path == null) return null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(info.FileDescription)) return info.FileDescription.Trim();
            if (!string.IsNullOrWhiteSpace(info.ProductName)) return info.ProductName.Trim();
        }
        catch (Exception)
        {
            // An exe that can't be opened has none.
        }
        return null;
    }

    public void Dispose()
    {
        _timer.Stop();
        foreach (var app in _apps) app.Take([]);
        _apps = [];
    }

    /// <summary>One app as the sessions found it, before it is matched to a listed MixerApp.</summary>
    private sealed record Found(string? DisplayName, string ExeName, string? AppId, bool IsSystem, string? ExePath, uint ProcessId)
    {
        public List<IAudioSessionControl2> Sessions { get; } = [];

        /// <summary>A new app's name and icon, read once: its session's own name, else the exe's description or name.</summary>
        public MixerApp Create(string key)
        {
            var name = DisplayName ?? Describe(ExePath)
                ?? (ExeName.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(ExeName) : $"Process {ProcessId}");
            return new(key, name, ExeName, AppId, IsSystem, ExePath == null ? null : ShellIcons.Get(ExePath));
        }
    }
}

/// <summary>
/// One app in the mixer, over all of its sessions on the default output: the volume applies to
/// every session, muted means all of them are, playing means any is.
/// </summary>
public sealed class MixerApp : ObservableObject
{
    // Tags the island's own volume changes, as AudioService does for the master volume.
    private static Guid s_eventContext = Guid.NewGuid();

    private List<IAudioSessionControl2> _sessions = [];
    private double _volume;
    private bool _isMuted;
    private bool _isActive;
    private double _level;

    internal MixerApp(string key, string name, string exeName, string? appId, bool isSystem, ImageSource? icon)
    {
        Key = key;
        Name = name;
        ExeName = exeName;
        AppId = appId;
        IsSystem = isSystem;
        Icon = icon;
    }

    internal static MixerApp Demo(string key, string name, ImageSource? icon, double volume, double level, bool playing, bool muted) =>
        new(key, name, "", null, false, icon) { _volume = volume, _level = level, _isActive = playing, _isMuted = muted };

    /// <summary>What the app is grouped by: its app id, its exe path, or "system".</summary>
    internal string Key { get; }

    public string Name { get; }
    public string ExeName { get; }
    public string? AppId { get; }
    public bool IsSystem { get; }
    public ImageSource? Icon { get; }
    public bool HasIcon => Icon != null;
    public IReadOnlyList<IAudioSessionControl2> Sessions => _sessions;

    /// <summary>0..1; setting it sets every session of the app.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            if (!Set(ref _volume, Math.Clamp(value, 0, 1))) return;
            OnPropertyChanged(nameof(Percent));
            foreach (var session in _sessions)
            {
                try
                {
                    (session as ISimpleAudioVolume)?.SetMasterVolume((float)_volume, ref s_eventContext);
                }
                catch (Exception)
                {
                    // The session ended since the last read; the next refresh drops it.
                }
            }
        }
    }

    public int Percent => (int)Math.Round(_volume * 100);
    public bool IsMuted { get => _isMuted; private set => Set(ref _isMuted, value); }
    public bool IsActive { get => _isActive; private set => Set(ref _isActive, value); }

    /// <summary>The smoothed output peak, 0..1.</summary>
    public double Level { get => _level; private set => Set(ref _level, value); }

    /// <summary>
    /// Moves Level toward the loudest session's current peak, about two thirds of the way in
    /// 0.1 s, so the bar neither flickers nor lags the music. Demo apps have no sessions and keep
    /// their posed level.
    /// </summary>
    public void SampleLevel(double dt)
    {
        if (_sessions.Count == 0) return;
        float peak = 0;
        foreach (var session in _sessions)
        {
            try
            {
                if (session is IAudioMeterInformation meter && meter.GetPeakValue(out var p) == 0) peak = Math.Max(peak, p);
            }
            catch (Exception)
            {
            }
        }
        Level += (peak - Level) * (1 - Math.Exp(-dt / 0.1));
    }

    /// <summary>Takes the sessions of the latest read, lets the previous ones go, and re-reads the state.</summary>
    internal void Take(List<IAudioSessionControl2> sessions)
    {
        foreach (var old in _sessions) Marshal.ReleaseComObject(old);
        _sessions = sessions;
        if (sessions.Count == 0) return;

        float volume = 0;
        bool muted = true, active = false;
        foreach (var session in sessions)
        {
            try
            {
                if (session is ISimpleAudioVolume simple)
                {
                    if (simple.GetMasterVolume(out var v) == 0) volume = Math.Max(volume, v);
                    if (simple.GetMute(out var m) == 0) muted &= m;
                }
                if (session.GetState(out var state) == 0) active |= state == AudioSessionState.Active;
            }
            catch (Exception)
            {
            }
        }

        if (Set(ref _volume, volume, nameof(Volume))) OnPropertyChanged(nameof(Percent));
        IsMuted = muted;
        IsActive = active;
    }
}
