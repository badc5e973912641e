/*
 * Owns the long-lived parts of the running app and wires them together. Settings and the user
 * dictionary feed a CheckService backed by the Windows spell checker and a LanguageTool client. A
 * FieldWatcher and an OverlayController act on text in other apps, while a tray icon, a hotkey and
 * two windows give the user access. Start must run once after construction. Three dispatcher
 * timers refresh the tray, look for updates and apply a downloaded update when the user is idle.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Belsavel.Core;
using Belsavel.Monitor;
using Belsavel.Native;
using Belsavel.UI;

namespace Belsavel;

/// Glues the engine to the tray, the overlay, the hotkey, and the windows.
public sealed class AppHost : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly AppSettings _settings;
    private readonly UserDictionary _dictionary;
    private readonly WindowsSpellChecker _spell = new();
    private readonly LanguageToolClient _languageTool = new();
    private readonly CheckService _checker;
    private readonly LocalLanguageToolServer _local = new();
    private readonly AiRewriter _ai;
    private readonly Updater _updater = new();
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _updateTimer;
    private readonly DispatcherTimer _applyTimer;
    /// <summary>
    /// Path of a downloaded update waiting to be applied; null when there is none or after a failed
    /// apply.
    /// </summary>
    private string? _pendingUpdate;
    /// <summary>
    /// Set while a check or download is in flight, so a timer tick and a tray request cannot
    /// overlap.
    /// </summary>
    private bool _updateRunning;

    private FieldWatcher? _watcher;
    private OverlayController? _overlay;
    private HotkeyManager? _hotkeys;
    private TrayIcon? _tray;
    private SettingsWindow? _settingsWindow;
    private ProofreadWindow? _proofreadWindow;
    /// <summary>
    /// True while OpenProofreadAsync is copying text out of another app.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// Result of the last hotkey registration; false makes Start and ApplySettings show a warning
    /// balloon.
    /// </summary>
    private bool _hotkeyOk;

    public AppHost(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _settings = SettingsStore.Load();
        _dictionary = new UserDictionary();
        // The checker is given _settings, which ApplySettings later changes through CopyFrom
        // rather than replacing.
        _checker = new CheckService(_settings, _dictionary, _spell, _languageTool);
        _ai = new AiRewriter(_settings);
        _statusTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background,
            (_, _) => UpdateTray(), dispatcher);
        _updateTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
            (_, _) => CheckForUpdateAsync(userAsked: false), dispatcher);
        _applyTimer = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background,
            (_, _) => ApplyUpdateWhenIdle(), dispatcher);
    }

    public void Start(bool showWelcome, bool justUpdated = false)
    {
        StartupRegistration.Apply(_settings.LaunchAtStartup);

        _watcher = new FieldWatcher(_checker, _settings);
        // Posted through the dispatcher, so the tray is touched on the UI thread whichever thread
        // raises ApplyFailed.
        _watcher.ApplyFailed += msg => _dispatcher.BeginInvoke(() =>
            _tray?.ShowBalloon("Belsavel", msg));
        _overlay = new OverlayController(_watcher, _checker, _settings, _dispatcher);
        _overlay.OpenEditorRequested += () => OpenProofreadAsync(captureFromApp: true);
        _overlay.SettingsChanged += UpdateTray;
        _watcher.Start();

        _hotkeys = new HotkeyManager();
        RegisterHotkey();

        _tray = new TrayIcon();
        _tray.PauseToggled += TogglePause;
        _tray.ProofreadRequested += () => OpenProofreadAsync(captureFromApp: false);
        _tray.SettingsRequested += ShowSettings;
        _tray.QuitRequested += () => Application.Current.Shutdown();
        _tray.UpdateCheckRequested += () => CheckForUpdateAsync(userAsked: true);
        UpdateTray();
        _statusTimer.Start();

        // Not awaited: Start goes on while the server comes up, and the tray shows a starting
        // status meanwhile.
        if (_settings.Engine == GrammarEngineMode.Local)
            StartLocalServerAsync();

        // At most one welcome balloon shows: first run takes precedence over the update notice,
        // which takes precedence over the plain running notice. Background mode suppresses only
        // the last of these.
        if (!_settings.FirstRunDone)
        {
            _settings.FirstRunDone = true;
            SettingsStore.Save(_settings);
            _tray.ShowBalloon("Belsavel is checking your writing",
                $"Start typing in any app — issues get underlined. Press {_settings.Hotkey} to proofread anything. Click here for settings.");
        }
        else if (justUpdated)
        {
            _tray.ShowBalloon($"Belsavel updated to {Updater.Current}", "You're on the newest version. Nothing else to do.");
        }
        else if (showWelcome)
        {
            _tray.ShowBalloon("Belsavel is running", "It lives in the system tray and checks your writing in every app.");
        }

        if (!_hotkeyOk)
            _tray.ShowBalloon("Belsavel hotkey unavailable", $"{_settings.Hotkey} is used by another app. Pick another one in Settings.");

        // Housekeeping and update checks. Shortly after launch, then every 6 hours.
        Updater.CleanUp();
        _updateTimer.Start();
    }

    /// <summary>Checks for a new release; quiet unless the user asked.</summary>
    private async Task CheckForUpdateAsync(bool userAsked)
    {
        // Every call, by timer or from the tray, moves the next automatic check six hours out,
        // even when the check is skipped below.
        _updateTimer.Interval = TimeSpan.FromHours(6);
        // A user-asked check runs even with AutoUpdate off. If a check is already running, the
        // call returns without a balloon.
        if (_updateRunning || (!userAsked && !_settings.AutoUpdate)) return;
        _updateRunning = true;
        try
        {
            var manifest = await _updater.CheckAsync();
            if (manifest == null)
            {
                if (userAsked) _tray?.ShowBalloon("Belsavel is up to date", $"You have the newest version ({Updater.Current}).");
                return;
            }

            Log.Info($"Update available: {Updater.Current} -> {manifest.Version}");
            if (userAsked)
                _tray?.ShowBalloon($"Updating Belsavel to {manifest.Version}", "Downloading — Belsavel restarts by itself when it's ready.");

            // A user request applies at once and restarts the app; an automatic one waits for
            // ApplyUpdateWhenIdle ticks.
            _pendingUpdate = await _updater.DownloadAsync(manifest);
            if (userAsked) ApplyUpdateNow();
            else _applyTimer.Start();   // apply once the user is idle
        }
        catch (Exception ex)
        {
            // For automatic checks, a failed check or download is only logged. The finally clears
            // the running flag in every case.
            Log.Warn("Update check failed", ex);
            if (userAsked) _tray?.ShowBalloon("Couldn't check for updates", "Belsavel will try again later. Check your internet connection.");
        }
        finally { _updateRunning = false; }
    }

    private void ApplyUpdateWhenIdle()
    {
        // The timer ticks every 15 seconds. The update applies on the first tick with no Belsavel
        // window open and IdleTime at one minute or more, so at most about 15 s past that point.
        if (_settingsWindow != null || _proofreadWindow != null) return;
        if (NativeMethods.IdleTime() < TimeSpan.FromMinutes(1)) return; // wait until no typing is happening
        ApplyUpdateNow();
    }

    private void ApplyUpdateNow()
    {
        // Stopped first, so no later tick retries, whether the apply succeeds, is skipped or
        // fails.
        _applyTimer.Stop();
        // If the downloaded file no longer exists, nothing happens.
        if (_pendingUpdate == null || !File.Exists(_pendingUpdate)) return;
        try
        {
            Updater.Apply(_pendingUpdate);   // this process exits after the helper is spawned
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error("Could not start the update", ex);
            // Cleared so a failing package is not tried again; a later successful check sets it
            // anew.
            _pendingUpdate = null;
        }
    }

    private void RegisterHotkey()
    {
        // Unregister first, then register — re-binding after a preference change.
        if (_hotkeys == null) return;
        _hotkeys.UnregisterAll();
        _hotkeyOk = _hotkeys.Register(_settings.Hotkey, () => OpenProofreadAsync(captureFromApp: true));
    }

    private void TogglePause()
    {
        if (_watcher == null) return;
        _watcher.Paused = !_watcher.Paused;
        UpdateTray();
    }

    private void UpdateTray()
    {
        // Shown as paused when the watcher is paused from the tray or checking is disabled in
        // settings.
        _tray?.Update((_watcher?.Paused ?? false) || !_settings.Enabled,
                      _checker.EngineStatus, _settings.Hotkey);
    }

    // -- Settings ----------------------------------------------------------

    public void ShowSettings()
    {
        // There is at most one settings window; its Closed handler clears the field so the next
        // request builds a fresh one with ApplySettings as its callback.
        if (_settingsWindow != null)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_settings, _dictionary, _local, ApplySettings);
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void ApplySettings(AppSettings updated)
    {
        // Computed before CopyFrom, since afterwards both sides would be equal. A change to
        // engine, language, picky mode, server URL, LanguageTool username or unprotected API key
        // clears the check caches below.
        var needsServerRestart = updated.Engine != _settings.Engine
            || updated.Language != _settings.Language
            || updated.PickyMode != _settings.PickyMode
            || updated.CustomServerUrl != _settings.CustomServerUrl
            || updated.LanguageToolUsername != _settings.LanguageToolUsername
            || Secrets.Unprotect(updated.LanguageToolApiKey) != Secrets.Unprotect(_settings.LanguageToolApiKey);

        _settings.CopyFrom(updated);
        SettingsStore.Save(_settings);
        StartupRegistration.Apply(_settings.LaunchAtStartup);
        RegisterHotkey();
        if (!_hotkeyOk)
            _tray?.ShowBalloon("Belsavel hotkey unavailable", $"{_settings.Hotkey} is used by another app.");

        if (needsServerRestart) _checker.ClearCaches();

        if (_settings.Engine == GrammarEngineMode.Local)
        {
            // A running (or starting) server is kept, so saving twice does not start two servers;
            // one stopped by a reinstall is started again.
            if (!_local.IsRunning) StartLocalServerAsync();
        }
        else
        {
            _local.Stop();
            // Cleared so the checker holds no local server address once the server is stopped.
            _checker.LocalServerUrl = null;
        }

        // Every save resets the watcher and refreshes the overlay, so shown results follow the new
        // settings.
        _watcher?.Reset();
        _overlay?.Refresh();
        UpdateTray();
        Log.Info($"Settings saved (engine {_settings.Engine}, language {_settings.Language})");
    }

    private async Task StartLocalServerAsync()
    {
        // Without an install, LanguageTool's LocalServerUrl on the checker is left as it was and
        // only a balloon explains why.
        if (!_local.IsInstalled)
        {
            _tray?.ShowBalloon("Private grammar server not installed",
                "Open Belsavel settings → Grammar engine to download it. Spelling still works.");
            return;
        }

        _tray?.Update(false, "starting the private grammar server…", _settings.Hotkey);
        // A null URL is stored as well. Caches and the watcher are reset either way, so fields are
        // checked again against whichever engine is now available.
        var url = await _local.StartAsync(_settings.LocalServerPort);
        _checker.LocalServerUrl = url;
        _checker.ClearCaches();
        _watcher?.Reset();
        UpdateTray();
        if (url == null)
            _tray?.ShowBalloon("Private grammar server didn't start", "Belsavel is using offline spelling only. See the log for details.");
    }

    // -- Proofread ----------------------------------------------------------

    /// <summary>
    /// Opens the proofreading window. When opened from the hotkey, the text is
    /// carried out of the app the user is in — selection first, whole field if
    /// nothing is selected — via the clipboard, with the old clipboard restored.
    /// </summary>
    private async Task OpenProofreadAsync(bool captureFromApp)
    {
        if (_proofreadWindow != null)
        {
            _proofreadWindow.Activate();
            return;
        }
        // A second hotkey press or badge click while the first is still copying from the app would
        // start an overlapping capture and a second window.
        if (_capturing) return;

        // Read before any await, so focus changes during capture do not alter which window is
        // used.
        var foreground = NativeMethods.GetForegroundWindow();
        NativeMethods.GetWindowThreadProcessId(foreground, out var foregroundPid);
        // Excludes our own windows, e.g. when the badge was clicked and focus is in Belsavel.
        var hasForeground = captureFromApp && foreground != IntPtr.Zero && foregroundPid != Environment.ProcessId;

        string initialText = "";
        string? appName = null;
        if (hasForeground)
        {
            // Reset in finally, so a failed capture does not block later hotkey presses or badge
            // clicks.
            _capturing = true;
            try
            {
                appName = ProcessName((int)foregroundPid);

                // 1) Ask the watcher whether the focused field is tracked, and for its text.
                var (tracked, focusedText) = _watcher != null
                    ? await _watcher.GetFocusedStateAsync()
                    : (false, (string?)null);

                // 2) Copy the current selection, unless the tracked field is empty.
                var backup = ClipboardHelper.Backup();
                string? copied = null;
                // An untracked field gets a plain copy of its selection and never select-all. A
                // tracked field with text tries the selection, then select-all if that copied
                // nothing. A tracked empty field skips the plain copy and goes straight to
                // select-all.
                if (!tracked || focusedText != "")
                    copied = await ClipboardHelper.CopyFromForegroundAsync(selectAllFirst: false);

                // 3) Nothing selected in a tracked field: select all, then copy.
                if (string.IsNullOrEmpty(copied) && tracked)
                    copied = await ClipboardHelper.CopyFromForegroundAsync(selectAllFirst: true);

                // 4) Put the user's clipboard back.
                ClipboardHelper.Restore(backup);
                initialText = copied ?? "";
                Log.Info($"Proofread opened from {appName}: {initialText.Length} chars (field tracked: {tracked})");
            }
            finally { _capturing = false; }
        }

        // The source window is passed only when text was captured; an empty capture opens the
        // window with IntPtr.Zero as its source.
        _proofreadWindow = new ProofreadWindow(_checker, _ai, initialText,
            initialText.Length > 0 ? foreground : IntPtr.Zero, appName);
        _proofreadWindow.Closed += (_, _) => _proofreadWindow = null;
        _proofreadWindow.Show();
        _proofreadWindow.Activate();
    }

    private static string ProcessName(int pid)
    {
        // GetProcessById throws when no process has that id, for example after it exited; the
        // fallback keeps the log line and window title readable.
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return "the app"; }
    }

    public void Dispose()
    {
        // Timers stop first, so no tick runs against the parts disposed below.
        _statusTimer.Stop();
        _updateTimer.Stop();
        _applyTimer.Stop();
        _overlay?.Dispose();
        _watcher?.Dispose();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _local.Dispose();
        _spell.Dispose();
    }
}
