namespace Belsavel.Core;

/// <summary>The one edited span between two texts: OldLength characters at Start became NewLength.</summary>
public readonly record struct TextEdit(int Start, int OldLength, int NewLength)
{
    public int OldEnd => Start + OldLength;
    public int Delta => NewLength - OldLength;
}

public static class TextDiff
{
    /// <summary>
    /// The span between the common prefix and the common suffix. A text box edit is one typed or
    /// pasted span, so this is exact for it; anything bigger is treated as one wide edit.
    /// </summary>
    public static TextEdit Compute(string oldText, string newText)
    {
        var shorter = Math.Min(oldText.Length, newText.Length);
        var prefix = 0;
        while (prefix < shorter && oldText[prefix] == newText[prefix]) prefix++;
        // The suffix may not reach into the prefix, or "aa" -> "aaa" would count characters twice.
        var suffix = 0;
        while (suffix < shorter - prefix
               && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix]) suffix++;
        return new TextEdit(prefix, oldText.Length - prefix - suffix, newText.Length - prefix - suffix);
    }

    /// <summary>
    /// The issue moved into <paramref name="current"/>: one wholly before the edit stays, one wholly
    /// after it moves by the length difference, and one the edit touches is dropped (null).
    /// </summary>
    public static Issue? Rebase(Issue issue, TextEdit edit, string current)
    {
        Issue moved;
        if (issue.End <= edit.Start) moved = issue;
        else if (issue.Offset >= edit.OldEnd) moved = issue.Shifted(edit.Delta);
        else return null;

        // An edit right at the issue's edge that leaves a letter against it ("teh" typed on to
        // "tehn") has changed the word itself, so it touches the issue too.
        if (issue.End == edit.Start && JoinsWord(current, moved.End)) return null;
        if (issue.Offset == edit.OldEnd && JoinsWord(current, moved.Offset - 1)) return null;
        return moved;
    }

    private static bool JoinsWord(string text, int at) =>
        at >= 0 && at < text.Length && char.IsLetterOrDigit(text[at]);
}
