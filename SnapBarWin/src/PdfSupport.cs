using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SnapBar.Win;

/// <summary>
/// PDFs as both directions of the editor: the editor's <c>File ▸ Export…</c> writes a one-page
/// PDF carrying the flattened project, and opening a PDF <em>renders</em> a page (via Windows'
/// built-in <c>Windows.Data.Pdf</c> — no third-party PDF renderer on the <em>read</em> path) so
/// a PDF becomes an editable capture like any other: annotate it, re-save it as a project, or
/// export again. <c>Export</c> uses PDFsharp for the PDF <em>write</em> (create a one-page PDF
/// embedding the base PNG) — read and write are deliberately different libraries.
/// </summary>
public static class PdfSupport
{
	// The WinRT PDF API underneath is async-only. Both synchronous wrappers below are only ever
	// invoked from a UI path after the user picked a file / page, so a blocking call via
	// Task.Run is the simpler wrapper — no reentrancy guard, no shared mutable state with the
	// UI thread.

	/// <summary>The number of pages in the PDF at <paramref name="path"/>, or 0 if unreadable.</summary>
	public static int PageCount(string path)
	{
		// Task.Run lets the awaits continue on pool threads. Blocking a UI thread whose
		// continuations needed that same thread would hang. Any failure returns 0.
		try { return Task.Run(() => PageCountAsync(path)).GetAwaiter().GetResult(); }
		catch { return 0; }
	}

	private static async Task<int> PageCountAsync(string path)
	{
		var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
		var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().ConfigureAwait(false);
		return (int)document.PageCount;
	}

	/// <summary>Render page <paramref name="index"/> of the PDF at <paramref name="path"/> to a
	/// full-resolution bitmap, or <c>null</c> if the file/page can't be read.</summary>
	public static BitmapSource? RenderPage(string path, int index)
	{
		try { return Task.Run(() => RenderPageAsync(path, index)).GetAwaiter().GetResult(); }
		catch { return null; }
	}

	private static async Task<BitmapSource?> RenderPageAsync(string path, int index)
	{
		var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
		var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().ConfigureAwait(false);
		// An out-of-range index yields null rather than an exception.
		if (index < 0 || index >= (int)document.PageCount) return null;
		var page = document.GetPage((uint)index);
		try
		{
			var size = page.Size;
			// Render at twice the page's size in PDF points (so an A4 page lands near 1190x1684),
			// but cap the longest edge so a huge poster doesn't become a huge capture.
			var scale = Math.Min(2.0, 4000.0 / Math.Max(size.Width, Math.Max(size.Height, 1)));
			// Only the width is set; the height follows the page's proportions. Max(1, …) keeps
			// the width from reaching zero.
			return await RenderToBitmapAsync(page, (uint)Math.Max(1, size.Width * scale)).ConfigureAwait(false);
		}
		finally { (page as IDisposable)?.Dispose(); }
	}

	/// <summary>Render every page of the PDF, one at a time, invoking <paramref name="onPage"/>
	/// with each (index, bitmap) — used by the page picker to fill in thumbnails as they appear.
	/// Honours <paramref name="cancel"/> between pages.</summary>
	public static async Task RenderThumbnailsAsync(string path, uint width, Action<int, BitmapSource> onPage, CancellationToken cancel)
	{
		var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
		var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().ConfigureAwait(false);
		// Cancellation is checked only before each page. A page already rendering still finishes
		// and reaches onPage, which may run on a thread-pool thread.
		for (uint i = 0; i < document.PageCount; i++)
		{
			cancel.ThrowIfCancellationRequested();
			using var page = document.GetPage(i);
			var bitmap = await RenderToBitmapAsync(page, width).ConfigureAwait(false);
			onPage((int)i, bitmap);
		}
	}

	private static async Task<BitmapSource> RenderToBitmapAsync(Windows.Data.Pdf.PdfPage page, uint width)
	{
		using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
		var options = new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = width };
		await page.RenderToStreamAsync(stream, options).AsTask().ConfigureAwait(false);
		// Rewind, or the decoder would start reading at the end of what was just written.
		stream.Seek(0);
		// OnLoad decodes before the using disposes the stream. Freeze lets the frame leave the
		// pool thread.
		var frame = BitmapDecoder.Create(stream.AsStreamForRead(), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
		frame.Freeze();
		return frame;
	}

	/// <summary>Write a one-page PDF whose page is the image's pixel size converted to PDF points
	/// (96 px/inch → 72 PDF pt per inch), carrying the flattened capture.</summary>
	public static void Export(BitmapSource image, string path)
	{
		using var doc = new PdfDocument();
		using var png = new MemoryStream(ImageUtils.PngData(image));
		var xImage = XImage.FromStream(png);

		var page = doc.AddPage();
		// At 96 px per inch becoming 72 pt per inch, a 1920x1080 capture gives a 1440x810 pt page
		// (20 x 11.25 in).
		page.Width  = XUnit.FromPoint(image.PixelWidth  * 72.0 / 96.0);
		page.Height = XUnit.FromPoint(image.PixelHeight * 72.0 / 96.0);
		using (var g = XGraphics.FromPdfPage(page))
			g.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);

		doc.Save(path);
	}
}
