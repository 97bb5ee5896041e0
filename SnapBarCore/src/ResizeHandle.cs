namespace SnapBar.Core;

/// <summary>The eight resize handles a shape shows while selected, clockwise from the top-left corner.
/// (Even values are corners, odd values are edge midpoints.)</summary>
public enum ResizeHandle
{
    /// <summary>
    /// Order is clockwise, so values 0, 2, 4 and 6 are corners and 1, 3, 5 and 7 are edges.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left
}
