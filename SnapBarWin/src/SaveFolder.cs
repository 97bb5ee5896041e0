using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace SnapBar.Win;

/// <summary>
/// Where the Recent submenu looks, and where the save dialog opens by default.
///
/// Recent scans the folder directly (every image plus .snapproj project, newest first); a
/// project supersedes its own rendered PNG so a saved project appears once, not twice.
///
/// Defaults to a SnapshotBar folder in the user's Pictures folder. On first launch there's
/// nothing in the saved settings yet, so the user is asked to choose a folder right away.
/// </summary>
public static class SaveFolder
{
	private const int MaxRecent = 15;
	private const string ProjectExtension = ".snapproj";

	// File types listed in Recent alongside projects.
	private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".pdf"];

	private static string? _cached;

	private static string ConfigPath =>
		System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SnapBar", "settings.json");

	private static string DefaultFolder =>
		System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "SnapshotBar");

	/// <summary>The current save folder, creating it if it doesn't exist yet. Falls back to the
	/// default Pictures folder if none has been chosen.</summary>
	public static string Path
	{
		get
		{
			// The first value found is cached, including the unsaved default. Later reads skip the
			// settings file.
			var folder = _cached ?? Load()?.SaveFolder ?? DefaultFolder;
			_cached = folder;
			// Creation is retried on every read, and failure is ignored. The returned folder may
			// not exist.
			TryCreate(folder);
			return folder;
		}
	}

	/// <summary>True once the user has explicitly picked a folder.</summary>
	public static bool IsConfigured => !string.IsNullOrEmpty(Load()?.SaveFolder);

	// ── First run

	/// <summary>Ask for a folder if none has been chosen yet. No-op otherwise.</summary>
	public static void EnsureConfigured()
	{
		if (IsConfigured) return;

		System.Windows.MessageBox.Show(
			"Choose a folder where SnapshotBar will save your screenshots.\n" +
			"The tray menu's Recent list shows what's in this folder.\n\n" +
			"You can change it later from the tray menu.",
			"Welcome to SnapshotBar",
			MessageBoxButton.OK,
			MessageBoxImage.Information);

		// If the picker is cancelled, fall back to the default folder rather than asking again
		// every single launch.
		if (!Choose(owner: null)) Set(DefaultFolder);
	}

	// ── Picker

	/// <summary>Show the folder picker. Returns whether a folder was chosen.</summary>
	public static bool Choose(Window? owner)
	{
		var dialog = new OpenFolderDialog
		{
			Title = "Choose SnapshotBar's save folder",
			InitialDirectory = IsConfigured ? Path : DefaultFolder,
		};
		var ok = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
		if (ok != true) return false;

		Set(dialog.FolderName);
		return true;
	}

	public static void Reveal()
	{
		// Quoted so a path with spaces reaches Explorer as one argument.
		try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Path + "\""); }
		catch { /* not worth interrupting */ }
	}

	/// <summary>The folder's images and projects (every image plus .snapproj, newest first,
	/// up to <see cref="MaxRecent"/>), for the tray's <c>Recent</c> submenu. Scanned fresh each
	/// time the menu opens — there's no index to keep in step with the folder. A save also
	/// writes that capture's PNG snapshot alongside its <c>.snapproj</c>, so a project
	/// supersedes its own sibling PNG: the list shows the PNG only if there's no matching
	/// project, i.e. a plain screenshot made without ever opening the editor.</summary>
	public static IReadOnlyList<string> RecentFiles()
	{
		try
		{
			var files = Directory.EnumerateFiles(Path)
				.Select(f => new FileInfo(f))
				.Where(fi => ImageExtensions.Contains(fi.Extension.ToLowerInvariant())
					|| fi.Extension.Equals(ProjectExtension, StringComparison.OrdinalIgnoreCase))
				.ToList();

			// Stems compare case-insensitively, so Shot.PNG is hidden by shot.snapproj.
			var projectStems = files
				.Where(fi => fi.Extension.Equals(ProjectExtension, StringComparison.OrdinalIgnoreCase))
				.Select(fi => System.IO.Path.GetFileNameWithoutExtension(fi.Name))
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			// Given a.png, a.pdf, a.snapproj and b.png, the list shows a.snapproj and b.png. Any
			// non-project file sharing a project's stem is hidden.
			return files
				.Where(fi => fi.Extension.Equals(ProjectExtension, StringComparison.OrdinalIgnoreCase)
					|| !projectStems.Contains(System.IO.Path.GetFileNameWithoutExtension(fi.Name)))
				.OrderByDescending(fi => fi.LastWriteTimeUtc)
				.Take(MaxRecent)
				.Select(fi => fi.FullName)
				.ToList();
		}
		catch { return Array.Empty<string>(); }
	}

	// ── Persistence

	private static void Set(string folder)
	{
		// The cache is set even if writing settings fails. The choice then holds for this session
		// only.
		TryCreate(folder);
		_cached = folder;
		try
		{
			// WriteAllText doesn't create directories, so the SnapBar folder under AppData is made
			// first.
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigPath)!);
			File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new Settings { SaveFolder = folder }));
		}
		catch { }
	}

	private static Settings? Load()
	{
		// A missing or malformed settings file gives null, which counts as not configured.
		try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(ConfigPath)); }
		catch { return null; }
	}

	private static void TryCreate(string folder)
	{
		try { Directory.CreateDirectory(folder); }
		catch { }
	}

	private sealed class Settings
	{
		public string? SaveFolder { get; set; }
	}
}
