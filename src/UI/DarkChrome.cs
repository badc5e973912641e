using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Belsavel.Native;
using Color = System.Drawing.Color;

namespace Belsavel.UI;

/// <summary>Dark colours for the pieces Windows draws itself: the tray menu and title bars.</summary>
internal static class DarkChrome
{
    private static readonly Color Back = Color.FromArgb(43, 43, 43);
    private static readonly Color Hover = Color.FromArgb(65, 65, 65);
    private static readonly Color Border = Color.FromArgb(60, 60, 60);
    private static readonly Color Text = Color.FromArgb(240, 240, 240);
    private static readonly Color DimText = Color.FromArgb(150, 150, 150);

    // DWMWA_USE_IMMERSIVE_DARK_MODE is 20 from Windows 10 20H1; earlier builds used 19.
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DarkModeAttributeBefore20H1 = 19;

    public static void Style(ContextMenuStrip menu)
    {
        menu.Renderer = new DarkRenderer();
        menu.BackColor = Back;
    }

    /// <summary>Asks DWM for the dark title bar; EnsureHandle lets it run from a constructor.</summary>
    public static void UseDarkTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var on = 1;
        if (NativeMethods.DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)) != 0)
            NativeMethods.DwmSetWindowAttribute(handle, DarkModeAttributeBefore20H1, ref on, sizeof(int));
    }

    private sealed class DarkRenderer() : ToolStripProfessionalRenderer(new DarkColors())
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The disabled status line would otherwise be drawn in the light theme's grey. A menu
            // item's shortcut comes in a second pass with its own text, and is drawn dim.
            e.TextColor = e.Item.Enabled && e.Text == e.Item.Text ? Text : DimText;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // The stock check mark is a black glyph, unreadable on the dark menu.
            using var pen = new System.Drawing.Pen(Text, 2);
            var r = e.ImageRectangle;
            e.Graphics.DrawLines(pen, new[]
            {
                new System.Drawing.Point(r.Left + 3, r.Top + r.Height / 2),
                new System.Drawing.Point(r.Left + r.Width / 2 - 1, r.Bottom - 4),
                new System.Drawing.Point(r.Right - 3, r.Top + 3),
            });
        }
    }

    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Back;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Border;
    }
}
