/*
 * Builds stamp outlines as ordered lists of move, line, quadratic-curve and close segments, with
 * arcs and ellipses flattened into straight lines. SketchPath remembers the last placed point so
 * Arc can continue an open path instead of starting a new subpath. The shape helpers are built
 * from Move, Line and Arc, and each static factory wraps one helper in a fresh path. StampGlyph
 * groups stroke and fill path lists with a line width and optional label settings.
 */
namespace SnapBar.Core;

/// <summary>Drawing primitives in relative stamp space.</summary>
public sealed class SketchPath
{
    public List<Segment> Segments { get; } = new();
    /// <summary>
    /// Last point placed. Close leaves it unchanged, so an Arc added after Close joins the old
    /// point with a line instead of issuing a Move.
    /// </summary>
    private PointD? _current;

    public bool IsEmpty => Segments.Count == 0;

    public void Move(PointD p) { Segments.Add(new MoveTo(p)); _current = p; }
    public void Line(PointD p) { Segments.Add(new LineTo(p)); _current = p; }
    /// <summary>
    /// The stored QuadTo puts the control point before the endpoint, the reverse of this method's
    /// argument order.
    /// </summary>
    public void QuadCurve(PointD to, PointD control) { Segments.Add(new QuadTo(control, to)); _current = to; }
    public void Close() => Segments.Add(new ClosePath());

    /// <summary>Arc approximated by line segments; angles in degrees, clockwise in screen
    /// space (y down) from start to end.</summary>
    public void Arc(PointD center, double radius, double startDegrees, double endDegrees)
    {
        double start = startDegrees * Math.PI / 180.0;
        double end = endDegrees * Math.PI / 180.0;
        // Uses one step per 7.5 degrees (pi/24), with a minimum of two. A 90-degree arc gives 12
        // steps and 13 points, while a zero-length arc still adds three identical points.
        int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / (Math.PI / 24.0)));
        for (int i = 0; i <= steps; i++)
        {
            double a = start + (end - start) * i / steps;
            var p = new PointD(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
            // When the path already has a point, the first arc point is joined to it with a line,
            // so arcs chained after lines form one continuous outline.
            if (i == 0) { if (_current == null) Move(p); else Line(p); }
            else Line(p);
        }
    }

    public void AddRect(RectD r)
    {
        Move(new PointD(r.MinX, r.MinY));
        Line(new PointD(r.MaxX, r.MinY));
        Line(new PointD(r.MaxX, r.MaxY));
        Line(new PointD(r.MinX, r.MaxY));
        Close();
    }

    /// <summary>Ellipse approximated by line segments (closed polyline).</summary>
    public void AddEllipse(RectD r)
    {
        const int n = 64;
        double cx = r.MidX, cy = r.MidY, rx = r.Width / 2.0, ry = r.Height / 2.0;
        // The loop runs through i == n, so the 65th point repeats the first one before Close.
        for (int i = 0; i <= n; i++)
        {
            double a = 2.0 * Math.PI * i / n;
            var p = new PointD(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
            if (i == 0) Move(p);
            else Line(p);
        }
        Close();
    }

    public void AddRoundedRect(RectD r, double cornerRadius)
    {
        // The corner radius is capped at half the shorter side. For example, a 100 by 40 rect with
        // radius 30 uses 20.
        double cr = Math.Min(cornerRadius, Math.Min(r.Width, r.Height) / 2.0);
        Move(new PointD(r.MinX + cr, r.MinY));
        Line(new PointD(r.MaxX - cr, r.MinY));
        // Each arc starts exactly where the previous Line ended, and because _current is set, Arc
        // joins it with a Line rather than a Move.
        Arc(new PointD(r.MaxX - cr, r.MinY + cr), cr, -90, 0);
        Line(new PointD(r.MaxX, r.MaxY - cr));
        Arc(new PointD(r.MaxX - cr, r.MaxY - cr), cr, 0, 90);
        Line(new PointD(r.MinX + cr, r.MaxY));
        Arc(new PointD(r.MinX + cr, r.MaxY - cr), cr, 90, 180);
        Line(new PointD(r.MinX, r.MinY + cr));
        Arc(new PointD(r.MinX + cr, r.MinY + cr), cr, 180, 270);
        Close();
    }

    public static SketchPath Rect(RectD r) { var p = new SketchPath(); p.AddRect(r); return p; }
    public static SketchPath Ellipse(RectD r) { var p = new SketchPath(); p.AddEllipse(r); return p; }
    public static SketchPath RoundedRect(RectD r, double cornerRadius)
    { var p = new SketchPath(); p.AddRoundedRect(r, cornerRadius); return p; }

    public abstract record Segment;
    public sealed record MoveTo(PointD Point) : Segment;
    public sealed record LineTo(PointD Point) : Segment;
    public sealed record QuadTo(PointD Control, PointD Point) : Segment;
    public sealed record ClosePath() : Segment;
}

/// <summary>One stroke-drawn stamp: a stroke path list, optional fill paths, and an optional
/// label.</summary>
public sealed class StampGlyph
{
    public List<SketchPath> Stroke { get; } = new();
    public List<SketchPath> Fill { get; } = new();
    public double LineWidth { get; set; } = 2.0;
    public string? Label { get; set; }
    public double LabelSize { get; set; }
    public PointD LabelCenter { get; set; }
}
