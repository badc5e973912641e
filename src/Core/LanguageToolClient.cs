using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Belsavel.Core;

/// <summary>
/// Talks to a LanguageTool server (cloud, the local one, or a custom one) over its HTTP API. A
/// failed request pauses grammar for a while, so a server that is down or rate-limiting is not
/// hammered on every keystroke; spelling carries on meanwhile.
/// </summary>
public sealed class LanguageToolClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private const int MaxReplacements = 5;

    private readonly object _gate = new();
    private DateTime _pausedUntil = DateTime.MinValue;
    private int _failures;
    private string? _lastError;

    /// <summary>True while grammar checks are paused after a failure.</summary>
    public bool IsBackingOff
    {
        get { lock (_gate) return DateTime.UtcNow < _pausedUntil; }
    }

    /// <summary>Why the last request failed, short enough for the tray's status line.</summary>
    public string? LastError
    {
        get { lock (_gate) return _lastError; }
    }

    public void ResetBackoff()
    {
        lock (_gate)
        {
            _pausedUntil = DateTime.MinValue;
            _failures = 0;
            _lastError = null;
        }
    }

    /// <summary>
    /// The issues LanguageTool finds in <paramref name="text"/>, or null when the request failed.
    /// Cancellation is not a failure: it propagates as OperationCanceledException.
    /// </summary>
    public async Task<List<Issue>?> CheckAsync(string text, LanguageToolOptions options, CancellationToken ct)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("text", text),
            new("language", options.Language),
        };
        if (options.Picky) form.Add(new("level", "picky"));
        if (options.DisabledRules.Count > 0) form.Add(new("disabledRules", string.Join(",", options.DisabledRules)));
        // The premium API wants both; either alone would be rejected.
        if (!string.IsNullOrWhiteSpace(options.Username) && !string.IsNullOrEmpty(options.ApiKey))
        {
            form.Add(new("username", options.Username));
            form.Add(new("apiKey", options.ApiKey));
        }

        string body;
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var response = await Http.PostAsync(options.BaseUrl.TrimEnd('/') + "/v2/check", content, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Fail(response.StatusCode == HttpStatusCode.TooManyRequests
                        ? "too many requests to the grammar server"
                        : $"the grammar server answered {(int)response.StatusCode}",
                    rateLimited: response.StatusCode == HttpStatusCode.TooManyRequests);
                return null;
            }
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException
                                       or NotSupportedException)
        {
            // A timeout arrives as OperationCanceledException without our token being cancelled; an
            // address without http:// ("localhost:8010") reads as an unknown scheme, NotSupportedException.
            Log.Warn($"LanguageTool at {options.BaseUrl} did not answer", ex);
            Fail(ex is OperationCanceledException ? "the grammar server timed out" : "can't reach the grammar server", rateLimited: false);
            return null;
        }

        try
        {
            var issues = Parse(text, body);
            lock (_gate) _failures = 0;
            return issues;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            Log.Warn("LanguageTool sent a reply that could not be read", ex);
            Fail("the grammar server's reply was unreadable", rateLimited: false);
            return null;
        }
    }

    private void Fail(string reason, bool rateLimited)
    {
        lock (_gate)
        {
            _failures++;
            // 30 s, doubling with each failure in a row, up to 10 minutes; a rate limit waits at
            // least 2 minutes, since asking again sooner only prolongs it.
            var seconds = Math.Min(600, 30 * Math.Pow(2, Math.Min(_failures - 1, 5)));
            if (rateLimited) seconds = Math.Max(seconds, 120);
            _pausedUntil = DateTime.UtcNow.AddSeconds(seconds);
            _lastError = reason;
        }
        Log.Info($"Grammar paused for a while: {reason}");
    }

    private static List<Issue> Parse(string text, string body)
    {
        using var doc = JsonDocument.Parse(body);
        var issues = new List<Issue>();
        foreach (var match in doc.RootElement.GetProperty("matches").EnumerateArray())
        {
            var offset = match.GetProperty("offset").GetInt32();
            var length = match.GetProperty("length").GetInt32();
            var rule = match.GetProperty("rule");
            var replacements = match.TryGetProperty("replacements", out var r)
                ? r.EnumerateArray()
                    .Select(x => x.TryGetProperty("value", out var v) ? v.GetString() : null)
                    .OfType<string>().Take(MaxReplacements).ToList()
                : new List<string>();
            issues.Add(new Issue(
                offset,
                length,
                text.Substring(offset, length),
                match.GetProperty("message").GetString() ?? "",
                replacements,
                KindOf(rule),
                rule.GetProperty("id").GetString() ?? "",
                "LanguageTool"));
        }
        return issues;
    }

    private static IssueKind KindOf(JsonElement rule)
    {
        var type = rule.TryGetProperty("issueType", out var t) ? t.GetString()?.ToLowerInvariant() : null;
        var category = rule.TryGetProperty("category", out var c) && c.TryGetProperty("id", out var id)
            ? id.GetString()?.ToUpperInvariant()
            : null;
        if (type == "misspelling") return IssueKind.Spelling;
        if (type is "typographical" or "whitespace" || category is "PUNCTUATION" or "TYPOGRAPHY") return IssueKind.Punctuation;
        if (type is "style" or "register" or "terminology" or "locale-violation"
            || category is "STYLE" or "REDUNDANCY" or "PLAIN_ENGLISH" or "COLLOQUIALISMS") return IssueKind.Style;
        return IssueKind.Grammar;
    }
}
