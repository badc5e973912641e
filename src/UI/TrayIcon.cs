/*
 * A notification-area icon for Belsavel whose context menu and double-click only raise events,
 * leaving the actions to the subscriber. Update switches between the normal icon and a greyed copy
 * made at startup, and rewrites the status line, pause check mark, shortcut text and tooltip from
 * the values it is given. Dispose hides the icon before releasing it and also frees the greyed
 * icon's native handle.
 */
using System.Drawing;
using System.Windows.Forms;
using Belsavel.Native;

namespace Belsavel.UI;

/// <summary>The notification-area icon with its menu: status, pause, proofread, settings, updates, quit.</summary>
internal sealed class TrayIcon : IDisposable
{
	private readonly NotifyIcon _icon;
	private readonly ToolStripMenuItem _status;
	private readonly ToolStripMenuItem _pause;
	private readonly ToolStripMenuItem _proofread;
	/// <summary>
	/// Either the embedded icon or, if that resource is absent, the system application icon.
	/// </summary>
	private readonly Icon _normalIcon;
	/// <summary>
	/// Built once from the normal icon by MakePausedIcon; its native handle is freed explicitly in
	/// Dispose.
	/// </summary>
	private readonly Icon _pausedIcon;

	public event Action? PauseToggled;
	public event Action? ProofreadRequested;
	public event Action? SettingsRequested;
	public event Action? QuitRequested;
	public event Action? UpdateCheckRequested;

	public TrayIcon()
	{
		_normalIcon = LoadIcon();
		_pausedIcon = MakePausedIcon(_normalIcon);

		// Disabled so it acts as a read-only status line at the top of the menu.
		_status = new ToolStripMenuItem("Belsavel") { Enabled = false, Padding = new Padding(4, 3, 4, 3) };
		_pause = new ToolStripMenuItem("Pause checking", null, (_, _) => PauseToggled?.Invoke());
		_proofread = new ToolStripMenuItem("Proofread text…", null, (_, _) => ProofreadRequested?.Invoke());

		var menu = new ContextMenuStrip();
		menu.Items.Add(_status);
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add(_proofread);
		menu.Items.Add(_pause);
		menu.Items.Add(new ToolStripMenuItem("Settings…", null, (_, _) => SettingsRequested?.Invoke()));
		menu.Items.Add(new ToolStripMenuItem("Check for updates", null, (_, _) => UpdateCheckRequested?.Invoke()));
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add(new ToolStripMenuItem("Quit Belsavel", null, (_, _) => QuitRequested?.Invoke()));
		DarkChrome.Style(menu);

		_icon = new NotifyIcon
		{
			Icon = _normalIcon,
			Text = "Belsavel",
			ContextMenuStrip = menu,
			Visible = true,
		};
		// Double-clicking the icon and clicking a balloon both open settings.
		_icon.DoubleClick += (_, _) => SettingsRequested?.Invoke();
		_icon.BalloonTipClicked += (_, _) => SettingsRequested?.Invoke();
	}

	public void Update(bool paused, string engineStatus, string hotkey)
	{
		_pause.Checked = paused;
		_icon.Icon = paused ? _pausedIcon : _normalIcon;
		// While paused, the engine status is not shown; otherwise it is appended after the name.
		_status.Text = paused ? "Belsavel — paused" : "Belsavel — " + engineStatus;
		_proofread.ShortcutKeyDisplayString = hotkey; // shown greyed at the menu's right edge
		var tip = paused ? "Belsavel (paused)" : "Belsavel: " + engineStatus;
		// The tooltip is cut to its first 127 characters, so a long engine status loses only its
		// tail.
		_icon.Text = tip.Length > 127 ? tip[..127] : tip;
	}

	public void ShowBalloon(string title, string text)
		=> _icon.ShowBalloonTip(6000, title, text, ToolTipIcon.Info);

	private static Icon LoadIcon()
	{
		using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("Belsavel.Assets.belsavel.ico");
		// A missing resource falls back to the system application icon instead of failing.
		return stream is null ? SystemIcons.Application : new Icon(stream, SystemInformation.SmallIconSize);
	}

	/// <summary>The normal mark, greyed out — used while checking is paused.</summary>
	private static Icon MakePausedIcon(Icon source)
	{
		var size = SystemInformation.SmallIconSize;
		using var bitmap = new Bitmap(size.Width, size.Height);
		using var g = Graphics.FromImage(bitmap);
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		using var source32 = source.ToBitmap();
		// Each output colour channel becomes 0.30·R + 0.59·G + 0.11·B, and alpha is scaled by 0.8;
		// a pure red pixel (255,0,0,255) becomes grey about (76,76,76) with alpha 204.
		var grey = new System.Drawing.Imaging.ColorMatrix(new[]
		{
			new float[] { 0.30f, 0.30f, 0.30f, 0, 0 },
			new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
			new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
			new float[] { 0, 0, 0, 0.8f, 0 },
			new float[] { 0, 0, 0, 0, 1 },
		});
		using var attributes = new System.Drawing.Imaging.ImageAttributes();
		attributes.SetColorMatrix(grey);
		g.DrawImage(source32, new Rectangle(Point.Empty, size), 0, 0, source32.Width, source32.Height,
			GraphicsUnit.Pixel, attributes);
		// The returned Icon wraps an HICON made from the bitmap, so it stays valid after the
		// bitmap is disposed; the Icon does not own it, so Dispose destroys it.
		return Icon.FromHandle(bitmap.GetHicon());
	}

	public void Dispose()
	{
		_icon.Visible = false;
		_icon.Dispose();
		_normalIcon.Dispose();
		// Icon.FromHandle does not take ownership of the HICON made by GetHicon, so it is
		// destroyed here before the wrapper is disposed.
		NativeMethods.DestroyIcon(_pausedIcon.Handle);
		_pausedIcon.Dispose();
	}
}
