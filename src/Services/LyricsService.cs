using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowsNotch.Services;

/// <summary>One timed line of synced lyrics. An empty Text marks a pause between lines.</summary>
public sealed record LyricLine(TimeSpan Time, string Text);

public enum LyricsState
{
    Loading,
    Ready,
    Missing,
}

/// <summary>
/// Synced lyrics from LRCLIB's public API, parsed from LRC. Kept free of WPF types so the tests can
/// compile it.
/// </summary>
public static class LyricsService
{
    private const string Api = "https://lrclib.net/api";

    /// <summary>How far a search result's duration may be from the track's and still be taken.</summary>
    private const int DurationLeeway = 3;

    /// <summary>
    /// A remembered miss is trusted this long; after that the track is asked for again, since
    /// LRCLIB gains lyrics over time.
    /// </summary>
    private static readonly TimeSpan MissKeptFor = TimeSpan.FromDays(7);

    private static readonly HttpClient s_http = CreateClient();

    /// <summary>[mm:ss], [mm:ss.x], [mm:ss.xx] or [mm:ss.xxx]; some files use a colon before the fraction.</summary>
    private static readonly Regex s_stamp = new(@"\G\s*\[(\d+):(\d{1,2})(?:[.:](\d{1,3}))?\]");

    /// <summary>A metadata tag such as [ar:…], [ti:…] or [offset:+500].</summary>
    private static readonly Regex s_tag = new(@"^\[([A-Za-z#]+):(.*)\]$");

    /// <summary>Inline word timestamps of enhanced LRC, e.g. &lt;00:04.80&gt;.</summary>
    private static readonly Regex s_word = new(@"<\d+:\d{1,2}(?:[.:]\d{1,3})?>");

    private static readonly Regex s_spaces = new(@"\s{2,}");

    /// <summary>"(Official Video …)", "[Lyrics]", "(feat. …)", "(Remastered 2011)": notes that are not part of the song's name.</summary>
    private static readonly Regex s_notes = new(
        @"\s*[\(\[](?:official|lyrics?|audio|video|visuali[sz]er|remaster(?:ed)?|feat|ft|featuring)\b[^\)\]]*[\)\]]",
        RegexOptions.IgnoreCase);

    /// <summary>Spotify's " - Remastered 2011" or " - 2011 Remaster".</summary>
    private static readonly Regex s_remaster = new(@"\s+[-–—]\s+(?:\d{4}\s+)?remaster(?:ed)?\b.*$", RegexOptions.IgnoreCase);

    /// <summary>YouTube channel names: "The Weeknd - Topic", "Queen Official".</summary>
    private static readonly Regex s_channel = new(@"(?:\s*-\s*Topic|\s+Official)$", RegexOptions.IgnoreCase);

    /// <summary>"Artist – Title", the usual form of a music video's title.</summary>
    private static readonly Regex s_artistTitle = new(@"^(.+?)\s+[-–—]\s+(.+)$");

    /// <summary>Found lyrics and misses are kept on disk. The self-test mode and the state check turn this off.</summary>
    public static bool DiskCache { get; set; } = true;

