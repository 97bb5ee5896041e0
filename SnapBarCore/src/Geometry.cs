/*
 * Immutable value types for image-pixel points and sizes, compared by value as record structs.
 * PointD adds vector addition, subtraction and the Euclidean distance that hit testing and
 * projection rely on.
 */
using System.Text.Json.Serialization;

namespace SnapBar.Core;

/// <summary>A 2-D point in image pixels.</summary>
public readonly record struct PointD(double X, double Y)
{
    public static readonly PointD Zero = new(0, 0);
    public static PointD operator +(PointD a, PointD b) => new(a.X + b.X, a.Y + b.Y);
    public static PointD operator -(PointD a, PointD b) => new(a.X - b.X, a.Y - b.Y);
    public double DistanceTo(PointD other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}

/// <summary>A 2-D size in image pixels.</summary>
public readonly record struct SizeD(double Width, double Height)
{
    public static readonly SizeD Zero = new(0, 0);
}
