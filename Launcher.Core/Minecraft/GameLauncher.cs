/*
 * Launches a Minecraft instance end to end. RunAsync resolves the instance, account and token,
 * fetches the vanilla version JSON and client jar, finds Java, applies any pending install, and
 * merges a loader profile when the instance has one. It then queues libraries, natives and assets
 * for SHA-1 checked parallel download into folders under _root that all instances share. Finally
 * it fills the ${name} placeholders of the command line and starts Java. The started process is
 * tracked in _running by instance id until WatchAsync sees it exit, raises Exited and removes it;
 * the cancellation token stops the launch only until the process starts.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Mods.Modrinth;
using Launcher.Core.Security;

namespace Launcher.Core.Minecraft;

/// <summary>
/// The launch pipeline: the instance's pending install, the game version with its loader, client jar,
/// libraries and assets (all SHA-1 checked, shared by every instance under one game folder), Java, then
/// the game process, followed until it exits.
/// </summary>
public sealed partial class GameLauncher : IGameLauncher
{
    /// <summary>
    /// Asset objects are addressed by their hash: a hash "ab12…" is fetched from this base plus
    /// "ab/ab12…".
    /// </summary>
    public const string AssetsBase = "https://resources.download.minecraft.net/";
    /// <summary>
    /// Fallback base for a library entry with no "downloads" block and no "url" of its own; its
    /// Maven path is appended.
    /// </summary>
    public const string LibrariesBase = "https://libraries.minecraft.net/";

    private readonly IInstanceStore _instances;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IJavaLocator _java;
    private readonly IVersionService _versions;
    private readonly ILoaderService _loaders;
    private readonly IModrinthClient _modrinth;
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the versions, libraries, assets, natives and cached packs that every instance reuses.
    /// </summary>
    private readonly string _root;
    private readonly IMicrosoftAuthService? _microsoftAuth;
    /// <summary>
    /// One entry per running game, added right after Process.Start and removed by WatchAsync on
    /// exit. It is concurrent because WatchAsync and Stop run apart from the launch.
    /// </summary>
    private readonly ConcurrentDictionary<string, Game> _running = new();

    /// <param name="root">Versions, libraries and assets; defaults to "game" in the data folder.</param>
    /// <param name="microsoftAuth">Renews a Microsoft account's Minecraft token before the launch; without it the
    /// stored token is used as it is.</param>
    public GameLauncher(IInstanceStore instances, IAccountStore accounts, ITokenStore tokens, IJavaLocator java,
        IVersionService versions, ILoaderService loaders, IModrinthClient modrinth, HttpClient http, string? root = null,
        IMicrosoftAuthService? microsoftAuth = null)
    {
        _instances = instances;
        _accounts = accounts;
        _tokens = tokens;
        _java = java;
        _versions = versions;
        _loaders = loaders;
        _modrinth = modrinth;
        _http = http;
        _root = root ?? Path.Combine(LauncherPaths.DataDir, "game");
        _microsoftAuth = microsoftAuth;
    }

    public event EventHandler<GameStartedEventArgs>? Started;

    public event EventHandler<GameServerChangedEventArgs>? ServerChanged;

    public event EventHandler<GameExitedEventArgs>? Exited;

    /// <summary>
    /// True only while the process runs, not while files are still being prepared.
    /// </summary>
    public bool IsRunning(string instanceId) => _running.ContainsKey(instanceId);

    public void Stop(string instanceId)
    {
        if (_running.TryGetValue(instanceId, out var game))
        {
            // Set before the kill so WatchAsync does not report the nonzero exit code as a crash.
            game.Stopped = true;
            game.Process.Kill(entireProcessTree: true);
        }
    }

    /// <summary>
    /// A fixed address is wrapped in a delegate so both entry points share one pipeline.
    /// </summary>
    public Task LaunchAsync(string instanceId, string? accountId = null, string? serverAddress = null,
        IProgress<LaunchProgress>? progress = null, CancellationToken ct = default) =>
        LaunchCoreAsync(instanceId, accountId, _ => Task.FromResult(serverAddress), progress, ct);

    public Task LaunchAuthorizedAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress,
        IProgress<LaunchProgress>? progress, CancellationToken ct) =>
        LaunchCoreAsync(instanceId, accountId, finalServerAddress, progress, ct);

    /// <summary>
    /// Only HTTP failures are turned into a LaunchException here; LaunchExceptions and other errors
    /// pass through unchanged.
    /// </summary>
    private async Task LaunchCoreAsync(string instanceId, string? accountId, Func<CancellationToken, Task<string?>> serverAddress,
        IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        try
        {
            await RunAsync(instanceId, accountId, serverAddress, progress, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new LaunchException("Launch.Error.Download", [ex.Message], inner: ex);
        }
    }

    private async Task RunAsync(string instanceId, string? accountId, Func<CancellationToken, Task<string?>> serverAddress,
        IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        // An unknown instance id throws KeyNotFoundException, not a LaunchException.
        var instance = await _instances.GetAsync(instanceId) ?? throw new KeyNotFoundException($"No instance '{instanceId}'.");
        var account = (accountId is null ? _accounts.GetDefault() : _accounts.GetById(accountId))
            ?? throw new LaunchException("Launch.Error.NoAccount", []);
        var microsoft = account.AccountType == AccountType.Microsoft;
        // Offline accounts get the token "0". A Microsoft account gets a renewed token when the
        // auth service is present, else the stored one; a null result from either throws the
        // sign-in error.
        var token = !microsoft ? "0"
            : (_microsoftAuth is null ? _tokens.GetMinecraftAccessToken(account.Id) : await _microsoftAuth.GetMinecraftAccessTokenAsync(account.Id, ct))
              ?? throw new LaunchException("Launch.Error.SignIn", []);
        // Created first because the pending install and the options writer put files here.
        Directory.CreateDirectory(instance.GameDir);

        progress?.Report(new LaunchProgress("client", 0, 0));
        var vanillaId = instance.Version;
        var json = await VanillaJsonAsync(vanillaId, ct);
        var clientJar = Path.Combine(_root, "versions", vanillaId, vanillaId + ".jar");
        // Version JSONs without a client download skip this; the jar path is still used later for
        // a loader's copy.
        if (json["downloads"]?["client"] is { } client)
        {
            await DownloadAsync((string)client["url"]!, clientJar, (string?)client["sha1"], ct);
        }

        // Defaults to 8 when the JSON has no javaVersion block.
        var requiredMajor = (int?)json["javaVersion"]?["majorVersion"] ?? 8;
        // Java is resolved before the pending install, so a missing runtime stops the launch
        // before any mods are downloaded.
        var java = await _java.FindAsync(requiredMajor, instance.JavaPath, false, ct) ?? throw new JavaNotFoundException(requiredMajor);

        // Kept for the options write and only cleared after the process starts, so a launch that
        // fails redoes the install next time.
        var pending = instance.PendingInstall;
        if (pending is not null)
        {
            await ApplyPendingAsync(instance, pending, progress, ct);
        }

        if (!string.IsNullOrEmpty(instance.Loader) && !string.Equals(instance.Loader, "vanilla", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report(new LaunchProgress("loader", 0, 0));
            // The loader name is parsed case-insensitively; a name that does not parse or is not
            // supported is rejected.
            if (!Enum.TryParse<LoaderKind>(instance.Loader, true, out var kind) || !LoaderSupport.IsSupported(kind))
            {
                throw new LaunchException("Launch.Error.Loader", [instance.Loader]);
            }

            // Without a pinned version, stable loaders are ordered first (true sorts above false)
            // and the first one is taken; an empty list throws.
            var loaderVersion = instance.LoaderVersion
                ?? (await _loaders.GetLoadersAsync(vanillaId, kind, ct)).OrderByDescending(l => l.Stable).FirstOrDefault()?.Version
                ?? throw new LaunchException("Launch.Error.Loader", [instance.Loader]);
            // From here the JSON describes the loader's version, whose id can differ from
            // vanillaId.
            json = VersionJson.Merge(json, await _loaders.GetProfileAsync(vanillaId, kind, loaderVersion, _root, java, ct));
        }

        var id = (string)json["id"]!;
        var libraries = Path.Combine(_root, "libraries");
        var nativesDir = Path.Combine(_root, "versions", id, "natives");
        var classpath = new List<string>();
        var natives = new List<string>();
        var files = new List<(string Url, string Path, string? Sha1)>();
        // Returns the absolute path even when there is no URL, so such a file still goes on the
        // classpath but is expected to exist already.
        string Queue(string? url, string relative, string? sha1)
        {
            var path = Path.Combine(libraries, relative);
            if (!string.IsNullOrEmpty(url))
            {
                files.Add((url, path, sha1));
            }

            return path;
        }

        foreach (var library in json["libraries"] as JsonArray ?? [])
        {
            // Skips null entries and libraries whose rules exclude this system.
            if (library is null || !VersionJson.Allows(library["rules"]))
            {
                continue;
            }

            var name = (string)library["name"]!;
            var downloads = library["downloads"];
            // The classifier's ${arch} follows the process bitness: "natives-windows-${arch}"
            // becomes "natives-windows-64" in a 64-bit process.
            if ((string?)library["natives"]?[VersionJson.OsName] is { } classifier
                && downloads?["classifiers"]?[classifier.Replace("${arch}", Environment.Is64BitProcess ? "64" : "32")] is { } native)
            {
                natives.Add(Queue((string?)native["url"], (string)native["path"]!, (string?)native["sha1"]));
            }

            // A "downloads" block with only classifiers adds natives but nothing to the classpath;
            // with no block at all, the library's own URL or LibrariesBase plus its Maven path is
            // used.
            if (downloads?["artifact"] is { } artifact)
            {
                classpath.Add(Queue((string?)artifact["url"], (string?)artifact["path"] ?? VersionJson.MavenPath(name), (string?)artifact["sha1"]));
            }
            else if (downloads is null)
            {
                var path = VersionJson.MavenPath(name);
                classpath.Add(Queue(((string?)library["url"] ?? LibrariesBase) + path, path, (string?)library["sha1"]));
            }
        }

        // Natives and classpath jars are fetched together; natives must be on disk before they are
        // unpacked below.
        await DownloadAllAsync("libraries", files, progress, ct);
        foreach (var jar in natives)
        {
            using var zip = ZipFile.OpenRead(jar);
            // Skips directory entries (empty Name) and signature files under META-INF; files
            // overwrite earlier ones in the version's shared natives folder.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0 && !e.FullName.StartsWith("META-INF/", StringComparison.Ordinal)))
            {
                var target = Path.Combine(nativesDir, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }

        // A loader's version runs the game's jar under its own name (Forge lists it by that name).
        var gameJar = Path.Combine(_root, "versions", id, id + ".jar");
        // Only a loader version has an id different from vanillaId; the copy is made once and
        // kept.
        if (id != vanillaId && File.Exists(clientJar) && !File.Exists(gameJar))
        {
            File.Copy(clientJar, gameJar);
        }

        classpath.Add(gameJar);

        var assets = Path.Combine(_root, "assets");
        var assetIndex = json["assetIndex"];
        // The index id comes from assetIndex.id, else the older "assets" field, else "legacy".
        var indexId = (string?)assetIndex?["id"] ?? (string?)json["assets"] ?? "legacy";
        if (assetIndex is not null)
        {
            progress?.Report(new LaunchProgress("assets", 0, 0));
            var indexFile = Path.Combine(assets, "indexes", indexId + ".json");
            await DownloadAsync((string)assetIndex["url"]!, indexFile, (string?)assetIndex["sha1"], ct);
            var objects = JsonNode.Parse(await File.ReadAllTextAsync(indexFile, ct))!["objects"]!.AsObject();
            // Distinct keeps two objects with the same hash from being fetched in parallel to the
            // same path; the hash doubles as the expected SHA-1.
            await DownloadAllAsync("assets", objects.Select(o => (string)o.Value!["hash"]!).Distinct()
                .Select(h => ($"{AssetsBase}{h[..2]}/{h}", Path.Combine(assets, "objects", h[..2], h), (string?)h)).ToList(), progress, ct);
        }

        progress?.Report(new LaunchProgress("launching", 0, 0));
        // Options are written only for a pending install, after every download and before the game
        // reads them.
        if (pending?.GameConfig is { } plan)
        {
            GameConfigPlanner.WriteOptions(plan, instance.GameDir);
        }

        // Asked only now, so a LaunchAuthorizedAsync caller resolves the server at the last moment
        // before start.
        var address = await serverAddress(ct);
        // Values for the ${name} placeholders of the JVM and game arguments; the UUID loses its
        // dashes.
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = account.Username,
            ["auth_uuid"] = account.Uuid.Replace("-", ""),
            ["auth_access_token"] = token,
            ["auth_session"] = token,
            ["auth_xuid"] = "",
            ["clientid"] = "",
            ["user_type"] = microsoft ? "msa" : "legacy",
            ["user_properties"] = "{}",
            ["version_name"] = id,
            ["version_type"] = (string?)json["type"] ?? "release",
            ["game_directory"] = instance.GameDir,
            ["assets_root"] = assets,
            ["game_assets"] = assets,
            ["assets_index_name"] = indexId,
            ["natives_directory"] = nativesDir,
            ["library_directory"] = libraries,
            ["classpath"] = string.Join(Path.PathSeparator, classpath),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["launcher_name"] = "pellatia-launcher",
            ["launcher_version"] = "1",
        };
        var arguments = json["arguments"];
        // Order: heap limit, JVM arguments (JSONs without "arguments" get a library path and -cp),
        // main class, then game arguments (older "minecraftArguments" is split on spaces).
        List<string> command =
        [
            $"-Xmx{instance.MemoryMax}m",
            .. arguments is null ? ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"] : VersionJson.Arguments(arguments["jvm"]),
            (string)json["mainClass"]!,
            .. arguments is null
                ? ((string?)json["minecraftArguments"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : VersionJson.Arguments(arguments["game"]),
        ];
        if (address is not null)
        {
            // The last colon separates the port: "mc.example.net:25570" gives host
            // "mc.example.net" and port 25570; with no colon the port is 25565.
            var colon = address.LastIndexOf(':');
            command.AddRange(["--server", colon < 0 ? address : address[..colon], "--port", colon < 0 ? "25565" : address[(colon + 1)..]]);
        }

        var start = new ProcessStartInfo(java.Path)
        {
            WorkingDirectory = instance.GameDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in command)
        {
            // Placeholders with no value are left as written; ArgumentList quotes each argument on
            // its own.
            start.ArgumentList.Add(Placeholder().Replace(argument, m => values.GetValueOrDefault(m.Groups[1].Value, m.Value)));
        }

        // The last point where cancellation is honoured.
        ct.ThrowIfCancellationRequested();
        Process process;
        try
        {
            // Failure to start the Java executable becomes the start error naming its path.
            process = Process.Start(start)!;
        }
        catch (Win32Exception ex)
        {
            throw new LaunchException("Launch.Error.Start", [java.Path], inner: ex);
        }

        // From here on the game runs: nothing is cancelled any more.
        var game = new Game(process);
        // Registered before Started is raised, so handlers see IsRunning as true.
        _running[instanceId] = game;
        process.OutputDataReceived += (_, e) =>
        {
            // Data is null when output ends. The default port is dropped: "Connecting to
            // mc.example.net, 25565" reports "mc.example.net", another port reports "host:port".
            if (e.Data is not null && Connecting().Match(e.Data) is { Success: true } m)
            {
                var port = m.Groups[2].Value;
                ServerChanged?.Invoke(this, new GameServerChangedEventArgs(instanceId, port == "25565" ? m.Groups[1].Value : $"{m.Groups[1].Value}:{port}"));
            }
        };
        Started?.Invoke(this, new GameStartedEventArgs(instanceId, address));
        // Reading starts after the handler is attached; with output redirected it must be read
        // continuously.
        process.BeginOutputReadLine();
        // Not awaited: LaunchAsync returns while the game keeps running.
        _ = WatchAsync(instanceId, game);

        if (pending is not null)
        {
            await _instances.SetPendingInstallAsync(instanceId, null);
        }

        await _instances.UpdateAsync(instanceId, new InstanceUpdate { LastPlayed = DateTimeOffset.UtcNow });
    }

    private async Task WatchAsync(string instanceId, Game game)
    {
        await game.Process.WaitForExitAsync();
        var code = game.Process.ExitCode;
        _running.TryRemove(instanceId, out _);
        game.Process.Dispose();
        // A crash is a nonzero exit code not caused by Stop.
        Exited?.Invoke(this, new GameExitedEventArgs(instanceId, code, code != 0 && !game.Stopped));
    }

    /// <summary>The hosted pack (a zip unpacked into the game directory) and the queued Modrinth mods.</summary>
    private async Task ApplyPendingAsync(Instance instance, PendingInstall pending, IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        // The hosted pack is only used for this source with a URL; it is cached per instance,
        // checked against its SHA-1 and unpacked over the game directory.
        if (pending.Source == "pellatia-cdn" && pending.PackUrl is { } packUrl)
        {
            progress?.Report(new LaunchProgress("core-mod", 0, 0));
            var pack = Path.Combine(_root, "packs", instance.Id + ".zip");
            await DownloadAsync(packUrl, pack, pending.PackSha1, ct);
            ZipFile.ExtractToDirectory(pack, instance.GameDir, overwriteFiles: true);
        }

        // Entries from other sources are not installed here.
        var mods = pending.Mods.Where(m => m.Source == "modrinth").ToList();
        for (var i = 0; i < mods.Count; i++)
        {
            // Reported before each mod: with 4 mods the fractions are 0, 0.25, 0.5 and 0.75.
            progress?.Report(new LaunchProgress("installing", mods.Count, (double)i / mods.Count));
            var mod = mods[i];
            var folder = mod.Kind switch { "resourcepack" => "resourcepacks", "shader" => "shaderpacks", _ => "mods" };
            // A pinned version is fetched directly; otherwise the first version for the game
            // version is used, filtered by loader only for mods.
            var version = mod.VersionId is { } versionId
                ? await _modrinth.GetVersionAsync(versionId, ct)
                : (await _modrinth.GetProjectVersionsAsync(mod.ProjectId, instance.Version, folder == "mods" ? instance.Loader : null, ct)).FirstOrDefault();
            // Prefers the primary file; no file, or a filename failing IsSafeSegment, aborts with
            // the mod's name or project id.
            var file = version?.Files.FirstOrDefault(f => f.Primary) ?? version?.Files.FirstOrDefault();
            if (file is null || !PathSafety.IsSafeSegment(file.Filename))
            {
                throw new LaunchException("Launch.Error.Mod", [mod.Name ?? mod.ProjectId]);
            }

            await DownloadAsync(file.Url, Path.Combine(instance.GameDir, folder, file.Filename), file.Hashes.GetValueOrDefault("sha1"), ct);
        }
    }

    private async Task<JsonObject> VanillaJsonAsync(string version, CancellationToken ct)
    {
        // Cached per version; the version list is only consulted when the file is missing.
        var file = Path.Combine(_root, "versions", version, version + ".json");
        if (!File.Exists(file))
        {
            var entry = (await _versions.GetVersionsAsync()).FirstOrDefault(v => v.Id == version)
                ?? throw new LaunchException("Launch.Error.Version", [version]);
            await DownloadAsync(entry.Url, file, entry.Sha1, ct);
        }

        return JsonNode.Parse(await File.ReadAllTextAsync(file, ct))!.AsObject();
    }

    private async Task DownloadAllAsync(string phase, List<(string Url, string Path, string? Sha1)> files,
        IProgress<LaunchProgress>? progress, CancellationToken ct)
    {
        // Incremented with Interlocked because up to 8 downloads run at once; their reports may
        // arrive out of order.
        var done = 0;
        progress?.Report(new LaunchProgress(phase, files.Count, 0));
        await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct }, async (file, token) =>
        {
            await DownloadAsync(file.Url, file.Path, file.Sha1, token);
            progress?.Report(new LaunchProgress(phase, files.Count, (double)Interlocked.Increment(ref done) / files.Count));
        });
    }

    /// <summary>Fetches the file unless it is there with the right SHA-1 (or, with none given, at all);
    /// a download whose SHA-1 differs is refused.</summary>
    private async Task DownloadAsync(string url, string path, string? sha1, CancellationToken ct)
    {
        // Reads the whole existing file to hash it; with no SHA-1 given, existence alone is
        // enough.
        if (File.Exists(path) && (sha1 is null || Sha1Matches(await File.ReadAllBytesAsync(path, ct), sha1)))
        {
            return;
        }

        var bytes = await _http.GetByteArrayAsync(url, ct);
        // A mismatch throws before anything is written, so the file on disk is not replaced.
        if (sha1 is not null && !Sha1Matches(bytes, sha1))
        {
            throw new LaunchException("Launch.Error.Checksum", [Path.GetFileName(path)]);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, ct);
    }

    /// <summary>
    /// ToHexString gives upper-case hex, hence the case-insensitive comparison.
    /// </summary>
    private static bool Sha1Matches(byte[] bytes, string sha1) =>
        string.Equals(Convert.ToHexString(SHA1.HashData(bytes)), sha1, StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"\$\{(\w+)\}")]
    private static partial Regex Placeholder();

    /// <summary>The game's log line when it joins a server: "Connecting to host, port".</summary>
    [GeneratedRegex(@"Connecting to (\S+), (\d+)")]
    private static partial Regex Connecting();

    /// <summary>
    /// Stopped is written by Stop and read by WatchAsync once the process has exited.
    /// </summary>
    private sealed class Game(Process process)
    {
        public Process Process { get; } = process;

        public bool Stopped { get; set; }
    }
}
