namespace Belsavel.Core;

/// <summary>Which suggestions "Accept all" may apply in one go.</summary>
public static class AcceptAllPlan
{
    /// <summary>
    /// The issues with at least one replacement, none overlapping another one picked: applying two
    /// replacements over the same characters would garble them. Earlier issues win.
    /// </summary>
    public static List<Issue> Pick(IEnumerable<Issue> issues)
    {
        var picked = new List<Issue>();
        foreach (var issue in issues.Where(i => i.Replacements.Count > 0).OrderBy(i => i.Offset))
        {
            if (picked.Count == 0 || issue.Offset >= picked[^1].End)
                picked.Add(issue);
        }
        return picked;
    }
}
