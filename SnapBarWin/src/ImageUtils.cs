using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace SnapBar.Win;

/// <summary>
/// PNG encode/decode, clipboard and save helpers for a screenshot. Kept separate from the
/// WPF UI code so the editor can reuse it without touching the preview's window logic.
/// </summary>
public static class ImageUtils
{
	/// <summary>A default for the save filename — "Screenshot <date>".</summary>
	public static string DefaultFileName() =>
		$"Screenshot {DateTime.Now:yyyy-MM-dd 'at' HH.mm.ss}.png";

	/// <summary>PNG bytes for an image.</summary>
	public static byte[] PngData(BitmapSource image)
	{
		var enc = new PngBitmapEncoder();
		enc.Frames.Add(BitmapFrame.Create(image));
		using var ms = new MemoryStream();
		enc.Save(ms);
		return ms.ToArray();
	}

	public static BitmapSource? FromPngData(byte[] data)
	{
		// BitmapImage detects the format from the bytes, so JPEG and BMP decode here too, not only
		// PNG. Any decode failure yields null.
		try
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			// OnLoad decodes fully inside EndInit, so the stream isn't needed afterwards. Freeze
			// lets the bitmap be used from any thread.
			bmp.CacheOption   = BitmapCacheOption.OnLoad;
			bmp.StreamSource  = new MemoryStream(data);
			bmp.EndInit();
			bmp.Freeze();
			return bmp;
		}
		catch { return null; }
	}

	/// <summary>
	/// Copy a bitmap to the clipboard. Most apps resolve a bitmap from <c>CF_DIB</c> /
	/// <c>CF_BITMAP</c> (what <c>SetImage</c> places); also putting PNG bytes on a <c>PNG</c>
	/// clipboard format keeps the alpha channel for paste targets that support it.
	/// </summary>
	public static void CopyToClipboard(BitmapSource image)
	{
		var data = new DataObject();
		data.SetImage(image);
		// Both formats go in one data object, so a paste target picks whichever it understands.
		data.SetData("PNG", new MemoryStream(PngData(image)), autoConvert: false);
		// copy: true keeps the data on the clipboard after the app exits.
		Clipboard.SetDataObject(data, copy: true);
	}

	/// <summary>A save dialog seeded with the user's folder and the default
	/// "Screenshot &lt;date&gt;" name; saves the PNG and returns whether anything got written.</summary>
	public static bool Save(BitmapSource image, Window? owner)
	{
		var dialog = new SaveFileDialog
		{
			FileName        = DefaultFileName(),
			DefaultExt      = ".png",
			Filter          = "PNG image (*.png)|*.png",
			InitialDirectory = SaveFolder.Path,
		};
		// With no owner the dialog is unowned, which suits callers with no window, such as the
		// tray.
		var ok = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
		if (ok != true) return false;

		try
		{
			File.WriteAllBytes(dialog.FileName, PngData(image));
			return true;
		}
		catch (Exception e)
		{
			// A write failure is shown and reported as false, the same result as a cancel.
			MessageBox.Show(e.Message, "SnapshotBar", MessageBoxButton.OK, MessageBoxImage.Error);
			return false;
		}
	}
}
