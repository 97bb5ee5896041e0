/*
 * Builds drawable paths and answers geometric questions for annotations: bounds, selection
 * handles, hit tests and nearest-segment lookup. Coordinates are stored in image pixels. Path and
 * ArrowHead multiply points by a caller-supplied scale, while Bounds, AnchorPoints and HitTest
 * work in unscaled pixels. Rotation always pivots on the center of Bounds: AnchorPoints rotates
 * handles forward, and HitTest rotates the probe point backward through ToObjectSpace, so each
 * per-tool test sees an unrotated shape. TextMeasurer is shared static state that Bounds reads for
 * text annotations.
 */
namespace SnapBar.Core;

/// <summary>
/// Hit testing and geometry for annotations, in image-pixel coordinates. Hit testing is done in
/// the shape's own un-rotated space (the point is rotated into it) so selection works on the
/// shape rather than its padded rotated box.
/// </summary>
public static class AnnotationGeometry
{
    // Approximate text measurement; settable so a real text-extent implementation can be used.
    public static Func<Annotation, SizeD> TextMeasurer { get; set; } =
        a => new SizeD(Math.Max(1, a.Text.Length) * a.FontSize * 0.6, a.FontSize * 1.2);

    /// <summary>Build the path for an annotation, reproducing the per-tool stroke building.</summary>
    public static SketchPath Path(Annotation annotation, double scale)
    {
        var path = new SketchPath();
        // Point-based tools draw from these scaled points; Rectangle and Ellipse ignore them and
        // scale annotation.Rect through ScaledRect instead.
        var pts = annotation.Points.Select(p => new PointD(p.X * scale, p.Y * scale)).ToList();

        switch (annotation.Tool)
        {
            case EditorTool.Pen:
            case EditorTool.Highlighter:
                // Pen and Highlighter return their own smoothed path, so the local path is left
                // unused for them.
                return SmoothPath(pts);

            case EditorTool.Line:
                if (pts.Count < 2) return path;
                path.Move(pts[0]);
                foreach (var p in pts.Skip(1)) path.Line(p);
                break;

            case EditorTool.Arrow:
            {
                if (pts.Count < 2) return path;

                // Pull the shaft's end back so the thick stroke stops at the arrowhead's base
                // instead of overlapping it and bulging out.
                var tip = pts[^1];
                var reference = pts[^2];
                var ddx = tip.X - reference.X;
                var ddy = tip.Y - reference.Y;
                var ddist = Math.Sqrt(ddx * ddx + ddy * ddy);
                // If the last segment is 0.5 scaled pixels or shorter, the whole shaft is empty;
                // ArrowHead, by contrast, only gives up on an exactly zero-length direction.
                if (ddist <= 0.5) return path;

                var head = HeadLength(annotation, scale);
                // Example with Width 2, HeadScale 1 and scale 1: head = 14, so a 100 px final
                // segment gets an inset of min(10.5, 60) = 10.5 px. A 10 px segment gets min(10.5,
                // 6) = 6, so the inset never eats more than 60% of the last segment.
                var inset = Math.Min(head * 0.75, ddist * 0.6);
                var shaftEnd = new PointD(tip.X - inset * ddx / ddist, tip.Y - inset * ddy / ddist);

                path.Move(pts[0]);
                // Interior points are kept as they are; only the final point is replaced by the
                // pulled-back shaftEnd.
                for (var i = 1; i < pts.Count - 1; i++) path.Line(pts[i]);
                path.Line(shaftEnd);
                break;
            }

            case EditorTool.Rectangle:
                path.AddRect(ScaledRect(annotation, scale));
                break;

            case EditorTool.Ellipse:
                path.AddEllipse(ScaledRect(annotation, scale));
                break;

            case EditorTool.Polygon:
            case EditorTool.Image:
                // Polygon and Image outlines are closed back to the first point. A single point
                // gives only a move followed by a close.
                if (pts.Count == 0) return path;
                path.Move(pts[0]);
                foreach (var p in pts.Skip(1)) path.Line(p);
                path.Close();
                break;
        }

        return path;
    }

