namespace Belsavel.Core;

public enum GrammarEngineMode
{
    /// <summary>LanguageTool's public API, or the premium one when a username and key are saved.</summary>
    Cloud,
    /// <summary>The private LanguageTool server Belsavel installs and runs on this PC.</summary>
    Local,
    /// <summary>A LanguageTool server at CustomServerUrl.</summary>
    Custom,
    /// <summary>Windows' own spell checker only; nothing leaves the PC.</summary>
    SpellingOnly,
}

/// <summary>Everything the user can set, saved as JSON by SettingsStore.</summary>
public sealed class AppSettings
{
    public bool Enabled { get; set; } = true;
    public bool LaunchAtStartup { get; set; } = true;
    public bool ShowUnderlines { get; set; } = true;
    public bool ShowBadge { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public string Language { get; set; } = "auto";
    public int CheckDelayMs { get; set; } = 800;
    public string Hotkey { get; set; } = "Ctrl+Alt+G";
    public GrammarEngineMode Engine { get; set; } = GrammarEngineMode.Cloud;
    public string CustomServerUrl { get; set; } = "";
    public bool PickyMode { get; set; }
    public string? LanguageToolUsername { get; set; }
    /// <summary>Protected with Secrets; never stored in plain text.</summary>
    public string? LanguageToolApiKey { get; set; }
    /// <summary>Protected with Secrets; never stored in plain text.</summary>
    public string? ClaudeApiKey { get; set; }
    public string ClaudeModel { get; set; } = AiRewriter.Models[0];
    public List<string> ExcludedApps { get; set; } = DefaultExcludedApps();
    public List<string> DisabledRules { get; set; } = new();
    public bool FirstRunDone { get; set; }
    public int LocalServerPort { get; set; } = 8081;

    /// <summary>
    /// Process names where checking must not run: password managers (secrets must not be read or
    /// sent anywhere), terminals (commands are not prose) and remote desktops (the text belongs to
    /// another machine).
    /// </summary>
    public static List<string> DefaultExcludedApps() =>
    [
        "KeePass", "KeePassXC", "1Password", "Bitwarden", "LastPass", "Dashlane", "Enpass",
        "WindowsTerminal", "cmd", "powershell", "pwsh", "conhost", "wsl", "putty", "mintty",
        "mstsc", "msrdc", "vmconnect", "TeamViewer", "AnyDesk",
    ];

    /// <summary>A deep copy, so editing it (the Settings window's draft) leaves this one untouched.</summary>
    public AppSettings Clone()
    {
        var copy = new AppSettings();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>
    /// Copies every value into this object. AppHost keeps one live instance that the engine and
    /// watcher hold, so new settings are copied into it rather than replacing it.
    /// </summary>
    public void CopyFrom(AppSettings other)
    {
        Enabled = other.Enabled;
        LaunchAtStartup = other.LaunchAtStartup;
        ShowUnderlines = other.ShowUnderlines;
        ShowBadge = other.ShowBadge;
        AutoUpdate = other.AutoUpdate;
        Language = other.Language;
        CheckDelayMs = other.CheckDelayMs;
        Hotkey = other.Hotkey;
        Engine = other.Engine;
        CustomServerUrl = other.CustomServerUrl;
        PickyMode = other.PickyMode;
        LanguageToolUsername = other.LanguageToolUsername;
        LanguageToolApiKey = other.LanguageToolApiKey;
        ClaudeApiKey = other.ClaudeApiKey;
        ClaudeModel = other.ClaudeModel;
        // New lists, so a check running on the old list never sees it change under it.
        ExcludedApps = new List<string>(other.ExcludedApps);
        DisabledRules = new List<string>(other.DisabledRules);
        FirstRunDone = other.FirstRunDone;
        LocalServerPort = other.LocalServerPort;
    }
}
