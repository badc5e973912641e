using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Belsavel.Core;

/// <summary>What the published manifest says about the newest release.</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256);

/// <summary>
/// Self-update: a small JSON manifest published beside the download page names the newest
/// version, where its exe is and its SHA-256. The new exe installs itself over this one.
/// </summary>
public sealed class Updater
{
    private static readonly string ManifestUrl = Installer.DownloadPage.TrimEnd('/') + "/latest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string UpdatesDir => Path.Combine(AppPaths.Local, "updates");

    /// <summary>This build's version (major.minor.build).</summary>
    public static Version Current { get; } = ThreeParts(typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>The manifest when it offers a newer version than this build, else null.</summary>
    public async Task<UpdateManifest?> CheckAsync()
    {
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(ManifestUrl)
                       ?? throw new InvalidDataException("The update manifest is empty.");
        if (!Version.TryParse(manifest.Version, out var offered))
            throw new InvalidDataException($"The update manifest's version \"{manifest.Version}\" is not a version.");
        return ThreeParts(offered) > Current ? manifest : null;
    }

    /// <summary>
    /// Saves the new exe in the updates folder and checks its hash; a mismatch deletes the file and
    /// throws, so a damaged or altered download is never run.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest)
    {
        Directory.CreateDirectory(UpdatesDir);
        var path = Path.Combine(UpdatesDir, $"Belsavel-{manifest.Version}.exe");
        using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            await source.CopyToAsync(target);
        }

        string actual;
        await using (var file = File.OpenRead(path))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file));
        if (!actual.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException($"The downloaded update does not match its SHA-256 (got {actual}).");
        }
        Log.Info($"Update {manifest.Version} downloaded to {path}");
        return path;
    }

    /// <summary>
    /// Starts the new exe with --updated: it installs itself over the installed copy (stopping this
    /// one) and restarts in the tray.
    /// </summary>
    public static void Apply(string path)
    {
        Log.Info($"Applying update {path}");
        Process.Start(new ProcessStartInfo(path, "--updated") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! });
    }

    /// <summary>Deletes leftover downloads; one still running (mid-install) is left for next time.</summary>
    public static void CleanUp()
    {
        if (!Directory.Exists(UpdatesDir)) return;
        foreach (var file in Directory.EnumerateFiles(UpdatesDir))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
