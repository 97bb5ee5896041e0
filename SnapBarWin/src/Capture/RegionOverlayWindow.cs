using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace SnapBar.Win.Capture;

/// <summary>
/// Dims one monitor; a drag draws the selection, which is left undimmed. Releasing a non-empty
/// selection reports it in physical screen pixels, Escape reports null, and only the first
/// report counts.
/// </summary>
public sealed class RegionOverlayWindow : OverlayWindowBase
{
	private readonly Action<Rectangle?> _onFinish;
	private readonly RectangleGeometry _screenArea = new();
	private readonly RectangleGeometry _selection = new(Rect.Empty);
	private Point? _dragStart;
	private bool _reported;

	public RegionOverlayWindow(Screen screen, Action<Rectangle?> onFinish) : base(screen)
	{
		_onFinish = onFinish;
		var layers = new System.Windows.Controls.Grid();
		layers.Children.Add(new System.Windows.Shapes.Path
		{
			Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)),
			Data = new CombinedGeometry(GeometryCombineMode.Exclude, _screenArea, _selection),
		});
		layers.Children.Add(new System.Windows.Shapes.Path
		{
			Stroke = Brushes.White,
			StrokeThickness = 1,
			StrokeDashArray = [4, 3],
			Data = _selection,
		});
		Content = layers;
		SizeChanged += (_, e) => _screenArea.Rect = new Rect(e.NewSize);
	}

	// ── Drag

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		var start = e.GetPosition(this);
		_dragStart = start;
		_selection.Rect = new Rect(start, start);
		CaptureMouse();
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (_dragStart is { } start)
			_selection.Rect = new Rect(start, e.GetPosition(this));
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		if (_dragStart is not { } start) return;
		_dragStart = null;
		ReleaseMouseCapture();
		// PointToScreen gives physical pixels, whatever this monitor's DPI.
		var a = PointToScreen(start);
		var b = PointToScreen(e.GetPosition(this));
		var rect = Rectangle.FromLTRB(
			(int)Math.Round(Math.Min(a.X, b.X)), (int)Math.Round(Math.Min(a.Y, b.Y)),
			(int)Math.Round(Math.Max(a.X, b.X)), (int)Math.Round(Math.Max(a.Y, b.Y)));
		// A click without a drag selects nothing; the overlay stays for another try.
		if (rect.Width > 0 && rect.Height > 0)
			Report(rect);
		else
			_selection.Rect = Rect.Empty;
	}

	// ── Result

	protected override void Cancel() => Report(null);

	private void Report(Rectangle? rect)
	{
		if (_reported) return;
		_reported = true;
		_onFinish(rect);
	}
}
