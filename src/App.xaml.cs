/*
 * Starts the tray app. The uninstall and self-install switches are handled first. After that, a
 * named mutex keeps one copy running per session, exceptions from all sources are logged, and the
 * work is handed to AppHost. A later launch finds the mutex taken, sets a named event and exits.
 * The first copy's background thread waits on that event and opens the settings window on the UI
 * thread.
 */
using System.Windows;
using System.Windows.Threading;
using Belsavel.Core;
using Belsavel.Native;
using Belsavel.UI;

namespace Belsavel;

public partial class App : Application
{
    private const string MutexName = "Local\\Belsavel.SingleInstance";
    private const string ShowEventName = "Local\\Belsavel.ShowSettings";

    /// <summary>
    /// Held in a field for the life of the process, so the mutex object is not collected while the
    /// app runs.
    /// </summary>
    private Mutex? _singleInstance;
    private EventWaitHandle? _showSignal;
    private AppHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Init();

        if (e.Args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Installer.Uninstall();
            Shutdown();
            return;
        }

        var justUpdated = e.Args.Any(a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase));
        // InstallAndLaunch runs only when ShouldSelfInstall is true. Both exit branches return
        // before the mutex is taken, so they never hold it.
        if (Installer.ShouldSelfInstall(e.Args) && Installer.InstallAndLaunch(justUpdated))
        {
            // The installed copy has been launched; this one is done.
            Shutdown();
            return;
        }

        // The Local\ prefix scopes the name to the user's session, so copies in other sessions do
        // not see each other.
        _singleInstance = new Mutex(true, MutexName, out var firstInstance);
        if (!firstInstance)
        {
            // A second copy: ask the running one to open its window, then quit.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) => Log.Error("Unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Warn("Unobserved task exception", args.Exception);
            args.SetObserved();  // a web hiccup must never take the app down
        };

        // Autostart passes --background: skip the welcome popup, keep it quiet.
        var background = e.Args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
        // Verbose logging is on with --verbose or when BELSAVEL_VERBOSE is exactly "1"; any other
        // value leaves it off.
        Log.Verbose = e.Args.Any(a => a.Equals("--verbose", StringComparison.OrdinalIgnoreCase))
                      || Environment.GetEnvironmentVariable("BELSAVEL_VERBOSE") == "1";
        Log.Info($"Belsavel {typeof(App).Assembly.GetName().Version} starting (background: {background})");

        _host = new AppHost(Dispatcher);
        _host.Start(showWelcome: !background, justUpdated);

        // A second launch signals us; pop the settings window.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // The event is AutoReset, so each Set releases one wait and every later launch opens the
        // window once. IsBackground keeps this thread from holding the process open at exit.
        new Thread(() =>
        {
            while (_showSignal.WaitOne())
                Dispatcher.BeginInvoke(() => _host?.ShowSettings());
        })
        { IsBackground = true, Name = "Belsavel.SingleInstance" }.Start();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("UI exception", e.Exception);
        e.Handled = true; // keep the tray app alive
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _host is still null when startup returned early, hence the null check.
        _host?.Dispose();
        Log.Info("Belsavel stopped");
        base.OnExit(e);
    }
}
