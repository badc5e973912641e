using Belsavel.Core;

namespace Belsavel.UI;

/// <summary>
/// An issue as the suggestion card and the proofread window bind it. The id travels with each
/// replacement, so a click on a replacement button knows which issue it belongs to.
/// </summary>
public sealed class IssueViewModel
{
    public IssueViewModel(int id, Issue issue)
    {
        Id = id;
        Issue = issue;
        Replacements = issue.Replacements.Select(r => new ReplacementViewModel(id, r)).ToList();
    }

    public int Id { get; }
    public Issue Issue { get; }
    public string Message => Issue.Message;
    public IReadOnlyList<ReplacementViewModel> Replacements { get; }

    /// <summary>A spelling issue is fixed by teaching the word; any other by turning its rule off.</summary>
    public string SecondaryLabel => Issue.Kind == IssueKind.Spelling ? "Add to dictionary" : "Turn off this rule";
}

public sealed record ReplacementViewModel(int IssueId, string Value);
