/*
 * Squiggles are drawn over a text box by an adorner holding the current issue list and an optional
 * selected issue. SetIssues replaces both and requests a redraw, and scrolling or resizing the box
 * also triggers one. On render, the code limits work to the visible character range and clips to
 * the box. It splits each issue into one rectangle per visual line and draws a translucent
 * highlight for the selected issue. Spelling issues get a wavy line and all other kinds get a
 * straight one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Belsavel.Core;

namespace Belsavel.UI;

/// <summary>
/// Draws squiggly underlines under the issues in a <see cref="TextBox"/>. A TextBox owns
/// its rendering, so the squiggles have to be drawn from outside with an adorner.
/// </summary>
internal sealed class SquiggleAdorner : Adorner
{
    private readonly TextBox _box;
    private IReadOnlyList<Issue> _issues = Array.Empty<Issue>();
    private Issue? _selected;

    public SquiggleAdorner(TextBox box) : base(box)
    {
        _box = box;
        // Clicks pass through to the text box underneath.
        IsHitTestVisible = false;

        box.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => InvalidateVisual()));
        box.SizeChanged += (_, _) => InvalidateVisual();
    }

    public void SetIssues(IReadOnlyList<Issue> issues, Issue? selected)
    {
        _issues = issues;
        _selected = selected;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing to draw, and no layout queries are made on empty text.
        if (_issues.Count == 0 || _box.Text.Length == 0) return;

        var first = _box.GetCharacterIndexFromLineIndex(Math.Max(0, _box.GetFirstVisibleLineIndex()));
        var last = _box.GetLastVisibleLineIndex();
        // A last visible line index below zero falls back to treating the whole text as visible.
        var end = last < 0 ? _box.Text.Length
                           : _box.GetCharacterIndexFromLineIndex(last) + _box.GetLineLength(last);

        // Keeps rectangles from lines that are partly scrolled out from being drawn outside the
        // box.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, _box.ActualWidth, _box.ActualHeight)));

        foreach (var issue in _issues)
        {
            // Skips issues wholly outside the visible range, and issues whose end lies beyond the
            // current text.
            if (issue.End < first || issue.Offset > end || issue.End > _box.Text.Length) continue;
            var brush = IssueStyle.Brush(issue.Kind);

            foreach (var rect in LineRects(issue))
            {
                // The issue is matched by reference, so an equal but separate Issue instance is
                // not highlighted. The highlight is drawn before the line so the line stays on
                // top.
                if (ReferenceEquals(issue, _selected))
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 47, 111, 235)), null, rect);
                DrawSquiggle(dc, rect, brush, issue.Kind == IssueKind.Spelling);
            }
        }

        dc.Pop();
    }

    /// <summary>One rectangle per line the issue touches — it can wrap.</summary>
    private IEnumerable<Rect> LineRects(Issue issue)
    {
        Rect? current = null;
        for (var i = issue.Offset; i < issue.End; i++)
        {
            var a = _box.GetRectFromCharacterIndex(i);
            // Using both edges and taking the min and max keeps the width positive even when the
            // trailing edge lies left of the leading one.
            var b = _box.GetRectFromCharacterIndex(i, trailingEdge: true);
            if (a.IsEmpty || b.IsEmpty) continue;

            var rect = new Rect(new Point(Math.Min(a.Left, b.Left), a.Top),
                                new Point(Math.Max(a.Left, b.Left), a.Bottom));
            // Characters whose tops are within 1 px belong to the same visual line and are merged.
            // A jump in Top starts a new rectangle, so an issue that wraps once yields two.
            if (current is { } c && Math.Abs(c.Top - rect.Top) < 1)
                current = Rect.Union(c, rect);
            else
            {
                // Zero-width rectangles are dropped so nothing is drawn for them.
                if (current is { Width: > 0 } finished) yield return finished;
                current = rect;
            }
        }
        if (current is { Width: > 0 } last) yield return last;
    }

    private static void DrawSquiggle(DrawingContext dc, Rect r, Brush brush, bool wavy)
    {
        var pen = new Pen(brush, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // The line sits 1 px above the bottom of the character box.
        var baseline = r.Bottom - 1;

        if (!wavy)
        {
            dc.DrawLine(pen, new Point(r.Left, baseline), new Point(r.Right, baseline));
            return;
        }

        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            sg.BeginFigure(new Point(r.Left, baseline), isFilled: false, isClosed: false);
            var up = true;
            // Zigzags every 2.2 px between the baseline and 1.4 px above it. For a width of 10,
            // the points fall at 2.2, 4.4, 6.6 and 8.8, and the last 1.2 px gets no segment.
            for (double x = r.Left + 2.2; x <= r.Right; x += 2.2)
            {
                sg.LineTo(new Point(x, up ? baseline - 1.4 : baseline), isStroked: true, isSmoothJoin: true);
                up = !up;
            }
        }
        // Freezing makes the geometry immutable, which reduces rendering overhead for a shape
        // built anew on each render.
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
}
