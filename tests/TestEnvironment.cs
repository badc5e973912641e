using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Belsavel.Core;
using Xunit;

// AppPaths and the settings file are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belsavel.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points AppPaths at a fresh temp folder before any test runs: on Linux GetFolderPath follows
    /// XDG_CONFIG_HOME (Roaming) and XDG_DATA_HOME (Local).
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "belsavel-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    /// <summary>Settings and dictionary as a first run finds them.</summary>
    public static void FreshData()
    {
        if (Directory.Exists(AppPaths.Roaming)) Directory.Delete(AppPaths.Roaming, recursive: true);
    }

    public static string StandInJar => Path.Combine(AppContext.BaseDirectory, "languagetool-server.jar");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The LanguageTool stand-in, started by hand as a user would for a custom server.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer()
    {
        var port = TestEnvironment.FreePort();
        Url = $"http://localhost:{port}";
        var info = new ProcessStartInfo("java") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { "-cp", TestEnvironment.StandInJar, "org.languagetool.server.HTTPServer", "--port", port.ToString() })
            info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        // It prints one line once it listens.
        _process.StandardOutput.ReadLine();
    }

    public string Url { get; }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
