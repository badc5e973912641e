/*
 * Checks text for spelling and grammar by splitting it into segments of up to 3000 characters and
 * resolving each segment either from cached LanguageTool grammar results or from the Windows spell
 * checker. Grammar is fetched only for distinct segment texts not yet cached, sent in joined
 * batches, and cached per paragraph with offsets relative to that paragraph. Compose then shifts
 * each segment's issues to whole-text offsets, filters them through the user dictionary, disabled
 * rules and the ignore list, and drops overlaps. The ignore set is shared between check threads
 * and UI calls under a lock.
 */
using System.Text;

namespace Belsavel.Core;

public sealed class CheckService
{
    private readonly AppSettings _settings;
    private readonly UserDictionary _dictionary;
    private readonly WindowsSpellChecker _spell;
    private readonly LanguageToolClient _languageTool;

    /// <summary>
    /// Keyed by GrammarKey; each entry holds a paragraph's grammar issues with offsets relative to
    /// that paragraph, and an empty list means the paragraph was checked and had none.
    /// </summary>
    private readonly LruCache<string, List<Issue>> _grammarCache = new(4000);
    /// <summary>
    /// Keyed by language, a control-character separator, then segment text, so the same text
    /// checked in two languages gets separate entries.
    /// </summary>
    private readonly LruCache<string, List<Issue>> _spellCache = new(4000);
    private readonly HashSet<string> _ignored = new();
    /// <summary>
    /// Guards _ignored, which IsWanted reads on the Task.Run thread in CheckAsync while Ignore may
    /// add to it from the UI.
    /// </summary>
    private readonly object _ignoredGate = new();

    public CheckService(AppSettings settings, UserDictionary dictionary, WindowsSpellChecker spell, LanguageToolClient languageTool)
    {
        _settings = settings;
        _dictionary = dictionary;
        _spell = spell;
        _languageTool = languageTool;
    }

    /// <summary>Address of the on-device grammar server, if it is running.</summary>
    public string? LocalServerUrl { get; set; }

    public LanguageToolClient LanguageTool => _languageTool;
    public WindowsSpellChecker Spell => _spell;

    /// <summary>Language tag actually checked against, after "Auto-detect" is resolved.</summary>
    public string Language => Languages.Resolve(_settings.Language);

    /// <summary>Plain-English answer to "what is Belsavel checking against right now"?</summary>
    public string EngineStatus
    {
        get
        {
            // A null URL means no grammar server is set up, which is checked before backoff so an
            // unconfigured engine is never reported as paused.
            var baseUrl = GrammarBaseUrl();
            if (baseUrl is null)
            {
                return _settings.Engine switch
                {
                    GrammarEngineMode.Local => "Local grammar server not running — spelling only",
                    GrammarEngineMode.SpellingOnly => "Spelling only (offline)",
                    _ => "Spelling only",
                };
            }

            if (_languageTool.IsBackingOff)
            {
                return $"Grammar paused: {_languageTool.LastError} — spelling only";
            }

            return _settings.Engine switch
            {
                GrammarEngineMode.Cloud => "Grammar + spelling (LanguageTool cloud)",
                GrammarEngineMode.Local => "Grammar + spelling (private, on this PC)",
                _ => "Grammar + spelling (custom server)",
            };
        }
    }

    /// <summary>Which LanguageTool server a check would go to, if any.</summary>
    public string? GrammarBaseUrl()
    {
        // Cloud uses the premium host only when both credentials are present; Local yields null
        // until LocalServerUrl is set; a blank custom URL yields null and any other is trimmed.
        return _settings.Engine switch
        {
            GrammarEngineMode.Cloud => HasPremium()
                ? "https://api.languagetoolplus.com"
                : "https://api.languagetool.org",
            GrammarEngineMode.Local => LocalServerUrl,
            GrammarEngineMode.Custom => string.IsNullOrWhiteSpace(_settings.CustomServerUrl)
                ? null
                : _settings.CustomServerUrl.Trim(),
            _ => null,
        };
    }

    private bool HasPremium()
    {
        // Tests the key as stored in settings; it is only passed through Secrets.Unprotect when
        // CheckAsync builds its options.
        return !string.IsNullOrWhiteSpace(_settings.LanguageToolUsername)
               && !string.IsNullOrEmpty(_settings.LanguageToolApiKey);
    }

