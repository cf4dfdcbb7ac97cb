/*
 * Runs a fixed series of live checks against the app's services and appends readable lines to one
 * StringBuilder. RunAsync writes that builder to selftest.txt in the given folder only after every
 * section has run. RunAsync covers the beat detector on synthetic audio, lyrics parsing and
 * lookup, the per-app mixer, night light and Quick Settings probes, the distraction guard and the
 * focus timer. It then hands the same builder, in a fixed order, to the private section methods.
 * Most lines print the expected value beside the actual one so the file can be read by eye, and
 * some print a yes/no verdict. Several sections touch this PC's registry, audio sessions, windows
 * and network.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Services;

/// <summary>
///     Runs the behaviour the tests can't reach — generating audio, reading the registry, the web
///     services, COM and the window manager — and writes the results next to the usual log.
/// </summary>
internal static class SelfTest {
  /// <summary>
  ///     Runs every check and writes the results to a file in <paramref name="folder" />.
  /// </summary>
  public static async Task RunAsync(string folder) {
    // The folder holds both the final report and the scratch folder used by SafeSaving.
    Directory.CreateDirectory(folder);
    // Nothing reaches disk until the final WriteAllTextAsync, so a section that throws out of
    // RunAsync leaves no report.
    var report = new StringBuilder();
    report.AppendLine("== beat detector ==");
    // Each clip is 12 s at 48 kHz (576,000 samples). A kick every 0.5 s gives 24 kicks in 12 s,
    // which is where "≈24" comes from; the clips without kicks expect close to zero.
    report.AppendLine(Describe("kick 120 BPM + hats + pad", Synth(48000, 12, true, true, true), 48000, "≈24"));
    report.AppendLine(Describe("kick 120 BPM alone", Synth(48000, 12, true, false, false), 48000, "≈24"));
    // The sixth argument turns on the 70 Hz drone, a loud steady low tone with no onsets, so bass
    // energy alone should not produce beats.
    report.AppendLine(Describe("steady bass note + pad", Synth(48000, 12, false, false, true, true), 48000, "≈0"));
    report.AppendLine(Describe("hats + pad, no kick", Synth(48000, 12, false, true, true), 48000, "≈0"));
    // Four seconds of zeros (192,000 samples); the expected count here is exactly 0, not
    // approximate.
    report.AppendLine(Describe("silence", new float[48000 * 4], 48000, "0"));

    report.AppendLine().AppendLine("== LRC parser ==");
    // The text mixes a metadata tag, an offset tag, a line with two timestamps, an inline word
    // timestamp, a timestamp with no fraction and no text, and one with three fractional digits.
    // Each parsed line prints its time as mm:ss.fff, so what the parser made of every case shows.
    var lines = LyricsService.Parse(
        "[ar:Someone]\n[offset:+500]\n[00:01.50]First line\n[00:04.20][01:10.00]Chorus <00:04.80>word\n[00:07]\n[00:09.123] Last");
    foreach (var l in lines) {
      report.AppendLine($"{l.Time:mm\\:ss\\.fff}  \"{l.Text}\"");
    }

    // Probes IndexAt before the first line, between lines and after the last.
    report.AppendLine(
        $"IndexAt 0:00 → {LyricsService.IndexAt(lines, TimeSpan.Zero)}, 0:05 → {LyricsService.IndexAt(lines, TimeSpan.FromSeconds(5))}, 2:00 → {LyricsService.IndexAt(lines, TimeSpan.FromMinutes(2))}");

    report.AppendLine().AppendLine("== title clean-up ==");
    // Each case pairs a raw title and artist with the player that reported it, because Normalise
    // takes the player as an input too.
    foreach (var (title, artist, player) in new[] {
      ("Bohemian Rhapsody - Remastered 2011", "Queen", "Spotify"),
      ("Queen – Bohemian Rhapsody (Official Video Remastered)", "Queen Official", "Chrome"),
      ("Blinding Lights (Official Audio)", "The Weeknd - Topic", "Edge"),
      ("Levitating (feat. DaBaby)", "Dua Lipa", "Spotify")
    }) {
      var (t, a) = LyricsService.Normalise(title, artist, player);
      report.AppendLine($"[{player}] \"{title}\" / \"{artist}\" → \"{t}\" / \"{a}\"");
    }

    report.AppendLine().AppendLine("== LRCLIB lookups ==");
    // The number in each tuple is the track length in seconds passed to FindAsync. The last title
    // is made up, so one case is expected to find nothing.
    var lookups = new[] {
      ("Bohemian Rhapsody - Remastered 2011", "Queen", "Spotify", 354),
      ("Queen – Bohemian Rhapsody (Official Video Remastered)", "Queen Official", "Chrome", 359),
      ("Blinding Lights", "The Weeknd", "Spotify", 200),
      ("A song that does not exist zzqx", "Nobody Atall", "Spotify", 180)
    };
    foreach (var (title, artist, player, length) in lookups) {
      var started = DateTime.UtcNow;
      try {
        // Each lookup gets its own 30-second cancellation, so one slow request can hold up the
        // rest by at most that long.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var got = await LyricsService.FindAsync(title, artist, player, TimeSpan.FromSeconds(length), timeout.Token);
        var ms = (DateTime.UtcNow - started).TotalMilliseconds;
        // A null result prints "none"; otherwise the line count and the first line whose text is
        // non-empty, skipping blank timed lines.
        report.AppendLine(got == null ? $"\"{title}\": none ({ms:0} ms)" : $"\"{title}\": {got.Length} lines ({ms:0} ms), first \"{got.FirstOrDefault(l => l.Text.Length > 0)?.Text}\"");
      } catch (Exception ex) {
        // Any exception becomes one report line, so the remaining lookups still run.
        report.AppendLine($"\"{title}\": error {ex.GetType().Name}: {ex.Message}");
      }
    }

    report.AppendLine().AppendLine("== per-app mixer (this PC) ==");
    // The mixer is disposed at the end of this block, after every read of mixer.Apps.
    using (var mixer = new AppMixer(Dispatcher.CurrentDispatcher)) {
      mixer.Refresh();
      // Twelve rounds 50 ms apart give about 600 ms of level sampling before Level is read below.
      for (var i = 0; i < 12; i++) {
        foreach (var a in mixer.Apps) {
          a.SampleLevel(0.05);
        }

        await Task.Delay(50);
      }

      foreach (var app in mixer.Apps) {
        report.AppendLine($"{app.Name} [{(app.IsSystem ? "system" : app.ExeName)}{(app.AppId == null ? "" : ", packaged")}] " +
            $"volume {app.Percent}% muted={app.IsMuted} playing={app.IsActive} level={app.Level:0.00} icon={app.HasIcon} sessions={app.Sessions.Count}");
      }

      // Each id is tried with AppMixer.Matches against the apps found, showing which app with
      // sound, if any, it resolves to.
      foreach (var id in new[] {
        "Spotify.exe", "Chrome", "MSEdge",
        "308046B0AF4A39CB", "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic"
      }) {
        report.AppendLine($"media id \"{id}\" → {mixer.Apps.FirstOrDefault(a => AppMixer.Matches(a, id))?.Name ?? "(no app with sound)"}");
      }
    }

    report.AppendLine().AppendLine("== night light (read-only) ==");
    // IsNightLightOn is null when the state can't be read, which prints as unknown.
    report.AppendLine($"now: {(SystemToggles.IsNightLightOn is bool nightLight ? (nightLight ? "on" : "off") : "unknown format / not set up")}");
    // This block only reads the registry. Any exception becomes one error line, and the section
    // goes on to the Quick Settings probes.
    try {
      using var store = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CloudStore\\Store\\DefaultAccount\\Current");
      // The per-device record is a subkey whose name ends with "$" plus the record name; the part
      // before "$" is what gets reported.
      var device = store?.GetSubKeyNames().FirstOrDefault(n => n.EndsWith("$windows.data.bluelightreduction.bluelightreductionstateperdevice"));
      // perDevice stays null when no such subkey exists. A using on null is allowed, and the loop
      // below skips null keys.
      using var perDevice = device == null ? null : Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CloudStore\\Store\\DefaultAccount\\Current\\" + device + "\\windows.data.bluelightreduction.bluelightreductionstateperdevice");
      report.AppendLine($"per-device record: {device?.Split('$')[0] ?? "none"}");
      using var shared = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CloudStore\\Store\\DefaultAccount\\Current\\default$windows.data.bluelightreduction.bluelightreductionstate\\windows.data.bluelightreduction.bluelightreductionstate");
      foreach (var (label, key) in new[] { ("shared", shared), ("per-device", perDevice) }) {
        // Only keys holding a binary Data value are decoded.
        if (key?.GetValue("Data") is byte[] data) {
          var at = NightLightState.ChangedAt(data);
          // ChangedAt gives Unix seconds, which are shown in local time; null prints "?".
          report.AppendLine($"{label}: on={NightLightState.IsOn(data)} changed {(at is {} ts ? DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "?")}");
        }
      }
    } catch (Exception ex) {
      report.AppendLine($"error: {ex.Message}");
    }

    foreach (var (label, action) in new[] {
      ("Night light", "Microsoft.QuickAction.BlueLightReduction"),
      ("Airplane mode", "Microsoft.QuickAction.AirplaneMode")
    }) {
      var started = DateTime.UtcNow;
      // Each probe is timed from just before the call, and a null result prints "not found".
      var found = await QuickSettings.ProbeAsync(action, WindowsFlyout.QuickSettings);
      report.AppendLine($"Quick Settings {label} toggle: {(found is bool on ? (on ? "found, on" : "found, off") : "not found")} " +
          $"({(DateTime.UtcNow - started).TotalMilliseconds:0} ms)");
      await Task.Delay(600);
    }

    // Printed after the Quick Settings probe, so the registry reading can be compared with the
    // toggle's state above.
    report.AppendLine($"airplane mode (registry): {(SystemToggles.IsAirplaneModeOn is bool airplane ? (airplane ? "on" : "off") : "unknown")}");

    report.AppendLine().AppendLine("== lock-in guard ==");
    // Extra watched names passed alongside DefaultOn to every Match call below.
    var watch = new[] { "chess.com", "spotify" };
    foreach (var (title, app) in new[] {
      // Guarded sites, every shape they can show up in.
      ("YouTube Music - Google Chrome", "chrome"),
      ("Lofi beats to study to - YouTube - Google Chrome", "chrome"),
      ("Home / X - Google Chrome", "chrome"),
      ("(3) Instagram - Microsoft Edge", "msedge"),
      ("Play Chess Online - Chess.com - Google Chrome", "chrome"),
      ("Spotify Premium", "spotify"),
      // Things that should never look like a site.
      ("Document1 - Word", "winword"),
      ("General - Discord", "discord"),
      ("youtube_api.py - notch - Visual Studio Code", "code"),
      ("Reddit ads report - Outlook", "olk"),
      ("Netflix", "applicationframehost"),
      ("Lofi beats to study to - YouTube - Yandex Browser", "browser")
    }) {
      // A null match prints "fine"; otherwise the match is printed as returned.
      report.AppendLine($"\"{title}\" ({app}) → {DistractionGuard.Match(title, app, DistractionGuard.DefaultOn, watch) ?? "fine"}");
    }

    // The view model and the direct calls share one FocusTimer. Each report line reads the state
    // left by the step before, so the steps must stay in this order.
    var timer = new FocusTimer();
    var lockIn = new LockInViewModel(new AppSettings(), timer);
    // Starts a preset through the timer's own command, with "25" as the command parameter.
    timer.StartCommand.Execute("25");
    report.AppendLine($"timer preset started → lock-in active: {timer.IsLockInActive}, plain timer: {timer.IsPlainActive}");
    // The minutes are set before the command runs; the report then prints timer.Total to show
    // which value the timer took.
    lockIn.TimerCustomMinutes = 37;
    lockIn.StartTimerCustomCommand.Execute(null);
    report.AppendLine($"custom timer ({timer.Total.TotalMinutes:0} min) started → lock-in active: {timer.IsLockInActive}, plain timer: {timer.IsPlainActive}");
    lockIn.CustomMinutes = 42;
    // Starts lock-in through the view model with 42 custom minutes.
    lockIn.StartCommand.Execute(null);
    report.AppendLine($"lock-in ({timer.Total.TotalMinutes:0} min, custom) started → lock-in active: {timer.IsLockInActive}, plain timer: {timer.IsPlainActive}");
    // A preset started while lock-in runs; the report shows whether lock-in survives and what
    // Total is afterwards.
    timer.StartCommand.Execute("5");
    report.AppendLine($"timer preset while locked in → still locked in: {timer.IsLockInActive} ({timer.Total.TotalMinutes:0} min)");
    // Stop ends the lock-in, so the next preset starts from a stopped timer.
    timer.Stop();
    timer.StartCommand.Execute("5");
    report.AppendLine($"after unlocking, timer preset → lock-in active: {timer.IsLockInActive}, plain timer: {timer.IsPlainActive}");
    // Leaves the timer stopped when the section ends.
    timer.Stop();

    // The window handle is zero; only the recorded title and process take part in IsPlaying here.
    var study = new Sighting(IntPtr.Zero, "YouTube", "Lofi beats to study to - YouTube - Google Chrome", "chrome");
    // Three cases: the same title in the same browser, another title in the same browser, and the
    // same title in a different player.
    foreach (var (title, player) in new[] { ("Lofi beats to study to", "Chrome"), ("Blinding Lights", "Chrome"), ("Lofi beats to study to", "Spotify.exe") }) {
      report.AppendLine($"YouTube window sent away; \"{title}\" playing in {player} → {(study.IsPlaying(title, player) ? "paused" : "left playing")}");
    }

    var episode = new Sighting(IntPtr.Zero, "Netflix", "Netflix", "netflix");
    // The player passed here is a packaged app id rather than a process name.
    report.AppendLine($"Netflix app sent away; \"Episode 3\" playing in the Netflix app → {(episode.IsPlaying("Episode 3", "4DF9E0F8.Netflix_mcm4njqhnhss8!Netflix.App") ? "paused" : "left playing")}");

    // Probes a button in the notification-center flyout rather than in Quick Settings.
    var notifications = await QuickSettings.ProbeAsync("DoNotDisturbButton", WindowsFlyout.NotificationCenter);
    report.AppendLine($"Windows Do Not Disturb toggle: {(notifications is bool dnd ? (dnd ? "found, on" : "found, off") : "not found")}");

    // The remaining sections append to the same builder, in this order.
    SelfTest.MovingAside(report);
    SelfTest.AppUsage(report);
    SelfTest.BackgroundLooks(report);
    SelfTest.SafeSaving(report, folder);
    await SelfTest.WeatherAndStatsAsync(report);

    // Overwrites any selftest.txt left by an earlier run.
    await File.WriteAllTextAsync(Path.Combine(folder, "selftest.txt"), report.ToString());
  }

  /// <summary>
  ///     Built-in backgrounds, without a screen: what the currents do, how the still picture is
  ///     adjusted, and that the blur runs off the screen's thread.
  /// </summary>
  private static void BackgroundLooks(StringBuilder report) {
    report.AppendLine().AppendLine("== background looks ==");

    // Num prints up to three decimals in the invariant culture, so the lines read the same on any
    // locale.
    report.AppendLine($"speed at 0 / 0.5 / 1: {Num(IslandWallpapers.LiveSpeedFactor(0))}× / {Num(IslandWallpapers.LiveSpeedFactor(0.5))}× / {Num(IslandWallpapers.LiveSpeedFactor(1))}×");
    report.AppendLine($"size and gain at 0.5: {Num(IslandWallpapers.LiveSizeFactor(0.5))} and {Num(IslandWallpapers.LiveGain(0.5))}");

    // Each gradient stop prints as alpha@offset, and the whole string is compared against a fixed
    // one.
    var brush = IslandWallpapers.BlobBrush(Color.FromRgb(0x8B, 0x5C, 0xFF), 0.5, 0.5);
    var stops = string.Join(" ", brush.GradientStops.Select(s => $"{s.Color.A}@{Num(s.Offset)}"));
    report.AppendLine($"default light: {stops}, same as before: {(stops == "230@0 110@0.45 0@1" ? "yes" : "no")}");

    // Enumerable.Range(2, 6) yields 2 through 7, so LiveSet is shown for six counts.
    report.AppendLine("lights: " + string.Join(", ",
        Enumerable.Range(2, 6).Select(n => $"{n} → [{string.Join(" ", IslandWallpapers.LiveSet(n))}]")));

    // 2:1 picture at 1×, anchored in the middle: centred, like WPF's UniformToFill.
    var crop = IslandWallpapers.CropFor(2, 1, 0.5, 0.5);
    // Worked numbers: a width of 9/11 ≈ 0.818 leaves a centred crop starting at X ≈ 0.091. The
    // check allows 1e-9 for rounding and needs the full height.
    var centred = Math.Abs(crop.X - (1 - crop.Width) / 2) < 1e-9 && crop.Y == 0 && crop.Height == 1
        && Math.Abs(crop.Width - 9.0 / 11) < 1e-9;
    report.AppendLine($"2:1 picture at 1× in the middle shows {Box(crop)}, centred like UniformToFill: {(centred ? "yes" : "no")}");
    // Crop for 18/11 with zoom 2.5 anchored at 0, 0; printed only, not checked.
    report.AppendLine($"zoomed 2.5× into the top left shows {Box(IslandWallpapers.CropFor(18.0 / 11, 2.5, 0, 0))}");

    // The ! assumes the picture exists; a null here would throw on first use below.
    var photo = IslandWallpapers.Get("aurora", null)!;
    // ReferenceEquals checks that Adjust returned the very same object, not an equal copy.
    report.AppendLine($"nothing to change gives the picture itself: {(ReferenceEquals(IslandWallpapers.Adjust(photo, 0, 0.5), photo) ? "yes" : "no")}");
    var clock = Stopwatch.StartNew();
    var blurred = IslandWallpapers.Adjust(photo, 0.5, 0.5);
    report.AppendLine($"blurred: {blurred.PixelWidth}×{blurred.PixelHeight} in {clock.ElapsedMilliseconds} ms");
    var grey = IslandWallpapers.Adjust(photo, 0, 0);
    var middle = new byte[4];
    // Copies one pixel from the centre into a 4-byte buffer with stride 4.
    grey.CopyPixels(new Int32Rect(grey.PixelWidth / 2, grey.PixelHeight / 2, 1, 1), middle, 4, 0);
    // Bytes are read as blue, green, red, which holds for a 32-bit BGR-ordered pixel format.
    var (red, green, blue) = (middle[2], middle[1], middle[0]);
    // Grey when no two channels differ by more than 2; (120, 121, 119), for example, has a largest
    // difference of 2 and passes.
    report.AppendLine($"black and white: middle pixel ({red}, {green}, {blue}), grey: {(Math.Max(Math.Abs(red - green), Math.Max(Math.Abs(green - blue), Math.Abs(red - blue))) <= 2 ? "yes" : "no")}");
    // ForSoftening runs on this thread; only Soften runs on the worker.
    var prepared = IslandWallpapers.ForSoftening(photo);
    // On a thread of its own, where no Dispatcher exists.
    bool? offScreenHadDispatcher = null;
    var offScreenError = "";
    long offScreenMs = 0;
    // A new thread has no Dispatcher until something on it creates one, so checking after Soften
    // shows whether Soften made one.
    var worker = new Thread(() => {
      var inner = Stopwatch.StartNew();
      try {
        IslandWallpapers.Soften(prepared, 0.5, 0.5);
      } catch (Exception e) {
        offScreenError = $" ({e.GetType().Name}: {e.Message})";
      }

      offScreenMs = inner.ElapsedMilliseconds;
      // Dispatcher.FromThread returns null when the thread has no Dispatcher.
      offScreenHadDispatcher = Dispatcher.FromThread(Thread.CurrentThread) != null;
    }) { IsBackground = true };
    worker.Start();
    // Join waits for the worker, so the three captured results are complete before they are read.
    worker.Join();
    // Passes only when no Dispatcher appeared and Soften threw nothing; otherwise the exception
    // text is appended.
    report.AppendLine($"blurred on a thread of its own in {offScreenMs} ms, which needed no Dispatcher: {(offScreenHadDispatcher == false && offScreenError.Length == 0 ? "yes" : "no")}{offScreenError}");
  }

  private static string Box(Rect r) => $"({Num(r.X)}, {Num(r.Y)}, {Num(r.Width)}, {Num(r.Height)})";

  /// <summary>
  /// Trailing zeros are dropped: 0.45 prints as 0.45, and 1.0 prints as 1.
  /// </summary>
  private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

  /// <summary>
  ///     Weather and the gaming-overlay readings, live: asks the same service the island's sky uses
  ///     for the weather, describes each symbol, and takes a single reading of the temperature and
  ///     the graphics card.
  /// </summary>
  private static async Task WeatherAndStatsAsync(StringBuilder report) {
    report.AppendLine().AppendLine("== weather ==");
    // Symbol names go to Describe unchanged, and the report prints whatever it returns for each.
    foreach (var symbol in new[] { "clearsky_day", "clearsky_night", "fair_day", "partlycloudy_night", "cloudy", "fog", "lightrain", "heavyrainshowers_day", "lightsleet", "snow", "rainandthunder" }) {
      report.AppendLine($"{symbol} → {WeatherService.Describe(symbol)}");
    }
    // Two temperatures just either side of rounding show how Degrees rounds, including one just
    // below zero.
    report.AppendLine($"units here: {(WeatherService.UseFahrenheit ? "°F" : "°C")}; 21.6 °C shows as {WeatherService.Degrees(21.6)}, -0.4 °C as {WeatherService.Degrees(-0.4)}");

    // Here, and a typed place, which reaches the service by name.
    foreach (var city in new string?[] { null, "Oslo" }) {
      // A null City stands for the current location, and each service is disposed at the end of
      // its loop pass.
      using var weather = new WeatherService(Dispatcher.CurrentDispatcher) { City = city };
      var answered = new TaskCompletionSource();
      // TrySetResult ignores any Changed events after the first.
      weather.Changed += (_, _) => answered.TrySetResult();
      var clock = Stopwatch.StartNew();
      // The handler is attached before Enabled is set, so an answer raised while enabling isn't
      // missed.
      weather.Enabled = true;
      // Waits at most 30 s. Either way the report reads Now, so a timeout shows as "none" with
      // Problem or "no answer".
      await Task.WhenAny(answered.Task, Task.Delay(30000));
      var place = city == null ? "here (Windows' location)" : $"typed \"{city}\" → {weather.Place ?? "?"}";
      // High and low are added only when both are present.
      report.AppendLine(weather.Now is { } w
          ? $"{place}: {WeatherService.Degrees(w.TempC)}, {WeatherService.Describe(w.Symbol).Item2}" +
            (w.HighC is { } hi && w.LowC is { } lo ? $", rest of today H {WeatherService.Degrees(hi)} L {WeatherService.Degrees(lo)}" : "") +
            $" ({clock.ElapsedMilliseconds} ms)"
          : $"{place}: none ({weather.Problem ?? "no answer"})");
    }

    report.AppendLine().AppendLine("== gaming overlay readings ==");
    using (var stats = new SystemStats()) {
      // Two samples 1.1 s apart; the report reads the values left by the second.
      stats.Sample(true);
      await Task.Delay(1100);
      stats.Sample(true);
      report.AppendLine($"CPU {stats.CpuPercent:0}%, graphics {stats.GpuPercent:0}%, memory {stats.MemoryUsedGb:0.0} of {stats.MemoryTotalGb:0} GB, " +
          $"graphics card {(stats.GpuTempC is { } t ? $"{t:0} °C" : "doesn't report a temperature")}");
    }

    // The counter's State is read right after Start, and the counter is disposed when the method
    // ends.
    using var counter = new FrameCounter();
    counter.Start();
    report.AppendLine($"frame counter: {counter.State} (this account allowed: {FrameCounter.HasPermission()})");
  }

/// <summary>
///     Time on screen, where it goes and how an idle spell is judged: the forms it is shown
///     in, that only input counts as being at the desk, where the tracker reads all of it.
/// </summary>
private static void AppUsage(StringBuilder report) {
    report.AppendLine().AppendLine("== app usage ==");
    // Idle seconds paired with whether something plays or is full screen: 5 s, 150 s both ways,
    // and four hours while playing.
    foreach (var (idle, playing) in new[] { (5.0, false), (150.0, false), (150.0, true), (14_400.0, true) }) {
      report.AppendLine(
          $"no input for {UsageViewModel.Format(idle)}, {(playing ? "playing / full screen" : "nothing playing")} → " +
          $"{(UsageTracker.ShouldCount(idle, playing) ? "counts" : "doesn't count")}");
    }

    // Values sit around the boundaries: under a second, just under and at a minute, just under and
    // at an hour, and 12,250 s (3 h 24 min 10 s).
    report.AppendLine("formats: " + string.Join(", ",
        new[] { .4, 30.0, 59.6, 60.0, 89.0, 3_599.0, 3_600.0, 12_250.0 }.Select(s => $"{s}s → {UsageViewModel.Format(s)}")));

    // The tracker gets a callback returning null and false, and is disposed when the method ends.
    using var usage = new UsageTracker(Dispatcher.CurrentDispatcher, () => null, false);
    var today = DateTime.Today;
    // chat1 and chat2 share the name "chat" but have different paths, so the rows show how two
    // installs are grouped.
    var browser = new UsedApp("c:\\apps\\browser\\browser.exe", "browser", null, "c:\\apps\\browser\\browser.exe");
    var chat1 = new UsedApp("c:\\apps\\chat\\app-1\\chat.exe", "chat", null, "c:\\apps\\chat\\app-1\\chat.exe");
    var chat2 = new UsedApp("c:\\apps\\chat\\app-2\\chat.exe", "chat", null, "c:\\apps\\chat\\app-2\\chat.exe");
    usage.Add(today.AddDays(-40), browser, 600);                // too old, dropped
    usage.Add(today.AddDays(-1), browser, 3600);                // yesterday
    // 900 adds of 2 s each give 1800 s of browser time today.
    for (var i = 0; i < 900; i++) {
      usage.Add(today, browser, 2);
    }   // half an hour today

    usage.Add(today, chat1, 300);
    // Today's adds come to 1800 + 300 + 420 = 2520 s, or 42 minutes.
    usage.Add(today, chat2, 420);                   // one app, two installs

    // Lists the stored day keys in order and checks directly that the key for 40 days ago is
    // absent.
    report.AppendLine(
        $"days kept: {string.Join(", ", usage.Data.Days.Keys.Order())} (40 days ago dropped: {!usage.Data.Days.ContainsKey(UsageTracker.DayKey(today.AddDays(-40)))})");
    // The view model gets a fresh AppSettings and a callback that does nothing.
    var view = new UsageViewModel(usage, new AppSettings(), () => { });
    view.Refresh(true);
    report.AppendLine(
        $"today: {view.TotalText}; {view.AverageText}; week {string.Join(" ", view.Week.Select(d => d.Letter + "=" + UsageViewModel.Format(d.Seconds)))}");
    foreach (var row in view.Apps) {
      report.AppendLine($"  {row.Name}: {row.TimeText} (bar {row.Share:0.00})");
    }

    // Saved, read back, still the same.
    var json = System.Text.Json.JsonSerializer.Serialize(usage.Data);
    // Round-trips Data through System.Text.Json with default options. Today's total is summed from
    // the read-back copy, showing whether per-app seconds survive saving.
    var back = System.Text.Json.JsonSerializer.Deserialize<UsageData>(json)!;
    report.AppendLine(
        $"saved and read back: {back.Days.Count} days, {back.Apps.Count} apps, today {UsageViewModel.Format(back.Days[UsageTracker.DayKey(today)].Values.Sum())}");
    // AppIn returning null for the foreground window is reported as Windows itself.
    var foreground = UsageTracker.AppIn(GetForegroundWindow());
    report.AppendLine($"in front now: {(foreground == null ? "Windows itself (not an app)" : foreground.Exe + (foreground.AppId == null ? "" : ", packaged"))}");
  }

/// <summary>
/// GetForegroundWindow can return a zero handle when no window is in front.
/// </summary>
[DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

/// <summary>
///     Moving the island aside, with numbers: where the limits come out for a few made-up
///     displays, what letting go after a fast pull is worth, and what pushing past a limit gives back.
/// </summary>
private static void MovingAside(StringBuilder report) {
    // One decimal in the invariant culture, matching the precision of the expected strings.
    string N(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    report.AppendLine().AppendLine("== moving the island aside (made-up displays) ==");
    // Each case gives the work area, full bounds, a point, a scale, a panel height and three
    // sizes, plus the expected limits as text. Actual values print beside the expected ones;
    // nothing is checked.
    foreach (var (label, work, full, topLeft, scale, panelHeight, (eyelid, brow, tray), expect) in new[] {
      ("1920×1080 at 100%, taskbar at the bottom; the dot", new Rect(0, 0, 1920, 1032), new Rect(0, 0, 1920, 1080),
        new Point(550, 0), 1.0, 150.0, (14.0, 14.0, 5.0), "x −949…949, y −1…930"),
      ("…the clock", new Rect(0, 0, 1920, 1032), new Rect(0, 0, 1920, 1080), new Point(550, 0), 1.0, 150.0,
        (200.0, 36.0, 12.0), "x −856…856, y −8…930"),
      ("1280×720 at 150%; the panel (372 tall, in the 460 window)", new Rect(0, 0, 1280, 648), new Rect(0, 0, 1280, 720), new Point(25, 0),
        1.5, 460.0, (660.0, 372.0, 12.0), "x −92.7…92.7, y −8…20"),
      ("portrait 1080×1920 at 150%, to the right; the dot", new Rect(1920, 0, 1080, 1848), new Rect(1920, 0, 1080, 1920), new Point(1845, 0),
        1.5, 150.0, (14.0, 14.0, 5.0), "x −349…349, y −1…1130"),
      ("taskbar at the top; the clock (home itself is above it: only the glide home goes there)", new Rect(0, 48, 1920, 1032), new Rect(0, 0, 1920, 1080), new Point(550, 0), 1.0, 150.0, (200.0, 36.0, 12.0), "y 40…930")
    }) {
      // 820, 4 and 0 are passed unchanged for every case.
      var (min, max) = IslandPlacement.Limits(work, full, topLeft, scale, 820, panelHeight, eyelid, brow, tray, 4, 0);
      report.AppendLine($"{label}: x {N(min.X)}…{N(max.X)}, y {N(min.Y)}…{N(max.Y)} (expected {expect})");
    }

    var t0 = new DateTime(2026, 1, 1);
    // Six samples 16 ms apart, each 30 px further along: 0 px at 0 ms through 150 px at 80 ms.
    var samples = Enumerable.Range(0, 6).Select(i => (Time: t0.AddMilliseconds(16 * i), Position: new Point(30 * i, 0))).ToList();
    // 150 px over 80 ms is 150 / 0.08 = 1875 DIPs/s. Released at 250 ms, the pointer has sat still
    // for 170 ms since the last sample, which should give zero.
    report.AppendLine(
        $"let go after 150 px in 80 ms: {N(IslandPlacement.ReleaseVelocity(samples, t0.AddMilliseconds(80), 1.0).X)} DIPs/s (expected ≈1875); " +
        $"held still 170 ms first: {N(IslandPlacement.ReleaseVelocity(samples, t0.AddMilliseconds(250), 1.0).Length)} (expected 0)");
    // Pushes of 24 and 1000 DIPs; the cap of 18 is printed beside them for comparison.
    report.AppendLine($"pushed 24 / 1000 DIPs into the top edge, it gives {N(IslandPlacement.Rubber(24))} / {N(IslandPlacement.Rubber(1000))} (never more than 18)");
  }

/// <summary>
///     Saving that survives a damaged file: a backup is kept, read back when the file itself is
///     unreadable, and the damaged copy is set aside.
/// </summary>
private static void SafeSaving(StringBuilder report, string folder) {
    report.AppendLine().AppendLine("== safe saving ==");
    // Muted while the damaged-file cases below run, and cleared at the end of the section.
    ErrorLog.Muted = true;
    var work = Path.Combine(folder, "safefile");
    // Clears the scratch folder from an earlier run, so the count of set-aside copies below starts
    // from zero.
    if (Directory.Exists(work)) {
      Directory.Delete(work, true);
    }

    var path = Path.Combine(work, "notes.json");
    // Writing twice gives SafeFile a previous version; the report then checks that path + ".bak"
    // exists.
    SafeFile.Write(path, "[1,2,3]");
    SafeFile.Write(path, "[1,2,3,4]");
    // `?? []` prints an empty list when Read returns null.
    report.AppendLine(
        $"saved twice → read [{string.Join(",", SafeFile.Read(path, static text => System.Text.Json.JsonSerializer.Deserialize<int[]>(text)!) ?? [])}], backup kept: {File.Exists(path + ".bak")}");
    // Six NUL characters, which the JSON deserializer can't parse.
    File.WriteAllText(path, "\0\0\0\0\0\0");
    var fromBackup = SafeFile.Read(path, static text => System.Text.Json.JsonSerializer.Deserialize<int[]>(text)!);
    // Expects exactly one "notes.json.unreadable-*" file in the scratch folder after this read.
    report.AppendLine($"damaged file → read [{string.Join(",", fromBackup ?? [])}] from its backup; damaged copy set aside: {Directory.GetFiles(work, "notes.json.unreadable-*").Length == 1}");
    // With the backup deleted, reading path again should give null.
    File.Delete(path + ".bak");
    report.AppendLine($"damaged file, no backup → {(SafeFile.Read(path, static text => System.Text.Json.JsonSerializer.Deserialize<int[]>(text)!) == null ? "nothing (the app starts empty, the damaged file stays set aside)" : "something?")}");
    ErrorLog.Muted = false;
  }

  /// <summary>
  ///     Runs the beat detector over <paramref name="mono" /> and describes what it found.
  /// </summary>
  private static string Describe(string name, float[] mono, int rate, string expected) {
    // Analyse returns a beat count, band levels and a bass value; the bands print with two
    // decimals.
    var (beats, bands, bass) = AudioPulse.Analyse(mono, rate);
    return $"{name}: {beats} beats (expected {expected}); last bands [{string.Join(" ", bands.Select(b => b.ToString("0.00")))}] bass {bass:0.00}";
  }

  /// <summary>
  ///     Generates a test signal: a kick every half second, noisy hats, a chord pad and a low drone.
  /// </summary>
  private static float[] Synth(int rate, double seconds, bool kicks, bool hats, bool pad, bool drone = false) {
    // For example, 48,000 × 12 = 576,000 samples.
    var count = (int)(rate * seconds);
    var samples = new float[count];
    // The fixed seed makes the hat noise identical on every run, so beat counts compare between
    // runs.
    var noise = new Random(7);
    for (var i = 0; i < count; i++) {
      var time = (double)i / rate;
      var value = 0.0;
      if (kicks) {
        // sinceKick restarts every 0.5 s. The amplitude falls with a 0.11 s time constant, while
        // the pitch sweeps from 145 Hz (55 + 90) toward 55 Hz with a 0.03 s constant.
        var sinceKick = time % 0.5;
        value += 0.8 * Math.Exp(-sinceKick / 0.11) * Math.Sin(2 * Math.PI * (55 + 90 * Math.Exp(-sinceKick / 0.03)) * sinceKick);
      }

      if (hats) {
        // For non-negative time this equals time % 0.25, so a hat starts every quarter second, on
        // each kick and halfway between. Each hat is a noise burst decaying over 0.02 s.
        var sinceHat = (time + 0.25) % 0.25;
        value += 0.12 * Math.Exp(-sinceHat / 0.02) * (noise.NextDouble() * 2 - 1);
      }

      if (pad) {
        // Three sines at 220, 277.2 and 329.6 Hz, 0.12 each, summing to at most 0.36; the pad is
        // steady and adds no onsets.
        value += 0.12 * (Math.Sin(2 * Math.PI * 220 * time) + Math.Sin(2 * Math.PI * 277.2 * time) + Math.Sin(2 * Math.PI * 329.6 * time));
      }

      if (drone) {
        // A 70 Hz sine at 0.5, steady for the whole clip.
        value += 0.5 * Math.Sin(2 * Math.PI * 70 * time);
      }

      // Values are stored unclipped; kick, hats and pad together reach at most 0.8 + 0.12 + 0.36 =
      // 1.28.
      samples[i] = (float)value;
    }

    return samples;
  }
}
