using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Velopack;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;
using WindowsNotch.Views;
using Windows.Media.Control;

namespace WindowsNotch
{
    public partial class IslandWindow : Window
    {
        /// <summary>
        /// Stages each overlay state with demo content and saves a picture of each into folder.
        /// Within each style, later shots depend on the state that earlier steps leave behind, so
        /// the order of steps matters. Settings changed along the way are restored from the
        /// captured look where the code resets them.
        /// </summary>
        public async Task RunSnapshotAsync(string folder)
        {
            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // the folder and overwrite files that have the same names.
            System.IO.Directory.CreateDirectory(folder);
            _checkFolder = folder;                                                  // where Draw saves each shot
            // Stopping the cursor timer and freezing the glow keeps the pictures free of live
            // hover and animation changes while the shots are drawn.
            _cursorTimer.Stop();
            FreezeGlowForCapture();

            if (_wallpaper != null) await _wallpaper.RefreshAsync(true);            // the real monitor: real samples
            await _vm.Controls.InitializeAsync();                                   // radios etc. read once
            var c = _vm.Controls;
            // The machine's own volume and brightness, put back at the end: the shots turn both.
            var (volume, brightness) = (c.Volume, c.Brightness);
            // Keeps the user's look values so that later steps can put them back.
            var look = (_settings.Wallpaper, _settings.BackgroundDim, _settings.GlowTheme, _settings.CustomGlowColor, _settings.ShowLyrics);
            // This write replaces any earlier diagnostics.txt. The listener report is appended
            // below it later, so this write must come first.
            await File.WriteAllTextAsync(System.IO.Path.Combine(folder, "diagnostics.txt"),
                $"look: {(App.ShippedLook ? "as Islet ships (ISLET_SHIPPED_LOOK=1)" : "the fixed one the checks use")}{Environment.NewLine}" +
                $"glow theme {_settings.GlowTheme} halo #{HaloColor.R:X2}{HaloColor.G:X2}{HaloColor.B:X2} strength {_glowStrength:0.00} (wallpaper would give #{_wallpaper?.GlowColor.R:X2}{_wallpaper?.GlowColor.G:X2}{_wallpaper?.GlowColor.B:X2}){Environment.NewLine}" +
                $"wifi has={c.HasWifi} on={c.WifiOn} | bluetooth has={c.HasBluetooth} on={c.BluetoothOn} | mic has={c.HasMic} muted={c.MicMuted}{Environment.NewLine}" +
                $"brightness has={c.HasBrightness} value={c.Brightness:0.00} | dark={c.DarkMode}");
            var real = new StringBuilder();
            ImageSource? realIcon = null;
            try
            {
                // This reads the notification listener's access status. Notifications are
                // enumerated only if access is Allowed; otherwise the report section stays empty.
                var access = Windows.UI.Notifications.Management.UserNotificationListener.Current.GetAccessStatus();
                if (access == Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed)
                {
                    var seen = new HashSet<string>();
                    foreach (var n in await Windows.UI.Notifications.Management.UserNotificationListener.Current.GetNotificationsAsync(Windows.UI.Notifications.NotificationKinds.Toast))
                    {
                        // Reading AppInfo can throw for some notifications. Such an entry is
                        // skipped, and the loop goes on with the others.
                        string? id = null;
                        try { id = n.AppInfo?.AppUserModelId; } catch { }
                        // seen.Add returns false for an app that is already listed, so each app id
                        // is reported once no matter how many toasts it has.
                        if (id == null || !seen.Add(id)) continue;
                        var start = AppIcons.ForAppId(id, 64);
                        real.AppendLine($"app {id}: start-menu icon {(start is BitmapSource s ? $"{s.PixelWidth}px" : "none")}");
                        // Keeps the first icon that was found. Its presence alone decides whether
                        // the real-icon shot is drawn further down.
                        if (start != null && realIcon == null) realIcon = start;   // AppIcons already lists the start menu, so this cannot differ from what the overlay will do
                    }
                }
            }
            catch (Exception ex) { real.AppendLine($"listener: {ex.Message}"); }
            await File.AppendAllTextAsync(System.IO.Path.Combine(folder, "diagnostics.txt"),
                Environment.NewLine + real.ToString());
            var demo = CreateDemoSnapshot();
            var banner = CreateDemoNotification(1, "Messages", "Alex Morgan", "Are we still on for 7? I booked the table.", 0);
            _vm.Weather.ShowDemo(12.4, "partlycloudy_day", 15.2, 8.1);     // a day near range: the bar shows how warm it is
            var gaming = new OverlayViewModel();
            // This is a separate view model, so the gaming overlay's demo values never touch the
            // island's own state.
            gaming.ShowDemo(144, 31, 92, 71, 9.6, 32);                    // the level-27 overlay at its higher ceiling
            // The window is placed far off-screen so it can be laid out and saved without showing
            // on the monitor. It is closed right after saving.
            var overlay = new OverlayWindow(gaming) { Left = -20000, Top = -20000 };   // previewed at an off-screen spot
            overlay.Show(); overlay.UpdateLayout();
            if (overlay.Content is FrameworkElement content) SaveElement(content, System.IO.Path.Combine(folder, "pill-27-gaming-overlay.png"));
            overlay.Close();
            // The notifications are added in this order so the banner arrives last. What the
            // overlay shows as the latest comes from the banner.
            _vm.OnNotificationArrived(CreateDemoNotification(3, "Mail", "Your order has shipped", "Arriving Thursday", 42));
            _vm.OnNotificationArrived(CreateDemoNotification(2, "Calendar", "Design review in 10 minutes", "Room 4B · with Priya and Sam", 3));
            _vm.OnNotificationArrived(banner);                             // last: the thumb is for the banner

            var cutOff = new StringBuilder();
            foreach (var style in new[] { IslandStyle.Notch, IslandStyle.Pill })
            {
                // All of the shots below run once per style, and the style name is used as the
                // prefix of each file name.
                _settings.Style = style; var st = style == IslandStyle.Notch ? "notch" : "pill";
                await Draw(st + "-0-dot", () => { });
                await Draw(st + "-0-dot-dark", () => { }, dark: true);
                await Draw(st + "-1-idle", () => { });
                await Draw(st + "-1-idle-dark", () => { }, dark: true);
                await Draw(st + "-2-music", () => _vm.ApplyMedia(demo, null));
                await Draw(st + "-2-music-dark", () => _vm.ApplyMedia(demo, null), dark: true);
                await Draw(st + "-2b-music-card", () => _vm.ApplyMedia(demo, null));
                await Draw(st + "-2b-music-card-dark", () => _vm.ApplyMedia(demo, null), dark: true);
                await Draw(st + "-3-notification", () => PoseBubble(IntroKind.Notification, PickNotification(banner, demo), DateTime.Now));
                await Draw(st + "-3c-bubble-logo", () => PoseBubble(IntroKind.Notification, PickNotification(banner, demo), DateTime.Now), dark: true);
                // The banner's App is only used here when it is empty. Otherwise null is passed,
                // and the pose falls back to the demo track.
                await Draw(st + "-3d-bubble-song", () => PoseBubble(IntroKind.Track, PickNotification(banner.App.Length == 0 ? banner : null, demo), DateTime.Now), dark: true);
                await Draw(st + "-4-expanded-home", () => Expand(true));
                await Draw(st + "-30-dragged-clock", () => DragClock(true), dark: true);
                // Everything below this point is captured for the pill only.
                if (style == IslandStyle.Notch) continue;
                await Draw(st + "-30b-dragged-dot", () => DragClock(false), dark: true);       // the pill drags to the dot, which must be the black pill
                // Setting _yFloor holds the pose at TuckedShotFloor. Both fields are reset after
                // the two tucked shots so that later poses are not tucked.
                await Draw(st + "-30c-tucked-away", () => { _tucked = true; _yFloor = TuckedShotFloor; }, dark: false);
                await Draw(st + "-30d-tucked-away-dark", () => { _tucked = true; _yFloor = TuckedShotFloor; }, dark: true);
                _tucked = false; _yFloor = 0;
                // This shot is drawn only when a real notification icon was found above.
                if (realIcon != null) await Draw(st + "-3b-bubble-real-icon", () => PoseBubble(IntroKind.Notification, banner, DateTime.Now), dark: true);
                await Draw(st + "-5-volume", () => PlayVolume(20));
                await Draw(st + "-7-controls", () => Controls(demo));
                // The real picks and the old placeholder: enough music bars to fill the mixer
                _vm.Controls.Mixer.ShowDemo(new (string, ImageSource?, double, double, bool, bool)[] {
                    ("Music", demo.Art, 0.72, 0.64, true, false),
                    ("Web browser", DemoArt.CreateIcon(2), 0.45, 0.30, true, false),
                    ("Video call", DemoArt.CreateIcon(0), 1.0, 0, false, false),
                    ("System sounds", null, 0.80, 0, false, true) });
                // The mixer has to be open with demo apps when the HUD app is picked from Apps[0].
                // Apps must have at least one entry, which the four-entry demo list provides.
                await Draw(st + "-7b-mixer", () => _vm.Controls.IsMixerOpen = true);      // the pill's rock: the mixer instead
                _vm.HudApp = _vm.Controls.Mixer.Apps[0];                                   // the pill HUD reaches one child down: music
                await Draw(st + "-22-app-volume", () => ShowAppHud(25), dark: true);
                // The mixer is closed and the demo ended before the live shot, so that shot shows
                // the real mixer list instead of the demo entries.
                _vm.Controls.IsMixerOpen = false; _vm.Controls.Mixer.EndDemo();
                await Draw(st + "-7c-mixer-live", () => _vm.Controls.IsMixerOpen = true);  // the live list has its own caps path; nothing is playing here
                _vm.Controls.IsMixerOpen = false;                                          // the pill rock is music again for the checks below
                await Draw(st + "-8-alerts", () => AlertsMode());
                await Draw(st + "-9-shelf", () => Controls(demo));
                foreach (var tab in new[] { "Glow", "Island", "Background", "Gaming" })
                {
                    _vm.Settings.Section = tab;
                    // Only the Background tab switches to the live wallpaper. The other tabs get
                    // the user's wallpaper back.
                    _settings.Wallpaper = tab == "Background" ? "live" : look.Wallpaper;    // the Background tab shows its own look
                    ApplyBackdrop(); _vm.Settings.RefreshBackground();
                    await Draw(st + "-10-settings-" + tab.ToLowerInvariant(), () => Expand(true));
                }
                _vm.Settings.Section = "Island";
                // Pins the updater's state for one shot and is cleared right after, so the other
                // settings shots show the real updater state.
                _vm.Settings.UpdaterForChecks = (UpdateState.UpToDate, null);   // the updater's own drawn states, not whatever the check above left
                await Draw(st + "-10f-settings-island-installed", () => Expand(true));
                _vm.Settings.UpdaterForChecks = null;
                _vm.Settings.Section = "Glow";
                _settings.Wallpaper = "aurora";                                    // the background picture check: monitor aurora with a music-bar set
                ApplyBackdrop();
                await Draw(st + "-11-wallpaper-music", () => AlbumMode(string.Empty, true), dark: true);   // also the automatic mode: the playing song's own bars
                await Draw(st + "-12-wallpaper-home", () => WallpaperMode(false, demo.Art));       // manual: the set chosen in the tab (aurora), illuminated
                _settings.EditLook("aurora").Drift = true;                                         // the picture look's drift: one roaming light
                ApplyBackdrop();
                await Draw(st + "-12h-picture-drift-music-card", () => WallpaperMode(true, demo.Art), true);
                // Clears every per-picture look, which includes the drift set just above.
                _settings.PictureLooks.Clear();    // back to plain, for the live-wallpaper check below
                ApplyBackdrop();
                _settings.Wallpaper = "live";                                                      // the drawn aurora now, for home and for vintage
                ApplyBackdrop();
                await Draw(st + "-12b-live-home", () => WallpaperMode(false, demo.Art));
                await Draw(st + "-12c-live-music-card", () => WallpaperMode(true, demo.Art), true);
                _settings.Wallpaper = "graphite";
                // Background on: the colour fill and the panel over it, so the two stop
                // reading as the same dark — placing the elements ourselves.
                _settings.BackgroundDim = 0;
                ApplyBackdrop();
                await Draw(st + "-14-hud-on-background", () => AlbumMode("", true), true);
                await Draw(st + "-15-panel-on-background", () => Controls(demo));
                // Dim and wallpaper go back to the user's values. The backdrop is applied with
                // "none" so the old backdrop is dropped before live is chosen again.
                _settings.BackgroundDim = look.BackgroundDim; _settings.Wallpaper = "none"; ApplyBackdrop(); _settings.Wallpaper = "live";
                _settings.Live = new LiveLook { ColorSource = "custom",
                    Colors = IslandWallpapers.LivePalettes.First(s => s.Id == "sunset").Colors.Select(GlowPalette.ToHex).ToList(),
                    Motion = "orbit", Size = 0.70, Softness = 0.75, Brightness = 0.65, Lights = 6 };
                ApplyBackdrop();
                _vm.Settings.RefreshBackground();
                await Draw(st + "-12d-live-custom-home", () => WallpaperMode(false, demo.Art));
                await Draw(st + "-12e-live-custom-music-card", () => WallpaperMode(true, demo.Art), true);
                _vm.Settings.Section = "Background";
                await Draw(st + "-10d-settings-background-live-custom", () => Expand(true));

                // A fresh LiveLook drops the custom sunset palette before the picture-look shots.
                _settings.Live = new LiveLook();                     // plain from here: the next Draw needs it that way
                _settings.Wallpaper = "aurora";
                var auroraLook = _settings.EditLook("aurora");                             // the picture look: blur and colour
                (auroraLook.Blur, auroraLook.Saturation, auroraLook.Tint, auroraLook.Zoom, auroraLook.FocusX, auroraLook.FocusY) = (0.35, 0.35, 0.25, 0.30, 0.25, 0.40);
                ApplyBackdrop();
                _vm.Settings.RefreshBackground();
                await Draw(st + "-12f-picture-look-home", () => WallpaperMode(false, demo.Art));
                await Draw(st + "-10b-settings-background-picture", () => Expand(true));
                var demoPath = System.IO.Path.Combine(folder, "demo-picture.png");        // a picture of one's own
                // The demo picture is written into the output folder, so the custom-wallpaper shot
                // has a file to load.
                SavePng(DemoArt.Create(), demoPath);
                _settings.CustomWallpaperPath = demoPath;
                _settings.Wallpaper = "custom";
                var customLook = _settings.EditLook("custom");
                (customLook.Zoom, customLook.FocusY) = (0.45, 0.45);                        // the preview's own default
                ApplyBackdrop();
                _vm.Settings.RefreshWallpaperChoices();
                await Draw(st + "-12g-your-picture-music-card", () => WallpaperMode(true, demo.Art), true);
                await Draw(st + "-10e-settings-background-yours", () => Expand(true));
                _settings.Wallpaper = "none";
                ApplyBackdrop(); _vm.Settings.RefreshBackground();
                await Draw(st + "-10c-settings-background-none", () => Expand(true));
                // Removes the picture looks and the custom path, then goes back to the user's
                // wallpaper before the glow checks.
                _settings.PictureLooks.Clear(); _settings.CustomWallpaperPath = null;
                _settings.Wallpaper = look.Wallpaper; ApplyBackdrop(); _vm.Settings.RefreshWallpaperChoices();
                _vm.Settings.Section = "Glow";

                _settings.GlowTheme = GlowTheme.Custom; _settings.CustomGlowColor = "#2EE6C8";
                ApplyGlowTheme();
                await Draw(st + "-13-custom-colour", () => PlayVolume(45), true);
                // Puts back the user's glow theme and custom colour once the custom-colour shot is
                // taken.
                _settings.GlowTheme = look.GlowTheme; _settings.CustomGlowColor = look.CustomGlowColor;
                ApplyGlowTheme();
                _settings.ShowLyrics = true;                                       // the match wobbles around this seam; the checks always want it on
                foreach (var (name, line) in new[] { ("16-lyrics", "Neon lights are calling out my name"), ("16b-lyrics-short", "Oh-oh") })
                    await Draw(st + "-" + name, () => { ResetLyrics(); _vm.NowPlaying = _vm.NowPlaying with { Lyric = line }; }, dark: true);
                await Draw(st + "-16c-lyrics-finding", () => ResetLyrics(true), true);   // the pill's eye while the first call is being made: a looping bar
                // Lyrics stay on for the shot named for them.
                ResetLyrics(); _settings.ShowLyrics = true;
                await Draw(st + "-16d-music-card-lyrics-on", () => AlbumMode(string.Empty, true), dark: true);  // the panel brightens with the lyric; the eye underneath is gone
                // Restores the user's lyric setting. NotifyLyrics then lets the view pick up the
                // change.
                ResetLyrics(); _settings.ShowLyrics = look.ShowLyrics;
                _vm.NotifyLyrics();
                _settings.AlbumGlow = true;
                await Draw(st + "-17-album-light", () => AlbumMode(string.Empty, true), dark: true);
                // Media is cleared before the timer shots, so those shots show the timer without a
                // song.
                _vm.ApplyMedia(null);
                ApplyGlowTheme();
                // One shot of the whole walk, timer(s) live, the pill's eye and the expanded page
                _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(15.5), false, false);
                await Draw(st + "-18-timer-dot", () => Expand(true), true);
                await Draw(st + "-18b-timer-dot-light", () => Expand(true));
                await Draw(st + "-18c-timer-clock", () => DragClock(true), true);
                await Draw(st + "-18d-timer-music-bubble", () => Expand(true), true);
                await Draw(st + "-19-focus-page", () => HudMode(HudKind.Focus, _vm.Timer));
                // The same times, now with the paused flag set, for the paused-page shot.
                _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(15.5), true, false);   // paused, for the paused pip
                await Draw(st + "-19c-focus-page-paused", () => HudMode(HudKind.Focus, _vm.Timer));
                // Stopping the timer leaves the focus page in its idle state for the next shot.
                _vm.Timer.Stop();
                await Draw(st + "-19b-focus-page-idle", () => HudMode(HudKind.Focus, _vm.Timer));
                // Drawn before the brightness shot so that the later shots show no attention
                // signal.
                await Draw(st + "-20-timer-done", () => AttentionMode(), true);            // the timer's own signal: first; the colour below wants none
                await Draw(st + "-21-brightness", () => PlayBrightness(61));
                // The Lock In shots. Lock In is glow, mode two:
                // setup on top (the card with its Start button), and then the run's dot and clock on the ordinary HUD.
                _vm.LockIn.ShowDemoStats();
                _vm.LockIn.ShowLockIn = true;
                await Draw(st + "-25-lockin-setup", () => Expand(true));
                _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(25), TimeSpan.FromMinutes(15.5), false, false);
                await Draw(st + "-25f-lockin-setup-timer-running", () => Expand(true));    // the running clock under the open card
                // The timer is stopped before the longer run is frozen, with the last flag set for
                // the Lock In shots.
                _vm.Timer.Stop(); _vm.Timer.ShowFrozen(TimeSpan.FromMinutes(50), TimeSpan.FromMinutes(31.2), false, true);
                await Draw(st + "-25b-lockin-active", () => Expand(true));                 // none of the run's signals: the page's top leads with Lock In
                await Draw(st + "-25c-lockin-dot", () => HudMode(HudKind.Focus, LockInTarget.Drive), true);   // the dot's colour: the window outlines the lock
                await Draw(st + "-25d-lockin-clock", () => DragClock(true), true);
                await Draw(st + "-25e-lockin-nudge", () => AttentionMode(), true);         // an answer arrived with Lock In → focus: it leads the page, the setup card shrinks
                // The timer is stopped and Lock In hidden before the Extras settings shot.
                _vm.Timer.Stop();
                _vm.LockIn.ShowLockIn = false; _vm.Settings.Section = "Extras";
                await Draw(st + "-10-settings-extras", () => Expand(true));
                _vm.Settings.Section = "Glow";
                // The note shelf: three notes at their three ages (dot, expanded card and HUD ticker), then the empty page
                _vm.Notes.ShowDemo(("Groceries\nOat milk\nAvocados ×3\nCoffee beans\nBasil", TimeSpan.FromMinutes(4)),
                    ("Ideas for the weekend\nHike the ridge trail if it's sunny, otherwise the new museum exhibit.", TimeSpan.FromHours(26)),
                    ("Design review · notes\n- Keep the soft light\n- Lyrics on from the start\n- Softer focus chime", TimeSpan.FromDays(3)));
                await Draw(st + "-24-notes", () => Expand(true));
                // Calling ShowDemo with no notes gives the empty-page state.
                _vm.Notes.ShowDemo();
                await Draw(st + "-24b-notes-empty", () => Expand(true));
                // Your usage: the week's bars and the whiskers, at rest
                _vm.Usage.ShowDemo(new (string, ImageSource?, double)[] {
                    ("Web browser", DemoArt.CreateLetterIcon("W", Color.FromRgb(64, 156, 255), Color.FromRgb(10, 96, 230)), 98),
                    ("Code editor", DemoArt.CreateLetterIcon("C", Color.FromRgb(150, 110, 255), Color.FromRgb(94, 60, 220)), 74),
                    ("Music", DemoArt.CreateLetterIcon("M", Color.FromRgb(255, 96, 120), Color.FromRgb(230, 50, 80)), 41),
                    ("Chat", DemoArt.CreateIcon(0), 27),
                    ("Mail", DemoArt.CreateLetterIcon("@", Color.FromRgb(255, 176, 64), Color.FromRgb(240, 130, 20)), 12),
                    ("Photos", DemoArt.CreateLetterIcon("P", Color.FromRgb(255, 214, 80), Color.FromRgb(250, 160, 40)), 6),
                    ("Files", null, 3) },
                    new[] { 3.1, 4.6, 2.2, 5.0, 3.8, 1.9, 4.35 });   // this week's whiskers
                await Draw(st + "-26-usage", () => Expand(true));
                // Ends the usage demo and turns tracking off to capture the off state. Tracking is
                // turned back on afterwards.
                _vm.Usage.EndDemo(); _settings.TrackAppUsage = false; _vm.Usage.NotifyOnOff();
                await Draw(st + "-26b-usage-off", () => Expand(true));
                _settings.TrackAppUsage = true; _vm.Usage.NotifyOnOff();
                // The welcome's sub-frames: the pill walking up under the moving glow, every phase and a lifted greeting.
                var t = new DateTime(2026, 11, 11, 9, 41, 0);
                foreach (var (name, ms, kind, dark) in new[] { ("28a-intro-spark", 180.0, IntroKind.Hello, true),
                                                               ("28b-intro-light-running", 860.0, IntroKind.Hello, true),
                                                               ("28c-intro-greeting", 1800.0, IntroKind.Hello, true),
                                                               ("28d-intro-greeting-light", 1800.0, IntroKind.Hello, false),
                                                               ("28e-intro-welcome", 1800.0, IntroKind.Welcome, true) })
                {
                    DropIntro();
                    // Every mode flag is cleared so that only the intro pose shows in each
                    // sub-frame.
                    _expanded = _hudActive = _bannerActive = _bubbleActive = _mid = _glance = _asleep = _hovering = _dragOver = false;
                    _vm.ApplyMedia(null);
                    PoseIntro(ms, kind, t);
                    // Waiting for ApplicationIdle lets layout and rendering finish before the
                    // frame is saved.
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    Save(System.IO.Path.Combine(folder, st + "-" + name + ".png"), dark);
                    // Only frames at 1150 ms or later are checked for cut-off text. Those are the
                    // 1800 greeting frames in this list.
                    if (ms >= 1150) foreach (var hit in FindCutOff()) cutOff.AppendLine($"{st}-{name}: {hit}");
                }
                DropIntro();
            }
            // The file is always written. When no frame reported anything, it contains a single
            // line saying nothing is cut off.
            await File.WriteAllTextAsync(System.IO.Path.Combine(folder, "cutoff.txt"),
                cutOff.Length > 0 ? cutOff.ToString() : "Nothing is cut off." + Environment.NewLine);
            UninstallWindow.SavePreview(System.IO.Path.Combine(folder, "uninstall.png"));
            (c.Volume, c.Brightness) = (volume, brightness);
        }
    }
}
