using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsNotch.Controls;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

/// <summary>
/// The snapshot's shots: each one sets the island up from its name and its pose, lets it settle
/// and saves it, and the poses the shots are drawn in.
/// </summary>
public partial class IslandWindow
{
    /// <summary>
    /// The floor the tucked-away shots hold the island at: 7 DIPs above the top edge, so half
    /// the dot still shows as it goes.
    /// </summary>
    private const double TuckedShotFloor = -7;

    /// <summary>What a lock-in is shown doing: Drive is the run driving the island, the dot with the lock's ring its only light.</summary>
    private enum LockInTarget { Drive }

    /// <summary>
    /// Draws one shot into the snapshot folder as <paramref name="name"/>.png. What the shot
    /// before left popped up, carried or open is put away first; the name then says where the
    /// island rests (the dot, the clock or the music card) and which page of the panel is open,
    /// and the pose sets what shows. The media, the timer and the settings carry on from shot to
    /// shot.
    /// </summary>
    private async Task Draw(string name, Action pose, bool dark = false)
    {
        DropIntro();
        if (_expanded) Collapse();
        _hudTimer.Stop();
        _bubbleTimer.Stop();
        _bannerTimer.Stop();
        _hudActive = _bubbleActive = _bannerActive = _lifted = _away = false;
        // The timer's flash of the shot before is over too.
        if (_ringTick != null) AmbientTicker.Remove(_ringTick);
        _ringCelebrate = 0;
        _asleep = name.Contains("-dot");
        _glance = name.Contains("-idle") || name.Contains("-clock");
        _mid = name.Contains("music-card");
        _vm.NowPlaying = _vm.NowPlaying with { Lyric = string.Empty };
        if (PageNamedIn(name) is { } page) Expand(page);

        pose();
        // A line the pose gives the song is the one being sung.
        if (_vm.Snapshot is { } song && _vm.NowPlaying.Lyric is { Length: > 0 } line) UseLyrics(song, line);
        UpdateMode();
        ApplyRing();
        ApplyGlowOpacity();
        SettleForSnapshot();
        // Layout and rendering finish before the picture is taken.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        Save(Path.Combine(_checkFolder, name + ".png"), dark);
    }

    /// <summary>The page of the panel a shot's name asks for, or null when it names none.</summary>
    private static IslandTab? PageNamedIn(string name) =>
        name.Contains("-home") ? IslandTab.Home
        : name.Contains("-shelf") ? IslandTab.Shelf
        : name.Contains("-notes") ? IslandTab.Notes
        : name.Contains("-controls") || name.Contains("-mixer") ? IslandTab.Controls
        : name.Contains("-usage") ? IslandTab.Usage
        : name.Contains("-alerts") ? IslandTab.Alerts
        : name.Contains("-settings") ? IslandTab.Settings
        : name.Contains("focus-page") || name.Contains("lockin-setup") || name.Contains("lockin-active") ? IslandTab.Focus
        : null;

    /// <summary>
    /// The island as the shot's name set it: the page the name opened, or the dot, the clock or
    /// the music card when it names none; without <paramref name="keepPage"/>, the panel on Home.
    /// </summary>
    private void Expand(bool keepPage) { if (!keepPage) Expand(IslandTab.Home); }

    /// <summary>The notification a shot shows: the one given, or without one the song playing, its artwork for a logo.</summary>
    private static IslandNotification PickNotification(IslandNotification? notification, MediaSnapshot song) =>
        notification ?? new IslandNotification(0, song.AppName, song.Title, song.Artist, DateTimeOffset.Now, song.Art, null);

    /// <summary>
    /// What pops out of the dot as <paramref name="kind"/> arrives at <paramref name="at"/>: a
    /// notification's logo, or for a track its artwork.
    /// </summary>
    internal void PoseBubble(IntroKind kind, IslandNotification notification, DateTime at)
    {
        if (kind == IntroKind.Track)
        {
            if (notification.Icon is { } art) ShowSongBubble(art);
        }
        else ShowNotificationBubble(notification with { Time = at });
    }