    // The app reads the data folder from SettingsStore, which touches WPF; the tests, which never
    // write the cache, compile this file without it and use the same %AppData%\Islet path.
#if WINDOWS
    private static string CacheFolder => Path.Combine(SettingsStore.Folder, "Lyrics");
#else
    private static string CacheFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Islet", "Lyrics");
#endif

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // LRCLIB asks every client to name itself.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Islet/{AppInfo.Version}");
        return client;
    }

    /// <summary>
    /// Synced lyrics for the track, or null when LRCLIB has none. Network failures throw, so they
    /// are not remembered as misses. The work after each await stays off the caller's thread.
    /// </summary>
    public static async Task<LyricLine[]?> FindAsync(string title, string artist, string player, TimeSpan duration,
        CancellationToken cancellationToken)
    {
        var (track, by) = Normalise(title, artist, player);
        if (track.Length == 0) return null;
        var seconds = (int)Math.Round(Math.Max(0, duration.TotalSeconds));

        var file = DiskCache ? CacheFile(track, by, seconds) : null;
        if (file != null && await ReadCacheAsync(file, cancellationToken).ConfigureAwait(false) is { } cached)
            return ToLines(cached);

        string? lrc;
        try
        {
            lrc = await FetchAsync(track, by, seconds, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation, which callers take to mean that
            // a newer request replaced this one.
            throw new TimeoutException("LRCLIB did not answer in time.", e);
        }
        if (file != null) await WriteCacheAsync(file, lrc ?? string.Empty).ConfigureAwait(false);
        return ToLines(lrc ?? string.Empty);
    }

    private static LyricLine[]? ToLines(string lrc)
    {
        var lines = Parse(lrc);
        return lines.Length == 0 ? null : lines;
    }

    /// <summary>Asks the get endpoint first, then falls back to a search.</summary>
    private static async Task<string?> FetchAsync(string title, string artist, int seconds, CancellationToken cancellationToken)
    {
        var query = "track_name=" + Uri.EscapeDataString(title);
        if (artist.Length > 0) query += "&artist_name=" + Uri.EscapeDataString(artist);

        // The get endpoint is asked only when artist and duration are known; it matches the duration
        // within a couple of seconds.
        if (artist.Length > 0 && seconds > 0)
        {
            using var response = await s_http.GetAsync($"{Api}/get?{query}&duration={seconds}", cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                response.EnsureSuccessStatusCode();
                var hit = await response.Content.ReadFromJsonAsync<LrclibTrack>(cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(hit?.SyncedLyrics)) return hit.SyncedLyrics;
            }
        }

        var found = await s_http.GetFromJsonAsync<LrclibTrack[]>($"{Api}/search?{query}", cancellationToken).ConfigureAwait(false);
        // Without a known duration any synced result will do, in LRCLIB's order.
        return found?
            .Where(f => !string.IsNullOrWhiteSpace(f.SyncedLyrics)
                && (seconds <= 0 || Math.Abs((f.Duration ?? 0) - seconds) <= DurationLeeway))
            .OrderBy(f => seconds <= 0 ? 0 : Math.Abs((f.Duration ?? 0) - seconds))
            .FirstOrDefault()?.SyncedLyrics;
    }

    private sealed record LrclibTrack(double? Duration, string? SyncedLyrics);

    private static string CacheFile(string title, string artist, int seconds)
    {
        var key = $"{artist}\n{title}\n{seconds}".ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(CacheFolder, hash[..32] + ".lrc");
    }

    /// <summary>The cached LRC, an empty string for a remembered miss, or null when nothing usable is kept.</summary>
    private static async Task<string?> ReadCacheAsync(string file, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(file)) return null;
            var text = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
            if (text.Length == 0 && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > MissKeptFor) return null;
            return text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task WriteCacheAsync(string file, string lrc)
    {
        try
        {
            Directory.CreateDirectory(CacheFolder);
            await File.WriteAllTextAsync(file, lrc).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The lyrics were found all the same; they are simply asked for again next time.
        }
    }

    /// <summary>
    /// Reads LRC: metadata tags are skipped and [offset:] applied, a line with several timestamps
    /// repeats at each, inline word timestamps are dropped and empty timed lines stay as pauses.
    /// </summary>
    public static LyricLine[] Parse(string lrc)
    {
        var lines = new List<LyricLine>();
        var offset = TimeSpan.Zero;
        foreach (var raw in lrc.Split('\n'))
        {
            var line = raw.Trim();
            var times = new List<TimeSpan>();
            var at = 0;
            for (var m = s_stamp.Match(line); m.Success; m = s_stamp.Match(line, at))
            {
                var fraction = m.Groups[3].Success ? m.Groups[3].Value.PadRight(3, '0') : "0";
                times.Add(new TimeSpan(0, 0, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(fraction, CultureInfo.InvariantCulture)));
                at = m.Index + m.Length;
            }

            if (times.Count == 0)
            {
                // A positive offset makes the lyrics come sooner.
                if (s_tag.Match(line) is { Success: true } tag
                    && tag.Groups[1].Value.Equals("offset", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(tag.Groups[2].Value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ms))
                    offset = TimeSpan.FromMilliseconds(ms);
                continue;
            }

            var text = s_spaces.Replace(s_word.Replace(line[at..], string.Empty), " ").Trim();
            foreach (var time in times) lines.Add(new LyricLine(time, text));
        }

        return lines
            .Select(l => l with { Time = l.Time > offset ? l.Time - offset : TimeSpan.Zero })
            .OrderBy(l => l.Time)
            .ToArray();
    }

    /// <summary>The last line at or before the position, or -1 before the first. Lines are in time order.</summary>
    public static int IndexAt(IReadOnlyList<LyricLine> lines, TimeSpan position)
    {
        int low = 0, high = lines.Count - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (lines[mid].Time <= position)
            {
                found = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return found;
    }

    /// <summary>
    /// The title and artist LRCLIB knows the song by: remaster and video notes, featured artists and
    /// channel suffixes go, and an "Artist – Title" video title is split.
    /// </summary>
    public static (string Title, string Artist) Normalise(string title, string artist, string player)
    {
        var t = Tidy(s_remaster.Replace(s_notes.Replace(title, string.Empty), string.Empty));
        var a = Tidy(s_channel.Replace(artist, string.Empty));

        // A browser plays videos, whose titles usually name the artist first; elsewhere the split
        // is made only when the first part is the artist.
        if (s_artistTitle.Match(t) is { Success: true } split)
        {
            var first = split.Groups[1].Value.Trim();
            if (a.Length == 0 || DistractionGuard.NamesBrowser(player) || first.Equals(a, StringComparison.OrdinalIgnoreCase))
            {
                a = first;
                t = split.Groups[2].Value.Trim();
            }
        }
        return (t, a);
    }

    private static string Tidy(string s) => s_spaces.Replace(s, " ").Trim();
}