    // Quadratic Bézier smoothing through the midpoints of the sampled points.
    private static SketchPath SmoothPath(List<PointD> pts)
    {
        var path = new SketchPath();
        if (pts.Count == 0) return path;
        path.Move(pts[0]);
        // A single sample still yields a move plus a zero-length line to the same point rather
        // than an empty path.
        if (pts.Count == 1)
        {
            path.Line(pts[0]);
            return path;
        }
        // Two samples have no midpoints worth curving through, so they are joined with a straight
        // line.
        if (pts.Count == 2)
        {
            path.Line(pts[1]);
            return path;
        }

        // Each step passes the midpoint of the previous and current sample as the curve target and
        // the previous sample as the second argument. For samples A, B, C this gives curves ending
        // at mid(A,B) and mid(B,C), and then a final straight line from there to C.
        var prev = pts[0];
        foreach (var p in pts.Skip(1))
        {
            var mid = new PointD((prev.X + p.X) / 2, (prev.Y + p.Y) / 2);
            path.QuadCurve(mid, prev);
            prev = p;
        }
        path.Line(prev);
        return path;
    }

    /// <summary>
    /// Grows linearly with stroke width, HeadScale and scale. For example, Width 2, HeadScale 1 and
    /// scale 1 give (6 + 8) = 14, and scale 2 gives 28.
    /// </summary>
    public static double HeadLength(Annotation annotation, double scale) =>
        (annotation.Width * 3 + 8) * annotation.HeadScale * scale;

    /// <summary>
    /// Unscaled, and never below 6 px: Width 1 gives 6, Width 3 gives 12.
    /// </summary>
    public static double DotRadius(Annotation annotation) => Math.Max(6, annotation.Width * 4);

    /// <summary>Outer radius of a stamp/dot/check badge (stamps are a little larger).</summary>
    public static double BadgeRadius(Annotation annotation) =>
        annotation.Tool == EditorTool.Stamp && annotation.Stamp != StampType.NumberCircle
            ? DotRadius(annotation) * 1.3
            : DotRadius(annotation);

    /// <summary>
    /// Builds a triangle whose tip is annotation.End. Its two wings lie 30° either side of the
    /// direction from the second-to-last point, each HeadLength long. It is empty for fewer than
    /// two points or for a zero-length direction.
    /// </summary>
    public static SketchPath ArrowHead(Annotation annotation, double scale)
    {
        var path = new SketchPath();
        if (annotation.Points.Count < 2) return path;
        var count = annotation.Points.Count;
        var start = new PointD(annotation.Points[count - 2].X * scale, annotation.Points[count - 2].Y * scale);
        var end = new PointD(annotation.End.X * scale, annotation.End.Y * scale);

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        if (dx == 0 && dy == 0) return path;

        var angle = Math.Atan2(dy, dx);
        var head = HeadLength(annotation, scale);
        const double wing = Math.PI * 30 / 180;
        // The wings are placed by stepping back from the tip along the direction angle offset by
        // ±30°.
        var left = new PointD(end.X - head * Math.Cos(angle - wing), end.Y - head * Math.Sin(angle - wing));
        var right = new PointD(end.X - head * Math.Cos(angle + wing), end.Y - head * Math.Sin(angle + wing));

        path.Move(end);
        path.Line(left);
        path.Line(right);
        path.Close();
        return path;
    }

    public static RectD ScaledRect(Annotation annotation, double scale)
    {
        var r = annotation.Rect;
        return new RectD(r.X * scale, r.Y * scale, r.Width * scale, r.Height * scale);
    }

    /// <summary>
    /// The highlighter stroke is four times the nominal width. HitTest's Width * 2 allowance for
    /// highlighters is therefore half of this stroke, in unscaled pixels.
    /// </summary>
    public static double StrokeWidth(Annotation annotation, double scale) =>
        annotation.Tool == EditorTool.Highlighter ? annotation.Width * 4 * scale : annotation.Width * scale;

    /// <summary>Highlighter caps butt so overlapping segments union into one mark.</summary>
    public static bool UsesButtCap(Annotation annotation) => annotation.Tool == EditorTool.Highlighter;

    /// <summary>
    /// With the default TextMeasurer, "Hi" at FontSize 20 measures 2 × 20 × 0.6 = 24 wide and 24
    /// tall. Empty text is measured as one character wide.
    /// </summary>
    public static SizeD TextSize(Annotation annotation) => TextMeasurer(annotation);

