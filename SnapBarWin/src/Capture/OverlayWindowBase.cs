using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace SnapBar.Win.Capture;

/// <summary>
/// The window both pickers share: borderless, topmost, not in the taskbar, covering one monitor
/// exactly. Escape cancels the pick.
/// </summary>
public abstract class OverlayWindowBase : Window
{
	// ── Win32
	private static readonly nint HwndTopmost = new(-1);
	private const uint SwpNoActivate = 0x0010;

	protected OverlayWindowBase(Screen screen)
	{
		WindowStyle           = WindowStyle.None;
		ResizeMode            = ResizeMode.NoResize;
		AllowsTransparency    = true;
		// Not fully transparent: a transparent pixel would let clicks through to the window below.
		Background            = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
		Topmost               = true;
		ShowInTaskbar         = false;
		Cursor                = Cursors.Cross;
		WindowStartupLocation = WindowStartupLocation.Manual;

		// A first placement in units, on or near the monitor; once WPF has placed the window it is
		// set to the monitor's physical bounds, which WPF's units can't state across DPIs.
		var bounds = screen.Bounds;
		Left   = bounds.X;
		Top    = bounds.Y;
		Width  = bounds.Width;
		Height = bounds.Height;
		Loaded += (_, _) => SetWindowPos(new WindowInteropHelper(this).Handle, HwndTopmost,
			bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoActivate);
	}

	// ── Keys

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Cancel();
			e.Handled = true;
		}
		base.OnKeyDown(e);
	}

	/// <summary>Reports the pick as cancelled.</summary>
	protected abstract void Cancel();

	// ── P/Invoke

	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}
