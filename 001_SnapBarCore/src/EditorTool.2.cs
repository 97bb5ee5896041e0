namespace SnapBar.Core;

/// <summary>The editor's active tool.</summary>
public enum EditorTool
{
    /// <summary>
    /// Select is the zero value and so the default of an unset field.
    /// </summary>
    Select,
    Pen,
    Highlighter,
    Line,
    Arrow,
    Rect,
    Ellipse,
    Stamp,
    Dot,
    Check,
    Blur,
    Text,
    Crop,
    Polygon,
    Image
}
