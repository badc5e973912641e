namespace Belsavel.Core;

/// <summary>
/// A piece of a larger text and where it starts in it. A struct, so a failed search with
/// FirstOrDefault gives a default whose Text is null rather than a null segment.
/// </summary>
public readonly record struct TextSegment(int Start, string Text)
{
    /// <summary>Exclusive end in the whole text.</summary>
    public int End => Start + Text.Length;
}
