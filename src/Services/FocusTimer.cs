using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsNotch.Infrastructure;

namespace WindowsNotch.Services;

/// <summary>A session that ran its full length: a lock-in or a plain timer, and the time it focused.</summary>
public sealed class SessionEndedEventArgs(bool lockIn, TimeSpan focused) : EventArgs
{
    public bool LockIn { get; } = lockIn;
    public TimeSpan Focused { get; } = focused;
}

/// <summary>
/// The Focus tab's countdown: a plain timer that can be paused, or a lock-in that can be neither
/// paused nor swapped for a preset. It counts against the clock, so a late tick loses no time.
/// </summary>
public sealed class FocusTimer : ObservableObject
{
    private static MediaPlayer? s_chime;

    private readonly DispatcherTimer _tick;
    /// <summary>When a running session reaches zero.</summary>
    private DateTime _endsAt;
    /// <summary>What is left while paused or frozen (nothing once over).</summary>
    private TimeSpan _remaining;
    private TimeSpan _planned;

    public FocusTimer()
    {
        // A quarter second keeps the ring moving smoothly even on a timer of a few seconds.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _tick.Tick += (_, _) => OnTick();

        // A preset's minutes, or the planned length without one. A lock-in is never replaced by a
        // preset: it has to be stopped first.
        StartCommand = new RelayCommand(p =>
        {
            if (IsLockInActive) return;
            Start(int.TryParse(p as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) && minutes > 0
                ? TimeSpan.FromMinutes(minutes)
                : PlannedLength);
        });
        PauseResumeCommand = new RelayCommand(PauseResume);
    }

    public event EventHandler? StateChanged;
    /// <summary>Raised when a session runs out; one that is stopped ends without it.</summary>
    public event EventHandler<SessionEndedEventArgs>? SessionEnded;

    public ICommand StartCommand { get; }
    public ICommand PauseResumeCommand { get; }

    public bool IsActive { get; private set; }
    public bool IsPaused { get; private set; }
    /// <summary>Whether the session is (or the last one was) a lock-in; kept after it ends for its pop-up.</summary>
    public bool IsLockIn { get; private set; }
    public bool IsRunning => IsActive && !IsPaused;
    public bool IsLockInActive => IsActive && IsLockIn;
    public bool IsPlainActive => IsActive && !IsLockIn;

    /// <summary>The session's length; kept after it ends for its pop-up.</summary>
    public TimeSpan Total { get; private set; }

    /// <summary>The length a plain timer counts when no preset is given.</summary>
    public TimeSpan PlannedLength
    {
        get => _planned;
        set => Set(ref _planned, value);
    }

    private TimeSpan Remaining => _tick.IsEnabled
        ? TimeSpan.FromTicks(Math.Max(0, (_endsAt - DateTime.UtcNow).Ticks))
        : _remaining;

    /// <summary>The share still to go, so the ring empties as the time runs out.</summary>
    public double Fraction => Total > TimeSpan.Zero ? Math.Clamp(Remaining / Total, 0, 1) : 0;

    public string RemainingText => Format(Remaining);

    /// <summary>A plain timer, replacing whatever runs.</summary>
    public void Start(TimeSpan length) => Begin(length, lockIn: false);

    /// <summary>A lock-in, replacing whatever runs.</summary>
    public void StartLockIn(TimeSpan length) => Begin(length, lockIn: true);

    public void Stop()
    {
        if (!IsActive) return;
        _tick.Stop();
        _remaining = TimeSpan.Zero;
        IsActive = IsPaused = false;
        Changed();
    }

    /// <summary>A still timer that doesn't count, for the checks and the snapshot.</summary>
    public void ShowFrozen(TimeSpan total, TimeSpan remaining, bool paused = false, bool lockIn = false)
    {
        _tick.Stop();
        Total = total;
        _remaining = remaining;
        IsPaused = paused;
        IsLockIn = lockIn;
        IsActive = true;
        Changed();
    }

    /// <summary>"4:05", or "1:30:00" from an hour up. Seconds round up, so 0:00 shows only once it's over.</summary>
    public static string Format(TimeSpan time)
    {
        var seconds = (long)Math.Ceiling(Math.Max(0, time.TotalSeconds));
        long h = seconds / 3600, m = seconds / 60 % 60, s = seconds % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    public static void PlayChime()
    {
        // Kept in a field: a player that is collected stops mid-sound.
        if (s_chime is null)
        {
            s_chime = new MediaPlayer();
            s_chime.Open(new Uri(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "chimes.wav")));
        }
        s_chime.Position = TimeSpan.Zero;
        s_chime.Play();
    }

    private void Begin(TimeSpan length, bool lockIn)
    {
        Total = length;
        IsLockIn = lockIn;
        IsPaused = false;
        IsActive = true;
        _endsAt = DateTime.UtcNow + length;
        _tick.Start();
        Changed();
    }

    /// <summary>Only a plain timer pauses; a lock-in holds to its word.</summary>
    private void PauseResume()
    {
        if (!IsActive || IsLockIn) return;
        if (IsPaused)
        {
            _endsAt = DateTime.UtcNow + _remaining;
            _tick.Start();
        }
        else
        {
            _remaining = Remaining;
            _tick.Stop();
        }
        IsPaused = !IsPaused;
        Changed();
    }

    private void OnTick()
    {
        if (Remaining > TimeSpan.Zero)
        {
            Changed();
            return;
        }

        _tick.Stop();
        _remaining = TimeSpan.Zero;
        IsActive = false;
        Changed();
        SessionEnded?.Invoke(this, new SessionEndedEventArgs(IsLockIn, Total));
    }

    /// <summary>Every value can move with a tick, so the bindings refresh all of them.</summary>
    private void Changed()
    {
        OnPropertyChanged(string.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
