using Belsavel.Core;

namespace Belsavel.UI;

/// <summary>
/// The colour of an issue, shared by the proofread window's squiggles and the on-screen
/// underlines, and matching the badge: blue for style, red for every other kind.
/// </summary>
internal static class IssueStyle
{
    private static readonly System.Windows.Media.Brush ProblemBrush = Frozen(Color(IssueKind.Spelling));
    private static readonly System.Windows.Media.Brush StyleBrush = Frozen(Color(IssueKind.Style));

    public static System.Drawing.Color Color(IssueKind kind) => kind == IssueKind.Style
        ? System.Drawing.Color.FromArgb(91, 141, 239)
        : System.Drawing.Color.FromArgb(242, 85, 90);

    /// <summary>Frozen, so the adorner can share it across renders and threads.</summary>
    public static System.Windows.Media.Brush Brush(IssueKind kind) => kind == IssueKind.Style ? StyleBrush : ProblemBrush;

    private static System.Windows.Media.Brush Frozen(System.Drawing.Color c)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }
}