    /// <summary>
    /// Full check: spell-check now, grammar as it arrives. `provisional` is invoked with a spelling-only
    /// result while grammar is still in flight, so the UI is never waiting on the network.
    /// </summary>
    public async Task<CheckResult> CheckAsync(string text, Action<CheckResult>? provisional, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return CheckResult.Empty;
        }

        // The whole pass runs on the thread pool, so spell checking never blocks the caller, and
        // the provisional callback is invoked from that thread.
        return await Task.Run(async () =>
        {
            var language = Language;
            var segments = TextSegments.Split(text, 3000);
            var baseUrl = GrammarBaseUrl();
            var options = baseUrl is null
                ? null
                : new LanguageToolOptions(
                    baseUrl,
                    language,
                    _settings.PickyMode,
                    _settings.DisabledRules,
                    _settings.LanguageToolUsername,
                    Secrets.Unprotect(_settings.LanguageToolApiKey));

            // Empty when there is no server or the client is backing off, which skips both the
            // provisional callback and the fetch, so Compose falls back to spelling for uncached
            // segments.
            var missing = options is null || _languageTool.IsBackingOff
                ? new List<string>()
                : segments.Select(s => s.Text).Distinct()
                    .Where(t => !_grammarCache.ContainsKey(GrammarKey(options, t))).ToList();

            if (missing.Count > 0)
            {
                // Show spelling straight away; grammar squigglies arrive a beat later.
                provisional?.Invoke(Compose(text, segments, options, language));
                // The null-forgiving operator holds because missing is only non-empty when options
                // is non-null.
                await FetchGrammarAsync(missing, options!, ct).ConfigureAwait(false);
            }

            // Compose rereads the cache, so segments whose fetch failed or was cut short still
            // show spelling and leave the result marked incomplete.
            return Compose(text, segments, options, language);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Spelling-only pass that never touches the network. Always available.</summary>
    public CheckResult CheckOffline(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return CheckResult.Empty;
        }

        var language = Language;
        var baseUrl = GrammarBaseUrl();
        // Options are built without the API key only to form the same grammar cache keys, which
        // exclude credentials, so grammar cached by an earlier online check still shows offline.
        var options = baseUrl is null
            ? null
            : new LanguageToolOptions(baseUrl, language, _settings.PickyMode, _settings.DisabledRules, _settings.LanguageToolUsername, null);
        return Compose(text, TextSegments.Split(text, 3000), options, language);
    }

    private async Task FetchGrammarAsync(List<string> paragraphs, LanguageToolOptions options, CancellationToken ct)
    {
        foreach (var batch in Batch(paragraphs))
        {
            var issues = await _languageTool.CheckAsync(batch.Text, options, ct).ConfigureAwait(false);
            // A null result stops all remaining batches; batches already stored stay cached and
            // the rest are simply requested again on the next check.
            if (issues is null)
            {
                return;
            }

            // Each issue is filed under the paragraph that fully contains it, relative to that paragraph.
            var fits = batch.Parts.ToDictionary(p => p.Start, _ => new List<Issue>());

            foreach (var issue in issues)
            {
                // An issue that spans the blank-line joiner or two paragraphs has no owner and is
                // dropped. For example, in the batch "ab\n\ncd" the second part starts at 4, so an
                // issue at offset 5 is stored under it at offset 1.
                var owner = batch.Parts.FirstOrDefault(p => issue.Offset >= p.Start && issue.End <= p.End);
                if (owner.Text is not null)
                {
                    fits[owner.Start].Add(issue.Shifted(-owner.Start));
                }
            }

            foreach (var part in batch.Parts)
            {
                // Every part gets an entry, even an empty one, so clean paragraphs are not
                // requested again.
                _grammarCache.Set(GrammarKey(options, part.Text), fits[part.Start]);
            }
        }
    }

    private static IEnumerable<Batched> Batch(List<string> paragraphs)
    {
        var sb = new StringBuilder();
        var parts = new List<TextSegment>();

        foreach (var p in paragraphs)
        {
            // Starts a new batch when adding the paragraph and its two-character joiner would pass
            // 15000. With 14000 characters queued, a 1000-character paragraph gives 15002 and goes
            // to the next batch; a longer paragraph is still sent alone because an empty builder
            // is never flushed.
            if (sb.Length > 0 && sb.Length + p.Length + 2 > 15000)
            {
                yield return new Batched(sb.ToString(), parts);
                sb.Clear();
                parts = new List<TextSegment>();
            }

            if (sb.Length > 0)
            {
                sb.Append("\n\n");
            }

            // The start is taken after the joiner is appended, so it points at the paragraph's
            // first character.
            parts.Add(new TextSegment(sb.Length, p));
            sb.Append(p);
        }

        if (parts.Count > 0)
        {
            yield return new Batched(sb.ToString(), parts);
        }
    }

    private readonly record struct Batched(string Text, List<TextSegment> Parts);

    private CheckResult Compose(string text, List<TextSegment> segments, LanguageToolOptions? options, string language)
    {
        var issues = new List<Issue>();
        // Stays true only when a server is configured and every segment is found in the grammar
        // cache.
        var grammarComplete = options is not null;

        foreach (var segment in segments)
        {
            List<Issue> found;
            // A cached grammar result replaces the spelling result for that segment rather than
            // adding to it.
            if (options is not null && _grammarCache.TryGet(GrammarKey(options, segment.Text), out var cached))
            {
                found = cached;
            }
            else
            {
                grammarComplete = false;

                var key = language + "\u001f" + segment.Text;
                if (!_spellCache.TryGet(key, out var spelling))
                {
                    spelling = _spell.Check(segment.Text, language);
                    _spellCache.Set(key, spelling);
                }

                found = spelling;
            }

            foreach (var issue in found)
            {
                // Shifted to whole-text offsets before filtering, so the ignore key and the kept
                // issue both use the final position.
                var shifted = issue.Shifted(segment.Start);
                if (IsWanted(shifted))
                {
                    issues.Add(shifted);
                }
            }
        }

        issues.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        // Overlap removal needs offset order. Given issues at [0,5), [3,8) and [5,9), the second
        // is dropped because it starts before 5, and the third is kept.
        return new CheckResult(RemoveOverlaps(issues), grammarComplete);
    }

    private static List<Issue> RemoveOverlaps(List<Issue> sorted)
    {
        var kept = new List<Issue>(sorted.Count);
        foreach (var issue in sorted)
        {
            if (kept.Count == 0 || issue.Offset >= kept[^1].End)
            {
                kept.Add(issue);
            }
        }

        return kept;
    }

    private bool IsWanted(Issue issue)
    {
        // The personal dictionary only suppresses spelling issues, never grammar issues on the
        // same text.
        if (issue.Kind == IssueKind.Spelling && _dictionary.Contains(issue.Text))
        {
            return false;
        }

        if (_settings.DisabledRules.Contains(issue.RuleId))
        {
            return false;
        }

        lock (_ignoredGate)
        {
            return !_ignored.Contains(issue.IgnoreKey);
        }
    }

    private static string GrammarKey(LanguageToolOptions o, string paragraph)
    {
        // Disabled rules are not in the key, which is why DisableRule clears this cache.
        return $"{o.BaseUrl}\u001f{o.Language}\u001f{(o.Picky ? 1 : 0)}\u001f{paragraph}";
    }

    // ---- mutations used by the UI ----

    public void Ignore(Issue issue)
    {
        lock (_ignoredGate)
        {
            _ignored.Add(issue.IgnoreKey);
        }
    }

    public void AddToDictionary(string word) => _dictionary.Add(word.Trim());

    public void DisableRule(string ruleId)
    {
        // A rule already disabled is neither added again nor saved again.
        if (_settings.DisabledRules.Contains(ruleId))
        {
            return;
        }

        _settings.DisabledRules = new List<string>(_settings.DisabledRules) { ruleId };
        SettingsStore.Save(_settings);
        _grammarCache.Clear();
    }

    public void ClearCaches()
    {
        _grammarCache.Clear();
        _spellCache.Clear();
        // Besides emptying both caches, this lets the next check try the grammar server again
        // instead of staying on spelling while backing off.
        _languageTool.ResetBackoff();
    }
}
