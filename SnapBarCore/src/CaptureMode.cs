namespace SnapBar.Core;

/// <summary>What a capture takes: a dragged region, one window, or the whole screen.</summary>
public enum CaptureMode
{
    Region,
    Window,
    FullScreen
}
