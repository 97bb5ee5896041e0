using System;
using System.IO;
using System.Windows;
using SnapBar.Core;
using SnapBar.Win.Editor;
using SnapBar.Win.UI;

namespace SnapBar.Win;

/// <summary>
/// Routes a file on disk — a <c>.snapproj</c> project (base image + annotations, restored
/// live), a PDF (one page, rendered) or an image — into the editor. The single
/// implementation behind File ▸ Open…, the tray's Open File…, and command
/// line (file association) launches.
/// </summary>
public static class ProjectOpener
{
	/// <summary>
	/// Every failure ends in a message box. Nothing propagates to the tray, dialog or startup
	/// callers.
	/// </summary>
	public static void Open(string path)
	{
		try
		{
			// Extensions match case-insensitively. Anything not .snapproj or .pdf is tried as an
			// image, and an unknown format ends in the decode message.
			var ext = Path.GetExtension(path);
			if (ext.Equals(".snapproj", StringComparison.OrdinalIgnoreCase))
			{
				OpenProject(path);
			}
			else if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
			{
				OpenPdf(path);
			}
			else
			{
				// The image is decoded from bytes, not held through a file lock, so the file
				// stays writable in its own app while the editor's open.
				var image = ImageUtils.FromPngData(File.ReadAllBytes(path));
				if (image is null) { MessageBox.Show("Couldn't read that image.", "SnapshotBar"); return; }
				EditorWindow.Show(image, history: null);
			}
		}
		catch (Exception e)
		{
			MessageBox.Show(e.Message, "SnapshotBar", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	private static void OpenPdf(string path)
	{
		// A PDF may have many pages — pick one before it becomes a single editable capture.
		// A one-page PDF skips the picker entirely so the common case stays instant.
		var pageCount = PdfSupport.PageCount(path);
		// PageCount returns 0 for an unreadable file, so zero or less means failure.
		if (pageCount <= 0) { MessageBox.Show("Couldn't read that PDF.", "SnapshotBar"); return; }
		var index = 0;
		if (pageCount > 1)
		{
			var picked = PdfPagePickerWindow.Pick(path, pageCount);
			// A null pick means cancelled, and nothing opens.
			if (picked is not { } chosen) return; // cancelled
			index = chosen;
		}
		var image = PdfSupport.RenderPage(path, index);
		if (image is null) { MessageBox.Show("Couldn't render that PDF page.", "SnapshotBar"); return; }
		EditorWindow.Show(image, history: null);
	}

	private static void OpenProject(string path)
	{
		// Read the whole file into memory first, so no handle on the .snapproj stays open
		// while the editor session runs.
		var (pngData, annotations) = ProjectIO.Load(File.ReadAllBytes(path));
		var image = ImageUtils.FromPngData(pngData);
		if (image is null) { MessageBox.Show("Couldn't decode the project's base image.", "SnapshotBar"); return; }
		EditorWindow.Show(image, history: annotations);
	}
}
