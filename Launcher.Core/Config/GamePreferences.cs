namespace Launcher.Core.Config;

public enum MusicPreference
{
    Default,
    Off,
    Unmodified,
}

public enum GraphicsProfile
{
    Auto,
    Low,
    Medium,
    High,
}

/// <summary>The player's game preferences, applied to the options of a new instance.</summary>
public sealed class GamePreferences
{
    /// <summary>A Minecraft locale code such as "pl_pl"; null follows the launcher's language.</summary>
    public string? GameLanguage { get; set; }

    public MusicPreference Music { get; set; }

    public GraphicsProfile Graphics { get; set; }

    public bool Minimap { get; set; }

    public bool Fullbright { get; set; }

    /// <summary>Slugs of the server-required client mods the player picked.</summary>
    public IReadOnlyList<string> RequiredMods { get; set; } = [];

    /// <summary>The pinned game version; null lets the server decide.</summary>
    public string? PreferredVersion { get; set; }
}
