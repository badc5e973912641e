/*
 * Declares the Win32 functions, structs and constants the app calls from user32, gdi32, dwmapi and
 * shcore, plus three small managed wrappers. GetWindowLongPtr and SetWindowLongPtr pick the 64-bit
 * or 32-bit entry point by pointer size. IdleTime turns GetLastInputInfo into a TimeSpan, and
 * ScaleAt turns a monitor's effective DPI into a scale factor. The structs use sequential layout
 * so their fields line up with the native structures they are marshalled to.
 */
using System.Runtime.InteropServices;

namespace Belsavel.Native;

/// <summary>The Win32 calls Belsavel makes, declared for 64-bit (and 32-bit) Windows.</summary>
internal static class NativeMethods
{
	/// <summary>
	/// Passed as hWndInsertAfter to SetWindowPos, this value puts the window above every
	/// non-topmost window.
	/// </summary>
	public static readonly IntPtr HWND_TOPMOST = new(-1);

	/// <summary>
	/// Index for the extended style word; read it, OR in the WS_EX flags below, then write it back.
	/// </summary>
	public const int GWL_EXSTYLE = -20;
	public const int WS_EX_TOOLWINDOW = 0x00000080;
	public const int WS_EX_NOACTIVATE = 0x08000000;

	/// <summary>
	/// With this flag a point that lies off every monitor still maps to the nearest monitor.
	/// </summary>
	private const uint MONITOR_DEFAULTTONEAREST = 2;
	/// <summary>
	/// Effective DPI includes the user's display scale setting, so 150% reads as 144 dpi.
	/// </summary>
	private const int MDT_EFFECTIVE_DPI = 0;

	[StructLayout(LayoutKind.Sequential)]
	public struct POINT
	{
		public int X;
		public int Y;

		public POINT(int x, int y)
		{
			X = x;
			Y = y;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SIZE
	{
		public int cx;
		public int cy;

		public SIZE(int cx, int cy)
		{
			this.cx = cx;
			this.cy = cy;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	/// <summary>
	/// The four bytes must stay in this order; SourceConstantAlpha 255 leaves per-pixel alpha
	/// unscaled.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BLENDFUNCTION
	{
		public byte BlendOp;
		public byte BlendFlags;
		public byte SourceConstantAlpha;
		public byte AlphaFormat;
	}

	/// <summary>
	/// Native code checks cbSize, so it must be set to the struct's size before every call.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct LASTINPUTINFO
	{
		public uint cbSize;
		public uint dwTime;
	}

	// ---- Windows and focus ----

	[DllImport("user32.dll")]
	public static extern IntPtr GetForegroundWindow();

	/// <summary>
	/// Returns the owning thread's id and writes the owning process id to processId.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool IsWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

	/// <summary>GetWindowLongPtr exists only in 64-bit user32; 32-bit Windows has GetWindowLong.</summary>
	public static IntPtr GetWindowLongPtr(IntPtr hWnd, int index) =>
		IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : new IntPtr(GetWindowLong32(hWnd, index));

	/// <summary>
	/// Returns the previous style value; on 32-bit the value is narrowed with ToInt32, which is
	/// exact there.
	/// </summary>
	public static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value) =>
		IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : new IntPtr(SetWindowLong32(hWnd, index, value.ToInt32()));

	/// <summary>
	/// The W entry points are named explicitly because each function exists only under its suffixed
	/// name.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
	private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
	private static extern int GetWindowLong32(IntPtr hWnd, int index);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
	private static extern int SetWindowLong32(IntPtr hWnd, int index, int value);

	/// <summary>
	/// Returns an HRESULT, where 0 means success; value is read through the pointer with size
	/// bytes.
	/// </summary>
	[DllImport("dwmapi.dll")]
	public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetCursorPos(out POINT point);

	/// <summary>Physical pixels in this per-monitor-aware process, like UI Automation's rectangles.</summary>
	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

	// ---- Hotkeys and clipboard ----

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

	/// <summary>
	/// hWnd and id must match the pair given to RegisterHotKey.
	/// </summary>
	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

	/// <summary>
	/// The number changes whenever the clipboard's contents change, so comparing two readings tells
	/// whether something was copied in between.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern uint GetClipboardSequenceNumber();

	// ---- GDI, for the layered underline window ----

	[DllImport("user32.dll")]
	public static extern IntPtr GetDC(IntPtr hWnd);

	/// <summary>
	/// Each DC from GetDC must be handed back here on the same window.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

	[DllImport("gdi32.dll")]
	public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

	/// <summary>
	/// Returns the object that was selected before; it goes back into the DC before the DC and the
	/// new object are deleted.
	/// </summary>
	[DllImport("gdi32.dll")]
	public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

	[DllImport("gdi32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool DeleteObject(IntPtr hObject);

	[DllImport("gdi32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool DeleteDC(IntPtr hDC);

	/// <summary>
	/// crKey only matters with the colour-key flag; with per-pixel alpha the BLENDFUNCTION decides
	/// the blend.
	/// </summary>
	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
		IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int flags);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool DestroyIcon(IntPtr hIcon);

	// ---- Input ----

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

	/// <summary>
	/// The return value is negative while the key is held, because the high bit is set.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern short GetAsyncKeyState(int vKey);

	/// <summary>
	/// size must be the marshalled size of one INPUT; the return value is how many inputs were
	/// inserted.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern uint SendInput(uint count, [In] InputSender.INPUT[] inputs, int size);

	/// <summary>How long since the user last pressed a key or moved the mouse, in any app.</summary>
	public static TimeSpan IdleTime()
	{
		// Both fields are unsigned 32-bit, matching the native DWORDs.
		var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
		// On failure the user is treated as just active rather than idle.
		if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
		// Both are milliseconds since boot in 32 bits; unsigned subtraction survives the wrap
		// after 49.7 days.
		return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
	}

	// ---- DPI ----

	[DllImport("user32.dll")]
	private static extern IntPtr MonitorFromPoint(POINT point, uint flags);

	/// <summary>
	/// Returns an HRESULT; 0 means the DPI values were written.
	/// </summary>
	[DllImport("shcore.dll")]
	private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

	/// <summary>The scale (dpi / 96) of the monitor at a point in physical screen pixels.</summary>
	public static double ScaleAt(System.Drawing.Point point)
	{
		// Example: a monitor at 144 dpi gives 144 / 96 = 1.5, and any failure gives 1.0, so
		// callers never divide by zero.
		var monitor = MonitorFromPoint(new POINT(point.X, point.Y), MONITOR_DEFAULTTONEAREST);
		return GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 ? dpiX / 96.0 : 1.0;
	}
}
