using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>One column of the last seven days: a weekday letter over a bar.</summary>
public sealed class UsageDay : ObservableObject
{
    private double _seconds;
    private double _fraction;
    private bool _isSelected;

    public UsageDay(DateTime date) => Date = date;

    public DateTime Date { get; }

    /// <summary>The single-letter weekday over the bar.</summary>
    public string Letter => CultureInfo.CurrentCulture.DateTimeFormat
        .GetAbbreviatedDayName(Date.DayOfWeek).Substring(0, 1).ToUpperInvariant();

    /// <summary>Whether this column is today.</summary>
    public bool IsToday => Date == DateTime.Today;

    public double Seconds { get => _seconds; set { if (Set(ref _seconds, value)) OnPropertyChanged(nameof(ToolTip)); } }

    /// <summary>How tall this day's bar is: 0–1 against the busiest day shown.</summary>
    public double Fraction { get => _fraction; set => Set(ref _fraction, value); }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public string ToolTip => UsageViewModel.DayName(Date) + " · " + UsageViewModel.Format(Seconds);
}

/// <summary>One app in the selected day's breakdown.</summary>
public sealed class UsageRow : ObservableObject
{
    private double _seconds;
    private double _share;

    public UsageRow(string name, ImageSource? icon) { Name = name; Icon = icon; }

    public string Name { get; }

    /// <summary>The app's own icon; null for the pooled "Other apps".</summary>
    public ImageSource? Icon { get; }

    public bool HasIcon => Icon is not null;

    /// <summary>What stands in for the icon when the app has none, to keep the column aligned.</summary>
    public string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    public double Seconds { get => _seconds; set { if (Set(ref _seconds, value)) OnPropertyChanged(nameof(TimeText)); } }

    /// <summary>"2h 15m" — the same duration format used everywhere else in the Notch.</summary>
    public string TimeText => UsageViewModel.Format(Seconds);

    /// <summary>How long this app ran, as a 0–1 fraction of the busiest app's time that day.</summary>
    public double Share { get => _share; set => Set(ref _share, value); }
}

/// <summary>
/// App Usage, as its own pane. One left click selects a day; the app breakdown under it is
/// rebuilt from the tracker's data.
/// </summary>
public sealed class UsageViewModel : ObservableObject
{
    private const int ListedApps = 12;

    private readonly UsageTracker? _tracker;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _disarm;
    private DateTime _selected = DateTime.Today;
    private DateTime _lastRefresh;
    private bool _clearArmed;
    private bool _demo;
    private bool _isVisible;
    private DateTime _armedAt;
    private string _totalText = "0m";
    private string _averageText = string.Empty;

    public UsageViewModel(UsageTracker? tracker, AppSettings settings, Action turnOn)
    {
        _tracker = tracker;
        _settings = settings;
        TurnOnCommand = new RelayCommand(turnOn);

        _disarm = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _disarm.Tick += (_, _) => ClearArmed = false;

        SelectDayCommand = new RelayCommand(p =>
        {
            if (p is not UsageDay day)
                return;
            _selected = day.Date;
            Refresh(force: true);
        });

        // Clearing is the pane's only destructive control, so it asks twice. The pane stays open
        // after clearing.
        ClearCommand = new RelayCommand(() =>
        {
            // The first click only arms the button; the timer disarms it again after four seconds.
            if (!ClearArmed)
            {
                ClearArmed = true;
                _armedAt = DateTime.UtcNow;
                return;
            }

            // The first click of a double-click is still being delivered when the confirmation
            // appears under it; only a click deliberately separate from the first clears.
            if (DateTime.UtcNow - _armedAt < TimeSpan.FromMilliseconds(600))
                return;

            ClearArmed = false;
            _tracker?.Clear();
            Refresh(force: true);
        });

        if (_tracker is not null)
            _tracker.Changed += (_, _) =>
            {
                if (IsVisible)
                    Refresh();
            };
    }

    /// <summary>Whether the pane is showing — tracker changes refresh the bars only then.</summary>
    public bool IsVisible { get => _isVisible; set { _isVisible = value; if (!value) ClearArmed = false; } }

    /// <summary>The header's on/off state — owned by the settings, or on while the demo shows.</summary>
    public bool IsOn
    {
        get => _settings.TrackAppUsage || _demo;
    }

    /// <summary>Re-reads the on/off state and redraws; collected data stays.</summary>
    public void NotifyOnOff()
    {
        OnPropertyChanged(nameof(IsOn));
        Refresh(force: true);
    }