    /// <summary>
    /// Returns the unscaled, unrotated box. Text is anchored at Start as its top-left corner, and
    /// badges are centered on Start. Point-based tools use the min/max of their points, which
    /// excludes stroke width, and every other tool uses Rect.
    /// </summary>
    public static RectD Bounds(Annotation annotation)
    {
        switch (annotation.Tool)
        {
            case EditorTool.Text:
            {
                var size = TextSize(annotation);
                return new RectD(annotation.Start.X, annotation.Start.Y, size.Width, size.Height);
            }

            case EditorTool.Stamp:
            case EditorTool.Dot:
            case EditorTool.Check:
            {
                var radius = BadgeRadius(annotation);
                return new RectD(annotation.Start.X - radius, annotation.Start.Y - radius, radius * 2, radius * 2);
            }

            case EditorTool.Pen:
            case EditorTool.Highlighter:
            case EditorTool.Line:
            case EditorTool.Arrow:
            case EditorTool.Polygon:
            case EditorTool.Image:
            {
                // With no points, the bounds collapse to RectD.Zero, which also makes the rotation
                // pivot sit at that rect's center.
                if (annotation.Points.Count == 0) return RectD.Zero;
                var minX = annotation.Points[0].X;
                var minY = annotation.Points[0].Y;
                var maxX = minX;
                var maxY = minY;
                foreach (var p in annotation.Points)
                {
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                }
                return RectD.FromLTRB(minX, minY, maxX, maxY);
            }

            default:
                return annotation.Rect;
        }
    }

    /// <summary>
    /// Angles are in radians, as Math.Cos requires. For example, rotating (2, 0) about (0, 0) by
    /// π/2 gives approximately (0, 2). A zero angle returns the input point exactly, with no
    /// floating-point drift.
    /// </summary>
    public static PointD Rotate(PointD p, double angle, PointD about)
    {
        if (angle == 0) return p;
        var dx = p.X - about.X;
        var dy = p.Y - about.Y;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new PointD(about.X + dx * c - dy * s, about.Y + dx * s + dy * c);
    }

    /// <summary>
    /// Same rotation as Rotate but with no pivot, for offsets such as drag deltas.
    /// </summary>
    public static SizeD RotateVector(SizeD v, double angle)
    {
        if (angle == 0) return v;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new SizeD(v.Width * c - v.Height * s, v.Width * s + v.Height * c);
    }

    /// <summary>Map a canvas-space point into an annotation's un-rotated path space.</summary>
    public static PointD ToObjectSpace(PointD point, Annotation annotation)
    {
        // Uses the same Bounds center as AnchorPoints, so rotating by -Rotation here exactly
        // undoes the forward rotation applied to the handles.
        if (annotation.Rotation == 0) return point;
        var b = Bounds(annotation);
        return Rotate(point, -annotation.Rotation, new PointD(b.MidX, b.MidY));
    }

    /// <summary>Anchor points in the annotation's rotated space, for selection handles.</summary>
    public static List<PointD> AnchorPoints(Annotation annotation)
    {
        var points = RawAnchorPoints(annotation);
        if (annotation.Rotation == 0) return points;
        var b = Bounds(annotation);
        var center = new PointD(b.MidX, b.MidY);
        return points.Select(p => Rotate(p, annotation.Rotation, center)).ToList();
    }

