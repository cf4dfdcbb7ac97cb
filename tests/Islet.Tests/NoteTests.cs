/*
 * Checks how a Note derives its display text from Text: a title and preview from the first two
 * non-blank lines, a word count, and a relative edit time. It also checks that assigning identical
 * text leaves Modified alone and raises no PropertyChanged.
 */
using WindowsNotch.ViewModels;

namespace WindowsNotch.Tests;

public class NoteTests
{
    [Fact]
    public void Title_and_preview_are_the_first_two_non_blank_lines_cut_at_80()
    {
        var long90 = new string('x', 90);
        // The leading newline and the spaces around "Shopping" are trimmed, and the blank CRLF
        // lines are skipped, so the 90 x's become the preview: 80 characters plus an ellipsis.
        var note = new Note { Text = "\n  Shopping  \r\n\r\n" + long90 + "\nthird" };
        Assert.Equal("Shopping", note.Title);
        Assert.Equal(new string('x', 80) + "…", note.Preview);

        // With no non-blank line, title and preview fall back to fixed wording and the note counts
        // as empty.
        var blank = new Note { Text = "   \n" };
        Assert.Equal("New note", blank.Title);
        Assert.Equal("No additional text", blank.Preview);
        Assert.True(blank.IsEmpty);
    }

    [Fact]
    public void Words_are_counted_across_any_whitespace()
    {
        Assert.Equal("1 word", new Note { Text = "  hello \n" }.WordsText);
        Assert.Equal("3 words", new Note { Text = "one\ttwo\n\nthree" }.WordsText);
        // A fresh Note has no words and still takes the plural.
        Assert.Equal("0 words", new Note().WordsText);
    }

    [Fact]
    public void Setting_the_same_text_does_not_move_the_edit_time()
    {
        var edited = DateTime.Now.AddDays(-3);
        var note = new Note(Guid.NewGuid(), "same", edited, edited);
        var raised = new List<string?>();
        note.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        note.Text = "same";
        Assert.Equal(edited, note.Modified);
        Assert.Empty(raised);

        // Null is stored as the empty string, which differs from "same", so Modified moves and
        // Title is among the raised names.
        note.Text = null!;
        Assert.Equal("", note.Text);
        Assert.NotEqual(edited, note.Modified);
        Assert.Contains(nameof(Note.Title), raised);
    }

    [Fact]
    public void Relative_times_step_from_minutes_to_days_to_dates()
    {
        var now = DateTime.Now;
        string When(DateTime t) => new Note(Guid.NewGuid(), "x", t, t).WhenText;

        Assert.Equal("Just now", When(now.AddSeconds(-20)));
        Assert.Equal("Just now", When(now.AddMinutes(5)));
        // Less than ten minutes into the day, five minutes back may fall on yesterday, so this
        // check is skipped then.
        if (now.TimeOfDay > TimeSpan.FromMinutes(10))
            Assert.Equal("5 min ago", When(now.AddMinutes(-5).AddSeconds(-10)));
        Assert.Equal("Yesterday", When(now.Date.AddDays(-1).AddHours(1)));
        Assert.Equal(now.Date.AddDays(-3).ToString("dddd"), When(now.Date.AddDays(-3).AddHours(1)));
        // Two years back is never within the week, so the date is shown with its year.
        var old = new DateTime(now.Year - 2, 3, 4, 10, 0, 0);
        Assert.Equal(old.ToString("MMM d, yyyy"), When(old));
    }
}