    /// <summary>The island picked up and carried: as the clock, or without <paramref name="clock"/> as the dot.</summary>
    private void DragClock(bool clock)
    {
        (_asleep, _glance, _mid) = (!clock, clock, false);
        _away = _lifted = true;
    }

    /// <summary>The volume turned to <paramref name="percent"/> as the volume keys would, and its pop-up.</summary>
    private void PlayVolume(int percent)
    {
        _vm.Controls.Volume = percent / 100.0;
        _vm.ApplyVolume();
        ShowHud(HudKind.Volume);
    }

    /// <summary>The screen's brightness turned to <paramref name="percent"/>, and its pop-up.</summary>
    private void PlayBrightness(int percent)
    {
        _vm.Controls.Brightness = percent / 100.0;
        ShowHud(HudKind.Brightness);
    }

    /// <summary>The pop-up of the app in <see cref="IslandViewModel.HudApp"/>, turned to <paramref name="percent"/>.</summary>
    private void ShowAppHud(int percent)
    {
        if (_vm.HudApp is { } app) app.Volume = percent / 100.0;
        ShowHud(HudKind.AppVolume);
    }

    /// <summary>The panel over a song that plays: on the page the shot's name opened, or on Controls.</summary>
    private void Controls(MediaSnapshot song)
    {
        _vm.ApplyMedia(song, null);
        Expand(_expanded ? (IslandTab?)null : IslandTab.Controls);
    }

    /// <summary>The panel on Alerts.</summary>
    private void AlertsMode() => Expand(IslandTab.Alerts);

    /// <summary>
    /// The demo album, playing or paused, with <paramref name="lyric"/> as the line being sung
    /// (none when empty); with album light on, the island's light takes its cover's colour.
    /// </summary>
    private void AlbumMode(string lyric, bool playing)
    {
        _vm.ApplyMedia(CreateDemoSnapshot() with { IsPlaying = playing }, lyric);
        RefreshGlowSource();
    }

    /// <summary>
    /// A background's shot: the demo song playing with <paramref name="art"/> for its cover, over
    /// the panel the shot's name opened, or with <paramref name="card"/> as the music card.
    /// </summary>
    private void WallpaperMode(bool card, ImageSource? art)
    {
        _vm.ApplyMedia(CreateDemoSnapshot() with { Art = art as BitmapSource }, null);
        if (!card) return;
        if (_expanded) Collapse();
        (_asleep, _glance, _mid) = (false, false, true);
    }

    /// <summary>The focus timer as <paramref name="kind"/> shows it: Focus is its page in the panel; any other kind pops up with its time.</summary>
    private void HudMode(HudKind kind, FocusTimer timer)
    {
        if (kind == HudKind.Focus) Expand(IslandTab.Focus);
        else ShowHud(kind, timer.RemainingText);
    }

    /// <summary>A lock-in as <paramref name="kind"/> shows it where <paramref name="target"/> has it: driving the island, the dot in the lock's ring.</summary>
    private void HudMode(HudKind kind, LockInTarget target)
    {
        if (kind != HudKind.Focus || target != LockInTarget.Drive) return;
        if (_expanded) Collapse();
        (_asleep, _glance, _mid) = (true, false, false);
    }

    /// <summary>
    /// The island asking to be looked at: a lock-in that runs names what it keeps away, as its
    /// guard does; otherwise the timer's own signal that its time is up.
    /// </summary>
    private void AttentionMode()
    {
        if (!_vm.Timer.IsLockInActive)
        {
            OnTimerFinished();
            return;
        }
        ShowHud(HudKind.LockIn, "Instagram can wait", _vm.Timer.RemainingText + " to go", 2.6);
        SwirlGlow();
    }
}