    private static List<PointD> RawAnchorPoints(Annotation annotation)
    {
        switch (annotation.Tool)
        {
            case EditorTool.Pen:
            case EditorTool.Highlighter:
            case EditorTool.Line:
            case EditorTool.Arrow:
                // Stroke-like tools only get handles at their first and last point.
                return annotation.Points.Count == 0
                    ? new()
                    : new() { annotation.Points[0], annotation.Points[^1] };

            case EditorTool.Polygon:
            case EditorTool.Image:
            {
                var bounds = Bounds(annotation);
                // Every vertex is a handle, and the bounds center is appended last.
                return annotation.Points.Concat(new[] { new PointD(bounds.MidX, bounds.MidY) }).ToList();
            }

            case EditorTool.Stamp:
            case EditorTool.Dot:
            case EditorTool.Check:
            {
                var c = annotation.Start;
                var r = BadgeRadius(annotation);
                // Order: the center, then the top, right, bottom and left points on the badge
                // radius.
                return new() { c, new PointD(c.X, c.Y - r), new PointD(c.X + r, c.Y), new PointD(c.X, c.Y + r), new PointD(c.X - r, c.Y) };
            }

            case EditorTool.Rectangle:
            case EditorTool.Blur:
            {
                var r = annotation.Rect;
                // Four corners, then the four edge midpoints, then the center. Text below uses the
                // same layout but without the center.
                return new()
                {
                    new PointD(r.MinX, r.MinY), new PointD(r.MaxX, r.MinY),
                    new PointD(r.MaxX, r.MaxY), new PointD(r.MinX, r.MaxY),
                    new PointD(r.MidX, r.MinY), new PointD(r.MaxX, r.MidY),
                    new PointD(r.MidX, r.MaxY), new PointD(r.MinX, r.MidY),
                    new PointD(r.MidX, r.MidY),
                };
            }

            case EditorTool.Ellipse:
            {
                var r = annotation.Rect;
                return new() { new PointD(r.MidX, r.MinY), new PointD(r.MaxX, r.MidY), new PointD(r.MidX, r.MaxY), new PointD(r.MinX, r.MidY), new PointD(r.MidX, r.MidY) };
            }

            case EditorTool.Text:
            {
                var r = Bounds(annotation);
                return new()
                {
                    new PointD(r.MinX, r.MinY), new PointD(r.MaxX, r.MinY),
                    new PointD(r.MaxX, r.MaxY), new PointD(r.MinX, r.MaxY),
                    new PointD(r.MidX, r.MinY), new PointD(r.MaxX, r.MidY),
                    new PointD(r.MidX, r.MaxY), new PointD(r.MinX, r.MidY),
                };
            }

            default:
                return new();
        }
    }

