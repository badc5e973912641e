using System.IO;

namespace Belsavel.Core;

/// <summary>
/// Where Belsavel keeps its files. Computed at each read rather than cached, so the folders follow
/// the environment (tests point them at a temp folder).
/// </summary>
public static class AppPaths
{
    /// <summary>%APPDATA%\Belsavel: settings and the personal dictionary, which roam with the user.</summary>
    public static string Roaming => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Belsavel");

    /// <summary>%LOCALAPPDATA%\Belsavel: logs, downloads and the local grammar server, which stay on this PC.</summary>
    public static string Local => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Belsavel");

    public static string SettingsFile => Path.Combine(Roaming, "settings.json");
    public static string DictionaryFile => Path.Combine(Roaming, "dictionary.txt");
    public static string Logs => Path.Combine(Local, "Logs");
    public static string LanguageToolDir => Path.Combine(Local, "LanguageTool");
}
