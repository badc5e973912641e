using System.Diagnostics;
using System.Windows;
using System.IO;
using Microsoft.Win32;

namespace Belsavel.Core;

/// <summary>
/// Self-install for people who cannot be asked to "install" anything.
///
/// When the exe is not already where it lives for good, it copies itself into
/// %LOCALAPPDATA%\Programs\Belsavel, registers itself like any installed program, puts a Start menu
/// shortcut there, and starts from there.
///
/// Per-user on purpose: no UAC prompt, no machine-wide change, and the updater can replace the file
/// without elevation.
/// </summary>
public static class Installer
{
    public const string DownloadPage = "https://belsavel.example/download";

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Belsavel";
    private const string Title = "Belsavel";

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Title);

    public static string InstalledExe => Path.Combine(InstallDir, "Belsavel.exe");

    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), $"{Title}.lnk");

    /// <summary>True when this exe should move itself into place before doing anything else.</summary>
    public static bool ShouldSelfInstall(string[] args)
    {
        if (args.Any(a => a.Equals("--no-install", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Not a single-file build (e.g. running through `dotnet run`): never touch the installed copy.
        if (!string.IsNullOrEmpty(typeof(Installer).Assembly.Location))
        {
            return false;
        }

        var me = Environment.ProcessPath;
        // A process that is already the installed exe never installs over itself.
        return !string.IsNullOrEmpty(me) && !SamePath(me, InstalledExe);
    }

    /// <summary>
    /// Copies this executable into place, points everything at it, and starts the installed copy.
    /// Returns false when the user should keep running from here instead.
    /// </summary>
    public static bool InstallAndLaunch(bool updating = false)
    {
        // ShouldSelfInstall only returns true when ProcessPath is non-empty.
        var source = Environment.ProcessPath!;
        Log.Info(File.Exists(InstalledExe) ? "Upgrading the installed copy" : "Installing for this user");

        try
        {
            // Running copies are stopped first so the installed exe is not locked when it is
            // overwritten.
            StopOtherCopies();

            Directory.CreateDirectory(InstallDir);
            CopyWithRetry(source, InstalledExe);

            CreateShortcut();
            // This must follow the copy, because the estimated size is read from the installed
            // file.
            RegisterUninstall();
        }
        catch (Exception ex)
        {
            Log.Error("Install failed", ex);

            MessageBox.Show(
                $"Belsavel could not be installed:\n\n{ex.Message}\n\nIt will run from where it is for now.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // After an in-place update, open in the tray rather than flashing a window at the user.
        var args = updating ? "--background --updated" : "";
        Process.Start(new ProcessStartInfo(InstalledExe, args) { UseShellExecute = true, WorkingDirectory = InstallDir });
        return true;
    }

    /// <summary>
    /// Removes the program and, when asked, every copy of the user's data. The exe deletes itself, so
    /// it is handed to a tiny detached process that waits for this one to exit first.
    /// </summary>
    public static void Uninstall()
    {
        if (MessageBox.Show("Remove Belsavel from this PC?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            return;
        }

        var keepData = MessageBox.Show(
            "Keep your settings and personal dictionary in case you install Belsavel again?",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        StopOtherCopies();
        StartupRegistration.Apply(false);

        TryDelete(() => File.Delete(ShortcutPath));
        // A missing key is not an error, so uninstalling twice does not fail.
        TryDelete(() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false));

        // This process cannot delete itself while it is still running, so the folders are removed
        // by a detached command once it has exited.
        var wipe = new List<string> { InstallDir };
        if (!keepData)
        {
            wipe.Add(AppPaths.Roaming);
            wipe.Add(AppPaths.Local);
        }

        var commands = string.Join(" & ", wipe.Select(d => $"rmdir /s /q \"{d}\""));
        // The detached command starts only when at least one folder still exists.
        if (wipe.Any(Directory.Exists))
        {
            // The ping delays about two seconds so this process can exit first. The temp working
            // directory keeps cmd from holding a folder that is being removed. "&" runs each rmdir
            // even if an earlier one fails.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & {commands}")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            });
        }

        MessageBox.Show("Belsavel has been removed.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void StopOtherCopies()
    {
        var self = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName(Title).Where(p => p.Id != self))
        {
            try
            {
                p.Kill(entireProcessTree: true);
                // A copy that cannot be stopped is logged and left running; installation still
                // goes ahead.
                p.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                Log.Warn("Could not stop a running copy", ex);
            }
        }
    }

    /// <summary>An update can lose a few races on a locked file. Retry rather than failing an upgrade.</summary>
    private static void CopyWithRetry(string source, string target)
    {
        // There are 10 attempts with 300 ms between them, so roughly 2.7 s of waiting. Only
        // IOException is retried, and the tenth failure propagates to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(source, target, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>
    /// Via the WScript.Shell COM object rather than linking a shell interop assembly for one shortcut.
    /// </summary>
    private static void CreateShortcut()
    {
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable."))!;

        var shortcut = shell.CreateShortcut(ShortcutPath);
        shortcut.TargetPath = InstalledExe;
        shortcut.WorkingDirectory = InstallDir;
        shortcut.Description = "Belsavel - grammar and spelling checker for every app";
        // ",0" selects the first icon resource in the exe.
        shortcut.IconLocation = InstalledExe + ",0";
        shortcut.Save();
    }

    private static void RegisterUninstall()
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey, writable: true);
        key.SetValue("DisplayName", Title);
        // This gives major.minor.build, with a fallback when the assembly has no version.
        key.SetValue("DisplayVersion", typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        key.SetValue("Publisher", "Example Publisher");
        key.SetValue("DisplayIcon", InstalledExe + ",0");
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
        key.SetValue("URLInfoAbout", DownloadPage);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // The size is given in KB as a DWORD. Example: a 70 MB exe gives 71680.
        key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Paths are normalised before comparing and matched case-insensitively, as Windows paths are.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static void TryDelete(Action delete)
    {
        // Only IO and access errors are swallowed; any other exception still propagates.
        try { delete(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
