/*
 * Tests DistractionGuard.Match, which returns the name of the guarded site a window title shows,
 * or null, and Sighting.IsPlaying, which checks a song title and player id against the sighted
 * window.
 */
using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public class DistractionGuardTests
{
    [Fact]
    public void Guarded_sites_match_in_any_browser_but_never_in_an_app_that_mentions_them()
    {
        // The twelve titles of the app's own self-test, with its two extra words.
        string[] extras = ["chess.com", "spotify"];
        // Uses the default presets plus the two extras, so each case gives only a title and a
        // process name.
        string? Match(string title, string app) => DistractionGuard.Match(title, app, DistractionGuard.DefaultOn, extras);

        Assert.Equal("YouTube", Match("YouTube Music - Google Chrome", "chrome"));
        Assert.Equal("YouTube", Match("Lofi beats to study to - YouTube - Google Chrome", "chrome"));
        Assert.Equal("X", Match("Home / X - Google Chrome", "chrome"));
        Assert.Equal("Instagram", Match("(3) Instagram - Microsoft Edge", "msedge"));
        Assert.Equal("chess.com", Match("Play Chess Online - Chess.com - Google Chrome", "chrome"));
        // An extra word matches in the app's own window too, not only in a browser tab.
        Assert.Equal("spotify", Match("Spotify Premium", "spotify"));
        Assert.Null(Match("Document1 - Word", "winword"));
        Assert.Null(Match("General - Discord", "discord"));
        Assert.Null(Match("youtube_api.py - notch - Visual Studio Code", "code"));
        Assert.Null(Match("Reddit ads report - Outlook", "olk"));
        Assert.Null(Match("Netflix", "applicationframehost"));
        // A browser whose process is just "browser" still counts.
        Assert.Equal("YouTube", Match("Lofi beats to study to - YouTube - Yandex Browser", "browser"));
    }

    [Fact]
    public void Only_the_presets_switched_on_are_kept_away()
    {
        // With only "x" on, a YouTube tab gives no match, but X still matches a title that carries
        // a tab count and a profile name.
        Assert.Null(DistractionGuard.Match("Lofi beats to study to - YouTube - Google Chrome", "chrome", ["x"], []));
        Assert.Equal("X", DistractionGuard.Match("Home / X and 3 more pages - Personal - Microsoft Edge", "msedge", ["x"], []));
    }

    [Fact]
    public void A_sighting_pauses_only_what_plays_in_its_own_window()
    {
        var study = new Sighting(IntPtr.Zero, "YouTube", "Lofi beats to study to - YouTube - Google Chrome", "chrome");
        // The song must appear in the window's title, and the player id is compared without regard
        // to case.
        Assert.True(study.IsPlaying("Lofi beats to study to", "Chrome"));
        Assert.False(study.IsPlaying("Blinding Lights", "Chrome"));
        Assert.False(study.IsPlaying("Lofi beats to study to", "Spotify.exe"));

        // A store app plays one thing, so its player's id is enough.
        var episode = new Sighting(IntPtr.Zero, "Netflix", "Netflix", "netflix");
        // The song title is missing from the window title, yet the package id naming the app is
        // enough.
        Assert.True(episode.IsPlaying("Episode 3", "4DF9E0F8.Netflix_mcm4njqhnhss8!Netflix.App"));
    }
}
