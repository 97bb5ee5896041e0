using System.Windows.Forms;
using SnapBar.Core;

namespace SnapBar.Win.UI;

/// <summary>
/// The notification-area icon and its menu: the three captures, Open…, Recent, the save folder,
/// Settings… and Quit. Disposing it removes the icon.
/// </summary>
public sealed class TrayIcon : IDisposable
{
	private readonly NotifyIcon _icon;

	public TrayIcon(Action<CaptureMode> capture, Action openImage, Action<string> openFile, Action showSettings, Action quit)
	{
		var menu = new ContextMenuStrip();
		// Hotkeys as HotkeyManager registers them and App's settings text lists them.
		menu.Items.Add(Item("Capture Region", () => capture(CaptureMode.Region), "PrintScreen"));
		menu.Items.Add(Item("Capture Window", () => capture(CaptureMode.Window), "Shift+PrintScreen"));
		menu.Items.Add(Item("Capture Full Screen", () => capture(CaptureMode.FullScreen), "Ctrl+PrintScreen"));
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add(Item("Open…", openImage));

		// Recent is scanned afresh each time it opens; the placeholder gives it its arrow.
		var recent = new ToolStripMenuItem("Recent");
		recent.DropDownItems.Add(Empty());
		recent.DropDownOpening += (_, _) =>
		{
			recent.DropDownItems.Clear();
			foreach (var path in SaveFolder.RecentFiles())
				recent.DropDownItems.Add(Item(System.IO.Path.GetFileName(path), () => openFile(path)));
			if (recent.DropDownItems.Count == 0) recent.DropDownItems.Add(Empty());
		};
		menu.Items.Add(recent);

		var folder = new ToolStripMenuItem("Save Folder");
		folder.DropDownItems.Add(Item("Choose…", () => SaveFolder.Choose(null)));
		folder.DropDownItems.Add(Item("Show in Explorer", SaveFolder.Reveal));
		menu.Items.Add(folder);
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add(Item("Settings…", showSettings));
		menu.Items.Add(Item("Quit", quit));

		_icon = new NotifyIcon
		{
			Icon             = AppIcons.Tray,
			Text             = "SnapshotBar",
			ContextMenuStrip = menu,
			Visible          = true,
		};
	}

	// ── Menu items

	private static ToolStripMenuItem Item(string text, Action action, string? shortcut = null)
	{
		var item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = shortcut };
		item.Click += (_, _) => action();
		return item;
	}

	private static ToolStripMenuItem Empty() => new("(empty)") { Enabled = false };

	// ── Dispose

	public void Dispose()
	{
		_icon.Visible = false;
		_icon.ContextMenuStrip?.Dispose();
		_icon.Dispose();
	}
}
