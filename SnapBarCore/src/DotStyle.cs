namespace SnapBar.Core;

/// <summary>A numbered dot's fill: solid, or hollow (only its ring).</summary>
public enum DotStyle
{
    /// <summary>
    /// Solid is the default value.
    /// </summary>
    Solid,
    Hollow
}
