/*
 * A click-through, always-on-top layered window that paints coloured underlines under issue
 * rectangles of the active field. Render filters the issues, sizes a canvas around the field,
 * skips work when a signature string of the geometry and highlight is unchanged, draws into a
 * 32-bit ARGB bitmap and hands it to Push, which presents it through UpdateLayeredWindow. Hide and
 * Render share the _visible flag and _lastSignature, so after Hide the next Render always redraws
 * and shows the window again.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Belsavel.Core;
using Belsavel.Monitor;
using Belsavel.Native;

namespace Belsavel.UI;

/// <summary>
/// Click-through layered window that draws squiggly underlines over the located text inside the
/// active field, like a spellchecker. Rendered with UpdateLayeredWindow so the per-pixel alpha
/// (real antialiased curves) survives onto the desktop.
/// </summary>
internal sealed class UnderlineOverlay : NativeWindow, IDisposable
{
	private const int WS_POPUP = unchecked((int)0x80000000);
	private const int WS_EX_TOPMOST = 0x00000008;
	private const int WS_EX_TRANSPARENT = 0x00000020;
	private const int WS_EX_TOOLWINDOW = 0x00000080;
	private const int WS_EX_LAYERED = 0x00080000;
	private const int WS_EX_NOACTIVATE = 0x08000000;

	private const int WM_MOUSEACTIVATE = 0x0021;
	private const int WM_NCHITTEST = 0x0084;
	private const int WM_DPICHANGED = 0x02E0;
	private const int MA_NOACTIVATE = 3;
	private const int HTTRANSPARENT = -1;

	private const int SW_HIDE = 0;
	private const int SW_SHOWNOACTIVATE = 4;
	private const uint SWP_NOSIZE = 0x0001;
	private const uint SWP_NOMOVE = 0x0002;
	private const uint SWP_NOACTIVATE = 0x0010;

	private const byte AC_SRC_OVER = 0;
	private const byte AC_SRC_ALPHA = 1;
	private const int ULW_ALPHA = 2;

	/// <summary>
	/// Tracks whether the window is currently shown, avoiding a repeated ShowWindow on every
	/// redraw.
	/// </summary>
	private bool _visible;
	/// <summary>
	/// Empty after Hide, so no signature from Render can match it.
	/// </summary>
	private string _lastSignature = "";

	public UnderlineOverlay()
	{
		// Starts as a 1×1 window; UpdateLayeredWindow later gives it the field's position and
		// size.
		CreateHandle(new CreateParams
		{
			Caption = "Belsavel underlines",
			X = 0,
			Y = 0,
			Width = 1,
			Height = 1,
			Style = WS_POPUP,
			ExStyle = WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED
				| WS_EX_TRANSPARENT | WS_EX_TOPMOST,
		});
	}

	protected override void WndProc(ref Message m)
	{
		switch (m.Msg)
		{
			case WM_MOUSEACTIVATE:
				// Clicking never activates the overlay, so focus stays in the field being checked.
				m.Result = new IntPtr(MA_NOACTIVATE);
				break;
			case WM_NCHITTEST:
				// Hit-testing reports transparent, so mouse input goes to the window underneath.
				m.Result = new IntPtr(HTTRANSPARENT);
				break;
			case WM_DPICHANGED:
				// Answered with zero here instead of reaching base.WndProc.
				m.Result = IntPtr.Zero;
				break;
			default:
				base.WndProc(ref m);
				break;
		}
	}

	/// <summary>Draw underlines for the snapshot's issues; <paramref name="highlightId"/> gets an extra tint.</summary>
	public void Render(FieldSnapshot snapshot, int? highlightId)
	{
		// Issues without located rectangles cannot be drawn, so they are dropped; if none remain,
		// or the field is inactive, the overlay hides.
		var issues = snapshot.Issues.Where(i => i.Rects.Length > 0).ToList();
		if (!snapshot.IsActive || issues.Count == 0)
		{
			Hide();
			return;
		}

		// Adds 6 pixels on each side and 8 above and below; a 200×30 field at (100,50) gives a
		// 212×46 area at (94,42), leaving room for strokes below the text.
		var area = Rectangle.Inflate(snapshot.FieldRect, 6, 8);
		// Empty areas and areas over 10000 pixels on a side hide the overlay instead of allocating
		// a bitmap.
		if (area.Width <= 0 || area.Height <= 0 || area.Width > 10000 || area.Height > 10000)
		{
			Hide();
			return;
		}

		// Skip the redraw when nothing about the picture changed.
		var signature = Signature(area, issues, highlightId);
		if (_visible && signature == _lastSignature) return;
		_lastSignature = signature;

		// DPI scale at the area's centre, used to size stroke thickness and wave shape.
		double scale = NativeMethods.ScaleAt(new Point(area.X + area.Width / 2, area.Y + area.Height / 2));

		using var bitmap = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		using (var g = Graphics.FromImage(bitmap))
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.Clear(Color.Transparent);

			foreach (var issue in issues)
			{
				var color = IssueStyle.Color(issue.Issue.Kind);
				bool highlighted = issue.Id == highlightId;
				foreach (var rect in issue.Rects)
				{
					// Converts screen coordinates to bitmap coordinates; with the area at (94,42),
					// a rect at (120,70) draws at (26,28).
					var local = new Rectangle(rect.X - area.X, rect.Y - area.Y, rect.Width, rect.Height);
					if (highlighted)
					{
						// The highlighted issue also gets a light fill of its own colour at alpha
						// 48.
						using var fill = new SolidBrush(Color.FromArgb(48, color));
						g.FillRectangle(fill, local);
					}

					// Spelling issues get the wavy line; every other kind gets a straight one.
					DrawUnderline(g, local, color, issue.Issue.Kind == IssueKind.Spelling, scale);
				}
			}
		}

		Push(bitmap, area.Location);
		if (!_visible)
		{
			NativeMethods.ShowWindow(Handle, SW_SHOWNOACTIVATE);
			_visible = true;
		}
		// Re-asserted on every draw so the overlay stays above windows that became topmost after
		// it.
		NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
			SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE);
	}

	public void Hide()
	{
		if (!_visible) return;
		NativeMethods.ShowWindow(Handle, SW_HIDE);
		_visible = false;
		_lastSignature = "";
	}

	private static void DrawUnderline(Graphics g, Rectangle r, Color color, bool wavy, double scale)
	{
		// Never thinner than 1.5 pixels: scale 1 gives 1.6 and scale 2 gives 3.2.
		float thickness = (float)Math.Max(1.5, 1.6 * scale);
		// Centres the stroke half its thickness above the bottom edge, keeping it inside the
		// rectangle.
		float y = r.Bottom - thickness / 2;
		using var pen = new Pen(color, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

		if (!wavy)
		{
			g.DrawLine(pen, r.Left + 1, y, r.Right - 1, y);
			return;
		}

		float amplitude = (float)(1.3 * scale);
		float step = (float)(2.2 * scale);
		var points = new List<PointF>();
		bool down = true;
		// Points alternate between amplitude above the baseline and the baseline itself; at scale
		// 1, a rect from 0 to 10 yields x = 1, 3.2, 5.4, 7.6, since 9.8 passes the limit of 9.
		for (float x = r.Left + 1; x <= r.Right - 1; x += step)
		{
			points.Add(new PointF(x, y - (down ? amplitude : 0f)));
			down = !down;
		}
		// A rect too narrow for two points, such as width 2, gets a straight line across its full
		// width.
		if (points.Count < 2)
			g.DrawLine(pen, r.Left, y, r.Right, y);
		else
			g.DrawLines(pen, points.ToArray());
	}

	/// <summary>Composite the ARGB bitmap at screen position and present it via UpdateLayeredWindow.</summary>
	private void Push(Bitmap bitmap, Point position)
	{
		var screenDc = NativeMethods.GetDC(IntPtr.Zero);
		var memDc = NativeMethods.CreateCompatibleDC(screenDc);
		IntPtr hBitmap = IntPtr.Zero;
		IntPtr oldBitmap = IntPtr.Zero;
		try
		{
			// A fully transparent background colour keeps the bitmap's per-pixel alpha in the GDI
			// bitmap.
			hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
			oldBitmap = NativeMethods.SelectObject(memDc, hBitmap);

			var size = new NativeMethods.SIZE(bitmap.Width, bitmap.Height);
			var source = new NativeMethods.POINT(0, 0);
			var screenPos = new NativeMethods.POINT(position.X, position.Y);
			var blend = new NativeMethods.BLENDFUNCTION
			{
				BlendOp = AC_SRC_OVER,
				SourceConstantAlpha = 255,
				AlphaFormat = AC_SRC_ALPHA,
			};
			// Moves, resizes and repaints the window in one call, blending by the bitmap's own
			// alpha since ULW_ALPHA and AC_SRC_ALPHA are set.
			NativeMethods.UpdateLayeredWindow(Handle, screenDc, ref screenPos, ref size, memDc, ref source, 0,
				ref blend, ULW_ALPHA);
		}
		finally
		{
			NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
			// The old bitmap is selected back before the new one is deleted; if GetHbitmap failed,
			// nothing was selected and this is skipped.
			if (hBitmap != IntPtr.Zero)
			{
				NativeMethods.SelectObject(memDc, oldBitmap);
				NativeMethods.DeleteObject(hBitmap);
			}
			NativeMethods.DeleteDC(memDc);
		}
	}

	private static string Signature(Rectangle area, List<OverlayIssue> issues, int? highlightId)
	{
		var sb = new System.Text.StringBuilder();
		// Encodes the area, highlight, and each issue's id, kind and rectangles, so any change to
		// what would be drawn changes the string.
		sb.Append(area).Append('|').Append(highlightId);
		foreach (var issue in issues)
		{
			sb.Append('|').Append(issue.Id).Append((int)issue.Issue.Kind);
			foreach (var r in issue.Rects) sb.Append(r.X).Append(',').Append(r.Y).Append(',').Append(r.Width).Append(',').Append(r.Height);
		}
		return sb.ToString();
	}

	public void Dispose() => DestroyHandle();
}
