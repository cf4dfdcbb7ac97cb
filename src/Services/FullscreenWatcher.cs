using System.Runtime.InteropServices;
using System.Windows.Threading;
using WindowsNotch.Interop;

namespace WindowsNotch.Services;

/// <summary>
/// Whether the window in front fills the island's display (a game, a video, a slideshow), so the
/// island can keep out of its way. It looks again whenever another window comes to the front and
/// whenever the one in front moves or resizes, as it does going fullscreen and back.
/// </summary>
public sealed class FullscreenWatcher : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const int OBJID_WINDOW = 0;
    private const uint MONITOR_DEFAULTTONULL = 0;
    private const int GWL_STYLE = -16;
    private const long WS_CAPTION = 0x00C00000L;
    private const int QUNS_BUSY = 2;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;

    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback, uint idProcess, uint idThread, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    private readonly Dispatcher _dispatcher;
    private readonly Func<nint> _window;
    private readonly Func<nint> _monitor;
    /// <summary>Held in a field: the hooks call it long after the constructor returns.</summary>
    private readonly WinEventProc _onEvent;
    private readonly nint _foregroundHook;
    private nint _moveHook;
    /// <summary>The window in front whose moves are being followed.</summary>
    private nint _followed;
    private bool _queued;
    private bool _disposed;

    public FullscreenWatcher(Dispatcher dispatcher, Func<nint> window, Func<nint> monitor)
    {
        _dispatcher = dispatcher;
        _window = window;
        _monitor = monitor;
        _onEvent = OnEvent;
        // Out of context, the hooks call back on this thread through its message loop.
        _foregroundHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _onEvent, 0, 0, WINEVENT_OUTOFCONTEXT);
        // The first look comes once the owner has subscribed, so a fullscreen app already in front is reported.
        Queue();
    }

    public bool IsFullscreen { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Looks now, and raises <see cref="Changed"/> before returning if the answer changed.</summary>
    public void Check()
    {
        if (_disposed) return;
        var front = Native.GetForegroundWindow();
        Follow(front);
        bool fullscreen = Fills(front);
        if (fullscreen == IsFullscreen) return;
        IsFullscreen = fullscreen;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private bool Fills(nint front)
    {
        if (front == 0 || front == _window()) return false;
        nint monitor = _monitor();
        if (monitor == 0 || Native.MonitorFromWindow(front, MONITOR_DEFAULTTONULL) != monitor) return false;
        // The desktop fills the display too, and Task View covers it; whatever belongs to the
        // shell is never an app in the way.
        Native.GetWindowThreadProcessId(front, out uint process);
        nint shell = GetShellWindow();
        if (shell != 0 && Native.GetWindowThreadProcessId(shell, out uint shellProcess) != 0 && process == shellProcess) return false;

        int state = SHQueryUserNotificationState(out int s) == 0 ? s : 0;
        // Exclusive fullscreen owns the display whatever its window's rect says.
        if (state == QUNS_RUNNING_D3D_FULL_SCREEN) return true;
        if (!Native.GetWindowRect(front, out var rect)) return false;
        var bounds = Native.GetMonitorInfo(monitor).rcMonitor;
        bool covers = rect.Left <= bounds.Left && rect.Top <= bounds.Top && rect.Right >= bounds.Right && rect.Bottom >= bounds.Bottom;
        // A maximised window over a hidden taskbar reaches every edge too, but keeps its title
        // bar; one with a title bar only counts when the shell also says a fullscreen app is up.
        bool titled = (Native.GetWindowLongPtr(front, GWL_STYLE) & WS_CAPTION) == WS_CAPTION;
        return covers && (!titled || state == QUNS_BUSY);
    }

    /// <summary>Follows the moves of the window in front only, so other windows' moves cost nothing.</summary>
    private void Follow(nint front)
    {
        if (front == _followed) return;
        if (_moveHook != 0) UnhookWinEvent(_moveHook);
        _moveHook = 0;
        _followed = front;
        if (front == 0) return;
        uint thread = Native.GetWindowThreadProcessId(front, out uint process);
        if (thread != 0)
            _moveHook = SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE, 0, _onEvent, process, thread, WINEVENT_OUTOFCONTEXT);
    }

    private void OnEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Location changes also come for carets and child controls; only the window itself matters.
        if (eventType == EVENT_OBJECT_LOCATIONCHANGE && (idObject != OBJID_WINDOW || idChild != 0 || hwnd != _followed)) return;
        Queue();
    }

    /// <summary>A drag or resize sends many moves; they are answered by one look once the dispatcher is free.</summary>
    private void Queue()
    {
        if (_queued || _disposed) return;
        _queued = true;
        _dispatcher.InvokeAsync(() =>
        {
            _queued = false;
            Check();
        }, DispatcherPriority.Background);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_foregroundHook != 0) UnhookWinEvent(_foregroundHook);
        if (_moveHook != 0) UnhookWinEvent(_moveHook);
        _moveHook = 0;
    }
}
