using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belsavel.Core;

/// <summary>One rewrite button of the proofread window: its label and the instruction it sends.</summary>
public sealed record RewriteMode(string Label, string Instruction);

/// <summary>
/// Optional AI rewrites through Anthropic's Messages API, with the user's own Claude key. Failures
/// throw with a message fit to show, since the proofread window shows it as is.
/// </summary>
public sealed class AiRewriter
{
    private const string Endpoint = "https://api.anthropic.com/v1/messages";
    /// <summary>
    /// One client serves every instance. Its 90-second timeout ends in a TaskCanceledException
    /// while ct stays uncancelled, so the second catch below reports it as a connection problem.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Each Instruction goes into the system prompt mid-sentence, so it must be a whole sentence
    /// ending with a full stop.
    /// </summary>
    public static readonly IReadOnlyList<RewriteMode> Modes =
    [
        new("Improve", "Fix grammar, spelling and punctuation and make the text read smoothly, keeping its meaning and tone."),
        new("Shorter", "Make the text more concise without losing anything important."),
        new("Formal", "Rewrite the text in a formal, professional tone."),
        new("Friendly", "Rewrite the text in a warm, friendly tone."),
    ];

    /// <summary>Model names for the Settings list; the first is the default.</summary>
    public static readonly IReadOnlyList<string> Models =
    [
        "claude-sonnet-4-5",
        "claude-haiku-4-5",
        "claude-opus-4-5",
    ];

    private readonly AppSettings _settings;

    public AiRewriter(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Read from the live settings each time: AppHost copies saved settings into the same object,
    /// so a key added in Settings counts at once.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_settings.ClaudeApiKey);

    /// <summary>
    /// Returns the trimmed text of the answer. Every failure comes as an InvalidOperationException
    /// with a message to show, except a cancellation the caller asked for, which propagates
    /// unchanged.
    /// </summary>
    public async Task<string> RewriteAsync(string text, RewriteMode mode, string language, CancellationToken ct)
    {
        // A stored key that Unprotect turns into null counts as no key. IsConfigured only checks
        // that something is stored, so such a key still reaches this message.
        var key = Secrets.Unprotect(_settings.ClaudeApiKey)
                  ?? throw new InvalidOperationException("No Claude API key is saved. Add one in Settings → AI.");
        // A saved model name that is no longer in Models falls back to the default rather than
        // being sent.
        var model = Models.Contains(_settings.ClaudeModel) ? _settings.ClaudeModel : Models[0];

        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = 4096,
            ["system"] = $"You rewrite text for the user. {mode.Instruction} Write in the text's own language " +
                         $"(the user's setting is {language}). Answer with the rewritten text alone: no preamble, " +
                         "no quotes, no notes.",
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = text }),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = JsonContent.Create(body) };
        request.Headers.Add("x-api-key", key);
        // The Messages API requires a version header on every request.
        request.Headers.Add("anthropic-version", "2023-06-01");

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("Couldn't reach Claude. Check your internet connection and try again.", ex);
        }

        using (response)
        {
            // The body is read before the status check so that an error reply can supply its own
            // message.
            var json = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 400 reply becomes "Claude refused the request (400): " followed
                // by the API's error text.
                throw new InvalidOperationException((int)response.StatusCode switch
                {
                    401 => "Claude rejected the API key. Check it in Settings → AI.",
                    429 => "Claude is busy or the key's limit is reached. Try again in a minute.",
                    >= 500 => "Claude is having trouble right now. Try again later.",
                    _ => $"Claude refused the request ({(int)response.StatusCode}): {ErrorMessage(json)}",
                });
            }
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Only "text" blocks are joined, and other block types are skipped. An answer with
                // no text blocks gives an empty string.
                return string.Concat(doc.RootElement.GetProperty("content").EnumerateArray()
                        .Where(b => b.GetProperty("type").GetString() == "text")
                        .Select(b => b.GetProperty("text").GetString()))
                    .Trim();
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new InvalidOperationException("Claude sent an answer Belsavel could not read.", ex);
            }
        }
    }

    /// <summary>
    /// Never throws for these cases: a body that is not JSON or has no error.message gives "no
    /// details".
    /// </summary>
    private static string ErrorMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? "no details";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return "no details";
        }
    }
}
