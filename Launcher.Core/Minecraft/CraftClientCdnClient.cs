using System.Net;
using System.Net.Http.Json;
using Launcher.Core.Json;

namespace Launcher.Core.Minecraft;

/// <summary>The hosted Craft Client server pack: its game version, loader and download.</summary>
public sealed record CraftClientManifest
{
    public string? MinecraftVersion { get; init; }

    public string? Loader { get; init; }

    public string? LoaderVersion { get; init; }

    /// <summary>The pack, a zip of files for the game directory.</summary>
    public string? DownloadUrl { get; init; }

    public string? Version { get; init; }

    /// <summary>SHA-1 of the pack, lower-case hex.</summary>
    public string? Sha1 { get; init; }
}

public interface ICraftClientCdnClient
{
    /// <summary>The current manifest; null when the CDN has none.</summary>
    Task<CraftClientManifest?> GetManifestAsync(CancellationToken ct = default);
}

public sealed class CraftClientCdnClient : ICraftClientCdnClient
{
    public const string ManifestUrl = "https://cdn.launcher-service.example/craft-client/manifest.json";

    private readonly HttpClient _http;

    public CraftClientCdnClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<CraftClientManifest?> GetManifestAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(ManifestUrl, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CraftClientManifest>(LauncherJson.Wire, ct);
    }
}
