/*
 * Finds or creates a game instance for a world launch, then hands the launch to the game launcher.
 * Preparation validates the authorized version hint and reuses an instance this service created
 * earlier for that version. Otherwise it fetches the CDN manifest to choose between a modded pack
 * and a vanilla install. The chosen loader, an optional hardware probe and the user's preferences
 * feed the config planner, whose output is stored as a pending install on a new instance; that
 * instance's id is returned. Starting passes the instance, the account and a deferred
 * server-address callback straight to the launcher.
 */
using System.Linq;
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods;
using Launcher.Core.Security;
using Launcher.Core.Worlds;

namespace Launcher.App.Services;

/// <summary>
/// Serves both the preparation and the start step from one object. Beyond its injected services it
/// holds no state.
/// </summary>
public sealed class WorldsGameLaunchService : IWorldsLaunchPreparation, IWorldsGameStarter
{
    private readonly IInstanceStore _instances;
    private readonly ICraftClientCdnClient _cdn;
    private readonly ILoaderService _loaders;
    private readonly ISystemSpecsProvider _specs;
    private readonly LauncherSettings _settings;
    private readonly IGameLauncher _launcher;

    public WorldsGameLaunchService(
        IInstanceStore instances,
        ICraftClientCdnClient cdn,
        ILoaderService loaders,
        ISystemSpecsProvider specs,
        LauncherSettings settings,
        IGameLauncher launcher)
    {
        _instances = instances;
        _cdn = cdn;
        _loaders = loaders;
        _specs = specs;
        _settings = settings;
        _launcher = launcher;
    }

    public async Task<string> PrepareAsync(WorldsLaunchSelection selection, WorldsLaunchSession preliminaryAuthorization, CancellationToken ct)
    {
        // Validation runs first, so a missing or rejected version throws before any store lookup
        // or download.
        var targetVersion = AuthorizedVersion(preliminaryAuthorization.VersionHint);
        // The first match in list order wins, and reuse returns before the manifest is fetched. An
        // existing instance is kept even if the pack has changed since.
        var existing = (await _instances.ListAsync(default))
            .FirstOrDefault(instance => IsReusableWorldsInstance(instance, targetVersion));
        if (existing is not null)
            return existing.Id;

        CraftClientManifest? manifest = null;
        // A failed manifest fetch is treated as no manifest, falling back to a vanilla install;
        // the caller's cancellation is not a failure and propagates.
        try { manifest = await _cdn.GetManifestAsync(ct).ConfigureAwait(false); }
        catch when (!ct.IsCancellationRequested) { }

        // The pack is used only when its game version equals the target exactly and it has a
        // download URL. A manifest for 1.21.1 against a target of 1.21 falls back to vanilla.
        var useCraftClientPack = manifest is not null
            && string.Equals(manifest.MinecraftVersion, targetVersion, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(manifest.DownloadUrl);
        // A pack that names no loader is treated as fabric.
        var loader = useCraftClientPack ? manifest!.Loader ?? "fabric" : "vanilla";
        var loaderVersion = useCraftClientPack ? manifest!.LoaderVersion : null;
        // This can still leave the version null when the loader name is unsupported or the loader
        // service returns nothing.
        if (useCraftClientPack && string.IsNullOrWhiteSpace(loaderVersion))
            loaderVersion = await ResolveLoaderVersionAsync(loader, targetVersion, ct).ConfigureAwait(false);

        SystemSpecs? specs = null;
        // Specs are optional; the config planner receives null if probing fails (not when the
        // caller cancels).
        try { specs = await _specs.GetAsync(ct).ConfigureAwait(false); }
        catch when (!ct.IsCancellationRequested) { }
        // These names, and the pack source value below, are what IsReusableWorldsInstance matches
        // on. Changing them stops later launches from reusing this instance.
        var name = useCraftClientPack ? "Craft Client" : "Worlds " + targetVersion;
        var proposal = new ModpackProposal(
            "worlds-quick-play",
            name,
            "",
            new ProposalTarget("new_instance", null, name, targetVersion, loader, loaderVersion, null, useCraftClientPack, null),
            []);
        // The proposal exists only to feed the planner and carries an empty mod list.
        var gameConfig = GameConfigPlanner.ComposeForNewInstance(_settings.GamePreferences, _settings.Language, specs, proposal);
        var instance = await _instances.CreateAsync(new CreateInstanceRequest
        {
            Name = name,
            Version = targetVersion,
            Loader = useCraftClientPack ? loader : null,
            LoaderVersion = loaderVersion,
            PendingInstall = new PendingInstall
            {
                Source = useCraftClientPack ? "pellatia-cdn" : "scratch",
                CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
                PackUrl = useCraftClientPack ? manifest!.DownloadUrl : null,
                PackVersion = useCraftClientPack ? manifest!.Version : null,
                PackSha1 = useCraftClientPack ? manifest!.Sha1 : null,
                Mods = [],
                GameConfig = gameConfig,
            },
        }, default).ConfigureAwait(false);
        return instance.Id;
    }

    /// <summary>
    /// Returns the hint unchanged only when it is non-blank and passes the path-segment check;
    /// otherwise it throws.
    /// </summary>
    internal static string AuthorizedVersion(string? versionHint)
    {
        if (string.IsNullOrWhiteSpace(versionHint) || !PathSafety.IsSafeSegment(versionHint))
            throw new InvalidOperationException("The authorized World endpoint has no supported Minecraft version.");
        return versionHint;
    }

    // Reuse is limited to this service's own managed install identities for the exact selected
    // version, never an arbitrary vanilla or user-created instance with the same version.
    internal static bool IsReusableWorldsInstance(Instance instance, string targetVersion) =>
        string.Equals(instance.Version, targetVersion, StringComparison.Ordinal)
        && (string.Equals(instance.PendingInstall?.Source, "pellatia-cdn", StringComparison.Ordinal)
            || string.Equals(instance.Name, "Craft Client", StringComparison.OrdinalIgnoreCase)
            || string.Equals(instance.Name, $"Worlds {targetVersion}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The server address is not resolved here. The callback is handed to the launcher, which calls
    /// it with its own token.
    /// </summary>
    public Task StartAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress, CancellationToken ct) =>
        _launcher.LaunchAuthorizedAsync(instanceId, accountId, finalServerAddress, null, ct);

    private async Task<string?> ResolveLoaderVersionAsync(string loaderName, string gameVersion, CancellationToken ct)
    {
        // Matching ignores case. Any other name maps to null, so no loader lookup is made.
        var kind = loaderName.ToLowerInvariant() switch
        {
            "fabric" => LoaderKind.Fabric,
            "quilt" => LoaderKind.Quilt,
            "forge" => LoaderKind.Forge,
            _ => (LoaderKind?)null,
        };
        if (kind is null) return null;
        var versions = await _loaders.GetLoadersAsync(gameVersion, kind.Value, ct).ConfigureAwait(false);
        // The first stable entry in the returned order is preferred, else the first entry. An
        // empty list yields null.
        return (versions.FirstOrDefault(v => v.Stable) ?? versions.FirstOrDefault())?.Version;
    }
}
