using Belsavel.Core;

namespace Belsavel.UI;

/// <summary>
/// One colour per kind of issue, shared by the proofread window's squiggles and the on-screen
/// underlines, and matching the badge: red for spelling and grammar, blue for style.
/// </summary>
internal static class IssueStyle
{
    private static readonly System.Windows.Media.Brush SpellingBrush = Frozen(Color(IssueKind.Spelling));
    private static readonly System.Windows.Media.Brush GrammarBrush = Frozen(Color(IssueKind.Grammar));
    private static readonly System.Windows.Media.Brush PunctuationBrush = Frozen(Color(IssueKind.Punctuation));
    private static readonly System.Windows.Media.Brush StyleBrush = Frozen(Color(IssueKind.Style));

    public static System.Drawing.Color Color(IssueKind kind) => kind switch
    {
        IssueKind.Spelling => System.Drawing.Color.FromArgb(242, 85, 90),
        IssueKind.Grammar => System.Drawing.Color.FromArgb(230, 60, 120),
        IssueKind.Punctuation => System.Drawing.Color.FromArgb(245, 158, 11),
        _ => System.Drawing.Color.FromArgb(91, 141, 239),
    };

    /// <summary>Frozen, so the adorner can share it across renders and threads.</summary>
    public static System.Windows.Media.Brush Brush(IssueKind kind) => kind switch
    {
        IssueKind.Spelling => SpellingBrush,
        IssueKind.Grammar => GrammarBrush,
        IssueKind.Punctuation => PunctuationBrush,
        _ => StyleBrush,
    };

    private static System.Windows.Media.Brush Frozen(System.Drawing.Color c)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }
}
