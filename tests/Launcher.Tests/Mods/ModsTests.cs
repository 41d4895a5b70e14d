/*
 * Tests the mod tooling end to end against temporary folders and a fake HTTP client: importing
 * local jars through InstanceModsViewModel, Modrinth search and the pending-install queue, reading
 * Fabric, Forge and Quilt metadata, matching Minecraft version predicates, and exporting an
 * .mrpack. Each test builds its instance with CreateAsync in the shared InstanceStore, then drives
 * the view model or the exporter and checks the store, the files and the recorded requests.
 * FakeHttp answers every request through the lambda a test passes in, so the responses decide
 * which jars Modrinth "knows".
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;
using Launcher.App.ViewModels;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods;
using Launcher.Core.Mods.Modrinth;

namespace Launcher.Tests.Mods;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own TempDir, which Dispose
/// deletes afterwards.
/// </summary>
public sealed class ModsTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly InstanceStore _store;
    private readonly ModManager _mods;

    public ModsTests()
    {
        // The store and the mod manager point at the same instances folder, so the manager sees
        // the instances the store creates.
        _store = new InstanceStore(_dir.File("instances"));
        _mods = new ModManager(_dir.File("instances"));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Local_jars_are_checked_copied_recognized_on_modrinth_toggled_and_removed()
    {
        var good = Jar("good.jar", "fabric.mod.json", """{"name": "Good", "depends": {"minecraft": "1.20.x"}}""");
        var old = Jar("old.jar", "fabric.mod.json", """{"name": "Old", "depends": {"minecraft": ">=1.16 <1.17"}}""");
        // http starts as null so the lambda can read its own Requests: it returns a version only
        // when the last request body contains good.jar's SHA-1, and "{}" otherwise, so old.jar
        // stays unknown to Modrinth.
        FakeHttp http = null!;
        http = new FakeHttp(_ => FakeHttp.Json(http.Requests[^1].Body!.Contains(Sha1(good))
            ? $$"""{"{{Sha1(good)}}": {"id": "v1", "project_id": "p1", "name": "Good 1.0", "files": []} }""" : "{}"));
        var instance = await CreateAsync();
        var vm = Dialog(http);
        await vm.InitializeAsync(instance.Id);

        // good.jar is added, but old.jar is held back with a warning because its range ">=1.16
        // <1.17" excludes the instance's 1.20.1.
        await vm.AddModFilesAsync([good, old]);
        Assert.Equal("Added: 1.", vm.AddStatusText);
        Assert.Equal("old.jar is made for Minecraft >=1.16 <1.17, but this instance runs 1.20.1.", Assert.Single(vm.AddWarnings));
        // Recognition on Modrinth finishes in the background, so this polls up to 100 times at 50
        // ms, about 5 seconds, until the Modrinth name appears.
        for (var i = 0; i < 100 && !vm.Installed.ToArray().Any(m => m.Name == "Good 1.0"); i++)
        {
            await Task.Delay(50);
        }

        // The assertion expects the copy to be named Good.jar, after the metadata name "Good", and
        // to carry the Modrinth version name.
        Assert.Equal(new InstalledMod("Good.jar", true, "Good 1.0"), Assert.Single(vm.Installed));
        // AddAnyway installs the warned old.jar; adding good.jar again is then reported as a
        // duplicate rather than copied.
        await vm.AddAnywayCommand.ExecuteAsync(null);
        await vm.AddModFilesAsync([good]);
        Assert.Equal("Already installed: 1.", vm.AddStatusText);

        // Toggling disables Good.jar by renaming it with a .disabled suffix; the expected list
        // keeps the disabled jar first and the enabled Old.jar second.
        await vm.ToggleCommand.ExecuteAsync(vm.Installed[0]);
        Assert.Equal([new InstalledMod("Good.jar.disabled", false, "Good 1.0"), new InstalledMod("Old.jar", true, "Old")], vm.Installed);
        // Each removal takes the current first row, so two calls empty the list, and mods.json is
        // left as an empty object.
        await vm.RemoveCommand.ExecuteAsync(vm.Installed[0]);
        await vm.RemoveCommand.ExecuteAsync(vm.Installed[0]);
        Assert.True(vm.NoModsInstalled);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(instance.GameDir, "mods.json")));
    }

    [Fact]
    public async Task Search_filters_by_the_instance_version_and_loader_and_a_hit_is_queued_until_removed()
    {
        var http = new FakeHttp(_ => FakeHttp.Json("""
            {"hits": [{"project_id": "AANobbMI", "slug": "sodium", "title": "Sodium", "description": "Fast", "icon_url": "https://cdn.test/i.png"}]}
            """));
        var instance = await CreateAsync();
        var vm = Dialog(http);
        await vm.InitializeAsync(instance.Id);
        vm.SearchText = "sodium";

        await vm.SearchCommand.ExecuteAsync(null);
        // Adding a search hit only queues it in the instance's PendingInstall; nothing is
        // downloaded.
        await vm.AddToInstallCommand.ExecuteAsync(vm.Results[0]);

        var uri = http.Requests[0].Request.RequestUri!;
        var query = HttpUtility.ParseQueryString(uri.Query);
        Assert.Equal(ModrinthClient.BaseAddress + "search", uri.GetLeftPart(UriPartial.Path));
        // The facets carry the instance's version, 1.20.1, and loader, fabric, alongside the mod
        // project type, with a limit of 20.
        Assert.Equal(("sodium", "20", """[["project_type:mod"],["versions:1.20.1"],["categories:fabric"]]"""), (query["query"], query["limit"], query["facets"]));
        Assert.Equal(new ModrinthProject("AANobbMI", "sodium", "Sodium", "Fast", "https://cdn.test/i.png"), Assert.Single(vm.Results));
        var queued = Assert.Single((await _store.GetAsync(instance.Id))!.PendingInstall!.Mods);
        Assert.Equal(("modrinth", "AANobbMI", "Sodium"), (queued.Source, queued.ProjectId, queued.Name));

        await vm.RemovePendingCommand.ExecuteAsync(Assert.Single(vm.Pending));
        Assert.Null((await _store.GetAsync(instance.Id))!.PendingInstall);
        Assert.Empty(vm.Pending);
    }

    [Fact]
    public void Forge_and_quilt_metadata_are_read_and_a_jar_without_any_is_unrecognized()
    {
        // The Forge manifest declares both a forge and a minecraft dependency; only the minecraft
        // range is expected in MinecraftDependencies.
        var forge = Inspect("META-INF/mods.toml", """
            modLoader = "javafml"
            [[mods]]
            modId = "ex"
            displayName = "Example"
            version = "2.0"
            [[dependencies.ex]]
            modId = "forge"
            versionRange = "[47,)"
            [[dependencies.ex]]
            modId = "minecraft"
            versionRange = "[1.20.1,1.21)"
            """);
        // Quilt's depends mixes a bare string with an object; the object's versions array becomes
        // two separate predicates.
        var quilt = Inspect("quilt.mod.json", """
            {"quilt_loader": {"version": "1.0", "metadata": {"name": "Q"}, "depends": ["qsl", {"id": "minecraft", "versions": [">=1.20", "1.19.4"]}]}}
            """);

        Assert.Equal((false, false, true, "Example", "2.0", "[1.20.1,1.21)"), (forge.HasFabric, forge.HasQuilt, forge.HasForge, forge.Name, forge.Version, Assert.Single(forge.MinecraftDependencies)));
        Assert.Equal((true, "Q", ">=1.20|1.19.4"), (quilt.HasQuilt, quilt.Name, string.Join('|', quilt.MinecraftDependencies)));
        // A jar with none of the known metadata files is reported as unrecognized.
        Assert.True(Inspect("readme.txt", "x").IsUnrecognized);
    }

    /// <summary>
    /// Each case is split on '|' into separate predicates, and a match of any one counts. For
    /// example, "[1.18,1.19),[1.20.1]" matches 1.20.1 through its second range, and "(,1.20)"
    /// rejects 1.20 because the bound is exclusive. null is expected for the snapshot id 24w14a and
    /// for an empty list.
    /// </summary>
    [Theory]
    [InlineData("1.20.x", "1.20.4", true)]
    [InlineData("~1.20.1", "1.21", false)]
    [InlineData(">=1.19 <1.20|1.20.1", "1.20.1", true)]
    [InlineData(">=1.19 <1.20", "1.20.1", false)]
    [InlineData("[1.20,1.21)", "1.20.6", true)]
    [InlineData("[1.18,1.19),[1.20.1]", "1.20.1", true)]
    [InlineData("(,1.20)", "1.20", false)]
    [InlineData("*", "1.20.1", true)]
    [InlineData("1.20.1", "24w14a", null)]
    [InlineData("", "1.20.1", null)]
    public void Minecraft_dependencies_read_as_fabric_predicates_or_forge_ranges(string dependencies, string version, bool? matches) =>
        Assert.Equal(matches, LocalModInspector.MatchesMinecraft(dependencies.Split('|', StringSplitOptions.RemoveEmptyEntries), version));

    [Fact]
    public async Task Export_links_the_jar_modrinth_knows_and_bundles_the_other()
    {
        var instance = await CreateAsync();
        var mods = Directory.CreateDirectory(Path.Combine(instance.GameDir, "mods")).FullName;
        File.WriteAllText(Path.Combine(mods, "known.jar"), "known");
        File.WriteAllText(Path.Combine(mods, "own.jar"), "own");
        var known = Sha1(Path.Combine(mods, "known.jar"));
        // Only known.jar's hash has a Modrinth file, so the exporter should link it and bundle
        // own.jar under overrides.
        var http = new FakeHttp(_ => FakeHttp.Json($$"""
            {"{{known}}": {"id": "v", "project_id": "p", "files": [
              {"url": "https://cdn.test/known.jar", "filename": "known.jar", "primary": true, "size": 5, "hashes": {"sha1": "{{known}}", "sha512": "abc"} }]} }
            """));
        var phases = new Phases();
        var path = _dir.File("pack.mrpack");

        var result = await new MrpackExporter(_store, new ModrinthClient(http.Client()), new LoaderService(http.Client()))
            .ExportAsync(instance.Id, path, new MrpackExportOptions(), phases);

        Assert.Equal(new ExportResult(1, 1), result);
        // Distinct collapses repeated reports, so only the order of the three phases is checked.
        Assert.Equal(["hashing", "resolving", "writing"], phases.Distinct());
        using var zip = ZipFile.OpenRead(path);
        Assert.Equal("own", new StreamReader(zip.GetEntry("overrides/mods/own.jar")!.Open()).ReadToEnd());
        var index = JsonNode.Parse(zip.GetEntry("modrinth.index.json")!.Open())!;
        Assert.Equal(
            $$"""[{"path":"mods/known.jar","hashes":{"sha1":"{{known}}","sha512":"abc"},"downloads":["https://cdn.test/known.jar"],"fileSize":5}]""",
            index["files"]!.ToJsonString());
        // The index dependencies come from the instance's Minecraft and loader versions.
        Assert.Equal("""{"minecraft":"1.20.1","fabric-loader":"0.15.0"}""", index["dependencies"]!.ToJsonString());
    }

    /// <summary>
    /// Every test works on this instance: Fabric 0.15.0 on 1.20.1.
    /// </summary>
    private Task<Instance> CreateAsync() =>
        _store.CreateAsync(new CreateInstanceRequest { Name = "Pack", Version = "1.20.1", Loader = "fabric", LoaderVersion = "0.15.0" });

    private InstanceModsViewModel Dialog(FakeHttp http) =>
        new(_mods, new ModrinthClient(http.Client()), _store, new LocalizationService(new CultureInfo("en")));

    private string Jar(string name, string entry, string text)
    {
        var path = _dir.File(name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
        {
            writer.Write(text);
        }

        return path;
    }

    private LocalModInfo Inspect(string entry, string text)
    {
        using var stream = File.OpenRead(Jar(Path.GetFileName(entry) + ".jar", entry, text));
        return LocalModInspector.Inspect(stream);
    }

    /// <summary>
    /// Lowercase hex, to match the hash keys the fake responses are built with.
    /// </summary>
    private static string Sha1(string path) => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Records the phase of each progress report, in order.
    /// </summary>
    private sealed class Phases : List<string>, IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => Add(value.Phase);
    }
}
