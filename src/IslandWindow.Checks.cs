using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch;

/// <summary>
/// The state check's own running order and the sections it has besides the others: how each
/// section is run, the notifications and the backgrounds, and putting the island back home
/// between the steps of moving it aside.
/// </summary>
public partial class IslandWindow
{
    /// <summary>
    /// The desktop an intro plays over: ready once it draws smoothly (true), or once the longest
    /// wait for that has passed (false).
    /// </summary>
    private sealed record IntroScene(Task<bool> DesktopReady);

    /// <summary>The desktop the latest intro waited on before it began; null until one has waited.</summary>
    private IntroScene? _scene;

    /// <summary>
    /// The intro prepared for the start that hasn't begun yet (it waits for the window, the
    /// wallpaper and a smooth desktop); null once it has begun or been dropped.
    /// </summary>
    private IntroRun? _pendingIntro => _intro is { Started: false } run ? run : null;

    /// <summary>
    /// Runs one section of the state check. A section that throws is written down as a failure
    /// with what it threw, and the island is put back at rest (the dot, at home, nothing playing,
    /// nothing held), where the next section expects to begin.
    /// </summary>
    private async Task RunSection(Func<Task> section)
    {
        try
        {
            await section();
        }
        catch (Exception ex)
        {
            Expect("…the section ran to its end", false, $"{ex.GetType().Name}: {ex.Message}");
            DropIntro();
            _vm.Timer.Stop();
            _hiddenForFullscreen = false;
            while (_vm.IsHeldOpen) _vm.HoldOpen(false);
            _vm.ApplyMedia(null);
            await ResetAsideAsync();
        }
    }

    /// <summary>
    /// Puts the island back home as the dot, with nothing held, carried, popped up or counting
    /// down, and the cursor off it, so the next step of moving it aside starts from the same place.
    /// </summary>
    private async Task ResetAsideAsync()
    {
        DropIntro();
        if (_expanded) Collapse();
        SnapHome();
        MoveWindow();
        _hudTimer.Stop();
        _bubbleTimer.Stop();
        _bannerTimer.Stop();
        _hudActive = _bubbleActive = _bannerActive = false;
        // Sleep only rests it while resting is on; the mode is worked out again either way.
        Sleep();
        UpdateMode();
        // One tick off it, so a dwell or a click that follows starts afresh.
        CursorFor(OffIsland);
        await SettleAsync();
    }

    /// <summary>
    /// Notifications: one pops out of the dot as its app's logo and is in Alerts at once; a click
    /// or a rest of the cursor opens its banner, a click on that opens its app, a double-click
    /// opens Alerts; left alone they go back into the dot; Do Not Disturb keeps them in Alerts.
    /// </summary>
    private async Task CheckNotificationsAsync()
    {
        Section("Notifications");
        var bannerFor = _bannerTimer.Interval;
        int before = _vm.Notifications.Count;

        var message = CreateDemoNotification(0xFFFF_FFD0u, "Messages", "Alex Morgan", "Are we still on for 7?", 0);
        OnNotificationArrived(this, message);
        ExpectMode("a notification while it rests: its app's logo pops out of the dot", Mode.Bubble);
        Expect("…as a logo (not artwork), in Alerts at once and counted unread",
            _bubbleIsNotification && !_vm.BubbleIsArt && _vm.Notifications.Count == before + 1 && _vm.HasUnreadAlerts,
            $"{_vm.Notifications.Count - before} new in Alerts, badge \"{_vm.AlertsBadge}\"");
        Expect("…and the island's light takes the app's colour", _glowOverride is { } brand && _glowSource == brand,
            _glowOverride is null ? "no colour taken" : $"light {_glowSource}, the app's {_glowOverride}");
        await ExpectSettledAsync("notification logo");

        // Its click is the banner: the message itself.
        ClickIsland();
        ExpectMode("click on the logo: its banner", Mode.Notification);
        Expect("…with that message", ReferenceEquals(_vm.Banner, message), _vm.Banner?.Title ?? "no banner");
        await ExpectSettledAsync("banner");

        // The banner is counting, so a shorter interval only cuts what is left; while the cursor
        // is on it, it waits.
        _bannerTimer.Interval = TimeSpan.FromMilliseconds(150);
        CursorFor(OnIsland);
        await Task.Delay(400);
        ExpectMode("the cursor on the banner keeps it up", Mode.Notification);
        CursorFor(OffIsland);
        await Task.Delay(400);
        ExpectMode("…left alone, it goes back into the dot", Mode.Dot);
        Expect("…and the light lets go of the app's colour", _glowOverride is null, $"still {_glowOverride}");

        // Resting on a logo opens the newest message, and a click on its banner opens its app.
        var newest = CreateDemoNotification(0xFFFF_FFD1u, "Calendar", "Design review in 10 minutes", "Room 4B · with Priya and Sam", 0);
        OnNotificationArrived(this, newest);
        CursorFor(OnIsland, _settings.HoverOpenSeconds + 0.1);
        ExpectMode("resting the cursor on a logo: its banner", Mode.Notification);
        Expect("…with the newest message", ReferenceEquals(_vm.Banner, newest), _vm.Banner?.Title ?? "no banner");
        ClickIsland();
        ExpectMode("a click on the banner opens its app and puts the banner away", Mode.Dot);
        CursorFor(OffIsland);

        // A double-click goes straight to Alerts, which reads them all.
        OnNotificationArrived(this, CreateDemoNotification(0xFFFF_FFD2u, "Mail", "Your order has shipped", "Arriving Thursday", 0));
        ClickIsland(true);
        ExpectMode("double-click on a logo: the full panel", Mode.Expanded);
        Expect("…on Alerts, and nothing there is unread any more", _vm.ActiveTab == IslandTab.Alerts && !_vm.HasUnreadAlerts,
            $"on {_vm.ActiveTab}, badge \"{_vm.AlertsBadge}\"");
        await ExpectSettledAsync("Alerts");
        Collapse();
        _vm.ActiveTab = IslandTab.Home;

        // The island's own Do Not Disturb: it still keeps them, it only doesn't pop them out.
        bool quiet = _vm.Controls.DoNotDisturb;
        _vm.Controls.DoNotDisturb = true;
        before = _vm.Notifications.Count;
        OnNotificationArrived(this, CreateDemoNotification(0xFFFF_FFD3u, "Messages", "Alex Morgan", "Lunch?", 0));
        Expect("Do Not Disturb: a notification lands in Alerts, and nothing pops out",
            _mode == Mode.Dot && !_bubbleActive && _vm.Notifications.Count == before + 1, $"{_mode}");
        _vm.Controls.DoNotDisturb = quiet;

        _bannerTimer.Interval = bannerFor;
        await SettleAsync();
        ExpectMode("notifications over: it rests", Mode.Dot);
    }

