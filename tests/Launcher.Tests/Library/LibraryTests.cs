/*
 * Tests the library screens against one in-memory Fakes object that implements every service they
 * depend on: the create-instance wizard, the installations list, instance cards and SMP quick
 * join. The fake records creations, updates, launches and alerts in lists, and raises Changed
 * synchronously on each write. Every call finishes at once, unless a test sets a pending launch
 * task or a one-shot failure. Tests run view model commands, then check those recorded calls and
 * the view models' state.
 */
using System.Globalization;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Tests.Library;

public class LibraryTests
{
    /// <summary>
    /// One instance serves as every dependency, so all view models in a test share its state.
    /// </summary>
    private readonly Fakes _f = new();
    private readonly LocalizationService _loc = new(new CultureInfo("en"));

    private InstallationsViewModel Library() => new(_f, _f, _loc, _f, _f, _f);

    private InstanceCardViewModel Card(Instance i) => new(i, _f, _loc, _f, _f, _f, _f);

    [Fact]
    public async Task Wizard_creates_the_instance_with_the_chosen_version_loader_and_memory()
    {
        // Only the second loader carries the true flag, and the wizard is expected to preselect it
        // over the first entry.
        _f.Loaders = [new("0.2", false), new("0.1", true)];
        var vm = new CreateInstanceViewModel(_f, _f, _f, _loc);
        var created = false;
        vm.Succeeded += (_, _) => created = true;
        await vm.LoadCommand.ExecuteAsync(null);
        // Snapshots are hidden by default, so only the two releases show.
        Assert.Equal(new[] { "1.21", "1.20" }, vm.Versions.Select(v => v.Id));
        vm.ShowSnapshots = true;
        Assert.Equal(3, vm.Versions.Count);

        vm.SelectedLoaderKind = LoaderKind.Fabric;
        Assert.Equal("0.1", vm.SelectedLoaderVersion?.Version);
        // With no name yet, creation is refused with the localized error and nothing reaches the
        // store.
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Equal(_loc["Wizard.Name.Required"], vm.ErrorText);
        Assert.Empty(_f.Items);

        // Surrounding spaces are trimmed before the request is sent.
        vm.Name = "  My pack ";
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.True(created);
        var request = _f.Created.Single();
        // Memory comes from the default picker, based on the specs the fake reports.
        Assert.Equal(("My pack", "1.21", "fabric", "0.1", MemoryDefaults.PickMaxMb()),
            (request.Name, request.Version, request.Loader, request.LoaderVersion, request.MemoryMax));
    }

    [Fact]
    public async Task Library_builds_a_card_per_instance_and_rebuilds_on_changed_keeping_a_launching_card()
    {
        await _f.CreateAsync(new() { Name = "A", Version = "1.21" });
        await _f.CreateAsync(new() { Name = "B", Version = "1.20", Loader = "fabric" });
        var vm = Library();
        Assert.Equal(new[] { "A", "B" }, vm.Instances.Select(c => c.Name));
        Assert.Equal("Fabric 1.20", vm.Instances[1].VersionLabel);

        var launching = vm.Instances[0];
        var other = vm.Instances[1];
        // An incomplete task keeps the first card's launch in flight while the list changes.
        _f.Launch = new TaskCompletionSource();
        var play = launching.PlayCommand.ExecuteAsync(null);
        // Creating C raises Changed, which rebuilds the cards.
        await _f.CreateAsync(new() { Name = "C", Version = "1.21" });

        Assert.Equal(new[] { "A", "B", "C" }, vm.Instances.Select(c => c.Name));
        // The launching card is kept as the same object, while the other cards are replaced.
        Assert.Same(launching, vm.Instances[0]);
        Assert.NotSame(other, vm.Instances[1]);
        // Three Started handlers, one per current card. The replaced card for B must have
        // unsubscribed, otherwise there would be four.
        Assert.Equal(3, _f.StartedHandlers);
        // The rebuild must not cancel the running launch.
        Assert.False(_f.LaunchToken.IsCancellationRequested);
        _f.Launch.SetResult();
        await play;
    }

    [Fact]
    public async Task Card_play_launches_the_instance_with_its_server_and_recovers_from_missing_java()
    {
        var instance = await _f.CreateAsync(new() { Name = "A", Version = "1.21", JoinServer = "mc.example" });
        var card = Card(instance);
        // Fail is consumed by the first launch only, so the retry after provisioning succeeds.
        _f.Fail = new JavaNotFoundException(17);
        await card.PlayCommand.ExecuteAsync(null);
        Assert.True(card.IsJavaMissing);
        Assert.Equal(string.Format(_loc["Java.Error.NotFound"], 17), card.StatusText);

        await card.DownloadJavaCommand.ExecuteAsync(null);
        // Provisioning was asked for the major carried by the exception.
        Assert.Equal(17, _f.Ensured);
        // The instance's own Java path is cleared, so the provisioned runtime is used.
        Assert.True(_f.Updates.Single().ClearJavaPath);
        // Both the failed launch and the retry use the instance's server and no explicit account.
        Assert.Equal(2, _f.Launches.Count(l => l == (instance.Id, null, "mc.example")));
        Assert.False(card.IsJavaMissing);
        Assert.False(card.IsBusy);
    }

