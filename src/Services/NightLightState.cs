namespace WindowsNotch.Services;

/// <summary>
/// Reads Windows' night light record (the CloudStore "bluelightreductionstate" Data value). The
/// record is "CB\x01\x00", a header, "2A 06" with the last change in Unix seconds as a 7-bit varint,
/// then "2A 2B 0E" with the length of an inner record. The inner record is "CB\x01\x00" followed by
/// "10 00" while night light is on; that pair is absent while it is off. Anything else is an
/// unknown format, and both readers return null for it.
/// </summary>
public static class NightLightState
{
    private static readonly byte[] s_magic = [0x43, 0x42, 0x01, 0x00];

    /// <summary>Whether night light is on, or null when the record is not in the known format.</summary>
    public static bool? IsOn(byte[] data)
    {
        if (!TryRead(data, out _, out var inner, out var innerLength)) return null;
        return innerLength >= s_magic.Length + 2 && data[inner + 4] == 0x10 && data[inner + 5] == 0x00;
    }

    /// <summary>When the record last changed, in Unix seconds, or null when it cannot be read.</summary>
    public static long? ChangedAt(byte[] data) =>
        TryRead(data, out var changedAt, out _, out _) ? changedAt : null;

    private static bool TryRead(byte[] data, out long changedAt, out int inner, out int innerLength)
    {
        changedAt = 0;
        inner = innerLength = 0;
        if (!StartsWith(data, 0, s_magic)) return false;

        // The time field is the first "2A 06" after the magic; the header bytes before it never
        // contain that pair.
        int i = 4;
        while (i + 1 < data.Length && !(data[i] == 0x2A && data[i + 1] == 0x06)) i++;
        i += 2;
        if (!TryVarint(data, ref i, out changedAt)) return false;

        if (!StartsWith(data, i, [0x2A, 0x2B, 0x0E])) return false;
        i += 3;
        if (!TryVarint(data, ref i, out var length) || length > data.Length - i) return false;
        if (length < s_magic.Length || !StartsWith(data, i, s_magic)) return false;

        inner = i;
        innerLength = (int)length;
        return true;
    }

    // Little-endian groups of 7 bits, the high bit set on every byte but the last.
    private static bool TryVarint(byte[] data, ref int at, out long value)
    {
        value = 0;
        for (int i = at, shift = 0; i < data.Length && shift < 63; i++, shift += 7)
        {
            value |= (long)(data[i] & 0x7F) << shift;
            if ((data[i] & 0x80) == 0)
            {
                at = i + 1;
                return true;
            }
        }
        return false;
    }

    private static bool StartsWith(byte[] data, int at, byte[] prefix) =>
        at >= 0 && data.Length - at >= prefix.Length && data.AsSpan(at, prefix.Length).SequenceEqual(prefix);
}
