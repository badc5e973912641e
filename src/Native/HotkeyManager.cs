using System.Windows.Input;
using System.Windows.Interop;
using Belsavel.Core;

namespace Belsavel.Native;

/// <summary>
/// Global hotkeys via the standard Win32 RegisterHotKey mechanism (works regardless of which app has focus).
/// Gesture format: "Ctrl+Alt+P", "Win+Shift+G", "F9" …
/// </summary>
internal sealed class HotkeyManager : IDisposable
{
	private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;
	private const uint MOD_NOREPEAT = 0x4000;
	private const uint VK_F1 = 0x70, VK_F24 = 0x87;
	private const int WM_HOTKEY = 0x0312;

	private readonly HwndSource _source;
	private readonly Dictionary<int, Action> _handlers = new();
	private int _nextId = 1;

	public HotkeyManager()
	{
		// HWND_MESSAGE gives a message-only window: it receives WM_HOTKEY but is never shown.
		_source = new HwndSource(new HwndSourceParameters("Belsavel.Hotkeys")
		{
			ParentWindow = new IntPtr(-3) /* HWND_MESSAGE */,
			WindowStyle = 0,
		});
		_source.AddHook(WndProc);
	}

	/// <summary>Registers a gesture; returns false when it is malformed or taken by another app.</summary>
	public bool Register(string gesture, Action handler)
	{
		if (!TryParse(gesture, out uint mods, out uint vk)) return false;
		// Ids are never reused, even when registration fails.
		int id = _nextId++;
		// MOD_NOREPEAT keeps a held key from firing the handler again and again.
		if (!NativeMethods.RegisterHotKey(_source.Handle, id, mods | MOD_NOREPEAT, vk))
		{
			Log.Warn("Hotkey " + gesture + " is already in use by another app");
			return false;
		}
		_handlers[id] = handler;
		return true;
	}

	public void UnregisterAll()
	{
		foreach (int id in _handlers.Keys) NativeMethods.UnregisterHotKey(_source.Handle, id);
		_handlers.Clear();
	}

	public static bool TryParse(string gesture, out uint modifiers, out uint vk)
	{
		modifiers = 0;
		vk = 0;
		if (string.IsNullOrWhiteSpace(gesture)) return false;
		foreach (string part in gesture.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			switch (part.ToLowerInvariant())
			{
				case "ctrl" or "control": modifiers |= MOD_CONTROL; continue;
				case "alt": modifiers |= MOD_ALT; continue;
				case "shift": modifiers |= MOD_SHIFT; continue;
				case "win" or "windows": modifiers |= MOD_WIN; continue;
			}
			// Bare digits map to Key.D0–D9; the Key enum has no names that are just a digit.
			string keyName = part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part; // "5" -> D5
			// A second non-modifier key makes the gesture invalid.
			if (!Enum.TryParse(keyName, ignoreCase: true, out Key key) || vk != 0)
				return false;
			vk = (uint)KeyInterop.VirtualKeyFromKey(key);
		}
		// Modifier-only gestures are rejected, and so is a key alone unless it is a function key:
		// "F9" by itself is fine, a bare letter would swallow the user's typing.
		return vk != 0 && (modifiers != 0 || vk is >= VK_F1 and <= VK_F24);
	}

	private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		// wParam carries the id passed to RegisterHotKey.
		if (msg == WM_HOTKEY && _handlers.TryGetValue(wParam.ToInt32(), out var handler))
		{
			handled = true;
			// A throwing handler is logged rather than escaping into the message loop.
			try { handler(); } catch (Exception ex) { Log.Error("Hotkey handler failed", ex); }
		}
		return IntPtr.Zero;
	}

	public void Dispose()
	{
		UnregisterAll();
		_source.RemoveHook(WndProc);
		_source.Dispose();
	}
}