    [Fact]
    public async Task Smp_quick_join_reuses_or_creates_the_smp_instance_and_plays_it()
    {
        await _f.CreateAsync(new() { Name = "Mine", Version = "1.20" });
        // Reused because its name matches the expected SMP instance name when case is ignored.
        var smp = await _f.CreateAsync(new() { Name = "craft client", Version = "1.21" });
        var (join, nav) = QuickJoin(_f);
        await join.JoinAsync();
        // The SMP server address is written to the existing instance as its join server before
        // launch.
        Assert.Equal("play.smp.example", _f.Updates.Single().JoinServer);
        Assert.Equal((smp.Id, (string?)null, (string?)"play.smp.example"), _f.Launches.Single());
        // After joining, the app navigates home.
        Assert.IsType<HomeViewModel>(nav.CurrentViewModel);

        // No instances exist here, so the manifest from the CDN fake is used to create one.
        var empty = new Fakes { Manifest = new() { MinecraftVersion = "1.21.1", LoaderVersion = "0.16", DownloadUrl = "https://cdn/p.zip", Version = "7", Sha1 = "ab" } };
        await QuickJoin(empty).Join.JoinAsync();
        var created = empty.Items.Single();
        Assert.Equal(("Craft Client", "1.21.1", "fabric", "0.16", "play.smp.example"), (created.Name, created.Version, created.Loader, created.LoaderVersion, created.JoinServer));
        // The pack is recorded as a pending install from the CDN source, carrying the manifest's
        // url, version and hash.
        Assert.Equal(("pellatia-cdn", "https://cdn/p.zip", "7", "ab"), (created.PendingInstall!.Source, created.PendingInstall.PackUrl, created.PendingInstall.PackVersion, created.PendingInstall.PackSha1));
        Assert.Equal(created.Id, empty.Launches.Single().Id);

        // A null manifest leads to the CDN error alert and no launch.
        var offline = new Fakes();
        await QuickJoin(offline).Join.JoinAsync();
        Assert.Equal(_loc["QuickJoin.Error.Cdn"], offline.Alerts.Single());
        Assert.Empty(offline.Launches);
    }

    private (SmpQuickJoinService Join, NavigationService Nav) QuickJoin(Fakes f)
    {
        // Quick join gets its own library view model and a navigation service that can resolve
        // HomeViewModel, the page it navigates to.
        var library = new InstallationsViewModel(f, f, _loc, f, f, f);
        var nav = new NavigationService(new ServiceCollection().AddSingleton(new HomeViewModel(library, null!)).BuildServiceProvider());
        return (new SmpQuickJoinService(f, f, f, f, new LauncherSettings(), nav, _loc, f, library), nav);
    }

