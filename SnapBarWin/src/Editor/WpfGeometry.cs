using System.Windows;
using System.Windows.Media;
using SnapBar.Core;

namespace SnapBar.Win.Editor;

/// <summary>
/// Turns the core's image-space geometry into WPF rectangles, geometries and brushes. Everything
/// returned is frozen, so it can be cached and drawn from any thread.
/// </summary>
public static class WpfGeometry
{
    /// <summary>Built from its corners, so a negative size comes out normalized.</summary>
    public static Rect ToWpf(RectD rect) => new(new Point(rect.MinX, rect.MinY), new Point(rect.MaxX, rect.MaxY));

    private static Point ToWpf(PointD point) => new(point.X, point.Y);

    /// <summary>
    /// One figure per MoveTo; ClosePath closes the figure it ends. Segments before the first
    /// MoveTo have no figure to join and are skipped.
    /// </summary>
    public static Geometry ToGeometry(SketchPath path, bool filled)
    {
        var geometry = new PathGeometry();
        PathFigure? figure = null;
        foreach (var segment in path.Segments)
        {
            switch (segment)
            {
                case SketchPath.MoveTo move:
                    figure = new PathFigure { StartPoint = ToWpf(move.Point), IsFilled = filled };
                    geometry.Figures.Add(figure);
                    break;
                case SketchPath.LineTo line:
                    figure?.Segments.Add(new LineSegment(ToWpf(line.Point), true));
                    break;
                case SketchPath.QuadTo quad:
                    figure?.Segments.Add(new QuadraticBezierSegment(ToWpf(quad.Control), ToWpf(quad.Point), true));
                    break;
                case SketchPath.ClosePath when figure != null:
                    figure.IsClosed = true;
                    break;
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>A brush from "RRGGBB", at the given opacity.</summary>
    public static SolidColorBrush BrushFromHex(string hex, double opacity = 1)
    {
        var rgb = Convert.ToInt32(hex, 16);
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }
}
