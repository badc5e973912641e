/*
 * Bundles the server, language and rule settings into one immutable record.
 */
namespace Belsavel.Core;

public sealed record LanguageToolOptions(
    string BaseUrl,
    string Language,
    bool Picky,
    IReadOnlyCollection<string> DisabledRules,
    string? Username,
    string? ApiKey);
