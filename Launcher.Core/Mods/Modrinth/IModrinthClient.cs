namespace Launcher.Core.Mods.Modrinth;

/// <summary>Modrinth's public API: project search, project details, versions by id, project or file hash.</summary>
public interface IModrinthClient
{
    /// <summary>Mods matching <paramref name="query"/>; a null or empty game version or loader doesn't filter.</summary>
    Task<ModrinthSearchResult> SearchAsync(string query, string? gameVersion, string? loader, int limit);

    /// <summary>The projects with these ids or slugs (unknown ones left out).</summary>
    Task<IReadOnlyList<ModrinthProject>> GetProjectsAsync(IReadOnlyList<string> idsOrSlugs);

    /// <summary>The versions Modrinth knows these files by, keyed by the SHA-1 hashes (lower-case hex) it knows.</summary>
    Task<IReadOnlyDictionary<string, ModrinthVersion>> GetVersionsByHashesAsync(IReadOnlyList<string> sha1Hashes);

    Task<ModrinthVersion> GetVersionAsync(string versionId, CancellationToken ct = default);

    /// <summary>The project's versions for the game version (and loader, when given), newest first.</summary>
    Task<IReadOnlyList<ModrinthVersion>> GetProjectVersionsAsync(string projectIdOrSlug, string gameVersion, string? loader, CancellationToken ct = default);
}

public sealed record ModrinthSearchResult(IReadOnlyList<ModrinthProject> Hits);

public sealed record ModrinthProject(string? ProjectId, string Slug, string Title, string? Description, string? IconUrl);

/// <param name="Name">The version's name, e.g. "Sodium 0.5.8".</param>
public sealed record ModrinthVersion(string Id, string ProjectId, string? Name, IReadOnlyList<ModrinthFile> Files);

/// <param name="Hashes">"sha1" and "sha512", lower-case hex.</param>
public sealed record ModrinthFile(string Url, string Filename, bool Primary, long Size, IReadOnlyDictionary<string, string> Hashes);
