using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// App usage: every couple of seconds, the app in front gets the time since the last look, while
/// the user is at the desk, or while that app plays or fills the screen. The days are kept in
/// usage.json in Islet's folder.
/// </summary>
public sealed partial class UsageTracker : IDisposable
{
    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(1);

    /// <summary>Names cost a read of the exe's version block, so each key is looked up once.</summary>
    private static readonly Dictionary<string, string> s_names = new();

    private readonly Func<string?> _playingAppId;
    private readonly bool _save;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _sinceSample = new();
    private bool _enabled;
    private bool _displayOn = true;
    private bool _dirty;
    private DateTime _savedAt = DateTime.UtcNow;

    /// <param name="playingAppId">The media app id while something plays, else null.</param>
    /// <param name="save">Whether the data is read from and written to disk; off in read-only modes.</param>
    public UsageTracker(Dispatcher dispatcher, Func<string?> playingAppId, bool save)
    {
        _playingAppId = playingAppId;
        _save = save;
        if (save)
            Data = SafeFile.Read(FilePath, text => JsonSerializer.Deserialize<UsageData>(text)) ?? new UsageData();
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = SampleEvery };
        _timer.Tick += (_, _) => Sample();
    }

    /// <summary>Raised after time is added or the history is cleared.</summary>
    public event EventHandler? Changed;

    private static string FilePath => Path.Combine(SettingsStore.Folder, "usage.json");

    /// <summary>Counting runs only while on; what was collected stays when it is turned off.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (value)
            {
                _sinceSample.Restart();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
                Save();
            }
        }
    }

    /// <summary>With the display off nobody is looking, whatever is in front.</summary>
    public void SetDisplayOn(bool on) => _displayOn = on;

    public void Clear()
    {
        Data.Days.Clear();
        Data.Apps.Clear();
        _dirty = true;
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Sample()
    {
        // A tick held up by a busy thread or by sleep counts at most two periods.
        var seconds = Math.Min(_sinceSample.Elapsed.TotalSeconds, 2 * SampleEvery.TotalSeconds);
        _sinceSample.Restart();
        if (!_displayOn) return;

        var window = Native.GetForegroundWindow();
        if (AppIn(window) is not { } app) return;
        var playing = AppMixer.Matches(app.AppId, app.Exe, _playingAppId()) || FillsScreen(window);
        if (!ShouldCount(IdleSeconds(), playing)) return;

        Add(DateTime.Today, app, seconds);
        _dirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
        if (DateTime.UtcNow - _savedAt >= SaveEvery) Save();
    }

    private void Save()
    {
        _savedAt = DateTime.UtcNow;
        if (!_save || !_dirty) return;
        try
        {
            SafeFile.Write(FilePath, JsonSerializer.Serialize(Data));
            _dirty = false;
        }
        catch (Exception e)
        {
            // Still dirty, so the next minute tries again.
            ErrorLog.Write("saving app usage", e);
        }
    }

    /// <summary>Seconds since the last key press or mouse move anywhere in the session.</summary>
    private static double IdleSeconds()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return 0;
        return unchecked((uint)Environment.TickCount - info.dwTime) / 1000.0;
    }

    /// <summary>Whether the window covers its whole display, as a game, a film or a slideshow does.</summary>
    public static bool FillsScreen(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || !Native.GetWindowRect(hwnd, out var r)) return false;
        var screen = Native.GetMonitorInfo(Native.MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST)).rcMonitor;
        return screen.Width > 0
               && r.Left <= screen.Left && r.Top <= screen.Top && r.Right >= screen.Right && r.Bottom >= screen.Bottom;
    }

    /// <summary>
    /// The app that owns the window; null for no window, for the desktop and taskbar (Windows
    /// itself), and for a process that can't be read.
    /// </summary>
    public static UsedApp? AppIn(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || IsShell(hwnd)) return null;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        var (path, appId) = Native.DescribeProcess(pid);
        if (path is null) return null;

        // Store apps are drawn inside ApplicationFrameHost's frame; the app's own process owns a
        // child window of it.
        if (string.Equals(Path.GetFileNameWithoutExtension(path), "ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
        {
            if (Native.HostedProcessId(hwnd, pid) is { } childPid && childPid != 0
                && Native.DescribeProcess(childPid) is { Path: { } childPath } child)
            {
                path = childPath;
                appId = child.AppId;
            }
        }

        var key = appId ?? path.ToLowerInvariant();
        if (!s_names.TryGetValue(key, out var name))
            s_names[key] = name = NameOf(path, appId);
        return new UsedApp(key, name, appId, path);
    }

    private static bool IsShell(nint hwnd)
    {
        var cls = new StringBuilder(64);
        GetClassName(hwnd, cls, cls.Capacity);
        return cls.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    /// <summary>A packaged app's display name, else the exe's description ("Google Chrome"), else its file name.</summary>
    private static string NameOf(string path, string? appId)
    {
        if (appId is not null)
        {
            try
            {
                var name = Windows.ApplicationModel.AppInfo.GetFromAppUserModelId(appId).DisplayInfo.DisplayName;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch (Exception)
            {
                // Not every id resolves (a package being updated, say); the exe still names it.
            }
        }

        // An exe with neither, or one that can't be opened, is named by its file name.
        return AppMixer.Describe(path) ?? Path.GetFileNameWithoutExtension(path);
    }

    public void Dispose()
    {
        _timer.Stop();
        Save();
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int capacity);
}
