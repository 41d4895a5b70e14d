using System.Text.Json;
using System.Text.Json.Serialization;
using Launcher.Core.Json;

namespace Launcher.Core.Config;

/// <summary>The launcher's settings, kept in one JSON file in the data folder.</summary>
public sealed class LauncherSettings
{
    [JsonIgnore]
    public string FilePath { get; private set; } = LauncherPaths.SettingsFile;

    /// <summary>Two-letter code of the launcher's language; null follows the system.</summary>
    public string? Language { get; set; }

    public bool SidebarCollapsed { get; set; }

    public bool AmbientScene { get; set; } = true;

    public bool WorldsEnabled { get; set; }

    public bool AutoCloseOnLaunch { get; set; }

    public bool ReopenOnGameExit { get; set; } = true;

    public bool DiscordRichPresence { get; set; } = true;

    public bool TauriImportOffered { get; set; }

    public bool FirstBuildPending { get; set; }

    public bool QuickSetupPrefsCollapsed { get; set; }

    /// <summary>Anonymous id of this installation, made on first use by the funnel telemetry.</summary>
    public string? InstallId { get; set; }

    public GamePreferences GamePreferences { get; set; } = new();

    /// <summary>Reads the settings file; a missing or unreadable file gives the defaults.</summary>
    public static LauncherSettings Load(string? path = null)
    {
        path ??= LauncherPaths.SettingsFile;
        LauncherSettings? settings = null;
        try
        {
            if (File.Exists(path))
            {
                settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), LauncherJson.File);
            }
        }
        catch (JsonException)
        {
        }

        settings ??= new LauncherSettings();
        settings.FilePath = path;
        return settings;
    }

    /// <summary>Writes the whole settings file.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, LauncherJson.File));
    }
}
