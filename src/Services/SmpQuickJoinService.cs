/*
 * Joins the server in one action: it reuses a matching instance or creates one from a hosted
 * manifest, switches the home view to the library and starts play through the installations view
 * model. FindExistingAsync runs first; the manifest is fetched only when it returns null. If
 * neither yields an instance, the user sees an alert and the startup view. A flag ignores repeat
 * calls while a join is still awaiting.
 */
using Launcher.App.ViewModels;
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods;

namespace Launcher.App.Services;

/// <summary>
/// One-shot SMP quick join: reuse a PellaTia instance if one already exists, otherwise build one
/// from the hosted Craft Client manifest, then navigate to it and launch.
/// </summary>
public sealed class SmpQuickJoinService : ISmpQuickJoinService
{
    private readonly IInstanceStore _instances;
    private readonly ICraftClientCdnClient _cdn;
    private readonly ILoaderService _loaders;
    private readonly ISystemSpecsProvider _specs;
    private readonly LauncherSettings _settings;
    private readonly INavigationService _navigation;
    private readonly ILocalizationService _loc;
    private readonly IDialogService _dialogs;
    private readonly InstallationsViewModel _installations;

    /// <summary>
    /// A second JoinAsync call during an await returns at once. The finally block clears the flag,
    /// so a failed join can be retried.
    /// </summary>
    private bool _joinInFlight;

    public SmpQuickJoinService(
        IInstanceStore instances,
        ICraftClientCdnClient cdn,
        ILoaderService loaders,
        ISystemSpecsProvider specs,
        LauncherSettings settings,
        INavigationService navigation,
        ILocalizationService loc,
        IDialogService dialogs,
        InstallationsViewModel installations)
    {
        _instances = instances;
        _cdn = cdn;
        _loaders = loaders;
        _specs = specs;
        _settings = settings;
        _navigation = navigation;
        _loc = loc;
        _dialogs = dialogs;
        _installations = installations;
    }

    public async Task JoinAsync()
    {
        if (_joinInFlight) return;
        _joinInFlight = true;
        try
        {
            var instance = await FindExistingAsync() ?? await CreateFromManifestAsync();
            if (instance is null)
            {
                _dialogs.Alert(_loc["QuickJoin.Error.Cdn"], _loc["Sidebar.Ad.Tooltip"]);
                var existing = await _instances.ListAsync();
                // Untouched seeded default instances don't count, so a list holding only those
                // shows the first-run startup view.
                var hasInstances = existing.Any(i => !DefaultInstanceSeeder.IsUnplayedDefault(i));
                _navigation.NavigateTo<HomeViewModel>(h => h.ShowStartup(hasInstances));
                return;
            }

            // Navigation happens before launch, so the library is visible while the instance
            // starts.
            _navigation.NavigateTo<HomeViewModel>(h => h.ShowLibrary());
            await _installations.PlayInstanceAsync(instance.Id);
        }
        finally
        {
            _joinInFlight = false;
        }
    }

    /// <summary>An existing PellaTia SMP instance, patched with the join address when missing.</summary>
    private async Task<Instance?> FindExistingAsync()
    {
        var all = await _instances.ListAsync();
        // Two passes: a match on the hardcore-server check wins over a match on source or name
        // anywhere in the list. The source compare is ordinal, while the name compare ignores
        // case.
        var existing = all.FirstOrDefault(i => PellaTiaServerPolicy.IsHardcore(i.JoinServer))
            ?? all.FirstOrDefault(i =>
                string.Equals(i.PendingInstall?.Source, "pellatia-cdn", StringComparison.Ordinal)
                || string.Equals(i.Name, "Craft Client", StringComparison.OrdinalIgnoreCase));
        if (existing is null) return null;
        // Only a null join address is patched; the instance returned by UpdateAsync replaces the
        // stale one.
        if (existing.JoinServer is null)
        {
            existing = await _instances.UpdateAsync(existing.Id, new InstanceUpdate
            {
                JoinServer = "play.smp.example",
            });
        }

        return existing;
    }

    /// <summary>Create the Craft Client instance on the hosted manifest's version and mod loader.</summary>
    private async Task<Instance?> CreateFromManifestAsync()
    {
        CraftClientManifest? manifest = null;
        // Any fetch error is turned into null, so JoinAsync shows the download error instead of
        // throwing.
        try { manifest = await _cdn.GetManifestAsync(); } catch { /* hosted manifest unavailable */ }
        if (manifest is null || string.IsNullOrEmpty(manifest.MinecraftVersion)) return null;

        var version = manifest.MinecraftVersion;
        // When the manifest names no loader, "fabric" is used.
        var loader = manifest.Loader ?? "fabric";
        var loaderVersion = manifest.LoaderVersion;
        // The result can still be null if resolution fails; the instance is created anyway.
        if (string.IsNullOrEmpty(loaderVersion))
            loaderVersion = await ResolveLoaderVersionAsync(loader, version);

        SystemSpecs? specs = null;
        try { specs = await _specs.GetAsync(); } catch { /* hardware probe is best-effort */ }
        // This empty proposal only feeds the game-config planner; no mods are installed from it.
        var modpack = new ModpackProposal(
            PackId: "smp-quick-join",
            Title: "Craft Client",
            Description: "",
            Target: new ProposalTarget("new_instance", null, "Craft Client", version, loader, loaderVersion, null, true, null),
            Mods: []);
        var gameConfig = GameConfigPlanner.ComposeForNewInstance(_settings.GamePreferences, _settings.Language, specs, modpack);

        // The pack itself is not downloaded here: PendingInstall keeps the URL, version and SHA-1
        // for a later install step. Its Source value lets FindExistingAsync find this instance on
        // the next join.
        return await _instances.CreateAsync(new CreateInstanceRequest
        {
            Name = "Craft Client",
            Version = version,
            Loader = loader,
            LoaderVersion = loaderVersion,
            JoinServer = "play.smp.example",
            PendingInstall = new PendingInstall
            {
                Source = "pellatia-cdn",
                CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
                PackUrl = manifest.DownloadUrl,
                PackVersion = manifest.Version,
                PackSha1 = manifest.Sha1,
                Mods = [],
                GameConfig = gameConfig,
            },
        });
    }

    /// <summary>Best stable (else first) loader build for the kind and Minecraft version.</summary>
    private async Task<string?> ResolveLoaderVersionAsync(string loaderName, string gameVersion)
    {
        // Names are lowercased first, so "Fabric" matches; any loader outside these three yields
        // null.
        var kind = loaderName.ToLowerInvariant() switch
        {
            "fabric" => (LoaderKind?)LoaderKind.Fabric,
            "quilt" => LoaderKind.Quilt,
            "forge" => LoaderKind.Forge,
            _ => null,
        };
        if (kind is null) return null;
        try
        {
            var candidates = await _loaders.GetLoadersAsync(gameVersion, kind.Value);
            // Prefers the first stable build, else the first build listed; an empty list gives
            // null.
            return (candidates.FirstOrDefault(l => l.Stable) ?? candidates.FirstOrDefault())?.Version;
        }
        catch
        {
            // Any lookup error also yields null, the same as an unknown loader.
            return null;
        }
    }
}
