using System.Drawing;
using System.Runtime.InteropServices;

namespace SnapBar.Win.Capture;

/// <summary>A window the picker offers: its handle and its bounds in physical screen pixels.</summary>
public readonly record struct WindowInfo(nint Handle, Rectangle Bounds);

/// <summary>
/// Lists the top-level windows a window capture can take, in z-order, and measures a window's
/// on-screen bounds.
/// </summary>
public static class WindowEnumerator
{
	// ── Win32
	private const int DwmwaExtendedFrameBounds = 9;
	private const int DwmwaCloaked             = 14;

	// ── Windows

	/// <summary>The visible, non-minimised, non-cloaked top-level windows, topmost first,
	/// leaving out the handles in <paramref name="exclude"/>.</summary>
	public static IReadOnlyList<WindowInfo> TopLevelWindows(IReadOnlyCollection<nint> exclude)
	{
		var windows = new List<WindowInfo>();
		// EnumWindows walks the top-level windows in z-order, topmost first.
		EnumWindows((hwnd, _) =>
		{
			if (!exclude.Contains(hwnd) && IsWindowVisible(hwnd) && !IsIconic(hwnd) && !IsCloaked(hwnd)
				&& Bounds(hwnd) is { } bounds)
				windows.Add(new WindowInfo(hwnd, bounds));
			return true;
		}, nint.Zero);
		return windows;
	}

	/// <summary>The window's on-screen bounds: the DWM frame without its invisible resize
	/// borders, else the window rectangle; null when neither can be read.</summary>
	public static Rectangle? Bounds(nint hwnd)
	{
		if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out NativeRect rect, Marshal.SizeOf<NativeRect>()) != 0
			&& !GetWindowRect(hwnd, out rect))
			return null;
		return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
	}

	// Windows of suspended store apps and of other virtual desktops are visible but cloaked.
	private static bool IsCloaked(nint hwnd) =>
		DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

	// ── P/Invoke

	[StructLayout(LayoutKind.Sequential)]
	private struct NativeRect { public int Left, Top, Right, Bottom; }

	private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool IsIconic(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(nint hWnd, out NativeRect rect);

	[DllImport("dwmapi.dll")]
	private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out NativeRect value, int size);

	[DllImport("dwmapi.dll")]
	private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out int value, int size);
}
