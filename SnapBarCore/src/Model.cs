/*
 * Holds the editable annotation record and the geometry helpers for the eight resize handles
 * around a rectangle. An Annotation keeps its anchors in Points, and Start, End and Rect are
 * recomputed from that list on each access, so editing Points reshapes the annotation directly.
 * Resize moves the edges tied to a handle by a drag delta and then enforces a minimum width and
 * height.
 */
namespace SnapBar.Core;

public sealed class Annotation
{
    /// <summary>
    /// Clone copies Id, so a clone keeps the identity of its source rather than getting a fresh
    /// Guid.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public EditorTool Tool { get; set; }

    /// <summary>Anchor points of the annotation.</summary>
    public List<PointD> Points { get; set; } = new();

    /// <summary>Color as a 6-digit hex string (e.g. "FF0000").</summary>
    public string ColorHex { get; set; } = "FF0000";

    public double Width { get; set; }

    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 24;

    public double HeadScale { get; set; } = 1.5;

    public double Rotation { get; set; }

    /// <summary>For Image annotations: the PNG data of the image.</summary>
    public byte[]? ImagePng { get; set; }

    /// <summary>
    /// Typed as object, so any cached form of the image can live here; Clone hands the same
    /// reference to the copy, as it does for ImagePng.
    /// </summary>
    public object? ImageCache { get; set; }

    /// <summary>For Image annotations: the rectangle the image is drawn into.</summary>
    public RectD ImageFrame { get; set; }

    public bool Hollow { get; set; }

    public bool LabelOutside { get; set; }

    /// <summary>For Stamp annotations: which stamp.</summary>
    public StampType Stamp { get; set; }

    public bool ShowName { get; set; }

    public bool Filled { get; set; }

    /// <summary>The first anchor, or the origin when there are none.</summary>
    public PointD Start => Points.Count > 0 ? Points[0] : PointD.Zero;

    /// <summary>The last anchor, or the origin when there are none.</summary>
    public PointD End => Points.Count > 0 ? Points[^1] : PointD.Zero;

    /// <summary>The numbered circle of the Dot tool / NumberCircle stamp.</summary>
    public bool IsNumberBadge => Tool == EditorTool.Dot || (Tool == EditorTool.Stamp && Stamp == StampType.NumberCircle);

    /// <summary>Bounding rectangle derived from the two anchors.</summary>
    public RectD Rect => RectD.FromPoints(Start, End);

    /// <summary>
    /// Points gets a new list, so adding or removing anchors on the clone leaves the original's
    /// list unchanged. The ImagePng array and the ImageCache object are shared by both instances.
    /// </summary>
    public Annotation Clone()
    {
        return new Annotation
        {
            Id = Id,
            Tool = Tool,
            Points = [..Points],
            ColorHex = ColorHex,
            Width = Width,
            Text = Text,
            FontSize = FontSize,
            HeadScale = HeadScale,
            Rotation = Rotation,
            ImagePng = ImagePng,
            ImageCache = ImageCache,
            ImageFrame = ImageFrame,
            Hollow = Hollow,
            LabelOutside = LabelOutside,
            Stamp = Stamp,
            ShowName = ShowName,
            Filled = Filled,
        };
    }
}

public static class ResizeHandleExtensions
{
    public static readonly ResizeHandle[] All = Enum.GetValues<ResizeHandle>();
    /// <summary>
    /// Listed clockwise from the top-left, matching the order of the corner arms in Point.
    /// </summary>
    public static readonly ResizeHandle[] Corners =
        [ResizeHandle.TopLeft, ResizeHandle.TopRight, ResizeHandle.BottomRight, ResizeHandle.BottomLeft];

    public static bool IsCorner(this ResizeHandle handle) => handle is
        ResizeHandle.TopLeft or ResizeHandle.TopRight or ResizeHandle.BottomRight or ResizeHandle.BottomLeft;

    /// <summary>
    /// The discard arm returns the left-middle point, so ResizeHandle.Left and any unlisted value
    /// map there.
    /// </summary>
    public static PointD Point(this ResizeHandle handle, RectD rect) => handle switch
    {
        ResizeHandle.TopLeft => new(rect.MinX, rect.MinY),
        ResizeHandle.Top => new(rect.MidX, rect.MinY),
        ResizeHandle.TopRight => new(rect.MaxX, rect.MinY),
        ResizeHandle.Right => new(rect.MaxX, rect.MidY),
        ResizeHandle.BottomRight => new(rect.MaxX, rect.MaxY),
        ResizeHandle.Bottom => new(rect.MidX, rect.MaxY),
        ResizeHandle.BottomLeft => new(rect.MinX, rect.MaxY),
        _ => new(rect.MinX, rect.MidY),
    };

    /// <summary>
    /// Works on edges rather than on size. Each handle shifts only the edges it touches, so the
    /// Right handle adds delta.Width to MaxX alone, and a negative delta moves an edge left or up.
    /// </summary>
    public static RectD Resize(this ResizeHandle handle, RectD rect, SizeD delta, double minSize)
    {
        var left = rect.MinX;
        var top = rect.MinY;
        var right = rect.MaxX;
        var bottom = rect.MaxY;
        switch (handle)
        {
            case ResizeHandle.TopLeft: left += delta.Width; top += delta.Height; break;
            case ResizeHandle.Top: top += delta.Height; break;
            case ResizeHandle.TopRight: right += delta.Width; top += delta.Height; break;
            case ResizeHandle.Right: right += delta.Width; break;
            case ResizeHandle.BottomRight: right += delta.Width; bottom += delta.Height; break;
            case ResizeHandle.Bottom: bottom += delta.Height; break;
            case ResizeHandle.BottomLeft: left += delta.Width; bottom += delta.Height; break;
            case ResizeHandle.Left: left += delta.Width; break;
        }

        // When the width falls below minSize, the edge being dragged gives way, so the opposite
        // edge stays put. Example: a rect 0..100 wide with TopLeft dragged by 95 and minSize 10
        // gives left 95, a width of 5, so left becomes 90. Handles that leave the left edge alone,
        // including Top and Bottom, push right outward instead.
        if (right - left < minSize)
        {
            if (handle is ResizeHandle.Left or ResizeHandle.TopLeft or ResizeHandle.BottomLeft)
                left = right - minSize;
            else
                right = left + minSize;
        }
        if (bottom - top < minSize)
        {
            // Applies the same rule vertically: Top-side handles set top to bottom minus minSize,
            // and every other handle pushes bottom down to top plus minSize.
            if (handle is ResizeHandle.Top or ResizeHandle.TopLeft or ResizeHandle.TopRight)
                top = bottom - minSize;
            else
                bottom = top + minSize;
        }

        return RectD.FromLTRB(left, top, right, bottom);
    }
}
