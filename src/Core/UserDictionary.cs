using System.IO;

namespace Belsavel.Core;

/// <summary>
/// The personal dictionary: words never flagged as misspelt. Kept in AppPaths.DictionaryFile, one
/// word a line, and saved at each change.
/// </summary>
public sealed class UserDictionary
{
    // Case-insensitive, so "Belsavel" added once also covers "belsavel" at a sentence start.
    private readonly HashSet<string> _words = new(StringComparer.OrdinalIgnoreCase);
    // Contains runs on pool threads during checks while the UI adds and removes words.
    private readonly object _gate = new();

    public UserDictionary()
    {
        try
        {
            if (File.Exists(AppPaths.DictionaryFile))
                foreach (var line in File.ReadAllLines(AppPaths.DictionaryFile))
                    if (line.Trim() is { Length: > 0 } word) _words.Add(word);
        }
        catch (Exception ex)
        {
            Log.Warn("The personal dictionary could not be read", ex);
        }
    }

    /// <summary>A fresh sorted list at each read, so a list shown in the UI never changes under it.</summary>
    public List<string> Words
    {
        get
        {
            lock (_gate) return _words.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    public bool Contains(string word)
    {
        lock (_gate) return _words.Contains(word);
    }

    public void Add(string word)
    {
        lock (_gate)
        {
            if (_words.Add(word)) Save();
        }
    }

    public void Remove(string word)
    {
        lock (_gate)
        {
            if (_words.Remove(word)) Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Roaming);
            File.WriteAllLines(AppPaths.DictionaryFile, _words.Order(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Log.Error("The personal dictionary could not be saved", ex);
        }
    }
}
