using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SnapBar.Core;

namespace SnapBar.Win;

/// <summary>
/// Registers the capture hotkeys — PrintScreen = region, Shift+PrintScreen = window,
/// Ctrl+PrintScreen = full screen — via an invisible HWND and the Win32 hotkey call. WPF
/// has no global-shortcut API. Combos are registered with
/// <c>MOD_NOREPEAT</c> so holding PrintScreen doesn't machine-gun-fire captures, and any
/// combo another app owns is silently skipped (registration fails) rather than crashing.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
	// ── Win32
	private const int    WmHotkey        = 0x0312;
	private const uint   ModControl      = 0x0002;
	private const uint   ModShift        = 0x0004;
	private const uint   ModNoRepeat     = 0x4000;
	private const uint   VkSnapshot      = 0x2C; // VK_SNAPSHOT (PrintScreen)

	// ── Fields
	private readonly HwndSource _source;
	private readonly Dictionary<int, CaptureMode> _registered = new();
	private int _nextId = 1;

	public event Action<CaptureMode>? HotkeyPressed;

	public HotkeyManager()
	{
		// Message-only window so it survives focus changes and never shows up in screenshots.
		var parameters = new HwndSourceParameters("SnapBarHotkeys")
		{
			HwndSourceHook = WndProc,
			// HWND_MESSAGE — makes this a message-only window, never visible.
			ParentWindow = new nint(-3),
		};
		// The message window must exist before Register. Its handle is the target for every
		// hotkey, and WM_HOTKEY arrives in WndProc.
		_source = new HwndSource(parameters);
	}

	public void RegisterDefaults()
	{
		Register(CaptureMode.Region,     modifiers: 0,             key: VkSnapshot);
		Register(CaptureMode.Window,     modifiers: ModShift,      key: VkSnapshot);
		Register(CaptureMode.FullScreen, modifiers: ModControl,    key: VkSnapshot);
	}

	private void Register(CaptureMode mode, uint modifiers, uint key)
	{
		// The id advances even when registration fails, so ids are never reused. Only successful
		// ids enter _registered, and that is all WndProc and Dispose use.
		var id = _nextId++;
		// ModNoRepeat is added to every combo. A false return (combo owned elsewhere) leaves that
		// mode without a hotkey.
		if (RegisterHotKey(_source.Handle, id, modifiers | ModNoRepeat, key))
			_registered[id] = mode;
	}

	private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		// wParam carries the id given to RegisterHotKey. Unknown ids are left unhandled.
		if (msg == WmHotkey && _registered.TryGetValue(wParam.ToInt32(), out var mode))
		{
			HotkeyPressed?.Invoke(mode);
			handled = true;
		}
		return nint.Zero;
	}

	public void Dispose()
	{
		// Unregister before disposing the source, because each id is tied to its handle.
		foreach (var id in _registered.Keys)
			UnregisterHotKey(_source.Handle, id);
		_registered.Clear();
		_source.Dispose();
	}

	// ── P/Invoke

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool UnregisterHotKey(nint hWnd, int id);
}
