using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WindowsNotch.Views;

// Two stacked lines that trade places, like Apple Music: the new line rises out from below while
// the old one dips and fades behind it. The outgoing slide runs concave (EaseIn) and the entrance
// runs overshooting (the settle back to rest), so the pair never read as the same curve mirrored.
public partial class LyricsView : UserControl
{
    private TextBlock _current;
    /// <summary>
    /// Starts on the note glyph shown as a status, matching what an empty lyric line would produce.
    /// </summary>
    private string _shown = "♪";
    private bool _shownIsStatus;

    public LyricsView()
    {
        InitializeComponent();
        _current = LineA;
    }

    // An empty line renders the note glyph as a status.
    public void ShowLine(string text, bool animate) => Show(text.Length == 0 ? "♪" : text, text.Length == 0, animate);

    public void ShowStatus(string text, bool animate = true) => Show(text, isStatus: true, animate);

    private void Show(string text, bool isStatus, bool animate)
    {
        // A repeat of the same text and status is ignored, so polling the same lyric never
        // restarts the animation.
        if (text == _shown && isStatus == _shownIsStatus)
        {
            return;
        }

        _shown = text;
        _shownIsStatus = isStatus;
        var outgoing = _current;
        // The two TextBlocks alternate; the one not currently shown receives the new text.
        var incoming = ReferenceEquals(_current, LineA) ? LineB : LineA;
        _current = incoming;
        incoming.Text = text;

        // Status rows read as a quiet secondary line; real lyrics are the row's anchor.
        incoming.Foreground = (Brush)FindResource(isStatus ? "SecondaryText" : "PrimaryText");
        incoming.FontWeight = isStatus ? FontWeights.Medium : FontWeights.SemiBold;

        // Casts assume each line's RenderTransform is a TranslateTransform set up elsewhere;
        // anything else throws here.
        var inMove = (TranslateTransform)incoming.RenderTransform;
        var outMove = (TranslateTransform)outgoing.RenderTransform;

        // Non-animated path must release running animations first, or their held values would
        // override the plain assignments below.
        if (!animate)
        {
            Stop(incoming, inMove);
            Stop(outgoing, outMove);
            incoming.Opacity = 1;
            inMove.Y = 0;
            outgoing.Opacity = 0;
            // Cleared text keeps the hidden line from contributing stale content.
            outgoing.Text = string.Empty;
            return;
        }

        // Outgoing rises off the top AND fades - Apple Music's scroll-off pattern. Fading it early
        // let the new line arriving from below overlap it and read as "both lines on screen
        // during the change." EaseIn keeps it slow at the seam, so the straggler never pops out.
        var exitEase = new CubicEase { EasingMode = EasingMode.EaseIn };
        outMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-9, TimeSpan.FromMilliseconds(220)) { EasingFunction = exitEase });

        // Fade (170ms) ends before the 220ms slide, so the outgoing line is gone before the
        // incoming one, delayed by 60ms, has climbed far.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(170));
        fade.Completed += (_, _) =>
        {
            // Quick successive changes mean the displaced line may already be the current one
            // again; only clear lines we actually no longer show.
            if (!ReferenceEquals(_current, outgoing))
            {
                outgoing.Text = string.Empty;
            }
        };
        outgoing.BeginAnimation(OpacityProperty, fade);

        // Incoming rises from below after a 60ms delay, easing out with a touch of overshoot
        // (the offset is small so it stays legible).
        var start = TimeSpan.FromMilliseconds(60);
        // Starts 11px below and ends at rest; with the 60ms delay the entrance ends at 440ms.
        var rise = new DoubleAnimation(11, 0, TimeSpan.FromMilliseconds(380)) { BeginTime = start };
        rise.EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 };
        inMove.BeginAnimation(TranslateTransform.YProperty, rise);
        incoming.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
            {
                BeginTime = start,
                EasingFunction = exitEase,
            });
    }

    // Clear both the opacity and the move for a displaced line. Animating one property on an
    // element doesn't free the other, so they're released independently.
    private static void Stop(TextBlock block, TranslateTransform move)
    {
        block.BeginAnimation(OpacityProperty, null);
        move.BeginAnimation(TranslateTransform.YProperty, null);
    }

    // Freeze the bars on their static shape so a snapshot shows one settled composition.
    public void FreezeForSnapshot() => Bars.ShowStaticShape();

    public double MeasureContentWidth()
    {
        var size = new Size(double.PositiveInfinity, double.PositiveInfinity);
        // Only the shown line is measured, so the width follows the current lyric rather than the
        // one fading out.
        _current.Measure(size);
        Bars.Measure(size);
        // Width sums the art box, the line host margins around the current text, and the bars with
        // their right margin; margins not listed here are not counted.
        return ArtBox.Margin.Left + ArtBox.Width
            + LineHost.Margin.Left + _current.DesiredSize.Width + LineHost.Margin.Right
            + Bars.DesiredSize.Width + Bars.Margin.Right;
    }
}
