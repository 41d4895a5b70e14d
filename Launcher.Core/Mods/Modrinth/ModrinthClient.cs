/*
 * Queries Modrinth's public API for search, projects, versions and lookups by file hash, all as
 * snake_case JSON through LauncherJson.Snake. List parameters are sent as JSON arrays, which Query
 * escapes into the query string.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Core.Json;

namespace Launcher.Core.Mods.Modrinth;

/// <summary>Modrinth's API v2 over HTTP (JSON in snake_case, no sign-in).</summary>
public sealed class ModrinthClient : IModrinthClient
{
    public const string BaseAddress = "https://api.modrinth.com/v2/";

    private readonly HttpClient _http;

    public ModrinthClient(HttpClient http)
    {
        _http = http;
    }

    public Task<ModrinthSearchResult> SearchAsync(string query, string? gameVersion, string? loader, int limit)
    {
        // Each filter goes into its own inner array. For example, game version 1.20.1 and loader
        // fabric give [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]] before
        // escaping.
        List<string[]> facets = [["project_type:mod"]];
        if (!string.IsNullOrEmpty(gameVersion))
        {
            facets.Add([$"versions:{gameVersion}"]);
        }

        if (!string.IsNullOrEmpty(loader))
        {
            facets.Add([$"categories:{loader}"]);
        }

        return GetAsync<ModrinthSearchResult>($"search?query={Uri.EscapeDataString(query)}&limit={limit}&facets={Query(facets)}", default);
    }

    public async Task<IReadOnlyList<ModrinthProject>> GetProjectsAsync(IReadOnlyList<string> idsOrSlugs) =>
        (await GetAsync<List<Project>>($"projects?ids={Query(idsOrSlugs)}", default))
            .Select(p => new ModrinthProject(p.Id, p.Slug, p.Title, p.Description, p.IconUrl)).ToList();

    public async Task<IReadOnlyDictionary<string, ModrinthVersion>> GetVersionsByHashesAsync(IReadOnlyList<string> sha1Hashes)
    {
        // An empty list returns at once without sending a request.
        if (sha1Hashes.Count == 0)
        {
            return new Dictionary<string, ModrinthVersion>();
        }

        // The body carries the hashes and names sha1 as the algorithm. A non-success status throws
        // HttpRequestException, and the answer is read as a dictionary keyed by hash.
        using var response = await _http.PostAsJsonAsync(BaseAddress + "version_files", new { hashes = sha1Hashes, algorithm = "sha1" }, LauncherJson.Snake);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Dictionary<string, ModrinthVersion>>(LauncherJson.Snake))!;
    }

    public Task<ModrinthVersion> GetVersionAsync(string versionId, CancellationToken ct = default) =>
        GetAsync<ModrinthVersion>($"version/{Uri.EscapeDataString(versionId)}", ct);

    /// <summary>
    /// The game version and the loader each go as a one-item JSON array. Without a loader, the
    /// loaders parameter is left out.
    /// </summary>
    public async Task<IReadOnlyList<ModrinthVersion>> GetProjectVersionsAsync(string projectIdOrSlug, string gameVersion, string? loader, CancellationToken ct = default) =>
        await GetAsync<List<ModrinthVersion>>($"project/{Uri.EscapeDataString(projectIdOrSlug)}/version?game_versions={Query(new[] { gameVersion })}"
            + (string.IsNullOrEmpty(loader) ? "" : $"&loaders={Query(new[] { loader })}"), ct);

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken ct) => (await _http.GetFromJsonAsync<T>(BaseAddress + path, LauncherJson.Snake, ct))!;

    /// <summary>A JSON array as a query value, as Modrinth's list parameters take it.</summary>
    private static string Query(object value) => Uri.EscapeDataString(JsonSerializer.Serialize(value));

    private sealed record Project(string Id, string Slug, string Title, string? Description, string? IconUrl);
}
