/*
 * Collects the state a notch-style island panel shows and turns its button clicks into service
 * calls. Its inputs are media, volume, battery, notifications, a shelf of file paths, a clock and
 * a week row. Callers push fresh data through the public Apply and Tick methods and the
 * notification hooks, which copy it into change-notifying properties. The selected tab and the
 * panel's open state together decide when the Controls, Settings, Usage, Notes and LockIn child
 * view models refresh. Shelf changes and the lyrics toggle write into the shared AppSettings and
 * save it through SettingsStore straight away.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

public sealed class IslandViewModel : ObservableObject
{
    /// <summary>
    /// The services and settings are held for the object's lifetime; _settings is changed in place,
    /// and each change is then written out by SettingsStore.Save.
    /// </summary>
    private readonly MediaService _media;
    private readonly AudioService _audio;
    private readonly PowerService _power;
    private readonly AppSettings _settings;
    private readonly NotificationService _notifications;
    /// <summary>
    /// The same timer goes to LockInViewModel, and OnNotificationArrived reads its IsLockInActive
    /// flag to hold back banners.
    /// </summary>
    public FocusTimer Timer { get; } = new();

    private IslandTab _activeTab;
    /// <summary>
    /// Only OnPanelOpened and OnPanelClosed set this, and the ActiveTab setter reads it to decide
    /// whether Settings refreshes and Usage counts as visible.
    /// </summary>
    private bool _panelOpen;
    private ICommand? _toggleLyrics;
    private bool _cardLyricsVisible;
    private string _cardLyric = "";
    private string _cardLyricNext = "";
    private string _cardLyricsStatus = "";
    private IslandNotification? _banner;
    public ObservableCollection<IslandNotification> Notifications { get; } = new();
    /// <summary>
    /// Counts notifications that arrived while the Alerts tab was not selected; MarkAlertsRead sets
    /// it back to zero.
    /// </summary>
    private int _unread;

    /// <summary>
    /// Settings must be built before Usage, because Usage's callback sets Settings.TrackAppUsage.
    /// The shelf is loaded before its change handler is attached, and the final calls fill every
    /// displayed property from the services once.
    /// </summary>
    public IslandViewModel(MediaService media, AudioService audio, PowerService power,
        AppSettings settings, NotificationService notifications,
        ControlCenterViewModel controls, UsageTracker? usage = null, WeatherService? weather = null,
        Updater? updater = null)
    {
        Updater = updater;
        _media = media;
        _audio = audio;
        _power = power;
        _settings = settings;
        _notifications = notifications;
        Controls = controls;
        Settings = new SettingsViewModel(settings, this);
        // Turning tracking on through Settings raises its TrackAppUsage change, which the handler
        // below passes on to the tracker.
        Usage = new UsageViewModel(usage, settings, () => Settings.TrackAppUsage = true);
        ShowUsageCommand = new RelayCommand(() => ActiveTab = IslandTab.Usage);
        Weather = new WeatherViewModel(weather, settings);

        // Copies setting changes into the optional services. When SettingsStore is read-only, the
        // Enabled flags are left alone but the view models are still notified. The weather city is
        // applied in either case.
        Settings.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(SettingsViewModel.TrackAppUsage):
                    if (usage != null && !SettingsStore.ReadOnly) usage.Enabled = settings.TrackAppUsage;
                    Usage.NotifyOnOff(); break;
                case nameof(SettingsViewModel.ShowWeather):
                    if (weather != null && !SettingsStore.ReadOnly) weather.Enabled = settings.ShowWeather;
                    Weather.Notify(); break;
                case nameof(SettingsViewModel.WeatherCity):
                    if (weather != null) weather.City = settings.WeatherCity;
                    Weather.Notify(); break;
            }
        };

        ToggleSettingsCommand = new RelayCommand(() =>
            ActiveTab = IsSettingsTab ? IslandTab.Home : IslandTab.Settings);
        ShowControlsCommand = new RelayCommand(() => ActiveTab = IslandTab.Controls);
        ShowFocusCommand = new RelayCommand(() => ActiveTab = IslandTab.Focus);
        ShowNotesCommand = new RelayCommand(() => ActiveTab = IslandTab.Notes);
        // Notes are written to disk only when the settings store can be written.
        Notes = new NotesViewModel(persist: !SettingsStore.ReadOnly);
        LockIn = new LockInViewModel(settings, Timer);
        ShowAlertsCommand = new RelayCommand(() => ActiveTab = IslandTab.Alerts);
        // These commands take the clicked item as their parameter; any parameter that is not the
        // expected type is ignored.
        OpenNotificationCommand = new RelayCommand(p => { if (p is IslandNotification n) OpenNotification(n); });
        DismissNotificationCommand = new RelayCommand(p => { if (p is IslandNotification n) _notifications.Dismiss(n.Id); });
        ClearNotificationsCommand = new RelayCommand(ClearNotifications);
        NotificationAccessCommand = new RelayCommand(() => SystemToggles.Open("ms-settings:privacy-notifications"));
        // Status is read live from the service, so both derived properties must be raised again
        // whenever the service reports a change.
        _notifications.StatusChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(NotificationStatus));
            OnPropertyChanged(nameof(HasNotificationStatus));
        };
        // Any insert, removal or clear re-raises the empty check and the badge text.
        Notifications.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNotifications));
            OnPropertyChanged(nameof(AlertsBadge));
        };

        PlayPauseCommand = new RelayCommand(() => _media.TogglePlayPauseAsync());
        NextCommand = new RelayCommand(() => _media.NextAsync());
        PreviousCommand = new RelayCommand(() => _media.PreviousAsync());
        ShowHomeCommand = new RelayCommand(() => ActiveTab = IslandTab.Home);
        ShowShelfCommand = new RelayCommand(() => ActiveTab = IslandTab.Shelf);
        ClearShelfCommand = new RelayCommand(ClearShelf);
        RemoveShelfItemCommand = new RelayCommand(p => { if (p is ShelfItem i) RemoveShelfItem(i); });
        OpenShelfItemCommand = new RelayCommand(p => { if (p is ShelfItem i) OpenShelfItem(i); });
        RevealShelfItemCommand = new RelayCommand(p => { if (p is ShelfItem i) RevealShelfItem(i); });
        ToggleMuteCommand = new RelayCommand(() => _audio.ToggleMute());

        // A saved path that still exists becomes an item. A path whose drive root is missing, such
        // as a file on an unplugged drive, is kept in _unavailableShelf so it survives the next
        // save. A missing path on a present drive is dropped, and it leaves the settings at the
        // next save.
        foreach (var path in _settings.Shelf)
            if (File.Exists(path) || Directory.Exists(path)) ShelfItems.Add(new ShelfItem(path));
            else if (OnMissingDrive(path)) _unavailableShelf.Add(path);
        // Attached after loading so that restoring the shelf does not trigger a save.
        ShelfItems.CollectionChanged += (_, _) => OnShelfChanged();

        TickClock();
        ApplyVolume();
        ApplyPower();
        ApplyMedia(null);
    }

    public ICommand PlayPauseCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand ShowHomeCommand { get; }
    public ICommand ShowShelfCommand { get; }
    public ICommand ClearShelfCommand { get; }
    public ICommand RemoveShelfItemCommand { get; }
    public ICommand OpenShelfItemCommand { get; }
    public ICommand RevealShelfItemCommand { get; }
    public ICommand ToggleMuteCommand { get; }

    /// <summary>
    /// Nothing below runs unless the value really changes, because Set returns false for an equal
    /// value. Opening Alerts clears the unread count. Settings refreshes only while the panel is
    /// open, since OnPanelOpened covers the closed case.
    /// </summary>
    public IslandTab ActiveTab
    {
        get => _activeTab;
        set
        {
            if (!Set(ref _activeTab, value)) return;
            OnPropertyChanged(nameof(IsHomeTab));
            OnPropertyChanged(nameof(IsShelfTab));
            OnPropertyChanged(nameof(IsNotesTab));
            OnPropertyChanged(nameof(IsControlsTab));
            OnPropertyChanged(nameof(IsFocusTab));
            OnPropertyChanged(nameof(IsUsageTab));
            OnPropertyChanged(nameof(IsAlertsTab));
            OnPropertyChanged(nameof(IsSettingsTab));
            if (value == IslandTab.Alerts) MarkAlertsRead();
            if (value == IslandTab.Controls) Controls.RefreshAsync();
            if (value == IslandTab.Settings && _panelOpen) Settings.Refresh();
            // Usage counts as visible only while the panel is open and its tab is selected; moving
            // to any other tab sets it back to false.
            Usage.IsVisible = _panelOpen && value == IslandTab.Usage;
            if (Usage.IsVisible) Usage.Refresh(true);
        }
    }

    public bool IsUsageTab => ActiveTab == IslandTab.Usage;
    public ICommand ShowUsageCommand { get; }
    public UsageViewModel Usage { get; }
    public WeatherViewModel Weather { get; }
    public Updater? Updater { get; }
    public bool IsHomeTab => ActiveTab == IslandTab.Home;
    public bool IsShelfTab => ActiveTab == IslandTab.Shelf;
    public bool IsNotesTab => ActiveTab == IslandTab.Notes;
    public bool IsControlsTab => ActiveTab == IslandTab.Controls;
    public bool IsFocusTab => ActiveTab == IslandTab.Focus;
    public ICommand ShowNotesCommand { get; }
    public NotesViewModel Notes { get; }
    public bool IsAlertsTab => ActiveTab == IslandTab.Alerts;
    public bool IsSettingsTab => ActiveTab == IslandTab.Settings;
    public ICommand ShowControlsCommand { get; }
    public ICommand ShowFocusCommand { get; }
    public ICommand ToggleSettingsCommand { get; }
    public LockInViewModel LockIn { get; }

    /// <summary>
    /// Reads and writes the saved setting directly. An equal value returns early, so a repeated set
    /// does not save again.
    /// </summary>
    public bool LyricsOn
    {
        get => _settings.ShowLyrics;
        set
        {
            if (_settings.ShowLyrics == value) return;
            _settings.ShowLyrics = value;
            OnPropertyChanged();
            Settings.NotifyLyrics();
            SettingsStore.Save(_settings);
        }
    }

    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    public ICommand ToggleLyricsCommand => _toggleLyrics ??= new RelayCommand(() => LyricsOn = !LyricsOn);

    /// <summary>
    /// Lets code that changes ShowLyrics elsewhere raise LyricsOn here, because the getter reads
    /// the setting directly.
    /// </summary>
    internal void NotifyLyrics() => OnPropertyChanged(nameof(LyricsOn));

    public bool CardLyricsVisible { get => _cardLyricsVisible; set => Set(ref _cardLyricsVisible, value); }
    public string CardLyric
    {
        get => _cardLyric;
        set => Set(ref _cardLyric, value);
    }
    public string CardLyricNext
    {
        get => _cardLyricNext;
        set => Set(ref _cardLyricNext, value);
    }
    public string CardLyricsStatus
    {
        get => _cardLyricsStatus;
        // HasCardLyricsStatus is raised only when the status text actually changes; an empty
        // status makes it false.
        set { if (Set(ref _cardLyricsStatus, value)) OnPropertyChanged(nameof(HasCardLyricsStatus)); }
    }
    public bool HasCardLyricsStatus => _cardLyricsStatus.Length > 0;
    public SettingsViewModel Settings { get; }
    public ICommand ShowAlertsCommand { get; }

    /// <summary>
    /// Repeats the refreshes the ActiveTab setter does, because the tab may have been chosen while
    /// the panel was closed. Notes times and LockIn stats refresh on every open, whatever the tab.
    /// </summary>
    public void OnPanelOpened()
    {
        _panelOpen = true;
        if (IsControlsTab) Controls.RefreshAsync();
        if (IsSettingsTab) Settings.Refresh();
        if (IsAlertsTab) MarkAlertsRead();
        Notes.RefreshTimes();
        LockIn.RefreshStats();
        Usage.IsVisible = IsUsageTab;
        if (IsUsageTab) Usage.Refresh(true);
    }

    /// <summary>
    /// With _panelOpen false, later tab switches skip the Settings refresh and leave Usage hidden
    /// until the next open.
    /// </summary>
    public void OnPanelClosed()
    {
        _panelOpen = false;
        Usage.IsVisible = false;
    }

    public ControlCenterViewModel Controls { get; }
    public bool HasNotifications => Notifications.Count > 0;
    /// <summary>
    /// An empty string when nothing is unread, so the badge has no text.
    /// </summary>
    public string AlertsBadge => _unread > 0 ? _unread.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
    public bool HasUnreadAlerts => _unread > 0;
    public string NotificationStatus => _notifications.Status;
    public bool HasNotificationStatus => !string.IsNullOrEmpty(_notifications.Status);
    public ICommand OpenNotificationCommand { get; }
    public ICommand DismissNotificationCommand { get; }
    public ICommand ClearNotificationsCommand { get; }
    public ICommand NotificationAccessCommand { get; }
    public IslandNotification? Banner { get => _banner; private set => Set(ref _banner, value); }

    /// <summary>
    /// Stores the newest item first and trims from the end to 40, so a 41st arrival drops the
    /// oldest. The item is always stored and counted, but no banner is set when Do Not Disturb, the
    /// notifications setting or a lock-in session stops it. The return value tells the caller
    /// whether a banner was set.
    /// </summary>
    public bool OnNotificationArrived(IslandNotification n)
    {
        Notifications.Insert(0, n);
        while (Notifications.Count > 40) Notifications.RemoveAt(Notifications.Count - 1);
        // Unread is counted only when the Alerts tab is not selected; this check does not look at
        // whether the panel is open.
        if (!IsAlertsTab) _unread++;
        OnPropertyChanged(nameof(AlertsBadge));
        OnPropertyChanged(nameof(HasUnreadAlerts));
        if (Controls.DoNotDisturb || !_settings.ShowNotifications || Timer.IsLockInActive) return false;
        Banner = n;
        return true;
    }

    /// <summary>
    /// Removes the first item with that id; an unknown id changes nothing.
    /// </summary>
    public void OnNotificationRemoved(uint id)
    {
        var existing = Notifications.FirstOrDefault(n => n.Id == id);
        if (existing != null) Notifications.Remove(existing);
    }

    /// <summary>
    /// Appends at most 40 items in the order given; the unread count and banner are left unchanged.
    /// </summary>
    public void SeedNotifications(IEnumerable<IslandNotification> existing)
    {
        foreach (var n in existing.Take(40)) Notifications.Add(n);
    }

    /// <summary>
    /// Does nothing when no banner is set.
    /// </summary>
    public void OpenBannerNotification()
    {
        if (Banner is { } n) OpenNotification(n);
    }

    /// <summary>
    /// Launches the app the notification came from, then asks the service to dismiss it; the local
    /// list is not changed here.
    /// </summary>
    private void OpenNotification(IslandNotification n)
    {
        SystemToggles.LaunchApp(n.AppId);
        _notifications.Dismiss(n.Id);
    }
    /// <summary>
    /// Loops over a copy, so the loop still completes if dismissing changes the collection. The
    /// local list is then cleared and the count reset, whatever the service did.
    /// </summary>
    private void ClearNotifications()
    {
        foreach (var n in Notifications.ToList()) _notifications.Dismiss(n.Id);
        Notifications.Clear();
        MarkAlertsRead();
    }
    /// <summary>
    /// Refreshing the default collection view makes bindings read every item again.
    /// </summary>
    private void MarkAlertsRead()
    {
        _unread = 0;
        OnPropertyChanged(nameof(AlertsBadge));
        OnPropertyChanged(nameof(HasUnreadAlerts));
        CollectionViewSource.GetDefaultView(Notifications)?.Refresh();
    }

    private bool _hasMedia;
    private bool _isPlaying;
    /// <summary>
    /// Both defaults match the texts ApplyMedia(null) sets, so the first state and a cleared
    /// session look the same.
    /// </summary>
    private string _title = "Nothing playing";
    private string _artist = "Play something in Spotify, a browser or any media app";
    private string _appName = string.Empty;
    private ImageSource? _art;
    private SolidColorBrush _accentBrush = Brushes.White;
    private bool _canPlayPause;
    private bool _canNext;
    private bool _canPrevious;
    private bool _canSeek;
    private bool _hasTimeline;
    private double _progress;
    private string _elapsedText = "0:00";
    private string _remainingText = "-0:00";

    public bool HasMedia { get => _hasMedia; private set => Set(ref _hasMedia, value); }
    public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }
    public string Title { get => _title; private set => Set(ref _title, value); }
    public string Artist { get => _artist; private set => Set(ref _artist, value); }
    public string AppName { get => _appName; private set => Set(ref _appName, value); }
    public ImageSource? Art { get => _art; private set { if (Set(ref _art, value)) OnPropertyChanged(nameof(HasArt)); } }
    public bool HasArt => _art != null;
    public SolidColorBrush AccentBrush { get => _accentBrush; private set => Set(ref _accentBrush, value); }
    public bool CanPlayPause { get => _canPlayPause; private set => Set(ref _canPlayPause, value); }
    public bool CanNext { get => _canNext; private set => Set(ref _canNext, value); }
    public bool CanPrevious { get => _canPrevious; private set => Set(ref _canPrevious, value); }
    public bool CanSeek { get => _canSeek; private set => Set(ref _canSeek, value); }
    public bool HasTimeline { get => _hasTimeline; private set => Set(ref _hasTimeline, value); }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string ElapsedText { get => _elapsedText; private set => Set(ref _elapsedText, value); }
    public string RemainingText { get => _remainingText; private set => Set(ref _remainingText, value); }
    /// <summary>
    /// The snapshot most recently passed to ApplyMedia; TickProgress and Seek both read it.
    /// </summary>
    public MediaSnapshot? Snapshot => _snapshot;

    private bool _canShuffle;
    private bool _isShuffle;
    private bool _canRepeat;
    private int _repeatMode;
    private ICommand? _toggleShuffle;
    private ICommand? _cycleRepeat;

    public bool CanShuffle { get => _canShuffle; private set => Set(ref _canShuffle, value); }
    public bool IsShuffle { get => _isShuffle; private set => Set(ref _isShuffle, value); }
    public bool CanRepeat { get => _canRepeat; private set => Set(ref _canRepeat, value); }
    /// <summary>
    /// 0 means off and 1 means repeat one; IsRepeating is true for any nonzero value, so other
    /// values count as repeating but not as repeat one.
    /// </summary>
    public int RepeatMode
    {
        get => _repeatMode;
        private set
        {
            if (!Set(ref _repeatMode, value)) return;
            OnPropertyChanged(nameof(IsRepeating));
            OnPropertyChanged(nameof(IsRepeatOne));
        }
    }
    public bool IsRepeating => RepeatMode != 0;
    public bool IsRepeatOne => RepeatMode == 1;

    public ICommand ToggleShuffleCommand => _toggleShuffle ??= new RelayCommand(() => _media.ToggleShuffleAsync());
    public ICommand CycleRepeatCommand => _cycleRepeat ??= new RelayCommand(() => _media.CycleRepeatAsync());

    private ImageSource? _bubbleImage;
    private bool _bubbleIsArt;
    public ImageSource? BubbleImage { get => _bubbleImage; private set { if (Set(ref _bubbleImage, value)) OnPropertyChanged(nameof(HasBubbleImage)); } }
    public bool HasBubbleImage => _bubbleImage != null;
    public bool BubbleIsArt { get => _bubbleIsArt; private set => Set(ref _bubbleIsArt, value); }
    public bool ShowBubbleArt => _bubbleIsArt && _bubbleImage != null;
    public bool ShowBubbleLogo => !_bubbleIsArt && _bubbleImage != null;

    /// <summary>
    /// Both derived flags depend on two fields, so they are raised by hand after both are set.
    /// </summary>
    public void SetBubble(ImageSource? image, bool isArt = false)
    {
        BubbleIsArt = isArt;
        BubbleImage = image;
        OnPropertyChanged(nameof(ShowBubbleArt));
        OnPropertyChanged(nameof(ShowBubbleLogo));
    }

    /// <summary>
    /// A null snapshot means nothing is playing, and every field goes back to its default. The
    /// accent brush is replaced only when the colour differs. It is frozen because a frozen WPF
    /// brush cannot be modified and can be shared across threads. TickProgress runs last so the
    /// timeline matches the new snapshot.
    /// </summary>
    public void ApplyMedia(MediaSnapshot? s)
    {
        _snapshot = s;
        HasMedia = s != null;
        IsPlaying = s?.IsPlaying ?? false;
        Title = s?.Title ?? "Nothing playing";
        Artist = s is null ? "Play something in Spotify, a browser or any media app"
                           : (s.Artist.Length > 0 ? s.Artist : s.AppName);
        AppName = s?.AppName ?? string.Empty;
        Art = s?.Art;
        CanPlayPause = s?.CanPlayPause ?? false;
        CanNext = s?.CanGoNext ?? false;
        CanPrevious = s?.CanGoPrevious ?? false;
        CanSeek = s?.CanSeek ?? false;
        // A zero or negative duration means no timeline is shown, even while something is playing.
        HasTimeline = s != null && s.Duration > TimeSpan.Zero;
        CanShuffle = s?.CanShuffle ?? false;
        IsShuffle = s?.IsShuffle ?? false;
        CanRepeat = s?.CanRepeat ?? false;
        RepeatMode = s?.RepeatMode ?? 0;

        var accent = s?.Accent ?? Colors.White;
        if (AccentBrush.Color != accent)
        {
            var brush = new SolidColorBrush(accent);
            brush.Freeze();
            AccentBrush = brush;
        }
        TickProgress();
    }

    private MediaSnapshot? _snapshot;

    /// <summary>The snapshot with <paramref name="lyric"/> as the line being sung (none when null).</summary>
    public void ApplyMedia(MediaSnapshot? s, string? lyric)
    {
        // The base overload runs first so every media property is current before the lyric state
        // is replaced.
        ApplyMedia(s);
        NowPlaying = new(lyric ?? string.Empty);
    }

    private NowPlayingState _nowPlaying = new(string.Empty);

    /// <summary>The line of the song being sung, as the snapshot pictures pose it.</summary>
    public NowPlayingState NowPlaying { get => _nowPlaying; set => Set(ref _nowPlaying, value); }

    /// <summary>
    /// Progress is position divided by duration. For example, 50 s of a 200 s track gives 0.25,
    /// "0:50" and "-2:30". A missing snapshot or a zero duration resets all three values to zero.
    /// </summary>
    public void TickProgress()
    {
        var s = _snapshot;
        if (s is null || s.Duration.Ticks <= 0) { Progress = 0; ElapsedText = "0:00"; RemainingText = "-0:00"; return; }
        var live = s.LivePosition;
        Progress = live.TotalSeconds / s.Duration.TotalSeconds;
        ElapsedText = FormatTime(live);
        RemainingText = "-" + FormatTime(s.Duration - live);
    }

    /// <summary>
    /// The fraction is clamped to 0..1 before it is scaled; 0.5 of a 200 s track seeks to 100 s.
    /// The task the service returns is discarded.
    /// </summary>
    public void Seek(double fraction)
    {
        var s = _snapshot;
        if (s is null || s.Duration.Ticks <= 0 || !s.CanSeek) return;
        _ = _media.SeekAsync(TimeSpan.FromSeconds(s.Duration.TotalSeconds * Math.Clamp(fraction, 0, 1)));
    }

    /// <summary>
    /// Under an hour, whole minutes and padded seconds are shown, so 75 s gives "1:15". From one
    /// hour up the format includes hours, so 3725 s gives "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    private double _volumeLevel;
    private int _volumePercent;
    private bool _isMuted;
    private int _volumeGlyphLevel;

    public double VolumeLevel { get => _volumeLevel; private set => Set(ref _volumeLevel, value); }
    public int VolumePercent { get => _volumePercent; private set => Set(ref _volumePercent, value); }
    public bool IsMuted { get => _isMuted; private set => Set(ref _isMuted, value); }
    public int VolumeGlyphLevel { get => _volumeGlyphLevel; private set => Set(ref _volumeGlyphLevel, value); }

    private HudKind _hud = HudKind.None;
    public HudKind Hud { get => _hud; set => Set(ref _hud, value); }

    private MixerApp? _hudApp;
    public MixerApp? HudApp { get => _hudApp; set => Set(ref _hudApp, value); }

    private string _hudTitle = string.Empty;
    private string _hudDetail = string.Empty;
    public string HudTitle { get => _hudTitle; set => Set(ref _hudTitle, value); }
    public string HudDetail { get => _hudDetail; set => Set(ref _hudDetail, value); }

    /// <summary>
    /// Muting sets the level bar to 0, but VolumePercent still shows the stored volume. The glyph
    /// level follows the volume: 0.004 gives 0, 0.2 gives 1, 0.5 gives 2 and 0.9 gives 3. Muting
    /// always gives 0.
    /// </summary>
    public void ApplyVolume()
    {
        IsMuted = _audio.IsMuted;
        VolumeLevel = _audio.IsMuted ? 0 : _audio.Volume;
        VolumePercent = (int)Math.Round(_audio.Volume * 100);
        VolumeGlyphLevel = (_audio.IsMuted || _audio.Volume < 0.005) ? 0
            : _audio.Volume < 0.34 ? 1
            : _audio.Volume < 0.67 ? 2 : 3;
    }

    private bool _hasBattery;
    private bool _isCharging;
    private bool _isPluggedIn;
    private int _batteryPercent;

    public bool HasBattery { get => _hasBattery; private set => Set(ref _hasBattery, value); }
    public bool IsCharging { get => _isCharging; private set => Set(ref _isCharging, value); }
    public bool IsPluggedIn { get => _isPluggedIn; private set => Set(ref _isPluggedIn, value); }
    public int BatteryPercent
    {
        get => _batteryPercent;
        // BatteryLevel is raised here because it is derived from the percent.
        private set { if (Set(ref _batteryPercent, value)) OnPropertyChanged(nameof(BatteryLevel)); }
    }

    public double BatteryLevel => _batteryPercent / 100.0;
    /// <summary>
    /// Depends on two values, so ApplyPower raises it by hand; at 20 percent on battery it is true,
    /// and plugged in it is false at any level.
    /// </summary>
    public bool IsBatteryLow => !IsPluggedIn && BatteryPercent <= 20;

    public void ApplyPower()
    {
        HasBattery = _power.HasBattery;
        IsCharging = _power.IsCharging;
        IsPluggedIn = _power.IsPluggedIn;
        BatteryPercent = _power.Percent;
        OnPropertyChanged(nameof(IsBatteryLow));
    }

    private string _time = string.Empty, _meridiem = string.Empty, _day = string.Empty,
        _date = string.Empty, _shortDate = string.Empty;

    public string TimeText { get => _time; private set => Set(ref _time, value); }
    public string MeridiemText { get => _meridiem; private set => Set(ref _meridiem, value); }
    public string DayText { get => _day; private set => Set(ref _day, value); }
    public string DateText { get => _date; private set => Set(ref _date, value); }
    public string ShortDateText { get => _shortDate; private set => Set(ref _shortDate, value); }

    public ObservableCollection<DayCell> WeekDays { get; } = new();

    /// <summary>
    /// Twelve-hour mode is chosen when the culture's short time pattern contains a lowercase 'h'. A
    /// pattern like "h:mm tt" gives ("3:05", "PM"), while "HH:mm" gives ("15:05", "").
    /// </summary>
    public static (string Time, string Meridiem) ClockText(DateTime at)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var twelveHour = culture.DateTimeFormat.ShortTimePattern.Contains('h');
        var time = at.ToString(twelveHour ? "h:mm" : "HH:mm", culture);
        var meridiem = twelveHour ? at.ToString("tt", culture) : string.Empty;
        return (time, meridiem);
    }

    /// <summary>
    /// The text fields update on every call. The week row is rebuilt only when it lacks seven cells
    /// or today's cell no longer matches today's day number.
    /// </summary>
    public void TickClock()
    {
        var now = DateTime.Now;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        (TimeText, MeridiemText) = ClockText(now);
        DayText = now.ToString("dddd", culture);
        DateText = now.ToString("MMMM d", culture);
        ShortDateText = now.ToString("ddd, MMM d", culture);

        // Steps back to the culture's first day of the week. On a Wednesday (3) with Monday (1)
        // first, (3-1+7)%7 = 2 days back. On a Sunday (0) it is 6 days back.
        var first = now.Date.AddDays(-(((int)now.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
        if (WeekDays.Count == 7 && WeekDays.Any(d => d.IsToday && d.Number == now.Day)) return;
        WeekDays.Clear();
        for (int i = 0; i < 7; i++)
        {
            var d = first.AddDays(i);
            var letter = culture.DateTimeFormat.GetShortestDayName(d.DayOfWeek);
            // Each cell shows the first character of the shortest day name in upper case, and only
            // today's cell is flagged.
            WeekDays.Add(new DayCell(letter.Substring(0, 1).ToUpper(culture), d.Day, d.Date == now.Date));
        }
    }

    public bool IsDraggingOut { get; set; }

    private int _holdCount;
    private DateTime _holdSince;
    /// <summary>
    /// A hold lapses two minutes after it began, even when the count is still above zero.
    /// </summary>
    public bool IsHeldOpen => _holdCount > 0 && DateTime.UtcNow - _holdSince < TimeSpan.FromMinutes(2);

    public void HoldOpen(bool hold)
    {
        // The start time is taken only when no hold counts, so nested holds do not extend the
        // two-minute limit; a hold left over past it is dropped, so a new one starts afresh.
        if (hold && !IsHeldOpen) (_holdSince, _holdCount) = (DateTime.UtcNow, 0);
        // The count never drops below zero, so extra releases cannot cancel a later hold.
        _holdCount = Math.Max(0, _holdCount + (hold ? 1 : -1));
    }

    public ObservableCollection<ShelfItem> ShelfItems { get; } = new();

    /// <summary>
    /// Paths on drives that were missing at startup; they are kept in the saved list but not shown.
    /// Only ClearShelf removes them.
    /// </summary>
    private readonly List<string> _unavailableShelf = new();

    public bool HasShelfItems => ShelfItems.Count > 0;
    public string ShelfBadge => ShelfItems.Count > 0 ? ShelfItems.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Empty;

    private bool _isDropTarget;
    public bool IsDropTarget { get => _isDropTarget; set => Set(ref _isDropTarget, value); }

    /// <summary>
    /// Skips any path already on the shelf, ignoring case, including one added earlier in the same
    /// batch. Every item added raises a change, so each one triggers a save.
    /// </summary>
    public void AddToShelf(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (ShelfItems.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            ShelfItems.Add(new ShelfItem(path));
        }
    }

    public void RemoveShelfItem(ShelfItem item) => ShelfItems.Remove(item);
    /// <summary>
    /// The hidden paths are cleared first because Clear raises the change that saves; in the other
    /// order they would be saved again.
    /// </summary>
    private void ClearShelf()
    {
        _unavailableShelf.Clear();
        ShelfItems.Clear();
    }

    /// <summary>
    /// True only when the path has a root and that root directory does not exist. A relative path
    /// has an empty root and gives false, and a path that makes the lookup throw also gives false.
    /// </summary>
    private static bool OnMissingDrive(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && !Directory.Exists(root);
        }
        catch { return false; }
    }

    private static void OpenShelfItem(ShelfItem item)
    {
        // Shell execute opens the path with its default handler; any failure is swallowed.
        try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); } catch { }
    }

    private static void RevealShelfItem(ShelfItem item)
    {
        // Explorer's /select argument opens the containing folder with the item highlighted; the
        // path is quoted so spaces survive.
        try { Process.Start("explorer.exe", "/select,\"" + item.Path + "\""); } catch { }
    }

    private void OnShelfChanged()
    {
        OnPropertyChanged(nameof(HasShelfItems));
        OnPropertyChanged(nameof(ShelfBadge));
        // Saves the visible paths first, then the hidden ones, so paths on absent drives stay
        // stored.
        _settings.Shelf = ShelfItems.Select(i => i.Path).Concat(_unavailableShelf).ToList();
        SettingsStore.Save(_settings);
    }
}

/// <summary>The line of the song being sung, as the island shows it (empty when none).</summary>
public sealed record NowPlayingState(string Lyric);