    public UsageTracker? Tracker => _tracker;

    public ObservableCollection<UsageDay> Week { get; } = new();

    /// <summary>The selected day's apps, busiest first.</summary>
    public ObservableCollection<UsageRow> Apps { get; } = new();

    public ICommand SelectDayCommand { get; }

    public ICommand ClearCommand { get; }

    public ICommand TurnOnCommand { get; }

    public bool HasApps => Apps.Count > 0;

    /// <summary>Whether any day has been recorded at all — the empty state differs when not.</summary>
    public bool HasHistory => _tracker?.Data?.Days?.Count > 0;

    /// <summary>"Today" / "Yesterday" / the weekday name — over the breakdown.</summary>
    public string DayTitle => DayName(_selected);

    /// <summary>The selected day's total, shown in the header.</summary>
    public string TotalText { get => _totalText; private set => Set(ref _totalText, value); }

    /// <summary>"Daily average 1h 20m" — the footer.</summary>
    public string AverageText { get => _averageText; private set => Set(ref _averageText, value); }

    /// <summary>Clearing is double-confirmed; this is the armed "Click again to clear" state.</summary>
    public bool ClearArmed
    {
        get => _clearArmed;
        private set
        {
            // The timer is only started or stopped when the armed state actually changes.
            if (!Set(ref _clearArmed, value))
                return;
            OnPropertyChanged(nameof(ClearLabel));
            if (value) _disarm.Start();
            else _disarm.Stop();
        }
    }

    public string ClearLabel => _clearArmed ? "Click again to clear" : "Clear history";

