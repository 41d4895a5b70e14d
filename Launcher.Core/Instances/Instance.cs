using System.Text.Json.Serialization;
using Launcher.Core.Minecraft;

namespace Launcher.Core.Instances;

/// <summary>A stored instance. The store hands out a fresh snapshot on every read.</summary>
public sealed record Instance
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>The card's colour, "#RRGGBB".</summary>
    public string Color { get; init; } = "#4CAF50";

    public required string Version { get; init; }

    /// <summary>Lower-case loader name ("fabric", "quilt", "forge"); null or empty is vanilla.</summary>
    public string? Loader { get; init; }

    public string? LoaderVersion { get; init; }

    /// <summary>Maximum heap in MB.</summary>
    public int MemoryMax { get; init; }

    /// <summary>The server the game joins on start.</summary>
    public string? JoinServer { get; init; }

    /// <summary>The Java the user pinned for this instance; null lets the launcher find one.</summary>
    public string? JavaPath { get; init; }

    /// <summary>What the next launch installs before the game starts.</summary>
    public PendingInstall? PendingInstall { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>When the game was last started from this instance; null if never.</summary>
    public DateTimeOffset? LastPlayed { get; init; }

    /// <summary>The instance's folder: the game directory, holding <c>instance.json</c>.</summary>
    [JsonIgnore]
    public string GameDir { get; init; } = "";
}

/// <summary>Mods, a hosted pack and game options queued for the next launch, applied once.</summary>
public sealed class PendingInstall
{
    /// <summary>"scratch" or "pellatia-cdn" (the hosted pack at <see cref="PackUrl"/>).</summary>
    public string Source { get; set; } = "scratch";

    public string CreatedAt { get; set; } = "";

    public string? PackUrl { get; set; }

    public string? PackVersion { get; set; }

    public string? PackSha1 { get; set; }

    public List<PendingMod> Mods { get; set; } = [];

    /// <summary>Game options written just before the game process starts.</summary>
    public GameConfigPlan? GameConfig { get; set; }
}

/// <summary>A mod queued for the next launch; <see cref="ProjectId"/> is the key.</summary>
public sealed class PendingMod
{
    /// <summary>"modrinth".</summary>
    public string Source { get; set; } = "modrinth";

    public string ProjectId { get; set; } = "";

    /// <summary>The exact version; null takes the newest one for the instance's game version and loader.</summary>
    public string? VersionId { get; set; }

    public string? Name { get; set; }

    public string? IconUrl { get; set; }

    /// <summary>"mod" (default), "resourcepack" or "shader".</summary>
    public string? Kind { get; set; }
}

public sealed record CreateInstanceRequest
{
    public required string Name { get; init; }

    public required string Version { get; init; }

    public string? Loader { get; init; }

    public string? LoaderVersion { get; init; }

    /// <summary>Null takes <see cref="MemoryDefaults.PickMaxMb"/>.</summary>
    public int? MemoryMax { get; init; }

    public string? JoinServer { get; init; }

    public PendingInstall? PendingInstall { get; init; }
}

/// <summary>A partial update: null members leave the stored value as it is.</summary>
public sealed record InstanceUpdate
{
    public string? JavaPath { get; init; }

    /// <summary>Removes the pinned Java path.</summary>
    public bool ClearJavaPath { get; init; }

    public string? JoinServer { get; init; }

    public DateTimeOffset? LastPlayed { get; init; }

    /// <summary>Maximum heap in MB.</summary>
    public int? MemoryMax { get; init; }
}
