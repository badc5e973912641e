/*
 * Integration tests drive CheckService, built from the same four collaborators the app uses,
 * against a LanguageTool HTTP server process that the StandInServer fixture starts once for the
 * whole class. Each test constructor deletes the roaming data folder, so dictionary words, ignores
 * and disabled rules from earlier tests cannot leak in. The tests check that issues land at
 * offsets in the whole text and that repeated paragraphs are served from the cache. They also
 * cover filtering by dictionary, ignore and disabled rules, long texts that need several requests,
 * picky mode, the back-off after an unreachable server, and the local server's start and stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belsavel.Core;
using Xunit;

namespace Belsavel.Tests;

/// <summary>CheckService joined as AppHost joins it, against the LanguageTool stand-in.</summary>
public class CheckServiceTests : IClassFixture<StandInServer>
{
    /// <summary>
    /// IClassFixture hands every test in the class the same instance, so the Java process starts
    /// only once.
    /// </summary>
    private readonly StandInServer _server;

    public CheckServiceTests(StandInServer server)
    {
        _server = server;
        // DisableRule saves settings to disk, so without this one test's state would reach the
        // next.
        TestEnvironment.FreshData();
    }

    /// <summary>
    /// The settings object is returned too, so a test can change it after construction and watch
    /// CheckService follow, as the local-server test does with Engine.
    /// </summary>
    private (CheckService Checker, AppSettings Settings) Custom(bool picky = false)
    {
        var settings = new AppSettings
        {
            Engine = GrammarEngineMode.Custom,
            CustomServerUrl = _server.Url,
            Language = "en-US",
            PickyMode = picky,
        };
        return (new CheckService(settings, new UserDictionary(), new WindowsSpellChecker(), new LanguageToolClient()), settings);
    }

    [Fact]
    public async Task A_custom_server_finds_issues_at_their_place_in_the_whole_text()
    {
        var (checker, _) = Custom();
        // Offsets: "The cat sat on " is 15 characters, so "teh" is at 15. The first paragraph plus
        // "\n\n" is 25, so "this" is at 25, and "this is " adds 8, putting "a" at 33.
        var text = "The cat sat on teh mat.\n\nthis is a apple.";
        var calls = new List<string>();

        // The callback fires before CheckAsync completes, so "provisional" must come before
        // "final".
        var result = await checker.CheckAsync(text, _ => calls.Add("provisional"), CancellationToken.None);
        calls.Add("final");

        Assert.True(result.GrammarChecked);
        Assert.Equal(["provisional", "final"], calls);
        Assert.Collection(result.Issues,
            i => Assert.Equal((15, "teh", IssueKind.Spelling), (i.Offset, i.Text, i.Kind)),
            i => Assert.Equal((25, "this", IssueKind.Punctuation), (i.Offset, i.Text, i.Kind)),
            i => Assert.Equal((33, "a", IssueKind.Grammar, "an"), (i.Offset, i.Text, i.Kind, i.Replacements[0])));
        Assert.Equal("the", result.Issues[0].Replacements[0]);
        // Every Offset and Length must index the full text, not the paragraph the issue came from.
        Assert.All(result.Issues, i => Assert.Equal(i.Text, text.Substring(i.Offset, i.Length)));

        // The paragraphs are cached now: no second provisional result, same issues.
        var again = await checker.CheckAsync(text, _ => calls.Add("provisional"), CancellationToken.None);
        // The count stays at 2 because fully cached paragraphs produce no provisional callback.
        Assert.Equal(2, calls.Count);
        Assert.Equal(result.Issues, again.Issues);
    }

    [Fact]
    public async Task Dictionary_ignore_and_disabled_rules_remove_only_their_issues()
    {
        var (checker, settings) = Custom();
        var text = "Teh dog and teh cat saw a owl and a elk near Zorblat.";
        // The first check without filters gives five issues: two spellings, two a/an grammar
        // issues and the unknown name.
        Assert.Equal(["Teh", "teh", "a", "a", "Zorblat"], (await Check(checker, text)).Select(i => i.Text));

        // The padded, lower-case form still removes "Zorblat", so the added word is trimmed and
        // matched without regard to case.
        checker.AddToDictionary(" zorblat ");
        var issues = await Check(checker, text);
        Assert.DoesNotContain(issues, i => i.Text == "Zorblat");

        checker.Ignore(issues.First(i => i.Text == "teh"));
        // Ignore goes by rule and text, so "Teh" with its capital stays.
        Assert.Equal(["Teh", "a", "a"], (await Check(checker, text)).Select(i => i.Text));

        // Disabling the rule drops both "a" issues, and the rule is written both to the settings
        // file and to the live settings object.
        checker.DisableRule("EN_A_VS_AN");
        Assert.Equal(["Teh"], (await Check(checker, text)).Select(i => i.Text));
        Assert.Equal(["EN_A_VS_AN"], SettingsStore.Load().DisabledRules);
        Assert.Contains("EN_A_VS_AN", settings.DisabledRules);
    }

    [Fact]
    public async Task Every_paragraph_of_a_text_over_one_batch_comes_back_at_its_offset()
    {
        var (checker, _) = Custom();
        // Each paragraph is 24 × 250 = 6000 characters plus a typo and " end.", so the text cannot
        // go in one request.
        var paragraph = string.Concat(Enumerable.Repeat("The cat sat on the mat. ", 250));   // 6000 characters
        string[] typos = ["Wrod", "Becuase", "Freind"];
        var text = string.Join("\n", typos.Select(typo => paragraph + typo + " end."));

        var issues = (await Check(checker, text)).Where(i => i.Kind == IssueKind.Spelling).ToList();

        // Expected offsets come from IndexOf in the whole text, which fails if a later request's
        // offsets are not shifted by where its paragraphs start.
        Assert.Equal(typos.Select(typo => text.IndexOf(typo, StringComparison.Ordinal)), issues.Select(i => i.Offset));
        Assert.Equal(typos, issues.Select(i => i.Text));
    }

    [Fact]
    public async Task Picky_mode_reaches_the_server()
    {
        var text = "It is very good.";
        Assert.Empty(await Check(Custom(picky: false).Checker, text));
        var picky = await Check(Custom(picky: true).Checker, text);
        Assert.Equal(("very", IssueKind.Style), (picky.Single().Text, picky.Single().Kind));
    }

    [Fact]
    public async Task An_unreachable_server_pauses_grammar_until_the_caches_are_cleared()
    {
        // FreePort returns a port whose listener was just closed, so connecting to it is refused.
        var settings = new AppSettings
        {
            Engine = GrammarEngineMode.Custom,
            CustomServerUrl = $"http://localhost:{TestEnvironment.FreePort()}",
        };
        var checker = new CheckService(settings, new UserDictionary(), new WindowsSpellChecker(), new LanguageToolClient());

        var result = await checker.CheckAsync("Some text to check.", null, CancellationToken.None);

        Assert.False(result.GrammarChecked);
        Assert.StartsWith("Grammar paused: can't reach the grammar server", checker.EngineStatus);
        // Clearing the caches also ends the pause, and the status returns to the normal
        // custom-server text.
        checker.ClearCaches();
        Assert.Equal("Grammar + spelling (custom server)", checker.EngineStatus);
    }

    [Fact]
    public async Task The_local_server_runs_from_where_an_install_leaves_it()
    {
        var (checker, settings) = Custom();
        settings.Engine = GrammarEngineMode.Local;
        // The jar is placed in a subfolder of LanguageToolDir, which is where
        // LocalLanguageToolServer looks for an installed server.
        var folder = Path.Combine(AppPaths.LanguageToolDir, "LanguageTool-stand-in");
        Directory.CreateDirectory(folder);
        File.Copy(TestEnvironment.StandInJar, Path.Combine(folder, "languagetool-server.jar"), overwrite: true);
        using var local = new LocalLanguageToolServer();
        Assert.True(local.IsInstalled);
        // Installed but not started, the checker reports spelling only.
        Assert.Equal("Local grammar server not running — spelling only", checker.EngineStatus);

        var port = TestEnvironment.FreePort();
        var url = await local.StartAsync(port);
        try
        {
            Assert.Equal($"http://localhost:{port}", url);
            Assert.True(local.IsRunning);
            checker.LocalServerUrl = url;
            Assert.Equal("Grammar + spelling (private, on this PC)", checker.EngineStatus);
            Assert.Equal(["teh"], (await Check(checker, "The cat sat on teh mat.")).Select(i => i.Text));
        }
        finally { local.Stop(); }

        // After Stop, the port refuses connections, which shows the server process really ended.
        Assert.False(local.IsRunning);
        using var client = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => client.ConnectAsync(IPAddress.Loopback, port));
    }

    /// <summary>
    /// The helper asserts that grammar ran, so an empty list means the server found nothing rather
    /// than that it was unreachable.
    /// </summary>
    private static async Task<IReadOnlyList<Issue>> Check(CheckService checker, string text)
    {
        var result = await checker.CheckAsync(text, null, CancellationToken.None);
        Assert.True(result.GrammarChecked);
        return result.Issues;
    }
}
