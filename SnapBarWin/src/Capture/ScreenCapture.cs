using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SnapBar.Win.Capture;

/// <summary>
/// Copies pixels from the screen into frozen bitmaps. Rectangles are in physical screen pixels,
/// and so are the results; null means nothing could be captured.
/// </summary>
public static class ScreenCapture
{
	// ── Captures

	public static BitmapSource? CapturePrimary() =>
		System.Windows.Forms.Screen.PrimaryScreen is { } screen ? CaptureRect(screen.Bounds) : null;

	/// <summary>A window by its on-screen bounds, so whatever covers it is captured too.</summary>
	public static BitmapSource? CaptureWindow(nint hwnd) =>
		WindowEnumerator.Bounds(hwnd) is { } bounds ? CaptureRect(bounds) : null;

	public static BitmapSource? CaptureRect(Rectangle physicalRect)
	{
		if (physicalRect.Width <= 0 || physicalRect.Height <= 0) return null;
		try
		{
			using var bitmap = new Bitmap(physicalRect.Width, physicalRect.Height, PixelFormat.Format32bppRgb);
			using (var graphics = Graphics.FromImage(bitmap))
				graphics.CopyFromScreen(physicalRect.Location, System.Drawing.Point.Empty, physicalRect.Size);
			var hBitmap = bitmap.GetHbitmap();
			try
			{
				var source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				source.Freeze();
				return source;
			}
			finally { DeleteObject(hBitmap); }
		}
		// A secure desktop (UAC, lock screen) or a vanished window makes the copy fail.
		catch { return null; }
	}

	// ── P/Invoke

	[DllImport("gdi32.dll")]
	private static extern bool DeleteObject(nint hObject);
}
