/*
 * Immutable rectangle value with edge and centre values derived from origin and size, plus helpers
 * that build, move, shrink, test and clip rectangles; each helper returns a new value.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnapBar.Core {
// MARK: - Geometry

/// <summary>
/// Axis-aligned rectangle in image coordinates (equivalent to CoreGraphics CGRect).
/// Stored as X/Y/Width/Height with MinX/MinY/MaxX/MaxY computed from those.
/// </summary>
public readonly record struct RectD(double X, double Y, double Width, double Height) {
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2.0;
    public double MidY => Y + Height / 2.0;
    public PointD Origin => new PointD(X, Y);
    public SizeD Size => new SizeD(Width, Height);

    public static readonly RectD Zero = new RectD(0, 0, 0, 0);

    /// <summary>
    /// Width and height are right − left and bottom − top, so they come out negative if the edges
    /// are reversed; FromPoints sorts the edges first.
    /// </summary>
    public static RectD FromLTRB(double left, double top, double right, double bottom) =>
        new RectD(left, top, right - left, bottom - top);

    /// <summary>Rectangle spanning between two points, normalized (positive size).</summary>
    public static RectD FromPoints(PointD a, PointD b) => FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                                                    Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    /// <summary>
    /// Positive dx and dy shrink the rectangle from both sides: (0,0,10,10) inset by 2,2 gives
    /// (2,2,6,6); negative values grow it.
    /// </summary>
    public RectD InsetBy(double dx, double dy) => new RectD(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);

    public RectD OffsetBy(double dx, double dy) => new RectD(X + dx, Y + dy, Width, Height);

    /// <summary>
    /// Edges count as inside, so a point lying exactly on MaxX or MaxY is contained.
    /// </summary>
    public bool Contains(PointD p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

    /// <summary>
    /// The comparisons are strict, so rectangles that only touch along an edge do not intersect.
    /// </summary>
    public bool Intersects(RectD other) =>
        MinX < other.MaxX && other.MinX < MaxX && MinY < other.MaxY && other.MinY < MaxY;

    /// <summary>
    /// (0,0,10,10) with (5,5,10,10) gives (5,5,5,5); disjoint or edge-touching rectangles give
    /// Zero.
    /// </summary>
    public RectD Intersection(RectD other) {
        var left = Math.Max(MinX, other.MinX);
        var top = Math.Max(MinY, other.MinY);
        var right = Math.Min(MaxX, other.MaxX);
        var bottom = Math.Min(MaxY, other.MaxY);
        if (right <= left || bottom <= top) return Zero;
        return FromLTRB(left, top, right, bottom);
    }

    /// <summary>Snap outward to the nearest whole pixels (pixel-exact output).</summary>
    public RectD Integral() {
        // X 1.2 with Width 3.5 ends at 4.7, so the result spans 1 to 5, a width of 4.
        var mx = Math.Floor(MinX);
        var my = Math.Floor(MinY);
        return FromLTRB(mx, my, Math.Ceiling(MaxX), Math.Ceiling(MaxY));
    }
}

}
