/*
 * Downloads the version manifest and maps each entry to a MinecraftVersion, keeping the manifest's
 * order; GetReleasesAsync filters that same list, so each call fetches the manifest again.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Launcher.Core.Minecraft;

public enum VersionType
{
    Release,
    Snapshot,
    OldBeta,
    OldAlpha,
}

/// <summary>One entry of Mojang's version manifest; <see cref="Url"/> is its version JSON.</summary>
public sealed record MinecraftVersion(string Id, VersionType Type, string Url, string? Sha1);

public interface IVersionService
{
    /// <summary>Every version, newest first.</summary>
    Task<IEnumerable<MinecraftVersion>> GetVersionsAsync();

    /// <summary>The releases, newest first.</summary>
    Task<IEnumerable<MinecraftVersion>> GetReleasesAsync();
}

/// <summary>The versions from Mojang's version manifest.</summary>
public sealed class VersionService : IVersionService
{
    public const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    private readonly HttpClient _http;

    public VersionService(HttpClient http)
    {
        _http = http;
    }

    public async Task<IEnumerable<MinecraftVersion>> GetVersionsAsync()
    {
        var manifest = await _http.GetFromJsonAsync<JsonObject>(ManifestUrl);
        // A missing "versions", "id" or "url" throws. Any type string not listed below, a missing
        // type included, maps to Snapshot.
        return manifest!["versions"]!.AsArray().Select(v => new MinecraftVersion(
            (string)v!["id"]!,
            (string?)v["type"] switch
            {
                "release" => VersionType.Release,
                "old_beta" => VersionType.OldBeta,
                "old_alpha" => VersionType.OldAlpha,
                _ => VersionType.Snapshot,
            },
            (string)v["url"]!,
            (string?)v["sha1"])).ToList();
    }

    /// <summary>
    /// The filter is deferred: it runs over the materialized list when the result is enumerated.
    /// </summary>
    public async Task<IEnumerable<MinecraftVersion>> GetReleasesAsync() =>
        (await GetVersionsAsync()).Where(v => v.Type == VersionType.Release);
}
