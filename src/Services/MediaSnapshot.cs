using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WindowsNotch.Services;

/// <summary>
/// Immutable snapshot of one playback state; Position is only accurate at PositionTakenAt, so
/// readers should use LivePosition while playing.
/// </summary>
public sealed record MediaSnapshot(
    string Title,
    string Artist,
    string AppName,
    bool IsPlaying,
    bool CanPlayPause,
    bool CanGoNext,
    bool CanGoPrevious,
    bool CanSeek,
    TimeSpan Position,
    TimeSpan Duration,
    DateTimeOffset PositionTakenAt,
    BitmapSource? Art,
    Color Accent,
    bool CanShuffle = false,
    bool IsShuffle = false,
    bool CanRepeat = false,
    int RepeatMode = 0,
    string SourceAppId = "")
{
    public TimeSpan LivePosition
    {
        get
        {
            // An unknown or zero duration reports zero rather than an extrapolated position.
            if (Duration <= TimeSpan.Zero) return TimeSpan.Zero;
            var pos = Position;
            if (IsPlaying)
            {
                var elapsed = DateTimeOffset.Now - PositionTakenAt;
                // Clamp: a backwards clock step yields a negative elapsed time, and a
                // stale timestamp can jump forward by hours.
                if (elapsed > TimeSpan.Zero && elapsed < TimeSpan.FromHours(6))
                    pos += elapsed;
            }
            // Result always lies within 0..Duration, e.g. Position 3:50 plus 20s elapsed on a 4:00
            // track returns 4:00.
            if (pos < TimeSpan.Zero) return TimeSpan.Zero;
            if (pos > Duration) return Duration;
            return pos;
        }
    }

    // Identity of the track, regardless of playback/navigation state.
    public string TrackKey => $"{AppName}|{Title}|{Artist}";
}
