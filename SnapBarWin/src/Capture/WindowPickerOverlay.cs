using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace SnapBar.Win.Capture;

/// <summary>
/// Highlights the topmost listed window under the cursor on one monitor; a click reports its
/// handle, Escape reports null.
/// </summary>
public sealed class WindowPickerOverlay : OverlayWindowBase
{
	private readonly IReadOnlyList<WindowInfo> _windows;
	private readonly Action<nint?> _onFinish;
	private readonly RectangleGeometry _highlight = new(Rect.Empty);
	private WindowInfo? _hovered;
	private bool _reported;

	public WindowPickerOverlay(Screen screen, IReadOnlyList<WindowInfo> windows, Action<nint?> onFinish) : base(screen)
	{
		_windows = windows;
		_onFinish = onFinish;
		Content = new System.Windows.Shapes.Path
		{
			Fill = new SolidColorBrush(Color.FromArgb(60, 0, 120, 215)),
			Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
			StrokeThickness = 3,
			Data = _highlight,
		};
	}

	// ── Hover

	protected override void OnMouseMove(MouseEventArgs e)
	{
		// The list is in z-order, so the first window holding the cursor is the one on top.
		var cursor = PointToScreen(e.GetPosition(this));
		var point = new System.Drawing.Point((int)cursor.X, (int)cursor.Y);
		_hovered = null;
		foreach (var window in _windows)
		{
			if (window.Bounds.Contains(point)) { _hovered = window; break; }
		}
		_highlight.Rect = _hovered is { Bounds: var b }
			? new Rect(PointFromScreen(new Point(b.Left, b.Top)), PointFromScreen(new Point(b.Right, b.Bottom)))
			: Rect.Empty;
	}

	// ── Result

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		// A click without a move before it still picks what is under the cursor.
		OnMouseMove(e);
		if (_hovered is { } window) Report(window.Handle);
	}

	protected override void Cancel() => Report(null);

	private void Report(nint? hwnd)
	{
		if (_reported) return;
		_reported = true;
		_onFinish(hwnd);
	}
}