    /// <summary>In-memory store and launcher, and every other service the library touches; all complete at once.</summary>
    private sealed class Fakes : IInstanceStore, IGameLauncher, IDialogService, IJavaProvisioner, IMrpackExporter,
        IVersionService, ILoaderService, ICraftClientCdnClient, ISystemSpecsProvider
    {
        /// <summary>
        /// Current instances. Updates remove and re-add an instance, so an updated one moves to the
        /// end.
        /// </summary>
        public List<Instance> Items { get; } = [];
        public List<CreateInstanceRequest> Created { get; } = [];
        public List<InstanceUpdate> Updates { get; } = [];
        public List<(string Id, string? Account, string? Server)> Launches { get; } = [];
        public List<string> Alerts { get; } = [];
        public List<ModLoader> Loaders { get; set; } = [];
        public CraftClientManifest? Manifest { get; set; }
        public Exception? Fail { get; set; }
        public TaskCompletionSource? Launch { get; set; }
        /// <summary>
        /// The token passed to the latest launch, kept so tests can check that nothing cancels it.
        /// </summary>
        public CancellationToken LaunchToken { get; private set; }
        public int? Ensured { get; private set; }
        /// <summary>
        /// Counts the subscribers, so tests can detect cards that never detached.
        /// </summary>
        public int StartedHandlers => Started?.GetInvocationList().Length ?? 0;

        public event EventHandler? Changed;
        public event EventHandler<GameStartedEventArgs>? Started;
        /// <summary>
        /// The accessors do nothing, so this event is never raised.
        /// </summary>
        public event EventHandler<GameServerChangedEventArgs>? ServerChanged { add { } remove { } }
        public event EventHandler<GameExitedEventArgs>? Exited;

        public Task<IReadOnlyList<Instance>> ListAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<Instance>>([.. Items]);
        public Task<Instance?> GetAsync(string id) => Task.FromResult(Items.FirstOrDefault(i => i.Id == id));

        public Task<Instance> CreateAsync(CreateInstanceRequest r, CancellationToken ct = default)
        {
            Created.Add(r);
            // Ids come from the list count at creation time: i0, i1, and so on.
            return Write(new Instance { Id = $"i{Items.Count}", Name = r.Name, Version = r.Version, Loader = r.Loader, LoaderVersion = r.LoaderVersion, JoinServer = r.JoinServer, PendingInstall = r.PendingInstall });
        }

        public Task<Instance> UpdateAsync(string id, InstanceUpdate u)
        {
            Updates.Add(u);
            var old = Items.Single(i => i.Id == id);
            Items.Remove(old);
            // Only the join server and the Java path are applied, and ClearJavaPath wins over any
            // new path.
            return Write(old with { JoinServer = u.JoinServer ?? old.JoinServer, JavaPath = u.ClearJavaPath ? null : u.JavaPath ?? old.JavaPath });
        }

        private Task<Instance> Write(Instance i)
        {
            Items.Add(i);
            // Changed fires synchronously inside the write, before the task is returned.
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(i);
        }

        public Task SetPendingInstallAsync(string id, PendingInstall? pending) => throw new NotSupportedException();

        public bool IsRunning(string instanceId) => false;
        /// <summary>
        /// Stopping reports a normal exit with code 0.
        /// </summary>
        public void Stop(string instanceId) => Exited?.Invoke(this, new(instanceId, 0, false));

        public Task LaunchAsync(string instanceId, string? accountId = null, string? serverAddress = null, IProgress<LaunchProgress>? progress = null, CancellationToken ct = default)
        {
            Launches.Add((instanceId, accountId, serverAddress));
            LaunchToken = ct;
            // A set failure is used once and then cleared. Otherwise the call waits on the test's
            // pending launch, if there is one.
            var fail = Fail;
            Fail = null;
            return fail is not null ? Task.FromException(fail) : Launch?.Task ?? Task.CompletedTask;
        }

        /// <summary>
        /// The fake throws for members no test is meant to use, so reaching one fails the test.
        /// </summary>
        public Task LaunchAuthorizedAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress, IProgress<LaunchProgress>? progress, CancellationToken ct) => throw new NotSupportedException();

        public Task<JavaRuntime?> EnsureAsync(int major)
        {
            Ensured = major;
            return Task.FromResult<JavaRuntime?>(new JavaRuntime("java", major));
        }

        public Task<ExportResult> ExportAsync(string instanceId, string path, MrpackExportOptions options, IProgress<ExportProgress> progress) => throw new NotSupportedException();

        /// <summary>
        /// One snapshot sits between the two releases, so filtering shows in the resulting order.
        /// </summary>
        public Task<IEnumerable<MinecraftVersion>> GetVersionsAsync() => Task.FromResult<IEnumerable<MinecraftVersion>>(
            [new("1.21", VersionType.Release, "", null), new("24w01a", VersionType.Snapshot, "", null), new("1.20", VersionType.Release, "", null)]);
        public Task<IEnumerable<MinecraftVersion>> GetReleasesAsync() => throw new NotSupportedException();
        public Task<IEnumerable<ModLoader>> GetLoadersAsync(string gameVersion, LoaderKind kind, CancellationToken ct = default) => Task.FromResult<IEnumerable<ModLoader>>(Loaders);
        public Task<System.Text.Json.Nodes.JsonObject> GetProfileAsync(string gameVersion, LoaderKind kind, string loaderVersion, string gameRoot, JavaRuntime java, CancellationToken ct) => throw new NotSupportedException();
        public Task<CraftClientManifest?> GetManifestAsync(CancellationToken ct = default) => Task.FromResult(Manifest);
        public Task<SystemSpecs> GetAsync(CancellationToken ct = default) => Task.FromResult(new SystemSpecs(16384, 8));

        /// <summary>
        /// Every dialog declines or returns nothing; only alerts are recorded.
        /// </summary>
        public Account? ShowMicrosoftSignIn() => null;
        public Account? ShowOfflineSignIn() => null;
        public bool ShowCreateInstance() => false;
        public void ShowInstanceMods(string instanceId) { }
        public bool Confirm(string message, string title) => false;
        public void Alert(string message, string title) => Alerts.Add(message);
        public string? PickFile(string title, string filter) => null;
        public string? PickSaveFile(string title, string filter, string suggestedFileName) => null;
        public string? PromptText(string title, string label, string defaultValue = "") => null;
    }
}
