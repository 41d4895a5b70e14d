/*
 * Drives the real game launcher end to end without network access or a real Java. A fake HTTP
 * handler serves every file from a dictionary, and a shell script stands in for the Java
 * executable: it records its command line to a file, prints a server-connection log line and exits
 * with code 3. The constructor builds a version JSON, an asset index, a Fabric profile and a
 * Modrinth version. Their SHA-1 fields are computed from the very bytes it registers, so downloads
 * verify unless a test swaps the bytes afterwards. Other tests cover library rule evaluation,
 * loader-profile merging and the instance store's persistence on disk.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Launcher.Core.Accounts;
using Launcher.Core.Instances;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods.Modrinth;
using Launcher.Core.Security;

namespace Launcher.Tests.Instances;

public sealed class LaunchTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeHttp _http = new();
    private readonly InstanceStore _store;
    /// <summary>
    /// Path of the fake java script; the tests that launch point a JavaRuntime at it.
    /// </summary>
    private readonly string _script;

    public LaunchTests()
    {
        _store = new InstanceStore(_dir.File("instances"));
        _script = _dir.File("java.sh");
        // printf writes each argument on its own line, so args.txt can be read back with
        // ReadAllLines and compared element by element. The echo mimics a game log line that names
        // a server as "host, port".
        File.WriteAllText(_script, $"""
            #!/bin/sh
            printf '%s\n' "$@" > "{_dir.File("args.txt")}"
            echo "[Render thread/INFO]: Connecting to play.example.net, 25566"
            exit 3
            """);
        // The script must be executable to be started directly; on Windows the mode call is
        // skipped.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(_script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // An asset index with one object, whose hash is the SHA-1 of "sound"; the asset itself is
        // served further down at the path built from that hash.
        var index = $$"""{"objects": {"a.ogg": {"hash": "{{Sha1("sound")}}"} } }""";
        // The Serve calls inside the interpolation register each file and return its hash, so the
        // JSON carries matching checksums. The mac library is allowed only on another OS and has
        // no hash. The native library is keyed by the current OS name and ships a zip holding
        // libnat.so. The --demo argument is gated on a feature that is not enabled.
        var version = $$"""
            {"id": "1.0", "type": "release", "mainClass": "net.minecraft.client.main.Main", "javaVersion": {"majorVersion": 17},
             "downloads": {"client": {"url": "https://t/client.jar", "sha1": "{{Serve("https://t/client.jar", "client")}}"} },
             "assetIndex": {"id": "1", "url": "https://t/index.json", "sha1": "{{Serve("https://t/index.json", index)}}"},
             "libraries": [
               {"name": "com.a:lib:1", "downloads": {"artifact": {"path": "com/a/lib-1.jar", "url": "https://t/lib.jar", "sha1": "{{Serve("https://t/lib.jar", "lib")}}"} } },
               {"name": "com.a:mac:1", "rules": [{"action": "allow", "os": {"name": "other-os"} }],
                "downloads": {"artifact": {"path": "com/a/mac-1.jar", "url": "https://t/mac.jar"} } },
               {"name": "com.a:nat:1", "natives": {"{{VersionJson.OsName}}": "natives-x"},
                "downloads": {"classifiers": {"natives-x": {"path": "com/a/nat-1.jar", "url": "https://t/nat.jar", "sha1": "{{Serve("https://t/nat.jar", Zip("libnat.so"))}}"} } } }],
             "arguments": {
               "game": ["--username", "${auth_player_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}", "--gameDir", "${game_directory}",
                        {"rules": [{"action": "allow", "features": {"is_demo_user": true} }], "value": "--demo"}],
               "jvm": ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]} }
            """;
        // The manifest refers to the version JSON by the hash of its exact text.
        Serve(VersionService.ManifestUrl, $$"""{"versions": [{"id": "1.0", "type": "release", "url": "https://t/1.0.json", "sha1": "{{Serve("https://t/1.0.json", version)}}"}]}""");
        // Assets are fetched under the first two hex characters of the hash, then the full hash.
        Serve($"{GameLauncher.AssetsBase}{Sha1("sound")[..2]}/{Sha1("sound")}", "sound");
        // Fabric loader profile for game 1.0 and loader 0.1. Its library gives only maven
        // coordinates and a repository base, and the jar is served at the path derived from them.
        Serve($"{LoaderService.FabricMeta}versions/loader/1.0/0.1/profile/json", $$"""
            {"id": "fabric-1.0", "inheritsFrom": "1.0", "mainClass": "net.fabricmc.Knot",
             "libraries": [{"name": "net.fabricmc:loader:0.1", "url": "https://t/maven/", "sha1": "{{Serve("https://t/maven/net/fabricmc/loader/0.1/loader-0.1.jar", "fabric")}}"}],
             "arguments": {"game": [], "jvm": ["-DFabric=1"]} }
            """);
        // Modrinth version v1, matching the pending mod in the main test, with a single primary
        // file.
        Serve($"{ModrinthClient.BaseAddress}version/v1", $$"""
            {"files": [{"url": "https://t/mod.jar", "filename": "mod.jar", "primary": true, "hashes": {"sha1": "{{Serve("https://t/mod.jar", "mod")}}"} }]}
            """);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Launch_installs_the_pending_pack_and_game_files_then_starts_the_game_with_its_command_line()
    {
        // The pending install asks for a pack zip, one Modrinth mod and a game language, all
        // applied before the game starts.
        var instance = await CreateAsync(new PendingInstall
        {
            Source = "pellatia-cdn",
            PackUrl = "https://t/pack.zip",
            PackSha1 = Serve("https://t/pack.zip", Zip("config/pack.txt")),
            Mods = [new PendingMod { ProjectId = "p1", VersionId = "v1" }],
            GameConfig = new GameConfigPlan { Language = "pl_pl" },
        });
        var launcher = Launcher(new JavaRuntime(_script, 17));
        var events = new List<string>();
        // The process reports its exit asynchronously, after LaunchAsync has returned, so the test
        // waits on this with a timeout.
        var exited = new TaskCompletionSource();
        launcher.Started += (_, e) => events.Add($"started {e.ServerAddress}");
        launcher.ServerChanged += (_, e) => events.Add($"server {e.ServerAddress}");
        launcher.Exited += (_, e) =>
        {
            events.Add($"exited {e.ExitCode} {e.Crashed}");
            exited.SetResult();
        };
        // Phases may be reported from several threads, which is why the collector locks.
        var phases = new Phases();

        // The address has no port, so the default 25565 is expected on the command line.
        await launcher.LaunchAsync(instance.Id, serverAddress: "play.smp.example", progress: phases);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The "host, port" log line becomes "host:port", and exit code 3 is reported as a crash.
        Assert.Equal(["started play.smp.example", "server play.example.net:25566", "exited 3 True"], events);
        Assert.False(launcher.IsRunning(instance.Id));
        // Distinct keeps the order of first occurrence, so this checks the order in which phases
        // start, whatever repeats follow.
        Assert.Equal(["client", "core-mod", "installing", "loader", "libraries", "assets", "launching"], phases.Distinct());
        var args = File.ReadAllLines(_dir.File("args.txt"));
        var game = Path.Combine(_dir.Path, "game");
        // The classpath is the argument after -cp, split on the platform's path separator.
        var classpath = args[Array.IndexOf(args, "-cp") + 1].Split(Path.PathSeparator);
        // Loader libraries come before game libraries and the version jar goes last. The native
        // jar and the jar restricted to another OS are left out.
        Assert.Equal([
            Path.Combine(game, "libraries", "net/fabricmc/loader/0.1/loader-0.1.jar"),
            Path.Combine(game, "libraries", "com/a/lib-1.jar"),
            Path.Combine(game, "versions", "fabric-1.0", "fabric-1.0.jar")], classpath);
        // -Xmx comes from MemoryMax 2048, and the loader's jvm argument follows the game's. The
        // uuid loses its dash, the demo flag is absent, and --server and --port are appended.
        // args[3] is the classpath already checked above.
        Assert.Equal([
            "-Xmx2048m", $"-Djava.library.path={Path.Combine(game, "versions", "fabric-1.0", "natives")}", "-cp", args[3], "-DFabric=1",
            "net.fabricmc.Knot", "--username", "Steve", "--uuid", "0123abcd", "--accessToken", "mc-token", "--gameDir", instance.GameDir,
            "--server", "play.smp.example", "--port", "25565"], args);
        // The native jar was extracted into the version's natives directory.
        Assert.True(File.Exists(Path.Combine(game, "versions", "fabric-1.0", "natives", "libnat.so")));
        Assert.True(File.Exists(Path.Combine(game, "assets", "objects", Sha1("sound")[..2], Sha1("sound"))));
        // The library restricted to another OS was never even requested.
        Assert.DoesNotContain("https://t/mac.jar", _http.Requested);
        Assert.True(File.Exists(Path.Combine(instance.GameDir, "config", "pack.txt")));
        Assert.Equal("mod", File.ReadAllText(Path.Combine(instance.GameDir, "mods", "mod.jar")));
        // The game config plan wrote the language into options.txt.
        Assert.Contains("lang:pl_pl", File.ReadAllLines(Path.Combine(instance.GameDir, "options.txt")));
        var stored = await _store.GetAsync(instance.Id);
        // After a successful install, the pending install is cleared and LastPlayed is set.
        Assert.Null(stored!.PendingInstall);
        Assert.NotNull(stored.LastPlayed);
    }

    [Fact]
    public async Task A_download_whose_sha1_differs_is_refused()
    {
        // Replaces the client jar's bytes after its hash was embedded, so the checksum no longer
        // matches.
        _http.Files["https://t/client.jar"] = Encoding.UTF8.GetBytes("tampered");
        var instance = await CreateAsync(null);

        var ex = await Assert.ThrowsAsync<LaunchException>(() => Launcher(new JavaRuntime(_script, 17)).LaunchAsync(instance.Id));

        Assert.Equal("Launch.Error.Checksum", ex.Key);
        // The mismatching file is not left in place.
        Assert.False(File.Exists(Path.Combine(_dir.Path, "game", "versions", "1.0", "1.0.jar")));
    }

    [Fact]
    public async Task No_fitting_java_throws_JavaNotFound_with_the_major_the_version_needs()
    {
        var instance = await CreateAsync(null);

        // A null runtime from the locator means no Java fits. The required major, 17, comes from
        // the version's javaVersion.
        var ex = await Assert.ThrowsAsync<JavaNotFoundException>(() => Launcher(null).LaunchAsync(instance.Id));

        Assert.Equal(17, ex.RequiredMajor);
    }

    [Fact]
    public void Library_rules_follow_the_os_its_architecture_and_features()
    {
        static bool Allows(string rules) => VersionJson.Allows(JsonNode.Parse(rules));
        var os = VersionJson.OsName;

        // Null rules allow everything.
        Assert.True(VersionJson.Allows(null));
        // The assertions expect the last matching rule to decide: a disallow for another OS leaves
        // the earlier allow in force, while a disallow for this OS overrides it.
        Assert.True(Allows("""[{"action": "allow"}, {"action": "disallow", "os": {"name": "other-os"}}]"""));
        Assert.False(Allows($$"""[{"action": "allow"}, {"action": "disallow", "os": {"name": "{{os}}"} }]"""));
        // An allow limited to another OS leaves the library disallowed.
        Assert.False(Allows("""[{"action": "allow", "os": {"name": "other-os"}}]"""));
        // An x86 arch condition matches only in a 32-bit process.
        Assert.Equal(!Environment.Is64BitProcess, Allows($$"""[{"action": "allow", "os": {"name": "{{os}}", "arch": "x86"} }]"""));
        // A feature condition fails when that feature isn't enabled.
        Assert.False(Allows("""[{"action": "allow", "features": {"has_custom_resolution": true}}]"""));
    }

    [Fact]
    public void A_loader_profile_merges_over_its_game_version()
    {
        var merged = VersionJson.Merge(
            JsonNode.Parse("""
                {"id": "1.0", "mainClass": "Main", "assetIndex": {"id": "1"},
                 "libraries": [{"name": "org.ow2:asm:9.1"}, {"name": "com.a:lib:1"}], "arguments": {"game": ["--a"], "jvm": ["-Da"]}}
                """)!.AsObject(),
            JsonNode.Parse("""
                {"id": "fabric-1.0", "inheritsFrom": "1.0", "mainClass": "Knot",
                 "libraries": [{"name": "org.ow2:asm:9.6"}], "arguments": {"game": ["--b"]}}
                """)!.AsObject());

        // The child's id and main class win, and the parent's asset index is kept. The child's asm
        // replaces the parent's asm in the same position. Argument lists are concatenated parent
        // first, jvm is kept when the child has none, and inheritsFrom is dropped.
        Assert.Equal(
            """{"id":"fabric-1.0","mainClass":"Knot","assetIndex":{"id":"1"},"libraries":[{"name":"org.ow2:asm:9.6"},{"name":"com.a:lib:1"}],"arguments":{"game":["--a","--b"],"jvm":["-Da"]}}""",
            merged.ToJsonString());
    }

    [Fact]
    public async Task The_store_creates_updates_and_sets_the_pending_install_on_disk()
    {
        var changed = 0;
        // Each store write raises Changed once: the create, the two updates and the pending
        // install make four.
        _store.Changed += (_, _) => changed++;

        var created = await _store.CreateAsync(new CreateInstanceRequest { Name = "Pack", Version = "1.21.1", Loader = "fabric", JoinServer = "a.example" });
        await _store.UpdateAsync(created.Id, new InstanceUpdate { JavaPath = "C:/java/javaw.exe" });
        // ClearJavaPath removes the path set by the previous update. Fields the update doesn't
        // name, such as JoinServer, keep their values.
        var updated = await _store.UpdateAsync(created.Id, new InstanceUpdate { ClearJavaPath = true, LastPlayed = DateTimeOffset.UnixEpoch });
        await _store.SetPendingInstallAsync(created.Id, new PendingInstall { Mods = [new PendingMod { ProjectId = "p" }] });

        Assert.Equal(4, changed);
        Assert.Equal(Path.Combine(_dir.File("instances"), created.Id), created.GameDir);
        Assert.True(File.Exists(Path.Combine(created.GameDir, "instance.json")));
        // With no MemoryMax in the request, the store picks the default.
        Assert.Equal(MemoryDefaults.PickMaxMb(), created.MemoryMax);
        Assert.Null(updated.JavaPath);
        Assert.Equal("a.example", updated.JoinServer);
        // A second store over the same directory proves that the data is read back from disk.
        var reread = Assert.Single(await new InstanceStore(_dir.File("instances")).ListAsync());
        Assert.Equal("p", Assert.Single(reread.PendingInstall!.Mods).ProjectId);
        Assert.Equal((created.Name, created.Color, DateTimeOffset.UnixEpoch), (reread.Name, reread.Color, reread.LastPlayed!.Value));

        // Passing null clears the pending install.
        await _store.SetPendingInstallAsync(created.Id, null);
        Assert.Null((await _store.GetAsync(created.Id))!.PendingInstall);
    }

    /// <summary>
    /// Every launch test uses game 1.0 with Fabric loader 0.1, matching the files served in the
    /// constructor, and a 2048 MB memory limit.
    /// </summary>
    private async Task<Instance> CreateAsync(PendingInstall? pending) =>
        await _store.CreateAsync(new CreateInstanceRequest
        {
            Name = "Test", Version = "1.0", Loader = "fabric", LoaderVersion = "0.1", MemoryMax = 2048, PendingInstall = pending,
        });

    /// <summary>
    /// Builds a launcher over a fresh account store holding one Microsoft account and its Minecraft
    /// token. All HTTP goes through the shared fake handler, and game files go into the temp
    /// directory's game folder.
    /// </summary>
    private GameLauncher Launcher(JavaRuntime? java)
    {
        var accounts = new AccountStore(_dir.File("accounts.json"));
        // The uuid is stored with a dash, and the command line is expected to carry it without
        // one.
        accounts.AddOrUpdate(new Account { Id = "acc", Username = "Steve", Uuid = "0123-abcd", AccountType = AccountType.Microsoft });
        var tokens = new Tokens();
        tokens.SetMinecraftAccessToken("acc", "mc-token");
        var http = new HttpClient(_http);
        return new GameLauncher(_store, accounts, tokens, new Java(java), new VersionService(http), new LoaderService(http), new ModrinthClient(http), http, _dir.File("game"));
    }

    private string Serve(string url, string body) => Serve(url, Encoding.UTF8.GetBytes(body));

    /// <summary>
    /// Registers the bytes at the exact URL and returns their lowercase hex SHA-1, the form the
    /// JSON fields carry.
    /// </summary>
    private string Serve(string url, byte[] body)
    {
        _http.Files[url] = body;
        return Convert.ToHexStringLower(SHA1.HashData(body));
    }

    private static string Sha1(string body) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Builds a zip with a single entry whose content is "x".
    /// </summary>
    private static byte[] Zip(string entry)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposing is what
        // writes the zip's central directory, so ToArray must come after the using block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write("x");
        }

        return stream.ToArray();
    }

    private sealed class FakeHttp : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];

        public List<string> Requested { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Lookups use the exact original URL string, so registered keys must match request
            // URLs character for character; unknown URLs get 404.
            var url = request.RequestUri!.OriginalString;
            // Downloads can run concurrently, so the request log is locked.
            lock (Requested)
            {
                Requested.Add(url);
            }

            return Task.FromResult(Files.TryGetValue(url, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class Java(JavaRuntime? runtime) : IJavaLocator
    {
        /// <summary>
        /// Returns the same runtime whatever major is asked for; null simulates no Java being
        /// found.
        /// </summary>
        public Task<JavaRuntime?> FindAsync(int requiredMajor, string? instanceJavaPath = null, bool exactMajor = false, CancellationToken ct = default) =>
            Task.FromResult(runtime);
    }

    private sealed class Phases : List<string>, IProgress<LaunchProgress>
    {
        public void Report(LaunchProgress value)
        {
            lock (this)
            {
                Add(value.Phase);
            }
        }
    }

    private sealed class Tokens : ITokenStore
    {
        /// <summary>
        /// One dictionary holds all three token kinds. Each key gets a letter prefix, so the same
        /// id in different kinds doesn't collide.
        /// </summary>
        private readonly Dictionary<string, string?> _values = [];

        public string? GetPellaTiaToken(string pellaTiaAccountId) => _values.GetValueOrDefault("p" + pellaTiaAccountId);

        public void SetPellaTiaToken(string pellaTiaAccountId, string? token) => _values["p" + pellaTiaAccountId] = token;

        public string? GetMicrosoftRefreshToken(string accountId) => _values.GetValueOrDefault("r" + accountId);

        public void SetMicrosoftRefreshToken(string accountId, string? refreshToken) => _values["r" + accountId] = refreshToken;

        public string? GetMinecraftAccessToken(string accountId) => _values.GetValueOrDefault("m" + accountId);

        public void SetMinecraftAccessToken(string accountId, string? accessToken) => _values["m" + accountId] = accessToken;
    }
}
