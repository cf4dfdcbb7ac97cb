/*
 * Holds per-press pointer state for the window and gives the IntroLook record struct field-wise
 * equality and a ten-value deconstruction. A PressState is built from a start point, an offset and
 * a start time, and its settable members are then updated while the press goes on. IntroLook
 * exposes ten doubles through Equals and Deconstruct.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using static WindowsNotch.Interop.Native;
using Point = System.Windows.Point;

namespace WindowsNotch;

public partial class IslandWindow : Window
{
    sealed class PressState(POINT start, Vector startOffset, DateTime started)
    {
        public POINT Start { get; } = start;
        public Vector StartOffset { get; } = startOffset;
        public DateTime Started { get; } = started;
        public bool Lifted { get; set; }
        /// <summary>
        /// Last starts equal to Start, so until it is set the two hold the same point.
        /// </summary>
        public POINT Last { get; set; } = start;
        public DateTime? PinnedSince { get; set; }
        public double PulledPastTop { get; set; }
        /// <summary>
        /// Samples starts empty and belongs to this press alone, and each entry pairs a time with a
        /// position.
        /// </summary>
        public List<(DateTime At, Point Position)> Samples { get; } = [];
    }

    readonly partial record struct IntroLook : IEquatable<IntroLook>
    {
        /// <summary>
        /// Compares all ten doubles with double.Equals, so NaN matches NaN, unlike the == operator.
        /// </summary>
        public bool Equals(IntroLook other) =>
            EqualityComparer<double>.Default.Equals(Root, other.Root)
            && EqualityComparer<double>.Default.Equals(Body, other.Body)
            && EqualityComparer<double>.Default.Equals(Light, other.Light)
            && EqualityComparer<double>.Default.Equals(Rim, other.Rim)
            && EqualityComparer<double>.Default.Equals(Bloom, other.Bloom)
            && EqualityComparer<double>.Default.Equals(Trace, other.Trace)
            && EqualityComparer<double>.Default.Equals(Spin, other.Spin)
            && EqualityComparer<double>.Default.Equals(Floor, other.Floor)
            && EqualityComparer<double>.Default.Equals(Settle, other.Settle)
            && EqualityComparer<double>.Default.Equals(Ring, other.Ring);

        /// <summary>
        /// Parameter order fixes positional deconstruction: the first variable receives Root and
        /// the tenth receives Ring.
        /// </summary>
        public void Deconstruct(out double Root, out double Body, out double Light, out double Rim,
            out double Bloom, out double Trace, out double Spin, out double Floor, out double Settle, out double Ring)
        {
            Root = this.Root;
            Body = this.Body;
            Light = this.Light;
            Rim = this.Rim;
            Bloom = this.Bloom;
            Trace = this.Trace;
            Spin = this.Spin;
            Floor = this.Floor;
            Settle = this.Settle;
            Ring = this.Ring;
        }
    }
}
