/*
 * Unit tests cover settings persistence, the user dictionary, paragraph splitting, diffing and
 * rebasing issues across an edit, picking issues for accept-all, the LRU cache and language
 * resolution. Only the tests that touch disk call FreshData first; the others work purely in
 * memory.
 */
using System.Globalization;
using Belsavel.Core;
using Xunit;

namespace Belsavel.Tests;

public class SettingsAndDictionaryTests
{
    [Fact]
    public void Settings_survive_a_save_and_load()
    {
        TestEnvironment.FreshData();
        var settings = new AppSettings
        {
            Engine = GrammarEngineMode.Custom,
            CustomServerUrl = "http://localhost:9999",
            PickyMode = true,
            CheckDelayMs = 1500,
            DisabledRules = ["EN_A_VS_AN"],
            ExcludedApps = ["notepad"],
        };
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal(GrammarEngineMode.Custom, loaded.Engine);
        Assert.Equal("http://localhost:9999", loaded.CustomServerUrl);
        Assert.True(loaded.PickyMode);
        Assert.Equal(1500, loaded.CheckDelayMs);
        Assert.Equal(["EN_A_VS_AN"], loaded.DisabledRules);
        Assert.Equal(["notepad"], loaded.ExcludedApps);
        // Save must leave no ".tmp" file behind once it returns.
        Assert.False(File.Exists(AppPaths.SettingsFile + ".tmp"));
    }

    [Fact]
    public void An_unreadable_settings_file_gives_the_defaults()
    {
        TestEnvironment.FreshData();
        Directory.CreateDirectory(AppPaths.Roaming);
        // The JSON is cut off mid-value; Load must fall back to defaults instead of throwing.
        File.WriteAllText(AppPaths.SettingsFile, "{ \"Engine\": ");

        var loaded = SettingsStore.Load();
        Assert.Equal(GrammarEngineMode.Cloud, loaded.Engine);
        Assert.Equal(AppSettings.DefaultExcludedApps(), loaded.ExcludedApps);
    }

    [Fact]
    public void A_word_added_to_the_dictionary_is_seen_by_a_second_instance()
    {
        TestEnvironment.FreshData();
        var first = new UserDictionary();
        first.Add("Belsavel");
        first.Add("zyxt");
        first.Remove("zyxt");

        // The second instance reads from disk: lookup ignores case ("belsavel"), while Words keeps
        // the casing that was added, and the removed word is gone.
        var second = new UserDictionary();
        Assert.True(second.Contains("belsavel"));
        Assert.False(second.Contains("zyxt"));
        Assert.Equal(["Belsavel"], second.Words);
    }

    [Fact]
    public void A_clone_is_independent_of_its_source()
    {
        var live = new AppSettings();
        var draft = live.Clone();
        // The clone must have its own lists; a shallow copy would let edits to the draft reach the
        // live settings.
        draft.ExcludedApps.Add("notepad");

        Assert.DoesNotContain("notepad", live.ExcludedApps);
    }
}

public class TextRulesTests
{
    [Fact]
    public void Segments_are_paragraphs_with_their_offsets_and_blanks_left_out()
    {
        // Blank and whitespace-only lines are dropped, and "\r" is kept out of "One two.", whose
        // span is 0 to 8.
        var text = "One two.\r\n\r\n  \nThree four.\nFive";
        var segments = TextSegments.Split(text, 3000);

        Assert.Equal(["One two.", "Three four.", "Five"], segments.Select(s => s.Text));
        foreach (var s in segments)
            Assert.Equal(s.Text, text.Substring(s.Start, s.End - s.Start));
    }

    [Fact]
    public void A_long_paragraph_is_cut_at_white_space_and_an_unbroken_one_at_the_limit()
    {
        // With a limit of 12, "alpha beta gamma delta" (22 characters) breaks after the space into
        // "alpha beta " and "gamma delta", while 25 x's give 12, 12 and 1.
        var text = "alpha beta gamma delta\n" + new string('x', 25);
        var segments = TextSegments.Split(text, 12);

        Assert.All(segments, s => Assert.InRange(s.Text.Length, 1, 12));
        Assert.Equal(["alpha beta ", "gamma delta", "xxxxxxxxxxxx", "xxxxxxxxxxxx", "x"], segments.Select(s => s.Text));
        Assert.All(segments, s => Assert.Equal(s.Text, text.Substring(s.Start, s.Text.Length)));
    }

