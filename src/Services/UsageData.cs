using System.Globalization;
using System.Text.Json.Serialization;

namespace WindowsNotch.Services;

/// <summary>
/// What the tracker keeps on disk: seconds per app per day, and the apps those seconds belong to.
/// </summary>
public sealed class UsageData
{
    /// <summary>Day key (yyyy-MM-dd) → app key → seconds in front that day.</summary>
    public Dictionary<string, Dictionary<string, double>> Days { get; set; } = new();

    /// <summary>App key → the app, so a day's keys can be shown by name and icon.</summary>
    public Dictionary<string, UsedApp> Apps { get; set; } = new();
}

/// <summary>
/// One app as it was seen in front: keyed by its AppUserModelId when packaged, else by its exe's
/// path, so two installs of one app are two keys that the view pools by Name.
/// </summary>
public sealed record UsedApp(string Key, string Name, string? AppId, string Path)
{
    /// <summary>The exe's name without ".exe", lower-case ("chrome"), the form the game and browser lists use.</summary>
    [JsonIgnore]
    public string Exe => System.IO.Path.GetFileNameWithoutExtension(Path).ToLowerInvariant();
}

/// <summary>The tracker's bookkeeping and rules, kept apart from the sampling so they need no Windows.</summary>
public sealed partial class UsageTracker
{
    /// <summary>Days kept, today included; anything older is dropped as time is added.</summary>
    private const int KeptDays = 40;

    /// <summary>No input for this long means the user may have left the desk.</summary>
    private const double AwaySeconds = 120;

    /// <summary>No input for this long means nobody is watching, even a film.</summary>
    private const double GoneSeconds = 3 * 3600;

    private static readonly IReadOnlyDictionary<string, double> s_noDay = new Dictionary<string, double>();

    public UsageData Data { get; private set; } = new();

    public static string DayKey(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the time since the last sample counts: a short gap in input always does, a longer
    /// one only while the app in front plays or fills the screen, and a very long one never.
    /// </summary>
    public static bool ShouldCount(double idleSeconds, bool playing)
        => idleSeconds < AwaySeconds || playing && idleSeconds < GoneSeconds;

    /// <summary>Adds time to an app's day, and drops the days that have fallen out of the kept window.</summary>
    public void Add(DateTime day, UsedApp app, double seconds)
    {
        Data.Apps[app.Key] = app;
        var key = DayKey(day);
        if (!Data.Days.TryGetValue(key, out var apps))
            Data.Days[key] = apps = new Dictionary<string, double>();
        apps[app.Key] = apps.GetValueOrDefault(app.Key) + seconds;

        // Keys sort as dates, so everything at or before the first day no longer kept goes.
        var oldest = DayKey(DateTime.Today.AddDays(-KeptDays));
        foreach (var old in Data.Days.Keys.Where(k => string.CompareOrdinal(k, oldest) <= 0).ToList())
            Data.Days.Remove(old);
    }

    /// <summary>The day's seconds per app key; empty for a day with nothing recorded.</summary>
    public IReadOnlyDictionary<string, double> Day(DateTime date)
        => Data.Days.TryGetValue(DayKey(date), out var apps) ? apps : s_noDay;
}
