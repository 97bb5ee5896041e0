using System.Windows.Media.Imaging;
using SnapBar.Core;
using SnapBar.Win.Editor;

namespace SnapBar.Win;

/// <summary>
/// How a capture gets from the preview window (or an overlay picker) into the editor:
/// open it straight into the editor.
/// </summary>
public static class EditorLauncher
{
	/// <summary>
	/// No annotation history is passed, so the editor starts from the bare image.
	/// </summary>
	public static void Edit(BitmapSource image) => EditorWindow.Show(image, null);
}
