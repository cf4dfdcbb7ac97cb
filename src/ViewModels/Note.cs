/*
 * Represents an editable note whose Text setter stamps the modification time and raises change
 * notices for every property derived from the text. Title and Preview are the first and second
 * non-blank trimmed lines. The time strings are computed against the current clock on each read,
 * so they change only when RefreshTimes or a text edit raises them again.
 */
using System.Globalization;
using WindowsNotch.Infrastructure;

namespace WindowsNotch.ViewModels;

/// <summary>A single note: free text with an identity that persists with the text.</summary>
public sealed class Note : ObservableObject
{
    private string _text;
    private DateTime _modified;

    public Note() : this(Guid.NewGuid(), string.Empty, DateTime.Now, DateTime.Now) { }

    internal Note(Guid id, string text, DateTime created, DateTime modified)
    {
        Id = id;
        _text = text;
        Created = created;
        _modified = modified;
    }

    public Guid Id { get; }
    public DateTime Created { get; }
    public DateTime Modified => _modified;

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as an empty string; setting the same text leaves Modified unchanged
            // and raises nothing.
            if (!Set(ref _text, value ?? string.Empty)) return;
            _modified = DateTime.Now;
            foreach (var n in new[] { nameof(Title), nameof(Preview), nameof(WhenText), nameof(EditedText), nameof(WordsText), nameof(IsEmpty) }) OnPropertyChanged(n);
        }
    }

    public bool IsEmpty => string.IsNullOrWhiteSpace(_text);

    /// <summary>First meaningful line, like titles in notes apps.</summary>
    public string Title => Line(0) is { Length: > 0 } first ? first : "New note";

    /// <summary>Second meaningful line as the preview.</summary>
    public string Preview => Line(1) is { Length: > 0 } second ? second : "No additional text";

    public string WhenText => Relative(_modified);

    public string EditedText => "Edited " + Relative(_modified).ToLower(CultureInfo.CurrentCulture);

    public string WordsText
    {
        get
        {
            // A null separator array splits on whitespace, and empty entries are dropped, so runs
            // of spaces or newlines count as one gap.
            var count = _text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            return count == 1 ? "1 word" : $"{count} words";
        }
    }

    /// <summary>Refreshes timestamps while the note is displayed or being searched.</summary>
    public void RefreshTimes()
    {
        OnPropertyChanged(nameof(WhenText));
        OnPropertyChanged(nameof(EditedText));
    }

    private string Line(int index)
    {
        var lines = _text.Split('\n');
        var seen = 0;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Only non-blank lines advance the count; a line longer than 80 characters is cut to
            // 80 plus an ellipsis.
            if (seen++ == index) return line.Length <= 80 ? line : line[..80] + "…";
        }
        return string.Empty;
    }

    private static string Relative(DateTime t)
    {
        var now = DateTime.Now;
        var span = now - t;
        var culture = CultureInfo.CurrentCulture;
        // Checked in order: under a minute gives "Just now" and 59 minutes 50 seconds gives "59
        // min ago". After that come the time of day for earlier today, then "Yesterday", then the
        // weekday name within a week. Anything older gives a month and day, with the year added
        // only for other years.
        if (span < TimeSpan.FromMinutes(1)) return "Just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (t.Date == now.Date) return t.ToString("t", culture);
        if (t.Date == now.Date.AddDays(-1)) return "Yesterday";
        if (span < TimeSpan.FromDays(7)) return t.ToString("dddd", culture);
        return t.ToString(t.Year == now.Year ? "MMM d" : "MMM d, yyyy", culture);
    }
}
