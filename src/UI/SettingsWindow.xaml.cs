/*
 * Settings window code that loads a cloned copy of the current settings into the controls and
 * writes the edited values back into that copy on Save, passing it to the supplied callback.
 * Cancel or closing the window drops the copy. Dictionary edits bypass the copy and go straight to
 * the shared dictionary, so they stick even when the window is cancelled. The local-server install
 * runs inside the window and can be cancelled by closing it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Belsavel.Core;
using Belsavel.Native;

namespace Belsavel.UI;

/// <summary>
/// The settings window: behaviour, language, API key, excluded apps and the personal
/// dictionary. Edits a draft copy of the settings and hands it back on Save.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// A clone of the caller's settings, so edits never touch the live object until the callback
    /// receives it.
    /// </summary>
    private readonly AppSettings _draft;
    private readonly UserDictionary _dictionary;
    private readonly LocalLanguageToolServer _local;
    private readonly Action<AppSettings> _apply;
    /// <summary>
    /// Only set once an install starts; OnClosed uses it to stop a download still in flight.
    /// </summary>
    private CancellationTokenSource? _installCts;

    public SettingsWindow(AppSettings current, UserDictionary dictionary,
                          LocalLanguageToolServer local, Action<AppSettings> apply)
    {
        InitializeComponent();
        DarkChrome.UseDarkTitleBar(this);
        // Cloning here means Cancel needs no undo logic; the original instance is left as it was.
        _draft = current.Clone();
        _dictionary = dictionary;
        _local = local;
        _apply = apply;
        Load();
    }

    private void Load()
    {
        EnabledBox.IsChecked = _draft.Enabled;
        StartupBox.IsChecked = _draft.LaunchAtStartup;
        UnderlinesBox.IsChecked = _draft.ShowUnderlines;
        BadgeBox.IsChecked = _draft.ShowBadge;
        AutoUpdateBox.IsChecked = _draft.AutoUpdate;

        LanguageBox.ItemsSource = Languages.All;
        // A stored code that matches no known language falls back to the first entry rather than
        // leaving the box empty.
        LanguageBox.SelectedItem = Languages.All.FirstOrDefault(l => l.Code == _draft.Language)
                                   ?? Languages.All[0];

        // Clamped to the slider's range, so a stored 100 ms shows as 300 and is saved back as 300
        // on Save.
        DelaySlider.Value = Math.Clamp(_draft.CheckDelayMs, 300, 2500);
        HotkeyBox.Text = _draft.Hotkey;

        // At most one engine radio ends up checked; if none is, Save treats the choice as Cloud.
        CloudRadio.IsChecked = _draft.Engine == GrammarEngineMode.Cloud;
        LocalRadio.IsChecked = _draft.Engine == GrammarEngineMode.Local;
        CustomRadio.IsChecked = _draft.Engine == GrammarEngineMode.Custom;
        SpellingRadio.IsChecked = _draft.Engine == GrammarEngineMode.SpellingOnly;
        CustomUrlBox.Text = _draft.CustomServerUrl;
        PickyBox.IsChecked = _draft.PickyMode;
        LtUserBox.Text = _draft.LanguageToolUsername ?? "";
        LtKeyBox.Password = Secrets.Unprotect(_draft.LanguageToolApiKey) ?? "";
        UpdateLocalStatus();

        // Unprotect yields null when no key is stored, and the hint text below depends on that
        // null.
        var apiKey = Secrets.Unprotect(_draft.ClaudeApiKey);
        ClaudeKeyBox.Password = apiKey ?? "";
        ClaudeKeyHint.Text = apiKey is null
            ? "No key saved. Get one at console.anthropic.com."
            : "A key is saved.";
        ModelBox.ItemsSource = AiRewriter.Models;
        ModelBox.SelectedItem = AiRewriter.Models.Contains(_draft.ClaudeModel)
            ? _draft.ClaudeModel : AiRewriter.Models[0];

        ExcludedBox.Text = string.Join(Environment.NewLine, _draft.ExcludedApps);

        WordsList.ItemsSource = _dictionary.Words;

        var version = typeof(SettingsWindow).Assembly.GetName().Version;
        // ToString(3) gives major.minor.build; a missing version leaves only the product name.
        VersionText.Text = $"Belsavel {version?.ToString(3)}";
        PathsText.Text =
            $"Settings:   {AppPaths.SettingsFile}\n" +
            $"Dictionary: {AppPaths.DictionaryFile}\n" +
            $"Logs:       {AppPaths.Logs}\n" +
            $"Local LT:   {AppPaths.LanguageToolDir}";
    }

    private void UpdateLocalStatus()
    {
        var java = LocalLanguageToolServer.FindJava();
        // The runtime lookup only affects the message when nothing is installed yet.
        if (_local.IsInstalled)
        {
            InstallButton.Content = "Reinstall";
            LocalStatus.Text = _local.IsRunning ? "Installed and running." : "Installed.";
        }
        else
        {
            InstallButton.Content = "Download and install";
            LocalStatus.Text = java is null
                ? "Java was not found — install Java 17+ (e.g. Eclipse Temurin) first."
                : "Not installed yet.";
        }
    }

    private async void OnInstallLocal(object sender, RoutedEventArgs e)
    {
        // Checked before touching the UI, so a missing runtime leaves the button and progress bar
        // as they were.
        if (LocalLanguageToolServer.FindJava() is null)
        {
            MessageBox.Show(this, "LanguageTool needs Java 17 or newer. Install it (for example Eclipse Temurin from adoptium.net) and try again.",
                "Belsavel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        InstallButton.IsEnabled = false;
        InstallProgress.Visibility = Visibility.Visible;
        _installCts = new CancellationTokenSource();
        // The Progress instance is created on the UI thread, so its callback updates the controls
        // there.
        var progress = new Progress<(string Status, double Fraction)>(p =>
        {
            LocalStatus.Text = p.Status;
            InstallProgress.Value = p.Fraction;
        });
        try
        {
            await _local.InstallAsync(progress, _installCts.Token);
            // Only preselects the local engine; the choice takes effect when Save passes the
            // settings to the callback.
            LocalRadio.IsChecked = true;
            LocalStatus.Text = "Installed. Click Save to start it.";
        }
        catch (OperationCanceledException)
        {
            LocalStatus.Text = "Download cancelled.";
        }
        catch (Exception ex)
        {
            Log.Error("LanguageTool install failed", ex);
            LocalStatus.Text = "Install failed: " + ex.Message;
        }
        finally
        {
            // Runs on success, failure and cancel, so the button is never left disabled.
            InstallButton.IsEnabled = true;
            InstallProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void OnDelayChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise this before DelayText exists while InitializeComponent is still
        // building the window. Example: 1250 shows as "1.3 s".
        if (DelayText is not null) DelayText.Text = $"{e.NewValue / 1000.0:0.0} s";
    }

    private void OnRestoreApps(object sender, RoutedEventArgs e)
    {
        // Only refills the text box; nothing changes until Save parses it.
        ExcludedBox.Text = string.Join(Environment.NewLine, AppSettings.DefaultExcludedApps());
    }

    private void OnAddWord(object sender, RoutedEventArgs e)
    {
        var word = NewWordBox.Text.Trim();
        if (word.Length == 0) return;
        // Written to the shared dictionary immediately, not to the draft, so Cancel does not undo
        // it.
        _dictionary.Add(word);
        NewWordBox.Clear();
        WordsList.ItemsSource = _dictionary.Words;
    }

    private void OnNewWordKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marks Enter as handled so the key is not processed further.
        e.Handled = true;
        OnAddWord(sender, e);
    }

    private void OnRemoveWords(object sender, RoutedEventArgs e)
    {
        // The selection is copied first so that removing words does not change the collection
        // being enumerated.
        foreach (var word in WordsList.SelectedItems.Cast<string>().ToList())
            _dictionary.Remove(word);
        WordsList.ItemsSource = _dictionary.Words;
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e) => OpenFolder(AppPaths.Logs);
    private void OnOpenSettingsFolder(object sender, RoutedEventArgs e) => OpenFolder(AppPaths.Roaming);

    private static void OpenFolder(string path)
    {
        // Creating the folder first means Explorer is never pointed at a path that does not exist
        // yet.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Both checks run before any draft field is written, so a rejected Save leaves the draft
        // untouched.
        if (!HotkeyManager.TryParse(HotkeyBox.Text, out _, out _))
        {
            SaveError.Text = "The hotkey must look like Ctrl+Alt+G.";
            return;
        }
        if ((CustomRadio.IsChecked ?? false) && !Uri.TryCreate(CustomUrlBox.Text.Trim(), UriKind.Absolute, out _))
        {
            SaveError.Text = "Enter the full server URL, e.g. http://localhost:8010.";
            return;
        }

        _draft.Enabled = EnabledBox.IsChecked ?? false;
        _draft.LaunchAtStartup = StartupBox.IsChecked ?? false;
        _draft.ShowUnderlines = UnderlinesBox.IsChecked ?? false;
        _draft.ShowBadge = BadgeBox.IsChecked ?? false;
        _draft.AutoUpdate = AutoUpdateBox.IsChecked ?? false;
        _draft.Language = (LanguageBox.SelectedItem as LanguageOption)?.Code ?? "auto";
        _draft.CheckDelayMs = (int)DelaySlider.Value;
        _draft.Hotkey = HotkeyBox.Text.Trim();
        // Priority order if several radios were somehow checked: Local, Custom, SpellingOnly, then
        // Cloud as the default.
        _draft.Engine = (LocalRadio.IsChecked ?? false) ? GrammarEngineMode.Local
            : (CustomRadio.IsChecked ?? false) ? GrammarEngineMode.Custom
            : (SpellingRadio.IsChecked ?? false) ? GrammarEngineMode.SpellingOnly
            : GrammarEngineMode.Cloud;
        _draft.CustomServerUrl = CustomUrlBox.Text.Trim();
        _draft.PickyMode = PickyBox.IsChecked ?? false;
        _draft.LanguageToolUsername = string.IsNullOrWhiteSpace(LtUserBox.Text) ? null : LtUserBox.Text.Trim();
        _draft.LanguageToolApiKey = Secrets.Protect(LtKeyBox.Password);
        _draft.ClaudeApiKey = Secrets.Protect(ClaudeKeyBox.Password);
        _draft.ClaudeModel = ModelBox.SelectedItem as string ?? AiRewriter.Models[0];
        // Entries may be split by line breaks or commas; they are trimmed, blanks are dropped, and
        // one of each case-insensitive duplicate is kept. Example: "Code.exe\r\ncode.exe,
        // notepad.exe" gives two entries.
        _draft.ExcludedApps = ExcludedBox.Text
            .Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        _apply(_draft);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Cancels a running install; the awaiting handler then takes its cancelled branch.
        _installCts?.Cancel();
        base.OnClosed(e);
    }
}
