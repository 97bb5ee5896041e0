using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SnapBar.Win.UI;

/// <summary>
/// Placeholder for the program's icon art, which is missing: the stock Windows application icon,
/// for the tray and for the windows' title bars.
/// </summary>
public static class AppIcons
{
	/// <summary>The tray icon.</summary>
	public static System.Drawing.Icon Tray => System.Drawing.SystemIcons.Application;

	/// <summary>The title-bar icon: the tray icon as a frozen image.</summary>
	public static ImageSource Window { get; } = CreateWindowIcon();

	private static ImageSource CreateWindowIcon()
	{
		var source = Imaging.CreateBitmapSourceFromHIcon(Tray.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		source.Freeze();
		return source;
	}
}
