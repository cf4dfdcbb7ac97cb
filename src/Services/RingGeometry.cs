using System.Windows;
using System.Windows.Media;

namespace WindowsNotch.Services;

/// <summary>
/// Outlines of the island drawn only part of the way round: the focus timer's ring and the
/// intro's trace running along the rim.
/// </summary>
public static class RingGeometry
{
    /// <summary>How far the cut outline's straight pieces may stray from the true curve, in DIPs: well under what shows.</summary>
    private const double Tolerance = 0.05;

    /// <summary>
    /// A rounded rectangle, the island's pill outline, drawn for <paramref name="fraction"/> of its
    /// length from the middle of the top edge, clockwise; the whole closed outline at 1.
    /// </summary>
    public static Geometry Outline(double left, double top, double w, double h, double r, double fraction)
    {
        if (fraction <= 0) return Geometry.Empty;
        double right = left + w, bottom = top + h, middle = left + w / 2;
        var figure = new PathFigure(new Point(middle, top),
        [
            Line(right - r, top), Arc(right, top + r, r, SweepDirection.Clockwise),
            Line(right, bottom - r), Arc(right - r, bottom, r, SweepDirection.Clockwise),
            Line(left + r, bottom), Arc(left, bottom - r, r, SweepDirection.Clockwise),
            Line(left, top + r), Arc(left + r, top, r, SweepDirection.Clockwise),
            Line(middle, top),
        ], fraction >= 1) { IsFilled = false };
        return Frozen(new PathGeometry([Part(figure, fraction)]));
    }

    /// <summary>
    /// The rim as BuildShape draws it, unfurled from the top down both sides at once until the two
    /// ends meet in the middle of the bottom at <paramref name="fraction"/> 1. With ears the rim
    /// starts at their tips and is open along the top; without, it is the rounded pill.
    /// </summary>
    /// <param name="ear">The ears' size, which is also where the body starts across.</param>
    /// <param name="top">Where the body's top edge is.</param>
    /// <param name="bounds">
    /// The box the whole rim is drawn in. The trace spans it at every length, so a brush shared
    /// with the rim, which is stretched over the shape's bounds, lands on it the same way.
    /// </param>
    public static Geometry Unfurl(double ear, double top, double w, double h, double r, double fraction, Rect bounds)
    {
        if (fraction <= 0) return Geometry.Empty;
        double left = ear, right = ear + w, bottom = top + h, middle = ear + w / 2;
        PathFigure leftHalf, rightHalf;
        if (ear > 0.05)
        {
            leftHalf = new PathFigure(new Point(0, top),
            [
                Quad(left, top, left, top + ear), Line(left, bottom - r),
                Arc(left + r, bottom, r, SweepDirection.Counterclockwise), Line(middle, bottom),
            ], false) { IsFilled = false };
            rightHalf = new PathFigure(new Point(right + ear, top),
            [
                Quad(right, top, right, top + ear), Line(right, bottom - r),
                Arc(right - r, bottom, r, SweepDirection.Clockwise), Line(middle, bottom),
            ], false) { IsFilled = false };
        }
        else
        {
            leftHalf = new PathFigure(new Point(middle, top),
            [
                Line(left + r, top), Arc(left, top + r, r, SweepDirection.Counterclockwise),
                Line(left, bottom - r), Arc(left + r, bottom, r, SweepDirection.Counterclockwise),
                Line(middle, bottom),
            ], false) { IsFilled = false };
            rightHalf = new PathFigure(new Point(middle, top),
            [
                Line(right - r, top), Arc(right, top + r, r, SweepDirection.Clockwise),
                Line(right, bottom - r), Arc(right - r, bottom, r, SweepDirection.Clockwise),
                Line(middle, bottom),
            ], false) { IsFilled = false };
        }

        var geometry = new PathGeometry([Part(leftHalf, fraction), Part(rightHalf, fraction)]);
        if (!bounds.IsEmpty)
        {
            // An unstroked diagonal encloses nothing and draws nothing; it only stretches the
            // geometry's bounds over the box.
            geometry.Figures.Add(new PathFigure(bounds.TopLeft, [new LineSegment(bounds.BottomRight, false)], false));
        }
        return Frozen(geometry);
    }

    /// <summary>The start of a figure, <paramref name="fraction"/> of its length long, as straight pieces; the figure itself from 1 on.</summary>
    private static PathFigure Part(PathFigure figure, double fraction)
    {
        if (fraction >= 1) return figure;

        var flat = new PathGeometry([figure]).GetFlattenedPathGeometry(Tolerance, ToleranceType.Absolute);
        var points = new List<Point>();
        foreach (var piece in flat.Figures)
        {
            points.Add(piece.StartPoint);
            foreach (var segment in piece.Segments)
            {
                if (segment is PolyLineSegment poly) points.AddRange(poly.Points);
                else if (segment is LineSegment line) points.Add(line.Point);
            }
        }

        double length = 0;
        for (int i = 1; i < points.Count; i++) length += (points[i] - points[i - 1]).Length;
        double left = length * fraction;
        var part = new List<Point>();
        for (int i = 1; i < points.Count && left > 0; i++)
        {
            var step = points[i] - points[i - 1];
            // The last piece is cut where the length runs out.
            part.Add(step.Length <= left ? points[i] : points[i - 1] + step * (left / step.Length));
            left -= step.Length;
        }
        return new PathFigure(points[0], [new PolyLineSegment(part, true)], false) { IsFilled = false };
    }

    private static LineSegment Line(double x, double y) => new(new Point(x, y), true);

    private static ArcSegment Arc(double x, double y, double r, SweepDirection direction) =>
        new(new Point(x, y), new Size(r, r), 0, false, direction, true);

    private static QuadraticBezierSegment Quad(double cx, double cy, double x, double y) =>
        new(new Point(cx, cy), new Point(x, y), true);

    private static Geometry Frozen(Geometry geometry)
    {
        // The ring and the trace are rebuilt on most frames they change on and never edited.
        geometry.Freeze();
        return geometry;
    }
}