    /// <summary>Hit-test a canvas-space point against an annotation.</summary>
    public static bool HitTest(Annotation annotation, PointD rawPoint, double tolerance)
    {
        // Every test below runs on p, the point already rotated into the shape's unrotated space.
        var p = ToObjectSpace(rawPoint, annotation);

        switch (annotation.Tool)
        {
            case EditorTool.Pen:
            case EditorTool.Line:
            case EditorTool.Arrow:
                // A hit is within tolerance plus half the stroke, for example tolerance 3 and
                // Width 4 give 5 px. A one-point stroke measures to that point, and an empty one
                // gives infinity, so it never hits.
                return Distance(p, annotation.Points) <= tolerance + annotation.Width / 2;

            case EditorTool.Polygon:
                // Filled polygons hit anywhere inside; otherwise only near the edges, including
                // the closing edge.
                if (annotation.Filled && PolygonContains(annotation.Points, p)) return true;
                return Distance(p, ClosedPoints(annotation)) <= tolerance + annotation.Width / 2;

            case EditorTool.Image:
                // Image outlines always hit on their interior, and their edge test adds no
                // stroke-width allowance.
                return PolygonContains(annotation.Points, p) ||
                       Distance(p, ClosedPoints(annotation)) <= tolerance;

            case EditorTool.Stamp:
            case EditorTool.Dot:
            case EditorTool.Check:
            {
                var center = annotation.Start;
                var r = BadgeRadius(annotation);
                return p.DistanceTo(center) <= r + tolerance;
            }

            case EditorTool.Highlighter:
                return Distance(p, annotation.Points) <= tolerance + annotation.Width * 2;

            case EditorTool.Rectangle:
            {
                var r = annotation.Rect;
                // When filled, a hit anywhere in the rectangle inset by -tolerance on each side
                // counts. The outline test follows for unfilled shapes or points outside that
                // area.
                if (annotation.Filled && r.InsetBy(-tolerance, -tolerance).Contains(p)) return true;
                var corners = new[]
                {
                    new PointD(r.MinX, r.MinY), new PointD(r.MaxX, r.MinY),
                    new PointD(r.MaxX, r.MaxY), new PointD(r.MinX, r.MaxY), new PointD(r.MinX, r.MinY),
                };
                // Repeating the first corner closes the loop, so Distance covers all four edges.
                return Distance(p, corners.ToList()) <= tolerance + annotation.Width / 2;
            }

            case EditorTool.Ellipse:
            {
                var r = annotation.Rect;
                // Rects of 1 px or less in either dimension never hit.
                if (r.Width <= 1 || r.Height <= 1) return false;
                // This normalizes to unit-circle space, where dist is 1 exactly on the outline.
                var nx = (p.X - r.MidX) / (r.Width / 2);
                var ny = (p.Y - r.MidY) / (r.Height / 2);
                var dist = Math.Sqrt(nx * nx + ny * ny);
                if (annotation.Filled && dist <= 1) return true;
                // Example: a 100×50 rect with tolerance 2 and Width 4 gives 4 / 25 = 0.16, so dist
                // must lie in [0.84, 1.16]. Because the tolerance is normalized by the smaller
                // radius, that band is ±8 px along the long axis but ±4 px along the short one.
                var normalizedTolerance = (tolerance + annotation.Width / 2) / (Math.Min(r.Width, r.Height) / 2);
                return Math.Abs(dist - 1) <= normalizedTolerance;
            }

            case EditorTool.Blur:
                // Blur regions hit anywhere inside, whether or not Filled is set.
                return annotation.Rect.InsetBy(-tolerance, -tolerance).Contains(p);

            case EditorTool.Text:
            {
                var r = Bounds(annotation);
                return r.InsetBy(-tolerance, -tolerance).Contains(p);
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Appends the first point so the closing edge is measured too.
    /// </summary>
    private static List<PointD> ClosedPoints(Annotation annotation)
    {
        if (annotation.Points.Count == 0) return new();
        return annotation.Points.Concat(new[] { annotation.Points[0] }).ToList();
    }

    /// <summary>The nearest point on an annotation's shape, for adding/removing polygon points.</summary>
    public static (int SegmentIndex, PointD Point, double Distance)? NearestSegmentPoint(Annotation annotation, PointD point)
    {
        // SegmentIndex i means the segment from target[i] to target[i+1]; for closed shapes, the
        // last index is the closing edge. Fewer than two points returns null, and ties keep the
        // earlier segment because the comparison is strict.
        var target = annotation.Tool is EditorTool.Polygon or EditorTool.Image ? ClosedPoints(annotation) : annotation.Points;
        if (target.Count < 2) return null;

        (int, PointD, double)? best = null;
        for (var i = 0; i < target.Count - 1; i++)
        {
            var (proj, dist) = Project(point, target[i], target[i + 1]);
            if (best == null || dist < best.Value.Item3) best = (i, proj, dist);
        }
        return best;
    }

    /// <summary>
    /// Even-odd ray casting: inside flips for each edge that crosses the horizontal line through p
    /// to the right of p. Fewer than three points is never inside. The Y-straddle check guarantees
    /// the two Y values differ, so the division cannot be by zero.
    /// </summary>
    public static bool PolygonContains(List<PointD> pts, PointD p)
    {
        if (pts.Count < 3) return false;
        var inside = false;
        var j = pts.Count - 1;
        for (var i = 0; i < pts.Count; i++)
        {
            if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) &&
                p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                inside = !inside;
            j = i;
        }
        return inside;
    }

    public static double Distance(PointD point, List<PointD> polyline)
    {
        // One point gives a plain point distance; an empty list gives infinity.
        if (polyline.Count == 1) return point.DistanceTo(polyline[0]);
        if (polyline.Count < 2) return double.PositiveInfinity;
        var best = double.PositiveInfinity;
        for (var i = 0; i < polyline.Count - 1; i++)
            best = Math.Min(best, Project(point, polyline[i], polyline[i + 1]).Distance);
        return best;
    }

    /// <summary>
    /// Clamps the projection parameter to [0, 1] so the nearest point stays on the segment, and a
    /// zero-length segment uses a itself. Example: a = (0,0), b = (10,0), p = (15,3) gives t = 1.5,
    /// clamped to 1, so the projection is (10,0) at distance √34 ≈ 5.83.
    /// </summary>
    private static (PointD Projection, double Distance) Project(PointD p, PointD a, PointD b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = 0.0;
        if (lengthSquared > 0)
            t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
        var projection = new PointD(a.X + t * dx, a.Y + t * dy);
        return (projection, p.DistanceTo(projection));
    }
}
