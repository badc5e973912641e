namespace Belsavel.Core;

/// <summary>What sort of finding an issue is; decides its colour, underline shape and label.</summary>
public enum IssueKind
{
    Spelling,
    Grammar,
    Punctuation,
    Style,
}
