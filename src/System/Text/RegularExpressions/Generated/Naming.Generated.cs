namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.42308")]
    [SkipLocalsInit]
    internal sealed class PidLuidRegex : Regex
    {
        private PidLuidRegex()
        {
            this.pattern = @"pid_(\d+)_luid_(0x[0-9a-fA-F]+_0x[0-9a-fA-F]+)";
            this.roptions = RegexOptions.CultureInvariant;
            ValidateMatchTimeout(RegexStatics.s_defaultTimeout);
            internalMatchTimeout = RegexStatics.s_defaultTimeout;
            this.factory = new RunnerFactory();
            this.capsize = 3;
        }

        internal static readonly PidLuidRegex Instance = new PidLuidRegex();

        private sealed class RunnerFactory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() => new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length)
                    {
                        runtextpos++;

                        if (RegexStatics.s_hasTimeout)
                        {
                            CheckTimeout();
                        }
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 18 && inputSpan.Slice(pos).IndexOfAny(RegexStatics.s_indexOfString_pid__Ordinal) is >= 0 and int i)
                    {
                        runtextpos = pos + i;
                        return true;
                    }
                    runtextpos = inputSpan.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int original_pos = pos;
                    int grouppos0 = 0;
                    int grouppos1 = 0;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                    if (!slice.StartsWith("pid_".AsSpan()))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 4;

                    {
                        slice = inputSpan.Slice(pos);
                        grouppos0 = pos;
                        int digitsIndex = 0;
                        while ((uint)digitsIndex < (uint)slice.Length && char.IsDigit(slice[digitsIndex]))
                        {
                            digitsIndex++;
                        }
                        if (digitsIndex == 0)
                        {
                            UncaptureUntil(0);
                            return false;
                        }
                        slice = slice.Slice(digitsIndex);
                        pos += digitsIndex;
                        Capture(1, grouppos0, pos);
                    }
                    if (!slice.StartsWith("_luid_".AsSpan()))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 6;

                    {
                        slice = inputSpan.Slice(pos);
                        grouppos1 = pos;
                        if (!slice.StartsWith("0x".AsSpan()))
                        {
                            UncaptureUntil(0);
                            return false;
                        }
                        int hexIndex = slice.Slice(2).IndexOfAnyExcept(RegexStatics.s_asciiHexDigits);
                        if (hexIndex < 0)
                        {
                            hexIndex = slice.Length - 2;
                        }
                        if (hexIndex == 0)
                        {
                            UncaptureUntil(0);
                            return false;
                        }
                        slice = slice.Slice(hexIndex);
                        pos += hexIndex;
                        if (!slice.Slice(2).StartsWith("_0x".AsSpan()))
                        {
                            UncaptureUntil(0);
                            return false;
                        }
                        int hexIndex2 = slice.Slice(5).IndexOfAnyExcept(RegexStatics.s_asciiHexDigits);
                        if (hexIndex2 < 0)
                        {
                            hexIndex2 = slice.Length - 5;
                        }
                        if (hexIndex2 == 0)
                        {
                            UncaptureUntil(0);
                            return false;
                        }
                        slice = slice.Slice(hexIndex2);
                        pos += hexIndex2;
                    }
                    pos += 5;
                    slice = inputSpan.Slice(pos);
                    Capture(2, grouppos1, pos);
                    runtextpos = pos;
                    Capture(0, original_pos, pos);
                    return true;
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition){while (Crawlpos() > capturePosition) Uncapture();}
            }
        }
    }
}

namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.42308")]
    internal static class RegexStatics
    {
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan ts ? ts : Regex.InfiniteMatchTimeout;
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
        internal static readonly SearchValues<char> s_asciiHexDigits = SearchValues.Create("0123456789ABCDEFabcdef");
        internal static readonly SearchValues<string> s_indexOfString_pid__Ordinal = SearchValues.Create(["pid_"], StringComparison.Ordinal);
    }
}
