namespace Launcher.Core.Mods;

/// <summary>The files in an instance's <c>mods</c> folder and the instance's manifest of tracked mods.</summary>
public interface IModManager
{
    /// <summary>The files in the mods folder, enabled or disabled, by name.</summary>
    Task<IReadOnlyList<InstalledMod>> GetInstanceModsAsync(string instanceId);

    /// <summary>Renames the file to or from its <c>.disabled</c> name.</summary>
    Task SetEnabledAsync(string instanceId, string filename, bool enabled);

    /// <summary>Deletes the file and its manifest entry.</summary>
    Task RemoveModAsync(string instanceId, string filename);

    string GetModsDirectory(string instanceId);

    /// <summary>Copies the files in; one result per file, in order.</summary>
    Task<IEnumerable<LocalModAddResult>> AddLocalModsAsync(string instanceId, List<LocalModAdd> files);

    /// <summary>Records where the file came from, keyed by its enabled name.</summary>
    Task UpdateManifestAsync(string instanceId, string filename, TrackedModInfo info);
}

/// <param name="Name">The manifest's name for it, else the file name without extension.</param>
public sealed record InstalledMod(string Filename, bool Enabled, string Name);

/// <summary>A local file to copy in, under <paramref name="DeclaredName"/>.jar when the jar declares a name.</summary>
public sealed record LocalModAdd(string SourcePath, string? DeclaredName);

/// <param name="Filename">The file's name in the mods folder.</param>
public sealed record LocalModAddResult(string Filename, LocalModAddStatus Status);

public enum LocalModAddStatus
{
    Added,
    SkippedDuplicate,

    /// <summary>Another program holds the file.</summary>
    SkippedBusy,
    Failed,
}

/// <summary>A manifest entry: the mod and version a file is, and where it came from ("modrinth").</summary>
public sealed record TrackedModInfo
{
    public required string ModId { get; init; }

    public required string VersionId { get; init; }

    public required string Source { get; init; }

    public string? ModName { get; init; }
}
