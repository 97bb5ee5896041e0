/*
 * Defines the annotation tools and small enum helpers. The toolbar list is the full set of tools
 * minus four, and only lines, arrows and polygons count as vertex-editable. RawValue turns any
 * enum value into a camel-cased name, and FromRawValue reverses it by converting each value and
 * comparing the results.
 */
namespace SnapBar.Core;

/// <summary>The annotation tools.</summary>
public enum EditorTool
{
    Select,
    Editor,
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    Pen,
    Marker,
    Highlighter,
    Text,
    Stamp,
    Image,
    Dot,
    Pixelate,
    Blur,
    Eraser,
    Focus,
    Polygon,
    Error,
    Check,
    Crop,
}

/// <summary>
/// ToolbarTools keeps declaration order, because Enum.GetValues returns values sorted by their
/// underlying number, so Select comes first and Crop last.
/// </summary>
public static class EditorToolExtensions
{
    /// <summary>Tools the toolbar offers, in display order.</summary>
    public static readonly EditorTool[] ToolbarTools = Enum.GetValues<EditorTool>()
        .Where(t => t is not EditorTool.Text and not EditorTool.Stamp and not EditorTool.Blur and not EditorTool.Eraser).ToArray();

    /// <summary>Whether the tool's annotations are vertex-editable.</summary>
    public static bool IsVertexEditable(this EditorTool tool) =>
        tool is EditorTool.Line or EditorTool.Arrow or EditorTool.Polygon;

    /// <summary>The value's name with its first letter lower-cased.</summary>
    public static string RawValue<T>(this T value) where T : struct, Enum
    {
        var name = value.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Linear, case-sensitive scan: "arrow" yields EditorTool.Arrow, while "Arrow" or an unknown
    /// string yields null.
    /// </summary>
    public static T? FromRawValue<T>(this string raw) where T : struct, Enum
    {
        foreach (var value in Enum.GetValues<T>())
            if (value.RawValue() == raw) return value;
        return null;
    }
}
