/*
 * Defines the app's persisted settings and reads and writes them as indented JSON, with enums
 * stored by name, in settings.json inside the Islet folder under the roaming application data
 * folder. Load fills in missing nested objects and drops null picture looks. It also applies
 * version upgrades and rebases a custom wallpaper path that points into the WindowsNotch folder,
 * saving whenever it changed something. Save writes through SafeFile. On an exception Save keeps
 * the settings as pending and, when a WPF dispatcher exists, retries on a background timer that
 * backs off; FlushPending pushes pending settings synchronously.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WindowsNotch.Services;

/// <summary>
/// Property initializers are the defaults both on first run and for any key absent from a loaded
/// file, because deserialization starts from a new instance and only sets keys it finds.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// A file without this key reads as 0, which Load treats as older than version 2.
    /// </summary>
    public int Version { get; set; }

    public IslandStyle Style { get; set; } = IslandStyle.Pill;

    public GlowTheme GlowTheme { get; set; } = GlowTheme.Custom;

    public bool AdaptiveGlow { get; set; } = true;

    public bool AnimateGlow { get; set; } = true;

    public string CustomGlowColor { get; set; } = "#F2FFED";

    public string Wallpaper { get; set; } = "live";

    public string? CustomWallpaperPath { get; set; }

    public double GlowSize { get; set; } = 1.0;

    public double GlowIntensity { get; set; } = 0.85;

    public double GlowColorSpread { get; set; } = 0.5;

    public double FlowSpeed { get; set; } = 0.5;

    public double BreathDepth { get; set; } = 0.5;

    public double RimWidth { get; set; } = 0.5;

    public bool SwirlOnEvents { get; set; } = true;

    public bool GlowWhenAsleep { get; set; } = true;

    public bool BeatGlow { get; set; } = true;

    public bool AlbumGlow { get; set; } = true;

    public bool BrandGlow { get; set; } = true;

    public bool ShowLyrics { get; set; } = true;

    public bool NotificationsOnlyOnIsland { get; set; }

    public bool TimerChime { get; set; } = true;

    public bool ScrollGestures { get; set; } = true;

    public bool TrackAppUsage { get; set; } = true;

    public bool ShowWeather { get; set; } = true;

    public string? WeatherCity { get; set; }

    public bool GamingOverlay { get; set; } = true;

    public string OverlayCorner { get; set; } = "TopLeft";

    public bool AutoUpdate { get; set; } = true;

    /// <summary>
    /// The spread builds a new list, so editing it leaves DistractionGuard.DefaultOn unchanged.
    /// </summary>
    public List<string> LockInPresets { get; set; } = [.. DistractionGuard.DefaultOn];

    public List<string> LockInExtras { get; set; } = new();

    public bool LockInOwnsDnd { get; set; }

    public bool LockInCustom { get; set; }

    public bool LockInMuteWindows { get; set; } = true;

    public int LockInMinutes { get; set; } = 50;

    public int LockInCustomMinutes { get; set; } = 35;

    public int TimerCustomMinutes { get; set; } = 30;

    /// <summary>Finished sessions by the day they ended.</summary>

    public Dictionary<string, int> LockInLog { get; set; } = new();

    public bool PlayIntro { get; set; } = true;

    public bool AnnounceSongs { get; set; } = true;

    public double SleepDelaySeconds { get; set; } = 3.0;

    public bool HoverToOpen { get; set; } = true;

    public double HoverOpenSeconds { get; set; } = 0.3;

    public bool DragAside { get; set; } = true;

    /// <summary>
    /// How long Islet waits before snapping back after you point away. 0
    /// leaves it where you put it.
    /// </summary>
    public double ComeBackSeconds { get; set; } = 10;

    public double BackgroundDim { get; set; } = 0.4;

    public LiveLook Live { get; set; } = new();

    public Dictionary<string, PictureLook> PictureLooks { get; set; } = new();

    /// <summary>
    /// One shared instance is returned for every id without a saved look; EditLook stores a fresh
    /// instance instead, so edits never land on this one.
    /// </summary>
    static readonly PictureLook s_asIs = new();

    /// <summary>
    /// Reads without adding an entry, so looking up an unknown id leaves PictureLooks unchanged.
    /// </summary>
    public PictureLook LookFor(string id) => PictureLooks.TryGetValue(id, out var look) ? look : s_asIs;

    /// <summary>
    /// Stores a new default look under an unknown id before returning it, so changes to the result
    /// are saved with the settings.
    /// </summary>
    public PictureLook EditLook(string id) =>
        PictureLooks.TryGetValue(id, out var look) ? look : PictureLooks[id] = new PictureLook();

    public bool ShowMusicActivity { get; set; } = true;

    public bool ShowVolumeHud { get; set; } = true;

    /// <summary>"Scroll to change volume" in Settings</summary>

    public bool ScrollToChangeVolume { get; set; } = true;

    public bool HideInFullscreen { get; set; } = true;

    public bool SleepWhenIdle { get; set; } = true;

    public bool Glow { get; set; } = true;

    public bool ShowNotifications { get; set; } = true;

    public List<string> Shelf { get; set; } = new();

    public bool ExpandOnHover { get; set; }

    public bool DoNotDisturb { get; set; }

    public string? DisplayDeviceName { get; set; }

    /// <summary>
    /// A fixed set of values that are partly different from the defaults above, such as the Violet
    /// theme, no wallpaper and a 4-second sleep delay, with fresh Live and PictureLooks objects.
    /// </summary>
    internal static AppSettings ForChecks() => new()
    {
        PlayIntro = true,
        DragAside = true,
        ComeBackSeconds = 10,
        GlowTheme = GlowTheme.Violet,
        CustomGlowColor = "#8B5CFF",
        Wallpaper = "none",
        GlowIntensity = 0.85,
        GlowSize = 0.5,
        GlowColorSpread = 0.5,
        RimWidth = 0.5,
        FlowSpeed = 0.4,
        BreathDepth = 0.5,
        ShowLyrics = false,
        NotificationsOnlyOnIsland = false,
        SleepDelaySeconds = 4,
        HoverOpenSeconds = 1,
        BackgroundDim = 0.65,
        Live = new LiveLook(),
        PictureLooks = new(),
    };
}

public sealed class LiveLook
{
    /// <summary>The preset name, or "custom".</summary>

    public string? ColorSource { get; set; } = "glow";

    public List<string>? Colors { get; set; }

    public string? Motion { get; set; } = "drift";

    public double Speed { get; set; } = 0.5;

    public double Size { get; set; } = 0.5;

    public double Softness { get; set; } = 0.5;

    public double Brightness { get; set; } = 0.5;

    public int Lights { get; set; } = 4;

    public bool WithMusic { get; set; }
}

public sealed class PictureLook
{
    public double Blur { get; set; }

    public double Saturation { get; set; } = 0.5;

    public double Tint { get; set; }

    /// <summary>
    /// True when zoom exceeds 0.005 or either focus coordinate is more than 0.001 from the centre
    /// 0.5; FocusX 0.502 counts as framed, 0.5005 does not. JsonIgnore keeps this out of the file.
    /// </summary>
    [JsonIgnore]
    public bool IsFramed => Zoom > 0.005 || Math.Abs(FocusX - 0.5) > 0.001 || Math.Abs(FocusY - 0.5) > 0.001;

    public double Zoom { get; set; }

    public double FocusX { get; set; } = 0.5;

    public double FocusY { get; set; } = 0.5;

    public bool Drift { get; set; }

    /// <summary>
    /// Default means blur and tint are under 0.005, saturation is within 0.005 of 0.5, the picture
    /// is not framed and drift is off, so near-zero values count as unchanged.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault => Blur < 0.005 && Math.Abs(Saturation - 0.5) < 0.005 && Tint < 0.005 && !IsFramed && !Drift;
}

public static class SettingsStore
{
    public const int CurrentVersion = 3;

    static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    static readonly string s_appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string Folder { get; } = Path.Combine(s_appData, "Islet");

    static string OldFolder => Path.Combine(s_appData, "WindowsNotch");

    public static void MoveOldData()
    {
        // Nothing happens when the Islet folder already exists, so data already there is never
        // replaced by the move.
        if (!Directory.Exists(OldFolder) || Directory.Exists(Folder)) return;
        // If the move throws an IO or access error, the fallback copies instead and leaves the old
        // folder in place.
        try { Directory.Move(OldFolder, Folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CopyFolder(OldFolder, Folder); }
    }

    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // A failing file is logged and skipped so the rest still copy; overwrite false keeps any
        // file already present.
        foreach (var f in Directory.GetFiles(from))
            try { File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: false); }
            catch (Exception e) { ErrorLog.Write("copying " + Path.GetFileName(f) + " to Islet's folder", e); }
        foreach (var d in Directory.GetDirectories(from))
            CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
    }

    static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        // A null result, including a file whose JSON is just null, is handled as a first run.
        var settings = SafeFile.Read(FilePath, text => JsonSerializer.Deserialize<AppSettings>(text, s_json));
        if (settings == null) return new AppSettings { Version = CurrentVersion }; // first run

        // can be missed if the file is hand edited
        settings.Live ??= new LiveLook();
        settings.PictureLooks ??= new();
        // ToList copies the keys first because a dictionary cannot be changed while it is being
        // enumerated; removing null values keeps LookFor and EditLook from returning null.
        foreach (var id in settings.PictureLooks.Where(p => p.Value == null).Select(p => p.Key).ToList())
            settings.PictureLooks.Remove(id);

        // Files older than version 2 are forced to the pill style, Violet glow and glow on,
        // whatever they held.
        if (settings.Version < 2)
        {
            settings.Style = IslandStyle.Pill;
            settings.GlowTheme = GlowTheme.Violet;
            settings.Glow = true;
        }

        // Saving the raised version makes the reset above run only once.
        if (settings.Version < CurrentVersion) { settings.Version = CurrentVersion; Save(settings); }

        // For example ...\WindowsNotch\walls\a.jpg becomes ...\Islet\walls\a.jpg; the trailing
        // separator stops a sibling such as WindowsNotchX from matching.
        if (settings.CustomWallpaperPath is { } p
            && p.StartsWith(OldFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            settings.CustomWallpaperPath = Path.Combine(Folder, Path.GetRelativePath(OldFolder, p));
            Save(settings);
        }
        return settings;
    }

    /// <summary>
    /// While set, Save returns at once, storing nothing pending and starting no retry.
    /// </summary>
    public static bool ReadOnly { get; set; }

    public static void Save(AppSettings settings)
    {
        if (ReadOnly) return;
        try
        {
            SafeFile.Write(FilePath, JsonSerializer.Serialize(settings, s_json));
            // Success clears the pending copy and failure count and stops any running retry.
            s_pending = null;
            s_failures = 0;
            s_retry?.Stop();
        }
        catch (Exception e)
        {
            // Only the first failure of a run is logged; the counter resets on the next success.
            if (s_failures++ == 0) ErrorLog.Write("saving settings", e);
            s_pending = settings;
            // Without a running WPF application the settings simply stay pending until
            // FlushPending or a later Save.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            s_retry ??= new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, dispatcher);
            s_retry.Stop();
            // Interval grows by 3 seconds per failure, capped at 60: 3 s after the first, 6 s
            // after the second, 60 s from the twentieth on.
            s_retry.Interval = TimeSpan.FromSeconds(Math.Min(60, 3 * s_failures));
            // Removing before adding keeps exactly one OnRetry handler however often Save fails.
            s_retry.Tick -= OnRetry;
            s_retry.Tick += OnRetry;
            s_retry.Start();
        }
    }

    /// <summary>
    /// Holds a reference, so changes made to that object after the failure are included in the
    /// retry.
    /// </summary>
    static AppSettings? s_pending;

    static System.Windows.Threading.DispatcherTimer? s_retry;

    static int s_failures;

    static void OnRetry(object? sender, EventArgs e)
    {
        // A retry that fails again restarts the timer with a longer interval.
        s_retry?.Stop();
        if (s_pending is { } pending) Save(pending);
    }

    public static void FlushPending()
    {
        if (s_pending is { } pending) Save(pending);
    }
}
