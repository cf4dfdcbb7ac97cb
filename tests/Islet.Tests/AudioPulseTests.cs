/*
 * Feeds AudioPulse.Analyse synthesized 48 kHz audio: a 120 bpm kick must count about one beat per
 * half second, while a steady bass drone and silence must count almost none.
 */
using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public class AudioPulseTests
{
    const int Rate = 48000;

    /// <summary>The signals SelfTest.Synth describes: a kick every half second, or a steady 70 Hz drone.</summary>
    static float[] Signal(double seconds, bool kicks, bool drone)
    {
        var samples = new float[(int)(Rate * seconds)];
        for (int i = 0; i < samples.Length; i++)
        {
            double time = (double)i / Rate, value = 0;
            if (kicks)
            {
                // The time since the last kick restarts every 0.5 s, so 12 seconds hold 24 kicks.
                double since = time % 0.5;
                // Each kick fades with a 0.11 s time constant, and its frequency term falls from
                // 145 Hz (55 + 90) toward 55 Hz.
                value += 0.8 * Math.Exp(-since / 0.11) * Math.Sin(2 * Math.PI * (55 + 90 * Math.Exp(-since / 0.03)) * since);
            }
            if (drone) value += 0.5 * Math.Sin(2 * Math.PI * 70 * time);
            samples[i] = (float)value;
        }
        return samples;
    }

    [Fact]
    public void Counts_the_kicks_of_a_120_bpm_beat()
    {
        var (beats, _, _) = AudioPulse.Analyse(Signal(12, kicks: true, drone: false), Rate);
        // The 24 kicks counted, give or take two.
        Assert.InRange(beats, 22, 26);
    }

    [Fact]
    public void A_steady_bass_tone_is_no_beat_and_silence_is_none_at_all()
    {
        Assert.InRange(AudioPulse.Analyse(Signal(12, kicks: false, drone: true), Rate).Beats, 0, 2);

        var (beats, bands, bass) = AudioPulse.Analyse(new float[Rate * 4], Rate);
        Assert.Equal(0, beats);
        Assert.All(bands, b => Assert.Equal(0f, b));
        Assert.Equal(0f, bass);
    }
}