    public void Refresh(bool force = false)
    {
        // While the demo is showing, its bars and rows are kept as they are, and real data is not
        // read.
        if (_demo || _tracker is null)
            return;

        var now = DateTime.UtcNow;
        // Unforced refreshes, such as those from tracker changes, run at most once every two
        // seconds; clicks, clearing and on/off changes force a redraw.
        if (!force && now - _lastRefresh < TimeSpan.FromSeconds(2))
            return;
        _lastRefresh = now;

        var today = DateTime.Today;
        // A selection that has fallen out of the seven days shown, as after midnight or a long
        // idle, goes back to today.
        if (_selected > today || _selected < today.AddDays(-6))
            _selected = today;

        var data = _tracker.Data;
        var week = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6)).ToList();

        // The bars — kept as the same objects, the way every other list is refreshed here.
        if (Week.Count != 7 || Week[0].Date != week[0])
        {
            Week.Clear();
            foreach (var day in week)
                Week.Add(new UsageDay(day));
        }

        foreach (var bar in Week)
            bar.Seconds = _tracker.Day(bar.Date).Values.Sum();

        // Fractions run 0–1 against the busiest day shown, with a 1s floor so empty weeks stay still.
        var busiest = Math.Max(1, Week.Max(d => d.Seconds));
        foreach (var bar in Week)
        {
            bar.Fraction = bar.Seconds / busiest;
            bar.IsSelected = bar.Date == _selected;
        }

        // The day's apps, pooling recordings that share a name into one row.
        var apps = _tracker.Day(_selected)
            .GroupBy(kv => data.Apps.TryGetValue(kv.Key, out var a) ? a.Name : kv.Key)
            .Select(g => (Name: g.Key, Seconds: g.Sum(kv => kv.Value), Keys: g.Select(kv => kv.Key).ToList()))
            .Where(r => r.Seconds >= 1)
            .OrderByDescending(r => r.Seconds)
            .ToList();

        var listed = apps.Take(ListedApps).ToList();
        // Everything past the twelfth app is pooled into one "Other apps" row; with 15 apps, the
        // last three are summed into it.
        var rest = apps.Skip(ListedApps).Sum(r => r.Seconds);
        // Shares are measured against the busiest listed app, with a floor of 1s so an empty day
        // never divides by zero.
        var biggest = Math.Max(1, listed.Count > 0 ? listed[0].Seconds : 1);

        // Rows are reused when the app list is unchanged, so their icons survive a busier bar.
        var sameApps = Apps.Count == listed.Count + (rest > 0 ? 1 : 0)
                       && listed.Select(r => r.Name).SequenceEqual(Apps.Take(listed.Count).Select(a => a.Name));
        if (!sameApps)
        {
            Apps.Clear();
            foreach (var r in listed)
                Apps.Add(new UsageRow(r.Name, IconFor(data, r.Keys)));
            if (rest > 0)
                Apps.Add(new UsageRow("Other apps", null));
        }

        // Seconds and shares are written after any rebuild, so reused rows still pick up new
        // times.
        for (var i = 0; i < listed.Count; i++)
        {
            Apps[i].Seconds = listed[i].Seconds;
            Apps[i].Share = listed[i].Seconds / biggest;
        }

        if (rest > 0)
        {
            // When it is present, the "Other apps" row is always the last one.
            Apps[^1].Seconds = rest;
            Apps[^1].Share = rest / biggest;
        }

        // The selected day's total.
        TotalText = Format(apps.Sum(r => r.Seconds));

        // The mean over the days shown that were used for at least a minute.
        var used = Week.Where(d => d.Seconds >= 60).ToList();
        AverageText = used.Count == 0 ? string.Empty : "Daily average " + Format(used.Average(d => d.Seconds));

        OnPropertyChanged(nameof(DayTitle));
        OnPropertyChanged(nameof(HasApps));
        OnPropertyChanged(nameof(HasHistory));
    }

    /// <summary>
    /// The app's icon for its breakdown row — by AppId when one was recorded, else from the exe,
    /// falling back to the exe when the AppId gives none.
    /// </summary>
    private static ImageSource? IconFor(UsageData data, IEnumerable<string> keys)
    {
        // Keys are tried in order, and the first that gives any icon wins; keys without a recorded
        // app are skipped.
        foreach (var key in keys)
        {
            if (!data.Apps.TryGetValue(key, out var app))
                continue;

            var icon = app.AppId is not null
                ? AppIcons.ForAppId(app.AppId, 48)
                : AppIcons.ForFile(app.Path, 48);
            // An AppId that produces no icon falls back to the exe's path.
            icon ??= AppIcons.ForFile(app.Path, 48);
            if (icon is not null)
                return icon;
        }

        return null;
    }

    /// <summary>"Today", "Yesterday", or the weekday name.</summary>
    public static string DayName(DateTime date)
    {
        var today = DateTime.Today;
        if (date == today) return "Today";
        if (date == today.AddDays(-1)) return "Yesterday";
        return CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(date.DayOfWeek);
    }

    /// <summary>
    /// "45s", "12m", "2h 15m" — the same duration format used everywhere else in the Notch.
    /// </summary>
    public static string Format(double seconds)
    {
        // Anything under a second, including zero or negative values, shows as "0m".
        if (seconds < 1)
            return "0m";
        if (seconds < 60)
            return $"{(int)seconds}s";
        // Minutes are rounded, so 89.5s shows as "1m" and 3570s shows as "1h"; the hour format
        // starts from 60 rounded minutes.
        var minutes = (int)Math.Round(seconds / 60);
        if (minutes < 60)
            return minutes + "m";
        // Hours and the leftover minutes.
        return minutes % 60 == 0 ? $"{minutes / 60}h" : $"{minutes / 60}h {minutes % 60}m";
    }

    internal void ShowDemo(IEnumerable<(string Name, ImageSource? Icon, double Minutes)> apps, double[] weekHours)
    {
        _demo = true;
        var today = DateTime.Today;
        Week.Clear();
        for (var i = 0; i < 7; i++)
            Week.Add(new UsageDay(today.AddDays(i - 6)) { Seconds = weekHours[i] * 3600d, IsSelected = i == 6 });

        // With no 1s floor here, a week of all zero hours would give NaN fractions.
        var busiest = Week.Max(d => d.Seconds);
        foreach (var day in Week)
            day.Fraction = day.Seconds / busiest;

        Apps.Clear();
        var listed = apps.OrderByDescending(a => a.Minutes).ToList();
        foreach (var (name, icon, minutes) in listed)
            Apps.Add(new UsageRow(name, icon) { Seconds = minutes * 60d, Share = minutes / listed[0].Minutes });

        _selected = today;
        // The last element of weekHours is today; the array must hold at least seven entries.
        TotalText = Format(weekHours[6] * 3600d);
        AverageText = "Daily average " + Format(weekHours.Average() * 3600d);
        OnPropertyChanged(nameof(DayTitle));
        OnPropertyChanged(nameof(HasApps));
        OnPropertyChanged(nameof(IsOn));
    }

    internal void EndDemo()
    {
        _demo = false;
        // The demo's objects are dropped so that the forced refresh rebuilds the real bars and
        // rows from scratch.
        Week.Clear();
        Apps.Clear();
        OnPropertyChanged(nameof(IsOn));
        Refresh(force: true);
    }
}
