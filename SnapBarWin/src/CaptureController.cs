using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SnapBar.Core;
using SnapBar.Win.Capture;
using SnapBar.Win.UI;

namespace SnapBar.Win;

/// <summary>
/// Produces a screenshot for a capture mode: full screen directly, or via the region /
/// window overlay pickers. Every result is handed to <see cref="PreviewWindow"/>.
/// </summary>
public sealed class CaptureController
{
	private readonly List<OverlayWindowBase> _overlays = new();

	public async void Capture(CaptureMode mode)
	{
		// Let the tray menu / keyboard event fully clear so it doesn't appear in the capture.
		await Task.Delay(mode == CaptureMode.FullScreen ? 350 : 150);
		switch (mode)
		{
			case CaptureMode.FullScreen:
				Deliver(ScreenCapture.CapturePrimary());
				break;
			case CaptureMode.Region:
				BeginRegionSelection();
				break;
			case CaptureMode.Window:
				BeginWindowPick();
				break;
		}
	}

	/// <summary>Open an image, PDF or project from disk in the editor.</summary>
	public void OpenImageInEditor()
	{
		var dialog = new OpenFileDialog
		{
			Filter = "Images, PDFs and projects (*.png;*.jpg;*.jpeg;*.bmp;*.pdf;*.snapproj)|*.png;*.jpg;*.jpeg;*.bmp;*.pdf;*.snapproj|All files (*.*)|*.*",
		};
		if (dialog.ShowDialog() != true) return;
		ProjectOpener.Open(dialog.FileName);
	}

	// ── Region

	private void BeginRegionSelection()
	{
		// An overlay session is already open, so a repeated hotkey is ignored rather than stacking
		// another set of overlays.
		if (_overlays.Count > 0) return;
		// One overlay per monitor, all sharing one callback. The first to report ends the session
		// for every screen.
		foreach (var screen in System.Windows.Forms.Screen.AllScreens)
			_overlays.Add(new RegionOverlayWindow(screen, FinishRegionSelection));
		ShowOverlays();
	}

	private async void FinishRegionSelection(System.Drawing.Rectangle? physicalRect)
	{
		// This returns false once the list is empty. Only the first callback from any overlay
		// continues, and later ones are ignored.
		if (!CloseOverlays()) return;
		// A null rectangle means the pick was cancelled, so nothing is captured.
		if (physicalRect is { } rect)
		{
			await Task.Delay(120); // let the overlays fully leave the compositor
			Deliver(ScreenCapture.CaptureRect(rect));
		}
	}

	// ── Window

	private void BeginWindowPick()
	{
		if (_overlays.Count > 0) return;
		// Enumerated before any overlay exists, so the overlays can't appear in the list.
		var windows = WindowEnumerator.TopLevelWindows(exclude: []);
		foreach (var screen in System.Windows.Forms.Screen.AllScreens)
			_overlays.Add(new WindowPickerOverlay(screen, windows, FinishWindowPick));
		ShowOverlays();
	}

	private async void FinishWindowPick(nint? hwnd)
	{
		if (!CloseOverlays()) return;
		if (hwnd is { } handle)
		{
			await Task.Delay(120);
			Deliver(ScreenCapture.CaptureWindow(handle));
		}
	}

	// ── Overlay helpers

	private void ShowOverlays()
	{
		foreach (var overlay in _overlays) overlay.Show();
		// The last overlay is activated so that one of them holds keyboard focus.
		_overlays.LastOrDefault()?.Activate();
	}

	private bool CloseOverlays()
	{
		if (_overlays.Count == 0) return false;
		// The list is copied and cleared before closing. A callback raised while an overlay closes
		// then sees it empty and returns false.
		var toClose = _overlays.ToList();
		_overlays.Clear();
		foreach (var overlay in toClose) overlay.Close();
		return true;
	}

	private static void Deliver(BitmapSource? image)
	{
		// A failed capture (null) is dropped without a message.
		if (image is not null)
			PreviewWindow.Show(image);
	}
}
