/*
 * Lists the selectable languages and turns a stored setting into a concrete code. An empty setting
 * or "auto" falls back to the current culture: first an exact name match, then the first entry
 * sharing its language, else en-US. SpellFallbacks then widens a code into a sequence of
 * dictionary locales to try.
 */
namespace Belsavel.Core;

/// <summary>
/// Language codes accepted by Belsavel and LanguageTool.
/// </summary>
public sealed record LanguageOption(string Code, string Name)
{
    public override string ToString() => Name;
}

public static class Languages
{
    public static readonly IReadOnlyList<LanguageOption> All =
    [
        new("auto", "Automatic (Windows language)"),
        new("en-ZA", "English (South Africa)"),
        new("en-GB", "English (UK)"),
        new("en-US", "English (US)"),
        new("en-AU", "English (Australia)"),
        new("en-CA", "English (Canada)"),
        new("en-NZ", "English (New Zealand)"),
        new("de-DE", "German"),
        new("fr", "French"),
        new("es", "Spanish"),
        new("nl", "Dutch"),
        new("pt-PT", "Portuguese (Portugal)"),
        new("pt-BR", "Portuguese (Brazil)"),
        new("it", "Italian"),
        new("pl-PL", "Polish"),
        new("sv", "Swedish"),
        new("da-DK", "Danish"),
        new("uk-UA", "Ukrainian"),
    ];

    public static string Resolve(string setting)
    {
        // Any other non-blank setting is returned as is, even if it is not in All.
        if (!string.IsNullOrWhiteSpace(setting) && !setting.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return setting;

        var ui = System.Globalization.CultureInfo.CurrentCulture.Name;
        var match = All.FirstOrDefault(l => l.Code.Equals(ui, StringComparison.OrdinalIgnoreCase));
        if (match is not null && match.Code != "auto")
            return match.Code;

        // Map a language-only tag (e.g. "en") to any known variant of that language.
        var neutral = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        // Entries are searched in list order, so a culture of "en-IE" resolves to en-ZA, the first
        // English entry.
        var byNeutral = All.FirstOrDefault(l => l.Code != "auto" && l.Code.Split('-')[0].Equals(neutral, StringComparison.OrdinalIgnoreCase));
        // Reached when no entry shares the culture's language.
        return byNeutral?.Code ?? "en-US";
    }

    /// <summary>Dictionary locales to try for built-in spelling, requested locale first.</summary>
    public static IEnumerable<string> SpellFallbacks(string code)
    {
        yield return code;
        var neutral = code.Split('-')[0];
        // For "en-AU" this yields en-AU, en-GB, en-US, with no duplicate when the code is already
        // en-GB or en-US.
        if (neutral == "en")
        {
            if (code != "en-GB") yield return "en-GB";
            if (code != "en-US") yield return "en-US";
        }
        else if (neutral != code)
        {
            yield return neutral;
        }
    }
}
