/*
 * Lists the mod-loader builds for a game version and produces a loader's version JSON. Fabric and
 * Quilt share one path that differs only in the metadata base that Meta picks. Forge builds come
 * from the Maven metadata XML, and the promotions JSON marks the recommended build. A Forge
 * profile is made by downloading and running the installer jar, then reading the JSON it writes
 * under gameRoot. LoaderSupport decides which stored loader names count as installable and treats
 * null or empty as vanilla.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Launcher.Core.Minecraft;

public enum LoaderKind
{
    Vanilla,
    Fabric,
    Quilt,
    Forge,
}

/// <summary>One build of a mod loader for a game version.</summary>
public sealed record ModLoader(string Version, bool Stable);

public static class LoaderSupport
{
    /// <summary>The kinds the launcher installs, Vanilla (the default) first.</summary>
    public static IReadOnlyList<LoaderKind> SupportedKinds { get; } = [LoaderKind.Vanilla, LoaderKind.Fabric, LoaderKind.Quilt, LoaderKind.Forge];

    public static bool IsSupported(LoaderKind kind) => SupportedKinds.Contains(kind);

    /// <summary>A stored loader name; null or empty is vanilla.</summary>
    public static bool IsSupported(string? loader) =>
        string.IsNullOrEmpty(loader) || (Enum.TryParse<LoaderKind>(loader, true, out var kind) && Enum.IsDefined(kind) && IsSupported(kind));
}

public interface ILoaderService
{
    /// <summary>The builds of <paramref name="kind"/> for the game version, newest first (none for Vanilla).</summary>
    Task<IEnumerable<ModLoader>> GetLoadersAsync(string gameVersion, LoaderKind kind, CancellationToken ct = default);

    /// <summary>The loader's version JSON, which inherits from the game version's. Forge's comes from
    /// running its installer's client install into <paramref name="gameRoot"/> with <paramref name="java"/>.</summary>
    Task<JsonObject> GetProfileAsync(string gameVersion, LoaderKind kind, string loaderVersion, string gameRoot, JavaRuntime java, CancellationToken ct);
}

/// <summary>Loader builds and profiles from Fabric's, Quilt's and Forge's own metadata services.</summary>
public sealed class LoaderService : ILoaderService
{
    public const string FabricMeta = "https://meta.fabricmc.net/v2/";
    public const string QuiltMeta = "https://meta.quiltmc.org/v3/";
    public const string ForgeMaven = "https://maven.minecraftforge.net/net/minecraftforge/forge/";
    public const string ForgePromotions = "https://files.minecraftforge.net/net/minecraftforge/forge/promotions_slim.json";

    private readonly HttpClient _http;

    public LoaderService(HttpClient http)
    {
        _http = http;
    }

    public async Task<IEnumerable<ModLoader>> GetLoadersAsync(string gameVersion, LoaderKind kind, CancellationToken ct = default)
    {
        switch (kind)
        {
            case LoaderKind.Fabric or LoaderKind.Quilt:
                // Each array item wraps one build in a "loader" object. A null or missing element
                // throws through the null-forgiving accesses, and the service's order is kept as
                // it comes.
                var builds = await _http.GetFromJsonAsync<JsonArray>($"{Meta(kind)}versions/loader/{gameVersion}", ct);
                // When the answer has no "stable" field, a version containing a hyphen counts as
                // unstable: "0.16.0-beta.1" gives false and "0.16.0" gives true.
                return builds!.Select(b => b!["loader"]!).Select(l => new ModLoader(
                    (string)l["version"]!,
                    (bool?)l["stable"] ?? !((string)l["version"]!).Contains('-'))).ToList();
            case LoaderKind.Forge:
                var promotions = await _http.GetFromJsonAsync<JsonObject>(ForgePromotions, ct);
                // Null when there is no recommended promo for this game version; then no build
                // equals it and every build is marked not stable.
                var recommended = (string?)promotions?["promos"]?[$"{gameVersion}-recommended"];
                var metadata = XDocument.Parse(await _http.GetStringAsync(ForgeMaven + "maven-metadata.xml", ct));
                // Maven lists "{game}-{forge}" strings, and matching on the prefix with its dash
                // keeps "1.20" from picking up "1.20.1-…". For "1.20.1", the entry "1.20.1-47.2.0"
                // becomes "47.2.0". Builds that Version cannot parse sort as 0.0, so they fall to
                // the end.
                return metadata.Descendants("version").Select(v => v.Value)
                    .Where(v => v.StartsWith(gameVersion + "-", StringComparison.Ordinal))
                    .Select(v => v[(gameVersion.Length + 1)..])
                    .OrderByDescending(v => Version.TryParse(v, out var parsed) ? parsed : new Version())
                    .Select(v => new ModLoader(v, v == recommended)).ToList();
            default:
                return [];
        }
    }

    public async Task<JsonObject> GetProfileAsync(string gameVersion, LoaderKind kind, string loaderVersion, string gameRoot, JavaRuntime java, CancellationToken ct)
    {
        if (kind != LoaderKind.Forge)
        {
            // The metadata service serves the profile JSON ready-made, so nothing is written to
            // disk for these kinds.
            return (await _http.GetFromJsonAsync<JsonObject>($"{Meta(kind)}versions/loader/{gameVersion}/{loaderVersion}/profile/json", ct))!;
        }

        // The id matches the folder and file name the installer writes. An existing JSON therefore
        // acts as a cache, and the installer only runs when that file is missing.
        var id = $"{gameVersion}-forge-{loaderVersion}";
        var json = Path.Combine(gameRoot, "versions", id, id + ".json");
        if (!File.Exists(json))
        {
            var build = $"{gameVersion}-{loaderVersion}";
            var installer = Path.Combine(gameRoot, "installers", $"forge-{build}-installer.jar");
            Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
            // The whole jar is buffered in memory and then written, replacing any earlier download
            // at the same path.
            await File.WriteAllBytesAsync(installer, await _http.GetByteArrayAsync($"{ForgeMaven}{build}/forge-{build}-installer.jar", ct), ct);
            // The installer refuses a folder without a launcher profile file.
            var profiles = Path.Combine(gameRoot, "launcher_profiles.json");
            if (!File.Exists(profiles))
            {
                await File.WriteAllTextAsync(profiles, """{"profiles":{}}""", ct);
            }

            // ArgumentList passes each argument separately, so a gameRoot containing spaces needs
            // no quoting.
            using var process = Process.Start(new ProcessStartInfo(java.Path)
            {
                ArgumentList = { "-jar", installer, "--installClient", gameRoot },
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            try
            {
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree, so Java children the installer started also stop,
                // and then rethrows so the caller still sees the cancellation.
                process.Kill(true);
                throw;
            }

            // A zero exit code alone is not trusted; the expected version JSON must also exist.
            if (process.ExitCode != 0 || !File.Exists(json))
            {
                throw new LaunchException("Launch.Error.Loader", [$"Forge {loaderVersion}"]);
            }
        }

        return JsonNode.Parse(await File.ReadAllTextAsync(json, ct))!.AsObject();
    }

    /// <summary>
    /// Every kind other than Quilt, Vanilla included, resolves to the Fabric base.
    /// </summary>
    private static string Meta(LoaderKind kind) => kind == LoaderKind.Quilt ? QuiltMeta : FabricMeta;
}
