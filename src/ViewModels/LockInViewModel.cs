/*
 * Backs the Lock In island. It builds block presets, custom extra words and length choices from
 * AppSettings, writes each change back with SettingsStore.Save, and starts sessions on the shared
 * FocusTimer. Chips holds the presets, then one ExtraChip per extra word, then the single AddChip,
 * and AddExtra relies on AddChip staying last. Timer StateChanged events switch to the Lock In
 * layer while a session is active and re-raise IsActive and IsSetup. Record keeps a per-day minute
 * log keyed by yyyy-MM-dd strings, and the today and streak texts are read from that log.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>Drives both layers of the Lock In island: the timer and the treatment.</summary>
public sealed class LockInViewModel : ObservableObject
{
    private const int TimerMaxMinutes = 300;
    private const int CustomMaxMinutes = 300;
    /// <summary>
    /// Preset lengths in minutes; index 1, which is 50, is the fallback in both the constructor and
    /// SelectedMinutes.
    /// </summary>
    private static readonly int[] Durations = [25, 50, 90];

    private readonly AppSettings _s;
    private readonly FocusTimer _timer;
    private bool _showLockIn;
    private int _blocked;

    public LockInViewModel(AppSettings settings, FocusTimer timer)
    {
        _s = settings;
        _timer = timer;

        // A preset starts on when its key is in the saved set; IsOn goes through the constructor,
        // so OnPresetChanged does not fire and nothing is saved while loading.
        foreach (var p in DistractionGuard.Presets)
            Presets.Add(new BlockOption(p.Key, p.Label, settings.LockInPresets.Contains(p.Key), OnPresetChanged));
        foreach (var w in settings.LockInExtras) Extras.Add(w);

        // An option is selected only when custom mode is off and its minutes equal the saved
        // value; for example, a saved 45 with custom off matches none, so the next line selects
        // 50.
        foreach (var m in Durations)
            Lengths.Add(new LengthOption(m) { IsSelected = !settings.LockInCustom && m == settings.LockInMinutes });
        if (!settings.LockInCustom && !Lengths.Any(l => l.IsSelected)) Lengths[1].IsSelected = true;

        // Clamped to 1..300 so an out-of-range saved value cannot give the timer a zero or
        // oversized planned length.
        _timer.PlannedLength = TimeSpan.FromMinutes(Math.Clamp(settings.TimerCustomMinutes, 1, TimerMaxMinutes));

        // AddExtra inserts new chips at Count - 1, which depends on AddChip being added last here.
        foreach (var p in Presets) Chips.Add(p);
        foreach (var w in Extras) Chips.Add(new ExtraChip(w));
        Chips.Add(AddChip.Instance);

        StartCommand = new RelayCommand(Start);
        PickLengthCommand = new RelayCommand(p => { if (p is LengthOption l) PickLength(l); });
        SelectCustomCommand = new RelayCommand(SelectCustom);
        // Does nothing while a Lock In session is active.
        StartTimerCustomCommand = new RelayCommand(() => { if (!_timer.IsLockInActive) _timer.Start(TimeSpan.FromMinutes(TimerCustomMinutes)); });
        RemoveExtraCommand = new RelayCommand(p => { if (p is ExtraChip c) RemoveExtra(c); });
        ShowTimerCommand = new RelayCommand(() => ShowLockIn = false);
        ShowLockInCommand = new RelayCommand(() => ShowLockIn = true);

        // ShowLockIn is forced on while a session is active but never forced off when the session
        // ends.
        _timer.StateChanged += (_, _) =>
        {
            if (_timer.IsLockInActive) ShowLockIn = true;
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsSetup));
        };
    }

    public ObservableCollection<BlockOption> Presets { get; } = [];
    public ObservableCollection<string> Extras { get; } = [];
    public ObservableCollection<LengthOption> Lengths { get; } = [];
    public ObservableCollection<object> Chips { get; } = [];

    /// <summary>
    /// Custom mode takes priority; otherwise the selected option's minutes are used, or 50 when no
    /// option is selected.
    /// </summary>
    public int SelectedMinutes => IsCustomSelected
        ? CustomMinutes
        : Lengths.FirstOrDefault(l => l.IsSelected)?.Minutes ?? Durations[1];

    public string LengthText => FocusTimer.Format(TimeSpan.FromMinutes(SelectedMinutes));

    public ICommand SelectCustomCommand { get; }

    /// <summary>Starts a plain timer of the chosen custom length.</summary>
    public ICommand StartTimerCustomCommand { get; }

    public bool IsCustomSelected => _s.LockInCustom;

    public int CustomMinutes
    {
        get => _s.LockInCustomMinutes;
        set
        {
            // Clamps to 1..300, so 0 becomes 1 and 500 becomes 300; SelectCustom runs even when
            // the value is unchanged, so any edit switches to custom mode and saves.
            var v = Math.Clamp(value, 1, CustomMaxMinutes);
            if (_s.LockInCustomMinutes != v)
            {
                _s.LockInCustomMinutes = v;
                OnPropertyChanged();
            }
            SelectCustom();
        }
    }

    /// <summary>The length the plain timer counts down by default.</summary>
    public int TimerCustomMinutes
    {
        get => _s.TimerCustomMinutes;
        set
        {
            var v = Math.Clamp(value, 1, TimerMaxMinutes);
            if (_s.TimerCustomMinutes == v) return;
            _s.TimerCustomMinutes = v;
            _timer.PlannedLength = TimeSpan.FromMinutes(v);
            OnPropertyChanged();
            SettingsStore.Save(_s);
        }
    }

    /// <summary>
    /// Clears every option selection and copies the custom minutes into LockInMinutes, so the saved
    /// length matches what SelectedMinutes reports.
    /// </summary>
    private void SelectCustom()
    {
        foreach (var l in Lengths) l.IsSelected = false;
        _s.LockInCustom = true;
        _s.LockInMinutes = CustomMinutes;
        SettingsStore.Save(_s);
        OnPropertyChanged(nameof(IsCustomSelected));
        OnPropertyChanged(nameof(LengthText));
    }

    public ICommand StartCommand { get; }
    public ICommand PickLengthCommand { get; }
    public ICommand RemoveExtraCommand { get; }
    public ICommand ShowTimerCommand { get; }
    public ICommand ShowLockInCommand { get; }

    /// <summary>Lets the live island switch between its two layers: the Lock In treatment and the
    /// timer, and back.</summary>
    public bool ShowLockIn
    {
        get => _showLockIn;
        set
        {
            // IsSetup and ShowTimer derive from _showLockIn, so they are raised only on a real
            // change.
            if (!Set(ref _showLockIn, value)) return;
            OnPropertyChanged(nameof(IsSetup));
            OnPropertyChanged(nameof(ShowTimer));
        }
    }

    public bool ShowTimer => !_showLockIn;

    public bool IsActive => _timer.IsLockInActive;
    /// <summary>
    /// Setup shows only on the Lock In layer while no session runs; the StateChanged handler
    /// re-raises it when the timer state changes.
    /// </summary>
    public bool IsSetup => _showLockIn && !_timer.IsLockInActive;

    public bool MuteWindows
    {
        get => _s.LockInMuteWindows;
        set
        {
            if (_s.LockInMuteWindows == value) return;
            _s.LockInMuteWindows = value;
            OnPropertyChanged();
            SettingsStore.Save(_s);
        }
    }

    private void Start()
    {
        // Resets the distraction count at the start of each session.
        Blocked = 0;
        _timer.StartLockIn(TimeSpan.FromMinutes(SelectedMinutes));
    }

    private void PickLength(LengthOption length)
    {
        // Compares by reference, so only the passed option ends up selected.
        foreach (var l in Lengths) l.IsSelected = ReferenceEquals(l, length);
        _s.LockInCustom = false;
        _s.LockInMinutes = length.Minutes;
        SettingsStore.Save(_s);
        OnPropertyChanged(nameof(IsCustomSelected));
        OnPropertyChanged(nameof(LengthText));
    }

    public IReadOnlyCollection<string> EnabledPresets => _s.LockInPresets;
    public IReadOnlyCollection<string> EnabledExtras => _s.LockInExtras;

    public int Blocked
    {
        get => _blocked;
        private set
        {
            if (Set(ref _blocked, value)) OnPropertyChanged(nameof(BlockedText));
        }
    }

    /// <summary>
    /// For example, 0 gives the encouragement line, 1 the singular form, and 4 gives "4
    /// distractions kept away".
    /// </summary>
    public string BlockedText => _blocked switch
    {
        0 => "Nothing has pulled you away yet",
        1 => "1 distraction kept away",
        var n => $"{n} distractions kept away",
    };

    public void CountBlocked() => Blocked++;

    public string BlockingText
    {
        get
        {
            // Enabled preset labels come before extra words; with five names, the first three are
            // shown followed by "and 2 more".
            var names = Presets.Where(p => p.IsOn).Select(p => p.Label).Concat(Extras).ToList();
            if (names.Count == 0) return "Nothing on your block list: just you and the clock";
            var shown = string.Join(", ", names.Take(3));
            return names.Count <= 3 ? $"Keeping away {shown}" : $"Keeping away {shown} and {names.Count - 3} more";
        }
    }

    private void OnPresetChanged(BlockOption option)
    {
        // Rebuilds the saved key list from every preset rather than patching the one that changed,
        // so saved order follows Presets.
        _s.LockInPresets = Presets.Where(p => p.IsOn).Select(p => p.Key).ToList();
        SettingsStore.Save(_s);
        OnPropertyChanged(nameof(BlockingText));
    }

    public void AddExtra(string text)
    {
        var word = text.Trim();
        // Ignores words shorter than two characters after trimming, and words that match an
        // existing extra ignoring case.
        if (word.Length < 2 || Extras.Any(e => string.Equals(e, word, StringComparison.OrdinalIgnoreCase))) return;
        Extras.Add(word);
        Chips.Insert(Chips.Count - 1, new ExtraChip(word));
        SaveExtras();
    }

    private void RemoveExtra(ExtraChip chip)
    {
        // Removes the first equal string from Extras and this exact chip from Chips.
        Extras.Remove(chip.Word);
        Chips.Remove(chip);
        SaveExtras();
    }

    private void SaveExtras()
    {
        // Stores a copy, so the saved list changes only when this method runs again.
        _s.LockInExtras = [.. Extras];
        SettingsStore.Save(_s);
        OnPropertyChanged(nameof(BlockingText));
    }

    /// <summary>Adds a finished session to today's minutes and to the streak record.</summary>
    public void Record(TimeSpan focused)
    {
        // Rounds to whole minutes; a session of 30 seconds or less rounds to 0 and is not logged.
        var minutes = (int)Math.Round(focused.TotalMinutes);
        if (minutes <= 0) return;
        var key = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Adds to any minutes already logged today; for example, 40 and then 25 gives 65.
        _s.LockInLog[key] = (_s.LockInLog.TryGetValue(key, out var done) ? done : 0) + minutes;

        // Invariant yyyy-MM-dd keys sort in date order, so an ordinal string comparison finds
        // entries older than 120 days; ToList snapshots the keys before removing them from the
        // dictionary.
        var cutoff = DateTime.Today.AddDays(-120).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var stale in _s.LockInLog.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).ToList())
            _s.LockInLog.Remove(stale);

        SettingsStore.Save(_s);
        RefreshStats();
    }

    /// <summary>Lets the stats lines react to settings changed outside this view model.</summary>
    public void RefreshStats()
    {
        OnPropertyChanged(nameof(TodayText));
        OnPropertyChanged(nameof(StreakText));
        OnPropertyChanged(nameof(HasStreak));
    }

    private int MinutesOn(DateTime day) =>
        _s.LockInLog.TryGetValue(day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), out var m) ? m : 0;

    public string TodayText
    {
        get
        {
            var minutes = MinutesOn(DateTime.Today);
            return minutes == 0 ? "Not locked in yet today"
                : minutes >= 60 ? $"{minutes / 60} h {minutes % 60:00} min locked in today"
                : $"{minutes} min locked in today";
        }
    }

    /// <summary>Consecutive days with at least one session, counted back from today (or yesterday,
    /// so the streak is not lost before today's first session).</summary>
    public int Streak
    {
        get
        {
            // Starts from yesterday when today has no minutes; for example, entries for yesterday
            // and the day before, with none today, give 2.
            var day = MinutesOn(DateTime.Today) > 0 ? DateTime.Today : DateTime.Today.AddDays(-1);
            var n = 0;
            while (MinutesOn(day) > 0)
            {
                n++;
                day = day.AddDays(-1);
            }
            return n;
        }
    }

    public bool HasStreak => Streak > 0;
    /// <summary>
    /// Each read of HasStreak or StreakText walks the log again through Streak.
    /// </summary>
    public string StreakText => Streak == 1 ? "1-day streak" : $"{Streak}-day streak";

    internal void ShowDemoStats()
    {
        // Writes the four days ending today with 50, 75, 50 and 75 minutes, giving a 4-day streak;
        // these entries stay in the settings object.
        for (var i = 0; i < 4; i++)
            _s.LockInLog[DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)] = 50 + 25 * (i % 2);
        Blocked = 3;
        RefreshStats();
    }
}
