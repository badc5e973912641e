using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Belsavel.Core;

/// <summary>
/// Spelling through the Windows Spell Checking API (Windows 8 and later), the same dictionaries
/// Windows uses everywhere, so it works offline and knows the user's Windows dictionary. It never
/// throws: where the API is not there, checking quietly finds nothing.
/// </summary>
public sealed class WindowsSpellChecker : IDisposable
{
    private const int MaxSuggestions = 5;

    // The factory is free-threaded, but one lock keeps checker creation and Dispose from racing
    // the pool threads that check.
    private readonly object _gate = new();
    /// <summary>
    /// Keys ignore case, so "en-us" and "en-US" share one checker. A null value records a language
    /// with no dictionary.
    /// </summary>
    private readonly Dictionary<string, ISpellChecker?> _checkers = new(StringComparer.OrdinalIgnoreCase);
    private ISpellCheckerFactory? _factory;
    private bool _unavailable;
    private bool _disposed;

    /// <summary>
    /// Returns an empty list for blank text, after Dispose, or when no dictionary fits. On a COM
    /// failure it returns the issues found so far. Offsets index into text.
    /// </summary>
    public List<Issue> Check(string text, string language)
    {
        var issues = new List<Issue>();
        // Blank text returns before the lock, so it never creates the factory.
        if (string.IsNullOrWhiteSpace(text)) return issues;
        lock (_gate)
        {
            if (_disposed) return issues;
            try
            {
                var checker = CheckerFor(language);
                if (checker is null) return issues;

                var errors = checker.Check(text);
                try
                {
                    while (errors.Next(out var error) == 0 /* S_OK; S_FALSE ends */)
                    {
                        // Each error is released right after use, even when ToIssue throws, so a
                        // failure partway through the list leaves no reference behind.
                        try { issues.Add(ToIssue(checker, text, error)); }
                        finally { Marshal.ReleaseComObject(error); }
                    }
                }
                finally { Marshal.ReleaseComObject(errors); }
            }
            catch (Exception ex)
            {
                // Any exception, including a Substring out of range in ToIssue, is logged here and
                // ends this check only.
                Log.Warn("Windows spell checking failed", ex);
            }
        }
        return issues;
    }

    /// <summary>The first of the language's fallbacks Windows has a dictionary for; null for none.</summary>
    private ISpellChecker? CheckerFor(string language)
    {
        if (_checkers.TryGetValue(language, out var cached)) return cached;

        var factory = Factory();
        ISpellChecker? checker = null;
        if (factory is not null)
        {
            // Fallbacks run from the exact tag to broader ones, e.g. en-ZA, en-GB, en-US. The
            // first one Windows supports wins.
            foreach (var tag in Languages.SpellFallbacks(language))
            {
                factory.IsSupported(tag, out var supported);
                if (!supported) continue;
                checker = factory.CreateSpellChecker(tag);
                Log.Info($"Windows spelling for {language} uses the {tag} dictionary");
                break;
            }
            if (checker is null) Log.Warn($"Windows has no spelling dictionary for {language}");
        }
        // A miss is remembered too, so an unsupported language is not looked up on every check.
        _checkers[language] = checker;
        return checker;
    }

    private ISpellCheckerFactory? Factory()
    {
        // After one failure _unavailable stays set and _factory stays null, so every later call
        // returns null without retrying.
        if (_factory is not null || _unavailable) return _factory;
        try
        {
            // 6.2 is Windows 8's version number.
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2))
                throw new PlatformNotSupportedException("The Windows Spell Checking API needs Windows 8 or later.");
            // throwOnError makes an unregistered class throw into the catch below instead of
            // returning null.
            var type = Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"), throwOnError: true)!;
            _factory = (ISpellCheckerFactory)Activator.CreateInstance(type)!;
        }
        catch (Exception ex)
        {
            // Logged once; from here on spelling comes only from LanguageTool.
            _unavailable = true;
            Log.Warn("Windows spell checking is not available; built-in spelling is off", ex);
        }
        return _factory;
    }

    private static Issue ToIssue(ISpellChecker checker, string text, ISpellingError error)
    {
        // Both values index into the same string that was passed to Check.
        var start = (int)error.StartIndex;
        var length = (int)error.Length;
        var word = text.Substring(start, length);
        // Delete gets one empty replacement, so accepting it removes the word. None and unknown
        // actions give no replacements.
        var replacements = error.CorrectiveAction switch
        {
            CorrectiveAction.Replace => [error.Replacement],
            // Windows asks for a deletion for a repeated word.
            CorrectiveAction.Delete => [""],
            CorrectiveAction.GetSuggestions => Suggestions(checker, word),
            _ => new List<string>(),
        };
        var message = error.CorrectiveAction == CorrectiveAction.Delete
            ? "This word is repeated."
            : "Possible spelling mistake.";
        return new Issue(start, length, word, message, replacements, IssueKind.Spelling, "WINDOWS_SPELLING", "Windows");
    }

    private static List<string> Suggestions(ISpellChecker checker, string word)
    {
        var suggestions = new List<string>();
        var found = checker.Suggest(word);
        try
        {
            // One string per Next call. IEnumString only lets the fetched-count pointer be null
            // when asking for exactly one.
            var one = new string[1];
            // Stops at MaxSuggestions or when Next returns anything but S_OK.
            while (suggestions.Count < MaxSuggestions && found.Next(1, one, IntPtr.Zero) == 0)
                suggestions.Add(one[0]);
        }
        finally { Marshal.ReleaseComObject(found); }
        return suggestions;
    }

    /// <summary>
    /// Can be called more than once. Afterwards Check always returns an empty list. Cached nulls
    /// are skipped because they hold nothing to release.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var checker in _checkers.Values.OfType<ISpellChecker>())
                Marshal.ReleaseComObject(checker);
            _checkers.Clear();
            if (_factory is not null) Marshal.ReleaseComObject(_factory);
            _factory = null;
        }
    }

    // ---- COM declarations from spellcheck.h; only the leading methods that are called, in
    // vtable order. ----

    private enum CorrectiveAction
    {
        /// <summary>
        /// These values must equal the native enum's numbers, since the field is read straight from
        /// COM.
        /// </summary>
        None = 0,
        GetSuggestions = 1,
        Replace = 2,
        Delete = 3,
    }

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        /// <summary>
        /// Never read. It holds its slot so that IsSupported and CreateSpellChecker line up.
        /// </summary>
        IEnumString SupportedLanguages { get; }
        void IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag, [MarshalAs(UnmanagedType.Bool)] out bool value);
        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        /// <summary>
        /// Never read. It holds its slot so that Check and Suggest line up.
        /// </summary>
        string LanguageTag { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
        IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing. Without it S_FALSE would also count
        /// as success, and the end of the list could not be told apart.
        /// </summary>
        [PreserveSig]
        int Next(out ISpellingError value);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        uint StartIndex { get; }
        uint Length { get; }
        CorrectiveAction CorrectiveAction { get; }
        string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }
}