    [Fact]
    public void The_diff_is_the_span_between_common_prefix_and_suffix()
    {
        // "aa" is a shared prefix covering all of before, so the edit starts at 2, with nothing
        // left of before and one character added from after.
        Assert.Equal(new TextEdit(2, 0, 1), TextDiff.Compute("aa", "aaa"));
    }

    [Fact]
    public void Rebase_keeps_issues_before_moves_those_after_and_drops_touched_ones()
    {
        var before = "teh cat sat on teh mat";
        var first = Spelling(0, "teh");
        var last = Spelling(15, "teh");
        var cat = Spelling(4, "cat");

        // "sat" becomes "was sitting": the edit lies between the issues.
        var after = "teh cat was sitting on teh mat";
        // "sat" becomes "was sitting", 8 characters longer, so the second "teh" moves from 15 to
        // 23 and the first, before the edit, stays.
        var edit = TextDiff.Compute(before, after);
        Assert.Equal(first, TextDiff.Rebase(first, edit, after));
        Assert.Equal(23, TextDiff.Rebase(last, edit, after)!.Offset);

        // Typing on to either edge of a word changes the word.
        var typed = "teh cats sat on teh mat";
        // An edit that touches either end of an issue's span drops the issue, shown by a null
        // result.
        Assert.Null(TextDiff.Rebase(cat, TextDiff.Compute(before, typed), typed));
        var prefixed = "teh scat sat on teh mat";
        Assert.Null(TextDiff.Rebase(cat, TextDiff.Compute(before, prefixed), prefixed));

        var replaced = "the cat sat on teh mat";
        Assert.Null(TextDiff.Rebase(first, TextDiff.Compute(before, replaced), replaced));
    }

    [Fact]
    public void Accept_all_takes_issues_with_replacements_that_do_not_overlap()
    {
        var a = Spelling(0, "teh", "the");
        var overlapping = Spelling(2, "h cat", "h dog");
        var none = Spelling(10, "xyz");
        var b = Spelling(20, "mat", "map");

        // The input is unordered; the result comes back ordered by offset. "xyz" has no
        // replacement, and "h cat" (2 to 7) overlaps "teh" (0 to 3), so both are left out.
        Assert.Equal([a, b], AcceptAllPlan.Pick([b, none, overlapping, a]));
    }

    /// <summary>
    /// Length is taken from the text, so Offset plus Length always spans the word.
    /// </summary>
    internal static Issue Spelling(int offset, string text, params string[] replacements) =>
        new(offset, text.Length, text, "Possible spelling mistake.", replacements, IssueKind.Spelling, "SPELL", "test");
}

public class LruCacheTests
{
    [Fact]
    public void The_least_recently_used_entry_goes_when_full()
    {
        var cache = new LruCache<string, int>(2);
        cache.Set("a", 1);
        cache.Set("b", 2);
        // TryGet counts as a use, so it moves "a" ahead of "b".
        Assert.True(cache.TryGet("a", out _));   // "b" is now the oldest
        cache.Set("c", 3);

        Assert.False(cache.ContainsKey("b"));
        Assert.True(cache.TryGet("a", out var a) && a == 1);
        // Setting an existing key replaces the value without evicting anything.
        cache.Set("a", 10);
        Assert.True(cache.TryGet("a", out a) && a == 10);
        Assert.True(cache.ContainsKey("c"));

        cache.Clear();
        Assert.False(cache.TryGet("a", out _));
    }
}

public class LanguagesTests
{
    [Theory]
    [InlineData("de-DE", "en-US", "de-DE")]
    [InlineData("auto", "en-GB", "en-GB")]
    [InlineData("auto", "ja-JP", "en-US")]
    [InlineData("", "fr-FR", "fr")]
    public void Resolve_maps_the_setting_to_a_language(string setting, string culture, string expected)
    {
        // CurrentCulture is changed for this thread and restored in finally, so later tests see
        // the original culture.
        var saved = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            Assert.Equal(expected, Languages.Resolve(setting));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    [Theory]
    [InlineData("en-ZA", "en-ZA,en-GB,en-US")]
    [InlineData("en-US", "en-US,en-GB")]
    [InlineData("pt-BR", "pt-BR,pt")]
    [InlineData("fr", "fr")]
    public void Spelling_falls_back_through_related_dictionaries(string code, string expected)
    {
        // Regional codes fall back to related regions and then to the bare language; "fr" has no
        // fallback.
        Assert.Equal(expected, string.Join(",", Languages.SpellFallbacks(code)));
    }
}
