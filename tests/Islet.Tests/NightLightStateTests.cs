using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public class NightLightStateTests
{
    const long Changed = 1_677_862_392; // 2023-03-03

    /// <summary>
    /// A bluelightreductionstate record as Windows writes it: the header, the change time as a
    /// 7-bit varint after "2A 06", then "2A 2B 0E", the inner record's length and the inner record,
    /// which carries "10 00" after its magic only while night light is on.
    /// </summary>
    static byte[] Record(bool on)
    {
        var time = new List<byte>();
        for (var t = Changed; ; t >>= 7)
        {
            if (t < 0x80) { time.Add((byte)t); break; }
            time.Add((byte)(t & 0x7F | 0x80));
        }
        byte[] inner = [0x43, 0x42, 0x01, 0x00, .. on ? new byte[] { 0x10, 0x00 } : [],
            0xD0, 0x0A, 0x02, 0xC6, 0x14, 0x83, 0xF8, 0xDD, 0x9F, 0x8A, 0xBE, 0xD3, 0xEC, 0x01, 0x00];
        return [0x43, 0x42, 0x01, 0x00, 0x0A, 0x02, 0x01, 0x00, 0x2A, 0x06, .. time,
            0x2A, 0x2B, 0x0E, (byte)inner.Length, .. inner, 0x00, 0x00, 0x00];
    }

    [Fact]
    public void Reads_on_off_and_the_change_time_from_the_record()
    {
        var off = Record(on: false);
        Assert.False(NightLightState.IsOn(off));
        Assert.Equal(Changed, NightLightState.ChangedAt(off));

        var on = Record(on: true);
        Assert.True(NightLightState.IsOn(on));
        Assert.Equal(Changed, NightLightState.ChangedAt(on));
    }

    [Fact]
    public void An_unknown_or_cut_off_record_reads_as_unknown()
    {
        var good = Record(on: true);
        byte[] wrongMagic = [0x44, .. good[1..]];
        byte[] noInner = good[..15];
        byte[] innerCutOff = good[..25];
        byte[] timeNeverEnds = [.. good[..10], 0x80, 0x80, 0x80];

        foreach (var data in new byte[][] { [], wrongMagic, noInner, innerCutOff, timeNeverEnds })
        {
            Assert.Null(NightLightState.IsOn(data));
            Assert.Null(NightLightState.ChangedAt(data));
        }
    }
}
