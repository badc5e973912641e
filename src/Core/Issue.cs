/*
 * Defines immutable records for findings located in checked text, with their derived end position,
 * display label, ignore key and offset shifting, plus a result wrapper.
 */
namespace Belsavel.Core;

/// <summary>A single finding, located in the user's text by character offset and length.</summary>
public sealed record Issue(
    int Offset,
    int Length,
    string Text,
    string Message,
    IReadOnlyList<string> Replacements,
    IssueKind Kind,
    string RuleId,
    string Source)
{
    public int End => Offset + Length;

    public string KindLabel => Kind switch
    {
        IssueKind.Spelling => "Spelling",
        IssueKind.Grammar => "Grammar",
        IssueKind.Punctuation => "Punctuation",
        _ => "Clarity",
    };

    /// <summary>
    /// Joins rule id and flagged text with the unit separator character, so the same text under
    /// different rules gets distinct keys.
    /// </summary>
    public string IgnoreKey => RuleId + "\x1F" + Text;

    /// <summary>
    /// Copies the issue with only Offset moved, e.g. offset 10 shifted by 5 becomes 15.
    /// </summary>
    public Issue Shifted(int delta) => this with { Offset = Offset + delta };
}

public sealed record CheckResult(IReadOnlyList<Issue> Issues, bool GrammarChecked)
{
    public static readonly CheckResult Empty = new([], true);
}
