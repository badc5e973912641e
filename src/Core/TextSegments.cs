namespace Belsavel.Core;

public static class TextSegments
{
    /// <summary>
    /// Cuts the text into paragraphs at line breaks, leaving blank ones out, each with its offset in
    /// the whole text. A paragraph longer than <paramref name="max"/> is cut at white space, so
    /// each piece can be cached and sent on its own.
    /// </summary>
    public static List<TextSegment> Split(string text, int max)
    {
        var segments = new List<TextSegment>();
        var start = 0;
        while (start <= text.Length)
        {
            var lineEnd = text.IndexOfAny(['\r', '\n'], start);
            if (lineEnd < 0) lineEnd = text.Length;
            AddParagraph(segments, text, start, lineEnd, max);
            // "\r\n" counts as one break; a lone "\r" or "\n" as one too.
            start = lineEnd + (lineEnd + 1 < text.Length && text[lineEnd] == '\r' && text[lineEnd + 1] == '\n' ? 2 : 1);
        }
        return segments;
    }

    private static void AddParagraph(List<TextSegment> segments, string text, int start, int end, int max)
    {
        while (end - start > max)
        {
            // The last white space inside the limit ends the piece; with none, the cut falls at
            // the limit itself.
            var cut = text.LastIndexOfAny([' ', '\t'], start + max - 1, max - 1);
            var pieceEnd = cut > start ? cut + 1 : start + max;
            Add(segments, text, start, pieceEnd);
            start = pieceEnd;
        }
        Add(segments, text, start, end);
    }

    private static void Add(List<TextSegment> segments, string text, int start, int end)
    {
        if (end > start && !text.AsSpan(start, end - start).IsWhiteSpace())
            segments.Add(new TextSegment(start, text[start..end]));
    }
}
