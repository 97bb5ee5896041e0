using System;
using System.Threading;
using System.Windows;
using SnapBar.Win.Editor;
using SnapBar.Win.UI;

namespace SnapBar.Win;

/// <summary>
/// SnapBar's Windows implementation: the shell around <c>SnapBar.Core</c>. It owns the
/// lifecycle, tray icon and hotkeys, which capture screenshots and edit them, and hands
/// each finished capture to the preview window.
/// </summary>
public partial class App : System.Windows.Application
{
	private TrayIcon?       _trayIcon;
	private HotkeyManager?  _hotkeys;
	private CaptureController? _capture;
	private Mutex?          _instanceMutex;

	// ── Lifecycle

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		// Single instance. A second launch with a file (e.g. a file association) opens that
		// file in its own process, which exits once its last window closes; a second launch
		// without a file exits at once.
		_instanceMutex = new Mutex(initiallyOwned: true, name: "SnapBar.App.SingleInstance", createdNew: out bool created);
		// Only the first process creates the named mutex. The field keeps it alive, so the name
		// stays claimed until OnExit disposes it.
		if (!created)
		{
			// This process has no tray icon or hotkeys, so closing its last editor window must end
			// it.
			ShutdownMode = ShutdownMode.OnLastWindowClose;
			if (e.Args.Length > 0 && System.IO.File.Exists(e.Args[0]))
			{
				ProjectOpener.Open(e.Args[0]);
				return;
			}
			Shutdown();
			return;
		}

		// This runs before the tray icon and hotkeys exist, so the first-run folder prompt comes
		// before any capture can start.
		SaveFolder.EnsureConfigured();

		_capture   = new CaptureController();
		_trayIcon  = new TrayIcon(
			capture:      mode => _capture.Capture(mode),
			openImage:    () => _capture.OpenImageInEditor(),
			openFile:     path => ProjectOpener.Open(path),
			showSettings: ShowSettings,
			quit:         RequestQuit);

		_hotkeys = new HotkeyManager();
		_hotkeys.HotkeyPressed += mode => _capture.Capture(mode);
		_hotkeys.RegisterDefaults();

		if (e.Args.Length > 0 && System.IO.File.Exists(e.Args[0]))
			ProjectOpener.Open(e.Args[0]);
	}

	// ── Quit

	/// <summary>Quits SnapBar. If any editor has unsaved changes, ask
	/// first — quitting closes the editor windows and would otherwise lose them silently.</summary>
	private void RequestQuit()
	{
		var dirty = Windows.OfType<EditorWindow>().Where(w => w.HasUnsavedChanges).ToList();
		if (dirty.Count > 0)
		{
			// Other apps stay open while the dialog is up; bring an unsaved editor to the front
			// so the user can see what they'd be discarding (and say "Save" if they want).
			dirty[0].Activate();

			var count  = dirty.Count;
			var question = count == 1
				? "You have unsaved screenshot edits."
				: $"You have unsaved edits in {count} editor windows.";
			var result = System.Windows.MessageBox.Show(
				question + "\n\nQuit anyway and discard them?",
				"SnapshotBar", System.Windows.MessageBoxButton.YesNo,
				System.Windows.MessageBoxImage.Warning);
			// A No returns before Shutdown and leaves every editor open and unflagged.
			if (result != System.Windows.MessageBoxResult.Yes) return;

			// Editors are flagged only after the user confirms discarding.
			foreach (var editor in dirty)
				editor.DiscardChangesOnClose = true;
		}
		Shutdown();
	}

	// ── Settings

	private void ShowSettings()
	{
		System.Windows.MessageBox.Show(
			"Hotkeys:\n" +
			"  PrintScreen — capture region\n" +
			"  Shift+PrintScreen — capture window\n" +
			"  Ctrl+PrintScreen — capture full screen\n\n" +
			"Configurable settings are coming later.",
			"SnapshotBar Settings",
			MessageBoxButton.OK, MessageBoxImage.Information);
	}

	// ── Exit

	protected override void OnExit(ExitEventArgs e)
	{
		// Hotkeys go first, while their message window still exists. The mutex is released last,
		// so a new launch can't become primary while this one still holds hotkeys.
		_hotkeys?.Dispose();
		_trayIcon?.Dispose();
		_instanceMutex?.Dispose();
		base.OnExit(e);
	}
}
