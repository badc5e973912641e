using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belsavel.Core;

/// <summary>Reads and writes AppSettings as JSON at AppPaths.SettingsFile.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Engine names rather than numbers, so the file stays readable and survives reordering.
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        var path = AppPaths.SettingsFile;
        try
        {
            if (!File.Exists(path))
            {
                Log.Info("No settings file yet; using defaults");
                return new AppSettings();
            }
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings at {path} could not be read; using defaults", ex);
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes a temp file and moves it over the old one, so a crash mid-write never leaves half a
    /// file behind.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        var path = AppPaths.SettingsFile;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error($"Settings could not be saved to {path}", ex);
        }
    }
}