    /// <summary>
    /// Backgrounds: none, the live lights in the glow's colours or your own, each picture and a
    /// picture's look, and the dim over them; shown behind the panel and the card, and still
    /// whenever they can't be seen.
    /// </summary>
    private async Task CheckBackgroundAsync(MediaSnapshot song)
    {
        Section("Backgrounds");
        var (theme, dim) = (_settings.GlowTheme, _settings.BackgroundDim);

        _settings.Wallpaper = "none";
        ApplyBackdrop();
        Expand(IslandTab.Home);
        await SettleAsync();
        Expect("None: nothing behind the panel", BackdropImage.Fill == null && _liveBlobs.Count == 0,
            $"{BackdropImage.Fill?.GetType().Name ?? "no picture"}, {_liveBlobs.Count} lights");

        _settings.Wallpaper = "live";
        _settings.Live = new LiveLook();
        ApplyBackdrop();
        await SettleAsync();
        Expect("Live: four lights behind the panel, on a ground of their own",
            _liveBlobs.Count == 4 && FirstLight() != null && BackdropImage.Fill is SolidColorBrush
            && BackdropHost.Visibility == Visibility.Visible,
            $"{_liveBlobs.Count} lights, ground {BackdropImage.Fill?.GetType().Name ?? "none"}, background {BackdropHost.Visibility}");
        string differs = PageGlowDiffers(LightColours());
        Expect("…in the glow's colours, as Settings shows them", differs.Length == 0, differs);
        var seen = LightsOnScreen();
        await Task.Delay(800);
        double moved = Moved(seen, LightsOnScreen());
        Expect("…drifting while they show", moved > 0.5, $"moved {moved:0.##}");

        var lit = LightColours();
        _settings.GlowTheme = theme == GlowTheme.Blue ? GlowTheme.Green : GlowTheme.Blue;
        ApplyGlowTheme();
        var relit = LightColours();
        differs = PageGlowDiffers(relit);
        Expect("another glow colour: the lights take it, and so does Settings",
            !SameColour(lit[0], relit[0]) && differs.Length == 0, $"{Hexes(lit.Take(3))} → {Hexes(relit.Take(3))}; {differs}");
        _settings.GlowTheme = theme;
        ApplyGlowTheme();

        _settings.Live.ColorSource = "custom";
        _settings.Live.Colors = new() { "#FF7838", "#FF3C78", "#8C3CC8" };
        ApplyBackdrop();
        var own = IslandWallpapers.ParseColors(_settings.Live.Colors);
        lit = LightColours();
        Expect("Live in your own colours: the lights take yours, whatever the glow",
            Enumerable.Range(0, 3).All(i => SameColour(lit[i], own[i])), $"{Hexes(lit.Take(3))}, yours {Hexes(own)}");
        _settings.Live.Lights = 6;
        ApplyBackdrop();
        Expect("…six lights asked for: six", _liveBlobs.Count == 6, $"{_liveBlobs.Count} lights");

        // A still look eases the lights onto their places first, then nothing moves.
        _settings.Live.Motion = "still";
        ApplyBackdrop();
        await Task.Delay((int)(HeldLight * 1000) + 400);
        seen = LightsOnScreen();
        await Task.Delay(500);
        moved = Moved(seen, LightsOnScreen());
        Expect("…kept still: once on their places, the lights stay put", moved < 0.01, $"moved {moved:0.##}");

        _settings.Live.Motion = "drift";
        ApplyBackdrop();
        Collapse();
        await SettleAsync();
        var offsets = LightOffsets();
        await Task.Delay(500);
        Expect("behind the dot the background is out of sight, and its lights rest",
            _mode == Mode.Dot && BackdropHost.Visibility == Visibility.Collapsed && offsets.SequenceEqual(LightOffsets()),
            $"{_mode}, background {BackdropHost.Visibility}");

        _vm.ApplyMedia(song);
        UpdateMode();
        ClickIsland();
        await SettleAsync();
        seen = LightsOnScreen();
        await Task.Delay(500);
        moved = Moved(seen, LightsOnScreen());
        Expect("behind the music card it shows, and its lights move",
            _mode == Mode.MusicCard && BackdropHost.Visibility == Visibility.Visible && moved > 0.5,
            $"{_mode}, background {BackdropHost.Visibility}, moved {moved:0.##}");

        _settings.BackgroundDim = 0.65;
        ApplyBackdrop();
        Expect("dimmed by 65%: the background shows at 35%",
            Math.Abs(LiveBackdrop.Opacity - 0.35) < 0.01 && Math.Abs(BackdropImage.Opacity - 0.35) < 0.01,
            $"lights at {LiveBackdrop.Opacity:0.00}, ground at {BackdropImage.Opacity:0.00}");
        _settings.BackgroundDim = 0;
        ApplyBackdrop();
        Expect("…not dimmed: at full strength", LiveBackdrop.Opacity > 0.99 && BackdropImage.Opacity > 0.99,
            $"lights at {LiveBackdrop.Opacity:0.00}, ground at {BackdropImage.Opacity:0.00}");
        _settings.BackgroundDim = dim;

        var missing = new List<string>();
        foreach (var preset in IslandWallpapers.Presets)
        {
            _settings.Wallpaper = preset.Id;
            ApplyBackdrop();
            if (BackdropImage.Fill is not ImageBrush { ImageSource: var shown }
                || !ReferenceEquals(shown, IslandWallpapers.Get(preset.Id, null!)) || _liveBlobs.Count > 0)
                missing.Add(preset.Id);
        }
        Expect($"each of the {IslandWallpapers.Presets.Length} pictures shows as it is, and the live lights go",
            missing.Count == 0, "not shown: " + string.Join(", ", missing));

        // Taking the colour out is worked off the UI thread; the picture comes back grey.
        var look = _settings.EditLook("aurora");
        look.Saturation = 0;
        _settings.Wallpaper = "aurora";
        ApplyBackdrop();
        await WaitUntilAsync(() => _backdropWork.IsCompleted, 5000);
        var (r, g, b) = (BackdropImage.Fill as ImageBrush)?.ImageSource is BitmapSource grey ? CentrePixel(grey) : default;
        Expect("a picture with its colour taken out: it shows in grey",
            BackdropImage.Fill is ImageBrush && Math.Abs(r - g) <= 1 && Math.Abs(g - b) <= 1, $"its middle #{r:X2}{g:X2}{b:X2}");

        look.Saturation = 0.5;
        look.Drift = true;
        ApplyBackdrop();
        double gap = DriftGap();
        Expect("a drifting picture: over ten minutes of its drift it always covers the island", gap <= 0.01,
            $"{gap:0.#} DIPs uncovered at worst");
        double clock = _driftClock;
        await Task.Delay(500);
        Expect("…and it drifts while it shows", _driftClock > clock, $"its clock at {_driftClock:0.00} s");

        _settings.PictureLooks.Clear();
        _settings.Live = new LiveLook();
        _settings.Wallpaper = "none";
        ApplyBackdrop();
        _vm.ApplyMedia(null);
        Sleep();
        await SettleAsync();
        Expect("None again: the picture and the lights are gone", BackdropImage.Fill == null && _liveBlobs.Count == 0,
            $"{BackdropImage.Fill?.GetType().Name ?? "no picture"}, {_liveBlobs.Count} lights");
        await ExpectQuietAsync("the background back to none");
    }
}
