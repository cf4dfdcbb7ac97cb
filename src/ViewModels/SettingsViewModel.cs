using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>
/// The island's own settings. Changes save a moment after the last one, so dragging a slider is
/// one disk write rather than fifty.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _s;
    private readonly IslandViewModel _island;
    private readonly DispatcherTimer _saveTimer;
    public event EventHandler<SettingsChange>? Changed;
    private string _section = "Glow";
    private ICommand? _previewIntro, _setCorner, _allowFps, _resetGlow, _showSection, _matchGlow;
    private ICommand? _setLiveMotion, _resetLive, _centrePicture, _resetPicture, _selectLiveChip, _useLivePalette;
    private bool _fpsGranted;
    private BitmapSource? _yoursListed;   // the picture behind "Your picture", when there is one

    public SettingsViewModel(AppSettings settings, IslandViewModel island)
    {
        _s = settings;
        _island = island;
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) =>
        {
            // Stopped before saving, so one tick saves once and IsEnabled can tell Flush whether a
            // save is pending.
            _saveTimer.Stop();
            SettingsStore.Save(_s);
        };
        _liveTileTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _liveTileTimer.Tick += (_, _) =>
        {
            // One redraw 250 ms after the last live change. Sliders dragging colours or motion
            // would otherwise render the tile on every step.
            _liveTileTimer.Stop();
            RefreshLiveTile();
        };

        // The chips exist before RefreshLiveChips runs below; it only paints chips that are
        // already there.
        for (int i = 0; i < 3; i++) LiveChips.Add(new LiveChipOption(i));
        foreach (var palette in IslandWallpapers.LivePalettes)
        {
            var swatch = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(palette.Colors[0], 0),
                new GradientStop(palette.Colors[1], 0.5),
                new GradientStop(palette.Colors[2], 1),
            }, 45);
            // Frozen brushes cannot change, so the same swatch can be shared by every view that
            // draws it.
            swatch.Freeze();
            LivePalettes.Add(new LivePaletteOption(palette.Id, palette.Name + " colours", swatch,
                palette.Colors.Select(GlowPalette.ToHex).ToArray()));
        }

        SelectGlowCommand = new RelayCommand(p => { if (p is GlowTheme t) SelectGlow(t); });
        SelectWallpaperCommand = new RelayCommand(p => { if (p is string id) SelectWallpaper(id); });
        ChooseWallpaperCommand = new RelayCommand(ChooseWallpaper);
        RemoveWallpaperCommand = new RelayCommand(p => { if (p as string == "custom") RemoveCustomWallpaper(); });
        NextDisplayCommand = new RelayCommand(NextDisplay);
        QuitCommand = new RelayCommand(() => Application.Current.Shutdown());
        CheckForUpdatesCommand = new RelayCommand(() => _island.Updater?.CheckAsync());
        RestartToUpdateCommand = new RelayCommand(() => _island.Updater?.RestartToUpdate(() => Application.Current.Shutdown()));
        if (_island.Updater is { } updater)
            updater.Changed += (_, _) => OnUpdaterChanged();   // the version line tells the truth as a check goes by

        foreach (var theme in new[] { GlowTheme.Violet, GlowTheme.Blue, GlowTheme.Pink, GlowTheme.Green, GlowTheme.Gold, GlowTheme.White, GlowTheme.Wallpaper })
            GlowPresets.Add(new GlowPresetOption(theme, SwatchFor(theme), GlowPalette.Label(theme)));
        BuildWallpaperOptions();
        // ReadPicked must run before RefreshSelection, which reads HasBackground from the picked
        // background.
        ReadPicked();
        RefreshSelection();
        RefreshLiveChips();
    }

    // --- Style ---
    public bool Floating
    {
        get => _s.Style == IslandStyle.Pill;
        // IsNotch is the inverse flag, and it is raised by hand because Update only names
        // Floating.
        set { Update(() => _s.Style = value ? IslandStyle.Pill : IslandStyle.Notch); OnPropertyChanged(nameof(IsNotch)); }
    }
    public bool IsNotch => !Floating;
    public ICommand UseFloatingCommand => new RelayCommand(() => Floating = true);
    public ICommand UseNotchCommand => new RelayCommand(() => Floating = false);

    // --- Glow ---
    public bool Glow { get => _s.Glow; set => Update(() => _s.Glow = value); }
    public bool AdaptiveGlow { get => _s.AdaptiveGlow; set => Update(() => _s.AdaptiveGlow = value); }
    public bool AnimateGlow { get => _s.AnimateGlow; set => Update(() => _s.AnimateGlow = value); }
    public bool SleepWhenIdle { get => _s.SleepWhenIdle; set => Update(() => _s.SleepWhenIdle = value); }
    public bool ShowMusicActivity { get => _s.ShowMusicActivity; set => Update(() => _s.ShowMusicActivity = value); }
    public bool ShowNotifications { get => _s.ShowNotifications; set => Update(() => _s.ShowNotifications = value); }
    public bool ShowVolumeHud { get => _s.ShowVolumeHud; set => Update(() => _s.ShowVolumeHud = value); }
    public bool ScrollToChangeVolume { get => _s.ScrollToChangeVolume; set => Update(() => _s.ScrollToChangeVolume = value); }
    public bool HideInFullscreen { get => _s.HideInFullscreen; set => Update(() => _s.HideInFullscreen = value); }
    public bool NotificationsOnlyOnIsland { get => _s.NotificationsOnlyOnIsland; set => Update(() => _s.NotificationsOnlyOnIsland = value); }
    public bool StartWithWindows
    {
        // The startup entry itself is the truth. A write that fails shows on the next read.
        get => StartupManager.IsEnabled;
        // A failed write to the startup entry is swallowed. The property change still fires, so
        // the view reads the entry again and shows its real state.
        set { try { StartupManager.SetEnabled(value); } catch (Exception) { } OnPropertyChanged(); }
    }
    public bool PlayIntro { get => _s.PlayIntro; set => Update(() => _s.PlayIntro = value); }
    /// <summary>Asks the island to play its entrance once, right now — so switching it off is felt at once.</summary>
    public event EventHandler? IntroPreviewRequested;
    public ICommand PreviewIntroCommand => _previewIntro ??= new RelayCommand(
        () => IntroPreviewRequested?.Invoke(this, EventArgs.Empty));

    private void Update(Action change, [CallerMemberName] string? name = null)
    {
        change();
        OnPropertyChanged(name);
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.General);
    }
    private void UpdateGlow(Action change, [CallerMemberName] string? name = null)
    {
        change();
        OnPropertyChanged(name);
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Glow);
    }
    private void UpdateBackdrop(Action change, [CallerMemberName] string? name = null)
    {
        // The disk check comes before the change, so a picture replaced on disk is read again and
        // this edit is dropped rather than applied to the old picture.
        if (PictureChangedOnDisk()) return;
        change();
        OnPropertyChanged(name);
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
    }
    public double GlowIntensity { get => _s.GlowIntensity; set => UpdateGlow(() => _s.GlowIntensity = Math.Clamp(value, 0, 1)); }
    public double GlowSize { get => _s.GlowSize; set => UpdateGlow(() => _s.GlowSize = Math.Clamp(value, 0, 1)); }
    public double GlowColorSpread { get => _s.GlowColorSpread; set => UpdateGlow(() => _s.GlowColorSpread = Math.Clamp(value, 0, 1)); }
    public double RimWidth { get => _s.RimWidth; set => UpdateGlow(() => _s.RimWidth = Math.Clamp(value, 0, 1)); }
    public double FlowSpeed { get => _s.FlowSpeed; set => UpdateGlow(() => _s.FlowSpeed = Math.Clamp(value, 0, 1)); }
    public double BreathDepth { get => _s.BreathDepth; set => UpdateGlow(() => _s.BreathDepth = Math.Clamp(value, 0, 1)); }
    public bool SwirlOnEvents { get => _s.SwirlOnEvents; set => UpdateGlow(() => _s.SwirlOnEvents = value); }
    public bool GlowWhenAsleep { get => _s.GlowWhenAsleep; set => Update(() => _s.GlowWhenAsleep = value); }
    public bool BeatGlow { get => _s.BeatGlow; set => Update(() => _s.BeatGlow = value); }
    public bool AlbumGlow { get => _s.AlbumGlow; set => Update(() => _s.AlbumGlow = value); }
    public bool BrandGlow { get => _s.BrandGlow; set => Update(() => _s.BrandGlow = value); }
    public bool TimerChime { get => _s.TimerChime; set => Update(() => _s.TimerChime = value); }
    public bool ScrollGestures { get => _s.ScrollGestures; set => Update(() => _s.ScrollGestures = value); }
    public bool TrackAppUsage { get => _s.TrackAppUsage; set => Update(() => _s.TrackAppUsage = value); }
    public bool ShowWeather { get => _s.ShowWeather; set => Update(() => _s.ShowWeather = value); }
    /// <summary>The one city the weather asks about. Blank is stored as no city at all.</summary>
    public string WeatherCity
    {
        get => _s.WeatherCity ?? string.Empty;
        set
        {
            // Whitespace is stored as null, and a real name is trimmed, so "  Oslo " and "Oslo"
            // are one city.
            var city = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // An unchanged value neither saves nor raises Changed.
            if (city == _s.WeatherCity) return;
            Update(() => _s.WeatherCity = city);
        }
    }
    public bool GamingOverlay { get => _s.GamingOverlay; set => Update(() => _s.GamingOverlay = value); }
    /// <summary>Which corner the gaming overlay takes, one flag per corner for the view to bind.</summary>
    public bool IsCornerTopLeft => _s.OverlayCorner == "TopLeft";
    public bool IsCornerTopRight => _s.OverlayCorner == "TopRight";
    public bool IsCornerBottomLeft => _s.OverlayCorner == "BottomLeft";
    public bool IsCornerBottomRight => _s.OverlayCorner == "BottomRight";
    public ICommand SetOverlayCornerCommand => _setCorner ??= new RelayCommand(p =>
    {
        if (p is not string corner) return;
        // Any string is stored. A corner name outside the four leaves every flag false.
        Update(() => _s.OverlayCorner = corner);
        foreach (var name in new[] { nameof(IsCornerTopLeft), nameof(IsCornerTopRight), nameof(IsCornerBottomLeft), nameof(IsCornerBottomRight) })
            OnPropertyChanged(name);
    });

    /// <summary>The status line for frames per second. The permission is the truth; the flag only
    /// says that it was just granted and is not yet in effect.</summary>
    public string FpsStatusText => FrameCounter.HasPermission()
        ? "Frames per second: ready."
        : _fpsGranted
            ? "Allowed. Sign out of Windows and back in, and frames per second will show."
            : "Frames per second needs a one-time Windows permission (the same one Xbox Game Bar asks for).";

    public bool CanAllowFps => !_fpsGranted && !FrameCounter.HasPermission();

    public ICommand AllowFpsCommand => _allowFps ??= new RelayCommand(async () =>
    {
        // The island stays open while the consent dialog is up, and lets go once it is answered.
        _island.HoldOpen(true);
        // The flag records whether the request was granted. Granted permission only takes effect
        // after signing in again, which is why the status text distinguishes the two.
        try { _fpsGranted = await FrameCounter.AskPermissionAsync(); }
        finally { _island.HoldOpen(false); }
        OnPropertyChanged(nameof(FpsStatusText));
        OnPropertyChanged(nameof(CanAllowFps));
    });
    public bool ShowLyrics
    {
        get => _s.ShowLyrics;
        set
        {
            Update(() => _s.ShowLyrics = value);
            // The island is told as well, so its own lyrics state follows this switch.
            _island.NotifyLyrics();
        }
    }

    /// <summary>Tells this page that lyrics were switched somewhere else.</summary>
    internal void NotifyLyrics() => OnPropertyChanged(nameof(ShowLyrics));
    public ICommand ResetGlowCommand => _resetGlow ??= new RelayCommand(() =>
    {
        // A fresh AppSettings supplies the defaults. Only the six glow sliders are reset; colour,
        // theme and switches stay.
        var d = new AppSettings();
        _s.GlowIntensity = d.GlowIntensity;
        _s.GlowSize = d.GlowSize;
        _s.GlowColorSpread = d.GlowColorSpread;
        _s.RimWidth = d.RimWidth;
        _s.FlowSpeed = d.FlowSpeed;
        _s.BreathDepth = d.BreathDepth;
        foreach (var n in new[] { nameof(GlowIntensity), nameof(GlowSize), nameof(GlowColorSpread),
            nameof(RimWidth), nameof(FlowSpeed), nameof(BreathDepth) }) OnPropertyChanged(n);
        // The fields are set directly, so this raises one save and one Changed for all six, rather
        // than six.
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Glow);
    });

    public bool AnnounceSongs { get => _s.AnnounceSongs; set => Update(() => _s.AnnounceSongs = value); }
    // The timing settings are ranges: the control is a slider over [0,1] and these
    // properties convert to and from the setting's own units.
    public double SleepDelay
    {
        // Linear over 2 to 20 s. A stored value outside that range reads as the nearest end, so 30
        // s shows the thumb at 1. Worked example: 11 s reads as 0.5.
        get => (Math.Clamp(_s.SleepDelaySeconds, 2, 20) - 2) / 18;
        set
        {
            // Whole seconds only. Position 0.5 stores 2 + 9 = 11 s.
            _s.SleepDelaySeconds = Math.Round(2 + 18 * Math.Clamp(value, 0, 1));
            OnPropertyChanged(nameof(SleepDelay));
            OnPropertyChanged(nameof(SleepDelayText));
            ScheduleSave();
        }
    }
    public string SleepDelayText => $"{_s.SleepDelaySeconds:0} s";
    public bool HoverToOpen { get => _s.HoverToOpen; set => Update(() => _s.HoverToOpen = value); }
    public double HoverOpenDelay
    {
        // Linear over 0.3 to 3 s, so 1.2 s reads as (1.2 − 0.3) / 2.7 = 1/3.
        get => (Math.Clamp(_s.HoverOpenSeconds, 0.3, 3) - 0.3) / 2.7;
        set
        {
            // Rounded to tenths of a second, which is what the label's 0.0 format shows. Position
            // 1/3 stores 0.3 + 0.9 = 1.2 s.
            _s.HoverOpenSeconds = Math.Round(0.3 + 2.7 * Math.Clamp(value, 0, 1), 1);
            OnPropertyChanged(nameof(HoverOpenDelay));
            OnPropertyChanged(nameof(HoverOpenText));
            ScheduleSave();
        }
    }
    public string HoverOpenText => $"{_s.HoverOpenSeconds:0.0} s";
    public bool DragAside { get => _s.DragAside; set => Update(() => _s.DragAside = value); }
    private double? _comeBackAt;   // the slider's own position, kept so it cannot wander on the square
    /// <summary>How long the island stays away after it is put aside. The stored setting is seconds,
    /// and the slider is quadratic through it, so the short delays read finely.</summary>
    public double ComeBackDelay
    {
        get
        {
            var value = Math.Clamp(_s.ComeBackSeconds, 3, 60);
            // Worked example: the slider maps position p to 3 + 57·p² seconds, rounded, so p = 0.5
            // gives 17.25, stored as 17 s. The kept position is returned only while it still
            // rounds to the stored seconds. Otherwise the position comes from the square root, so
            // 17 s reads back as sqrt(14/57) ≈ 0.496. This stops the thumb jumping away from where
            // the user let go.
            return _comeBackAt is { } keep && ComeBackSecondsAt(keep) == value ? keep : Math.Sqrt((value - 3) / 57);
        }
        set
        {
            var position = Math.Clamp(value, 0, 1);
            // The raw position is kept before the seconds are rounded, so the getter can hand back
            // exactly this position.
            _comeBackAt = position;
            _s.ComeBackSeconds = ComeBackSecondsAt(position);
            OnPropertyChanged(nameof(ComeBackDelay));
            OnPropertyChanged(nameof(ComeBackText));
            ScheduleSave();
        }
    }
    /// <summary>
    /// Quadratic through the range: the first half of the slider covers 3 to about 17 s and the
    /// second half covers the rest up to 60 s.
    /// </summary>
    private static double ComeBackSecondsAt(double position) => Math.Round(3 + 57 * position * position);
    public string ComeBackText => $"{Math.Clamp(_s.ComeBackSeconds, 3, 60):0} s";

    // --- Background ---
    public double BackgroundDim
    {
        get => _s.BackgroundDim;
        set => UpdateBackdrop(() => _s.BackgroundDim = Math.Clamp(value, 0, 1));
    }

    // --- Sections: each job gets its own page ---
    public string Section
    {
        get => _section;
        set
        {
            // Set returns false for the same section, so opening the current page again does no
            // work.
            if (!Set(ref _section, value)) return;
            // Opening Background reads the picture again: it may have changed while
            // another page was open.
            if (value == "Background") RecheckBackground();
            OnPropertyChanged(nameof(IsGamingSection));
            // The permission may have been granted elsewhere, so the gaming status is reread
            // whenever the page changes.
            OnPropertyChanged(nameof(FpsStatusText));
            OnPropertyChanged(nameof(CanAllowFps));
            OnPropertyChanged(nameof(IsGlowSection));
            OnPropertyChanged(nameof(IsIslandSection));
            OnPropertyChanged(nameof(IsBackgroundSection));
            OnPropertyChanged(nameof(IsExtrasSection));
        }
    }
    public bool IsGlowSection => _section == "Glow";
    public bool IsGamingSection => _section == "Gaming";
    public bool IsIslandSection => _section == "Island";
    public bool IsBackgroundSection => _section == "Background";
    public bool IsExtrasSection => _section == "Extras";
    public ICommand ShowSectionCommand => _showSection ??= new RelayCommand(p => { if (p is string s) Section = s; });

    private void ScheduleSave()
    {
        // Stopping and starting the timer restarts its 400 ms, so the save lands 400 ms after the
        // last change in a run.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Called when the window closes, so a setting changed just before never waits on the timer.</summary>
    public void Flush()
    {
        // Nothing pending means nothing to write; the timer only runs between a change and its
        // save.
        if (!_saveTimer.IsEnabled) return;
        _saveTimer.Stop();
        SettingsStore.Save(_s);
    }

    // --- Theme ---
    public ICommand SelectGlowCommand { get; }
    public ObservableCollection<GlowPresetOption> GlowPresets { get; } = new();

    /// <summary>
    /// The glow's one colour: the custom colour when "custom" is active, otherwise the preset's own.
    /// Setting it makes the glow custom.
    /// </summary>
    public Color GlowColor
    {
        get => _s.GlowTheme == GlowTheme.Custom
            ? GlowPalette.ParseHex(_s.CustomGlowColor, GlowPalette.BaseFor(GlowTheme.Violet))
            : GlowPalette.BaseFor(_s.GlowTheme);
        set
        {
            // Any colour from the wheel turns the theme custom, even one equal to a preset's.
            _s.GlowTheme = GlowTheme.Custom;
            _s.CustomGlowColor = GlowPalette.ToHex(value);
            OnPropertyChanged(nameof(GlowColor));
            OnPropertyChanged(nameof(GlowColorHex));
            RefreshSelection();
            // A live background that follows the glow takes its colours from here, so its chips
            // and swatch are repainted too.
            RefreshLiveColours();
            ScheduleSave();
            Changed?.Invoke(this, SettingsChange.Glow);
        }
    }
    /// <summary>
    /// The wallpaper theme has no single colour to show, so it shows words instead.
    /// </summary>
    public string GlowColorHex => _s.GlowTheme == GlowTheme.Wallpaper ? "Matches your wallpaper" : GlowPalette.ToHex(GlowColor);

    private void SelectGlow(GlowTheme theme)
    {
        _s.GlowTheme = theme;
        OnPropertyChanged(nameof(GlowColor));
        OnPropertyChanged(nameof(GlowColorHex));
        RefreshSelection();
        RefreshLiveColours();
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Glow);
    }

    private static Brush SwatchFor(GlowTheme theme)
    {
        var brush = theme == GlowTheme.Wallpaper
            ? new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(255, 120, 80), 0),
                new GradientStop(Color.FromRgb(140, 90, 255), 0.5),
                new GradientStop(Color.FromRgb(40, 200, 255), 1),
            }, 45)
            : new LinearGradientBrush(
                GlowPalette.Spectrum(GlowPalette.BaseFor(theme), 0.5)[0],
                GlowPalette.Spectrum(GlowPalette.BaseFor(theme), 0.5)[2], 45);
        brush.Freeze();
        return brush;
    }

    // --- Wallpaper ---
    public ICommand SelectWallpaperCommand { get; }
    public ICommand ChooseWallpaperCommand { get; }
    public ICommand RemoveWallpaperCommand { get; }

    /// <summary>
    /// Every choice, drawn the way it will cover the island, so picking one is choosing how it
    /// looks and not reading a name.
    /// </summary>
    public ObservableCollection<WallpaperOption> Wallpapers { get; } = new();

    private void BuildWallpaperOptions()
    {
        Wallpapers.Clear();
        Wallpapers.Add(new WallpaperOption("none", "None", null));
        Wallpapers.Add(new WallpaperOption("live", "Live: soft moving colours", LiveThumb()));
        foreach (var preset in IslandWallpapers.Presets)
            Wallpapers.Add(new WallpaperOption(preset.Id, preset.Name, IslandWallpapers.Thumbnail(preset)));
        // Kept so RecheckBackground can tell whether the imported picture changed since the list
        // was built.
        _yoursListed = IslandWallpapers.Get("custom", _s.CustomWallpaperPath);
        // The "Your picture" row appears only while the imported file still gives an image.
        if (_yoursListed is { } mine) Wallpapers.Add(new WallpaperOption("custom", "Your picture", Thumb(mine)));
        Wallpapers.Add(new WallpaperOption("add", "Use your own picture…", null));
    }

    /// <summary>Builds the tiles again and reads the chosen background again.</summary>
    internal void RefreshWallpaperChoices()
    {
        BuildWallpaperOptions();
        RefreshBackground();
    }

    /// <summary>"Live" is one tile, drifting in the colours on offer right now.</summary>
    private ImageSource LiveThumb() => IslandWallpapers.RenderLive(LiveColours, 96, 58, 0, _s.Live);

    /// <summary>
    /// The "Live" tile draws the colours it would paint and their motion, so it is drawn again
    /// whenever they change rather than once when the list was built.
    /// </summary>
    private void RefreshLiveTile()
    {
        var tile = Wallpapers.FirstOrDefault(w => w.IsLive);
        if (tile != null) tile.Thumb = LiveThumb();
    }

    /// <summary>Coalesces redraws of the live tile; a run of small changes is one drawing.</summary>
    private readonly DispatcherTimer _liveTileTimer;

    private void ScheduleLiveTile()
    {
        _liveTileTimer.Stop();
        _liveTileTimer.Start();
    }
    /// <summary>
    /// Removes the imported picture and its look. If it was the chosen background, the island goes
    /// back to none.
    /// </summary>
    private void RemoveCustomWallpaper()
    {
        IslandWallpapers.RemoveCustom();
        _s.CustomWallpaperPath = null;
        _s.PictureLooks.Remove("custom");
        // Removing the chosen picture leaves no background, rather than a choice pointing at a
        // missing file.
        if (_s.Wallpaper == "custom") _s.Wallpaper = "none";
        BuildWallpaperOptions();
        RefreshBackground();
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
    }

    /// <summary>A small copy to draw with, rather than decoding the full-size image six times over.</summary>
    private static ImageSource Thumb(BitmapSource image)
    {
        // Scaled to 96 pixels wide, keeping the aspect ratio. A 1920-pixel picture scales by 0.05.
        var scale = 96.0 / image.PixelWidth;
        var thumb = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        thumb.Freeze();
        return thumb;
    }

    /// <summary>One choice, however the list was reached. The tile is the button, so this is the only place it happens.</summary>
    private void SelectWallpaper(string id)
    {
        // The "add" tile opens the picker instead of becoming a choice.
        if (id == "add") { ChooseWallpaper(); return; }
        _s.Wallpaper = id;
        RefreshBackground();
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
    }

    /// <summary>Imports a picture of the user's choice and makes it the background.</summary>
    private void ChooseWallpaper()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a background for the island",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.heic;*.tif;*.tiff|All files|*.*",
        };
        // The island is held open while the dialog is up and let go in finally, whatever happens.
        _island.HoldOpen(true);
        try
        {
            if (dialog.ShowDialog() != true) return;
            var kept = IslandWallpapers.ImportCustom(dialog.FileName);
            // A null path from the import means nothing was kept, and the old background stays.
            if (kept == null) return;
            _s.CustomWallpaperPath = kept;
            // a new picture starts from the whole frame, centred
            if (_s.PictureLooks.TryGetValue("custom", out var look))
            {
                // Only the framing is reset. Blur, tint and the other look values of the old
                // picture carry over, and the record goes only if that leaves it default.
                look.Zoom = 0;
                look.FocusX = 0.5;
                look.FocusY = 0.5;
                if (look.IsDefault) _s.PictureLooks.Remove("custom");
            }
            BuildWallpaperOptions();
            // Rebuilt first so the new "Your picture" tile exists to be selected.
            SelectWallpaper("custom");
        }
        catch (Exception) { }
        finally { _island.HoldOpen(false); }
    }

    /// <summary>
    /// Which background is chosen, with its picture: a choice whose file is gone reads as no picture at all.
    /// </summary>
    private void ReadPicked()
    {
        var id = _s.Wallpaper;
        // Neither "none" nor "live" has a file. Any other id is read from disk, and a missing file
        // gives a null image.
        _picked = (id, id is "none" or "live"
            ? null
            : IslandWallpapers.Get(id, _s.CustomWallpaperPath));
    }

    // --- Background ---
    private (string Id, BitmapSource? Image) _picked = ("none", null);

    public bool HasBackground => IsLiveBackground || _picked.Image != null;
    /// <summary>
    /// The drifting colours rather than a file. The controls for the picture do not apply to it.
    /// </summary>
    public bool IsLiveBackground => _picked.Id == "live";
    /// <summary>Whether the picture controls apply at all, which they do not while the colours drift.</summary>
    public bool IsPictureBackground => !IsLiveBackground && _picked.Image != null;
    /// <summary>The chosen background, named the way it reads in the list rather than as a file.</summary>
    public string PictureTitle => IslandWallpapers.NameFor(_picked.Id).ToUpperInvariant();
    public ImageSource? PictureSource => IsPictureBackground ? _picked.Image : null;

    /// <summary>
    /// Reads the chosen background again and tells every control that depends on it.
    /// </summary>
    public void RefreshBackground()
    {
        ReadPicked();
        // Every dependent property is raised, so no control keeps the values of the previous
        // background.
        foreach (var name in s_backgroundProperties) OnPropertyChanged(name);
        RefreshSelection();
        RefreshLiveChips();
        RefreshLiveTile();
    }

    /// <summary>
    /// Checks the picture against the file on disk, and tells the island only when the picture
    /// itself changed.
    /// </summary>
    private void RecheckBackground()
    {
        // The old image is kept by reference, so Changed fires only when the bitmap itself
        // changed, not on every reread.
        var before = _picked.Image;
        // The list has to be rebuilt when the row has to appear — the picture was imported later,
        // while the panel was already open.
        if (IslandWallpapers.Get("custom", _s.CustomWallpaperPath) != _yoursListed)
            BuildWallpaperOptions();
        RefreshBackground();
        if (!ReferenceEquals(before, _picked.Image))
            Changed?.Invoke(this, SettingsChange.Backdrop);
    }

    private Color[]? _liveGlowColours;   // the colours the glow is painting, when handed in

    /// <summary>
    /// The colours the glow paints right now, handed in from the island. The live wallpaper takes
    /// the glow's whole set when it follows the glow.
    /// </summary>
    internal Color[]? LiveGlowColours
    {
        get => _liveGlowColours;
        set
        {
            // Equality, not reference: the caller may hand a fresh array with the same colours.
            if (value == null || (_liveGlowColours != null
                && _liveGlowColours.AsSpan().SequenceEqual(value))) return;
            // A copy is kept, so a caller that reuses and edits its own array cannot change these
            // colours behind the page.
            _liveGlowColours = value.ToArray();
            RefreshLiveColours();
            // The tile draws these colours when it follows the glow.
            if (IsLiveMatchingGlow) ScheduleLiveTile();
        }
    }

    /// <summary>
    /// The colours the glow paints: the ones handed in, or the glow colour's own spread when there
    /// are none.
    /// </summary>
    private Color[] GlowColours => _liveGlowColours ?? GlowPalette.Spectrum(GlowColor, _s.GlowColorSpread);

    /// <summary>
    /// The colours the live background would paint right now — the glow's, or the user's own.
    /// </summary>
    private Color[] LiveColours => IsLiveMatchingGlow ? GlowColours : IslandWallpapers.ParseColors(_s.Live.Colors);

    // --- Live wallpaper ---
    /// <summary>Whether the live colours follow the glow rather than the user's own.</summary>
    public bool IsLiveMatchingGlow => _s.Live.ColorSource != "custom";

    /// <summary>
    /// What reads under the colours: "From the glow", or the selected chip's colour.
    /// </summary>
    public string LiveColorsCaption => IsLiveMatchingGlow ? "From the glow" : GlowPalette.ToHex(LiveColours[_liveChip]);

    /// <summary>The glow's colours as a swatch, from the first to the third.</summary>
    public Brush GlowSwatch
    {
        get
        {
            var colours = GlowColours;
            // The swatch runs from the first colour to the third, so it assumes at least three
            // glow colours.
            var brush = new LinearGradientBrush(colours[0], colours[2], 45);
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// The wheel sets the selected chip's colour, and so turns the live colours into the user's own.
    /// </summary>
    public Color LiveWheelColor
    {
        get => LiveColours[_liveChip];
        set
        {
            // MakeLiveCustom runs first: it brings the stored colours to at least three entries,
            // so the index below is valid, and it takes over the glow's colours when they were
            // being followed.
            MakeLiveCustom();
            _s.Live.Colors[_liveChip] = GlowPalette.ToHex(value);
            AfterLiveColours();
        }
    }

    public ICommand MatchGlowCommand => _matchGlow ??= new RelayCommand(() =>
    {
        _s.Live.ColorSource = "glow";
        AfterLiveColours();
    });

    /// <summary>The three colour chips of the live background.</summary>
    public ObservableCollection<LiveChipOption> LiveChips { get; } = new();

    /// <summary>Which chip the wheel is on. It belongs to this window and is not saved.</summary>
    private int _liveChip;

    public ICommand SelectLiveChipCommand => _selectLiveChip ??= new RelayCommand(p =>
    {
        // Only chips 0 to 2 exist. Any other parameter is ignored.
        if (p is not int i || i is < 0 or > 2) return;
        _liveChip = i;
        // Picking a chip is itself an edit: it switches the live colours to the user's own,
        // starting from what was showing.
        MakeLiveCustom();
        AfterLiveColours();
    });

    /// <summary>The ready-made colour sets for the live background.</summary>
    public ObservableCollection<LivePaletteOption> LivePalettes { get; } = new();

    public ICommand UseLivePaletteCommand => _useLivePalette ??= new RelayCommand(p =>
    {
        // A non-string parameter matches no palette and does nothing.
        var palette = LivePalettes.FirstOrDefault(o => o.Id == p as string);
        if (palette == null) return;
        // The palette's hex strings are copied into a fresh list, so later wheel edits change the
        // settings and never the palette option.
        _s.Live.Colors = palette.Hex.ToList();
        _s.Live.ColorSource = "custom";
        AfterLiveColours();
    });

    /// <summary>
    /// Before the user's own colours are edited, they start from what is showing: the glow's three
    /// when the live colours followed it.
    /// </summary>
    private void MakeLiveCustom()
    {
        if (IsLiveMatchingGlow)
        {
            // The glow's colours are copied before the source flips, because the glow's colours
            // are only what LiveColours reads while the source is still the glow.
            _s.Live.Colors = GlowColours.Take(3).Select(GlowPalette.ToHex).ToList();
            _s.Live.ColorSource = "custom";
        }
        else if (_s.Live.Colors is not { Count: >= 3 })
        {
            // Bring a short record into the three-entry shape.
            _s.Live.Colors = IslandWallpapers.ParseColors(_s.Live.Colors).Select(GlowPalette.ToHex).ToList();
        }
    }

    private void AfterLiveColours()
    {
        RefreshLiveChips();
        OnPropertyChanged(nameof(IsLiveMatchingGlow));
        OnPropertyChanged(nameof(LiveColorsCaption));
        OnPropertyChanged(nameof(LiveWheelColor));
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
        // The tile redraw is scheduled last and coalesced, while the chips repaint at once.
        ScheduleLiveTile();
    }

    /// <summary>The swatches change when the glow does too — the followed colours are what they wear.</summary>
    private void RefreshLiveColours()
    {
        RefreshLiveChips();
        OnPropertyChanged(nameof(GlowSwatch));
        OnPropertyChanged(nameof(LiveColorsCaption));
        OnPropertyChanged(nameof(LiveWheelColor));
    }

    private void RefreshLiveChips()
    {
        bool own = !IsLiveMatchingGlow;
        var colours = LiveColours;
        foreach (var chip in LiveChips)
        {
            var brush = new SolidColorBrush(colours[chip.Index]);
            brush.Freeze();
            chip.Swatch = brush;
            // No chip is selected while the colours follow the glow, since the wheel does not edit
            // them then.
            chip.IsSelected = own && chip.Index == _liveChip;
        }
        // A preset is only highlighted while the palette is owned, and can't go stale while it is being followed.
        var own3 = own ? IslandWallpapers.ParseColors(_s.Live.Colors).Select(GlowPalette.ToHex).ToArray() : null;
        foreach (var palette in LivePalettes)
            palette.IsSelected = own3 != null && own3.SequenceEqual(palette.Hex, StringComparer.OrdinalIgnoreCase);
    }
    private void UpdateLive(Action<LiveLook> change, string? also = null,
        [CallerMemberName] string? name = null)
    {
        change(_s.Live);
        OnPropertyChanged(name);
        if (also != null) OnPropertyChanged(also);
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
        ScheduleLiveTile();
    }

    /// <summary>Which motion the live colours have. Anything unknown reads as drifting.</summary>
    public bool IsDriftMotion => _s.Live.Motion is not ("orbit" or "breathe" or "still");
    public bool IsOrbitMotion => _s.Live.Motion == "orbit";
    public bool IsBreatheMotion => _s.Live.Motion == "breathe";
    /// <summary>A still picture rather than a moving one.</summary>
    public bool IsStillMotion => _s.Live.Motion == "still";
    public bool IsLiveMoving => !IsStillMotion;
    public ICommand SetLiveMotionCommand => _setLiveMotion ??= new RelayCommand(p =>
    {
        // Only the four known motions are stored. Anything else is ignored rather than read as
        // drift.
        if (p is not string motion || motion is not ("drift" or "orbit"
            or "breathe" or "still")) return;
        // The two extra names ride along with Update, and the other motion flags are raised after
        // it, so all four radio flags update.
        UpdateLive(l => l.Motion = motion, nameof(IsLiveMoving), nameof(IsDriftMotion));
        OnPropertyChanged(nameof(IsOrbitMotion));
        OnPropertyChanged(nameof(IsBreatheMotion));
        OnPropertyChanged(nameof(IsStillMotion));
    });

    /// <summary>Colour motion speed 0–1; the text shows the speed factor it stands for.</summary>
    public double LiveSpeed
    {
        get => _s.Live.Speed;
        set => UpdateLive(l => l.Speed = Math.Clamp(value, 0, 1), nameof(LiveSpeedText));
    }
    public string LiveSpeedText
    {
        get
        {
            var f = IslandWallpapers.LiveSpeedFactor(_s.Live.Speed);
            // Speeds of 1× and above show one decimal and slower speeds show two, so 0.25× does
            // not read as 0.3×.
            return f >= 1 ? $"{f:0.#}×" : $"{f:0.##}×";
        }
    }
    /// <summary>Size 0–1.</summary>
    public double LiveSize { get => _s.Live.Size; set => UpdateLive(l => l.Size = Math.Clamp(value, 0, 1)); }
    public double LiveSoftness { get => _s.Live.Softness; set => UpdateLive(l => l.Softness = Math.Clamp(value, 0, 1)); }
    public double LiveBrightness { get => _s.Live.Brightness; set => UpdateLive(l => l.Brightness = Math.Clamp(value, 0, 1)); }
    /// <summary>Lights 2–7 mapped onto 0–1.</summary>
    public double LiveLights
    {
        // Lights 2 to 7 take the slider's six steps. For example, 4 lights read as 0.4.
        get => (Math.Clamp(_s.Live.Lights, 2, 7)
               - 2) / 5.0;
        // Math.Round rounds halves to even by default, so position 0.5 (2.5) gives 2 + 2 = 4
        // lights, and 0.6 gives 5.
        set => UpdateLive(l => l.Lights = 2
            + (int)Math.Round(5
                * Math.Clamp(value, 0, 1)), nameof(LiveLightsText));
    }
    public string LiveLightsText => $"{Math.Clamp(_s.Live.Lights, 2, 7)}";
    public bool LiveWithMusic { get => _s.Live.WithMusic; set => UpdateLive(l => l.WithMusic = value); }
    public ICommand ResetLiveCommand => _resetLive ??= new RelayCommand(() =>
    {
        // A fresh LiveLook gives the defaults. The colours and their source are left as they are;
        // only the motion settings reset.
        var d = new LiveLook();
        _s.Live.Motion = d.Motion;
        _s.Live.Speed = d.Speed;
        _s.Live.Size = d.Size;
        _s.Live.Softness = d.Softness;
        _s.Live.Brightness = d.Brightness;
        _s.Live.Lights = d.Lights;
        _s.Live.WithMusic = d.WithMusic;
        // RefreshBackground raises every live property at once, so no list of names is needed
        // here.
        RefreshBackground();
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
    });

    // --- The picture's look: one record per picture, kept only while it differs from the default ---

    /// <summary>This picture's look, read without creating a record.</summary>
    private PictureLook Look => _s.LookFor(_picked.Id);

    /// <summary>Writes through to the open picture's own record — created only here, so opening a
    /// picture and leaving it stores nothing.</summary>
    private void UpdatePicture(Action<PictureLook> change, string? also = null,
        [CallerMemberName] string? name = null)
    {
        // Only a picture background has a look, and never one whose file changed under it.
        if (!IsPictureBackground || PictureChangedOnDisk()) return;
        // EditLook creates the record. If the edit leaves it at default values, it is removed
        // again, so the settings file only holds looks that differ.
        var look = _s.EditLook(_picked.Id);
        change(look);
        if (look.IsDefault) _s.PictureLooks.Remove(_picked.Id);
        OnPropertyChanged(name);
        if (also != null) OnPropertyChanged(also);
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.Backdrop);
    }

    /// <summary>
    /// Whether the file on disk no longer gives the picture this page holds. If so, the page reads
    /// it again and the change in hand is dropped.
    /// </summary>
    private bool PictureChangedOnDisk()
    {
        // Compared by reference: a different bitmap from Get means the file on disk gave a new
        // picture. With no picture held there is nothing to compare, so the edit goes through.
        if (_picked.Image == null || IslandWallpapers.Get(_picked.Id, _s.CustomWallpaperPath) == _picked.Image)
            return false;
        // Reading it again here also raises Changed when the picture differs, so the island
        // catches up even though the edit is dropped.
        RecheckBackground();
        return true;
    }

    /// <summary>Saturation 0–1; the text shows the factor it stands for.</summary>
    public double PictureSaturation
    {
        get => Look.Saturation;
        set => UpdatePicture(l => l.Saturation = Math.Clamp(value, 0, 1), nameof(PictureSaturationText));
    }
    public string PictureSaturationText => $"{IslandWallpapers.SaturationFactor(Look.Saturation) * 100:0}%";

    /// <summary>Blur 0–1.</summary>
    public double PictureBlur { get => Look.Blur; set => UpdatePicture(l => l.Blur = Math.Clamp(value, 0, 1)); }
    /// <summary>Tint 0–1.</summary>
    public double PictureTint { get => Look.Tint; set => UpdatePicture(l => l.Tint = Math.Clamp(value, 0, 1)); }

    /// <summary>How far into the picture: 0 is the whole picture.</summary>
    public double PictureZoom
    {
        get => Look.Zoom;
        // The other view of the same value is raised here as well, so both sliders move together.
        set { UpdatePicture(l => l.Zoom = Math.Clamp(value, 0, 1), nameof(PictureZoomText)); OnPropertyChanged(nameof(PictureZoomTimes)); }
    }
    public string PictureZoomText => $"{IslandWallpapers.ZoomTimes(Look.Zoom):0.#}×";
    /// <summary>The same slider, by the number the label gives it.</summary>
    public double PictureZoomTimes
    {
        get => IslandWallpapers.ZoomTimes(Look.Zoom);
        // The inverse of the zoom mapping: 1× to 2.5× spans zoom 0 to 1, so 1.75× stores 0.5.
        // Values outside that range clamp to the ends.
        set { UpdatePicture(l => l.Zoom = Math.Clamp((value - 1) / 1.5, 0, 1), nameof(PictureZoomText)); OnPropertyChanged(nameof(PictureZoom)); }
    }

    /// <summary>Where across the enlarged picture the island is looking; 0.5 is the middle.</summary>
    public double PictureFocusX
    {
        get => Look.FocusX;
        set => UpdatePicture(l => l.FocusX = Math.Clamp(value, 0, 1));
    }

    public double PictureFocusY
    {
        get => Look.FocusY;
        set => UpdatePicture(l => l.FocusY = Math.Clamp(value, 0, 1));
    }

    public bool PictureDrift { get => Look.Drift; set => UpdatePicture(l => l.Drift = value); }

    public ICommand CentrePictureCommand => _centrePicture ??= new RelayCommand(() =>
    {
        // Only the framing resets. Blur, saturation, tint and drift are kept.
        UpdatePicture(l => { l.Zoom = 0; l.FocusX = 0.5; l.FocusY = 0.5; }, nameof(PictureZoomText), nameof(PictureZoom));
        foreach (var name in new[] { nameof(PictureZoomTimes), nameof(PictureFocusX), nameof(PictureFocusY) })
            OnPropertyChanged(name);
    });

    public ICommand ResetPictureCommand => _resetPicture ??= new RelayCommand(() =>
    {
        // Zoom and focus are left alone; this resets only the picture's colour and blur.
        UpdatePicture(l => { l.Blur = 0; l.Saturation = 0.5; l.Tint = 0; l.Drift = false; }, nameof(PictureSaturationText), nameof(PictureBlur));
        foreach (var name in new[] { nameof(PictureSaturation), nameof(PictureTint), nameof(PictureDrift) })
            OnPropertyChanged(name);
    });

    // --- Display ---
    public ICommand NextDisplayCommand { get; }
    public ICommand QuitCommand { get; }
    public string DisplayLabel
    {
        get
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            // No device name on record means the primary display.
            var index = Array.FindIndex(screens, s => _s.DisplayDeviceName is null ? s.Primary : s.DeviceName == _s.DisplayDeviceName);
            // A remembered display that is unplugged falls back to the primary. Math.Max below
            // guards the case where no screen matches at all.
            if (index < 0) index = Array.FindIndex(screens, s => s.Primary);
            var screen = screens[Math.Max(0, index)];
            return $"Display {index + 1} · {screen.Bounds.Width}×{screen.Bounds.Height}{(screen.Primary ? " · primary" : "")}";
        }
    }
    private void NextDisplay()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var index = Array.FindIndex(screens, s => _s.DisplayDeviceName is null ? s.Primary : s.DeviceName == _s.DisplayDeviceName);
        // When the saved device is not found, FindIndex gives −1 and this wraps to screen 0.
        // Adding the length keeps the modulo non-negative.
        var next = screens[(index + 1 + screens.Length) % screens.Length];
        // The primary is recorded as NO preference - "Main display" - rather than as its device name, so a user whose primary sits
        // on a second monitor is not pinned to an address that would change if the layout did.
        _s.DisplayDeviceName = next.Primary ? null : next.DeviceName;
        OnPropertyChanged(nameof(DisplayLabel));
        ScheduleSave();
        Changed?.Invoke(this, SettingsChange.General);
    }

    // --- Updates: what the version line says, and the two ways of getting one ---
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand RestartToUpdateCommand { get; }
    /// <summary>
    /// The version line: the version while nothing is happening, and the state the updater is in
    /// while something is.
    /// </summary>
    public string VersionText => UpdaterState switch
    {
        UpdateState.Checking => "Checking for updates…",
        UpdateState.Downloading => "Downloading an update…",
        _ => "Version " + AppInfo.Version,
    };
    public string? VersionToolTip => UpdaterState switch
    {
        UpdateState.NotInstalled => "Install Islet with its installer to get updates automatically",
        UpdateState.UpToDate => "Up to date · click to check again",
        UpdateState.Failed => "Couldn't check for updates · click to try again",
        _ => null,
    };
    /// <summary>
    /// A new check is offered only after one finished, whether up to date or failed.
    /// </summary>
    public bool CanCheckForUpdates => UpdaterState is UpdateState.UpToDate or UpdateState.Failed;
    /// <summary>
    /// A missing updater counts as not installed, and so does the time a check is running: no
    /// update offer then.
    /// </summary>
    public bool CanUpdate => UpdaterState is not (null or UpdateState.NotInstalled or UpdateState.Checking);

    /// <summary>
    /// An updater state and version set from outside, used in place of the updater's own.
    /// </summary>
    internal (UpdateState state, string version)? UpdaterForChecks
    {
        get => _updaterForChecks;
        set { _updaterForChecks = value; OnUpdaterChanged(); }
    }
    private (UpdateState state, string version)? _updaterForChecks;

    /// <summary>
    /// A state set from outside wins over the updater's own.
    /// </summary>
    private UpdateState? UpdaterState => _updaterForChecks?.state ?? _island.Updater?.State;

    public bool AutoUpdate
    {
        get => _s.AutoUpdate;
        set
        {
            Update(() => _s.AutoUpdate = value);
            // The running updater follows the switch at once, not only after the setting is
            // reloaded.
            if (_island.Updater is { } updater) updater.Automatic = value;
        }
    }
    /// <summary>When an update is ready, the row offers to restart into it.</summary>
    public bool IsUpdateReady => UpdaterState == UpdateState.Ready;
    /// <summary>
    /// The version set from outside is used here too, with the updater's version as the fallback.
    /// </summary>
    public string UpdateButtonText => $"Restart to update to {_updaterForChecks?.version ?? _island.Updater?.NewVersion}";

    private void OnUpdaterChanged()
    {
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(VersionToolTip));
        OnPropertyChanged(nameof(CanCheckForUpdates));
        OnPropertyChanged(nameof(CanUpdate));
        OnPropertyChanged(nameof(IsUpdateReady));
        OnPropertyChanged(nameof(UpdateButtonText));
    }

    /// <summary>
    /// A choice was made somewhere other than this window. Both read one AppSettings, so the page
    /// only has to catch up.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(StartWithWindows));
        OnPropertyChanged(nameof(DisplayLabel));
        // The file is reread only while the Background page is showing; otherwise opening that
        // page does it.
        if (IsBackgroundSection) RecheckBackground();
    }

    private void RefreshSelection()
    {
        foreach (var option in GlowPresets)
            option.IsSelected = option.Theme == _s.GlowTheme;
        // A chosen picture whose file is gone highlights "None", matching what the island shows.
        var activeId = HasBackground ? _picked.Id : "none";
        foreach (var option in Wallpapers)
            option.IsSelected = option.Id == activeId;
    }

    /// <summary>Everything a new picture can change, so nothing holds the picture it started from.</summary>
    private static readonly string[] s_backgroundProperties =
    {
        nameof(HasBackground), nameof(IsLiveBackground), nameof(IsPictureBackground),
        nameof(PictureTitle), nameof(PictureSource), nameof(IsLiveMatchingGlow),
        nameof(LiveColorsCaption), nameof(GlowSwatch), nameof(LiveWheelColor),
        nameof(IsDriftMotion), nameof(IsOrbitMotion), nameof(IsBreatheMotion), nameof(IsStillMotion),
        nameof(IsLiveMoving), nameof(LiveSpeed), nameof(LiveSpeedText), nameof(LiveSize), nameof(LiveSoftness),
        nameof(LiveBrightness), nameof(LiveLights), nameof(LiveLightsText), nameof(LiveWithMusic),
        nameof(PictureBlur), nameof(PictureSaturation), nameof(PictureSaturationText), nameof(PictureTint),
        nameof(PictureZoom), nameof(PictureZoomText), nameof(PictureZoomTimes),
        nameof(PictureFocusX), nameof(PictureFocusY), nameof(PictureDrift),
        nameof(BackgroundDim),
    };
}
