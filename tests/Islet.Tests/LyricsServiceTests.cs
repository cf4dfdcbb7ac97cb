using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public class LyricsServiceTests
{
    /// <summary>SelfTest's sample: metadata, an offset, two stamps on a line, a word stamp, a pause, no hundredths, three digits.</summary>
    const string Sample =
        "[ar:Someone]\n[offset:+500]\n[00:01.50]First line\n[00:04.20][01:10.00]Chorus <00:04.80>word\n[00:07]\n[00:09.123] Last";

    static LyricLine Line(int ms, string text) => new(TimeSpan.FromMilliseconds(ms), text);

    [Fact]
    public void Parse_takes_each_form_of_the_sample_and_orders_by_time()
    {
        // The +500 offset brings every line half a second sooner.
        Assert.Equal(new[]
        {
            Line(1000, "First line"),
            Line(3700, "Chorus word"),
            Line(6500, ""),
            Line(8623, "Last"),
            Line(69500, "Chorus word"),
        }, LyricsService.Parse(Sample));
    }

    [Fact]
    public void IndexAt_is_minus_one_before_the_first_line_then_the_last_line_started()
    {
        var lines = LyricsService.Parse(Sample);
        Assert.Equal(-1, LyricsService.IndexAt(lines, TimeSpan.Zero));
        Assert.Equal(0, LyricsService.IndexAt(lines, TimeSpan.FromSeconds(1)));
        Assert.Equal(1, LyricsService.IndexAt(lines, TimeSpan.FromSeconds(5)));
        Assert.Equal(4, LyricsService.IndexAt(lines, TimeSpan.FromMinutes(2)));
    }

    [Theory]
    [InlineData("Bohemian Rhapsody - Remastered 2011", "Queen", "Spotify", "Bohemian Rhapsody", "Queen")]
    // A video's uploader isn't the artist: in a browser the title's first part is taken for it, elsewhere the title stays whole.
    [InlineData("Queen – Bohemian Rhapsody (Official Video Remastered)", "Classic Rock Vault", "Edge", "Bohemian Rhapsody", "Queen")]
    [InlineData("Queen – Bohemian Rhapsody", "Classic Rock Vault", "Spotify", "Queen – Bohemian Rhapsody", "Classic Rock Vault")]
    [InlineData("Blinding Lights (Official Audio)", "The Weeknd - Topic", "Edge", "Blinding Lights", "The Weeknd")]
    [InlineData("Levitating (feat. DaBaby)", "Dua Lipa", "Spotify", "Levitating", "Dua Lipa")]
    public void Normalise_cleans_titles_for_LRCLIB(string title, string artist, string player, string wantTitle, string wantArtist)
    {
        Assert.Equal((wantTitle, wantArtist), LyricsService.Normalise(title, artist, player));
    }
}
