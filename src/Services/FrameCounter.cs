using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace WindowsNotch.Services;

/// <summary>
/// Off until started; Running while the trace session counts frames; NoPermission when Windows
/// refused the session (the account isn't in Performance Log Users yet); Failed for anything else.
/// Only Off is started again, so a refusal isn't retried every second.
/// </summary>
public enum FrameCounterState { Off, Running, NoPermission, Failed }

/// <summary>
/// Frames per second of any process, counted from the presents the graphics stack reports over a
/// real-time ETW session: DXGI's Present events for Direct3D 10-12 games, the kernel's (DxgKrnl)
/// for everything else. Reading ETW needs admin rights or the Performance Log Users group.
/// </summary>
public sealed class FrameCounter : IDisposable
{
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid DxgKrnlProvider = new("802EC45A-1E99-4B83-9920-87C98277BA9D");
    // Present::Start and PresentMultiplaneOverlay::Start; the kernel's Present::Info.
    private const int DxgiPresent = 42, DxgiPresentOverlay = 55, DxgKrnlPresent = 184;
    // The providers' keyword for these events with their channel bit (Analytic, Performance).
    private const ulong DxgiKeywords = 0x8000000000000002, DxgKrnlKeywords = 0x4000000000000001;
    private static readonly SecurityIdentifier PerformanceLogUsers = new(WellKnownSidType.BuiltinPerformanceLoggingUsersSid, null);

    private readonly FrameLog _log = new();
    private TraceEventSession? _session;

    public FrameCounterState State { get; private set; }

    public void Start()
    {
        if (State == FrameCounterState.Running) return;
        try
        {
            // Named per process, so a self-test beside the running copy doesn't take its session.
            _session = new TraceEventSession($"Islet-Frames-{Environment.ProcessId}") { StopOnDispose = true };
            _session.EnableProvider(DxgiProvider, TraceEventLevel.Informational, DxgiKeywords);
            _session.EnableProvider(DxgKrnlProvider, TraceEventLevel.Informational, DxgKrnlKeywords);
            _session.Source.AllEvents += OnEvent;
            var source = _session.Source;
            // Process() blocks until the session stops. On its own thread a failure would end the
            // whole app, so it is logged here instead.
            new Thread(() =>
            {
                try { source.Process(); }
                catch (Exception ex) { ErrorLog.Write("counting frames", ex); }
            }) { IsBackground = true, Name = "Islet frame counter" }.Start();
            State = FrameCounterState.Running;
        }
        catch (UnauthorizedAccessException)
        {
            Close();
            State = FrameCounterState.NoPermission;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("starting the frame counter", ex);
            Close();
            State = FrameCounterState.Failed;
        }
    }

    public void Stop()
    {
        Close();
        _log.Clear();
        State = FrameCounterState.Off;
    }

    private void Close()
    {
        _session?.Dispose();
        _session = null;
    }

    private void OnEvent(TraceEvent e)
    {
        var id = (int)e.ID;
        if (e.ProviderGuid == DxgiProvider && id is DxgiPresent or DxgiPresentOverlay)
            _log.Add(e.ProcessID, dxgi: true, e.TimeStampRelativeMSec);
        else if (e.ProviderGuid == DxgKrnlProvider && id == DxgKrnlPresent)
            _log.Add(e.ProcessID, dxgi: false, e.TimeStampRelativeMSec);
    }

    /// <summary>Frames in the last second of the trace; null while not counting or when the
    /// process presented nothing in that second.</summary>
    public double? FramesPerSecond(int processId) =>
        State == FrameCounterState.Running ? _log.PerSecond(processId) : null;

    /// <summary>Membership of Performance Log Users, as this sign-in's token has it.</summary>
    public static bool HasPermission()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(PerformanceLogUsers);
    }

    /// <summary>
    /// Adds this account to Performance Log Users through Windows' elevation prompt. True when it
    /// was added; it takes effect at the next sign-in. Both groups are named by SID, as their
    /// names change with the display language.
    /// </summary>
    public static async Task<bool> AskPermissionAsync()
    {
        string user;
        using (var identity = WindowsIdentity.GetCurrent()) user = identity.User!.Value;
        var command = $"Add-LocalGroupMember -SID '{PerformanceLogUsers.Value}' -Member '{user}' -ErrorAction Stop";
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"{command}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is null) return false;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The prompt was declined.
            return false;
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Present times per process, kept for the last second of the trace. DXGI and the kernel both
    /// report a Direct3D game's present, so a process with DXGI presents is counted by those alone.
    /// </summary>
    internal sealed class FrameLog
    {
        private const double WindowMs = 1000;
        private readonly Dictionary<(int Process, bool Dxgi), Queue<double>> _presents = new();
        private double _latest;
        private readonly object _lock = new();

        /// <param name="at">Milliseconds since the trace began.</param>
        public void Add(int processId, bool dxgi, double at)
        {
            lock (_lock)
            {
                _latest = Math.Max(_latest, at);
                if (!_presents.TryGetValue((processId, dxgi), out var times))
                    _presents[(processId, dxgi)] = times = new Queue<double>();
                times.Enqueue(at);
                Trim(times);
            }
        }

        public double? PerSecond(int processId)
        {
            lock (_lock)
            {
                foreach (var dxgi in new[] { true, false })
                {
                    if (!_presents.TryGetValue((processId, dxgi), out var times)) continue;
                    Trim(times);
                    if (times.Count > 0) return times.Count;   // one second's presents
                }
                return null;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _presents.Clear();
                _latest = 0;
            }
        }

        // The trace's own clock: any process's newest event says how far the trace has got.
        private void Trim(Queue<double> times)
        {
            while (times.Count > 0 && times.Peek() <= _latest - WindowMs) times.Dequeue();
        }
    }
}
